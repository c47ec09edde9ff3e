/*
 * Carries a player's position snapshot over the wire and predicts a local offset from it.
 * PlayerMotion writes and reads a fixed field order through Wire, and it validates field ranges
 * both before encoding and after decoding. MovementPrediction stores input commands through Record
 * and drops the ones a newer snapshot acknowledges through Observe. Offset then integrates the
 * remaining commands over the last 0.1 s, adds a fading correction and caps the total length.
 * Clear returns everything to the empty state.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GungeonTogether.Lan
{
    public sealed class PlayerMotion
    {
        public int Epoch, RoomX, RoomY;
        public uint Sequence, InputSequence;
        public double SentAt;
        public float X, Y, Speed;
        public float FootX, FootY, HalfWidth = .25f, HalfHeight = .25f, CameraX, CameraY, CameraZ, CameraSize = 7f;
        public bool AllowPrediction, CameraFollowsPlayer;
        /// <summary>
        /// Validate runs before anything is written. The field order here must match Decode
        /// exactly, field for field.
        /// </summary>
        public byte[] Encode()
        {
            Validate();
            return Wire.Write(DungeonMessage.Motion, w => { w.Write(Epoch); w.Write(Sequence); w.Write(SentAt); w.Write(InputSequence); w.Write(X); w.Write(Y); w.Write(Speed); w.Write(RoomX); w.Write(RoomY); w.Write(FootX); w.Write(FootY); w.Write(HalfWidth); w.Write(HalfHeight); w.Write(CameraX); w.Write(CameraY); w.Write(CameraZ); w.Write(CameraSize); w.Write(AllowPrediction); w.Write(CameraFollowsPlayer); });
        }
        public static PlayerMotion Decode(byte[] bytes)
        {
            return Wire.Read(bytes, DungeonMessage.Motion, r => { var m = new PlayerMotion { Epoch = r.ReadInt32(), Sequence = r.ReadUInt32(), SentAt = r.ReadDouble(), InputSequence = r.ReadUInt32(), X = r.ReadSingle(), Y = r.ReadSingle(), Speed = r.ReadSingle(), RoomX = r.ReadInt32(), RoomY = r.ReadInt32(), FootX = r.ReadSingle(), FootY = r.ReadSingle(), HalfWidth = r.ReadSingle(), HalfHeight = r.ReadSingle(), CameraX = r.ReadSingle(), CameraY = r.ReadSingle(), CameraZ = r.ReadSingle(), CameraSize = r.ReadSingle(), AllowPrediction = r.ReadBoolean(), CameraFollowsPlayer = r.ReadBoolean() }; m.Validate(); return m; });
        }
        /// <summary>
        /// Epoch must be at least 1. Room coordinates are widened to long before Math.Abs, because
        /// Math.Abs(int.MinValue) throws OverflowException.
        /// </summary>
        private void Validate()
        {
            if (Epoch < 1 || Math.Abs((long)RoomX) > 100000 || Math.Abs((long)RoomY) > 100000) throw new IOException("Invalid motion epoch/room.");
            Wire.Time(SentAt);
            Wire.Range(X,-100000,100000); Wire.Range(Y,-100000,100000); Wire.Range(Speed,0,100);
            Wire.Range(FootX,-10,10); Wire.Range(FootY,-10,10); Wire.Range(HalfWidth,.01f,3); Wire.Range(HalfHeight,.01f,3);
            Wire.Range(CameraX,-100000,100000); Wire.Range(CameraY,-100000,100000); Wire.Range(CameraZ,-100000,100000); Wire.Range(CameraSize,.01f,10000);
        }
    }

    public sealed class MovementPrediction
    {
        /// <summary>
        /// MaxWindow bounds how far back input is integrated. StaleAfter is how long after the last
        /// snapshot prediction still applies, and MaxDistance caps the offset's length.
        /// </summary>
        public const double MaxWindow = .1, StaleAfter = .15;
        public const float MaxDistance = .65f;
        /// <summary>
        /// A command with any of these button bits set clears the buffer and blocks prediction for
        /// 0.2 s in Record. Offset skips such commands.
        /// </summary>
        private const ulong MotionActions = (1UL << 9) | (1UL << 10) | (1UL << 12) | (1UL << 28);
        private sealed class Command { public uint Sequence; public double Time; public float X, Y; public ulong Buttons; }
        private readonly List<Command> commands = new List<Command>();
        /// <summary>
        /// received is when the current motion arrived, and Offset returns zero until blockedUntil.
        /// The correction fields hold the gap measured at the last fresh snapshot and the time it
        /// was measured.
        /// </summary>
        private PlayerMotion motion; private double received, blockedUntil; private float correctionX, correctionY; private double correctedAt;
        public const double CorrectionDuration = .06;
        public int Pending { get { return commands.Count; } } public int Resets { get; private set; } public int PredictedFrames { get; private set; }
        public PlayerMotion Motion { get { return motion; } }

        /// <summary>
        /// A sampledFrame of 0 stores the command at now, with no backdating.
        /// </summary>
        public void Record(RemoteInput input, double now) { Record(input, now, 0); }
        public void Record(RemoteInput input, double now, double sampledFrame)
        {
            if (motion != null && input.Epoch != motion.Epoch) return;
            // A sequence that Wire.Newer does not report as newer than the last stored one is
            // dropped, which keeps the list in sequence order.
            if (commands.Count > 0 && !Wire.Newer(input.Sequence, commands[commands.Count - 1].Sequence)) return;
            // Backdate by the reported previous frame, capped at 25 ms and kept in order.
            double time = now - Math.Max(0, Math.Min(.025, sampledFrame));
            // Time must never decrease, because Offset treats the next command's Time as the end
            // of this one.
            if (commands.Count > 0) time = Math.Max(time, commands[commands.Count - 1].Time);
            commands.Add(new Command { Sequence = input.Sequence, Time = time, X = input.MoveX, Y = input.MoveY, Buttons = input.Buttons });
            while (commands.Count > 128) commands.RemoveAt(0);
            // This runs after the 128-entry trim, so the command just added is wiped too.
            if ((input.Buttons & MotionActions) != 0) { blockedUntil = now + .2; commands.Clear(); }
        }

        public bool Observe(PlayerMotion value, double now)
        {
            // Returns false for an older epoch, or for a sequence that is not newer within the
            // same epoch, leaving all state untouched.
            if (motion != null && (value.Epoch < motion.Epoch || (value.Epoch == motion.Epoch && !Wire.Newer(value.Sequence, motion.Sequence)))) return false;
            bool newEpoch = motion == null || value.Epoch != motion.Epoch;
            bool roomChanged = motion != null && value.Epoch == motion.Epoch && (value.RoomX != motion.RoomX || value.RoomY != motion.RoomY);
            // A snapshot counts as a jump if it starts a new epoch, changes room, moves more than
            // 1.5 units (2.25 is 1.5 squared), or disallows prediction. When motion is null,
            // newEpoch is true and short-circuits, so motion is never dereferenced.
            bool teleport = newEpoch || roomChanged || ((value.X - motion.X) * (value.X - motion.X) + (value.Y - motion.Y) * (value.Y - motion.Y) > 2.25f) || !value.AllowPrediction;
            // Measure where the previous prediction believed the player was.
            float oldX = 0, oldY = 0;
            // The old predicted position must be captured before motion is replaced.
            if (!teleport && motion.AllowPrediction) { Offset(now, true, out oldX, out oldY); oldX += motion.X; oldY += motion.Y; }
            if (teleport)
            {
                if (roomChanged && motion != null && (value.X - motion.X) * (value.X - motion.X) + (value.Y - motion.Y) * (value.Y - motion.Y) < 2.25f)
                {
                    // Room ownership changes may produce a small coordinate discontinuity.
                    // Drop only the acknowledged commands and allow prediction again at once.
                    commands.RemoveAll(c => !Wire.Newer(c.Sequence, value.InputSequence)); blockedUntil = now;
                }
                else { commands.Clear(); blockedUntil = now + .05; }
                // Any jump discards the pending correction and counts one reset.
                correctionX = correctionY = 0; Resets++;
            }
            else commands.RemoveAll(c => !Wire.Newer(c.Sequence, value.InputSequence));
            // Stale motion is intentionally displayed without predictive offsets (or blends
            // a short remaining correction). Capture this before `received` is refreshed.
            bool renderedFresh = !teleport && motion.AllowPrediction && now - received <= StaleAfter;
            motion = value; received = now;
            if (renderedFresh)
            {
                correctionX = correctionY = 0;
                // The correction is zeroed first so that this Offset call measures only the new
                // input offset. This call also increments PredictedFrames.
                float newX, newY; Offset(now, true, out newX, out newY);
                // The correction is the old prediction minus the new one, so the displayed
                // position does not jump at correctedAt. For example, an old prediction of 5.2
                // against a new snapshot of 5.0 plus an offset of 0.1 gives a correction of 0.1.
                correctionX = oldX - (value.X + newX); correctionY = oldY - (value.Y + newY);
                // Keep the correction small.
                float d = (float)Math.Sqrt(correctionX * correctionX + correctionY * correctionY);
                if (d > MaxDistance) { correctionX *= MaxDistance / d; correctionY *= MaxDistance / d; }
                correctedAt = now;
            }
            return true;
        }

        public void Offset(double now, bool enabled, out float x, out float y)
        {
            x = y = 0;
            // Returns zero while blocked, when motion is missing or disallows prediction, or once
            // the snapshot is more than 0.15 s old.
            if (!enabled || motion == null || !motion.AllowPrediction || now < blockedUntil || now - received > StaleAfter) return;
            double oldest = now - MaxWindow;
            for (int i = 0; i < commands.Count; i++)
            {
                Command c = commands[i]; if (!Wire.Newer(c.Sequence, motion.InputSequence) || (c.Buttons & MotionActions) != 0) continue;
                double end = i + 1 < commands.Count ? commands[i + 1].Time : now;
                // Each command runs from its Time to the next command's Time, or to now for the
                // last one, clipped to start no earlier than now − MaxWindow. With commands at
                // 0.95 and 1.00 and now at 1.03, the first contributes 0.05 s and the second 0.03
                // s.
                double dt = Math.Max(0, end - Math.Max(oldest, c.Time));
                x += c.X * motion.Speed * (float)dt; y += c.Y * motion.Speed * (float)dt;
            }
            // Make measured corrections converge over a bounded interval.
            float blend = (float)Math.Max(0, 1 - (now - correctedAt) / CorrectionDuration);
            // The correction fades linearly from full at correctedAt to nothing 0.06 s later; at
            // 0.03 s, half of it remains.
            x += correctionX * blend; y += correctionY * blend;
            float distance = (float)Math.Sqrt(x * x + y * y);
            if (distance > MaxDistance) { x *= MaxDistance / distance; y *= MaxDistance / distance; }
            // PredictedFrames counts every call that yields a non-zero offset, including the call
            // made inside Observe.
            if (Math.Abs(x) + Math.Abs(y) > 1E-5f) PredictedFrames++;
        }
        /// <summary>
        /// Uses the same 0.15 s limit that Offset applies.
        /// </summary>
        public bool Fresh(double now) { return motion != null && now - received <= StaleAfter; }
        /// <summary>
        /// After Clear, the next Observe is treated as a new epoch.
        /// </summary>
        public void Clear() { motion = null; commands.Clear(); received = blockedUntil = correctedAt = 0; correctionX = correctionY = 0; }
    }
}
