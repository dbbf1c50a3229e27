/*
 * Tracks city statistics and turns them into graphs, newspaper editions, approval ratings and
 * advisor advice. Sample pushes sixteen values into rolling year, decade and century arrays.
 * UpdateStatus rebuilds StatusDemands, which GenerateNews reads to trigger "demand_" stories, so
 * status must be updated before the news for those stories to appear. GenerateNews scores
 * triggered story types by power times freshness, fills the edition, adjusts freshness, picks
 * deliveries, calls Approval, and clears the reward, disaster and ageing event lists. The
 * freshness array and the crime snapshot carry state from one edition to the next.
 */
using System.Collections.Generic;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities;

// InfoSystem. Graph arrays + the monthly newspaper (Edition), deliveries, city-attitude
// approval, and the advisor advice selectors.
public sealed class InfoSystem
{
    private readonly City _c;
    private readonly GameData _d;

    public const int Series = 16; // order: total,R,C,I,traffic,pollution,landvalue,crime,power,water,le,eq,unemployment,nationvalue,popkilo,primerate

    /// <summary>
    /// Rolling history per series: index 0 holds the oldest value and the last index the newest.
    /// Sample writes Year on every call, Decade on every sixth call and Century on every sixtieth.
    /// </summary>
    public readonly int[][] Year;
    public readonly int[][] Decade;
    public readonly int[][] Century;
    /// <summary>
    /// Counts Sample calls. The modulo checks run before the increment, so the first call pushes
    /// into all three arrays.
    /// </summary>
    private int _samples;

    /// <summary>
    /// Story-type keys, indexed by type number; Set finds a type by its key here.
    /// </summary>
    private readonly string[] _storyTypes;
    /// <summary>
    /// Power a story type receives when its condition triggers.
    /// </summary>
    private readonly int[] _power;
    /// <summary>
    /// Freshness removed from a type each time it is printed.
    /// </summary>
    private readonly int[] _decay;
    /// <summary>
    /// Current freshness per type. It starts at freshness_max, never drops below 1, and recovers
    /// while the type goes unprinted.
    /// </summary>
    private readonly int[] _fresh;
    private readonly int _freshMax;
    private readonly int _freshRecover;
    private readonly int _slots;
    /// <summary>
    /// Crime total at the last edition. The clerk's gambling advice compares the current crime
    /// total against it.
    /// </summary>
    private int _lastCrimeTotal;

    /// <summary>
    /// Rebuilt by each GenerateNews call and holds at most _slots stories.
    /// </summary>
    public readonly List<Story> Edition = new List<Story>();
    public readonly List<string> Deliveries = new List<string>();
    /// <summary>
    /// Rebuilt by UpdateStatus. GenerateNews turns each entry into a "demand_" story.
    /// </summary>
    public readonly List<string> StatusDemands = new List<string>();
    /// <summary>
    /// Stays -1 until Approval first runs; after that it is a percentage from 0 to 100.
    /// </summary>
    public int LastApproval = -1;
    // The band of a value: the number of band thresholds it exceeds.
    public int WordBand(int value)
    {
        var bands = _d.IntArray("query.word_bands");
        var b = 0;
        // A value equal to a threshold does not exceed it. With bands {10,20,30}, 25 passes 10 and
        // 20 and stops at 30, giving 2; anything above 30 gives bands.Length.
        while (b < bands.Length && value > bands[b])
            b++;
        return b;
    }

    /// <summary>
    /// Allocates the graph arrays at the configured lengths and loads power and decay for each
    /// story type listed in config.
    /// </summary>
    public InfoSystem(City city, GameData d)
    {
        _c = city;
        _d = d;
        var yr = d.Int("graphs.points.year");
        var dec = d.Int("graphs.points.decade");
        var cen = d.Int("graphs.points.century");
        Year = new int[Series][];
        Decade = new int[Series][];
        Century = new int[Series][];
        for (var s = 0; s < Series; s++)
        {
            Year[s] = new int[yr];
            Decade[s] = new int[dec];
            Century[s] = new int[cen];
        }

        var n = d.Int("news.story_types.length");
        _storyTypes = new string[n];
        _power = new int[n];
        _decay = new int[n];
        _fresh = new int[n];
        for (var t = 0; t < n; t++)
        {
            _storyTypes[t] = d.String("news.story_types." + t);
            _power[t] = d.Int("news.story.power." + _storyTypes[t]);
            _decay[t] = d.Int("news.story.decay." + _storyTypes[t]);
            // Every story type starts fully fresh.
            _fresh[t] = d.Int("news.story.freshness_max");
        }

        _freshMax = d.Int("news.story.freshness_max");
        _freshRecover = d.Int("news.story.freshness_recover");
        _slots = d.Int("news.slots_per_paper");
    }

