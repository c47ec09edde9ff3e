/*
 * Keeps this game's player state in step with the other networked players. It watches the bound
 * local PlayerController through its events and through Harmony patches on pickup methods, then
 * sends vitals, projectiles, beams, item and blank uses, pickups and inventory snapshots. A client
 * sends these to the host; the host passes them to its own local handlers. Packets received back
 * are applied onto local or remote PlayerControllers. Update drives the timed sends, while the
 * networking layer calls the Apply, Record and SendTo methods. The host alone numbers ground
 * pickups, checks pickup range and keeps pickup and inventory history to replay to joining
 * players.
 */
using System;
using System.Collections.Generic;
using GungeonTogether.Networking.Packets;
using GungeonTogether.Networking.Steam;
using GungeonTogether.Networking;
using GungeonTogether.Systems.Logging;
using HarmonyLib;
using Reflection = System.Reflection;
using UnityEngine;
using Debug = GungeonTogether.Systems.Logging.Debug;

namespace GungeonTogether.Networking.Sync
{
    /// <summary>
    /// Applies networked combat, healing, pickups and downed states to the real PlayerController.
    /// </summary>
    public class GameplaySyncManager : MonoBehaviour
    {
        /// <summary>
        /// Single instance reached through Instance; the static Harmony patch methods read it
        /// directly and let the game run normally while it is null.
        /// </summary>
        private static GameplaySyncManager _instance;
        /// <summary>
        /// The first read creates the instance on a new GameObject that survives scene loads.
        /// Creating it runs Awake, which installs the Harmony patches, so the first read of
        /// Instance also turns the pickup hooks on.
        /// </summary>
        public static GameplaySyncManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("GameplaySyncManager");
                    _instance = go.AddComponent<GameplaySyncManager>();
                    UnityEngine.Object.DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Local PlayerController whose events are currently subscribed; BindLocalPlayer swaps it
        /// when the primary player changes.
        /// </summary>
        private PlayerController _boundPlayer;
        /// <summary>
        /// Real-time deadlines for the next vitals and beam sends; setting _nextVitalsTime to zero
        /// forces a vitals send on the next Update.
        /// </summary>
        private float _nextVitalsTime;
        private float _nextBeamTime;
        /// <summary>
        /// Intervals are seconds of Time.realtimeSinceStartup. PickupMatchDistance is in world
        /// units and bounds how far a packet position may be from the local pickup it is matched
        /// to.
        /// </summary>
        private const float VitalsInterval = 0.2f;
        private const float BeamInterval = 0.05f;
        private const float PickupMatchDistance = 2.25f;
        private const float ReviveSeconds = 3.0f;
        private const float GroundPickupScanInterval = 0.5f;
        private const float InventoryScanInterval = 0.35f;
        private const float InventoryHeartbeatInterval = 2.0f;
        private const float InventoryConfirmationDelay = 0.45f;
        /// <summary>
        /// Beam ids are local to this sender; receivers key beams by sender id plus this id, so ids
        /// from different players never collide.
        /// </summary>
        private int _nextBeamId = 1;
        /// <summary>
        /// Each _applying flag is true only while a change from the network is being applied. The
        /// matching local hook then ignores the effect it triggers instead of sending it back out.
        /// </summary>
        private bool _applyingRemoteBeam;
        private bool _applyingRemoteItem;
        private bool _applyingRemoteBlank;
        private bool _applyingRemotePickup;
        private bool _applyingInventory;
        /// <summary>
        /// An extra item must be missing from two different inventory revisions before it is taken
        /// from a remote player, and giving a missing item is attempted at most once every three
        /// seconds per item.
        /// </summary>
        private const int RemovalConfirmations = 2;
        private const float GiveRetrySeconds = 3f;
        /// <summary>
        /// Keyed by player id, '|', category prefix and item identity; the value pairs the last
        /// revision that voted with the number of distinct revisions that have voted.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<uint, int>> _removalVotes = new Dictionary<string, KeyValuePair<uint, int>>();
        private readonly Dictionary<string, float> _giveRetryAt = new Dictionary<string, float>();
        // Items that a player's own snapshots listed: only those are dropped by the host when they go (a body's starting kit is not).
        private readonly HashSet<string> _heldItems = new HashSet<string>();
        /// <summary>
        /// Latest vitals per player, the local one included, and the real time each was recorded.
        /// </summary>
        private readonly Dictionary<ulong, PlayerVitalsPacket> _vitals = new Dictionary<ulong, PlayerVitalsPacket>();
        private readonly Dictionary<ulong, float> _vitalsTime = new Dictionary<ulong, float>();
        /// <summary>
        /// Revive progress per player; UpdateRevives empties it.
        /// </summary>
        private readonly Dictionary<ulong, float> _reviveProgress = new Dictionary<ulong, float>();
        /// <summary>
        /// Whether the local player is in the state set by TryEnterDowned; ApplyRevive and
        /// ClearNetworkState reset it.
        /// </summary>
        private bool _isDowned;
        /// <summary>
        /// Beams fired locally, by local beam id, still reported on each beam tick.
        /// </summary>
        private readonly Dictionary<int, LocalBeamInfo> _localBeams = new Dictionary<int, LocalBeamInfo>();
        /// <summary>
        /// Beams created here for other players, keyed 'playerId:beamId'.
        /// </summary>
        private readonly Dictionary<string, BeamController> _remoteBeams = new Dictionary<string, BeamController>();
        /// <summary>
        /// Host record of authoritative pickups for the current world. _pickupHistoryKeys
        /// deduplicates it, and it is replayed to joining players.
        /// </summary>
        private readonly List<ItemPickupPacket> _pickupHistory = new List<ItemPickupPacket>();
        private readonly HashSet<string> _pickupHistoryKeys = new HashSet<string>();
        private string _pickupHistoryWorld = "";
        private int _nextGroundPickupId = 1;
        /// <summary>
        /// Host side: the network id given to each loose ground pickup. Client side: the local
        /// pickup bound to each host id.
        /// </summary>
        private readonly Dictionary<PickupObject, int> _hostGroundPickupIds = new Dictionary<PickupObject, int>();
        private readonly Dictionary<int, PickupObject> _clientGroundPickups = new Dictionary<int, PickupObject>();
        /// <summary>
        /// Client pickup claims sent to the host, keyed by GetPickupClaimKey, with the real time
        /// each was last sent.
        /// </summary>
        private readonly Dictionary<string, float> _pendingPickupClaims = new Dictionary<string, float>();
        private float _nextGroundPickupScan;
        private float _nextInventoryScan;
        private float _lastInventoryHeartbeat;
        /// <summary>
        /// Rises on every inventory send; receivers drop snapshots whose revision is not above the
        /// last one they accepted.
        /// </summary>
        private uint _localInventoryRevision;
        /// <summary>
        /// Real time when a follow-up confirmation snapshot is due after a change, or -1 when none
        /// is pending.
        /// </summary>
        private float _inventoryConfirmationDue = -1f;
        private string _lastInventoryFingerprint = "";
        /// <summary>
        /// Latest accepted inventory snapshot and its revision for each remote player.
        /// </summary>
        private readonly Dictionary<ulong, PlayerInventoryPacket> _inventorySnapshots = new Dictionary<ulong, PlayerInventoryPacket>();
        private readonly Dictionary<ulong, uint> _inventoryRevisions = new Dictionary<ulong, uint>();

        /// <summary>
        /// Bookkeeping for one locally fired beam: its local id, the live controller, and the gun
        /// and projectile identity sent with every state packet.
        /// </summary>
        private class LocalBeamInfo
        {
            public int Id;
            public BeamController Beam;
            public int GunId;
            public string GunKey;
            public string ProjectileName;
        }

        private void Awake()
        {
            // Runs once per component, and Instance creates the component only once.
            InstallPatches();
        }

        private void Update()
        {
            // Binding runs every frame even when offline, so the local handlers are already
            // attached when a session starts.
            BindLocalPlayer();
            if (!IsNetworkReady()) return;

            // Each timed task reschedules from the current time, so a long frame delays the next
            // send rather than causing a burst of catch-up sends.
            if (Time.realtimeSinceStartup >= _nextVitalsTime)
            {
                _nextVitalsTime = Time.realtimeSinceStartup + VitalsInterval;
                SendLocalVitals();
            }
            if (Time.realtimeSinceStartup >= _nextBeamTime)
            {
                _nextBeamTime = Time.realtimeSinceStartup + BeamInterval;
                SendLocalBeamStates();
            }
            if (Time.realtimeSinceStartup >= _nextInventoryScan)
            {
                _nextInventoryScan = Time.realtimeSinceStartup + InventoryScanInterval;
                SendLocalInventory(false);
                // Stored snapshots are applied again on every scan, not only when they arrive. A
                // remote player whose controller appears after its snapshot therefore still gets
                // reconciled, and gives that failed are retried.
                ApplyPendingInventorySnapshots();
            }

            // Revive bookkeeping and ground pickup numbering are host duties; clients learn of
            // ground pickups through ApplyGroundPickupSpawn.
            if (NetworkManager.Instance.IsHost)
            {
                UpdateRevives();
                if (Time.realtimeSinceStartup >= _nextGroundPickupScan)
                {
                    _nextGroundPickupScan = Time.realtimeSinceStartup + GroundPickupScanInterval;
                    ScanGroundPickups();
                }
            }
        }

