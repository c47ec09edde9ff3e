/*
 * Defines the wire forms of the guest's inventory and of its revealed secret rooms, plus a
 * byte-wise comparer for encoded payloads. Each Encode validates its own state, then writes it
 * through Wire.Write under its DungeonMessage tag. Each Decode reads through Wire.Read and applies
 * the same checks to what it read. Lists go out as an Int32 count followed by their entries, with
 * a per-list bound enforced on both sides.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GungeonTogether.Lan
{
    /// <summary>Byte-for-byte payload comparison.</summary>
    public static class StatePayload
    {
        public static bool Same(byte[] left, byte[] right)
        {
            // The same array, or both null, counts as equal, but one null and one non-null does
            // not.
            if (ReferenceEquals(left, right)) return true;
            if (left == null || right == null || left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
            return true;
        }
    }

    /// <summary>The guest's guns, items and the synergies they drive.</summary>
    public sealed class InventoryState
    {
        public int Epoch;
        /// <summary>The guest's character.</summary>
        public int Character;
        public readonly List<int> Guns = new List<int>();
        public readonly List<int> Active = new List<int>();
        public readonly List<int> Passive = new List<int>();
        public readonly List<int> Synergies = new List<int>();

        public byte[] Encode()
        {
            if (Epoch < 1 || !CharacterCatalog.ValidGuest(Character)) throw new IOException("Invalid inventory identity.");
            // The four lists are written in a fixed order with bounds 256, 64, 1024 and 256.
            // Decode must read them in the same order with the same bounds.
            return Wire.Write(DungeonMessage.Equipment, w =>
            {
                w.Write(Epoch);
                w.Write(Character);
                Write(w, Guns, 256);
                Write(w, Active, 64);
                Write(w, Passive, 1024);
                Write(w, Synergies, 256);
            });
        }

        public static InventoryState Decode(byte[] bytes)
        {
            return Wire.Read(bytes, DungeonMessage.Equipment, r =>
            {
                InventoryState state = new InventoryState { Epoch = r.ReadInt32(), Character = r.ReadInt32() };
                if (state.Epoch < 1 || !CharacterCatalog.ValidGuest(state.Character)) throw new IOException("Invalid inventory identity.");
                Read(r, state.Guns, 256);
                Read(r, state.Active, 64);
                Read(r, state.Passive, 1024);
                Read(r, state.Synergies, 256);
                return state;
            });
        }

        private static void Write(BinaryWriter w, List<int> values, int limit)
        {
            // The bound is checked before the count is written, so an oversized list fails before
            // any of its bytes are emitted.
            if (values.Count > limit) throw new IOException("Inventory exceeds protocol bound.");
            w.Write(values.Count);
            foreach (int id in values)
            {
                if (id < 0 || id > 1000000) throw new IOException("Invalid inventory ID.");
                w.Write(id);
            }
        }

        private static void Read(BinaryReader r, List<int> values, int limit)
        {
            int count = r.ReadInt32();
            // A negative or oversized count is refused before the loop, so a corrupt count cannot
            // drive huge numbers of reads or list growth.
            if (count < 0 || count > limit) throw new IOException("Invalid inventory count.");
            for (int i = 0; i < count; i++)
            {
                int id = r.ReadInt32();
                if (id < 0 || id > 1000000) throw new IOException("Invalid inventory ID.");
                values.Add(id);
            }
        }
    }

    /// <summary>A secret room the guest's setup revealed. The position is the
    /// host's own dungeon coordinate, so both sides name the same room.</summary>
    public sealed class SecretRoomState
    {
        public int X;
        public int Y;
        public byte Flags;
    }

    /// <summary>Every secret the guest's setup revealed, replaced whole (finding one
    /// is rare; the list stays small).</summary>
    public sealed class SecretRoomsState
    {
        public int Epoch;
        public readonly List<SecretRoomState> Rooms = new List<SecretRoomState>();

        public byte[] Encode()
        {
            Validate();
            return Wire.Write(DungeonMessage.Secrets, w =>
            {
                w.Write(Epoch);
                w.Write(Rooms.Count);
                // Each room takes 9 bytes: two Int32 coordinates and one flag byte.
                foreach (SecretRoomState room in Rooms) { w.Write(room.X); w.Write(room.Y); w.Write(room.Flags); }
            });
        }

        public static SecretRoomsState Decode(byte[] bytes)
        {
            return Wire.Read(bytes, DungeonMessage.Secrets, r =>
            {
                SecretRoomsState state = new SecretRoomsState { Epoch = r.ReadInt32() };
                int count = r.ReadInt32();
                if (count < 0 || count > 128) throw new IOException("Invalid secret-room count.");
                for (int i = 0; i < count; i++) state.Rooms.Add(new SecretRoomState
                {
                    X = r.ReadInt32(), Y = r.ReadInt32(), Flags = r.ReadByte(),
                });
                // Validation runs after all rooms are read, so a message whose count is within 128
                // but holds bad coordinates or a repeated room still fails as a whole.
                state.Validate();
                return state;
            });
        }

        private void Validate()
        {
            if (Epoch < 1 || Rooms.Count > 128) throw new IOException("Invalid secret-room state.");
            HashSet<long> seen = new HashSet<long>();
            foreach (SecretRoomState room in Rooms)
            {
                // The duplicate key packs X into the high 32 bits and Y into the low 32. Casting
                // through uint first keeps a negative Y from sign-extending over X; for example,
                // X=1 and Y=-1 give 0x00000001FFFFFFFF. Flags may use only the low four bits.
                if (room == null || Math.Abs((long)room.X) > 100000 || Math.Abs((long)room.Y) > 100000
                    || (room.Flags & ~0x0F) != 0 || !seen.Add(((long)(uint)room.X << 32) | (uint)room.Y))
                    throw new IOException("Invalid or duplicate secret-room identity.");
            }
        }
    }
}