    /// <summary>
    /// Estimates the approval percentage from a sampled vote: each sample picks one complaint
    /// category, weighted by its score, and votes yes with a chance that falls as that complaint
    /// grows.
    /// </summary>
    public int Approval()
    {
        // The generator comes from the city seed and the day count, not from a random source
        // passed in by the caller.
        var drive = DeterministicRng.Stream(_c.Seed, 7777UL + (ulong)_c.Days);
        var city = new SplitMixRandom(drive.NextUInt64());
        var map = _c.Map;
        long valueSum = 0;
        var cells = 0;
        // Averages land value only over cells with a positive value. If there are no such cells,
        // the average is 0.
        for (var i = 0; i < map.LandValue.Cells.Length; i++)
            if (map.LandValue.Cells[i] > 0)
            {
                valueSum += map.LandValue.Cells[i];
                cells++;
            }

        var landValue = cells > 0 ? (int)(valueSum / cells) : 0;
        var developed = DevelopedTiles();
        var popu = _c.Demand.NormalPopulation;
        // Per-developed-tile averages fall back to 0 when nothing is developed, which avoids
        // dividing by zero.
        var traffic = developed > 0 ? _c.TrafficTotal / developed : 0;
        var pollution = developed > 0 ? (int)(_c.Maps.PollutionTotal / developed) : 0;
        var crime = developed > 0 ? (int)(_c.Maps.CrimeTotal / developed) : 0;
        var unemployment = Unemployment();
        // Tax pressure uses only the first tax rate.
        var taxPressure = _c.Budget.TaxRate[0] * _d.Int("approval.tax_weight") * 10;
        // Education and life-expectancy shortfalls below their references are clamped at zero,
        // then weighted by 2 and 3.
        var eq = _d.Int("approval.eq_reference") - _c.Population.WorkforceEq;
        var le = _d.Int("approval.le_reference") - _c.Population.WorkforceLe;
        var cat = new[] { traffic, pollution, crime, unemployment * 5, taxPressure,
            eq < 0 ? 0 : eq * 2, le < 0 ? 0 : le * 3 };
        var total = 0;
        // Each weight is the score plus one, so a category scoring zero can still be drawn.
        foreach (var v in cat) total += v + 1;
        var samples = _d.Int("approval.samples");
        var votes = 0;
        var offset = _d.Int("approval.land_value_offset");
        for (var i = 0; i < samples; i++)
        {
            var r = city.Below(total);
            var pick = 0;
            for (var k = 0; k < cat.Length; k++)
            {
                // Walks the cumulative weights. With cat {3,0,…} the weights are 4,1,…; an r of 4
                // fails the first test, leaves 0, and picks category 1.
                if (r < cat[k] + 1)
                {
                    pick = k;
                    break;
                }

                r -= cat[k] + 1;
            }

            // Mood is land value plus the offset, minus half the picked complaint, clamped to
            // 0..255; a mood of 128 gives about an even chance of a yes vote.
            var mood = landValue + offset - cat[pick] / 2;
            if (mood < 0) mood = 0;
            if (mood > 255) mood = 255;
            if (city.Below(256) < mood) votes++;
        }

        // Integer percentage: for example, 37 yes votes out of 50 samples gives 74.
        LastApproval = votes * 100 / samples;
        return LastApproval;
    }

