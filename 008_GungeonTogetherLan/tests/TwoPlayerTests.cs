using Xunit;

namespace GungeonTogether.Lan.Tests
{
    /// <summary>Two players in two host-example processes on 127.0.0.1, run through the plugin's own menu.</summary>
    public class TwoPlayerTests
    {
        /// <summary>
        /// Waits up to 120 s for the menu button to be drawn before clicking it, so the click never
        /// arrives before the GUI exists.
        /// </summary>
        static void OpenMenu(HostProcess game)
        {
            // Passing game.Output as the message shows the whole log when the wait fails.
            Assert.True(game.WaitFor("Button [NETWORK CO-OP]", 120), game.Output);
            game.Send("click NETWORK CO-OP");
        }

        [Fact]
        public void BothPlayersReachTheRunWithTheChosenGuestCharacter()
        {
            // The port lies in 29300 to 29499, taken from the process id so parallel runs rarely
            // share it.
            string port = (29300 + System.Environment.ProcessId % 200).ToString();
            using (HostProcess host = new HostProcess("008_GungeonTogetherLan", "--gt-lan-profile"))
            {
                OpenMenu(host);
                // The guest process starts only after the host's menu is open.
                using (HostProcess guest = new HostProcess("008_GungeonTogetherLan", "--gt-lan-profile"))
                {
                    Assert.True(host.WaitFor("Button [CREATE ROOM]"), host.Output);
                    // Fields 1, 2 and 3 get the address, the port and a text built from the port;
                    // the guest types the same three values below.
                    host.Send("type 1 127.0.0.1"); host.Send("type 2 " + port); host.Send("type 3 own" + port);
                    host.Send("click CREATE ROOM");
                    // The guest opens its menu only after the host is waiting for a connection.
                    Assert.True(host.WaitFor("WAITING FOR CONNECTION"), host.Output);
                    OpenMenu(guest);
                    Assert.True(guest.WaitFor("Button [JOIN]"), guest.Output);
                    guest.Send("click JOIN");
                    Assert.True(guest.WaitFor("Button [JOIN BY IP]"), guest.Output);
                    guest.Send("type 1 127.0.0.1"); guest.Send("type 2 " + port); guest.Send("type 3 own" + port);
                    // Clicked before JOIN BY IP, as the menu needs it.
                    guest.Send("click >");
                    guest.Send("click JOIN BY IP");
                    // The host logs the joined guest's character identity, here PlayerRogue.
                    Assert.True(host.WaitFor("GT_GUEST_CHARACTER PlayerRogue"), host.Output);
                    Assert.True(host.WaitFor("Button [START RUN]"), host.Output);
                    host.Send("click START RUN");
                    // Both sides must reach epoch 1: the host as running, the guest as ready.
                    Assert.True(host.WaitFor("GT_DUNGEON_RUNNING epoch=1"), host.Output);
                    Assert.True(guest.WaitFor("GT_DUNGEON_CLIENT_READY epoch=1"), guest.Output);
                    // The compatibility hook was installed on both sides after the patches.
                    Assert.Contains("GT_COMPAT_GUNFIG: LAN character generation uses the native selected-player path.", host.Output);
                    Assert.Contains("GT_COMPAT_GUNFIG: LAN character generation uses the native selected-player path.", guest.Output);
                    // The objects command must make the host print at least one line starting with
                    // [OBJ].
                    host.Send("objects");
                    Assert.True(host.WaitFor("[OBJ] "), host.Output);
                }
            }
        }
    }
}
