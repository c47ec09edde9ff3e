/*
 * Writes and reads a player's look as one fixed-order binary record: the id, the slot, two
 * strings, the gun number and the gun key. Deserialize must read the fields in the same order and
 * with the same types that Serialize writes them.
 */
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;

namespace GungeonTogether.Networking.Packets
{
    /// <summary>
    /// A player's look, sent reliably when it changes: the slow part of what
    /// RemotePlayerAvatar.Apply takes (character, sprite collection, equipped gun) and its slot.
    /// </summary>
    public class PlayerStatePacket : INetworkPacket
    {
        public PacketType Type => PacketType.PlayerState;
        public ulong PlayerId;
        public int PlayerIndex;
        public string CharacterPrefabKey = "";
        public string SpriteCollectionName = "";
        public int GunId = -1;
        public string GunKey = "";

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(PlayerId);
            writer.Write(PlayerIndex);
            // A null string would make BinaryWriter.Write throw, so null goes out as "" and the
            // receiver never sees null.
            writer.Write(CharacterPrefabKey ?? "");
            writer.Write(SpriteCollectionName ?? "");
            writer.Write(GunId);
            writer.Write(GunKey ?? "");
        }

        public void Deserialize(BinaryReader reader)
        {
            // Order must mirror Serialize exactly: UInt64, Int32, string, string, Int32, string.
            PlayerId = reader.ReadUInt64();
            PlayerIndex = reader.ReadInt32();
            // ReadString reads the length-prefixed form that BinaryWriter.Write(string) produced.
            CharacterPrefabKey = reader.ReadString();
            SpriteCollectionName = reader.ReadString();
            GunId = reader.ReadInt32();
            GunKey = reader.ReadString();
        }
    }
}
