namespace CitySim.Simulation.Core
{
    /// <summary>
    /// A generator keyed on a seed and a stream number: the same pair gives the same sequence on
    /// every machine (integer arithmetic only; doubles are built from the top 53 bits).
    /// Streams with different numbers are independent, so drawing from one never moves another.
    /// </summary>
    public sealed class DeterministicRng
    {
        private ulong _s0, _s1, _s2, _s3;

        private DeterministicRng(ulong seed, ulong streamId)
        {
            // xoshiro256** state filled from splitmix64 over the seed mixed with the stream number.
            ulong x = seed ^ Mix(streamId + 0x632BE59BD9B4E019UL);
            _s0 = Mix(x += 0x9E3779B97F4A7C15UL);
            _s1 = Mix(x += 0x9E3779B97F4A7C15UL);
            _s2 = Mix(x += 0x9E3779B97F4A7C15UL);
            _s3 = Mix(x + 0x9E3779B97F4A7C15UL);
        }

        public static DeterministicRng Stream(ulong seed, ulong streamId)
        {
            return new DeterministicRng(seed, streamId);
        }

        private static ulong Mix(ulong z)
        {
            unchecked
            {
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5D9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                return z ^ (z >> 31);
            }
        }

        private static ulong Rotl(ulong x, int k)
        {
            return (x << k) | (x >> (64 - k));
        }

        public ulong NextUInt64()
        {
            unchecked
            {
                ulong result = Rotl(_s1 * 5, 7) * 9;
                ulong t = _s1 << 17;
                _s2 ^= _s0;
                _s3 ^= _s1;
                _s1 ^= _s2;
                _s0 ^= _s3;
                _s2 ^= t;
                _s3 = Rotl(_s3, 45);
                return result;
            }
        }

        /// <summary>Uniform in [0, 1).</summary>
        public double NextDouble()
        {
            return (NextUInt64() >> 11) * (1.0 / 9007199254740992.0);
        }
    }
}
