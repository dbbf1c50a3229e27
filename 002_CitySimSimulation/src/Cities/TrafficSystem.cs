using System;
using System.Collections.Generic;
using CitySim.Simulation.Core;
using CitySim.Simulation.Map;

namespace CitySim.Simulation.Cities
{
    /// <summary>
    /// Simulation-owned traffic state: per-day hourly volume of every driven edge in a 24h sliding
    /// window, the congestion read (factor table over yesterday's loads), and per-tile
    /// realised-time accumulators. Never regenerated — at each day ROLLOVER the yesterday slice is
    /// dropped and today's is promoted, so the working set is bounded at two days.
    ///
    /// Determinism: everything here is an additive counter the simulation itself produces.
    /// Iteration order never depends on dictionary/pointer/frame-time.
    /// </summary>
    public sealed class TrafficSystem
    {
        public const int Hours = 24;
        const int Dirs = 4;                       // N,E,S,W exit per driven tile

        public const ushort NoAverage = 0xFFFF;   // "not recorded" for a watched tile's journey length
        public const byte ResNone = 0, ResOk = 1, ResFailed = 2;

        public const int StatWork = 0, StatShop = 1;

        readonly CityMap _m;
        readonly TripSystem _trips;
        readonly int _size;

        // ── config, read once ─────────────────────────────────────────────
        readonly int[,] _reach;                   // footprint-border offsets, driving access
        readonly int[] _units;
        readonly int _peoplePerUnit;
        readonly int[] _factor;                   // congestion factor x1000 indexed by load per mille
        readonly int _detourPm;                   // per mille
        readonly int _limitMs;                    // driving allowance, ms
        readonly int _accessTenths;               // access walk at each end of a trip (tenths of a minute)
        readonly int _peoplePerTrip, _workPm, _shopPm, _peoplePerCarPm, _weekendWorkPm, _weekendShopPm;
        readonly int _vansPerUnitPm;
        readonly int _legacyPct, _returnDelayHours, _warnPm, _nodeLimit;
        readonly int _candK, _sampleMax;          // destination candidates per trip, K; per-anchor sampling cap
        readonly int _decayMs;                    // kernel constant c (ms) = decay_min x 60000
        readonly int _ppuMinPm, _ppuMaxPm;        // clamp on the per-unit population divisor (x1000)
        readonly bool _popBasis, _growthReach;    // derive people/unit from settled census; growth trip may use the reach test
        public PopulationSystem Population;
        public long WalkedCars, TransitCars, TransitTrips;   // period counters toward TransitReport

        int _workStart, _workLen, _backStart, _backLen, _delStart, _delLen;
        readonly int[] _shopStart, _shopLen, _shopCum;
        readonly DayOfWeek _foundingJan1;
        public bool Enabled;
        public TransitSystem Transit;
        public long TripsRun, TilesSettled, ProfileTicks;   // work counters surfaced in the HUD/report
        public int ClockOffsetTicks;     // clock warp: added to the dispatched ticks before the
                                         // calendar is derived

        int[] _slotOf;            // tile -> slot; -1 until a tile has flow data
        int _slotCount, _slotCap;

        byte[] _tag;              // per anchor: packed (level, zone class) the record belongs to
        byte[] _res;              // last settlement's result for that anchor profile
        ushort[] _avgA, _avgB;    // yesterday's day-mean journey length, tenths, per anchor (NoAverage = none)
        int[] _sumA, _sumB;       // today's accumulating sums per anchor (tenths x cars)
        int[] _wtA, _wtB;         // today's accumulating weight per anchor (cars)
        int _resUnits;            // Σ units over live residential zones — the derived-people basis

        int[][] _reachMs;                         // per class: ms to finish one trip starting at a road tile; -1 = unreachable
        bool _allocated;

        int _tod;            // ticks since midnight (in game time)
        int _hour;           // _tod mapped onto 24 hours
        bool _weekend;
        long _calDay;        // calendar day count, for the reach cache key

        // settlement scratch (allocated once on the first settled trip)
        int[] _distA, _parA, _distB, _parB, _stamp, _tgtStamp;
        int _stampId;
        int _heapCount;
        long[] _heap = new long[1024];
        const int MaxTrips = 64;                  // trips a building's cars may split into: people / people_per_trip, capped
        readonly long[] _fW = new long[MaxTrips];     // gravity weight per found destination
        int _nf;
        readonly int[] _fNode = new int[MaxTrips], _fAnchor = new int[MaxTrips],
                       _fCost = new int[MaxTrips], _fCars = new int[MaxTrips];
        readonly List<int> _touchedA = new List<int>(), _touchedB = new List<int>();
        readonly List<int> _path = new List<int>(), _pathB = new List<int>();
        ushort[] _curYest;        // the hour being walked is read against yesterday's N-E-S-W slice
        bool _anyCong;            // a slot above free flow was read — the free-flow pass must run

        readonly int[] _tileMs = new int[5];      // per-tile traversal bases (tile length / free speed)
        readonly int[] _capEach = new int[5];     // per-direction capacity of a driven tile, per HOUR
        readonly int[] _lanes = new int[5];       // lanes per direction, by driven class
        readonly int[] _speedKmh = new int[5];    // free speed, by driven class
        readonly int[] _capPerLane = new int[5];  // cars an hour one lane carries
        int[] _slotTile = new int[256];

        ushort[][] _today = new ushort[Hours][], _yest = new ushort[Hours][];
        readonly int[] _classCount = new int[4];  // live analysable zones this day, by class (0 = none yet)
        int _sampleSkip = 1;                      // >1 → the destination kernel reads samples of each anchor set
        long _reachStamp = -1, _reachLayout = -1; // reach table is valid for this hour and layout

