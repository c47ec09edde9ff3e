/*
 * Runs one framed TCP link between a host and a guest, driven entirely by Poll on the game loop
 * over non-blocking sockets. Host or Join sets up a socket; Poll then accepts or finishes
 * connecting, exchanges the handshake, and on each call writes queued frames and reads and
 * dispatches received ones. Every frame is a 4-byte little-endian signed header followed by its
 * payload: a non-negative header is the payload length, while -1 and -2 mark a ping and a pong
 * carrying an 8-byte clock value. Handshake, pings and game packets share one capped send queue,
 * so they leave strictly in the order they were queued. Any error drops the peer and clears all
 * buffered state, and a host keeps listening afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GungeonTogether.Lan
{
    /// <summary>A single TCP connection with protocol/game validation and frames.</summary>
    public sealed class LanTransport : IDisposable
    {
        public const int DefaultPort = 27631;
        public const int Protocol = 1;
        /// <summary>
        /// Largest payload in one frame (512 KiB); Read rejects any header above it.
        /// </summary>
        public const int MaxFrame = 512 * 1024;
        /// <summary>
        /// Cap of 2 MiB on queued outgoing bytes, headers included, and also on received bytes not
        /// yet parsed.
        /// </summary>
        private const int MaxQueuedBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Written into the handshake and compared on receipt; any difference rejects the peer.
        /// </summary>
        private const string Magic = "GungeonTogether-LAN-dungeon-0.3.0";
        private Socket listener, peer;
        private IAsyncResult connecting;
        /// <summary>
        /// Received bytes not yet parsed into frames.
        /// </summary>
        private readonly List<byte> incoming = new List<byte>();
        /// <summary>
        /// Frames waiting to be sent, each with its 4-byte header, and the clock time at which each
        /// was queued, kept at the same index; both lists are always added to and removed from
        /// together.
        /// </summary>
        private readonly List<byte[]> outgoing = new List<byte[]>();
        private readonly List<double> enqueued = new List<double>();
        /// <summary>
        /// Maps a message type (the first payload byte) to the last frame SendLatest queued for it;
        /// IndexOf finds that frame by reference.
        /// </summary>
        private readonly Dictionary<byte, byte[]> latest = new Dictionary<byte, byte[]>();
        /// <summary>
        /// offset counts the bytes of outgoing[0] already written; queued is the byte total of all
        /// frames in outgoing.
        /// </summary>
        private int offset, queued;
        private string code, fingerprint;
        /// <summary>
        /// The host's handshake, held back until the guest's handshake has passed every check.
        /// </summary>
        private byte[] answer;
        /// <summary>
        /// Clock readings in seconds: started times the connect and the handshake, received is the
        /// last incoming frame, and pinged is the last ping sent.
        /// </summary>
        private double started, received, sent, pinged;
        private readonly Func<double> clock;
        public bool IsHost { get; private set; }
        public bool Connected { get; private set; }
        public bool Active { get { return listener != null || peer != null; } }
        public int BoundPort { get; private set; }
        public string Status { get; private set; }
        /// <summary>Seconds of silence before the link is dropped.</summary>
        public double InactivityTimeout { get; set; }
        public double RoundTripMilliseconds { get; private set; }
        public int ReplacedFrames { get; private set; }
        /// <summary>
        /// Bytes still to be written; a half-sent first frame counts only its unsent part.
        /// </summary>
        public int PendingBytes { get { return queued - offset; } }
        /// <summary>
        /// Age of the oldest unsent frame; zero when the queue is empty.
        /// </summary>
        public double OldestPendingMilliseconds { get { return enqueued.Count == 0 ? 0 : (clock() - enqueued[0]) * 1000; } }

        public event Action<byte[]> PacketReceived;
        public event Action ConnectedEvent;
        public event Action DisconnectedEvent;

        /// <summary>
        /// Default clock: UTC ticks converted to seconds as a double.
        /// </summary>
        public LanTransport() : this(() => DateTime.UtcNow.Ticks / (double)TimeSpan.TicksPerSecond)
        {
        }

        /// <summary>Inject a clock seam so tests can simulate elapsed time without sleeping.</summary>
        public LanTransport(Func<double> clock)
        {
            this.clock = clock;
            Status = "Offline";
            InactivityTimeout = 15;
        }

        /// <summary>
        /// Tears down any earlier link before checking the arguments, so a Host or Join that throws
        /// still leaves the transport offline.
        /// </summary>
        private void Prepare(string sessionCode, string gameFingerprint)
        {
            Dispose();
            if (sessionCode == null || sessionCode.Length < 6 || sessionCode.Length > 64)
                throw new ArgumentException("Use a session code of 6 to 64 characters.");
            if (gameFingerprint == null || gameFingerprint.Length < 1 || gameFingerprint.Length > 256)
                throw new ArgumentException("Invalid game fingerprint.");
            code = sessionCode;
            fingerprint = gameFingerprint;
        }

        /// <summary>
        /// Opens a non-blocking listener, and Poll accepts the peer later. Port 0 is accepted, and
        /// BoundPort then reports the port the system chose.
        /// </summary>
        public void Host(string bindAddress, int port, string sessionCode, string gameFingerprint)
        {
            Prepare(sessionCode, gameFingerprint);
            IPAddress address;
            if (!IPAddress.TryParse(bindAddress, out address) || address.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException("Enter an IPv4 bind address.");
            if (port < 0 || port > 65535)
                throw new ArgumentException("Invalid port.");
            IsHost = true;
            listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // Keeps other sockets from binding the same port while this listener holds it.
                listener.ExclusiveAddressUse = true;
                listener.Bind(new IPEndPoint(address, port));
                listener.Listen(2);
                listener.Blocking = false;
                BoundPort = ((IPEndPoint)listener.LocalEndPoint).Port;
                Status = "Hosting on " + bindAddress + ":" + BoundPort + "; waiting for friend";
            }
            catch
            {
                // Closes the half-built listener before rethrowing, so Active reads false.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Starts an asynchronous connect that Poll completes or fails after 10 seconds. Only IPv4
        /// literals are accepted, and unlike Host, port 0 is refused.
        /// </summary>
        public void Join(string hostAddress, int port, string sessionCode, string gameFingerprint)
        {
            Prepare(sessionCode, gameFingerprint);
            IPAddress address;
            if (!IPAddress.TryParse(hostAddress, out address) || address.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException("Enter the host's IPv4 address (no hostname).");
            if (port < 1 || port > 65535)
                throw new ArgumentException("Invalid port.");
            IsHost = false;
            peer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            peer.NoDelay = true;
            // The connect timeout in Poll counts from this reading.
            started = clock();
            try
            {
                connecting = peer.BeginConnect(new IPEndPoint(address, port), null, null);
                Status = "Connecting to " + hostAddress + ":" + port;
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Runs once a peer socket exists on either side and resets all timers, so the 10-second
        /// handshake limit starts now. BinaryWriter writes the strings length-prefixed in UTF-8;
        /// AcceptHandshake reads the five fields back in the same order.
        /// </summary>
        private void BeginHandshake()
        {
            peer.Blocking = false;
            peer.NoDelay = true;
            started = received = sent = pinged = clock();
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Magic);
                w.Write(Protocol);
                w.Write(IsHost);
                w.Write(fingerprint);
                w.Write(code);
                // The guest speaks first; the host answers only a handshake that checked out, so its code reaches no stranger.
                if (IsHost) answer = ms.ToArray(); else Enqueue(ms.ToArray());
            }
            Status = "Checking session code and game version";
        }

        /// <summary>
        /// Silently drops data while not connected; otherwise it queues one frame, and Enqueue's
        /// IOException for a full queue reaches the caller.
        /// </summary>
        public void Send(byte[] data)
        {
            if (!Connected)
                return;
            if (data == null || data.Length == 0 || data.Length > MaxFrame)
                throw new ArgumentException("Invalid packet length.");
            Enqueue(data);
        }

        /// <summary>Like Send, but a newer unsent frame of the same message type (first byte) replaces this one.
        /// The newer frame goes to the end of the queue, so frames sent before it stay ahead.</summary>
        public void SendLatest(byte[] data)
        {
            Send(data);
            if (!Connected)
                return;
            byte[] old;
            // at is -1 when no frame of this type was queued before or that frame has already left
            // the queue.
            int at = latest.TryGetValue(data[0], out old) ? outgoing.IndexOf(old) : -1;
            // A first frame with offset above zero is partly on the wire and must finish, or the
            // stream would lose its framing, so it stays and the new frame simply follows it.
            // Example: a queue [A1, B] with A1 unsent becomes [B, A2].
            if (at > 0 || (at == 0 && offset == 0))
            {
                outgoing.RemoveAt(at);
                enqueued.RemoveAt(at);
                queued -= old.Length;
                ReplacedFrames++;
            }
            // Remembers the frame Send just added, which is always the last entry.
            latest[data[0]] = outgoing[outgoing.Count - 1];
        }

        /// <summary>Writes queued frames now, as Poll does; a failure drops the link on the next Poll.</summary>
        public void FlushPending()
        {
            try
            {
                if (Connected)
                    Flush();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a frame from the header plus a copy of data; the header defaults to the payload
        /// length. Example: a 300-byte payload gives header bytes 2C 01 00 00, and -1 gives FF FF
        /// FF FF. The cap is checked before any state changes, so a refused frame leaves the queue
        /// as it was.
        /// </summary>
        private void Enqueue(byte[] data, int? header = null)
        {
            if (queued + data.Length + 4 > MaxQueuedBytes)
                throw new IOException("Peer is too slow; queue limit reached.");
            var frame = new byte[data.Length + 4];
            int n = header ?? data.Length;   // -1 ping, -2 pong: 8 bytes of the pinging side's clock
            for (int i = 0; i < 4; i++)
                frame[i] = (byte)(n >> (8 * i));   // portable explicit LE
            Buffer.BlockCopy(data, 0, frame, 4, data.Length);
            outgoing.Add(frame);
            enqueued.Add(clock());
            queued += frame.Length;
        }

        /// <summary>Call once per Unity frame on the main thread.</summary>
        public void Poll()
        {
            try
            {
                // A zero timeout makes this a non-blocking check for a waiting connection.
                if (listener != null && listener.Poll(0, SelectMode.SelectRead))
                {
                    var accepted = listener.Accept();
                    if (peer != null)
                        accepted.Close();   // one peer only; close the intruder
                    else
                    {
                        peer = accepted;
                        BeginHandshake();
                    }
                }
                if (peer == null)
                    return;
                // Guest side: waits for the asynchronous connect without blocking the frame.
                if (connecting != null)
                {
                    if ((clock() - started) > 10.0)
                        throw new IOException("Connection timed out. Check IP, port and firewall.");
                    if (!connecting.IsCompleted)
                        return;
                    // EndConnect raises any connect error, and the catch below turns it into a
                    // drop.
                    peer.EndConnect(connecting);
                    connecting = null;
                    BeginHandshake();
                }
                if (!Connected && (clock() - started) > 10.0) throw new IOException("Handshake timed out.");
                // received is refreshed by every incoming frame, pings included, so a live peer
                // never trips this.
                if (Connected && (clock() - received) > InactivityTimeout) throw new IOException("Friend stopped responding.");
                // The ping payload is this side's clock value. The peer echoes it back as a pong,
                // and Read subtracts it from the current clock to get RoundTripMilliseconds.
                // Pinging once a second also keeps the peer's inactivity timer fresh.
                if (Connected && (clock() - pinged) >= 1.0) Enqueue(BitConverter.GetBytes(pinged = clock()), -1);   // ping: keep-alive and round trip
                // Flush runs before Read, so frames that Read queues, such as the host's answer or
                // a pong, go out on the next Poll.
                Flush();
                Read();
            }
            catch (Exception ex)
            {
                // A would-block error only ends this Poll early; the link stays up.
                if (ex is SocketException && IsWouldBlock((SocketException)ex))
                    return;
                Drop("Disconnected: " + ex.Message);
            }
        }

        private static bool IsWouldBlock(SocketException ex)
        {
            return ex.SocketErrorCode == SocketError.WouldBlock
                || ex.SocketErrorCode == SocketError.IOPending
                || ex.SocketErrorCode == SocketError.NoBufferSpaceAvailable;
        }

        /// <summary>
        /// Makes at most 64 writes per call and stops as soon as the socket is not writable. A
        /// partial send only advances offset; a frame leaves the queue only once it is fully
        /// written.
        /// </summary>
        private void Flush()
        {
            for (int budget = 0; budget < 64 && outgoing.Count > 0; budget++)
            {
                if (!peer.Poll(0, SelectMode.SelectWrite))
                    return;
                var frame = outgoing[0];
                int n = peer.Send(frame, offset, frame.Length - offset, SocketFlags.None);
                if (n == 0)
                    throw new IOException("Socket closed while sending.");
                offset += n;
                sent = clock();
                if (offset == frame.Length)
                {
                    queued -= frame.Length;
                    outgoing.RemoveAt(0);
                    enqueued.RemoveAt(0);
                    offset = 0;
                }
            }
        }

        private void Read()
        {
            bool closed = false;   // frames that came before the close are still read
            // At most 16 receives of 16 KiB per call. The peer null checks stop both loops if a
            // handler disposed the transport.
            for (int reads = 0; reads < 16 && peer != null && peer.Poll(0, SelectMode.SelectRead); reads++)
            {
                var buf = new byte[16 * 1024];
                int n = peer.Receive(buf);
                // The assignment inside the condition sets closed when Receive returns zero bytes.
                if (n == 0 && (closed = true))
                    break;
                for (int i = 0; i < n; i++)
                    incoming.Add(buf[i]);
                if (incoming.Count > MaxQueuedBytes)
                    throw new IOException("Receive buffer limit reached.");
            }
            // Parses at most 64 frames per call; leftover bytes stay in incoming for the next
            // Poll. Once connected, a ping is echoed back with the pong header and the same 8
            // bytes, a pong sets RoundTripMilliseconds, an empty frame is ignored, and anything
            // else goes to PacketReceived.
            for (int frames = 0; frames < 64 && peer != null && incoming.Count >= 4; frames++)
            {
                // Decodes the little-endian signed header that Enqueue writes.
                int len = incoming[0] | (incoming[1] << 8) | (incoming[2] << 16) | (incoming[3] << 24);
                if (len < -2 || len > MaxFrame)
                    throw new IOException("Invalid frame length.");
                // Ping and pong always carry exactly 8 bytes; for every other frame the header is
                // the length. If the frame is not complete yet, the loop stops and waits for more
                // bytes.
                int size = len < 0 ? 8 : len;
                if (incoming.Count < size + 4)
                    break;
                var data = incoming.GetRange(4, size).ToArray();
                incoming.RemoveRange(0, size + 4);
                received = clock();
                if (!Connected)
                {
                    // Before the handshake passes, the first frame must be a handshake with a
                    // positive length; a ping, pong or empty frame fails.
                    if (len <= 0)
                        throw new IOException("Missing handshake.");
                    AcceptHandshake(data);
                }
                else if (len == -1)
                    Enqueue(data, -2);
                else if (len == -2)
                    RoundTripMilliseconds = (clock() - BitConverter.ToDouble(data, 0)) * 1000;
                else if (len != 0 && PacketReceived != null)
                    PacketReceived(data);
            }
            if (closed)
                throw new IOException("Friend closed the connection.");
        }

        /// <summary>
        /// Reads the fields in the order BeginHandshake wrote them. The role flag must differ from
        /// this side's, so two hosts or two guests refuse each other. Any byte left over after the
        /// code also fails the check.
        /// </summary>
        private void AcceptHandshake(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var r = new BinaryReader(ms, Encoding.UTF8))
            {
                if (r.ReadString() != Magic || r.ReadInt32() != Protocol || r.ReadBoolean() == IsHost)
                    throw new IOException("LAN mod version/role mismatch.");
                if (r.ReadString() != fingerprint)
                    throw new IOException("Game files differ; use the same game build.");
                if (r.ReadString() != code)
                    throw new IOException("Wrong session code.");
                if (ms.Position != ms.Length)
                    throw new IOException("Malformed handshake.");
            }
            if (IsHost)
                Enqueue(answer);
            Connected = true;
            Status = "Connected (2/2): authoritative dungeon preview";
            if (ConnectedEvent != null)
                ConnectedEvent();
        }

        /// <summary>
        /// Closes only the peer, so a host's listener stays open to accept a new friend. Every
        /// buffer and the latest map are cleared, so nothing from the old link carries into the
        /// next one. DisconnectedEvent fires only when a peer existed.
        /// </summary>
        private void Drop(string status)
        {
            bool hadPeer = peer != null;
            if (peer != null)
            {
                try
                {
                    peer.Close();
                }
                catch
                {
                }
            }
            peer = null;
            connecting = null;
            Connected = false;
            incoming.Clear();
            outgoing.Clear();
            enqueued.Clear();
            latest.Clear();
            offset = queued = 0;
            Status = status + (listener != null ? " Waiting for another connection." : "");
            if (hadPeer && DisconnectedEvent != null)
                DisconnectedEvent();
        }

        /// <summary>
        /// Prepare calls this too, so starting Host or Join again raises DisconnectedEvent for any
        /// current peer.
        /// </summary>
        public void Dispose()
        {
            if (listener != null)
            {
                try
                {
                    listener.Close();
                }
                catch
                {
                }
            }
            listener = null;
            Drop("Offline");
            BoundPort = 0;
        }
    }
}
