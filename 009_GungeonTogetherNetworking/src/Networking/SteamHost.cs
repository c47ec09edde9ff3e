/*
 * Runs the host side of a session over Steam P2P. Join requests from any peer are stored per
 * sender and answered by HandleJoinRequest. It checks protocol, mod manifest and room, gives an
 * accepted player the lowest free slot from 1, then sends the accept and every manager's snapshot.
 * _clients decides who may send or receive: packets from other peers are dropped except join
 * requests, and SendPacket refuses targets outside it. Update lets the shared base drain and ping,
 * then removes silent clients through RemoveClient, which tears that player down in each manager
 * and tells the others.
 */
using System.Collections.Generic;
using GungeonTogether.Networking.Interfaces;
using GungeonTogether.Networking.Packets;
using GungeonTogether.Networking.Serialization;
using GungeonTogether.Networking.Steam;
using GungeonTogether.Networking.Sync;
using Debug = GungeonTogether.Systems.Logging.Debug;

namespace GungeonTogether.Networking
{
    /// <summary>
    /// The hosting side: accepts players whose mod manifest matches, gives each a slot, sends a
    /// newcomer the current world and its histories, relays what clients send, and sends its own
    /// player's events to everyone.
    /// </summary>
    public class SteamHost : SteamRole, IHost
    {
        /// <summary>
        /// Counts the host: with 4, at most 3 clients are accepted, in slots 1 to 3.
        /// </summary>
        public const int MaxPlayers = 4;
        /// <summary>
        /// Accepted client id to its slot; slot 0 is the host's own.
        /// </summary>
        private readonly Dictionary<ulong, int> _clients = new Dictionary<ulong, int>();
        /// <summary>
        /// The latest request per sender; a newer request replaces an unanswered older one.
        /// </summary>
        private readonly Dictionary<ulong, ConnectionRequestPacket> _requests = new Dictionary<ulong, ConnectionRequestPacket>();
        public bool IsRunning { get; private set; }
        public int ClientCount { get { return _clients.Count; } }
        public IEnumerable<ulong> ClientIds { get { return _clients.Keys; } }
        public ulong HostId { get { return LocalId; } }

        public bool IsClientConnected(ulong id) { return _clients.ContainsKey(id); }
        /// <summary>
        /// -1 for a peer that is not an accepted client.
        /// </summary>
        public int SlotOf(ulong id) { return _clients.TryGetValue(id, out int slot) ? slot : -1; }

        public int MaxPingMs
        {
            get
            {
                // Stays -1 with no clients, or while no client has answered a ping, since PingOf
                // gives -1 then.
                int max = -1;
                foreach (ulong id in _clients.Keys) if (PingOf(id) > max) max = PingOf(id);
                return max;
            }
        }

        public void StartSession()
        {
            IsRunning = true;
            Debug.Info("[Host] Hosting a session as " + LocalId + " (" + SteamReflectionHelper.GetPlayerName(LocalId) + "); players join this id.");
        }

        public override void Update()
        {
            // Before StartSession or after Shutdown nothing is read, pinged or timed out.
            if (!IsRunning) return;
            base.Update();
            // Silent ids are gathered first because RemoveClient changes _clients, which this loop
            // is enumerating.
            List<ulong> silent = null;
            foreach (ulong id in _clients.Keys)
                if (SilenceOf(id) > PeerTimeout) (silent ?? (silent = new List<ulong>())).Add(id);
            if (silent != null) foreach (ulong id in silent) RemoveClient(id, "timed out");
        }

        /// <summary>
        /// A copy of the ids, so the caller's enumeration does not depend on _clients staying
        /// unchanged.
        /// </summary>
        protected override IEnumerable<ulong> PingTargets() { return new List<ulong>(_clients.Keys); }

        protected override void Receive(ulong senderId, INetworkPacket packet)
        {
            // Join requests are taken from any sender, accepted client or not.
            if (packet is ConnectionRequestPacket request)
            {
                _requests[senderId] = request;
                HandleJoinRequest(senderId);
                return;
            }
            // Packets from a peer that is not an accepted client go no further.
            if (!_clients.ContainsKey(senderId)) return;
            if (packet is DisconnectPacket) { RemoveClient(senderId, "left"); return; }
            PacketRouter.OnHostReceive(this, senderId, packet);
        }

