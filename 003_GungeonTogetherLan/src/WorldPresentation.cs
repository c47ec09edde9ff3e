using System;
using System.Collections.Generic;
using GungeonTogether;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
    /// <summary>
    /// Shared inventory and durable dungeon presentation.  Inventory is sampled live;
    /// secret rooms snapshot Open and indexed renderers together while revealing
    /// locally.  Native reveal removes the room's exits and marks its cells as
    /// secret, which changes generated-floor render queues on both peers.
    /// </summary>
    internal sealed class WorldPresentation
    {
        /// <summary>
        /// This is false whenever the plugin instance or its session is absent, so the patches
        /// below then let local secret-room opening run as normal.
        /// </summary>
        private static bool Mirroring
        {
            get
            {
                DungeonSession session = DungeonPlugin.Instance == null
                    ? null : DungeonPlugin.Instance.Session;
                return session != null && session.Mirroring;
            }
        }

        // A room can be rebroadcast repeatedly when another secret opens beside
        // it.  Board reveal is a monotonic world predicate: write the persisted
        // reveal bit once, refresh minimap visibility once, and never queue a
        // second pixelator/shadow rebuild for an already-revealed room.
        private readonly HashSet<Dungeonator.RoomHandler> revealed =
            new HashSet<Dungeonator.RoomHandler>();
        private byte[] lastInventory;
        private byte[] lastSecrets;
        private double next;

        internal int AppliedSecretRooms { get { return revealed.Count; } }

        private static readonly System.Reflection.FieldInfo Open =
            AccessTools.Field(typeof(SecretRoomManager), "m_isOpen");
        private static readonly System.Reflection.FieldInfo CeilingCells =
            AccessTools.Field(typeof(SecretRoomManager), "ceilingCells");

        internal void Reset() { lastInventory = lastSecrets = null; revealed.Clear(); next = 0d; }

        /// <summary>
        /// Capture runs at most every 0.25 seconds of the given clock and sends a payload only when
        /// its bytes differ from the last one sent, so a steady state costs nothing on the wire.
        /// </summary>
        internal void Capture(int epoch, int character, double now, Action<byte[]> send)
        {
            if (!NetworkTiming.Due(ref next, now, 0.25)) return;
            PlayerController guest = GameManager.Instance.SecondaryPlayer;
            if (guest == null) return;

            // The inventory is read from the second player, and a player with no inventory still
            // sends its active items, passive items and synergies.
            InventoryState inventory = new InventoryState { Epoch = epoch, Character = character };
            if (guest.inventory != null)
                foreach (Gun gun in guest.inventory.AllGuns)
                    if (gun != null) inventory.Guns.Add(gun.PickupObjectId);
            foreach (PlayerItem item in guest.activeItems)
                if (item != null) inventory.Active.Add(item.PickupObjectId);
            foreach (PassiveItem item in guest.passiveItems)
                if (item != null) inventory.Passive.Add(item.PickupObjectId);
            inventory.Synergies.AddRange(guest.ActiveExtraSynergies);
            byte[] payload = inventory.Encode();
            if (!StatePayload.Same(payload, lastInventory)) { send(payload); lastInventory = payload; }

            SecretRoomsState rooms = new SecretRoomsState { Epoch = epoch };
            foreach (Dungeonator.RoomHandler room in GameManager.Instance.Dungeon.data.rooms)
            {
                SecretRoomManager manager = room.secretRoomManager;
                if (manager == null) continue;
                bool ceiling = manager.ceilingRenderer != null && manager.ceilingRenderer.enabled;
                // Bit 1 is set when the manager reports open or the ceiling is hidden, bit 2 when
                // the ceiling renders, bit 4 for the border and bit 8 for ambient occlusion. An
                // open room with only the border showing encodes as 1 | 4 = 5.
                byte flags = (byte)((manager.IsOpen || !ceiling ? 1 : 0)
                           | (ceiling ? 2 : 0)
                           | (manager.borderRenderer != null && manager.borderRenderer.enabled ? 4 : 0)
                           | (manager.aoRenderer != null && manager.aoRenderer.enabled ? 8 : 0));
                // Rooms are keyed by their base position, so the receiving peer must have
                // generated the same floor layout for its lookup to succeed.
                rooms.Rooms.Add(new SecretRoomState {
                    X = room.area.basePosition.x, Y = room.area.basePosition.y, Flags = flags });
            }
            payload = rooms.Encode();
            if (!StatePayload.Same(payload, lastSecrets)) { send(payload); lastSecrets = payload; }
        }

        /// <summary>
        /// Only entries with bit 1 set are applied, and a closed flag never re-closes a room.
        /// Renderer flags, cells and doors are written on every call, while the once-only work
        /// further down is guarded by the revealed set.
        /// </summary>
        internal void Apply(SecretRoomsState state)
        {
            Dungeonator.DungeonData data = GameManager.Instance.Dungeon.data;
            foreach (SecretRoomState wanted in state.Rooms)
            {
                if ((wanted.Flags & 1) == 0) continue;
                Dungeonator.RoomHandler room = null;
                foreach (Dungeonator.RoomHandler candidate in data.rooms)
                    if (candidate.area.basePosition.x == wanted.X
                     && candidate.area.basePosition.y == wanted.Y) { room = candidate; break; }
                // When no room exists at the sent position, the floors differ between peers, and
                // the whole apply stops with an exception instead of skipping the entry.
                if (room == null || room.secretRoomManager == null)
                    throw new System.IO.IOException("Secret-room resources differ between peers.");
                SecretRoomManager manager = room.secretRoomManager;
                // The private open field is set by reflection because the native open paths are
                // blocked while mirroring.
                Open.SetValue(manager, true);
                if (manager.ceilingRenderer != null)
                    manager.ceilingRenderer.enabled = (wanted.Flags & 2) != 0;
                if (manager.borderRenderer != null)
                    manager.borderRenderer.enabled = (wanted.Flags & 4) != 0;
                if (manager.aoRenderer != null)
                    manager.aoRenderer.enabled = (wanted.Flags & 8) != 0;
                // Native HandleDoorBrokenOpen calls ceilingRenderer.sprite.ForceBuild()
                // before changing static-batch flags.  Carrying that value straight
                // across rewrites managed renderer meshes on a peer whose
                // generated secret-room materials are not in the +1 pixel
                // globalTexelSize mode.  The authoritative flags above already
                // replicate the complete post-open visual predicate.

                List<IntVector2> cells = (List<IntVector2>)CeilingCells.GetValue(manager);
                // The ceiling cells and both sides of every door exit stop counting as secret, so
                // the generated floor renders those cells with their non-secret queues.
                if (cells != null)
                    foreach (IntVector2 cell in cells)
                        if (data.CheckInBoundsAndValid(cell)) data[cell].isSecretRoomCell = false;
                foreach (SecretRoomDoorBeer door in manager.doorObjects)
                {
                    foreach (IntVector2 cell in door.exitDef.GetCellsForRoom(room))
                        if (data.CheckInBoundsAndValid(cell)) data[cell].isSecretRoomCell = false;
                    foreach (IntVector2 cell in door.exitDef.GetCellsForOtherRoom(room))
                        if (data.CheckInBoundsAndValid(cell)) data[cell].isSecretRoomCell = false;
                    if (door.collider != null && door.collider.colliderObject != null)
                    {
                        SpeculativeRigidbody body = door.collider.colliderObject
                            .GetComponent<SpeculativeRigidbody>();
                        if (body != null) body.enabled = false;
                    }
                    door.gameObject.SetActive(false);
                }

                // HashSet.Add returns false for a room already revealed, which skips the minimap,
                // occlusion and light refresh on rebroadcasts.
                if (!revealed.Add(room)) continue;
                if (room.visibility == Dungeonator.RoomHandler.VisibilityStatus.OBSCURED)
                    room.visibility = Dungeonator.RoomHandler.VisibilityStatus.VISITED;
                // Native SecretRoomManager.HandleDoorBrokenOpen marks minimap
                // visibility from the opening client.  Carry the same board
                // predicate, but do not repeat the local-only native board
                // pulse for every late secret reveal.
                if (Minimap.Instance != null)
                    Minimap.Instance.RevealMinimapRoom(room,
                        true, // onlyIfPreviouslyMappedByPlayer
                        true, // useCompleteLocalReveal
                        false); // pulseMinimapConditionally
                if (Pixelator.Instance != null)
                {
                    // Native ProcessRoomAmbientTempExits passes the room's
                    // center position to ProcessOcclusionChange with a fixed
                    // 0.3f radius.  Secret rooms normally expose exactly one
                    // upstream exit.  Replicate that door occluder and then
                    // rebuild the already-revealed room so its renderers use
                    // the final render-queue state.
                    IntVector2 center = room.area.basePosition
                        + room.area.dimensions / 2;
                    Pixelator.Instance.ProcessOcclusionChange(center, 0.3f, room, false);
                    foreach (SecretRoomDoorBeer door in manager.doorObjects)
                        Pixelator.Instance.ProcessRoomAdditionalExits(
                            door.exitDef.GetUpstreamBasePosition(),
                            door.linkedRoom,
                            false);
                }
                ShadowSystem.ForceRoomLightsUpdate(room, 0.1f);
            }
        }

        /// <summary>
        /// While mirroring, both native open paths are skipped, so secret rooms open on this peer
        /// only through Apply.
        /// </summary>
        [HarmonyPatch(typeof(SecretRoomManager), "OpenDoor")]
        private static class NoLocalSecretOpen
        {
            private static bool Prefix() { return !Mirroring; }
        }
        [HarmonyPatch(typeof(SecretRoomManager), "HandleDoorBrokenOpen")]
        private static class NoLocalSecretBreak
        {
            private static bool Prefix() { return !Mirroring; }
        }
    }
}
