/*
 * Announces a player taking a pickup: player id, pickup id and key, position and world object id,
 * after the session, epoch and transaction id header. Unlike the ground-pickup packet, the world
 * object id is written last, so the two layouts cannot be read with each other's code.
 */
using System.IO;

using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using UnityEngine;

namespace GungeonTogether.Networking.Packets
{
    public class ItemPickupPacket : ITransactionalWorldPacket
    {
        public PacketType Type => PacketType.ItemPickup;
        public ulong WorldSessionId { get; set; }
        public uint WorldEpoch { get; set; }
        public ulong TransactionId { get; set; }

        public ulong PlayerId;
        public int PickupId;
        public string PickupKey;
        public Vector2 Position;
        public int WorldObjectId;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(WorldSessionId);
            writer.Write(WorldEpoch);
            writer.Write(TransactionId);
            writer.Write(PlayerId);
            writer.Write(PickupId);
            // Null keys become empty strings; with an empty key the payload is 8+4+8+8+4+1+8+4 =
            // 45 bytes.
            writer.Write(PickupKey ?? "");
            writer.Write(Position.x);
            writer.Write(Position.y);
            writer.Write(WorldObjectId);
        }

        public void Deserialize(BinaryReader reader)
        {
            WorldSessionId = reader.ReadUInt64();
            WorldEpoch = reader.ReadUInt32();
            TransactionId = reader.ReadUInt64();
            PlayerId = reader.ReadUInt64();
            PickupId = reader.ReadInt32();
            PickupKey = reader.ReadString();
            Position = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            WorldObjectId = reader.ReadInt32();
        }
    }
}
