// Stand-in for UnityEngine.Random (UnityEngine.CoreModule): Unity's xorshift128 generator, seeded as
// Unity seeds it, with a state that can be read and put back. The same seed gives the same numbers.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State
        {
            internal uint s0, s1, s2, s3;
        }

        private static State _state = Seeded(Environment.TickCount);

        public static State state { get => _state; set => _state = value; }

        public static void InitState(int seed) => _state = Seeded(seed);

        private static State Seeded(int seed)
        {
            var s = new State { s0 = (uint)seed };
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
            return s;
        }

        private static uint Next()
        {
            uint t = _state.s0 ^ (_state.s0 << 11);
            _state.s0 = _state.s1; _state.s1 = _state.s2; _state.s2 = _state.s3;
            _state.s3 = _state.s3 ^ (_state.s3 >> 19) ^ t ^ (t >> 8);
            return _state.s3;
        }

        /// <summary>0 to 1, both included.</summary>
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;


        /// <summary>min included, max excluded (min when they are equal).</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive > maxExclusive) (minInclusive, maxExclusive) = (maxExclusive + 1, minInclusive + 1);
            return minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
        }
    }
}
