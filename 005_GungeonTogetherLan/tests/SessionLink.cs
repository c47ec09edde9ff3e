using System;
using System.Collections.Generic;
using GungeonTogether.Lan;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    /// <summary>Both sides' sessions of the folder under test, each made on its end of one loopback link as the plugin makes them.</summary>
    internal static class SessionLink
    {
        public static void Connect(Loopback link, List<string> log, out Func<DungeonSession> host, out Func<DungeonSession> guest, int choice)
        {
            DungeonSession h = null, g = null;
            link.Host.ConnectedEvent += () => h = new DungeonSession(link.Host, null, log.Add);
            link.Guest.ConnectedEvent += () => { g = new DungeonSession(link.Guest, null, log.Add); g.ChooseGuest(choice); };
            link.Host.PacketReceived += b => h.Receive(b);
            link.Guest.PacketReceived += b => g.Receive(b);
            Assert.True(link.PollUntil(() => h != null && g != null));
            host = () => h; guest = () => g;
        }
    }
}
