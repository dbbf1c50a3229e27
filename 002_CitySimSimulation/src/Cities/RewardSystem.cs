/*
 * Tracks population milestones and the rewards they unlock as bits in Granted. It also handles the
 * military base offer and its site search, grows airport, seaport and military zones by placing
 * one part per visit, and keeps arcology records. Part ladders and arcology tables are read from
 * GameData in the constructor. UpdateConditions sets each arcology's condition, and AnnualUpdate
 * grows arcology populations from tax rates and condition; both re-sum ArcologyPopulation.
 * AnnualUpdate can also trigger an exodus that turns type-3 arcologies into rubble and pays
 * compensation. Notable outcomes are added as strings to Events.
 */
using System;
using System.Collections.Generic;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities;

/// <summary>
/// Records one built arcology. Type indexes the arcology data arrays, Condition stays between 0 and
/// the condition base, and BuiltOrder rises with each registration.
/// </summary>
public sealed class ArcologyRecord
{
    public int Anchor, Type, Population, Condition, BuiltOrder;
}

/// <summary>City rewards, military bases, special zone parts and arcologies.</summary>
public sealed class RewardSystem
{
    private readonly City _c;
    private readonly CityMap _m;
    private readonly IRandom _rng;
    private readonly GameData _d;
    private readonly int[] _thresholds, _newsThresholds;
    /// <summary>
    /// Part is one step of a ladder. Id is stored as the placed tiles' Level, PerTiles sets how
    /// many anchors a zone needs, and Units greater than 0 marks tiles counted by CountUnits.
    /// </summary>
    private sealed class Part { public int Id, W, H, PerTiles, Pollution, Units; public bool NeedsWater; }
    private readonly Part[] _airport, _seaport;
    private readonly Dictionary<MilitaryType, Part[]> _military = new();
    private readonly int[] _arcoCost, _arcoCapacity, _arcoPollution, _arcoSlot;
    private readonly int _condDiv, _condBase, _growPct, _growRand, _taxBase, _taxDiv,
        _factorMax, _popShareDiv, _exodusArcos, _exodusYear, _exodusCompensation;
    private readonly long _exodusPop;

    /// <summary>
    /// Level is -1 before any milestone. It indexes _thresholds first and then carries on into
    /// _newsThresholds.
    /// </summary>
    public int Level = -1;
    /// <summary>
    /// Granted bits are: 0 mayor's house, 1 city hall, 2 statue, 3 dome, 4 arcologies.
    /// </summary>
    public uint Granted;
    public bool MilitaryOfferPending;
    public MilitaryType Military = MilitaryType.None;
    public readonly List<ArcologyRecord> Arcologies = new();
    public long ArcologyPopulation;
    private int _builtOrder;
    public int RunwayTiles, CraneTiles; // counts of unit-bearing service tiles
    public bool ExodusHappened;
    public readonly List<string> Events = new();

    public RewardSystem(City city, IRandom economyRng, GameData d)
    {
        _c = city;
        _m = city.Map;
        _rng = economyRng;
        _d = d;
        _thresholds = d.IntArray("rewards.thresholds");
        _newsThresholds = d.IntArray("rewards.news_thresholds");
        _airport = Ladder("special.airport.parts");
        _seaport = Ladder("special.seaport.parts");
        _military[MilitaryType.Army] = Ladder("special.military.army");
        _military[MilitaryType.AirForce] = Ladder("special.military.air_force");
        _military[MilitaryType.Navy] = Ladder("special.military.navy");
        _military[MilitaryType.Silos] = Ladder("special.military.silos");
        _arcoCost = d.IntArray("arcology.cost");
        _arcoCapacity = d.IntArray("arcology.capacity");
        _arcoPollution = d.IntArray("arcology.pollution_per_tile");
        _arcoSlot = d.IntArray("arcology.invention_slot");
        _condDiv = d.Int("arcology.condition.divisor");
        _condBase = d.Int("arcology.condition.base");
        _growPct = d.Int("arcology.growth.percent");
        _growRand = d.Int("arcology.growth.rand");
        _taxBase = d.Int("arcology.growth.tax_base");
        _taxDiv = d.Int("arcology.growth.tax_divisor");
        _factorMax = d.Int("arcology.growth.factor_max");
        _popShareDiv = d.Int("arcology.growth.pop_share_divisor");
        _exodusArcos = d.Int("arcology.exodus.min_rocket_arcos_exclusive");
        _exodusPop = d.Long("arcology.exodus.min_arco_pop_exclusive");
        _exodusYear = d.Int("arcology.exodus.min_year");
        _exodusCompensation = d.Int("arcology.exodus.compensation");
    }