        public TrafficSystem(CityMap map, TripSystem trips, GameData d, GameClock clock)
        {
            _m = map; _trips = trips; _size = map.Size;
            // _tpd must be set before Window and MinuteToTick run below, because both divide by
            // it.
            _tpd = clock.TicksPerDay;
            _foundingJan1 = GameClock.WeekdayOfJanuaryFirst(clock.FoundingYear);

            int n = d.Int("zoning.reach.offsets.length");
            _reach = new int[n, 2];
            for (int i = 0; i < n; i++)
            {
                _reach[i, 0] = d.Int("zoning.reach.offsets." + i + ".0");
                _reach[i, 1] = d.Int("zoning.reach.offsets." + i + ".1");
            }
            _units = d.IntArray("zoning.levels.units");
            _peoplePerUnit = d.Int("zoning.levels.people_per_unit");

            // traversal base per driven tile: one tile length at the class's own free speed,
            // rounded to whole ms so every edge cost stays an integer.
            int len = d.Int("traffic.tile_length_m");
            string[] cKeys = { null, "street", "main_road", "motorway", "on_ramp" };
            for (int c = (int)RoadClass.Street; c <= (int)RoadClass.OnRamp; c++)
            {
                string p = "traffic.classes." + cKeys[c];
                _lanes[c] = d.Int(p + ".lanes");
                _speedKmh[c] = d.Int(p + ".speed_kmh");
                _capPerLane[c] = d.Int(p + ".capacity_per_lane");
                _capEach[c] = _lanes[c] * _capPerLane[c];
                // The result is in ms: 100 m at 50 km/h gives 100·3600/50 = 7200 ms.
                _tileMs[c] = (int)((len * 3600L + _speedKmh[c] / 2) / _speedKmh[c]);   // rounded to nearest, in ms
            }

            // Factor table over every attainable per-mille load, so a settlement is a table read and
            // the reference kernel needs no float formatting to be stable.
            long alphaPm = (long)Math.Round(d.Number("traffic.congestion.bpr_alpha") * 1000.0);
            long capPm = (long)Math.Round(d.Number("traffic.congestion.factor_cap") * 1000.0);
            // Stop at the first load that already hits the cap — heavier loads read the last entry,
            // so the table is as short as it can be, at most 100,001 entries.
            int n100 = 1;
            do
            {
                long ll = n100;
                // Factor = 1 + alpha·(load)^4, all per mille. With alpha 0.15, load 1000 (at
                // capacity) gives 1150 and load 2000 gives 3400.
                long x = 1000 + alphaPm * ll * ll * ll * ll / 1000000000000L;
                if (x >= capPm) break;
                n100++;
            } while (n100 <= 100000);
            _factor = new int[n100 + 1];
            for (int i = 0; i <= n100; i++)
            {
                long ll = i;
                long x = 1000 + alphaPm * ll * ll * ll * ll / 1000000000000L;
                _factor[i] = (int)Math.Min(x, capPm);
            }

            _detourPm = (int)Math.Round(d.Number("traffic.detour_max") * 1000.0);
            _accessTenths = d.Int("traffic.access_minutes") * 10;
            // Both access walks come out of the trip budget. A 45-minute cap with 5-minute walks
            // leaves (45 − 10)·60000 = 2,100,000 ms of driving.
            _limitMs = (d.Int("traffic.trip_time_max_min") - 2 * d.Int("traffic.access_minutes")) * 60000;
            _peoplePerTrip = d.Int("traffic.people_per_trip");
            _peoplePerCarPm = (int)Math.Round(d.Number("traffic.people_per_car") * 1000.0);
            _workPm = (int)Math.Round(d.Number("traffic.work_share") * 1000.0);
            _shopPm = (int)Math.Round(d.Number("traffic.shop_share") * 1000.0);
            _weekendWorkPm = (int)Math.Round(d.Number("traffic.weekend.work_multiplier") * 1000.0);
            _weekendShopPm = (int)Math.Round(d.Number("traffic.weekend.shop_multiplier") * 1000.0);
            _vansPerUnitPm = (int)Math.Round(d.Number("traffic.delivery_vehicles_per_unit") * 1000.0);
            _legacyPct = d.Int("traffic.legacy_map.percent_of_cars");
            _returnDelayHours = d.Int("traffic.schedule.errand_return_delay_hours");
            _warnPm = (int)Math.Round(d.Number("traffic.view.warn_share") * 1000.0);
            _nodeLimit = d.Int("traffic.search_node_limit");
            _growthReach = d.Has("traffic.growth_reach") && d.Int("traffic.growth_reach") != 0;
            _popBasis = d.Int("traffic.people.from_population") != 0;
            _ppuMinPm = d.Int("traffic.people.per_unit_min") * 1000;
            _ppuMaxPm = d.Int("traffic.people.per_unit_max") * 1000;
            _candK = Math.Max(1, Math.Min(MaxTrips, d.Int("traffic.destinations.candidates")));
            _sampleMax = Math.Max(1, d.Int("traffic.destinations.sample_max"));
            _decayMs = Math.Max(1, d.Int("traffic.destinations.decay_min")) * 60000;

            Window(d, "traffic.schedule.work_out", out _workStart, out _workLen);
            Window(d, "traffic.schedule.work_back", out _backStart, out _backLen);
            Window(d, "traffic.schedule.delivery", out _delStart, out _delLen);
            int nseg = d.Int("traffic.schedule.shop.segments.length");
            _shopStart = new int[nseg]; _shopLen = new int[nseg]; _shopCum = new int[nseg];
            int tot = 0;
            for (int i = 0; i < nseg; i++) tot += d.Int("traffic.schedule.shop.segments." + i + ".share");
            int acc = 0;
            for (int i = 0; i < nseg; i++)
            {
                string p = "traffic.schedule.shop.segments." + i;
                // Rounding up: with 1000 ticks a day, minute 480 maps to tick 334.
                int from = MinuteToTick(d.Int(p + ".from_min"));
                int to = MinuteToTick(d.Int(p + ".to_min"));
                _shopStart[i] = from; _shopLen[i] = Math.Max(1, to - from);
                // Cumulative share per mille. Shares 2, 1, 1 give 500, 750, 1000.
                acc += d.Int(p + ".share"); _shopCum[i] = acc * 1000 / tot;
            }
        }

        // Calendar minute → the tick within a game day, rounded up so the last minute belongs to the
        // segment that owns it (1440 → a full day, i.e. the next midnight).
        int MinuteToTick(int minute) { return (int)((minute * (long)_tpd + 1439) / 1440); }
        readonly int _tpd;

        void Window(GameData d, string k, out int start, out int len)
        {
            int from = MinuteToTick(d.Int(k + ".from_min"));
            int to = MinuteToTick(d.Int(k + ".to_min"));
            // The window is half-open, [start, start + len). A length of at least 1 keeps the
            // modulo in Tick nonzero.
            start = from; len = Math.Max(1, to - from);
        }

        void EnsureAllocated()
        {
            if (_allocated) return;
            int cells = _size * _size;
            // -1 marks a tile that has never carried flow. Slots are assigned on first flow.
            _slotOf = new int[cells]; for (int i = 0; i < cells; i++) _slotOf[i] = -1;
            _tag = new byte[cells]; _res = new byte[cells];
            _avgA = new ushort[cells]; _avgB = new ushort[cells];
            _sumA = new int[cells]; _sumB = new int[cells]; _wtA = new int[cells]; _wtB = new int[cells];
            for (int i = 0; i < cells; i++) { _avgA[i] = NoAverage; _avgB[i] = NoAverage; }
            _distA = new int[cells]; _parA = new int[cells];
            _distB = new int[cells]; _parB = new int[cells];
            _stamp = new int[cells]; _tgtStamp = new int[cells];
            // Search distances start at -1, meaning unvisited, and ResetSearch restores that after
            // each trip.
            for (int i = 0; i < cells; i++) { _distA[i] = -1; _distB[i] = -1; }
            _allocated = true;
        }

        /// <summary>Hour-of-day the world is in now (the engine clock's, in 24 steps).</summary>
        public int CurrentHour { get { return _hour; } }
        public int MinuteOfDay { get { return (int)(_tod * 1440L / _tpd); } }
        public bool IsWeekend { get { return _weekend; } }

        /// <summary>Derive the calendar from the dispatched tick count (no wall clock).</summary>
        void SetClock(int days)
        {
            // The parameter is a tick count, not days. The offset warps the clock before day, hour
            // and weekday are derived.
            long total = days + (long)ClockOffsetTicks;
            _tod = (int)(total % _tpd);
            _calDay = total / _tpd;
            _hour = _tod * Hours / _tpd;
            int wd = ((int)_foundingJan1 + (int)(_calDay % 7)) % 7;
            // DayOfWeek numbers Sunday 0 and Saturday 6.
            _weekend = wd == 0 || wd == 6;
        }

        /// <summary>Walk this tick's generation and settle every due trip.</summary>
        public void Tick(int days)
        {
            if (!Enabled) return;
            long p0 = System.Diagnostics.Stopwatch.GetTimestamp();
            EnsureAllocated();
            SetClock(days);
            // Rollover must precede generation so the first trips of the day read the slice that
            // just became yesterday.
            if (_tod == 0) Rollover();
            else if (_resUnits <= 0 || _classCount[(int)ZoneClass.Residential] + _classCount[(int)ZoneClass.Commercial] + _classCount[(int)ZoneClass.Industrial] == 0) Recount();   // no bootstrap tick ran

            // Transit ticks before generation and is told when a new day starts; bus loads are
            // added once at the start of each hour.
            if (Transit != null) Transit.Tick(days, _tod == 0);
            int h = _tod;
            // Bus loads are added only on the first tick of each hour, where the hour differs from
            // the previous tick's.
            if (Transit != null && Transit.Enabled && (h == 0 || h * Hours / _tpd != (h - 1) * Hours / _tpd))
                Transit.AddBusLoads(this, _hour);
            bool wo = h >= _workStart && h < _workStart + _workLen;
            bool wb = h >= _backStart && h < _backStart + _backLen;
            bool dv = h >= _delStart && h < _delStart + _delLen;
            bool sh = false;
            for (int i = 0; i < _shopStart.Length; i++)
                if (h >= _shopStart[i] && h < _shopStart[i] + _shopLen[i]) sh = true;
            if (!wo && !wb && !dv && !sh) { ProfileTicks += System.Diagnostics.Stopwatch.GetTimestamp() - p0; return; }

            var kind = _m.Kind; var flags = _m.Flags; var state = _m.State; var zone = _m.Zone;
            int cells = _size * _size;
            for (int i = 0; i < cells; i++)
            {
                if (kind[i] != TileKind.Developed) continue;
                if ((flags[i] & TileFlags.Anchor) == 0) continue;
                if (state[i] != BuildingState.Alive) continue;
                var cls = Zones.ClassOf(zone[i]);
                if (cls == ZoneClass.Residential)
                {
                    // Each building's departure tick is a fixed hash of its index, so departures
                    // spread over the window and repeat at the same tick every day.
                    if (wo && _workStart + (int)((Mix((uint)i, 0x68E31DA4u) >> 8) % (uint)_workLen) == h) RunTrip(i, TripKind.WorkOut);
                    if (wb && _backStart + (int)((Mix((uint)i, 0xB5297A4Du) >> 8) % (uint)_backLen) == h) RunTrip(i, TripKind.WorkBack);
                    if (sh && ShopTick(Mix((uint)i, 0x1B56C4E9u)) == h) RunTrip(i, TripKind.Shop);
                }
                else if (cls != ZoneClass.None)
                {
                    if (dv && _delStart + (int)((Mix((uint)i, 0x7FEB352Du) >> 8) % (uint)_delLen) == h) RunTrip(i, TripKind.Delivery);
                }
            }
            ProfileTicks += System.Diagnostics.Stopwatch.GetTimestamp() - p0;
        }

