/*
 * Reports which player fired a blank and how many blanks remain, stamped with the world session
 * and epoch; Deserialize reads fields in Serialize's order.
 */
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using System.IO;

namespace GungeonTogether.Networking.Packets;

/// <summary>
/// Sent when a player fires a blank. Carries their remaining blank count after the blank.
/// </summary>
public class PlayerBlankUsedPacket : IWorldStampedPacket
{
    public PacketType Type => PacketType.PlayerBlankUsed;
    public ulong WorldSessionId { get; set; }
    public uint WorldEpoch { get; set; }

    public ulong PlayerId;
    public int RemainingBlanks;

    /// <summary>
    /// Fixed 24-byte layout: session ulong 8, epoch uint 4, player ulong 8, remaining blanks int 4.
    /// </summary>
    public void Serialize(BinaryWriter writer)
    {
        writer.Write(WorldSessionId);
        writer.Write(WorldEpoch);
        writer.Write(PlayerId);
        writer.Write(RemainingBlanks);
    }

    public void Deserialize(BinaryReader reader)
    {
        WorldSessionId = reader.ReadUInt64();
        WorldEpoch     = reader.ReadUInt32();
        PlayerId = reader.ReadUInt64();
        RemainingBlanks = reader.ReadInt32();
    }
}
