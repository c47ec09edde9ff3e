/*
 * Carries a room name, player id, anchor position and request flag, stamped with world session and
 * epoch. Here the room name precedes the player id, unlike the other player packets, so the read
 * order must follow this class rather than a shared pattern.
 */
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using System.IO;
using UnityEngine;

namespace GungeonTogether.Networking.Packets
{
    public class RoomChangePacket : IWorldStampedPacket
    {
        public PacketType Type => PacketType.RoomChange;
        public ulong WorldSessionId { get; set; }
        public uint WorldEpoch { get; set; }
        public string RoomName;
        public ulong PlayerId;
        public Vector2 AnchorPosition;
        public bool IsRequest;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(WorldSessionId);
            writer.Write(WorldEpoch);
            // A null room name is sent as empty; with an empty name the payload is 8+4+1+8+8+1 =
            // 30 bytes.
            writer.Write(RoomName ?? "");
            writer.Write(PlayerId);
            writer.Write(AnchorPosition.x);
            writer.Write(AnchorPosition.y);
            writer.Write(IsRequest);
        }
        public void Deserialize(BinaryReader reader)
        {
            WorldSessionId = reader.ReadUInt64();
            WorldEpoch = reader.ReadUInt32();
            RoomName = reader.ReadString();
            PlayerId = reader.ReadUInt64();
            AnchorPosition = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            IsRequest = reader.ReadBoolean();
        }
    }
}
