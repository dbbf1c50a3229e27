using System;
using System.Collections.Generic;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// <summary>
    /// A straight water pipe underground, along the longer axis, at water.pipe.cost a tile; over a
    /// subway it makes a pipe-subway crossing. Tiles already piped cost nothing; a subway station is
    /// in the way.
    /// </summary>
    public sealed class PipeCommand : ICommand, ILine
    {
        public int X0, Y0, X1, Y1;

        public PipeCommand(int x0, int y0, int x1, int y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }

        public bool Apply(City c) => LayUnder(c, this);
        public long CostOn(CityMap m, GameData d, out int made, out Grading.LinePlan lp) => Plan(m, d, X0, Y0, X1, Y1, true, out made, out lp);
        public void LayOn(CityMap m, Grading.LinePlan lp) => Lay(m, lp, true);
        public string Describe() { return "pipe " + X0 + "," + Y0 + " " + X1 + "," + Y1; }

        internal static bool LayUnder(City c, ILine line)
        {
            long cost = line.CostOn(c.Map, c.Data, out int made, out Grading.LinePlan lp);
            if (made > 0 || cost <= 0 || !c.Spend(cost)) return false;
            line.LayOn(c.Map, lp);
            return true;
        }

        /// <summary>An underground line's plan: no grading, each tile priced or refused.</summary>
        internal static long Plan(CityMap m, GameData d, int x0, int y0, int x1, int y1, bool pipe, out int made, out Grading.LinePlan lp)
        {
            int lx = Math.Min(x0, x1), ly = Math.Min(y0, y1), hx = Math.Max(x0, x1), hy = Math.Max(y0, y1);
            bool alongX = hx - lx >= hy - ly;
            int n = alongX ? hx - lx + 1 : hy - ly + 1;
            lp = new Grading.LinePlan { X0 = lx, Y0 = ly, AlongX = alongX, N = n, Refused = new bool[n] };
            for (int i = 0; i < n; i++)
            {
                int x = alongX ? lx + i : lx, y = alongX ? ly : ly + i;
                Underground to = m.InBounds(x, y) ? Next(m.Under[m.Index(x, y)], pipe) : Underground.SubwayStation;
                if (to == Underground.SubwayStation)
                {
                    lp.Refused[i] = true;
                    lp.Blocked++;
                    lp.Why ??= m.InBounds(x, y) ? Grading.MsgBlocked : Grading.MsgEdge;
                }
                else if (to != m.Under[m.Index(x, y)]) lp.Cost += d.Int(pipe ? "water.pipe.cost" : "transport.subway.cost");
            }
            made = lp.Blocked;
            return lp.Cost;
        }

        internal static void Lay(CityMap m, Grading.LinePlan lp, bool pipe)
        {
            for (int i = 0; i < lp.N; i++)
            {
                if (lp.Refused[i]) continue;
                int t = m.Index(lp.AlongX ? lp.X0 + i : lp.X0, lp.AlongX ? lp.Y0 : lp.Y0 + i);
                m.Under[t] = Next(m.Under[t], pipe);
            }
        }

        /// <summary>What a tile holds underground once a pipe (or subway) is laid through it; SubwayStation where it cannot pass.</summary>
        private static Underground Next(Underground u, bool pipe)
        {
            if (u == Underground.SubwayStation) return u;
            if (u == Underground.None) return pipe ? Underground.Pipe : Underground.Subway;
            return u == (pipe ? Underground.Subway : Underground.Pipe) ? Underground.PipeSubwayCrossing : u;
        }
    }

    /// <summary>A straight subway line underground at transport.subway.cost a tile; under a pipe it makes a crossing.</summary>
    public sealed class SubwayCommand : ICommand, ILine
    {
        public int X0, Y0, X1, Y1;

        public SubwayCommand(int x0, int y0, int x1, int y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }

        public bool Apply(City c) => c.Inventions.Available(Invention.Subways, c.Year) && PipeCommand.LayUnder(c, this);
        public long CostOn(CityMap m, GameData d, out int made, out Grading.LinePlan lp) => PipeCommand.Plan(m, d, X0, Y0, X1, Y1, false, out made, out lp);
        public void LayOn(CityMap m, Grading.LinePlan lp) => PipeCommand.Lay(m, lp, false);
        public string Describe() { return "subway " + X0 + "," + Y0 + " " + X1 + "," + Y1; }
    }

    /// <summary>
    /// A path of straight segments through the given corners (x0, y0, x1, y1, ...) for one network,
    /// priced as one: every stretch that can be laid is laid, and what cannot is left as a gap.
    /// <see cref="Cells"/> tells how each tile of each segment came out.
    /// </summary>
    public sealed class PathCommand : ICommand
    {
        public PathKind Kind;
        public readonly int[] Points;
        public readonly List<PathCell> Cells = new List<PathCell>();

        public PathCommand(PathKind kind, params int[] points) { Kind = kind; Points = points; }

        public bool Apply(City c)
        {
            // The whole path is priced on a copy of the land first, so nothing is laid unless it can all be paid.
            long cost = Run(c.Map.PlanningCopy(), c.Data, null);
            if (cost <= 0 || !c.Spend(cost)) return false;
            Cells.Clear();
            Run(c.Map, c.Data, Cells);
            if (Kind == PathKind.PowerLine || c.Pace.RoadsConduct && (Kind == PathKind.Road || Kind == PathKind.MainRoad)) c.PowerChanged();
            return true;
        }

        private long Run(CityMap m, GameData d, List<PathCell> cells)
        {
            long total = 0;
            for (int p = 0; p + 3 < Points.Length; p += 2)
            {
                ILine seg = Segment(Points[p], Points[p + 1], Points[p + 2], Points[p + 3]);
                long cost = seg.CostOn(m, d, out int made, out Grading.LinePlan lp);
                int n = lp.N;
                var before = new TileKind[n];
                var under = new Underground[n];
                var flags = new TileFlags[n];
                for (int i = 0; i < n; i++)
                    if (InLine(m, lp, i, out int t)) { before[i] = m.Kind[t]; under[i] = m.Under[t]; flags[i] = m.Flags[t]; }
                var gap = (bool[])lp.Refused.Clone();
                if (made == 0) { seg.LayOn(m, lp); total += cost; }
                else
                    // The stretches that pass are laid one by one; the others are gaps.
                    foreach (int[] r in lp.Runs())
                    {
                        ILine part = Segment(r[0], r[1], r[2], r[3]);
                        long pc = part.CostOn(m, d, out int pm, out Grading.LinePlan pl);
                        if (pm == 0) { part.LayOn(m, pl); total += pc; }
                        else for (int i = lp.AlongX ? r[0] - lp.X0 : r[1] - lp.Y0; i <= (lp.AlongX ? r[2] - lp.X0 : r[3] - lp.Y0); i++) gap[i] = true;
                    }
                if (cells == null) continue;
                for (int i = 0; i < n; i++)
                {
                    bool changed = InLine(m, lp, i, out int t) && (m.Kind[t] != before[i] || m.Under[t] != under[i] || m.Flags[t] != flags[i]);
                    cells.Add(changed ? PathCell.Laid : gap[i] ? PathCell.Gap : PathCell.Kept);
                }
            }
            return total;
        }

        private static bool InLine(CityMap m, Grading.LinePlan lp, int i, out int t)
        {
            int x = lp.AlongX ? lp.X0 + i : lp.X0, y = lp.AlongX ? lp.Y0 : lp.Y0 + i;
            t = m.InBounds(x, y) ? m.Index(x, y) : -1;
            return t >= 0;
        }

        private ILine Segment(int x0, int y0, int x1, int y1)
        {
            switch (Kind)
            {
                case PathKind.MainRoad: return new MainRoadCommand(x0, y0, x1, y1);
                case PathKind.Rail: return new LineCommand(x0, y0, x1, y1, TileKind.Rail);
                case PathKind.PowerLine: return new LineCommand(x0, y0, x1, y1, TileKind.PowerLine);
                case PathKind.Pipe: return new PipeCommand(x0, y0, x1, y1);
                case PathKind.Subway: return new SubwayCommand(x0, y0, x1, y1);
                default: return new LineCommand(x0, y0, x1, y1, TileKind.Road);
            }
        }

        public string Describe() { return "path " + Kind + " " + string.Join(" ", Points); }
    }
}
