/*
 * Replicates combat sounds from host to guest. On the host, Harmony prefixes on
 * AkSoundEngine.PostEvent and SetSwitch record battle events, with the emitter's position and
 * switch values, into a pending queue. Flush packs them into SoundBatch messages at most every
 * 1/30 s. On the guest, Receive filters each batch through SoundSequence and replays every cue on
 * one proxy GameObject per emitter. The same event patch makes a guest skip its own battle events,
 * and the thread-static replaying flag lets the code's own replays pass the patches without being
 * captured or suppressed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using GungeonTogether.Networking;

namespace GungeonTogether.Lan {
    /// <summary>
    /// One switch setting carried by a cue, as two sound-engine ids. Validate rejects zero in
    /// either field and rejects a group repeated within one cue.
    /// </summary>
    public sealed class SoundSwitch {
        public uint Group;
        public uint Value;
    }

    /// <summary>
    /// One posted event. Event is the sound-engine event id, Emitter is the host-side Source id,
    /// and X/Y is the emitter position that the guest moves its proxy to before playing.
    /// </summary>
    public sealed class SoundCue {
        public uint Event;
        public uint Emitter;
        public float X;
        public float Y;
        public readonly List<SoundSwitch> Switches = new List<SoundSwitch>();
    }

    public sealed class SoundBatch {
        /// <summary>
        /// Both limits are below 256, so the counts fit the single bytes that Encode writes for
        /// them.
        /// </summary>
        public const int MaxCues = 64, MaxSwitches = 8;
        public int Epoch;
        public uint Sequence;
        public double SentAt;
        public readonly List<SoundCue> Cues = new List<SoundCue>();

        /// <summary>
        /// Validates first, so a malformed batch throws instead of being sent. The layout is epoch,
        /// sequence, send time and a cue-count byte, then for each cue its event, emitter, x, y, a
        /// switch-count byte and group/value pairs. Decode reads the same fields in the same order.
        /// </summary>
        public byte[] Encode() {
            Validate();
            return Wire.Write(DungeonMessage.Audio, w => {
                w.Write(Epoch); w.Write(Sequence); w.Write(SentAt); w.Write((byte)Cues.Count);
                foreach (SoundCue cue in Cues) {
                    w.Write(cue.Event); w.Write(cue.Emitter); w.Write(cue.X); w.Write(cue.Y);
                    w.Write((byte)cue.Switches.Count);
                    foreach (SoundSwitch item in cue.Switches) { w.Write(item.Group); w.Write(item.Value); }
                }
            });
        }

        public static SoundBatch Decode(byte[] bytes) {
            return Wire.Read(bytes, DungeonMessage.Audio, r => {
                SoundBatch batch = new SoundBatch { Epoch = r.ReadInt32(), Sequence = r.ReadUInt32(), SentAt = r.ReadDouble() };
                int count = r.ReadByte();
                // The count bytes are checked before any cue is read, so an oversized count fails
                // without reading further.
                if (count > MaxCues) throw new IOException("Audio batch too large.");
                for (int i = 0; i < count; ++i) {
                    SoundCue cue = new SoundCue { Event = r.ReadUInt32(), Emitter = r.ReadUInt32(), X = r.ReadSingle(), Y = r.ReadSingle() };
                    int switches = r.ReadByte();
                    if (switches > MaxSwitches) throw new IOException("Too many audio switches.");
                    for (int s = 0; s < switches; ++s) cue.Switches.Add(new SoundSwitch { Group = r.ReadUInt32(), Value = r.ReadUInt32() });
                    batch.Cues.Add(cue);
                }
                // Reading alone does not catch zero ids, a bad epoch, out-of-range positions or
                // duplicate groups, so the full checks run again.
                batch.Validate();
                return batch;
            });
        }

        /// <summary>
        /// Every violation throws IOException, which Decode's caller receives. Each coordinate goes
        /// through Wire.Range with bounds of ±100000, and a per-cue HashSet catches a group set
        /// twice.
        /// </summary>
        private void Validate() {
            if (Epoch < 1 || Cues.Count > MaxCues) throw new IOException("Invalid audio epoch or count.");
            Wire.Time(SentAt);
            foreach (SoundCue cue in Cues) {
                if (cue == null || cue.Event == 0 || cue.Emitter == 0 || cue.Switches.Count > MaxSwitches) throw new IOException("Invalid sound cue.");
                Wire.Range(cue.X, -100000f, 100000f); Wire.Range(cue.Y, -100000f, 100000f);
                HashSet<uint> groups = new HashSet<uint>();
                foreach (SoundSwitch item in cue.Switches)
                    if (item == null || item.Group == 0 || item.Value == 0 || !groups.Add(item.Group)) throw new IOException("Invalid sound switch.");
            }
        }
    }

    /// <summary>
    /// Guest-side gate that decides whether a batch is played. The batch must belong to the current
    /// epoch, carry a sequence newer than the last accepted one, and not lag too far behind the
    /// latest world snapshot.
    /// </summary>
    public sealed class SoundSequence {
        private int epoch;
        private uint sequence;
        private bool seen;
        /// <summary>
        /// Smallest localTime − senderTime seen so far, which is the least-delayed estimate of the
        /// clock offset. Positive infinity means no sample yet.
        /// </summary>
        private double clockOffset = double.PositiveInfinity;
        private void EnsureEpoch(int currentEpoch) {
            // Switching epochs discards the old numbering and clock estimate, so the first batch
            // of a new epoch is accepted whatever its sequence.
            if (epoch != currentEpoch) { epoch = currentEpoch; sequence = 0; seen = false; clockOffset = double.PositiveInfinity; }
        }
        public void ObserveClock(int currentEpoch, double senderTime, double localTime) {
            // Keeps the minimum. For example, samples of 5.2 and then 5.05 leave 5.05.
            EnsureEpoch(currentEpoch); Wire.Time(senderTime); Wire.Time(localTime); clockOffset = Math.Min(clockOffset, localTime - senderTime);
        }
        public bool Accept(SoundBatch batch, int currentEpoch, double latestSnapshotTime, double localTime = -1) {
            if (batch.Epoch != currentEpoch) return false;
            EnsureEpoch(currentEpoch);
            // The first batch after a reset is taken regardless of its number. After that,
            // Wire.Newer decides.
            if (seen && !Wire.Newer(batch.Sequence, sequence)) return false;
            // The sequence is recorded before the staleness test, so a batch rejected as too old
            // still advances the counter.
            seen = true; sequence = batch.Sequence;
            // Example: with an offset of 5.0 and a localTime of 12.0, the estimated sender time is
            // 7.0. If the snapshot time is 6.8, the bound becomes 7.0, so a batch sent at 6.65
            // fails (it is below 6.7) and one sent at 6.75 passes. With no snapshot and no clock
            // sample, every new sequence is accepted.
            if (localTime >= 0 && !double.IsPositiveInfinity(clockOffset)) latestSnapshotTime = Math.Max(latestSnapshotTime, localTime - clockOffset);
            return latestSnapshotTime <= 0 || batch.SentAt >= latestSnapshotTime - 0.3;
        }
    }

    public sealed class AudioReplication : IDisposable {
        /// <summary>
        /// Serves both sides. On the host, Id numbers the emitter and Switches mirrors its latest
        /// switch values. On the guest, Object is a created proxy and Id is never set. Touched
        /// drives expiry: 10 s on the host, 5 s on the guest.
        /// </summary>
        private sealed class Source {
            public uint Id;
            public GameObject Object;
            public float Touched;
            public readonly Dictionary<uint, uint> Switches = new Dictionary<uint, uint>();
        }

        [HarmonyPatch] private static class Events {
            /// <summary>
            /// Patches every public static PostEvent overload that returns uint. Prefix reads the
            /// first two arguments by position, as the event name or id and the GameObject.
            /// </summary>
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() {
                foreach (System.Reflection.MethodInfo method in typeof(AkSoundEngine).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                    if (method.Name == "PostEvent" && method.ReturnType == typeof(uint)) yield return method;
            }
            /// <summary>
            /// Outside a running session, during replay, or for non-battle events, the original
            /// call proceeds. The host records the cue and still plays the sound locally. A guest
            /// skips the original and reports 0 as the playing id.
            /// </summary>
            [HarmonyPriority(Priority.First)] private static bool Prefix(object __0, GameObject __1, ref uint __result) {
                var session = Session;
                if (session == null || session.Phase != DungeonSession.RunPhase.Running || replaying || !BattleEvent(__0)) return true;
                if (session.IsHost) { session.Audio.Capture(__0, __1); return true; }
                __result = 0; return false;
            }
        }
        [HarmonyPatch] private static class Switches {
            /// <summary>
            /// Takes only three-parameter SetSwitch overloads whose last parameter is a GameObject.
            /// </summary>
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() {
                foreach (System.Reflection.MethodInfo method in typeof(AkSoundEngine).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                    if (method.Name == "SetSwitch" && method.GetParameters().Length == 3 && method.GetParameters()[2].ParameterType == typeof(GameObject)) yield return method;
            }
            /// <summary>
            /// Host only. Stores the switch value on the emitter's Source so that later cues carry
            /// it, which also registers the emitter and refreshes its Touched time. Existing groups
            /// are always updated, but a new group is added only while fewer than MaxSwitches are
            /// held, keeping cues within the encode limit.
            /// </summary>
            private static void Prefix(object __0, object __1, GameObject __2) {
                var session = Session;
                if (session == null || !session.IsHost || session.Phase != DungeonSession.RunPhase.Running || replaying) return;
                Source source = session.Audio.GetSource(__2);
                if (source == null) return;
                uint group = Id(__0);
                if (source.Switches.ContainsKey(group) || source.Switches.Count < SoundBatch.MaxSwitches) source.Switches[group] = Id(__1);
            }
        }

        private static DungeonSession Session { get { return DungeonPlugin.Instance != null ? DungeonPlugin.Instance.Session : null; } }
        /// <summary>
        /// A numeric id counts as a battle event whenever it is nonzero. A name counts only when it
        /// starts with Play_ or Stop_ followed by one of the listed roots, compared
        /// case-insensitively. For example, "play_wpn_x" passes and "Play_UI_x" does not.
        /// </summary>
        private static bool BattleEvent(object id) {
            string name = id as string;
            if (name == null) return id is uint && (uint)id != 0;
            string[] roots = { "WPN_", "ENM_", "OBJ_", "CHR_", "FS_", "VO_", "PLR_", "BOSS_" };
            foreach (var root in roots)
                if (name.StartsWith("Play_" + root, StringComparison.OrdinalIgnoreCase) || name.StartsWith("Stop_" + root, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// A name is resolved to its sound-engine id. An argument that is neither uint nor string
        /// throws on the cast.
        /// </summary>
        private static uint Id(object value) { return value is uint ? (uint)value : AkSoundEngine.GetIDFromString((string)value); }

        public int Captured { get; private set; }
        public int Dispatched { get; private set; }
        public int Dropped { get; private set; }
        public int FailedEvents { get; private set; }
        public int SwitchesApplied { get; private set; }
        public int HurtDispatched { get; private set; }
        public int HurtFailed { get; private set; }

        /// <summary>
        /// Supplies the clock samples that Accept uses to estimate the sender's current time, with
        /// realtimeSinceStartup as the local clock.
        /// </summary>
        public void ObserveClock(int epoch, double senderTime) { sequence.ObserveClock(epoch, senderTime, Time.realtimeSinceStartup); }

        private uint nextSource, nextBatch;
        /// <summary>
        /// Set while this code posts sounds itself, so the patches neither capture nor suppress
        /// those calls. Being per-thread, it affects only calls made on the same thread.
        /// </summary>
        [ThreadStatic] private static bool replaying;
        /// <summary>
        /// Host emitters keyed by Unity instance id. GetSource stops adding new ones at 256.
        /// </summary>
        private readonly Dictionary<int, Source> sources = new Dictionary<int, Source>();
        /// <summary>
        /// Guest proxies keyed by the host's emitter id, capped at 256.
        /// </summary>
        private readonly Dictionary<uint, Source> receivers = new Dictionary<uint, Source>();
        private readonly List<SoundCue> pending = new List<SoundCue>();
        private readonly List<int> expired = new List<int>();
        private readonly List<uint> expiredReceivers = new List<uint>();
        private readonly SoundSequence sequence = new SoundSequence();
        private float nextFlush;
        /// <summary>
        /// Capture time of the oldest queued cue. After a partial flush it is reset to the flush
        /// time.
        /// </summary>
        private float oldest;

        /// <summary>
        /// The character switch is set before the hurt event is posted, and both run under
        /// replaying so the patches let them through uncaptured. Identity throws IOException for an
        /// unknown character. A failed post is not counted while IsSmoke is set.
        /// </summary>
        public void PlayHurt(PlayerController player, int character) {
            if (player == null) return;
            replaying = true;
            try {
                AkSoundEngine.SetSwitch("CHR_Player", CharacterCatalog.Identity(character), player.gameObject);
                uint playing = AkSoundEngine.PostEvent("Play_CHR_general_hurt_01", player.gameObject); ++HurtDispatched;
                if (playing == 0 && !DungeonPlugin.Instance.IsSmoke) ++HurtFailed;
            }
            finally { replaying = false; }
        }

        public int Queued { get { return pending.Count; } }

        /// <summary>
        /// Returns null for a null object, or for a new object once 256 are tracked. A new source
        /// is seeded with the gun's weapon switch and the player's character switch, so cues carry
        /// these even when no SetSwitch call is seen. Every lookup refreshes Touched.
        /// </summary>
        private Source GetSource(GameObject obj) {
            if (obj == null) return null;
            Source source;
            if (!sources.TryGetValue(obj.GetInstanceID(), out source)) {
                if (sources.Count >= 256) return null;
                source = new Source { Id = ++nextSource, Object = obj };
                Gun gun = obj.GetComponent<Gun>();
                if (gun != null && !string.IsNullOrEmpty(gun.gunSwitchGroup)) source.Switches[AkSoundEngine.GetIDFromString("WPN_Guns")] = AkSoundEngine.GetIDFromString(gun.gunSwitchGroup);
                PlayerController player = obj.GetComponent<PlayerController>();
                if (player != null) source.Switches[AkSoundEngine.GetIDFromString("CHR_Player")] = AkSoundEngine.GetIDFromString(player.characterIdentity.ToString());
                sources.Add(obj.GetInstanceID(), source);
            }
            source.Touched = Time.realtimeSinceStartup;
            return source;
        }

        /// <summary>
        /// Nothing is queued once 256 cues are waiting (counted as dropped), or when no source can
        /// be obtained. The hurt event from the secondary player's own object is skipped. So is any
        /// emitter more than 80 units from that player's centre. Switch values are copied at
        /// capture time.
        /// </summary>
        private void Capture(object id, GameObject obj) {
            if (pending.Count >= 256) { ++Dropped; return; }
            Source source = GetSource(obj);
            if (source == null) return;
            Vector3 pos = obj.transform.position; PlayerController guest = GameManager.Instance.SecondaryPlayer;
            if (guest != null && obj == guest.gameObject && Id(id) == AkSoundEngine.GetIDFromString("Play_CHR_general_hurt_01")) return;
            if (guest != null && Vector2.Distance(pos.XY(), guest.CenterPosition) > 80f) return;
            SoundCue cue = new SoundCue { Event = Id(id), Emitter = source.Id, X = pos.x, Y = pos.y };
            foreach (KeyValuePair<uint, uint> item in source.Switches) cue.Switches.Add(new SoundSwitch { Group = item.Key, Value = item.Value });
            if (pending.Count == 0) oldest = Time.realtimeSinceStartup;
            pending.Add(cue); ++Captured;
        }

        /// <summary>
        /// Intended to run repeatedly. It first forgets host sources whose object is destroyed or
        /// has been untouched for 10 s. Then, no more than once per 1/30 s and only with cues
        /// queued, it sends one batch. For example, with 100 queued, 64 go now and 36 wait for the
        /// next flush.
        /// </summary>
        public void Flush(int epoch, LanTransport transport) {
            float now = Time.realtimeSinceStartup; expired.Clear();
            foreach (KeyValuePair<int, Source> source in sources)
                if (source.Value.Object == null || now - source.Value.Touched > 10f) expired.Add(source.Key);
            foreach (int id in expired) sources.Remove(id);
            if (now < nextFlush || pending.Count == 0) return; nextFlush = now + .033333335f;
            // Rather than send late audio, the whole queue counts as dropped when its oldest cue
            // is over 0.25 s old or the transport's oldest pending send is over 150 ms.
            if (now - oldest > .25f || transport.OldestPendingMilliseconds > 150) { Dropped += pending.Count; pending.Clear(); return; }
            SoundBatch batch = new SoundBatch { Epoch = epoch, Sequence = ++nextBatch, SentAt = now };
            // At most 64 cues go per batch; the rest stay queued for the next flush, aged from this one.
            int count = Math.Min(SoundBatch.MaxCues, pending.Count); batch.Cues.AddRange(pending.GetRange(0, count)); pending.RemoveRange(0, count);
            if (pending.Count > 0) oldest = now;
            transport.Send(batch.Encode());
        }

        /// <summary>
        /// A rejected batch counts all its cues as dropped. Each cue reuses or creates the proxy
        /// for its emitter, moves it to the cue position, applies the switches and then posts the
        /// event. All of this runs under replaying, so the guest's event patch lets the calls
        /// through. The finally block clears the flag even if a call throws.
        /// </summary>
        public void Receive(SoundBatch batch, int epoch, WorldSnapshot snapshot) {
            if (!sequence.Accept(batch, epoch, snapshot == null ? 0 : snapshot.SentAt, Time.realtimeSinceStartup)) { Dropped += batch.Cues.Count; return; }
            replaying = true;
            try {
                foreach (SoundCue cue in batch.Cues) {
                    Source source;
                    if (!receivers.TryGetValue(cue.Emitter, out source)) {
                        // Once 256 proxies exist, cues from new emitters are dropped one by one,
                        // while known emitters still play.
                        if (receivers.Count >= 256) { ++Dropped; continue; }
                        source = new Source { Object = new GameObject("GT_NetworkSound") }; receivers.Add(cue.Emitter, source);
                    }
                    source.Touched = Time.realtimeSinceStartup; source.Object.transform.position = new Vector3(cue.X, cue.Y, 0);
                    foreach (SoundSwitch item in cue.Switches) { AkSoundEngine.SetSwitch(item.Group, item.Value, source.Object); ++SwitchesApplied; }
                    uint playing = AkSoundEngine.PostEvent(cue.Event, source.Object); ++Dispatched;
                    if (playing == 0 && !DungeonPlugin.Instance.IsSmoke) ++FailedEvents;
                }
            } finally { replaying = false; }
            Maintain();
        }

        /// <summary>
        /// Destroys proxies unused for 5 s. Keys are collected first because a Dictionary cannot be
        /// modified while it is being enumerated.
        /// </summary>
        public void Maintain() {
            expiredReceivers.Clear();
            foreach (KeyValuePair<uint, Source> item in receivers) if (Time.realtimeSinceStartup - item.Value.Touched > 5f) expiredReceivers.Add(item.Key);
            foreach (uint key in expiredReceivers) { DestroySource(receivers[key]); receivers.Remove(key); }
        }

        private static void DestroySource(Source source) {
            // Unity's null check also covers an object that was already destroyed. Its sounds are
            // stopped before the object is removed.
            if (source.Object == null) return;
            AkSoundEngine.StopAll(source.Object); UnityEngine.Object.Destroy(source.Object);
        }
        /// <summary>
        /// Guest proxies are destroyed. Host sources are only forgotten, because their objects
        /// belong to the game.
        /// </summary>
        public void Dispose() { foreach (Source source in receivers.Values) DestroySource(source); receivers.Clear(); sources.Clear(); pending.Clear(); }
    }
}
