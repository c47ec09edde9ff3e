using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using System.IO;

namespace GungeonTogether.Networking.Packets;

/// <summary>
/// Sent when a player uses an active item.
/// </summary>
public class PlayerItemUsedPacket : IWorldStampedPacket
{
    public PacketType Type => PacketType.PlayerItemUsed;
    public ulong WorldSessionId { get; set; }
    public uint WorldEpoch { get; set; }

    public ulong PlayerId;

    /// <summary>PickupObjectId of the item used.</summary>
    public int PickupId;

    /// <summary>String name of the item pickup.</summary>
    public string PickupKey;

    public void Serialize(BinaryWriter writer)
    {
        // Order must mirror Deserialize: world stamp, then player, pickup ID and pickup key.
        writer.Write(WorldSessionId);
        writer.Write(WorldEpoch);
        writer.Write(PlayerId);
        writer.Write(PickupId);
        // A null PickupKey is sent as an empty string, so the receiver gets an empty string, never
        // null.
        writer.Write(PickupKey ?? "");
    }

    public void Deserialize(BinaryReader reader)
    {
        WorldSessionId = reader.ReadUInt64();
        WorldEpoch     = reader.ReadUInt32();
        PlayerId = reader.ReadUInt64();
        PickupId = reader.ReadInt32();
        PickupKey = reader.ReadString();
    }
}