        int ShopTick(uint h)
        {
            // The low part picks the segment by cumulative share, and the bits from 10 up pick the
            // tick within it. Any r past the last threshold falls into the final segment.
            int r = (int)(h % 1000);
            int s = 0;
            while (s < _shopCum.Length - 1 && r >= _shopCum[s]) s++;
            return _shopStart[s] + (int)((h >> 10) % (uint)_shopLen[s]);
        }

        static uint Mix(uint x, uint salt)
        {
            // This is an avalanche mix, so neighbouring tile indices get unrelated values. It is a
            // pure function of its inputs.
            x ^= salt;
            x *= 0x9E3779B1; x ^= x >> 15;
            x *= 0x85EBCA6B; x ^= x >> 13;
            x *= 0xC2B2AE35; x ^= x >> 16;
            return x;
        }

        // ───────────────────────── clock ─────────────────────────

        /// <summary>
        /// Midnight: today's volume becomes yesterday's, the old yesterday slice is recycled, and every
        /// RECORDED tile whose zone/level changed since it was recorded has its record dropped.
        /// </summary>
        void Rollover()
        {
            // Swapping reuses yesterday's arrays as today's, so no allocation is needed. Rows that
            // were never written stay null.
            var swap = _yest; _yest = _today; _today = swap;
            for (int h = 0; h < Hours; h++) if (_today[h] != null) Array.Clear(_today[h], 0, _today[h].Length);

            int cells = _size * _size;
            for (int c = 0; c < 4; c++) _classCount[c] = 0;
            _resUnits = 0;
            var kind = _m.Kind; var state = _m.State; var flags = _m.Flags; var zone = _m.Zone; var level = _m.Level;
            for (int i = 0; i < cells; i++)
            {
                bool alive = kind[i] == TileKind.Developed && (flags[i] & TileFlags.Anchor) != 0
                          && state[i] == BuildingState.Alive && level[i] >= 1 && level[i] <= 4;
                if (alive)
                {
                    var cls = Zones.ClassOf(zone[i]);
                    if (cls != ZoneClass.None)
                    {
                        _classCount[(int)cls]++;
                        if (cls == ZoneClass.Residential) _resUnits += _units[level[i]];
                    }
                }
                if (_tag[i] == 0) continue;
                if (!alive || _tag[i] != MakeTag(level[i], Zones.ClassOf(zone[i])))
                {
                    ClearRecord(i);                               // rezone, level change, or death
                    continue;
                }
                // The record becomes yesterday's evidence; its counters restart for today.
                _avgA[i] = _wtA[i] > 0 ? (ushort)Math.Min(0xFFFEu, _sumA[i] / _wtA[i]) : NoAverage;
                _avgB[i] = _wtB[i] > 0 ? (ushort)Math.Min(0xFFFEu, _sumB[i] / _wtB[i]) : NoAverage;
                _sumA[i] = _sumB[i] = 0; _wtA[i] = _wtB[i] = 0;
            }
        }

        /// <summary>
        /// Live-zone census for a tick whose midnight never ran. Place-finding reads the reach and
        /// trip tables, so a growth attempt on such a tick would otherwise see an all-unreachable
        /// model — and a drive-only world could then never place anything.
        /// </summary>
        void Recount()
        {
            for (int c = 0; c < 4; c++) _classCount[c] = 0;
            _resUnits = 0;
            var kind = _m.Kind; var state = _m.State; var flags = _m.Flags; var zone = _m.Zone; var level = _m.Level;
            int cells = _size * _size;
            for (int i = 0; i < cells; i++)
            {
                if (kind[i] != TileKind.Developed || (flags[i] & TileFlags.Anchor) == 0
                    || state[i] != BuildingState.Alive || level[i] < 1 || level[i] > 4) continue;
                var cls = Zones.ClassOf(zone[i]);
                if (cls == ZoneClass.None) continue;
                _classCount[(int)cls]++;
                if (cls == ZoneClass.Residential) _resUnits += _units[level[i]];
            }
        }

        // ─────────── the derived people/unit basis ───────────

        /// <summary>
        /// Live people per live residential unit, this instant, x1000.
        /// Derived, so the book never carries stale people; a place with no units falls back to
        /// the configured figure so a building can still count its own occupants.
        /// </summary>
        public int PeoplePerUnitPm
        {
            get
            {
                // Falls back to the configured figure when census basing is off, has no
                // population, or there are no residential units.
                if (!_popBasis || Population == null || _resUnits <= 0 || Population.Total <= 0) return _peoplePerUnit * 1000;
                // For example, 12,000 people over 4,000 units gives 3000, three people per unit,
                // before the clamp.
                long pm = Population.Total * 1000L / _resUnits;
                return (int)(pm < _ppuMinPm ? _ppuMinPm : pm > _ppuMaxPm ? _ppuMaxPm : pm);
            }
        }

        /// <summary>
        /// The level sits in the low four bits and the class above them. Any level from 1 up makes
        /// the tag nonzero, and 0 means no record.
        /// </summary>
        static byte MakeTag(int level, ZoneClass cls) { return (byte)(level | ((byte)cls << 4)); }
        void ClearRecord(int i) { _tag[i] = 0; _res[i] = ResNone; _avgA[i] = _avgB[i] = NoAverage; _sumA[i] = _sumB[i] = _wtA[i] = _wtB[i] = 0; }

        void Touch(int i)
        {
            byte want = MakeTag(_m.Level[i], Zones.ClassOf(_m.Zone[i]));
            // A record left from another zone or level is wiped before new evidence is added.
            if (_tag[i] != want) { ClearRecord(i); _tag[i] = want; }
        }

        // ───────────────────────── trips ─────────────────────────

        /// <summary>
        /// A speculative place = a growth scan / needs / suitability test: the anchor whose record
        /// was just settled for the same profile is reused if still valid.
        /// </summary>
        public bool GrowthTrip(int x, int y, ZoneClass cls, int level, IRandom rng)
        {
            int i = _m.Index(x, y);
            // A cached result is reused only for a live building whose record matches this exact
            // level and class.
            if (_allocated && level > 0 && _m.Kind[i] == TileKind.Developed && _m.State[i] == BuildingState.Alive
                && _tag[i] == MakeTag(level, cls))
            {
                if (_res[i] == ResOk) return true;
                if (_res[i] == ResFailed) return false;
            }
            // when enabled, a place inside the cached reach counts at once; otherwise the trip search decides.
            if (_growthReach && ReachesPlace(x, y, cls)) return true;
            int access = _trips.FindAccess(x, y);
            return access >= 0 && _trips.Run(access, cls, level, rng, false);
        }

        /// <summary>True if a building at (x,y) has place of this class inside its limited reach.</summary>
        public bool ReachesPlace(int x, int y, ZoneClass cls)
        {
            if (cls == ZoneClass.None) return false;
            int access = FindRoadAccess(_m.Index(x, y));
            if (access < 0) return false;
            EnsureReach();
            return _reachMs[(int)cls][access] >= 0;
        }

        /// <summary>
        /// ms to drive from a road tile to the nearest tile with place of this class in reach,
        /// or -1 if none is within the driving allowance. Valid while the world layout and the
        /// current hour are unchanged.
        /// </summary>
        public int ReachMs(int roadTile, ZoneClass cls)
        {
            if (cls == ZoneClass.None) return -1;
            EnsureReach();
            return _reachMs[(int)cls][roadTile];
        }

