/*
 * Eases a stored offset toward each new target with exponential smoothing. It snaps straight to
 * the target on first use, after Clear, when time runs backwards, or when the target moves more
 * than 2 units in summed axis distance.
 */
using System;

namespace GungeonTogether.Lan
{
    /// <summary>Render-frame low-pass filter for room-camera offsets.</summary>
    public sealed class CameraOffsetFilter
    {
        private float x, y;
        private double last;
        private bool initialized;
        public void Update(float targetX, float targetY, double now, out float resultX, out float resultY)
        {
            if (!initialized || now < last || Math.Abs(targetX - x) + Math.Abs(targetY - y) > 2f)
            {
                x = targetX;
                y = targetY;
                initialized = true;
            }
            else
            {
                // The rate is 25 per second, and the elapsed time is capped at 0.1 s. A 0.016 s
                // frame gives blend ≈ 1 − e^−0.4 ≈ 0.33. A gap of 0.1 s or more gives at most ≈
                // 0.918, so the value never jumps fully to the target here.
                float blend = (float)(1.0 - Math.Exp(-Math.Min(.100, now - last) * 25.0));
                x += (targetX - x) * blend;
                y += (targetY - y) * blend;
            }
            last = now;
            resultX = x;
            resultY = y;
        }
        public void Clear() { initialized = false; }
    }
}