    /// <summary>
    /// Reads key.length, then the fields under key.0, key.1 and so on. Units defaults to 0 and
    /// needs_water to false when absent.
    /// </summary>
    private Part[] Ladder(string key)
    {
        int n = _d.Int(key + ".length");
        var p = new Part[n];
        for (int i = 0; i < n; i++)
        {
            string b = key + "." + i;
            p[i] = new Part
            {
                Id = _d.Int(b + ".id"), W = _d.Int(b + ".w"), H = _d.Int(b + ".h"),
                PerTiles = _d.Int(b + ".per_tiles"), Pollution = _d.Int(b + ".pollution"),
                Units = _d.Has(b + ".units") ? _d.Int(b + ".units") : 0,
                NeedsWater = _d.Has(b + ".needs_water") && _d.Bool(b + ".needs_water"),
            };
        }
        return p;
    }

    /// <summary>
    /// Advances at most one level per call, and only when population strictly exceeds the next
    /// threshold. For example, with Level -1, threshold 500 and population 600, Level becomes 0 and
    /// bit 0 is granted.
    /// </summary>
    public void CheckMilestones(int population)
    {
        int next = Level + 1;
        if (next < _thresholds.Length && _thresholds[next] < population)
        {
            Level = next;
            Events.Add("milestone " + next);
            switch (next)
            {
                case 0: Granted |= 1 << 0; break;          // MayorHouse
                case 1: Granted |= 1 << 1; break;          // CityHall
                case 2: Granted |= 1 << 2; break;          // Statue
                case 3: break;
                // The base offer is made only while no base exists and none has been declined.
                case 4: if (Military == MilitaryType.None) MilitaryOfferPending = true; break;
                case 5: Granted |= 1 << 3; break;          // Dome
                case 6: Granted |= 1 << 4; break;          // Arcologies
            }
        }
        if (next >= _thresholds.Length)
        {
            // Levels beyond the main thresholds index the news list. For example, with 7
            // thresholds, level 7 uses news entry 0.
            int ni = next - _thresholds.Length;
            if (ni < _newsThresholds.Length && _newsThresholds[ni] < population)
            {
                Level = next;
                Events.Add("growth news " + _newsThresholds[ni]);
            }
        }
    }

    public bool RewardGranted(TileKind k)
    {
        int bit = k switch
        {
            TileKind.MayorHouse => 0, TileKind.CityHall => 1, TileKind.Statue => 2, TileKind.Dome => 3, _ => -1,
        };
        // Only the four listed kinds map to bits; every other kind returns false.
        return bit >= 0 && (Granted & (1 << bit)) != 0;
    }

    public bool RewardPlaced(TileKind k)
    {
        // Scans the whole map and reports whether any tile of this kind exists.
        foreach (var kk in _m.Kind)
            if (kk == k) return true;
        return false;
    }

    public bool ArcologiesGranted => (Granted & (1 << 4)) != 0;

