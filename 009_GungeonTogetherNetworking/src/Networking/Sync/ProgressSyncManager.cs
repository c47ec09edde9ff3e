using System.Collections.Generic;
using System.Reflection;
using GungeonTogether.Networking.Packets;
using GungeonTogether.Networking.Steam;
using GungeonTogether.Systems.Logging;
using HarmonyLib;

namespace GungeonTogether.Networking.Sync
{
    /// <summary>
    /// Makes a Gungeon Together lobby share one save progress: the progress that
    /// every player in the lobby has in common.
    ///
    /// Every client sends its profile to the host. The host intersects them with its
    /// own and sends back ONE effective profile. While that profile is set, the
    /// game's save-file queries (flags, stats, maxima, encountered rooms and
    /// trackables) are capped to it by the postfixes below.
    /// </summary>
    public sealed class ProgressSyncManager
    {
        private static ProgressSyncManager _instance;
        public static ProgressSyncManager Instance
        {
            // Shared reads _instance directly, so a game query never creates the manager; only
            // this getter does.
            get { return _instance ?? (_instance = new ProgressSyncManager()); }
        }

        public bool Enabled = true;

        /// <summary>
        /// True while the real save progress is being read. The query patches then
        /// leave the game's values untouched.
        /// </summary>
        public static bool Suppress;

        private bool _patchesInstalled;

        private ProgressProfile _local;
        private ProgressProfile _effective;
        private readonly Dictionary<ulong, ProgressProfile> _hostProfiles = new Dictionary<ulong, ProgressProfile>();

        /// <summary>True while a shared profile is the one the game will see.</summary>
        public bool Active { get { return Enabled && _effective != null; } }

        public string EffectiveSummary { get { return _effective == null ? "(progress sync inactive)" : _effective.Summary(); } }

        // ------------------------------------------------------------- lifecycle

        public void ResetSession()
        {
            _local = null;
            _effective = null;
            _hostProfiles.Clear();
        }

        /// <summary>Host only: remember this machine's save for the duration of the run.</summary>
        public void BeginHostSession()
        {
            // Clears any profiles from an earlier lobby so they are not merged into this one.
            ResetSession();
            if (!Enabled) { Debug.Info("[Progress] Progress sync is disabled in the config."); return; }

            _local = ProgressProfile.CaptureLocal();
            if (_local == null)
            {
                Debug.LogWarning("[Progress] Could not read the local save progress.");
                return;
            }
            Debug.Info("[Progress] Host profile: " + _local.Summary());
        }

        /// <summary>Client: announce our own progress to the host.</summary>
        public void ClientSendLocal()
        {
            if (!Enabled) return;
            // Captured once per session and reused for every later send.
            if (_local == null) _local = ProgressProfile.CaptureLocal();
            if (_local == null)
            {
                Debug.LogWarning("[Progress] Could not read the local save progress.");
                return;
            }

            Debug.Info("[Progress] Local profile: " + _local.Summary());
            var client = NetworkManager.Instance.Client;
            if (client == null) return;

            var packet = new ProgressProfilePacket
            {
                PlayerId = SteamReflectionHelper.GetLocalSteamId(),
                IsEffective = false,
                Data = _local.ToBytes(),
            };
            client.SendPacket(0UL, packet, true);
        }

        /// <summary>Client: the lobby's shared progress arrived - adopt it.</summary>
        public void ClientApplyEffective(ProgressProfilePacket packet)
        {
            if (!Enabled || packet == null) return;
            var profile = ProgressProfile.FromBytes(packet.Data);
            // A packet that cannot be read keeps the previous shared profile in place.
            if (profile == null) return;

            _effective = profile;
            Debug.Info("[Progress] Using shared progress from the host: " + profile.Summary());
        }

