// Stand-in for Unity.Mathematics.Random (working): a deterministic xorshift32 generator.
namespace Unity.Mathematics
{
    public struct Random
    {
        public uint state;

        public Random(uint seed) { state = 0; InitState(seed); }

        // A zero state would stick at zero, so it is replaced by a fixed non-zero seed.
        public void InitState(uint seed = 0x6E624EB7u)
        {
            state = seed != 0 ? seed : 0x6E624EB7u;
            NextState();
        }

        uint NextState()
        {
            uint s = state;
            s ^= s << 13;
            s ^= s >> 17;
            s ^= s << 5;
            state = s;
            return s;
        }

        public uint NextUInt() => NextState() - 1u;

        // Half-open [min, max), from the top 23 bits.
        public float NextFloat(float min, float max) => min + (max - min) * ((NextState() >> 9) * (1f / 8388608f));

        // Half-open [min, max).
        public int NextInt(int min, int max)
        {
            if (max <= min) return min;
            ulong range = (ulong)((long)max - min);
            return (int)(min + (long)((NextState() * range) >> 32));
        }
    }
}
