/*
 * Tracks level loading on this machine and on its peers: Update watches the local loading state
 * and, only when it changes, broadcasts it from the host or sends it from a client to the host,
 * while packet handlers record each peer's state through SetPeerLoading. IsClientLoading joins the
 * two, so a client counts as loading while either it or its host is loading. The manager is a
 * lazily created singleton kept alive across scene loads.
 */
using System.Collections.Generic;
using GungeonTogether.Networking.Packets;
using GungeonTogether.Networking.Sync;
using UnityEngine;

namespace GungeonTogether.Networking
{
    /// <summary>
    /// Tells peers when this machine starts and ends a level load, and remembers theirs. A client
    /// counts as loading while its own level loads or while the host's does.
    /// </summary>
    public class LoadingSyncManager : MonoBehaviour
    {
        private static LoadingSyncManager _instance;
        public static LoadingSyncManager Instance
        {
            get
            {
                // Unity's overloaded null check also recreates the manager after its object has
                // been destroyed.
                if (_instance == null)
                {
                    var go = new GameObject("GungeonTogetherLoadingSync");
                    _instance = go.AddComponent<LoadingSyncManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        /// <summary>
        /// The last local state seen, so only changes produce packets.
        /// </summary>
        private bool _localLoading;
        /// <summary>
        /// Peers with no entry count as not loading.
        /// </summary>
        private readonly Dictionary<ulong, bool> _peers = new Dictionary<ulong, bool>();

        public bool IsClientLoading
        {
            get
            {
                var net = NetworkManager.Instance;
                if (!net.IsClient) return false;
                // A host, or a machine in no session, never counts as client loading.
                return ETGReflectionHelper.IsLevelLoading() || IsPeerLoading(net.Client.HostId);
            }
        }

        public bool IsPeerLoading(ulong peerId) { return _peers.TryGetValue(peerId, out bool loading) && loading; }
        public void SetPeerLoading(ulong peerId, bool loading) { _peers[peerId] = loading; }
        public void Forget(ulong peerId) { _peers.Remove(peerId); }

        public void Clear()
        {
            _peers.Clear();
            // Resetting this to false means a load still running is reported again on the next
            // Update.
            _localLoading = false;
        }

        private void Update()
        {
            var net = NetworkManager.Instance;
            bool loading = ETGReflectionHelper.IsLevelLoading();
            // Sends only on a change: a load from false to true and back sends exactly two
            // packets.
            if (loading == _localLoading) return;
            // Recorded before the role checks, so a change is reported at most once even when
            // neither branch sends it.
            _localLoading = loading;
            var packet = new LoadingStatePacket { IsLoading = loading };
            if (net.IsHost) net.Host.Broadcast(packet, 0, true);
            else if (net.IsClient && net.Client.IsConnected)
            {
                // The client also tells the world sync of its own load before telling the host.
                WorldSyncManager.Instance.SetClientLoading(loading);
                net.Client.SendPacket(0, packet, true);
            }
        }
    }
}
