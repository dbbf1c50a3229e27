using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>
    /// The lane and flow model of one 2×2 motorway block, keyed like <see cref="MotorwayShape"/> by
    /// its arm mask (N=1 E=2 S=4 W=8) and its ramp contacts (bit side*2+idx, the tiles of
    /// MotorwayShape.ContactTile that are slip roads). Traffic keeps left: heading d runs on the
    /// carriageway on the left of its heading, <see cref="BL"/>[d], lane 0 outermost.
    ///
    /// The block is laid out as routes, each one lane's polyline in the block's frame (-1..1 about
    /// the centre, y south) from where it comes in to where it leaves or ends: straight through on
    /// straights, round the pivot on bends, straight on or turning in junctions (lane 0 may turn
    /// left, the last lane right, the others go on unless there is no straight on), capped at a
    /// dead end, and onto or off a slip road where a contact meets lane 0 of the carriageway along
    /// its side (or the carriageway's end when the contact caps it). Routes are cut at the cell
    /// boundaries into pieces keyed by (cell, heading in, heading out, lane, from a ramp, to a
    /// ramp); the cars ask for these pieces tile by tile.
    /// </summary>
    public sealed class MotorwayNet
    {
        /// <summary>Block-space heading of direction d (0 N, 1 E, 2 S, 3 W; y runs south).</summary>
        public static readonly Vector2[] BH = { new Vector2(0, -1), new Vector2(1, 0), new Vector2(0, 1), new Vector2(-1, 0) };
        /// <summary>The side of the block the carriageway for heading d lies on: the left of d.</summary>
        public static readonly Vector2[] BL = { new Vector2(-1, 0), new Vector2(0, -1), new Vector2(1, 0), new Vector2(0, 1) };

        public int Mask;
        public bool Junction;
        public bool Bend;
        public int Contacts;

        private readonly Dictionary<int, Vector2[]> _pieces = new Dictionary<int, Vector2[]>();
        private readonly List<Route> _routes = new List<Route>();
        private readonly List<string> _faults = new List<string>();
        private int _lanes, _joins, _leaves;

        private static readonly Dictionary<int, MotorwayNet> s_cache = new Dictionary<int, MotorwayNet>();

        private sealed class Route
        {
            public List<Vector2> P;
            public int Din, Dout, Lane, Source = -1;
            public bool InRamp, OutRamp, Main;
            // cell * 4 + heading in, per piece, for the flow spread.
            public readonly List<int> Cells = new List<int>();
        }

        /// <summary>The shared net for a block's arms and contacts, built on first use.</summary>
        public static MotorwayNet Get(int blockMask, int blockContacts)
        {
            blockMask &= 15; blockContacts &= 255;
            int key = blockMask | (blockContacts << 4);
            if (!s_cache.TryGetValue(key, out var net))
            {
                net = new MotorwayNet { Mask = blockMask, Contacts = blockContacts };
                net.Build();
                s_cache[key] = net;
            }
            return net;
        }

        public static void ClearCache() { s_cache.Clear(); }

        /// <summary>Self-check of every cached net: pieces that lead nowhere, lanes of an arm with no
        /// way in, cuts through a cell corner and one piece key with two shapes.</summary>
        public static string Audit()
        {
            int pieces = 0, routes = 0, joins = 0, leaves = 0, faults = 0;
            var list = new StringBuilder();
            foreach (var net in s_cache.Values)
            {
                pieces += net._pieces.Count; routes += net._routes.Count; joins += net._joins; leaves += net._leaves;
                faults += net._faults.Count;
                foreach (var f in net._faults) list.Append("\nMWNET fault: mask ").Append(net.Mask).Append(" contacts ").Append(net.Contacts).Append(": ").Append(f);
            }
            return "MWNET: " + s_cache.Count + " block shapes, " + routes + " lane routes, " + pieces + " lane pieces, " + joins +
                   " joins from slip roads, " + leaves + " leaves to slip roads; faults " + faults + list;
        }

        /// <summary>Cell c (y * 2 + x within the block) lies on side d.</summary>
        public static bool FaceTile(int cell, int side)
        {
            switch (side & 3)
            {
                case 0: return cell < 2;
                case 1: return (cell & 1) == 1;
                case 2: return cell >= 2;
                default: return (cell & 1) == 0;
            }
        }

        public bool Has(int side) { return (Mask & (1 << (side & 3))) != 0; }

        public bool Allowed(int cell, int din, int dout, int lane, bool fromRamp, bool toRamp)
        {
            return _pieces.ContainsKey(Key(cell, din, dout, lane, fromRamp, toRamp));
        }

        /// <summary>The lane's path through the cell, whatever its ramp ends; null when there is none.</summary>
        public Vector2[] Get(int cell, int din, int dout, int lane)
        {
            for (int f = 0; f < 4; f++)
                if (_pieces.TryGetValue(Key(cell, din, dout, lane, (f & 1) != 0, (f & 2) != 0), out var p)) return p;
            return null;
        }

        /// <summary>The lanes (bit per lane) that have a piece for a car entering the cell heading din.</summary>
        public int LanesAt(int cell, int din, bool fromRamp)
        {
            int m = 0;
            for (int l = 0; l < 3; l++)
                for (int d = 0; d < 4; d++)
                    if (_pieces.ContainsKey(Key(cell, din, d, l, fromRamp, false)) || _pieces.ContainsKey(Key(cell, din, d, l, fromRamp, true))) m |= 1 << l;
            return m;
        }

        /// <summary>The piece's points, offsets from the block centre with y running south; null when the
        /// move is not part of the net.</summary>
        public Vector2[] PathFor(int cell, int din, int dout, int lane, bool inRamp, bool outRamp)
        {
            return _pieces.TryGetValue(Key(cell, din, dout, lane, inRamp, outRamp), out var p) ? p : null;
        }

        public bool CanEnterFromRamp(int cell, int din)
        {
            for (int l = 0; l < 3; l++)
                for (int d = 0; d < 4; d++)
                    if (_pieces.ContainsKey(Key(cell, din, d, l, true, false)) || _pieces.ContainsKey(Key(cell, din, d, l, true, true))) return true;
            return false;
        }

        /// <summary>
        /// Spreads the block's inflows over its cells: in12[0..3] enter from the four sides, in12[4 +
        /// side*2 + idx] from the slip road at that contact. Each inflow is shared evenly by the routes
        /// it feeds, and each route adds its share to every cell it passes, under the heading it enters
        /// that cell with: out16[cell * 4 + heading].
        /// </summary>
        public void CellRates(float[] in12, float[] out16)
        {
            for (int i = 0; i < 16; i++) out16[i] = 0f;
            var count = new int[12];
            foreach (var r in _routes) if (r.Source >= 0) count[r.Source]++;
            foreach (var r in _routes)
            {
                if (r.Source < 0 || in12[r.Source] <= 0f) continue;
                float share = in12[r.Source] / count[r.Source];
                foreach (int c in r.Cells) out16[c] += share;
            }
        }

        // ------------------------------------------------------------------------------------------
        // Building
        // ------------------------------------------------------------------------------------------

        private static int Key(int cell, int din, int dout, int lane, bool inRamp, bool outRamp)
        {
            return ((((cell & 3) * 4 + (din & 3)) * 4 + (dout & 3)) * 4 + (lane & 3)) * 4 + (inRamp ? 1 : 0) + (outRamp ? 2 : 0);
        }

        private static int Opp(int d) { return (d + 2) & 3; }

        private bool Contact(int side) { return ((Contacts >> (side * 2)) & 3) != 0; }

        // Distance of lane l's centre from the block's centre line.
        private float Off(int l) { return MotorwayDims.LaneEdgeInner + (_lanes - l - 0.5f) * MotorwayDims.LaneW; }

        // The contact bit (side*2+idx) whose tile lies beside the given cell on that side; -1 when none.
        private static int ContactBit(int side, int cell)
        {
            for (int w = 0; w < 2; w++)
            {
                MotorwayShape.ContactTile(side, w, out int tx, out int ty);
                if (Mathf.Clamp(ty, 0, 1) * 2 + Mathf.Clamp(tx, 0, 1) == cell) return side * 2 + w;
            }
            return -1;
        }

        private void Build()
        {
            int arms = 0;
            for (int s = 0; s < 4; s++) if (Has(s)) arms++;
            Junction = arms >= 3;
            Bend = arms == 2 && Mask != 5 && Mask != 10;
            _lanes = Mathf.Clamp(MotorwayDims.Lanes, 1, 3);
            if (Bend) BendRoutes();
            else if (Junction) JunctionRoutes();
            else AxisRoutes(arms);
            var used = new HashSet<int>();
            foreach (var r in _routes)
            {
                if (r.InRamp) used.Add(r.Source - 4);
                if (r.OutRamp) used.Add(ContactBit(r.Dout, MotorwayShape.Quad(r.P[r.P.Count - 1] - BH[r.Dout] * 0.01f)));
            }
            for (int b = 0; b < 8; b++)
                if ((Contacts & (1 << b)) != 0 && !used.Contains(b) && !Has(b >> 1)) SideContact(b >> 1, b);
            foreach (var r in _routes) Split(r);
            Check();
        }

        private Route Add(List<Vector2> p, int din, int dout, int lane, int source, bool main)
        {
            var r = new Route { P = p, Din = din, Dout = dout, Lane = lane, Source = source, Main = main };
            _routes.Add(r);
            return r;
        }

        // Points on the circle round c from angle a0 by sweep (radians), at most about 0.06 apart.
        private static void Arc(List<Vector2> to, Vector2 c, float r, float a0, float sweep)
        {
            int n = Mathf.Max(4, Mathf.CeilToInt(Mathf.Abs(sweep) * r / 0.06f));
            for (int i = 0; i <= n; i++)
            {
                float a = a0 + sweep * i / n;
                var p = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                if (to.Count == 0 || (to[to.Count - 1] - p).sqrMagnitude > 1e-12f) to.Add(p);
            }
        }

        private static float Ang(Vector2 v) { return Mathf.Atan2(v.y, v.x); }

        // The quarter turn round c from a to b, the shorter way.
        private static void Turn(List<Vector2> to, Vector2 c, Vector2 a, Vector2 b)
        {
            float a0 = Ang(a - c);
            float sweep = Mathf.DeltaAngle(a0 * Mathf.Rad2Deg, Ang(b - c) * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            Arc(to, c, (a - c).magnitude, a0, sweep);
        }

        private void BendRoutes()
        {
            int bk = 0;
            while (bk < 4 && MotorwayShape.RotMask(3, bk) != Mask) bk++;
            // The N+E bend turned by bk: southbound from N turns left into E round the pivot's inner
            // ring, westbound from E turns right into N round the outer ring.
            int hIn = (2 + bk) & 3, hOut = (3 + bk) & 3;
            var pivot = MotorwayShape.Rot(new Vector2(1f, -1f), bk);
            for (int l = 0; l < _lanes; l++)
            {
                float o = Off(l);
                var inner = new List<Vector2>();
                Turn(inner, pivot, BL[hIn] * o - BH[hIn], BL[(hIn + 3) & 3] * o + BH[(hIn + 3) & 3]);
                Add(inner, hIn, (hIn + 3) & 3, l, Opp(hIn), true);
                var outer = new List<Vector2>();
                Turn(outer, pivot, BL[hOut] * o - BH[hOut], BL[(hOut + 1) & 3] * o + BH[(hOut + 1) & 3]);
                Add(outer, hOut, (hOut + 1) & 3, l, Opp(hOut), true);
            }
        }

        private void JunctionRoutes()
        {
            for (int a = 0; a < 4; a++)
            {
                if (!Has(a)) continue;
                int h = Opp(a);
                bool ahead = Has(h);
                for (int l = 0; l < _lanes; l++)
                {
                    float o = Off(l);
                    var start = BL[h] * o - BH[h];
                    if (ahead) Add(new List<Vector2> { start, BL[h] * o + BH[h] }, h, h, l, a, true);
                    int left = (h + 3) & 3, right = (h + 1) & 3;
                    // Lane 0 may turn left, and with no straight on every lane but the last must.
                    if (Has(left) && (l == 0 || (!ahead && l < _lanes - 1)))
                    {
                        var p = new List<Vector2>();
                        Turn(p, BL[h] - BH[h], start, BL[left] * o + BH[left]);
                        Add(p, h, left, l, a, false);
                    }
                    // The last lane may turn right: on to the centre line, round the block centre
                    // into the crossing carriageway, then out.
                    if (Has(right) && l == _lanes - 1)
                    {
                        var p = new List<Vector2> { start };
                        Turn(p, Vector2.zero, BL[h] * o, BL[right] * o);
                        p.Add(BL[right] * o + BH[right]);
                        Add(p, h, right, l, a, false);
                    }
                }
            }
        }

        // Straights, dead ends and lone blocks: both headings along the axis, each from its edge (an
        // arm or a slip road capping it) or from the cap, to its edge or the cap.
        private void AxisRoutes(int arms)
        {
            int k = arms == 0 || (arms == 1 && (Has(1) || Has(3))) || Mask == 10 ? 1 : 0;
            float cap = MotorwayDims.Rout - 0.1f;
            foreach (int h in k == 0 ? new[] { 0, 2 } : new[] { 1, 3 })
            {
                int sIn = Opp(h), sOut = h;
                bool openIn = Has(sIn) || Contact(sIn), openOut = Has(sOut) || Contact(sOut);
                for (int l = 0; l < _lanes; l++)
                {
                    float o = Off(l);
                    var a = BL[h] * o - BH[h] * (openIn ? 1f : cap);
                    var b = BL[h] * o + BH[h] * (openOut ? 1f : cap);
                    int src = Has(sIn) ? sIn : -1;
                    bool inRamp = false, outRamp = false;
                    if (openIn && !Has(sIn))
                    {
                        int bit = ContactBit(sIn, MotorwayShape.Quad(a + BH[h] * 0.01f));
                        if ((Contacts & (1 << bit)) != 0) { src = 4 + bit; inRamp = true; }
                    }
                    if (openOut && !Has(sOut))
                    {
                        int bit = ContactBit(sOut, MotorwayShape.Quad(b - BH[h] * 0.01f));
                        outRamp = (Contacts & (1 << bit)) != 0;
                    }
                    var r = Add(new List<Vector2> { a, b }, h, h, l, src, true);
                    r.InRamp = inRamp; r.OutRamp = outRamp;
                    if (inRamp) _joins++;
                    if (outRamp) _leaves++;
                }
            }
        }

        /// <summary>
        /// A slip road beside the block on side m: it joins lane 0 of the carriageway running along
        /// that side (the one whose left faces m) in the contact's cell, and lane 0 leaves to it.
        /// </summary>
        private void SideContact(int m, int bit)
        {
            MotorwayShape.ContactTile(m, bit & 1, out int tx, out int ty);
            int cell = Mathf.Clamp(ty, 0, 1) * 2 + Mathf.Clamp(tx, 0, 1);
            // Where the contact tile's centre line meets the block's edge.
            var c = new Vector2(tx - 0.5f, ty - 0.5f) - MotorwayShape.Dir(m) * 0.5f;
            var dirM = MotorwayShape.Dir(m);
            Route best = null; float bestD = float.MaxValue, bestS = 0f;
            foreach (var r in _routes)
            {
                if (!r.Main || r.Lane != 0) continue;
                float s = 0f;
                for (int i = 0; i + 1 < r.P.Count; i++)
                {
                    var a = r.P[i]; var seg = r.P[i + 1] - a; float len = seg.magnitude;
                    if (len < 1e-6f) continue;
                    var u = seg / len;
                    float t = Mathf.Clamp(Vector2.Dot(c - a, u), 0f, len);
                    var q = a + u * t;
                    float dd = (q - c).sqrMagnitude;
                    // The carriageway must run along the side: its left faces m.
                    if (dd < bestD && MotorwayShape.Quad(q) == cell && Vector2.Dot(new Vector2(u.y, -u.x), dirM) > 0.7f)
                    { bestD = dd; best = r; bestS = s + t; }
                    s += len;
                }
            }
            if (best == null) return;
            Span(best.P, cell, bestS, out float s0, out float s1);
            // Join a little way on from the contact, and leave a little way before it, inside the cell.
            float sj = Mathf.Max(Mathf.Min(bestS + 0.45f, s1 - 0.03f), s0 + 0.02f);
            var j = At(best.P, sj, out var tj);
            var join = Curve(c, -dirM, j, tj);
            join.AddRange(From(best.P, sj));
            var r1 = Add(join, Opp(m), best.Dout, 0, 4 + bit, false);
            r1.InRamp = true; r1.OutRamp = best.OutRamp;
            _joins++;
            float sl = Mathf.Min(Mathf.Max(bestS - 0.45f, s0 + 0.03f), s1 - 0.02f);
            var jl = At(best.P, sl, out var tl);
            var leave = Upto(best.P, sl);
            leave.AddRange(Curve(jl, tl, c, dirM));
            var r2 = Add(leave, best.Din, m, 0, best.Source, false);
            r2.InRamp = best.InRamp; r2.OutRamp = true;
            _leaves++;
        }

        // A cubic from a (heading da) to b (heading db), 12 steps.
        private static List<Vector2> Curve(Vector2 a, Vector2 da, Vector2 b, Vector2 db)
        {
            float k1 = Mathf.Max(0.05f, Mathf.Abs(Vector2.Dot(b - a, da)) * 0.55f);
            float k2 = Mathf.Max(0.05f, Mathf.Abs(Vector2.Dot(b - a, db)) * 0.55f);
            Vector2 p1 = a + da * k1, p2 = b - db * k2;
            var l = new List<Vector2>();
            for (int i = 0; i <= 12; i++)
            {
                float t = i / 12f, u = 1f - t;
                l.Add(a * (u * u * u) + p1 * (3f * u * u * t) + p2 * (3f * u * t * t) + b * (t * t * t));
            }
            return l;
        }

        // The run of the polyline inside the cell around arc length s, as arc lengths s0..s1.
        private static void Span(List<Vector2> p, int cell, float s, out float s0, out float s1)
        {
            var cut = Cuts(p);
            s0 = 0f; s1 = 0f;
            float acc = 0f;
            bool inRun = false, done = false;
            for (int i = 0; i + 1 < cut.Count && !done; i++)
            {
                float len = (cut[i + 1] - cut[i]).magnitude;
                bool inCell = MotorwayShape.Quad((cut[i] + cut[i + 1]) * 0.5f) == cell;
                if (inCell && !inRun) { s0 = acc; inRun = true; }
                if (!inCell && inRun) { if (s <= acc + 1e-4f) done = true; else inRun = false; }
                acc += len;
                if (inRun) s1 = acc;
            }
        }

        private static Vector2 At(List<Vector2> p, float s, out Vector2 tangent)
        {
            float acc = 0f;
            tangent = Vector2.zero;
            for (int i = 0; i + 1 < p.Count; i++)
            {
                var seg = p[i + 1] - p[i]; float len = seg.magnitude;
                if (len < 1e-6f) continue;
                tangent = seg / len;
                if (acc + len >= s) return p[i] + tangent * (s - acc);
                acc += len;
            }
            return p[p.Count - 1];
        }

        // The polyline from arc length s on, and up to s.
        private static List<Vector2> From(List<Vector2> p, float s)
        {
            var l = new List<Vector2>();
            float acc = 0f;
            for (int i = 0; i + 1 < p.Count; i++)
            {
                acc += (p[i + 1] - p[i]).magnitude;
                if (acc > s + 1e-5f) l.Add(p[i + 1]);
            }
            return l;
        }

        private static List<Vector2> Upto(List<Vector2> p, float s)
        {
            var l = new List<Vector2> { p[0] };
            float acc = 0f;
            for (int i = 0; i + 1 < p.Count; i++)
            {
                acc += (p[i + 1] - p[i]).magnitude;
                if (acc < s - 1e-5f) l.Add(p[i + 1]);
            }
            return l;
        }

        // The polyline with a point added wherever it crosses the block's centre lines, snapped onto
        // the line, so every segment lies in one cell.
        private static List<Vector2> Cuts(List<Vector2> p)
        {
            var l = new List<Vector2> { p[0] };
            for (int i = 0; i + 1 < p.Count; i++)
            {
                Vector2 a = p[i], b = p[i + 1];
                float tx = a.x * b.x < 0f ? a.x / (a.x - b.x) : -1f;
                float ty = a.y * b.y < 0f ? a.y / (a.y - b.y) : -1f;
                if (tx >= 0f && (ty < 0f || tx <= ty)) { Cut(l, a, b, tx, 0); if (ty >= 0f) Cut(l, a, b, ty, 1); }
                else if (ty >= 0f) { Cut(l, a, b, ty, 1); if (tx >= 0f) Cut(l, a, b, tx, 0); }
                Put(l, b);
            }
            return l;
        }

        private static void Cut(List<Vector2> l, Vector2 a, Vector2 b, float t, int axis)
        {
            var q = a + (b - a) * t;
            if (axis == 0) q.x = 0f; else q.y = 0f;
            Put(l, q);
        }

        private static void Put(List<Vector2> l, Vector2 q)
        {
            if ((q - l[l.Count - 1]).sqrMagnitude > 1e-12f) l.Add(q);
        }

        // Cuts the route into cell pieces and records them.
        private void Split(Route r)
        {
            var cut = Cuts(r.P);
            var cur = new List<Vector2> { cut[0] };
            int cell = -1, din = r.Din;
            bool first = true;
            for (int i = 0; i + 1 < cut.Count; i++)
            {
                int c = MotorwayShape.Quad((cut[i] + cut[i + 1]) * 0.5f);
                if (cell >= 0 && c != cell)
                {
                    int dx = (c & 1) - (cell & 1), dy = (c >> 1) - (cell >> 1);
                    if (dx != 0 && dy != 0) _faults.Add("lane " + r.Lane + " crosses a cell corner at " + cut[i]);
                    int step = dx > 0 ? 1 : dx < 0 ? 3 : dy > 0 ? 2 : 0;
                    Record(r, cell, din, step, cur, first, false);
                    first = false;
                    cur = new List<Vector2> { cut[i] };
                    din = step;
                }
                cell = c;
                cur.Add(cut[i + 1]);
            }
            Record(r, cell, din, r.Dout, cur, first, true);
        }

        private void Record(Route r, int cell, int din, int dout, List<Vector2> pts, bool first, bool last)
        {
            bool inRamp = first && r.InRamp, outRamp = last && r.OutRamp;
            r.Cells.Add(cell * 4 + din);
            float len = 0f;
            for (int i = 0; i + 1 < pts.Count; i++) len += (pts[i + 1] - pts[i]).magnitude;
            if (len < 0.005f) _faults.Add("lane " + r.Lane + " has a piece " + len.ToString("0.0000") + " long in cell " + cell);
            int key = Key(cell, din, dout, r.Lane, inRamp, outRamp);
            var arr = pts.ToArray();
            if (!_pieces.TryGetValue(key, out var had)) { _pieces[key] = arr; return; }
            bool same = had.Length == arr.Length;
            for (int i = 0; same && i < arr.Length; i++) same = (had[i] - arr[i]).sqrMagnitude < 1e-8f;
            if (!same) _faults.Add("cell " + cell + " heading " + din + " to " + dout + " lane " + r.Lane + " has two shapes");
        }

        // Every piece that ends on a cell boundary inside the block goes on in the next cell, and every
        // lane coming in on an arm has a piece to take it.
        private void Check()
        {
            foreach (var kv in _pieces)
            {
                int k = kv.Key, dout = (k >> 4) & 3, lane = (k >> 2) & 3, din = (k >> 6) & 3, cell = (k >> 8) & 3;
                var end = kv.Value[kv.Value.Length - 1];
                bool edge = Mathf.Abs(Mathf.Abs(end.x) - 1f) < 1e-4f || Mathf.Abs(Mathf.Abs(end.y) - 1f) < 1e-4f;
                bool inner = !edge && (Mathf.Abs(end.x) < 1e-4f || Mathf.Abs(end.y) < 1e-4f);
                if (!inner) continue;
                int next = cell + (dout == 1 ? 1 : dout == 3 ? -1 : dout == 2 ? 2 : -2);
                bool on = false;
                for (int d = 0; d < 4 && !on; d++)
                    for (int o = 0; o < 2 && !on; o++)
                        on = next >= 0 && next < 4 && _pieces.TryGetValue(Key(next, dout, d, lane, false, o == 1), out var p)
                             && (p[0] - end).sqrMagnitude < 1e-8f;
                if (!on) _faults.Add("cell " + cell + " heading " + din + " to " + dout + " lane " + lane + " leads nowhere");
            }
            for (int s = 0; s < 4; s++)
            {
                if (!Has(s)) continue;
                for (int l = 0; l < _lanes; l++)
                {
                    bool found = false;
                    foreach (var kv in _pieces)
                    {
                        int k = kv.Key;
                        if (((k >> 6) & 3) != Opp(s) || ((k >> 2) & 3) != l || (k & 1) != 0) continue;
                        if (Mathf.Abs(Vector2.Dot(kv.Value[0], MotorwayShape.Dir(s)) - 1f) < 1e-4f) { found = true; break; }
                    }
                    if (!found) _faults.Add("side " + s + " lane " + l + " has no way in");
                }
            }
        }
    }
}
