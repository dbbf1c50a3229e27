/*
 * Builds and caches the triangles and roadside furniture for one motorway piece that covers a 2×2
 * block of tiles, laid out in a frame running from -1 to 1 on each axis. Get keys a static cache
 * by connection mask and contact bits, and runs a Builder once per key. The Builder writes
 * whole-shape triangles into four layer lists in a fixed order: the footprint, then the
 * carriageway, then connector patches measured against that carriageway. After those come kerbs,
 * lines and barriers that skip the patches, and last the edge walls and piers. Each layer is then
 * clipped into the four quadrant tiles in tile-local coordinates, while rails, posts, walls and
 * piers are filed by quadrant as they are made.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>
    /// The motorway's geometry on its own <see cref="CityStreetShape.Tri"/> layers, built per
    /// motorway tile from its connection mask (N=1 E=2 S=4 W=8) and contact mask (bit
    /// side*2+idx set where another motorway tile butts that edge segment).
    /// Straight tiles, junctions and dead ends run along their axes; a two-arm tile whose arms
    /// are not opposite is a bend built from arcs around <see cref="PivotCentre"/>.
    /// Contact edges get connector tarmac, and kerbs, markings and barriers leave them open.
    /// The result is clipped into four quadrant tiles plus rails, posts, walls and piers.
    /// </summary>
    public sealed class MotorwayShape
    {
        /// <summary>
        /// Bit 1&lt;&lt;s marks an arm on side s, whose outward direction is Dir(s): side 0 points
        /// to -y, 1 to +x, 2 to +y and 3 to -x.
        /// </summary>
        public const int N = 1, E = 2, S = 4, W = 8;
        /// <summary>
        /// These index both Raw and each Tiles[q], and LayerCount is also the number of Raw lists
        /// the Builder creates.
        /// </summary>
        public const int LFill = 0, LKerb = 1, LTarmac = 2, LMark = 3, LayerCount = 4;

        // Built shapes, cached by mask and contacts.
        private static readonly Dictionary<int, MotorwayShape> s_cache =
            new Dictionary<int, MotorwayShape>();
        /// <summary>
        /// Later Get calls rebuild any shape they ask for, and shapes already handed out are not
        /// touched.
        /// </summary>
        public static void ClearCache() => s_cache.Clear();
        /// <summary>Returns the cached shape for the mask and contacts, building it on first use.</summary>
        public static MotorwayShape Get(int mask, int contacts)
        {
            // Only the low four bits count as arms, and the contacts sit above them in the key;
            // e.g. mask 5 (sides 0 and 2) with contacts 0x03 gives key 5 | 0x30 = 53.
            mask &= 15;
            int key = mask | (contacts << 4);
            if (!s_cache.TryGetValue(key, out var s))
            {
                s = new MotorwayShape { Mask = mask, Contacts = contacts };
                // The shape is stored only after Run returns, so a cached entry is already clipped
                // and furnished.
                new Builder(s).Run();
                s_cache[key] = s;
            }
            return s;
        }

        /// <summary>
        /// Contact bit side*2+idx: idx 0 is the half of that edge on the -tangent side and idx 1
        /// the +tangent half, with tangent Rot(Dir(side),1); e.g. bit 3 is side 1, idx 1.
        /// </summary>
        public int Mask, Contacts;       // connections; contact bits = side*2 + segment-idx
        public bool Bend;
        /// <summary>
        /// Set only for bends, whose arcs are centred on this block corner between the two arms,
        /// Rot((1,-1), bk).
        /// </summary>
        public Vector2 PivotCentre;      // bends: the big circle's centre

        /// <summary>
        /// Per layer, triangles in the whole-shape frame before clipping; Connector and InTarmac
        /// also read the tarmac list while the build is still running.
        /// </summary>
        public readonly List<CityStreetShape.Tri>[] Raw = new List<CityStreetShape.Tri>[4];
        /// <summary>
        /// Tiles[q][L] holds layer L clipped to quadrant q (slot y*2+x, as Quad gives it) and
        /// shifted to 0..1 tile-local coordinates.
        /// </summary>
        public readonly CityStreetShape.Layer[][] Tiles = new CityStreetShape.Layer[4][];
        /// <summary>
        /// Total triangles over all 16 tile layers, counted from the welded index buffers.
        /// </summary>
        public int TriCount;

        // Furniture, per quadrant.
        public readonly List<RailSeg>[] Rails =
            { new List<RailSeg>(), new List<RailSeg>(), new List<RailSeg>(), new List<RailSeg>() };
        /// <summary>
        /// Rails, Posts, Walls and Piers are indexed by quadrant slot and hold whole-shape
        /// coordinates; a rail or wall is filed under the quadrant of its midpoint.
        /// </summary>
        public readonly List<PostPt>[] Posts =
            { new List<PostPt>(), new List<PostPt>(), new List<PostPt>(), new List<PostPt>() };
        public readonly List<WallSeg>[] Walls =
            { new List<WallSeg>(), new List<WallSeg>(), new List<WallSeg>(), new List<WallSeg>() };
        /// <summary>
        /// A flat list of walls that Run reads only to place piers; for bends it holds a subset of
        /// the walls.
        /// </summary>
        public readonly List<WallSeg> WallList = new List<WallSeg>();
        /// <summary>
        /// Run adds a pier to any quadrant that would otherwise be left without one.
        /// </summary>
        public readonly List<Vector2>[] Piers =
            { new List<Vector2>(), new List<Vector2>(), new List<Vector2>(), new List<Vector2>() };

        /// <summary>
        /// Kind is 0 for an outer guardrail, 1 for the median barrier and 2 for a dead-end cap
        /// beam.
        /// </summary>
        public struct RailSeg { public Vector2 A, B; public byte Kind; }
        public struct PostPt { public Vector2 P; public byte Kind; }
        public struct WallSeg { public Vector2 A, B; }

        // —— helpers reused by the furniture build ——————————————————————

        public static Vector2 Dir(int side)
        {
            // Outward unit direction of a side: 0 gives -y, 1 gives +x, 2 gives +y and 3 gives -x.
            switch (side) { case 2: return new Vector2(0, 1); case 1: return new Vector2(1, 0);
                            case 0: return new Vector2(0, -1); default: return new Vector2(-1, 0); }
        }

        public static Vector2 Rot(Vector2 p, int k)
        {
            // Turns p a quarter turn counter-clockwise k times, with k taken mod 4; e.g.
            // Rot((1,0),1) = (0,1).
            for (int i = 0; i < (k & 3); i++) p = new Vector2(-p.y, p.x);
            return p;
        }

        public static int RotMask(int m, int k)
        {
            // Rotates the 4-bit mask left by one per step, which matches Rot because Dir(s) turned
            // once is Dir(s+1); e.g. 3 (sides 0,1) becomes 6, then 12, then 9.
            for (int i = 0; i < (k & 3); i++) m = ((m << 1) & 15) | (m >> 3);
            return m;
        }

        /// <summary>Contact segment (side, idx) as the adjacent tile offset.</summary>
        public static void ContactTile(int side, int idx, out int dx, out int dy)
        {
            // The neighbour is found 1.5 out along the side and 0.5 along the tangent, then
            // shifted by 1 into this block's 0..1 tile grid; e.g. side 1, idx 0 gives c =
            // (1.5,-0.5), so dx 2 and dy 0, the tile just past the +x edge beside tile (1,0).
            var d = Dir(side);
            var r = Rot(d, 1);
            var c = d * 1.5f + r * (idx == 0 ? -0.5f : 0.5f);
            dx = Mathf.FloorToInt(c.x + 1f);
            dy = Mathf.FloorToInt(c.y + 1f);
        }

        /// <summary>Quadrant index (x,y) → array slot: y*2+x.</summary>
        public static int Quad(Vector2 p) => (p.y >= -1e-5f ? 2 : 0) + (p.x >= -1e-5f ? 1 : 0);

        // —— builder ———————————————————————————————————————————————————

        private sealed class Builder
        {
            /// <summary>
            /// The shape being filled, plus its mask and contacts copied in; arms is counted at the
            /// start of Run.
            /// </summary>
            private readonly MotorwayShape sh;
            private readonly int mask, contacts;
            private int arms;

            public Builder(MotorwayShape s)
            {
                sh = s; mask = s.Mask; contacts = s.Contacts;
                // Creates the four Raw lists that every build step appends to.
                for (int i = 0; i < LayerCount; i++) s.Raw[i] = new List<CityStreetShape.Tri>();
            }

            // —— ngon primitives ———————————————————————————————————————

            private static void Tri(List<CityStreetShape.Tri> l, Vector2 a, Vector2 b, Vector2 c)
            {
                l.Add(new CityStreetShape.Tri { A = a, B = b, C = c });
            }

            private static void Quad4(List<CityStreetShape.Tri> l, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
            {
                // Splits the quad a-b-c-d along a-c, keeping the winding of the input corners.
                Tri(l, a, b, c); Tri(l, a, c, d);
            }

            /// <summary>Rectangle in the STRAIGHT tile's frame (x east, y north) rotated by k.</summary>
            private static void RectR(List<CityStreetShape.Tri> l, int k,
                float x0, float y0, float x1, float y1)
            {
                // Empty or inverted ranges, such as an axis range cut to nothing, add no
                // triangles.
                if (x1 <= x0 + 1e-6f || y1 <= y0 + 1e-6f) return;
                Quad4(l,
                    Rot(new Vector2(x0, y0), k), Rot(new Vector2(x1, y0), k),
                    Rot(new Vector2(x1, y1), k), Rot(new Vector2(x0, y1), k));
            }

            // —— shape ————————————————————————————————————————————————

            public void Run()
            {
                // A two-arm tile whose arms are on adjacent sides is a bend; opposite arms (mask 5
                // or 10) stay straight.
                arms = 0;
                for (int s = 0; s < 4; s++) if ((mask & (1 << s)) != 0) arms++;
                sh.Bend = arms == 2 && mask != (N | S) && mask != (E | W);
                int bk = 0;
                if (sh.Bend)
                {
                    // bk is the number of quarter turns that maps mask 3 (sides 0 and 1) onto this
                    // mask, and each adjacent pair (3, 6, 12, 9) is found before bk reaches 4;
                    // e.g. mask 12 gives bk 2 and a pivot of Rot((1,-1),2) = (-1,1).
                    bk = 0;
                    while (bk < 4 && RotMask(3, bk) != mask) bk++;
                    sh.PivotCentre = Rot(new Vector2(1f, -1f), bk);
                }
                // The footprint fill is a radius-2 quarter disc for bends and the whole square
                // otherwise.
                if (sh.Bend) FootBend(bk);
                else RectR(sh.Raw[LFill], 0, -1f, -1f, 1f, 1f);

                // Tarmac has to exist before Connector runs, because Connector measures how deep
                // to reach into it.
                if (sh.Bend) TarmacBend(bk);
                else TarmacAxes();

                // Connectors run in bit order, and each patch is added to the tarmac list, so a
                // later connector's depth probe can stop on an earlier patch.
                for (int s = 0; s < 4; s++)
                    for (int idx = 0; idx < 2; idx++)
                        if ((contacts & (1 << (s * 2 + idx))) != 0) Connector(s, idx);

                // Furniture is built after every connector, so that Gapped sees all patches and
                // keeps their mouths open.
                if (sh.Bend) FurnitureBend(bk);
                else FurnitureAxes();
                // Skirts fills WallList, which the next loop turns into piers.
                Skirts(sh.Bend, bk);
                foreach (var w in sh.WallList)
                {
                    // Each wall gets a pier 0.07 in from its midpoint, toward the pivot on bends
                    // and toward the centre otherwise; a midpoint sitting on that point has no
                    // direction, so it is skipped.
                    var m0 = (w.A + w.B) * 0.5f;
                    var inw = sh.Bend ? (sh.PivotCentre - m0) : (-m0);
                    if (inw.sqrMagnitude < 1e-6f) continue;
                    var pp = m0 + inw.normalized * 0.07f;
                    sh.Piers[Quad(pp)].Add(pp);
                }
                // Straight tiles, dead ends and armless tiles add median piers halfway along their
                // axis; v means the only arms are on sides 0 and 2, so the axis runs along y.
                if (!sh.Bend && arms <= 2)
                {
                    for (int q = 0; q < 4; q++)
                    {
                        bool v = (mask & (E | W)) == 0 && mask != 0;
                        var corner = new Vector2((q & 1) == 0 ? -0.5f : 0.5f,
                                                  (q >> 1) == 0 ? -0.5f : 0.5f);
                        // With v set, quadrants 1 and 3 get (0,±0.5) on the x = 0 line, and
                        // otherwise quadrants 2 and 3 get (±0.5,0); each point lands in the
                        // quadrant Quad would give it.
                        if (v && (q & 1) == 1) sh.Piers[q].Add(new Vector2(0f, corner.y));
                        else if (!v && (q >> 1) == 1) sh.Piers[q].Add(new Vector2(corner.x, 0f));
                    }
                }
                // Any quadrant still without a pier gets one at its centre. On a bend that centre
                // may lie outside the radius-2 footprint, so it is pulled toward the pivot to
                // radius 1.75: with pivot (1,-1), the centre (-0.5,0.5) lies 2.12 away and moves
                // to about (-0.24,0.24).
                for (int q = 0; q < 4; q++)
                {
                    if (sh.Piers[q].Count == 0)
                    {
                        var corner = new Vector2((q & 1) == 0 ? -0.5f : 0.5f,
                                                  (q >> 1) == 0 ? -0.5f : 0.5f);
                        if (sh.Bend)
                        {
                            var rel = corner - sh.PivotCentre;
                            float rd = rel.magnitude;
                            if (rd > 1.75f) corner = sh.PivotCentre + rel * (1.75f / rd);
                        }
                        sh.Piers[q].Add(corner);
                    }
                }

                // Clip the final ngon soups into per-tile local layers.
                for (int q = 0; q < 4; q++)
                {
                    // Each of the 16 quadrant layers is clipped separately from the shared Raw
                    // lists.
                    sh.Tiles[q] = new CityStreetShape.Layer[LayerCount];
                    for (int L = 0; L < LayerCount; L++)
                    {
                        sh.Tiles[q][L] = ClipToTile(sh.Raw[L], q);
                        sh.TriCount += sh.Tiles[q][L].Idx.Length / 3;
                    }
                }
            }

            private static CityStreetShape.Layer ClipToTile(List<CityStreetShape.Tri> tris, int q)
            {
                // Quadrant q covers x from ox to ox+1 and y from oy to oy+1; e.g. q 2 gives ox -1
                // and oy 0.
                int tx = q & 1;
                int ty = q >> 1;
                float ox = tx - 1f;
                float oy = ty - 1f;
                var raw = new List<CityStreetShape.Tri>();
                var poly = new List<Vector2>(8);
                var tmp = new List<Vector2>(8);
                // One Sutherland–Hodgman pass: it keeps the part of poly on one side of the line
                // axis = c and adds a crossing point on each edge that crosses that line.
                void ClipPlane(int axis, float c, bool keepGreater)
                {
                    tmp.Clear();
                    int n = poly.Count;
                    if (n == 0) return;
                    for (int i = 0; i < n; i++)
                    {
                        var a = poly[i];
                        var b = poly[(i + 1) % n];
                        float av = axis == 0 ? a.x : a.y;
                        float bv = axis == 0 ? b.x : b.y;
                        // Points within 1e-7 of the line count as inside, so vertices lying on a
                        // tile edge survive.
                        bool ina = keepGreater ? av >= c - 1e-7f : av <= c + 1e-7f;
                        bool inb = keepGreater ? bv >= c - 1e-7f : bv <= c + 1e-7f;
                        if (ina) tmp.Add(a);
                        if (ina != inb)
                        {
                            Vector2 p0 = a, p1 = b;
                            // Interpolating from the lexicographically smaller endpoint gives the
                            // same crossing point whichever way a shared edge is walked, so
                            // neighbouring triangles meet at identical vertices before welding.
                            if (ina != inb && (a.x > b.x || (a.x == b.x && a.y > b.y))) { p0 = b; p1 = a; }
                            float d0 = axis == 0 ? p0.x : p0.y;
                            float d1 = axis == 0 ? p1.x : p1.y;
                            float denom = d1 - d0;
                            float t = (c - d0) / denom;
                            var p = p0 + (p1 - p0) * t;
                            // Sets the clipped coordinate exactly onto the line, so float error
                            // cannot leave the point a hair outside the tile.
                            if (axis == 0) p.x = c; else p.y = c;
                            tmp.Add(p);
                        }
                    }
                    poly.Clear();
                    poly.AddRange(tmp);
                }
                // Each triangle is clipped as a polygon against the four tile sides in turn; if
                // fewer than three points remain, it lies outside the tile.
                foreach (var t in tris)
                {
                    poly.Clear();
                    poly.Add(t.A);
                    poly.Add(t.B);
                    poly.Add(t.C);
                    ClipPlane(0, ox, true);
                    ClipPlane(0, ox + 1f, false);
                    ClipPlane(1, oy, true);
                    ClipPlane(1, oy + 1f, false);
                    if (poly.Count < 3) continue;
                    // The convex result is fanned from its first point and moved into tile-local
                    // coordinates before being passed to ClipDiagonal.
                    for (int i = 1; i + 1 < poly.Count; i++)
                        CityStreetShape.ClipDiagonal(
                            new Vector2(poly[0].x - ox, poly[0].y - oy),
                            new Vector2(poly[i].x - ox, poly[i].y - oy),
                            new Vector2(poly[i + 1].x - ox, poly[i + 1].y - oy),
                            raw);
                }
                return CityStreetShape.Layer.Weld(raw);
            }

            // —— connector tarmac (tile-local, tapers to the contact edge) ——

            /// <summary>True where p lies inside a connector patch, with a small margin.</summary>
            private bool Gapped(Vector2 p)
            {
                // Works in each patch's own frame: dn is the depth into the tile from the mouth
                // along -nrm, and the tangent offset must fall within the mouth half-width. The
                // 0.03 side margin and 0.12 depth margin widen the patch, so furniture ending just
                // beside it is cut as well.
                for (int i = 0; i < _patchC.Count; i++)
                {
                    var c = _patchC[i];
                    var nrm = _patchN[i];
                    var tan = Rot(nrm, 1);
                    var dv = p - c;
                    float dn = Vector2.Dot(dv, -nrm);
                    if (Mathf.Abs(Vector2.Dot(dv, tan)) < MotorwayDims.MouthHalf + 0.03f &&
                        dn > -0.12f && dn < _patchLen[i] + 0.12f) return true;
                }
                return false;
            }

            /// <summary>
            /// Connector patches, stored as mouth centre, outward normal and depth; Connector fills
            /// them and Gapped reads them.
            /// </summary>
            private readonly List<Vector2> _patchC = new List<Vector2>();
            private readonly List<Vector2> _patchN = new List<Vector2>();
            private readonly List<float> _patchLen = new List<float>();

            /// <summary>
            /// Point-in-triangle test over the current tarmac list: p counts as inside when the
            /// three edge signs never disagree, so a point on an edge also counts.
            /// </summary>
            private bool InTarmac(Vector2 p)
            {
                foreach (var t in sh.Raw[LTarmac])
                {
                    float d1 = Sg(p, t.A, t.B), d2 = Sg(p, t.B, t.C), d3 = Sg(p, t.C, t.A);
                    bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
                    if (!(neg && pos)) return true;
                }
                return false;
            }

            private static float Sg(Vector2 p, Vector2 a, Vector2 b)
            {
                // The cross product of (p-b) and (a-b), whose sign tells which side of line a-b
                // the point p lies on.
                return (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            }

            private void Connector(int side, int idx)
            {
                // c is the midpoint of the contact half-edge: it lies on the tile edge, 1 out
                // along the side's direction and 0.5 off the edge centre.
                var nrm = Dir(side);
                var tan = Rot(nrm, 1);
                var c = nrm * 1f + tan * (idx == 0 ? -0.5f : 0.5f);
                float len = 0f;
                // Depth grows until tarmac is reached at both mouth edges and the middle.
                float[] fr = { -0.8f, 0f, 0.8f };
                // Probes inward in 0.01 steps at the mouth centre and at 0.8 of the half-width on
                // either side; the deepest first hit becomes the depth, and a probe that never
                // meets tarmac counts as 0.95. E.g. hits at 0.30, 0.31 and 0.33 give a depth of
                // 0.33 + 0.02 = 0.35.
                foreach (var f in fr)
                {
                    float fc = -1f;
                    for (float d = 0f; d <= 0.95f; d += 0.01f)
                        if (InTarmac(c - nrm * d + tan * (f * MotorwayDims.MouthHalf))) { fc = d; break; }
                    if (fc < 0f) fc = 0.95f;
                    len = Mathf.Max(len, fc);
                }
                // The extra 0.02 makes the patch overlap the tarmac a little, and the depth is
                // capped at 0.97.
                len = Mathf.Min(len + 0.02f, 0.97f);
                _patchC.Add(c); _patchN.Add(nrm); _patchLen.Add(len);
                var pA = c + tan * MotorwayDims.MouthHalf;
                var pD = c - tan * MotorwayDims.MouthHalf;
                var pB = pA - nrm * len;
                var pC = pD - nrm * len;
                // A rectangle as wide as 2·MouthHalf, reaching len inward from the edge.
                Quad4(sh.Raw[LTarmac], pA, pD, pC, pB);
            }

            // —— straight arms: axis pipeline (kerb / edge lines / dashed) ————————

            private bool Has(int side) { return (mask & (1 << side)) != 0; }
            /// <summary>
            /// True when either half of that side's edge touches another motorway tile.
            /// </summary>
            private bool Contact(int side) { return ((contacts >> (side * 2)) & 3) != 0; }

            /// <summary>
            /// The axes to build as { axis, lo arm, hi arm }: axis 0 carries the N/S arms,
            /// axis 1 the E/W arms. A tile without arms gets a bare axis 1.
            /// </summary>
            private List<int[]> Axes()
            {
                // Each entry is {axis, lo, hi}, where lo is the arm on side 0 (axis 0) or side 1
                // (axis 1) and hi is the arm on side 2 or 3. A one-arm tile builds only that arm's
                // axis, and a tile with more arms builds every axis that has one.
                var list = new List<int[]>();
                if (arms == 0) { list.Add(new[] { N, 0, 0 }); return list; }
                if (arms == 1)
                {
                    if (Has(0) || Has(2)) list.Add(new[] { 0, Has(0) ? 1 : 0, Has(2) ? 1 : 0 });
                    else list.Add(new[] { 1, Has(1) ? 1 : 0, Has(3) ? 1 : 0 });
                    return list;
                }
                if (Has(0) || Has(2)) list.Add(new[] { 0, Has(0) ? 1 : 0, Has(2) ? 1 : 0 });
                if (Has(1) || Has(3)) list.Add(new[] { 1, Has(1) ? 1 : 0, Has(3) ? 1 : 0 });
                return list;
            }

            private void TarmacAxes()
            {
                // Each axis gets two strips across it, from -Rout to -ResHalf and from ResHalf to
                // Rout, leaving the median gap between them; k 0 runs along y and k 1 turns the
                // strips to run along x.
                float h = MotorwayDims.Rout, hi = MotorwayDims.ResHalf;
                foreach (var ax in Axes())
                {
                    int k = ax[0];
                    GetAxisRange(k, ax[1] != 0, ax[2] != 0, out float t0, out float t1);
                    for (int sgn = -1; sgn <= 1; sgn += 2)      // the +/- lobe of the carriageway
                        RectR(sh.Raw[LTarmac], k, sgn > 0 ? hi : -h, t0,
                            sgn > 0 ? h : -hi, t1);
                }
            }

            private void GetAxisRange(int k, bool lo, bool hi, out float t0, out float t1)
            {
                // ns and ps are the sides at the axis's -1 and +1 ends. In a junction, an axis
                // with a single arm is a stub running from that edge to ±ResHalf. With fewer than
                // three arms, an end that has neither an arm nor a contact stops at ±Rout as a
                // dead end, and every other end runs to the tile edge. E.g. a lone arm on side 0
                // with no contact on side 2 gives -1 to Rout.
                int ns = k == 0 ? 0 : 1, ps = k == 0 ? 2 : 3;
                if (arms >= 3 && (lo ^ hi))
                {
                    if (lo) { t0 = -1f; t1 = -MotorwayDims.ResHalf; return; }
                    t0 = MotorwayDims.ResHalf; t1 = 1f;
                    return;
                }
                bool lift = arms < 3 && !lo && !Contact(ns);
                bool rift = arms < 3 && !hi && !Contact(ps);
                t0 = lift ? -MotorwayDims.Rout : -1f;
                t1 = rift ? MotorwayDims.Rout : 1f;
            }

            private void FurnitureAxes()
            {
                foreach (var ax in Axes())
                {
                    int k = ax[0];
                    bool lo = ax[1] != 0, hi = ax[2] != 0;
                    GetAxisRange(k, lo, hi, out float t0, out float t1);
                    if (t1 <= t0) continue;
                    // cross marks a junction stub, and stub also covers the through axes of a
                    // 4-way; both clear markings inside the core. pl and mi say whether an arm
                    // leaves the axis's +x or -x flank, where the kerb opens. Ends pulled in from
                    // ±1 get caps.
                    bool cross = arms >= 3 && (lo ^ hi);
                    bool stub = cross || arms == 4;
                    bool pl = arms >= 3 && Has(k == 0 ? 1 : 2);
                    bool mi = arms >= 3 && Has(k == 0 ? 3 : 0);
                    AxisFurniture(k, t0, t1, pl, mi, stub, arms < 3 && t0 > -1f + 0.0001f, arms < 3 && t1 < 1f - 0.0001f, cross);
                }
            }

            /// <summary>True where y lies inside the junction core on a crossing side.</summary>
            private bool OpenAt(float y, bool crossSide)
            {
                return crossSide && Mathf.Abs(y) < MotorwayDims.Core - 0.0001f;
            }

            private void AxisFurniture(int k, float t0, float t1, bool crossPlus, bool crossMinus,
                bool stubOnly, bool capLo, bool capHi, bool branch)
            {
                var kerb = sh.Raw[LKerb];
                var mark = sh.Raw[LMark];
                // On each side of the median: kerb, outer and inner edge lines, lane dashes
                // and the guardrail.
                for (int sgn = -1; sgn <= 1; sgn += 2)
                {
                    bool cross = sgn > 0 ? crossPlus : crossMinus;
                    // Kerbs and edge lines are laid in 0.25 pieces so each piece can be dropped on
                    // its own where it falls in the open core or in a patch; the last piece is cut
                    // at t1.
                    for (float a = t0; a < t1 - 1e-5f; a += 0.25f)
                    {
                        float s0 = a, s1 = Mathf.Min(a + 0.25f, t1);
                        float c = (s0 + s1) * 0.5f;
                        var pk = new Vector2(sgn * (MotorwayDims.Rout + MotorwayDims.Kerb * 0.5f), c);
                        // The kerb is tested at the middle of its strip at this piece's centre,
                        // rotated into the shape frame to compare with the patches.
                        if (!OpenAt(c, cross) && !Gapped(Rot(pk, k)))
                            RectR(kerb, k,
                                sgn > 0 ? MotorwayDims.Rout : -MotorwayDims.KerbOut, s0,
                                sgn > 0 ? MotorwayDims.KerbOut : -MotorwayDims.Rout, s1);
                        var pe = new Vector2(sgn * (MotorwayDims.LaneEdgeOuter + MotorwayDims.EdgeLine * 0.5f), c);
                        if (!OpenAt(c, cross) && !Gapped(Rot(pe, k)))
                        {
                            // On stubs and 4-way axes, any edge-line piece whose centre lies
                            // inside the core is left out.
                            if (!stubOnly || Mathf.Abs(c) >= MotorwayDims.Core)
                                RectR(mark, k, sgn * MotorwayDims.LaneEdgeOuter - MotorwayDims.EdgeLine * 0.5f, s0,
                                    sgn * MotorwayDims.LaneEdgeOuter + MotorwayDims.EdgeLine * 0.5f, s1);
                        }
                        // The inner edge line ignores flank openings and patches; only the core
                        // test applies to it.
                        if (!stubOnly || Mathf.Abs(c) >= MotorwayDims.Core)
                            RectR(mark, k, sgn * MotorwayDims.LaneEdgeInner - MotorwayDims.EdgeLine * 0.5f, s0,
                                sgn * MotorwayDims.LaneEdgeInner + MotorwayDims.EdgeLine * 0.5f, s1);
                    }
                    // These are the lane dividers on this side, j = 1 .. Lanes-1, each offset from
                    // the inner edge by whole lane widths.
                    for (int j = 1; j < MotorwayDims.Lanes; j++)
                    {
                        float x = sgn * (MotorwayDims.LaneEdgeInner + j * MotorwayDims.LaneW);
                        // Dash positions start from -1 rather than from t0, so every tile uses the
                        // same phase. A dash is kept only if it lies wholly inside t0..t1, stays
                        // clear of the core on stubs and falls outside all patches.
                        for (float sa = -1f + (MotorwayDims.DashPeriod - MotorwayDims.Dash) * 0.5f;
                             sa < 1f - 1e-4f; sa += MotorwayDims.DashPeriod)
                        {
                            float s0 = sa, s1 = sa + MotorwayDims.Dash;
                            if (s0 < t0 + 1e-4f || s1 > t1 - 1e-4f) continue;
                            if (stubOnly && s0 < MotorwayDims.Core && s1 > -MotorwayDims.Core) continue;
                            var pm = Rot(new Vector2(x, (s0 + s1) * 0.5f), k);
                            if (Gapped(pm)) continue;
                            RectR(mark, k,
                                x - MotorwayDims.LaneLine * 0.5f, s0,
                                x + MotorwayDims.LaneLine * 0.5f, s1);
                        }
                    }
                    // Guardrail; on a crossing side it leaves out the junction core.
                    var runs = new List<Vector2>();
                    // Guardrail range: capped ends stop at ±BarrierR to meet the cap beam, open
                    // ends on tiles with fewer than three arms run to the edge, and junction axes
                    // use t0..t1. On a flank with a crossing arm the run is split around the core;
                    // e.g. -1..1 becomes -1..-Core and Core..1.
                    float rb0 = capLo ? -MotorwayDims.BarrierR : t0;
                    float rb1 = capHi ? MotorwayDims.BarrierR : t1;
                    if (arms < 3 && !capLo) rb0 = -1f;
                    if (arms < 3 && !capHi) rb1 = 1f;
                    if (cross)
                    {
                        if (rb0 < -MotorwayDims.Core) runs.Add(new Vector2(rb0, Mathf.Min(rb1, -MotorwayDims.Core)));
                        if (rb1 > MotorwayDims.Core) runs.Add(new Vector2(Mathf.Max(rb0, MotorwayDims.Core), rb1));
                    }
                    else runs.Add(new Vector2(rb0, rb1));
                    foreach (var rb in runs)
                        Barrier(k, sgn * MotorwayDims.BarrierR, rb.x, rb.y, 0);
                }
                // The median barrier at x = 0 spans t0..t1 and is split around the core on stubs
                // and 4-way axes.
                float post0b = t0, post1b = t1;
                var spine = new List<Vector2>();
                if (stubOnly)
                {
                    if (post0b < -MotorwayDims.Core) spine.Add(new Vector2(post0b, Mathf.Min(post1b, -MotorwayDims.Core)));
                    if (post1b > MotorwayDims.Core) spine.Add(new Vector2(Mathf.Max(post0b, MotorwayDims.Core), post1b));
                }
                else spine.Add(new Vector2(post0b, post1b));
                foreach (var rb in spine)
                    Barrier(k, 0f, rb.x, rb.y, 1);
                // A dead end gets a kerb across its end and a cap beam.
                if (capLo) EndCap(k, -1);
                if (capHi) EndCap(k, +1);
            }

            private void EndCap(int k, int sgn)
            {
                // end0..end1 is the band between Rout and KerbOut beyond the carriageway's end.
                // bitSide is the tile side at that end, and a contact on that side leaves the end
                // open.
                float end0 = sgn < 0 ? -MotorwayDims.KerbOut : MotorwayDims.Rout;
                float end1 = sgn < 0 ? -MotorwayDims.Rout : MotorwayDims.KerbOut;
                int bitSide = k == 0 ? (sgn < 0 ? 0 : 2) : (sgn < 0 ? 1 : 3);
                if (Contact(bitSide)) return;
                RectR(sh.Raw[LKerb], k, -MotorwayDims.KerbOut, end0, MotorwayDims.KerbOut, end1);
                // The beam crosses at ±BarrierR from one guardrail to the other.
                BarrierAcross(k, sgn * MotorwayDims.BarrierR, -MotorwayDims.BarrierR, MotorwayDims.BarrierR);
            }

            /// <summary>Rail run split at its ends, at every PostSpacing step and at 0, with a
            /// post at the nodes; parts inside connector patches and end posts at |y|=1 are
            /// left out.</summary>
            private void Barrier(int k, float x, float t0, float t1, byte kind)
            {
                // The nodes are t0 and t1, the post steps -1 + sp/2 + n·sp that fall strictly
                // inside, and 0, which splits any rail crossing the quadrant line so each piece
                // lies in one quadrant. E.g. with spacing 0.5 over -1..1 the nodes are -1, -0.75,
                // -0.25, 0, 0.25, 0.75 and 1.
                if (t1 <= t0 + 1e-4f) return;
                var pts = new List<float> { t0, t1 };
                float sp = MotorwayDims.PostSpacing;
                float first = -1f + sp * 0.5f;
                for (float s = first; s < 1f; s += sp)
                    if (s > t0 + 1e-4f && s < t1 - 1e-4f) pts.Add(s);
                if (0f > t0 + 1e-4f && 0f < t1 - 1e-4f) pts.Add(0f);
                pts.Sort();
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    var a = Rot(new Vector2(x, pts[i]), k);
                    var b = Rot(new Vector2(x, pts[i + 1]), k);
                    // A segment is drawn where its midpoint is open.
                    if (Gapped((a + b) * 0.5f)) continue;
                    sh.Rails[Quad((a + b) * 0.5f)].Add(new RailSeg { A = a, B = b, Kind = kind });
                }
                for (int i = 0; i < pts.Count; i++)
                {
                    // Posts stand at both ends and at interior nodes other than the split at 0;
                    // those inside patches are skipped, and so are end posts on the tile edge (|y|
                    // = 1).
                    bool mid = i > 0 && i < pts.Count - 1 && Mathf.Abs(pts[i]) > 1e-5f;
                    bool end = (i == 0 || i == pts.Count - 1);
                    if (!(mid || end)) continue;
                    var pp = Rot(new Vector2(x, pts[i]), k);
                    if (Gapped(pp)) continue;
                    if (end && Mathf.Abs(Mathf.Abs(pts[i]) - 1f) < 1e-4f) continue;
                    sh.Posts[Quad(pp)].Add(new PostPt { P = pp, Kind = kind });
                }
            }

            private void BarrierAcross(int k, float y, float x0, float x1)
            {
                // Dead-end cap beam across the carriageway, with the same post steps as side rails.
                var pts = new List<float> { x0, x1 };
                float sp = MotorwayDims.PostSpacing;
                float first = -1f + sp * 0.5f;
                for (float s = first; s < 1f; s += sp)
                    if (s > x0 + 1e-4f && s < x1 - 1e-4f) pts.Add(s);
                if (0f > x0 + 1e-4f && 0f < x1 - 1e-4f) pts.Add(0f);
                pts.Sort();
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    var a = Rot(new Vector2(pts[i], y), k);
                    var b = Rot(new Vector2(pts[i + 1], y), k);
                    sh.Rails[Quad((a + b) * 0.5f)].Add(new RailSeg { A = a, B = b, Kind = 2 });
                }
                // Unlike Barrier, no patch test applies here, and every node gets a post,
                // including the ends and 0.
                for (int i = 0; i < pts.Count; i++)
                {
                    var pp = Rot(new Vector2(pts[i], y), k);
                    sh.Posts[Quad(pp)].Add(new PostPt { P = pp, Kind = 2 });
                }
            }

            // —— bend arc bands (circle centre (1,-1) before Rot(.,bk)) ——

            private void FootBend(int bk)
            {
                // A fan of 12 triangles from the pivot to a radius-2 arc running from angle π to
                // π/2, which before rotation is a quarter disc from corner (-1,-1) to (1,1).
                var br = new Vector2(1f, -1f);
                for (int i = 0; i < 12; i++)
                {
                    float a0 = Mathf.PI * (1f - 0.5f * i / 12);
                    float a1 = Mathf.PI * (1f - 0.5f * (i + 1) / 12);
                    var p0 = br + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * 2f;
                    var p1 = br + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * 2f;
                    Tri(sh.Raw[LFill], Rot(br, bk), Rot(p0, bk), Rot(p1, bk));
                }
            }

            /// <summary>Annulus band from radius r0→r1 over the arc fraction f0→f1 (angle
            /// π·(1−f/2) around (1,−1)), pushed through Rot(.,bk).</summary>
            private void ArcBand(List<CityStreetShape.Tri> l, int bk, float r0, float r1,
                float f0, float f1, int steps)
            {
                // f 0 maps to angle π and f 1 to π/2, so at radius 1 the band runs from (0,-1) to
                // (1,0), the midpoints of the side 0 and side 1 edges before rotation.
                if (r1 <= r0 + 1e-6f) return;
                var br = new Vector2(1f, -1f);
                for (int i = 0; i < steps; i++)
                {
                    // Each step adds one quad between two radii and two angles, and steps sets how
                    // finely the arc is chorded.
                    float a0 = Mathf.Lerp(f0, f1, i / (float)steps);
                    float a1 = Mathf.Lerp(f0, f1, (i + 1) / (float)steps);
                    float pa = Mathf.PI * (1f - 0.5f * a0);
                    float pb = Mathf.PI * (1f - 0.5f * a1);
                    var c0 = new Vector2(Mathf.Cos(pa), Mathf.Sin(pa));
                    var c1 = new Vector2(Mathf.Cos(pb), Mathf.Sin(pb));
                    Quad4(l, Rot(br + c0 * r0, bk), Rot(br + c0 * r1, bk),
                        Rot(br + c1 * r1, bk), Rot(br + c1 * r0, bk));
                }
            }

            private Vector2 ArcPoint(int bk, float r, float f)
            {
                // Uses the same angle mapping as ArcBand, for a single point.
                var br = new Vector2(1f, -1f);
                float pa = Mathf.PI * (1f - 0.5f * f);
                return Rot(br + new Vector2(Mathf.Cos(pa), Mathf.Sin(pa)) * r, bk);
            }

            private void TarmacBend(int bk)
            {
                // Radius 1 is the median line, and the two rings between ResHalf and Rout on
                // either side of it mirror the straight tile's two strips.
                float h = MotorwayDims.Rout, hi = MotorwayDims.ResHalf;
                ArcBand(sh.Raw[LTarmac], bk, 1f - h, 1f - hi, 0f, 1f, 14);
                ArcBand(sh.Raw[LTarmac], bk, 1f + hi, 1f + h, 0f, 1f, 14);
            }

            private void FurnitureBend(int bk)
            {
                var kerb = sh.Raw[LKerb];
                var mark = sh.Raw[LMark];
                // Each side is built as eight arc pieces, and each piece is dropped on its own
                // like the straight pieces. Kerb and outer line are kept where their ring radius
                // is over 0.05 and outside all patches, and the inner line is always kept. Min and
                // Max order the kerb radii because sgn -1 puts KerbOut inside Rout.
                const int Seg = 8;
                for (int i = 0; i < Seg; i++)
                {
                    float f0 = i / (float)Seg, f1 = (i + 1) / (float)Seg;
                    float fm = (f0 + f1) * 0.5f;
                    foreach (int sgn in new[] { -1, +1 })
                    {
                        float ro = 1f + sgn * (MotorwayDims.Rout + MotorwayDims.Kerb * 0.5f);
                        if (ro > 0.05f && !Gapped(ArcPoint(bk, ro, fm)))
                            ArcBand(kerb, bk, Mathf.Min(1f + sgn * MotorwayDims.Rout, 1f + sgn * MotorwayDims.KerbOut),
                                Mathf.Max(1f + sgn * MotorwayDims.Rout, 1f + sgn * MotorwayDims.KerbOut),
                                f0, f1, 1);
                        float re = 1f + sgn * MotorwayDims.LaneEdgeOuter;
                        if (re > 0.05f && !Gapped(ArcPoint(bk, re, fm)))
                            ArcBand(mark, bk, re - MotorwayDims.EdgeLine * 0.5f,
                                re + MotorwayDims.EdgeLine * 0.5f, f0, f1, 1);
                        float ri = 1f + sgn * MotorwayDims.LaneEdgeInner;
                        ArcBand(mark, bk, ri - MotorwayDims.EdgeLine * 0.5f,
                            ri + MotorwayDims.EdgeLine * 0.5f, f0, f1, 1);
                    }
                }
                // lane lines: dashed, arc-length parameterised along each ring
                foreach (int sgn in new[] { -1, +1 })
                    for (int j = 1; j < MotorwayDims.Lanes; j++)
                    {
                        // Dashes are placed by arc length so their spacing matches straight tiles
                        // on every ring: a position f along a quarter arc of length π·r/2 becomes
                        // the fraction f/len, e.g. r 1.2 gives len ≈ 1.885. Rings under radius 0.1
                        // are skipped.
                        float r = 1f + sgn * (MotorwayDims.LaneEdgeInner + j * MotorwayDims.LaneW);
                        if (r < 0.1f) continue;
                        float len = r * Mathf.PI * 0.5f;     // π·r/2
                        for (float f = (MotorwayDims.DashPeriod - MotorwayDims.Dash) * 0.5f;
                            f + MotorwayDims.Dash < len - 1e-4f; f += MotorwayDims.DashPeriod)
                        {
                            if (Gapped(ArcPoint(bk, r, (f + MotorwayDims.Dash * 0.5f) / len))) continue;
                            ArcBand(mark, bk, r - MotorwayDims.LaneLine * 0.5f,
                                r + MotorwayDims.LaneLine * 0.5f, f / len,
                                (f + MotorwayDims.Dash) / len, 2);
                        }
                    }
                // The median runs at radius 1 and the outer rail at 1+BarrierR; the inner rail is
                // added only where its radius, 1-BarrierR, exceeds 0.09.
                BendBarrier(bk, 1f, 1);
                BendBarrier(bk, 1f + MotorwayDims.BarrierR, 0);
                if (1f - MotorwayDims.BarrierR > 0.09f) BendBarrier(bk, 1f - MotorwayDims.BarrierR, 0);
            }

            private void BendBarrier(int bk, float r, byte kind)
            {
                float len = r * Mathf.PI * 0.5f;     // π·r/2
                // The arc is cut into equal pieces no longer than PostSpacing, and at least two;
                // e.g. r 1 gives len ≈ 1.571, so a spacing of 0.5 gives ceil(3.14) = 4 pieces.
                // Posts go only on interior nodes, so none stand at the arc ends on tile edges.
                int n = Mathf.Max(2, Mathf.CeilToInt(len / MotorwayDims.PostSpacing));
                for (int i = 0; i < n; i++)
                {
                    var a = ArcPoint(bk, r, i / (float)n);
                    var b = ArcPoint(bk, r, (i + 1) / (float)n);
                    // Same open-midpoint rule as side rails
                    if (Gapped((a + b) * 0.5f)) continue;
                    sh.Rails[Quad((a + b) * 0.5f)].Add(new RailSeg { A = a, B = b, Kind = kind });
                }
                for (int i = 1; i < n; i++)
                {
                    var p = ArcPoint(bk, r, i / (float)n);
                    if (Gapped(p)) continue;
                    sh.Posts[Quad(p)].Add(new PostPt { P = p, Kind = kind });
                }
            }

            // —— tile-boundary skirt walls ——

            private void Skirts(bool bend, int bk)
            {
                // A bend walls its radius-2 outer arc in 12 chords; chords 1, 4, 7 and 10 also go
                // to WallList, so four piers follow from them.
                if (bend)
                {
                    const int seg = 12;
                    for (int i = 0; i < seg; i++)
                    {
                        var a = ArcPoint(bk, 2f, i / (float)seg);
                        var b = ArcPoint(bk, 2f, (i + 1) / (float)seg);
                        sh.Walls[Quad((a + b) * 0.5f)].Add(new WallSeg { A = a, B = b });
                        // Every third chord also seeds a pier.
                        if (i % 3 == 1) sh.WallList.Add(new WallSeg { A = a, B = b });
                    }
                    return;
                }
                // A straight tile walls each side without an arm as two half-edge segments, split
                // at the edge centre so each lies in one quadrant, and both halves also seed
                // piers. A side with an arm gets no wall, whether or not it has a contact.
                for (int s = 0; s < 4; s++)
                {
                    if (Has(s)) continue;
                    var d = Dir(s);
                    var r = Rot(d, 1);
                    for (int h = 0; h < 2; h++)
                    {
                        var cap0 = d + r * (h == 0 ? -1f : 0f);
                        var cap1 = d + r * (h == 0 ? 0f : 1f);
                        sh.Walls[Quad((cap0 + cap1) * 0.5f)].Add(new WallSeg { A = cap0, B = cap1 });
                        sh.WallList.Add(new WallSeg { A = cap0, B = cap1 });
                    }
                }
            }
        }
    }
}