        /// <summary>Host: a client announced its own progress.</summary>
        public void HostReceive(ulong playerId, ProgressProfilePacket packet, bool runLocked)
        {
            // Effective packets travel only from host to clients, so the host ignores them.
            if (!Enabled || packet == null || packet.IsEffective) return;

            var profile = ProgressProfile.FromBytes(packet.Data);
            if (profile == null) return;
            Debug.Info($"[Progress] Profile from {playerId}: {profile.Summary()}");

            // A second profile from the same player replaces the first.
            _hostProfiles[playerId] = profile;

            // Captured lazily in case BeginHostSession did not produce a profile. If it still
            // fails, the client's profile is stored but nothing is computed.
            if (_local == null) _local = ProgressProfile.CaptureLocal();
            if (_local == null) return;

            // A locked run with no agreed profile yet falls through to a full recompute.
            if (runLocked && _effective != null)
            {
                // Once the run is locked, a player arriving now gets the agreed
                // profile applied verbatim - re-intersecting it with their (empty or
                // less advanced) save would let a newcomer shrink the lobby's
                // agreement just by joining.
                SendEffectiveTo(playerId);
                return;
            }

            RecomputeAndBroadcast();
        }

        /// <summary>Host: a client left.</summary>
        public void HostPlayerLeft(ulong playerId, bool runLocked)
        {
            if (!_hostProfiles.Remove(playerId)) return;

            // Mid-run the common profile stays frozen: recomputing it now would
            // change the progress the remaining players are already using.
            if (!Enabled || runLocked || _local == null) return;
            RecomputeAndBroadcast();
        }

        private void RecomputeAndBroadcast()
        {
            // The host's save is always included and comes first, so it seeds the intersection.
            var all = new List<ProgressProfile> { _local };
            all.AddRange(_hostProfiles.Values);

            // This also sets the host's own shared profile, so the host's game is capped too.
            _effective = ProgressProfile.Intersect(all);
            Debug.Info($"[Progress] Shared progress for {all.Count} player(s): {EffectiveSummary}");

            var host = NetworkManager.Instance.Host;
            if (host == null || _effective == null) return;
            host.Broadcast(MakeEffectivePacket(), 0, true);
        }

        private void SendEffectiveTo(ulong playerId)
        {
            var host = NetworkManager.Instance.Host;
            if (host == null || _effective == null) return;
            host.SendPacket(playerId, MakeEffectivePacket(), true);
        }

        private ProgressProfilePacket MakeEffectivePacket()
        {
            return new ProgressProfilePacket
            {
                PlayerId = SteamReflectionHelper.GetLocalSteamId(),
                IsEffective = true,
                Data = _effective.ToBytes(),
            };
        }

        // ------------------------------------------------------ save-file queries

        public void InstallPatches()
        {
            // Set before trying, so a failed install is not retried.
            if (_patchesInstalled) return;
            _patchesInstalled = true;
            try
            {
                var harmony = new Harmony("com.torvonor.gungeontogether.progress");
                int patched = 0;
                patched += Patch(harmony, "GetFlag", new[] { typeof(GungeonFlags) }, "GetFlagPostfix");
                patched += Patch(harmony, "GetPlayerStatValue", new[] { typeof(TrackedStats) }, "StatPostfix");
                patched += Patch(harmony, "GetPlayerMaximum", new[] { typeof(TrackedMaximums) }, "MaximumPostfix");
                patched += Patch(harmony, "QueryRoomEncountered", new[] { typeof(string) }, "RoomByGuidPostfix");
                patched += Patch(harmony, "QueryRoomEncountered", new[] { typeof(PrototypeDungeonRoom) }, "RoomPostfix");
                patched += Patch(harmony, "QueryEncounterable", new[] { typeof(string) }, "EncounterByGuidPostfix");
                patched += Patch(harmony, "QueryEncounterable", new[] { typeof(EncounterTrackable) }, "EncounterTrackablePostfix");
                patched += Patch(harmony, "QueryEncounterable", new[] { typeof(EncounterDatabaseEntry) }, "EncounterEntryPostfix");
                Debug.Info($"[Progress] Installed {patched} progress query patches.");
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[Progress] Could not install progress patches: " + e);
            }
        }

