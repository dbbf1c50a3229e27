/*
 * Generates the walk stair, its platform paving and a sloped drive slab as per-role geometry plus
 * a list of tagged rail bars, then hangs the result under a building instance. Build samples the
 * ground function, derives riser count and tread positions, defines surface height functions from
 * them, and sends every face through its local Q. Q either tiles the face through FaceDetail and
 * ClipHalf or emits one quad. AddBar turns each rail piece into a six-faced square prism through
 * the same Q. A non-null Result from Build is what Attach, Json and TriCount work on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using CitySim.Buildings;

namespace CitySim.CityPlay
{
    /// <summary>
    /// Physical approach inside the civic plot: the entrance stair from the
    /// footway up to the platform (paving, risers, white nosings, cheek
    /// walls, handrails and guards), the platform paving and the sloped
    /// service drive slab with its edge strips.  Plain meshes, one per
    /// material role; no colliders.
    /// </summary>
    public static class CollegeApproach
    {
        /// <summary>
        /// Shorthand constructor; every point in Build is written through it as (x across, y along
        /// the approach, z height).
        /// </summary>
        internal static Vector3 ks(float x, float y, float z) => new Vector3(x, y, z);

        public const float Zw = 0.025f;       // walk and platform level
        public const float Zd = 0.04f;        // drive deck level
        /// <summary>
        /// Consecutive entries of ys step by this, except after a flight's last riser, where
        /// RestDepth is used instead.
        /// </summary>
        public const float Tread = 0.30f;
        public const float Bottom = 2.80f;    // y where the stair starts
        /// <summary>
        /// Build takes ceil(drop / RiserMax) risers, so each riser is at most this tall; handrail
        /// brackets are also placed this far past each tread start.
        /// </summary>
        public const float RiserMax = 0.15f;
        public const float RestDepth = 1.50f; // rest landing between flights
        /// <summary>
        /// Used as the depth of each white nosing strip and as the section of the guard top rail
        /// and guard posts.
        /// </summary>
        public const float Cope = 0.06f;
        public const float HandRail = 0.90f;  // handrail height above the pitch line
        public const float AisleY = 8.30f;    // drive slab length

        // When false every face is emitted as a single flat-colour quad.
        public static bool Finish = true;

        const float Tm = 16f;

        // Sutherland-Hodgman half-plane clip of a convex polygon by
        // axis(0=UV.x,1=UV.y) >= bound (or <= when keepGreater is false).
        struct CV { public Vector3 P; public Vector2 UV; }
        /// <summary>
        /// Keeps each vertex whose chosen UV coordinate lies on the kept side of bound, within
        /// 1e-7. It inserts one vertex on every edge that crosses the line, interpolating position
        /// and UV with the same t, so the cut lies exactly on the UV line. Example: UV.x values 0.5
        /// and 1.5 clipped at 1 keeping greater give fa = -0.5, fb = 0.5 and t = 0.5, the midpoint.
        /// An empty polygon yields an empty list.
        /// </summary>
        static List<CV> ClipHalf(List<CV> poly, int axis, float bound, bool keepGreater)
        {
            var o = new List<CV>();
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                CV A = poly[i], B = poly[(i + 1) % n];
                float fa = (axis == 0 ? A.UV.x : A.UV.y) - bound;
                float fb = (axis == 0 ? B.UV.x : B.UV.y) - bound;
                bool invert = !keepGreater;
                if (invert) { fa = -fa; fb = -fb; }
                bool ia = fa >= -1e-7f, ib = fb >= -1e-7f;
                if (ia) o.Add(A);
                if (ia != ib)
                {
                    // ia differs from ib only when one of fa, fb is at least -1e-7 and the other
                    // is below it, so fa - fb is never zero here.
                    float t = fa / (fa - fb);
                    o.Add(new CV
                    {
                        P = Vector3.Lerp(A.P, B.P, t),
                        UV = Vector2.Lerp(A.UV, B.UV, t),
                    });
                }
            }
            return o;
        }

        // Splits a quad into per-tile pieces so the atlas cell repeats every
        // rep metres; tiny slivers are skipped and every piece is wound
        // against the hinted plot normal.
        static void FaceDetail(CoalDriveway.MB mb, Vector4 cell, float rep,
                               Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 hintPlot)
        {
            // Takes the face normal from a, b, c, falling back to a, c, d when the first triangle
            // is degenerate; with both degenerate nothing is emitted.
            Vector3 nrm = Vector3.Cross(b - a, c - a);
            if (nrm.sqrMagnitude < 1e-14f)
                nrm = Vector3.Cross(c - a, d - a);
            if (nrm.sqrMagnitude < 1e-14f) return;
            nrm.Normalize();
            float ax = Mathf.Abs(nrm.x), ay = Mathf.Abs(nrm.y), az = Mathf.Abs(nrm.z);
            System.Func<Vector3, Vector2> proj; Vector3 nu, nv;
            // The dominant normal axis picks the projection plane, and nu and nv are the plot axes
            // behind u and v. Example: a horizontal tread maps (x, y) / rep, so with rep 6 the
            // point (24, 3) gets UV (4, 0.5).
            if (az >= ax && az >= ay)
            {
                proj = p => new Vector2(p.x / rep, p.y / rep);
                nu = new Vector3(1, 0, 0); nv = new Vector3(0, 1, 0);
            }
            else if (ax >= ay)
            {
                proj = p => new Vector2(p.y / rep, p.z / rep);
                nu = new Vector3(0, 1, 0); nv = new Vector3(0, 0, 1);
            }
            else
            {
                proj = p => new Vector2(p.x / rep, p.z / rep);
                nu = new Vector3(1, 0, 0); nv = new Vector3(0, 0, 1);
            }
            // cpP swaps y and z; the hint and the axes handed to Vert pass through it, so Vert
            // receives them with the plot height in the second component.
            System.Func<Vector3, Vector3> cpP = v => new Vector3(v.x, v.z, v.y);
            Vector3 hp = cpP(hintPlot).normalized;
            Vector3 un = cpP(nu).normalized, vn = cpP(nv).normalized;
            // The w sign is +1 when hp × un points along vn, else -1. For a floor, hp = (0,1,0)
            // after the swap and un = (1,0,0), so the cross is (0,0,-1); against vn = (0,0,1) that
            // gives -1.
            float sgn = Vector3.Dot(Vector3.Cross(hp, un), vn) >= 0 ? 1f : -1f;
            Vector4 tan = new Vector4(un.x, un.y, un.z, sgn);
            // The quad is handled as triangles a, b, c and a, c, d, so a non-planar quad is split
            // along the a–c diagonal.
            var tris = new Vector3[][]
            {
                new[] { a, b, c }, new[] { a, c, d },
            };
            foreach (var T in tris)
            {
                var poly = new List<CV>();
                foreach (var q in T) poly.Add(new CV { P = q, UV = proj(q) });
                float umin = Mathf.Min(poly[0].UV.x, Mathf.Min(poly[1].UV.x, poly[2].UV.x));
                float umax = Mathf.Max(poly[0].UV.x, Mathf.Max(poly[1].UV.x, poly[2].UV.x));
                float vmin = Mathf.Min(poly[0].UV.y, Mathf.Min(poly[1].UV.y, poly[2].UV.y));
                float vmax = Mathf.Max(poly[0].UV.y, Mathf.Max(poly[1].UV.y, poly[2].UV.y));
                // Tile range comes from the triangle's UV bounding box; the 1e-6 nudges stop a
                // bound lying exactly on an integer from adding an empty tile. Example: u from 0.2
                // to 2.0 gives i0 = 0 and i1 = ceil(1.999999) - 1 = 1, so tiles 0 and 1. i1 never
                // drops below i0.
                int i0 = Mathf.FloorToInt(umin + 1e-6f);
                int i1 = Mathf.Max(Mathf.CeilToInt(umax - 1e-6f) - 1, i0);
                int j0 = Mathf.FloorToInt(vmin + 1e-6f);
                int j1 = Mathf.Max(Mathf.CeilToInt(vmax - 1e-6f) - 1, j0);
                for (int i = i0; i <= i1; i++)
                    for (int j = j0; j <= j1; j++)
                    {
                        // Four half-plane clips cut the triangle to the unit square [i, i+1] × [j,
                        // j+1] in UV; tiles the triangle misses come back with fewer than three
                        // vertices.
                        var cl = ClipHalf(ClipHalf(ClipHalf(ClipHalf(poly, 0, i, true),
                                        0, i + 1, false),
                                      1, j, true), 1, j + 1, false);
                        if (cl.Count < 3) continue;
                        // The area is summed over fan triangles of the clipped polygon in plot
                        // positions, not UV, so the threshold is in position units.
                        float area = 0f;
                        for (int q = 1; q + 1 < cl.Count; q++)
                            area += Vector3.Cross(cl[q].P - cl[0].P, cl[q + 1].P - cl[0].P).magnitude * 0.5f;
                        if (area < 1e-7f) continue;
                        var idx = new int[cl.Count];
                        for (int q = 0; q < cl.Count; q++)
                        {
                            // Position within the tile, 0..1, is mapped linearly into the atlas
                            // cell: u between cell.x and cell.z, v between cell.y and cell.w. The
                            // clamp absorbs the small overshoot the clip tolerance allows.
                            // Example: UV.x 1.25 in tile 1 is u 0.25, a quarter of the way from
                            // cell.x to cell.z.
                            float u = Mathf.Clamp01(cl[q].UV.x - i);
                            float v = Mathf.Clamp01(cl[q].UV.y - j);
                            idx[q] = mb.Vert(CoalDriveway.MB.L(cl[q].P.x, cl[q].P.y, cl[q].P.z), hp,
                                new Vector4(tan.x, tan.y, tan.z, tan.w),
                                new Vector2(Mathf.Lerp(cell.x, cell.z, u), Mathf.Lerp(cell.y, cell.w, v)));
                        }
                        // Fans the clipped polygon from its first vertex. Each triangle's winding
                        // is flipped when the cross product of the three entries read back from V
                        // at the returned indices points away from hp.
                        for (int q = 1; q + 1 < cl.Count; q++)
                        {
                            var p0 = mb.V[idx[0]]; var p1 = mb.V[idx[q]]; var p2 = mb.V[idx[q + 1]];
                            bool face = Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), hp) >= 0;
                            if (face) mb.Tri(idx[0], idx[q], idx[q + 1]);
                            else mb.Tri(idx[0], idx[q + 1], idx[q]);
                        }
                    }
            }
        }

        /// <summary>
        /// Build places a rest landing after the first flight. Example: n = 9 gives f0 = 5 and so
        /// {5, 4}. n = 1 gives {1, 0}, and the empty second flight adds no handrail stations.
        /// </summary>
        public static int[] FlightsFor(int n)
        {
            // 27 risers split 14/13; otherwise the first flight takes the
            // larger half.
            if (n == 27) return new[] { 14, 13 };
            int f0 = (n + 1) / 2;
            return new[] { f0, n - f0 };
        }

        /// <summary>
        /// One straight rail piece: a tag naming its place in the railing and its two end points,
        /// recorded by AddBar and written out by Json.
        /// </summary>
        public sealed class Bar
        {
            public string Tag;
            public Vector3 A, B;
        }

        /// <summary>
        /// Everything Build produces: geometry per role name, the bar list, and the stair figures
        /// Json reports.
        /// </summary>
        public sealed class Result
        {
            /// <summary>
            /// Keyed by role string; Mb creates an entry the first time a role is used, and Attach
            /// makes one child object per entry.
            /// </summary>
            public readonly Dictionary<string, CoalDriveway.MB> Roles
                = new Dictionary<string, CoalDriveway.MB>();
            public readonly List<Bar> Bars = new List<Bar>();
            /// <summary>
            /// Grows by two per Q call in either finish mode, so it holds the count the flat mode
            /// would emit.
            /// </summary>
            public int PlainTriangles;
            public int Risers;
            /// <summary>
            /// Riser height, far-edge level, total drop and stair run, as computed in Build.
            /// </summary>
            public float Riser, Zb, Drop, Run;
            public int[] Flights;
            /// <summary>
            /// Indexed 1..Risers: YStart[k] is the y where tread k begins; entries 0 and Risers+1
            /// stay zero.
            /// </summary>
            public float[] YStart;
            /// <summary>
            /// 21 ground samples at x = 24.0..29.0 every 0.25; SeamD holds 29 samples at x =
            /// 53.0..60.0.
            /// </summary>
            public float[] SeamW = new float[21];
            public float[] SeamD = new float[29];
            public float WalkX0 = 23.4f, WalkX1 = 29.6f;
            public float DriveX0 = 53f, DriveX1 = 60f;
            public Func<float, float, float> Surface; // walk surface height at (x, y)
            public CoalDriveway.MB Mb(string role)
            {
                if (!Roles.TryGetValue(role, out var m)) m = Roles[role] = new CoalDriveway.MB();
                return m;
            }
        }

        /// <summary>
        /// Build the approach.  <paramref name="seam"/> gives the ground
        /// height along x; <paramref name="pkg"/> supplies the atlas cells.
        /// Returns null when the drop to the platform is 2 cm or less.
        /// </summary>
        public static Result Build(BuildingPackage pkg, Func<float, float> seam)
        {
            var R = new Result();
            // Ground samples along the walk and along the drive.
            for (int i = 0; i < 21; i++) R.SeamW[i] = seam(24.0f + 0.25f * i);
            for (int i = 0; i < 29; i++) R.SeamD[i] = seam(53.0f + 0.25f * i);
            // far-edge level: the walk samples averaged over the stair width.
            float zb = 0f;
            foreach (var w in R.SeamW) zb += w;
            zb /= 21f;
            float drop = Zw - zb;
            if (drop <= 0.02f) return null;
            // Example: ground at -1.0 gives drop 1.025, n = ceil(6.833) = 7, r ≈ 0.1464 and
            // flights {4, 3}. The 1e-6 keeps a drop that is an exact multiple, such as 0.9 / 0.15
            // = 6, from rounding up to 7.
            int n = Mathf.CeilToInt(drop / RiserMax - 1e-6f);
            float r = drop / n;
            R.Risers = n; R.Riser = r; R.Zb = zb; R.Drop = drop;
            R.Flights = FlightsFor(n);
            // restSet holds the cumulative riser counts at which a flight ends, except the last;
            // with {4, 3} it is {4}.
            var restSet = new HashSet<int>();
            int cum = 0;
            for (int f = 0; f < R.Flights.Length - 1; f++) { cum += R.Flights[f]; restSet.Add(cum); }
            // ys[k] is where tread k starts: from Bottom each step adds Tread, or RestDepth after
            // a flight's last riser. Continuing the example: 2.8, 3.1, 3.4, 3.7, then 5.2, 5.5,
            // 5.8. That makes run = 6.1, and tread 4 is the 1.5 m rest landing.
            var ys = new float[n + 2];
            {
                float yy = Bottom;
                for (int k = 1; k <= n; k++) { ys[k] = yy; yy += restSet.Contains(k) ? RestDepth : Tread; }
            }
            R.YStart = ys;
            float run = ys[n] + Tread;
            R.Run = run;

            // Landing blends from the ground to the far-edge level over
            // 0..Bottom; above it each tread sits one riser higher.
            System.Func<float, float> sw = x => seam(x);
            System.Func<float, float, float> landing = (x, y) =>
                sw(x) * (1f - y / Bottom) + zb * (y / Bottom);
            // F takes the last tread whose start is at or before y (at least tread 1) and returns
            // zb + r·k. Tread 1 thus sits one riser above zb, and tread n at zb + n·r = Zw.
            System.Func<float, float, float> F = (x, y) =>
            {
                if (y < Bottom) return landing(x, y);
                int k = 1;
                for (int j = 1; j <= n; j++) if (ys[j] <= y + 1e-5f) k = j;
                return zb + r * Mathf.Min(n, k);
            };
            // qF differs from F only within 1e-5 of Bottom, where it returns the landing level zb
            // instead of tread 1.
            System.Func<float, float, float> qF = (x, y) =>
                y <= Bottom + 0.00001f ? landing(x, y) : F(x, y);
            R.Surface = qF;
            // qStrip gives the level just before y0, the foot of the riser at y0: zb at the first
            // riser, otherwise the previous tread's height.
            System.Func<float, float, float> qStrip = (x, y0) =>
                Mathf.Abs(y0 - Bottom) < 1e-5f ? zb : F(x, y0 - 0.001f);

            // ---- textured geometry ----
            Vector4 Cell(string role) => CoalDriveway.AtlasCell(pkg, role);
            Vector4 cPave = Cell("paving"), cStone = Cell("stone"), cWhite = Cell("white");
            Vector4 cDark = Cell("dark_trim");
            var cAsp = Cell("asphalt");
            float surfREP = 6f, trimREP = 4f;

            void Q(string role, Vector4 cell, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                   Vector3 hintPlot)
            {
                // Counted before the mode choice, so PlainTriangles stays the flat-mode count even
                // when FaceDetail emits many more triangles.
                R.PlainTriangles += 2;
                // Repeat lengths in metres: 6 for paving and asphalt, 4 for stone. White and
                // dark_trim get 0 and always take the single-quad path.
                float rep = role == "paving" || role == "asphalt" ? surfREP
                          : role == "stone" ? trimREP : 0f;
                // snap the hint to the real face normal when they roughly agree
                Vector3 fn = Vector3.Cross(b - a, c - a);
                if (fn.sqrMagnitude < 1e-14f)
                    fn = Vector3.Cross(c - a, d - a);
                Vector3 hn = hintPlot.normalized;
                if (fn.sqrMagnitude >= 1e-14f)
                {
                    fn.Normalize();
                    // The face normal is flipped into the hint's hemisphere. It replaces the hint
                    // only when their cosine exceeds 0.7 (within about 45.6°), so corners given in
                    // either winding still yield the true normal.
                    if (Vector3.Dot(fn, hn) < 0f) fn = -fn;
                    if (Vector3.Dot(fn, hn) > 0.7f) hintPlot = fn;
                }
                if (Finish && rep > 0f)
                {
                    FaceDetail(R.Mb(role), cell, rep, a, b, c, d, hintPlot);
                    return;
                }
                // flat mode / untiled role: a single quad
                float u = (cell.x + cell.z) * 0.5f, v = (cell.y + cell.w) * 0.5f;
                R.Mb(role).Quad(CoalDriveway.MB.L(a.x, a.y, a.z),
                    CoalDriveway.MB.L(b.x, b.y, b.z), CoalDriveway.MB.L(c.x, c.y, c.z),
                    CoalDriveway.MB.L(d.x, d.y, d.z), new Vector3(hintPlot.x, hintPlot.z, hintPlot.y),
                    new Vector4(u, v, u, v));
            }

            // Hints in plot axes: up is +z, back is -y toward the start of the approach, and
            // forward is +y.
            var hUp = ks(0f, 0f, 1f);
            var hBack = ks(0f, -1f, 0f);
            var hFwd = ks(0f, 1f, 0f);
            var hEast = ks(1f, 0f, 0f);
            var hWest = ks(-1f, 0f, 0f);

            // walk bands: landing subdivisions, every tread start and the top
            var bands = new List<float> { 0f, 0.93333334f, 1.8666667f, Bottom };
            for (int k = 1; k <= n; k++) bands.Add(ys[k]);
            bands.Add(run);
            bands.Sort();
            var bandBound = new List<float>();
            foreach (float y in bands)
                if (bandBound.Count == 0 || Mathf.Abs(y - bandBound[bandBound.Count - 1]) > 1e-4f)
                    bandBound.Add(y);
            var xCol = new List<float>();
            // Ten 0.5 m columns across the stair, from x = 24 to 29.
            for (int i = 0; i <= 10; i++) xCol.Add(24f + 0.5f * i);
            for (int i = 0; i + 1 < bandBound.Count; i++)
            {
                float y0 = bandBound[i], y1 = bandBound[i + 1];
                // Bands below Bottom follow the sloped landing surface at each corner; the rest
                // are flat treads.
                bool onLanding = y0 < 2.79999f;
                for (int c = 0; c + 1 < xCol.Count; c++)
                {
                    float xa = xCol[c], xe = xCol[c + 1];
                    if (onLanding)
                    {
                        Q("paving", cPave, ks(xa, y0, qF(xa, y0)), ks(xe, y0, qF(xe, y0)),
                          ks(xe, y1, qF(xe, y1)), ks(xa, y1, qF(xa, y1)), hUp);
                    }
                    else
                    {
                        // tread, then the riser below its front edge
                        float za = F(xa, y1 - 0.001f);
                        float ze = F(xe, y1 - 0.001f);
                        Q("paving", cPave, ks(xa, y0, za), ks(xe, y0, ze),
                          ks(xe, y1, ze), ks(xa, y1, za), hUp);
                        // Riser face at y0, from the previous level up to this tread, facing back
                        // toward the approach start.
                        Q("stone", cStone, ks(xa, y0, qStrip(xa, y0)), ks(xe, y0, qStrip(xe, y0)),
                          ks(xe, y0, ze), ks(xa, y0, za), hBack);
                    }
                }
                // cheek wall inner and outer faces on both sides
                foreach (float[] pair in new[] { new[] { 24f, 23.4f }, new[] { 29f, 29.6f } })
                {
                    // Inner faces are at x = 24 and 29, outer at 23.4 and 29.6; each rises from
                    // the surface to Zw. On treads both ends use qStrip, the level at the foot of
                    // the band's riser.
                    float xi = pair[0], xo = pair[1];
                    float z0, z1;
                    if (onLanding)
                    {
                        z0 = qF(xi, y0);
                        z1 = qF(xi, y1);
                    }
                    else z0 = z1 = qStrip(xi, y0);
                    bool westSide = xi < 26.5f;
                    Q("stone", cStone, ks(xi, y0, z0), ks(xi, y1, z1), ks(xi, y1, Zw), ks(xi, y0, Zw),
                      westSide ? hEast : hWest);
                    Q("stone", cStone, ks(xo, y1, z1), ks(xo, y0, z0), ks(xo, y0, Zw), ks(xo, y1, Zw),
                      westSide ? hWest : hEast);
                    // Only the first band (y0 = 0) also closes the wall's front end between the
                    // inner and outer x.
                    if (y0 <= 1e-6f)
                        Q("stone", cStone, ks(Mathf.Min(xi, xo), 0f, z0), ks(Mathf.Max(xi, xo), 0f, z0),
                          ks(Mathf.Max(xi, xo), 0f, Zw), ks(Mathf.Min(xi, xo), 0f, Zw), hBack);
                }
            }
            // white nosing strip at the front of every tread
            for (int k = 1; k <= n; k++)
            {
                float yk = ys[k];
                // The nosing sits 2 mm above the tread it fronts; it is sampled just past yk so
                // that F returns tread k.
                float zn = F(24.5f, yk + 0.001f) + 0.002f;
                Q("white", cWhite, ks(24f, yk, zn), ks(29f, yk, zn),
                  ks(29f, yk + Cope, zn), ks(24f, yk + Cope, zn), hUp);
            }
            // cheek wall copings
            foreach (float[] sh in new[] { new[] { 23.35f, 24.05f }, new[] { 28.95f, 29.65f } })
            {
                // Each coping is an open box 0.7 m wide over a wall, from y = 0 to run, topped at
                // 0.085 and sided down to Zw, with no bottom face.
                float x0 = sh[0], x1 = sh[1];
                float top = 0.085f;
                Q("stone", cStone, ks(x0, 0f, top), ks(x1, 0f, top), ks(x1, run, top), ks(x0, run, top), hUp);
                Q("stone", cStone, ks(x0, 0f, Zw), ks(x0, run, Zw), ks(x0, run, top), ks(x0, 0f, top), hWest);
                Q("stone", cStone, ks(x1, 0f, top), ks(x1, run, top), ks(x1, run, Zw), ks(x1, 0f, Zw), hEast);
                Q("stone", cStone, ks(x0, 0f, Zw), ks(x0, 0f, top), ks(x1, 0f, top), ks(x1, 0f, Zw), hBack);
                Q("stone", cStone, ks(x0, run, top), ks(x0, run, Zw), ks(x1, run, Zw), ks(x1, run, top), hFwd);
            }
            // platform paving beyond the stair
            if (run < 12.1f - 0.001f)
            {
                Q("paving", cPave, ks(23.4f, run, Zw), ks(29.6f, run, Zw),
                    ks(29.6f, 12.1f, Zw), ks(23.4f, 12.1f, Zw), hUp);
                Q("stone", cStone, ks(23.4f, run, 0.038f),
                    ks(23.58f, run, 0.038f),
                    ks(23.58f, 12.1f, 0.038f), ks(23.4f, 12.1f, 0.038f), hUp);
            }

            // ---- bars ----
            void AddBar(string tag, Vector3 p0, Vector3 p1, float sec)
            {
                // Records the bar first, then builds a square prism of side sec around p0–p1 using
                // dark_trim. That role has no repeat length, so each face is always one quad.
                R.Bars.Add(new Bar { Tag = tag, A = p0, B = p1 });
                var b0 = p0; var b1 = p1;
                var dirB = (b1 - b0).normalized;
                // The reference axis is x unless the bar runs almost along x; two cross products
                // then give side and up, perpendicular to the bar and to each other.
                Vector3 up = Mathf.Abs(dirB.x) < 0.99f ? new Vector3(1, 0, 0)
                                                       : new Vector3(0, 1, 0);
                var sideB = Vector3.Cross(dirB, up).normalized;
                up = Vector3.Cross(sideB, dirB).normalized;
                float hh = sec / 2f;
                var lo = new Vector3[4]; var up2 = new Vector3[4];
                // Four corners at ±sec/2 on up and side around p0; up2 holds the same corners
                // moved to p1.
                var corners = new[] { new[] { -1, -1 }, new[] { 1, -1 }, new[] { 1, 1 }, new[] { -1, 1 } };
                for (int i = 0; i < 4; i++)
                {
                    lo[i] = b0 + up * hh * corners[i][0] + sideB * hh * corners[i][1];
                    up2[i] = lo[i] + (b1 - b0);
                }
                // Side faces take as hint the direction from the bar axis out to the face centre;
                // end caps pass sgn ±1 to point along or against the bar.
                System.Func<Vector3, Vector3> hint = cp =>
                {
                    var proj = Vector3.Project(cp - b0, dirB);
                    var closest = b0 + proj;
                    var rel = cp - closest;
                    return rel.sqrMagnitude < 1e-12f ? dirB : rel.normalized;
                };
                System.Action<Vector3, Vector3, Vector3, Vector3, int> cap =
                    (f0, f1, f2, f3, sgn) =>
                    {
                        var cc = (f0 + f1 + f2 + f3) / 4f;
                        Q("dark_trim", cDark, f0, f1, f2, f3,
                            sgn == 0 ? hint(cc) : dirB * sgn);
                    };
                cap(lo[0], lo[1], lo[2], lo[3], -1);
                cap(up2[3], up2[2], up2[1], up2[0], 1);
                cap(lo[0], up2[0], up2[1], lo[1], 0);
                cap(lo[1], up2[1], up2[2], lo[2], 0);
                cap(lo[2], up2[2], up2[3], lo[3], 0);
                cap(lo[3], up2[3], up2[0], lo[0], 0);
            }
            // Tx(k) is the tread height after k risers; rail stations sit HandRail above it.
            float Tx(int k) => zb + r * k;
            // handrail profile stations (y, height, kind): start, each flight
            // start/end, and the top extension
            var Pl = new List<float[]>();
            // The first station lies one tread before the first nosing, at zb + HandRail. The line
            // from it to the first flight's end station therefore passes HandRail above every
            // nosing: at y = 2.8 in the example it is at zb + r + 0.9.
            Pl.Add(new[] { ys[1] - Tread, Tx(0) + HandRail, 0f });
            {
                var cols = new List<int> { 0 };
                int acc = 0;
                // Cumulative riser counts at the flight boundaries, from 0 up to n; {0, 4, 7} in
                // the example, giving stations (2.5, 0), (3.7, 2), (4.9, 1), (5.8, 2) and (6.1, 3)
                // by y and kind.
                for (int f = 0; f < R.Flights.Length - 1; f++) { acc += R.Flights[f]; cols.Add(acc); }
                cols.Add(n);
                for (int cc = 0; cc + 1 < cols.Count; cc++)
                {
                    // First and last riser of flight cc. An empty flight, such as the second of
                    // {1, 0}, has fe < fs and adds no station.
                    int fs = cols[cc] + 1, fe = cols[cc + 1];
                    if (fe < fs) continue;
                    if (cc > 0) Pl.Add(new[] { ys[fs] - Tread, Tx(fs - 1) + HandRail, 1f });
                    Pl.Add(new[] { ys[fe], Tx(fe) + HandRail, 2f });
                }
                Pl.Add(new[] { ys[n] + Tread, Tx(n) + HandRail, 3f });
            }
            // Linear interpolation of rail height over the first station pair whose y range holds
            // y; NaN outside the stations.
            System.Func<float, float> portY = y =>
            {
                for (int i = 0; i + 1 < Pl.Count; i++)
                {
                    if (Pl[i][0] - 1e-6f <= y && y <= Pl[i + 1][0] + 1e-6f)
                        return Pl[i][1] + (Pl[i + 1][1] - Pl[i][1]) * (y - Pl[i][0]) / (Pl[i + 1][0] - Pl[i][0]);
                }
                return float.NaN;
            };
            float wallOk = 0.010000001f;
            var xw = new[] { 24.0f, 29.0f };
            var xh = new[] { 24.08f, 28.92f };
            // Low points get a short wall bracket, all others a post from the
            // walk surface up to the rail.
            System.Action<int, float, float, string> post = (side, y, z, tagP) =>
            {
                // A bracket runs across at height z from the wall face at xw to the rail line at
                // xh, with a 3 cm section. Posts are 5 cm and rise from F at xh; the tag
                // hand_bracket survives only on brackets, otherwise becoming hand_post or
                // hand_end_post.
                if (z <= wallOk)
                {
                    AddBar(tagP, ks(xw[side], y, z), ks(xh[side], y, z), 0.03f);
                    return;
                }
                AddBar(tagP == "hand_end" ? "hand_end_post" : "hand_post",
                    ks(xh[side], y, F(xh[side], y)),
                    ks(xh[side], y, z), 0.05f);
            };
            // Side 0 is the west rail at x = 24.08, side 1 the east rail at 28.92.
            for (int b = 0; b < 2; b++)
            {
                for (int i = 0; i + 1 < Pl.Count; i++)
                {
                    float ya = Pl[i][0], za = Pl[i][1], yb = Pl[i + 1][0], zb2 = Pl[i + 1][1];
                    bool extDown = Pl[i + 1][2] == 3f;
                    // A flat pair not ending at the top extension is a landing, a pair ending at
                    // it is hand_ext_top, and any other is a flight. In the example that gives
                    // flight, landing, flight, ext_top.
                    string tag = Mathf.Abs(zb2 - za) < 1e-6f && !extDown ? "hand_landing"
                               : extDown ? "hand_ext_top" : "hand_flight";
                    AddBar(tag, ks(xh[b], ya, za), ks(xh[b], yb, zb2), 0.05f);
                    if (tag == "hand_flight")
                    {
                        // a bracket every 4th riser, plus the last one
                        var br = new List<int>();
                        // Candidates are risers whose ys[k] + RiserMax lies strictly inside the
                        // segment. Brackets go on every fourth candidate from the first, plus the
                        // last when it was not already hit: six candidates give indices 0, 4 and
                        // 5, five give 0 and 4.
                        for (int k = 1; k <= n; k++) { float t = ys[k] + RiserMax; if (t > ya && t < yb) br.Add(k); }
                        for (int bi = 0; bi < br.Count; bi += 4)
                        {
                            float t = ys[br[bi]] + RiserMax; post(b, t, portY(t), "hand_bracket");
                        }
                        if (br.Count > 0 && (br.Count - 1) % 4 != 0)
                        {
                            float t = ys[br[br.Count - 1]] + RiserMax;
                            post(b, t, portY(t), "hand_bracket");
                        }
                    }
                    else if (tag == "hand_landing")
                    {
                        float len = yb - ya;
                        var mids = new List<float>();
                        // landing span -> brackets at most 1.2 m apart
                        if (len > 0.25f)
                        {
                            // Places m + 1 evenly spaced brackets from 0.1 m inside each end. A
                            // 1.2 m landing gives m = ceil(1.0 / 1.2) = 1, so brackets at ya + 0.1
                            // and ya + 1.1; segments of 0.25 m or less get one at the midpoint.
                            int m = Mathf.Max(1, Mathf.CeilToInt((len - 0.2f) / 1.2f));
                            for (int q = 0; q <= m; q++) mids.Add(ya + 0.1f + (len - 0.2f) * q / m);
                        }
                        else mids.Add((ya + yb) / 2f);
                        foreach (float t in mids) post(b, t, portY(t), "hand_bracket");
                    }
                }
                // Each side ends with a return at the first station's exact height and an end
                // fitting 5 cm short of the top station; hand_ext_top segments get no brackets of
                // their own.
                post(b, Pl[0][0], Pl[0][1], "hand_return");
                {
                    float endFoot = Pl[Pl.Count - 1][0] - 0.05f;
                    post(b, endFoot, portY(endFoot), "hand_end");
                }
            }
            // guard rails on both cheek walls up to the last point where the
            // drop below the walk exceeds 0.6 m
            float guardW = 0.085f;
            // Both sides scan y in 0.1 m steps up to run at x = 24. guardTop is the last sample
            // whose surface lies more than 0.6 m below Zw, and a side with none gets no guard.
            foreach (float wx in new[] { 23.7f, 29.3f })
            {
                float guardTop = 0f;
                for (int am = 0; am <= (int)(run * 10f); am++)
                {
                    float y0 = am / 10f;
                    if (Zw - F(24f, y0) > 0.6f) guardTop = y0;
                }
                if (guardTop <= 0f) continue;
                // Top and low rails run at 1.185 and 0.185, which is 1.10 and 0.10 above guardW,
                // the coping top.
                AddBar("guard_top", ks(wx, 0.05f, guardW + 1.10f),
                    ks(wx, guardTop, guardW + 1.10f), Cope);
                AddBar("guard_low", ks(wx, 0.05f, guardW + 0.10f), ks(wx, guardTop, guardW + 0.10f), Zd);
                // At least two posts are spaced evenly from y = 0.05 to guardTop, no more than
                // RestDepth apart, and balusters fill between at most 0.12 apart. Example:
                // guardTop 3.0 gives a 2.95 m span, posts at 0.05, 1.525 and 3.0, and ceil(24.58)
                // = 25 gaps, so 24 balusters about 0.118 m apart.
                int braces = Mathf.Max(2,
                    Mathf.CeilToInt((guardTop - 0.05f) / RestDepth) + 1);
                for (int b = 0; b < braces; b++)
                {
                    float yb = 0.05f + (guardTop - 0.05f) * b / (braces - 1);
                    AddBar("guard_post", ks(wx, yb, guardW), ks(wx, yb, guardW + 1.10f), Cope);
                }
                int rails = Mathf.CeilToInt((guardTop - 0.05f) / 0.12f);
                for (int b = 1; b < rails; b++)
                {
                    float yb = 0.05f + (guardTop - 0.05f) * b / rails;
                    AddBar("guard_baluster", ks(wx, yb, guardW + 0.10f),
                        ks(wx, yb, guardW + 1.10f), Zw);
                }
            }
            // drive slab 53..60 sloping from the ground to the deck level
            // over AisleY, with paving edge strips on both sides
            System.Func<float, float> sd = x => seam(x);
            // Linear in y for each x, from the ground at y = 0 to Zd at y = AisleY, so the slab's
            // far edge is flat at Zd.
            System.Func<float, float, float> sdslab = (x, y) =>
                sd(x) * (1f - y / AisleY) + Zd * (y / AisleY);
            // The grid has 14 columns 0.5 m wide over x 53..60 and 10 rows of 0.83 m.
            var xsSd = new List<float>();
            for (int i = 0; i <= 14; i++) xsSd.Add(53f + 0.5f * i);
            var ysSd = new List<float>();
            for (int i = 0; i <= 10; i++) ysSd.Add(AisleY * i / 10f);
            for (int a = 0; a + 1 < ysSd.Count; a++)
            {
                for (int b = 0; b + 1 < xsSd.Count; b++)
                    Q("asphalt", cAsp, ks(xsSd[b], ysSd[a], sdslab(xsSd[b], ysSd[a])),
                        ks(xsSd[b + 1], ysSd[a], sdslab(xsSd[b + 1], ysSd[a])),
                        ks(xsSd[b + 1], ysSd[a + 1], sdslab(xsSd[b + 1], ysSd[a + 1])),
                        ks(xsSd[b], ysSd[a + 1], sdslab(xsSd[b], ysSd[a + 1])), hUp);
                // Edge strips sit 5 mm inside the slab edges and fill from the slab up to Zd,
                // tapering to zero height at y = AisleY. The face hint is +x on the west strip and
                // -x on the east while the strip's mean slab height is below Zd, reversed
                // otherwise.
                foreach (float[] pair in new[] { new[] { 53.005f, 1f }, new[] { 59.995f, -1f } })
                {
                    float cxe = pair[0]; float o = pair[1];
                    float zEa = sdslab(cxe, ysSd[a]), zEb = sdslab(cxe, ysSd[a + 1]);
                    Vector3 face = (zEa + zEb) * 0.5f < Zd ? ks(o, 0f, 0f) : ks(-o, 0f, 0f);
                    Q("paving", cPave, ks(cxe, ysSd[a], zEa), ks(cxe, ysSd[a + 1], zEb),
                        ks(cxe, ysSd[a + 1], Zd), ks(cxe, ysSd[a], Zd), face);
                }
            }
            return R;
        }

        // Makes every tangent orthogonal to its normal.
        static void OrthoTangents(CoalDriveway.MB mb)
        {
            // For each index, removes from the T entry's xyz its component along the N entry. If
            // nothing is left, it uses a cross product with up, or with right when |N.y| is 0.9 or
            // more. The result is normalised and w is kept unchanged. N must have at least as many
            // entries as T.
            for (int i = 0; i < mb.T.Count; i++)
            {
                var nn = mb.N[i];
                var tt = new Vector3(mb.T[i].x, mb.T[i].y, mb.T[i].z);
                tt -= nn * Vector3.Dot(nn, tt);
                if (tt.sqrMagnitude < 1e-12f)
                    tt = Vector3.Cross(nn, Mathf.Abs(nn.y) < 0.9f ? Vector3.up : Vector3.right);
                tt.Normalize();
                mb.T[i] = new Vector4(tt.x, tt.y, tt.z, mb.T[i].w);
            }
        }

        /// <summary>
        /// res must be a non-null Result from Build and inst must carry an LODGroup, since both are
        /// dereferenced unchecked. Each role's child gets a mesh built after OrthoTangents, the
        /// package material and shadows on; the meshes go to Owner so they are destroyed with the
        /// host.
        /// </summary>
        public static Owner Attach(BuildingInstance inst, BuildingPackage pkg, Result res)
        {
            var host = new GameObject("U2 approach trial (B1)");
            host.transform.SetParent(inst.transform, false);
            var owner = host.AddComponent<Owner>();
            owner.Result = res;
            var lg = inst.GetComponent<LODGroup>();
            // GetLODs returns a copy, so the renderer lists are edited on it and written back with
            // SetLODs; bounds are then recalculated to take in the new renderers.
            var lods = lg.GetLODs();
            var mrs = new List<MeshRenderer>();
            foreach (var kv in res.Roles)
            {
                var child = new GameObject("approach " + kv.Key);
                child.transform.SetParent(host.transform, false);
                OrthoTangents(kv.Value);
                var mesh = kv.Value.ToMesh("approach_" + kv.Key);
                owner.Meshes.Add(mesh);
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = child.AddComponent<MeshRenderer>();
                mr.sharedMaterial = pkg.Material;
                mr.shadowCastingMode = ShadowCastingMode.On;
                mr.receiveShadows = true;
                mrs.Add(mr);
                inst.AddExtra(mr);
            }
            // Add the approach renderers to every LOD.
            for (int i = 0; i < lods.Length; i++)
            {
                // Each LOD keeps its own renderers and gains every approach renderer, so the
                // approach shows unchanged at every LOD level.
                var rr = new List<Renderer>(lods[i].renderers);
                rr.AddRange(mrs);
                lods[i].renderers = rr.ToArray();
            }
            lg.SetLODs(lods); lg.RecalculateBounds();
            return owner;
        }

        public static int TriCount(Result r)
        {
            int n = 0;
            foreach (var kv in r.Roles) n += kv.Value.I.Count / 3;
            return n;
        }

        public static string Json(Result r)
        {
            // The invariant culture keeps the decimal separator a point whatever the machine
            // locale. y_start lists YStart[1..Risers], and each bar becomes an array of its tag
            // followed by the coordinates of A and then B.
            var ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.Append("{ \"finish\": \"" + (Finish ? "detail" : "plain") + "\", \"plain_triangles\": " + r.PlainTriangles + ", \"generated_triangles\": "
                + TriCount(r) + ", \"risers\": " + r.Risers + ", \"riser_m\": "
                + r.Riser.ToString("0.00000", ci) + ", \"far_edge_zb_m\": " + r.Zb.ToString("0.00000", ci)
                + ", \"drop_m\": " + r.Drop.ToString("0.00000", ci)
                + ", \"run_m\": " + r.Run.ToString("0.000", ci)
                + ", \"flights\": [" + string.Join(", ", System.Array.ConvertAll(r.Flights, f => f.ToString())) + "], \"y_start\": [");
            for (int k = 1; k <= r.Risers; k++) sb.Append((k > 1 ? ", " : "") + r.YStart[k].ToString("0.000", ci));
            sb.Append("], \"bars\": [");
            for (int i = 0; i < r.Bars.Count; i++)
            {
                var b = r.Bars[i];
                sb.Append((i > 0 ? ", " : "") + $"[\"{b.Tag}\", {b.A.x.ToString("0.0000", ci)}, {b.A.y.ToString("0.0000", ci)}, {b.A.z.ToString("0.0000", ci)}, {b.B.x.ToString("0.0000", ci)}, {b.B.y.ToString("0.0000", ci)}, {b.B.z.ToString("0.0000", ci)}]");
            }
            sb.Append("] }");
            return sb.ToString();
        }

        /// <summary>Owns the generated meshes and destroys them with the object.</summary>
        public sealed class Owner : MonoBehaviour
        {
            /// <summary>
            /// The Build result this approach was made from.
            /// </summary>
            public Result Result;
            /// <summary>
            /// Filled by Attach with one mesh per role.
            /// </summary>
            public readonly List<Mesh> Meshes = new List<Mesh>();
            void OnDestroy()
            {
                // Destroy is used in play mode and DestroyImmediate in edit mode, where Destroy
                // cannot be used. Unity's null comparison skips meshes already destroyed
                // elsewhere.
                foreach (var m in Meshes)
                    if (m != null) { if (Application.isPlaying) UnityEngine.Object.Destroy(m); else UnityEngine.Object.DestroyImmediate(m); }
            }
        }
    }
}
