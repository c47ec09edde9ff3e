/*
 * Ships an opaque byte blob for a player with an effective flag and no world stamp: player id,
 * flag, an int length, then the raw bytes. 10 bytes of data make a 23-byte payload.
 */
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;

namespace GungeonTogether.Networking.Packets
{
    public class ProgressProfilePacket : INetworkPacket
    {
        public PacketType Type => PacketType.ProgressProfile;
        public ulong PlayerId;
        public bool IsEffective;
        public byte[] Data;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(PlayerId);
            writer.Write(IsEffective);
            byte[] bytes = Data ?? new byte[0];
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        public void Deserialize(BinaryReader reader)
        {
            PlayerId = reader.ReadUInt64();
            IsEffective = reader.ReadBoolean();
            int length = reader.ReadInt32();
            // Lengths below zero or above 4 MiB (4,194,304 bytes) are rejected before ReadBytes
            // allocates.
            if (length < 0 || length > 4 * 1024 * 1024)
                throw new System.IO.InvalidDataException("ProgressProfile too large");
            Data = reader.ReadBytes(length);
        }
    }
}
