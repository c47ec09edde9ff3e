// Stand-in for a generated room: its rectangle, visibility, neighbours and exits; WriteRoomData writes its cells into the floor grid.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Dungeonator {
    public class RoomHandler {
        public enum VisibilityStatus { OBSCURED, VISITED, CURRENT, REOBSCURED }
        public enum ActiveEnemyType { All, RoomClear }

        public CellArea area;
        public VisibilityStatus visibility = VisibilityStatus.OBSCURED;
        /// <summary>Whether a player stands in the room now, so that it is drawn.</summary>
        private bool m_currentlyVisible;
        public bool IsCurrentlyVisible { get { return m_currentlyVisible; } }
        internal void SetCurrentlyVisible(bool visible) { m_currentlyVisible = visible; }
        public List<RoomHandler> connectedRooms = new List<RoomHandler>();
        public List<RuntimeExitDefinition> exits = new List<RuntimeExitDefinition>();
        public SecretRoomManager secretRoomManager;
        public bool RevealedOnMap;
        public bool IsSecretRoom;
        /// <summary>The floor's last room, where its boss fights.</summary>
        public bool IsBossRoom;
        public bool HasChest;
        public readonly int index;
        private readonly string roomName;
        /// <summary>Interior wall cells placed by WriteRoomData.</summary>
        public readonly List<IntVector2> pillars = new List<IntVector2>();

        public RoomHandler(int index, string roomName, CellArea area) {
            this.index = index;
            this.roomName = roomName;
            this.area = area;
        }

        public bool IsSealed { get; private set; }
        public bool BossRewardGiven { get; private set; }

        public string GetRoomName() { return roomName; }

        /// <summary>Living enemies whose room is this one; for RoomClear only those already engaged or able to target players.</summary>
        public List<AIActor> GetActiveEnemies(ActiveEnemyType type) {
            List<AIActor> enemies = new List<AIActor>();
            foreach (AIActor actor in UnityEngine.Object.FindObjectsOfType<AIActor>()) {
                if (actor == null || actor.ParentRoom != this || (actor.healthHaver != null && actor.healthHaver.IsDead)) continue;
                if (type == ActiveEnemyType.RoomClear && !actor.HasBeenEngaged && !actor.CanTargetPlayers) continue;
                enemies.Add(actor);
            }
            return enemies;
        }

        /// <summary>Interactables registered with the room (chests, shop items, NPCs placed in it).</summary>
        public readonly List<IPlayerInteractable> interactableObjects = new List<IPlayerInteractable>();

        public void RegisterInteractable(IPlayerInteractable interactable) { if (interactable != null && !interactableObjects.Contains(interactable)) interactableObjects.Add(interactable); }
        public void DeregisterInteractable(IPlayerInteractable interactable) { interactableObjects.Remove(interactable); }

        /// <summary>
        /// The interactable closest to <paramref name="position"/> within <paramref name="maxDistance"/>: the room's
        /// registered ones and any live object in the room's rectangle, except what belongs to <paramref name="player"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IPlayerInteractable GetNearestInteractable(UnityEngine.Vector2 position, float maxDistance, PlayerController player) {
            List<IPlayerInteractable> candidates = new List<IPlayerInteractable>(interactableObjects);
            foreach (UnityEngine.MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<UnityEngine.MonoBehaviour>()) {
                IPlayerInteractable interactable = behaviour as IPlayerInteractable;
                if (interactable == null || candidates.Contains(interactable)) continue;
                UnityEngine.Vector3 at = behaviour.transform.position;
                if (area.Contains(new IntVector2(UnityEngine.Mathf.FloorToInt(at.x), UnityEngine.Mathf.FloorToInt(at.y)))) candidates.Add(interactable);
            }
            IPlayerInteractable nearest = null;
            float best = maxDistance;
            foreach (IPlayerInteractable interactable in candidates) {
                UnityEngine.Component component = interactable as UnityEngine.Component;
                if (!ReferenceEquals(component, null) && (component == null || (player != null && component.transform.IsChildOf(player.transform)))) continue;
                float distance = interactable.GetDistanceToPoint(position);
                if (distance < best) { best = distance; nearest = interactable; }
            }
            return nearest;
        }

        /// <summary>Closes and seals every door on the room's exits; a sealed room keeps players in until it is unsealed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SealRoom() {
            IsSealed = true;
            foreach (RuntimeExitDefinition exit in exits) if (exit.linkedDoor != null) exit.linkedDoor.DoSeal(this);
        }

        public void UnsealRoom() {
            IsSealed = false;
            foreach (RuntimeExitDefinition exit in exits) if (exit.linkedDoor != null) exit.linkedDoor.DoUnseal(this);
        }

        /// <summary>Once per room, when its boss is beaten: the room unseals and is marked rewarded.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleBossClearReward() {
            if (BossRewardGiven) return;
            BossRewardGiven = true;
            UnsealRoom();
        }

        public IntVector2 GetCenterCell() { return new IntVector2(area.basePosition.x + area.dimensions.x / 2, area.basePosition.y + area.dimensions.y / 2); }

        public RuntimeExitDefinition GetExitDefinitionForConnectedRoom(RoomHandler other) {
            foreach (RuntimeExitDefinition exit in exits) if (exit.upstreamRoom == other || exit.downstreamRoom == other) return exit;
            return null;
        }

        /// <summary>
        /// Writes the room into the grid: its rectangle becomes floor owned by this room, then (except in the
        /// entrance) 0 to 2 pillar cells are drawn from the generation random at least two cells inside the edges.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteRoomData(DungeonData data) {
            pillars.Clear();
            for (int x = 0; x < area.dimensions.x; x++) {
                for (int y = 0; y < area.dimensions.y; y++) {
                    CellData cell = data[area.basePosition.x + x, area.basePosition.y + y];
                    cell.type = CellType.FLOOR;
                    cell.parentRoom = this;
                    cell.isSecretRoomCell = IsSecretRoom;
                }
            }
            // The entrance, where players arrive, stays clear.
            int count = index == 0 ? 0 : BraveRandom.GenerationRandomRange(0, 3);
            for (int i = 0; i < count && area.dimensions.x > 6 && area.dimensions.y > 6; i++) {
                IntVector2 cell = new IntVector2(area.basePosition.x + BraveRandom.GenerationRandomRange(2, area.dimensions.x - 2),
                    area.basePosition.y + BraveRandom.GenerationRandomRange(2, area.dimensions.y - 2));
                data[cell].type = CellType.WALL;
                pillars.Add(cell);
            }
        }

        public override string ToString() { return roomName; }
    }

    /// <summary>A corridor between two rooms: the cells on each side and the door that may close it.</summary>
    public class RuntimeExitDefinition {
        public RoomHandler upstreamRoom;
        public RoomHandler downstreamRoom;
        public readonly List<IntVector2> upstreamCells = new List<IntVector2>();
        public readonly List<IntVector2> downstreamCells = new List<IntVector2>();
        public DungeonDoorController linkedDoor;

        public RuntimeExitDefinition(RoomHandler upstream, RoomHandler downstream) { upstreamRoom = upstream; downstreamRoom = downstream; }

        public List<IntVector2> GetCellsForRoom(RoomHandler room) { return room == downstreamRoom ? downstreamCells : upstreamCells; }
        public List<IntVector2> GetCellsForOtherRoom(RoomHandler room) { return room == downstreamRoom ? upstreamCells : downstreamCells; }
        /// <summary>The first corridor cell on the upstream side, where the exit leaves the upstream room.</summary>
        public IntVector2 GetUpstreamBasePosition() { return upstreamCells.Count > 0 ? upstreamCells[0] : upstreamRoom.GetCenterCell(); }
    }
}
