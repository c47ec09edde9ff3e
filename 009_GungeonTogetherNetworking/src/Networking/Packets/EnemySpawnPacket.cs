/*
 * Announces an enemy appearing in the world with its id, prefab name, position, rotation, health
 * and room identifier, stamped with world session and epoch. The two strings are length-prefixed,
 * so the payload size varies; with both empty it is 8+4+4+1+8+4+4+1 = 34 bytes.
 */
using System.IO;
using UnityEngine;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;

namespace GungeonTogether.Networking.Packets
{
    public class EnemySpawnPacket : IWorldStampedPacket
    {
        public PacketType Type => PacketType.EnemySpawn;

        public ulong WorldSessionId { get; set; }
        public uint WorldEpoch { get; set; }
        public int EnemyId;
        public string PrefabName;
        public Vector2 Position;
        public float Rotation;
        public float Health;
        public string RoomIdentifier;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(WorldSessionId);
            writer.Write(WorldEpoch);
            writer.Write(EnemyId);
            // Null prefab and room strings are written as empty, so a receiver cannot tell a
            // missing name from an empty one.
            writer.Write(PrefabName ?? string.Empty);
            writer.Write(Position.x);
            writer.Write(Position.y);
            writer.Write(Rotation);
            writer.Write(Health);
            writer.Write(RoomIdentifier ?? string.Empty);
        }

        public void Deserialize(BinaryReader reader)
        {
            // Read in the exact same sequence
            WorldSessionId = reader.ReadUInt64();
            WorldEpoch = reader.ReadUInt32();
            EnemyId = reader.ReadInt32();
            PrefabName = reader.ReadString();
            Position = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            Rotation = reader.ReadSingle();
            Health = reader.ReadSingle();
            RoomIdentifier = reader.ReadString();
        }
    }
}
