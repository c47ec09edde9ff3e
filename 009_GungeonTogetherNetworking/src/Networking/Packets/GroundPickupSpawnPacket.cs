/*
 * Reports a pickup on the ground with world object id, pickup id, pickup key, position and a
 * presence flag. As a transactional packet, its header is the world session id, epoch and an
 * 8-byte transaction id, in that order, ahead of the pickup fields.
 */
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using UnityEngine;

namespace GungeonTogether.Networking.Packets
{
    public class GroundPickupSpawnPacket : ITransactionalWorldPacket
    {
        public PacketType Type => PacketType.GroundPickupSpawn;
        public ulong WorldSessionId { get; set; }
        public uint WorldEpoch { get; set; }
        public ulong TransactionId { get; set; }

        public int WorldObjectId;
        public int PickupId;
        public string PickupKey;
        public Vector2 Position;
        /// <summary>
        /// Defaults to true, so a packet built without setting it is sent as present; Deserialize
        /// always overwrites it with the received byte.
        /// </summary>
        public bool Present = true;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(WorldSessionId);
            writer.Write(WorldEpoch);
            writer.Write(TransactionId);
            writer.Write(WorldObjectId);
            writer.Write(PickupId);
            writer.Write(PickupKey ?? "");
            writer.Write(Position.x);
            writer.Write(Position.y);
            writer.Write(Present);
        }

        public void Deserialize(BinaryReader reader)
        {
            WorldSessionId = reader.ReadUInt64();
            WorldEpoch = reader.ReadUInt32();
            TransactionId = reader.ReadUInt64();
            WorldObjectId = reader.ReadInt32();
            PickupId = reader.ReadInt32();
            PickupKey = reader.ReadString();
            Position = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            Present = reader.ReadBoolean();
        }
    }
}
