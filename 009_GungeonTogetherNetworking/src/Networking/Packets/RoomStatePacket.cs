/*
 * Carries a room's identifier and sealed flag, stamped with world session and epoch, written and
 * read in one fixed field order.
 */
namespace GungeonTogether.Networking.Packets;

using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using System.IO;

// Sent when a room's dynamic state changes (e.g. becomes sealed/unsealed).
public class RoomStatePacket : IWorldStampedPacket
{
    public string RoomIdentifier;
    public bool IsSealed;
    public PacketType Type => PacketType.RoomState;
    public ulong WorldSessionId { get; set; }
    public uint WorldEpoch { get; set; }

    public void Serialize(BinaryWriter writer)
    {
        writer.Write(WorldSessionId);
        writer.Write(WorldEpoch);
        // A null identifier is sent as an empty string, so receivers get "" and never null.
        writer.Write(RoomIdentifier ?? "");
        // BinaryWriter stores the bool as one byte.
        writer.Write(IsSealed);
    }

    public void Deserialize(BinaryReader reader)
    {
        WorldSessionId = reader.ReadUInt64();
        WorldEpoch      = reader.ReadUInt32();
        RoomIdentifier = reader.ReadString();
        IsSealed = reader.ReadBoolean();
    }
}
