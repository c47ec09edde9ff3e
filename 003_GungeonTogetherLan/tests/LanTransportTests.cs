using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GungeonTogether.Lan;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    /// <summary>The transport that 003 joins (005's LanTransport.cs), two ends over 127.0.0.1.</summary>
    public class LanTransportTests
    {
        private sealed class Link : IDisposable
        {
            /// <summary>
            /// Fake time in seconds, read only when the Link was made with fakeClock true.
            /// </summary>
            public double Now;
            public readonly LanTransport Host, Guest;
            public readonly List<byte[]> ToGuest = new List<byte[]>();
            public Link(string guestCode = "room-code", bool fakeClock = false)
            {
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // Both transports share one time source, so advancing Now moves both clocks
                // together.
                Func<double> time = () => fakeClock ? Now : clock.Elapsed.TotalSeconds;
                Host = new LanTransport(time); Guest = new LanTransport(time);
                Guest.PacketReceived += b => ToGuest.Add(b);
                // Port 0 lets the system pick a port, and BoundPort then gives the guest the real
                // one.
                Host.Host("127.0.0.1", 0, "room-code", "game");
                Guest.Join("127.0.0.1", Host.BoundPort, guestCode, "game");
            }
            public bool PollUntil(Func<bool> done, double seconds = 5)
            {
                DateTime until = DateTime.UtcNow.AddSeconds(seconds);
                // Both ends are polled on this thread with a 2 ms sleep. Returns false on timeout
                // rather than throwing.
                while (DateTime.UtcNow < until) { Host.Poll(); Guest.Poll(); if (done()) return true; Thread.Sleep(2); }
                return false;
            }
            public void Dispose() { Guest.Dispose(); Host.Dispose(); }
        }

        /// <summary>
        /// Formats each packet as its first two bytes, "id.payload". The asserts below show
        /// Snapshot as 5, Collection as 6, Equipment as 11 and Secrets as 12.
        /// </summary>
        private static string Received(Link link) { return string.Join(" ", link.ToGuest.Select(b => b[0] + "." + b[1])); }

        [Fact]
        public void SendLatestReplacesOnlyUnsentFramesOfItsOwnType()
        {
            using (var link = new Link())
            {
                Assert.True(link.PollUntil(() => link.Host.Connected && link.Guest.Connected));
                link.Host.SendLatest(new byte[] { (byte)DungeonMessage.Snapshot, 1 });
                link.Host.SendLatest(new byte[] { (byte)DungeonMessage.Equipment, 1 });
                link.Host.Send(new byte[] { (byte)DungeonMessage.Snapshot, 2 });
                link.Host.SendLatest(new byte[] { (byte)DungeonMessage.Secrets, 1 });
                link.Host.SendLatest(new byte[] { (byte)DungeonMessage.Snapshot, 3 });
                // Only Snapshot 1 was replaced, by Snapshot 3. Snapshot 2 went through Send, so it
                // stays in the queue and is not a replacement target.
                Assert.Equal(1, link.Host.ReplacedFrames);
                // Four frames are queued, each counted as at least 6 bytes.
                Assert.True(link.Host.PendingBytes >= 4 * 6);
                // After the flush the queued frames count as written, so Snapshot 4 below is
                // appended rather than replacing Snapshot 3.
                link.Host.FlushPending();
                // A frame already written is never replaced.
                link.Host.SendLatest(new byte[] { (byte)DungeonMessage.Snapshot, 4 });
                link.Host.FlushPending();
                Assert.Equal(1, link.Host.ReplacedFrames);
                Assert.True(link.PollUntil(() => link.ToGuest.Count == 5));
                // The replaced Snapshot 1 is gone, and Snapshot 3 is delivered after Secrets 1. A
                // replacement is therefore added at the back of the queue, not in the slot of the
                // frame it drops.
                Assert.Equal("11.1 5.2 12.1 5.3 5.4", Received(link));
                Assert.Equal(0, link.Host.PendingBytes);
                // The queue is empty once everything is sent, so the pending byte count and the
                // oldest-pending age both read zero.
                Assert.Equal(0, link.Host.OldestPendingMilliseconds);
            }
        }

        [Fact]
        public void SendFramesStayAheadOfLaterSendLatest()
        {
            using (var link = new Link())
            {
                Assert.True(link.PollUntil(() => link.Host.Connected && link.Guest.Connected));
                link.Host.SendLatest(new byte[] { (byte)DungeonMessage.Snapshot, 1 });
                link.Host.Send(new byte[] { (byte)DungeonMessage.Collection, 1 });
                link.Host.SendLatest(new byte[] { (byte)DungeonMessage.Snapshot, 2 });
                Assert.True(link.PollUntil(() => link.ToGuest.Count == 2));
                // Snapshot 1 is dropped and Snapshot 2 follows Collection 1, so a later SendLatest
                // never overtakes a frame queued by Send.
                Assert.Equal("6.1 5.2", Received(link));
            }
        }

        [Fact]
        public void RoundTripIsMeasuredOnTheLink()
        {
            using (var link = new Link())
            {
                // Both ends must measure a round trip within 5 seconds, and on loopback it stays
                // under one second.
                Assert.True(link.PollUntil(() => link.Host.RoundTripMilliseconds > 0 && link.Guest.RoundTripMilliseconds > 0, 5));
                Assert.True(link.Host.RoundTripMilliseconds < 1000);
                Assert.Empty(link.ToGuest);   // pings stay inside the transport
            }
        }

        [Fact]
        public void InactivityTimeoutDecidesWhenSilenceDropsTheLink()
        {
            using (var link = new Link(fakeClock: true))
            {
                Assert.True(link.PollUntil(() => link.Host.Connected && link.Guest.Connected));
                link.Host.InactivityTimeout = 120;
                link.Now += 60; link.Host.Poll();
                Assert.True(link.Host.Connected);
                // Sixty seconds of fake silence stays under a 120-second timeout. The same sixty
                // seconds exceeds a 30-second timeout, so the next poll drops the link.
                link.Host.InactivityTimeout = 30; link.Host.Poll();
                Assert.False(link.Host.Connected);
                Assert.StartsWith("Disconnected: Friend stopped responding.", link.Host.Status);
            }
        }

        [Fact]
        public void WrongRoomCodeIsRefused()
        {
            using (var link = new Link("other-code"))
            {
                // The host reports the wrong code, while the guest only sees the connection being
                // closed.
                Assert.True(link.PollUntil(() => link.Host.Status.Contains("Wrong session code.") && link.Guest.Status == "Disconnected: Friend closed the connection."));
                Assert.False(link.Host.Connected || link.Guest.Connected);
            }
        }
    }
}
