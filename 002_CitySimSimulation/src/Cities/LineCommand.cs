using System;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// <summary>A straight run of one network that can be priced on any copy of the map and laid from that plan.</summary>
    internal interface ILine
    {
        long CostOn(CityMap m, GameData d, out int made, out Grading.LinePlan lp);
        void LayOn(CityMap m, Grading.LinePlan lp);
    }

    /// <summary>
    /// A straight line of road, rail or power line from one tile to another, along the longer axis.
    /// Each tile is priced from the data and the ground under the line is graded; the line is laid
    /// only when every tile passes. A road meeting a rail makes a crossing, a power line along a road
    /// or rail wires it, and water is crossed (a bridge, or a power line's span) only by a line that
    /// begins and ends on land.
    /// </summary>
    public sealed class LineCommand : ICommand, ILine
    {
        public int X0, Y0, X1, Y1;
        public TileKind Kind;

        public LineCommand(int x0, int y0, int x1, int y1, TileKind kind) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; Kind = kind; }

        public bool Apply(City c)
        {
            long cost = CostOn(c.Map, c.Data, out int made, out Grading.LinePlan lp);
            // A refused tile refuses the whole line, and a line with nothing new on it is refused too.
            if (made > 0 || cost <= 0 || !c.Spend(cost)) return false;
            LayOn(c.Map, lp);
            if (Kind == TileKind.PowerLine || c.Pace.RoadsConduct) c.PowerChanged();
            return true;
        }

        /// <summary>The line's price on <paramref name="m"/>, changing nothing; <paramref name="made"/> counts the tiles refused.</summary>
        public long CostOn(CityMap m, GameData d, out int made, out Grading.LinePlan lp)
        {
            int lx = Math.Min(X0, X1), ly = Math.Min(Y0, Y1), hx = Math.Max(X0, X1), hy = Math.Max(Y0, Y1);
            // The line runs along the longer axis from (lx, ly), so its far end is (hx, ly) or (lx, hy).
            bool alongX = hx - lx >= hy - ly;
            bool abutted = OnLand(m, lx, ly) && OnLand(m, alongX ? hx : lx, alongX ? ly : hy);
            TileKind kind = Kind;
            lp = Grading.PlanLine(m, d, lx, ly, hx, hy, (x, y) => Tile(m, d, x, y, kind, abutted));
            made = lp.Blocked;
            return lp.Cost;
        }

        /// <summary>Lay a line planned by CostOn: grade the ground, then every tile not refused.</summary>
        public void LayOn(CityMap m, Grading.LinePlan lp)
        {
            lp.Apply(m);
            for (int i = 0; i < lp.N; i++)
                if (!lp.Refused[i]) Tile(m, null, lp.AlongX ? lp.X0 + i : lp.X0, lp.AlongX ? lp.Y0 : lp.Y0 + i, Kind, true);
        }

        internal static bool OnLand(CityMap m, int x, int y) => m.InBounds(x, y) && m.IsLand(x, y);

        /// <summary>
        /// The price of <paramref name="kind"/> on one tile: 0 where it is there already, -1 where it
        /// cannot go. Without data (<paramref name="d"/> null) the tile is laid instead.
        /// </summary>
        private static int Tile(CityMap m, GameData d, int x, int y, TileKind kind, bool abutted)
        {
            if (!m.InBounds(x, y)) return -1;
            int i = m.Index(x, y);
            TileKind k = m.Kind[i];
            bool land = m.IsLand(x, y), wired = (m.Flags[i] & TileFlags.Conducts) != 0;
            if (kind == TileKind.PowerLine)
            {
                if (k == TileKind.PowerLine || (m.IsNetwork(i) && wired)) return 0;
                if (m.IsNetwork(i) && land)
                {
                    if (d == null) { m.Flags[i] |= TileFlags.Conducts; m.Edits++; }
                    return Price(d, "power.line.cost");
                }
                if (!(land ? m.IsClearable(i) : k == TileKind.Empty && abutted)) return -1;
                if (d == null) m.SetSingle(x, y, TileKind.PowerLine);
                return Price(d, land ? "power.line.cost" : "power.line.cost_over_water");
            }
            bool road = kind == TileKind.Road, main = kind == TileKind.MainRoad, rail = kind == TileKind.Rail;
            if (!road && !main && !rail) return -1;
            // Tiles already carrying this network keep it.
            if (k == kind || k == TileKind.MainRoadRailCrossing || k == TileKind.RoadRailCrossing && !main
                || road && (k == TileKind.MainRoad || k == TileKind.OnRamp)) return 0;
            bool crossing = land && (k == TileKind.Rail ? road || main
                : rail && (k == TileKind.Road || k == TileKind.MainRoad) || main && k == TileKind.RoadRailCrossing);
            bool upgrade = land && main && k == TileKind.Road;
            if (!crossing && !upgrade && !(land ? m.IsClearable(i) || k == TileKind.PowerLine : k == TileKind.Empty && abutted)) return -1;
            if (d == null)
            {
                TileKind to = !crossing ? kind : main || k == TileKind.MainRoad ? TileKind.MainRoadRailCrossing : TileKind.RoadRailCrossing;
                wired |= k == TileKind.PowerLine;
                m.SetSingle(x, y, to, land ? NetworkVariant.Plain : NetworkVariant.Bridge);
                // A power line the network is laid over goes on conducting in it.
                if (wired) m.Flags[i] |= TileFlags.Conducts;
            }
            return Price(d, !land ? (road ? "transport.bridge.causeway.cost" : main ? "transport.main_road.bridge_cost" : "transport.rail.bridge_cost")
                : main ? "transport.main_road.cost" : rail ? "transport.rail.cost" : "transport.road.cost");
        }

        internal static int Price(GameData d, string key) => d == null ? 0 : d.Int(key);

        public string Describe() { return "line " + Kind + " " + X0 + "," + Y0 + " " + X1 + "," + Y1; }
    }

    /// <summary>A straight main road (avenue): a line of TileKind.MainRoad, which upgrades streets it runs along.</summary>
    public sealed class MainRoadCommand : ICommand, ILine
    {
        public int X0, Y0, X1, Y1;

        public MainRoadCommand(int x0, int y0, int x1, int y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }

        private LineCommand Line => new LineCommand(X0, Y0, X1, Y1, TileKind.MainRoad);

        public bool Apply(City c) => Line.Apply(c);
        public long CostOn(CityMap m, GameData d, out int made, out Grading.LinePlan lp) => Line.CostOn(m, d, out made, out lp);
        public void LayOn(CityMap m, Grading.LinePlan lp) => Line.LayOn(m, lp);
        public string Describe() { return "mainroad " + X0 + "," + Y0 + " " + X1 + "," + Y1; }
    }

    /// <summary>
    /// A motorway in 2x2 blocks from one block to another along the longer axis, each block priced
    /// transport.highway.cost (transport.highway.bridge_cost over water). Every block must be free,
    /// buildable land or open water between two ends on land, or motorway already.
    /// </summary>
    public sealed class HighwayCommand : ICommand
    {
        public int X0, Y0, X1, Y1;

        public HighwayCommand(int x0, int y0, int x1, int y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }

        public bool Apply(City c)
        {
            CityMap m = c.Map;
            if (!c.Inventions.Available(Invention.Highways, c.Year)) return false;
            int lx = Math.Min(X0, X1), ly = Math.Min(Y0, Y1), hx = Math.Max(X0, X1), hy = Math.Max(Y0, Y1);
            bool alongX = hx - lx >= hy - ly;
            int blocks = (alongX ? hx - lx : hy - ly) / 2 + 1;
            bool abutted = LineCommand.OnLand(m, lx, ly) && LineCommand.OnLand(m, alongX ? lx + 2 * (blocks - 1) : lx, alongX ? ly : ly + 2 * (blocks - 1));
            long cost = 0;
            for (int b = 0; b < blocks; b++)
            {
                int state = Block(m, alongX ? lx + 2 * b : lx, alongX ? ly : ly + 2 * b, abutted, false);
                if (state < 0) return false;
                cost += state == 0 ? 0 : c.Data.Int(state == 2 ? "transport.highway.bridge_cost" : "transport.highway.cost");
            }
            if (cost <= 0 || !c.Spend(cost)) return false;
            for (int b = 0; b < blocks; b++) Block(m, alongX ? lx + 2 * b : lx, alongX ? ly : ly + 2 * b, abutted, true);
            if (c.Pace.RoadsConduct) c.PowerChanged();
            return true;
        }

        /// <summary>A block's state: -1 refused, 0 motorway already, 1 on land, 2 a bridge; laid when <paramref name="lay"/>.</summary>
        private static int Block(CityMap m, int bx, int by, bool abutted, bool lay)
        {
            int have = 0, water = 0;
            for (int dy = 0; dy < 2; dy++)
                for (int dx = 0; dx < 2; dx++)
                {
                    int x = bx + dx, y = by + dy;
                    if (!m.InBounds(x, y)) return -1;
                    int i = m.Index(x, y);
                    bool land = m.IsLand(x, y);
                    if (m.Kind[i] == TileKind.Highway) have++;
                    else if (land ? !m.IsClearable(i) || !m.Buildable(x, y) : m.Kind[i] != TileKind.Empty || !abutted) return -1;
                    else if (!land) water++;
                    if (lay && m.Kind[i] != TileKind.Highway) m.SetSingle(x, y, TileKind.Highway, land ? NetworkVariant.Plain : NetworkVariant.Bridge);
                }
            // A block half on a motorway already would split it.
            if (have > 0 && have < 4) return -1;
            return have == 4 ? 0 : water > 0 ? 2 : 1;
        }

        public string Describe() { return "highway " + X0 + "," + Y0 + " " + X1 + "," + Y1; }
    }

    /// <summary>A slip road tile beside a motorway, on free buildable land or the end of a street, for transport.onramp.cost.</summary>
    public sealed class OnRampCommand : ICommand
    {
        public int X, Y;

        public OnRampCommand(int x, int y) { X = x; Y = y; }

        public bool Apply(City c)
        {
            CityMap m = c.Map;
            if (!c.Inventions.Available(Invention.Highways, c.Year) || !LineCommand.OnLand(m, X, Y) || !m.Buildable(X, Y)) return false;
            int i = m.Index(X, Y);
            if (!m.IsClearable(i) && m.Kind[i] != TileKind.Road) return false;
            bool beside = false;
            for (int d = 0; d < 4; d++)
            {
                int x = X + (d == 1 ? 1 : d == 3 ? -1 : 0), y = Y + (d == 2 ? 1 : d == 0 ? -1 : 0);
                beside |= m.InBounds(x, y) && m.Kind[m.Index(x, y)] == TileKind.Highway;
            }
            if (!beside || !c.Spend(c.Data.Int("transport.onramp.cost"))) return false;
            bool wired = (m.Flags[i] & TileFlags.Conducts) != 0;
            m.SetSingle(X, Y, TileKind.OnRamp);
            if (wired) m.Flags[i] |= TileFlags.Conducts;
            if (c.Pace.RoadsConduct) c.PowerChanged();
            return true;
        }

        public string Describe() { return "onramp " + X + "," + Y; }
    }

    /// <summary>
    /// Joins a road, rail or motorway tile on the map's edge to the neighbour beyond it, at the price
    /// the neighbour offers (TileFlags.Connection); refused on a cut link.
    /// </summary>
    public sealed class ConnectionCommand : ICommand
    {
        public int X, Y;

        public ConnectionCommand(int x, int y) { X = x; Y = y; }

        public bool Apply(City c)
        {
            CityMap m = c.Map;
            if (!m.InBounds(X, Y) || !m.IsEdge(X, Y)) return false;
            int i = m.Index(X, Y);
            TileKind k = m.Kind[i];
            if (m.IsConnection(i) || !m.IsRoadLike(i) && k != TileKind.Rail && k != TileKind.Highway) return false;
            ConnectionOffer offer = c.Neighbours.GetConnectionOffer(c.Transport.EdgeOf(i),
                k == TileKind.Highway ? ConnectionType.Highway : k == TileKind.Rail ? ConnectionType.Rail : ConnectionType.Road);
            if (!offer.Allowed || !c.Spend(offer.Cost)) return false;
            m.Flags[i] |= TileFlags.Connection;
            m.Edits++;
            return true;
        }

        public string Describe() { return "connection " + X + "," + Y; }
    }
}
