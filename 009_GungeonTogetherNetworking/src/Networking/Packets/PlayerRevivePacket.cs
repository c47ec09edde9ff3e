/*
 * Signals a player revive with a health value, stamped with world session and epoch; the payload
 * is a fixed 24 bytes: 8 session, 4 epoch, 8 player id, 4 health.
 */
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;

namespace GungeonTogether.Networking.Packets
{
    public class PlayerRevivePacket : IWorldStampedPacket
    {
        public PacketType Type => PacketType.PlayerRevive;
        public ulong WorldSessionId { get; set; }
        public uint WorldEpoch { get; set; }
        public ulong PlayerId;
        public float Health;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(WorldSessionId);
            writer.Write(WorldEpoch);
            writer.Write(PlayerId);
            writer.Write(Health);
        }

        public void Deserialize(BinaryReader reader)
        {
            WorldSessionId = reader.ReadUInt64();
            WorldEpoch = reader.ReadUInt32();
            PlayerId = reader.ReadUInt64();
            Health = reader.ReadSingle();
        }
    }
}
