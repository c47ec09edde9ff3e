using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using System.IO;
using UnityEngine;

namespace GungeonTogether.Networking.Packets
{
    /// <summary>
    /// Unlike the other player messages, RoomName comes before PlayerId here, and both sides must
    /// keep that order. IsRequest is the final byte.
    /// </summary>
    public class RoomChangePacket : IWorldStampedPacket
    {
        public PacketType Type => PacketType.RoomChange;
        public ulong WorldSessionId { get; set; }
        public uint WorldEpoch { get; set; }
        public string RoomName;
        public ulong PlayerId;
        public Vector2 AnchorPosition;
        public bool IsRequest;

        public void Serialize(BinaryWriter w)
        {
            w.Write(WorldSessionId);
            w.Write(WorldEpoch);
            // A null room name is sent as "".
            w.Write(RoomName ?? "");
            w.Write(PlayerId);
            w.Write(AnchorPosition.x);
            w.Write(AnchorPosition.y);
            w.Write(IsRequest);
        }
        public void Deserialize(BinaryReader r)
        {
            WorldSessionId = r.ReadUInt64();
            WorldEpoch = r.ReadUInt32();
            RoomName = r.ReadString();
            PlayerId = r.ReadUInt64();
            AnchorPosition = new Vector2(r.ReadSingle(), r.ReadSingle());
            IsRequest = r.ReadBoolean();
        }
    }
}
