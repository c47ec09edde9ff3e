/*
 * Names each kind of dungeon message with a one-byte value.
 */
namespace GungeonTogether.Lan
{
    public enum DungeonMessage : byte
    {
        /// <summary>
        /// Numbering starts at 2, so values 0 and 1 belong to no member here.
        /// </summary>
        Input = 2,
        Level = 3,
        Ready = 4,
        Snapshot = 5,
        Collection = 6,
        Stop = 7,
        Character = 8,
        Audio = 9,
        Motion = 10,
        Equipment = 11,
        Secrets = 12,
        SceneEffects = 13,
        Rules = 14,
    }
}