        void EnsureReach()
        {
            // The cache key changes every game hour, and also whenever the layout edit counter
            // moves.
            long key = _calDay * 24 + _hour;
            if (_reachMs != null && _reachLayout == _m.LayoutEdits && _reachStamp == key) return;

            // Multi-source Dijkstra per class over the free-flow graph, walked against the driving
            // direction from the driven source tiles, bounded by the driving allowance. Cached per
            // hour and layout, so this runs once per change, not per building.
            int cells = _size * _size;
            if (_reachMs == null) { _reachMs = new int[4][]; for (int c = 1; c <= 3; c++) _reachMs[c] = new int[cells]; }
            var kind = _m.Kind;
            int[] mask = new int[cells];
            var srcs = new List<int>();
            for (int i = 0; i < cells; i++)
            {
                int cls = ClassIndex(kind[i]);
                if (cls == 0) continue;
                // Bit 0 flags a live connection tile. Higher bits are the zone classes in reach of
                // that road tile.
                srcs.Add(i); mask[i] = _trips.ClassesInReach(i) | (_trips.IsLiveConnectionTile(i) ? 1 : 0);
            }
            for (int c = 1; c <= 3; c++)
            {
                var dist = _reachMs[c];
                for (int i = 0; i < cells; i++) dist[i] = -1;
                _heapCount = 0;
                int bit = ~(1 << c);
                for (int t = 0; t < srcs.Count; t++)
                {
                    int i = srcs[t];
                    if ((mask[i] & bit) == 0) continue;
                    dist[i] = 0; HeapPush(i);
                }
                while (_heapCount > 0)
                {
                    long k = HeapPop();
                    int u = (int)(k & 0xFFFFF), d = (int)(k >> 20);
                    if (d != dist[u]) continue;
                    // Each step costs entering u, the tile nearer the destination, at free speed
                    // only.
                    int b = _tileMs[ClassIndex(kind[u])];
                    int ux = u % _size, uy = u / _size;
                    // 4-neighbours in N E S W order; a neighbour joins if a car may drive from it into u.
                    for (int dd = 0; dd < 4; dd++)
                    {
                        int vx = ux + (dd == 1 ? 1 : dd == 3 ? -1 : 0), vy = uy + (dd == 0 ? -1 : dd == 2 ? 1 : 0);
                        if (vx < 0 || vy < 0 || vx >= _size || vy >= _size) continue;
                        int v = vy * _size + vx;
                        // Expanding backwards: v joins only if a car may drive from v into u.
                        if (!CanMove(v, u)) continue;
                        int nd = d + b;
                        // Tiles beyond the driving allowance stay at -1, which reads as
                        // unreachable.
                        if (nd > _limitMs) continue;
                        int cur = dist[v];
                        if (cur == -1 || nd < cur) { dist[v] = nd; HeapPush((long)nd << 20 | (uint)v); }
                    }
                }
            }
            _reachLayout = _m.LayoutEdits;
            _reachStamp = key;
        }

        void RunTrip(int i, TripKind kind)
        {
            int level = _m.Level[i];
            if (level < 1 || level > 4) { return; }
            TripsRun++;

            var cls = Zones.ClassOf(_m.Zone[i]);
            int units = _units[level];

            // Cars this trip: people split by a share, over fill. A delivery is vehicles, not people.
            int people = cls == ZoneClass.Residential ? (int)((long)units * PeoplePerUnitPm / 1000) : units * _peoplePerUnit;
            int cars, mask;
            switch (kind)
            {
                case TripKind.WorkOut:
                case TripKind.WorkBack:cars = Cars(people, _workPm, _weekend ? _weekendWorkPm : 1000); mask = (1 << (int)ZoneClass.Commercial) | (1 << (int)ZoneClass.Industrial); break;
                case TripKind.Shop:    cars = Cars(people, _shopPm, _weekend ? _weekendShopPm : 1000); mask = 1 << (int)ZoneClass.Commercial;
                                       break;
                // Vans: units × vans_per_unit, rounded, at least one.
                default:               cars = Math.Max(1, (int)(((long)units * _vansPerUnitPm + 500) / 1000));
                                       // Industry delivers to commerce; every other
                                       // non-residential class delivers to industry.
                                       mask = 1 << (int)(cls == ZoneClass.Industrial ? ZoneClass.Commercial : ZoneClass.Industrial); break;
            }
            // The cars are split over up to nTrips destinations.
            if (cars <= 0) return;
            // ceil(people / people_per_trip), for example 50 people at 20 a trip gives 3 trips.
            // Capping at cars gives every trip at least one car.
            int nTrips = kind == TripKind.Delivery ? 1 : Math.Max(1, (people + _peoplePerTrip - 1) / _peoplePerTrip);
            if (nTrips > cars) nTrips = cars;
            if (nTrips > MaxTrips) nTrips = MaxTrips;                     // scratch arrays hold MaxTrips
            // Shop trips never overwrite the result, so Result and GrowthTrip reflect only work
            // and delivery reachability.
            bool count = kind != TripKind.Shop;

            Touch(i);
            int have = 0;
            for (int c = 1; c <= 3; c++) if ((mask & (1 << c)) != 0) have += _classCount[c];
            // ResNone means there is no place of the wanted class anywhere, as opposed to none
            // being reachable.
            if (have == 0) { if (count) _res[i] = ResNone; return; }    // nothing here to go to, right now
            int src = FindRoadAccess(i);
            if (src < 0) { if (count) _res[i] = ResFailed; return; }    // no road access

            bool toCore = kind == TripKind.WorkBack;
            int limitMs = _limitMs;                                     // one driving allowance

            // Every hour of today departs on yesterday's loads, so a route never reads back the
            // loads written by the same day's earlier departures.
            _curYest = _yest[_hour];
            _anyCong = false;

            // Sample the destination anchors when there are many more than the candidates needed.
            _sampleSkip = Math.Max(1, Math.Min(_sampleMax, have / (2 * _candK)));

            FindDestinations(src, i, toCore, mask, _candK, limitMs);
            if (_nf == 0)    // nothing reachable: no trip exists
            {
                ResetSearch(_distA, _touchedA);
                // have is always positive here, so a trip that found nothing records ResFailed.
                if (count) _res[i] = have > 0 ? ResFailed : ResNone;
                return;
            }
            // Gravity weight per found destination; maxW is their sum.
            long maxW = 0;
            for (int k = 0; k < _nf; k++)
            {
                _fCars[k] = 0;
                int aLv = _m.Level[_fAnchor[k]];
                // Gravity kernel w = units/(1+(t/c)²), in fixed point: x = t*1000/c.
                long x = _fCost[k] * 1000L / _decayMs;
                // When t equals c, x is 1000 and w is units·500. At t = 0 it is units·1000, so
                // weight halves once the cost reaches the decay constant.
                long w = ((aLv >= 1 && aLv <= 4 ? _units[aLv] : 1) * 1000000000L) / (1000000L + x * x);
                // The floor of 1 keeps maxW above zero, so the modulo below never divides by zero.
                _fW[k] = w < 1 ? 1 : w;
                maxW += _fW[k];
            }
            // For 17 cars over 3 trips, baseC is 5 and extra is 2, so the trips carry 6, 6 and 5
            // cars.
            int baseC = cars / nTrips;
            int extra = cars % nTrips;
            // The same departure always draws the same split; the way back shares the way out's salt.
            uint sa = 0x2545F491u * (uint)((kind == TripKind.WorkBack ? TripKind.WorkOut : kind) + 1);
            for (int t = 0; t < nTrips; t++)
            {
                // The draw depends only on building, trip index and kind, so the same departure
                // picks the same destinations on every run.
                long r = (long)(Mix((uint)(i * unchecked((int)0x9E3779B1) + t * unchecked((int)0x85EBCA6B)), sa) % (ulong)maxW);
                int k = 0;
                // The remainder past every earlier weight lands on the last destination.
                while (k < _nf - 1 && r >= _fW[k]) { r -= _fW[k]; k++; }   // walk the cumulative weights
                _fCars[k] += baseC + (t < extra ? 1 : 0);
            }

            // If anything was read that isn't free-flow, there is an alternative to search for.
            bool free = _anyCong;
            if (free) FreeSearch(src, toCore, limitMs);

            bool any = false;
            for (int k = 0; k < _nf; k++)
            {
                if (_fCars[k] <= 0) continue;
                int node = _fNode[k];
                int cost = _fCost[k];
                // A reverse search's parent chain runs from the destination back to home, which is
                // already the order a returning car drives. Only a forward path is flipped.
                BuildPath(_parA, src, node, toCore, _path);
                // Take the free-flow route when the congestion-aware one is a detour beyond the ceiling.
                if (free)
                {
                    int freeCost = _distB[node];
                    int chosenCost = PathCost(_path, true);
                    // Both routes are priced at free speed here. With detour_max 1.5, a chosen
                    // route worth 60,000 ms against a shortest of 36,000 ms gives 60,000,000 >
                    // 54,000,000, so the free-flow route is taken.
                    if (freeCost >= 0 && (long)chosenCost * 1000 > (long)_detourPm * freeCost)
                    {
                        BuildPath(_parB, src, node, toCore, _pathB);
                        cost = PathCost(_pathB, false);
                        // The free-flow route is priced at yesterday's loads. If that exceeds the
                        // allowance, these cars are not dispatched at all.
                        if (cost > limitMs) continue;
                        Dispatch(i, kind, k, _pathB, cost, limitMs);
                        any = true;
                        continue;
                    }
                }
                Dispatch(i, kind, k, _path, cost, limitMs);
                any = true;
            }
            if (free) ResetSearch(_distB, _touchedB);
            // Both distance arrays must be back at -1 before the next trip, whichever passes ran.
            ResetSearch(_distA, _touchedA);
            if (count) _res[i] = any ? ResOk : have > 0 ? ResFailed : ResNone;
        }

