/*
 * Drives the plugin in separate host-example processes. Game starts one with dotnet, writes
 * commands to its standard input and collects its output lines. Expect scans forward from a moving
 * mark, so successive matches consume output in order. Meet and StartRun chain the menu steps that
 * bring a host and a guest into a room and onto the first floor, checking the layout hash both
 * report. The test classes then cover connection errors, character choice, foyer mirroring, floor
 * changes, status and logs, disconnecting, the LAN save profile, and in-run input, HUD, camera,
 * sound, goop and inventory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GungeonTogether.Lan.Tests
{
    /// <summary>One host-example process running 003's plugin, driven through its stdin and read from its stdout.</summary>
    public sealed class Game : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// Filled by the output handler on another thread, so every read and write takes the lock.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        /// <summary>
        /// Index just past the last matched line; Expect only looks from here on.
        /// </summary>
        private int mark;
        /// <summary>
        /// True when this Game made its own temporary root and must delete it.
        /// </summary>
        private readonly bool own;
        public readonly string Root;

        public Game(string root, params string[] flags)
        {
            own = root == null;
            Root = root ?? Path.Combine(Path.GetTempPath(), "gt003-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // Runs from the repository root. The arguments are the host dll, the plugin folder
            // name, --game-root with the root, and then any extra flags.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = Repo };
            foreach (string a in new[] { HostDll, "003_GungeonTogetherLan", "--game-root", Root }.Concat(flags)) psi.ArgumentList.Add(a);
            process = Process.Start(psi);
            // The handler runs on a background thread, and the null Data that ends the stream is
            // ignored.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            // Asynchronous reading starts only after the handler is attached, so no early line is
            // missed.
            process.BeginOutputReadLine();
        }

        /// <summary>
        /// Walks up from this source file's folder until it finds GungeonTogether.sln.
        /// </summary>
        public static readonly string Repo = Up(Source(), d => File.Exists(Path.Combine(d, "GungeonTogether.sln")));
        private static string Source([System.Runtime.CompilerServices.CallerFilePath] string file = "") { return Path.GetDirectoryName(file); }
        // The host example built beside this test (artifacts layout) or in its own bin folder.
        internal static readonly string HostDll = new[] { Path.Combine(AppContext.BaseDirectory, "../../Host/debug/Host.dll"), Path.Combine(Repo, "stubs/Host/bin/Debug/net10.0/Host.dll") }.First(File.Exists);
        private static string Up(string dir, Func<string, bool> found) { while (!found(dir)) dir = Path.GetDirectoryName(dir); return dir; }

        /// <summary>
        /// All commands are written before a single flush.
        /// </summary>
        public void Send(params string[] commands) { foreach (string c in commands) process.StandardInput.WriteLine(c); process.StandardInput.Flush(); }

        /// <summary>The first line after the last match that matches the pattern, waiting up to the given seconds.</summary>
        public Match Expect(string pattern, double seconds = 20, Action idle = null)
        {
            var regex = new Regex(pattern);
            for (DateTime until = DateTime.UtcNow.AddSeconds(seconds); ; idle?.Invoke())
            {
                lock (lines)
                    for (int i = mark; i < lines.Count; i++)
                    {
                        Match m = regex.Match(lines[i]);
                        // The mark moves past the match, so earlier lines that did not match are
                        // never seen by a later Expect.
                        if (m.Success) { mark = i + 1; return m; }
                    }
                // The timeout message shows at most the last 40 output lines.
                if (DateTime.UtcNow > until) lock (lines) throw new TimeoutException("No '" + pattern + "' in:\n" + string.Join("\n", lines.Skip(Math.Max(0, lines.Count - 40))));
                if (idle == null) Thread.Sleep(20);   // only when nothing matched yet, so reading many lines costs no wait each
            }
        }

        /// <summary>The foyer is loaded and the title screen drawn over it.</summary>
        public Game Ready() { Expect(@"Button \[NEW GAME\]", 40); return this; }

        /// <summary>The live objects printed by `objects`: name to (x, y).</summary>
        public List<(string Name, float X, float Y)> Objects()
        {
            Send("objects");
            // The header line gives how many object lines follow.
            int count = int.Parse(Expect(@"^\[OBJ\] (\d+) live").Groups[1].Value);
            var found = new List<(string, float, float)>();
            // Captures the name and x and y, and discards the third coordinate.
            var pattern = new Regex(@"^\[OBJ\] +(.+?) \((-?[\d.]+), (-?[\d.]+), -?[\d.]+\)");
            for (int i = 0; i < count; i++)
            {
                Expect(@"^\[OBJ\] ", 5);
                // Each Expect leaves mark just past the matched line, so Line(mark - 1) is the
                // object line just found.
                Match o = pattern.Match(Line(mark - 1));
                found.Add((o.Groups[1].Value, F(o.Groups[2].Value), F(o.Groups[3].Value)));
            }
            return found;
        }
        private string Line(int i) { lock (lines) return lines[i]; }
        /// <summary>
        /// Invariant culture so the printed decimal point parses the same on any locale.
        /// </summary>
        private static float F(string s) { return float.Parse(s, System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// First throws when no object name matches.
        /// </summary>
        public (string Name, float X, float Y) Find(string pattern) { return Objects().First(o => Regex.IsMatch(o.Name, pattern)); }

        public void Dispose()
        {
            // Kills the whole process tree and waits up to 5 seconds. Errors are ignored so
            // cleanup still runs.
            try { process.Kill(true); process.WaitForExit(5000); } catch (Exception) { }
            // Only a root this Game created itself is deleted.
            if (own) try { Directory.Delete(Root, true); } catch (Exception) { }
        }

        /// <summary>A new game root holding one file, e.g. a config the plugin reads.</summary>
        public static string NewRoot(string file, string text)
        {
            string root = Path.Combine(Path.GetTempPath(), "gt003-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // Creates any folders in the file's relative path before writing it.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file)));
            File.WriteAllText(Path.Combine(root, file), text);
            return root;
        }

        /// <summary>
        /// Binds port 0 on loopback to learn a free port and releases it at once. The port is free
        /// at that moment but is not reserved.
        /// </summary>
        public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

        /// <summary>Host creates a room through the menu and the guest joins it by IP, port and code.</summary>
        public static void Meet(Game host, Game guest)
        {
            const string code = "room-code";
            int port = FreePort();
            host.Ready().Send("type 2 " + port, "type 3 " + code, "click CREATE ROOM");
            host.Expect(@"WAITING FOR CONNECTION");
            guest.Ready().Send("click JOIN", "type 2 " + port, "type 3 " + code, "click JOIN BY IP");
            guest.Expect("GT_DUNGEON_CONNECTED");
            // With no choice made, the host reports the guest as PlayerCoopCultist.
            host.Expect("GT_GUEST_CHARACTER PlayerCoopCultist");
        }

        /// <summary>Meets, then the host starts the run and both sides reach the synchronized first floor.</summary>
        public static void StartRun(Game host, Game guest)
        {
            Meet(host, guest);
            host.Send("click START RUN");
            // The host's hash for epoch 1 is captured and the guest must report the same value.
            string hash = host.Expect("GT_DUNGEON_LAYOUT epoch=1 hash=(\\w+)").Groups[1].Value;
            guest.Expect("GT_DUNGEON_LAYOUT epoch=1 hash=" + hash);
            guest.Expect("GT_DUNGEON_CLIENT_READY epoch=1");
            host.Expect("GT_DUNGEON_RUNNING epoch=1");
        }
    }

    /// <summary>Issue 3: two players meet in the foyer, start a run and follow it, each a host-example process.</summary>
    public class TwoPlayerTests
    {
        [Fact]
        public void HostingRefusesTooEarlyAndBadPortAndTheWrongCodeThenTheGuestJoins()
        {
            int port = Game.FreePort();
            const string config = "BepInEx/config/com.gungeontogether.lan.cfg";
            // Each side gets a config under its root: the host's sets BindIP and Port, the guest's
            // sets HostIP and Port.
            using (var host = new Game(Game.NewRoot(config, "[LAN]\nBindIP = 127.0.0.1\nPort = " + port + "\n"), "--gt-lan-profile"))
            using (var guest = new Game(Game.NewRoot(config, "[LAN]\nHostIP = 127.0.0.1\nPort = " + port + "\n"), "--gt-lan-profile"))
            {
                // Clicked before the title is ready, so the host is told to choose a character
                // first.
                host.Send("click CREATE ROOM");
                // The bind address from the config appears in text field 1.
                host.Expect("TextField #1: 127.0.0.1");   // LAN.BindIP
                host.Expect("Choose a character in the foyer before connecting.");
                // 70000 is above the largest TCP port, 65535, so hosting is refused.
                host.Ready().Send("type 2 70000", "click CREATE ROOM");
                host.Expect("Invalid TCP port.");
                host.Send("type 2 " + port, "type 3 right-code", "click CREATE ROOM");
                host.Expect("WAITING FOR CONNECTION");
                // The guest types only the code; its host address and port come from its config.
                guest.Ready().Send("click JOIN", "type 3 wrong-code", "click JOIN BY IP");
                // After a refusal the host keeps waiting, so the guest's second attempt is
                // accepted.
                host.Expect("Disconnected: Wrong session code. Waiting for another connection.");
                guest.Expect("Disconnected: Friend closed the connection.");
                guest.Send("type 3 right-code", "click JOIN BY IP");
                guest.Expect("GT_DUNGEON_CONNECTED");
                host.Expect("GT_DUNGEON_CONNECTED");
                // The connected status shows a measured round trip.
                host.Expect(@"Connected · RTT \d+ ms");
            }
        }

        [Fact]
        public void AGuestWithOtherGameFilesIsRefused()
        {
            string root = Path.Combine(Path.GetTempPath(), "gt003-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(root, "EtG_Data/Managed"));
            // A managed file with different contents makes the guest's game files differ from the
            // host's.
            File.WriteAllText(Path.Combine(root, "EtG_Data/Managed/Assembly-CSharp.dll"), "another build");
            using (var host = new Game(null, "--gt-lan-profile"))
            using (var guest = new Game(root, "--gt-lan-profile"))
            {
                int port = Game.FreePort();
                host.Ready().Send("type 2 " + port, "type 3 room-code", "click CREATE ROOM");
                guest.Ready().Send("click JOIN", "type 2 " + port, "type 3 room-code", "click JOIN BY IP");
                host.Expect("Disconnected: Game files differ; use the same game build.");
                guest.Expect("Disconnected: Friend closed the connection.");
            }
        }

        [Fact]
        public void TheGuestsCharacterReachesTheHostAndEnablesStart()
        {
            using (var host = new Game(null, "--gt-lan-profile"))
            using (var guest = new Game(null, "--gt-lan-profile"))
            {
                Game.Meet(host, guest);
                // Two clicks on > move the guest from the default Cultist to the Marine, which its
                // config stores as GuestCharacter = 2.
                guest.Send("click >", "click >");
                host.Expect("GT_GUEST_CHARACTER PlayerMarine");
                host.Expect(@"Label: Marine");
                // The anchor requires the line to end right after the button label.
                host.Expect(@"Button \[START RUN\]$");
                Assert.Contains("GuestCharacter = 2", File.ReadAllText(Path.Combine(guest.Root, "BepInEx/config/com.gungeontogether.lan.cfg")));
            }
        }

        [Fact]
        public void EachSideDrawsTheOtherPlayerFollowingItsMoves()
        {
            using (var host = new Game(null, "--gt-lan-profile"))
            using (var guest = new Game(null, "--gt-lan-profile"))
            {
                Game.Meet(host, guest);
                // Half a second lets the first positions cross in both directions.
                Thread.Sleep(500);
                float start = host.Find(@"^PlayerRogue\(Clone\)$").X;
                // The guest draws the host's player as GT_FoyerPeer_1, and the host draws the
                // guest as GT_FoyerPeer_2, each within 0.2 units of the start.
                Assert.InRange(guest.Find("^GT_FoyerPeer_1$").X, start - .2f, start + .2f);
                Assert.InRange(host.Find("^GT_FoyerPeer_2$").X, start - .2f, start + .2f);
                host.Send("key LeftControl+P");   // the open menu holds the player still
                // Forty presses of D must move the host's player more than 2 units to the right.
                host.Send(Enumerable.Repeat("key D", 40).ToArray());
                Thread.Sleep(1500);
                float moved = host.Find(@"^PlayerRogue\(Clone\)$").X;
                Assert.True(moved > start + 2, "the host's player did not walk");
                Assert.InRange(guest.Find("^GT_FoyerPeer_1$").X, moved - .2f, moved + .2f);
            }
        }

        [Fact]
        public void StartRunBuildsOneFloorOnBothSides()
        {
            using (var host = new Game(null, "--gt-lan-profile"))
            using (var guest = new Game(null, "--gt-lan-profile"))
            {
                Game.StartRun(host, guest);
                var two = host.Find(@"^PlayerCoopCultist\(Clone\)$");
                // The guest draws the host's snapshots a moment after they arrive.
                Assert.True(Enumerable.Range(0, 20).Any(_ => { Thread.Sleep(250); return guest.Objects().Any(o => o.Name.StartsWith("GT_NetworkSprite_") && Math.Abs(o.X - two.X) < .1f && Math.Abs(o.Y - two.Y) < .1f); }), "the guest draws player two where the host has it");
            }
        }
        [Fact]
        public void TheGuestFollowsTheHostToTheNextFloorInTheSmokeRun()
        {
            int port = Game.FreePort();
            // The smoke runs take their port, seed and guest character from flags instead of the
            // menu.
            using (var host = new Game(null, "--gt-dungeon-smoke-host", "--gt-smoke-port=" + port, "--gt-smoke-seed=1234"))
            using (var guest = new Game(null, "--gt-dungeon-smoke-client", "--gt-smoke-port=" + port, "--gt-smoke-character=3"))
            {
                string first = host.Expect("GT_DUNGEON_LAYOUT epoch=1 hash=(\\w+)").Groups[1].Value;
                host.Expect("GT_DUNGEON_SMOKE_DAMAGE_PASS", 40);
                host.Expect("GT_DUNGEON_TRANSITION epoch=2 scene=tt5", 30);
                string second = host.Expect("GT_DUNGEON_LAYOUT epoch=2 hash=(\\w+)").Groups[1].Value;
                // Floors built for different epochs must hash differently.
                Assert.NotEqual(first, second);
                guest.Expect("GT_DUNGEON_LAYOUT epoch=2 hash=" + second, 30);
                guest.Expect("GT_DUNGEON_CLIENT_READY epoch=2");
                host.Expect("GT_DUNGEON_RUNNING epoch=2");
                guest.Expect("GT_DUNGEON_SMOKE_PASS", 30);
                host.Expect("GT_DUNGEON_SMOKE_PASS", 10);
                // Each smoke side writes its results to a text file in its own root.
                string hostFile = File.ReadAllText(Path.Combine(host.Root, "dungeon-smoke-host.txt"));
                foreach (string pass in new[] { "GT_DESKTOP_SAFE_PASS", "GT_FOYER_INTERPOLATION_PASS", "GT_DUNGEON_SMOKE_REMOTE_MOVE_PASS", "GT_DUNGEON_SMOKE_REMOTE_SHOOT_PASS", "GT_CHARACTER_PASS epoch=2 identity=Convict" })
                    Assert.Contains(pass, hostFile);
                Assert.Contains("GT_DUNGEON_INTERPOLATION_PASS", File.ReadAllText(Path.Combine(guest.Root, "dungeon-smoke-client.txt")));
            }
        }

        [Fact]
        public void StatusLineDetailsAndTheNetworkLogReportTheLink()
        {
            using (var host = new Game(null, "--gt-lan-profile"))
            using (var guest = new Game(null, "--gt-lan-profile"))
            {
                Game.StartRun(host, guest);
                // The host logs a network line with round trip, response time and queue size.
                host.Expect(@"GT_NETWORK role=host rttMs=\d+ responseMs=\d+ pendingBytes=\d+");
                // Ctrl+P toggles the menu window before DETAILS is clicked.
                guest.Send("key LeftControl+P", "click DETAILS");
                guest.Expect(@"Connected · RTT \d+ ms · smoothing \d+ ms · response \d+ ms · queue \d+ KiB");
                guest.Expect("Synchronized dungeon: controlling PlayerCoopCultist");
                // The periodic network log must appear within 8 seconds on each side.
                guest.Expect(@"GT_NETWORK role=client rttMs=\d+", 8);
                host.Expect(@"GT_NETWORK role=host", 8);
            }
        }

        [Fact]
        public void DisconnectingReturnsToTheFoyerAndTheHostCanHostAgain()
        {
            using (var host = new Game(null, "--gt-lan-profile"))
            using (var guest = new Game(null, "--gt-lan-profile"))
            {
                Game.StartRun(host, guest);
                guest.Send("key LeftControl+P", "click DISCONNECT / FOYER");
                guest.Expect(@"Button \[JOIN BY IP\]");
                // The guest leaving stops the host's run with a lost-connection message.
                host.Expect("GT_DUNGEON_STOP: Network connection lost.");
                host.Expect(@"Button \[DISCONNECT / FOYER\]$");   // the fault opens the host's menu
                host.Send("click DISCONNECT / FOYER");
                host.Expect(@"Button \[CREATE ROOM\]");
                // The guest is back in the foyer scene.
                Assert.Contains(guest.Objects(), o => o.Name == "Dungeon_tt_foyer");
                Thread.Sleep(1000);
                // A second room is created on a new free port after a one-second pause.
                host.Send("type 2 " + Game.FreePort(), "click CREATE ROOM");
                host.Expect("WAITING FOR CONNECTION");
            }
        }

        [Fact]
        public void TheLanProfileKeepsItsOwnSavesAndTakesTheDisplayOptionsOnce()
        {
            string root = Path.Combine(Path.GetTempPath(), "gt003-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(root, "persistent"));
            // A normal-profile options file sets 1600x900.
            File.WriteAllText(Path.Combine(root, "persistent/SlotA.options"), "{\"preferredResolutionX\": 1600, \"preferredResolutionY\": 900}");
            // Where the LAN profile keeps its own saves and options.
            string profile = Path.Combine(root, "BepInEx/GungeonTogetherLAN/dungeon-profile");
            using (var game = new Game(root, "--gt-lan-profile"))
            {
                // The first launch copies the normal display options into the LAN profile.
                game.Expect("GT_DISPLAY_PROFILE initialized from normal display options");
                game.Ready().Expect("GT_DISPLAY_RESTORE screen=1280x720 .* preferred=1600x900 mode=WINDOWED reapply=True");
                // No second restore line appears within 2 seconds.
                Assert.Throws<TimeoutException>(() => game.Expect("GT_DISPLAY_RESTORE screen", 2));
                Assert.True(File.Exists(Path.Combine(profile, "SlotA.save")));
                // The save is written to the LAN profile and not to the normal persistent folder.
                Assert.False(File.Exists(Path.Combine(root, "persistent/SlotA.save")));
                Assert.Contains("1600", File.ReadAllText(Path.Combine(profile, "SlotA.options")));
            }
            using (var again = new Game(root, "--gt-lan-profile"))
            {
                again.Ready();
                // A second launch does not copy the normal display options again.
                Assert.Throws<TimeoutException>(() => again.Expect("GT_DISPLAY_PROFILE", 1));
            }
        }
    }
    /// <summary>Issue 4: in a running co-op run the guest plays player two and sees the host's world.</summary>
    public class InRunTests
    {
        [Fact]
        public void TheGuestsInputDrivesPlayerTwoWhichItSeesAsProxiesAndOnItsHud()
        {
            using (var host = new Game(null, "--gt-lan-profile"))
            using (var guest = new Game(null, "--gt-lan-profile"))
            {
                Game.Meet(host, guest);
                guest.Send("click >");   // the Pilot
                host.Expect("GT_GUEST_CHARACTER PlayerRogue");
                host.Send("click START RUN");
                guest.Expect("GT_DUNGEON_CLIENT_READY epoch=1");
                // Both players are PlayerRogue clones here, so the last listed one is taken as
                // player two.
                var start = host.Objects().Last(o => o.Name == "PlayerRogue(Clone)");
                // Forty D presses walk player two right, then sixty Space presses fire.
                guest.Send(Enumerable.Repeat("key D", 40).Concat(Enumerable.Repeat("key Space", 60)).ToArray());
                guest.Expect(@"Label: HUD P1 hp 3/3 .* Pilot Special [0-7]/8");   // player two's clip, spent on the host
                // More than four network sprites is taken as evidence of projectile proxies.
                Assert.True(guest.Objects().Count(o => o.Name.StartsWith("GT_NetworkSprite_")) > 4, "no projectile proxies");
                Thread.Sleep(1500);
                var two = host.Objects().Last(o => o.Name == "PlayerRogue(Clone)");
                Assert.True(two.X > start.X + 2, "player two did not walk on the host");
                // The guest's proxy for player two must sit within 0.1 units of where the host has
                // it.
                Assert.Contains(guest.Objects(), o => o.Name.StartsWith("GT_NetworkSprite_") && Math.Abs(o.X - two.X) < .1f && Math.Abs(o.Y - two.Y) < .1f);
            }
        }

        [Fact]
        public void TheUnfocusedHostsCameraStaysOnPlayerOneAndItsSoundsPlayOnTheGuest()
        {
            using (var host = new Game(null, "--gt-lan-profile"))
            using (var guest = new Game(null, "--gt-lan-profile"))
            {
                Game.StartRun(host, guest);
                host.Send("focus off");   // the host keeps simulating while its window is in the background
                guest.Send(Enumerable.Repeat("key D", 40).Concat(Enumerable.Repeat("key Space", 10)).ToArray());
                Thread.Sleep(2000);
                var world = host.Objects();
                var one = world.First(o => o.Name == "PlayerRogue(Clone)");
                // Player two walks more than 4 units right of player one, while the camera stays
                // within 0.5 units of player one.
                Assert.True(world.First(o => o.Name == "PlayerCoopCultist(Clone)").X > one.X + 4);
                Assert.InRange(world.First(o => o.Name == "MainCamera").X, one.X - .5f, one.X + .5f);
                Assert.Contains(guest.Objects(), o => o.Name == "GT_NetworkSound");
                // The client's log must count at least one dispatched sound within 8 seconds.
                guest.Expect(@"GT_NETWORK role=client .* audioDispatched=[1-9]", 8);
            }
        }
        [Fact]
        public void ThePlayerTwosFireGoopOnTheHostIsLaidOnTheGuest()
        {
            using (var host = new Game(null, "--gt-lan-profile"))
            using (var guest = new Game(null, "--gt-lan-profile"))
            {
                Game.Meet(host, guest);
                guest.Send("click <", "click <");   // the Convict, who carries a Molotov
                host.Expect("GT_GUEST_CHARACTER PlayerConvict");
                host.Send("click START RUN");
                guest.Expect("GT_DUNGEON_CLIENT_READY epoch=1");
                // The Molotov is thrown from where the guest sees player two: its HUD, which comes with the host's snapshots, shows first.
                guest.Send("gui");
                guest.Expect(@"Label: HUD P1 .* Molotov ready");
                // No goop exists before the throw.
                Assert.DoesNotContain(guest.Objects(), o => o.Name.StartsWith("Goop_"));
                // Q is pressed three times, 0.1 s apart.
                guest.Send("key Q", "wait 0.1", "key Q", "wait 0.1", "key Q");
                guest.Expect(@"Label: HUD P1 .* Molotov \d+%");   // the item's cooldown, from the host
                Thread.Sleep(1000);
                // Fire goop must exist on both sides.
                Assert.Contains(host.Objects(), o => o.Name == "Goop_fire goop");
                Assert.Contains(guest.Objects(), o => o.Name == "Goop_fire goop");
                // Player two spends a blank and walks into the fire (thrown toward the mouse, at the screen's lower left corner): burns, meter and hurt show on the guest.
                // The keys are held for several frames: the host reads the guest's latest controls each frame, so a one-frame press can be passed over under load.
                guest.Send(Enumerable.Repeat("key F", 3).Concat(Enumerable.Repeat("key A", 10)).ToArray());
                // The blank count of 1 shows the blank was spent, and the fire meter must be above
                // zero.
                guest.Expect(@"Label: HUD P1 hp 3/3 blanks 1 .* burning fire [1-9]\d*%");
                guest.Expect("Label: Vignette 0.00 · damage flash", 10);
                // Health drops from 3 to 2.5 from the burn.
                guest.Expect(@"Label: HUD P1 hp 2.5/3 ");
                guest.Send("key LeftControl+P", "click DETAILS");
                // The details view reports the input player two accepts.
                guest.Expect("Player two controls: AllInput");
            }
        }
        [Fact]
        public void TheGuestsInventoryBookShowsPlayerTwosEquipment()
        {
            using (var host = new Game(null, "--gt-lan-profile"))
            using (var guest = new Game(null, "--gt-lan-profile"))
            {
                Game.StartRun(host, guest);
                Thread.Sleep(500);   // the host's inventory state reaches the guest
                guest.Send("key I");   // the equipment menu
                // The book header names player two and its character.
                guest.Expect("Label: PLAYER TWO · Cultist");
                guest.Expect("Label: Book: gun Dart Gun");   // player two's gun, as the host holds it
                guest.Send("key Escape");
                guest.Send("wait 0.5", "gui");
                // After Escape and a short wait the book's header no longer appears within 2
                // seconds.
                Assert.Throws<TimeoutException>(() => guest.Expect("PLAYER TWO", 2));
            }
        }
        [Fact]
        public void TheProfileCheckFindsTheNormalSavePathAndLoadsASave()
        {
            using (var game = new Game(null, "--gt-profile-check"))
            {
                game.Expect("GT_PROFILE_GAME_READY");
                // The result file must hold exactly these three lines in this order.
                Assert.Equal("GT_PROFILE_PATH_PASS mode=NORMAL\nGT_PROFILE_SAVE_LOAD_PASS\nGT_PROFILE_GAME_READY\n", File.ReadAllText(Path.Combine(game.Root, "profile-check-result.txt")));
                // The profile check leaves no files in the normal persistent folder.
                Assert.Empty(Directory.GetFiles(Path.Combine(game.Root, "persistent")));
            }
        }
    }
}