        /// <summary>
        /// A missing target or postfix is logged and counted as 0 instead of throwing, so the other
        /// patches still install.
        /// </summary>
        private static int Patch(Harmony harmony, string method, System.Type[] args, string postfixName)
        {
            var target = AccessTools.Method(typeof(GameStatsManager), method, args);
            // Postfixes must stay private and static, or this lookup misses them and the patch is
            // skipped.
            var postfix = typeof(ProgressSyncManager).GetMethod(
                postfixName, BindingFlags.Static | BindingFlags.NonPublic);

            if (target == null || postfix == null)
            {
                Debug.LogWarning("[Progress] Could not patch GameStatsManager." + method);
                return 0;
            }
            harmony.Patch(target, postfix: new HarmonyMethod(postfix));
            return 1;
        }

        /// <summary>
        /// The profile the game should believe in this session, or null while none
        /// should apply (reading the real save, sync disabled, or no shared profile yet).
        /// </summary>
        private static ProgressProfile Shared
        {
            get
            {
                if (Suppress) return null;
                var inst = _instance;
                if (inst == null || !inst.Enabled) return null;
                return inst._effective;
            }
        }

        /// <summary>
        /// __0 is Harmony's name for the patched method's first argument.
        /// </summary>
        private static void GetFlagPostfix(GungeonFlags __0, ref bool __result)
        {
            // A flag can only be turned off, never granted.
            if (!__result) return;
            var shared = Shared;
            if (shared != null && !shared.Flags.Contains((int)__0)) __result = false;
        }

        private static void StatPostfix(TrackedStats __0, ref float __result)
        {
            var shared = Shared;
            float value;
            // A stat with no shared entry keeps the real value. By contrast, ApplyCount turns a
            // missing room or trackable into 0.
            if (shared != null && shared.Stats.TryGetValue((int)__0, out value) && value < __result) __result = value;
        }

        private static void MaximumPostfix(TrackedMaximums __0, ref float __result)
        {
            var shared = Shared;
            float value;
            if (shared != null && shared.Maxima.TryGetValue((int)__0, out value) && value < __result) __result = value;
        }

        private static void RoomByGuidPostfix(string __0, ref int __result)
        {
            ApplyCount(Shared != null ? Shared.Rooms : null, __0, ref __result);
        }

        private static void RoomPostfix(PrototypeDungeonRoom __0, ref int __result)
        {
            ApplyCount(Shared != null ? Shared.Rooms : null, __0 != null ? __0.GUID : null, ref __result);
        }

        private static void EncounterByGuidPostfix(string __0, ref int __result)
        {
            ApplyCount(Shared != null ? Shared.Trackables : null, __0, ref __result);
        }

        private static void EncounterTrackablePostfix(EncounterTrackable __0, ref int __result)
        {
            ApplyCount(Shared != null ? Shared.Trackables : null, __0 != null ? __0.EncounterGuid : null, ref __result);
        }

        private static void EncounterEntryPostfix(EncounterDatabaseEntry __0, ref int __result)
        {
            ApplyCount(Shared != null ? Shared.Trackables : null, __0 != null ? __0.myGuid : null, ref __result);
        }

        /// <summary>
        /// Caps an encounter count at the shared profile's count. Anything the shared
        /// profile has no entry for counts as never encountered (0).
        /// </summary>
        private static void ApplyCount(Dictionary<string, int> shared, string key, ref int result)
        {
            // A count of zero or less has nothing to cap.
            if (shared == null || result <= 0) return;
            int cap;
            // Example: a real count of 5 with a shared count of 3 gives 3. A key with no shared
            // entry gives 0, even if the player has seen it.
            if (string.IsNullOrEmpty(key) || !shared.TryGetValue(key, out cap)) { result = 0; return; }
            if (cap < result) result = cap;
        }
    }
}
