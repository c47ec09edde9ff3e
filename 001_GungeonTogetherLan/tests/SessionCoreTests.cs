/*
 * Checks the session core without a network stack. A loopback pair of sessions shows that the
 * guest's character choice reaches the host and stays fixed. Packet intake refuses packets from
 * the wrong side, empty packets and out-of-range fields. A session with no link stays in the lobby
 * and refuses to start. Enemy asset ids and message ids are checked against the values the wire
 * expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GungeonTogether.Lan;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    public class SessionCoreTests
    {
        [Fact]
        public void GuestCharacterChoiceReachesHost()
        {
            var log = new List<string>();
            using (var link = new Loopback())
            {
                Func<DungeonSession> host, guest;
                // Connect builds a host and a guest session over the loopback and returns them as
                // getters. The final argument, 4, is the guest's character, which the host is
                // later expected to report as GuestCharacter.
                SessionLink.Connect(link, log, out host, out guest, 4);
                // PollUntil pumps the loopback until the host has the choice and returns false on
                // timeout, which fails the assertion instead of hanging.
                Assert.True(link.PollUntil(() => host().GuestChoiceReceived));
                Assert.Equal(4, host().GuestCharacter);
                Assert.Contains("GT_GUEST_CHARACTER PlayerGuide", log);
                // The host never sends a choice of its own.
                host().ChooseGuest(1);
                // Both sides still report 4 after the host's ChooseGuest(1), so the guest's choice
                // is the value both ends keep.
                Assert.Equal(4, host().GuestCharacter); Assert.Equal(4, guest().GuestCharacter);
            }
        }

        [Fact]
        public void PacketIntakeRefusesWrongSideAndMalformedPackets()
        {
            var log = new List<string>();
            using (var link = new Loopback())
            {
                Func<DungeonSession> host, guest;
                SessionLink.Connect(link, log, out host, out guest, 0);
                // Each side refuses a packet type that only the other side may send. The host
                // refuses CollectionInfo and the guest refuses RemoteInput, and the exact
                // exception messages are compared.
                Assert.Equal("Client sent a host-only packet.", Assert.Throws<IOException>(() => host().Receive(new CollectionInfo { Epoch = 1, Id = 1 }.Encode())).Message);
                Assert.Equal("Host sent an unsupported packet.", Assert.Throws<IOException>(() => guest().Receive(new RemoteInput { Epoch = 1 }.Encode())).Message);
                Assert.Equal("Empty dungeon packet.", Assert.Throws<IOException>(() => guest().Receive(new byte[0])).Message);
                // A ViewAspect of 100 is refused on intake, but only the exception type is checked
                // here, not its message.
                Assert.Throws<IOException>(() => host().Receive(new RemoteInput { Epoch = 1, ViewAspect = 100 }.Encode()));
                // A snapshot outside a run is dropped, not drawn.
                guest().Receive(new WorldSnapshot { Epoch = 1, CameraSize = 1, SentAt = 1 }.Encode());
                Assert.Null(guest().Snapshot);
            }
        }

        [Fact]
        public void StartNeedsALinkAndUiStateStartsInLobby()
        {
            using (var t = new LanTransport())
            {
                // The transport has neither hosted nor joined, so StartHost has no link to start
                // on.
                var session = new DungeonSession(t, null, s => { });
                Assert.Equal("Connect two PCs in the foyer first.", Assert.Throws<IOException>(() => session.StartHost()).Message);
                Assert.Equal(DungeonSession.RunPhase.Lobby, session.Phase);
                Assert.Equal("Connected: host can start synchronized dungeon", session.Status);
                Assert.False(session.InRun); Assert.True(session.CanClientLoadLevel);
            }
        }

        [Fact]
        public void EnemyAssetIdentityAcceptsOnlyLowercaseHexGuids()
        {
            // The empty string is accepted and null is refused. Any non-empty id must be exactly
            // 32 lowercase hex characters, so the upper-case and the 8-character forms both fail.
            Assert.True(EnemyAssetIdentity.Valid(""));
            Assert.True(EnemyAssetIdentity.Valid("01972dee89fc4404a5c408d50007dad5"));
            Assert.False(EnemyAssetIdentity.Valid("01972DEE89FC4404A5C408D50007DAD5"));
            Assert.False(EnemyAssetIdentity.Valid("01972dee"));
            Assert.False(EnemyAssetIdentity.Valid(null));
        }

        [Fact]
        public void MessageIdsMatchTheWire()
        {
            // The first encoded byte is the message id: LobbyChoice is 8 and Stop is 7. Both ends
            // must agree on these values, so renumbering breaks peers.
            Assert.Equal((byte)8, new LobbyChoice { Character = 2 }.Encode()[0]);
            Assert.Equal(7, (int)DungeonMessage.Stop);
        }
    }
}
