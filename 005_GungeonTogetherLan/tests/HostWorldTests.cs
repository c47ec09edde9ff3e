/*
 * Tests that boot the game world inside the test process and drive NativeWorld without any network
 * link: the same seed must give the same layout hash and another seed a different one, and the
 * guest must become player two and move under RemoteControls. Boot, NewGameRoot, StartLanPlugin
 * and Frames are shared helpers that other test classes call. Every test ends with
 * EngineLoop.Shutdown in a finally block, so the next test boots a fresh world.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using GungeonTogether.Lan;
using UnityEngine.StandIn;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    /// <summary>The host side's world work, run in this process's game world without a link.</summary>
    public class HostWorldTests
    {
        internal static void Boot()
        {
            // A random eight-hex suffix gives each boot its own temporary game root.
            string root = Path.Combine(Path.GetTempPath(), "gt-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Paths.SetGameRoot(root);
            GameBootstrap.Boot();
            // Waits up to 20 seconds for a primary player and a finished level load, i.e. the
            // foyer.
            Assert.True(Frames(() => GameManager.Instance.PrimaryPlayer != null && !GameManager.Instance.IsLoadingLevel));
        }

        /// <summary>A game root with the three managed files that the fingerprint reads.</summary>
        internal static string NewGameRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "gt-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(root, "EtG_Data", "Managed"));
            foreach (string f in new[] { "Assembly-CSharp.dll", "Assembly-CSharp-firstpass.dll", "UnityEngine.CoreModule.dll" })
                File.WriteAllText(Path.Combine(root, "EtG_Data", "Managed", f), f);
            return root;
        }

        /// <summary>
        /// Loads the plugin as the plugin host does, on a game root whose plugin host lies outside it (so the LAN
        /// profile is chosen), boots the game into the foyer and returns the game fingerprint the plugin sends.
        /// </summary>
        internal static string StartLanPlugin(LanTransport link)
        {
            // Chainloader creates the plugin as the plugin host would, so Awake runs with the
            // paths already set by the caller.
            Chainloader.LoadPlugins(typeof(DungeonPlugin).Assembly);
            GameBootstrap.Boot();
            // The test's transport is polled while waiting so a handshake with the plugin can
            // progress during boot.
            Assert.True(FramesUntil(() => GameManager.Instance.PrimaryPlayer != null && !GameManager.Instance.IsLoadingLevel, link));
            // GameFingerprint is private and static, so it is called by reflection to give the
            // test the same value the plugin sends.
            return (string)typeof(DungeonPlugin).GetMethod("GameFingerprint", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        }

        /// <summary>Runs frames, polling the test's own transport, until done or the time is up.</summary>
        internal static bool FramesUntil(Func<bool> done, LanTransport link, double seconds = 20) { return Frames(() => { link.Poll(); return done(); }, seconds); }

        internal static bool Frames(Func<bool> done, double seconds = 20)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            // One engine frame runs before each check, so the condition is tested at least once; a
            // 5 ms sleep paces the loop, and false means time ran out.
            while (DateTime.UtcNow < until) { EngineLoop.Frame(); if (done()) return true; Thread.Sleep(5); }
            return false;
        }

        private static string LoadAndHash(int seed)
        {
            GameManager gm = GameManager.Instance;
            // The seed is set before the level loads so generation uses it.
            gm.InitializeForRunWithSeed(seed);
            gm.LoadCustomLevel("tt_castle");
            // Waiting also for the last level definition to name tt_castle ensures the hash comes
            // from the new level, not the one loaded before it.
            Assert.True(Frames(() => !gm.IsLoadingLevel && gm.Dungeon != null && !Dungeonator.Dungeon.IsGenerating && gm.GetLastLoadedLevelDefinition() != null && gm.GetLastLoadedLevelDefinition().dungeonSceneName == "tt_castle"));
            return NativeWorld.LayoutHash(gm.Dungeon);
        }

        [Fact]
        public void SameSeedGivesTheSameLayoutHash()
        {
            // Hashing with no dungeon throws a fixed IOException message, checked before any world
            // exists.
            Assert.Equal("Dungeon has not generated.", Assert.Throws<IOException>(() => NativeWorld.LayoutHash(null)).Message);
            try
            {
                Boot();
                // An exported generation context must import back, and text that is not a context
                // must throw.
                string context = NativeWorld.ExportGenerationContext();
                NativeWorld.ImportGenerationContext(context);
                Assert.ThrowsAny<Exception>(() => NativeWorld.ImportGenerationContext("not a context"));
                NativeWorld.DepartFoyer();
                // Seed 4242 twice must match and 4343 must differ; the hash is 64 characters long.
                string first = LoadAndHash(4242), again = LoadAndHash(4242), other = LoadAndHash(4343);
                Assert.Equal(64, first.Length);
                Assert.Equal(first, again);
                Assert.NotEqual(first, other);
            }
            finally { EngineLoop.Shutdown(); }
        }

        [Fact]
        public void GuestIsPlayerTwoAndFollowsRemoteControls()
        {
            try
            {
                Boot();
                GameManager gm = GameManager.Instance;
                // Character index 2 yields the second player, which has PlayerIDX 1 and whose
                // identity maps back to index 2.
                PlayerController guest = NativeWorld.EnsureGuest(2);
                Assert.Same(guest, gm.SecondaryPlayer);
                Assert.Equal(1, guest.PlayerIDX);
                Assert.Equal(2, CharacterCatalog.FromIdentity(guest.characterIdentity.ToString()));
                // A second call with the same character returns the same player, while a different
                // character throws while player two exists.
                Assert.Same(guest, NativeWorld.EnsureGuest(2));
                Assert.Throws<IOException>(() => NativeWorld.EnsureGuest(3));
                var controls = new RemoteControls();
                try
                {
                    controls.Bind(); controls.Enabled = true;
                    Assert.True(Frames(() => gm.SecondaryPlayer != null, 2));
                    float start = gm.SecondaryPlayer.transform.position.x;
                    uint sequence = 0;
                    // Each frame rebinds and applies a fresh input with a rising sequence and
                    // MoveX 1 until player two has moved more than one unit to the right, within 5
                    // seconds.
                    Assert.True(Frames(() => { controls.Bind(); controls.Apply(new RemoteInput { Epoch = 1, Sequence = ++sequence, MoveX = 1, AimX = 1 }); return gm.SecondaryPlayer.transform.position.x > start + 1; }, 5));
                    // The controls remember the last applied sequence.
                    Assert.Equal(sequence, controls.LastInputSequence);
                    // Reset turns the controls off.
                    controls.Reset();
                    Assert.False(controls.Enabled);
                }
                finally { controls.Dispose(); }
            }
            finally { EngineLoop.Shutdown(); }
        }
    }
}