    // The survey order: category indices (traffic, pollution, crime, unemployment, taxes,
    // education, health) sorted by drive strength, descending; ties keep the lower index.
    public int[] SurveyRanking()
    {
        var developed = DevelopedTiles();
        // The scores match Approval's, but the tax weight is a fixed 30 and the education and
        // health shortfalls are not clamped. A surplus therefore goes negative and ranks last.
        var cat = new[]
        {
            developed > 0 ? _c.TrafficTotal / developed : 0,
            developed > 0 ? (int)(_c.Maps.PollutionTotal / developed) : 0,
            developed > 0 ? (int)(_c.Maps.CrimeTotal / developed) : 0,
            Unemployment() * 5,
            _c.Budget.TaxRate[0] * 30,
            (_d.Int("approval.eq_reference") - _c.Population.WorkforceEq) * 2,
            (_d.Int("approval.le_reference") - _c.Population.WorkforceLe) * 3
        };
        var idx = new int[cat.Length];
        for (var i = 0; i < idx.Length; i++)
            idx[i] = i;
        // With scores {5,9,5,…}, the order starts 1, 0, 2: the tie between 0 and 2 goes to the
        // lower index.
        System.Array.Sort(idx, (a, b) => cat[b] != cat[a] ? cat[b].CompareTo(cat[a]) : a.CompareTo(b));
        return idx;
    }

    /// <summary>
    /// Counts every cell of the Size×Size map for which IsDeveloped is true.
    /// </summary>
    private int DevelopedTiles()
    {
        var developed = 0;
        var map = _c.Map;
        for (var i = 0; i < map.Size * map.Size; i++)
            if (map.IsDeveloped(i))
                developed++;
        return developed;
    }

    private int Unemployment()
    {
        var empty = _c.Growth.ZoneUnits[7];
        var people = _c.Growth.NormalPopulationUnits();
        // Percentage of ZoneUnits[7] against itself plus population units; the +1 keeps the
        // divisor above zero. For example, 20 and 79 give 2000/100 = 20.
        return empty * 100 / (empty + people + 1);
    }

    // ---- graph sampling ---------------------------------------------------

    public void Sample()
    {
        // The order of values must match the Series comment. Power and water are stored as spare
        // capacity, 100 minus the usage percent.
        var values = new[]
        {
            _c.Demand.NormalPopulation + (int)_c.Rewards.ArcologyPopulation,
            _c.Growth.UnitsOf(ZoneClass.Residential) * _c.Growth.PeoplePerUnit,
            _c.Growth.UnitsOf(ZoneClass.Commercial) * _c.Growth.PeoplePerUnit,
            _c.Growth.UnitsOf(ZoneClass.Industrial) * _c.Growth.PeoplePerUnit,
            _c.TrafficTotal,
            (int)_c.Maps.PollutionTotal,
            (int)(_c.Maps.LandValueTotal / _d.Int("graphs.scale.value")),
            (int)(_c.Maps.CrimeTotal / _d.Int("graphs.scale.crime")),
            100 - _c.Power.UsagePercent(),
            100 - _c.Water.UsagePercent(),
            _c.Population.WorkforceLe,
            _c.Population.WorkforceEq,
            Unemployment(),
            (int)_c.Nation.Value,
            (int)_c.Nation.PopulationThousands,
            _c.Budget.PrimeRate
        };
        for (var s = 0; s < Series; s++)
        {
            Push(Year[s], values[s]);
            if (_samples % 6 == 0) Push(Decade[s], values[s]);
            if (_samples % 60 == 0) Push(Century[s], values[s]);
        }

        _samples++;
    }

    /// <summary>
    /// Shifts every entry one step left, drops the oldest and appends v; pushing 4 onto [1,2,3]
    /// gives [2,3,4].
    /// </summary>
    private static void Push(int[] a, int v)
    {
        for (var i = 0; i < a.Length - 1; i++)
            a[i] = a[i + 1];
        a[^1] = v;
    }

    // ---- status demands ---------------------------------------------------

    public void UpdateStatus() => UpdateStatus(true);

