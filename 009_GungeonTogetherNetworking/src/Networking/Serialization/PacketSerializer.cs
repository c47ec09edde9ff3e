/*
 * Frames each packet as one type byte followed by the packet's own fields, and reverses that
 * framing on receipt. On receipt it uses PacketFactory to pick the class from the first byte, then
 * lets the new instance read the rest.
 */
using System;
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using GungeonTogether.Systems.Logging;

namespace GungeonTogether.Networking.Serialization
{
    public static class PacketSerializer
    {
        public static byte[] Serialize(INetworkPacket packet)
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                // The enum is cast to a single byte, so type codes must stay within 0–255 for the
                // round trip to hold.
                writer.Write((byte)packet.Type);
                packet.Serialize(writer);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns null for unmapped codes, so callers must check the result. An empty array throws
        /// when the type byte is read, and any bytes the packet leaves unread are ignored.
        /// </summary>
        public static INetworkPacket Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                var type = (PacketType)reader.ReadByte();
                var packet = PacketFactory.Create(type);

                if (packet != null)
                {
                    packet.Deserialize(reader);
                    return packet;
                }
                else
                {
                    Debug.LogWarning($"Unknown packet type: {type}");
                    return null;
                }
            }
        }
    }
}
