/*
 * Times round trips: it carries a sequence number, a send time and a flag marking a reply. It has
 * no world stamp and is always 9 bytes: 4 sequence, 4 time, 1 flag.
 */
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;

namespace GungeonTogether.Networking.Packets
{
    public class LatencyPingPacket : INetworkPacket
    {
        public PacketType Type => PacketType.LatencyPing;
        public uint Sequence;
        public float SentAt;
        public bool IsReply;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(Sequence);
            writer.Write(SentAt);
            writer.Write(IsReply);
        }

        public void Deserialize(BinaryReader reader)
        {
            Sequence = reader.ReadUInt32();
            SentAt = reader.ReadSingle();
            IsReply = reader.ReadBoolean();
        }
    }
}