    /// <summary>Answers a pending military base offer. Declining is sticky; accepting
    /// looks for a site and records Declined when none is found.</summary>
    public bool AnswerMilitaryOffer(bool accept)
    {
        if (!MilitaryOfferPending) return false;
        // Clears the pending flag before resolving, so an offer can be answered only once.
        MilitaryOfferPending = false;
        if (!accept) { Military = MilitaryType.Declined; Events.Add("military declined"); return true; }
        MilitaryType t = SiteBase();
        // A failed site search is recorded as Declined rather than left as None.
        Military = t == MilitaryType.None ? MilitaryType.Declined : t;
        Events.Add(t == MilitaryType.None ? "military no site" : "military " + t);
        // The unit count is set, not added.
        _c.Disasters.MilitaryUnits = UnitsFor(Military);
        return true;
    }
    /// <summary>
    /// Only army, air force and navy carry units, so silos and Declined give 0.
    /// </summary>
    public int UnitsFor(MilitaryType t) => t switch { MilitaryType.Army => _d.Int("military.units.army"), MilitaryType.AirForce => _d.Int("military.units.air_force"), MilitaryType.Navy => _d.Int("military.units.navy"), _ => 0 };
    // An empty, unzoned, buildable land tile.
    private bool ValidSiteTile(int x, int y)
    {
        // Checks bounds before Index is used.
        if (!_m.InBounds(x, y) || !_m.IsLand(x, y)) return false;
        int i = _m.Index(x, y);
        return _m.Kind[i] == TileKind.Empty && _m.Zone[i] == ZoneCode.None && _m.Buildable(x, y);
    }

    /// <summary>
    /// Runs up to the configured number of rounds. When there is ocean, each round first has a
    /// chance of trying a navy coast site. It then tries random squares that need at least the
    /// minimum number of valid tiles. If too few valid tiles share the corner's land level, silos
    /// are tried instead. Otherwise the square becomes air force when all valid tiles are flat, or
    /// army when they are not.
    /// </summary>
    private MilitaryType SiteBase()
    {
        int size = _d.Int("military.site_size");
        int minValid = _d.Int("military.min_valid_tiles");
        int tries = _d.Int("military.site_tries");
        int reattempts = _d.Int("military.reattempts");
        bool ocean = HasOcean();
        for (int attempt = 0; attempt < reattempts; attempt++)
        {
            if (ocean && _rng.Below(_d.Int("military.navy_first_chance")) == 0)
            {
                int nt = FindCoastSite(size, minValid);
                if (nt >= 0) { ZoneSite(nt % _m.Size, nt / _m.Size, size, MilitaryType.Navy); return MilitaryType.Navy; }
            }
            for (int t = 0; t < tries; t++)
            {
                // Drawing below Size minus size keeps the whole square inside the map.
                int sx = _rng.Below(_m.Size - size), sy = _rng.Below(_m.Size - size);
                int valid = 0, flatCount = 0;
                // The reference level is the corner tile's, even when the corner itself is not a
                // valid site tile.
                int level = _m.LandLevel(sx, sy);
                bool flat = true;
                for (int y = sy; y < sy + size; y++)
                    for (int x = sx; x < sx + size; x++)
                        if (ValidSiteTile(x, y))
                        {
                            valid++;
                            if (_m.LandLevel(x, y) == level) flatCount++;
                            if (!_m.IsFlat(x, y)) flat = false;
                        }
                if (valid < minValid) continue;
                if (flatCount < minValid)
                {
                    if (PlaceSilos()) return MilitaryType.Silos;
                    // If no silo fits, the search moves on to the next random square.
                    continue;
                }
                MilitaryType pick = flat ? MilitaryType.AirForce : MilitaryType.Army;
                ZoneSite(sx, sy, size, pick);
                return pick;
            }
        }
        return MilitaryType.None;
    }
    private bool HasOcean()
    {
        int n = _m.Size * _m.Size;
        // Ocean means any tile that is both water-covered and salt.
        for (int i = 0; i < n; i++) if (_m.IsWaterCovered(i) && _m.IsSalt(i)) return true;
        return false;
    }
    private int FindCoastSite(int size, int minValid)
    {
        // Makes 64 random tries. A square qualifies when it holds at least one salt-water tile and
        // enough valid land. The result is the square's corner index, or -1.
        for (int t = 0; t < 64; t++)
        {
            int sx = _rng.Below(_m.Size - size), sy = _rng.Below(_m.Size - size);
            int valid = 0;
            bool adjacent = false;
            for (int y = sy; y < sy + size; y++)
                for (int x = sx; x < sx + size; x++)
                    if (ValidSiteTile(x, y)) valid++;
                    else if (_m.IsWaterCovered(_m.Index(x, y)) && _m.IsSalt(_m.Index(x, y))) adjacent = true;
            if (adjacent && valid >= minValid) return _m.Index(sx, sy);
        }
        return -1;
    }
    private void ZoneSite(int sx, int sy, int size, MilitaryType type)
    {
        // Only valid tiles are zoned. In an army base, a tile becomes road when its column or row
        // offset from the corner appears in the offsets list.
        int[] armyRoads = type == MilitaryType.Army ? _d.IntArray("military.army_road_offsets") : Array.Empty<int>();
        for (int y = sy; y < sy + size; y++)
            for (int x = sx; x < sx + size; x++)
                if (ValidSiteTile(x, y))
                {
                    _m.Zone[_m.Index(x, y)] = ZoneCode.Military;
                    foreach (int off in armyRoads)
                        if (x - sx == off || y - sy == off) _m.SetSingle(x, y, TileKind.Road, 0);
                }
    }
    private bool PlaceSilos()
    {
        int count = _d.Int("military.silo_count"), size = _d.Int("military.silo_size");
        int placed = 0;
        // Each silo square must be valid and on one level throughout. Already zoned tiles fail
        // ValidSiteTile, so silos do not overlap. Any placed silo counts as success.
        for (int attempt = 0; attempt < 200 && placed < count; attempt++)
        {
            int sx = _rng.Below(_m.Size - size), sy = _rng.Below(_m.Size - size);
            bool ok = true;
            int level = _m.LandLevel(sx, sy);
            for (int y = sy; y < sy + size && ok; y++)
                for (int x = sx; x < sx + size; x++)
                    if (!ValidSiteTile(x, y) || _m.LandLevel(x, y) != level) { ok = false; break; }
            if (!ok) continue;
            for (int y = sy; y < sy + size; y++)
                for (int x = sx; x < sx + size; x++)
                    _m.Zone[_m.Index(x, y)] = ZoneCode.Military;
            placed++;
        }
        return placed > 0;
    }

