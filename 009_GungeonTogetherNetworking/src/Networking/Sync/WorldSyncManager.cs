/*
 * Keeps clients on the same floor and map as the host. On the host, Update waits until a
 * world-state string has stayed unchanged for 0.35 s. It then broadcasts a WorldStatePacket on
 * change, or sends it to clients queued by SendWorldStateTo. A Harmony prefix on
 * Dungeon.GetDungeonSeed assigns the host a random seed at the start of each run and makes clients
 * reuse the host's seed. On clients, ApplyWorldState travels to the host's level with its seed,
 * waits in coroutines for the load, compares a room-layout hash and places the player at the
 * host's position. It falls back to the local spawn or disconnects when loading times out or the
 * layout differs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using GungeonTogether.Networking.Packets;
using Debug = GungeonTogether.Systems.Logging.Debug;

namespace GungeonTogether.Networking.Sync
{
    public class WorldSyncManager : MonoBehaviour
    {
        private static WorldSyncManager _instance;
        /// <summary>
        /// Creates the manager lazily on a persistent GameObject the first time it is read; Awake
        /// then installs the seed patch.
        /// </summary>
        public static WorldSyncManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject obj = new GameObject("WorldSyncManager");
                    _instance = obj.AddComponent<WorldSyncManager>();
                    DontDestroyOnLoad(obj);
                }
                return _instance;
            }
        }

        /// <summary>
        /// _lastWorldState is the last host state actually sent. _candidateWorldState is the most
        /// recent state seen, and _candidateSince records when it first appeared.
        /// </summary>
        private string _lastWorldState = "";
        private string _candidateWorldState = "";
        private float _candidateSince;
        /// <summary>
        /// A candidate must stay the same for this long before it is sent, so short-lived states
        /// during a transition are never broadcast.
        /// </summary>
        private const float StableSeconds = 0.35f;
        private bool _hasAppliedInitialWorldState;
        private bool _clientWorldReady;

        /// <summary>
        /// Hosts and games with no connection always report ready. A client is ready only after a
        /// placement succeeds or falls back to the local spawn.
        /// </summary>
        public bool IsClientWorldReady => !NetworkManager.Instance.IsClient || _clientWorldReady;

        /// <summary>
        /// Only a client entering a load clears readiness; passing false changes nothing, because
        /// readiness is set again by placement.
        /// </summary>
        public void SetClientLoading(bool isLoading)
        {
            if (NetworkManager.Instance.IsClient && isLoading)
            {
                _clientWorldReady = false;
            }
        }
        /// <summary>
        /// Key of the world state currently being applied; a packet with the same key is ignored
        /// while a placement coroutine is running.
        /// </summary>
        private string _pendingWorldStateKey = "";
        /// <summary>
        /// IDs of clients that asked for the world state before the host's state had settled;
        /// SyncHostWorldState serves them once it settles.
        /// </summary>
        private readonly HashSet<ulong> _pendingInitialTargets = new HashSet<ulong>();
        private Coroutine _pendingPositionApply;

        /// <summary>
        /// These are static because the static seed prefix reads them. _needsFreshSeed is set on
        /// returning to the foyer, and _hostAssignedSeed remembers the seed this host last wrote.
        /// </summary>
        private static bool _needsFreshSeed = true;
        private static int _hostAssignedSeed;
        private static bool _patchesInstalled;

        private void Awake()
        {
            ETGReflectionHelper.Initialise();
            InstallPatches();
        }

        private void Update()
        {
            // Only the host does work every frame; clients act only when ApplyWorldState is
            // called.
            if (!NetworkManager.Instance.IsHost && !NetworkManager.Instance.IsClient)
                return;

            if (NetworkManager.Instance.IsHost)
            {
                TrackRunBoundary();
                SyncHostWorldState();
            }
        }

        // Dungeon procedural layout is seeded from CurrentRunSeed.
        // Override it before generation: the host picks a seed; clients use the host's.
        private static void InstallPatches()
        {
            // A static flag stops a second manager instance from patching twice.
            if (_patchesInstalled)
                return;
            _patchesInstalled = true;
            try
            {
                var harmony = new Harmony("com.torvonor.gungeontogether.world-seed");
                var getSeed = AccessTools.Method(typeof(Dungeonator.Dungeon), "GetDungeonSeed");
                var prefix = typeof(WorldSyncManager).GetMethod(
                    "GetDungeonSeedPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                if (getSeed != null && prefix != null)
                {
                    harmony.Patch(getSeed, prefix: new HarmonyMethod(prefix));
                    Debug.Log("[WorldSync] Patched Dungeon.GetDungeonSeed for shared network seeds.");
                }
                else
                    Debug.LogError("[WorldSync] Dungeon.GetDungeonSeed was not found; host and clients will generate different maps.");
            }
            catch (Exception ex)
            {
                Debug.LogError("[WorldSync] Could not install seed patch: " + ex);
            }
        }

        /// <summary>
        /// Takes no arguments and returns void, so the original GetDungeonSeed always runs
        /// afterwards, using whatever CurrentRunSeed this leaves in place.
        /// </summary>
        private static void GetDungeonSeedPrefix()
        {
            try
            {
                var net = NetworkManager.Instance;
                var gm = GameManager.Instance;
                if (gm == null)
                    return;

                if (net.IsClient)
                {
                    // A client only overrides a missing seed. ApplyNow normally sets the seed from
                    // the packet before loading, so this covers generation that starts without
                    // one; foyer generation is left alone.
                    if (gm.CurrentRunSeed == 0)
                    {
                        if (_lastHostSeed != 0 && !gm.IsFoyer)
                        {
                            gm.CurrentRunSeed = _lastHostSeed;
                            Debug.Log("[WorldSync] Client generation started without a seed; using host seed " + _lastHostSeed + ".");
                        }
                        else
                            Debug.LogWarning("[WorldSync] Client is generating a floor without the host seed; the map will not match the host.");
                    }
                    return;
                }

                // Only a host with a live Host object, outside the foyer, assigns seeds.
                if (!net.IsHost || net.Host == null || gm.IsFoyer)
                    return;

                // Example: the host wrote 1234 last run and _needsFreshSeed was set on returning
                // to the foyer, so the next floor replaces 1234 with a new seed. A 1234 from any
                // other source is kept, and so is the seed on a later floor of the same run, once
                // the flag has been cleared.
                int existing = gm.CurrentRunSeed;
                // Only replace if this run genuinely needs a fresh assignment.
                bool replacingHostOwned =
                    existing != 0 && existing == _hostAssignedSeed && _needsFreshSeed;
                if (existing != 0 && !replacingHostOwned)
                {
                    _needsFreshSeed = false;
                    return;
                }

                // The range is 1 to 999,999,999, so the seed is never 0, which elsewhere means no
                // seed.
                int seed = new System.Random().Next(1, 1000000000);
                _hostAssignedSeed = seed;
                _needsFreshSeed = false;
                gm.CurrentRunSeed = seed;

                Debug.Log("[WorldSync] Host assigned shared run seed " + seed + ".");
            }
            catch (Exception ex)
            {
                Debug.LogError("[WorldSync] Seed prefix failed: " + ex);
            }
        }

        /// <summary>
        /// Marks a new run once the host is in the foyer and not mid-load, so the next floor's seed
        /// is replaced.
        /// </summary>
        private void TrackRunBoundary()
        {
            if (ETGReflectionHelper.IsInFoyer() && !ETGReflectionHelper.IsLevelLoading())
                _needsFreshSeed = true;
        }

        private void SyncHostWorldState()
        {
            if (!TryBuildHostWorldState(out var packet))
            {
                // Clearing the candidate restarts the stability wait once the world can be built
                // again.
                _candidateWorldState = "";
                return;
            }

            // Position is not part of the key, so player movement alone never triggers a new
            // broadcast.
            string state = $"{packet.IsFoyer}|{packet.FloorIndex}|{packet.LevelName}|{packet.RunSeed}";
            if (state != _candidateWorldState)
            {
                _candidateWorldState = state;
                _candidateSince = Time.realtimeSinceStartup;
                return;
            }

            // Example: a state first seen at t=10.00 is sent by the first Update at or after
            // t=10.35; any change in between restarts the wait.
            if (Time.realtimeSinceStartup - _candidateSince < StableSeconds)
                return;

            // Identity and stamping run on every settled frame, before either kind of send, so
            // each packet carries the current session ID and epoch.
            NetworkManager.Instance.EnsureHostWorldIdentity(state);
            StampWorldState(packet);

            if (state != _lastWorldState)
            {
                _lastWorldState = state;
                Debug.Log($"[WorldSync] Host world state changed: isFoyer={packet.IsFoyer}, floor={packet.FloorIndex}, level={packet.LevelName}, seed={packet.RunSeed}, layout={packet.LayoutHash}, pos={packet.Position}");
                NetworkManager.Instance.Host.Broadcast(packet, exceptClientId: 0, includeCompanions: true);
                // The queue is cleared after a broadcast because the broadcast replaces the
                // individual sends.
                _pendingInitialTargets.Clear();
            }
            else if (_pendingInitialTargets.Count > 0)
            {
                foreach (ulong targetId in _pendingInitialTargets)
                    NetworkManager.Instance.Host.SendPacket(targetId, packet, includeCompanions: true);
                _pendingInitialTargets.Clear();
            }
        }



        /// <summary>
        /// Called for a newly joined client. It sends at once only when the host's current state
        /// equals the last broadcast state; otherwise the ID is queued and served once the state
        /// settles.
        /// </summary>
        public void SendWorldStateTo(ulong targetId)
        {
            if (!NetworkManager.Instance.IsHost || NetworkManager.Instance.Host == null)
                return;

            bool hasWorld = TryBuildHostWorldState(out var packet);
            string state = hasWorld ? $"{packet.IsFoyer}|{packet.FloorIndex}|{packet.LevelName}|{packet.RunSeed}" : "";
            if (hasWorld)
            {
                NetworkManager.Instance.EnsureHostWorldIdentity(state);
                StampWorldState(packet);
            }

            if (hasWorld && _lastWorldState == state)
            {
                NetworkManager.Instance.Host.SendPacket(targetId, packet, includeCompanions: true);
                Debug.Log($"[WorldSync] Sent initial world state to {targetId}: isFoyer={packet.IsFoyer}, level={packet.LevelName}");
            }
            else
            {
                _pendingInitialTargets.Add(targetId);
                Debug.Log($"[WorldSync] Host world is still loading; queued initial world state for {targetId}.");
            }
        }

        /// <summary>
        /// Fails during level loads or without a primary player. Outside the foyer it also fails
        /// when the level name, current room or dungeon data is missing. In the foyer the layout
        /// hash is 0, which clients treat as nothing to check.
        /// </summary>
        private bool TryBuildHostWorldState(out WorldStatePacket packet)
        {
            packet = null;
            var gm = GameManager.Instance;
            if (gm == null || ETGReflectionHelper.IsLevelLoading())
                return false;

            var player = gm.PrimaryPlayer;
            if (player == null)
                return false;

            bool isFoyer = ETGReflectionHelper.IsInFoyer();
            int floor = ETGReflectionHelper.GetCurrentFloorIndex();
            string levelName = ETGReflectionHelper.GetCurrentLevelName();
            if (!isFoyer)
            {
                if (string.IsNullOrEmpty(levelName) || player.CurrentRoom == null || gm.Dungeon == null || gm.Dungeon.data == null)
                    return false;
            }

            Vector3 position = player.transform.position;
            packet = new WorldStatePacket
            {
                IsFoyer = isFoyer,
                FloorIndex = floor,
                RunSeed = ETGReflectionHelper.GetCurrentRunSeed(),
                LevelName = levelName,
                RoomIdentifier = ETGReflectionHelper.GetCurrentRoomIdentifier(),
                Position = new Vector2(position.x, position.y),
                Rotation = player.transform.eulerAngles.z,
                LayoutHash = isFoyer ? 0 : GetLayoutHash()
            };
            return true;
        }
        private static void StampWorldState(WorldStatePacket packet)
        {
            if (packet == null)
                return;
            packet.WorldSessionId = NetworkManager.Instance.WorldSessionId;
            packet.WorldEpoch = NetworkManager.Instance.WorldEpoch;
        }


        /// <summary>
        /// Client entry point. The seed is stored first so the seed prefix can fall back to it. A
        /// packet with an unchanged key is dropped only while a placement coroutine is pending;
        /// otherwise the older coroutine is stopped and replaced.
        /// </summary>
        public void ApplyWorldState(WorldStatePacket packet)
        {
            if (packet == null || (!packet.IsFoyer && string.IsNullOrEmpty(packet.LevelName)))
                return;

            _lastHostSeed = packet.IsFoyer ? 0 : packet.RunSeed;
            // Includes the session, epoch and layout hash but not the position, so a position-only
            // update from the same world gets the same key.
            string packetKey = packet.WorldSessionId + "|" + packet.WorldEpoch + "|" + packet.IsFoyer + "|" + packet.FloorIndex + "|" + packet.LevelName + "|" + packet.RunSeed + "|" + packet.LayoutHash;
            if (_pendingPositionApply != null)
            {
                if (packetKey == _pendingWorldStateKey)
                    return;
                StopCoroutine(_pendingPositionApply);
                _pendingPositionApply = null;
            }
            _pendingWorldStateKey = packetKey;

            // While the client is still loading, applying the packet is put off until the load
            // finishes.
            if (LoadingSyncManager.Instance != null && LoadingSyncManager.Instance.IsClientLoading)
            {
                BeginDelayedApply(packet);
                return;
            }

            ApplyNow(packet);
        }

        private void BeginDelayedApply(WorldStatePacket packet)
        {
            if (_pendingPositionApply != null)
                StopCoroutine(_pendingPositionApply);
            _pendingPositionApply = StartCoroutine(DelayedApply(packet));
        }

        /// <summary>
        /// Polls every 0.1 s for up to 12 s, then applies the packet even if loading has not
        /// finished.
        /// </summary>
        private IEnumerator DelayedApply(WorldStatePacket packet)
        {
            float deadline = Time.realtimeSinceStartup + 12f;
            while (LoadingSyncManager.Instance.IsClientLoading && Time.realtimeSinceStartup < deadline)
                yield return new WaitForSeconds(0.1f);
            _pendingPositionApply = null;
            ApplyNow(packet);
        }

        /// <summary>
        /// Two paths. In the same world after the first apply, placement is only retried if the
        /// client is not yet ready. Anything else resets readiness and first travels to the host's
        /// foyer or level.
        /// </summary>
        private void ApplyNow(WorldStatePacket packet)
        {
            bool firstApply = !_hasAppliedInitialWorldState;
            bool sameWorld = IsSameWorld(packet);

            if (!firstApply && sameWorld)
            {
                if (!_clientWorldReady)
                {
                    if (packet.IsFoyer)
                        _pendingPositionApply = StartCoroutine(SetPositionAfterDelay(packet.Position, packet.Rotation, 0.1f));
                    else
                        BeginPositionAfterLoad(packet);
                    return;
                }
                // Already placed in this world, so the player keeps its own position and is not
                // moved again.
                _pendingWorldStateKey = "";
                return;
            }

            _hasAppliedInitialWorldState = true;
            _clientWorldReady = false;

            if (packet.IsFoyer)
            {
                // While the main menu is showing, the client enters through the UI, and the first
                // placement attempt waits 0.5 s instead of 0.1 s.
                if (Foyer.DoMainMenu)
                {
                    // Leave the main menu through the UI before placing the player in the foyer.
                    GungeonTogether.UI.UIManager.EnterClientFoyerFromWorldState();
                    _pendingPositionApply = StartCoroutine(SetPositionAfterDelay(packet.Position, packet.Rotation, 0.5f));
                }
                else if (!ETGReflectionHelper.IsInFoyer())
                {
                    // Dungeon -> Foyer
                    ETGReflectionHelper.TeleportToFoyer();
                    if (_pendingPositionApply != null)
                        StopCoroutine(_pendingPositionApply);
                    _pendingPositionApply = StartCoroutine(SetPositionAfterDelay(packet.Position, packet.Rotation, 0.5f));
                }
                else if (!CompletePlacement(packet.Position, packet.Rotation))
                {
                    // Already in the foyer: placement is tried at once and retried from a
                    // coroutine only if the teleport fails.
                    _pendingPositionApply = StartCoroutine(SetPositionAfterDelay(packet.Position, packet.Rotation, 0.1f));
                }
                else
                    _pendingWorldStateKey = "";
            }
            else
            {
                if (firstApply || !sameWorld)
                {
                    if (packet.RunSeed == 0)
                        Debug.LogWarning("[WorldSync] Host sent run seed 0; the host is probably running an older build.");
                    // Foyer -> Dungeon, another floor, or a new host run.
                    ETGReflectionHelper.LeaveFoyerForNetworkLoad();
                    // The seed is set before the teleport so the new floor generates from the
                    // host's seed.
                    ETGReflectionHelper.SetCurrentRunSeed(packet.RunSeed);
                    ETGReflectionHelper.TeleportToLevel(packet.LevelName, packet.FloorIndex);
                    BeginPositionAfterLoad(packet);
                }
                else
                {
                    CompletePlacement(packet.Position, packet.Rotation);
                }
            }
        }

        /// <summary>
        /// Matches foyer to foyer, or else the same level name (ignoring case), the same seed and
        /// the same floor; a negative FloorIndex in the packet matches any local floor.
        /// </summary>
        private bool IsSameWorld(WorldStatePacket packet)
        {
            if (packet.IsFoyer)
                return ETGReflectionHelper.IsInFoyer();
            if (ETGReflectionHelper.IsInFoyer())
                return false;
            if (!string.Equals(ETGReflectionHelper.GetCurrentLevelName(), packet.LevelName, StringComparison.OrdinalIgnoreCase))
                return false;
            if (ETGReflectionHelper.GetCurrentRunSeed() != packet.RunSeed)
                return false;
            return packet.FloorIndex < 0 || ETGReflectionHelper.GetCurrentFloorIndex() == packet.FloorIndex;
        }

        private void BeginPositionAfterLoad(WorldStatePacket packet)
        {
            if (_pendingPositionApply != null)
                StopCoroutine(_pendingPositionApply);
            _pendingPositionApply = StartCoroutine(SetPositionWhenLoaded(packet));
        }

        /// <summary>
        /// Skips one frame, then waits up to 60 s for loading to end, the level and seed to match
        /// and a primary player to exist, clearing the stale foyer flag on each poll.
        /// </summary>
        private IEnumerator SetPositionWhenLoaded(WorldStatePacket packet)
        {
            yield return null;
            float deadline = Time.realtimeSinceStartup + 60f;
            while ((ETGReflectionHelper.IsLevelLoading() || !IsSameWorld(packet) || ETGReflectionHelper.GetPrimaryPlayer() == null) && Time.realtimeSinceStartup < deadline)
            {
                ETGReflectionHelper.ClearStaleFoyerFlag();
                yield return new WaitForSeconds(0.1f);
            }

            // Checked again after the loop, because the loop also exits when the deadline passes.
            if (ETGReflectionHelper.IsLevelLoading() || !IsSameWorld(packet) || ETGReflectionHelper.GetPrimaryPlayer() == null)
            {
                Debug.LogWarning($"[WorldSync] Timed out while loading the host dungeon (level={ETGReflectionHelper.GetCurrentLevelName()}, seed={ETGReflectionHelper.GetCurrentRunSeed()}, foyer={ETGReflectionHelper.IsInFoyer()}).");
                RejectMismatchedWorld("Host katı yüklenemedi. Herkesin modlarını ve açılmış içeriklerini eşitleyin.");
                _pendingPositionApply = null;
                yield break;
            }

            // Wait two more frames before verifying the map layout.
            yield return null;
            yield return null;
            int localLayout = GetLayoutHash();
            // A host hash of 0 means there is no layout to compare, so the check is skipped.
            if (packet.LayoutHash != 0 && localLayout != packet.LayoutHash)
            {
                Debug.LogError($"[WorldSync] Map layout differs from the host (host={packet.LayoutHash}, client={localLayout}, progress={ProgressSyncManager.Instance.EffectiveSummary}). " +
                               "Same seed but different map usually means different mods, mod versions or unlocked content.");
                RejectMismatchedWorld("Harita host ile aynı değil. Mod sürümlerini ve açılmış içerikleri eşitleyin.");
                _pendingPositionApply = null;
                yield break;
            }

            // Placement is retried every 0.2 s for up to 15 s; if it never succeeds, the client
            // stays at the floor entrance but is still marked ready.
            float placementDeadline = Time.realtimeSinceStartup + 15f;
            while (!CompletePlacement(packet.Position, packet.Rotation) && Time.realtimeSinceStartup < placementDeadline)
            {
                yield return new WaitForSeconds(0.2f);
            }
            if (!_clientWorldReady)
            {
                Debug.LogWarning("[WorldSync] Host dungeon loaded, but its room never became ready for client placement.");
                FallBackToLocalSpawn("Could not reach the host's position; staying at the floor entrance.");
            }
            // Clearing both lets the next packet be handled afresh, even one with the same key.
            _pendingPositionApply = null;
            _pendingWorldStateKey = "";
        }

        private IEnumerator SetPositionAfterDelay(Vector2 pos, float rot, float delay)
        {
            yield return new WaitForSeconds(delay);
            float deadline = Time.realtimeSinceStartup + 15f;
            while (!CompletePlacement(pos, rot) && Time.realtimeSinceStartup < deadline)
            {
                yield return new WaitForSeconds(0.2f);
            }
            if (!_clientWorldReady)
            {
                Debug.LogWarning("[WorldSync] Foyer loaded, but client placement never became ready.");
                FallBackToLocalSpawn("Could not reach the host in the Breach.");
            }
            _pendingPositionApply = null;
            _pendingWorldStateKey = "";
        }

        /// <summary>
        /// Besides FallBackToLocalSpawn, this is the only place that marks the client ready, and it
        /// does so exactly when the teleport reports success.
        /// </summary>
        private bool CompletePlacement(Vector2 pos, float rot)
        {
            if (!ETGReflectionHelper.TeleportToPosition(pos, rot))
                return false;

            _clientWorldReady = true;
            Debug.Log($"[WorldSync] Client world ready at {pos}.");
            return true;
        }

        private void FallBackToLocalSpawn(string reason)
        {
            // Stay at the local spawn with a refreshed camera and mark the world ready.
            ETGReflectionHelper.ClearStaleFoyerFlag();
            ETGReflectionHelper.RefreshLocalCamera();
            _clientWorldReady = true;
            ShowWarning(reason);
        }

        private void RejectMismatchedWorld(string reason)
        {
            // A client on a different map than the host cannot play together with it:
            // report the problem and disconnect.
            ShowWarning(reason + " Lobi bağlantısı kapatılıyor.");
            // The disconnect is delayed 1.5 s in a coroutine, so the warning stays on screen
            // before the session ends.
            StartCoroutine(DisconnectMismatchedClient());
        }

        /// <summary>
        /// Disconnects the client, leaves the Steam lobby and shuts down networking, in that order,
        /// then returns to the foyer.
        /// </summary>
        private IEnumerator DisconnectMismatchedClient()
        {
            yield return new WaitForSeconds(1.5f);
            if (NetworkManager.Instance.Client != null)
                NetworkManager.Instance.Client.Disconnect();
            GungeonTogether.Networking.Steam.SteamLobbyManager.Instance.LeaveLobby();
            NetworkManager.Instance.Shutdown();
            // Return to the Breach after leaving the session.
            ETGReflectionHelper.TeleportToFoyer();
        }

        private int _cachedLayoutHash;
        private Dungeonator.Dungeon _hashedDungeon;
        private float _warningUntil;
        private string _warning = "";
        /// <summary>
        /// Host seed from the last world-state packet, or 0 after a foyer packet; static so that
        /// the static seed prefix can read it.
        /// </summary>
        private static int _lastHostSeed;

        /// <summary>
        /// Stable fingerprint of the generated floor, built from the position and size
        /// of every room. It does not include the seed.
        /// </summary>
        private int GetLayoutHash()
        {
            var gm = GameManager.Instance;
            var dungeon = gm != null ? gm.Dungeon : null;
            if (dungeon == null || dungeon.data == null || dungeon.data.rooms == null)
                return 0;
            // The floor layout does not change for the life of a dungeon. Compute once per floor.
            if (dungeon == _hashedDungeon && _cachedLayoutHash != 0)
                return _cachedLayoutHash;

            // Each room becomes "x,y:wxh" from its base position and dimensions; rooms without an
            // area are skipped.
            var parts = new List<string>();
            foreach (var room in dungeon.data.rooms)
            {
                if (room == null || room.area == null)
                    continue;
                parts.Add(room.area.basePosition.x + "," + room.area.basePosition.y + ":" +
                          room.area.dimensions.x + "x" + room.area.dimensions.y);
            }

            // Sorting by ordinal makes the hash independent of the order of the room list.
            parts.Sort(StringComparer.Ordinal);
            // This is 32-bit FNV-1a over every character, with '|' mixed in after each room so
            // that neighbouring entries cannot run together.
            uint hash = 2166136261;
            foreach (var part in parts)
            {
                foreach (char c in part)
                {
                    hash ^= c;
                    hash *= 16777619;
                }
                hash ^= '|';
                hash *= 16777619;
            }
            int result = unchecked((int)hash);
            // 0 means no layout and also marks the cache as empty, so a hash of 0 is changed to 1.
            if (result == 0)
                result = 1;
            _hashedDungeon = dungeon;
            _cachedLayoutHash = result;
            return result;
        }

        /// <summary>
        /// Replaces any current warning; OnGUI draws it centred at the top of the screen for 12 s.
        /// </summary>
        public void ShowWarning(string message)
        {
            _warning = "Gungeon Together: " + message;
            _warningUntil = Time.realtimeSinceStartup + 12f;
        }

        private void OnGUI()
        {
            if (string.IsNullOrEmpty(_warning) || Time.realtimeSinceStartup > _warningUntil)
                return;
            var style = new GUIStyle(GUI.skin.box) { fontSize = 18, wordWrap = true, normal = { textColor = new Color(1f, 0.85f, 0.3f) } };
            // The width is at most 900 px and leaves 20 px margins on narrow screens.
            float width = Mathf.Min(900f, Screen.width - 40f);
            GUI.Box(new Rect((Screen.width - width) / 2f, 20f, width, 60f), _warning, style);
        }

        /// <summary>
        /// Clears host and client sync state and stops any pending placement; the static seed patch
        /// stays installed.
        /// </summary>
        public void ResetSession()
        {
            _lastWorldState = "";
            _lastHostSeed = 0;
            _candidateWorldState = "";
            _candidateSince = 0f;
            _hasAppliedInitialWorldState = false;
            _clientWorldReady = false;
            _pendingInitialTargets.Clear();
            _needsFreshSeed = true;
            _hashedDungeon = null;
            _cachedLayoutHash = 0;
            if (_pendingPositionApply != null)
            {
                StopCoroutine(_pendingPositionApply);
                _pendingPositionApply = null;
            }
        }
    }
}
