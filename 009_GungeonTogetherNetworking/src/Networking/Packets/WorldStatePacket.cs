using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using UnityEngine;

namespace GungeonTogether.Networking.Packets
{
    /// <summary>
    /// The host's world: foyer or floor, the run seed, where the host stands and the room layout
    /// hash. The stamp comes first; null strings go out as "".
    /// </summary>
    public class WorldStatePacket : IWorldStampedPacket
    {
        public PacketType Type => PacketType.WorldState;
        public ulong WorldSessionId { get; set; }
        public uint WorldEpoch { get; set; }
        public bool IsFoyer;
        /// <summary>Below 0 means any floor matches.</summary>
        public int FloorIndex;
        public int RunSeed;
        public string LevelName;
        public string RoomIdentifier;
        public Vector2 Position;
        public float Rotation;
        /// <summary>0 means the host had no layout to send.</summary>
        public int LayoutHash;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(WorldSessionId);
            writer.Write(WorldEpoch);
            writer.Write(IsFoyer);
            writer.Write(FloorIndex);
            writer.Write(RunSeed);
            writer.Write(LevelName ?? "");
            writer.Write(RoomIdentifier ?? "");
            writer.Write(Position.x);
            writer.Write(Position.y);
            writer.Write(Rotation);
            writer.Write(LayoutHash);
        }

        public void Deserialize(BinaryReader reader)
        {
            WorldSessionId = reader.ReadUInt64();
            WorldEpoch = reader.ReadUInt32();
            IsFoyer = reader.ReadBoolean();
            FloorIndex = reader.ReadInt32();
            RunSeed = reader.ReadInt32();
            LevelName = reader.ReadString();
            RoomIdentifier = reader.ReadString();
            Position = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            Rotation = reader.ReadSingle();
            LayoutHash = reader.ReadInt32();
        }
    }
}