        /// <summary>
        /// Answers the stored request of the player: rejected on another protocol, a different mod
        /// manifest or a full session; otherwise accepted and sent the session's snapshots.
        /// </summary>
        public void HandleJoinRequest(ulong playerId)
        {
            // Returns when nothing is stored; the request is removed before it is answered, so
            // each stored request gets one answer.
            if (!_requests.TryGetValue(playerId, out ConnectionRequestPacket request)) return;
            _requests.Remove(playerId);
            if (_clients.ContainsKey(playerId))
            {
                // A repeated request (the answer crossed it) gets the answer again.
                Send(playerId, new ConnectionAcceptedPacket { HostId = LocalId, ProtocolVersion = NetworkManager.ProtocolVersion }, true);
                return;
            }
            string reason = null;
            // The checks run in order and only the first failure is sent: protocol first, then the
            // manifest (a null one compared as empty, ordinally), then room.
            if (request.ProtocolVersion != NetworkManager.ProtocolVersion)
                reason = "Protocol version mismatch: host=" + NetworkManager.ProtocolVersion + ", client=" + request.ProtocolVersion;
            else if (!string.Equals(request.ModManifest ?? "", ModCompatibility.GetManifest(), System.StringComparison.Ordinal))
                reason = ModCompatibility.DescribeMismatch(request.ModManifest);
            else if (_clients.Count >= MaxPlayers - 1)
                reason = "The session is full.";
            if (reason != null)
            {
                Debug.LogWarning("[Host] Rejected " + playerId + ": " + reason);
                Send(playerId, new ConnectionRejectedPacket { ProtocolVersion = NetworkManager.ProtocolVersion, Reason = reason }, true);
                return;
            }

            // Lowest free slot from 1: with clients in slots 1 and 3, the loop tries 1, then 2,
            // which is free.
            int slot = 1;
            while (new List<int>(_clients.Values).Contains(slot)) slot++;
            _clients[playerId] = slot;
            // Starts the silence clock; SilenceOf stays 0 for a peer never heard, so without this
            // the timeout could not apply.
            Heard(playerId);
            SteamLobbyManager.Instance.AddMember(playerId);
            // The accept goes before the snapshots because the client drops every other packet
            // until it has read the accept.
            Send(playerId, new ConnectionAcceptedPacket { HostId = LocalId, ProtocolVersion = NetworkManager.ProtocolVersion }, true);
            Debug.Info("[Host] Accepted " + playerId + " (" + SteamReflectionHelper.GetPlayerName(playerId) + ") in slot " + slot + " after the mod check.");

            PlayerManager.Instance.OnHostAccepted(playerId, slot);
            WorldSyncManager.Instance.SendWorldStateTo(playerId);
            SendFloorSnapshotsTo(playerId);
            GameplaySyncManager.Instance.SendInventorySnapshotsTo(playerId);
            NetworkEntityManager.Instance.SendSnapshotTo(playerId);
            EnemyProjectileSyncManager.Instance.SendSnapshotTo(playerId);
        }

        /// <summary>
        /// The floor's ground items, pickups, interactions and breaks. Sent on join and again when the
        /// player has loaded a level (what came before found no floor to apply to; repeats are ignored).
        /// </summary>
        public void SendFloorSnapshotsTo(ulong playerId)
        {
            // Does nothing for a peer that is not, or is no longer, a client.
            if (!_clients.ContainsKey(playerId)) return;
            GameplaySyncManager.Instance.SendGroundPickupSnapshotTo(playerId);
            GameplaySyncManager.Instance.SendPickupSnapshotTo(playerId);
            WorldEventSyncManager.Instance.SendSnapshotTo(playerId);
        }