    /// <summary>
    /// Passing false skips CountTiles and reuses the service tile counts from the last recount.
    /// </summary>
    public void UpdateStatus(bool recount)
    {
        StatusDemands.Clear();
        var popu = _c.Demand.NormalPopulation;
        var svc = _c.Services;
        if (recount)
            svc.CountTiles();

        if (_c.Power.UsagePercent() >= _d.Int("status.power_demand_at") && _c.Power.TotalConsumers > 0)
            StatusDemands.Add("power");
        if (_c.Water.UsagePercent() >= _d.Int("status.water_demand_at") && _c.Water.TotalConsumers > 0)
            StatusDemands.Add("water");
        // With h = HospitalTiles/9 and k = hospital_per_pop, both tests reduce to population above
        // h×k. For example, 18 tiles and k = 5000 trigger the demand above 10000.
        if (popu > (svc.HospitalTiles / 9 + 1) * _d.Int("status.hospital_per_pop") - _d.Int("status.hospital_per_pop")
            && popu > _d.Int("status.hospital_per_pop") * (svc.HospitalTiles / 9))
            StatusDemands.Add("hospital");
        // With no school tiles, the demand appears as soon as population is positive.
        if (popu > _d.Int("status.school_per_pop") * (svc.SchoolTiles / 9))
            StatusDemands.Add("school");
        // Recreation is demanded only once population reaches the threshold and no amenity units
        // exist at all.
        if (popu >= _d.Int("status.recreation_from_pop") && svc.AmenityUnits == 0)
            StatusDemands.Add("recreation");
        var comPop = _c.Growth.UnitsOf(ZoneClass.Commercial) * _c.Growth.PeoplePerUnit;
        var indPop = _c.Growth.UnitsOf(ZoneClass.Industrial) * _c.Growth.PeoplePerUnit;
        // The threshold grows by one step per five runway tiles; 10 runway tiles give three times
        // the base. With no runway the key is "airport", otherwise "commercial_connection".
        if (comPop >= _d.Int("status.airport_per_commercial_pop") * (1 + _c.Rewards.RunwayTiles / 5))
            StatusDemands.Add(_c.Rewards.RunwayTiles == 0 ? "airport" : "commercial_connection");
        if (indPop >= _d.Int("status.seaport_per_industrial_pop") * (1 + _c.Rewards.CraneTiles))
            StatusDemands.Add(_c.Rewards.CraneTiles == 0 ? "seaport" : "industrial_connection");
    }

    // ---- newspaper edition ------------------------------------------------

    public int Papers()
    {
        // Starts from the founding count and adds one for each population threshold reached
        // (compared with >=).
        var p = _d.Int("news.papers_at_founding");
        var pop = _c.Demand.NormalPopulation;
        var thresholds = _d.Int("news.paper_thresholds.length");
        for (var i = 0; i < thresholds; i++)
            if (pop >= _d.Int("news.paper_thresholds." + i))
                p++;
        return p;
    }

