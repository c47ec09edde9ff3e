/*
 * Holds what host and client share. Update drains up to 2000 arrived Steam P2P messages a frame,
 * decodes each and notes when its sender was last heard. It answers or times pings itself and
 * passes every other packet to the subclass's Receive. Once a second it then pings the peers named
 * by PingTargets. Subclasses use Send for serialized sends, SilenceOf and Heard for peer timeouts,
 * PingOf for latency and ForgetPeer to drop a removed peer's state. Initialise must run first so
 * that LocalId holds the local Steam id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GungeonTogether.Networking.Interfaces;
using GungeonTogether.Networking.Packets;
using GungeonTogether.Networking.Serialization;
using GungeonTogether.Networking.Steam;
using UnityEngine;
using Debug = GungeonTogether.Systems.Logging.Debug;

namespace GungeonTogether.Networking
{
    /// <summary>
    /// What host and client share: Steam P2P sends of serialized packets, draining and decoding
    /// what arrived each frame, and a latency ping to every peer once a second.
    /// </summary>
    public abstract class SteamRole
    {
        protected const float PingInterval = 1f;
        protected const float PeerTimeout = 15f;
        protected ulong LocalId;
        private uint _pingSequence;
        private float _nextPing;
        /// <summary>
        /// Round-trip time in milliseconds per peer, from the latest timed reply.
        /// </summary>
        private readonly Dictionary<ulong, int> _pings = new Dictionary<ulong, int>();
        /// <summary>
        /// realtimeSinceStartup when each peer's last decodable packet arrived.
        /// </summary>
        private readonly Dictionary<ulong, float> _lastHeard = new Dictionary<ulong, float>();

        public virtual void Initialise()
        {
            LocalId = SteamReflectionHelper.GetLocalSteamId();
        }

        public virtual void Update()
        {
            // Caps the messages read per frame so a flood cannot hold the frame; the rest wait for
            // the next Update.
            int budget = 2000;
            while (budget-- > 0 && SteamReflectionHelper.TryReadP2P(out ulong sender, out byte[] data))
            {
                INetworkPacket packet;
                try { packet = PacketSerializer.Deserialize(data); }
                catch (Exception ex)
                {
                    // A malformed packet (e.g. a list over its limit) is dropped, not fatal.
                    Debug.LogWarning("[Network] Dropped an unreadable packet from " + sender + ": " + ex.Message);
                    continue;
                }
                if (packet == null) continue;
                // Any decoded packet, pings included, counts as hearing from the sender;
                // unreadable data does not.
                _lastHeard[sender] = Time.realtimeSinceStartup;
                if (packet is LatencyPingPacket ping) { HandlePing(sender, ping); continue; }
                // A failing handler is logged and the loop goes on to the next packet.
                try { Receive(sender, packet); }
                catch (Exception ex) { Debug.LogError("[Network] Handling " + packet.Type + " from " + sender + " failed: " + ex); }
            }
            if (Time.realtimeSinceStartup >= _nextPing)
            {
                _nextPing = Time.realtimeSinceStartup + PingInterval;
                // One packet, with the next sequence number and the send time, goes to every
                // target.
                var ping = new LatencyPingPacket { Sequence = ++_pingSequence, SentAt = Time.realtimeSinceStartup };
                foreach (ulong peer in PingTargets()) Send(peer, ping, false);
            }
        }

        public abstract void Shutdown();

        /// <summary>One decoded packet from a peer (pings are handled here).</summary>
        protected abstract void Receive(ulong senderId, INetworkPacket packet);
        protected abstract IEnumerable<ulong> PingTargets();

        protected bool Send(ulong targetId, INetworkPacket packet, bool reliable)
        {
            // A target of 0 is treated as no peer and refused.
            if (packet == null || targetId == 0) return false;
            return SteamReflectionHelper.SendP2P(targetId, PacketSerializer.Serialize(packet), reliable);
        }

        private void HandlePing(ulong sender, LatencyPingPacket ping)
        {
            if (!ping.IsReply)
            {
                // The reply echoes the sender's own SentAt, so the round trip is measured on one
                // clock.
                Send(sender, new LatencyPingPacket { Sequence = ping.Sequence, SentAt = ping.SentAt, IsReply = true }, false);
                return;
            }
            // E.g. sent at 10.000 and the reply read at 10.085 gives 85 ms; replies are read in
            // Update, so the figure includes any wait for the frame.
            _pings[sender] = Mathf.Max(0, Mathf.RoundToInt((Time.realtimeSinceStartup - ping.SentAt) * 1000f));
        }

        /// <summary>
        /// -1 until a reply from that peer has been timed.
        /// </summary>
        public int PingOf(ulong peer) { return _pings.TryGetValue(peer, out int ms) ? ms : -1; }

        /// <summary>Seconds since anything came from the peer; 0 when never heard.</summary>
        protected float SilenceOf(ulong peer)
        {
            return _lastHeard.TryGetValue(peer, out float at) ? Time.realtimeSinceStartup - at : 0f;
        }

        protected void Heard(ulong peer) { _lastHeard[peer] = Time.realtimeSinceStartup; }

        protected void ForgetPeer(ulong peer)
        {
            _pings.Remove(peer);
            _lastHeard.Remove(peer);
        }
    }
}