        public void RemoveClient(ulong playerId, string why)
        {
            // An unknown or already removed id returns here, so the teardown runs once per client.
            if (!_clients.Remove(playerId)) return;
            ForgetPeer(playerId);
            Debug.Info("[Host] Player " + playerId + " " + why + ".");
            PlayerManager.Instance.RemoveRemotePlayer(playerId);
            GameplaySyncManager.Instance.RemovePlayer(playerId);
            // The second argument tells the progress manager whether the host was outside the
            // foyer when the player left.
            ProgressSyncManager.Instance.HostPlayerLeft(playerId, !ETGReflectionHelper.IsInFoyer());
            LoadingSyncManager.Instance.Forget(playerId);
            // Sent after the removal above, so the leaving player is not among the receivers.
            Broadcast(new PlayerLeavePacket { PlayerId = playerId });
            SteamLobbyManager.Instance.RemoveMember(playerId);
        }

        public void SendPacket(ulong targetId, INetworkPacket packet, bool reliable = true)
        {
            // Only accepted clients can be targets; unlike on the client side, target 0 is not
            // mapped to anyone.
            if (packet == null || !_clients.ContainsKey(targetId)) return;
            NetworkManager.Instance.PrepareOutboundPacket(packet);
            Send(targetId, packet, reliable);
        }

        /// <summary>
        /// Every peer of this session is a player, none a companion (a peer that only follows
        /// another player), so includeCompanions reaches the same peers.
        /// </summary>
        public void SendPacket(ulong targetId, INetworkPacket packet, bool includeCompanions, bool reliable = true)
        {
            SendPacket(targetId, packet, reliable);
        }

        public void Broadcast(INetworkPacket packet, ulong excludeId = 0, bool reliable = true)
        {
            if (packet == null || _clients.Count == 0) return;
            NetworkManager.Instance.PrepareOutboundPacket(packet);
            // Serialized once and the same bytes sent to each client, over a copy of the ids; the
            // default excludeId of 0 leaves every client included.
            byte[] data = PacketSerializer.Serialize(packet);
            foreach (ulong id in new List<ulong>(_clients.Keys))
                if (id != excludeId) SteamReflectionHelper.SendP2P(id, data, reliable);
        }

        public void Broadcast(INetworkPacket packet, ulong exceptClientId, bool includeCompanions, bool reliable = true)
        {
            Broadcast(packet, exceptClientId, reliable);
        }

        // The host's own player: record where the game has not yet, then send to every client.
        public void HandleLocalVitals(PlayerVitalsPacket packet) { Broadcast(packet, 0, false); }
        /// <summary>
        /// Shots, like vitals, go unreliably: a lost one is not resent.
        /// </summary>
        public void HandleLocalProjectile(ProjectileFiredPacket packet) { Broadcast(packet, 0, false); }
        public void HandleLocalItemUsed(PlayerItemUsedPacket packet) { Broadcast(packet, 0, true); }
        public void HandleLocalBlankUsed(PlayerBlankUsedPacket packet) { Broadcast(packet, 0, true); }
        /// <summary>
        /// A beam turning off is sent reliably so the stop is not lost; updates while it is active
        /// go unreliably.
        /// </summary>
        public void HandleLocalBeam(PlayerBeamStatePacket packet) { Broadcast(packet, 0, !packet.Active); }
        /// <summary>
        /// The packet itself says whether this change must arrive.
        /// </summary>
        public void HandleLocalInventory(PlayerInventoryPacket packet) { Broadcast(packet, 0, packet.RequiresReliableRelay); }

        public void HandleLocalPickup(ItemPickupPacket packet)
        {
            // Prepared before it is recorded, so the host's own record holds the packet in the
            // form the clients receive.
            NetworkManager.Instance.PrepareOutboundPacket(packet);
            GameplaySyncManager.Instance.RecordAuthoritativePickup(packet);
            Broadcast(packet, 0, true);
        }

        public override void Shutdown()
        {
            // A second call does nothing.
            if (!IsRunning) return;
            IsRunning = false;
            var bye = new DisconnectPacket();
            // Every client is told the session ended before the tables are cleared.
            foreach (ulong id in _clients.Keys) Send(id, bye, true);
            _clients.Clear();
            _requests.Clear();
            SteamLobbyManager.Instance.LeaveLobby();
            Debug.Info("[Host] Session ended.");
        }
    }
}
