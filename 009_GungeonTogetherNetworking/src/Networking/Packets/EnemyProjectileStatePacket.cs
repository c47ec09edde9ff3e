/*
 * Updates one enemy projectile's position, heading and speed, keyed by projectile id and stamped
 * with the world session and epoch. Every field has a fixed width, so the payload is always 36
 * bytes: 8 session, 4 epoch, 4 id, 8 position, 8 direction, 4 speed.
 */
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using UnityEngine;

namespace GungeonTogether.Networking.Packets
{
    public class EnemyProjectileStatePacket : IWorldStampedPacket
    {
        public PacketType Type => PacketType.EnemyProjectileState;
        public ulong WorldSessionId { get; set; }
        public uint WorldEpoch { get; set; }
        public int ProjectileId;
        public Vector2 Position;
        public Vector2 Direction;
        public float Speed;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(WorldSessionId);
            writer.Write(WorldEpoch);
            writer.Write(ProjectileId);
            writer.Write(Position.x);
            writer.Write(Position.y);
            writer.Write(Direction.x);
            writer.Write(Direction.y);
            writer.Write(Speed);
        }

        /// <summary>
        /// Position and direction come back as x-then-y float pairs, the order Serialize wrote
        /// them.
        /// </summary>
        public void Deserialize(BinaryReader reader)
        {
            WorldSessionId = reader.ReadUInt64();
            WorldEpoch = reader.ReadUInt32();
            ProjectileId = reader.ReadInt32();
            Position = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            Direction = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            Speed = reader.ReadSingle();
        }
    }
}
