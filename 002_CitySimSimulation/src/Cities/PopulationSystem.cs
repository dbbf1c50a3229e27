using System;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// <summary>
    /// The residents by age band (20 bands, population.months_per_band months wide), with the
    /// summed education quotient (EQ) and life expectancy (LE) of each band. Once a month the bands
    /// age, children are born, schools and colleges raise EQ, health care and pollution move LE, and
    /// the bands are scaled to the census.
    /// </summary>
    public sealed class PopulationSystem
    {
        public const int Bands = 20;
        public readonly long[] Count = new long[Bands];
        public readonly long[] EqSum = new long[Bands];
        public readonly long[] LeSum = new long[Bands];
        public int WorkforcePercent, WorkforceEq, WorkforceLe;
        public long Workforce, Total;
        /// <summary>Ordinance effects, set by BudgetSystem.ApplyOrdinanceEffects.</summary>
        public bool SmokingBan, AntiDrug, CprTraining, ProReading;

        private readonly IRandom _rng;
        private readonly int _monthsPerBand, _workFirst, _workLast, _startEq, _startLe, _birthsPerMille,
            _schoolEq, _collegeEq, _proReadingEq, _leBase, _leHealth, _leOrdinance, _lePollutionDiv,
            _leAbandonedDiv, _leDrift;
        private readonly int[] _migrantShares;

        public PopulationSystem(IRandom rng, GameData d)
        {
            _rng = rng;
            _monthsPerBand = d.Int("population.months_per_band");
            _workFirst = d.Int("population.workforce_first_band");
            _workLast = d.Int("population.workforce_last_band");
            _migrantShares = d.IntArray("population.migrant_shares");
            _startEq = d.Int("population.start_eq");
            _startLe = d.Int("population.start_le");
            _birthsPerMille = d.Int("population.births_per_mille_per_year");
            _schoolEq = d.Int("population.eq.school_gain");
            _collegeEq = d.Int("population.eq.college_gain");
            _proReadingEq = d.Int("population.eq.pro_reading_gain");
            _leBase = d.Int("population.le.base");
            _leHealth = d.Int("population.le.health_bonus");
            _leOrdinance = d.Int("population.le.ordinance_bonus");
            _lePollutionDiv = d.Int("population.le.pollution_divisor");
            _leAbandonedDiv = d.Int("population.le.abandoned_units_per_year");
            _leDrift = d.Int("population.le.drift_divisor");
            WorkforceEq = _startEq;
            WorkforceLe = _startLe;
        }

        /// <summary>Monthly step. Draws only from the economy stream, in a fixed order.</summary>
        public void Update(int normalPopulation, long pollutionTotal, int abandonedUnits, int healthCapacity,
                           int schoolCapacity, int collegeCapacity)
        {
            // Ageing: one band-width's share of each band moves up; the oldest band's share dies.
            for (int b = Bands - 1; b >= 0; b--)
            {
                long move = Count[b] / _monthsPerBand + (_rng.Below(_monthsPerBand) < Count[b] % _monthsPerBand ? 1 : 0);
                long eq = Share(EqSum[b], move, Count[b]), le = Share(LeSum[b], move, Count[b]);
                Count[b] -= move; EqSum[b] -= eq; LeSum[b] -= le;
                if (b + 1 < Bands) { Count[b + 1] += move; EqSum[b + 1] += eq; LeSum[b + 1] += le; }
            }
            // Births from the adults, with no schooling yet and the current life expectancy.
            long births = PeopleInBands(_workFirst, _workLast) * _birthsPerMille / 12000;
            Count[0] += births;
            LeSum[0] += births * _startLe;

            // Scale to the census: newcomers arrive by the migrant shares, a shrinking city loses
            // the same fraction of every band.
            long total = PeopleInBands(0, Bands - 1), census = Math.Max(0, normalPopulation);
            if (census > total)
            {
                long add = census - total, added = 0;
                int shareSum = 0;
                foreach (int s in _migrantShares) shareSum += s;
                for (int b = 0; b < Bands && shareSum > 0; b++)
                {
                    long n = b == Bands - 1 ? add - added : add * _migrantShares[b] / shareSum;
                    Count[b] += n; EqSum[b] += n * _startEq; LeSum[b] += n * _startLe;
                    added += n;
                }
            }
            else if (census < total)
                // Scaled cumulatively, so the bands add up to the census exactly.
                for (long b = 0, cum = 0, kept = 0; b < Bands; b++)
                {
                    cum += Count[b];
                    long keep = cum * census / total - kept;
                    kept += keep;
                    EqSum[b] = Share(EqSum[b], keep, Count[b]); LeSum[b] = Share(LeSum[b], keep, Count[b]);
                    Count[b] = keep;
                }

            // Schooling: the covered children and students gain EQ.
            Teach(1, 2, Math.Min(PeopleInBands(1, 2), schoolCapacity), _schoolEq + (ProReading ? _proReadingEq : 0));
            Teach(3, 3, Math.Min(PeopleInBands(3, 3), collegeCapacity), _collegeEq);

            // Health: LE drifts toward a target set by health care, ordinances, pollution and
            // abandoned homes.
            long covered = births > 0 ? Math.Min(100, healthCapacity * 100L / births) : healthCapacity > 0 ? 100 : 0;
            long target = _leBase + _leHealth * covered / 100 - pollutionTotal / _lePollutionDiv
                          - abandonedUnits / _leAbandonedDiv
                          + _leOrdinance * ((SmokingBan ? 1 : 0) + (AntiDrug ? 1 : 0) + (CprTraining ? 1 : 0));
            for (int b = 0; b < Bands; b++)
                if (Count[b] > 0) LeSum[b] += (target * Count[b] - LeSum[b]) / _leDrift;

            Total = PeopleInBands(0, Bands - 1);
            Workforce = PeopleInBands(_workFirst, _workLast);
            WorkforcePercent = Total > 0 ? (int)(Workforce * 100 / Total) : 0;
            if (Workforce > 0)
            {
                long eq = 0, le = 0;
                for (int b = _workFirst; b <= _workLast; b++) { eq += EqSum[b]; le += LeSum[b]; }
                WorkforceEq = (int)(eq / Workforce);
                WorkforceLe = (int)(le / Workforce);
            }
        }

        /// <summary>People in bands fromBand..toBand, both included.</summary>
        public long PeopleInBands(int fromBand, int toBand)
        {
            long n = 0;
            for (int b = Math.Max(0, fromBand); b <= toBand && b < Bands; b++) n += Count[b];
            return n;
        }

        public int AverageEq(int band) => Count[band] > 0 ? (int)(EqSum[band] / Count[band]) : 0;
        public int AverageLe(int band) => Count[band] > 0 ? (int)(LeSum[band] / Count[band]) : 0;

        private void Teach(int from, int to, long pupils, int gain)
        {
            long people = PeopleInBands(from, to);
            if (people <= 0 || pupils <= 0) return;
            for (int b = from; b <= to; b++) EqSum[b] += pupils * gain * Count[b] / people;
        }

        /// <summary>The part of a band's sum carried by <paramref name="part"/> of its <paramref name="of"/> people.</summary>
        private static long Share(long sum, long part, long of) => of > 0 ? sum * part / of : 0;
    }
}
