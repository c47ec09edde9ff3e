/*
 * One-byte message kind codes, numbered 2 through 8 with no gaps.
 */
namespace GungeonTogether.Lan
{
    public enum DungeonMessage : byte
    {
        Input    = 2,
        Level    = 3,
        Ready    = 4,
        Snapshot = 5,
        Collection = 6,
        Stop     = 7,
        Character = 8,
    }
}
