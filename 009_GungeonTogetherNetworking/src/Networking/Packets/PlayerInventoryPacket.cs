/*
 * Syncs one player's whole inventory. A header carries world session, epoch, player id, revision,
 * a relay flag and the current gun, followed by three lists: guns, passive items and active items.
 * Each list is an int count followed by that many entries of id, key and ammo, handled by the
 * shared WriteEntries and ReadEntries helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;

namespace GungeonTogether.Networking.Packets
{
    /// <summary>
    /// One inventory slot; a slot built without setting Ammo or PickupKey sends -1 and an empty
    /// key.
    /// </summary>
    public sealed class InventoryItemState
    {
        public int PickupId;
        public string PickupKey = "";
        public int Ammo = -1;
    }

    public sealed class PlayerInventoryPacket : IWorldStampedPacket
    {
        /// <summary>
        /// Largest count ReadEntries accepts for each list, so a corrupt count cannot drive a loop
        /// over millions of entries.
        /// </summary>
        private const int MaxEntriesPerCategory = 128;

        public PacketType Type => PacketType.PlayerInventory;
        public ulong WorldSessionId { get; set; }
        public uint WorldEpoch { get; set; }
        public ulong PlayerId;
        public uint Revision;
        public bool RequiresReliableRelay;
        public int CurrentGunId = -1;
        public string CurrentGunKey = "";
        public readonly List<InventoryItemState> Guns = new List<InventoryItemState>();
        public readonly List<InventoryItemState> PassiveItems = new List<InventoryItemState>();
        public readonly List<InventoryItemState> ActiveItems = new List<InventoryItemState>();

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(WorldSessionId);
            writer.Write(WorldEpoch);
            writer.Write(PlayerId);
            writer.Write(Revision);
            writer.Write(RequiresReliableRelay);
            writer.Write(CurrentGunId);
            writer.Write(CurrentGunKey ?? "");
            WriteEntries(writer, Guns);
            WriteEntries(writer, PassiveItems);
            WriteEntries(writer, ActiveItems);
        }

        public void Deserialize(BinaryReader reader)
        {
            WorldSessionId = reader.ReadUInt64();
            WorldEpoch = reader.ReadUInt32();
            PlayerId = reader.ReadUInt64();
            Revision = reader.ReadUInt32();
            RequiresReliableRelay = reader.ReadBoolean();
            CurrentGunId = reader.ReadInt32();
            CurrentGunKey = reader.ReadString();
            ReadEntries(reader, Guns);
            ReadEntries(reader, PassiveItems);
            ReadEntries(reader, ActiveItems);
        }

        private static void WriteEntries(BinaryWriter writer, List<InventoryItemState> entries)
        {
            // A null list is written as count 0 and reads back as an empty list.
            int count = entries != null ? entries.Count : 0;
            writer.Write(count);
            for (int i = 0; i < count; i++)
            {
                InventoryItemState entry = entries[i];
                // Each entry costs 4 bytes of id, the key's length prefix and bytes, then 4 bytes
                // of ammo; key "abc" gives 4+1+3+4 = 12 bytes.
                writer.Write(entry.PickupId);
                writer.Write(entry.PickupKey ?? "");
                writer.Write(entry.Ammo);
            }
        }

        private static void ReadEntries(BinaryReader reader, List<InventoryItemState> destination)
        {
            // Clearing first keeps a reused packet from appending to an earlier read's entries; if
            // the count check throws, the lists read before this one keep their new contents.
            destination.Clear();
            int count = reader.ReadInt32();
            if (count < 0 || count > MaxEntriesPerCategory)
                throw new InvalidDataException("Invalid inventory entry count: " + count);

            for (int i = 0; i < count; i++)
                destination.Add(new InventoryItemState
                {
                    PickupId = reader.ReadInt32(),
                    PickupKey = reader.ReadString(),
                    Ammo = reader.ReadInt32()
                });
        }
    }
}
