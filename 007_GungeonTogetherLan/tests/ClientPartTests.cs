/*
 * Exercises the guest-side pieces of the LAN co-op plugin inside the in-process game world: the
 * HUD drawn from a world snapshot, inventory and secret-room capture and apply, the mirroring
 * guard patches, placeholder room moves, sprite replication, the desktop smoke window and the
 * message-id wire bytes. Each test first calls Boot, so it starts from a loaded level with a
 * primary player. SecretRoom switches to the tt_castle floor only when the current floor has no
 * room with a secret room manager. Tests that create scene objects destroy them and advance a
 * frame, so Unity's deferred destruction finishes before the next test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    /// <summary>Draws the guest HUD in the frame's GUI pass, as the guest plugin's OnGUI does while it mirrors.</summary>
    public sealed class HudFrame : MonoBehaviour
    {
        /// <summary>
        /// Keeps one ClientHud across frames, so its counters such as DrawnFrames add up over
        /// successive GUI passes.
        /// </summary>
        public ClientHud Hud = new ClientHud();
        public WorldSnapshot State;
        /// <summary>
        /// The engine calls OnGUI during its GUI pass; nothing is drawn until a test assigns a
        /// snapshot.
        /// </summary>
        private void OnGUI() { if (State != null) Hud.Draw(State); }
    }

    public class ClientPartTests
    {
        /// <summary>
        /// Starts the world with an empty config, then waits, with a limit of 20, until a primary
        /// player exists and no level is loading.
        /// </summary>
        static void Boot()
        {
            World.Start("");
            World.RunUntil(() => GameManager.HasInstance && GameManager.Instance.PrimaryPlayer != null && !GameManager.Instance.IsLoadingLevel, 20);
        }

        static RoomHandler SecretRoom()
        {
            // Loads a new floor only when no room here has a secret room manager, so repeated
            // calls within a run reuse the floor already loaded.
            if (GameManager.Instance.Dungeon.data.rooms.All(r => r.secretRoomManager == null))
            {
                GameManager.Instance.LoadCustomLevel("tt_castle");
                Assert.True(World.RunUntil(() => !GameManager.Instance.IsLoadingLevel && GameManager.Instance.Dungeon != null
                    && GameManager.Instance.Dungeon.data.rooms.Any(r => r.secretRoomManager != null), 20));
            }
            // First keeps the result stable: the same room is returned while the floor stays
            // loaded.
            return GameManager.Instance.Dungeon.data.rooms.First(r => r.secretRoomManager != null);
        }

        [Fact]
        public void GuestHudIsDrawnFromTheSnapshotWithTheNativeIcons()
        {
            Boot();
            HudFrame frame = new GameObject("HudFrame").AddComponent<HudFrame>();
            frame.State = new WorldSnapshot { Epoch = 1, Health = 2.5f, MaxHealth = 3, Armor = 1, Blanks = 2, Currency = 42, Keys = 3,
                GunId = 1, ItemId = 21, Ammo = 120, ClipAmmo = 4, ClipCapacity = 6, ActiveItemReady = true };
            // One frame runs one GUI pass, so DrawnFrames rises to 1 and GuiLines holds only that
            // pass's labels.
            World.Frames(1);
            List<string> lines = EngineLoop.GuiLines.ToList();
            Assert.Equal(1, frame.Hud.DrawnFrames);
            Assert.Equal(9, frame.Hud.NativeIcons);
            Assert.Equal(1, frame.Hud.GunId);
            Assert.Equal(21, frame.Hud.ItemId);
            Assert.Contains("Label: 42", lines);
            Assert.Contains("Label: 3", lines);
            Assert.Contains("Label: 120", lines);
            // Clip ammo 4 and clip capacity 6 from the snapshot are drawn together as one label.
            Assert.Contains("Label: 4 / 6", lines);
            Assert.Contains("Label: Ctrl+P · co-op menu", lines);

            // Infinite ammo and infinite keys each show ∞; two values, each drawn twice, give the
            // four ∞ labels counted below.
            frame.State = new WorldSnapshot { Epoch = 1, MaxHealth = 3, Reloading = true, GameOver = true, InfiniteAmmo = true, InfiniteKeys = true, GunId = 1 };
            World.Frames(1);
            lines = EngineLoop.GuiLines.ToList();
            Assert.Contains("Label: RELOADING", lines);
            Assert.Contains("Label: RUN ENDED", lines);
            // Every text is drawn twice, its shadow first.
            Assert.Equal(4, lines.Count(l => l == "Label: ∞"));
            Assert.Equal(2, frame.Hud.DrawnFrames);
            // Disposed before the object is destroyed; one more frame lets the destruction take
            // effect.
            frame.Hud.Dispose();
            Object.Destroy(frame.gameObject);
            World.Frames(1);
        }

        [Fact]
        public void GuestHudDrawsNothingOutsideRepaintAndToleratesUnknownPickups()
        {
            Boot();
            ClientHud hud = new ClientHud();
            // Event.current is set by hand because Draw reads the event type itself; a Layout
            // event must leave DrawnFrames at zero.
            Event.current = new Event { type = EventType.Layout };
            hud.Draw(new WorldSnapshot { GunId = 1 });
            Assert.Equal(0, hud.DrawnFrames);
            Event.current = new Event { type = EventType.Repaint };
            // Ids that match no known pickup still count as a drawn frame and are recorded as
            // given, here 999999.
            hud.Draw(new WorldSnapshot { MaxHealth = 1, GunId = 999999, ItemId = 999998 });
            // Cleared so no later test inherits a fake event.
            Event.current = null;
            Assert.Equal(1, hud.DrawnFrames);
            Assert.Equal(999999, hud.GunId);
            hud.Dispose();
        }

        [Fact]
        public void InventoryAndSecretRoomsAreSentOnlyWhenChangedAndAppliedByPosition()
        {
            Boot();
            RoomHandler room = SecretRoom();
            PlayerController guest = NativeWorld.EnsureGuest(1);
            WorldPresentation presentation = new WorldPresentation();
            List<byte[]> sent = new List<byte[]>();
            // The first capture at 10.0 sends both messages, inventory first and secret rooms
            // second, which the indexes below rely on.
            presentation.Capture(2, 1, 10.0, sent.Add);
            Assert.Equal(2, sent.Count);
            InventoryState inventory = InventoryState.Decode(sent[0]);
            Assert.Equal(2, inventory.Epoch);
            Assert.Equal(guest.inventory.AllGuns.Select(g => g.PickupObjectId), inventory.Guns);
            SecretRoomsState secrets = SecretRoomsState.Decode(sent[1]);
            SecretRoomState entry = secrets.Rooms.Single(r => r.X == room.area.basePosition.x && r.Y == room.area.basePosition.y);
            // Bit 1 follows the room's open state: 0 here while the room is closed, 1 after the
            // host's reveal.
            Assert.Equal(0, entry.Flags & 1);
            // Within 0.25 s nothing is captured; after it, unchanged state is not sent again.
            presentation.Capture(2, 1, 10.1, sent.Add);
            presentation.Capture(2, 1, 10.5, sent.Add);
            Assert.Equal(2, sent.Count);

            // The host's reveal reaches this side: the room opens by its position, its cells stop being secret.
            presentation.Apply(new SecretRoomsState { Epoch = 2, Rooms = { new SecretRoomState { X = entry.X, Y = entry.Y, Flags = 1 | 4 } } });
            Assert.True(room.secretRoomManager.IsOpen);
            Assert.Equal(1, presentation.AppliedSecretRooms);
            // Only the secret-room state changed, so the capture at 11.0 adds exactly one message,
            // making three.
            presentation.Capture(2, 1, 11.0, sent.Add);
            Assert.Equal(3, sent.Count);
            Assert.Equal(1, SecretRoomsState.Decode(sent[2]).Rooms.Single(r => r.X == entry.X && r.Y == entry.Y).Flags & 1);
        }

        [Fact]
        public void SecretRoomStateForARoomThisFloorLacksIsRefused()
        {
            Boot();
            SecretRoom();
            WorldPresentation presentation = new WorldPresentation();
            // A position that matches no room on this floor throws an IOException instead of being
            // skipped.
            Assert.Throws<IOException>(() => presentation.Apply(new SecretRoomsState { Epoch = 2, Rooms = { new SecretRoomState { X = -500, Y = -500, Flags = 1 } } }));
        }

        [Fact]
        public void MirroringGuardsAreAppliedAndLetNativeCodeRunWhileNotMirroring()
        {
            Boot();
            // Each of these native methods must carry a prefix from the plugin's assembly, which
            // is located through the ClientHud type.
            foreach (var target in new[] { AccessTools.Method(typeof(GenericIntroDoer), "TriggerSequence"), AccessTools.Method(typeof(PhysicsEngine), "LateUpdate"),
                AccessTools.Method(typeof(SecretRoomManager), "OpenDoor"), AccessTools.Method(typeof(SecretRoomManager), "HandleDoorBrokenOpen") })
                Assert.Contains(Harmony.GetPatchInfo(target).Prefixes, p => p.PatchMethod.DeclaringType.Assembly == typeof(ClientHud).Assembly);
            // No session runs, so the guards must let the native method through, and the boss
            // intro really starts playing.
            Assert.Null(World.Plugin.Session);
            GenericIntroDoer intro = new GameObject("Boss").AddComponent<GenericIntroDoer>();
            intro.TriggerSequence(GameManager.Instance.PrimaryPlayer);
            Assert.True(intro.IsPlaying);
            Object.Destroy(intro.gameObject);
            World.Frames(1);
        }

        [Fact]
        public void PlaceholderPlayerIsMovedIntoARoom()
        {
            Boot();
            SecretRoom();
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            RoomHandler target = GameManager.Instance.Dungeon.data.rooms.First(r => r != player.CurrentRoom);
            RoomHandler old = player.CurrentRoom;
            // Moving the placeholder makes the target the current, visible room and marks the room
            // it left as visited.
            ClientSimulationGuard.UpdatePlaceholderRoom(player, target);
            Assert.Same(target, player.CurrentRoom);
            Assert.Equal(RoomHandler.VisibilityStatus.CURRENT, target.visibility);
            Assert.True(target.IsCurrentlyVisible);
            if (old != null) Assert.Equal(RoomHandler.VisibilityStatus.VISITED, old.visibility);
            // A null player or a null room changes nothing: the player stays in the target room.
            ClientSimulationGuard.UpdatePlaceholderRoom(null, target);
            ClientSimulationGuard.UpdatePlaceholderRoom(player, null);
            Assert.Same(target, player.CurrentRoom);
        }

        [Fact]
        public void SpritesCreatedAndDestroyedLaterReachTheReplication()
        {
            Boot();
            SpriteReplication replication = new SpriteReplication();
            try
            {
                replication.SuppressLocalSimulation();
                // Taken as a baseline because renderers already in the scene are hidden when
                // suppression starts.
                int hidden = replication.HiddenNativeRenderers;
                GameObject spawned = new GameObject("LateSprite");
                tk2dSprite sprite = spawned.AddComponent<tk2dSprite>();
                // A sprite added after suppression began is hidden at once and counted, without
                // any further call.
                Assert.Equal(hidden + 1, replication.HiddenNativeRenderers);
                Assert.False(sprite.GetComponent<Renderer>().enabled);
                Object.Destroy(spawned);
                World.Frames(1);
                // The count falls back only after a frame, once the destroyed object is really
                // gone.
                Assert.Equal(hidden, replication.HiddenNativeRenderers);
                // A proxy of the guest's own is never captured.
                GameObject proxy = new GameObject("Proxy");
                // The proxy component goes on before the sprite, so when the sprite appears the
                // object is already marked and is not counted.
                proxy.AddComponent<NetworkSpriteProxy>();
                proxy.AddComponent<tk2dSprite>();
                Assert.Equal(hidden, replication.HiddenNativeRenderers);
                Object.Destroy(proxy);
            }
            finally { replication.Dispose(); }
            World.Frames(1);
        }

        [Fact]
        public void DesktopSmokeKeepsASmallBackgroundWindowThroughTheWindowCalls()
        {
            Boot();
            DesktopSmoke smoke = World.Plugin.gameObject.AddComponent<DesktopSmoke>();
            // Adding the component alone must already shrink the screen to 800 by 600 and let the
            // game run in the background.
            Assert.Equal(800, Screen.width);
            Assert.Equal(600, Screen.height);
            Assert.True(Application.runInBackground);
            World.Frames(2);
            // Verification, paused audio and an unlocked cursor are expected only after two frames
            // have run.
            Assert.True(smoke.Verified);
            Assert.True(AudioListener.pause);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Object.Destroy(smoke);
            World.Frames(1);
        }

        [Fact]
        public void MessageIdsMatchTheWire()
        {
            Assert.Equal(11, (byte)DungeonMessage.Equipment);
            Assert.Equal(12, (byte)DungeonMessage.Secrets);
            Assert.Equal(13, (byte)DungeonMessage.SceneEffects);
            byte[] bytes = new SecretRoomsState { Epoch = 1 }.Encode();
            // The first encoded byte is the message id, 12 for secret rooms.
            Assert.Equal((byte)DungeonMessage.Secrets, bytes[0]);
            // Inventory bytes start with 11, so decoding them as secret rooms must throw.
            Assert.Throws<IOException>(() => SecretRoomsState.Decode(new InventoryState { Epoch = 1, Character = 0 }.Encode()));
        }
    }
}
