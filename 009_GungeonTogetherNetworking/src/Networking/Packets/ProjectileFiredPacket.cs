/*
 * Announces a shot fired by a player: gun id and key, projectile name, start position, direction,
 * speed and damage, stamped with world session and epoch. The layout matches the beam packet
 * through the direction, then ends with speed and damage instead of a modifier and flag, so
 * neither packet's reader can parse the other.
 */
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using UnityEngine;

namespace GungeonTogether.Networking.Packets
{
    public class ProjectileFiredPacket : IWorldStampedPacket
    {
        public PacketType Type => PacketType.ProjectileFired;
        public ulong WorldSessionId { get; set; }
        public uint WorldEpoch { get; set; }
        public ulong PlayerId;
        public int GunId;
        public string GunKey;
        public string ProjectileName;
        public Vector2 Position;
        public Vector2 Direction;
        public float Speed;
        public float Damage;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(WorldSessionId);
            writer.Write(WorldEpoch);
            writer.Write(PlayerId);
            writer.Write(GunId);
            // Both strings are length-prefixed, with null written as empty; when both are empty
            // the payload is 8+4+8+4+1+1+8+8+4+4 = 50 bytes.
            writer.Write(GunKey ?? "");
            writer.Write(ProjectileName ?? "");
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
            PlayerId = reader.ReadUInt64();
            GunId = reader.ReadInt32();
            GunKey = reader.ReadString();
            ProjectileName = reader.ReadString();
            Position = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            Direction = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            Speed = reader.ReadSingle();
            Damage = reader.ReadSingle();
        }
    }
}
