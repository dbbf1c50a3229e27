using System;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// <summary>
    /// The three demand indicators (residential, commercial, industrial) in
    /// fixed point, with <see cref="One"/> as one whole unit. Each monthly
    /// evaluation derives a target per class from the building counts and
    /// the city's amenities, airports, cranes and industry connections,
    /// adds the change against that target plus the tax effect, and clamps.
    /// </summary>
    public sealed class DemandSystem
    {
        /// <summary>
        /// 16.16 fixed point: 65536 is 1.0 and 16384 is 0.25.
        /// </summary>
        public const long One = 65536;

        /// <summary>Tax rates per class, residential, commercial, industrial.</summary>
        public readonly int[] TaxRate = { 7, 7, 7 };

        /// <summary>Current demands, fixed point, signed and clamped.</summary>
        public int R, C, I;

        /// <summary>The residential count of the previous evaluation.</summary>
        public int ResidentsOld;

        /// <summary>This evaluation's population figure, ten per building.</summary>
        public int NormalPopulation;

        /// <summary>Industrial mix bonus, in hundredths of a unit.</summary>
        public int IndustryMixBonus;

        /// <summary>Amenity tile count raising the residential cap.</summary>
        public int AmenityTiles;

        /// <summary>Airport units raising the commercial cap.</summary>
        public int AirportUnits;

        /// <summary>Crane tiles raising the industrial cap.</summary>
        public int CraneTiles;

        /// <summary>Industry connections raising the industrial cap.</summary>
        public int IndustryConnections;

        private readonly int _clamp;
        private readonly int _changeScale;
        private readonly int _rGrowthDiv;
        private readonly int _rAmenityUnit;
        private readonly int _rAmenityBase;
        private readonly int _rCommerceFactor;
        private readonly int _rCommerceBase;
        private readonly long _cPopOffset;
        private readonly long _cPopDivisor;
        private readonly int _cAirportStep;
        private readonly int _cAirportStepUnits;
        private readonly int _cAirportBaseUnits;
        private readonly int _cCapUnit;
        private readonly long _difficultyQ;
        private readonly int _iFloor;
        private readonly int _iCapUnit;
        private readonly int[] _taxEffect;

        public DemandSystem(GameData d)
        {
            _clamp = d.Int("demand.clamp");
            _changeScale = d.Int("demand.change_scale");
            _taxEffect = d.IntArray("demand.tax_effect");
            _rGrowthDiv = d.Int("demand.r.growth_divisor");
            _rAmenityUnit = d.Int("demand.r.amenity_unit");
            _rAmenityBase = d.Int("demand.r.amenity_base");
            _rCommerceFactor = d.Int("demand.r.commerce_cap_factor");
            _rCommerceBase = d.Int("demand.r.commerce_cap_base");
            _cPopOffset = d.Long("demand.c.pop_offset");
            _cPopDivisor = d.Long("demand.c.pop_divisor");
            _cAirportStep = d.Int("demand.c.airport_step");
            _cAirportStepUnits = d.Int("demand.c.airport_step_units");
            _cAirportBaseUnits = d.Int("demand.c.airport_base_units");
            _cCapUnit = d.Int("demand.c.cap_unit");
            _difficultyQ = (long)Math.Round(d.Number("demand.i.difficulty_factor") * One);
            _iFloor = d.Int("demand.i.floor");
            _iCapUnit = d.Int("demand.i.cap_unit");
            IndustryMixBonus = d.Int("demand.i.mix_bonus_default");
        }

        /// <summary>
        /// Any class other than commercial or residential yields I.
        /// </summary>
        public int Of(ZoneClass c) { return c == ZoneClass.Commercial ? C : (c == ZoneClass.Residential ? R : I); }

        /// <summary>
        /// One monthly evaluation from this month's residential, commercial
        /// and industrial counts, using the previous month's residential
        /// count, which it then replaces.
        /// </summary>
        public void Update(int r, int c, int i)
        {
            var con = (long)c + i;
            var pop = 10L * (r + c + i);
            // The previous residential count per commercial-plus-industrial building, in fixed
            // point. The +1 avoids a zero divisor. 300 residents over 99 buildings gives 3 * One.
            var nrml = ResidentsOld * One / (con + 1);
            var effR = r / _rGrowthDiv + con;
            long cap = AmenityTiles + _rAmenityBase;
            // Both the amenity cap and the commerce cap apply, so the smaller one wins.
            if (effR > cap * _rAmenityUnit) effR = cap * _rAmenityUnit;
            if (effR > _rCommerceFactor * c + _rCommerceBase)
                effR = _rCommerceFactor * c + _rCommerceBase;
            var rNeed = effR * One;
            var cNeed = (pop + _cPopOffset) * nrml / _cPopDivisor * i;

            // the commercial cap grows by steps of airport units
            var cMax = ((long)(AirportUnits / _cAirportStep) * _cAirportStepUnits + _cAirportBaseUnits) *
                _cCapUnit * One;
            if (cNeed > cMax) cNeed = cMax;

            // A mix bonus of 25 hundredths adds 16384 to the factor.
            var dcNeed = (_difficultyQ + IndustryMixBonus * One / 100) * nrml / One * i;
            // The floor comes before the cap, so a cap below the floor wins.
            if (dcNeed < _iFloor * One) dcNeed = _iFloor * One;
            // The +1 keeps the cap above zero without cranes or connections.
            var cap3 = (CraneTiles + 1 + IndustryConnections) * _iCapUnit * One;
            if (dcNeed > cap3) dcNeed = cap3;

            R = Clamp(R + Change(rNeed, r, TaxRate[0]));
            C = Clamp(C + Change(cNeed, c, TaxRate[1]));
            I = Clamp(I + Change(dcNeed, i, TaxRate[2]));
            // Replaced only after use, so next month's ratio uses this month's count.
            ResidentsOld = r;
            NormalPopulation = (int)pop;
        }

        /// <summary>
        /// The change toward a target for a class: the target per building
        /// less one unit, scaled, plus the tax rate's effect.
        /// </summary>
        public int Change(long targetQ, long pop, int rate)
        {
            // Out-of-range rates take the table's end entries.
            if (rate < 0) rate = 0;
            if (rate > _taxEffect.Length - 1) rate = _taxEffect.Length - 1;
            // The target per building less one unit, scaled. A target of 6 * One over 2 buildings
            // gives One per building above the unit, so the change equals changeScale before tax.
            // Negative quotients truncate toward zero.
            return (int)((targetQ / (pop + 1) - One) * _changeScale / One) + _taxEffect[rate];
        }

        private int Clamp(int v) { return v < -_clamp ? -_clamp : (v > _clamp ? _clamp : v); }
    }
}