    // ---- Special tile visits. -----
    public void VisitSpecial(int x, int y)
    {
        int i0 = _m.Index(x, y);
        ZoneCode zone = _m.Zone[i0];
        // A visit can only build on empty or tree tiles in a powered zone. Military zones skip the
        // power test when the data says they do not need power.
        if (_m.Kind[i0] != TileKind.Empty && _m.Kind[i0] != TileKind.Trees) return;
        if (!ZonePowered(zone) && !(zone == ZoneCode.Military && !_d.Bool("military.needs_power"))) return;
        Part[] parts;
        TileKind anchorKind;
        if (zone == ZoneCode.Airport) { parts = _airport; anchorKind = TileKind.AirportPart; }
        else if (zone == ZoneCode.Seaport) { parts = _seaport; anchorKind = TileKind.SeaportPart; }
        else if (_military.TryGetValue(Military, out parts)) anchorKind = TileKind.MilitaryPart;
        else return;
        // The quota counts only part anchors, per part level; each part needs one
        // per PerTiles zone tiles, at least one.
        int total = 0;
        var anchorsByLevel = new Dictionary<int, int>();
        for (int i = 0; i < _m.Size * _m.Size; i++)
        {
            if (_m.Zone[i] != zone) continue;
            total++;
            if (_m.Kind[i] == anchorKind && _m.IsAnchor(i))
            {
                int lvl = _m.Level[i];
                anchorsByLevel[lvl] = anchorsByLevel.TryGetValue(lvl, out int n) ? n + 1 : 1;
            }
        }
        foreach (var part in parts)
        {
            int have = anchorsByLevel.TryGetValue(part.Id, out int n) ? n : 0;
            // For example, 40 zone tiles with PerTiles 16 need 2 anchors, and 10 tiles would give
            // 0, raised to 1.
            int need = part.PerTiles == 0 ? 1 : (total / part.PerTiles > 0 ? total / part.PerTiles : 1);
            if (have >= need) continue;
            // The first part in ladder order that is under quota and fits is placed; a visit
            // places at most one part.
            if (FitsPart(x, y, part, zone))
            {
                _m.PlaceRect(x, y, part.W, part.H, anchorKind, (byte)part.Id);
                return;
            }
        }
    }
    // A zone is powered when any of its tiles or their neighbours has power.
    private bool ZonePowered(ZoneCode zone)
    {
        // Checks the whole map on each call.
        int[] dx = { 0, 1, 0, -1 }, dy = { -1, 0, 1, 0 };
        int n = _m.Size * _m.Size;
        for (int i = 0; i < n; i++)
            if (_m.Zone[i] == zone)
            {
                if (_m.IsPowered(i)) return true;
                int x = i % _m.Size, y = i / _m.Size;
                for (int k = 0; k < 4; k++)
                    if (_m.InBounds(x + dx[k], y + dy[k]) && _m.IsPowered(_m.Index(x + dx[k], y + dy[k]))) return true;
            }
        return false;
    }
    // Every tile must be in the zone, buildable, level and empty or trees; parts that
    // need water also need some tile next to water.
    private bool FitsPart(int ax, int ay, Part p, ZoneCode zone)
    {
        // Parts extend right and upward from the anchor, because y decreases over the part's
        // height.
        if (ay - p.H + 1 < 0 || ax + p.W - 1 >= _m.Size) return false;
        int level = _m.LandLevel(ax, ay);
        bool waterSide = false;
        for (int dy = 0; dy < p.H; dy++)
            for (int dx = 0; dx < p.W; dx++)
            {
                int x = ax + dx, y = ay - dy, i = _m.Index(x, y);
                if (_m.Zone[i] != zone || !_m.Buildable(x, y) || _m.LandLevel(x, y) != level
                    || (_m.Kind[i] != TileKind.Empty && _m.Kind[i] != TileKind.Trees)) return false;
                // Any water counts here, not only salt water.
                int[] ddx = { 0, 1, 0, -1 }, ddy = { -1, 0, 1, 0 };
                for (int k = 0; k < 4; k++)
                    if (_m.InBounds(x + ddx[k], y + ddy[k]) && _m.IsWaterCovered(_m.Index(x + ddx[k], y + ddy[k]))) waterSide = true;
            }
        return !p.NeedsWater || waterSide;
    }

