/*
 * Carries the id of a killed enemy behind the world session and epoch stamp, as a fixed 16-byte
 * payload: 8 bytes of session, 4 of epoch, then 4 of enemy id.
 */
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;

namespace GungeonTogether.Networking.Packets
{
    public class EnemyDeathPacket : IWorldStampedPacket
    {
        public PacketType Type => PacketType.EnemyDeath;
        public ulong WorldSessionId { get; set; }
        public uint WorldEpoch { get; set; }
        public int EnemyId;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(WorldSessionId);
            writer.Write(WorldEpoch);
            writer.Write(EnemyId);
        }

        /// <summary>
        /// Reads the three values back in the same order and widths Serialize wrote them;
        /// reordering either side shifts every later field.
        /// </summary>
        public void Deserialize(BinaryReader reader)
        {
            WorldSessionId = reader.ReadUInt64();
            WorldEpoch = reader.ReadUInt32();
            EnemyId = reader.ReadInt32();
        }
    }
}
