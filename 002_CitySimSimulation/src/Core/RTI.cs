using System;

namespace CitySim.Simulation.Core
{
    /// <summary>
    /// splitmix64 generator over an unsigned 64-bit state.
    /// </summary>
    public sealed class SplitMixRandom : IRandom
    {
        private ulong _s;

        public SplitMixRandom(ulong seed)
        {
            _s = seed;
        }

        /// <summary>Seed value as raw 64 bits</summary>
        public ulong State
        {
            get { return _s; }
            set { _s = value; }
        }

        private ulong NextRaw()
        {
            // splitmix64: advance state by the golden-ratio odd constant
            unchecked
            {
                // The state is advanced before mixing; writing State therefore restores the exact
                // position in the stream.
                ulong z = (_s += 0x9E3779B97F4A7C15UL);
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5D9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                return z ^ (z >> 31);
            }
        }

        public int Next15()
        {
            // The top 15 bits of the mixed output, range 0..32767.
            return (int)(NextRaw() >> 49); // 15 bits
        }

        public int Below(int n)
        {
            if (n <= 0) throw new ArgumentOutOfRangeException(nameof(n));
            // Plain modulo of the 64-bit output, range 0..n-1.
            return (int)(NextRaw() % (ulong)n);
        }

        public int Inclusive(int n)
        {
            // Range 0..n, both ends included.
            return Below(n + 1);
        }
    }

    /// <summary>
    /// One splitmix64 stream per engine subsystem, in a fixed order of names.
    /// Each stream is seeded from the city seed and 1000 + its index.
    /// </summary>
    public sealed class RandomStreams
    {
        /// <summary>
        /// The position in this list fixes each stream's seed salt and its slot in SaveStates;
        /// reordering changes every stream and the meaning of saved states.
        /// </summary>
        public static readonly string[] Names = {
            "terrain", "growth", "trips", "maps", "economy", "weather", "disasters", "tools" };

        private readonly SplitMixRandom[] _streams;

        public RandomStreams(ulong citySeed)
        {
            _streams = new SplitMixRandom[Names.Length];
            for (int i = 0; i < Names.Length; i++)
                _streams[i] = new SplitMixRandom(DeterministicRng.Stream(citySeed, (ulong)(1000 + i)).NextUInt64());
        }

        public IRandom Growth { get { return _streams[1]; } }

        public IRandom Trips { get { return _streams[2]; } }

        public IRandom Maps { get { return _streams[3]; } }

        public IRandom Economy { get { return _streams[4]; } }

        public IRandom Weather { get { return _streams[5]; } }

        public IRandom Disasters { get { return _streams[6]; } }

        public IRandom Tools { get { return _streams[7]; } }

        /// <summary>Stream states captured for the save</summary>
        public ulong[] SaveStates()
        {
            var s = new ulong[_streams.Length];
            for (int i = 0; i < s.Length; i++) s[i] = _streams[i].State;
            return s;
        }

        /// <summary>Restores saved stream states so a loaded run continues exactly</summary>
        public void LoadStates(ulong[] s)
        {
            // Only the overlapping slots are restored; extra saved states are ignored and missing
            // ones keep their constructor seeding.
            for (int i = 0; i < s.Length && i < _streams.Length; i++) _streams[i].State = s[i];
        }
    }
}
