/*
 * Carries only the leaving player's 8-byte Steam id; Deserialize reads exactly what Serialize
 * writes, in the same order.
 */
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;

namespace GungeonTogether.Networking.Packets
{
    /// <summary>A player left the session; its body is removed everywhere.</summary>
    public class PlayerLeavePacket : INetworkPacket
    {
        public PacketType Type => PacketType.PlayerLeave;
        public ulong PlayerId;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(PlayerId);
        }

        public void Deserialize(BinaryReader reader)
        {
            PlayerId = reader.ReadUInt64();
        }
    }
}
