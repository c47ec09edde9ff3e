// Stand-in for UnityEngine.Random: a xorshift128 generator whose whole state can be read and restored.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State { internal int s0, s1, s2, s3; }

        static State current = Seeded(Environment.TickCount);

        static State Seeded(int seed)
        {
            var s = new State { s0 = seed };
            s.s1 = s.s0 * 1812433253 + 1; s.s2 = s.s1 * 1812433253 + 1; s.s3 = s.s2 * 1812433253 + 1;
            return s;
        }
        public static void InitState(int seed) => current = Seeded(seed);
        [Obsolete] public static int seed { set => InitState(value); }
        public static State state { get => current; set => current = value; }

        static uint Next()
        {
            uint t = (uint)current.s0 ^ ((uint)current.s0 << 11);
            current.s0 = current.s1; current.s1 = current.s2; current.s2 = current.s3;
            current.s3 = (int)((uint)current.s3 ^ ((uint)current.s3 >> 19) ^ t ^ (t >> 8));
            return (uint)current.s3;
        }

        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : min + (int)(Next() % (uint)(max - min));
        public static Vector2 insideUnitCircle { get { float a = value * Mathf.PI * 2f, r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); } }
    }
}
