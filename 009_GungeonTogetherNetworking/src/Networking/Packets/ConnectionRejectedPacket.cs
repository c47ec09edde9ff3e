/*
 * Tells a client that its connection was refused, sending the protocol version and then a reason
 * string. A null Reason is written as an empty string, so a read never yields null.
 */
using System;
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;

namespace GungeonTogether.Networking.Packets
{
    public class ConnectionRejectedPacket : INetworkPacket
    {
        public PacketType Type => PacketType.ConnectionRejected;

        public int ProtocolVersion;
        public string Reason;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(ProtocolVersion);
            writer.Write(Reason ?? "");
        }

        public void Deserialize(BinaryReader reader)
        {
            ProtocolVersion = reader.ReadInt32();
            Reason = reader.ReadString();
        }
    }
}