        int Cars(int people, int sharePm, int multiplierPm)
        {
            // With 40 people, share 0.5, no weekend multiplier and 1.2 people per car: 20,000,000
            // / 1,200,000 rounds to 17 cars.
            long work = (long)people * sharePm * multiplierPm;             // per mille squared
            long den = _peoplePerCarPm * 1000L;
            return (int)((work + den / 2) / den);
        }

        /// <summary>First surface road tile among the building's footprint border offsets.</summary>
        int FindRoadAccess(int i)
        {
            int x = i % _size, y = i / _size;
            int n = _reach.GetLength(0);
            for (int r = 0; r < n; r++)
            {
                int nx = x + _reach[r, 0], ny = y + _reach[r, 1];
                if (nx < 0 || ny < 0 || nx >= _size || ny >= _size) continue;
                int j = ny * _size + nx;
                switch (_m.Kind[j])
                {
                    case TileKind.Road: case TileKind.MainRoad:
                    case TileKind.RoadRailCrossing: case TileKind.MainRoadRailCrossing:
                        return j;
                }
            }
            return -1;
        }

        // ───────────── driving pattern ─────────────

        /// <summary>
        /// Tile class of a driven kind; the ordinal follows <see cref="RoadClass"/>, 0 for a tile that is not driven.
        /// </summary>
        static int ClassIndex(TileKind k)
        {
            switch (k)
            {
                case TileKind.Road: case TileKind.RoadRailCrossing: return (int)RoadClass.Street;
                case TileKind.MainRoad: case TileKind.MainRoadRailCrossing: return (int)RoadClass.MainRoad;
                case TileKind.Highway: return (int)RoadClass.Motorway;
                case TileKind.OnRamp: return (int)RoadClass.OnRamp;
                default: return 0;
            }
        }

        public static RoadClass ClassOf(TileKind k) { return (RoadClass)ClassIndex(k); }

        public int LanesPerDirection(RoadClass c) { return _lanes[(int)c]; }

        /// <summary>Cars one direction of this class carries in an hour at capacity — the congestion denominator.</summary>
        public int CapacityEachWay(RoadClass c) { return _capEach[(int)c]; }

        /// <summary>The same capacity in cars an hour PER LANE.</summary>
        public int CapacityPerLane(RoadClass c) { return _capPerLane[(int)c]; }

        /// <summary>Free speed of a driven class, km/h.</summary>
        public int FreeSpeedKmh(RoadClass c) { return _speedKmh[(int)c]; }

        bool CanMove(int a, int b)
        {
            var ka = _m.Kind[a];
            var kb = _m.Kind[b];
            // Motorway tiles are kept out of the surface group so they connect only through ramps.
            bool drivenA = ClassIndex(ka) != 0 && ka != TileKind.Highway;
            bool drivenB = ClassIndex(kb) != 0 && kb != TileKind.Highway;
            // Surface roads and ramps connect freely among themselves.
            if (drivenA && drivenB) return true;
            // A surface road hands cars INTO the motorway through an on-ramp.
            if (ka == TileKind.OnRamp && kb == TileKind.Highway) return true;
            // A highway reaches the surface and itself through its ramps only.
            if (ka == TileKind.Highway && (kb == TileKind.Highway || kb == TileKind.OnRamp)) return true;
            return false;
        }

        /// <summary>
        /// Ms to enter tile <c>to</c> heading <c>dir</c>: the class base, scaled by yesterday's load on
        /// that edge at the departure hour unless <c>free</c>.
        /// </summary>
        int EdgeCost(int to, int dir, bool free)
        {
            int cls = ClassIndex(_m.Kind[to]);
            int baseMs = _tileMs[cls];
            if (free || _curYest == null) return baseMs;
            int slot = _slotOf[to];
            if (slot < 0) return baseMs;
            int idx = slot * 4 + dir;
            // An index past the row's length reads as free flow.
            if (idx >= _curYest.Length) return baseMs;
            int cars = _curYest[idx];
            if (cars == 0) return baseMs;
            // 900 cars on an 1800-an-hour direction is load 500. With alpha 0.15 that reads factor
            // 1009.
            long load = cars * 1000L / _capEach[cls];
            int factor = _factor[load >= _factor.Length ? _factor.Length - 1 : (int)load];
            // Any factor above free flow means the congested route can differ from the free-flow
            // one, so RunTrip has to run the second search.
            if (factor > 1000) _anyCong = true;
            return (int)((long)baseMs * factor / 1000);
        }

        /// <summary>The direction a move took: 0 N · 1 E · 2 S · 3 W.</summary>
        static int DirOf(int from, int to, int size)
        {
            int d = to - from;
            if (d == 1) return 1;
            if (d == -1) return 3;
            if (d == size) return 2;
            // Only adjacent tiles are passed, so the remaining case, minus size, is north.
            return 0;
        }

        // ───────────────────────── traffic search ─────────────────────────

        void HeapPush(long key)
        {
            // Doubling keeps pushes amortised constant. The array is never shrunk.
            if (_heapCount == _heap.Length) Array.Resize(ref _heap, _heap.Length * 2);
            int i = _heapCount++;
            while (i > 0)
            {
                int p = (i - 1) >> 1;
                if (_heap[p] <= key) break;
                _heap[i] = _heap[p]; i = p;
            }
            _heap[i] = key;
        }

        long HeapPop()
        {
            long top = _heap[0];
            long key = _heap[--_heapCount];
            int i = 0;
            for (;;)
            {
                int l = 2 * i + 1; if (l >= _heapCount) break;
                int c = l + 1; if (c < _heapCount && _heap[c] < _heap[l]) l = c;
                if (_heap[l] >= key) break;
                _heap[i] = _heap[l]; i = l;
            }
            // Once the last entry is removed, nothing is left to write back.
            if (_heapCount > 0) _heap[i] = key;
            return top;
        }

        void ResetSearch(int[] dist, List<int> touched)
        {
            // Only the tiles this search touched are reset to -1, so dist stays all -1 between
            // searches without a full clear.
            for (int i = 0; i < touched.Count; i++) dist[touched[i]] = -1;
            touched.Clear();
        }

        void FindDestinations(int src, int originAnchor, bool reverse, int mask, int k, int limitMs)
        {
            _nf = 0;
            _stampId++;
            DijkstraCore(false, src, originAnchor, reverse, mask, k, limitMs, 0);
        }

        void FreeSearch(int src, bool reverse, int limitMs)
        {
            _stampId++;
            // A fresh stamp id marks targets without clearing the whole array. Stale stamps from
            // earlier searches never match.
            for (int k = 0; k < _nf; k++) if (_fCars[k] > 0) _tgtStamp[_fNode[k]] = _stampId;
            int distinct = 0;
            for (int k = 0; k < _nf; k++)
            {
                if (_fCars[k] <= 0) continue;
                bool dup = false;
                // Counted by distinct node, because several destinations can share one road tile.
                for (int j = 0; j < k; j++) if (_fCars[j] > 0 && _fNode[j] == _fNode[k]) { dup = true; break; }
                if (!dup) distinct++;
            }
            DijkstraCore(true, src, -1, reverse, 0, 0, limitMs, distinct);
        }

