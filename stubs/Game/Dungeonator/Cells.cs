// Stand-in for the dungeon grid's cell types: a cell's kind, owning room and secret flag, and a room's rectangle.
namespace Dungeonator {
    public enum CellType { WALL = 0, FLOOR = 1, PIT = 2 }

    public class CellData {
        public IntVector2 position;
        public CellType type;
        public RoomHandler parentRoom;
        public bool isSecretRoomCell;
        /// <summary>Set on the corridor cells that join two rooms.</summary>
        public bool isExitCell;

        public CellData(IntVector2 position, CellType type) { this.position = position; this.type = type; }
    }

    public class CellArea {
        public IntVector2 basePosition;
        public IntVector2 dimensions;

        public CellArea(IntVector2 basePosition, IntVector2 dimensions) { this.basePosition = basePosition; this.dimensions = dimensions; }

        public bool Contains(IntVector2 cell) {
            return cell.x >= basePosition.x && cell.y >= basePosition.y && cell.x < basePosition.x + dimensions.x && cell.y < basePosition.y + dimensions.y;
        }

        public UnityEngine.Vector2 Center { get { return new UnityEngine.Vector2(basePosition.x + dimensions.x / 2f, basePosition.y + dimensions.y / 2f); } }
    }

    /// <summary>Set by meta progress: the next floor generated places a chest in its second room, then the flag clears.</summary>
    public class MetaInjectionData {
        public static bool ForceEarlyChest;
    }
}
