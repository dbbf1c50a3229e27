using System;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// <summary>
    /// §13.5: zoning over rectangles. Skips tiles off the map, water, steep ground, and
    /// tiles with buildings on them (per bulldozer rules the player must bulldoze first).
    /// </summary>
    public sealed class ZoneCommand : ICommand
    {
        public int X0, Y0, X1, Y1;
        public ZoneCode Zone;
        /// <summary>Refusal messages shown to the player.</summary>
        public const string MsgSteep = "Too steep to zone: the ground rises too much across this tile. Level it with the Landscape tools first.";
        public const string MsgWater = "Can't zone on water.";
        public const string MsgInTheWay = "Something is built there: bulldoze it first.";
        public const string MsgEdge = "Too close to the edge of the zone.";
        public ZoneCommand(int x0, int y0, int x1, int y1, ZoneCode zone) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; Zone = zone; }

        public bool Apply(City c)
        {
            long cost = CostOf(c);
            // A negative cost means refused. If Spend fails, nothing on the map changes.
            if (cost < 0 || !c.Spend(cost)) return false;
            // Cost is taken before zoning, because clearing trees here would change the price.
            ZoneOn(c, c.Map);
            return true;
        }

        internal void ZoneOn(City c, CityMap m)
        {
            int xa = Math.Min(X0, X1), xb = Math.Max(X0, X1), ya = Math.Min(Y0, Y1), yb = Math.Max(Y0, Y1);
            // A zone laid over forest clears it: the ground becomes empty, buildable zone (§7.2 option).
            bool clearsForest = c.Pace.Any && Zone != ZoneCode.None;
            // Bumped once per command, even if no tile takes the zone.
            m.LayoutEdits++;
            for (int y = ya; y <= yb; y++)
                for (int x = xa; x <= xb; x++)
                {
                    // Same test as CostOn, so only tiles that were billed get zoned.
                    if (!Zonable(m, x, y)) continue;
                    int i = m.Index(x, y);
                    m.Zone[i] = Zone;
                    // SetSingle also bumps Edits and LayoutEdits for every forest tile cleared.
                    if (clearsForest && m.Kind[i] == TileKind.Trees) m.SetSingle(x, y, TileKind.Empty);
                }
        }

        /// <summary>Cost of the rectangle on this map; negative when the zone cannot be laid there (§33.1).</summary>
        public long CostOf(City c) { return CostOn(c, c.Map); }

        internal long CostOn(City c, CityMap m)
        {
            GameData data = c.Data;
            int xa = Math.Min(X0, X1), xb = Math.Max(X0, X1), ya = Math.Min(Y0, Y1), yb = Math.Max(Y0, Y1);
            if (Zone == ZoneCode.Airport && !c.Inventions.Available(Invention.Airport, c.Year)) return -1;
            // Refused at any cost.
            if (Zone == ZoneCode.Military) return -1; // military zoning is simulation-only (rule 13.4)
            int best = Zone == ZoneCode.None ? data.Int("zoning.cost.dezone_per_tile")
                : Zone == ZoneCode.Airport ? data.Int("transport.airport.zone_cost")
                : Zone == ZoneCode.Seaport ? data.Int("transport.seaport.zone_cost")
                : Zones.CostPerTile(Zone, data);
            // §26.3: a seaport rectangle must touch water.
            if (Zone == ZoneCode.Seaport)
            {
                bool coastal = false;
                // Checks a one-tile ring around the rectangle, diagonals included, as well as the
                // rectangle itself. The break ends the row and the outer condition stops the scan.
                for (int y = ya - 1; y <= yb + 1 && !coastal; y++)
                    for (int x = xa - 1; x <= xb + 1; x++)
                        if (m.InBounds(x, y) && m.IsWaterCovered(m.Index(x, y))) { coastal = true; break; }
                if (!coastal) return -1;
            }
            int slopeExtra = data.Int("zoning.cost.slope_extra_per_tile");
            bool forestDiscount = c.Pace.Any && Zone != ZoneCode.None;
            int forestMul = forestDiscount ? data.Int("zoning.cost.forest_multiplier") : 1;
            long cost = 0;
            for (int y = ya; y <= yb; y++)
                for (int x = xa; x <= xb; x++)
                {
                    if (!Zonable(m, x, y)) continue;
                    long tile = best;
                    if (!m.IsFlat(x, y)) tile += slopeExtra;
                    // The multiplier applies after the slope extra. Example: base 10, extra 5,
                    // multiplier 2 gives a sloped forest tile of (10+5)*2 = 30.
                    if (forestDiscount && m.Kind[m.Index(x, y)] == TileKind.Trees) tile *= forestMul;
                    cost += tile;
                }
            // Refused tiles add nothing, so a rectangle with no zonable tile costs 0.
            return cost;
        }

        /// <summary>Rules 13.5, 13.6: can this footprint tile take a zone? On the map, not water, traversable terrain (≤ 1 corner spread), and nothing but clearable ground in the way. Same answer at every pace.</summary>
        private static bool Zonable(CityMap m, int x, int y)
        {
            return Refusal(m, x, y) == ZoneRefusal.None;
        }

        /// <summary>Why a tile will not take a zone (ZoneRefusal.None if it will): the same test Zonable uses.</summary>
        public static ZoneRefusal Refusal(CityMap m, int x, int y)
        {
            // Off-map tiles report Edge.
            if (!m.InBounds(x, y)) return ZoneRefusal.Edge;
            if (!m.IsLand(x, y)) return ZoneRefusal.Water;
            // A one-tile footprint, checked against SlopeTolerance with a floor of 1.
            if (!m.WithinSlope(x, y, 1)) return ZoneRefusal.Steep;
            int i = m.Index(x, y);
            if (!m.IsClearable(i) || m.Kind[i] == TileKind.Radiation) return ZoneRefusal.InTheWay;
            return ZoneRefusal.None;
        }

        /// <summary>Observer text for a zone refusal; null when not refused.</summary>
        public static string MessageFor(ZoneRefusal r)
        {
            switch (r)
            {
                case ZoneRefusal.Edge: return MsgEdge;
                case ZoneRefusal.InTheWay: return MsgInTheWay;
                case ZoneRefusal.Water: return MsgWater;
                case ZoneRefusal.Steep: return MsgSteep;
                default: return null;
            }
        }

        /// <summary>How many tiles a zone on this rectangle would refuse, and why: Steep before Water before InTheWay before Edge (steep ground is the usual cause, so report it).</summary>
        public int CountBlocked(City c, out ZoneRefusal why)
        {
            CityMap m = c.Map;
            int xa = Math.Min(X0, X1), xb = Math.Max(X0, X1), ya = Math.Min(Y0, Y1), yb = Math.Max(Y0, Y1);
            int blocked = 0;
            // Indexed by the ZoneRefusal value, so the enum values must lie in 0..4.
            int[] byReason = new int[5];
            for (int y = ya; y <= yb; y++)
                for (int x = xa; x <= xb; x++)
                {
                    ZoneRefusal r = Refusal(m, x, y);
                    if (r == ZoneRefusal.None) continue;
                    blocked++;
                    byReason[(int)r]++;
                }
            // Stays None when no tile is blocked.
            why = ZoneRefusal.None;
            ZoneRefusal[] order = { ZoneRefusal.Steep, ZoneRefusal.Water, ZoneRefusal.InTheWay, ZoneRefusal.Edge };
            int most = 0;
            // Example: 3 steep and 3 water tiles report Steep, because only a strictly larger
            // count replaces the earlier reason.
            foreach (ZoneRefusal r in order) // tie goes to the earlier reason: Steep, Water, InTheWay, Edge
                if (byReason[(int)r] > most) { most = byReason[(int)r]; why = r; }
            return blocked;
        }

        /// <summary>Tiles the rectangle covers that are too steep to zone (outside the map is not counted).</summary>
        public int CountSteep(City c)
        {
            CityMap m = c.Map;
            int xa = Math.Min(X0, X1), xb = Math.Max(X0, X1), ya = Math.Min(Y0, Y1), yb = Math.Max(Y0, Y1);
            int steep = 0;
            for (int y = ya; y <= yb; y++)
                for (int x = xa; x <= xb; x++)
                    if (Refusal(m, x, y) == ZoneRefusal.Steep) steep++;
            return steep;
        }

        public string Describe() { return "zone " + Zone + " " + X0 + "," + Y0 + " " + X1 + "," + Y1; }
    }
}
