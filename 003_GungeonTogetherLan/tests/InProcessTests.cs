/*
 * Runs the plugin inside the test process through the engine loop, while a second copy runs as a
 * Game child process. This lets a test move this side's player directly and read the peer's
 * output. Side builds a temporary game root, loads and boots the plugin, and waits for the title
 * screen. HostRun creates a room, has the peer join and starts a run, and Dispose shuts the loop
 * and the peer down. The tests check the host's elevator taking both players to a new floor, shop
 * dialogue reaching the guest, and the guest's own level load being ignored.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    /// <summary>One side's plugin in this process (so the test can act in its world), the other a host-example process.</summary>
    public sealed class Side : IDisposable
    {
        /// <summary>
        /// A fresh temporary game root for each Side, named with 8 characters of a new GUID and
        /// removed in Dispose.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "gt003-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        /// <summary>
        /// The peer starts with the LAN profile flag and a temporary root of its own.
        /// </summary>
        public readonly Game Peer = new Game(null, "--gt-lan-profile");
        /// <summary>
        /// Session and World read the process-wide plugin and game manager, so two Side objects
        /// alive at once would share them.
        /// </summary>
        public static DungeonSession Session => DungeonPlugin.Instance.Session;
        public static GameManager World => GameManager.Instance;

        public Side()
        {
            // Clears engine state left by an earlier test before the plugin is loaded.
            EngineLoop.Reset();
            // The managed files the peer's host example lays out, so both sides fingerprint alike; a profile outside the game folder picks the LAN saves.
            Directory.CreateDirectory(Path.Combine(root, "EtG_Data", "Managed"));
            foreach (string f in new[] { "Assembly-CSharp.dll", "Assembly-CSharp-firstpass.dll", "UnityEngine.CoreModule.dll" })
                File.Copy(Path.Combine(Path.GetDirectoryName(Game.HostDll), "Game.dll"), Path.Combine(root, "EtG_Data", "Managed", f));
            Paths.SetGameRoot(root, Path.Combine(root, "profile", "BepInEx"));
            try
            {
                // Plugins are loaded before the game boots, and the wait for the title gives the
                // boot up to 40 seconds.
                Chainloader.LoadPlugins(typeof(DungeonPlugin).Assembly);
                GameBootstrap.Boot();
                Until(() => Drawn("Button [NEW GAME]"), "title over the foyer");
            }
            catch (Exception) { Dispose(); throw; }
        }

        /// <summary>
        /// One engine frame followed by a 15 ms sleep, so the peer process and the sockets get time
        /// between frames.
        /// </summary>
        public void Tick() { EngineLoop.Frame(); System.Threading.Thread.Sleep(15); }
        public void Frames(int n) { for (int i = 0; i < n; i++) Tick(); }
        public static bool Drawn(string text) => EngineLoop.GuiLines.Any(l => l.Contains(text));
        public void Click(string label) { EngineLoop.Click(label); Frames(2); }
        /// <summary>
        /// Ticks frames until the condition holds. Past the deadline it throws TimeoutException
        /// carrying the currently drawn GUI lines for diagnosis.
        /// </summary>
        public void Until(Func<bool> done, string what, double seconds = 40)
        {
            for (DateTime until = DateTime.UtcNow.AddSeconds(seconds); !done(); Tick())
                if (DateTime.UtcNow > until) throw new TimeoutException(what + "\n" + string.Join("\n", EngineLoop.GuiLines));
        }
        /// <summary>The menu is shut so that the player moves and interacts.</summary>
        public void CloseMenu() { if (Drawn("Window 27631")) { EngineLoop.PressKeys(KeyCode.LeftControl, KeyCode.P); Frames(3); } }

        /// <summary>This side hosts a room, the peer joins it and the run starts on one floor.</summary>
        public void HostRun()
        {
            int port = Game.FreePort();
            // GUI field 2 takes the port and field 3 the room code, both filled in before CREATE
            // ROOM is clicked.
            EngineLoop.Type(2, port.ToString()); EngineLoop.Type(3, "room-code"); Click("CREATE ROOM");
            Until(() => Drawn("WAITING FOR CONNECTION"), "room");
            // Ready waits for the peer's title screen before its join commands are sent.
            Peer.Ready().Send("click JOIN", "type 2 " + port, "type 3 room-code", "click JOIN BY IP");
            // The session may not exist yet, so it is null-checked before reading
            // GuestChoiceReceived.
            Until(() => Session != null && Session.GuestChoiceReceived, "guest joined");
            Click("START RUN");
            Until(() => Session.Phase == DungeonSession.RunPhase.Running, "run running");
            // The idle tick keeps this side's frames running while waiting on the peer's output.
            // Without it the in-process host would not advance and the peer would never report
            // ready.
            Peer.Expect("GT_DUNGEON_CLIENT_READY epoch=1", idle: Tick);
            CloseMenu();
        }

        public void Dispose()
        {
            try { EngineLoop.Shutdown(); } catch (Exception) { }
            EngineLoop.Reset();
            Peer.Dispose();
            try { Directory.Delete(root, true); } catch (Exception) { }
        }
    }

    /// <summary>Jobs that need one side's world at hand: the host's elevator and shopkeeper, the guest's own level load.</summary>
    public class InProcessTests
    {
        [Fact]
        public void TheHostsElevatorTakesTheGuestToTheNextFloorWithANewEpochAndSeed()
        {
            using (var host = new Side())
            {
                host.HostRun();
                // The first floor's seed is kept to compare once the next floor is built.
                int seed = Side.Session.Seed;
                PlayerController one = Side.World.PrimaryPlayer;
                one.transform.position = UnityEngine.Object.FindObjectOfType<ElevatorDepartureController>().transform.position;
                // The player is placed on the elevator and forced into the exit room, so the E
                // press reaches the elevator.
                one.ForceChangeRoom(Side.World.Dungeon.data.Exit);
                EngineLoop.PressKeys(KeyCode.E);   // the player uses the exit room's elevator
                // Waits up to 60 seconds for epoch 2 to be running, which covers the level load on
                // both sides.
                host.Until(() => Side.Session.Epoch == 2 && Side.Session.Phase == DungeonSession.RunPhase.Running, "both on the next floor", 60);
                Assert.NotEqual(seed, Side.Session.Seed);
                Assert.Equal("tt5", Side.World.GetLastLoadedLevelDefinition().dungeonSceneName);
                // The peer must report the same layout hash the host computes from its own
                // dungeon, meaning both built the same floor.
                host.Peer.Expect("GT_DUNGEON_LAYOUT epoch=2 hash=" + NativeWorld.LayoutHash(Side.World.Dungeon), idle: host.Tick);
                host.Peer.Expect("GT_DUNGEON_CLIENT_READY epoch=2", idle: host.Tick);
            }
        }

        [Fact]
        public void TheShopkeepersTextAndTheResponseBarReachTheGuest()
        {
            using (var host = new Side())
            {
                host.HostRun();
                PlayerController one = Side.World.PrimaryPlayer;
                Shopkeeper keeper = UnityEngine.Object.FindObjectOfType<Shopkeeper>();
                // The player is put half a unit to the keeper's right and moved into the shop's
                // room so the interaction can reach the keeper.
                one.transform.position = keeper.transform.position + new Vector3(0.5f, 0f, 0f);
                one.ForceChangeRoom(keeper.GetComponentInParent<BaseShopController>().room);
                host.Frames(2);
                EngineLoop.PressKeys(KeyCode.E);   // the player talks to the shopkeeper
                host.Peer.Expect("Label: TextBox: Welcome! Take a look around.", idle: host.Tick);
                // The peer is sent gui before the response bar is matched.
                host.Peer.Send("gui");
                // The brackets are escaped because Expect treats its argument as a regular
                // expression.
                host.Peer.Expect(@"Label: Responses: \[Browse\] \| Leave", idle: host.Tick);
                Assert.Contains(host.Peer.Objects(), o => o.Name == "GT_Dialogue");
            }
        }

        [Fact]
        public void TheGuestCannotLoadALevelOnItsOwn()
        {
            using (var guest = new Side())
            {
                int port = Game.FreePort();
                // The roles are reversed here: the peer hosts and this process joins as the guest.
                guest.Peer.Ready().Send("type 2 " + port, "type 3 room-code", "click CREATE ROOM");
                guest.Peer.Expect("WAITING FOR CONNECTION", idle: guest.Tick);
                guest.Click("JOIN"); EngineLoop.Type(2, port.ToString()); EngineLoop.Type(3, "room-code"); guest.Click("JOIN BY IP");
                guest.Peer.Expect("GT_GUEST_CHARACTER", idle: guest.Tick);
                guest.Peer.Send("click START RUN");
                // Mirroring marks the guest side's run as active, and the wait allows up to 60
                // seconds.
                guest.Until(() => Side.Session != null && Side.Session.Mirroring, "guest running", 60);
                GameManager.Instance.LoadNextLevel();   // what the guest's own elevator would call
                // Thirty frames give any load that had started time to show up before the checks.
                guest.Frames(30);
                Assert.False(Side.World.IsLoadingLevel);
                Assert.Equal("tt_castle", Side.World.GetLastLoadedLevelDefinition().dungeonSceneName);
                // The epoch still being 1 shows that no floor change happened on the guest.
                Assert.True(Side.Session.Epoch == 1 && Side.Session.Mirroring, Side.Session.Phase + " epoch " + Side.Session.Epoch + ": " + Side.Session.Status);
            }
        }
    }
}
