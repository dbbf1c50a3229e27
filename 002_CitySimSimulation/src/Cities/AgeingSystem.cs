using System;
using System.Collections.Generic;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// <summary>One ageing registry entry — a plant anchor and its build/repair stamp.</summary>
    public sealed class AgeRecord
    {
        public int Anchor;      // the plant's anchor tile index
        public int BornDay;     // calendar day it was built or last repaired
        public bool Warned;     // warning stub already posted
        public bool ShutDown;   // shutdown stub already posted
    }

    /// <summary>
    /// Power-plant ageing. Plants of ageing-enabled types are tracked in a registry keyed by
    /// anchor tile; crossing the warning fraction of their service life posts a warning, reaching
    /// the end of life shuts them down. Repair charges a cost and resets the build stamp.
    /// All knobs read the loaded data: service life `power.plant_life_years`, warning
    /// `pace.ageing.warning_remaining_fraction`, types `pace.ageing.types.<type>`, repair shares
    /// `pace.repair_cost_share` and `pace.repair_min_cost_share`.
    ///
    /// The read methods (BuildingAge, RemainingFraction, IsShutDown, RepairCost) are views —
    /// they change nothing.
    /// </summary>
    public sealed class AgeingSystem
    {
        private readonly City _c;
        private readonly int _ticksPerYear;
        private readonly int _lifeYears;
        private readonly int _lifeTicks;
        private readonly int _warnAtTicks;          // warning when age >= life - round(life × fraction)
        private readonly long _shareMillionths;     // cost_share × 1e6, integer ledger
        private readonly long _minShareMillionths;
        private readonly bool[] _typeAges;          // by plant `level` (= PowerSystem.PlantTypes index)

        /// <summary>Registry keyed by anchor tile. SortedDictionary: the Tick walk runs in
        /// ascending anchor order without a per-tick sort.</summary>
        private readonly SortedDictionary<int, AgeRecord> _records = new SortedDictionary<int, AgeRecord>();

        /// <summary>Transient event log. Entries are "plant warning x,y" / "plant shutdown x,y" /
        /// "plant repaired x,y", in anchor coords.</summary>
        public readonly List<string> Events = new List<string>();

        /// <summary>Loads knobs solely from <paramref name="d"/>. The lifetime becomes a tick count
        /// so the per-tick checks stay integer.</summary>
        public AgeingSystem(City c, GameData d)
        {
            _c = c;
            // Built from the same calendar keys as City.Year, which counts a tick as one day.
            _ticksPerYear = (int)(d.Int("core.calendar.days_per_month") * d.Int("core.calendar.months_per_year"));
            _lifeYears = d.Int("power.plant_life_years");
            _lifeTicks = _lifeYears * _ticksPerYear;
            // Float enters here, at load.
            _warnAtTicks = _lifeTicks - (int)Math.Round(_lifeTicks * d.Number("pace.ageing.warning_remaining_fraction"));
            // Shares become integers once, so RepairCost stays integer. Example: 0.35 becomes
            // 350000.
            _shareMillionths = (long)Math.Round(d.Number("pace.repair_cost_share") * 1e6);
            _minShareMillionths = (long)Math.Round(d.Number("pace.repair_min_cost_share") * 1e6);
            _typeAges = new bool[PowerSystem.PlantTypes.Length];
            for (int i = 0; i < _typeAges.Length; i++)
                _typeAges[i] = d.Bool("pace.ageing.types." + PowerSystem.PlantTypes[i]);
        }

        /// <summary>Pace gate. Tick()/Reconcile() no-op when it is off.</summary>
        public bool Enabled { get { return _c.Pace.AgeingShutdown; } }

        public int LifespanYears { get { return _lifeYears; } }

        /// <summary>Registry enumeration for the save writer — ascending anchor order.</summary>
        public IEnumerable<AgeRecord> Records { get { return _records.Values; } }

        public int RecordCount { get { return _records.Count; } }

        // -------------------------------------------------------------------------------
        // reads — views between ticks, no writes

        /// <summary>The anchor index at (x, y) for an ageing-eligible plant, else -1
        /// (not a plant, or its type doesn't age). Resolves footprint members to their anchor.</summary>
        public int AnchorAt(int x, int y)
        {
            CityMap m = _c.Map;
            if (!m.InBounds(x, y)) return -1;
            int i = m.Index(x, y);
            // Level is bounds-checked before it indexes the type flags.
            if (m.Kind[i] != TileKind.PowerPlant || (int)m.Level[i] >= _typeAges.Length || !_typeAges[m.Level[i]]) return -1;
            // Footprint tiles carry offsets to their anchor, so any tile of a plant resolves to
            // one key.
            return m.Index(x + m.AnchorDx[i], y + m.AnchorDy[i]);
        }

        /// <summary>Read-only lookup of the registry entry at (x, y) — never stamps one.</summary>
        private AgeRecord RecordAt(int x, int y)
        {
            int a = AnchorAt(x, y);
            if (a < 0) return null;
            AgeRecord r;
            if (!_records.TryGetValue(a, out r))
                r = new AgeRecord { Anchor = a, BornDay = _c.Days }; // un-registered: born now, nothing posted
            return r;
        }

        private AgeRecord Ensure(int anchor)
        {
            AgeRecord r;
            if (_records.TryGetValue(anchor, out r)) return r;
            r = new AgeRecord { Anchor = anchor, BornDay = _c.Days };
            _records[anchor] = r;
            return r;
        }

        /// <summary>Stamp a just-built plant. BornDay = now ⇒ age 0.</summary>
        public void Register(int x, int y)
        {
            if (!Enabled) return;
            int a = AnchorAt(x, y);
            if (a < 0) return;
            // Replaces any existing entry, clearing its latches, unlike Ensure.
            _records[a] = new AgeRecord { Anchor = a, BornDay = _c.Days };
        }

        /// <summary>Does the plant at this tile age? False with pace off.</summary>
        public bool Ages(int x, int y)
        {
            return Enabled && AnchorAt(x, y) >= 0;
        }

        // -------------------------------------------------------------------------------
        // views: plant age and remaining life

        /// <summary>Age ticks of a registry entry.</summary>
        private int AgeTicks(AgeRecord r)
        {
            int age = _c.Days - r.BornDay;
            // Clamps a BornDay later than now, as a save can supply, to age 0.
            return age < 0 ? 0 : age;
        }

        /// <summary>Fractional age in game years — tooltip text only; gameplay compares ticks. -1 if n/a.</summary>
        public double BuildingAge(int x, int y)
        {
            if (!Enabled) return -1;
            AgeRecord r = RecordAt(x, y);
            return r == null ? -1 : (double)AgeTicks(r) / _ticksPerYear;
        }

        /// <summary>Share of the service life still remaining, 0 once past end of life. -1 if n/a.</summary>
        public double RemainingFraction(int x, int y)
        {
            if (!Enabled) return -1;
            AgeRecord r = RecordAt(x, y);
            if (r == null) return -1;
            int age = AgeTicks(r);
            // Example: age 250 of life 1000 gives 0.75.
            return age < _lifeTicks ? 1.0 - (double)age / _lifeTicks : 0.0;
        }

        /// <summary>Is the plant tile shut down by ageing?</summary>
        public bool IsShutDown(int x, int y)
        {
            if (!Enabled) return false;
            AgeRecord r = RecordAt(x, y);
            return r != null && AgeTicks(r) >= _lifeTicks;
        }

        /// <summary>Analytics offline predicate: a plant patch is offline when its tile is shut down by ageing.</summary>
        public bool IsOfflineTile(int tileIndex)
        {
            if (!Enabled || _records.Count == 0) return false;
            CityMap m = _c.Map;
            // Tile indices are row-major: index = y * Size + x.
            int x = tileIndex % m.Size, y = tileIndex / m.Size;
            return IsShutDown(x, y);
        }

        // -------------------------------------------------------------------------------
        // cost / action seams

        /// <summary>Build cost of the ageing plant at (x, y), from power.&lt;type&gt;.cost — 0 for non-plants.</summary>
        public long BuildCost(int x, int y)
        {
            if (AnchorAt(x, y) < 0) return 0; // the gate doubles as the eligibility check
            return _c.Data.Int("power." + PowerSystem.PlantTypes[_c.Map.Level[_c.Map.Index(x, y)]] + ".cost");
        }

        /// <summary>Repair cost now: max(ceil(build_cost × cost_share × age_ticks / life_ticks),
        /// ceil(build_cost × min_cost_share)), at least 1, integer ledger.</summary>
        public long RepairCost(int x, int y)
        {
            if (!Enabled) return 0;
            AgeRecord r = RecordAt(x, y);
            if (r == null) return 0;
            long build = BuildCost(x, y);
            long age = AgeTicks(r);
            // Age is capped at end of life, so cost stops rising once a plant is shut down.
            if (age > _lifeTicks) age = _lifeTicks;
            // Example: build 1000, share 0.5, age half the life gives ceil(1000*500000*half /
            // (1e6*life)) = 250.
            long linear = CeilDiv(build * _shareMillionths * age, 1000000L * _lifeTicks);
            // Example: build 1000 and min share 0.1 give 100, so the result is at least that.
            long floor = CeilDiv(build * _minShareMillionths, 1000000L);
            long cost = linear > floor ? linear : floor;
            return cost < 1 ? 1 : cost; // every priced action costs at least 1
        }

        /// <summary>
        /// Rounds up only for a &gt;= 0 and b &gt; 0, which the callers keep.
        /// </summary>
        private static long CeilDiv(long a, long b) { return (a + b - 1) / b; }

        /// <summary>Budget-gated repair at (x, y): charges RepairCost, resets the build stamp and
        /// latches, posts a log stub, and marks power stale when a shut-down plant comes back
        /// online. False if not an ageing plant or the budget refuses.</summary>
        public bool Repair(int x, int y)
        {
            if (!Enabled) return false;
            AgeRecord r = RecordAt(x, y);
            if (r == null) return false;
            // Read before the stamp is reset below, which would clear it.
            bool wasShutDown = AgeTicks(r) >= _lifeTicks;
            // A refused spend leaves the record and its latches untouched.
            if (!_c.Spend(RepairCost(x, y))) return false;
            // Ensure stores the record, since RecordAt may have returned an unstored one.
            r = Ensure(r.Anchor);
            r.BornDay = _c.Days;
            r.Warned = false;
            r.ShutDown = false;
            Events.Add("plant repaired " + (r.Anchor % _c.Map.Size) + "," + (r.Anchor / _c.Map.Size));
            // Power is only marked stale when the plant was actually offline.
            if (wasShutDown) _c.PowerChanged();
            return true;
        }

        // -------------------------------------------------------------------------------
        // per-tick detection

        /// <summary>One ageing pass over the registry in ascending anchor order: an anchor that is
        /// no longer an eligible plant leaves the registry; age crossing the warning line posts one
        /// warning; reaching end of life posts one shutdown and flags power as changed.</summary>
        public void Tick()
        {
            if (!Enabled || _records.Count == 0) return;
            // Removals are deferred because a SortedDictionary cannot be changed while it is being
            // enumerated.
            List<int> gone = null;
            bool changed = false;
            CityMap m = _c.Map;
            foreach (AgeRecord r in _records.Values)
            {
                int a = r.Anchor;
                // Drops entries whose tile was rebuilt, became a footprint member, or whose type
                // no longer ages.
                if (m.Kind[a] != TileKind.PowerPlant || !m.IsAnchor(a) || (int)m.Level[a] >= _typeAges.Length || !_typeAges[m.Level[a]])
                {
                    if (gone == null) gone = new List<int>();
                    gone.Add(a);
                    continue;
                }
                int age = AgeTicks(r);
                // The upper bound means a plant that jumps straight past end of life posts only
                // the shutdown.
                if (!r.Warned && age >= _warnAtTicks && age < _lifeTicks)
                {
                    r.Warned = true;
                    Events.Add("plant warning " + (a % m.Size) + "," + (a / m.Size));
                }
                if (!r.ShutDown && age >= _lifeTicks)
                {
                    r.ShutDown = true;
                    r.Warned = true; // past the shutdown line the shutdown stub subsumes it
                    changed = true;
                    Events.Add("plant shutdown " + (a % m.Size) + "," + (a / m.Size));
                }
            }
            if (gone != null) foreach (int a in gone) _records.Remove(a);
            // One PowerChanged per pass, however many plants shut down.
            if (changed) _c.PowerChanged();
        }

        /// <summary>Registry reconciliation: stamp any eligible anchor the registry is missing with
        /// BornDay = now, and drop entries whose anchor is no longer a plant. No-op without pace.</summary>
        public void Reconcile()
        {
            if (!Enabled) return;
            CityMap m = _c.Map;
            int n = m.Size * m.Size;
            for (int i = 0; i < n; i++)
                if (m.Kind[i] == TileKind.PowerPlant && m.IsAnchor(i) && (int)m.Level[i] < _typeAges.Length && _typeAges[m.Level[i]]) Ensure(i);
            List<int> gone = null;
            foreach (int a in _records.Keys)
                if (m.Kind[a] != TileKind.PowerPlant || !m.IsAnchor(a))
                {
                    if (gone == null) gone = new List<int>();
                    gone.Add(a);
                }
            if (gone != null) foreach (int a in gone) _records.Remove(a);
        }

        /// <summary>Fresh-city state: an empty registry and no stubs.</summary>
        public void Clear()
        {
            _records.Clear();
            Events.Clear();
        }

        /// <summary>Save restore: one registry entry.</summary>
        public void Load(int anchor, int bornDay, bool warned, bool shutDown)
        {
            // Overwrites any entry for the anchor, taking BornDay and both latches exactly as
            // saved.
            _records[anchor] = new AgeRecord { Anchor = anchor, BornDay = bornDay, Warned = warned, ShutDown = shutDown };
        }
    }
}
