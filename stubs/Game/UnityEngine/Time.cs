// Stand-in for UnityEngine.Time: a real clock sampled once per frame of the loop, scaled by timeScale.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double frameStart, lastFrameStart;
        static float scale = 1f;

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        public static float time { get; private set; }
        public static double timeAsDouble => time;
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime { get; private set; }
        /// <summary>
        /// timeSinceLevelLoad and fixedTime both return time here: the first is never reset on a
        /// scene load, and the second does not step by fixedDeltaTime as Unity's does.
        /// </summary>
        public static float timeSinceLevelLoad => time;
        public static int frameCount { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => time;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale
        {
            get => scale;
            set { if (value < 0f) throw new System.ArgumentException("Time.timeScale can't be negative"); scale = value; }
        }

        internal static void BeginFrame()
        {
            lastFrameStart = frameStart;
            frameStart = clock.Elapsed.TotalSeconds;
            float raw = frameCount == 0 ? 0f : (float)(frameStart - lastFrameStart);
            unscaledDeltaTime = raw;
            float capped = raw > maximumDeltaTime ? maximumDeltaTime : raw;
            deltaTime = capped * scale;
            smoothDeltaTime = frameCount == 0 ? deltaTime : smoothDeltaTime * 0.8f + deltaTime * 0.2f;
            unscaledTime = (float)frameStart;
            time += deltaTime;
        }

        internal static void EndFrame() => frameCount++;
    }
}
