/*
 * Assigns the one-byte prefix values that identify each application message type.
 */
namespace GungeonTogether.Lan {
// Application-layer message prefixes.
public enum DungeonMessage : byte {
    Input = 2,
    Level = 3,
    Ready = 4,
    Snapshot = 5,
    Collection = 6,
    Stop = 7,
    Character = 8
}

}
