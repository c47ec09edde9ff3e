/*
 * Records a player using an interactable object. It carries a type string and a position but no
 * object id, after the session, epoch and transaction id header.
 */
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using UnityEngine;

namespace GungeonTogether.Networking.Packets
{
    public class InteractableUsedPacket : ITransactionalWorldPacket
    {
        public PacketType Type => PacketType.InteractableUsed;
        public ulong WorldSessionId { get; set; }
        public uint WorldEpoch { get; set; }
        public ulong TransactionId { get; set; }

        public ulong PlayerId;
        public string ObjectType;
        public Vector2 Position;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(WorldSessionId);
            writer.Write(WorldEpoch);
            writer.Write(TransactionId);
            writer.Write(PlayerId);
            // The object type is the only variable-length field; a null type goes out as an empty
            // string.
            writer.Write(ObjectType ?? "");
            writer.Write(Position.x);
            writer.Write(Position.y);
        }

        public void Deserialize(BinaryReader reader)
        {
            WorldSessionId = reader.ReadUInt64();
            WorldEpoch = reader.ReadUInt32();
            TransactionId = reader.ReadUInt64();
            PlayerId = reader.ReadUInt64();
            ObjectType = reader.ReadString();
            Position = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        }
    }
}
