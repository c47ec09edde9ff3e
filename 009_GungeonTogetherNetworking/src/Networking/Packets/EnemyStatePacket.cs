/*
 * Snapshots one enemy's live state behind the world session and epoch stamp: position, rotation,
 * health, AI state number, velocity, sprite id and horizontal flip. All fields have fixed widths,
 * giving a 49-byte payload: 16 for session, epoch and id, 8 position, 4 rotation, 4 health, 4 AI
 * state, 8 velocity, 4 sprite id, 1 flip flag.
 */
using System.IO;
using UnityEngine;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;

namespace GungeonTogether.Networking.Packets
{
    public class EnemyStatePacket : IWorldStampedPacket
    {
        public PacketType Type => PacketType.EnemyState;

        public ulong WorldSessionId { get; set; }
        public uint WorldEpoch { get; set; }
        public int EnemyId;
        public Vector2 Position;
        public float Rotation;
        public float Health;
        /// <summary>
        /// Sent as a plain int; neither method checks its range.
        /// </summary>
        public int AIState;
        public Vector2 Velocity;
        public int SpriteId;
        public bool FlipX;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(WorldSessionId);
            writer.Write(WorldEpoch);
            writer.Write(EnemyId);
            writer.Write(Position.x);
            writer.Write(Position.y);
            writer.Write(Rotation);
            writer.Write(Health);
            writer.Write(AIState);
            writer.Write(Velocity.x);
            writer.Write(Velocity.y);
            writer.Write(SpriteId);
            // BinaryWriter stores a bool as one byte, and ReadBoolean reads any nonzero byte back
            // as true.
            writer.Write(FlipX);
        }

        public void Deserialize(BinaryReader reader)
        {
            WorldSessionId = reader.ReadUInt64();
            WorldEpoch = reader.ReadUInt32();
            EnemyId = reader.ReadInt32();
            Position = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            Rotation = reader.ReadSingle();
            Health = reader.ReadSingle();
            AIState = reader.ReadInt32();
            Velocity = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            SpriteId = reader.ReadInt32();
            FlipX = reader.ReadBoolean();
        }
    }
}
