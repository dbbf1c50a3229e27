using System;
using System.Collections.Generic;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// <summary>
    /// Levelling the ground, and working out whether it is possible.
    ///
    /// The ground is a lattice of corner heights, and each tile has four corners. One level is
    /// <see cref="LevelMetres" /> metres of height. Grading sets a tile's four corners, and
    /// moves the shared corners only where every tile around them can follow.
    /// </summary>
    public static class Grading
    {
        /// <summary>Metres of height that make one level.</summary>
        public const int LevelMetres = 8;

        public const string MsgWater = "Can't build on water.";
        public const string MsgBlocked = "Something is in the way.";
        public const string MsgEdge = "Too close to the edge of the zone.";

        /// <summary>The most levels a corner may be cut or filled, from the tuning data.</summary>
        public static int MaxLevels(GameData d) => d.Int("grading.max_levels");

        /// <summary>
        /// MaxLevels is in levels, so the message shows metres: 3 levels would read as 24 m.
        /// </summary>
        public static string MsgTooSteep(GameData d) => "Too steep here: it would need more than "
            + (MaxLevels(d) * LevelMetres) + " m of cutting or filling. Try another site.";
        public static string MsgRoadTooSteep(GameData d) => "Too steep for that here: it would need more than "
            + (MaxLevels(d) * LevelMetres) + " m of cutting or filling, or climb more than one level a tile. Try another route, or a tunnel.";

        /// <summary>
        /// Apply an edit: move every corner the edit's tiles name, where every tile around that
        /// corner can follow, and then set each tile's grade from its four heights.
        ///
        /// The corners are all worked out first, so each one is moved once to its final height.
        /// </summary>
        public static void Apply(CityMap m, Edit e)
        {
            if (e.Empty) return;
            int n = m.Size, cs = n + 1;
            var inEdit = new HashSet<int>(e.Tiles);

            // The height each corner is asked to take; a later tile overrides an earlier one.
            var own = new SortedDictionary<int, int>();
            for (int i = 0; i < e.Tiles.Count; i++)
            {
                int tx = e.Tiles[i] % n, ty = e.Tiles[i] / n;
                for (int k = 0; k < 4; k++)
                    own[(ty + (k >> 1)) * cs + (tx + (k & 1))] = e.Heights[4 * i + k];
            }

            // The dictionary is sorted, so corners are moved in ascending index order. Each
            // CanFollow check sees the corners moved before it, so the outcome does not depend on
            // the order of the edit's tiles.
            foreach (var kv in own)
            {
                int cx = kv.Key % cs, cy = kv.Key / cs, v = kv.Value;
                // Corners already at the height asked for are left as they are. Each remaining
                // corner moves only if all four tiles around it can follow.
                if (m.CornerHeights[kv.Key] != v && CanFollow(m, inEdit, cx, cy, v)) m.SetCorner(cx, cy, v);
            }

            for (int i = 0; i < e.Tiles.Count; i++)
            {
                int tx = e.Tiles[i] % n, ty = e.Tiles[i] / n;
                // Each tile's grade is set from the heights in the edit, not read back from the
                // corners.
                m.SetGrade(tx, ty, e.Heights[4 * i], e.Heights[4 * i + 1], e.Heights[4 * i + 2], e.Heights[4 * i + 3]);
            }
        }

        /// <summary>Can a corner move to <paramref name="v"/>: every tile around it is land, may be changed, and stays within one level across its corners.</summary>
        static bool CanFollow(CityMap m, HashSet<int> inEdit, int cx, int cy, int v)
        {
            // These are the up to four tiles sharing this corner. Those off the map are skipped,
            // so corners on the map's edge have fewer neighbours.
            for (int ty = cy - 1; ty <= cy; ty++)
                for (int tx = cx - 1; tx <= cx; tx++)
                {
                    if (!m.InBounds(tx, ty)) continue;
                    int t = m.Index(tx, ty);
                    if (!m.IsLand(tx, ty)) return false;
                    if (!inEdit.Contains(t) && !m.IsGraded(t))
                    {
                        // A tile outside the edit that is not graded may only follow if it is of a plain kind.
                        if (m.Kind[t] > TileKind.Roundabout || m.Kind[t] == TileKind.Radiation) return false;
                    }
                    // The tile's other corners, with the proposed value at this one.
                    int lo = v, hi = v;
                    for (int k = 0; k < 4; k++)
                    {
                        int px = tx + (k & 1), py = ty + (k >> 1);
                        int h = (px == cx && py == cy) ? v : m.Corner(px, py);
                        if (h < lo) lo = h;
                        if (h > hi) hi = h;
                    }
                    // The spread starts from v, so the proposed height always counts, even if the
                    // tile's other corners agree with each other.
                    if (hi - lo > 1) return false;
                }
            return true;
        }

        public sealed class Edit
        {
            public readonly List<int> Tiles = new List<int>();     // one index each
            public readonly List<int> Heights = new List<int>();   // four each, NW NE SW SE

            public void Add(int tile, int nw, int ne, int sw, int se)
            {
                Tiles.Add(tile);
                // Heights stays in step with Tiles, with four entries per tile at 4 * i.
                Heights.Add(nw); Heights.Add(ne); Heights.Add(sw); Heights.Add(se);
            }

            public bool Empty => Tiles.Count == 0;
        }

        public sealed class PadPlan
        {
            public bool Ok;
            public string Why;
            public int Moved;
            public int TilesChanged;
            public long Cost;
            public readonly Edit Edit = new Edit();
            public int Level = -1;

            public void Apply(CityMap m) => Grading.Apply(m, Edit);
        }

        /// <summary>Is there a level this whole pad can be graded to?</summary>
        public static PadPlan PlanPad(CityMap m, GameData d, int ax, int ay, int f)
        {
            var plan = new PadPlan();
            // The pad covers x from ax to ax + f - 1 and y from ay - f + 1 to ay. All of it must
            // be on the map.
            if (ax < 0 || ay - f + 1 < 0 || ax + f - 1 >= m.Size || ay >= m.Size) { plan.Why = MsgEdge; return plan; }

            bool level = true;
            int cur = m.LandLevel(ax, ay);
            for (int j = 0; j < f; j++)
                for (int i = 0; i < f; i++)
                {
                    int x = ax + i, y = ay - j;
                    if (!m.IsLand(x, y)) { plan.Why = MsgWater; return plan; }
                    int t = m.Index(x, y);
                    if (!m.IsClearable(t) || m.Kind[t] == TileKind.Radiation) { plan.Why = MsgBlocked; return plan; }
                    if (!m.Buildable(x, y) || m.LandLevel(x, y) != cur) level = false;
                }
            // An already flat pad is Ok with no edit, Cost 0 and Level -1.
            if (level) { plan.Ok = true; return plan; }   // already flat

            // One height for every corner under the pad: the rounded average, not below sea level.
            long sum = 0;
            int corners = 4 * f * f;
            for (int j = 0; j < f; j++)
                for (int i = 0; i < f; i++)
                    for (int k = 0; k < 4; k++)
                        sum += m.CornerAt(ax + i, ay - j, k);
            // This rounds the mean half up: (2 * sum + corners) / (2 * corners). With a sum of 10
            // over 4 corners, (20 + 4) / 8 = 3. The sum is a long so that large pads cannot
            // overflow it.
            int avg = (int)((2 * sum + corners) / (2 * corners));
            if (avg < m.SeaLevel) avg = m.SeaLevel;

            int max = MaxLevels(d);
            for (int j = 0; j < f; j++)
                for (int i = 0; i < f; i++)
                {
                    int x = ax + i, y = ay - j;
                    int cut = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        int drop = Math.Abs(m.CornerAt(x, y, k) - avg);
                        if (drop > max) { plan.Why = MsgTooSteep(d); return plan; }
                        cut += drop;
                    }
                    if (cut > 0) { plan.Moved += cut; plan.TilesChanged++; }
                    // Every pad tile goes into the edit, even one that does not move. TilesChanged
                    // counts only the tiles that do move.
                    plan.Edit.Add(m.Index(x, y), avg, avg, avg, avg);
                }

            // The graded tiles in the ring around the pad must also stay within reach of the new level.
            for (int i = -1; i <= f; i++)
                if (!StepOk(m, ax + i, ay + 1, avg, max) || !StepOk(m, ax + i, ay - f, avg, max)
                 || !StepOk(m, ax - 1, ay - i, avg, max) || !StepOk(m, ax + f, ay - i, avg, max)) { plan.Why = MsgTooSteep(d); return plan; }

            plan.Level = avg;
            plan.Ok = true;
            plan.Cost = LevelCost(d, plan.TilesChanged, plan.Moved);
            return plan;
        }

        /// <summary>What it costs to level a pad, from the tiles changed and the corner levels moved.</summary>
        public static long LevelCost(GameData d, int tiles, int movedCorners)
            => tiles * (long)d.Int("grading.pad_cost_per_tile")
               + (d.Int("grading.cost_per_level") * (long)movedCorners + 3) / 4;

        /// <summary>
        /// A tile beside the pad. Off the map, not graded or not land, it does not matter;
        /// otherwise none of its corners may be more than <paramref name="max"/> levels from the pad's level.
        /// </summary>
        static bool StepOk(CityMap m, int x, int y, int level, int max)
        {
            if (!m.InBounds(x, y) || !m.IsGraded(x, y) || !m.IsLand(x, y)) return true;
            for (int k = 0; k < 4; k++)
                if (Math.Abs(m.CornerAt(x, y, k) - level) > max) return false;
            return true;
        }

        /// <summary>Can this pad be graded for a building growing on it, as <see cref="PlanGrownPad"/> would?</summary>
        public static bool GrownPadPossible(CityMap m, GameData d, int ax, int ay, int f)
            => GrownPadLevel(m, d, ax, ay, f, out _, out _);

        /// <summary>
        /// The grading for a building growing on a pad: nothing when the pad is already flat,
        /// and otherwise every tile of it at one level. It costs nothing.
        /// </summary>
        public static PadPlan PlanGrownPad(CityMap m, GameData d, int ax, int ay, int f)
        {
            var plan = new PadPlan();
            if (!GrownPadLevel(m, d, ax, ay, f, out int level, out bool old)) { plan.Why = MsgTooSteep(d); return plan; }
            plan.Ok = true;
            if (old) return plan;

            for (int j = 0; j < f; j++)
                for (int i = 0; i < f; i++)
                {
                    int tx = ax + i, ty = ay - j;
                    int cut = 0;
                    for (int k = 0; k < 4; k++) cut += Math.Abs(m.CornerAt(tx, ty, k) - level);
                    if (cut > 0) { plan.Moved += cut; plan.TilesChanged++; }
                    plan.Edit.Add(m.Index(tx, ty), level, level, level, level);
                }
            plan.Level = level;
            plan.Cost = 0;
            return plan;
        }

        static bool GrownPadLevel(CityMap m, GameData d, int ax, int ay, int f, out int pad, out bool old)
        {
            pad = -1; old = true;
            if (!m.WithinSlope(ax, ay, f)) return false;
            int max = MaxLevels(d);
            int first = m.LandLevel(ax, ay);
            for (int j = 0; j < f && old; j++)
                for (int i = 0; i < f; i++)
                {
                    int x = ax + i, y = ay - j;
                    // The break leaves only the inner loop. The outer loop stops through its "&&
                    // old" condition.
                    if (!m.Buildable(x, y) || m.LandLevel(x, y) != first) { old = false; break; }
                }
            if (old) return true;
            // When the pad is not already flat, a tolerance of zero or less rules out any grading.
            // Unlike PlanPad, this does no check for water or blocked tiles.
            if (m.SlopeTolerance <= 0) return false;
            long sum = 0;
            int corners = 4 * f * f;
            for (int j = 0; j < f; j++)
                for (int i = 0; i < f; i++)
                    for (int k = 0; k < 4; k++)
                        sum += m.CornerAt(ax + i, ay - j, k);
            int avg = (int)((2 * sum + corners) / (2 * corners));
            if (avg < m.SeaLevel) avg = m.SeaLevel;

            // what the building needs itself
            for (int j = 0; j < f; j++)
                for (int i = 0; i < f; i++)
                    for (int k = 0; k < 4; k++)
                        if (Math.Abs(m.CornerAt(ax + i, ay - j, k) - avg) > max) return false;
            // and the tiles around it
            for (int i = -1; i <= f; i++)
                if (!StepOk(m, ax + i, ay + 1, avg, max) || !StepOk(m, ax + i, ay - f, avg, max)
                 || !StepOk(m, ax - 1, ay - i, avg, max) || !StepOk(m, ax + f, ay - i, avg, max)) return false;
            pad = avg;
            return true;
        }

        #region Roads

        /// <summary>
        /// The grading for a strip of road tiles: which tiles are blocked, how many levels each
        /// one moves, and the edit that does it.
        /// </summary>
        public sealed class StripPlan
        {
            public int N;
            public int W;
            public bool[] Blocked;   // cannot be laid
            public string Why;
            public int[] Moved;      // per tile
            public bool[] Changed;   // per tile
            public readonly Edit Edit = new Edit();

            public void Apply(CityMap m) => Grading.Apply(m, Edit);
        }

        /// <summary>A straight line of road: its cost, the tiles refused, and the grading under it.</summary>
        public sealed class LinePlan
        {
            public long Cost;
            public int Blocked;
            public string Why;
            public int X0, Y0;
            public bool AlongX;
            public int N;
            public bool[] Refused;
            public StripPlan Strip;

            public void Apply(CityMap m)
            {
                if (Strip != null) Strip.Apply(m);
            }

            /// <summary>The stretches that can be laid, each as its first and last tile.</summary>
            public List<int[]> Runs()
            {
                var runs = new List<int[]>();
                int start = -1;
                // i runs to N inclusive, so that a run reaching the last tile is still closed.
                // With X0 = 5 and Refused = {F, T, F, F} along X, the runs are 5..5 and 7..8.
                for (int i = 0; i <= N; i++)
                {
                    bool ok = i < N && !Refused[i];
                    if (ok && start < 0) start = i;
                    if (!ok && start >= 0) { runs.Add(AlongX ? new[] { X0 + start, Y0, X0 + i - 1, Y0 } : new[] { X0, Y0 + start, X0, Y0 + i - 1 }); start = -1; }
                }
                return runs;
            }
        }

        /// <summary>A line plan with nothing to lay.</summary>
        public static LinePlan EmptyLinePlan() => new LinePlan { Refused = new bool[0], Why = MsgBlocked };

        /// <summary>
        /// Plan a straight line of road from one tile to another: each tile's own cost from
        /// <paramref name="baseCost"/> (negative when it cannot be built), plus the cost of
        /// grading the strip under it.
        /// </summary>
        public static LinePlan PlanLine(CityMap m, GameData d, int lx, int ly, int hx, int hy,
                                        Func<int, int, int> baseCost)
        {
            // The line runs from (lx, ly) in increasing x or y, so the low end must come first.
            // Only the longer axis is used, with ties going along X. The other coordinate is taken
            // from lx or ly.
            bool alongX = hx - lx >= hy - ly;
            int n = alongX ? hx - lx + 1 : hy - ly + 1;
            var plan = new LinePlan { X0 = lx, Y0 = ly, AlongX = alongX, N = n, Refused = new bool[n] };

            var baseRefuse = new int[n];
            var offMap = new bool[n];
            for (int i = 0; i < n; i++)
            {
                int x = alongX ? lx + i : lx, y = alongX ? ly : ly + i;
                baseRefuse[i] = baseCost(x, y);
                // Tiles refused by their base cost, off the map or on water are skipped by the
                // strip, which marks them blocked from the start.
                offMap[i] = baseRefuse[i] < 0 || !m.InBounds(x, y) || !m.IsLand(x, y);
                if (baseRefuse[i] < 0 && plan.Why == null) plan.Why = !m.InBounds(x, y) ? MsgEdge : MsgBlocked;
            }

            var strip = PlanStrip(m, d, lx, ly, alongX, n, 1, offMap, m.IsNetwork);
            plan.Strip = strip;
            for (int i = 0; i < n; i++)
            {
                int x = alongX ? lx + i : lx, y = alongX ? ly : ly + i;
                // Only tiles on the map and on land can be refused because of the strip. The
                // skipped tiles are already counted through baseRefuse or were never planned.
                bool off = m.InBounds(x, y) && m.IsLand(x, y);
                if (baseRefuse[i] < 0 || (off && strip.Blocked[i])) { plan.Refused[i] = true; plan.Blocked++; continue; }
                plan.Cost += baseRefuse[i] + (strip.Moved[i] > 0
                    ? (d.Int("grading.cost_per_level") * (long)strip.Moved[i] + 3) / 4
                    : 0);
            }
            // A base-cost refusal's reason is kept, unless some tile was refused only because of
            // grading.
            if (plan.Why == null && strip.Why != null) plan.Why = strip.Why;
            else if (strip.Why != null && plan.Blocked > 0)
            {
                bool knockons = false;
                for (int i = 0; i < n; i++) if (plan.Refused[i] && baseRefuse[i] >= 0) knockons = true;
                if (knockons) plan.Why = strip.Why;
            }
            return plan;
        }

        /// <summary>
        /// Grade a strip <paramref name="n"/> tiles long and <paramref name="w"/> wide so that
        /// every tile in it stays within one level across its corners. Tiles that can keep their
        /// ground fix the boundaries beside them; the others are graded to boundary heights worked
        /// out between those. Where that fails, a neighbouring tile is forced to be graded too,
        /// or the tile is blocked.
        /// </summary>
        public static StripPlan PlanStrip(CityMap m, GameData d, int x0, int y0, bool alongX, int n, int w, bool[] skip, Func<int, bool> existingNetwork)
        {
            int max = MaxLevels(d);
            var plan = new StripPlan { N = n, W = w, Blocked = new bool[n], Moved = new int[n], Changed = new bool[n] };
            for (int i = 0; i < n; i++) plan.Blocked[i] = skip != null && skip[i];

            // Tile i along the strip, c across it.
            Func<int, int, int> TX = (i, c) => (alongX ? x0 + i : x0 + c);
            Func<int, int, int> TY = (i, c) => (alongX ? y0 + c : y0 + i);
            // The corner index of a tile for its side along the strip and its side across it.
            Func<int, int, int> Kidx = (ow, sd) => (alongX ? ow + 2 * sd : 2 * ow + sd);

            int[] TYPE = new int[n];              // 2 blocked, 1 keeps its ground, 0 graded
            bool[] forced = new bool[n];          // made to be graded by an earlier pass

            // Tiles already carrying network keep their ground even when forced.
            bool[] alreadyABed = new bool[n];
            for (int i = 0; i < n; i++)
                for (int c = 0; c < w; c++)
                {
                    int x = TX(i, c), y = TY(i, c);
                    if (m.InBounds(x, y) && existingNetwork(m.Index(x, y))) alreadyABed[i] = true;
                }

            // The boundaries between tiles along the strip: n + 1 of them.
            var ownerStart = new int[n + 1];      // the level of a boundary that is not fixed
            var fixedSet = new bool[n + 1];
            var needRefuse = new bool[n + 1];     // is there a boundary here at all?
            var fixedVec = new int[n + 1][];      // the w + 1 corner heights, if they are fixed

            // Each pass either finds a plan, forces another tile to be graded, or blocks one.
            int passLimit = 3 * n + 3;
            // Each pass forces one more tile to be graded, blocks one, or returns with a finished
            // plan. A tile can be forced at most once and blocked at most once, so 3n + 3 passes
            // is a bound that should not be reached.
            for (int pass = 0; pass <= passLimit; pass++)
            {
                // classify
                for (int i = 0; i < n; i++)
                {
                    if (plan.Blocked[i]) { TYPE[i] = 2; continue; }
                    // A forced tile must be graded, unless it already carries network. A tile
                    // whose cells go off the map, or are neither buildable nor network, is always
                    // graded.
                    bool ok = !forced[i] || alreadyABed[i];
                    for (int c = 0; c < w && ok; c++)
                    {
                        int x = TX(i, c), y = TY(i, c);
                        if (!m.InBounds(x, y)) { ok = false; break; }
                        if (!m.Buildable(x, y) && !existingNetwork(m.Index(x, y))) ok = false;
                    }
                    TYPE[i] = ok ? 1 : 0;
                }

                // find the boundaries, and fix them from a tile keeping its ground or from the network beyond the ends
                for (int i = 0; i <= n; i++)
                {
                    fixedSet[i] = false; needRefuse[i] = false; fixedVec[i] = null;
                    int west = i - 1, east = i;
                    bool hasWest = west >= 0 && TYPE[west] != 2;
                    bool hasEast = east < n && TYPE[east] != 2;
                    if (!hasWest && !hasEast) continue;
                    needRefuse[i] = true;
                    // A tile keeping its ground fixes the boundary with its own corners. The west
                    // tile's far side is preferred over the east tile's near side. At the two
                    // ends, existing network beyond the strip fixes the boundary. Otherwise the
                    // boundary is free and is worked out below.
                    if (hasWest && TYPE[west] == 1)
                    {
                        fixedVec[i] = FixedVector(m, TX, TY, Kidx, west, 1, w);
                        fixedSet[i] = true;
                    }
                    else if (hasEast && TYPE[east] == 1)
                    {
                        fixedVec[i] = FixedVector(m, TX, TY, Kidx, east, 0, w);
                        fixedSet[i] = true;
                    }
                    else if (i == 0 && hasEast)
                    {
                        int[] outside = OutsideVector(m, TX, TY, Kidx, existingNetwork, -1, 1, w);
                        if (outside != null) { fixedVec[i] = outside; fixedSet[i] = true; }
                    }
                    else if (i == n && hasWest)
                    {
                        int[] outside = OutsideVector(m, TX, TY, Kidx, existingNetwork, n, 0, w);
                        if (outside != null) { fixedVec[i] = outside; fixedSet[i] = true; }
                    }
                }

                // A boundary that is not fixed starts at the rounded average of the corners on it.
                for (int i = 0; i <= n; i++)
                    if (needRefuse[i] && !fixedSet[i])
                    {
                        long ssum = 0;
                        int scnt = 0;
                        for (int owner = i - 1; owner <= i; owner++)
                        {
                            if (owner < 0 || owner >= n || TYPE[owner] == 2) continue;
                            int side = owner == i ? 0 : 1;
                            for (int c = 0; c < w; c++)
                                for (int j = 0; j <= 1; j++)
                                {
                                    ssum += m.CornerAt(TX(owner, c), TY(owner, c), Kidx(side, j));
                                    scnt++;
                                }
                        }
                        // Rounded half up, like the pad average. A boundary reaches this point
                        // only when a tile beside it is not blocked, so scnt is positive whenever
                        // w is at least 1.
                        ownerStart[i] = scnt > 0 ? (int)((2 * ssum + scnt) / (2 * scnt)) : m.SeaLevel;
                        if (ownerStart[i] < m.SeaLevel) ownerStart[i] = m.SeaLevel;
                    }

                // Bring each free boundary within one level of the boundaries beside it,
                // sweeping both ways until nothing moves or no level fits.
                bool moved = false;
                bool tooSteep = false;
                int badStart = -1;
                // The sweeps alternate forward and back so that a change can travel across the
                // whole strip in either direction. They stop once nothing moves, or after 8(n + 2)
                // sweeps.
                for (int s = 0; s < 8 * (n + 2) && !tooSteep; s++)
                {
                    moved = false;
                    for (int c2 = 0; c2 <= n; c2++)
                    {
                        int idx = (s & 1) == 0 ? c2 : n - c2;
                        if (!needRefuse[idx] || fixedSet[idx]) continue;
                        int lo = m.SeaLevel, hi = int.MaxValue;
                        for (int owner = idx - 1; owner <= idx; owner++)
                        {
                            if (owner < 0 || owner >= n || TYPE[owner] == 2) continue;
                            int other = owner == idx ? idx + 1 : idx - 1;   // the tile's other boundary
                            if (fixedSet[other])
                            {
                                int eMin = int.MaxValue, eMax = int.MinValue;
                                foreach (int v in fixedVec[other])
                                {
                                    if (v < eMin) eMin = v;
                                    if (v > eMax) eMax = v;
                                }
                                // A fixed boundary holds several heights, but a free one holds a
                                // single level. That level must be within one of every fixed
                                // corner: from eMax - 1 up to eMin + 1. With fixed corners 4 and 5
                                // the range is 4..5. With 3 and 5 it is only 4.
                                lo = Math.Max(lo, eMax - 1);
                                hi = Math.Min(hi, eMin + 1);
                            }
                            else
                            {
                                lo = Math.Max(lo, ownerStart[other] - 1);
                                hi = Math.Min(hi, ownerStart[other] + 1);
                            }
                        }
                        // The tiles on both sides need this boundary within one level of their
                        // other boundaries, and no single level satisfies both.
                        if (lo > hi) { tooSteep = true; badStart = idx; break; }
                        int newV = Math.Max(lo, Math.Min(hi, ownerStart[idx]));
                        if (newV != ownerStart[idx]) { ownerStart[idx] = newV; moved = true; }
                    }
                    if (!moved) break;
                }

                var hillBun = -1;
                bool changed = false;
                if (tooSteep)
                {
                    // The tile to deal with is the graded tile before the boundary that no level
                    // fits, or else the one after it. When neither is graded this stays -1, and
                    // the fallback below picks one.
                    hillBun = badStart - 1 >= 0 && TYPE[badStart - 1] == 0 ? badStart - 1 : (badStart < n && TYPE[badStart] == 0 ? badStart : -1);
                    changed = true;
                }
                for (int j = 0; j < n && hillBun < 0; j++)
                {
                    if (TYPE[j] != 0) continue;
                    // The tile's new corners must be within one level of each other.
                    for (int c2 = 0; c2 < w && hillBun < 0; c2++)
                    {
                        int lo = int.MaxValue, hi = int.MinValue;
                        for (int i = 0; i <= 1; i++)
                            for (int i2 = 0; i2 <= 1; i2++)
                            {
                                int B = BedAt(fixedSet, fixedVec, ownerStart, j + i, c2 + i2);
                                if (B < lo) lo = B;
                                if (B > hi) hi = B;
                            }
                        if (hi - lo > 1) { hillBun = j; changed = true; }
                    }
                    // No corner may be cut or filled by more than the limit.
                    for (int c2 = 0; c2 < w && hillBun < 0; c2++)
                    {
                        int x = TX(j, c2), y = TY(j, c2);
                        for (int k = 0; k < 4; k++)
                        {
                            int owner = alongX ? k & 1 : k >> 1;
                            int slot = alongX ? k >> 1 : k & 1;
                            if (Math.Abs(BedAt(fixedSet, fixedVec, ownerStart, j + owner, c2 + slot) - m.CornerAt(x, y, k)) > max)
                            {
                                hillBun = j; break;
                            }
                        }
                    }
                    // SidesOk checks the graded tiles just beside the strip, across its width,
                    // against the strip's edge corners.
                    if (hillBun < 0 && !SidesOk(m, TX, TY, Kidx, fixedSet, fixedVec, ownerStart, j, w, max))
                        hillBun = j;
                }
                // No graded tile has a problem. What remains is two tiles keeping their ground, or
                // a tile and the network beyond an end, whose facing corners differ. The tile
                // after the boundary is forced first, then the one before. Tiles already carrying
                // network and tiles already forced are never chosen. When no such pair is left,
                // the plan is final.
                if (hillBun < 0 && !tooSteep) {
                    // Two tiles keeping their ground that meet unevenly: force one of them to be graded.
                    int zero = -1;
                    for (int i = 0; i <= n && zero < 0; i++)
                    {
                        int[] vl = null, vr = null;
                        int s = -1;
                        if (i - 1 >= 0 && TYPE[i - 1] == 1) vl = FixedVector(m, TX, TY, Kidx, i - 1, 1, w);
                        else if (i == 0) vl = OutsideVector(m, TX, TY, Kidx, existingNetwork, -1, 1, w);
                        if (i < n && TYPE[i] == 1) vr = FixedVector(m, TX, TY, Kidx, i, 0, w);
                        else if (i == n) vr = OutsideVector(m, TX, TY, Kidx, existingNetwork, n, 0, w);
                        if (vl == null || vr == null) continue;
                        bool same = true;
                        for (int c2 = 0; c2 <= w; c2++) if (vl[c2] != vr[c2]) same = false;
                        if (same) continue;
                        if (i < n && TYPE[i] == 1 && !alreadyABed[i] && !forced[i]) s = i;
                        else if (i - 1 >= 0 && TYPE[i - 1] == 1 && !alreadyABed[i - 1] && !forced[i - 1]) s = i - 1;
                        if (s >= 0) { forced[s] = true; zero = s; }
                    }
                    if (zero < 0) { Output(m, plan, TYPE, fixedSet, fixedVec, ownerStart, TX, TY, alongX, n, w); return plan; }
                }
                else
                {
                    // Only a spread of more than one level, or a boundary no level fits, first
                    // tries forcing a neighbour that keeps its ground. For a no-fit boundary, the
                    // tiles around it are tried as well. A tile over the cut limit, or one that
                    // clashes with the tiles beside the strip, is blocked at once.
                    if (hillBun < 0) hillBun = badStart - 1 >= 0 ? badStart - 1 : 0;
                    bool smooth = false;
                    if (changed)
                        foreach (int near in tooSteep ? new[] { hillBun - 1, hillBun + 1, badStart - 2, badStart + 1 } : new[] { hillBun - 1, hillBun + 1 })
                        {
                            if (near < 0 || near >= n || TYPE[near] != 1 || forced[near] || alreadyABed[near]) continue;
                            forced[near] = true; smooth = true; break;
                        }
                    if (!smooth)
                    {
                        plan.Blocked[hillBun] = true;
                        if (plan.Why == null) plan.Why = MsgRoadTooSteep(d);
                    }
                }
            }
            // Only reached when the passes run out. The edit is then left empty and every tile
            // still marked to be graded is blocked.
            for (int i = 0; i < n; i++)
            {
                if (TYPE[i] == 0) plan.Blocked[i] = true;
            }
            if (plan.Why == null) plan.Why = MsgRoadTooSteep(d);
            return plan;
        }

        /// <summary>A corner's level on a boundary: its own height where the boundary is fixed, the boundary's level where it is not.</summary>
        static int BedAt(bool[] isFixed, int[][] fx, int[] E, int e, int c)
            => isFixed[e] ? fx[e][c] : E[e];

        static int[] FixedVector(CityMap m, Func<int, int, int> TX, Func<int, int, int> TY, Func<int, int, int> Kidx, int j, int side, int w)
        {
            var r = new int[w + 1];
            // There are w + 1 corners along a boundary. Slot c < w is cell c's corner on the near
            // side across the strip, and slot w is the last cell's far corner. For w = 1 that
            // gives two corners.
            for (int c = 0; c < w; c++) r[c] = m.CornerAt(TX(j, c), TY(j, c), Kidx(side, 0));
            r[w] = m.CornerAt(TX(j, w - 1), TY(j, w - 1), Kidx(side, 1));
            return r;
        }

        /// <summary>
        /// The corners beyond one end of the strip, where the tiles there are existing network on land.
        /// </summary>
        /// <returns>The corners, or null where the tiles beyond are not existing network.</returns>
        static int[] OutsideVector(CityMap m, Func<int, int, int> TX, Func<int, int, int> TY, Func<int, int, int> Kidx,
                                   Func<int, bool> existingNetwork, int pos, int side, int w)
        {
            for (int c = 0; c < w; c++)
            {
                int x = TX(pos, c), y = TY(pos, c);
                if (!m.InBounds(x, y) || !m.IsLand(x, y) || !existingNetwork(m.Index(x, y))) return null;
            }
            var r = new int[w + 1];
            for (int c = 0; c < w; c++) r[c] = m.CornerAt(TX(pos, c), TY(pos, c), Kidx(side, 0));
            r[w] = m.CornerAt(TX(pos, w - 1), TY(pos, w - 1), Kidx(side, 1));
            return r;
        }

        static bool SidesOk(CityMap m, Func<int, int, int> TX, Func<int, int, int> TY, Func<int, int, int> Kidx,
                            bool[] isFixed, int[][] fx, int[] E, int j, int w, int max)
        {
            for (int side = 0; side < 2; side++)
            {
                // Across position -1 is the tile on one side of the strip and w is the tile on the
                // other. Their corners facing the strip (o) are compared with the strip's edge
                // slot (s).
                int px = TX(j, side == 0 ? -1 : w), py = TY(j, side == 0 ? -1 : w);
                if (!m.InBounds(px, py) || !m.IsGraded(px, py) || !m.IsLand(px, py)) continue;
                int o = side == 0 ? 1 : 0, s = side == 0 ? 0 : w;
                for (int ow = 0; ow <= 1; ow++)
                    if (Math.Abs(m.CornerAt(px, py, Kidx(ow, o)) - BedAt(isFixed, fx, E, j + ow, s)) > max) return false;
            }
            return true;
        }

        /// <summary>Add every graded tile to the plan's edit with its new corners, and record how much it moved.</summary>
        static void Output(CityMap m, StripPlan plan, int[] type, bool[] isFixed, int[][] fx, int[] E,
                           Func<int, int, int> TX, Func<int, int, int> TY, bool alongX, int n, int w)
        {
            for (int i = 0; i < n; i++)
            {
                if (type[i] != 0) continue;
                int bimodalDiff = 0;
                for (int c = 0; c < w; c++)
                {
                    int tx = TX(i, c), ty = TY(i, c);
                    int[] eh = new int[4];
                    for (int k = 0; k < 4; k++)
                    {
                        int owner = alongX ? (k & 1) : (k >> 1), slot = alongX ? (k >> 1) : (k & 1);
                        eh[k] = BedAt(isFixed, fx, E, i + owner, c + slot);
                        bimodalDiff += Math.Abs(eh[k] - m.CornerAt(tx, ty, k));
                    }
                    plan.Edit.Add(m.Index(tx, ty), eh[0], eh[1], eh[2], eh[3]);
                }
                // This is the total of corner levels moved across all w cells of this position
                // along the strip.
                plan.Moved[i] = bimodalDiff;
                plan.Changed[i] = bimodalDiff > 0;
            }
        }
        #endregion
    }

    /// <summary>
    /// A coarse grid of saturating byte counters over the map, one cell per block of tiles.
    /// </summary>
    public sealed class ByteGrid
    {
        public readonly int Block;
        public readonly int Width, Height;
        public readonly byte[] Cells;

        public ByteGrid(int mapSize, int block)
        {
            Block = block;
            // This rounds up so that a partial block gets a cell: a 10-tile map with blocks of 4
            // gives 3 by 3 cells. Block must be at least 1.
            Width = (mapSize + block - 1) / block;
            Height = Width;
            Cells = new byte[Width * Height];
        }

        public int IndexForTile(int tx, int ty) => (ty / Block) * Width + (tx / Block);
        public byte AtTile(int tx, int ty) => Cells[IndexForTile(tx, ty)];
        public void Clear() => Array.Clear(Cells, 0, Cells.Length);

        public void AddSaturating(int tx, int ty, int amount)
        {
            int i = IndexForTile(tx, ty);
            int v = Cells[i] + amount;
            // The value is clamped rather than wrapped. 250 + 10 gives 255, and 3 - 5 gives 0.
            Cells[i] = (byte)(v < 0 ? 0 : (v > 255 ? 255 : v));
        }
    }
}
