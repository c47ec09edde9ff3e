/*
 * Opens a connection from the client side by sending its 64-bit ID, protocol version and mod
 * manifest string, in that order. Deserialize reads them back in the same order, and a null
 * manifest goes out as an empty string.
 */
using System;
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;

namespace GungeonTogether.Networking.Packets
{
    public class ConnectionRequestPacket : INetworkPacket
    {
        public PacketType Type => PacketType.ConnectionRequest;

        public ulong ClientId;
        public int ProtocolVersion;
        public string ModManifest;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(ClientId);
            writer.Write(ProtocolVersion);
            writer.Write(ModManifest ?? "");
        }

        public void Deserialize(BinaryReader reader)
        {
            ClientId = reader.ReadUInt64();
            ProtocolVersion = reader.ReadInt32();
            ModManifest = reader.ReadString();
        }
    }
}
