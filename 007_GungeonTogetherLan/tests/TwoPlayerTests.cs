using Xunit;

namespace GungeonTogether.Lan.Tests
{
    /// <summary>Two players in two host-example processes on 127.0.0.1, run through the plugin's own menu.</summary>
    public class TwoPlayerTests
    {
        [Fact]
        public void TheMirroringGuestDrawsPlayerTwosHudFromTheHostsSnapshots()
        {
            string port = (29000 + System.Environment.ProcessId % 300).ToString();
            using (HostProcess host = new HostProcess("007_GungeonTogetherLan", "--gt-lan-profile"))
            {
                // On the LAN profile the co-op menu is open from the start.
                Assert.True(host.WaitFor("Button [CREATE ROOM]", 120), host.Output);
                using (HostProcess guest = new HostProcess("007_GungeonTogetherLan", "--gt-lan-profile"))
                {
                    host.Send("type 1 127.0.0.1"); host.Send("type 2 " + port); host.Send("type 3 hud" + port);
                    host.Send("click CREATE ROOM");
                    Assert.True(host.WaitFor("WAITING FOR CONNECTION"), host.Output);

                    Assert.True(guest.WaitFor("Button [JOIN]", 120), guest.Output);
                    guest.Send("click JOIN");
                    Assert.True(guest.WaitFor("Button [JOIN BY IP]"), guest.Output);
                    guest.Send("type 1 127.0.0.1"); guest.Send("type 2 " + port); guest.Send("type 3 hud" + port);
                    guest.Send("click JOIN BY IP");

                    Assert.True(host.WaitFor("GT_GUEST_CHARACTER"), host.Output);
                    Assert.True(host.WaitFor("Button [START RUN]"), host.Output);
                    host.Send("click START RUN");
                    Assert.True(host.WaitFor("GT_DUNGEON_RUNNING epoch=1"), host.Output);
                    Assert.True(guest.WaitFor("GT_DUNGEON_CLIENT_READY epoch=1"), guest.Output);
                    // While it mirrors, the guest's plugin draws the HUD from the snapshots: player two's
                    // clip (the cultist's gun holds 8), its keys and the menu hint.
                    Assert.True(guest.WaitFor("Label: Ctrl+P · co-op menu"), guest.Output);
                    Assert.Contains("Label: 8 / 8", guest.Output);
                }
            }
        }
    }
}