    public int PartPollution(TileKind kind, int id)
    {
        // Military part ids are looked up in the current base's ladder. Unknown ids give 0.
        Part[]? parts = kind == TileKind.AirportPart ? _airport : kind == TileKind.SeaportPart ? _seaport
            : _military.TryGetValue(Military, out var m) ? m : null;
        if (parts != null) foreach (var p in parts) if (p.Id == id) return p.Pollution;
        return 0;
    }

    public int ArcologyPollution(int type) => _arcoPollution[type];

    /// <summary>
    /// Counts every tile of a part, not just its anchor, whenever that part has units.
    /// </summary>
    public void CountUnits()
    {
        RunwayTiles = 0;
        CraneTiles = 0;
        for (int i = 0; i < _m.Size * _m.Size; i++)
        {
            if (_m.Kind[i] == TileKind.AirportPart)
            {
                foreach (var p in _airport) if (p.Id == _m.Level[i] && p.Units > 0) RunwayTiles++;
            }
            else if (_m.Kind[i] == TileKind.SeaportPart)
            {
                foreach (var p in _seaport) if (p.Id == _m.Level[i] && p.Units > 0) CraneTiles++;
            }
        }
    }

    public bool ArcologyAvailable(int type, int year) =>
        ArcologiesGranted && _c.Inventions.Available((Invention)_arcoSlot[type], year);

    public int ArcologyCost(int type) => _arcoCost[type];

    public void RegisterArcology(int anchor, int type) =>
        Arcologies.Add(new ArcologyRecord { Anchor = anchor, Type = type, BuiltOrder = ++_builtOrder, Condition = _condBase });

    public void ForgetArcology(int anchor)
    {
        // Iterates backwards so RemoveAt does not skip entries; every record with this anchor is
        // removed.
        for (int i = Arcologies.Count - 1; i >= 0; --i)
            if (Arcologies[i].Anchor == anchor) Arcologies.RemoveAt(i);
        SumArcologies();
    }

