/*
 * Keeps a city's money. At each month start it freezes the tax bases, counts stations and transit
 * tiles, and turns taxes, upkeep, enacted ordinances and bond interest into raw monthly figures in
 * scaled units. Two paths then move those figures into City.Funds. Without daily money, MonthStart
 * accrues them and Settle divides by fixed divisors once a month. With daily money, MonthStart
 * banks the raw and PayDay, PayHour and FlushMonth pay it out in day slices, keeping the division
 * remainders in carry fields; every payment also feeds FundProfitToday, which TakeFundTax taxes
 * for the regional fund.
 */
using System.Collections.Generic;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// The city's treasury: taxes, the upkeep of services and transit,
    /// ordinances, bonds, the prime rate and the regional fund.
    public sealed class BudgetSystem
    {
        /// <summary>
        /// The owning city; funds, map, services, transport, population and the pace flags are all
        /// read or written through it.
        /// </summary>
        private readonly City _c;
        // The economy's own random stream.
        private readonly IRandom _rng;

        // ===== tuning =====
        private readonly int _rateMin;
        /// <summary>
        /// With _rateMin, the inclusive range SetTaxRate accepts.
        /// </summary>
        private readonly int _rateMax;
        /// <summary>
        /// Turns raw tax (base times rate) into money: in Settle, in Pay, and in the ThisMonth and
        /// ProjectedYear reports.
        /// </summary>
        private readonly int _revDiv;
        /// <summary>
        /// Arcology population is divided by this before it joins the residential base; _arcoCi
        /// does the same for the commercial and industrial bases.
        /// </summary>
        private readonly int _arcoR;
        private readonly int _arcoCi;
        /// <summary>
        /// Upper clamp of EffectiveRate.
        /// </summary>
        private readonly int _effMax;
        private readonly bool _baseFromPopulation;
        /// <summary>
        /// Added to funds when a bond is issued and taken off when one is repaid.
        /// </summary>
        private readonly long _bondFace;
        /// <summary>
        /// Numerator of CreditValue per outstanding bond.
        /// </summary>
        private readonly long _creditFactor;
        /// <summary>
        /// Funds the city must hold before RepayBond acts; the amount deducted is still _bondFace.
        /// </summary>
        private readonly long _repayCash;
        private readonly int _bondMax;
        private readonly int _rateOverPrime;
        /// <summary>
        /// IssueBond refuses at this credit value or above.
        /// </summary>
        private readonly int _creditRefuse;
        /// <summary>
        /// Raw monthly interest per point of a bond's rate, later divided by BondDivisor.
        /// </summary>
        private readonly int _interestPerPoint;
        /// <summary>
        /// Indexed by credit value; a value past the end uses the last entry.
        /// </summary>
        private readonly int[] _ratingPremium;
        private readonly string[] _ratings;
        private readonly int _primeMin;
        private readonly int _primeMax;
        private readonly int _primeRevise;
        private readonly int _primeStep;
        /// <summary>
        /// Prime-rate target per NationalTrend value; an out-of-range trend uses the last entry.
        /// </summary>
        private readonly int[] _trendTargets;
        private readonly long _bankruptLimit;
        /// <summary>
        /// CheckBankruptcy tests funds only on this day of the month.
        /// </summary>
        private readonly int _bankruptDay;
        private readonly int _councilChance;
        private readonly long _councilMinFunds;

        // ===== a cost per tile or building, in cents =====
        private readonly long _cPolice, _cFire, _cHospital, _cSchool, _cCollege,
            _cRoad, _cMainRoad, _cMainRoadBridge, _cBus, _cHighway, _cBridge, _cRaisedPower,
            _cRail, _cRailDepot, _cSubway, _cSubwayStation, _cTunnel, _cBusStop;

        // The ordinance adopted by the council this month, or -1.
        public int LastCouncilOrdinance = -1;

        // ===== state =====
        public uint Ordinances;                      // bit per Ordinance, ON
        /// <summary>
        /// Indexed ZoneClass-1, like MonthBase; the constructor replaces the initial values with
        /// the configured default.
        /// </summary>
        public readonly int[] TaxRate = new int[] { 7, 7, 7 };
        /// <summary>
        /// Kept in issue order; RepayBond removes index 0 first.
        /// </summary>
        public readonly List<int> Bonds = new List<int>(); // rate paid on each
        public int NationalTrend = 1;                // 0 falling,1 steady,2 rising
        public int PrimeRate;
        /// <summary>
        /// The prime rate before the last StepPrime.
        /// </summary>
        public int LastPrimeRate;
        // The month's tax bases, captured at month start, so a later build
        // does not change what the rest of the month is worth.
        public readonly long[] MonthBase = new long[3]; // indexed ZoneClass-1
        /// <summary>
        /// False until the first MonthStart, so TaxBase falls back to the live count.
        /// </summary>
        public bool MonthBaseSet;
        /// <summary>
        /// Refreshed at every MonthStart; CreditValue divides by it.
        /// </summary>
        public long CityValue;
        public long ArcologyPopulation;
        /// <summary>
        /// Also gates the council: with it off, Council never enacts an ordinance.
        /// </summary>
        public bool DisastersEnabled = true;
        /// <summary>
        /// Only ever set true here.
        /// </summary>
        public bool Bankrupt;
        /// <summary>
        /// Raw sums since the last Settle, in the same scaled units as TaxAccrual and LineAccrual.
        /// </summary>
        public long OrdinanceAccrual;
        public long BondInterestAccrual;
        /// <summary>
        /// Money figures of the last Settle; under daily money these are the totals paid since the
        /// previous Settle.
        /// </summary>
        public long LastIncome;
        public long LastCosts;
        public long LastOrdinanceNet;              // credits minus debits
        public long LastBondInterest;
        // Daily money: the month's raw is banked at month start and paid out
        // a day at a time; the carries keep the remainders of the divisions.
        public long MonthTaxRaw;
        public long MonthLineRaw;
        public long MonthOrdinanceRaw; public long MonthBondRaw;
        public long CarryTax; public long CarryLine; public long CarryOrdinance; public long CarryBond;
        private readonly int _daysPerMonth;
        private readonly int _ticksPerYear;
        public long YtdIncome; public long YtdCosts; public long YtdOrdinanceNet; public long YtdBondInterest;
        public long DayIncome; public long DayCosts; public long DayOrdinanceNet; public long DayBondInterest;
        /// <summary>
        /// Days of the banked month already paid; the slice functions start from it.
        /// </summary>
        public int MonthPaidDays;
        /// <summary>
        /// Fares held under hourly money until the next PayHour or FlushMonth releases them.
        /// </summary>
        public long PendingFares;
        // ===== the regional fund =====
        public int FundTaxPercent = 0; public long FundProfitToday;
        public long FundPaidLast; public long FundPaidTotal; public long FundClaimedTotal;
        private readonly int _fundPctMin; private readonly int _fundPctMax;
        private const long LineDivisor = 240 * 500L;     // /120000
        /// <summary>
        /// MonthStart multiplies ordinance raw by 1000, so this divisor removes that factor and
        /// spreads it over 12.
        /// </summary>
        private const long OrdinanceDivisor = 12 * 1000L;
        private const long BondDivisor = 12L;

        /// <summary>
        /// Must match the number of entries DailyState returns and LoadDailyState reads.
        /// </summary>
        public const int DailyStateLength = 16;
        public const int FundStateLength = 5;

        // Station counts and transit costs are counted at month start (or on
        // first use) so that every tick after does not walk the map.
        private bool _structureSet;
        /// <summary>
        /// Order is police, fire, hospital, school, college, the same as Services.Funding and
        /// LineAccrual 0..4.
        /// </summary>
        private long[] _stationCount = new long[5];
        /// <summary>
        /// Order is road, highway, bridge, rail, subway, tunnel, the same as Transport.Funding and
        /// LineAccrual 5..10.
        /// </summary>
        private long[] _transitCents = new long[6];

        // Per ordinance: the tax base it is drawn on, times a fixed
        // numerator, over 75, over the denominator.
        private readonly long[] _ordNum = new long[20];
        private readonly long[] _ordDen = new long[20];
        private readonly char[] _ordBase = new char[20]; // 'R','C','I', else all three

        /// <summary>
        /// Raw tax since the last Settle, indexed ZoneClass-1.
        /// </summary>
        public readonly long[] TaxAccrual = new long[3];
        public readonly long[] LineAccrual = new long[11];   // 5 desks, 6 transit networks

        /// <summary>
        /// Position i holds the config name for (Ordinance)i; the loops assume exactly 20, which
        /// fits the 32-bit Ordinances mask.
        /// </summary>
        public static readonly string[] OrdinanceNames =
        {
            "sales_tax", "income_tax", "gambling", "parking_fines", "volunteer_fire",
            "smoking_ban", "free_clinics", "junior_sports", "pro_reading", "anti_drug",
            "cpr_training", "neighbourhood_watch", "tourist_advertising",
            "business_advertising", "city_beautification", "annual_carnival",
            "energy_conservation", "nuclear_free", "homeless_shelters", "pollution_controls",
        };

        /// <summary>
        /// Money figures for one period, in the same sign convention Settle and Pay use.
        /// </summary>
        public struct Figures
        {
            public long Income;
            public long Costs;
            public long OrdinanceNet;
            public long BondInterest;
            /// <summary>
            /// For example, income 500, costs 300, ordinance net -20 and interest 40 give 140.
            /// </summary>
            public long Net { get { return Income - Costs + OrdinanceNet - BondInterest; } }
        }

        /// <summary>
        /// Reads all tuning from GameData; only base_from_population is tested for presence before
        /// it is read.
        /// </summary>
        public BudgetSystem(City city, IRandom economyRng, GameData d)
        {
            _c = city;
            _rng = economyRng;

            _fundPctMin = d.Int("region.fund.tax_percent_min");
            _fundPctMax = d.Int("region.fund.tax_percent_max");
            FundTaxPercent = d.Int("region.fund.tax_percent_default");
            _daysPerMonth = d.Int("core.calendar.days_per_month");
            _ticksPerYear = _daysPerMonth * d.Int("core.calendar.months_per_year");
            _rateMin = d.Int("budget.tax.rate_min");
            _rateMax = d.Int("budget.tax.rate_max");
            _revDiv = d.Int("budget.tax.revenue_divisor_monthly");
            // A missing key means the residential base is built from zone units like the other
            // classes.
            _baseFromPopulation = d.Has("budget.tax.base_from_population") && d.Bool("budget.tax.base_from_population");
            _arcoR = d.Int("budget.tax.arco_divisor_r");
            _arcoCi = d.Int("budget.tax.arco_divisor_ci");
            _effMax = d.Int("budget.tax.effective_rate_max");
            for (int i = 0; i < 3; i++) TaxRate[i] = d.Int("budget.tax.rate_default");
            _bondFace = d.Long("budget.bond.face_value");
            _bondMax = d.Int("budget.bond.max_outstanding");
            _rateOverPrime = d.Int("budget.bond.rate_over_prime");
            _ratingPremium = d.IntArray("budget.bond.rating_premium");
            // When the quirk flag is set, the configured credit factor is ignored and 2500 is
            // used.
            _creditFactor = d.Bool("quirks.bond_credit_2500")
                ? 2500L : d.Long("budget.bond.credit_factor");
            _creditRefuse = d.Int("budget.bond.credit_refuse_at");
            _interestPerPoint = d.Int("budget.bond.interest_per_point");
            _repayCash = d.Long("budget.bond.repay_cash_needed");
            // Rating names are read by count, so the list may be of any length.
            int n = d.Int("budget.bond.ratings.length");
            _ratings = new string[n];
            for (int i = 0; i < n; i++) _ratings[i] = d.String("budget.bond.ratings." + i);
            _primeMin = d.Int("budget.prime.min");
            _primeMax = d.Int("budget.prime.max");
            PrimeRate = d.Int("budget.prime.start");
            LastPrimeRate = PrimeRate;
            _primeRevise = d.Int("budget.prime.revise_chance");
            _primeStep = d.Int("budget.prime.step");
            _trendTargets = d.IntArray("budget.prime.trend_targets");
            _bankruptLimit = d.Long("budget.bankruptcy.funds_limit");
            _bankruptDay = d.Int("budget.bankruptcy.check_day");
            _councilChance = d.Int("ordinance.council.chance");
            _councilMinFunds = d.Long("ordinance.council.min_funds");
            // Each ordinance's fraction and base letter come from its name in OrdinanceNames.
            for (int i = 0; i < 20; i++)
            {
                string p = "ordinance." + OrdinanceNames[i];
                _ordNum[i] = d.Int(p + ".fraction_num");
                _ordDen[i] = d.Int(p + ".fraction_den");
                _ordBase[i] = d.String(p + ".base")[0];
            }

            _cPolice = d.Long("budget.cost_cents.police_station");
            _cFire = d.Long("budget.cost_cents.fire_station");
            _cHospital = d.Long("budget.cost_cents.hospital");
            _cSchool = d.Long("budget.cost_cents.school");
            _cCollege = d.Long("budget.cost_cents.college");
            _cRoad = d.Long("budget.cost_cents.road_tile");
            _cMainRoad = d.Long("budget.cost_cents.main_road_tile");
            _cMainRoadBridge = d.Long("budget.cost_cents.main_road_bridge_tile");
            _cBus = d.Long("budget.cost_cents.bus_depot");
            _cHighway = d.Long("budget.cost_cents.highway_tile");
            _cBridge = d.Long("budget.cost_cents.bridge_tile");
            _cRaisedPower = d.Long("budget.cost_cents.raised_power_tile");
            _cRail = d.Long("budget.cost_cents.rail_tile");
            _cRailDepot = d.Long("budget.cost_cents.rail_depot");
            _cSubway = d.Long("budget.cost_cents.subway_tile");
            _cSubwayStation = d.Long("budget.cost_cents.subway_station");
            _cTunnel = d.Long("budget.cost_cents.tunnel_tile");
            _cBusStop = d.Long("budget.cost_cents.bus_stop");
        }

        /// <summary>
        /// One bit per ordinance, at the position of its enum value.
        /// </summary>
        public bool Has(Ordinance o) { return (Ordinances & (1u << (int)o)) != 0; }
        /// <summary>
        /// Every change pushes the flags to the other systems, so they never lag the mask;
        /// assigning Ordinances directly does not.
        /// </summary>
        public void Set(Ordinance o, bool on)
        {
            if (on) Ordinances |= 1u << (int)o; else Ordinances &= ~(1u << (int)o);
            ApplyOrdinanceEffects();
        }

        /// The ordinances that act on systems the budget does not own - police,
        /// fire, health, population, maps and power.
        public void ApplyOrdinanceEffects()
        {
            // Each flag is set from the mask whether on or off, so calling this again after
            // loading Ordinances restores every dependent system.
            _c.Services.NeighborhoodWatch = Has(Ordinance.NeighbourhoodWatch);
            _c.Services.VolunteerFire = Has(Ordinance.VolunteerFire);
            _c.Services.FreeClinics = Has(Ordinance.FreeClinics);
            _c.Population.SmokingBan = Has(Ordinance.SmokingBan);
            _c.Population.AntiDrug = Has(Ordinance.AntiDrug);
            _c.Population.CprTraining = Has(Ordinance.CprTraining);
            _c.Population.ProReading = Has(Ordinance.ProReading);
            _c.Maps.PollutionControls = Has(Ordinance.PollutionControls);
            _c.Maps.LegalizedGambling = Has(Ordinance.Gambling);
            _c.Power.EnergyConservation = Has(Ordinance.EnergyConservation);
        }

        /// Tax rate plus ordinance surcharges, clamped to 0.._effMax.
        public int EffectiveRate(ZoneClass z)
        {
            // For example, commercial rate 1 with tourist advertising, carnival and shelters falls
            // to -2 and is clamped to 0.
            int r = TaxRate[(int)z - 1];
            switch (z)
            {
                case ZoneClass.Residential:
                    if (Has(Ordinance.IncomeTax)) r++;
                    if (Has(Ordinance.CityBeautification)) r--;
                    break;
                case ZoneClass.Commercial:
                    if (Has(Ordinance.SalesTax)) r++;
                    if (Has(Ordinance.TouristAdvertising)) r--;
                    if (Has(Ordinance.AnnualCarnival)) r--;
                    if (Has(Ordinance.HomelessShelters)) r--;
                    break;
                case ZoneClass.Industrial:
                    if (Has(Ordinance.PollutionControls)) r++;
                    if (Has(Ordinance.BusinessAdvertising)) r--;
                    break;
            }
            // Clamps below at 0 and above at _effMax.
            return r < 0 ? 0 : (r > _effMax ? _effMax : r);
        }

        /// <summary>
        /// An out-of-range rate returns false and leaves the rate as it was; the monthly accrual
        /// picks up a new rate only at the next MonthStart, while ProjectedYear uses it at once.
        /// </summary>
        public bool SetTaxRate(ZoneClass z, int rate)
        {
            if (rate < _rateMin || rate > _rateMax) return false;
            TaxRate[(int)z - 1] = rate;
            return true;
        }

        /// The month's tax base, captured at month start.
        public long TaxBase(ZoneClass z)
        {
            // Once MonthStart has run, the frozen base is returned until the next month start.
            if (!MonthBaseSet)
                // Before the first month starts, show the live value.
                return LiveTaxBase(z);
            return MonthBase[(int)z - 1];
        }

        /// The live count. Reporting shows this; a running month does not.
        public long LiveTaxBase(ZoneClass z)
        {
            // Residential uses the population total when so configured; otherwise units of the
            // class times people per unit.
            long pop = (z == ZoneClass.Residential && _baseFromPopulation)
                ? _c.Population.Total
                : (long)_c.Growth.UnitsOf(z) * _c.Growth.PeoplePerUnit;
            // For example, 6000 arcology residents with _arcoR of 2 add 3000 to the residential
            // base.
            return pop + ArcologyPopulation / (z == ZoneClass.Residential ? _arcoR : _arcoCi);
        }

        /// <summary>
        /// Must run at each month start, before any PayDay, PayHour or FlushMonth for that month,
        /// because it banks the raw they slice.
        /// </summary>
        public void MonthStart()
        {
            // Captured before anything else, because TaxBase below and the ordinance bases read
            // these frozen values.
            for (int i = 1; i <= 3; i++) MonthBase[i - 1] = LiveTaxBase((ZoneClass)i);
            MonthBaseSet = true;

            // One accrual per class for the whole month.
            long tax = 0;
            for (int i = 1; i <= 3; i++)
            {
                // Raw tax is base times the set rate, to be divided by _revDiv later; a base of
                // 20000 at rate 7 gives 140000.
                long t = TaxBase((ZoneClass)i) * TaxRate[i - 1];
                TaxAccrual[i - 1] += t; tax += t;
            }

            // Every station pays its upkeep at its funding level, whether or
            // not anybody works it.
            ServiceSystem ss = _c.Services;
            ss.CountTiles();
            // Counts are redone every month, so buildings added or removed take effect from the
            // next month.
            RefreshStructure();
            long line = 0;
            long[] stationCost = { _cPolice, _cFire, _cHospital, _cSchool, _cCollege };
            for (int d = 0; d < 5; d++)
            {
                // For example, 2 stations at a cost of 600 and funding 100 give 120000 raw, which
                // is 1 after LineDivisor.
                long v = _stationCount[d] * stationCost[d] * ss.Funding[d];
                LineAccrual[d] += v; line += v;
            }
            for (int r = 0; r < 6; r++)
            {
                // The transit network's cost at the player's maintenance percentage.
                long v = _transitCents[r] * _c.Transport.Funding[r];
                LineAccrual[5 + r] += v; line += v;
            }

            // Each enacted ordinance's net flow this month.
            long ord = 0;
            for (int i = 0; i < 20; i++)
            {
                // An ordinance whose numerator is 0 adds nothing to the net flow, though it may
                // still act through flags or EffectiveRate.
                if (Has((Ordinance)i) && _ordNum[i] != 0)
                {
                    long b = _ordBase[i] == 'R' ? TaxBase(ZoneClass.Residential)
                        : _ordBase[i] == 'C' ? TaxBase(ZoneClass.Commercial)
                        : _ordBase[i] == 'I' ? TaxBase(ZoneClass.Industrial)
                        : TaxBase(ZoneClass.Residential) + TaxBase(ZoneClass.Commercial)
                            + TaxBase(ZoneClass.Industrial);
                    // For example, base 90000, numerator 1 and denominator 1 give 90000*1000/75 =
                    // 1200000 raw, which OrdinanceDivisor turns into 100; a negative numerator
                    // makes it a cost.
                    ord += b * _ordNum[i] * 1000 / (75 * _ordDen[i]);
                }
            }
            OrdinanceAccrual += ord;

            // Every outstanding bond pays interest on its rate.
            long bond = 0;
            // Each bond adds its rate times _interestPerPoint; two bonds at 8 with 10 per point
            // give 160 raw, 13 after BondDivisor.
            foreach (int rate in Bonds) bond += rate * _interestPerPoint;
            BondInterestAccrual += bond;

            // The accruals above are still updated on this path, but Settle clears them without
            // using them.
            if (_c.Pace.DailyMoney)
            {
                // Bank the raw; PayDay / PayHour meter it out a day at a time.
                MonthTaxRaw = tax; MonthLineRaw = line; MonthOrdinanceRaw = ord;
                MonthBondRaw = bond; MonthPaidDays = 0;
            }
            // The services system gets the frozen residential base for its own use.
            ss.ResidentialTaxBase = TaxBase(ZoneClass.Residential);
            CityValue = ComputeCityValue();
            // Runs last, after the raw is fixed, so an ordinance the council enacts now is first
            // charged next month.
            Council();
        }

        private void RefreshStructure()
        {
            // A new array is built each time.
            _stationCount = new long[]
            {
                Anchors(TileKind.PoliceStation), Anchors(TileKind.FireStation), Anchors(TileKind.Hospital),
                Anchors(TileKind.School), Anchors(TileKind.College),
            };
            _transitCents = TransitCostCents();
            _structureSet = true;
        }

        /// The month's raw figures as they would be on the live bases.
        private void LiveRaw(out long tax, out long line, out long ord, out long bond)
        {
            // Counts the map only if no month start or earlier call has done so.
            if (!_structureSet) RefreshStructure();
            tax = 0; line = 0; ord = 0; bond = 0;
            // Same formulas as MonthStart but on live bases, so a projection follows building done
            // since the month began.
            for (int i = 1; i <= 3; i++) tax += LiveTaxBase((ZoneClass)i) * TaxRate[i - 1];
            ServiceSystem ss = _c.Services;
            long[] stationCost = { _cPolice, _cFire, _cHospital, _cSchool, _cCollege };
            for (int d = 0; d < 5; d++) line += _stationCount[d] * stationCost[d] * ss.Funding[d];
            for (int r = 0; r < 6; r++) line += _transitCents[r] * _c.Transport.Funding[r];
            for (int i = 0; i < 20; i++)
            {
                if (Has((Ordinance)i) && _ordNum[i] != 0)
                {
                    long b = _ordBase[i] == 'R' ? LiveTaxBase(ZoneClass.Residential)
                        : _ordBase[i] == 'C' ? LiveTaxBase(ZoneClass.Commercial)
                        : _ordBase[i] == 'I' ? LiveTaxBase(ZoneClass.Industrial)
                        : LiveTaxBase(ZoneClass.Residential) + LiveTaxBase(ZoneClass.Commercial)
                            + LiveTaxBase(ZoneClass.Industrial);
                    ord += b * _ordNum[i] * 1000 / (75 * _ordDen[i]);
                }
            }
            foreach (int rate in Bonds) bond += rate * _interestPerPoint;
        }

        /// Anchored tiles of a kind.
        private int Anchors(TileKind k)
        {
            int n = 0; CityMap m = _c.Map;
            // Scans every tile of the map on each call.
            for (int i = 0; i < m.Size * m.Size; i++)
                if (m.Kind[i] == k && m.IsAnchor(i)) n++;
            return n;
        }

        /// Upkeep of the six transit networks: roads, highways, bridges, rail,
        /// subway and tunnels.
        private long[] TransitCostCents()
        {
            CityMap m = _c.Map; int n = m.Size;
            long road = 0, hw = 0, bridge = 0, rail = 0, subway = 0, tunnel = 0;
            for (int i = 0; i < n * n; i++)
            {
                TileKind k = m.Kind[i];
                byte v = m.Variant[i];   // 1 bridge, 2 tunnel

                // A network tile with variant 1 is a bridge; main-road bridges have their own
                // rate.
                if (m.IsNetwork(i) && v == 1) bridge += m.IsMainRoad(i) ? _cMainRoadBridge : _cBridge;

                // A power line over water is raised, and charged as a bridge.
                if (k == TileKind.PowerLine && !m.IsLand(i % n, i / n)) bridge += _cRaisedPower;

                if (m.IsNetwork(i) && v == 2) tunnel += _cTunnel;
                // A tile can be charged in several networks: a road bridge is charged as a bridge
                // above and as road here.
                if (m.IsMainRoad(i)) road += _cMainRoad;
                else if (m.IsRoadLike(i)) road += _cRoad;
                if (k == TileKind.Highway) hw += _cHighway;
                if (k == TileKind.Rail || k == TileKind.RoadRailCrossing
                    || k == TileKind.MainRoadRailCrossing || k == TileKind.SubwayRailJunction) rail += _cRail;
                if (k == TileKind.RailDepot && m.IsAnchor(i)) rail += _cRailDepot;
                // A station is charged as a station, not as track as well.
                if (m.IsSubway(i) && m.Under[i] != Underground.SubwayStation) subway += _cSubway;
                if (k == TileKind.SubwayStation) subway += _cSubwayStation;
                if (k == TileKind.BusDepot && m.IsAnchor(i)) road += _cBus;
            }
            // Each bus stop is added to the road network's cost.
            road += _c.Transit.StopCount * _cBusStop;
            return new long[] { road, hw, bridge, rail, subway, tunnel };
        }

        /// Closes the month's books. With daily money the funds were already
        /// paid day by day, so only the totals are reported.
        public long Settle()
        {
            // The funds were moved by Pay, so only the accumulated totals are reported and every
            // accumulator is cleared for the next period.
            if (_c.Pace.DailyMoney)
            {
                LastIncome = YtdIncome; LastCosts = YtdCosts; LastOrdinanceNet = YtdOrdinanceNet; LastBondInterest = YtdBondInterest;
                YtdIncome = YtdCosts = YtdOrdinanceNet = YtdBondInterest = 0;
                for (int i = 0; i < 3; i++) TaxAccrual[i] = 0;
                for (int i = 0; i < LineAccrual.Length; i++) LineAccrual[i] = 0;
                OrdinanceAccrual = 0; BondInterestAccrual = 0;
                // Returns the period's net without changing funds again.
                return LastIncome - LastCosts + LastOrdinanceNet - LastBondInterest;
            }
            // Each class is divided on its own and the remainder is dropped, not carried; with
            // _revDiv 100, accruals of 250 and 199 give 2 and 1.
            long b=0;for(int i=0;i<3;i++){b+=TaxAccrual[i]/_revDiv;TaxAccrual[i]=0;}
            long line=0;for(int i=0;i<LineAccrual.Length;i++){line+=LineAccrual[i]/LineDivisor;LineAccrual[i]=0;}
            long ord=OrdinanceAccrual/OrdinanceDivisor;        OrdinanceAccrual=0;
            long bond=BondInterestAccrual/BondDivisor;         BondInterestAccrual=0;
            LastIncome = b; LastCosts = line;
            LastOrdinanceNet=ord;LastBondInterest=bond;
            long net=b-line+ord-bond;
            // The net joins today's profit, which TakeFundTax may then tax.
            FundProfitToday += net;
            _c.Funds += net; return net;
        }

        /// <summary>
        /// One day's share, taken as the difference of two rounded-down running totals so the
        /// shares of a month add up to exactly raw; with raw 100 over 30 days, day 0 gets 3, day 1
        /// gets 3, day 2 gets 4.
        /// </summary>
        private long Slice(long raw, int dayOfMonth)
        { return raw * (dayOfMonth + 1) / _daysPerMonth - raw * dayOfMonth / _daysPerMonth; }

        /// Adds to a carry and takes out the whole units of the divisor.
        private static long Drain(ref long carry, long add, long divisor)
        {
            // For example, carry 30, add 250 with divisor 100 returns 2 and leaves carry 80; the
            // carry is kept for the next call.
            carry += add;
            long whole = carry / divisor;
            carry -= whole * divisor;
            return whole;
        }

        /// Pays one day's share of the banked month.
        public void PayDay(int dayOfMonth)
        {
            // Pays exactly the given day; days before it are not paid here.
            Pay(Slice(MonthTaxRaw, dayOfMonth), Slice(MonthLineRaw, dayOfMonth), Slice(MonthOrdinanceRaw, dayOfMonth), Slice(MonthBondRaw, dayOfMonth));
            MonthPaidDays = dayOfMonth + 1;
        }

        /// Pays every day of the month not yet paid, up to and including this one.
        public void PayHour(int dayOfMonth)
        {
            // The start is clamped to 0..dayOfMonth+1; with 3 days paid and dayOfMonth 5, days 3,
            // 4 and 5 are paid, and a second call on the same day pays an empty slice.
            int from = MonthPaidDays < 0 ? 0 : MonthPaidDays > dayOfMonth + 1 ? dayOfMonth + 1 : MonthPaidDays;
            Pay(Slice(MonthTaxRaw, from, dayOfMonth + 1), Slice(MonthLineRaw, from, dayOfMonth + 1),
                Slice(MonthOrdinanceRaw, from, dayOfMonth + 1), Slice(MonthBondRaw, from, dayOfMonth + 1));
            MonthPaidDays = dayOfMonth + 1;
            // Fares held under hourly money go in after the day's figures, so they add to
            // DayIncome instead of being overwritten.
            ReleaseFares();
        }

        /// <summary>
        /// Clears the day figures when a tick pays nothing.
        /// </summary>
        public void NothingPaidThisTick() { DayIncome = DayCosts = DayOrdinanceNet = DayBondInterest = 0; }

        /// Pays what is left of the banked month.
        public void FlushMonth()
        {
            // Pays days MonthPaidDays up to the month's end in one go, then marks the month fully
            // paid.
            if (MonthPaidDays < _daysPerMonth)
            {
                if (MonthTaxRaw != 0 || MonthLineRaw != 0 || MonthOrdinanceRaw != 0 || MonthBondRaw != 0)
                {
                    Pay(Slice(MonthTaxRaw, MonthPaidDays, _daysPerMonth),
                        Slice(MonthLineRaw, MonthPaidDays, _daysPerMonth),
                        Slice(MonthOrdinanceRaw, MonthPaidDays, _daysPerMonth),
                        Slice(MonthBondRaw, MonthPaidDays, _daysPerMonth));
                    MonthPaidDays = _daysPerMonth;
                }
            }
            ReleaseFares();
        }

        /// The share of a month's raw for the days from..to.
        private long Slice(long raw, int from, int to) { return raw * to / _daysPerMonth - raw * from / _daysPerMonth; }

        /// <summary>
        /// Released fares count as income for the fund tax, the year to date and the day.
        /// </summary>
        private void ReleaseFares() { if (PendingFares == 0) return; long f = PendingFares; PendingFares = 0; _c.Funds += f; FundProfitToday += f; YtdIncome += f; DayIncome += f; }

        private void Pay(long taxRaw, long lineRaw, long ordinanceRaw, long bondRaw)
        {
            // Each line keeps its own carry, so remainders below a divisor build up across days
            // instead of being lost.
            long income = Drain(ref CarryTax, taxRaw, _revDiv);
            long costs = Drain(ref CarryLine, lineRaw, LineDivisor);
            long ord = Drain(ref CarryOrdinance, ordinanceRaw, OrdinanceDivisor);
            long bond = Drain(ref CarryBond, bondRaw, BondDivisor);
            // Day figures are replaced, not added to, so they describe the last payment only.
            DayIncome = income; DayCosts = costs; DayOrdinanceNet = ord; DayBondInterest = bond;
            YtdIncome += income; YtdCosts += costs; YtdOrdinanceNet += ord; YtdBondInterest += bond;
            long net = income - costs + ord - bond;
            _c.Funds += net;
            FundProfitToday += net;
        }

        public BudgetSystem.Figures YearToDate()
        {
            return new BudgetSystem.Figures
            {
                Income = YtdIncome,
                Costs = YtdCosts,
                OrdinanceNet = YtdOrdinanceNet,
                BondInterest = YtdBondInterest,
            };
        }

        /// The banked month's figures.
        public BudgetSystem.Figures ThisMonth()
        {
            // Whole-month raw divided once; it can differ by a unit from the sum of the daily
            // slices, whose remainders sit in the carries.
            return new BudgetSystem.Figures
            {
                Income = MonthTaxRaw / _revDiv,
                Costs = MonthLineRaw / LineDivisor,
                OrdinanceNet = MonthOrdinanceRaw / OrdinanceDivisor,
                BondInterest = MonthBondRaw / BondDivisor,
            };
        }

        /// The year so far plus the live monthly rate over the days still to go.
        /// Without daily money this is the year to date.
        public BudgetSystem.Figures ProjectedYear()
        {
            // Without daily money the year to date never moves between Settle calls and equals the
            // last figures, so it is returned unprojected.
            if (!_c.Pace.DailyMoney) { return YearToDate(); }

            // Days left in the year including today; with 30-day months and 12 months, day count
            // 100 leaves 260.
            long left = _ticksPerYear - _c.Days % _ticksPerYear;

            // Under hourly money, days of this month not yet paid are added to the days still to
            // project.
            if (_c.Pace.HourlyMoney) { int cut = _c.DayOfMonth - MonthPaidDays; if (cut > 0) left += cut; }

            // Projects from live bases and current rates and funding, not from the banked month.
            LiveRaw(out long tax, out long line, out long ord, out long bond);
            return new BudgetSystem.Figures
            {
                // The raw is a month's worth, so it is divided by one month of days.
                Income = YtdIncome + tax * left / ((long)_revDiv * _daysPerMonth),
                Costs = YtdCosts + line * left / (LineDivisor * _daysPerMonth),
                OrdinanceNet = YtdOrdinanceNet + ord * left / (OrdinanceDivisor * _daysPerMonth),
                BondInterest = YtdBondInterest + bond * left / (BondDivisor * _daysPerMonth),
            };
        }

        /// <summary>
        /// The order here is the save format; LoadDailyState reads the same positions.
        /// </summary>
        public long[] DailyState()
        {
            return new long[]
            {
                MonthTaxRaw, MonthLineRaw, MonthOrdinanceRaw, MonthBondRaw,
                CarryTax, CarryLine, CarryOrdinance, CarryBond,
                YtdIncome, YtdCosts, YtdOrdinanceNet, YtdBondInterest,
                DayIncome, DayCosts, DayOrdinanceNet, DayBondInterest,
            };
        }

        /// <summary>
        /// Needs at least DailyStateLength entries in DailyState's order.
        /// </summary>
        public void LoadDailyState(long[] v)
        {
            MonthTaxRaw = v[0]; MonthLineRaw = v[1]; MonthOrdinanceRaw = v[2]; MonthBondRaw = v[3];
            CarryTax = v[4]; CarryLine = v[5]; CarryOrdinance = v[6]; CarryBond = v[7];
            YtdIncome = v[8]; YtdCosts = v[9]; YtdOrdinanceNet = v[10]; YtdBondInterest = v[11];
            DayIncome = v[12]; DayCosts = v[13]; DayOrdinanceNet = v[14]; DayBondInterest = v[15];
        }

        // ===== the regional fund =====

        public bool SetFundTaxPercent(int percent)
        {
            // An out-of-range percentage returns false and leaves the setting unchanged.
            if (percent < _fundPctMin || percent > _fundPctMax) return false;
            FundTaxPercent = percent;
            return true;
        }

        /// Takes the fund's share of today's profit, never more than the city has.
        public long TakeFundTax()
        {
            // Today's profit is cleared whether or not any tax is taken.
            long profit = FundProfitToday;
            FundProfitToday = 0;
            // A loss or zero pays nothing; profit 1000 at 10 percent gives 100.
            long tax = profit > 0 ? profit * FundTaxPercent / 100 : 0;
            // Capped at the funds held, and 0 when funds are negative; with 60 in funds, that 100
            // becomes 60.
            if (tax > _c.Funds) tax = _c.Funds > 0 ? _c.Funds : 0;
            _c.Funds -= tax;
            FundPaidLast = tax;
            FundPaidTotal += tax;
            return tax;
        }

        public void AddFares(long fares)
        {
            if (fares == 0) return;
            // Under hourly money fares wait for the next PayHour or FlushMonth.
            if (_c.Pace.HourlyMoney) { PendingFares += fares; return; }
            _c.Funds += fares;
            FundProfitToday += fares;
            // Only with daily money do fares show in the running year and day figures.
            if (_c.Pace.DailyMoney) { YtdIncome += fares; DayIncome += fares; }
        }

        public void ReceiveFundClaim(long amount)
        {
            // A claim is not added to FundProfitToday, so it is not taxed by the fund.
            _c.Funds += amount;
            FundClaimedTotal += amount;
        }

        public long[] FundState()
        {
            return new long[] { FundTaxPercent, FundProfitToday, FundPaidLast, FundPaidTotal, FundClaimedTotal };
        }

        public void LoadFundState(long[] v)
        {
            // Reads the five values in FundState's order; needs at least FundStateLength entries.
            FundTaxPercent = (int)v[0];
            FundProfitToday = v[1];
            FundPaidLast = v[2];
            FundPaidTotal = v[3];
            FundClaimedTotal = v[4];
        }

        // ===== bankruptcy, bonds and the prime rate =====

        public void CheckBankruptcy(int dayOfMonth)
        {
            // Only the exact check day counts; funds below the limit on other days do not set the
            // flag.
            if (dayOfMonth == _bankruptDay && _c.Funds < _bankruptLimit) Bankrupt = true;
        }

        /// <summary>
        /// The +1 keeps the divisor above zero for a city of value 0; 2 bonds with factor 2500 and
        /// value 4999 give 5000/5000 = 1.
        /// </summary>
        public int CreditValue() { return (int)(Bonds.Count * _creditFactor / (CityValue + 1)); }

        public string CreditRating()
        {
            int v = CreditValue();
            // Values past the last rating all map to the last one.
            return _ratings[v < _ratings.Length - 1 ? v : _ratings.Length - 1];
        }

        public int OfferedBondRate()
        {
            int v = CreditValue();
            // Prime plus the fixed margin plus the premium for the current credit value.
            return PrimeRate + _rateOverPrime + _ratingPremium[v < _ratingPremium.Length ? v : _ratingPremium.Length - 1];
        }

        public bool IssueBond()
        {
            // Refused when the bond count has reached the maximum or credit value has reached the
            // refusal level.
            if (Bonds.Count >= _bondMax || CreditValue() >= _creditRefuse) return false;
            // The rate is taken before the bond is added, so it reflects the credit value of the
            // existing bonds.
            Bonds.Add(OfferedBondRate());
            _c.Funds += _bondFace;
            return true;
        }

        public bool RepayBond()
        {
            if (Bonds.Count == 0 || _c.Funds < _repayCash) return false;
            // The bond at index 0 is removed, whatever rates the others carry.
            Bonds.RemoveAt(0);
            _c.Funds -= _bondFace;
            return true;
        }

        /// Moves the prime rate one step towards the national trend's target.
        public void StepPrime()
        {
            // The old rate is kept so callers can tell whether the rate moved.
            LastPrimeRate = PrimeRate;
            int target = _trendTargets[NationalTrend < _trendTargets.Length ? NationalTrend : _trendTargets.Length - 1];
            // Moves by one step towards the target; prime 5 with target 8 and step 1 becomes 6;
            // the result is then clamped to _primeMin.._primeMax.
            if (PrimeRate < target) PrimeRate += _primeStep;
            else if (PrimeRate > target) PrimeRate -= _primeStep;
            if (PrimeRate < _primeMin) PrimeRate = _primeMin;
            if (PrimeRate > _primeMax) PrimeRate = _primeMax;
        }

        /// What everything built in the city cost.
        public long ComputeCityValue()
        {
            // Sums configured build costs over every tile; unlike the upkeep, these are read from
            // the config at each call.
            CityMap m = _c.Map;
            GameData d = _c.Data;
            long value = 0;
            for (int i = 0; i < m.Size * m.Size; i++)
            {
                TileKind k = m.Kind[i];
                byte v = m.Variant[i];   // 1 bridge, 2 tunnel
                switch (k)
                {
                    case TileKind.Road:
                        value += v == 2 ? d.Int("transport.tunnel.cost")
                            : v == 1 ? d.Int("transport.bridge.causeway.cost")
                            : d.Int("transport.road.cost");
                        break;
                    case TileKind.MainRoad:
                        value += v == 1 ? d.Int("transport.main_road.bridge_cost") : d.Int("transport.main_road.cost");
                        break;
                    case TileKind.MainRoadRailCrossing:
                        value += d.Int("transport.main_road.cost") + d.Int("transport.rail.cost");
                        break;
                    case TileKind.Rail:
                        value += v == 1 ? d.Int("transport.rail.bridge_cost") : d.Int("transport.rail.cost");
                        break;
                    case TileKind.Highway:
                        // Highway tiles add a quarter of their configured cost.
                        value += (v == 1 ? d.Int("transport.highway.bridge_cost") : d.Int("transport.highway.cost")) / 4;
                        break;
                    case TileKind.OnRamp:
                        value += d.Int("transport.onramp.cost");
                        break;
                    case TileKind.RoadRailCrossing:
                        value += d.Int("transport.road.cost") + d.Int("transport.rail.cost");
                        break;
                    case TileKind.PowerLine:
                        value += m.IsLand(i % m.Size, i / m.Size) ? d.Int("power.line.cost") : d.Int("power.line.cost_over_water");
                        break;
                    case TileKind.PowerPlant:
                        // The plant's level selects its type name, and only the anchor tile adds
                        // the plant's cost.
                        if (m.IsAnchor(i)) value += d.Int("power." + PowerSystem.PlantTypes[(int)m.Level[i]] + ".cost");
                        break;
                    default:
                        if (m.IsAnchor(i))
                        {
                            // Other kinds add their build cost on anchor tiles only; a kind with
                            // no data prefix adds nothing.
                            string prefix = BuildCommand.DataPrefix(k);
                            if (prefix != null) value += d.Int(prefix + ".cost");
                        }
                        break;
                }
                // A network tile that conducts power also adds the cost of a power line.
                if ((m.Flags[i] & TileFlags.Conducts) != 0 && m.IsNetwork(i)) value += d.Int("power.line.cost");
                Underground u = m.Under[i];
                // A pipe-and-subway crossing adds both a pipe and a subway.
                if (u == Underground.Pipe || u == Underground.PipeSubwayCrossing) value += d.Int("water.pipe.cost");
                if (u == Underground.Subway || u == Underground.PipeSubwayCrossing) value += d.Int("transport.subway.cost");
            }
            return value;
        }

        /// Now and then the council adopts an ordinance on its own.
        private void Council()
        {
            // Cleared each month, so it names only an ordinance enacted at this month start.
            LastCouncilOrdinance = -1;
            if (!DisastersEnabled || _c.Funds < _councilMinFunds) return;
            // Goes ahead only when the draw below _councilChance is 0.
            if (_rng.Below(_councilChance) != 0) return;
            int o = _rng.Below(20);
            // Drawing an ordinance already in force enacts nothing this month.
            if (Has((Ordinance)o)) return;
            Set((Ordinance)o, true);
            LastCouncilOrdinance = o;
        }

        /// Starting funds, trend and bonds for a difficulty level 0..2.
        public void ApplyDifficulty(int difficulty)
        {
            GameData d = _c.Data;
            // Levels outside 0..2 are clamped; -1 uses level 0 and 5 uses level 2.
            int level = difficulty < 0 ? 0 : difficulty > 2 ? 2 : difficulty;
            _c.Funds = d.Long("budget.start_funds." + level);
            NationalTrend = d.Int("budget.start_trend." + level);
            int bonds = d.Int("budget.start_bonds." + level);
            // Starting bonds are appended to any bonds already held, each at the current prime
            // rate.
            for (int i = 0; i < bonds; i++) Bonds.Add(PrimeRate);
        }
    }
}
