/*
 * Carries a breakable object's type name and world position, stamped with session, epoch and
 * transaction ID; both methods use one field order.
 */
namespace GungeonTogether.Networking.Packets;

using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using System.IO;
using UnityEngine;

// Sent when a breakable object is destroyed on the host.
public class BreakableStatePacket : ITransactionalWorldPacket
{
    public string ObjectType;
    public Vector2 Position;  // World position
    public PacketType Type => PacketType.BreakableState;
    public ulong WorldSessionId { get; set; }
    public uint WorldEpoch { get; set; }
    public ulong TransactionId { get; set; }

    public void Serialize(BinaryWriter writer)
    {
        writer.Write(WorldSessionId);
        writer.Write(WorldEpoch);
        writer.Write(TransactionId);
        // A null ObjectType is sent as an empty string, so receivers get "" instead of null.
        writer.Write(ObjectType ?? "");
        writer.Write(Position.x);
        writer.Write(Position.y);
    }

    public void Deserialize(BinaryReader reader)
    {
        WorldSessionId = reader.ReadUInt64();
        WorldEpoch     = reader.ReadUInt32();
        TransactionId  = reader.ReadUInt64();
        ObjectType = reader.ReadString();
        // Arguments evaluate left to right, so x is read before y, matching the write order.
        Position = new Vector2(reader.ReadSingle(), reader.ReadSingle());
    }
}