    public void UpdateConditions()
    {
        foreach (var a in Arcologies)
        {
            // Records whose anchor is no longer an arcology keep their previous condition.
            if (_m.Kind[a.Anchor] != TileKind.Arcology) continue;
            int x = a.Anchor % _m.Size, y = a.Anchor / _m.Size;
            // Land value minus crime and pollution, each over the divisor, plus base;
            // halved if unpowered, halved again if unwatered.
            int v = _m.LandValue.IndexForTile(x, y);
            // Each term is divided separately. For example, land value 120, crime 40, pollution 20
            // with divisor 10 and base 50 gives 56. Halving for no power gives 28, and the result
            // is then clamped to 0 to 50.
            int cond = _m.LandValue.Cells[v] / _condDiv - _m.Crime.Cells[v] / _condDiv - _m.Pollution.Cells[v] / _condDiv + _condBase;
            if (!_m.IsPowered(a.Anchor)) cond /= 2;
            if (!_m.IsWatered(a.Anchor)) cond /= 2;
            a.Condition = cond < 0 ? 0 : cond > _condBase ? _condBase : cond;
        }
        SumArcologies();
    }

    private void SumArcologies()
    {
        ArcologyPopulation = 0;
        foreach (var a in Arcologies) ArcologyPopulation += a.Population;
    }

    /// <summary>Yearly arcology growth from tax rates and condition, capped by capacity
    /// and by a share of the total population; may start the exodus.</summary>
    public void AnnualUpdate(int normalPopulation, int year)
    {
        int taxTotal = _c.Budget.TaxRate[0] + _c.Budget.TaxRate[1] + _c.Budget.TaxRate[2];
        long totalPop = normalPopulation + ArcologyPopulation;
        int builtCount = Arcologies.Count;
        foreach (var a in Arcologies)
        {
            // For example, with tax base 30, summed rates 21, divisor 3 and condition 10, the
            // factor is 3 + 10 = 13, before clamping to 0 to factorMax.
            int factor = (_taxBase - taxTotal) / _taxDiv + a.Condition;
            if (factor < 0) factor = 0;
            if (factor > _factorMax) factor = _factorMax;
            // Percentage growth plus a random term, scaled by the factor.
            long delta = ((long)a.Population * _growPct / 100 + _rng.Below(_growRand)) * factor / _factorMax;
            long pop = a.Population + delta;
            // The cap is each arcology's share of total population plus the random range;
            // builtCount is at least 1 inside the loop. The share cap applies only above the
            // current population, so it never shrinks an arcology.
            long maxpop = totalPop / ((long)builtCount * _popShareDiv) + _growRand;
            if (pop > _arcoCapacity[a.Type]) pop = _arcoCapacity[a.Type];
            if (pop > maxpop && maxpop > a.Population) pop = maxpop;
            a.Population = (int)pop;
        }
        SumArcologies();
        int rockets = 0;
        // Type 3 arcologies are counted as rockets. The exodus runs at most once and needs more
        // rockets and more arcology population than the thresholds, plus either no inventions or
        // the minimum year.
        foreach (var a in Arcologies) if (a.Type == 3) rockets++;
        if (!ExodusHappened && rockets > _exodusArcos && ArcologyPopulation > _exodusPop
            && (_c.Pace.NoInventions || year >= _exodusYear))
            Exodus();
    }

    private void Exodus()
    {
        ExodusHappened = true;
        Events.Add("exodus begins");
        // Sorting by build order makes removal run from newest to oldest, which fixes the order of
        // the rubble random draws.
        Arcologies.Sort((a, b) => a.BuiltOrder.CompareTo(b.BuiltOrder));
        int removed = 0;
        for (int i = Arcologies.Count - 1; i >= 0; i--)
        {
            var a = Arcologies[i];
            if (a.Type != 3) continue;
            int x = a.Anchor % _m.Size, y = a.Anchor / _m.Size;
            _m.ClearBuilding(x, y);
            // Fills a 4 by 4 block with rubble, extending right and upward from the anchor, each
            // tile with a random level from 0 to 3.
            for (int yy = 0; yy < 4; yy++)
                for (int xx = 0; xx < 4; xx++)
                    _m.SetSingle(x + xx, y - yy, TileKind.Rubble, (byte)_rng.Below(4));
            Arcologies.RemoveAt(i);
            removed++;
        }
        // Pays compensation once for each removed arcology.
        _c.Funds += (long)removed * _exodusCompensation;
        SumArcologies();
        Events.Add("exodus complete " + removed);
    }
}
