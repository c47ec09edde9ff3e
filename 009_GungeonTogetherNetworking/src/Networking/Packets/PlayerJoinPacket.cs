using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using UnityEngine;

namespace GungeonTogether.Networking.Packets
{
    /// <summary>
    /// Announces a player of the session: its id, its network slot (0 = host) and where its body
    /// stands, as RemotePlayerAvatar.Create takes them.
    /// </summary>
    public class PlayerJoinPacket : INetworkPacket
    {
        public PacketType Type => PacketType.PlayerJoin;
        public ulong PlayerId;
        public int PlayerIndex;
        public Vector2 Position;
        public float Rotation;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(PlayerId);
            writer.Write(PlayerIndex);
            writer.Write(Position.x);
            writer.Write(Position.y);
            writer.Write(Rotation);
        }

        public void Deserialize(BinaryReader reader)
        {
            PlayerId = reader.ReadUInt64();
            PlayerIndex = reader.ReadInt32();
            Position = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            Rotation = reader.ReadSingle();
        }
    }
}
