/*
 * Simulates city disasters on a tile grid and the emergency units that fight them. Each kind of
 * disaster keeps its own state in arrays of Size*Size entries, indexed row by row so that x = i %
 * Size and y = i / Size. MonthlyRoll decides whether a disaster starts, Start seeds that state,
 * and Tick advances fire, flood, riots, clouds, movers and units in a fixed order. Tick clears
 * Active once AnythingActive finds nothing left. Dispatch places units, and the spread steps check
 * for them with UnitAt.
 */
using System.Collections.Generic;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities {
    /// <summary>Disasters, dispatch of emergency units, and the episode timers.</summary>
    public sealed class DisasterSystem {
        private readonly City _c;
        private readonly CityMap _m;
        /// <summary>
        /// Every random choice in this class draws from this one generator, so adding, removing or
        /// reordering a draw changes every value drawn after it.
        /// </summary>
        private readonly IRandom _rng;
        private readonly GameData _d;

        /// <summary>
        /// None means idle: MonthlyRoll will not start another disaster while this is set, and Tick
        /// returns at once while it is None.
        /// </summary>
        public Disaster Active;
        /// <summary>
        /// NoDisasters stops MonthlyRoll entirely. Suppressed only stops MonthlyRoll from calling
        /// Start, after the roll has been made; a direct call to Start still runs.
        /// </summary>
        public bool NoDisasters, Suppressed;
        /// <summary>
        /// MonthlyRoll clamps this to a tier from 0 to 2 when it reads its tables, so 5 acts as 2
        /// and -1 acts as 0.
        /// </summary>
        public int Difficulty = 1;

        // per-tile disaster state
        public readonly bool[] Burning, Flooded, Rioter, Toxic;
        /// <summary>
        /// Counts the ticks a toxic cloud has left on each tile. When a cloud moves, TickClouds
        /// copies the count to the new tile.
        /// </summary>
        private readonly int[] _toxicLife;
        /// <summary>
        /// While this is above zero TickFlood spreads the flood. The tick that brings it to zero
        /// collapses developed flooded tiles, and after that flooded tiles only recede.
        /// </summary>
        public int FloodTicks;          // sim ticks left of active flooding
        /// <summary>
        /// Each mover keeps its position, target (Dx, Dy), entry point (OriginX, OriginY) and
        /// Timer. TickMovers removes a mover when its timer runs out or it leaves the map.
        /// </summary>
        public readonly List<Thing> Movers = new List<Thing>();    // tornado / monster episode state

        /// <summary>Active emergency units.</summary>
        public readonly List<Thing> Units = new List<Thing>();
        /// <summary>
        /// Base count of military units for AvailableUnits, before any national guard is added.
        /// </summary>
        public int MilitaryUnits;

        /// <summary>Event messages raised by the disaster system.</summary>
        public readonly List<string> Events = new List<string>();

        /// <summary>
        /// Goes up on every Start with a type other than None, including disasters that end at once
        /// because they found no target.
        /// </summary>
        public int DisastersStarted;
        public int ScenarioDisaster = -1;
        public int ScenarioX, ScenarioY;

        /// <summary>
        /// Burnable rejects any tile whose kind, cast to a byte, equals this value.
        /// </summary>
        private const byte RegionTerrainLand = 0;

        /// <summary>
        /// All four state arrays and the cloud lifetimes are allocated once for the full map and
        /// are never resized.
        /// </summary>
        public DisasterSystem(City city, IRandom disasterRng, GameData d) {
            _c = city; _m = city.Map; _rng = disasterRng; _d = d;
            int n = _m.Size * _m.Size;
            Burning = new bool[n]; Flooded = new bool[n]; Rioter = new bool[n]; Toxic = new bool[n];
            _toxicLife = new int[n];
        }
        /// <summary>
        /// Prefixes keys with "disaster.", so DI("flood.seed_tiles") reads
        /// "disaster.flood.seed_tiles".
        /// </summary>
        private int DI(string k) => _d.Int("disaster." + k);
        private int Pop => _c.Demand.NormalPopulation;

        // ================================================================ triggers

        /// <summary>Monthly random roll: weather-driven events, or one random disaster after the grace
        /// period.</summary>
        public void MonthlyRoll(int monthsSinceFounding, WeatherSystem w) {
            if (NoDisasters || Active != Disaster.None) return;
            // Clamps Difficulty into the tier used to choose the grace-period and roll-wait table
            // entries.
            var tier = Difficulty < 0 ? 0 : Difficulty > 2 ? 2 : Difficulty;
            if (monthsSinceFounding < _d.Int("disaster.grace_months." + tier)) return;
            int wait = _d.Int("disaster.roll.wait." + tier);
            // ev is drawn once and used twice. The weather paths accept any value below the
            // threshold, and the random-disaster path needs exactly zero.
            int ev = _rng.Below(wait);
            int wpThreshold = DI("weather_path.threshold");
            // Storm weather (type 10) over a map with salt water gives a hurricane. The return
            // happens even when Suppressed, so that month gets no random roll.
            if (w.Type == 10 && HasOcean() && ev < wpThreshold) {
                if (!Suppressed) Start(Disaster.Hurricane);
                return;
            }
            // Weather type 11 gives a tornado on any map; no ocean is needed.
            if (w.Type == 11 && ev < wpThreshold) {     // tornado
                if (!Suppressed) Start(Disaster.Tornado);
                return;
            }
            if (ev != 0) return;
            // Casts a number below type_pick_range to a Disaster. Any value that Precondition has
            // no case for returns false there, so it never starts from this path.
            var pick = (Disaster)_rng.Below(DI("type_pick_range"));
            if (pick != Disaster.None && Precondition(pick, w) && !Suppressed) Start(pick);
        }

        /// <summary>
        /// Decides whether a disaster type can happen now. The Fire case draws from _rng, so
        /// calling this uses up randomness. Riot and MassRiots differ only in comparing population
        /// with &gt; and &gt;= against the same key.
        /// </summary>
        public bool Precondition(Disaster t, WeatherSystem w) => t switch {
            Disaster.Fire => w.Heat >= DI("fire.heat_base") + _rng.Below(DI("fire.heat_rand")),
            Disaster.Flood => (HasOcean() || HasRiver()) && w.Type >= DI("flood.weather_min"),
            Disaster.Riot => Unemployment() >= DI("riot.unemployment_min") && w.Heat > DI("riot.heat_min_exclusive") && Pop > DI("riot.pop_min_exclusive"),
            Disaster.MassRiots => Unemployment() >= DI("riot.unemployment_min") && w.Heat > DI("riot.heat_min_exclusive") && Pop >= DI("riot.pop_min_exclusive"),
            Disaster.ToxicSpill => MaxPollution() >= DI("toxic.pollution_cell_min"),
            Disaster.AirCrash or Disaster.PlaneCrash => CountZone(ZoneCode.Airport) > 0,
            Disaster.Earthquake => true,
            Disaster.Tornado => w.Type >= DI("tornado.weather_min"),
            Disaster.Monster => Pop >= DI("monster.pop_min"),
            Disaster.Meltdown => CountPlant("nuclear") > 0,
            Disaster.Microwave => CountPlant("microwave") > 0,
            Disaster.MassFloods => (HasOcean() || HasRiver()) && w.Type >= DI("mass_flood.weather_min"),
            Disaster.PollutionAccident => _c.Budget.TaxBase(ZoneClass.Industrial) >= DI("pollution_accident.ind_base_min"),
            Disaster.Hurricane => w.Type >= DI("hurricane.weather_min") && HasOcean(),
            _ => false,
        };

        /// <summary>
        /// Scans the whole map and stops at the first tile with salt water. HasRiver does the same
        /// for fresh water.
        /// </summary>
        private bool HasOcean() {
            for (int i = 0; i < Flooded.Length; i++) if (_m.IsWaterCovered(i) && _m.IsSalt(i)) return true;
            return false;
        }
        private bool HasRiver() {
            for (int i = 0; i < Flooded.Length; i++) if (_m.IsWaterCovered(i) && !_m.IsSalt(i)) return true;
            return false;
        }
        /// <summary>
        /// Gives the unemployed share as a percent of unemployed plus population units. The +1
        /// stops a division by zero on an empty city. Example: u=30 and pop=69 give 3000/100 = 30.
        /// </summary>
        private int Unemployment() {
            int u = _c.Growth.ZoneUnits[7];
            int pop = _c.Growth.NormalPopulationUnits();
            return u * 100 / (u + pop + 1);
        }
        /// <summary>
        /// Returns the highest value in the pollution grid, or 0 when the grid is empty.
        /// </summary>
        private int MaxPollution() {
            int m = 0;
            foreach (byte b in _m.Pollution.Cells) if (b > m) m = b;
            return m;
        }
        private int CountZone(ZoneCode z) {
            int n = 0;
            foreach (var zc in _m.Zone) if (zc == z) n++;
            return n;
        }
        /// <summary>
        /// Counts plants of the named type by counting anchor tiles only, so a plant covering
        /// several tiles is counted once.
        /// </summary>
        private int CountPlant(string type) {
            int li = System.Array.IndexOf(PowerSystem.PlantTypes, type);
            int n = 0;
            for (int i = 0; i < Flooded.Length; i++)
                if (_m.Kind[i] == TileKind.PowerPlant && _m.Level[i] == li && _m.IsAnchor(i)) n++;
            return n;
        }

        /// <summary>Start a disaster at a random tile.</summary>
        public void Start(Disaster type) {
            // The -1 coordinates make the overload below pick a random origin.
            Start(type, -1, -1);
        }

        /// <summary>Start a disaster. x/y: explicit origin (debug/API), -1 = random tile.</summary>
        public void Start(Disaster type, int x, int y) {
            // Exits before any counter, event or Active changes.
            if (type == Disaster.None) return;
            // Active is set before seeding, and the check at the end resets it if the seeding left
            // nothing behind.
            Active = type;
            DisastersStarted++;
            Events.Add("disaster " + type);
            // Only x is checked; a negative x replaces both coordinates, whatever y was.
            if (x < 0) { x = _rng.Below(_m.Size); y = _rng.Below(_m.Size); }
            switch (type) {
                case Disaster.Fire:
                    // RandomBurnable returns -1 after 64 failed tries, and IgniteOne ignores -1.
                    IgniteOne(RandomBurnable(x, y));
                    break;
                case Disaster.Firestorm:
                    // Lights an n-by-n square that runs from the origin toward larger x and y,
                    // skipping tiles off the map. Example: n=3 at (10,10) covers x and y from 10
                    // to 12.
                    int n = DI("firestorm.size");
                    for (int dy = 0; dy < n; dy++) for (int dx = 0; dx < n; dx++)
                        if (_m.InBounds(x + dx, y + dy)) IgniteOne(_m.Index(x + dx, y + dy));
                    break;
                case Disaster.Flood: SeedFlood(levelsAbove: 0, seeds: DI("flood.seed_tiles")); break;
                // Mass floods allow seeds on land higher above sea level and use twice the seed
                // count.
                case Disaster.MassFloods: SeedFlood(levelsAbove: DI("mass_flood.levels_above_sea"), seeds: DI("flood.seed_tiles") * 2); break;
                case Disaster.Riot: SeedRiot(1); break;
                // Example: Pop 50000 with mass_groups_per_pop 20000 gives 1 + 2 = 3 rioter groups.
                case Disaster.MassRiots: SeedRiot(1 + Pop / DI("riot.mass_groups_per_pop")); break;
                case Disaster.ToxicSpill:
                    // Each extra cloud uses a higher rank, so clouds start on different tiles
                    // within the most polluted pollution block.
                    int toxicClouds = 1 + Pop / DI("toxic.clouds_per_pop");
                    for (int rank = 0; rank < toxicClouds; rank++) SeedCloud(MostPollutedTile(rank));
                    break;
                case Disaster.PollutionAccident: SeedCloud(MostPollutedTile(0)); break;
                case Disaster.AirCrash: case Disaster.HelicopterCrash: case Disaster.PlaneCrash:
                    // A helicopter crash lands exactly at the origin. Air and plane crashes land
                    // near a random airport tile.
                    Crash(type == Disaster.HelicopterCrash ? _m.Index(x, y) : NearZone(ZoneCode.Airport, x, y));
                    break;
                case Disaster.Earthquake: Quake(x, y); break;
                case Disaster.Tornado:
                    // A tornado only adds a mover; it damages nothing until TickMovers moves it.
                    Movers.Add(EdgeMover(DI("tornado.timer_ticks")));
                    break;
                case Disaster.Monster:
                    var m = EdgeMover(DI("monster.timer_ticks"));
                    int best = MostPollutedTile(0);
                    // Converts the flat index of the most polluted tile into the monster's target
                    // coordinates.
                    m.Dx = best % _m.Size; m.Dy = best / _m.Size;   // heads to most-polluting spot
                    Movers.Add(m);
                    break;
                case Disaster.Meltdown: Meltdown(); break;
                case Disaster.Microwave: Beam(); break;
                case Disaster.Volcano: Volcano(x, y); break;
                case Disaster.Hurricane: HurricaneHit(); break;
            }
            // Disasters whose damage is instant, such as a quake that only collapsed tiles, end
            // here without ever reaching Tick.
            if (!AnythingActive()) Active = Disaster.None;  // e.g. no valid targets
        }

        /// <summary>
        /// Units are not counted here, so units left standing alone do not keep a disaster running.
        /// </summary>
        public bool AnythingActive() {
            if (Movers.Count > 0) return true;
            for (int i = 0; i < Burning.Length; i++)
                if (Burning[i] || Flooded[i] || Rioter[i] || Toxic[i]) return true;
            return false;
        }

        // ================================================================ per-tick

        public void Tick() {
            // Spread steps run before TickUnits, so units can clear fire or rioters created
            // earlier in the same tick.
            if (Active == Disaster.None) return;
            TickFire();
            TickFlood();
            TickRioters();
            TickClouds();
            TickMovers();
            TickUnits();
            // At the end, units are dropped together with the disaster.
            if (!AnythingActive()) { Active = Disaster.None; Units.Clear(); Events.Add("disaster over"); }
        }

        // ---- fire
        private void IgniteOne(int i) { if (i >= 0 && Burnable(i)) Burning[i] = true; }
        /// <summary>
        /// Water, radiation and tiles of the kind RegionTerrainLand cannot burn. Fire, quake,
        /// hurricane and mover damage all skip such tiles.
        /// </summary>
        private bool Burnable(int i) => !_m.IsWaterCovered(i) && (byte)_m.Kind[i] != RegionTerrainLand && _m.Kind[i] != TileKind.Radiation;
        /// <summary>
        /// Tries the given tile first and then up to 63 random tiles.
        /// </summary>
        private int RandomBurnable(int x, int y) {
            for (int tries = 0; tries < 64; tries++) {
                int i = _m.Index(x, y);
                if (Burnable(i)) return i;
                x = _rng.Below(_m.Size); y = _rng.Below(_m.Size);
            }
            return -1;
        }
        /// <summary>
        /// Each burning tile is handled with a chance of 1 in processNum per tick. The array
        /// changes in place, so a tile set alight to the east or south can be handled again later
        /// in the same pass.
        /// </summary>
        private void TickFire() {
            int n = Burning.Length;
            int processNum = DI("fire.process_chance");
            int outOffset = DI("fire.out_chance_offset");
            for (int i = 0; i < n; i++) {
                if (!Burning[i] || _rng.Below(processNum) != 0) continue;
                int x = i % _m.Size, y = i / _m.Size;
                // Takes the low three bits, 0 to 7. Values 0 to 3 spread the fire, 5 collapses the
                // tile, and 4, 6 and 7 may put the fire out.
                int r = _rng.Next15() & 7;
                // When _c.Pace.Any is set, rubble neither catches fire from neighbours nor keeps
                // burning on rolls of 4 or more.
                bool speculative = _c.Pace.Any;
                if (speculative && _m.Kind[i] == TileKind.Rubble && r >= 4) {
                    Burning[i] = false;   // already-gutted ruins don't flare
                } else if (r <= 3) {                      // spread to a 4-neighbour
                    // The spread direction comes from r: 0 is north (y-1), 1 east, 2 south and 3
                    // west. Example: r=3 gives (x-1, y).
                    int nx = x + (r == 3 ? -1 : r == 1 ? 1 : 0), ny = y + (r == 0 ? -1 : r == 2 ? 1 : 0);
                    if (_m.InBounds(nx, ny) && (!speculative || _m.Kind[_m.Index(nx, ny)] != TileKind.Rubble)) IgniteOne(_m.Index(nx, ny));
                } else if (r == 5) {                      // collapse the tile
                    Collapse(x, y);
                    Burning[i] = false;
                } else {
                    // The fire goes out when a draw below 256 falls under the local fire value
                    // plus the offset. Example: 40+20 means 60 chances in 256.
                    if (_rng.Below(256) < _m.Fire.AtTile(x, y) + outOffset) Burning[i] = false;
                }
            }
        }

        /// <summary>
        /// Turns a tile into rubble. Developed tiles lose their whole building, and every footprint
        /// tile becomes rubble with a random variant from 0 to 3. Radiation and water tiles are
        /// left alone.
        /// </summary>
        public void Collapse(int x, int y) {
            int i = _m.Index(x, y);
            if (_m.Kind[i] is TileKind.Radiation || _m.IsWaterCovered(i)) return;
            if (_m.IsDeveloped(i)) {
                // Also lowers the city's church tile count by 4 when a church collapses.
                if (_m.Kind[i] == TileKind.Church) _c.Growth.ChurchTiles -= 4;
                // Works from the anchor: the footprint fills fp by fp tiles, going right in x and
                // up in y (cy - fy) from the anchor.
                int cx = x + _m.AnchorDx[i], cy = y + _m.AnchorDy[i];
                int fp = _m.Footprint[i];
                _m.ClearBuilding(x, y);
                for (int fy = 0; fy < fp; fy++) for (int fx = 0; fx < fp; fx++)
                    _m.SetSingle(cx + fx, cy - fy, TileKind.Rubble, (byte)_rng.Below(4));
            } else _m.SetSingle(x, y, TileKind.Rubble, (byte)_rng.Below(4));
        }

        // ---- flood
        private void SeedFlood(int levelsAbove, int seeds) {
            // pick seeds: tiles on/next to water whose land level is within sea+levelsAbove
            var cand = new List<int>();
            // Candidate tiles are dry, lie no higher than SeaLevel + levelsAbove, and touch water
            // on one of their four sides.
            for (int y = 0; y < _m.Size; y++) for (int x = 0; x < _m.Size; x++) {
                int i = _m.Index(x, y);
                if (_m.IsWaterCovered(i)) continue;
                if (_m.LandLevel(x, y) > _m.SeaLevel + levelsAbove) continue;
                if (NextToWater(x, y)) cand.Add(i);
            }
            if (cand.Count == 0) return;
            // The same candidate can be picked twice, so fewer than seeds tiles may flood.
            for (int s = 0; s < seeds; s++) Flooded[cand[_rng.Below(cand.Count)]] = true;
            // Resets the spread timer even if a flood was already spreading.
            FloodTicks = DI("flood.spread_ticks");
        }
        private bool NextToWater(int x, int y) {
            foreach (var (dx, dy) in new[] { (1, 0), (0, 1), (-1, 0), (0, -1) }) {
                int nx = x + dx, ny = y + dy;
                if (_m.InBounds(nx, ny) && _m.IsWaterCovered(_m.Index(nx, ny))) return true;
            }
            return false;
        }
        private void TickFlood() {
            bool any = false;
            // With no flooded tiles, FloodTicks is left unchanged.
            for (int i = 0; i < Flooded.Length; i++) if (Flooded[i]) { any = true; break; }
            if (!any) return;
            if (FloodTicks > 0) {
                FloodTicks--;
                // spread into lower-or-equal neighbours
                var fresh = new List<int>();
                int[] dx = { 0, 1, 0, -1 }, dy = { -1, 0, 1, 0 };
                for (int i = 0; i < Flooded.Length; i++) {
                    if (!Flooded[i]) continue;
                    int x = i % _m.Size, y = i / _m.Size;
                    int lv = _m.LandLevel(x, y);
                    for (int d = 0; d < 4; d++) {
                        int nx = x + dx[d], ny = y + dy[d];
                        if (!_m.InBounds(nx, ny)) continue;
                        int ni = _m.Index(nx, ny);
                        if (Flooded[ni] || _m.IsWaterCovered(ni)) continue;
                        // Water spreads only to dry neighbours that are not higher, that hold no
                        // police or fire unit, and then only on a 1 in 4 draw.
                        if (_m.LandLevel(nx, ny) > lv) continue;
                        if (UnitAt(ni, UnitKind.Police) || UnitAt(ni, UnitKind.Fire)) continue;
                        if (_rng.Below(4) == 0) fresh.Add(ni);
                    }
                }
                // New tiles are marked after the scan, so a flood grows at most one tile per tick.
                foreach (var t in fresh) Flooded[t] = true;
                // spreading over: collapse developed flooded tiles
                if (FloodTicks == 0)
                    for (int i = 0; i < Flooded.Length; i++)
                        if (Flooded[i] && _m.IsDeveloped(i)) Collapse(i % _m.Size, i / _m.Size);
            } else {
                // After spreading ends, each flooded tile dries with a chance of 1 in rc per tick.
                int rc = DI("flood.recede_chance");
                for (int i = 0; i < Flooded.Length; i++) if (Flooded[i] && _rng.Below(rc) == 0) Flooded[i] = false;
            }
        }

        // ---- riot
        private void SeedRiot(int groups) {
            // Rioters start on road tiles near the centre, which is taken as double
            // _c.Maps.CentreX and CentreY. Each group picks at random from the 16 nearest roads,
            // or from all of them if there are fewer; two groups can land on the same tile.
            var roads = new List<int>();
            for (int i = 0; i < Rioter.Length; i++) if (_m.IsRoadLike(i)) roads.Add(i);
            if (roads.Count == 0) return;
            var (cx, cy) = (_c.Maps.CentreX * 2, _c.Maps.CentreY * 2);
            roads.Sort((a, b) => Dist(a, cx, cy).CompareTo(Dist(b, cx, cy)));
            int pick = roads.Count < 16 ? roads.Count : 16;
            for (int g = 0; g < groups; g++) Rioter[roads[_rng.Below(pick)]] = true;
        }
        /// <summary>
        /// Manhattan distance from tile i to (cx, cy).
        /// </summary>
        private int Dist(int i, int cx, int cy) { int x = i % _m.Size, y = i / _m.Size; return Mathf(x - cx) + Mathf(y - cy); }
        private static int Mathf(int v) => v < 0 ? -v : v;
        /// <summary>
        /// Each rioter may disperse, then tries one random step. A developed neighbour may catch
        /// fire even when the step fails. Moves are collected in spill and applied after the scan,
        /// so no rioter moves twice in one tick.
        /// </summary>
        private void TickRioters() {
            int n = Rioter.Length;
            int splitChance = DI("riot.split_chance");
            int fireChance = DI("riot.fire_chance");
            int disperseChance = DI("riot.disperse_chance");
            var spill = new List<int>();
            int[] dx = { 0, 1, 0, -1 }, dy = { -1, 0, 1, 0 };
            for (int i = 0; i < n; i++) {
                if (!Rioter[i]) continue;
                if (_rng.Below(disperseChance) == 0) { Rioter[i] = false; continue; }
                int x = i % _m.Size, y = i / _m.Size;
                int d = _rng.Below(4);
                int nx = x + dx[d], ny = y + dy[d];
                if (!_m.InBounds(nx, ny)) continue;
                int ni = _m.Index(nx, ny);
                if (_m.IsDeveloped(ni) && _rng.Below(fireChance) == 0) IgniteOne(ni);
                if (!_m.IsRoadLike(ni) && _rng.Below(4) != 0) continue;  // only 25% off-road
                if (Rioter[ni] || UnitAt(ni, UnitKind.Police) || UnitAt(ni, UnitKind.Fire)) continue;
                spill.Add(ni);
                // A rioter blocked by a unit, another rioter or a failed off-road draw stays where
                // it is.
                if (_rng.Below(splitChance) != 0) Rioter[i] = false;     // moves on unless it splits
            }
            foreach (int t in spill) Rioter[t] = true;
        }

        // ---- pollution clouds (toxic spill & pollution accident)
        private int MostPollutedTile(int rank) {
            var p = _m.Pollution;
            int bestCell = -1, bestVal = -1;
            for (int i = 0; i < p.Cells.Length; i++) if (p.Cells[i] > bestVal) { bestVal = p.Cells[i]; bestCell = i; }
            if (bestCell < 0) return _rng.Below(Toxic.Length);
            int gx = bestCell % p.Width, gy = bestCell / p.Width;
            int x = gx * p.Block + rank % p.Block, y = gy * p.Block + (rank / p.Block) % p.Block;
            return _m.Index(x < _m.Size ? x : _m.Size - 1, y < _m.Size ? y : _m.Size - 1);
        }
        /// <summary>
        /// Marks a cloud and gives it the full lifetime from the data table.
        /// </summary>
        private void SeedCloud(int i) { Toxic[i] = true; _toxicLife[i] = DI("toxic.lifetime_ticks"); }
        /// <summary>
        /// Each cloud ages by one tick, marks the developed building under it as abandoned, and
        /// drifts to its lowest lower neighbour. New positions are applied after the scan.
        /// </summary>
        private void TickClouds() {
            int[] dx = { 0, 1, 0, -1 }, dy = { -1, 0, 1, 0 };
            var fresh = new List<int>();
            for (int i = 0; i < Toxic.Length; i++) {
                if (!Toxic[i]) continue;
                if (--_toxicLife[i] <= 0) { Toxic[i] = false; continue; }
                int x = i % _m.Size, y = i / _m.Size;
                int lv = _m.LandLevel(x, y);
                if (_m.IsDeveloped(i) && _m.Kind[i] == TileKind.Developed)
                    _m.State[i + _m.AnchorDy[i] * _m.Size + _m.AnchorDx[i]] = BuildingState.Abandoned;
                int best = -1; int bestLevel = lv;
                for (int d = 0; d < 4; d++) {
                    int nx = x + dx[d], ny = y + dy[d];
                    if (_m.InBounds(nx, ny) && _m.LandLevel(nx, ny) < bestLevel) { bestLevel = _m.LandLevel(nx, ny); best = d; }
                }
                // On flat ground or in a hollow, the cloud picks a random direction.
                if (best < 0) best = _rng.Below(4);
                int tx = x + dx[best], ty = y + dy[best];
                // A cloud that would drift off the map disappears.
                if (!_m.InBounds(tx, ty)) { Toxic[i] = false; continue; }
                int t = _m.Index(tx, ty);
                // A cloud blocked by a unit stays put, and it has still lost a tick of life.
                if (UnitAt(t, UnitKind.Police) || UnitAt(t, UnitKind.Military) || UnitAt(t, UnitKind.Fire)) continue;
                fresh.Add(t); _toxicLife[t] = _toxicLife[i]; Toxic[i] = false;
            }
            foreach (int t in fresh) Toxic[t] = true;
        }

        // ---- crashes
        private int NearZone(ZoneCode z, int x, int y) {
            var spots = new List<int>();
            for (int i = 0; i < Toxic.Length; i++) if (_m.Zone[i] == z) spots.Add(i);
            if (spots.Count == 0) return _m.Index(x, y);
            int t = spots[_rng.Below(spots.Count)];
            int tx = t % _m.Size + _rng.Below(7) - 3, ty = t / _m.Size + _rng.Below(7) - 3;
            if (tx < 0) tx = 0; if (ty < 0) ty = 0; if (tx >= _m.Size) tx = _m.Size - 1; if (ty >= _m.Size) ty = _m.Size - 1;
            return _m.Index(tx, ty);
        }

        private void Crash(int i) {
            int x = i % _m.Size, y = i / _m.Size;
            Collapse(x, y);
            IgniteOne(i);
            int[] dx = { 0, 1, 0, -1 }, dy = { -1, 0, 1, 0 };
            // Damages the centre plus up to fire_points - 1 of its four neighbours, in the order
            // N, E, S, W, capped at four. Example: fire_points 3 damages the centre, north and
            // east.
            for (int d = 0; d < 4 && d < (DI("air_crash.fire_points") - 1); d++) {
                int nx = x + dx[d], ny = y + dy[d];
                if (_m.InBounds(nx, ny)) { Collapse(nx, ny); IgniteOne(_m.Index(nx, ny)); }
            }
        }

        /// <summary>
        /// Hits a square of side 2*half+1 centred on the origin. Example: area 20 gives half 10 and
        /// a 21-by-21 square. Each burnable tile is hit with a chance of 1 in hitChance, and then
        /// burns (1 in fireShare) or collapses.
        /// </summary>
        private void Quake(int cx, int cy) {
            int r = DI("quake.area");
            int hitChance = DI("quake.hit_chance");
            int fireShare = DI("quake.fire_share");
            int half = r / 2;
            for (int y = cy - half; y <= cy + half; y++)
                for (int x = cx - half; x <= cx + half; x++) {
                    if (!_m.InBounds(x, y) || _rng.Below(hitChance) != 0) continue;
                    int i = _m.Index(x, y);
                    if (!Burnable(i)) continue;
                    if (_rng.Below(fireShare) == 0) IgniteOne(i); else Collapse(x, y);
                }
        }

        /// <summary>
        /// Destroys one random nuclear plant. Each footprint tile becomes radiation or burning
        /// rubble, and a square of side 2*half+1 centred on the anchor is damaged as well.
        /// </summary>
        private void Meltdown() {
            int nuclear = System.Array.IndexOf(PowerSystem.PlantTypes, "nuclear");
            var plants = new List<int>();
            for (int i = 0; i < Toxic.Length; i++)
                if (_m.Kind[i] == TileKind.PowerPlant && _m.Level[i] == nuclear && _m.IsAnchor(i)) plants.Add(i);
            if (plants.Count == 0) return;
            int c = plants[_rng.Below(plants.Count)];
            int cx = c % _m.Size, cy = c / _m.Size, fp = _m.Footprint[c];
            int area = DI("meltdown.area");
            int hitChance = DI("meltdown.hit_chance");
            int wasteShare = DI("meltdown.waste_share");
            int coreWasteChance = DI("meltdown.core_waste_chance");
            int half = area / 2;
            // The building is cleared first, so the writes that follow do not leave any of it
            // behind.
            _m.ClearBuilding(cx, cy);
            for (int fy = 0; fy < fp; fy++) for (int fx = 0; fx < fp; fx++) {
                int x = cx + fx, y = cy - fy;
                if (_rng.Below(coreWasteChance) == 0) _m.SetSingle(x, y, TileKind.Radiation, 0);
                else { _m.SetSingle(x, y, TileKind.Rubble, 0); IgniteOne(_m.Index(x, y)); }
            }
            for (int y = cy - half; y <= cy + half; y++)
                for (int x = cx - half; x <= cx + half; x++) {
                    if (!_m.InBounds(x, y) || _m.IsWaterCovered(_m.Index(x, y))) continue;
                    if (_rng.Below(hitChance) != 0) continue;
                    // Waste tiles collapse first and then become radiation; other hit tiles
                    // collapse and burn.
                    if (_rng.Below(wasteShare) == 0) { Collapse(x, y); _m.SetSingle(x, y, TileKind.Radiation, 0); }
                    else { Collapse(x, y); IgniteOne(_m.Index(x, y)); }
                }
            Events.Add("meltdown");
        }

        /// <summary>
        /// Fires a straight beam from a random microwave plant's anchor in one of eight directions,
        /// collapsing and igniting each tile until the beam's length runs out or it reaches the map
        /// edge.
        /// </summary>
        private void Beam() {
            int mw = System.Array.IndexOf(PowerSystem.PlantTypes, "microwave");
            var plants = new List<int>();
            for (int i = 0; i < Toxic.Length; i++)
                if (_m.Kind[i] == TileKind.PowerPlant && _m.Level[i] == mw && _m.IsAnchor(i)) plants.Add(i);
            if (plants.Count == 0) return;
            int c = plants[_rng.Below(plants.Count)];
            int cx = c % _m.Size, cy = c / _m.Size;
            int[] dx = { 0, 1, 1, 1, 0, -1, -1, -1 }, dy = { -1, -1, 0, 1, 1, 1, 0, -1 };
            int dir = _rng.Below(8);
            int beamMin = _d.Int("disaster.microwave.beam_length.0"), beamMax = _d.Int("disaster.microwave.beam_length.1");
            // The length is drawn between the two table values, inclusive. Example: 5 and 9 give 5
            // + Below(5), so 5 to 9.
            int len = beamMin + _rng.Below(beamMax - beamMin + 1);
            for (int s = 1; s <= len; s++) {
                cx += dx[dir]; cy += dy[dir];
                if (!_m.InBounds(cx, cy)) break;
                Collapse(cx, cy);
                IgniteOne(_m.Index(cx, cy));
            }
        }

        /// <summary>
        /// Raises a cone on the corner-height grid, which is (Size+1) by (Size+1), and wrecks every
        /// tile within the radius. Corner heights are only ever raised, never lowered.
        /// </summary>
        private void Volcano(int cx, int cy) {
            int r = DI("volcano.radius");
            int maxLevel = DI("volcano.max_level");
            int rs = _m.Size + 1;
            // raise the cone's corner heights, clearing the grade around each raised corner
            for (int y = cy - r; y <= cy + r; y++) for (int x = cx - r; x <= cx + r; x++) {
                int dx = x - cx, dy = y - cy, d2 = dx * dx + dy * dy;
                if (d2 > r * r) continue;
                if (x >= 0 && y >= 0 && x < rs && y < rs) {
                    // Height falls in steps from maxLevel at the centre. Example: maxLevel 8, r 4
                    // and d2 5 give (int)Sqrt(5)=2 and 8 - 2*8/4 = 4.
                    int lv = maxLevel - (int)System.Math.Sqrt(d2) * maxLevel / r;
                    int h = y * rs + x;
                    if (_m.CornerHeights[h] < lv) { _m.CornerHeights[h] = lv; _m.ClearGradeAroundCorner(x, y); }
                }
                if (!_m.InBounds(x, y)) continue;
                int i = _m.Index(x, y);
                // Water under the cone is removed, and only the listed flags survive on that tile.
                if (_m.IsWaterCovered(i)) {
                    _m.Water[i] = 0;
                    _m.Flags[i] &= TileFlags.Powered | TileFlags.Conducts | TileFlags.Piped | TileFlags.Watered | TileFlags.PowerMark | TileFlags.Anchor | TileFlags.Connection;
                }
                Collapse(x, y);
                // Only tiles within half the radius (d2 < r*r/4) are set alight.
                if (d2 < r * r / 4) IgniteOne(i);
            }
            // Leaves a toxic cloud at the clamped centre tile.
            SeedCloud(_m.Index(cx < _m.Size ? cx : _m.Size - 1, cy < _m.Size ? cy : _m.Size - 1));
        }

        /// <summary>
        /// Damages a band of band_width rows or columns starting at pos, which is drawn from 0 to
        /// Size-band-1. Afterwards a flood starts from the coast, or from a map edge if there is no
        /// ocean.
        /// </summary>
        private void HurricaneHit() {
            int band = DI("hurricane.band_width");
            int damageChance = DI("hurricane.damage_chance");
            bool horizontal = _rng.Below(2) == 0;
            int pos = _rng.Below(_m.Size - band);
            for (int y = 0; y < _m.Size; y++) for (int x = 0; x < _m.Size; x++) {
                int along = horizontal ? x : y;
                if (along < pos || along >= pos + band) continue;
                if (_rng.Below(damageChance) != 0) continue;
                int i = _m.Index(x, y);
                if (!Burnable(i)) continue;
                // Hurricane fire uses the tornado fire chance from the table.
                if (_rng.Below(DI("tornado.fire_chance")) == 0) IgniteOne(i); else Collapse(x, y);
            }
            if (HasOcean()) SeedFlood(levelsAbove: 0, seeds: DI("flood.seed_tiles") * 2);
            else SeedEdgeFlood();
        }
        /// <summary>Map-edge flood for the no-ocean hurricane path.</summary>
        private void SeedEdgeFlood() {
            // The side chosen is 0 top, 1 right, 2 bottom or 3 left. Every dry tile along that
            // edge floods, and spreading runs for a quarter of the usual ticks.
            int side = _rng.Below(4);
            for (int k = 0; k < _m.Size; k++) {
                int x = side == 1 ? _m.Size - 1 : (side == 3 ? 0 : k), y = side == 2 ? _m.Size - 1 : (side == 0 ? 0 : k);
                int i = _m.Index(x, y);
                if (!_m.IsWaterCovered(i)) Flooded[i] = true;
            }
            FloodTicks = DI("flood.spread_ticks") / 4;
        }

        // ---- episodic movers (tornado / monster)
        private Thing EdgeMover(int timer) {
            int side = _rng.Below(4), along = _rng.Below(_m.Size);
            var t = new Thing {
                Timer = timer,
                X = side == 1 ? _m.Size - 1 : (side == 3 ? 0 : along),
                Y = side == 2 ? _m.Size - 1 : (side == 0 ? 0 : along),
            };
            // The entry point is kept so a monster can head back after it reaches its target.
            t.OriginX = t.X; t.OriginY = t.Y;
            // enter at a random edge point, travel toward the opposite edge
            t.Dx = side == 3 ? _m.Size - 1 : (side == 1 ? 0 : _rng.Below(_m.Size));
            t.Dy = side == 2 ? 0 : (side == 0 ? _m.Size - 1 : _rng.Below(_m.Size));
            return t;
        }

        private void TickMovers() {
            // Walks the list backwards so that RemoveAt does not skip the next mover.
            for (int mi = Movers.Count - 1; mi >= 0; mi--) {
                var t = Movers[mi];
                // Whether movers act as monsters depends on the Active disaster, not on the mover
                // itself.
                bool monster = Active == Disaster.Monster;
                // A military unit on the monster's tile takes 8 extra ticks off its timer.
                if (monster && UnitAt(_m.Index(t.X, t.Y), UnitKind.Military)) t.Timer -= 8;
                if (--t.Timer <= 0 || (!monster && _rng.Below(DI("tornado.dissipate_chance")) == 0)) { Movers.RemoveAt(mi); continue; }   // dissipate
                // step toward the target, with random drift
                int sx = t.Dx > t.X ? 1 : (t.Dx < t.X ? -1 : 0);
                int sy = t.Dy > t.Y ? 1 : (t.Dy < t.Y ? -1 : 0);
                if (_rng.Below(3) == 0) sx = _rng.Below(3) - 1;
                if (_rng.Below(3) == 0) sy = _rng.Below(3) - 1;
                t.X += sx; t.Y += sy;
                // A monster that reaches its target turns back toward its entry point.
                if (monster && t.X == t.Dx && t.Y == t.Dy) (t.Dx, t.Dy) = (t.OriginX, t.OriginY);
                if (!_m.InBounds(t.X, t.Y)) { Movers.RemoveAt(mi); continue; }
                int i = _m.Index(t.X, t.Y);
                // A mover over water or other unburnable tiles passes without damage.
                if (!Burnable(i)) continue;
                if (monster) {
                    Collapse(t.X, t.Y);
                    // A monster tile becomes trees on a draw of 0 out of 24. On a draw of 8 a land
                    // tile is left unlit; every other draw sets the tile alight.
                    int destroy = _rng.Below(24);
                    if (destroy == 0) _m.SetSingle(t.X, t.Y, TileKind.Trees, 0);
                    else if (destroy != 8 || !_m.IsLand(t.X, t.Y))
                        IgniteOne(i);
                } else {
                    Collapse(t.X, t.Y);
                    if (_rng.Below(DI("tornado.fire_chance")) == 0) IgniteOne(i);
                }
            }
        }

        // ================================================================ emergency units

        /// <summary>How many units of the given kind the city can field (police/fire station tiles / 9;
        /// military adds the national guard when there are neither).</summary>
        public int AvailableUnits(UnitKind k) {
            // Refreshes the service tile counts before reading them. Nine tiles make one unit, so
            // 20 police tiles give 2 police units.
            _c.Services.CountTiles();
            int n = k switch {
                UnitKind.Police => _c.Services.PoliceTiles / 9,
                UnitKind.Fire => _c.Services.FireTiles / 9,
                _ => MilitaryUnits,
            };
            // National guard units are added only when the city has neither police nor fire tiles.
            if (k == UnitKind.Military && _c.Services.PoliceTiles == 0 && _c.Services.FireTiles == 0)
                n += _d.Int("dispatch.national_guard.units");
            return n;
        }

        /// <summary>Send/redirect a unit to a tile. Returns false if nothing was dispatched.</summary>
        public bool Dispatch(UnitKind k, int x, int y) {
            // Units are refused when there is no disaster, when the target is off the map, and
            // when the target tile is burning or under water.
            if (Active == Disaster.None || !_m.InBounds(x, y)) return false;
            int i = _m.Index(x, y);
            if (Burning[i] || _m.IsWaterCovered(i)) return false;
            int have = 0; Thing? existing = null;
            foreach (var u in Units) if (u.Unit == k) { have++; existing ??= u; }
            // At either the per-kind cap or the overall cap, the first unit of that kind is moved
            // to the target instead of a new one being added.
            if (have >= AvailableUnits(k) || Units.Count >= _d.Int("dispatch.max_units")) {
                if (existing is not null) { existing.X = x; existing.Y = y; return true; }
                return false;
            }
            Units.Add(new Thing { Unit = k, X = x, Y = y });
            return true;
        }

        /// <summary>
        /// Scans every unit; used by the spread steps to block floods, rioters and clouds.
        /// </summary>
        private bool UnitAt(int i, UnitKind k) {
            foreach (var u in Units) if (u.Unit == k && _m.Index(u.X, u.Y) == i) return true;
            return false;
        }

        /// <summary>
        /// Each unit acts on its eight neighbours but not on its own tile. Roll gives 1 in oneIn
        /// for fire and police units; military units succeed when Below(oneIn*100) falls under
        /// milPct. Example: oneIn 4 and milPct 50 give 50 in 400, which is 1 in 8.
        /// </summary>
        private void TickUnits() {
            int fireOne = _d.Int("dispatch.fire.extinguish_chance");
            int policeOne = _d.Int("dispatch.police.quell_chance");
            int milEffect = _d.Int("dispatch.military.effect_factor_pct");
            int[] nx = { 0, 1, 0, -1, 1, 1, -1, -1 }, ny = { -1, 0, 1, 0, -1, 1, 1, -1 };
            foreach (var u in Units)
                for (int d = 0; d < 8; d++) {
                    int x = u.X + nx[d], y = u.Y + ny[d];
                    if (!_m.InBounds(x, y)) continue;
                    int i = _m.Index(x, y);
                    bool mil = u.Unit == UnitKind.Military;
                    if ((u.Unit == UnitKind.Fire || mil) && Burning[i] && Roll(fireOne, mil, milEffect)) Burning[i] = false;
                    if ((u.Unit == UnitKind.Police || mil) && Rioter[i] && Roll(policeOne, mil, milEffect)) Rioter[i] = false;
                }
        }

        /// <summary>A one-in-oneIn chance; for military units it is scaled by milPct percent.</summary>
        private bool Roll(int oneIn, bool military, int milPct) => _rng.Below(oneIn * 100) < (military ? milPct : 100);
    }
}
