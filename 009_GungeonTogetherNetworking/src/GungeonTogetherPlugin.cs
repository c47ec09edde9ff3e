/*
 * Loads Gungeon Together as a BepInEx plugin: Awake reads the session mode, host Steam id and
 * progress setting from the config, lets command-line flags override them, creates every manager
 * singleton by touching its Instance, and installs the patches and probes. Update then waits until
 * the game stands in a loaded level with a player, or until 20 s of real time have passed, and
 * starts the chosen role exactly once. On quit the network manager is shut down.
 */
using System;
using BepInEx;
using GungeonTogether.Networking;
using GungeonTogether.Networking.Players;
using GungeonTogether.Networking.Steam;
using GungeonTogether.Networking.Sync;
using GungeonTogether.UI;
using GungeonTogether.Systems.Logging;

namespace GungeonTogether
{
    /// <summary>
    /// The plugin: starts logging, the network manager and every sync manager with its patches,
    /// then hosts or joins as the settings say. Flags override the config:
    /// `--host` hosts, `--join STEAMID` joins that host; config [Session] Mode = none|host|join and
    /// HostSteamId.
    /// </summary>
    [BepInPlugin(Guid, "Gungeon Together", "1.0.0")]
    public class GungeonTogetherPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.torvonor.gungeontogether";
        /// <summary>
        /// Holds none, host or join; any other value starts no role.
        /// </summary>
        private string _mode;
        private ulong _hostId;
        /// <summary>
        /// Set once the role has started, so Update stops checking on later frames.
        /// </summary>
        private bool _started;

        private void Awake()
        {
            Systems.Logging.Logger.Initialise(base.Logger);
            // The config is read first, so flags found below win over it.
            _mode = Config.Bind("Session", "Mode", "none", "none = play alone, host = host a session, join = join HostSteamId.").Value;
            string hostId = Config.Bind("Session", "HostSteamId", "", "Steam id of the host to join.").Value;
            ProgressSyncManager.Instance.Enabled = Config.Bind("Progress", "Enabled", true, "Share the progress that all players have in common.").Value;
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                // Arguments are read in order, so with both flags the last one wins; --join as the
                // final argument, with no id after it, is ignored.
                if (args[i] == "--host") _mode = "host";
                else if (args[i] == "--join" && i + 1 < args.Length) { _mode = "join"; hostId = args[i + 1]; }
            }
            // An empty or non-numeric id leaves _hostId at 0, which Update reports as an error
            // instead of joining.
            ulong.TryParse(hostId, out _hostId);

            // Reading each Instance creates that singleton now, before any level loads, rather
            // than on first use.
            _ = NetworkManager.Instance;
            _ = PlayerManager.Instance;
            _ = LoadingSyncManager.Instance;
            _ = NetworkEntityManager.Instance;
            _ = WorldSyncManager.Instance;
            _ = GameplaySyncManager.Instance;
            _ = WorldEventSyncManager.Instance;
            _ = EnemyProjectileSyncManager.Instance;
            _ = IsaacHud.Instance;
            // Enabled is set before the patches go in.
            ProgressSyncManager.Instance.InstallPatches();
            CompanionGuard.Install();
            DamageProbe.Install();
            CombatProbe.Create();
            Debug.Info("[Plugin] Gungeon Together ready: steam id " + SteamReflectionHelper.GetLocalSteamId() + ", mode " + _mode + ".");
        }

        private void Update()
        {
            // The role starts once the game stands in its first level with a player (or after 20 s).
            if (_started) return;
            var gm = GameManager.Instance;
            bool ready = gm != null && gm.PrimaryPlayer != null && !gm.IsLoadingLevel;
            // Before 20 s of real time the role waits for a ready game; after that it starts even
            // if the game is still loading or has no player.
            if (!ready && UnityEngine.Time.realtimeSinceStartup < 20f) return;
            // Set before starting, so a failing start is not retried on the next frame.
            _started = true;
            if (_mode == "host")
                NetworkManager.Instance.StartHost();
            else if (_mode == "join")
            {
                // A join with no valid host id logs an error and never retries, because _started
                // is already true.
                if (_hostId == 0) Debug.LogError("[Plugin] Mode join needs a host Steam id (--join STEAMID or HostSteamId).");
                else NetworkManager.Instance.StartClient(_hostId);
            }
        }

        private void OnApplicationQuit()
        {
            // Shuts the network down when the application quits.
            NetworkManager.Instance.Shutdown();
        }
    }
}
