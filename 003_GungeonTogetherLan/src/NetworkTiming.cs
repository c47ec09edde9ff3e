/*
 * Decides whether a periodic task is due, advancing the caller's deadline or resyncing it after a
 * stall.
 */
namespace GungeonTogether.Lan {
    public static class NetworkTiming {
        public static bool Due(ref double next, double now, double interval) {
            if (now + 0.000001d < next) {
                return false;
            }
            next = now - next > interval ? now + interval : next + interval;
            return true;
        }
    }
}
