/*
 * Runs a host and a guest DungeonSession on the two ends of one Loopback link, with
 * SessionLink.Connect handing back functions that return each side's current session. The tests
 * check that the guest's character pick reaches the host and leaves both in the lobby, that
 * StartHost refuses before the link is up, and that each side refuses packets only the other side
 * may send, empty packets and an out-of-range character.
 */
using System.Collections.Generic;
using System.IO;
using GungeonTogether.Lan;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    /// <summary>Both sides' sessions of this folder, each on its own end of one loopback link.</summary>
    public class SessionTests
    {
        [Fact]
        public void GuestCharacterChoiceReachesHost()
        {
            var log = new List<string>();
            using (var link = new Loopback())
            {
                System.Func<DungeonSession> host, guest;
                // The guest picks character 3.
                SessionLink.Connect(link, log, out host, out guest, 3);
                Assert.True(link.PollUntil(() => host().GuestChoiceReceived));
                Assert.Equal(3, host().GuestCharacter);
                Assert.Equal(3, guest().GuestCharacter);
                // Index 3 is logged as PlayerConvict on arrival.
                Assert.Contains("GT_GUEST_CHARACTER PlayerConvict", log);
                Assert.Equal(DungeonSession.RunPhase.Lobby, host().Phase);
                // No run has started and the guest is not mirroring.
                Assert.False(host().InRun || guest().Mirroring);
            }
        }

        [Fact]
        public void StartNeedsALinkAndTheGuestChoice()
        {
            using (var link = new Loopback())
            {
                // No poll has run yet, so the handshake is unfinished and StartHost must refuse.
                var early = new DungeonSession(link.Host, null, s => { });
                Assert.Equal("Connect two PCs in the foyer first.", Assert.Throws<IOException>(() => early.StartHost()).Message);
            }
        }

        [Fact]
        public void PacketsFromTheWrongSideAreRefused()
        {
            var log = new List<string>();
            using (var link = new Loopback())
            {
                System.Func<DungeonSession> host, guest;
                SessionLink.Connect(link, log, out host, out guest, 3);
                byte[] level = new LevelCommand { Epoch = 1, Seed = 1, LayoutHash = new string('0', 64) }.Encode();
                // The host refuses a level command and the guest refuses remote input, since each
                // belongs to the other side.
                Assert.Equal("Client sent a host-only packet.", Assert.Throws<IOException>(() => host().Receive(level)).Message);
                Assert.Equal("Host sent an unsupported packet.", Assert.Throws<IOException>(() => guest().Receive(new RemoteInput { Epoch = 1 }.Encode())).Message);
                Assert.Equal("Empty dungeon packet.", Assert.Throws<IOException>(() => guest().Receive(new byte[0])).Message);
                // A Character packet with value 9 is outside the guest range.
                Assert.Equal("Unsupported guest character.", Assert.Throws<IOException>(() => host().Receive(new byte[] { (byte)DungeonMessage.Character, 9, 0, 0, 0 })).Message);
                // Stale input outside a run is decoded and dropped.
                host().Receive(new RemoteInput { Epoch = 1 }.Encode());
                // Dropping the stale input leaves the host in the lobby.
                Assert.Equal(DungeonSession.RunPhase.Lobby, host().Phase);
            }
        }
    }
}
