/*
 * Declares the byte-sized message kinds used by the LAN dungeon session.
 */
namespace GungeonTogether.Lan
{
    public enum DungeonMessage : byte { Input = 2, Level = 3, Ready = 4, Snapshot = 5, Collection = 6, Stop = 7, Character = 8 }
}
