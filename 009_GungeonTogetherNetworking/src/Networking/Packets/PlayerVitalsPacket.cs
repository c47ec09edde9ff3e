/*
 * Reports one player's vitals and resources: health and armor with their maxima, the downed flag,
 * currency, keys, blanks, ammo, the infinite-ammo flag, the active item and ping. Every field
 * except ActiveItemKey has a fixed width, so the payload is 66 bytes plus the key; an empty key
 * adds one length byte, for 67.
 */
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;

namespace GungeonTogether.Networking.Packets
{
    public class PlayerVitalsPacket : IWorldStampedPacket
    {
        public PacketType Type => PacketType.PlayerVitals;
        public ulong WorldSessionId { get; set; }
        public uint WorldEpoch { get; set; }
        public ulong PlayerId;
        public float Health;
        public float Armor;
        public bool IsDowned;
        public int Currency;
        public int Keys;
        public int Blanks;
        public int CurrentGunAmmo;
        public float MaxHealth;
        public float MaxArmor;
        public int MaxAmmo;
        public bool InfiniteAmmo;
        /// <summary>
        /// The key and id default to empty and -1; those values are sent when the sender never sets
        /// them.
        /// </summary>
        public string ActiveItemKey = "";
        public int ActiveItemId = -1;
        public int PingMs;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(WorldSessionId);
            writer.Write(WorldEpoch);
            writer.Write(PlayerId);
            writer.Write(Health);
            writer.Write(Armor);
            // Written between floats and ints as a single byte; reading it as anything wider would
            // misalign every later field.
            writer.Write(IsDowned);
            writer.Write(Currency);
            writer.Write(Keys);
            writer.Write(Blanks);
            writer.Write(CurrentGunAmmo);
            writer.Write(MaxHealth);
            writer.Write(MaxArmor);
            writer.Write(MaxAmmo);
            writer.Write(InfiniteAmmo);
            writer.Write(ActiveItemKey ?? "");
            writer.Write(ActiveItemId);
            // PingMs is the final field, so appending a new one after it leaves earlier offsets
            // unchanged but still needs matching writes and reads in both methods.
            writer.Write(PingMs);
        }

        public void Deserialize(BinaryReader reader)
        {
            WorldSessionId = reader.ReadUInt64();
            WorldEpoch = reader.ReadUInt32();
            PlayerId = reader.ReadUInt64();
            Health = reader.ReadSingle();
            Armor = reader.ReadSingle();
            IsDowned = reader.ReadBoolean();
            Currency = reader.ReadInt32();
            Keys = reader.ReadInt32();
            Blanks = reader.ReadInt32();
            CurrentGunAmmo = reader.ReadInt32();
            MaxHealth = reader.ReadSingle();
            MaxArmor = reader.ReadSingle();
            MaxAmmo = reader.ReadInt32();
            InfiniteAmmo = reader.ReadBoolean();
            ActiveItemKey = reader.ReadString();
            ActiveItemId = reader.ReadInt32();
            PingMs = reader.ReadInt32();
        }
    }
}
