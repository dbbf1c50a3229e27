/*
 * Models eleven industries over daily updates. Demand is smoothed from random draws scaled by a
 * world-demand table that is interpolated between eras. Adjusted applies pollution-control,
 * construction, education and tax changes, and Ratio holds integer unit counts per industry that
 * are rebalanced toward the city's industrial units. PollutionTerm and MixBonus are then derived
 * from Ratio. Demand, Ratio and _lastPopulation carry state between Update calls, and every random
 * draw comes from the economy RNG in a fixed order.
 */
using System;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// <summary>CitySim.c:1340-1521. World-demand history with linear era interpolation, the
    /// random smoothing stream, pollution-control/EQ/tax modifiers, integer unit rebalancing,
    /// and the pollution/mix terms the money engine consumes (SimulateIndustries sets both).</summary>
    public sealed class IndustrySystem
    {
        public const int Count = 11;
        private const int ConstructionIndustry = 4;
        private readonly GameData _d;
        private readonly IRandom _rng;
        private readonly int[,] _world;
        private readonly int _eraYears, _eraBase, _draws, _bits, _oldWeight, _pcFactor, _constrFactor;
        private readonly int _eqHigh, _eqHighPct, _eqMid, _eqMidPct, _eqLow, _eqLowPct;
        private readonly int[] _dirty, _eqMidList, _eqHighList;
        private readonly int _polThreshold, _polStep, _mixThreshold, _mixStep;
        private readonly bool _eraFromAge, _eq130Drops;
        public readonly int[] Ratio = new int[Count];
        public readonly int[] TaxRate = new int[Count];
        public readonly int[] Demand = new int[Count];
        public readonly int[] Adjusted = new int[Count];
        public int MixBonus, PollutionTerm;
        private int _lastPopulation;

        public IndustrySystem(IRandom economyRng, GameData d)
        {
            _d = d; _rng = economyRng;
            int l = d.Int("industry.world_demand.length");
            _world = new int[l, Count];
            for (int e = 0; e < l; e++)
                for (int i = 0; i < Count; i++)
                    _world[e, i] = d.Int("industry.world_demand." + e + "." + i);
            _eraYears = d.Int("industry.era_years");
            _eraBase = d.Int("industry.era_base_year");
            _draws = d.Int("industry.random_draws");
            _bits = d.Int("industry.random_bits");
            _oldWeight = d.Int("industry.smoothing_old_weight");
            _pcFactor = d.Int("industry.pollution_controls_factor_pct");
            _constrFactor = d.Int("industry.construction_growth_factor_pct");
            _eqHigh = d.Int("industry.eq_high_threshold"); _eqHighPct = d.Int("industry.eq_high_factor_pct");
            _eqMid = d.Int("industry.eq_mid_threshold"); _eqMidPct = d.Int("industry.eq_mid_factor_pct");
            _eqLow = d.Int("industry.eq_low_threshold"); _eqLowPct = d.Int("industry.eq_low_factor_pct");
            _dirty = d.IntArray("industry.dirty");
            _eqMidList = d.IntArray("industry.eq_mid_list");
            _eqHighList = d.IntArray("industry.eq_high_list");
            _polThreshold = d.Int("industry.pollution_share_threshold"); _polStep = d.Int("industry.pollution_share_step");
            _mixThreshold = d.Int("industry.mix_share_threshold"); _mixStep = d.Int("industry.mix_share_step");
            _eraFromAge = d.Bool("quirks.industry_era_from_city_age"); _eq130Drops = d.Bool("quirks.eq_130_drops_midtech_bonus");
            for (int i = 0; i < Count; i++) TaxRate[i] = d.Int("industry.tax_rate_default");
        }

        /// <summary>CitySim.c:1357. Era index from the city age (pristine age-based
        /// or the year-based variant), linear blend between the two bracketing tables.</summary>
        public int WorldDemand(int industry, int foundingYear, int yearsSinceFounding)
        {
            int len = _world.GetLength(0), era, t;
            if (_eraFromAge)
            {
                // The two modes can differ: with base 100, 10-year eras, founding 155 and 17
                // years, age mode gives era 5+1=6 with t=7, while year mode gives 72 → era 7 with
                // t=2.
                era = (foundingYear - _eraBase) / _eraYears + yearsSinceFounding / _eraYears;
                t = yearsSinceFounding % _eraYears;
            }
            else
            {
                int a2 = foundingYear + yearsSinceFounding - _eraBase;
                era = a2 / _eraYears;
                t = a2 % _eraYears;
            }
            if (era < 0) { era = 0; t = 0; }
            // At or past the last table, the last row is returned unblended.
            if (era >= len - 1) return _world[len - 1, industry];
            // Linear blend: rows 40 and 60 with t=7 of 10 give (60*7+40*3)/10 = 54.
            return (_world[era + 1, industry] * t + _world[era, industry] * (_eraYears - t)) / _eraYears;
        }

        /// <summary>CitySim.c:1417-1521, the industry half of DailyUpdate.</summary>
        public void Update(int foundingYear, int yearsSinceFounding, int industrialUnits,
                           int workforceEq, bool pollutionControls, int normalPopulation)
        {
            // Each industry sums _draws masked draws, and the sum scales the world demand by /256.
            int mask = (1 << _bits) - 1;
            for (int i = 0; i < Count; i++)
            {
                int draw = 0;
                for (int k = 0; k < _draws; k++) draw += _rng.Next15() & mask;
                int half = draw * WorldDemand(i, foundingYear, yearsSinceFounding) / 256;
                // Exponential smoothing: with weight 3, old 100 and new 200, the result is
                // (200+300)/4 = 125.
                Demand[i] = (half + _oldWeight * Demand[i]) / (_oldWeight + 1);
                Adjusted[i] = Demand[i];
            }
            if (pollutionControls)
                foreach (int i in _dirty) Adjusted[i] = Adjusted[i] * _pcFactor / 100;
            // The construction factor applies only when population changed since the last Update;
            // the first call compares against 0.
            if (normalPopulation != _lastPopulation) Adjusted[ConstructionIndustry] = Adjusted[ConstructionIndustry] * _constrFactor / 100;
            _lastPopulation = normalPopulation;

            // Above the high threshold, high-list industries are scaled, plus mid-list ones not in
            // the high list unless _eq130Drops is set. Between mid and high only the mid list is
            // scaled, below low the high list gets the low factor, and in the remaining band
            // nothing changes.
            if (workforceEq > _eqHigh)
            {
                foreach (int i in _eqHighList) Adjusted[i] = Adjusted[i] * _eqHighPct / 100;
                if (!_eq130Drops)
                    foreach (int i in _eqMidList)
                        if (Array.IndexOf(_eqHighList, i) < 0) Adjusted[i] = Adjusted[i] * _eqMidPct / 100;
            }
            else if (workforceEq > _eqMid)
            {
                foreach (int i in _eqMidList) Adjusted[i] = Adjusted[i] * _eqMidPct / 100;
            }
            else if (workforceEq < _eqLow)
            {
                foreach (int i in _eqHighList) Adjusted[i] = Adjusted[i] * _eqLowPct / 100;
            }
            for (int i = 0; i < Count; i++)
            {
                // Tax is subtracted after all multipliers, with a floor of 0.
                Adjusted[i] -= TaxRate[i];
                if (Adjusted[i] < 0) Adjusted[i] = 0;
            }
            Rebalance(industrialUnits);

            // CitySim.c:1484-1512
            long dirtyUnits = 0;
            foreach (int i in _dirty) dirtyUnits += Ratio[i];
            // The +1 avoids dividing by zero when there are no industrial units.
            int share = (int)(dirtyUnits * 100 / (industrialUnits + 1));
            // Below the threshold the term is -1; above it, it rises one per _polStep points,
            // capped at 2.
            PollutionTerm = share < _polThreshold ? -1 : (share - _polThreshold) / _polStep;
            if (PollutionTerm > 2) PollutionTerm = 2;
            int max = 0;
            for (int i = 0; i < Count; i++)
            {
                int s = Ratio[i] * 100 / (industrialUnits + 1);
                if (s > max) max = s;
            }
            // The bonus depends only on the largest single industry's percentage share.
            MixBonus = max < _mixThreshold ? 0 : (max - _mixThreshold) / _mixStep;
        }

        private void Rebalance(int units)
        {
            long total = 0;
            for (int i = 0; i < Count; i++) total += Ratio[i];
            // Excess is removed in proportion to Ratio, and the remainder rounds up by chance:
            // excess 5, ratio 3, total 12 gives delta 1, rem 3, so a 25% chance of 2. One
            // Below(100) is drawn only for industries with a nonzero remainder, so totals can end
            // slightly off units.
            if (total > units)
            {
                long excess = total - units;
                for (int i = 0; i < Count; i++)
                {
                    long delta = excess * Ratio[i] / total;
                    long rem = excess * Ratio[i] % total;
                    if (rem > 0 && _rng.Below(100) < rem * 100 / total) delta++;
                    if (delta > Ratio[i]) delta = Ratio[i];
                    Ratio[i] -= (int)delta;
                }
            }
            else if (total < units)
            {
                // Shortfall is shared out by Adjusted weights with the same random rounding; if
                // every weight is 0, Ratio is left unchanged.
                long add = units - total, weight = 0;
                for (int i = 0; i < Count; i++) weight += Adjusted[i];
                if (weight <= 0) return;
                for (int i = 0; i < Count; i++)
                {
                    long delta = add * Adjusted[i] / weight;
                    long rem = add * Adjusted[i] % weight;
                    if (rem > 0 && _rng.Below(100) < rem * 100 / weight) delta++;
                    Ratio[i] += (int)delta;
                }
            }
        }
    }
}
