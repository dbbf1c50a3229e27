using System;
using System.Collections.Generic;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities {

/// <summary>
/// The "zonestreets" tool: mark a rectangle, get a grid of street lines laid across it at the chosen block period, the
/// blocks between the lines zoned, and optionally a pipe under every new street. The whole action is priced as one quote
/// — streets, zoning and pipes — on a copy of the land, and performed only if the city can pay it all.
///
/// The grid's phase is taken from a road that already runs across the band next to the drag's anchor edge, if there is
/// one; otherwise it is laid from the anchor edge itself. With <see cref="CloseEdge"/> the grid's outer edges get lines too.
/// </summary>
public sealed class ZoneStreetsCommand : ICommand {
    public int X0, Y0, X1, Y1;
    public ZoneCode Zone;
    /// <summary>
    /// Plan refuses a preset below 1, so the period is at least 2.
    /// </summary>
    public int Preset; // the block period is Preset + 1
    public bool CloseEdge;
    public bool Pipes;
    public bool MainRoad;
    /// <summary>
    /// True when the drag began at the larger coordinate; that edge becomes the grid's anchor.
    /// </summary>
    public bool StartEast, StartSouth;

    /// <param name="x0">Where the drag began, one corner of the rectangle; it decides the grid's anchor edges.</param>
    /// <param name="preset">The block preset; the block period is <paramref name="preset"/> + 1.</param>
    /// <param name="closeEdge">Put a line on every edge of the grid.</param>
    /// <param name="pipes">Lay a pipe under every street the grid laid.</param>
    /// <param name="mainRoad">Lay main roads instead of streets.</param>
    public ZoneStreetsCommand(int x0, int y0, int x1, int y1, ZoneCode zone, int preset, bool closeEdge, bool pipes, bool mainRoad) {
        // These must be read before the corners are sorted below.
        StartEast = x0 > x1; StartSouth = y0 > y1;
        X0 = Math.Min(x0, x1); X1 = Math.Max(x0, x1); Y0 = Math.Min(y0, y1); Y1 = Math.Max(y0, y1);
        Zone = zone; Preset = preset; CloseEdge = closeEdge; Pipes = pipes; MainRoad = mainRoad;
    }

    /// <summary>The default block preset.</summary>
    public static int DefaultPreset(GameData d) => d.Int("zone_streets.default_preset");

    /// <summary>Whether the grid's edges are closed by default.</summary>
    public static bool DefaultCloseEdge(GameData d) => d.Bool("zone_streets.close_edge");

    /// <summary>Whether pipes are laid by default.</summary>
    public static bool DefaultPipes(GameData d) => d.Bool("zone_streets.lay_pipes");

    /// <summary>The block presets on offer.</summary>
    public static int[] Presets(GameData d) => d.IntArray("zone_streets.presets");

    /// <summary>The one place a zonestreets command is defaulted: the client calls this and never duplicates these numbers.</summary>
    public static ZoneStreetsCommand FromData(GameData d, int x0, int y0, int x1, int y1, ZoneCode zone, int preset, bool closeEdge, bool pipes) =>
        new(x0, y0, x1, y1, zone, preset, closeEdge, pipes, d.Int("zone_streets.street_class") == 1);

    // Quote the whole action, pay it in one spend, then lay it on the live map.
    public bool Apply(City c) {
        var p = Plan(c);
        // The quote runs on a scratch copy, and nothing is spent unless the whole of it passes.
        if (!p.Ok || p.NothingToDo || !c.Spend(p.Total)) return false;

        // A fresh plan, so the live laying fills its own counts rather than reusing the quote's.
        Run(c, c.Map, new ZoneStreetsPlan { X0 = X0, Y0 = Y0, X1 = X1, Y1 = Y1 });
        return true;
    }

    /// <summary>
    /// The whole action's quote and its outcome grid: the streets, the zoning and the pipes, laid onto a copy of the land
    /// and judged against that copy.
    /// </summary>
    public ZoneStreetsPlan Plan(City c) { CityMap? scratch = null; return Plan(c, ref scratch); }

    public ZoneStreetsPlan Plan(City c, ref CityMap? scratch) {
        var plan = new ZoneStreetsPlan { X0 = X0, Y0 = Y0, X1 = X1, Y1 = Y1, DragX0 = X0, DragY0 = Y0, DragX1 = X1, DragY1 = Y1 };
        CityMap m = c.Map;
        if (Preset < 1 || X0 < 0 || Y0 < 0 || X1 >= m.Size || Y1 >= m.Size) { plan.Why = "Cannot lay streets there."; return plan; }

        // These zones are never laid out as a street grid.
        if (Zone is ZoneCode.Airport or ZoneCode.Seaport or ZoneCode.Military) { plan.Why = "Cannot lay streets there."; return plan; }

        // Lay the plan on a copy of the land so the quote never changes the live map. The caller's buffer travels in ref
        // and is refreshed from the live map each call.
        scratch = m.PlanningCopy(scratch);
        Run(c, scratch, plan);
        return plan;
    }

    /// <summary>
    /// The anchor flags put the corner where the drag began back in first place.
    /// </summary>
    public string Describe() =>
        $"zonestreets {Zone} {(StartEast ? X1 : X0)},{(StartSouth ? Y1 : Y0)} {(StartEast ? X0 : X1)},{(StartSouth ? Y0 : Y1)} block {Preset}{(CloseEdge ? " closed" : " open")}{(Pipes ? " pipes" : "")}{(MainRoad ? " mainroad" : "")}";

    /// <summary>
    /// Always 0..p-1 even for negative a, which the outside sweep line a0 - 1 can give. Example:
    /// Mod(-1, 4) = 3.
    /// </summary>
    private static int Mod(int a, int p) { int r = a % p; return r < 0 ? r + p : r; }

    /// <summary>
    /// One axis of the grid: which positions of a0..a1 carry a line, the laid bounds <paramref name="s0"/>..<paramref name="s1"/>,
    /// the number of whole blocks, the tile phase of the lines (x mod period), and whether that phase came from an existing road.
    /// </summary>
    internal static void LayoutAxis(CityMap m, int a0, int a1, int b0, int b1, bool vertical, bool anchorLow, int period,
        bool close, out int s0, out int s1, out bool[] line, out int blocks, out int phase, out bool fromRoad) {
        int n = a1 - a0 + 1, rem = period - 1;
        line = new bool[n];
        // Look for a road already running across the band, sweeping from one line outside the anchor edge inward.
        fromRoad = false;
        int anchor = 0; bool found = false;
        // A road must run two tiles in a row across the band, or one if the band is one tile wide.
        int span = Math.Min(2, b1 - b0 + 1);
        var pass = new List<int>(); pass.Add(anchorLow ? a0 - 1 : a1 + 1);
        if (anchorLow) { for (int x = a0; x <= a1; x++) pass.Add(x); }
        else { for (int x = a1; x >= a0; x--) pass.Add(x); }
        foreach (int x in pass) {
            int run = 0;
            for (int y = b0; y <= b1 && !found; y++) {
                int tx = vertical ? x : y, ty = vertical ? y : x;
                // The first sweep line lies outside the rectangle and may be off the map.
                if (m.InBounds(tx, ty) && m.IsRoadLike(m.Index(tx, ty))) { if (++run >= span) { found = true; anchor = x; } }
                else run = 0;
            }
            if (found) break;
        }
        int shave = 0;
        blocks = 0;
        if (found) {
            int r = Mod(anchor, period);
            int clip = close ? (anchorLow ? Mod(r - a0, period) : Mod(a1 - r, period)) : (anchorLow ? Mod(r + 1 - a0, period) : Mod(a1 - (r - 1), period));
            // A closed grid needs blocks × period + 1 tiles and an open one blocks × period − 1.
            // Example: 10 tiles at period 4 gives 2 blocks either way.
            int span2 = n - clip; blocks = close ? (span2 - 1) / period : (span2 + 1) / period;
            // If the road's phase leaves no whole block, the grid falls back to the anchor edge.
            if (span2 > 0 && blocks >= 1) { fromRoad = true; shave = clip; } else { blocks = 0; }
        }
        if (!fromRoad) {
            int whole = n; blocks = close ? (whole - 1) / period : (whole + 1) / period;
            if (blocks < 1) blocks = 0;
        }
        if (blocks == 0) {
            s0 = a0; s1 = a1; phase = Mod(a0, period);
            // Fewer than three tiles can't hold two edge lines with anything between them.
            if (close && n >= 3) { line[0] = true; line[n - 1] = true; } // no whole block: just the two edge lines
            return;
        }
        int span3 = close ? blocks * period + 1 : blocks * period - 1;
        if (anchorLow) { s0 = a0 + shave; s1 = s0 + span3 - 1; } else { s1 = a1 - shave; s0 = s1 - span3 + 1; }
        if (close) { for (int i = 0; i <= blocks; i++) line[s0 + i * period - a0] = true; }
        else { for (int i = 1; i < blocks; i++) line[s0 + i * period - 1 - a0] = true; }
        // Either way this is the phase of the lines themselves, not of the grid's first tile.
        phase = Mod(close ? s0 : s0 + rem, period);
    }

    private void Run(City c, CityMap m, ZoneStreetsPlan plan) {
        GameData d = c.Data;
        int period = Preset + 1;
        // Vertical lines are placed along x, anchored east when the drag began east.
        LayoutAxis(m, X0, X1, Y0, Y1, vertical: true, anchorLow: !StartEast, period, CloseEdge, out int s0, out int s1, out bool[] vline, out int bx, out plan.PhaseX, out plan.PhaseXFromRoad);
        LayoutAxis(m, Y0, Y1, X0, X1, vertical: false, anchorLow: !StartSouth, period, CloseEdge, out int t0, out int t1, out bool[] hline, out int by, out plan.PhaseY, out plan.PhaseYFromRoad);
        plan.DragX0 = X0; plan.DragY0 = Y0; plan.DragX1 = X1; plan.DragY1 = Y1;
        plan.X0 = s0; plan.X1 = s1; plan.Y0 = t0; plan.Y1 = t1; plan.BlocksX = bx; plan.BlocksY = by;
        int gx0 = s0, gy0 = t0, gw = s1 - s0 + 1, gh = t1 - t0 + 1;
        plan.Preset = Preset; plan.Period = period;
        plan.Cells = new BlockCell[gw * gh];

        // Which of the grid's columns and rows carry a line.
        var lx = new bool[gw]; for (int i = 0; i < gw; i++) lx[i] = vline[s0 - X0 + i];
        var ly = new bool[gh]; for (int i = 0; i < gh; i++) ly[i] = hline[t0 - Y0 + i];

        // Which tiles already carried a road before anything was laid.
        bool[] came = new bool[gw * gh];
        for (int i = 0; i < gh; i++)
            for (int j = 0; j < gw; j++) came[i * gw + j] = m.IsRoadLike(m.Index(gx0 + j, gy0 + i));

        // The horizontal lines first, then the vertical ones.
        string? why = null;
        // One why is shared by every line, so it keeps the first refusal of the whole grid.
        for (int i = 0; i < gh; i++) if (ly[i]) plan.StreetCost += LayLine(m, d, MainRoad, gx0, gy0 + i, s1, gy0 + i, ref why);
        for (int j = 0; j < gw; j++) if (lx[j]) plan.StreetCost += LayLine(m, d, MainRoad, gx0 + j, gy0, gx0 + j, t1, ref why);
        // Judge each line tile: laid, kept from before, or a gap the road could not cross.
        for (int i = 0; i < gh; i++)
            for (int j = 0; j < gw; j++) {
                if (!ly[i] && !lx[j]) continue;
                int k = i * gw + j, x = gx0 + j, y = gy0 + i, tn = m.Index(x, y);
                if (!m.IsRoadLike(tn)) {
                    plan.Cells[k] = BlockCell.Gap; plan.Gaps++;
                    // Only the first gap's reason is kept; water tiles always get the fixed
                    // message.
                    plan.GapWhy ??= m.IsLand(x, y) ? why ?? "Something is in the way." : "Can't build on water.";
                    continue;
                }
                if (came[k]) { plan.Cells[k] = BlockCell.StreetKept; plan.KeptStreetTiles++; }
                else { plan.Cells[k] = BlockCell.Street; plan.StreetTiles++; }
            }

        // The blocks between the lines, each zoned by one ZoneCommand.
        if (Zone != ZoneCode.Free) {
            // The runs between lines are the blocks.
            var xGroups = Intervals(lx); var yGroups = Intervals(ly);
            foreach (var gxw in xGroups)
                foreach (var gy in yGroups) {
                    // x..y is the block's column range and t..v its row range.
                    int x = gx0 + gxw[0], y = gx0 + gxw[1], t = gy0 + gy[0], v = gy0 + gy[1];
                    var cmd = new ZoneCommand(x, t, y, v, Zone);
                    long cost = cmd.CostOn(c, m);
                    // A negative cost refuses the whole action.
                    if (cost < 0) { plan.Why = "Cannot zone there."; plan.Ok = false; return; }
                    for (int i = t; i <= v; i++)
                        for (int j = x; j <= y; j++) {
                            // Read before ZoneOn, so tiles this block zones itself are not
                            // reported as kept.
                            var refused = ZoneCommand.Refusal(m, j, i);
                            int k = (i - gy0) * gw + (j - gx0);
                            if (refused == ZoneRefusal.None) { plan.Cells[k] = BlockCell.Zone; plan.ZoneTiles++; }
                            else if (refused == ZoneRefusal.Steep) { plan.Cells[k] = BlockCell.ZoneSteep; plan.SteepTiles++; }
                            else plan.Cells[k] = BlockCell.ZoneKept; // a tile that already carried a zone
                        }
                    plan.ZoneCost += cost; cmd.ZoneOn(c, m);
                }
        }

        // A pipe under every newly laid street: plain where the ground has nothing, a crossing where a subway already lies.
        if (Pipes) {
            int pipe = d.Int("water.pipe.cost");
            for (int i = 0; i < gh; i++)
                for (int j = 0; j < gw; j++) {
                    // Only newly laid streets get pipes; other underground contents are left alone
                    // and not charged.
                    if (plan.Cells[i * gw + j] != BlockCell.Street) continue;
                    int x = gx0 + j, y = gy0 + i, cell = m.Index(x, y);
                    var u = m.Under[cell];
                    if (u == Underground.Nothing) { m.Under[cell] = Underground.Pipe; plan.PipeCost += pipe; plan.PipeTiles++; }
                    else if (u == Underground.Subway) { m.Under[cell] = Underground.PipeSubwayCrossing; plan.PipeCost += pipe; plan.PipeTiles++; }
                }
        }
        plan.Ok = true;
    }

    private static List<int[]> Intervals(bool[] line) {
        var r = new List<int[]>(); int start = -1;
        // Running one past the end closes a trailing run. Example: T,F,F,T,F gives [1,2] and
        // [4,4].
        for (int i = 0; i <= line.Length; i++) {
            bool interior = i < line.Length && !line[i];
            if (interior && start < 0) start = i;
            if (!interior && start >= 0) { r.Add(new[] { start, i - 1 }); start = -1; }
        }
        return r;
    }

    /// <summary>One of the grid's lines, laid stretch by stretch over the land it crosses.</summary>
    private static long LayLine(CityMap m, GameData d, bool main, int ax, int ay, int bx, int by, ref string? why) {
        long total = 0; int moved = 0;
        // A single-tile line counts as across.
        bool across = ay == by;
        int len = across ? bx - ax + 1 : by - ay + 1;
        int start = -1;
        // Non-land tiles split the line into stretches and are never laid.
        for (int i = 0; i <= len; i++) {
            int x = across ? ax + i : ax, y = across ? ay : ay + i;
            bool land = i < len && m.IsLand(x, y);
            if (land && start < 0) start = i;
            if (!land && start >= 0) {
                int end = i - 1;
                total += LayStretch(m, d, TileKind.Road, main, across ? ax + start : ax, across ? ay : ay + start, across ? ax + end : ax, across ? ay : ay + end, ref why, ref moved);
                start = -1;
            }
        }
        return total;
    }

    /// <summary>
    /// One stretch of a line's land: laid whole if it passes, else leg by leg as the line's plan splits it, and a leg that
    /// still will not take whole tile by tile. Returns the cost laid; <paramref name="why"/> keeps the first refusal's reason.
    /// </summary>
    internal static long LayStretch(CityMap m, GameData d, TileKind kind, bool main, int x0, int y0, int x1, int y1, ref string? why, ref int moved) {
        if (TryRun(m, d, kind, main, x0, y0, x1, y1, out long cost, ref why, ref moved)) return cost;

        long total = 0;
        // Fallback refusals go to a local, so why keeps only the whole stretch's reason.
        string? sub = null;
        Grading.LinePlan lp; int mt;
        if (main) new MainRoadCommand(x0, y0, x1, y1).CostOn(m, d, out mt, out lp);
        else new LineCommand(x0, y0, x1, y1, kind).CostOn(m, d, out mt, out lp);
        foreach (var leg in lp.Runs()) {
            if (TryRun(m, d, kind, main, leg[0], leg[1], leg[2], leg[3], out long legCost, ref sub, ref moved)) { total += legCost; continue; }
            // The leg would not take whole: try every tile of it alone.
            for (int y = leg[1]; y <= leg[3]; y++)
                for (int x = leg[0]; x <= leg[2]; x++)
                    if (TryRun(m, d, kind, main, x, y, x, y, out long tileCost, ref sub, ref moved)) total += tileCost;
        }
        return total;
    }

    /// <summary>One command over the stretch as it stands, laid only if the whole of it passes.</summary>
    private static bool TryRun(CityMap m, GameData d, TileKind kind, bool main, int x0, int y0, int x1, int y1, out long cost, ref string? why, ref int moved) {
        int made;
        Grading.LinePlan lp;
        if (main) {
            var cmd = new MainRoadCommand(x0, y0, x1, y1);
            cost = cmd.CostOn(m, d, out made, out lp);
            // made == 0 is the pass condition; only then is the map changed.
            if (made == 0) cmd.LayOn(m, lp);
        } else {
            var cmd = new LineCommand(x0, y0, x1, y1, kind);
            cost = cmd.CostOn(m, d, out made, out lp);
            if (made == 0) cmd.LayOn(m, lp);
        }
        if (made == 0) {
            if (lp is { Strip: { } s }) for (int i = 0; i < s.Moved.Length; i++) if (s.Moved[i] > 0) moved++;
            return true;
        }
        why ??= lp.Why;
        // A refused run costs nothing.
        cost = 0;
        return false;
    }
}

}
