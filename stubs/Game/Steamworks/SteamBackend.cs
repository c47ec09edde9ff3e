// Stand-in for the Steam client and its servers: this machine's users, their names and P2P delivery between processes over TCP on loopback.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Steamworks
{
    /// <summary>
    /// One logged-in user per process. Settings (environment): STEAM_STANDIN_ID (this user's id;
    /// default derived from the process id), STEAM_STANDIN_NAME (persona name), STEAM_STANDIN_DIR
    /// (the folder where running users publish their port and name; default a temp folder) and
    /// STEAM_STANDIN_ADDRESS (the address to listen and connect on; default loopback).
    /// </summary>
    internal static class SteamBackend
    {
        private static readonly object Gate = new object();
        private static bool _started;
        private static TcpListener _listener;
        private static IPAddress _address;
        private static string _dir;
        internal static ulong LocalId;
        internal static string LocalName;
        private static readonly Dictionary<ulong, Peer> Peers = new Dictionary<ulong, Peer>();
        internal static readonly ConcurrentQueue<KeyValuePair<ulong, byte[]>> Inbox = new ConcurrentQueue<KeyValuePair<ulong, byte[]>>();

        private sealed class Peer
        {
            public TcpClient Client;
            public NetworkStream Stream;
        }

        internal static void Start()
        {
            lock (Gate)
            {
                if (_started) return;
                _started = true;
                string id = Environment.GetEnvironmentVariable("STEAM_STANDIN_ID");
                // With no STEAM_STANDIN_ID set, the id is taken from the process id, so each
                // running process is its own user, whereas Steam's id comes from the logged-in
                // account.
                LocalId = ulong.TryParse(id, out ulong parsed) && parsed != 0 ? parsed : 76561197960265728UL + (ulong)Environment.ProcessId;
                LocalName = Environment.GetEnvironmentVariable("STEAM_STANDIN_NAME");
                if (string.IsNullOrEmpty(LocalName)) LocalName = "Player " + (LocalId % 100000);
                string address = Environment.GetEnvironmentVariable("STEAM_STANDIN_ADDRESS");
                _address = string.IsNullOrEmpty(address) ? IPAddress.Loopback : IPAddress.Parse(address);
                _dir = Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR");
                if (string.IsNullOrEmpty(_dir)) _dir = Path.Combine(Path.GetTempPath(), "steam-standin");
                Directory.CreateDirectory(_dir);
                _listener = new TcpListener(_address, 0);
                _listener.Start();
                int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                File.WriteAllText(PeerFile(LocalId), port + "\n" + LocalName);
                AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { File.Delete(PeerFile(LocalId)); } catch { } };
                new Thread(AcceptLoop) { IsBackground = true, Name = "steam-standin-accept" }.Start();
            }
        }

        private static string PeerFile(ulong id) { return Path.Combine(_dir, id + ".peer"); }

        /// <summary>The published name of another user, or null if that user is not running.</summary>
        internal static string NameOf(ulong id)
        {
            Start();
            if (id == LocalId) return LocalName;
            try
            {
                string[] lines = File.ReadAllLines(PeerFile(id));
                return lines.Length > 1 ? lines[1] : null;
            }
            catch (IOException) { return null; }
        }

        internal static bool Send(ulong target, byte[] data, int length)
        {
            Start();
            if (target == 0 || data == null || length < 0 || length > data.Length) return false;
            Peer peer = GetPeer(target);
            if (peer == null) return false;
            byte[] frame = new byte[4 + length];
            BitConverter.GetBytes(length).CopyTo(frame, 0);
            Buffer.BlockCopy(data, 0, frame, 4, length);
            try
            {
                lock (peer) peer.Stream.Write(frame, 0, frame.Length);
                return true;
            }
            catch (Exception) { Drop(target, peer); return false; }
        }

        internal static void Close(ulong id)
        {
            Peer peer;
            lock (Gate) Peers.TryGetValue(id, out peer);
            if (peer != null) Drop(id, peer);
        }

        private static Peer GetPeer(ulong target)
        {
            lock (Gate)
            {
                if (Peers.TryGetValue(target, out Peer known)) return known;
            }
            int port;
            try { port = int.Parse(File.ReadAllLines(PeerFile(target))[0]); }
            catch (Exception) { return null; }
            try
            {
                var client = new TcpClient();
                client.NoDelay = true;
                client.Connect(new IPEndPoint(_address, port));
                var peer = new Peer { Client = client, Stream = client.GetStream() };
                // The first 8 bytes on a connection name the user who opened it.
                peer.Stream.Write(BitConverter.GetBytes(LocalId), 0, 8);
                lock (Gate)
                {
                    if (Peers.TryGetValue(target, out Peer raced)) { client.Close(); return raced; }
                    Peers[target] = peer;
                }
                StartReader(target, peer);
                return peer;
            }
            catch (Exception) { return null; }
        }

        private static void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                try
                {
                    client.NoDelay = true;
                    var peer = new Peer { Client = client, Stream = client.GetStream() };
                    byte[] idBytes = ReadExactly(peer.Stream, 8);
                    if (idBytes == null) { client.Close(); continue; }
                    ulong remote = BitConverter.ToUInt64(idBytes, 0);
                    lock (Gate)
                    {
                        if (Peers.TryGetValue(remote, out Peer old) && old != peer) old.Client.Close();
                        Peers[remote] = peer;
                    }
                    StartReader(remote, peer);
                }
                catch (Exception) { client.Close(); }
            }
        }

        private static void StartReader(ulong remote, Peer peer)
        {
            new Thread(() =>
            {
                while (true)
                {
                    byte[] header = ReadExactly(peer.Stream, 4);
                    if (header == null) break;
                    int length = BitConverter.ToInt32(header, 0);
                    byte[] body = length >= 0 ? ReadExactly(peer.Stream, length) : null;
                    if (body == null) break;
                    Inbox.Enqueue(new KeyValuePair<ulong, byte[]>(remote, body));
                }
                Drop(remote, peer);
            }) { IsBackground = true, Name = "steam-standin-peer-" + remote }.Start();
        }

        private static void Drop(ulong id, Peer peer)
        {
            lock (Gate)
            {
                if (Peers.TryGetValue(id, out Peer current) && current == peer) Peers.Remove(id);
            }
            try { peer.Client.Close(); } catch (Exception) { }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            try
            {
                while (read < count)
                {
                    int n = stream.Read(buffer, read, count - read);
                    if (n <= 0) return null;
                    read += n;
                }
            }
            catch (Exception) { return null; }
            return buffer;
        }
    }
}
