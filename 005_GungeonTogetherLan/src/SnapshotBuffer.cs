using System;
using System.Collections.Generic;

namespace GungeonTogether.Lan {

// Converts two clocks (sender playback and receiver monotonic arrival) into an
// adaptive render timeline. Only the smallest receiver-vs-sender offset ever
// observed is retained; recovering from jitter therefore catches up instead of
// leaving the client permanently frozen at its original startup delay.
public sealed class SnapshotBuffer<T> where T : class
{
    private sealed class Frame {
        public T Value;
        public uint Sequence;
        public double Time;
    }
    private readonly double delay;
    private readonly List<Frame> frames = new List<Frame>();
    private double offset;
    private double playback = double.NegativeInfinity;

    public int Count {
        get {
            return frames.Count;
        }
    }

    public SnapshotBuffer(double delay) {
        // A negative delay is clamped to zero, so the render timeline never runs ahead of the
        // lowest observed arrival offset.
        this.delay = Math.Max(0.0, delay);
    }

    // Duplicate/reordered sequences and non-finite values are ignored.
    public bool Push(T value, uint sequence, double sentAt, double receivedAt) {
        if (value == null || !Finite(sentAt) || !Finite(receivedAt) || sentAt < 0.0) {
            return false;
        }
        if (frames.Count != 0) {
            Frame latest = frames[frames.Count - 1];
            // Sequence order is compared with wraparound: latest 0xFFFFFFFF followed by 0 gives a
            // difference of 1, so it is accepted. Times must also strictly increase so that
            // interpolation spans never have zero length.
            if (unchecked((int)(sequence - latest.Sequence)) <= 0 || sentAt <= latest.Time) {
                return false;
            }
            // Example: if frames arrive 5.20s and then 5.05s after they were sent, the offset
            // becomes 5.05 and stays there even when later frames arrive later.
            offset = Math.Min(offset, receivedAt - sentAt);
        } else {
            offset = receivedAt - sentAt;
        }
        frames.Add(new Frame {Value = value, Sequence = sequence, Time = sentAt});
        // At most 32 frames are kept; the oldest is dropped once that is exceeded.
        if (frames.Count > 32) {
            frames.RemoveAt(0);
        }
        return true;
    }

    // Playback moves forward at wall-clock speed and may pause if one snapshot
    // is missing; it never sprints to "newest". The returned values are logical
    // frames which the caller interpolates by blend exactly once.
    public bool Sample(double now, out T from, out T to, out float blend) {
        from = null;
        to = null;
        blend = 0f;
        if (frames.Count == 0 || !Finite(now)) {
            return false;
        }
        // Playback never moves backward. Example: now 105.0, offset 5.0 and delay 0.12 give a
        // target of 99.88.
        double target = Math.Max(playback, now - offset - delay);
        // Clamping to the newest frame makes playback hold on it instead of extrapolating.
        target = Math.Min(target, frames[frames.Count - 1].Time);
        playback = target;
        // At least two frames are always kept, so a span can still be formed once the next frame
        // arrives.
        while (frames.Count > 2 && frames[1].Time <= target) {
            frames.RemoveAt(0);
        }
        Frame start = frames[0];
        Frame end = frames.Count > 1 ? frames[1] : start;
        // Once the target has passed the second frame, both outputs are that frame with blend 0.
        if (target >= end.Time) {
            start = end;
        }
        from = start.Value;
        to = end.Value;
        if (end.Time > start.Time) {
            blend = (float)Math.Max(0.0, Math.Min(1.0, (target - start.Time) / (end.Time - start.Time)));
        }
        return true;
    }

    public void Clear() {
        frames.Clear();
        playback = double.NegativeInfinity;
    }

    private static bool Finite(double value) {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}

}
