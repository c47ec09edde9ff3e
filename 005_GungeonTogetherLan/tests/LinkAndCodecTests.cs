/*
 * Tests the LanTransport handshake over a Loopback pair (packets both ways, wrong session code,
 * different game files, bad arguments) and the packet codecs: each message must round-trip, and
 * out-of-range or malformed values must throw IOException. The last class covers SnapshotBuffer's
 * blending between two frames and the ProfilePolicy rule that picks the save profile.
 */
using System;
using System.IO;
using System.Linq;
using GungeonTogether.Lan;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    public class LinkTests
    {
        [Fact]
        public void HandshakeThenPacketsBothWays()
        {
            using (var link = new Loopback())
            {
                // PollUntil polls both ends, which the handshake needs to finish.
                Assert.True(link.PollUntil(() => link.Host.Connected && link.Guest.Connected));
                Assert.True(link.Host.IsHost); Assert.False(link.Guest.IsHost);
                // Arbitrary byte arrays go out and arrive whole, one packet per Send.
                link.Host.Send(new byte[] { 5, 1, 2 }); link.Guest.Send(new byte[] { 2, 9 });
                Assert.True(link.PollUntil(() => link.ToGuest.Count == 1 && link.ToHost.Count == 1));
                Assert.Equal(new byte[] { 5, 1, 2 }, link.ToGuest[0]);
                Assert.Equal(new byte[] { 2, 9 }, link.ToHost[0]);
                // The guest's status reports both players as connected.
                Assert.StartsWith("Connected (2/2)", link.Guest.Status);
            }
        }

        [Fact]
        public void WrongSessionCodeIsRefused()
        {
            using (var link = new Loopback("room-code", "other-code"))
            {
                // The host answers no handshake of a wrong code, so the guest learns nothing of the host's code.
                Assert.True(link.PollUntil(() => link.Host.Status.Contains("Wrong session code.") && link.Guest.Status == "Disconnected: Friend closed the connection."));
                // Neither side is left connected after the refusal.
                Assert.False(link.Host.Connected); Assert.False(link.Guest.Connected);
            }
        }

        [Fact]
        public void DifferentGameFilesAreRefused()
        {
            using (var link = new Loopback(hostGame: "game-a", guestGame: "game-b"))
            {
                // Either side may report the mismatch, so both statuses are searched together.
                Assert.True(link.PollUntil(() => (link.Host.Status + link.Guest.Status).Contains("Game files differ")));
                Assert.False(link.Host.Connected || link.Guest.Connected);
            }
        }

        [Fact]
        public void BadArgumentsAndEarlySendsAreHandled()
        {
            using (var t = new LanTransport())
            {
                // Port 0 is accepted elsewhere, so this error comes from the three-character code
                // being outside 6 to 64.
                Assert.Equal("Use a session code of 6 to 64 characters.", Assert.Throws<ArgumentException>(() => t.Host("127.0.0.1", 0, "abc", "game")).Message);
                // The code is valid here, so the refusal comes from the host name given instead of
                // a numeric IPv4 address.
                Assert.Throws<ArgumentException>(() => t.Join("localhost", 27631, "room-code", "game"));
                t.Send(new byte[] { 2 }); // not connected: dropped silently
                // Failed calls leave the transport inactive.
                Assert.False(t.Active);
            }
        }
    }

    public class CodecTests
    {
        [Fact]
        public void RemoteInputRoundTripAndRangeCheck()
        {
            var input = RemoteInput.Decode(new RemoteInput { Epoch = 2, Sequence = 7, MoveX = .5f, AimY = -1, Buttons = 1UL << 8 }.Encode());
            Assert.Equal(2, input.Epoch); Assert.Equal(7u, input.Sequence); Assert.Equal(.5f, input.MoveX); Assert.Equal(1UL << 8, input.Buttons);
            // MoveX 2 is out of range and refused on decode.
            Assert.Throws<IOException>(() => RemoteInput.Decode(new RemoteInput { Epoch = 1, MoveX = 2 }.Encode()));
            // Button bit 8 decodes but bit 41 is refused.
            Assert.Throws<IOException>(() => RemoteInput.Decode(new RemoteInput { Epoch = 1, Buttons = 1UL << 41 }.Encode()));
        }

        [Fact]
        public void LevelCommandCarriesCharactersAndRejectsPaths()
        {
            string hash = new string('a', 64);
            var level = LevelCommand.Decode(new LevelCommand { Epoch = 1, Seed = 42, Scene = "tt5", LayoutHash = hash, HostCharacter = 2, GuestCharacter = 4 }.Encode());
            Assert.Equal("tt5", level.Scene); Assert.Equal(42, level.Seed); Assert.Equal(2, level.HostCharacter); Assert.Equal(4, level.GuestCharacter);
            // A scene name with a path separator or ".." is refused.
            Assert.Throws<IOException>(() => LevelCommand.Decode(new LevelCommand { Epoch = 1, Seed = 1, Scene = "tt/../x", LayoutHash = hash }.Encode()));
            // Guest character 7 is outside the accepted range.
            Assert.Throws<IOException>(() => LevelCommand.Decode(new LevelCommand { Epoch = 1, Seed = 1, LayoutHash = hash, GuestCharacter = 7 }.Encode()));
        }

        [Fact]
        public void SnapshotAndCollectionRoundTrip()
        {
            var snapshot = new WorldSnapshot { Epoch = 1, Sequence = 3, CameraSize = 8, Health = 3, Ammo = 20, SentAt = 1.5 };
            snapshot.Sprites.Add(new SpriteState { Id = 9, CollectionId = 1, SpriteId = 4, X = 10, Y = 20, ScaleX = 1, ScaleY = 1, ScaleZ = 1 });
            var back = WorldSnapshot.Decode(snapshot.Encode());
            // SentAt keeps its double value and sprite fields survive encoding.
            Assert.Equal(1.5, back.SentAt); Assert.Equal(20, back.Ammo); Assert.Equal(10, back.Sprites.Single().X);
            var info = CollectionInfo.Decode(new CollectionInfo { Epoch = 1, Id = 1, Name = "PlayerSprites" }.Encode());
            Assert.Equal("PlayerSprites", info.Name);
            // Collection id 0 is refused.
            Assert.Throws<IOException>(() => CollectionInfo.Decode(new CollectionInfo { Epoch = 1, Id = 0 }.Encode()));
        }

        [Fact]
        public void WireRejectsWrongTypeAndTrailingBytes()
        {
            byte[] input = new RemoteInput { Epoch = 1 }.Encode();
            // The first byte names the message type, so decoding an input packet as a level
            // command fails.
            Assert.Equal("Unexpected dungeon packet.", Assert.Throws<IOException>(() => LevelCommand.Decode(input)).Message);
            // An extra byte after a complete message is refused.
            Assert.Equal("Trailing packet bytes.", Assert.Throws<IOException>(() => RemoteInput.Decode(input.Concat(new byte[] { 0 }).ToArray())).Message);
            // Sequence comparison wraps: 1 counts as newer than uint.MaxValue, and an equal number
            // is not newer.
            Assert.True(Wire.Newer(1, uint.MaxValue)); Assert.False(Wire.Newer(3, 3));
        }

        [Fact]
        public void LobbyChoiceAcceptsOnlyGuestCharacters()
        {
            // Character 4 is the highest accepted; 5 is refused, and the encoded packet starts
            // with the Character message type.
            Assert.Equal(4, LobbyChoice.Decode(new LobbyChoice { Character = 4 }.Encode()).Character);
            Assert.Throws<IOException>(() => LobbyChoice.Decode(new LobbyChoice { Character = 5 }.Encode()));
            Assert.Equal((byte)DungeonMessage.Character, new LobbyChoice().Encode()[0]);
        }
    }

    public class BufferAndProfileTests
    {
        [Fact]
        public void JitterBufferBlendsBetweenFrames()
        {
            var buffer = new SnapshotBuffer<string>(0.1);
            // Two frames with sequences 1 and 2 are accepted.
            Assert.True(buffer.Push("a", 1, 0.0, 10.0)); Assert.True(buffer.Push("b", 2, 0.1, 10.1));
            // A frame reusing sequence 1 is refused as stale.
            Assert.False(buffer.Push("old", 1, 0.05, 10.1));
            string from, to; float blend;
            // With a 0.1 delay, sampling at 10.15 must land between frames a and b with a blend
            // near one half.
            Assert.True(buffer.Sample(10.15, out from, out to, out blend));
            Assert.Equal("a", from); Assert.Equal("b", to); Assert.InRange(blend, 0.4f, 0.6f);
        }

        [Fact]
        public void SaveProfileGate()
        {
            string root = Path.Combine(Path.GetTempPath(), "gt-root");
            // The LAN argument alone selects the separate profile in Auto mode, but Normal mode
            // overrides it.
            Assert.True(ProfilePolicy.UsesSeparateProfile(new[] { "game", ProfilePolicy.LanArgument }));
            Assert.False(ProfilePolicy.UsesSeparateProfile(new[] { "game", ProfilePolicy.LanArgument }, mode: ProfilePolicy.SaveProfileMode.Normal));
            // A BepInEx folder directly under the game root keeps the normal profile; one anywhere
            // else selects LAN.
            Assert.False(ProfilePolicy.UsesSeparateProfile(new[] { "game" }, root, Path.Combine(root, "BepInEx")));
            Assert.True(ProfilePolicy.UsesSeparateProfile(new[] { "game" }, root, Path.Combine(root, "profiles", "lan", "BepInEx")));
        }
    }
}