        /// <summary>
        /// A host is ready as soon as it has a Host object; a client also needs a connected Client.
        /// </summary>
        private bool IsNetworkReady()
        {
            if (NetworkManager.Instance.IsHost)
                return NetworkManager.Instance.Host != null;
            return NetworkManager.Instance.IsClient && NetworkManager.Instance.Client != null && NetworkManager.Instance.Client.IsConnected;
        }

        /// <summary>
        /// Returns early when the primary player is unchanged, so handlers are subscribed exactly
        /// once. On a change the old controller is unsubscribed before the new one is subscribed,
        /// and a null primary leaves nothing subscribed.
        /// </summary>
        private void BindLocalPlayer()
        {
            var player = ETGReflectionHelper.GetPrimaryPlayer() as PlayerController;
            if (player == _boundPlayer) return;
            if (_boundPlayer != null)
            {
                _boundPlayer.PostProcessProjectile -= OnLocalProjectile;
                _boundPlayer.PostProcessBeam -= OnLocalBeam;
                _boundPlayer.OnUsedPlayerItem -= OnLocalItemUsed;
                _boundPlayer.OnUsedBlank -= OnLocalBlankUsed;
            }
            _boundPlayer = player;
            if (_boundPlayer != null)
            {
                _boundPlayer.PostProcessProjectile += OnLocalProjectile;
                _boundPlayer.PostProcessBeam += OnLocalBeam;
                _boundPlayer.OnUsedPlayerItem += OnLocalItemUsed;
                _boundPlayer.OnUsedBlank += OnLocalBlankUsed;
            }
        }

        /// <summary>
        /// Reports the local player's blank. The host passes the packet to its own handler; a
        /// client sends it reliably on channel 0. Blanks applied from the network are ignored
        /// through _applyingRemoteBlank.
        /// </summary>
        private void OnLocalBlankUsed(PlayerController player, int remainingBlanks)
        {
            if (_applyingRemoteBlank || !IsNetworkReady() || player != _boundPlayer) return;
            var packet = new PlayerBlankUsedPacket
            {
                PlayerId = Networking.Steam.SteamReflectionHelper.GetLocalSteamId(),
                RemainingBlanks = remainingBlanks
            };
            if (NetworkManager.Instance.IsHost)
                NetworkManager.Instance.Host.HandleLocalBlankUsed(packet);
            else
                NetworkManager.Instance.Client.SendPacket(0, packet, reliable: true);
        }

        /// <summary>
        /// Targets the bound player for the local id, otherwise that player's remote controller,
        /// and does nothing when neither is known.
        /// </summary>
        public void ApplyRemoteBlankUsed(PlayerBlankUsedPacket packet)
        {
            var player = packet.PlayerId == SteamReflectionHelper.GetLocalSteamId()
                ? _boundPlayer
                : PlayerManager.Instance.GetRemotePlayerController(packet.PlayerId);
            if (player == null) return;

            try
            {
                _applyingRemoteBlank = true;
                // The count is raised to at least one before forcing the blank, so the forced
                // blank has a charge to spend, and is then set to the sender's count. Example:
                // RemainingBlanks 2 gives 3, the blank fires, then 2. RemainingBlanks 0 gives 1,
                // then 0. Negative counts end at zero.
                player.Blanks = Mathf.Max(1, packet.RemainingBlanks + 1);
                player.ForceConsumableBlank();
                player.Blanks = Mathf.Max(0, packet.RemainingBlanks);
            }
            finally
            {
                _applyingRemoteBlank = false;
            }
        }

        /// <summary>
        /// Reports the local player's active item use by pickup id and key, routed like blanks.
        /// </summary>
        private void OnLocalItemUsed(PlayerController player, PlayerItem item)
        {
            if (_applyingRemoteItem || !IsNetworkReady() || player != _boundPlayer || item == null) return;
            var packet = new PlayerItemUsedPacket
            {
                PlayerId = SteamReflectionHelper.GetLocalSteamId(),
                PickupId = item.PickupObjectId,
                PickupKey = ModCompatibility.GetPickupKey(item)
            };
            if (NetworkManager.Instance.IsHost)
                NetworkManager.Instance.Host.HandleLocalItemUsed(packet);
            else
                NetworkManager.Instance.Client.SendPacket(0, packet, reliable: true);
        }

        /// <summary>
        /// Uses only the first active item on the target that matches the packet's key, or its id
        /// when the key is empty; with no match nothing happens. A Use that throws is logged, and
        /// the echo flag is still cleared.
        /// </summary>
        public void ApplyRemoteItemUsed(PlayerItemUsedPacket packet)
        {
            var player = packet.PlayerId == SteamReflectionHelper.GetLocalSteamId()
                ? _boundPlayer
                : PlayerManager.Instance.GetRemotePlayerController(packet.PlayerId);
            if (player == null) return;
            foreach (var item in player.activeItems)
            {
                if (item == null || !PickupMatches(item, packet.PickupKey, packet.PickupId)) continue;
                try
                {
                    _applyingRemoteItem = true;
                    item.Use(player, out float _);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[GameplaySync] Remote active item failed: " + ex.Message);
                }
                finally
                {
                    _applyingRemoteItem = false;
                }
                return;
            }
        }

        /// <summary>
        /// Sends a copy of each projectile the local player spawns. Copies made from another
        /// player's packet carry SpawnedFromOtherPlayerProjectile and are skipped, so they are not
        /// sent on again.
        /// </summary>
        private void OnLocalProjectile(Projectile projectile, float effectChanceScalar)
        {
            if (!IsNetworkReady() || projectile == null || projectile.SpawnedFromOtherPlayerProjectile) return;
            // The gun id comes from the projectile's source gun, else from the current gun; with
            // neither, the projectile is not reported.
            int gunId = -1;
            if (projectile.PossibleSourceGun != null)
                gunId = projectile.PossibleSourceGun.PickupObjectId;
            else if (_boundPlayer != null && _boundPlayer.CurrentGun != null)
                gunId = _boundPlayer.CurrentGun.PickupObjectId;
            if (gunId < 0) return;

            ulong localId = SteamReflectionHelper.GetLocalSteamId();
            var packet = new ProjectileFiredPacket
            {
                PlayerId = localId,
                GunId = gunId,
                GunKey = ModCompatibility.GetPickupKey(projectile.PossibleSourceGun != null ? projectile.PossibleSourceGun : (_boundPlayer != null ? _boundPlayer.CurrentGun : null)),
                ProjectileName = NormalizePrefabName(projectile.name),
                Position = projectile.transform.position,
                Direction = projectile.Direction,
                Speed = projectile.Speed,
                Damage = projectile.baseData != null ? projectile.baseData.damage : projectile.ModifiedDamage
            };
            // Projectile packets go unreliably, unlike blank and item-use packets.
            if (NetworkManager.Instance.IsHost)
                NetworkManager.Instance.Host.HandleLocalProjectile(packet);
            else
                NetworkManager.Instance.Client.SendPacket(0, packet, reliable: false);
        }

