/*
 * Builds a comparable record of local save progress and turns several such records into the
 * progress they all share. CaptureLocal reads flags, every stat and maximum, and room and
 * trackable encounter counts from GameStatsManager. It sets ProgressSyncManager.Suppress while
 * reading so the query postfixes do not cap what it reads. Intersect keeps only the entries found
 * in every profile, taking the lowest value for each. ToBytes and FromBytes carry a profile as
 * gzip-compressed binary, and Fingerprint with Summary give an order-independent digest for
 * logging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using Debug = GungeonTogether.Systems.Logging.Debug;

namespace GungeonTogether.Networking.Sync
{
    /// <summary>
    /// A comparable snapshot of a save's "progress": which flags, stats, maxima,
    /// rooms and trackables the game remembers.
    ///
    /// Every player in the lobby adopts the common INTERSECTION of all profiles.
    /// A flag is only kept if every profile has it. A count or value is only kept
    /// if every profile has that entry, and then the lowest one is used.
    /// </summary>
    public sealed class ProgressProfile
    {
        /// <summary>
        /// Written first by ToBytes; FromBytes returns null without logging when the leading
        /// integer differs.
        /// </summary>
        private const int FormatVersion = 1;
        /// <summary>
        /// ReadCount throws for any count outside 0..200000, so a corrupt length ends decoding in
        /// the catch instead of driving that many reads.
        /// </summary>
        private const int MaxEntries = 200000;

        /// <summary>
        /// Flags, Stats and Maxima are keyed by the game's enum values cast to int; Rooms and
        /// Trackables by the save's string keys.
        /// </summary>
        public readonly HashSet<int> Flags = new HashSet<int>();
        public readonly Dictionary<int, float> Stats = new Dictionary<int, float>();
        public readonly Dictionary<int, float> Maxima = new Dictionary<int, float>();
        public readonly Dictionary<string, int> Rooms = new Dictionary<string, int>();
        public readonly Dictionary<string, int> Trackables = new Dictionary<string, int>();

        // ---------------------------------------------------------------- capture

        public static ProgressProfile CaptureLocal()
        {
            var gsm = GameStatsManager.Instance;
            if (gsm == null) return null;

            var p = new ProgressProfile();
            // Read the real save values, not the ones capped by the shared profile.
            ProgressSyncManager.Suppress = true;
            try
            {
                if (gsm.m_flags != null)
                {
                    foreach (GungeonFlags f in gsm.m_flags)
                        p.Flags.Add((int)f);
                }

                // Every enum member is stored, zeros included, so a stat is never dropped from the
                // intersection merely for being zero.
                foreach (TrackedStats s in Enum.GetValues(typeof(TrackedStats)))
                    p.Stats[(int)s] = gsm.GetPlayerStatValue(s);

                foreach (TrackedMaximums m in Enum.GetValues(typeof(TrackedMaximums)))
                    p.Maxima[(int)m] = gsm.GetPlayerMaximum(m);

                if (gsm.m_encounteredRooms != null)
                {
                    foreach (var kv in gsm.m_encounteredRooms)
                    {
                        if (kv.Value == null || string.IsNullOrEmpty(kv.Key)) continue;
                        p.Rooms[kv.Key] = kv.Value.encounterCount;
                    }
                }
                // The field is read through reflection by name; if it is missing or has another
                // type, Trackables stays empty, and that empties the intersected Trackables for
                // the whole lobby.
                var field = HarmonyLib.AccessTools.Field(typeof(GameStatsManager), "m_encounteredTrackables");
                var tracked = field != null ? field.GetValue(gsm) as Dictionary<string, EncounteredObjectData> : null;
                if (tracked != null)
                {
                    foreach (var kv in tracked)
                    {
                        if (kv.Value == null || string.IsNullOrEmpty(kv.Key)) continue;
                        p.Trackables[kv.Key] = kv.Value.encounterCount;
                    }
                }
            }
            finally { ProgressSyncManager.Suppress = false; }

            return p;
        }

        // --------------------------------------------------------------- combine

        /// <summary>Shared progress = what every one of these players already has in common.</summary>
        public static ProgressProfile Intersect(List<ProgressProfile> profiles)
        {
            // RecomputeAndBroadcast always passes at least the host's own profile, so it does not
            // hit this null.
            if (profiles == null || profiles.Count == 0) return null;
            var acc = new ProgressProfile();

            // Only flags of the first profile are tried, since any other flag already fails to be
            // in all. Example: {1,2,3}, {2,3}, {3,4} gives {3}.
            foreach (int f in profiles[0].Flags)
            {
                bool inAll = true;
                for (int i = 1; i < profiles.Count && inAll; i++)
                    inAll = profiles[i].Flags.Contains(f);
                if (inAll) acc.Flags.Add(f);
            }

            MinMerge(profiles, p => p.Stats, acc.Stats);
            MinMerge(profiles, p => p.Maxima, acc.Maxima);
            MinMerge(profiles, p => p.Rooms, acc.Rooms);
            MinMerge(profiles, p => p.Trackables, acc.Trackables);
            return acc;
        }

        private static void MinMerge<TKey, TValue>(
            List<ProgressProfile> profiles,
            Func<ProgressProfile, Dictionary<TKey, TValue>> select,
            Dictionary<TKey, TValue> into)
            where TValue : IComparable<TValue>
        {
            // Example for one stat key: values 10, 4 and 7 merge to 4; if any profile lacks the
            // key it is left out of the result.
            foreach (var kv in select(profiles[0]))
            {
                TValue low = kv.Value;
                bool inAll = true;
                for (int i = 1; i < profiles.Count && inAll; i++)
                {
                    TValue other;
                    if (!select(profiles[i]).TryGetValue(kv.Key, out other))
                    {
                        inAll = false;
                        break;
                    }
                    if (other.CompareTo(low) < 0) low = other;
                }
                if (inAll) into[kv.Key] = low;
            }
        }

        // ---------------------------------------------------------------- codec

        /// <summary>gzip(binary) so the packet stays small even for veteran saves.</summary>
        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms alive after gz is disposed; disposing gz writes the gzip
                // trailer, which is why ToArray runs only after this inner block.
                using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
                using (var w = new BinaryWriter(gz))
                {
                    w.Write(FormatVersion);

                    // The layout is the version, the flag count and flags, then Stats, Maxima,
                    // Rooms and Trackables; FromBytes must read in exactly this order.
                    w.Write(Flags.Count);
                    foreach (int f in Flags) w.Write(f);

                    WriteFloatMap(w, Stats);
                    WriteFloatMap(w, Maxima);

                    WriteIntMap(w, Rooms);
                    WriteIntMap(w, Trackables);
                }
                return ms.ToArray();
            }
        }

        public static ProgressProfile FromBytes(byte[] data)
        {
            if (data == null || data.Length == 0) return null;
            try
            {
                using (var ms = new MemoryStream(data))
                using (var gz = new GZipStream(ms, CompressionMode.Decompress))
                using (var r = new BinaryReader(gz))
                {
                    if (r.ReadInt32() != FormatVersion) return null;

                    var p = new ProgressProfile();
                    int flags = ReadCount(r);
                    for (int i = 0; i < flags; i++) p.Flags.Add(r.ReadInt32());

                    ReadFloatMap(r, p.Stats);
                    ReadFloatMap(r, p.Maxima);
                    ReadIntMap(r, p.Rooms);
                    ReadIntMap(r, p.Trackables);
                    return p;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Progress] Could not read a progress profile: " + e.Message);
                return null;
            }
        }

        private static int ReadCount(BinaryReader r)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > MaxEntries) throw new InvalidDataException("Invalid progress entry count: " + n);
            return n;
        }

        private static void WriteFloatMap(BinaryWriter w, Dictionary<int, float> map)
        {
            w.Write(map.Count);
            foreach (var kv in map) { w.Write(kv.Key); w.Write(kv.Value); }
        }

        private static void ReadFloatMap(BinaryReader r, Dictionary<int, float> into)
        {
            int n = ReadCount(r);
            // A repeated key overwrites the earlier entry rather than throwing.
            for (int i = 0; i < n; i++) into[r.ReadInt32()] = r.ReadSingle();
        }

        private static void WriteIntMap(BinaryWriter w, Dictionary<string, int> map)
        {
            w.Write(map.Count);
            // BinaryWriter writes strings length-prefixed, which ReadString in ReadIntMap reads
            // back.
            foreach (var kv in map) { w.Write(kv.Key); w.Write(kv.Value); }
        }

        private static void ReadIntMap(BinaryReader r, Dictionary<string, int> into)
        {
            int n = ReadCount(r);
            for (int i = 0; i < n; i++) into[r.ReadString()] = r.ReadInt32();
        }

        /// <summary>
        /// Order-independent hash of the whole profile.
        /// </summary>
        public uint Fingerprint()
        {
            // Starts from the same value as StableHash; terms are added with wrapping uint
            // arithmetic, so enumeration order does not affect the result.
            uint h = 2166136261;
            foreach (int f in Flags) h += Mix((uint)f);
            // Values are rounded first, so stats of 2.6 and 3.4 both contribute as 3 and the
            // fingerprint cannot tell them apart.
            foreach (var kv in Stats) h += Mix((uint)(kv.Key * 31 + Mathf.RoundToInt(kv.Value)));
            foreach (var kv in Maxima) h += Mix((uint)(kv.Key * 17 + Mathf.RoundToInt(kv.Value) + 7));
            // Different multipliers and offsets per category keep, for example, a room and a
            // trackable with the same key and count from giving the same term.
            foreach (var kv in Rooms) h += Mix((uint)(StableHash(kv.Key) * 13 + kv.Value));
            foreach (var kv in Trackables) h += Mix((uint)(StableHash(kv.Key) * 11 + kv.Value + 3));
            return h;
        }

        /// <summary>
        /// FNV-1a over the characters: the same on every peer (string.GetHashCode is randomized per
        /// process on .NET Core).
        /// </summary>
        private static int StableHash(string text)
        {
            uint hash = 2166136261;
            // uint multiplication wraps, and only the characters feed the hash, so equal strings
            // hash equally on every peer.
            foreach (char c in text) { hash ^= c; hash *= 16777619; }
            return unchecked((int)hash);
        }

        private static uint Mix(uint x)
        {
            // Each term is scrambled before it is added, so entries with nearby keys or values
            // give unrelated contributions instead of sums that differ only slightly.
            x ^= x >> 16;
            x *= 0x7FEB352Du;
            x ^= x >> 15;
            x *= 0x846CA68Bu;
            x ^= x >> 16;
            return x;
        }

        public string Summary()
        {
            // The eight-digit hex fingerprint lets logs from different peers be compared to check
            // that they hold the same profile.
            return $"flags={Flags.Count} stats={Stats.Count} maxima={Maxima.Count} " +
                   $"rooms={Rooms.Count} trackables={Trackables.Count} fingerprint={Fingerprint():X8}";
        }
    }
}
