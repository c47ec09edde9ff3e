// Stand-in for the generated floor's data: a Width x Height grid of cells (cellData[x][y]) and its rooms.
using System.Collections.Generic;

namespace Dungeonator {
    public class DungeonData {
        public CellData[][] cellData;
        public List<RoomHandler> rooms = new List<RoomHandler>();
        public RoomHandler Entrance;
        public RoomHandler Exit;

        public DungeonData(int width, int height) {
            cellData = new CellData[width][];
            for (int x = 0; x < width; x++) {
                cellData[x] = new CellData[height];
                for (int y = 0; y < height; y++) cellData[x][y] = new CellData(new IntVector2(x, y), CellType.WALL);
            }
        }

        public int Width { get { return cellData.Length; } }
        public int Height { get { return cellData.Length == 0 ? 0 : cellData[0].Length; } }

        public CellData this[IntVector2 cell] { get { return cellData[cell.x][cell.y]; } set { cellData[cell.x][cell.y] = value; } }
        public CellData this[int x, int y] { get { return cellData[x][y]; } set { cellData[x][y] = value; } }

        public bool CheckInBounds(IntVector2 cell) { return cell.x >= 0 && cell.y >= 0 && cell.x < Width && cell.y < Height; }
        public bool CheckInBoundsAndValid(IntVector2 cell) { return CheckInBounds(cell) && cellData[cell.x][cell.y] != null; }
        public bool CheckInBoundsAndValid(int x, int y) { return CheckInBoundsAndValid(new IntVector2(x, y)); }

        /// <summary>The room owning the cell, or the room whose rectangle holds it, or null.</summary>
        public RoomHandler GetAbsoluteRoomFromPosition(IntVector2 cell) {
            if (CheckInBoundsAndValid(cell) && this[cell].parentRoom != null) return this[cell].parentRoom;
            foreach (RoomHandler room in rooms) if (room.area.Contains(cell)) return room;
            return null;
        }

        public RoomHandler GetRoomFromPosition(IntVector2 cell) { return CheckInBoundsAndValid(cell) ? this[cell].parentRoom : null; }
    }
}
