/*
 * Names one enemy projectile to remove, in the same 16-byte layout as the death packet: an 8-byte
 * world session id, a 4-byte epoch, then the 4-byte projectile id.
 */
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;

namespace GungeonTogether.Networking.Packets
{
    public class EnemyProjectileDestroyPacket : IWorldStampedPacket
    {
        public PacketType Type => PacketType.EnemyProjectileDestroy;
        public ulong WorldSessionId { get; set; }
        public uint WorldEpoch { get; set; }
        public int ProjectileId;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(WorldSessionId);
            writer.Write(WorldEpoch);
            writer.Write(ProjectileId);
        }

        /// <summary>
        /// A field added to Serialize must be read here at the same position, or the projectile id
        /// is taken from the wrong bytes.
        /// </summary>
        public void Deserialize(BinaryReader reader)
        {
            WorldSessionId = reader.ReadUInt64();
            WorldEpoch = reader.ReadUInt32();
            ProjectileId = reader.ReadInt32();
        }
    }
}
