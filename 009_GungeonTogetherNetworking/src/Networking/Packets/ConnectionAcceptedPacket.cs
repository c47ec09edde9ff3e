/*
 * Carries the host's acceptance of a connection. It holds the host's 64-bit ID and then its
 * protocol version, and Serialize and Deserialize write and read them in that same fixed order.
 */
using System;
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;

namespace GungeonTogether.Networking.Packets
{
    public class ConnectionAcceptedPacket : INetworkPacket
    {
        public PacketType Type => PacketType.ConnectionAccepted;

        public ulong HostId;
        public int ProtocolVersion;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(HostId);
            writer.Write(ProtocolVersion);
        }

        public void Deserialize(BinaryReader reader)
        {
            HostId = reader.ReadUInt64();
            ProtocolVersion = reader.ReadInt32();
        }
    }
}
