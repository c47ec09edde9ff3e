using System;

namespace GungeonTogether.Lan
{
    /// <summary>Fixed-interval scheduling that skips ahead instead of bursting after a long stall.</summary>
    public static class NetworkTiming
    {
        public static bool Due(ref double next, double now, double interval)
        {
            // The 1 µs tolerance absorbs floating-point error so that a tick landing exactly on
            // time is not missed.
            if (now + .000001 < next)
                return false;
            // After a stall longer than one interval, the schedule is rebased to now. For example,
            // with next=1.0, now=1.5 and interval 0.1, next becomes 1.6 and no burst of catch-up
            // sends follows.
            next = now - next > interval ? now + interval : next + interval;
            return true;
        }
    }

    /// <summary>Chooses 30 or 60 Hz from capture cost and send backlog, reviewed at most once per second.</summary>
    public sealed class AdaptiveSnapshotRate
    {
        private double nextReview;
        private double cost;
        public int Hertz { get; private set; }
        public AdaptiveSnapshotRate() { Hertz = 60; }

        public void Observe(double now, double captureMilliseconds, int pendingBytes, double pendingMilliseconds)
        {
            // Exponential moving average with weight 0.2 on each new sample; negative timings
            // count as zero.
            cost += (Math.Max(0, captureMilliseconds) - cost) * .2;
            if (now < nextReview)
                return;
            // The thresholds form a hysteresis band: between them, the current rate is kept.
            if (captureMilliseconds > 8 || cost > 5 || pendingBytes > 48 * 1024 || pendingMilliseconds > 50)
                Hertz = 30;
            else if (cost < 3 && pendingBytes < 8 * 1024 && pendingMilliseconds < 20)
                Hertz = 60;
            nextReview = now + 1;
        }
    }
}
