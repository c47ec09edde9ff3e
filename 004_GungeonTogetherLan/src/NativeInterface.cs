/*
 * Carries presentation state from one side to the other in two halves. The static Capture reads
 * the local UI and dungeon into an EffectsState: nearby world labels, active boss bars, door open
 * flags and revealed map rooms. The instance Apply turns a received state into local label
 * anchors, forced boss bars, a static set of open-door keys and one-time minimap reveals. The
 * static door set is read by collision checks through OpenDoorCollider, so it always reflects the
 * snapshot Apply processed last. While NativeHud.Mirroring is set, Harmony prefixes suppress the
 * boss bar tick, the gunventory unfold and map teleports. Dispose removes the local objects and
 * resets the static state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
    /// <summary>
    /// Host-owned Gungeon presentation state mirrored into a guest client: world labels, boss bars, door states
    /// and minimap reveals.
    /// </summary>
    internal sealed class NativeInterface : IDisposable
    {
        /// <summary>
        /// Reflection handles to private game members: the UI root's live list of label
        /// controllers, each boss bar's cached health fractions, and the minimap routine that draws
        /// a square for an unexplored neighbouring room. Capture and Apply read or invoke them on
        /// every call.
        /// </summary>
        private static readonly FieldInfo NativeLabels = AccessTools.Field(typeof(GameUIRoot), "extantBasicLabels");
        private static readonly FieldInfo BossHealth = AccessTools.Field(typeof(GameUIBossHealthController), "m_cachedPercentHealths");
        private static readonly MethodInfo UnknownExit = AccessTools.Method(typeof(Minimap), "DrawUnknownRoomSquare");
        /// <summary>
        /// Keys of the doors that the last applied snapshot marked open. The set is static so the
        /// static OpenDoorCollider can read it without an instance. Apply rebuilds it on every call
        /// and Dispose empties it.
        /// </summary>
        private static readonly HashSet<long> openDoors = new HashSet<long>();
        /// <summary>
        /// Maps the sender's label instance id to the local anchor transform created for it. texts
        /// holds the text last registered for the same id, so a label is only re-registered when
        /// its text changes.
        /// </summary>
        private readonly Dictionary<int, Transform> labels = new Dictionary<int, Transform>();
        private readonly Dictionary<int, string> texts = new Dictionary<int, string>();
        /// <summary>
        /// Rooms this instance has already revealed, so each room's reveal and its unknown-exit
        /// squares are drawn once rather than on every snapshot.
        /// </summary>
        private readonly HashSet<RoomHandler> revealed = new HashSet<RoomHandler>();
        /// <summary>
        /// The map button state seen on the previous UpdateMapInput call, used to act only when the
        /// button is pressed or released.
        /// </summary>
        private bool mapHeld;

        [HarmonyPatch(typeof(GameUIBossHealthController), "LateUpdate")]
        private static class NativeBossTick
        {
            /// <summary>
            /// While mirroring, skips the boss bar controller's own LateUpdate, so it does not run
            /// its per-frame update over the values Apply pushes with ForceUpdateBossHealth.
            /// </summary>
            private static bool Prefix() { return !NativeHud.Mirroring; }
        }

        [HarmonyPatch(typeof(GameUIRoot), "UnfoldGunventory")]
        private static class LocalMapInventory
        {
            /// <summary>
            /// While mirroring, the game's gunventory unfold does not run at all.
            /// </summary>
            private static bool Prefix() { return !NativeHud.Mirroring; }
        }

        [HarmonyPatch(typeof(MinimapUIController), "AttemptTeleport")]
        private static class HostMapTravel
        {
            /// <summary>
            /// While mirroring, every map teleport attempt reports false and the game's own
            /// handling is skipped. Otherwise the original runs unchanged.
            /// </summary>
            private static bool Prefix(ref bool __result)
            {
                if (!NativeHud.Mirroring)
                    return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Packs the door position in 1/16 units into one long: x in the high 32 bits, y in the low
        /// 32. For example, a door at (10.5, 3.25) gives x 168 and y 52, so the key is 168 &lt;&lt;
        /// 32 | 52. The uint cast stops a negative y from sign-extending over the x bits.
        /// </summary>
        private static long DoorKey(DungeonDoorController door)
        {
            return ((long)Mathf.RoundToInt(door.transform.position.x * 16f) << 32) |
                   (uint)Mathf.RoundToInt(door.transform.position.y * 16f);
        }

        /// <summary>
        /// Door list searched once on the first Capture and reused after that. Dispose sets it back
        /// to null so the next session searches again, and doors destroyed in the meantime show up
        /// as null and are skipped.
        /// </summary>
        private static DungeonDoorController[] hostDoors;

        /// <summary>True when the body belongs to a door that the host last reported as open.</summary>
        internal static bool OpenDoorCollider(SpeculativeRigidbody body)
        {
            // Looks up the door on the body or any of its parents and rebuilds the same key the
            // sender's coordinates produce, so a collider counts as open only if the latest
            // snapshot said so.
            var door = body.GetComponentInParent<DungeonDoorController>();
            return door != null && openDoors.Contains(DoorKey(door));
        }

        internal static bool MapOpen { get { return NativeHud.Mirroring && Minimap.HasInstance && Minimap.Instance.IsFullscreen; } }

        private static GameUIBossHealthController[] Bosses(GameUIRoot root)
        {
            // The fixed order (main, second, side) is the slot number that BossBarState.Slot
            // carries, so Capture and Apply must index the same array order.
            return new[] { root.bossController, root.bossController2, root.bossControllerSide };
        }

        /// <summary>
        /// Appends to state's lists without clearing them, so the caller supplies a fresh state.
        /// Labels are filtered by distance to the guest player passed in.
        /// </summary>
        internal static void Capture(EffectsState state, PlayerController guest)
        {
            var ui = GameUIRoot.Instance;
            if (ui == null)
                return;
            var sources = (List<DefaultLabelController>)NativeLabels.GetValue(ui);
            foreach (var source in sources)
            {
                // Keeps only labels with a live target and text control that LabelVisible allows
                // for owner 1. This includes labels PersonalLoot hid on this screen because owner
                // 0 may not see their target.
                if (source == null || source.targetObject == null || !PersonalLoot.LabelVisible(source, 1) || source.label == null)
                    continue;
                // Compares squared distance against 24 squared, which is 576. For example, a label
                // offset by (20, 15) from the guest is 25 units away, so 625 > 576 and it is
                // skipped.
                if ((source.targetObject.position.XY() - guest.CenterPosition).sqrMagnitude > 24f * 24f)
                    continue;
                var position = source.targetObject.position + source.offset;
                // Null text becomes empty and anything past 2048 characters is cut off, which
                // bounds the size of each label.
                var text = source.label.Text ?? "";
                if (text.Length > 2048)
                    text = text.Substring(0, 2048);
                state.Labels.Add(new WorldLabel { Id = source.GetInstanceID(), X = position.x, Y = position.y, Z = position.z, Text = text });
                // Stops at 64 labels. Which labels make the cut depends on the UI list's order,
                // not on distance.
                if (state.Labels.Count == 64)
                    break;
            }
            var bosses = Bosses(ui);
            for (int slot = 0; slot < bosses.Length; slot++)
            {
                var boss = bosses[slot];
                if (boss == null || !boss.IsActive)
                    continue;
                // Sums the cached fractions while skipping NaN and infinite parts, then clamps to
                // 0..1. For example, 0.4 and 0.3 give 0.7, while 0.8 and 0.6 give 1.4, which is
                // clamped to 1.
                float health = 0f;
                foreach (var part in (List<float>)BossHealth.GetValue(boss))
                    if (!float.IsNaN(part) && !float.IsInfinity(part))
                        health += part;
                state.Bosses.Add(new BossBarState { Slot = (byte)slot, Health = Mathf.Clamp01(health), Name = WorldSnapshot.CleanHudName(boss.bossNameLabel.Text) });
            }
            // Searched lazily here, so doors created after the first Capture of a session are not
            // in the list.
            if (hostDoors == null)
                hostDoors = UnityEngine.Object.FindObjectsOfType<DungeonDoorController>();
            var seenDoors = new HashSet<long>();
            foreach (var door in hostDoors)
            {
                // Doors that round to the same 1/16 position share a key, so only the first one
                // found is sent.
                if (door == null || !seenDoors.Add(DoorKey(door)))
                    continue;
                // Open means the door is open and neither sealed nor locked. The coordinates use
                // the same rounding as DoorKey, so Apply can rebuild identical keys from them.
                state.Doors.Add(new DoorState
                {
                    X = Mathf.RoundToInt(door.transform.position.x * 16f),
                    Y = Mathf.RoundToInt(door.transform.position.y * 16f),
                    Open = door.IsOpen && !door.IsSealed && !door.isLocked,
                });
            }
            // Only rooms that have left the obscured states are sent. Each is identified by its
            // area's base position, which Apply uses to find the matching local room.
            foreach (var room in GameManager.Instance.Dungeon.data.rooms)
                if (room.visibility != RoomHandler.VisibilityStatus.OBSCURED && room.visibility != RoomHandler.VisibilityStatus.REOBSCURED)
                    state.MapRooms.Add(new MapRoomState { X = room.area.basePosition.x, Y = room.area.basePosition.y, Visibility = (byte)room.visibility });
        }

        /// <summary>
        /// Applies a received snapshot. It diffs labels by sender id, sets or hides each boss slot,
        /// rebuilds the open-door set, and reveals map rooms not yet revealed by this instance.
        /// </summary>
        internal void Apply(EffectsState state)
        {
            var ui = GameUIRoot.Instance;
            if (ui == null)
                return;
            var seen = new HashSet<int>();
            foreach (var item in state.Labels)
            {
                seen.Add(item.Id);
                Transform anchor;
                // First sighting of an id creates an empty anchor object tagged with
                // NetworkPresentationAsset. The UI root then attaches its label to this anchor.
                if (!labels.TryGetValue(item.Id, out anchor))
                {
                    var go = new GameObject("GT_WorldLabel");
                    go.AddComponent<NetworkPresentationAsset>();
                    anchor = go.transform;
                    labels.Add(item.Id, anchor);
                }
                // Position follows every snapshot, while the label itself is rebuilt only when the
                // text differs from what was last registered.
                anchor.position = new Vector3(item.X, item.Y, item.Z);
                string old;
                if (!texts.TryGetValue(item.Id, out old) || old != item.Text)
                {
                    // Deregisters before registering so one anchor never carries two labels. The
                    // new label processes markup and does not colourize symbols.
                    ui.DeregisterDefaultLabel(anchor);
                    var controller = ui.RegisterDefaultLabel(anchor, Vector3.zero, item.Text).GetComponent<DefaultLabelController>();
                    controller.label.ProcessMarkup = true;
                    controller.label.ColorizeSymbols = false;
                    texts[item.Id] = item.Text;
                }
            }
            // Ids are gathered first because removing from the dictionary while enumerating its
            // keys would throw.
            var removedLabels = new List<int>();
            foreach (var id in labels.Keys)
                if (!seen.Contains(id))
                    removedLabels.Add(id);
            foreach (var id in removedLabels)
            {
                // The anchor may already have been destroyed, in which case it compares as null.
                // Its entries are dropped from both dictionaries either way.
                if (labels[id] != null)
                {
                    ui.DeregisterDefaultLabel(labels[id]);
                    UnityEngine.Object.Destroy(labels[id].gameObject);
                }
                labels.Remove(id);
                texts.Remove(id);
            }
            var bosses = Bosses(ui);
            for (int i = 0; i < bosses.Length; i++)
            {
                if (bosses[i] == null)
                    continue;
                // A slot with no entry, or with zero health, hides that bar if it is active. A
                // positive value forces the bar to that fraction with the sent name.
                var bar = state.Bosses.Find(b => b.Slot == i);
                if (bar != null && bar.Health > 0f)
                    bosses[i].ForceUpdateBossHealth(bar.Health, 1f, bar.Name);
                else if (bosses[i].IsActive)
                    bosses[i].DisableBossHealth();
            }
            // Cleared and refilled on every Apply, so a door that has closed since the last
            // snapshot stops passing collision checks at once.
            openDoors.Clear();
            foreach (var door in state.Doors)
                if (door.Open)
                    openDoors.Add(((long)door.X << 32) | (uint)door.Y);
            // Each sent room is matched to a local room by base position. The first match ends the
            // inner search, and a room already in revealed ends it without drawing anything again.
            if (Minimap.HasInstance)
                foreach (var mapRoom in state.MapRooms)
                    foreach (var room in GameManager.Instance.Dungeon.data.rooms)
                    {
                        if (room.area.basePosition.x != mapRoom.X || room.area.basePosition.y != mapRoom.Y)
                            continue;
                        if (!revealed.Add(room))
                            break;
                        // The last argument is true only when the sender marked the room as the
                        // current one.
                        Minimap.Instance.RevealMinimapRoom(room, true, true, mapRoom.Visibility == (byte)RoomHandler.VisibilityStatus.CURRENT);
                        // Neighbours that are not secret and not yet on the map get an unknown
                        // square. It is drawn as locked when the exit's linked door is locked.
                        foreach (var connected in room.connectedRooms)
                        {
                            if (connected == null || connected.IsSecretRoom || connected.RevealedOnMap)
                                continue;
                            var exit = room.GetExitDefinitionForConnectedRoom(connected);
                            bool locked = exit != null && exit.linkedDoor != null && exit.linkedDoor.isLocked;
                            UnknownExit.Invoke(Minimap.Instance, new object[] { room, connected, true, -1, locked });
                        }
                        break;
                    }
        }

        /// <summary>Keeps player markers on the mirrored minimap current and follows the local map button.</summary>
        internal void Update()
        {
            // Does nothing unless mirroring with a minimap present. It pushes every player's exact
            // centre onto the map each frame, then reads player 0's map button.
            if (!NativeHud.Mirroring || !Minimap.HasInstance)
                return;
            var minimap = Minimap.Instance;
            foreach (var player in GameManager.Instance.AllPlayers)
                if (player != null)
                    minimap.UpdatePlayerPositionExact(player.CenterPosition, player, false);
            // A missing input instance passes null actions, which UpdateMapInput treats as the
            // button not being held.
            var input = BraveInput.GetInstanceForPlayer(0);
            UpdateMapInput(input == null ? null : input.ActiveActions, Application.isFocused);
        }

        internal void UpdateMapInput(GungeonActions actions, bool focused)
        {
            if (!Minimap.HasInstance)
                return;
            var minimap = Minimap.Instance;
            // The button only counts as held while the window has focus, the inventory book is
            // closed and no conversation bar is showing.
            bool held = focused && actions != null && actions.MapAction.IsPressed &&
                        !InventoryBook.BookOpen && !GameUIRoot.Instance.DisplayingConversationBar;
            // Acts only on transitions: pressing opens the fullscreen map and releasing closes it,
            // so the map stays open just while the button is held.
            if (held && !mapHeld)
                minimap.ToggleMinimap(true, true);
            else if (!held && mapHeld)
                minimap.ToggleMinimap(false, false);
            mapHeld = held;
        }

        /// <summary>
        /// Also clears the static door state, so a later session starts without stale open doors or
        /// a stale door list, and hides the boss bars, which on the guest have no boss of their own.
        /// </summary>
        public void Dispose()
        {
            // Closes a fullscreen map left open by UpdateMapInput before the rest of the teardown.
            if (Minimap.HasInstance && Minimap.Instance.IsFullscreen)
                Minimap.Instance.ToggleMinimap(false, false);
            if (GameUIRoot.Instance != null)
                foreach (var boss in Bosses(GameUIRoot.Instance))
                    if (boss != null && boss.IsActive)
                        boss.DisableBossHealth();
            // Deregisters each surviving label anchor from the UI root, when there is one, and
            // destroys the anchor objects.
            foreach (var anchor in labels.Values)
                if (anchor != null)
                {
                    if (GameUIRoot.Instance != null)
                        GameUIRoot.Instance.DeregisterDefaultLabel(anchor);
                    UnityEngine.Object.Destroy(anchor.gameObject);
                }
            labels.Clear();
            texts.Clear();
            revealed.Clear();
            mapHeld = false;
            hostDoors = null;
            openDoors.Clear();
        }
    }
}
