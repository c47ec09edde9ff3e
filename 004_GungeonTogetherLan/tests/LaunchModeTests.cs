/*
 * Each test launches one or two host-example processes with launch flags and checks the markers
 * they print or the files they write. The smoke test pairs a host and a guest on one shared free
 * port. The others run single processes, one of them over a root prepared with an options file.
 */
using System.IO;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    /// <summary>The launch flags and the start-up jobs, each through host-example processes.</summary>
    public class LaunchModeTests
    {
        [Fact]
        public void SmokeRunPassesForBothRolesAcrossTwoFloors()
        {
            // Both processes get the same port flag, so the guest reaches this host.
            string port = "--gt-smoke-port=" + HostProcess.FreePort();
            using (var host = new HostProcess("--gt-dungeon-smoke-host", port, "--gt-smoke-seed=4242"))
            using (var guest = new HostProcess("--gt-dungeon-smoke-client", port, "--gt-smoke-character=2"))
            {
                // Each marker is searched from the first line, so this order is not enforced;
                // markers already printed match at once, and each gets up to 90 s.
                foreach (string step in new[] { "GT_FOYER_INTERPOLATION_PASS", "GT_DUNGEON_SMOKE_LAYOUT_PASS", "GT_DUNGEON_SMOKE_REMOTE_MOVE_PASS",
                    "GT_DUNGEON_SMOKE_REMOTE_SHOOT_PASS", "GT_DUNGEON_SMOKE_DAMAGE_PASS", "GT_DUNGEON_TRANSITION epoch=2 scene=tt5", "GT_DUNGEON_SMOKE_PASS" })
                    host.WaitFor(step, 90);
                guest.WaitFor("GT_DUNGEON_INTERPOLATION_PASS", 30);
                guest.WaitFor("GT_DUNGEON_SMOKE_PASS", 30);
                // A fail marker anywhere in either output fails the test, even if every pass
                // marker appeared.
                Assert.DoesNotContain("GT_DUNGEON_SMOKE_FAIL", host.Output + guest.Output);
                // The seed and the host's exported context give the guest the host's layout on both floors.
                foreach (string epoch in new[] { "epoch=1", "epoch=2" })
                    Assert.Equal(host.WaitFor("GT_DUNGEON_LAYOUT " + epoch).Split("hash=")[1], guest.WaitFor("GT_DUNGEON_LAYOUT " + epoch).Split("hash=")[1]);
            }
        }

        [Fact]
        public void ProfileCheckPassesInNormalAndLanModes()
        {
            // One check is run in both modes; the result file must name the mode that ran.
            foreach (var (mode, flags) in new[] { ("NORMAL", new[] { "--gt-profile-check" }), ("LAN", new[] { "--gt-profile-check", "--gt-lan-profile" }) })
                using (var run = new HostProcess(flags))
                {
                    run.WaitFor("GT_PROFILE_GAME_READY");
                    // The result file lies under the process's game root and is read only after
                    // the ready marker.
                    string result = File.ReadAllText(Path.Combine(run.Root, "profile-check-result.txt"));
                    Assert.Contains("GT_PROFILE_PATH_PASS mode=" + mode, result);
                    Assert.Contains("GT_PROFILE_SAVE_LOAD_PASS", result);
                }
        }

        [Fact]
        public void PresentationProbeOpensTheMenuAtStart()
        {
            using (var run = new HostProcess("--gt-presentation-probe", "--gt-lan-profile"))
            {
                // Both markers use the default 30 s wait from the first line.
                run.WaitFor("Window 27631");
                Assert.Contains("CREATE ROOM", run.WaitFor("Button [CREATE ROOM]"));
            }
        }

        [Fact]
        public void LanProfileInheritsDisplayOnceRestoresItAndFollowsTheGameLanguage()
        {
            // The root is made first so the options file exists before the process starts; this
            // constructor overload takes the prepared root.
            string root = HostProcess.NewRoot();
            Directory.CreateDirectory(Path.Combine(root, "persistent"));
            // The display markers awaited below expect 1600x900 and WINDOWED from these values.
            File.WriteAllText(Path.Combine(root, "persistent", "SlotA.options"),
                "{\"preferredResolutionX\":1600,\"preferredResolutionY\":900,\"m_preferredFullscreenMode\":2,\"CurrentLanguage\":6}");
            using (var run = new HostProcess(root, new[] { "--gt-lan-profile" }))
            {
                run.WaitFor("GT_DISPLAY_PROFILE initialized from normal display options");
                run.WaitFor("preferred=1600x900 mode=WINDOWED reapply=True");
                run.WaitFor("GT_DISPLAY_RESTORE_REFRESH screen=1600x900");
                // Spanish in the options: the title's entry and the menu it opens are Spanish.
                run.WaitFor("Button [COOPERATIVO EN RED]");
                run.Send("click COOPERATIVO EN RED");
                run.WaitFor("Button [CREAR SALA]");
                // A marker file under the BepInEx folder shows that the display was taken over
                // once.
                Assert.True(File.Exists(Path.Combine(root, "BepInEx", "GungeonTogetherLAN", "dungeon-profile", "display-profile-0.3.1.initialized")));
                // Ctrl+P toggles it shut.
                run.Send("key LeftControl+P");
                // A fixed 300 ms pause lets the key take effect before Screen asks for a fresh
                // frame.
                System.Threading.Thread.Sleep(300);
                Assert.DoesNotContain(run.Screen(), l => l.Contains("Window 27631"));
            }
        }
    }
}