        /// <summary>
        /// Dijkstra from <c>src</c>: the congestion-aware pass collects destinations, the free-flow
        /// pass stops once every target node is settled. A reverse search follows edges backwards.
        /// </summary>
        void DijkstraCore(bool free, int src, int originAnchor, bool reverse, int mask, int k, int limitMs, int targets)
        {
            int[] dist = free ? _distB : _distA, par = free ? _parB : _parA;
            var touched = free ? _touchedB : _touchedA;

            _heapCount = 0;
            dist[src] = 0; par[src] = -1; touched.Add(src);
            HeapPush(src);
            int width = _size;
            int pops = 0;
            // The pop guard bounds work on large maps. The free-flow pass gets twice the budget
            // because it must reach nodes the first pass already found.
            int guard = free ? _nodeLimit * 2 : _nodeLimit;

            while (_heapCount > 0)
            {
                if (++pops > guard) break;
                long e = HeapPop();
                int u = (int)(e & 0xFFFFF), du = (int)(e >> 20);
                if (du != dist[u]) continue;            // stale: a better entry for this node exists
                TilesSettled++;
                if (free)
                {
                    // Each target's stamp is cleared on settling, so a node holding several
                    // destinations counts once and the pass ends when the last distinct one
                    // settles.
                    if (_tgtStamp[u] == _stampId) { _tgtStamp[u] = 0; if (--targets <= 0) break; }
                }
                else if (mask != 0)
                {
                    CheckDestinations(u, du, originAnchor, mask, k);
                    // Destinations are taken as tiles settle, so they arrive in nondecreasing cost
                    // order and the first K are the nearest found.
                    if (_nf >= k) break;
                }
                int ux = u % width, uy = u / width;
                for (int d = 0; d < 4; d++)
                {
                    int vx = ux + (d == 1 ? 1 : d == 3 ? -1 : 0), vy = uy + (d == 0 ? -1 : d == 2 ? 1 : 0);
                    if (vx < 0 || vy < 0 || vx >= width || vy >= width) continue;
                    int v = vy * width + vx;
                    int step;
                    if (!reverse)
                    {
                        if (!CanMove(u, v)) continue;
                        step = EdgeCost(v, d, free);
                    }
                    else
                    {
                        if (!CanMove(v, u)) continue;
                        // Reversed, the step is a car driving from v into u. Its cost is entering
                        // u in the opposite heading: (d + 2) & 3 swaps N with S and E with W.
                        step = EdgeCost(u, (d + 2) & 3, free);
                    }
                    int nd = du + step;
                    if (nd > limitMs) continue;
                    int cur = dist[v];
                    // The heap key packs distance above bit 20 and the tile index below, so tiles
                    // must number under 2^20 (a 1024×1024 map at most). Equal distances pop in
                    // tile-index order, which keeps the search deterministic.
                    if (cur == -1) { dist[v] = nd; par[v] = u; touched.Add(v); HeapPush((long)nd << 20 | (uint)v); }
                    else if (nd < cur) { dist[v] = nd; par[v] = u; HeapPush((long)nd << 20 | (uint)v); }
                }
            }
        }

        /// <summary>
        /// Record every live anchor of a wanted class around a settled road tile as a destination,
        /// once per search and never the origin, sampled when <c>_sampleSkip</c> is above 1.
        /// </summary>
        void CheckDestinations(int u, int cost, int originAnchor, int mask, int k)
        {
            int x = u % _size, y = u / _size;
            int n = _reach.GetLength(0);
            for (int r = 0; r < n; r++)
            {
                int nx = x + _reach[r, 0], ny = y + _reach[r, 1];
                if (nx < 0 || ny < 0 || nx >= _size || ny >= _size) continue;
                int j = ny * _size + nx;
                if (_m.Kind[j] != TileKind.Developed || _m.State[j] != BuildingState.Alive) continue;
                if ((mask & (1 << (int)Zones.ClassOf(_m.Zone[j]))) == 0) continue;
                int anchor = (ny + _m.AnchorDy[j]) * _size + (nx + _m.AnchorDx[j]);
                // Marking before sampling means a skipped anchor is not reconsidered from another
                // road tile in the same search.
                if (anchor == originAnchor || _stamp[anchor] == _stampId) continue;
                _stamp[anchor] = _stampId;
                // The keep/skip draw hashes the anchor and the origin, so a given pair is always
                // sampled the same way.
                if (_sampleSkip > 1 && Mix((uint)(anchor * unchecked((int)0x9E3779B1) + originAnchor), 0x51ED270Bu) % (uint)_sampleSkip != 0) continue;
                _fNode[_nf] = u; _fAnchor[_nf] = anchor; _fCost[_nf] = cost; _nf++;
                if (_nf >= k) return;
            }
        }

        void BuildPath(int[] par, int src, int node, bool reverse, List<int> into)
        {
            into.Clear();
            // Parents lead from the settled node back to the source, whose parent is -1, so the
            // list is built end to start.
            for (int v = node; v != -1; v = par[v]) into.Add(v);
            if (!reverse) into.Reverse();
        }

        int PathCost(List<int> path, bool free)
        {
            int ms = 0;
            for (int k = 1; k < path.Count; k++) ms += EdgeCost(path[k], DirOf(path[k - 1], path[k], _size), free);
            return ms;
        }

        /// <summary>
        /// Yesterday's congestion factor (per mille) on a tile's edge in one direction at the given hour.
        /// </summary>
        public int YesterdayFactorPm(int tile, int dir, int hour)
        {
            if (!_allocated) return 1000;
            int cls = ClassIndex(_m.Kind[tile]);
            if (cls == 0) return 1000;
            int slot = _slotOf[tile];
            if (slot < 0) return 1000;
            var yest = _yest[hour];
            if (yest == null) return 1000;
            int idx = slot * 4 + dir;
            if (idx >= yest.Length) return 1000;
            int cars = yest[idx];
            if (cars == 0) return 1000;
            long load = cars * 1000L / _capEach[cls];
            return _factor[load >= _factor.Length ? _factor.Length - 1 : (int)load];
        }

        /// <summary>
        /// Turn a found trip into record contributions.
        /// Contributions are tenths x cars; the journey average a player sees is recovered by dividing
        /// by the sum of the same weights.
        /// </summary>
        void Dispatch(int i, TripKind kind, int f, List<int> route, int routeMs, int limitMs)
        {
            int cars = _fCars[f];
            int anchor = _fAnchor[f];
            bool errandReturn = kind == TripKind.Shop || kind == TripKind.Delivery;

            // Transit: a walk share leaves first, then the remainder may board one transit option;
            // whatever is left drives.
            TransitSystem tr = Transit;
            if (kind != TripKind.Delivery && tr != null && tr.Enabled)
            {
                // Tile coordinates of origin and destination, for the walk and transit planners.
                int iA = i % _size, iB = i / _size, dA = anchor % _size, dB = anchor / _size;
                int walk = tr.WalkMs(iA, iB, dA, dB);
                int share = tr.WalkSharePm(walk);
                if (share > 0)
                {
                    long want = (long)cars * share;
                    int walked = (int)(want / 1000);
                    // With 7 cars and a 300 per mille share, 2100 gives 2 walkers, and the 100
                    // left over adds a third with chance 10 %. The hour is in the salt, so that
                    // draw varies by hour.
                    if (want % 1000 > (long)(Mix((uint)(i * unchecked((int)0x9E3779B1) + anchor), 0x6C8E9CF5u + (uint)_hour) % 1000))
                        walked++;                                  // remainder rounded by one draw per trip
                    if (walked > 0)
                    {
                        // Walk ms divided by 6000 gives tenths of a minute. Walkers have no access
                        // legs added.
                        AccountTenths(i, kind, anchor, walked, walk / 6000);   // its whole trip is the walk
                        WalkedCars += walked;
                        cars -= walked;
                        if (cars <= 0) return;
                    }
                }
                if (tr.HasService)
                {
                    // Both access walks are added to the drive before the transit ratio applies.
                    long transitAccessMs = 2L * _accessTenths * 6000;
                    // A 600,000 ms drive plus two 5-minute walks, 600,000 ms, at a 1500 ratio
                    // allows 1,800,000 ms. It is then capped at the drive allowance plus those
                    // walks.
                    long transitLimit = ((long)routeMs + transitAccessMs) * tr.RatioPermille / 1000;
                    long transitCap = limitMs + transitAccessMs;
                    if (transitLimit > transitCap) transitLimit = transitCap;
                    bool back = kind == TripKind.WorkBack;
                    // A return trip plans from the destination back to the origin.
                    var option = tr.Plan(back ? dA : iA, back ? dB : iB, back ? iA : dA, back ? iB : dB,
                                         _hour, transitLimit);
                    if (option.Valid && option.Ms <= transitLimit)
                    {
                        // Rounded to nearest, so one car at 1.2 people per car counts as one
                        // rider.
                        int people = (int)(((long)cars * _peoplePerCarPm + 500) / 1000);   // cars ride as actual people
                        int room = tr.RoomFor(option, _hour);
                        int board = Math.Min(people, room);
                        if (board > 0)
                        {
                            // When only some fit, cars are floored from the boarded people, so
                            // riders never exceed what those cars hold.
                            int usedCars = board == people ? cars : (int)((long)board * 1000 / _peoplePerCarPm);
                            int riders = board == people ? people : Math.Min(board, (int)(((long)usedCars * _peoplePerCarPm + 500) / 1000));
                            if (usedCars > 0 && riders > 0)
                            {
                                tr.Carry(option, _hour, riders);
                                // an errand's way home carries the same riders the return delay later
                                if (errandReturn)
                                    tr.Carry(option, (_hour + _returnDelayHours) % Hours, riders);
                                // Transit riders are charged the option's real time, not the
                                // drive.
                                AccountTenths(i, kind, anchor, usedCars, (int)(option.RealMs / 6000));
                                TransitCars += usedCars;
                                TransitTrips++;
                                cars -= usedCars;
                            }
                        }
                    }
                }
            }
            if (cars > 0)
            {
                // Return commutes skip the per-tile map, so each commute adds to it once.
                AddCars(route, cars, _hour, kind != TripKind.WorkBack, errandReturn);
                Account(i, kind, anchor, cars, routeMs);
            }
        }

