/*
 * Keeps the peers' view of the secondary player's inventory and of secret rooms in step. Capture
 * gathers guns, items, synergies and each secret room's renderer state, encodes them, and passes
 * each payload to send only when its bytes changed since the last send. Apply forces open the
 * rooms that a SecretRoomsState marks as open. While the session is mirroring, Harmony prefixes
 * skip the game's own OpenDoor and HandleDoorBrokenOpen, so secret rooms open only through Apply.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
    internal sealed class WorldPresentation
    {
        /// <summary>
        /// False when no plugin instance or session exists, so the prefixes then let the game run
        /// normally.
        /// </summary>
        private static bool Mirroring { get { var session = DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session; return session != null && session.Mirroring; } }
        /// <summary>
        /// Last payloads sent; Reset clears them so the next Capture resends both.
        /// </summary>
        private byte[] lastInventory, lastSecrets;
        /// <summary>
        /// Rooms already revealed by Apply, so map and lighting updates run once per room until
        /// Reset.
        /// </summary>
        private readonly HashSet<Dungeonator.RoomHandler> revealed = new HashSet<Dungeonator.RoomHandler>();
        private double next;
        /// <summary>
        /// Apply sets m_isOpen and reads ceilingCells by reflection, since OpenDoor is blocked
        /// while mirroring.
        /// </summary>
        private static readonly FieldInfo Open = AccessTools.Field(typeof(SecretRoomManager), "m_isOpen");
        private static readonly FieldInfo CeilingCells = AccessTools.Field(typeof(SecretRoomManager), "ceilingCells");

        [HarmonyPatch(typeof(SecretRoomManager), "OpenDoor")]
        private static class NoLocalSecretOpen { private static bool Prefix() { return !Mirroring; } }
        [HarmonyPatch(typeof(SecretRoomManager), "HandleDoorBrokenOpen")]
        private static class NoLocalSecretBreak { private static bool Prefix() { return !Mirroring; } }

        internal int AppliedSecretRooms { get { return revealed.Count; } }
        internal void Reset() { lastInventory = lastSecrets = null; revealed.Clear(); next = 0; }
        internal void Capture(int epoch, int character, double now, System.Action<byte[]> send)
        {
            // Returns early until NetworkTiming.Due reports that the .25 interval tracked in next
            // has passed.
            if (!NetworkTiming.Due(ref next, now, .25)) return;
            var player = GameManager.Instance.SecondaryPlayer; if (player == null) return;
            var inventory = new InventoryState { Epoch = epoch, Character = character };
            if (player.inventory != null) foreach (var gun in player.inventory.AllGuns) if (gun != null) inventory.Guns.Add(gun.PickupObjectId);
            foreach (var item in player.activeItems) if (item != null) inventory.Active.Add(item.PickupObjectId);
            foreach (var item in player.passiveItems) if (item != null) inventory.Passive.Add(item.PickupObjectId);
            inventory.Synergies.AddRange(player.ActiveExtraSynergies);
            var bytes = inventory.Encode();
            if (!StatePayload.Same(bytes, lastInventory)) { send(bytes); lastInventory = bytes; }
            var secrets = new SecretRoomsState { Epoch = epoch };
            // Rooms are keyed by area base position, which Apply uses to find the same room on the
            // other peer.
            foreach (var room in GameManager.Instance.Dungeon.data.rooms)
            {
                var manager = room.secretRoomManager; if (manager == null) continue;
                bool ceiling = manager.ceilingRenderer != null && manager.ceilingRenderer.enabled;
                // Bit 1 marks the room open and is also set when no ceiling shows; bits 2, 4 and 8
                // record whether the ceiling, border and ao renderers are enabled, so an open room
                // showing only its border gives 1|4 = 5.
                secrets.Rooms.Add(new SecretRoomState
                {
                    X = room.area.basePosition.x, Y = room.area.basePosition.y,
                    Flags = (byte)((manager.IsOpen || !ceiling ? 1 : 0) | (ceiling ? 2 : 0)
                        | (manager.borderRenderer != null && manager.borderRenderer.enabled ? 4 : 0)
                        | (manager.aoRenderer != null && manager.aoRenderer.enabled ? 8 : 0))
                });
            }
            bytes = secrets.Encode();
            if (!StatePayload.Same(bytes, lastSecrets)) { send(bytes); lastSecrets = bytes; }
        }
        internal void Apply(SecretRoomsState state)
        {
            var data = GameManager.Instance.Dungeon.data;
            foreach (var item in state.Rooms)
            {
                // Only rooms flagged open are applied; Apply never closes a room.
                if ((item.Flags & 1) == 0) continue;
                Dungeonator.RoomHandler room = null;
                foreach (var candidate in data.rooms)
                    if (candidate.area.basePosition.x == item.X && candidate.area.basePosition.y == item.Y) { room = candidate; break; }
                // An unmatched position aborts the whole apply with an IOException, leaving
                // earlier rooms already applied.
                if (room == null || room.secretRoomManager == null) throw new IOException("Secret-room resources differ between peers.");
                var manager = room.secretRoomManager;
                Open.SetValue(manager, true);
                if (manager.ceilingRenderer != null) manager.ceilingRenderer.enabled = (item.Flags & 2) != 0;
                if (manager.borderRenderer != null) manager.borderRenderer.enabled = (item.Flags & 4) != 0;
                if (manager.aoRenderer != null) manager.aoRenderer.enabled = (item.Flags & 8) != 0;
                // Ceiling cells and the door cells on both sides lose isSecretRoomCell; cells
                // outside the grid are skipped.
                var cells = (List<IntVector2>)CeilingCells.GetValue(manager);
                if (cells != null) foreach (var cell in cells) if (data.CheckInBoundsAndValid(cell)) data[cell].isSecretRoomCell = false;
                foreach (var door in manager.doorObjects)
                {
                    foreach (var cell in door.exitDef.GetCellsForRoom(room)) if (data.CheckInBoundsAndValid(cell)) data[cell].isSecretRoomCell = false;
                    foreach (var cell in door.exitDef.GetCellsForOtherRoom(room)) if (data.CheckInBoundsAndValid(cell)) data[cell].isSecretRoomCell = false;
                    if (door.collider != null && door.collider.colliderObject != null)
                    {
                        var body = door.collider.colliderObject.GetComponent<SpeculativeRigidbody>();
                        if (body != null) body.enabled = false;
                    }
                    door.gameObject.SetActive(false);
                }
                // Map, occlusion and lighting updates happen only the first time a room is
                // applied.
                if (revealed.Add(room))
                {
                    if (room.visibility == Dungeonator.RoomHandler.VisibilityStatus.OBSCURED) room.visibility = Dungeonator.RoomHandler.VisibilityStatus.VISITED;
                    if (Minimap.Instance != null) Minimap.Instance.RevealMinimapRoom(room, true, true, false);
                    if (Pixelator.Instance != null)
                    {
                        // Integer halving: a 9x6 room based at (10,20) centres on (14,23).
                        var center = room.area.basePosition + room.area.dimensions / 2;
                        Pixelator.Instance.ProcessOcclusionChange(center, .3f, room, false);
                        foreach (var door in manager.doorObjects) Pixelator.Instance.ProcessRoomAdditionalExits(door.exitDef.GetUpstreamBasePosition(), door.linkedRoom, false);
                    }
                    ShadowSystem.ForceRoomLightsUpdate(room, .1f);
                }
            }
        }
    }
}
