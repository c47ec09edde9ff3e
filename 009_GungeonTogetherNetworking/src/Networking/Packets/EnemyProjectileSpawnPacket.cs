/*
 * Describes a new enemy projectile (the firing enemy, bullet name, start point, heading, speed and
 * damage) and packs it after the world session and epoch stamp. The bullet name is the only
 * variable-length part of the record.
 */
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using UnityEngine;

namespace GungeonTogether.Networking.Packets
{
    public class EnemyProjectileSpawnPacket : IWorldStampedPacket
    {
        public PacketType Type => PacketType.EnemyProjectileSpawn;
        public ulong WorldSessionId { get; set; }
        public uint WorldEpoch { get; set; }
        public int ProjectileId;
        public int EnemyId;
        public string BulletName;
        public Vector2 Position;
        public Vector2 Direction;
        public float Speed;
        public float Damage;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(WorldSessionId);
            writer.Write(WorldEpoch);
            writer.Write(ProjectileId);
            writer.Write(EnemyId);
            // A null name is sent as an empty string, so the receiver gets "" rather than null;
            // BinaryWriter writes the string's byte length ahead of its bytes.
            writer.Write(BulletName ?? "");
            writer.Write(Position.x);
            writer.Write(Position.y);
            writer.Write(Direction.x);
            writer.Write(Direction.y);
            writer.Write(Speed);
            writer.Write(Damage);
        }

        public void Deserialize(BinaryReader reader)
        {
            WorldSessionId = reader.ReadUInt64();
            WorldEpoch = reader.ReadUInt32();
            ProjectileId = reader.ReadInt32();
            EnemyId = reader.ReadInt32();
            BulletName = reader.ReadString();
            // C# evaluates arguments left to right, so the first float read becomes x, matching
            // the x-then-y write order.
            Position = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            Direction = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            Speed = reader.ReadSingle();
            Damage = reader.ReadSingle();
        }
    }
}