        // ───────────────────────── load model ─────────────────────────

        void EnsureSlotCapacity()
        {
            if (_slotCount < _slotCap) return;
            // Capacity starts at 256 slots and doubles. Both days' rows grow together so a slot
            // indexes either day.
            _slotCap = Math.Max(256, _slotCap * 2);
            for (int h = 0; h < Hours; h++)
            {
                if (_today[h] != null) Array.Resize(ref _today[h], _slotCap * 4);
                if (_yest[h] != null) Array.Resize(ref _yest[h], _slotCap * 4);
            }
            if (_slotTile.Length < _slotCap) Array.Resize(ref _slotTile, _slotCap);
        }

        int SlotFor(int tile)
        {
            int s = _slotOf[tile];
            if (s >= 0) return s;
            EnsureSlotCapacity();
            // A slot is never released, so a tile's slot is stable for the rest of the game.
            s = _slotCount++;
            _slotOf[tile] = s; _slotTile[s] = tile;
            return s;
        }

        void AddFlow(int hour, int tile, int dir, int cars)
        {
            int slot = SlotFor(tile);
            var row = _today[hour];
            if (row == null)
            {
                _slotCap = Math.Max(_slotCap, 256);
                row = _today[hour] = new ushort[_slotCap * 4];
                if (_slotTile.Length < _slotCap) Array.Resize(ref _slotTile, _slotCap);
            }
            int idx = slot * 4 + dir;
            int v = row[idx] + cars;
            // Counters saturate at 65535 rather than wrapping.
            row[idx] = (ushort)(v > 0xFFFF ? 0xFFFF : v);
        }

        public void AddCars(List<int> path, int cars, int hour, bool map, bool errandReturn)
        {
            int n = path.Count;
            if (n == 0 || cars <= 0) return;
            // The first tile has no incoming edge, so it takes the first step's heading. A
            // one-tile path records north.
            for (int k = 0; k < n; k++)
            {
                // the direction is the edge's travel direction; the first tile takes the first step's.
                int d = k == 0 ? (n > 1 ? DirOf(path[0], path[1], _size) : 0)
                               : DirOf(path[k - 1], path[k], _size);
                AddFlow(hour, path[k], d, cars);
            }
            // The per-tile traffic map gets a share of the cars on every tile crossed.
            if (map)
            {
                // At least one car, so a small trip still shows on the map.
                int c = Math.Max(1, cars * _legacyPct / 100);
                for (int k = 0; k < n; k++)
                {
                    int j = path[k];
                    // Tiles whose variant is Road.Driven are left out of the legacy map.
                    if (_m.Variant[j] != (byte)Road.Driven) _m.Traffic.AddSaturating(j % _size, j / _size, c);
                }
            }
            // An errand drives the same route back, in reverse, the return delay later.
            if (errandReturn)
            {
                // The return hour wraps. A late errand writes into an early hour of today's slice.
                int rh = (hour + _returnDelayHours) % Hours;
                // The way back records each tile with the reversed heading of the outbound leg.
                for (int k = n - 1; k >= 0; k--)
                {
                    int d = k == n - 1 ? (n > 1 ? DirOf(path[n - 1], path[n - 2], _size) : 0)
                                       : DirOf(path[k + 1], path[k], _size);
                    AddFlow(rh, path[k], d, cars);
                }
            }
        }

        void Account(int origin, TripKind kind, int destAnchor, int cars, int routeMs)
        {
            // Dividing route ms by 6000 gives tenths. An 840,000 ms route with 5-minute walks
            // gives 140 + 100 = 240 tenths.
            AccountTenths(origin, kind, destAnchor, cars, routeMs / 6000 + 2 * _accessTenths);
        }

        void AccountTenths(int origin, TripKind kind, int destAnchor, int cars, int tenths)
        {
            if (kind == TripKind.Delivery) return;            // no population to report about
            bool shop = kind == TripKind.Shop;
            // Work and return commutes feed the A pair and shopping feeds the B pair, weighted by
            // cars.
            if (kind == TripKind.Shop) { _sumB[origin] = Sat(_sumB[origin], (long)tenths * cars); _wtB[origin] += cars; }
            else { _sumA[origin] = Sat(_sumA[origin], (long)tenths * cars); _wtA[origin] += cars; }
            // The destination shares the same journey evidence. A record left from an older zone
            // or level is reset first.
            Touch(destAnchor);
            if (shop) { _sumB[destAnchor] = Sat(_sumB[destAnchor], (long)tenths * cars); _wtB[destAnchor] += cars; }
            else { _sumA[destAnchor] = Sat(_sumA[destAnchor], (long)tenths * cars); _wtA[destAnchor] += cars; }
        }

        static int Sat(int a, long add)
        {
            long s = (long)a + add;
            // Sums saturate at 2^30 − 1.
            return s > (1 << 30) - 1 ? (1 << 30) - 1 : (int)s;
        }

        // ───────────────────────── reads ─────────────────────────

        public bool Active { get { return Enabled && _allocated; } }

        /// <summary>One (dir, slot, hour) value of the chosen day, 0 if no trip passed through it. Reads a table; never searches.</summary>
        public int Flow(int tile, int dir, int hour, bool yesterday)
        {
            if (!_allocated) return 0;
            int slot = _slotOf[tile];
            if (slot < 0) return 0;
            var day = yesterday ? _yest : _today;
            var row = day[hour];
            if (row == null) return 0;
            int idx = slot * 4 + dir;
            if (idx >= row.Length) return 0;
            return row[idx];
        }

        /// <summary>Load on this edge right now: the larger of yesterday's and today's reading.</summary>
        public int FlowNow(int tile, int dir)
        {
            // Right after midnight today's row is nearly empty, so yesterday's reading fills in.
            return Math.Max(Flow(tile, dir, _hour, false), Flow(tile, dir, _hour, true));
        }

        /// <summary>Worst (flow, hour) pair across both days in one direction.</summary>
        public int FlowPeak(int tile, int dir, out int hour)
        {
            hour = 0;
            int best = 0;
            for (int h = 0; h < Hours; h++)
            {
                int v = Math.Max(Flow(tile, dir, h, false), Flow(tile, dir, h, true));
                if (v > best) { best = v; hour = h; }
            }
            return best;
        }

        /// <summary>
        /// Current load of the busiest direction of a driven tile, as a whole percent of one
        /// direction's capacity. 0 for a non-driven tile.
        /// </summary>
        public int LoadPercentNow(int tile)
        {
            int cls = ClassIndex(_m.Kind[tile]);
            if (cls == 0) return 0;
            int cars = 0;
            for (int d = 0; d < Dirs; d++) cars = Math.Max(cars, FlowNow(tile, d));
            // 1350 cars against 1800 an hour gives 75.
            return (int)(cars * 100L / _capEach[cls]);
        }

        /// <summary>
        /// Worst hour for a driven tile across all directions in both days.
        /// </summary>
        public int LoadPercentWorst(int tile, out int hour)
        {
            hour = 0;
            int cls = ClassIndex(_m.Kind[tile]);
            if (cls == 0) return 0;
            int worstC = 0;
            for (int d = 0; d < Dirs; d++)
            {
                int h;
                int c = FlowPeak(tile, d, out h);
                if (c > worstC) { worstC = c; hour = h; }
            }
            return (int)(worstC * 100L / _capEach[cls]);
        }

