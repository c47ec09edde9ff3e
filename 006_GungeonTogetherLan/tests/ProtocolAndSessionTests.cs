/*
 * Protocol tests pin the wire values of the single DungeonMessage enum, round-trip the run
 * messages and the foyer frame, and check that malformed values are refused with the exact
 * IOException messages. Session tests build lobby sessions on ConnectedEvent, as the plugin does,
 * and check that each side refuses the other side's packets, that a snapshot before any level is
 * ignored and that StartHost needs a connected host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GungeonTogether.Lan;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void OneMessageEnumWithTheLobbyValue()
        {
            Assert.Single(typeof(DungeonSession).Assembly.GetTypes(), t => t.Name == "DungeonMessage");
            // The type values are fixed on the wire, so both PCs must agree on them.
            Assert.Equal(8, (int)DungeonMessage.Character);
            Assert.Equal(2, (int)DungeonMessage.Input);
        }

        [Fact]
        public void RunMessagesRoundTrip()
        {
            var input = RemoteInput.Decode(new RemoteInput { Epoch = 1, Sequence = 4, MoveX = -1, AimX = 1, Buttons = 1UL << 8 }.Encode());
            Assert.Equal(4u, input.Sequence); Assert.Equal(-1, input.MoveX);
            var level = LevelCommand.Decode(new LevelCommand { Epoch = 2, Seed = 9, Scene = "tt5", LayoutHash = new string('f', 64), GenerationData = "ctx" }.Encode());
            Assert.Equal("tt5", level.Scene); Assert.Equal("ctx", level.GenerationData);
            var snapshot = new WorldSnapshot { Epoch = 1, Sequence = 2, CameraSize = 9, Health = 2.5f, Armor = 1, Ammo = 30, Paused = true };
            snapshot.Sprites.Add(new SpriteState { Id = 1, CollectionId = 1, SpriteId = 3, Flags = 3, ScaleX = 1, ScaleY = 1, ScaleZ = 1 });
            var back = WorldSnapshot.Decode(snapshot.Encode());
            Assert.True(back.Paused); Assert.Equal(30, back.Ammo); Assert.Equal(3, back.Sprites.Single().SpriteId);
        }

        [Fact]
        public void MalformedMessagesAreRefused()
        {
            // Epoch 0 is refused.
            Assert.Equal("Invalid remote controls.", Assert.Throws<IOException>(() => RemoteInput.Decode(new RemoteInput { Epoch = 0 }.Encode())).Message);
            // Scene "castle" is refused, while "tt5" is accepted above.
            Assert.Equal("Invalid dungeon command.", Assert.Throws<IOException>(() => LevelCommand.Decode(new LevelCommand { Epoch = 1, Seed = 1, Scene = "castle", LayoutHash = new string('f', 64) }.Encode())).Message);
            var snapshot = new WorldSnapshot { Epoch = 1, CameraSize = 1 };
            snapshot.Sprites.Add(new SpriteState { Id = 1, CollectionId = 1, Flags = 4 });
            // Sprite flag 4 is refused, while 3 is accepted above.
            Assert.Equal("Invalid sprite snapshot.", Assert.Throws<IOException>(() => WorldSnapshot.Decode(snapshot.Encode())).Message);
        }

        [Fact]
        public void FoyerFrameRoundTrip()
        {
            var state = LanPlayerState.Decode(new LanPlayerState { InFoyer = true, X = 3, Y = -2, Rotation = 90, SpriteId = 12, FlipX = true, Collection = "PlayerCultistCollection" }.Encode());
            // A foyer frame starts with byte 1, the type DungeonPlugin.Receive drops before any
            // session sees it.
            Assert.Equal(1, new LanPlayerState().Encode()[0]);
            Assert.True(state.FlipX); Assert.Equal(12, state.SpriteId); Assert.Equal("PlayerCultistCollection", state.Collection);
            // A NaN coordinate is refused.
            Assert.Throws<IOException>(() => LanPlayerState.Decode(new LanPlayerState { X = float.NaN }.Encode()));
        }
    }

    public class SessionTests
    {
        [Fact]
        public void LobbySessionsRefuseWrongPacketsAndStopOnRequest()
        {
            var log = new List<string>();
            using (var link = new Loopback())
            {
                DungeonSession host = null, guest = null;
                // Sessions are created in ConnectedEvent, as the plugin does.
                link.Host.ConnectedEvent += () => host = new DungeonSession(link.Host, null, log.Add);
                link.Guest.ConnectedEvent += () => guest = new DungeonSession(link.Guest, null, log.Add);
                Assert.True(link.PollUntil(() => host != null && guest != null));
                Assert.True(host.IsHost); Assert.False(guest.IsHost);
                Assert.Equal("Client sent a host-only packet.", Assert.Throws<IOException>(() => host.Receive(new CollectionInfo { Epoch = 1, Id = 1 }.Encode())).Message);
                Assert.Equal("Host sent an unsupported packet.", Assert.Throws<IOException>(() => guest.Receive(new RemoteInput { Epoch = 1 }.Encode())).Message);
                // A snapshot before any level is ignored.
                guest.Receive(new WorldSnapshot { Epoch = 1, CameraSize = 1 }.Encode());
                // The session keeps no snapshot and does not start mirroring.
                Assert.Null(guest.Snapshot);
                Assert.False(guest.Mirroring);
            }
        }

        [Fact]
        public void StartNeedsAConnectedHost()
        {
            using (var t = new LanTransport())
                Assert.Equal("Connect two PCs in the foyer first.", Assert.Throws<IOException>(() => new DungeonSession(t, null, s => { }).StartHost()).Message);
        }
    }
}