    public void GenerateNews(int month, IRandom rng)
    {
        Edition.Clear();
        Deliveries.Clear();
        var developed = DevelopedTiles();
        var popu = _c.Demand.NormalPopulation;
        // A zero entry means the type was not triggered; Set fills in the configured power for
        // triggered types.
        var power = new int[_storyTypes.Length];
        for (var i = 0; i < power.Length; i++) power[i] = 0;

        var d = _d;
        // Multiplies in long to avoid overflow before dividing by population.
        var crimePer1000 = popu > 0 ? (int)(_c.Maps.CrimeTotal * 1000L / popu) : 0;
        var roads = 0;
        foreach (var kind in _c.Map.Kind)
            if (kind == TileKind.Road || kind == TileKind.MainRoad)
                roads++;
        // Traffic is averaged over Road and MainRoad tiles only.
        var trafficPerRoad = roads > 0 ? _c.TrafficTotal / roads : 0;
        var pollution = developed > 0 ? (int)(_c.Maps.PollutionTotal / developed) : 0;
        var unemployment = Unemployment();

        // Each "low/good" story needs a minimum city size (population 1000, 20 roads or 50
        // developed tiles) and a value not above its low threshold. Each "high/poor" story needs
        // only its high threshold.
        Set(power, "high_crime", crimePer1000 >= d.Int("news.thresholds.crime_per_1000_high"));
        Set(power, "low_crime", popu > 1000 && !(crimePer1000 > d.Int("news.thresholds.crime_per_1000_low")));
        Set(power, "high_traffic", trafficPerRoad >= d.Int("news.thresholds.traffic_per_road_tile_high"));
        Set(power, "low_traffic", roads > 20 && !(trafficPerRoad > d.Int("news.thresholds.traffic_per_road_tile_low")));
        Set(power, "high_pollution", pollution >= d.Int("news.thresholds.pollution_per_developed_tile_high"));
        Set(power, "low_pollution", developed > 50 && !(pollution > d.Int("news.thresholds.pollution_per_developed_tile_low")));
        Set(power, "poor_unemployment", unemployment >= d.Int("news.thresholds.unemployment_high_pct"));
        Set(power, "good_employment", popu > 1000 && !(unemployment > d.Int("news.thresholds.unemployment_low_pct")));
        Set(power, "poor_education", popu > 1000 && _c.Population.WorkforceEq < d.Int("news.thresholds.poor_education_eq"));
        Set(power, "good_education", _c.Population.WorkforceEq >= d.Int("news.thresholds.good_education_eq"));
        Set(power, "poor_health", popu > 1000 && _c.Population.WorkforceLe < d.Int("news.thresholds.poor_health_le"));
        Set(power, "good_health", _c.Population.WorkforceLe >= d.Int("news.thresholds.good_health_le"));
        // Reads StatusDemands as UpdateStatus last left it.
        foreach (var sd in StatusDemands) Set(power, "demand_" + sd, true);

        var growthStory = false;
        var inventionStory = false;
        var disasterStory = false;
        foreach (var e in _c.Rewards.Events)
        {
            // Events are matched by text prefix; any milestone or growth-news event triggers one
            // growth story.
            if (e.StartsWith("milestone") || e.StartsWith("growth news"))
            {
                Set(power, "growth", true);
                growthStory = true;
            }

            if (e == "invention")
            {
                Set(power, "invention", true);
                inventionStory = true;
            }
        }

        foreach (var e in _c.Disasters.Events)
            if (e.StartsWith("disaster ") && e != "disaster over")
            {
                Set(power, "disaster", true);
                disasterStory = true;
            }

        if (_c.Budget.LastCouncilOrdinance >= 0) Set(power, "ordinance", true);

        // overcrowded_prison / angry_teachers read the live service microsims,
        // bridge_collapse reads the transport decayed flag, fed_rate_up/fed_rate_down
        // follow the prime rate's revision.
        foreach (var m in _c.Services.Microsims)
        {
            if (m.Kind == TileKind.Prison && m.D == 1) Set(power, "overcrowded_prison", true);
            if (m.Kind == TileKind.School && m.Grade < 4) Set(power, "angry_teachers", true);
        }
        if (_c.Services.Funding[3] < _d.Int("services.school.low_funding_news_pct")) Set(power, "angry_teachers", true);
        if (_c.Transport.DecayedTiles > 0) Set(power, "bridge_collapse", _c.Transport.LastBridgeCollapse);
        // The rate story is skipped when the prime rate is unchanged; otherwise its direction
        // picks the up or down key.
        if (_c.Nation.RevisedThisMonth)
            Set(power, _c.Budget.PrimeRate > _c.Budget.LastPrimeRate ? "fed_rate_up" : "fed_rate_down",
                _c.Budget.PrimeRate != _c.Budget.LastPrimeRate);

        // These types are always triggered, so the edition always has candidates (given they exist
        // in config).
        Set(power, "weather", true);
        Set(power, "filler", true);
        Set(power, "sports", true);
        Set(power, "survey", popu > 2000);

        // power × remaining freshness; stable order (highest score, lowest type).
        var scored = new List<KeyValuePair<int, int>>();
        for (var i = 0; i < power.Length; i++)
            if (power[i] > 0)
                scored.Add(new KeyValuePair<int, int>(i, power[i] * _fresh[i]));
        scored.Sort((a, b) => b.Value == a.Value ? a.Key.CompareTo(b.Key) : b.Value.CompareTo(a.Value));
        // Example: power 5 and freshness 10 score 50. After printing with decay 4, freshness is 6,
        // so the next score is 30 and other types can overtake it.
        for (var i = 0; i < scored.Count && Edition.Count < _slots; i++)
        {
            var t = scored[i].Key;
            Edition.Add(new Story { Type = t, Power = power[t], Key = _storyTypes[t] });
            _fresh[t] -= _decay[t];
            // The floor of 1 keeps a printed type scorable, so its power can still win it a slot.
            if (_fresh[t] < 1) _fresh[t] = 1;
        }

        // Every type not printed this edition recovers freshness, including types that did not
        // trigger, up to _freshMax.
        for (var t = 0; t < _fresh.Length; t++)
        {
            var used = false;
            foreach (var st in Edition)
                if (st.Type == t)
                    used = true;
            if (!used)
            {
                _fresh[t] += _freshRecover;
                if (_fresh[t] > _freshMax) _fresh[t] = _freshMax;
            }
        }

        // Deliveries
        if (disasterStory)
            Deliveries.Add("disaster");
        // A strike happens with a 1-in-strike_chance draw and replaces the subscription and extra
        // deliveries. A disaster story rules out a strike.
        if (rng.Below(_d.Int("news.strike_chance")) == 0 && !disasterStory)
            Deliveries.Add("strike");
        else
        {
            foreach (var m in _d.IntArray("news.subscription_months"))
                if (month == m)
                    Deliveries.Add("subscription");
            if (growthStory) Deliveries.Add("extra:growth");
            if (inventionStory) Deliveries.Add("extra:invention");
        }

        // Calling Approval here also refreshes LastApproval.
        if (Approval() >= _d.Int("approval.parade_at") && popu > 2000)
            Deliveries.Add("parade");

        // Clearing the event lists means the next edition reacts only to events raised after this
        // one.
        _c.Rewards.Events.Clear();
        _c.Disasters.Events.Clear();
        _c.Ageing.Events.Clear();
        // Snapshots crime for the clerk's gambling advice.
        _lastCrimeTotal = (int)_c.Maps.CrimeTotal;
    }

