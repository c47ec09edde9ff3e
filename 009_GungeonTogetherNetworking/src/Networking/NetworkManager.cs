using System;
using GungeonTogether.Networking.Interfaces;
using GungeonTogether.Networking.Packets;
using GungeonTogether.Networking.Steam;
using GungeonTogether.Networking.Sync;
using UnityEngine;
using Debug = GungeonTogether.Systems.Logging.Debug;

namespace GungeonTogether.Networking
{
    /// <summary>
    /// Owns this machine's network role (host or client, or none when playing alone), ticks it
    /// every frame and holds the host's world identity: a session id for the hosting session and
    /// an epoch that grows each time the host's world (foyer, floor, seed) changes.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public const int ProtocolVersion = 1;

        private static NetworkManager _instance;
        public static NetworkManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("GungeonTogetherNetworkManager");
                    _instance = go.AddComponent<NetworkManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        public SteamHost Host { get; private set; }
        public SteamClient Client { get; private set; }
        public bool IsHost { get { return Host != null; } }
        public bool IsClient { get { return Client != null; } }
        /// <summary>A host is connected while it has at least one player; a client once accepted.</summary>
        public bool IsConnected { get { return (Host != null && Host.ClientCount > 0) || (Client != null && Client.IsConnected); } }

        public ulong WorldSessionId { get; private set; }
        public uint WorldEpoch { get; private set; }
        private string _worldKey = "";
        private ulong _nextTransactionId = 1;

        private void Update()
        {
            try
            {
                if (Host != null) Host.Update();
                if (Client != null) Client.Update();
            }
            catch (Exception ex)
            {
                Debug.LogError("[Network] Update failed: " + ex);
            }
        }

        private void OnDestroy()
        {
            if (_instance == this) Shutdown();
        }

        public void StartHost()
        {
            Shutdown();
            Host = new SteamHost();
            Host.Initialise();
            Host.StartSession();
            ProgressSyncManager.Instance.BeginHostSession();
        }

        public void StartClient(ulong hostId)
        {
            Shutdown();
            Client = new SteamClient();
            Client.Initialise();
            Client.Connect(hostId);
        }

        /// <summary>
        /// Host: a world key that differs from the last one starts a new epoch; the first one also
        /// draws the session id. Packets stamped for an older world are then told apart.
        /// </summary>
        public void EnsureHostWorldIdentity(string worldKey)
        {
            if (!IsHost) return;
            if (WorldSessionId == 0)
            {
                var random = new System.Random();
                WorldSessionId = ((ulong)(uint)random.Next() << 32) | (uint)random.Next(1, int.MaxValue);
            }
            worldKey = worldKey ?? "";
            if (worldKey == _worldKey && WorldEpoch != 0) return;
            _worldKey = worldKey;
            WorldEpoch++;
            Debug.Log("[Network] World " + WorldSessionId + "/" + WorldEpoch + ": " + worldKey);
        }

        /// <summary>Client: the host's world arrived; later stamped packets must carry it.</summary>
        public void AdoptWorldIdentity(IWorldStampedPacket packet)
        {
            if (packet == null || packet.WorldSessionId == 0) return;
            WorldSessionId = packet.WorldSessionId;
            WorldEpoch = packet.WorldEpoch;
        }

        /// <summary>
        /// Stamps a world packet with the current world and gives a transactional packet its id.
        /// The host stamps everything it sends (it vouches for relayed packets too); a client fills
        /// only what is unset.
        /// </summary>
        public void PrepareOutboundPacket(INetworkPacket packet)
        {
            if (packet is IWorldStampedPacket stamped && (IsHost || stamped.WorldSessionId == 0))
            {
                stamped.WorldSessionId = WorldSessionId;
                stamped.WorldEpoch = WorldEpoch;
            }
            if (packet is ITransactionalWorldPacket transactional && transactional.TransactionId == 0 && IsHost)
                transactional.TransactionId = _nextTransactionId++;
        }

        /// <summary>
        /// True for a stamped packet from another world than the current one. Unstamped packets (0)
        /// and anything before a world is known are accepted.
        /// </summary>
        public bool IsStale(INetworkPacket packet)
        {
            if (!(packet is IWorldStampedPacket stamped) || packet is WorldStatePacket) return false;
            if (stamped.WorldSessionId == 0 || WorldSessionId == 0) return false;
            return stamped.WorldSessionId != WorldSessionId || stamped.WorldEpoch != WorldEpoch;
        }

        /// <summary>Round trip to the host (client) or the slowest client (host); -1 = none measured.</summary>
        public int GetLocalPingMs()
        {
            if (Client != null) return Client.PingMs;
            if (Host != null) return Host.MaxPingMs;
            return -1;
        }

        /// <summary>Ends the role and clears every manager's session state.</summary>
        public void Shutdown()
        {
            bool hadRole = Host != null || Client != null;
            if (Host != null) { Host.Shutdown(); Host = null; }
            if (Client != null) { Client.Shutdown(); Client = null; }
            WorldSessionId = 0;
            WorldEpoch = 0;
            _worldKey = "";
            _nextTransactionId = 1;
            if (!hadRole) return;
            PlayerManager.Instance.Clear();
            NetworkEntityManager.Instance.Clear();
            WorldSyncManager.Instance.ResetSession();
            WorldEventSyncManager.Instance.ResetSession();
            ProgressSyncManager.Instance.ResetSession();
            GameplaySyncManager.Instance.ClearNetworkState();
            EnemyProjectileSyncManager.Instance.Clear();
            LoadingSyncManager.Instance.Clear();
            Debug.Info("[Network] Session closed.");
        }
    }
}
