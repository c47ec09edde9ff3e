/*
 * Signals a disconnect: the packet type alone carries the meaning, so neither method writes or
 * reads any payload bytes.
 */
using System;
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;

namespace GungeonTogether.Networking.Packets
{
    public class DisconnectPacket : INetworkPacket
    {
        public PacketType Type => PacketType.Disconnect;

        public void Serialize(BinaryWriter writer) { }
        public void Deserialize(BinaryReader reader) { }
    }
}
