/*
 * Written field by field with BinaryWriter in one fixed order that Deserialize mirrors, 50 bytes
 * in all (8+4+4+8+8+4+1+4+1+8), so a new field must be added at the same place in both methods.
 */
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using UnityEngine;

namespace GungeonTogether.Networking.Packets
{
    /// <summary>
    /// A player's motion snapshot, sent often and unreliably: the moving part of what
    /// RemotePlayerAvatar.Apply takes, plus the aim.
    /// </summary>
    public class PlayerPositionPacket : INetworkPacket
    {
        public PacketType Type => PacketType.PlayerPosition;
        public ulong PlayerId;
        /// <summary>
        /// Counts up by one per packet from the sender, starting at 1, and is handed to the avatar
        /// together with SenderTime.
        /// </summary>
        public uint Sequence;
        public float SenderTime;
        public Vector2 Position;
        public Vector2 Velocity;
        public float Rotation;
        public bool FlipX;
        /// <summary>
        /// -1 means no sprite; CapturePosition sends it when the player has none.
        /// </summary>
        public int SpriteId = -1;
        public bool IsDodgeRolling;
        public Vector2 AimDirection;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(PlayerId);
            writer.Write(Sequence);
            writer.Write(SenderTime);
            writer.Write(Position.x);
            writer.Write(Position.y);
            writer.Write(Velocity.x);
            writer.Write(Velocity.y);
            writer.Write(Rotation);
            writer.Write(FlipX);
            writer.Write(SpriteId);
            writer.Write(IsDodgeRolling);
            writer.Write(AimDirection.x);
            writer.Write(AimDirection.y);
        }

        /// <summary>
        /// Any field read out of order shifts every later value, since the stream holds no tags.
        /// </summary>
        public void Deserialize(BinaryReader reader)
        {
            PlayerId = reader.ReadUInt64();
            Sequence = reader.ReadUInt32();
            SenderTime = reader.ReadSingle();
            Position = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            Velocity = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            Rotation = reader.ReadSingle();
            FlipX = reader.ReadBoolean();
            SpriteId = reader.ReadInt32();
            IsDodgeRolling = reader.ReadBoolean();
            AimDirection = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        }
    }
}
