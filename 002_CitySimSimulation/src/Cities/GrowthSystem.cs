/*
 * Grows, decays and rebuilds residential, commercial and industrial buildings one tile at a time.
 * Pass walks a strided subset of the map and calls Visit on each tile. Visit checks power, runs a
 * trip through TrafficSystem or TripSystem to get a desire value, and tallies the census in
 * ZoneUnits. It then rolls abandonment, completion or recovery, and finally an advance. CanAdvance
 * writes the merge anchor that Advance reads, so Advance is only valid right after a successful
 * CanAdvance on the same tile. Every roll draws from the one growth RNG, so changing the order or
 * number of draws changes later outcomes.
 */
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// <summary>
    /// CitySim.c:1531-2136. One tile of each step/step zone-chain cadence. Visitors are anchors
    /// only (the C walks all size² tiles and returns early for the rest, but the early returns
    /// have no RNG consequence), so we enumerate tiles directly: for x=step; x&lt;size; x+=stride
    /// { for y=step; y&lt;size; y+=stride { ... } }
    /// </summary>
    public sealed class GrowthSystem
    {
        private readonly CityMap _m;
        private readonly TripSystem _trips;
        private readonly DemandSystem _demand;
        private readonly IRandom _rng;
        /// <summary>
        /// _units and _footprint are indexed by building level 0..4; _landValueForLevel is indexed
        /// by the target level.
        /// </summary>
        private readonly int[] _units, _footprint, _landValueForLevel;
        private readonly int[][] _catalogue;
        private readonly int _pressureBase, _pressureMax, _abandonNumerator, _completeNumerator;
        private readonly int _recoverFactor, _advanceFactor, _wealthDivisor, _wealthClasses;
        private readonly int _peoplePerChurchTile, _maxLevelWithoutWater, _peoplePerUnit;
        private readonly GameData _data;
        private readonly bool _powerEdgeQuirk, _tiersEverywhere, _upgradeSites, _splitPatterns;
        /// <summary>
        /// Church tiles built so far, raised by 4 per church in Complete and compared there against
        /// population.
        /// </summary>
        public int ChurchTiles;
        public TransportSystem Transport; // optional plugin
        public RewardSystem Rewards;      // optional
        public TrafficSystem Traffic;     // optional
        public bool NoAbandonWithDemand;  // behaviour/abandon_with_demand off
        // Description memory shared between the merge search and Advance (C's mergeX/mergeY).
        private int _mergeAx, _mergeAy;
        /// <summary>Units by zone code (UnitsOf sums a class's two codes); slot 7 holds abandoned units.</summary>
        public readonly int[] ZoneUnits = new int[ZoneUnitsSize];
        private const int ZoneUnitsSize = 8;

        public GrowthSystem(CityMap map, TripSystem trips, DemandSystem demand, IRandom growthRng, GameData d)
        {
            _data = d; _m = map; _trips = trips; _demand = demand; _rng = growthRng;
            _units = d.IntArray("zoning.levels.units");
            _footprint = d.IntArray("zoning.levels.footprint");
            _peoplePerUnit = d.Int("zoning.levels.people_per_unit");
            _landValueForLevel = d.IntArray("zoning.growth.land_value_for_level");
            // Row 0 is a five-zero placeholder, so a class with value 0 yields 0 variants; rows
            // 1..3 are per-class variant counts indexed by level.
            _catalogue = new[] { new int[5],
                d.IntArray("zoning.catalogue.residential"),
                d.IntArray("zoning.catalogue.commercial"),
                d.IntArray("zoning.catalogue.industrial") };
            _wealthDivisor = d.Int("zoning.catalogue.wealth_land_value_divisor");
            _wealthClasses = d.Int("zoning.catalogue.wealth_classes");
            _pressureBase = d.Int("zoning.growth.pressure_base");
            _pressureMax = d.Int("zoning.growth.pressure_max");
            _abandonNumerator = d.Int("zoning.growth.abandon_numerator");
            _completeNumerator = d.Int("zoning.growth.complete_numerator");
            _recoverFactor = d.Int("zoning.growth.recover_factor");
            _advanceFactor = d.Int("zoning.growth.advance_factor");
            _maxLevelWithoutWater = d.Int("zoning.growth.max_level_without_water");
            _peoplePerChurchTile = d.Int("zoning.church.people_per_church_tile");
            _powerEdgeQuirk = d.Bool("quirks.growth_power_edge_check");
            _tiersEverywhere = d.Bool("quirks.wealth_tiers_all_zones");
            _upgradeSites = d.Bool("zoning.growth.upgrade_sites");
            _splitPatterns = d.Bool("quirks.abandon_split_patterns");
        }

        public void ClearCensus() { for (int i = 0; i < ZoneUnits.Length; i++) ZoneUnits[i] = 0; }
        /// <summary>
        /// Each class owns two consecutive slots: class value 1 sums slots 1 and 2, value 3 sums
        /// slots 5 and 6.
        /// </summary>
        public int UnitsOf(ZoneClass c) { int b = (int)c * 2 - 1; return ZoneUnits[b] + ZoneUnits[b + 1]; }

        /// <summary>One growth pass (ProcessGrowth: five interleaved passes).</summary>
        public void Pass(int step, int substep, int stride)
            => ForEachPassTile(_m.Size, step, substep, stride, Visit);

        /// <summary>The interleaved-visit order (x outer, y inner) — extracted so the fixed-tile
        /// performance harness drives the identical sequence.</summary>
        public static void ForEachPassTile(int size, int step, int substep, int stride, System.Action<int, int> visit)
        {
            // x starts at step and y at substep; e.g. size 8, stride 4, step 1, substep 2 visits
            // (1,2), (1,6), (5,2), (5,6) in that order.
            for (int x = step; x < size; x += stride)
                for (int y = substep; y < size; y += stride)
                    visit(x, y);
        }

        public void Visit(int x, int y)
        {
            int i = _m.Index(x, y);
            // Transport maintenance runs on every visited tile, before any zone filtering.
            Transport?.Maintain(x, y);
            ZoneCode zone = _m.Zone[i];
            // Airport, seaport and military tiles go to Rewards and never take part in growth.
            if (zone == ZoneCode.Airport || zone == ZoneCode.Seaport || zone == ZoneCode.Military)
            { Rewards?.VisitSpecial(x, y); return; }
            if (!Zones.IsRci(zone)) return;

            int level;
            if (_m.IsDeveloped(i))
            {
                // Only the anchor tile of a Developed building continues, so a multi-tile building
                // is evaluated once per visit of its anchor.
                if (_m.Kind[i] != TileKind.Developed || !_m.IsAnchor(i)) return;
                level = _m.Level[i];
            }
            else
            {
                // Level 0 means an empty lot; it must be clearable, not radiation, and on land.
                if (!_m.IsClearable(i) || _m.Kind[i] == TileKind.Radiation || !_m.IsLand(x, y)) return;
                level = 0;
            }

            ZoneClass cls = Zones.ClassOf(zone);
            // desire stays 0 unless a trip succeeds, which makes abandonment most likely and
            // recovery or advance impossible.
            int desire = 0;
            bool reached = false;
            if (HasPower(x, y))
            {
                if (Traffic != null && Traffic.Enabled)
                {
                    if (Traffic.GrowthTrip(x, y, cls, level, _rng))
                    { desire = _demand.Of(cls) + _pressureBase; reached = true; }
                }
                else
                {
                    int acc = _trips.FindAccess(x, y);
                    if (acc >= 0 && _trips.Run(acc, cls, level, _rng, considerStart: true))
                    { desire = _demand.Of(cls) + _pressureBase; reached = true; }
                }
            }

            if (level > 0)
            {
                BuildingState state = _m.State[i];
                if (state == BuildingState.Normal)
                {
                    // Only Normal buildings count toward their zone code's census slot.
                    ZoneUnits[(int)zone] += _units[level];
                    // The && short-circuits, so no RNG draw is taken when abandonment is
                    // suppressed. The chance falls with desire and level, using integer division:
                    // if _pressureMax minus desire is 12000 at level 3, draws below 4000 abandon.
                    if (!(NoAbandonWithDemand && reached && _demand.Of(cls) > 0)
                        && _rng.Next15() < (_pressureMax - desire) / level)
                    { Abandon(x, y, level); return; }
                }
                else if (state == BuildingState.Construction)
                {
                    // Higher levels finish more slowly: the threshold is _completeNumerator
                    // divided by level.
                    if (_rng.Next15() < _completeNumerator / level)
                    { Complete(x, y, zone, level); return; }
                    if (!_upgradeSites) return;
                    // upgrade_sites on: a construction site falls through to the advance check below,
                    // so it can be demolished and rebuilt to its target size.
                }
                else
                {
                    // Every remaining state is treated as abandoned: it is tallied in slot 7 and
                    // may recover to Normal with its old variant. It always returns, so an
                    // abandoned building never advances.
                    ZoneUnits[7] += _units[level];
                    if (_rng.Next15() < _recoverFactor * desire / level)
                    { _m.PlaceBuilding(x, y, _footprint[level], TileKind.Developed, (byte)level,
                        BuildingState.Normal, _m.Variant[i], setFlagMask: true); }
                    return;
                }
            }

            // CanAdvance runs before the roll, so a draw is spent only when advancing is possible.
            // Level 4 is the cap, and zero desire can never advance.
            if (level < 4 && CanAdvance(x, y, zone, cls, level) && _rng.Next15() < _advanceFactor * desire / (level + 1))
                Advance(x, y, zone, level);
        }

        /// <summary>CitySim.c:1946-1954. The off-by-one quirk: with it on, west column / north row
        /// neighbours (x-1 or y-1 at index 0) never power up a zone. Quirk off: legal x-1/y-1.</summary>
        public bool HasPower(int x, int y)
        {
            // Power on the tile itself or on any orthogonal neighbour counts. With _powerEdgeQuirk
            // on, a north or west neighbour at index 0 is ignored; e.g. tile (5,1) cannot draw
            // power from (5,0).
            if (_m.IsPowered(_m.Index(x, y))) return true;
            if (_m.InBounds(x, y - 1) && (!_powerEdgeQuirk || y > 1) && _m.IsPowered(_m.Index(x, y - 1))) return true;
            if (_m.InBounds(x - 1, y) && (!_powerEdgeQuirk || x > 1) && _m.IsPowered(_m.Index(x - 1, y))) return true;
            if (_m.InBounds(x, y + 1) && _m.IsPowered(_m.Index(x, y + 1))) return true;
            if (_m.InBounds(x + 1, y) && _m.IsPowered(_m.Index(x + 1, y))) return true;
            return false;
        }

        /// <summary>Defaults.h:533. The modern-C quirk applies the residential level-1 wealth
        /// split to every class and level (table set is rectangular, so always in bounds).</summary>
        private byte PickVariant(ZoneClass cls, int level, int x, int y)
        {
            // A class/level with no variants returns 0 without drawing from the RNG.
            int vc = _catalogue[(int)cls][level];
            if (vc <= 0) return 0;
            bool tiered = _tiersEverywhere || (cls == ZoneClass.Residential && level == 1);
            if (!tiered) return (byte)_rng.Below(vc);
            // The tier is land value divided by _wealthDivisor, clamped to the top class, and the
            // id is tier*vc plus a random index. E.g. vc 4 with land value 130 and divisor 50
            // gives tier 2 (given at least three classes) and ids 8..11.
            int tier = _m.LandValue.AtTile(x, y) / _wealthDivisor;
            if (tier > _wealthClasses - 1) tier = _wealthClasses - 1;
            return (byte)(tier * vc + _rng.Below(vc));
        }

        /// <summary>Defaults.h:544 — split a variant id back into (tier, variant).</summary>
        public void DecodeVariant(ZoneClass cls, int level, byte variant, out int tier, out int index)
        {
            int vc = _catalogue[(int)cls][level];
            if (vc <= 0) { tier = 0; index = 0; return; }
            // Inverse of PickVariant: variant 9 with vc 4 gives tier 2, index 1.
            tier = variant / vc;
            index = variant % vc;
        }

        // ---------------------------------------------------------------------
        // Abandon (CitySim.c:1999)
        // ---------------------------------------------------------------------
        private void Abandon(int ax, int ay, int level)
        {
            // The pattern draw is always consumed, even when split patterns are off, so the RNG
            // sequence does not depend on that setting.
            int pattern = _rng.Next15() & 1;
            if (!_splitPatterns) pattern = 0;
            int anchor = _m.Index(ax, ay);
            ZoneClass cls = Zones.ClassOf(_m.Zone[anchor]);
            byte oldVariant = _m.Variant[anchor];
            int fp = _footprint[level];
            _m.ClearBuilding(ax, ay);

            // Level 1, or pattern 0, leaves the same footprint standing as an abandoned building
            // with its old variant.
            if (level == 1 || (level == 2 && pattern == 0) || (level == 3 && pattern == 0) || (level == 4 && pattern == 0))
            { _m.PlaceBuilding(ax, ay, fp, TileKind.Developed, (byte)level, BuildingState.Abandoned, oldVariant, setFlagMask: true); return; }
            // A level-3 building keeps its footprint but is recorded as level 2 with a fresh
            // level-2 variant.
            if (level == 3)
            { _m.PlaceBuilding(ax, ay, fp, TileKind.Developed, 2, BuildingState.Abandoned, PickVariant(cls, 2, ax, ay), setFlagMask: true); return; }
            if (level == 2)
            {
                // Buildings extend toward +x and -y from the anchor, so these four single tiles
                // cover the old 2×2.
                for (int dy = 0; dy < 2; dy++)
                    for (int dx = 0; dx < 2; dx++)
                        _m.PlaceBuilding(ax + dx, ay - dy, 1, TileKind.Developed, 1, BuildingState.Abandoned,
                            PickVariant(cls, 1, ax + dx, ay - dy), setFlagMask: true);
                return;
            }
            // Level 4 with pattern 1: pick chooses one 2×2 corner of the 3×3 area (0 → (ax,ay), 1
            // → (ax+1,ay), 2 → (ax,ay-1), 3 → (ax+1,ay-1)). The other five tiles become abandoned
            // singles, and the chosen corner becomes an abandoned level-2 building.
            int pick = _rng.Below(4);
            int newAnchorX = ax + (pick & 1), newAnchorY = ay - (pick >> 1);
            for (int dy = 0; dy < 3; dy++)
                for (int dx = 0; dx < 3; dx++)
                {
                    int px = ax + dx, py = ay - dy;
                    bool covered = px >= newAnchorX && px <= newAnchorX + 1 && py <= newAnchorY && py >= newAnchorY - 1;
                    if (!covered)
                        _m.PlaceBuilding(px, py, 1, TileKind.Developed, 1, BuildingState.Abandoned, PickVariant(cls, 1, px, py), setFlagMask: true);
                }
            _m.PlaceBuilding(newAnchorX, newAnchorY, 2, TileKind.Developed, 2, BuildingState.Abandoned,
                PickVariant(cls, 2, newAnchorX, newAnchorY), setFlagMask: true);
        }

        // ---------------------------------------------------------------------
        // Complete (CitySim.c:2054)
        // ---------------------------------------------------------------------
        private void Complete(int ax, int ay, ZoneCode zone, int level)
        {
            ZoneClass cls = Zones.ClassOf(zone);
            // Residential level 2 or 3 becomes a 2×2 church instead, once population exceeds what
            // the existing church tiles serve; e.g. 8 church tiles at 500 people each cover 4000.
            if (cls == ZoneClass.Residential && (level == 2 || level == 3)
                && _demand.NormalPopulation > ChurchTiles * _peoplePerChurchTile)
            {
                _m.PlaceBuilding(ax, ay, 2, TileKind.Church, 0, BuildingState.Normal, 0, setFlagMask: false);
                for (int dy = 0; dy < 2; dy++)
                    for (int dx = 0; dx < 2; dx++)
                        _m.Zone[_m.Index(ax + dx, ay - dy)] = ZoneCode.None;
                ChurchTiles += 4;
                return;
            }
            _m.PlaceBuilding(ax, ay, _footprint[level], TileKind.Developed, (byte)level, BuildingState.Normal,
                PickVariant(cls, level, ax, ay), setFlagMask: true);
        }

        // ---------------------------------------------------------------------
        // CanAdvance (CitySim.c:2097) — stores the merge anchor in _mergeAx/_mergeAy.
        // ---------------------------------------------------------------------
        private bool CanAdvance(int x, int y, ZoneCode zone, ZoneClass cls, int level)
        {
            // E.g. with _maxLevelWithoutWater 2, reaching level 3 needs the Watered flag.
            if (level + 1 > _maxLevelWithoutWater && (_m.Flags[_m.Index(x, y)] & TileFlags.Watered) == 0)
                return false;
            if (level == 0)
            {
                // An empty lot grows in place; only the single-tile pad is checked.
                _mergeAx = x; _mergeAy = y;
                return Grading.GrownPadPossible(_m, _data, x, y, 1);
            }
            // Light zones never grow past level 1.
            if (Zones.IsLight(zone)) return false;
            // Industry ignores land value; other classes need the value set for the target level.
            if (cls != ZoneClass.Industrial && _m.LandValue.AtTile(x, y) < _landValueForLevel[level + 1])
                return false;
            if (level == 1)
            {
                // These four anchors place the tile at each corner of a 2×2, since squares span +x
                // and -y. The first fit wins in this fixed order, and only single-tile buildings
                // may be absorbed.
                int[] dx = { 0, 0, -1, -1 }, dy = { 1, 0, 1, 0 };
                for (int n = 0; n < 4; n++)
                    if (SquareFits(x + dx[n], y + dy[n], 2, zone, x, y, 1))
                    { _mergeAx = x + dx[n]; _mergeAy = y + dy[n]; return true; }
                return false;
            }
            // Level 2 keeps its own anchor.
            if (level == 2)
            { _mergeAx = x; _mergeAy = y; return true; }
            {
                // The only case left is level 3. It tries the 3×3 squares containing the tile at
                // the same four offsets, may absorb buildings up to footprint 2, and needs a road
                // corner.
                int[] dx = { 0, 0, -1, -1 }, dy = { 1, 0, 1, 0 };
                for (int n = 0; n < 4; n++)
                {
                    int sx = x + dx[n], sy = y + dy[n];
                    if (SquareFits(sx, sy, 3, zone, x, y, 2) && HasCornerRoad(sx, sy))
                    { _mergeAx = sx; _mergeAy = sy; return true; }
                }
                return false;
            }
        }

        private bool SquareFits(int ax, int ay, int f, ZoneCode zone, int ox, int oy, int maxFootprint)
        {
            // The square covers columns ax..ax+f-1 and rows ay-f+1..ay, and must lie wholly on the
            // map.
            if (ax < 0 || ay - f + 1 < 0 || ax + f - 1 >= _m.Size || ay >= _m.Size) return false;
            if (!Grading.GrownPadPossible(_m, _data, ax, ay, f)) return false;
            for (int dy = 0; dy < f; dy++)
                for (int dx = 0; dx < f; dx++)
                {
                    int xx = ax + dx, yy = ay - dy, xi = _m.Index(xx, yy);
                    // Every tile must carry the same zone code and be neither network nor
                    // radiation. Developed tiles must be ordinary buildings no larger than
                    // maxFootprint, so churches block a merge.
                    if (_m.Zone[xi] != zone) return false;
                    if (_m.IsNetwork(xi) || _m.Kind[xi] == TileKind.Radiation) return false;
                    if (_m.IsDeveloped(xi))
                    {
                        if (_m.Kind[xi] != TileKind.Developed || _m.Footprint[xi] > maxFootprint) return false;
                    }
                }
            return true;
        }

        /// <summary>A road junction or bend at any of the four diagonal corners around the square.</summary>
        private bool HasCornerRoad(int ax, int ay)
        {
            // These are the four tiles diagonally outside a 3×3 square anchored at (ax,ay); the
            // size is fixed at 3.
            int[] cx = { ax - 1, ax + 3, ax - 1, ax + 3 }, cy = { ay - 3, ay - 3, ay + 1, ay + 1 };
            for (int n = 0; n < 4; n++)
            {
                int x = cx[n], y = cy[n];
                if (!_m.InBounds(x, y) || !IsRoad(x, y)) continue;
                bool north = IsRoad(x, y - 1), south = IsRoad(x, y + 1), west = IsRoad(x - 1, y), east = IsRoad(x + 1, y);
                int conns = (north ? 1 : 0) + (south ? 1 : 0) + (west ? 1 : 0) + (east ? 1 : 0);
                // Three or four road neighbours make a junction; two that are not opposite make a
                // bend. E.g. north+east passes, while north+south is straight and fails.
                if (conns >= 3 || (conns == 2 && !(north && south) && !(west && east))) return true;
            }
            return false;
        }

        private bool IsRoad(int x, int y)
        {
            // Off-map tiles count as non-road, so corners at the edge see fewer connections.
            if (!_m.InBounds(x, y)) return false;
            TileKind k = _m.Kind[_m.Index(x, y)];
            return k == TileKind.Road || k == TileKind.MainRoad;
        }

        // ---------------------------------------------------------------------
        // Advance (CitySim.c:2355) — grade, demolish overlaps, then build.
        // ---------------------------------------------------------------------
        private void Advance(int x, int y, ZoneCode zone, int level)
        {
            int nl = level + 1, f = _footprint[nl];
            // Grading is applied only when the plan succeeds with a non-negative level; otherwise
            // the build goes ahead on the ungraded ground.
            Grading.PadPlan pad = Grading.PlanGrownPad(_m, _data, _mergeAx, _mergeAy, f);
            if (pad.Ok && pad.Level >= 0) pad.Apply(_m);

            // Multi-tile buildings under the new square, other than the one being advanced, are
            // broken into abandoned singles.
            for (int dy = 0; dy < f; dy++)
                for (int dx = 0; dx < f; dx++)
                {
                    int vi = _m.Index(_mergeAx + dx, _mergeAy - dy);
                    if (!_m.IsDeveloped(vi)) continue;
                    // After BreakBuilding, that building's tiles have footprint 1, so later cells
                    // of the same building are skipped here.
                    if (_m.Footprint[vi] == 1) continue;
                    // A tile's anchor is the tile plus its AnchorDx/AnchorDy offset; a match with
                    // (x,y) means the advancing building itself.
                    if (_mergeAx + dx + _m.AnchorDx[vi] == x && _mergeAy - dy + _m.AnchorDy[vi] == y) continue;
                    BreakBuilding(_mergeAx + dx, _mergeAy - dy);
                }

            // Mop bare tiles to Empty.
            for (int dy = 0; dy < f; dy++)
                for (int dx = 0; dx < f; dx++)
                {
                    int vi = _m.Index(_mergeAx + dx, _mergeAy - dy);
                    // Non-developed tiles are reset to Empty so the new building starts from bare
                    // ground.
                    if (!_m.IsDeveloped(vi)) _m.SetSingle(_mergeAx + dx, _mergeAy - dy, TileKind.Empty, 0);
                }

            // New lots, and all upgrades when _upgradeSites is on, become a construction site with
            // variant 0 or 1. Otherwise the upgrade is finished at once, and may become a church.
            if (level == 0 || _upgradeSites) // new lot, or upgrade_sites on (see above)
                _m.PlaceBuilding(_mergeAx, _mergeAy, f, TileKind.Developed, (byte)nl, BuildingState.Construction,
                    (byte)_rng.Below(2), setFlagMask: true);
            else
                Complete(_mergeAx, _mergeAy, zone, nl);
        }

        private void BreakBuilding(int x, int y)
        {
            int vi = _m.Index(x, y);
            // The anchor and footprint are read before ClearBuilding runs.
            int ax = x + _m.AnchorDx[vi], ay = y + _m.AnchorDy[vi];
            int prior = _m.Footprint[vi];
            ZoneClass cls = Zones.ClassOf(_m.Zone[vi]);
            _m.ClearBuilding(x, y);
            // Each of the prior×prior tiles becomes an abandoned level-1 single, with one variant
            // roll per tile.
            for (int dy = 0; dy < prior; dy++)
                for (int dx = 0; dx < prior; dx++)
                    _m.PlaceBuilding(ax + dx, ay - dy, 1, TileKind.Developed, 1, BuildingState.Abandoned,
                        PickVariant(cls, 1, ax + dx, ay - dy), setFlagMask: true);
        }

        /// <summary>
        /// Sums the three class censuses; abandoned units in slot 7 are not included.
        /// </summary>
        public int NormalPopulationUnits() => UnitsOf(ZoneClass.Residential) + UnitsOf(ZoneClass.Commercial) + UnitsOf(ZoneClass.Industrial);
        public int PeoplePerUnit => _peoplePerUnit;
    }
}
