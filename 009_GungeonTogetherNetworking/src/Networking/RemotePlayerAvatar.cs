/*
 * Mirrors a networked peer as a real PlayerController body driven by buffered state messages.
 * Apply stores each message as a timestamped snapshot, and GetSnapshotTimelineTime maps the
 * sender's clock onto local realtime while adapting the interpolation delay to arrival jitter.
 * LateUpdate samples the buffer slightly in the past and then either steers the body's rigidbody
 * toward that point or warps it there. Update spawns the body on a half-second retry, and it holds
 * the body near the local player while a client's world is not ready. RegisterWithGame wires the
 * body into the game as the co-op player, and destroying the driver object also destroys the body.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using GungeonTogether.Networking.Sync;
using GungeonTogether.Systems.Logging;
using Debug = GungeonTogether.Systems.Logging.Debug;

namespace GungeonTogether.Networking
{
    /// <summary>
    /// The driver GameObject is separate from the PlayerController body. The body is created
    /// lazily, can be detached and re-spawned, and is never owned by the scene.
    /// </summary>
    public class RemotePlayerAvatar : MonoBehaviour
    {
        /// <summary>
        /// Override key passed to SetInputOverride so the body ignores local input. Update
        /// re-applies it whenever the override has been cleared.
        /// </summary>
        private const string InputOverride = "gungeon-together-remote";
        /// <summary>
        /// Resolved once through reflection. If it is null, SetIgnoredByCamera does nothing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo IgnoredByCameraSetter =
            AccessTools.PropertySetter(typeof(PlayerController), nameof(PlayerController.IgnoredByCamera));
        private ulong _steamId;
        private int _playerIndex;
        private PlayerController _player;
        private Vector3 _targetPosition;
        /// <summary>
        /// -1 means no sprite id is known, and ApplyNetworkVisual skips negative ids.
        /// </summary>
        private int _spriteId = -1;
        private string _spriteCollectionName = "";
        private string _characterPrefabKey = "";
        private Vector2 _networkVelocity;
        /// <summary>
        /// Only consulted when _gunKey is empty; GunMatches then compares PickupObjectId against
        /// this value.
        /// </summary>
        private int _gunId = -1;
        private string _gunKey = "";
        /// <summary>
        /// Starts facing right and is only replaced by non-negligible directions.
        /// </summary>
        private Vector2 _aimDirection = Vector2.right;
        private float _lastSnapshotTime;
        /// <summary>
        /// 0 means nothing has been received yet, so the next sequence of any value is accepted.
        /// </summary>
        private uint _lastSequence;
        private bool _hasTarget;
        private bool _isDowned;
        private bool _isDodgeRolling;
        private bool _flipX;
        /// <summary>
        /// Realtime deadline for the next TryCreatePlayer call. The default 0 makes the first
        /// Update try immediately.
        /// </summary>
        private float _nextSpawnAttempt;
        private float _nextCollectionRetry;
        /// <summary>
        /// Cached lookup of _spriteCollectionName. It is refreshed at most once per second by
        /// ApplyNetworkVisual.
        /// </summary>
        private tk2dSpriteCollectionData _resolvedCollection;
        private float _nextEquipmentRefresh;
        private bool _suspendedForWorldLoad;
        /// <summary>
        /// Kept in increasing timeline-time order because NextTimelineTime never goes backwards.
        /// Capped at 40 entries.
        /// </summary>
        private readonly List<Snapshot> _snapshots = new List<Snapshot>();
        // Smooth and predict slightly behind normal latency.
        private const float MinimumInterpolationDelay = 0.070f;
        /// <summary>
        /// The adaptive delay ranges from 70 ms to 130 ms and starts at 85 ms.
        /// </summary>
        private const float MaximumInterpolationDelay = 0.130f;
        private float _interpolationDelay = 0.085f;
        /// <summary>
        /// Learned difference, in seconds, between local arrival time and sender time.
        /// </summary>
        private float _remoteClockOffset;
        private float _lastSenderTime;
        private float _lastArrivalTime;
        private float _lastTimelineTime;
        /// <summary>
        /// Smoothed absolute difference between the spacing of arrivals and the spacing of sends.
        /// </summary>
        private float _arrivalJitter;
        /// <summary>
        /// -1 means the body is not currently more than 1.5 units from its sampled target.
        /// </summary>
        private float _gapSince = -1f;
        private bool _hasRemoteClock;
        /// <summary>
        /// Velocity produced by the latest SamplePosition call. LateUpdate uses it as feed-forward
        /// when steering.
        /// </summary>
        private Vector2 _sampledVelocity;

        /// <summary>
        /// Besides returning a position, this copies flip, sprite id, collection and roll state
        /// from the newest snapshot at or before the sample time. It returns the oldest snapshot if
        /// the sample time precedes it, a blend if it falls between two snapshots, or a short
        /// extrapolation past the newest.
        /// </summary>
        private Vector3 SamplePosition()
        {
            // Linear interpolation between the buffered snapshots around the sample time.
            float sampleTime = Time.realtimeSinceStartup - _interpolationDelay;
            int count = _snapshots.Count;
            if (count == 0)
                return _targetPosition;

            // Scans from newest to oldest. If every snapshot is newer than the sample time, from
            // stays at the oldest entry.
            int from = 0;
            for (int i = count - 1; i >= 0; i--)
            {
                if (_snapshots[i].Time <= sampleTime)
                {
                    from = i;
                    break;
                }
            }

            Snapshot previous = _snapshots[from];
            _flipX = previous.FlipX;
            _spriteId = previous.SpriteId;
            _spriteCollectionName = previous.Collection ?? "";
            _isDodgeRolling = previous.Rolling;
            // With a single snapshot, or a sample time before the oldest one, the body holds the
            // oldest position rather than guessing backwards.
            if (count == 1 || sampleTime <= _snapshots[0].Time)
            {
                _sampledVelocity = _snapshots[0].Velocity;
                return _snapshots[0].Position;
            }

            for (int newer = count - 1; newer > 0; newer--)
            {
                Snapshot p0 = _snapshots[newer - 1];
                Snapshot p1 = _snapshots[newer];
                // Example: p0.Time 10.00, p1.Time 10.05 and sampleTime 10.02 give t = 0.4, so the
                // result lies 40% of the way from p0 to p1.
                if (sampleTime >= p0.Time && sampleTime <= p1.Time)
                {
                    // Guards the division against a zero-length segment.
                    float duration = Mathf.Max(0.0001f, p1.Time - p0.Time);
                    float t = Mathf.Clamp01((sampleTime - p0.Time) / duration);
                    _sampledVelocity = Vector2.Lerp(p0.Velocity, p1.Velocity, t);
                    return Vector3.Lerp(p0.Position, p1.Position, t);
                }
            }

            // The sample time is past the newest snapshot, so the code extrapolates along its
            // velocity for at most 0.1 s. Example: velocity (6,0) and 0.25 s past the snapshot
            // caps at 0.1 s, placing the body 0.6 units ahead.
            Snapshot latest = _snapshots[count - 1];
            _sampledVelocity = latest.Velocity;
            float extrapolation = Mathf.Clamp(sampleTime - latest.Time, 0, 0.1f);
            return latest.Position + new Vector3(latest.Velocity.x, latest.Velocity.y, 0) * extrapolation;
        }

        public ulong SteamId { get { return _steamId; } }
        public int PlayerIndex { get { return _playerIndex; } }
        public PlayerController PlayerController { get { return _player; } }
        /// <summary>
        /// Near-zero inputs are ignored so the last valid facing is kept. Accepted directions are
        /// stored normalised.
        /// </summary>
        public void SetAimDirection(Vector2 direction)
        {
            if (direction.sqrMagnitude > 0.001f)
                _aimDirection = direction.normalized;
        }

        /// <summary>
        /// Creates only the driver. The body is spawned by a later Update because _nextSpawnAttempt
        /// starts at 0, and the driver survives scene loads.
        /// </summary>
        public static RemotePlayerAvatar Create(ulong steamId, int playerIndex, Vector2 position, float rotation)
        {
            GameObject go = new GameObject("RemotePlayerDriver_" + steamId);
            UnityEngine.Object.DontDestroyOnLoad(go);
            RemotePlayerAvatar avatar = go.AddComponent<RemotePlayerAvatar>();
            avatar._steamId = steamId;
            avatar._playerIndex = playerIndex;
            avatar._targetPosition = new Vector3(position.x, position.y, 0);
            avatar._hasTarget = true;
            return avatar;
        }

        /// <summary>
        /// Before a body exists, only the index is stored. Afterwards the body is re-registered so
        /// the SecondaryPlayer choice reflects the new slot.
        /// </summary>
        public void SetPlayerIndex(int playerIndex)
        {
            _playerIndex = playerIndex;
            if (_player != null)
            {
                _player.PlayerIDX = ToNativePlayerIndex(playerIndex);
                RegisterWithGame();
            }
        }

        public void Apply(Vector2 position, Vector2 velocity, float rotation, bool flipX, uint sequence, float senderTime,
            int spriteId, string spriteCollectionName, bool isDodgeRolling, string characterPrefabKey, int gunId, string gunKey)
        {
            // A sequence of 0 on either side disables the check. An equal sequence counts as a
            // duplicate.
            if (_lastSequence != 0 && sequence != 0 && sequence <= _lastSequence) {
                // Ignore delayed duplicates.
                return;
            }
            _lastSequence = sequence;
            _targetPosition = new Vector3(position.x, position.y, 0);
            _networkVelocity = velocity;
            float arrivalTime = Time.realtimeSinceStartup;
            // The timeline time, not the arrival time, orders the snapshot and positions it for
            // SamplePosition.
            _lastSnapshotTime = GetSnapshotTimelineTime(senderTime, arrivalTime);
            _snapshots.Add(new Snapshot {
                Time = _lastSnapshotTime,
                Position = _targetPosition,
                Velocity = velocity,
                SpriteId = spriteId,
                Collection = spriteCollectionName ?? "",
                FlipX = flipX,
                Rolling = isDodgeRolling
            });
            // Dropping the oldest entry keeps the buffer at 40 snapshots.
            if (_snapshots.Count > 40) _snapshots.RemoveAt(0);
            _hasTarget = true;
            // For the first snapshot the visual fields are copied immediately, so the body shows
            // the right sprite before any sampling happens.
            if (_snapshots.Count <= 1) {
                _flipX = flipX;
                _spriteId = spriteId;
                _spriteCollectionName = spriteCollectionName ?? "";
                _isDodgeRolling = isDodgeRolling;
            }
            _gunId = gunId;
            _gunKey = gunKey ?? "";
            // A changed key only affects spawning. It resets the timer so that, with no body, the
            // next Update calls TryCreatePlayer. An existing body is not replaced.
            if (!string.IsNullOrEmpty(characterPrefabKey) && _characterPrefabKey != characterPrefabKey)
            {
                _characterPrefabKey = characterPrefabKey;
                if (_player == null)
                    _nextSpawnAttempt = 0;
            }
        }

        /// <summary>
        /// Converts a sender timestamp to local realtime plus a learned offset. Non-positive or
        /// non-finite sender times fall back to the arrival time. Either way, the result passes
        /// through NextTimelineTime.
        /// </summary>
        private float GetSnapshotTimelineTime(float senderTime, float arrivalTime)
        {
            if (senderTime <= 0f || float.IsNaN(senderTime) || float.IsInfinity(senderTime))
                return NextTimelineTime(arrivalTime);

            float offsetSample = arrivalTime - senderTime;
            // On the first reading, or after a jump of more than 5 s, the offset is re-seeded and
            // the jitter is reset.
            if (!_hasRemoteClock || Mathf.Abs(offsetSample - _remoteClockOffset) > 5f)
            {
                _hasRemoteClock = true;
                _remoteClockOffset = offsetSample;
                _arrivalJitter = 0f;
            }
            else
            {
                // Fast adoption to the minimum one-way delay, slow drift correction.
                // This keeps remote timing semantically comparable to local time.
                float delta = offsetSample - _remoteClockOffset;
                // Example: offset 0.200 and sample 0.150 give delta -0.05, so the offset becomes
                // 0.195. A sample of 0.300 instead gives delta 0.1, which moves the offset by only
                // 0.0002.
                _remoteClockOffset += delta * (delta < 0f ? 0.100f : 0.002f);

                if (_lastSenderTime > 0f && _lastArrivalTime > 0f)
                {
                    float sentDelta = senderTime - _lastSenderTime;
                    float arrivalDelta = arrivalTime - _lastArrivalTime;
                    // Only in-order packets sent less than 0.5 s apart feed the jitter estimate,
                    // so pauses and reordering don't inflate it.
                    if (sentDelta > 0f && sentDelta < 0.5f)
                    {
                        float jitter = Mathf.Abs(arrivalDelta - sentDelta);
                        _arrivalJitter = Mathf.Lerp(_arrivalJitter, jitter, 0.08f);
                        // Example: jitter 0.02 gives 0.070 + 0.05 = 0.120 s. Jitter 0.03 gives
                        // 0.145, which clamps to 0.130.
                        _interpolationDelay = Mathf.Clamp(
                            MinimumInterpolationDelay + (_arrivalJitter * 2.5f),
                            MinimumInterpolationDelay,
                            MaximumInterpolationDelay);
                    }
                }
            }

            _lastSenderTime = senderTime;
            _lastArrivalTime = arrivalTime;
            return NextTimelineTime(senderTime + _remoteClockOffset);
        }

        /// <summary>
        /// Keeps timeline times strictly increasing by at least 1 ms, so interpolation segments
        /// always have positive duration. Example: last 12.000 and candidate 11.990 give 12.001.
        /// </summary>
        private float NextTimelineTime(float candidate) {
            if (_lastTimelineTime > 0f && candidate <= _lastTimelineTime)
                candidate = _lastTimelineTime + 0.001f;
            _lastTimelineTime = candidate;
            return candidate;
        }

        /// <summary>
        /// The flag is stored even without a body, and ApplyNetworkVisual greys the sprite from it
        /// later. Going down zeroes health and armour and hides the renderer. Reviving shows the
        /// renderer and restores the reported values.
        /// </summary>
        public void SetDowned(bool downed, float health, float armor)
        {
            _isDowned = downed;
            if (_player == null || _player.healthHaver == null) return;

            if (downed)
            {
                if (!Mathf.Approximately(_player.healthHaver.GetCurrentHealth(), 0f))
                    _player.healthHaver.ForceSetCurrentHealth(0f);
                if (!Mathf.Approximately(_player.healthHaver.Armor, 0f))
                    _player.healthHaver.Armor = 0f;
                _player.healthHaver.IsVulnerable = false;

                if (_player.sprite != null && _player.sprite.renderer != null)
                    _player.sprite.renderer.enabled = false;
            }
            else
            {
                if (_player.sprite != null && _player.sprite.renderer != null)
                    _player.sprite.renderer.enabled = true;

                // Example: a reported health of 0 restores to 0.5, so a revived body is not left
                // at zero health.
                float restoredHealth = Mathf.Max(0.5f, health);
                if (!Mathf.Approximately(_player.healthHaver.GetCurrentHealth(), restoredHealth))
                    _player.healthHaver.ForceSetCurrentHealth(restoredHealth);
                float restoredArmor = Mathf.Max(0f, armor);
                if (!Mathf.Approximately(_player.healthHaver.Armor, restoredArmor))
                    _player.healthHaver.Armor = restoredArmor;
                // The body stays invulnerable in both branches, matching what Update and
                // TryCreatePlayer enforce.
                _player.healthHaver.IsVulnerable = false;
                if (_player.sprite != null)
                    _player.sprite.color = downed ? new Color(0.55f, 0.55f, 0.55f, 0.8f) : Color.white;
            }
        }

        /// <summary>
        /// The field is cleared before the destroy, so Update sees no body and will spawn a fresh
        /// one on its retry timer. The object is deactivated first because Unity's Destroy only
        /// completes at the end of the frame.
        /// </summary>
        public void Detach()
        {
            PlayerController player = _player;
            _player = null;
            if (player != null)
            {
                player.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(player.gameObject);
            }
        }

        private void OnDestroy()
        {
            Detach();
        }

        private void Update()
        {
            // While no body exists, spawning is retried every 0.5 s and nothing else runs.
            if (_player == null)
            {
                if (Time.realtimeSinceStartup >= _nextSpawnAttempt)
                {
                    _nextSpawnAttempt = Time.realtimeSinceStartup + 0.5f;
                    TryCreatePlayer();
                }
                return;
            }

            // A client may be in the lobby foyer or another scene while receiving
            // one-time join announcements from peers already in a dungeon. Keep the
            // remote player independent from the client's own loaded room until the
            // join/level snapshot makes the local client ready to host that world.
            if (NetworkManager.Instance.IsClient && !WorldSyncManager.Instance.IsClientWorldReady)
            {
                SuspendForWorldLoad();
                return;
            }
            // The first ready frame after a suspension re-registers the body, which also
            // re-enables the renderer that SuspendForWorldLoad hid.
            if (_suspendedForWorldLoad)
            {
                _suspendedForWorldLoad = false;
                RegisterWithGame();
            }

            // The slot, camera participation, input lock and invulnerability are re-asserted every
            // frame in case the game changed them.
            _player.PlayerIDX = ToNativePlayerIndex(_playerIndex);
            UpdateCameraParticipation();
            _player.CurrentInputState = PlayerInputState.OnlyMovement;
            if (!_player.IsInputOverridden)
                _player.SetInputOverride(InputOverride);

            if (_player.healthHaver != null)
                _player.healthHaver.IsVulnerable = false;
        }

        /// <summary>
        /// Runs after all Update calls, so the position, facing and sprite set here take effect for
        /// this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (_player == null || !_hasTarget) return;
            if (NetworkManager.Instance.IsClient && !WorldSyncManager.Instance.IsClientWorldReady) return;
            // The game keeps control while the body is under forced input.
            if (_player.usingForcedInput) return;

            Vector3 targetPosition = SamplePosition();
            float gap = Vector3.Distance(_player.transform.position, targetPosition);
            if (_player.specRigidbody != null)
            {
                // A gap over 1.5 units starts a timer, and any smaller gap cancels it.
                if (gap > 1.5f)
                {
                    if (_gapSince < 0f) _gapSince = Time.realtimeSinceStartup;
                }
                else
                {
                    _gapSince = -1f;
                }

                // The body warps when it is more than 4 units off, or has stayed more than 1.5
                // units off for 0.4 s. The buffer is then reduced to one snapshot at the latest
                // received position, dated at the current sample time, so interpolation restarts
                // there instead of replaying the old path.
                if (gap > 4f || (_gapSince >= 0f && Time.realtimeSinceStartup - _gapSince > 0.4f))
                {
                    _gapSince = -1f;
                    Snapshot latest = _snapshots.Count > 0
                        ? _snapshots[_snapshots.Count - 1]
                        : new Snapshot { SpriteId = _spriteId, Collection = _spriteCollectionName, FlipX = _flipX, Rolling = _isDodgeRolling };
                    _snapshots.Clear();
                    latest.Time = Time.realtimeSinceStartup - _interpolationDelay;
                    latest.Position = _targetPosition;
                    latest.Velocity = _networkVelocity;
                    _snapshots.Add(latest);
                    _player.WarpToPoint(targetPosition, false, false);
                }
                else
                {
                    // Steering adds 12 times the position error to the sampled velocity and caps
                    // the result at 24 units/s. Example: velocity (8,0) with error (1.4,0) gives
                    // (24.8,0), which is clamped to (24,0).
                    Vector2 correction = (targetPosition - _player.transform.position).XY();
                    Vector2 desired = _sampledVelocity + correction * 12.0f;
                    _player.specRigidbody.Velocity = Vector2.ClampMagnitude(desired, 24.0f);
                }
                _player.specRigidbody.RecheckTriggers = true;
            }
            else
            {
                // Without a rigidbody, the body uses frame-rate-independent smoothing. At 60 fps
                // the factor is about 1 - e^-0.3 ≈ 0.26 of the remaining distance per frame.
                _player.transform.position = Vector3.Lerp(_player.transform.position, targetPosition, 1f - Mathf.Exp(-18f * Time.deltaTime));
            }

            // PlayerController drives its own CurrentSprite from velocity & facing. The
            // position is controlled above, so seeding known network motion and facing
            // restores the four/eight-way walking animation.
            if (_aimDirection.sqrMagnitude > 0.01f)
                _player.ForceStaticFaceDirection(_aimDirection);
            // The sampled network sprite and colour are applied after facing, as the last visual
            // step of the frame.
            ApplyNetworkVisual();
            ApplyNetworkEquipment();
        }

        /// <summary>
        /// Skips the reflective call when the value already matches. A failed invoke is logged
        /// rather than thrown.
        /// </summary>
        private void SetIgnoredByCamera(bool ignored)
        {
            if (_player == null || IgnoredByCameraSetter == null || _player.IgnoredByCamera == ignored)
                return;
            try {
                IgnoredByCameraSetter.Invoke(_player, new object[] { ignored });
            } catch (Exception e) {
                Debug.LogWarning("[RemotePlayer] Could not update co-op camera participation: " + e.Message);
            }
        }

        /// <summary>
        /// The remote body counts for the co-op camera only when the world is ready and it shares a
        /// non-null room with the local primary player.
        /// </summary>
        private void UpdateCameraParticipation()
        {
            PlayerController local = ETGReflectionHelper.GetPrimaryPlayer() as PlayerController;
            bool loading = NetworkManager.Instance.IsClient && !WorldSyncManager.Instance.IsClientWorldReady;
            bool sameRoom = local != null && _player != null && local.CurrentRoom != null &&
                local.CurrentRoom == _player.CurrentRoom;
            SetIgnoredByCamera(loading || !sameRoom);
        }

        /// <summary>
        /// Called every Update while a client's world is loads. Clearing the buffer means stale
        /// dungeon snapshots are not sampled on resume. The body is warped only if it is more than
        /// 1 unit from the anchor.
        /// </summary>
        private void SuspendForWorldLoad()
        {
            _suspendedForWorldLoad = true;
            _snapshots.Clear();
            _gapSince = -1f;
            // Without a body, only the flag, buffer and gap timer are reset.
            if (_player == null) return;

            SetIgnoredByCamera(true);
            PlayerController local = ETGReflectionHelper.GetPrimaryPlayer() as PlayerController;
            Vector3 safeAnchor = local != null ? local.transform.position : _player.transform.position;
            // While the client's new level is still generating, keep this peer
            // attached to the client instead of following stale dungeon coordinates.
            if (local != null)
            {
                _targetPosition = safeAnchor;
                _networkVelocity = Vector2.zero;
            }
            if (_player.specRigidbody != null)
            {
                _player.specRigidbody.Velocity = Vector2.zero;
                if (local != null && Vector2.Distance(_player.transform.position, safeAnchor) > 1f)
                    _player.WarpToPoint(safeAnchor, false, false);
            }
            else if (local != null)
            {
                _player.transform.position = safeAnchor;
            }
            // Do not render a peer physically standing in the lobby/foyer while they are
            // entering a dungeon.
            if (_player.sprite != null)
                _player.sprite.renderer.enabled = false;
        }

        /// <summary>
        /// Throttled to four checks per second. It switches only to a matching gun already in the
        /// body's own inventory. If there is no match, the current gun is left as it is.
        /// </summary>
        private void ApplyNetworkEquipment()
        {
            if (_player == null || _player.inventory == null || Time.realtimeSinceStartup < _nextEquipmentRefresh)
                return;
            _nextEquipmentRefresh = Time.realtimeSinceStartup + 0.25f;
            Gun current = _player.CurrentGun;
            if (current != null && GunMatches(current)) return;
            for (int i = 0; i < _player.inventory.AllGuns.Count; i++)
            {
                Gun gun = _player.inventory.AllGuns[i];
                if (gun != null && GunMatches(gun))
                {
                    // Avoid gun-got announcements and cross-inventory pickups; this is
                    // a presentation synchronization of the player's equipped slot.
                    _player.ChangeToGunSlot(i, false);
                    return;
                }
            }
        }

        private bool GunMatches(Gun gun)
        {
            if (gun == null) return false;
            // An empty key falls back to comparing the numeric pickup id. Otherwise an ordinal key
            // comparison decides.
            if (string.IsNullOrEmpty(_gunKey)) return gun.PickupObjectId == _gunId;
            return string.Equals(ModCompatibility.GetPickupKey(gun), _gunKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns false without side effects until the world is ready and a primary player exists.
        /// The prefab comes from the character key or a fallback.
        /// </summary>
        private bool TryCreatePlayer()
        {
            // Creating a second PlayerController before the client's own lobby/level is
            // ready can leave the game with no valid primary player.
            if (NetworkManager.Instance.IsClient && !WorldSyncManager.Instance.IsClientWorldReady)
                return false;
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.PrimaryPlayer == null) return false;

            GameObject prefab = ResolvePlayerPrefab(_characterPrefabKey);
            if (prefab == null)
            {
                Debug.LogWarning("[RemotePlayer] Could not load a player prefab for " + _steamId);
                return false;
            }
            GameObject go = null;
            try {
                go = UnityEngine.Object.Instantiate(prefab, _targetPosition, Quaternion.identity);
                go.name = "GT_RemotePlayer_" + _steamId;
                UnityEngine.Object.DontDestroyOnLoad(go);
                PlayerController player = go.GetComponent<PlayerController>();
                if (player == null) {
                    UnityEngine.Object.Destroy(go);
                    return false;
                }
                // The network slot is mapped to native index 0 or 1.
                player.PlayerIDX = ToNativePlayerIndex(_playerIndex);
                player.ActorName = "Network Player " + _playerIndex;
                go.SetActive(true);
                player.CurrentInputState = PlayerInputState.OnlyMovement;
                player.SetInputOverride(InputOverride);
                if (player.healthHaver != null) player.healthHaver.IsVulnerable = false;
                if (player.specRigidbody != null)
                {
                    player.specRigidbody.CollideWithOthers = true;
                    player.specRigidbody.CollideWithTileMap = true;
                    // Reinitialised after the collision flags change so the rigidbody picks them
                    // up.
                    player.specRigidbody.Reinitialize();
                }
                // Assigned only after setup succeeds, which is what lets the catch block destroy
                // an unclaimed body.
                _player = player;
                RegisterWithGame();
                UpdateCameraParticipation();
                if (player.sprite != null) player.sprite.color = Color.white;
                Debug.Log("[RemotePlayer] Registered real PlayerController for " + _steamId + " in slot " + _playerIndex);
                return true;
            } catch (Exception e) {
                Debug.LogWarning("[RemotePlayer] PlayerController creation failed for " + _steamId + ": " + e);
                // A body that failed before it was taken as this player's is not left behind for the retry.
                if (go != null && _player == null) UnityEngine.Object.Destroy(go);
                return false;
            }
        }

        /// <summary>
        /// Switches the game to two-player co-op. Slot 1 always takes SecondaryPlayer, and any
        /// other slot takes it only when it is empty. Example: slot 2 with a secondary already set
        /// leaves that secondary in place.
        /// </summary>
        private void RegisterWithGame()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || _player == null) return;
            if (_player.sprite != null) _player.sprite.renderer.enabled = true;
            gm.CurrentGameType = GameManager.GameType.COOP_2_PLAYER;
            if (_playerIndex == 1 || gm.SecondaryPlayer == null) gm.SecondaryPlayer = _player;
            gm.RefreshAllPlayers();
            PlayerManager.Instance.RefreshGamePlayerArray();
            if (gm.PrimaryPlayer != null) gm.PrimaryPlayer.ReinitializeMovementRestrictors();
            if (gm.MainCameraController != null) gm.MainCameraController.ClearPlayerCache();
            if (PhysicsEngine.Instance != null && _player.specRigidbody != null)
                PhysicsEngine.Instance.RegisterOverlappingGhostCollisionExceptions(_player.specRigidbody);
            // The foyer and UI steps are wrapped so that a failure only warns. The earlier
            // registration steps have already been applied.
            try {
                if (gm.IsFoyer && Foyer.Instance != null)
                    Foyer.Instance.ProcessPlayerEnteredFoyer(_player);
                if (GameUIRoot.Instance != null)
                    GameUIRoot.Instance.ConvertCoreUIToCoopMode();
            } catch (Exception e) {
                Debug.LogWarning("[RemotePlayer] Co-op UI/foyer registration was incomplete: " + e.Message);
            }
        }

        /// <summary>
        /// Applies flip, sprite and tint from the fields last set by SamplePosition or Apply.
        /// </summary>
        private void ApplyNetworkVisual()
        {
            if (_player == null || _player.sprite == null) return;
            tk2dBaseSprite sprite = _player.sprite;
            sprite.FlipX = _flipX;
            // The collection lookup is retried at most once per second while the cached collection
            // is missing or has a different name.
            if (!string.IsNullOrEmpty(_spriteCollectionName) &&
                (_resolvedCollection == null || _resolvedCollection.name != _spriteCollectionName) &&
                Time.realtimeSinceStartup >= _nextCollectionRetry)
            {
                _nextCollectionRetry = Time.realtimeSinceStartup + 1.0f;
                _resolvedCollection = FindCollection(_spriteCollectionName);
            }
            // Uses the resolved collection when the id fits it. Otherwise it uses the body's
            // current collection if the id fits there. If neither fits, the sprite is left
            // unchanged.
            if (_resolvedCollection != null && _resolvedCollection.spriteDefinitions != null &&
                _spriteId >= 0 && _spriteId < _resolvedCollection.spriteDefinitions.Length)
                sprite.SetSprite(_resolvedCollection, _spriteId);
            else if (_spriteId >= 0 && sprite.Collection != null && sprite.Collection.spriteDefinitions != null && _spriteId < sprite.Collection.spriteDefinitions.Length)
                sprite.SetSprite(_spriteId);

            // Downed takes priority with a translucent grey. A dodge roll shows slight
            // transparency. Otherwise the sprite is white.
            sprite.color = _isDowned ? new Color(0.55f, 0.55f, 0.55f, 0.8f) :
                (_isDodgeRolling ? new Color(1f, 1f, 1f, 0.88f) : Color.white);
        }

        /// <summary>
        /// Tries the resource cache and then a resource load for the normalised key. If both fail,
        /// it repeats both for PlayerCoopCultist. It can still return null, which TryCreatePlayer
        /// logs.
        /// </summary>
        private static GameObject ResolvePlayerPrefab(string key)
        {
            string normalized = NormalizePrefabKey(key);
            GameObject prefab = null;
            if (!string.IsNullOrEmpty(normalized)) {
                prefab = ResourceCache.Acquire(normalized) as GameObject;
                if (prefab == null)
                    prefab = BraveResources.Load(normalized, ".prefab") as GameObject;
            }
            if (prefab == null)
                prefab = ResourceCache.Acquire("PlayerCoopCultist") as GameObject;
            if (prefab == null)
                prefab = BraveResources.Load("PlayerCoopCultist", ".prefab") as GameObject;
            return prefab;
        }

        /// <summary>
        /// Example: "X(Clone) " becomes "X". Null and empty input both yield "".
        /// </summary>
        private static string NormalizePrefabKey(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return value.Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// Example: slot 0 maps to 0, slots 1, 2 and 3 map to 1, and negative slots map to 0.
        /// </summary>
        private static int ToNativePlayerIndex(int networkSlot)
        {
            // Keep PlayerID 0 for the real local player.
            return networkSlot > 0 ? 1 : 0;
        }

        /// <summary>
        /// Scans every loaded collection asset and returns the first with an exact name match. The
        /// linear cost is why ApplyNetworkVisual throttles its calls.
        /// </summary>
        private static tk2dSpriteCollectionData FindCollection(string collectionName)
        {
            UnityEngine.Object[] collections = Resources.FindObjectsOfTypeAll(typeof(tk2dSpriteCollectionData));
            for (int i = 0; i < collections.Length; i++)
            {
                tk2dSpriteCollectionData candidate = collections[i] as tk2dSpriteCollectionData;
                if (candidate != null && candidate.name == collectionName)
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// One buffered state message. Time is on the local timeline produced by
        /// GetSnapshotTimelineTime, not the sender's clock.
        /// </summary>
        private struct Snapshot
        {
            public float Time;
            public Vector3 Position;
            public Vector2 Velocity;
            public int SpriteId;
            public string Collection;
            public bool FlipX;
            public bool Rolling;
        }
    }
}
