using System;

namespace CitySim.Hud
{
    /// <summary>
    /// Timeline of the live top-left readouts (population and cash), recorded at
    /// simulation ticks, giving the optional /h rate beside them. The rate is measured
    /// from the newest retained sample at least LookBackTicks old.
    /// </summary>
    public sealed class ReadoutHistory
    {
        public const double TicksPerHour = 12.5; // 1 day = 300 ticks, 1 day = 24 hours
        /// <summary>
        /// Just over one hour of ticks, so a rate always spans at least an hour.
        /// </summary>
        public const int LookBackTicks = 13;

        /// <summary>
        /// Ring buffer: once full, each new sample overwrites the oldest.
        /// </summary>
        private const int Size = 32;
        private readonly int[] _tick = new int[Size];
        private readonly long[] _pop = new long[Size], _funds = new long[Size];
        private int _count, _next;

        /// <summary>Forget the timeline.</summary>
        public void Reset() { _count = 0; _next = 0; }

        /// <summary>A tick of actual progress; a repeated tick is ignored, an earlier one restarts the timeline.</summary>
        public void Record(int tick, long population, long funds)
        {
            if (_count > 0)
            {
                // The newest sample sits just before _next.
                int lastTick = _tick[(_next + Size - 1) % Size];
                if (tick == lastTick) return;
                // An earlier tick means time went back, so the older samples no longer apply.
                if (tick < lastTick) Reset();
            }
            _tick[_next] = tick; _pop[_next] = population; _funds[_next] = funds;
            _next = (_next + 1) % Size;
            if (_count < Size) _count++;
        }

        /// <summary>Average hourly change since the baseline sample. False until a sample is that far back.</summary>
        public bool PerHour(int tick, long population, long funds, out long populationPerHour, out long fundsPerHour)
        {
            populationPerHour = 0; fundsPerHour = 0;
            int baseline = -1;
            // Walk newest to oldest; the first sample old enough becomes the baseline.
            for (int i = 0; i < _count; i++)
            {
                int idx = (_next - 1 - i + Size) % Size;
                if (tick - _tick[idx] >= LookBackTicks) { baseline = idx; break; }
            }
            if (baseline < 0) return false;
            // With a baseline 13 ticks back and population up 26, this gives 26 × 12.5 / 13 = 25
            // per hour. The span is at least 13, so there is never a division by zero.
            double scale = TicksPerHour / (tick - _tick[baseline]);
            populationPerHour = (long)Math.Round((population - _pop[baseline]) * scale);
            fundsPerHour = (long)Math.Round((funds - _funds[baseline]) * scale);
            return true;
        }
    }
}
