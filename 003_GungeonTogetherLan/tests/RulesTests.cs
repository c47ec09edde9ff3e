/*
 * Checks decoding and timing rules on the plugin's own types without a game running. Malformed
 * packets fail to decode with specific messages, and one seed always yields the same layout hash.
 * The snapshot buffer interpolates behind the newest sample and refuses out-of-order ones.
 * Movement prediction is capped and turned off on request.
 */
using System;
using System.IO;
using GungeonTogether.Lan;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    /// <summary>The rules the two-player jobs rest on, through 003's own code in this process.</summary>
    public class RulesTests
    {
        [Fact]
        public void MalformedPacketsAreRefusedWhenDecoded()
        {
            // Each case builds a packet with one bad field and expects the exact IOException
            // message.
            Assert.Equal("Unsupported guest character.", Assert.Throws<IOException>(() => LobbyChoice.Decode(new LobbyChoice { Character = 5 }.Encode())).Message);
            Assert.Equal("Invalid dungeon command.", Assert.Throws<IOException>(() => LevelCommand.Decode(new LevelCommand { Epoch = 1, Seed = 7, Scene = "../foyer", LayoutHash = new string('a', 64) }.Encode())).Message);
            Assert.Equal("Invalid numeric snapshot value.", Assert.Throws<IOException>(() => RemoteInput.Decode(new RemoteInput { Epoch = 1, MoveX = 2 }.Encode())).Message);
            byte[] choice = new LobbyChoice { Character = 1 }.Encode();
            byte[] longer = new byte[choice.Length + 1];
            choice.CopyTo(longer, 0);
            // A single extra zero byte after a valid LobbyChoice is enough to refuse it.
            Assert.Equal("Trailing packet bytes.", Assert.Throws<IOException>(() => LobbyChoice.Decode(longer)).Message);
            // A packet's id must match the decoder, so a LobbyChoice fed to WorldSnapshot.Decode
            // fails.
            Assert.Equal("Unexpected dungeon packet.", Assert.Throws<IOException>(() => WorldSnapshot.Decode(choice)).Message);
            var effects = new EffectsState { Epoch = 1 };
            effects.Boxes.Add(new DialogueBox { Id = 1, Style = "NoSuchBox", Text = "hi" });
            // EffectsState.Encode checks only list counts, so the unknown style is caught by
            // Decode's ValidStyle check.
            Assert.Equal("Invalid dialogue box.", Assert.Throws<IOException>(() => EffectsState.Decode(effects.Encode())).Message);
        }

        [Fact]
        public void OneSeedGivesOneLayoutHashAndAnotherSeedAnother()
        {
            string a = NativeWorld.LayoutHash(Dungeonator.Dungeon.Build(1234, "tt_castle"));
            Assert.Equal(a, NativeWorld.LayoutHash(Dungeonator.Dungeon.Build(1234, "tt_castle")));
            Assert.NotEqual(a, NativeWorld.LayoutHash(Dungeonator.Dungeon.Build(98765, "tt_castle")));
        }

        [Fact]
        public void SnapshotsAreInterpolatedBehindTheNewestAndNeverReplayedOutOfOrder()
        {
            // The buffer is sampled 0.05 s behind. Sampling at 100.1 therefore lands halfway
            // between a and b, giving a blend of 0.5.
            var buffer = new SnapshotBuffer<string>(.05);
            Assert.True(buffer.Push("a", 1, 10.0, 100.0));
            Assert.True(buffer.Push("b", 2, 10.1, 100.1));
            // Sequence 1 is not newer than the stored 2, so the late sample is refused and the
            // pair stays a and b.
            Assert.False(buffer.Push("old", 1, 10.05, 100.12));
            Assert.True(buffer.Sample(100.1, out string from, out string to, out float blend));
            Assert.Equal(("a", "b"), (from, to));
            Assert.Equal(.5f, blend, 3);
        }

        [Fact]
        public void PredictionLeadsTheLastReportedPositionByAtMostItsBound()
        {
            var prediction = new MovementPrediction();
            Assert.True(prediction.Observe(new PlayerMotion { Epoch = 1, Sequence = 1, X = 5, Y = 5, Speed = 50, AllowPrediction = true }, 1.0));
            prediction.Record(new RemoteInput { Epoch = 1, Sequence = 2, MoveX = 1 }, 1.0);
            // A tenth of a second of input at speed 50 would lead too far, so the offset is
            // clamped to MaxDistance.
            prediction.Offset(1.1, true, out float x, out float y);
            Assert.Equal(MovementPrediction.MaxDistance, x, 3);
            // Passing false switches prediction off and gives a zero offset.
            prediction.Offset(1.1, false, out x, out y);
            Assert.Equal(0, x);
            // A repeated sequence number is not observed again.
            Assert.False(prediction.Observe(new PlayerMotion { Epoch = 1, Sequence = 1, AllowPrediction = true }, 1.2));
        }
    }
}
