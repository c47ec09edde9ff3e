/*
 * Describes a player's beam weapon: beam and gun ids, gun key, projectile name, origin, direction,
 * damage modifier and active flag, stamped with world session and epoch. The gun key and
 * projectile name are both length-prefixed strings written back to back, so swapping their order
 * on one side exchanges their values silently rather than failing.
 */
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using UnityEngine;

namespace GungeonTogether.Networking.Packets
{
    public class PlayerBeamStatePacket : IWorldStampedPacket
    {
        public PacketType Type => PacketType.PlayerBeamState;
        public ulong WorldSessionId { get; set; }
        public uint WorldEpoch { get; set; }
        public ulong PlayerId;
        public int BeamId;
        public int GunId;
        public string GunKey;
        public string ProjectileName;
        public Vector2 Origin;
        public Vector2 Direction;
        public float DamageModifier;
        public bool Active;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(WorldSessionId);
            writer.Write(WorldEpoch);
            writer.Write(PlayerId);
            writer.Write(BeamId);
            writer.Write(GunId);
            // Null strings are written as empty.
            writer.Write(GunKey ?? "");
            writer.Write(ProjectileName ?? "");
            writer.Write(Origin.x);
            writer.Write(Origin.y);
            writer.Write(Direction.x);
            writer.Write(Direction.y);
            writer.Write(DamageModifier);
            // Written last as one byte; a state with Active false still carries the full origin,
            // direction and modifier.
            writer.Write(Active);
        }

        public void Deserialize(BinaryReader reader)
        {
            WorldSessionId = reader.ReadUInt64();
            WorldEpoch = reader.ReadUInt32();
            PlayerId = reader.ReadUInt64();
            BeamId = reader.ReadInt32();
            GunId = reader.ReadInt32();
            GunKey = reader.ReadString();
            ProjectileName = reader.ReadString();
            // Origin and direction each take two floats, x first.
            Origin = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            Direction = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            DamageModifier = reader.ReadSingle();
            Active = reader.ReadBoolean();
        }
    }
}
