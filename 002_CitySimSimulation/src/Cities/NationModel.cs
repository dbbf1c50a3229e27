using System;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// <summary>
    /// The national economy around the city: a business cycle of trends (0 falling, 1 steady,
    /// 2 rising, 3 booming) that the nation revises now and then, and the national population and
    /// value growing by the trend.
    /// </summary>
    public sealed class NationModel
    {
        public int Trend, CycleIndex;
        public bool RevisedThisMonth;
        public long PopulationThousands, Value;

        private readonly int[] _cycle, _popGrowth, _valueGrowth;
        private readonly int _reviseChance, _valueRand;

        public NationModel(int foundingYear, int difficulty, GameData d)
        {
            _cycle = d.IntArray("nation.cycle");
            _popGrowth = d.IntArray("nation.population_growth_per_mille");
            _valueGrowth = d.IntArray("nation.value_growth_per_mille");
            _reviseChance = d.Int("budget.prime.revise_chance");
            _valueRand = d.Int("nation.value_rand_per_mille");
            int years = Math.Max(0, foundingYear - d.Int("nation.base_year"));
            // A later founding year starts further along the cycle, with more people.
            CycleIndex = years % _cycle.Length;
            PopulationThousands = d.Long("nation.start_population_thousands")
                                  + years * d.Long("nation.population_thousands_per_year");
            Value = d.Long("nation.start_value");
            // The difficulty sets the opening trend, as it does the city's.
            Trend = d.Int("budget.start_trend." + difficulty);
        }

        /// <summary>One month: maybe revise (step the cycle), then grow by the trend.
        /// Draws twice from <paramref name="rng"/>, in this order.</summary>
        public void AdvanceMonth(IRandom rng)
        {
            RevisedThisMonth = rng.Below(_reviseChance) == 0;
            if (RevisedThisMonth)
            {
                CycleIndex = (CycleIndex + 1) % _cycle.Length;
                Trend = _cycle[CycleIndex];
            }
            PopulationThousands += PopulationThousands * _popGrowth[Trend] / 1000;
            Value += Value * (_valueGrowth[Trend] + rng.Below(_valueRand)) / 1000;
        }
    }
}
