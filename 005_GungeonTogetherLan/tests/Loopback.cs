using System;
using System.Collections.Generic;
using System.Threading;
using GungeonTogether.Lan;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GungeonTogether.Lan.Tests
{
    /// <summary>Two transports of this folder on 127.0.0.1, polled in turn.</summary>
    internal sealed class Loopback : IDisposable
    {
        public readonly LanTransport Host = new LanTransport(), Guest = new LanTransport();
        public readonly List<byte[]> ToHost = new List<byte[]>(), ToGuest = new List<byte[]>();

        public Loopback(string hostCode = "room-code", string guestCode = "room-code", string hostGame = "game", string guestGame = "game")
        {
            Host.PacketReceived += b => ToHost.Add(b);
            Guest.PacketReceived += b => ToGuest.Add(b);
            // Port 0 lets the system pick a free port, which BoundPort reads back, so Join must
            // come after Host.
            Host.Host("127.0.0.1", 0, hostCode, hostGame);
            Guest.Join("127.0.0.1", Host.BoundPort, guestCode, guestGame);
        }

        public bool PollUntil(Func<bool> done, double seconds = 5)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                // Both ends are polled in every pass so each half of the handshake can advance.
                Host.Poll(); Guest.Poll();
                if (done()) return true;
                Thread.Sleep(2);
            }
            return false;
        }

        /// <summary>
        /// The guest is closed before the host.
        /// </summary>
        public void Dispose() { Guest.Dispose(); Host.Dispose(); }
    }
}
