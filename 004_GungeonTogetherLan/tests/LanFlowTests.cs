using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Dungeonator;
using GungeonTogether.Lan;
using GungeonTogether.Networking;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    /// <summary>
    /// One evening of play as two players do it through the menu: the host's plugin runs in this process (so the test
    /// can look into its world), the guest's in a host-example process on 127.0.0.1. The flow runs once; each test
    /// below checks the job it names.
    /// </summary>
    public sealed class LanFlow : IDisposable
    {
        public readonly HashSet<string> Passed = new HashSet<string>();
        public string Failure = "";
        public readonly List<string> Notes = new List<string>();
        HostProcess guest;
        string root;
        DungeonSession Session => DungeonPlugin.Instance.Session;
        static GameManager Game => GameManager.Instance;

        public LanFlow()
        {
            try { Run(); }
            catch (Exception e) { Failure = e.ToString() + (guest == null ? "" : "\nGuest tail:\n" + string.Join("\n", guest.Lines.TakeLast(40))); }
        }

        static void Tick() { EngineLoop.Frame(); Thread.Sleep(15); }
        static void Frames(int n) { for (int i = 0; i < n; i++) Tick(); }
        static bool Gui(string text) => EngineLoop.GuiLines.Any(l => l.Contains(text));
        static void Until(Func<bool> done, string what, double seconds = 30)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done()) { if (DateTime.UtcNow > until) throw new Xunit.Sdk.XunitException("Timed out: " + what + "\nHost screen:\n" + string.Join("\n", EngineLoop.GuiLines)); Tick(); }
        }
        static void Click(string label) { EngineLoop.Click(label); Frames(2); }
        static void Check(bool ok, string what) { if (!ok) throw new Xunit.Sdk.XunitException(what); }
        /// <summary>The guest's screen, read again until it shows what a check looks for or ten seconds go by: the guest runs its own frames and may be some behind.</summary>
        string[] GuestScreen(Func<string[], bool> shows)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(10);
            string[] screen;
            do { Frames(10); screen = guest.Screen(Tick); } while (!shows(screen) && DateTime.UtcNow < until);
            return screen;
        }
        AIActor BossOnBothScreens(PlayerController one)
        {
            AIActor boss = AIActor.Spawn(EnemyDatabase.GetOrLoadByGuid(EnemyDatabase.BossGuid), one.CurrentRoom.area.Center + new Vector2(4, 0), one.CurrentRoom, true, AIActor.AwakenAnimationType.Default, false);
            boss.behaviorSpeculator.enabled = false;
            GameUIRoot.Instance.bossController.RegisterBossHealthHaver(boss.healthHaver, "Test Boss");
            Frames(20);
            Func<string[], bool> bossBar = s => s.Any(l => l.Contains("Boss Test Boss"));
            Check(bossBar(GuestScreen(bossBar)), "boss bar on the guest");
            return boss;
        }

        void Run()
        {
            // The host: a game root whose managed files are the ones the guest's host example lays out, so both fingerprint alike.
            root = HostProcess.NewRoot();
            string managed = Path.Combine(root, "EtG_Data", "Managed");
            Directory.CreateDirectory(managed);
            foreach (string f in new[] { "Assembly-CSharp.dll", "Assembly-CSharp-firstpass.dll", "UnityEngine.CoreModule.dll" })
                File.Copy(Path.Combine(Path.GetDirectoryName(HostProcess.HostDll), "Game.dll"), Path.Combine(managed, f));
            // A plugin host installed outside the game folder is a mod manager's profile: Auto picks the separate LAN saves.
            Paths.SetGameRoot(root, Path.Combine(root, "lan-profile", "BepInEx"));
            guest = new HostProcess("--gt-lan-profile");
            Check(Chainloader.LoadPlugins(typeof(DungeonPlugin).Assembly).Count == 1, "plugin loads");
            GameBootstrap.Boot();
            Check(SaveManager.SavePath.EndsWith("dungeon-profile"), "LAN saves in " + SaveManager.SavePath);
            Passed.Add("profile");
            // Every patch class of the plugin (its own files and the joined ones) has patched its targets.
            var applied = HarmonyLib.Harmony.GetAllPatchedMethods().Select(HarmonyLib.Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                .Where(p => p.owner == "com.gungeontogether.lan.dungeon-0.4.0").Select(p => p.PatchMethod.DeclaringType).ToHashSet();
            var declared = typeof(DungeonPlugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyLib.HarmonyPatch), false).Length > 0).ToList();
            Check(declared.Count > 60 && declared.All(applied.Contains), "unapplied patch classes: " + string.Join(", ", declared.Where(t => !applied.Contains(t))));
            Notes.Add(declared.Count + " patch classes applied");
            Passed.Add("patches");

            // Menu: the title screen's entry opens it; Ctrl+P toggles it.
            Until(() => Gui("Button [NETWORK CO-OP]"), "title entry");
            Click("NETWORK CO-OP");
            Until(() => Gui("Window 27631"), "menu from the title");
            EngineLoop.PressKeys(KeyCode.LeftControl, KeyCode.P); Frames(3);
            Check(!Gui("Window 27631"), "Ctrl+P closes the menu");
            EngineLoop.PressKeys(KeyCode.LeftControl, KeyCode.P); Frames(3);
            Check(Gui("Window 27631") && Gui("Button [CREATE ROOM]"), "Ctrl+P opens the menu");
            Passed.Add("menu");

            // Rules: set by the host before the room is created.
            Click("RULES");
            for (int i = 0; i < 3; i++) Click("OFF");
            Check(EngineLoop.GuiLines.Count(l => l.Contains("Button [ON]")) == 3, "three rules on");
            Click("BACK");

            // Host from the title screen: the title hands over to the foyer, then the room opens.
            string port = HostProcess.FreePort().ToString();
            EngineLoop.Type(2, port); Frames(2);
            string code = EngineLoop.GuiLines.First(l => l.Contains("TextField #3:")).Split(':')[1].Trim();
            Click("CREATE ROOM");
            Until(() => Gui("WAITING FOR CONNECTION"), "room created from the title");
            Check(!Foyer.DoMainMenu && Game.IsFoyer && Game.PrimaryPlayer != null, "host left the title for the foyer");
            Passed.Add("host");

            // Guest, also from its title: the host closes on a wrong code, and a bad port is refused with the code's own message.
            guest.WaitFor("Button [NETWORK CO-OP]", 60, idle: Tick);
            guest.Send("click NETWORK CO-OP", "click JOIN", "type 2 " + port, "type 3 wrongcode", "click JOIN BY IP");
            guest.WaitFor("Disconnected: Friend closed the connection.", 40, idle: Tick);
            guest.Send("type 2 70000", "click JOIN BY IP");
            guest.WaitFor("GT_CONNECT_ERROR System.IO.IOException: Invalid TCP port.", idle: Tick);
            Passed.Add("refusals");

            // Join with the right code, choosing the Marine (two steps right of the Cultist).
            guest.Send("type 2 " + port, "type 3 " + code, "click >", "click >", "click JOIN BY IP");
            Until(() => Session != null && Session.GuestChoiceReceived, "guest joined with its hero");
            Check(Session.GuestCharacter == 2 && Gui("Label: Marine"), "host shows the guest's Marine");
            guest.WaitFor("GT_DUNGEON_CONNECTED", idle: Tick);
            Passed.Add("join");
            Passed.Add("hero");

            // The guest sees the host's rules, read-only.
            Check(Session.Rules.Flags == 7, "host session rules");
            guest.Send("click RULES");
            Func<string[], bool> rules = s => s.Count(l => l.Contains("Button [ON] (disabled)")) == 3;
            Check(rules(GuestScreen(rules)), "guest sees three rules on, read-only");
            guest.Send("click BACK", "key Escape");
            Passed.Add("rules");

            // Foyer presence: each side draws the other; the guest's steps show on the host.
            Until(() => UnityEngine.Object.FindObjectsOfType<RemotePlayerAvatar>().Length == 1, "guest avatar in the host's foyer");
            RemotePlayerAvatar avatar = UnityEngine.Object.FindObjectOfType<RemotePlayerAvatar>();
            float startX = avatar.transform.position.x;
            guest.Send(Enumerable.Repeat("key D", 15).ToArray());
            Until(() => avatar.transform.position.x > startX + 0.5f, "guest's foyer steps seen by the host");
            guest.Send("objects"); guest.WaitFor("GT_FoyerPeer_1", idle: Tick);
            Passed.Add("foyer");

            // A synchronized run: the guest builds the host's layout and answers Ready.
            EngineLoop.PressKeys(KeyCode.LeftControl, KeyCode.P); Frames(2);
            if (!Gui("Button [START RUN]")) { EngineLoop.PressKeys(KeyCode.LeftControl, KeyCode.P); Frames(2); }
            Click("START RUN");
            Until(() => Session.Phase == DungeonSession.RunPhase.Running, "run running on the host", 60);
            guest.WaitFor("GT_DUNGEON_CLIENT_READY epoch=1", idle: Tick);
            Check(guest.WaitFor("GT_DUNGEON_LAYOUT epoch=1").EndsWith("hash=" + NativeWorld.LayoutHash(Game.Dungeon)), "same layout hash");
            Check(Game.GetLastLoadedLevelDefinition().dungeonSceneName == "tt_castle" && Game.AllPlayers.Length == 2, "host on the first floor with two players");
            Passed.Add("run");

            // The guest drives player two: walking and firing.
            PlayerController one = Game.PrimaryPlayer, two = Game.SecondaryPlayer;
            float twoX = two.transform.position.x;
            guest.Send(Enumerable.Repeat("key D", 20).ToArray());
            Until(() => two.transform.position.x > twoX + 0.5f, "player two walks by the guest's keys");
            int clip = two.CurrentGun.ClipShotsRemaining;
            guest.Send("key Space", "wait 0.3", "key Space");
            Until(() => two.CurrentGun.ClipShotsRemaining < clip, "player two fires by the guest's key");
            Passed.Add("controls");

            // Sprites replicated to the guest; its menu shows the response time of its input.
            guest.Send("objects"); guest.WaitFor("GT_NetworkSprite_", idle: Tick);
            guest.Send("key LeftControl+P");
            guest.WaitFor(" · response ", idle: Tick);
            guest.Send("key Escape");
            Passed.Add("sprites");

            // HUD mirror: the guest's HUD shows player two's gun and item.
            Func<string[], bool> hud = s => s.Any(l => l.Contains("HUD P1") && l.Contains(two.CurrentGun.gunName));
            Check(hud(GuestScreen(hud)), "guest HUD shows player two's gun");
            Passed.Add("hud");

            // Labels and boss bars reach the guest through the scene effects.
            GameUIRoot.Instance.RegisterDefaultLabel(two.transform, Vector3.up, "GT label");
            AIActor boss = BossOnBothScreens(one);
            guest.Send("objects"); guest.WaitFor("GT_WorldLabel", idle: Tick);
            UnityEngine.Object.Destroy(boss.gameObject);
            Passed.Add("interface");

            // Secret rooms and sounds: a secret door broken on the host opens on the guest; the shots were heard there.
            SecretRoomManager secret = Game.Dungeon.data.rooms.Select(r => r.secretRoomManager).First(m => m != null);
            secret.HandleDoorBrokenOpen(secret.doorObjects[0]);
            Frames(20);
            guest.Send("objects"); guest.WaitFor(l => l.Contains("SecretDoor") && l.Contains("inactive"), "open secret door", idle: Tick);
            guest.WaitFor(l => l.Contains("GT_NETWORK role=client") && !l.Contains("audioDispatched=0 "), "replayed sounds", 15, idle: Tick);
            Passed.Add("presentation");

            // Host camera follows player one only; doors wait for both players; seals wait until both are inside.
            RoomHandler start = one.CurrentRoom;
            RoomHandler other = Game.Dungeon.data.rooms.First(r => r != start);
            two.transform.position = other.area.Center; two.ForceChangeRoom(other);
            Frames(3);
            Check(Vector2.Distance(Game.MainCameraController.GetCoreCurrentBasePosition(), one.CenterPosition) < 0.01f, "camera on player one");
            start.SealRoom();
            Check(!start.IsSealed, "seal waits for player two");
            two.transform.position = start.area.Center; two.ForceChangeRoom(start);
            Until(() => start.IsSealed, "seal after both enter");
            start.UnsealRoom();
            DungeonDoorController door = UnityEngine.Object.FindObjectsOfType<DungeonDoorController>().First(d => !d.IsOpen && !d.isLocked && !d.IsSealed && d.Mode == DungeonDoorController.DungeonDoorMode.REGULAR);
            var touch = typeof(DungeonDoorController).GetMethod("CheckForPlayerCollision", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            two.transform.position = other.area.Center;
            one.transform.position = door.transform.position;
            touch.Invoke(door, new object[] { one.specRigidbody, Vector2.right });
            Check(!door.IsOpen, "door stays shut while player two is away");
            two.transform.position = door.transform.position;
            touch.Invoke(door, new object[] { one.specRigidbody, Vector2.right });
            Check(door.IsOpen, "door opens with both players at it");
            one.transform.position = start.area.Center; two.transform.position = start.area.Center + Vector2.right;
            one.ForceChangeRoom(start); two.ForceChangeRoom(start);
            Passed.Add("camera");

            // The scene-effects packet carries doors and map rooms too; an open door it reports no longer blocks the guest's prediction.
            var effects = new EffectsState { Epoch = Session.Epoch, Sequence = 1 };
            NativeInterface.Capture(effects, two);
            effects = EffectsState.Decode(effects.Encode());
            Check(effects.Doors.Any(d => d.Open) && effects.MapRooms.Count > 0, "doors and map rooms in the scene effects");
            var mirror = new NativeInterface();
            mirror.Apply(effects);
            Check(NativeInterface.OpenDoorCollider(door.GetComponent<SpeculativeRigidbody>()), "the open door is passable for prediction");
            mirror.Dispose();
            Passed.Add("doors");

            // The door rule as two players meet it: player one pushes into the shut door alone, then the guest walks player two up.
            door.Close();
            foreach (AIActor quiet in UnityEngine.Object.FindObjectsOfType<AIActor>()) quiet.behaviorSpeculator.enabled = false;   // no fire through the shut door
            Vector2 along = door.northSouth ? Vector2.up : Vector2.right, across = new Vector2(along.y, along.x), at = door.transform.position;
            KeyCode push = door.northSouth ? KeyCode.W : KeyCode.D;
            one.transform.position = at + across * 0.2f - along * 1.5f; two.transform.position = at + across * 1.1f - along * 11f;   // one lane each
            for (int i = 0; i < 20; i++) { EngineLoop.PressKeys(push); Tick(); }
            Check(!door.IsOpen && (one.CenterPosition - at).magnitude < 2f, "door stays shut while only player one is at it");
            guest.Send(Enumerable.Repeat("key " + push, 150).ToArray());
            for (DateTime until = DateTime.UtcNow.AddSeconds(10); !door.IsOpen && DateTime.UtcNow < until; Tick()) EngineLoop.PressKeys(push);
            Check(door.IsOpen, "door opens once the guest brings player two: " + one.CenterPosition + " " + two.CenterPosition + " door " + at);
            Check(door.GetDistanceToPlayer(two.specRigidbody) <= 0.8f, "player two was at the door");
            one.transform.position = start.area.Center; two.transform.position = start.area.Center + Vector2.right;
            one.ForceChangeRoom(start); two.ForceChangeRoom(start);
            Passed.Add("door-walk");

            // Separate wallets: the last attacker gets an enemy's coins, boss coins are split, keys are each player's own.
            PlayerConsumables hostWallet = one.carriedConsumables, guestWallet = two.carriedConsumables;
            Check(!ReferenceEquals(hostWallet, guestWallet), "separate wallets");
            int hostMoney = hostWallet.Currency, guestMoney = guestWallet.Currency;
            AIActor enemy = AIActor.Spawn(EnemyDatabase.GetOrLoadByGuid("01972dee89fc4404a5c408d50007dad5"), start.area.Center + new Vector2(0, 3), start, true, AIActor.AwakenAnimationType.Default, false);
            enemy.behaviorSpeculator.enabled = false;
            two.OnDidDamage(1f, false, enemy.healthHaver);
            enemy.HandleLootPinata(7);
            foreach (CurrencyPickup coin in UnityEngine.Object.FindObjectsOfType<CurrencyPickup>()) coin.Pickup(one);
            Check(hostWallet.Currency == hostMoney && guestWallet.Currency == guestMoney + 7, "enemy coins to the last attacker: " + hostWallet.Currency + "/" + guestWallet.Currency);
            GameObject bossCoin = SpawnManager.SpawnDebris(CurrencyPickup.Prefab(5).gameObject, one.transform.position, Quaternion.identity);
            bossCoin.AddComponent<CoinCredit>().Boss = true;
            bossCoin.GetComponent<CurrencyPickup>().Pickup(one);
            Check(hostWallet.Currency == hostMoney + 3 && guestWallet.Currency == guestMoney + 9, "boss coin split 3/2");
            int guestKeys = guestWallet.KeyBullets;
            hostWallet.KeyBullets = guestKeys + 4;
            Check(guestWallet.KeyBullets == guestKeys, "keys are separate");
            UnityEngine.Object.Destroy(enemy.gameObject);
            Func<string[], bool> money = s => s.Any(l => l.Contains("HUD P1") && l.Contains("$" + (guestMoney + 9) + " "));
            Check(money(GuestScreen(money)), "guest HUD shows its own money");
            Passed.Add("economy");

            // Personal loot: each plain chest gets a copy; each copy is only its owner's to open.
            Until(() => UnityEngine.Object.FindObjectsOfType<PersonalOwnership>().Length >= 2, "personal chest copies");
            PersonalOwnership guestChest = UnityEngine.Object.FindObjectsOfType<PersonalOwnership>().First(o => o.Owner == 1);
            Check(UnityEngine.Object.FindObjectsOfType<PersonalOwnership>().Any(o => o.Owner == 0 && o.transform.position == guestChest.transform.position), "copy beside the original");
            Check(!PersonalLoot.VisibleTo(guestChest, 0) && PersonalLoot.VisibleTo(guestChest, 1), "copy visible to its owner only");
            Chest chest = guestChest.GetComponent<Chest>();
            chest.Interact(one);
            Check(!chest.IsOpen, "the host cannot open the guest's chest");
            Passed.Add("loot");

            // The inventory book on the guest (key I) lists player two's equipment as the host holds it.
            guest.Send("key I");
            Func<string[], bool> book = s => s.Any(l => l.Contains("PLAYER TWO")) && s.Any(l => l.Contains(two.CurrentGun.gunName));
            Check(book(GuestScreen(book)), "guest's book shows player two's gun");
            guest.Send("key Escape");
            Passed.Add("book");

            // Next floor: the host's player takes the exit room's elevator (E); a new epoch and seed reach the guest, which follows.
            if (Gui("Window 27631")) { EngineLoop.PressKeys(KeyCode.LeftControl, KeyCode.P); Frames(2); }
            int firstSeed = Session.Seed;
            one.transform.position = UnityEngine.Object.FindObjectOfType<ElevatorDepartureController>().transform.position; one.ForceChangeRoom(Game.Dungeon.data.Exit);
            EngineLoop.PressKeys(KeyCode.E);
            Until(() => Session.Epoch == 2 && Session.Phase == DungeonSession.RunPhase.Running, "both on the next floor", 60);
            Check(Session.Seed != firstSeed && Game.GetLastLoadedLevelDefinition().dungeonSceneName != "tt_castle", "new seed and floor");
            Check(guest.WaitFor("GT_DUNGEON_LAYOUT epoch=2", idle: Tick).EndsWith("hash=" + NativeWorld.LayoutHash(Game.Dungeon)), "guest built the next floor");
            guest.WaitFor("GT_DUNGEON_CLIENT_READY epoch=2", idle: Tick);
            Passed.Add("floor");

            // Dialogue: the host talks to the shopkeeper; its text box and the response bar show on the guest.
            one = Game.PrimaryPlayer;
            Shopkeeper keeper = UnityEngine.Object.FindObjectOfType<Shopkeeper>();
            one.transform.position = keeper.transform.position + new Vector3(0.5f, 0f, 0f); one.ForceChangeRoom(keeper.GetComponentInParent<BaseShopController>().room);
            Frames(2);
            EngineLoop.PressKeys(KeyCode.E); Frames(20);
            Func<string[], bool> dialogue = s => s.Any(l => l.Contains("TextBox: Welcome! Take a look around.")) && s.Any(l => l.Contains("Responses: [Browse] | Leave"));
            string[] talk = GuestScreen(dialogue);
            Check(dialogue(talk), "dialogue on the guest:\n" + string.Join("\n", talk));
            Passed.Add("dialogue");

            // Background: focus loss during a live run keeps the game running.
            EngineLoop.SetFocus(false); Frames(2);
            bool kept = Game.ApplicationHasFocus;
            EngineLoop.SetFocus(true); Frames(2);
            Check(kept, "focus kept during the run");
            Passed.Add("background");

            // Disconnect: the guest leaves in a boss fight; the host's run pauses with a message, then the host returns to the foyer.
            BossOnBothScreens(one);
            guest.Send("key LeftControl+P", "click DISCONNECT / FOYER");
            Until(() => Session.Phase == DungeonSession.RunPhase.Fault, "host faults on the guest's leaving");
            Until(() => Gui("The host run is paused") && Gui("Window 27631"), "host menu reopens with the reason");
            Click("DISCONNECT / FOYER");
            Until(() => Session == null && Game.IsFoyer && !Game.IsLoadingLevel, "host back in the foyer", 30);
            Func<string[], bool> guestFoyer = s => s.Any(l => l.Contains("HUD P1") && l.Contains("no gun"));
            string[] foyer = GuestScreen(guestFoyer);
            Check(guestFoyer(foyer), "guest back in its foyer");
            Passed.Add("disconnect");
            Check(!foyer.Any(l => l.Contains("Label: Boss")) && !Gui("Label: Boss"), "no boss bar left in either foyer:\n" + string.Join("\n", foyer));
            Passed.Add("boss-bar");

            // This side now joins another player's room as the guest: the game's own next-level load is refused there.
            guest.Dispose();
            guest = new HostProcess("--gt-lan-profile");
            port = HostProcess.FreePort().ToString();
            guest.WaitFor("Button [NETWORK CO-OP]", 60, idle: Tick);
            guest.Send("click NETWORK CO-OP", "type 2 " + port, "type 3 room-code", "click CREATE ROOM");
            guest.WaitFor("WAITING FOR CONNECTION", idle: Tick);
            if (!Gui("Button [JOIN]")) { EngineLoop.PressKeys(KeyCode.LeftControl, KeyCode.P); Frames(2); }
            Click("JOIN"); EngineLoop.Type(2, port); EngineLoop.Type(3, "room-code"); Click("JOIN BY IP");
            guest.WaitFor("GT_GUEST_CHARACTER", idle: Tick);
            guest.Send("click START RUN");
            Until(() => Session != null && Session.Mirroring, "this side runs the other host's floor", 60);
            Game.LoadNextLevel();   // what an elevator on the guest would call
            Frames(30);
            Check(!Game.IsLoadingLevel && Game.GetLastLoadedLevelDefinition().dungeonSceneName == "tt_castle" && Session.Epoch == 1 && Session.Mirroring, "the guest's own level load is refused");
            Passed.Add("guest-load");
        }

        public void Dispose()
        {
            try { EngineLoop.Shutdown(); } catch { }
            guest?.Dispose();
            try { if (root != null) Directory.Delete(root, true); } catch { }
        }
    }

    public class LanFlowTests : IClassFixture<LanFlow>
    {
        readonly LanFlow flow;
        public LanFlowTests(LanFlow flow) { this.flow = flow; }
        void Job(string name) => Assert.True(flow.Passed.Contains(name), "Job '" + name + "' not reached:\n" + flow.Failure);

        [Fact] public void SeparateSaveProfile() => Job("profile");
        [Fact] public void EveryPatchClassApplies() => Job("patches");
        [Fact] public void MenuOpensFromTitleAndTogglesWithCtrlP() => Job("menu");
        [Fact] public void HostCreatesRoomFromTitle() => Job("host");
        [Fact] public void WrongCodeAndBadPortAreRefused() => Job("refusals");
        [Fact] public void GuestJoinsByIpPortAndCode() => Job("join");
        [Fact] public void GuestHeroChoiceReachesHost() => Job("hero");
        [Fact] public void HostRulesReachGuestReadOnly() => Job("rules");
        [Fact] public void FoyerShowsTheOtherPlayer() => Job("foyer");
        [Fact] public void RunStartsOnOneLayout() => Job("run");
        [Fact] public void GuestControlsPlayerTwo() => Job("controls");
        [Fact] public void SpritesAndResponseTimeReachGuest() => Job("sprites");
        [Fact] public void GuestHudMirrorsPlayerTwo() => Job("hud");
        [Fact] public void LabelsAndBossBarsReachGuest() => Job("interface");
        [Fact] public void SecretRoomsAndSoundsReachGuest() => Job("presentation");
        [Fact] public void DoorsAndMapRoomsTravelInSceneEffects() => Job("doors");
        [Fact] public void HostCameraDoorsAndSealsArePerPlayer() => Job("camera");
        [Fact] public void DoorWaitsUntilTheGuestBringsPlayerTwo() => Job("door-walk");
        [Fact] public void MoneyAndKeysAreSeparate() => Job("economy");
        [Fact] public void ChestsArePersonal() => Job("loot");
        [Fact] public void GuestBookShowsPlayerTwosEquipment() => Job("book");
        [Fact] public void GuestFollowsTheHostsElevatorToTheNextFloor() => Job("floor");
        [Fact] public void DialogueAndResponsesReachGuest() => Job("dialogue");
        [Fact] public void RunKeepsGoingInBackground() => Job("background");
        [Fact] public void DisconnectReturnsToFoyer() => Job("disconnect");
        [Fact] public void NoBossBarOutlivesTheRun() => Job("boss-bar");
        [Fact] public void GuestCannotLoadALevelOnItsOwn() => Job("guest-load");
    }
}