        /// <summary>
        /// Congestion factor now on a driven tile, as a whole percent (100 = free flow).
        /// The traffic record is integer, so this is a table read.
        /// </summary>
        public int SlowdownPercentNow(int tile)
        {
            int cls = ClassIndex(_m.Kind[tile]);
            if (cls == 0) return 100;
            int cars = 0;
            for (int d = 0; d < Dirs; d++) cars = Math.Max(cars, FlowNow(tile, d));
            long load = cars * 1000L / _capEach[cls];
            // The factor is per mille, so 1150 reads as 115 %.
            return _factor[load >= _factor.Length ? _factor.Length - 1 : (int)load] / 10;
        }

        /// <summary>
        /// Journey length in tenths of a minute for a watched tile's <c>which</c> journey:
        /// yesterday's mean if recorded, else today's running mean, else -1.
        /// </summary>
        public int JourneyTenths(int tile, int which)
        {
            if (!_allocated) return -1;
            // Any footprint tile resolves to its anchor through the stored offsets.
            int anchor = tile + _m.AnchorDy[tile] * _size + _m.AnchorDx[tile];
            if (_m.Kind[tile] != TileKind.Developed || _tag[anchor] == 0) return -1;
            ushort yest = which == StatWork ? _avgA[anchor] : _avgB[anchor];
            // Yesterday's completed mean is preferred over today's partial one.
            if (yest != NoAverage) return yest;
            int wt = which == StatWork ? _wtA[anchor] : _wtB[anchor];
            if (wt <= 0) return -1;
            return (which == StatWork ? _sumA[anchor] : _sumB[anchor]) / wt;
        }

        /// <summary>Maximum trip minutes a watched building's trips are allowed, access walks included.</summary>
        public int LimitMinutes(int level, ZoneClass cls) { return _limitMs / 60000 + 2 * (_accessTenths / 10); }

        public int WarnThousandths { get { return _warnPm; } }

        /// <summary>Last settled trip's outcome for this building. <c>ResNone</c>=nothing there / no trip yet.</summary>
        public int Result(int tile)
        {
            if (!_allocated) return ResNone;
            int anchor = tile + _m.AnchorDy[tile] * _size + _m.AnchorDx[tile];
            if (_tag[anchor] == ResNone) return ResNone;
            return _res[anchor];
        }

        public int RecordedTiles { get { return _slotCount; } }

        // ───────────────────────── save plumbing ─────────────────────────

        public void Write(System.IO.BinaryWriter b)
        {
            // The field order here must match Read exactly.
            b.Write(ClockOffsetTicks);
            for (int c = 1; c <= 3; c++) b.Write(_classCount[c]);
            b.Write(_slotCount);
            for (int q = 0; q < _slotCount; q++) b.Write(_slotTile[q]);
            WriteDay(b, _yest);
            WriteDay(b, _today);
            int live = 0, cells = _size * _size;
            // ResNone shares the value 0 with the no-record tag, so this counts live records.
            if (_allocated) for (int i = 0; i < cells; i++) if (_tag[i] != ResNone) live++;
            b.Write(live);
            if (_allocated) for (int i = 0; i < cells; i++)
            {
                if (_tag[i] == ResNone) continue;
                b.Write(i); b.Write(_tag[i]); b.Write(_res[i]);
                b.Write(_avgA[i]); b.Write(_avgB[i]);
                b.Write(_sumA[i]); b.Write(_sumB[i]); b.Write(_wtA[i]); b.Write(_wtB[i]);
            }
            b.Write(_resUnits);
        }

        void WriteDay(System.IO.BinaryWriter b, ushort[][] day)
        {
            int n = _slotCount * 4;
            for (int h = 0; h < Hours; h++)
            {
                var row = day[h];
                int filled = 0;
                if (row != null) for (int i = 0; i < n; i++) if (row[i] != 0) filled++;
                b.Write(filled);
                if (filled == 0) continue;
                for (int i = 0; i < n; i++) if (row[i] != 0) { b.Write(i); b.Write(row[i]); }
            }
        }

        public void Read(System.IO.BinaryReader b, int version = 2)
        {
            EnsureAllocated();
            ClockOffsetTicks = b.ReadInt32();
            for (int c = 1; c <= 3; c++) _classCount[c] = b.ReadInt32();
            // The slot count may equal the tile count, hence the limit plus one.
            int n = InRange(b.ReadInt32(), _slotOf.Length + 1);
            // Previous slots and both days are dropped before loading, so nothing from the prior
            // state survives.
            for (int i = 0; i < _slotOf.Length; i++) _slotOf[i] = -1;
            _slotCount = 0; _slotCap = 0;
            for (int h = 0; h < Hours; h++) { _today[h] = null; _yest[h] = null; }
            for (int i = 0; i < n; i++)
            {
                int tile = InRange(b.ReadInt32(), _slotOf.Length);
                // A repeated tile would give two slots to one tile.
                if (_slotOf[tile] != -1) throw new System.IO.InvalidDataException("Traffic save lists a tile twice.");
                EnsureSlotCapacity();
                _slotOf[tile] = _slotCount; _slotTile[_slotCount] = tile; _slotCount++;
            }
            ReadDay(b, _yest);
            ReadDay(b, _today);
            int cells = _size * _size;
            // Records not listed in the save must read as empty.
            for (int i = 0; i < cells; i++) ClearRecord(i);
            int rec = b.ReadInt32();
            for (int q = 0; q < rec; q++)
            {
                int i = InRange(b.ReadInt32(), cells);
                _tag[i] = b.ReadByte(); _res[i] = b.ReadByte();
                _avgA[i] = b.ReadUInt16(); _avgB[i] = b.ReadUInt16();
                _sumA[i] = b.ReadInt32(); _sumB[i] = b.ReadInt32(); _wtA[i] = b.ReadInt32(); _wtB[i] = b.ReadInt32();
            }
            // Saves before version 2 lack the unit basis. A zero makes the next Tick run Recount.
            _resUnits = version >= 2 ? b.ReadInt32() : 0;
        }

        void ReadDay(System.IO.BinaryReader b, ushort[][] day)
        {
            for (int h = 0; h < Hours; h++)
            {
                int filled = b.ReadInt32();
                if (filled == 0) continue;
                // Rows are sized to the current slot capacity so later slot growth can resize them
                // in step.
                var row = new ushort[System.Math.Max(_slotCap, 256) * 4];
                int used = _slotCount * 4;
                // Row indices are checked against the slots just read, not the row length.
                for (int i = 0; i < filled; i++) { int k = InRange(b.ReadInt32(), used); row[k] = b.ReadUInt16(); }
                day[h] = row;
            }
        }

        static int InRange(int value, int limit)
        {
            if (value < 0 || value >= limit) throw new System.IO.InvalidDataException("Traffic save value out of range.");
            return value;
        }

        public void HashInto(System.Security.Cryptography.IncrementalHash sha)
        {
            using (var ms = new System.IO.MemoryStream()) using (var b = new System.IO.BinaryWriter(ms))
            {
                b.Write(ClockOffsetTicks);
                for (int c = 1; c <= 3; c++) b.Write(_classCount[c]);
                b.Write(_resUnits);
                b.Write(_slotCount);
                for (int q = 0; q < _slotCount; q++) b.Write(_slotTile[q]);
                for (int phase = 0; phase < 2; phase++)
                {
                    var day = phase == 0 ? _yest : _today;
                    for (int h = 0; h < Hours; h++)
                    {
                        var row = day[h];
                        int n = _slotCount * 4;
                        // Only nonzero cells are written, each with its index, and iteration is by
                        // index, so the bytes depend only on the stored state.
                        if (row != null) for (int i = 0; i < n && i < row.Length; i++)
                            if (row[i] != 0) { b.Write(i); b.Write(row[i]); }
                        b.Write(-1);              // row separator, so all-zero rows hash distinctly
                    }
                }
                if (_allocated)
                    for (int i = 0, cells = _size * _size; i < cells; i++)
                    {
                        if (_tag[i] == ResNone) continue;
                        b.Write(i); b.Write(_tag[i]); b.Write(_res[i]);
                        b.Write(_avgA[i]); b.Write(_avgB[i]);
                        b.Write(_sumA[i]); b.Write(_sumB[i]); b.Write(_wtA[i]); b.Write(_wtB[i]);
                    }
                b.Flush();
                // The whole block is appended in one call after flushing the writer.
                sha.AppendData(ms.ToArray());
            }
        }
    }
}