        /// <summary>
        /// Rebuilds a shot from the gun's projectile prefab. When authoritative is false the copy's
        /// damage is set to zero, so it is shown but harmless here; otherwise it keeps the sent
        /// damage.
        /// </summary>
        public void ApplyRemoteProjectile(ProjectileFiredPacket packet, bool authoritative)
        {
            try
            {
                var gun = ModCompatibility.ResolvePickup(packet.GunKey, packet.GunId) as Gun;
                var projectile = ResolveProjectile(gun, packet.ProjectileName);
                if (projectile == null) return;
                // The direction becomes a Z rotation in degrees: (0, 1) gives 90 and (-1, 0) gives
                // 180.
                float angle = Mathf.Atan2(packet.Direction.y, packet.Direction.x) * Mathf.Rad2Deg;
                var spawnedObject = SpawnManager.SpawnProjectile(projectile.gameObject, packet.Position, Quaternion.Euler(0f, 0f, angle), true);
                var spawned = spawnedObject != null ? spawnedObject.GetComponent<Projectile>() : null;
                if (spawned == null) return;
                spawned.SpawnedFromOtherPlayerProjectile = true;
                spawned.Direction = packet.Direction.normalized;
                spawned.Speed = packet.Speed;
                var owner = PlayerManager.Instance.GetRemotePlayerController(packet.PlayerId);
                // An unknown shooter falls back to the local primary player, so the projectile
                // still gets an Owner and a Shooter.
                if (owner == null) owner = ETGReflectionHelper.GetPrimaryPlayer() as PlayerController;
                if (owner != null)
                {
                    spawned.Owner = owner;
                    spawned.Shooter = owner.specRigidbody;
                }
                if (spawned.baseData != null)
                    spawned.baseData.damage = authoritative ? packet.Damage : 0f;
                spawned.SendInDirection(packet.Direction.normalized, true, true);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[GameplaySync] Could not spawn remote projectile: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts tracking a new local beam and sends its first active state. A beam already
        /// tracked is ignored, and beams created by ApplyRemoteBeam are skipped through
        /// _applyingRemoteBeam.
        /// </summary>
        private void OnLocalBeam(BeamController beam)
        {
            if (_applyingRemoteBeam || !IsNetworkReady() || beam == null) return;
            foreach (var tracked in _localBeams.Values) if (tracked.Beam == beam) return;
            var gun = beam.Gun != null ? beam.Gun : (_boundPlayer != null ? _boundPlayer.CurrentGun : null);
            var projectile = beam.projectile;
            var info = new LocalBeamInfo
            {
                Id = _nextBeamId++,
                Beam = beam,
                GunId = gun != null ? gun.PickupObjectId : -1,
                GunKey = ModCompatibility.GetPickupKey(gun),
                ProjectileName = projectile != null ? NormalizePrefabName(projectile.name) : ""
            };
            _localBeams[info.Id] = info;
            SendBeamState(info, true);
        }

        /// <summary>
        /// Runs every BeamInterval. A tracked beam whose controller is gone sends one final
        /// inactive state and is dropped. Its id is collected first because a dictionary cannot
        /// change while it is being enumerated.
        /// </summary>
        private void SendLocalBeamStates()
        {
            if (_localBeams.Count == 0) return;
            var finished = new List<int>();
            foreach (var pair in _localBeams)
            {
                var info = pair.Value;
                if (info.Beam == null)
                {
                    SendBeamState(info, false);
                    finished.Add(pair.Key);
                    continue;
                }
                SendBeamState(info, true);
            }
            foreach (int id in finished) _localBeams.Remove(id);
        }

        /// <summary>
        /// Inactive states carry a zero origin, a rightward direction and a zero damage modifier.
        /// Active updates repeat every tick and go unreliably, while the closing inactive state
        /// goes reliably so the remote beam gets destroyed.
        /// </summary>
        private void SendBeamState(LocalBeamInfo info, bool active)
        {
            var packet = new PlayerBeamStatePacket
            {
                PlayerId = SteamReflectionHelper.GetLocalSteamId(),
                BeamId = info.Id,
                GunId = info.GunId,
                GunKey = info.GunKey,
                ProjectileName = info.ProjectileName,
                Origin = active && info.Beam != null ? info.Beam.Origin : Vector2.zero,
                Direction = active && info.Beam != null ? info.Beam.Direction : Vector2.right,
                DamageModifier = active && info.Beam != null ? info.Beam.DamageModifier : 0f,
                Active = active
            };
            if (NetworkManager.Instance.IsHost)
                NetworkManager.Instance.Host.HandleLocalBeam(packet);
            else if (NetworkManager.Instance.Client != null)
                NetworkManager.Instance.Client.SendPacket(0, packet, reliable: !active);
        }

        /// <summary>
        /// The first active state for a key creates the remote beam, and later ones update it; an
        /// inactive state destroys and forgets it. If the stored controller has died, a new one is
        /// created.
        /// </summary>
        public void ApplyRemoteBeam(PlayerBeamStatePacket packet, bool authoritative)
        {
            string key = packet.PlayerId + ":" + packet.BeamId;
            if (!packet.Active)
            {
                if (_remoteBeams.TryGetValue(key, out BeamController old) && old != null)
                    old.DestroyBeam();
                _remoteBeams.Remove(key);
                return;
            }

            if (!_remoteBeams.TryGetValue(key, out BeamController beam) || beam == null)
            {
                var gun = ModCompatibility.ResolvePickup(packet.GunKey, packet.GunId) as Gun;
                var projectile = ResolveProjectile(gun, packet.ProjectileName);
                var owner = PlayerManager.Instance.GetRemotePlayerController(packet.PlayerId);
                if (owner == null) owner = ETGReflectionHelper.GetPrimaryPlayer() as PlayerController;
                // Without a resolvable projectile or an owner the state is dropped; the next
                // tick's packet tries again.
                if (projectile == null || owner == null) return;
                float angle = Mathf.Atan2(packet.Direction.y, packet.Direction.x) * Mathf.Rad2Deg;
                try
                {
                    _applyingRemoteBeam = true;
                    // The flag is set around FreeFireBeam so that, should it raise the local beam
                    // event, OnLocalBeam ignores the new beam.
                    beam = BeamController.FreeFireBeam(projectile, owner, angle, 3600f, false);
                }
                finally
                {
                    _applyingRemoteBeam = false;
                }
                if (beam == null) return;
                beam.Gun = gun;
                _remoteBeams[key] = beam;
            }

            beam.Origin = packet.Origin;
            beam.Direction = packet.Direction.normalized;
            // Only an authoritative copy carries damage and hits enemies; no copy made here ever
            // hits players.
            beam.DamageModifier = authoritative ? packet.DamageModifier : 0f;
            beam.HitsEnemies = authoritative;
            beam.HitsPlayers = false;
        }

        /// <summary>
        /// Finds the projectile prefab whose normalized name matches. In each module it checks the
        /// normal projectiles, then the charge projectiles, then the optional final projectile.
        /// With no match it returns the first projectile seen in the volley, then the default
        /// module's first projectile, else null. A null gun always gives null.
        /// </summary>
        private static Projectile ResolveProjectile(Gun gun, string projectileName)
        {
            if (gun == null) return null;
            Projectile fallback = null;
            var volley = gun.Volley;
            if (volley != null && volley.projectiles != null)
            {
                foreach (var module in volley.projectiles)
                {
                    if (module == null) continue;
                    if (module.projectiles != null)
                    {
                        foreach (var proj in module.projectiles)
                        {
                            if (fallback == null) fallback = proj;
                            if (MatchesProjectile(proj, projectileName)) return proj;
                        }
                    }
                    if (module.chargeProjectiles != null)
                    {
                        foreach (var charge in module.chargeProjectiles)
                        {
                            Projectile proj = charge != null ? charge.Projectile : null;
                            if (fallback == null) fallback = proj;
                            if (MatchesProjectile(proj, projectileName)) return proj;
                        }
                    }
                    if (module.usesOptionalFinalProjectile && MatchesProjectile(module.finalProjectile, projectileName))
                        return module.finalProjectile;
                }
            }
            if (fallback != null) return fallback;
            if (gun.DefaultModule != null && gun.DefaultModule.projectiles != null && gun.DefaultModule.projectiles.Count > 0)
                return gun.DefaultModule.projectiles[0];
            return null;
        }

        private static bool MatchesProjectile(Projectile projectile, string projectileName)
        {
            // An empty name never matches, so a packet without a name always gets the fallback
            // projectile.
            return projectile != null && !string.IsNullOrEmpty(projectileName) &&
                   string.Equals(NormalizePrefabName(projectile.name), projectileName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Strips Unity's '(Clone)' suffix so instance and prefab names compare equal:
        /// 'Bullet(Clone)' becomes 'Bullet'. Null or empty input gives an empty string.
        /// </summary>
        private static string NormalizePrefabName(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return value.Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// Resets every per-session table and counter and destroys remote beams, so a new session
        /// numbers beams and ground pickups from 1 again.
        /// </summary>
        public void ClearNetworkState()
        {
            foreach (var beam in _remoteBeams.Values)
                if (beam != null) beam.DestroyBeam();
            _remoteBeams.Clear();
            _localBeams.Clear();
            _nextBeamId = 1;
            _vitals.Clear();
            _vitalsTime.Clear();
            _reviveProgress.Clear();
            _isDowned = false;
            _pickupHistory.Clear();
            _pickupHistoryKeys.Clear();
            _pickupHistoryWorld = "";
            _hostGroundPickupIds.Clear();
            _clientGroundPickups.Clear();
            _pendingPickupClaims.Clear();
            _nextGroundPickupId = 1;
            _inventorySnapshots.Clear(); _inventoryRevisions.Clear();
            _removalVotes.Clear(); _giveRetryAt.Clear(); _heldItems.Clear();
            _lastInventoryFingerprint = "";
            _lastInventoryHeartbeat = 0f;
            _inventoryConfirmationDue = -1f;
            _localInventoryRevision = 0u;
        }

        /// <summary>
        /// Applies a pickup claim to the real PlayerController by invoking the pickup's own Pickup
        /// method through reflection. Returns true only when that call completes.
        /// </summary>
        public bool ApplyRemotePickup(ItemPickupPacket packet)
        {
            PickupObject target = null;
            // A non-zero WorldObjectId is looked up first: the host searches its id table, and a
            // client searches its binding table.
            if (packet.WorldObjectId > 0)
            {
                if (NetworkManager.Instance.IsHost)
                {
                    foreach (var pair in _hostGroundPickupIds)
                        if (pair.Value == packet.WorldObjectId && pair.Key != null) { target = pair.Key; break; }
                }
                else _clientGroundPickups.TryGetValue(packet.WorldObjectId, out target);
            }
            // Without an id match, the nearest active loose pickup (one with a DebrisObject)
            // strictly within 2.25 units is chosen. It must have the same key, or the same id when
            // the key is empty. Example: matches at 1.0 and 2.0 units pick the one at 1.0, and one
            // at 2.25 is ignored.
            float best = PickupMatchDistance;
            var pickups = UnityEngine.Object.FindObjectsOfType<PickupObject>();
            foreach (var pickup in pickups)
            {
                if (target != null) break;
                if (pickup == null || !pickup.gameObject.activeInHierarchy || pickup.GetComponent<DebrisObject>() == null) continue;
                string key = ModCompatibility.GetPickupKey(pickup);
                bool matches = !string.IsNullOrEmpty(packet.PickupKey)
                    ? string.Equals(key, packet.PickupKey, StringComparison.Ordinal)
                    : pickup.PickupObjectId == packet.PickupId;
                if (!matches) continue;
                float distance = Vector2.Distance(pickup.transform.position, packet.Position);
                if (distance < best) { target = pickup; best = distance; }
            }
            if (target == null) return false;
            var claimant = packet.PlayerId == SteamReflectionHelper.GetLocalSteamId()
                ? ETGReflectionHelper.GetPrimaryPlayer() as PlayerController
                : PlayerManager.Instance.GetRemotePlayerController(packet.PlayerId);
            // An unknown claimant cannot receive the item, so the ground copy is destroyed anyway
            // and the claim reports failure.
            if (claimant == null)
            {
                UnityEngine.Object.Destroy(target.gameObject);
                return false;
            }
            // The host rejects another player's claim when that player's center is more than 3.5
            // units from the pickup; the host's own claims are not checked.
            if (NetworkManager.Instance.IsHost && packet.PlayerId != SteamReflectionHelper.GetLocalSteamId() &&
                Vector2.Distance(claimant.CenterPosition, target.transform.position) > 3.5f)
            {
                Debug.LogWarning("[GameplaySync] Rejected out-of-range pickup claim from " + packet.PlayerId);
                return false;
            }
            try
            {
                // While the flag is set, PickupPrefix lets the original Pickup run and
                // OnLocalPickup stays silent, so applying a claim never creates a new claim.
                _applyingRemotePickup = true;
                var pickupMethod = target.GetType().GetMethod("Pickup", Reflection.BindingFlags.Public | Reflection.BindingFlags.NonPublic | Reflection.BindingFlags.Instance, null, new Type[] { typeof(PlayerController) }, null);
                if (pickupMethod == null) return false;
                pickupMethod.Invoke(target, new object[] { claimant });
                // After success the ground binding and the matching pending claim are forgotten.
                if (packet.WorldObjectId > 0) _clientGroundPickups.Remove(packet.WorldObjectId);
                _pendingPickupClaims.Remove(GetPickupClaimKey(packet.PickupKey, packet.PickupId, packet.Position));
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[GameplaySync] Could not apply remote pickup to PlayerController: " + ex.Message);
                // When the Pickup call throws, the ground copy is destroyed and false is returned.
                if (target != null) UnityEngine.Object.Destroy(target.gameObject);
                return false;
            }
            finally { _applyingRemotePickup = false; }
        }

        /// <summary>
        /// Host only, every GroundPickupScanInterval. It broadcasts Present=false for registered
        /// pickups that no longer exist, then registers every active loose pickup that has no
        /// number yet. Destroyed entries are collected before removal because the dictionary cannot
        /// change while enumerated.
        /// </summary>
        private void ScanGroundPickups()
        {
            var missing = new List<KeyValuePair<PickupObject, int>>();
            foreach (var pair in _hostGroundPickupIds)
                if (pair.Key == null) missing.Add(pair);
            foreach (var pair in missing)
            {
                _hostGroundPickupIds.Remove(pair.Key);
                if (NetworkManager.Instance.Host != null)
                    NetworkManager.Instance.Host.Broadcast(new GroundPickupSpawnPacket { WorldObjectId = pair.Value, Present = false }, 0, true);
            }
            var pickups = UnityEngine.Object.FindObjectsOfType<PickupObject>();
            foreach (var pickup in pickups)
            {
                if (pickup == null || !pickup.gameObject.activeInHierarchy || pickup.GetComponent<DebrisObject>() == null) continue;
                RegisterHostGroundPickup(pickup);
            }
        }

        private int RegisterHostGroundPickup(PickupObject pickup)
        {
            // Returns 0 for null or non-debris pickups; 0 means no ground id everywhere in this
            // class.
            if (pickup == null || pickup.GetComponent<DebrisObject>() == null) return 0;
            if (_hostGroundPickupIds.TryGetValue(pickup, out int id)) return id;
            // A new pickup takes the next id and is announced to all players reliably; a known
            // pickup keeps its id without another broadcast.
            id = _nextGroundPickupId++;
            _hostGroundPickupIds[pickup] = id;
            if (NetworkManager.Instance.Host != null)
                NetworkManager.Instance.Host.Broadcast(CreateGroundPickupPacket(pickup, id), 0, true);
            return id;
        }

        private static GroundPickupSpawnPacket CreateGroundPickupPacket(PickupObject pickup, int id)
        {
            return new GroundPickupSpawnPacket
            {
                WorldObjectId = id,
                PickupId = pickup.PickupObjectId,
                PickupKey = ModCompatibility.GetPickupKey(pickup),
                Position = pickup.transform.position,
                Present = true
            };
        }

        /// <summary>
        /// Brings a joining player up to date. It rescans first so the table is current, then sends
        /// every live ground pickup reliably to that player alone.
        /// </summary>
        public void SendGroundPickupSnapshotTo(ulong targetId)
        {
            if (!NetworkManager.Instance.IsHost) return;
            ScanGroundPickups();
            foreach (var pair in _hostGroundPickupIds)
            {
                var pickup = pair.Key;
                if (pickup == null) continue;
                NetworkManager.Instance.Host.SendPacket(targetId, CreateGroundPickupPacket(pickup, pair.Value), true);
            }
        }

        /// <summary>
        /// Client side. Present=false destroys and unbinds the local copy. Otherwise a live copy
        /// already bound to the id is kept. Failing that, the first active matching loose pickup
        /// within 2.25 units that no other id has claimed is adopted. Only when none exists is the
        /// item spawned from its prefab at the sent position.
        /// </summary>
        public void ApplyGroundPickupSpawn(GroundPickupSpawnPacket packet)
        {
            if (!packet.Present)
            {
                if (_clientGroundPickups.TryGetValue(packet.WorldObjectId, out PickupObject old) && old != null)
                    UnityEngine.Object.Destroy(old.gameObject);
                _clientGroundPickups.Remove(packet.WorldObjectId);
                return;
            }
            if (_clientGroundPickups.TryGetValue(packet.WorldObjectId, out PickupObject existing) && existing != null)
                return;

            var pickups = UnityEngine.Object.FindObjectsOfType<PickupObject>();
            foreach (var pickup in pickups)
            {
                if (pickup == null || !pickup.gameObject.activeInHierarchy || pickup.GetComponent<DebrisObject>() == null) continue;
                bool matches = !string.IsNullOrEmpty(packet.PickupKey)
                    ? string.Equals(ModCompatibility.GetPickupKey(pickup), packet.PickupKey, StringComparison.Ordinal)
                    : pickup.PickupObjectId == packet.PickupId;
                if (!matches || Vector2.Distance(pickup.transform.position, packet.Position) > PickupMatchDistance || _clientGroundPickups.ContainsValue(pickup)) continue;
                _clientGroundPickups[packet.WorldObjectId] = pickup;
                return;
            }
            var prefab = ModCompatibility.ResolvePickup(packet.PickupKey, packet.PickupId);
            if (prefab == null) return;
            var debris = LootEngine.SpawnItem(prefab.gameObject, packet.Position, Vector2.zero, 0f, false, true, false);
            var spawned = debris != null ? debris.GetComponent<PickupObject>() : null;
            if (spawned != null) _clientGroundPickups[packet.WorldObjectId] = spawned;
        }

        /// <summary>
        /// Stores a pickup once for replay. With a transaction id the key is session, epoch and
        /// transaction. Otherwise it is player, key, id and position rounded to quarter units:
        /// (10.3, -2.6) becomes 41,-10.
        /// </summary>
        public void RecordAuthoritativePickup(ItemPickupPacket packet)
        {
            EnsurePickupHistoryWorld();
            string key = packet.TransactionId != 0
                ? packet.WorldSessionId + "|" + packet.WorldEpoch + "|" + packet.TransactionId
                : packet.PlayerId + "|" + packet.PickupKey + "|" + packet.PickupId + "|" +
                  Mathf.RoundToInt(packet.Position.x * 4f) + "," + Mathf.RoundToInt(packet.Position.y * 4f);
            if (_pickupHistoryKeys.Add(key)) _pickupHistory.Add(packet);
        }

        /// <summary>
        /// Replays the current world's pickup history reliably to one player; if the world has
        /// changed, the history is reset first.
        /// </summary>
        public void SendPickupSnapshotTo(ulong targetId)
        {
            EnsurePickupHistoryWorld();
            foreach (var packet in _pickupHistory)
                NetworkManager.Instance.Host.SendPacket(targetId, packet, true);
        }

        private void EnsurePickupHistoryWorld()
        {
            // The world is 'foyer', or the level name plus run seed. Moving to a different world
            // discards the old history, so earlier pickups are not replayed into a new floor.
            string world = ETGReflectionHelper.IsInFoyer() ? "foyer"
                : ETGReflectionHelper.GetCurrentLevelName() + "|" + ETGReflectionHelper.GetCurrentRunSeed();
            if (world == _pickupHistoryWorld) return;
            _pickupHistoryWorld = world;
            _pickupHistory.Clear();
            _pickupHistoryKeys.Clear();
        }

        /// <summary>
        /// True when any gun, passive or active item the player holds matches by key, or by id when
        /// the key is empty.
        /// </summary>
        private static bool HasPickup(PlayerController player, string pickupKey, int pickupId)
        {
            if (player.inventory != null)
            {
                foreach (var gun in player.inventory.AllGuns)
                    if (gun != null && PickupMatches(gun, pickupKey, pickupId)) return true;
            }
            foreach (var item in player.passiveItems)
                if (item != null && PickupMatches(item, pickupKey, pickupId)) return true;
            foreach (var item in player.activeItems)
                if (item != null && PickupMatches(item, pickupKey, pickupId)) return true;
            return false;
        }

        private static bool PickupMatches(PickupObject pickup, string key, int id)
        {
            // The id is compared only when the key is empty; keys compare ordinally.
            if (string.IsNullOrEmpty(key)) return pickup.PickupObjectId == id;
            return string.Equals(ModCompatibility.GetPickupKey(pickup), key, StringComparison.Ordinal);
        }

        /// <summary>
        /// Sends the local inventory when forced, when its fingerprint changed, or when a heartbeat
        /// or confirmation is due. A change schedules one confirmation 0.45 s later, which gives
        /// receivers the second distinct revision that ConfirmRemoval needs. Example: a change at
        /// 10.00 sends; the scan at 10.35 sends nothing; the scan at 10.70 sends the confirmation
        /// and clears it.
        /// </summary>
        private void SendLocalInventory(bool force)
        {
            if (_boundPlayer == null || _boundPlayer.inventory == null) return;
            float now = Time.realtimeSinceStartup;
            string fingerprint = BuildInventoryFingerprint(_boundPlayer);
            bool heartbeat = now - _lastInventoryHeartbeat >= InventoryHeartbeatInterval;
            bool changed = !string.Equals(fingerprint, _lastInventoryFingerprint, StringComparison.Ordinal);
            bool confirmation = _inventoryConfirmationDue >= 0f && now >= _inventoryConfirmationDue;
            if (!force && !heartbeat && !changed && !confirmation) return;
            // Every send restarts the heartbeat timer, so heartbeats only go out after two quiet
            // seconds.
            _lastInventoryFingerprint = fingerprint;
            _lastInventoryHeartbeat = now;
            if (changed) _inventoryConfirmationDue = now + InventoryConfirmationDelay;
            else if (confirmation) _inventoryConfirmationDue = -1f;
            // The revision rises on every send. Only heartbeat-only sends go unreliably; forced,
            // changed and confirmation sends ask for reliable delivery and relay.
            var packet = CaptureInventory(_boundPlayer, ++_localInventoryRevision);
            packet.RequiresReliableRelay = force || changed || confirmation;
            if (NetworkManager.Instance.IsHost)
                NetworkManager.Instance.Host.HandleLocalInventory(packet);
            else if (NetworkManager.Instance.Client != null && NetworkManager.Instance.Client.IsConnected)
                NetworkManager.Instance.Client.SendPacket(0, packet, reliable: packet.RequiresReliableRelay);
        }

        /// <summary>
        /// Captures the current gun, every gun with its ammo, and passive and active items with
        /// ammo -1; null entries are skipped.
        /// </summary>
        private static PlayerInventoryPacket CaptureInventory(PlayerController player, uint revision)
        {
            var packet = new PlayerInventoryPacket
            {
                PlayerId = SteamReflectionHelper.GetLocalSteamId(),
                Revision = revision,
                CurrentGunId = player.CurrentGun != null ? player.CurrentGun.PickupObjectId : -1,
                CurrentGunKey = ModCompatibility.GetPickupKey(player.CurrentGun)
            };

            if (player.inventory != null)
            {
                foreach (var gun in player.inventory.AllGuns)
                    if (gun != null) packet.Guns.Add(CreateInventoryEntry(gun, gun.CurrentAmmo));
            }
            foreach (var passive in player.passiveItems)
                if (passive != null) packet.PassiveItems.Add(CreateInventoryEntry(passive, -1));
            foreach (var item in player.activeItems)
                if (item != null) packet.ActiveItems.Add(CreateInventoryEntry(item, -1));
            return packet;
        }

        private static InventoryItemState CreateInventoryEntry(PickupObject pickup, int ammo)
        {
            return new InventoryItemState { PickupId = pickup.PickupObjectId, PickupKey = ModCompatibility.GetPickupKey(pickup), Ammo = ammo };
        }

        /// <summary>
        /// Builds an ordered identity string of the current gun and every held item, such as
        /// 'C:#12|G:#12|P:key'. Ammo is not part of it, so an ammo change alone does not count as a
        /// change and travels only with heartbeats and vitals.
        /// </summary>
        private static string BuildInventoryFingerprint(PlayerController player)
        {
            var parts = new List<string>();
            parts.Add("C:" + ItemIdentity(player.CurrentGun));
            if (player.inventory != null)
                foreach (var gun in player.inventory.AllGuns)
                    if (gun != null) parts.Add("G:" + ItemIdentity(gun));
            foreach (var passive in player.passiveItems)
                if (passive != null) parts.Add("P:" + ItemIdentity(passive));
            foreach (var item in player.activeItems)
                if (item != null) parts.Add("A:" + ItemIdentity(item));
            return string.Join("|", parts.ToArray());
        }

        private static string ItemIdentity(PickupObject pickup)
        {
            // Returns the pickup key, or '#' plus the numeric id when the key is empty; null gives
            // '-'.
            if (pickup == null) return "-";
            string key = ModCompatibility.GetPickupKey(pickup);
            return string.IsNullOrEmpty(key) ? "#" + pickup.PickupObjectId : key;
        }

        /// <summary>
        /// Accepts a snapshot only when its revision is above the last one seen from that player,
        /// so replays and reordered packets are rejected; player id 0 is always rejected. Every
        /// listed item is added to _heldItems under its category before reconciliation runs.
        /// Returns whether the snapshot was accepted.
        /// </summary>
        public bool RecordInventory(PlayerInventoryPacket packet)
        {
            if (packet == null || packet.PlayerId == 0) return false;
            if (_inventoryRevisions.TryGetValue(packet.PlayerId, out uint revision) && packet.Revision <= revision) return false;
            _inventoryRevisions[packet.PlayerId] = packet.Revision;
            _inventorySnapshots[packet.PlayerId] = packet;
            foreach (var list in new[] { packet.Guns, packet.PassiveItems, packet.ActiveItems })
                foreach (var entry in list) _heldItems.Add(packet.PlayerId + "|" + (list == packet.Guns ? "G:" : list == packet.PassiveItems ? "P:" : "A:") + ItemIdentity(entry));
            ApplyInventorySnapshot(packet);
            return true;
        }

        /// <summary>
        /// Host only: forces a fresh local snapshot out, then sends every stored remote snapshot
        /// reliably to the joining player.
        /// </summary>
        public void SendInventorySnapshotsTo(ulong targetId)
        {
            if (!NetworkManager.Instance.IsHost || NetworkManager.Instance.Host == null) return;
            SendLocalInventory(true);
            foreach (var packet in _inventorySnapshots.Values)
                NetworkManager.Instance.Host.SendPacket(targetId, packet, true);
        }

        private void ApplyPendingInventorySnapshots()
        {
            foreach (var packet in _inventorySnapshots.Values) ApplyInventorySnapshot(packet);
        }

        /// <summary>
        /// Makes a remote player's controller match the snapshot; the local player's own snapshot
        /// is never applied. _applyingInventory stops the pickup patches from turning gives into
        /// claims or reports. Exceptions are logged, and the flag always clears.
        /// </summary>
        private void ApplyInventorySnapshot(PlayerInventoryPacket packet)
        {
            if (packet.PlayerId == SteamReflectionHelper.GetLocalSteamId()) return;
            var remote = PlayerManager.Instance.GetRemotePlayerController(packet.PlayerId);
            if (remote == null || remote.inventory == null) return;
            try
            {
                _applyingInventory = true;
                ReconcileGuns(remote, packet, packet.Guns);
                ReconcilePassives(remote, packet, packet.PassiveItems);
                ReconcileActiveItems(remote, packet, packet.ActiveItems);

                // Switches to the first gun slot that matches the snapshot's current gun, and only
                // when that gun is not already held.
                for (int i = 0; i < remote.inventory.AllGuns.Count; i++)
                {
                    var gun = remote.inventory.AllGuns[i];
                    if (gun != null && EntryMatches(gun, packet.CurrentGunKey, packet.CurrentGunId))
                    {
                        if (remote.CurrentGun != gun) remote.ChangeToGunSlot(i, false);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[GameplaySync] Inventory reconciliation failed for " + packet.PlayerId + ": " + ex.Message);
            }
            finally
            {
                _applyingInventory = false;
            }
        }

        /// <summary>
        /// Walks the held guns from the end, so removing one does not shift guns still to be
        /// visited. Each held gun uses at most one unmatched desired entry, so duplicates pair one
        /// to one. A matched gun takes the sent ammo when that ammo is not negative.
        /// </summary>
        private void ReconcileGuns(PlayerController player, PlayerInventoryPacket packet, List<InventoryItemState> desired)
        {
            var matched = new bool[desired.Count];
            var stillEvaluatedIdentities = new List<string>();
            for (int i = player.inventory.AllGuns.Count - 1; i >= 0; i--)
            {
                var gun = player.inventory.AllGuns[i];
                int match = FindUnmatched(desired, matched, gun);
                if (match < 0)
                {
                    string identity = gun != null ? "G:" + ItemIdentity(gun) : "";
                    if (gun != null) stillEvaluatedIdentities.Add(identity);
                    if (gun != null && ConfirmRemoval(packet, identity))
                    {
                        // On the host, an extra gun that the player's own snapshots once listed is
                        // dropped to the floor; any other extra gun is destroyed.
                        if (NetworkManager.Instance.IsHost && _heldItems.Contains(packet.PlayerId + "|" + identity)) player.ForceDropGun(gun);
                        else player.inventory.DestroyGun(gun);
                    }
                }
                else
                {
                    matched[match] = true;
                    if (desired[match].Ammo >= 0) gun.CurrentAmmo = desired[match].Ammo;
                }
            }
            // Votes are cleared for guns that were not extra in this pass, so an item that later
            // goes missing again starts its count over.
            ClearRemovalVotes(packet.PlayerId, "G:", stillEvaluatedIdentities);

            // Each desired gun with no match is given from its prefab, at most once per identity
            // every three seconds through CanTryGive.
            for (int i = 0; i < desired.Count; i++)
            {
                if (matched[i]) continue;
                if (!CanTryGive(packet.PlayerId, "G:" + ItemIdentity(desired[i]))) continue;
                var prefab = ModCompatibility.ResolvePickup(desired[i].PickupKey, desired[i].PickupId) as Gun;
                if (prefab == null) continue;
                Gun granted = LootEngine.TryGiveGunToPlayer(prefab.gameObject, player, false);
                if (granted != null && desired[i].Ammo >= 0)
                    granted.CurrentAmmo = desired[i].Ammo;
            }
        }

        /// <summary>
        /// Same pass as ReconcileGuns for passive items, without ammo; null slots are skipped
        /// rather than voted on.
        /// </summary>
        private void ReconcilePassives(PlayerController player, PlayerInventoryPacket packet, List<InventoryItemState> desired)
        {
            var matched = new bool[desired.Count];
            var stillEvaluatedIdentities = new List<string>();
            for (int i = player.passiveItems.Count - 1; i >= 0; i--)
            {
                var item = player.passiveItems[i];
                if (item == null) continue;
                int match = FindUnmatched(desired, matched, item);
                if (match < 0)
                {
                    string identity = "P:" + ItemIdentity(item);
                    stillEvaluatedIdentities.Add(identity);
                    if (ConfirmRemoval(packet, identity))
                    {
                        if (NetworkManager.Instance.IsHost && _heldItems.Contains(packet.PlayerId + "|" + identity)) player.DropPassiveItem(item);
                        else player.RemovePassiveItem(item.PickupObjectId);
                    }
                }
                else matched[match] = true;
            }
            ClearRemovalVotes(packet.PlayerId, "P:", stillEvaluatedIdentities);
            GiveMissingItems(player, packet.PlayerId, "P:", desired, matched);
        }

        /// <summary>
        /// Same pass for active items; on the host, listed extras are dropped with no delay.
        /// </summary>
        private void ReconcileActiveItems(PlayerController player, PlayerInventoryPacket packet, List<InventoryItemState> desired)
        {
            var matched = new bool[desired.Count];
            var stillEvaluatedIdentities = new List<string>();
            for (int i = player.activeItems.Count - 1; i >= 0; i--)
            {
                var item = player.activeItems[i];
                if (item == null) continue;
                int match = FindUnmatched(desired, matched, item);
                if (match < 0)
                {
                    string identity = "A:" + ItemIdentity(item);
                    stillEvaluatedIdentities.Add(identity);
                    if (ConfirmRemoval(packet, identity))
                    {
                        if (NetworkManager.Instance.IsHost && _heldItems.Contains(packet.PlayerId + "|" + identity)) player.DropActiveItem(item, 0f, false);
                        else player.RemoveActiveItem(item.PickupObjectId);
                    }
                }
                else matched[match] = true;
            }
            ClearRemovalVotes(packet.PlayerId, "A:", stillEvaluatedIdentities);
            GiveMissingItems(player, packet.PlayerId, "A:", desired, matched);
        }

        /// <summary>
        /// Counts the distinct revisions in which an item was extra. A repeated revision, as when
        /// ApplyPendingInventorySnapshots applies the stored snapshot again, adds no vote. Example:
        /// revision 7 lacks a gun, 1 vote; revision 7 again, still 1; revision 8 lacks it, 2 votes,
        /// and removal goes ahead.
        /// </summary>
        private bool ConfirmRemoval(PlayerInventoryPacket packet, string identity)
        {
            string key = packet.PlayerId + "|" + identity;
            KeyValuePair<uint, int> vote;
            if (!_removalVotes.TryGetValue(key, out vote) || packet.Revision != vote.Key)
                vote = new KeyValuePair<uint, int>(packet.Revision, (_removalVotes.TryGetValue(key, out vote) ? vote.Value : 0) + 1);
            _removalVotes[key] = vote;
            return vote.Value >= RemovalConfirmations;
        }

        /// <summary>
        /// Removes votes under this player and category whose identity was not extra in the pass
        /// just run. The identity is the part of the key after 'playerId|', which still begins with
        /// the category, like the entries in stillExtra.
        /// </summary>
        private void ClearRemovalVotes(ulong playerId, string category, List<string> stillExtra)
        {
            string prefix = playerId + "|" + category;
            List<string> obsolete = null;
            foreach (string key in _removalVotes.Keys)
            {
                if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
                string identity = key.Substring((playerId + "|").Length);
                if (!stillExtra.Contains(identity))
                {
                    if (obsolete == null) obsolete = new List<string>();
                    obsolete.Add(key);
                }
            }
            if (obsolete != null) foreach (var key in obsolete) _removalVotes.Remove(key);
        }

        /// <summary>
        /// Allows a give when no retry time is stored or it has passed. Each time it allows one, it
        /// stamps the next allowed time, whether or not the give then succeeds.
        /// </summary>
        private bool CanTryGive(ulong playerId, string identity)
        {
            string key = playerId + "|" + identity;
            float retryAt;
            if (_giveRetryAt.TryGetValue(key, out retryAt) && Time.realtimeSinceStartup < retryAt) return false;
            _giveRetryAt[key] = Time.realtimeSinceStartup + GiveRetrySeconds;
            return true;
        }

        private static string ItemIdentity(InventoryItemState entry)
        {
            return !string.IsNullOrEmpty(entry.PickupKey) ? entry.PickupKey : "#" + entry.PickupId;
        }

        /// <summary>
        /// Gives each unmatched desired item from its prefab, under the same retry limit.
        /// </summary>
        private void GiveMissingItems(PlayerController player, ulong playerId, string category, List<InventoryItemState> desired, bool[] matched)
        {
            for (int i = 0; i < desired.Count; i++)
            {
                if (matched[i] || !CanTryGive(playerId, category + ItemIdentity(desired[i]))) continue;
                var prefab = ModCompatibility.ResolvePickup(desired[i].PickupKey, desired[i].PickupId);
                if (prefab != null) LootEngine.GivePrefabToPlayer(prefab.gameObject, player);
            }
        }

        /// <summary>
        /// Returns the index of the first desired entry that is not yet matched and fits the
        /// pickup, or -1.
        /// </summary>
        private static int FindUnmatched(List<InventoryItemState> desired, bool[] matched, PickupObject pickup)
        {
            for (int i = 0; i < desired.Count; i++)
                if (!matched[i] && EntryMatches(pickup, desired[i].PickupKey, desired[i].PickupId)) return i;
            return -1;
        }

        private static bool EntryMatches(PickupObject pickup, string key, int id)
        {
            if (pickup == null) return false;
            if (string.IsNullOrEmpty(key)) return pickup.PickupObjectId == id;
            return string.Equals(ModCompatibility.GetPickupKey(pickup), key, StringComparison.Ordinal);
        }


        /// <summary>
        /// Returns false, with age float.MaxValue, for an unknown player; otherwise the age is the
        /// seconds since those vitals were recorded.
        /// </summary>
        public bool TryGetVitals(ulong playerId, out PlayerVitalsPacket vitals, out float ageSeconds)
        {
            ageSeconds = float.MaxValue;
            if (!_vitals.TryGetValue(playerId, out vitals)) return false;
            if (_vitalsTime.TryGetValue(playerId, out float seen)) ageSeconds = Time.realtimeSinceStartup - seen;
            return true;
        }

        /// <summary>
        /// A copy of the ids that have vitals, the local player included once it has sent vitals.
        /// </summary>
        public List<ulong> GetKnownPlayerIds()
        {
            return new List<ulong>(_vitals.Keys);
        }

        /// <summary>
        /// Stores the vitals and updates the player's downed state in PlayerManager. The sent ammo
        /// is copied onto the remote controller's current gun when both exist and the ammo is not
        /// negative.
        /// </summary>
        public void RecordVitals(PlayerVitalsPacket packet)
        {
            _vitals[packet.PlayerId] = packet;
            _vitalsTime[packet.PlayerId] = Time.realtimeSinceStartup;
            PlayerManager.Instance.SetRemotePlayerDowned(packet.PlayerId, packet.IsDowned, packet.Health, packet.Armor);
            var remote = PlayerManager.Instance.GetRemotePlayerController(packet.PlayerId);
            if (remote != null && remote.CurrentGun != null && packet.CurrentGunAmmo >= 0)
                remote.CurrentGun.CurrentAmmo = packet.CurrentGunAmmo;
        }

        // Gungeon currency and keys are shared by design. The sole synchronized carrier
        // mutates every local PlayerController so keys, chests, shops and UI use one count.
        public void ApplyHostEconomy(PlayerVitalsPacket packet)
        {
            // Packet values are clamped at zero before the UI is refreshed.
            var player = ETGReflectionHelper.GetPrimaryPlayer() as PlayerController;
            if (player == null || player.carriedConsumables == null) return;
            player.carriedConsumables.Currency = Mathf.Max(0, packet.Currency);
            player.carriedConsumables.KeyBullets = Mathf.Max(0, packet.Keys);
            player.carriedConsumables.ForceUpdateUI();
        }

        public void SynchronizeSharedEconomyFrom(ulong playerId)
        {
            // Host only: copies the chosen player's currency and keys, clamped at zero, onto every
            // player controller, so every player holds the same count.
            if (!NetworkManager.Instance.IsHost || GameManager.Instance == null) return;
            var source = playerId == SteamReflectionHelper.GetLocalSteamId()
                ? GameManager.Instance.PrimaryPlayer
                : PlayerManager.Instance.GetRemotePlayerController(playerId);
            if (source == null || source.carriedConsumables == null) return;

            int currency = Mathf.Max(0, source.carriedConsumables.Currency);
            int keys = Mathf.Max(0, source.carriedConsumables.KeyBullets);
            foreach (var player in GameManager.Instance.AllPlayers)
            {
                if (player == null || player.carriedConsumables == null) continue;
                player.carriedConsumables.Currency = currency;
                player.carriedConsumables.KeyBullets = keys;
                player.carriedConsumables.ForceUpdateUI();
            }
            // Push the canonical mutation immediately instead of waiting for the periodic snapshot.
            _nextVitalsTime = 0f;
        }

        /// <summary>
        /// Drops a leaving player's vitals, revive, inventory and vote state. The prefix ends in
        /// '|', so removing player 12 leaves the keys of player 123 alone.
        /// </summary>
        public void RemovePlayer(ulong playerId)
        {
            _vitals.Remove(playerId);
            _vitalsTime.Remove(playerId);
            _reviveProgress.Remove(playerId);
            _inventorySnapshots.Remove(playerId);
            _inventoryRevisions.Remove(playerId);
            string prefix = playerId + "|";
            var obsolete = new HashSet<string>();
            foreach (string key in _removalVotes.Keys) if (key.StartsWith(prefix, StringComparison.Ordinal)) obsolete.Add(key);
            foreach (string key in _giveRetryAt.Keys) if (key.StartsWith(prefix, StringComparison.Ordinal)) obsolete.Add(key);
            foreach (string key in obsolete) { _removalVotes.Remove(key); _giveRetryAt.Remove(key); }
        }

        public void ApplyRevive(PlayerRevivePacket packet)
        {
            ulong localId = SteamReflectionHelper.GetLocalSteamId();
            if (packet.PlayerId == localId && _boundPlayer != null)
            {
                _isDowned = false;
                _boundPlayer.healthHaver.ForceSetCurrentHealth(Mathf.Max(0.5f, packet.Health));
                _boundPlayer.healthHaver.IsVulnerable = true;
                _boundPlayer.CurrentInputState = PlayerInputState.AllInput;
            }
            // Stored vitals are marked not downed at once, so readers do not wait for that
            // player's next vitals packet.
            if (_vitals.TryGetValue(packet.PlayerId, out PlayerVitalsPacket vitals))
            {
                vitals.IsDowned = false;
                vitals.Health = packet.Health;
            }
            PlayerManager.Instance.SetRemotePlayerDowned(packet.PlayerId, false, 0.5f, 0f);
        }

        private void SendLocalVitals()
        {
            // Samples the bound player's vitals and records them locally before sending, so the
            // local player sits in _vitals like the others. Vitals go unreliably every
            // VitalsInterval.
            if (_boundPlayer == null || _boundPlayer.healthHaver == null) return;
            var packet = new PlayerVitalsPacket
            {
                PlayerId = SteamReflectionHelper.GetLocalSteamId(),
                Health = _boundPlayer.healthHaver.GetCurrentHealth(),
                Armor = _boundPlayer.healthHaver.Armor,
                IsDowned = _boundPlayer.healthHaver.IsDead || _boundPlayer.IsGhost,
                Currency = _boundPlayer.carriedConsumables != null ? _boundPlayer.carriedConsumables.Currency : 0,
                Keys = _boundPlayer.carriedConsumables != null ? _boundPlayer.carriedConsumables.KeyBullets : 0,
                Blanks = _boundPlayer.Blanks,
                CurrentGunAmmo = _boundPlayer.CurrentGun != null ? _boundPlayer.CurrentGun.CurrentAmmo : -1,
                MaxHealth = _boundPlayer.healthHaver.GetMaxHealth(),
                MaxArmor = Mathf.Max(_boundPlayer.healthHaver.Armor, 0f),
                MaxAmmo = _boundPlayer.CurrentGun != null ? _boundPlayer.CurrentGun.AdjustedMaxAmmo : -1,
                InfiniteAmmo = _boundPlayer.CurrentGun != null && _boundPlayer.CurrentGun.InfiniteAmmo,
                ActiveItemKey = _boundPlayer.CurrentItem != null ? ModCompatibility.GetPickupKey(_boundPlayer.CurrentItem) : "",
                ActiveItemId = _boundPlayer.CurrentItem != null ? _boundPlayer.CurrentItem.PickupObjectId : -1,
                PingMs = NetworkManager.Instance.GetLocalPingMs()
            };
            RecordVitals(packet);
            if (NetworkManager.Instance.IsHost)
                NetworkManager.Instance.Host.HandleLocalVitals(packet);
            else
                NetworkManager.Instance.Client.SendPacket(0, packet, reliable: false);
        }

        private void UpdateRevives()
        {
            // Revival is not implemented; any stale revive progress is discarded.
            if (_reviveProgress.Count > 0) _reviveProgress.Clear();
        }

        /// <summary>
        /// Puts the local primary player into the downed state once: 0.5 health, invulnerable, no
        /// input, and vitals due on the next Update. Returns true when the player is already
        /// downed, and false when offline or for any other player.
        /// </summary>
        private bool TryEnterDowned(PlayerController player)
        {
            if (!IsNetworkReady() || player == null || player != (ETGReflectionHelper.GetPrimaryPlayer() as PlayerController)) return false;
            if (_isDowned) return true;
            _isDowned = true;
            if (player.healthHaver != null)
            {
                player.healthHaver.ForceSetCurrentHealth(0.5f);
                player.healthHaver.IsVulnerable = false;
            }
            player.CurrentInputState = PlayerInputState.NoInput;
            _nextVitalsTime = 0f;
            Debug.Log("[GameplaySync] Local player is downed; waiting for a teammate revive.");
            return true;
        }

        /// <summary>
        /// Runs after a completed Pickup. Only the host reports pickups here, and only its own
        /// player's; client pickups go out earlier as claims from RequestClientPickup. Pickups
        /// applied from the network or by inventory reconciliation are ignored.
        /// </summary>
        private void OnLocalPickup(PickupObject pickup, PlayerController player)
        {
            if (_applyingRemotePickup || _applyingInventory || !IsNetworkReady() || pickup == null || player == null || player != (ETGReflectionHelper.GetPrimaryPlayer() as PlayerController))
                return;
            var packet = new ItemPickupPacket
            {
                PlayerId = SteamReflectionHelper.GetLocalSteamId(),
                PickupId = pickup.PickupObjectId,
                PickupKey = ModCompatibility.GetPickupKey(pickup),
                Position = pickup.transform.position,
                WorldObjectId = GetGroundPickupId(pickup)
            };
            if (NetworkManager.Instance.IsHost)
                NetworkManager.Instance.Host.HandleLocalPickup(packet);
        }

        /// <summary>
        /// Client-side prefix decision. It returns true, letting the original Pickup run, for a
        /// non-client, when offline, while a remote pickup is being applied, or for a player other
        /// than the primary one. Otherwise it returns false to block the pickup and asks the host
        /// instead, resending the same claim at most once a second.
        /// </summary>
        private bool RequestClientPickup(PickupObject pickup, PlayerController player)
        {
            if (_applyingRemotePickup || !NetworkManager.Instance.IsClient || !IsNetworkReady() || pickup == null || player == null ||
                player != (ETGReflectionHelper.GetPrimaryPlayer() as PlayerController)) return true;
            string key = GetPickupClaimKey(ModCompatibility.GetPickupKey(pickup), pickup.PickupObjectId, pickup.transform.position);
            if (!_pendingPickupClaims.TryGetValue(key, out float pendingAt) || Time.realtimeSinceStartup - pendingAt >= 1f)
            {
                _pendingPickupClaims[key] = Time.realtimeSinceStartup;
                NetworkManager.Instance.Client.SendPacket(0, new ItemPickupPacket
                {
                    PlayerId = SteamReflectionHelper.GetLocalSteamId(),
                    PickupId = pickup.PickupObjectId,
                    PickupKey = ModCompatibility.GetPickupKey(pickup),
                    Position = pickup.transform.position,
                    WorldObjectId = GetGroundPickupId(pickup)
                }, true);
            }
            return false;
        }

        /// <summary>
        /// Looks up the host id first, then a client binding; 0 when the pickup has neither.
        /// </summary>
        private int GetGroundPickupId(PickupObject pickup)
        {
            if (NetworkManager.Instance.IsHost && _hostGroundPickupIds.TryGetValue(pickup, out int hostId)) return hostId;
            foreach (var pair in _clientGroundPickups) if (pair.Value == pickup) return pair.Key;
            return 0;
        }

        private static string GetPickupClaimKey(string key, int id, Vector2 position)
        {
            // Positions that round to the same quarter-unit cell share a key: x 10.3 and 10.35
            // both give 41.
            return key + "|" + id + "|" + Mathf.RoundToInt(position.x * 4f) + "," + Mathf.RoundToInt(position.y * 4f);
        }

        private void InstallPatches()
        {
            // Patches Pickup(PlayerController) on every concrete PickupObject subclass in the game
            // assembly. A subclass without its own override returns the inherited method, so the
            // patched set stops any method from being patched twice. A failure on one type is
            // logged, and the loop goes on.
            var harmony = new Harmony("com.torvonor.gungeontogether.gameplay-sync");
            var prefix = new HarmonyMethod(typeof(GameplaySyncManager).GetMethod("PickupPrefix", Reflection.BindingFlags.Static | Reflection.BindingFlags.NonPublic));
            var postfix = new HarmonyMethod(typeof(GameplaySyncManager).GetMethod("PickupPostfix", Reflection.BindingFlags.Static | Reflection.BindingFlags.NonPublic));
            var patched = new HashSet<Reflection.MethodBase>();
            foreach (var type in typeof(PickupObject).Assembly.GetTypes())
            {
                try
                {
                    if (type.IsAbstract || !typeof(PickupObject).IsAssignableFrom(type)) continue;
                    var method = type.GetMethod("Pickup",
                        Reflection.BindingFlags.Public | Reflection.BindingFlags.NonPublic | Reflection.BindingFlags.Instance,
                        null, new Type[] { typeof(PlayerController) }, null);
                    if (method == null || method.IsAbstract || !patched.Add(method)) continue;
                    harmony.Patch(method, prefix: prefix, postfix: postfix);
                    Debug.Log("[GameplaySync] Patched pickup handler: " + method.DeclaringType.FullName + "." + method.Name);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[GameplaySync] Could not patch " + type.FullName + ".Pickup: " + ex);
                }
            }

            try
            {
                var dieMethod = HarmonyLib.AccessTools.Method(
                    typeof(HealthHaver),
                    "Die",
                    new Type[] { typeof(Vector2) });
                var diePrefix = typeof(GameplaySyncManager).GetMethod("PlayerHealthDiePrefix", Reflection.BindingFlags.Static | Reflection.BindingFlags.NonPublic);
                // When Die(Vector2) or the prefix cannot be found, no death patch is installed and
                // no error is logged.
                if (dieMethod != null && diePrefix != null)
                {
                    // Shared revival is disabled, so a player death must follow the real run
                    // summary path instead of entering an unreachable downed state.
                    harmony.Patch(dieMethod, prefix: new HarmonyMethod(diePrefix));
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[GameplaySync] Could not install network revive patch: " + ex);
            }
        }

        private static bool PickupPrefix(PickupObject __instance, PlayerController __0)
        {
            // Harmony prefix: returning true runs the game's Pickup. Inventory reconciliation
            // always passes through. For the host's own player the pickup is numbered before the
            // original runs, so the postfix report carries its ground id.
            if (_instance == null) return true;
            if (_instance._applyingInventory) return true;
            // Gungeon's pickup object code owns flags, prompts, passive additions and item-specific effects.
            // The network layer observes completed local pickups instead of replacing that path.
            if (NetworkManager.Instance.IsHost && __0 == GameManager.Instance.PrimaryPlayer)
            {
                _instance.RegisterHostGroundPickup(__instance);
                return true;
            }
            return _instance.RequestClientPickup(__instance, __0);
        }

        private static bool PlayerHealthDiePrefix(HealthHaver __instance)
        {
            // Harmony prefix on HealthHaver.Die: every path returns true, so the original death
            // runs for players and enemies alike.
            if (_instance == null || __instance == null)
                return true;
            return true;
        }

        private static void PickupPostfix(PickupObject __instance, PlayerController __0)
        {
            // Harmony postfix: forwards the completed pickup to OnLocalPickup when an instance
            // exists.
            if (_instance != null) _instance.OnLocalPickup(__instance, __0);
        }
    }
}