    private void Set(int[] power, string type, bool on)
    {
        // Untriggered calls leave power unchanged, and keys missing from _storyTypes are ignored.
        if (!on) return;
        var i = System.Array.IndexOf(_storyTypes, type);
        if (i >= 0) power[i] = _power[i];
    }

    // ---- advisor advice selectors -----------------------------------------

    public string Advice(string advisor)
    {
        var budget = _c.Budget;
        var svc = _c.Services;
        svc.CountTiles();
        var popu = _c.Demand.NormalPopulation;
        // Net result of the last month: income minus costs, plus ordinance net, minus bond
        // interest.
        var dev = budget.LastIncome - budget.LastCosts + budget.LastOrdinanceNet - budget.LastBondInterest;
        // Integer average of the three tax rates, truncated; rates of 7, 8 and 8 give 7.
        var taxAvg = (budget.TaxRate[0] + budget.TaxRate[1] + budget.TaxRate[2]) / 3;
        // Service tile counts are divided by nine before they are compared with population.
        var police = svc.PoliceTiles / 9;
        var fire = svc.FireTiles / 9;
        var hospital = svc.HospitalTiles / 9;
        var school = svc.SchoolTiles / 9;
        var college = svc.CollegeTiles / Series;
        switch (advisor)
        {
            case "treasurer":
                // The crisis check comes first: funds plus the net result below the threshold beat
                // every other advice.
                if (_c.Funds + dev < _d.Long("advice.treasurer.crisis_funds")) return "fiscal_crisis";
                if (dev < 0 && taxAvg >= _d.Int("advice.treasurer.high_tax")) return "cut_services";
                if (dev < 0) return "raise_taxes";
                if (_c.Demand.R < _d.Int("advice.treasurer.demand_low") || _c.Demand.C < _d.Int("advice.treasurer.demand_low")
                    || _c.Demand.I < _d.Int("advice.treasurer.demand_low"))
                    if (taxAvg > 7) return "lower_taxes";
                return "none";

            case "finance":
                // Bond interest as a percentage of income, guarded so that zero income is never a
                // divisor.
                if (budget.LastIncome > 0 && budget.LastBondInterest * 100 / budget.LastIncome
                    > _d.Int("advice.finance.interest_share_pct")) return "bonds_burden";
                if (_c.Funds < 0 && budget.Bonds.Count >= 50) return "cut_services";
                if (budget.PrimeRate <= _d.Int("advice.finance.low_prime") && _c.Funds < _d.Long("advice.finance.low_funds")) return "rates_good_float";
                if (_c.Funds < _d.Long("advice.finance.expansion_funds"))
                    if (_c.Demand.R > _d.Int("advice.finance.demand_high") || _c.Demand.C > _d.Int("advice.finance.demand_high")
                        || _c.Demand.I > _d.Int("advice.finance.demand_high")) return "float_for_expansion";
                return "none";

            case "clerk":
                // Gambling is flagged only when crime has risen since the last edition's snapshot.
                if (budget.Has(Ordinance.Gambling) && _c.Maps.CrimeTotal > _lastCrimeTotal) return "drop_gambling";
                var developed = DevelopedTiles();
                if (developed > 0 && _c.Maps.PollutionTotal / developed >= _d.Int("news.thresholds.pollution_per_developed_tile_high")
                    && !budget.Has(Ordinance.PollutionControls)) return "pollution_controls";
                if (_c.Power.UsagePercent() >= _d.Int("status.power_demand_at") && _c.Power.TotalConsumers > 0 && !budget.Has(Ordinance.EnergyConservation)) return "energy_conservation";
                if (police > 0 && popu / police > _d.Int("advice.police.out_of_control_per_station") && !budget.Has(Ordinance.AntiDrug)) return "anti_drug";
                if (budget.Has(Ordinance.IncomeTax) && _c.Demand.R < 0) return "drop_income_tax";
                if (budget.Has(Ordinance.SalesTax) && _c.Demand.C < 0) return "drop_sales_tax";
                return "none";

            case "police":
                // The && binds tighter than ||. The first branch fires with no police and
                // population over 2000, or with population per station above the limit.
                if (police == 0 && popu > 2000 || (police > 0 && popu / police > _d.Int("advice.police.out_of_control_per_station")))
                    return budget.Has(Ordinance.NeighbourhoodWatch) ? "out_of_control" : "neighbourhood_watch";
                if (police > 0 && popu / police >= _d.Int("advice.police.average_per_station")) return "average";
                return "all_time_low";

            case "fire":
                if (fire == 0 && popu > 2000 || (fire > 0 && popu / fire > _d.Int("advice.fire.need_per_station"))) return "need_firefighters";
                if (fire > 0 && popu / fire >= _d.Int("advice.fire.adequate_per_station")) return "adequate";
                return "excellent";

            case "health":
                if (hospital == 0 && popu > 2000 || (hospital > 0 && popu / hospital > _d.Int("advice.health.need_per_hospital"))) return "need_hospitals";
                // After the need check, the missing health ordinances are suggested one at a time
                // in this fixed order, before adequacy is judged.
                if (!budget.Has(Ordinance.SmokingBan)) return "smoking_ban";
                if (!budget.Has(Ordinance.CprTraining)) return "cpr";
                if (!budget.Has(Ordinance.FreeClinics)) return "free_clinics";
                if (hospital > 0 && popu / hospital >= _d.Int("advice.health.adequate_per_hospital")) return "adequate";
                return "trim";

            case "education":
                // Education funding below 100 percent triggers the need for schools whatever the
                // school count.
                if (svc.Funding[3] < 100 || (school == 0 && popu > 2000) || (school > 0 && popu / school > _d.Int("advice.education.per_school")))
                    return "need_schools";
                if (svc.Funding[4] < 100 || (college == 0 && popu > _d.Int("advice.education.per_college")) || (college > 0 && popu / college > _d.Int("advice.education.per_college")))
                    return "need_colleges";
                return "adequate";

            case "transport":
                // Any transport budget below 100 percent triggers "do_not_cut" ahead of all other
                // checks.
                for (var b = 0; b < _c.Transport.Funding.Length; b++)
                    if (_c.Transport.Funding[b] < 100) return "do_not_cut";
                var developedT = 0;
                foreach (var kind in _c.Map.Kind)
                    if (kind == TileKind.Road || kind == TileKind.MainRoad)
                        developedT++;
                if (developedT > 0 && _c.TrafficTotal / developedT >= _d.Int("news.thresholds.traffic_per_road_tile_high")) return "inadequate_float_bond";
                // Both total costs and the first transport upkeep entry must exceed the same share
                // of income.
                if (budget.LastIncome > 0 && budget.LastCosts * 100 / budget.LastIncome > _d.Int("advice.transport.road_upkeep_share_pct")
                    && _c.Transport.YearlyUpkeep()[0] * 100 / budget.LastIncome > _d.Int("advice.transport.road_upkeep_share_pct"))
                    return "too_many_roads";
                return "none";
        }

        // Advisor names not matched above get "none".
        return "none";
    }
}
