using System.Threading;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    /// <summary>Starts that must leave the display alone, each in a host-example process of its own.</summary>
    public class StartupTests
    {
        static string Run(params string[] flags)
        {
            using (HostProcess game = new HostProcess("002_GungeonTogetherLan", flags))
            {
                Assert.True(game.WaitFor("GT_PROFILE_MODE", 120), game.Output);
                // Longer than the restore needs on a normal LAN start (0.5 s settled, well under 2 s here).
                Thread.Sleep(4000);
                return game.Output;
            }
        }

        [Fact]
        public void ASmokeRunNeverRestoresTheDisplay()
        {
            string output = Run("--gt-dungeon-smoke-host", "--gt-smoke-port=" + (29500 + System.Environment.ProcessId % 400));
            Assert.Contains("GT_PROFILE_MODE LAN", output);
            Assert.DoesNotContain("GT_DISPLAY_RESTORE", output);
        }

        [Fact]
        public void TheNormalProfileNeverRestoresTheDisplay()
        {
            string output = Run();
            Assert.Contains("GT_PROFILE_MODE NORMAL", output);
            Assert.DoesNotContain("GT_DISPLAY_RESTORE", output);
        }

        [Fact]
        public void ALanProfileStartRestoresTheDisplayOnce()
        {
            string output = Run("--gt-lan-profile");
            Assert.Contains("GT_DISPLAY_RESTORE screen=1280x720 fullscreen=False preferred=1280x720 mode=WINDOWED reapply=False", output);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "GT_DISPLAY_RESTORE_REFRESH "));
        }
    }
}
