/*
 * Joins a host over Steam P2P and then speaks only to it. Connect arms the join. Each Update
 * resends a connection request at most once a second until an answer comes or 30 seconds pass,
 * then lets the shared base drain incoming packets and send pings. Receive drops anything not from
 * HostId and turns an accept into the connected state. Later packets go to PacketRouter. A reject,
 * a host disconnect or host silence past the peer timeout ends the session through NetworkManager.
 */
using System.Collections.Generic;
using GungeonTogether.Networking.Interfaces;
using GungeonTogether.Networking.Packets;
using GungeonTogether.Networking.Steam;
using GungeonTogether.Networking.Sync;
using UnityEngine;
using Debug = GungeonTogether.Systems.Logging.Debug;

namespace GungeonTogether.Networking
{
    /// <summary>
    /// The joining side: asks the host by its id (again each second until answered), and once
    /// accepted sends its own player's events to the host (target 0) and applies the host's.
    /// </summary>
    public class SteamClient : SteamRole, IClient
    {
        /// <summary>
        /// Seconds between repeated join requests; the host answers a repeat that crossed its
        /// accept by sending the accept again.
        /// </summary>
        private const float RequestInterval = 1f;
        private const float ConnectTimeout = 30f;
        /// <summary>
        /// True only from a Connect with a nonzero host until the accept, a timeout or Disconnect;
        /// requests are sent only while it holds.
        /// </summary>
        private bool _connecting;
        private float _connectStarted;
        private float _nextRequest;

        public bool IsConnected { get; private set; }
        public ulong HostId { get; private set; }
        /// <summary>The host's reason when it turned this client away.</summary>
        public string RejectReason { get; private set; }
        /// <summary>
        /// -1 until the host has answered one of this client's pings.
        /// </summary>
        public int PingMs { get { return PingOf(HostId); } }

        public void Connect(ulong hostId)
        {
            HostId = hostId;
            IsConnected = false;
            RejectReason = null;
            // A host id of 0 never starts requesting, and Send refuses target 0 in any case.
            _connecting = hostId != 0;
            _connectStarted = Time.realtimeSinceStartup;
            // Zero makes the first Update after Connect send a request at once.
            _nextRequest = 0f;
            Debug.Info("[Client] Joining host " + hostId + " as " + LocalId + ".");
        }

        public override void Update()
        {
            if (_connecting && Time.realtimeSinceStartup >= _nextRequest)
            {
                // The timeout is checked only when a request is due, so it fires up to one
                // RequestInterval after the 30 seconds.
                if (Time.realtimeSinceStartup - _connectStarted > ConnectTimeout)
                {
                    _connecting = false;
                    Debug.LogWarning("[Client] Host " + HostId + " did not answer.");
                    NetworkManager.Instance.Shutdown();
                    return;
                }
                _nextRequest = Time.realtimeSinceStartup + RequestInterval;
                Send(HostId, new ConnectionRequestPacket
                {
                    ClientId = LocalId,
                    ProtocolVersion = NetworkManager.ProtocolVersion,
                    ModManifest = ModCompatibility.GetManifest()
                }, true);
            }
            // Incoming packets are read after the request step, so an accept read here stops
            // requests from the next frame on.
            base.Update();
            // SilenceOf gives 0 for a peer never heard, so this check relies on the Heard call
            // made when the accept arrives.
            if (IsConnected && SilenceOf(HostId) > PeerTimeout)
            {
                Debug.LogWarning("[Client] Lost the host " + HostId + ".");
                WorldSyncManager.Instance.ShowWarning("Host connection lost.");
                NetworkManager.Instance.Shutdown();
            }
        }

        protected override IEnumerable<ulong> PingTargets()
        {
            // No pings go out before the accept.
            return IsConnected ? new[] { HostId } : new ulong[0];
        }

        protected override void Receive(ulong senderId, INetworkPacket packet)
        {
            // Packets from any other peer are dropped, including any that arrive before Connect
            // has set HostId.
            if (senderId != HostId) return;
            if (packet is ConnectionAcceptedPacket)
            {
                // Extra accepts, answers to requests sent before the first accept was read, are
                // ignored so the join steps run once.
                if (IsConnected) return;
                _connecting = false;
                IsConnected = true;
                // Starts the silence clock so the host timeout in Update can apply.
                Heard(HostId);
                SteamLobbyManager.Instance.AddMember(HostId);
                Debug.Info("[Client] Connected: host " + HostId + " accepted the join.");
                PlayerManager.Instance.OnClientConnected();
                ProgressSyncManager.Instance.ClientSendLocal();
                return;
            }
            if (packet is ConnectionRejectedPacket rejected)
            {
                RejectReason = rejected.Reason;
                Debug.LogWarning("[Client] Host rejected the join: " + rejected.Reason);
                WorldSyncManager.Instance.ShowWarning(rejected.Reason);
                NetworkManager.Instance.Shutdown();
                return;
            }
            // Before the accept, only accept and reject packets are acted on.
            if (!IsConnected) return;
            if (packet is DisconnectPacket)
            {
                Debug.Info("[Client] The host closed the session.");
                WorldSyncManager.Instance.ShowWarning("The host closed the session.");
                NetworkManager.Instance.Shutdown();
                return;
            }
            PacketRouter.OnClientReceive(this, packet);
        }

        /// <summary>Target 0 means the host; a client only talks to its host.</summary>
        public void SendPacket(ulong targetId, INetworkPacket packet, bool reliable = true)
        {
            // Nothing is sent before the accept; a target of 0 is mapped to HostId below.
            if (!IsConnected || packet == null) return;
            NetworkManager.Instance.PrepareOutboundPacket(packet);
            Send(targetId == 0 ? HostId : targetId, packet, reliable);
        }

        public void Disconnect()
        {
            // The host is told only when the session was established; clearing IsConnected also
            // makes SendPacket refuse further sends.
            if (IsConnected) Send(HostId, new DisconnectPacket(), true);
            IsConnected = false;
            _connecting = false;
        }

        public override void Shutdown()
        {
            Disconnect();
            SteamLobbyManager.Instance.LeaveLobby();
        }
    }
}
