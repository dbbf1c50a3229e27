/*
 * Fits commercial bench and planter nodes of a building onto uneven ground. Apply first clears
 * what an earlier build left. It then traces each LOD0 planter or fitting part's footprint with
 * Outlines, reads the ground under it with Range, and lifts every part of that node to the highest
 * ground found. For each of LOD0 to LOD2 whose lowest point and outline count agree with LOD0, it
 * builds walls from that seat down to the ground with AddWalls and EdgePoints. The walls are
 * either merged into the part's own mesh through Combine, or gathered per LOD into one extra
 * renderer that joins the LODGroup. ToSrc and ToObj convert between the mesh's y-up frame and the
 * z-up frame that all footprint and ground math uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CitySim.Simulation.Core;
using UnityEngine;

namespace CitySim.Buildings
{
    /// <summary>
    /// Gives commercial-center bench and flower-planter nodes a fitted base at every LOD. Each node's
    /// footprint is the mesh's own bottom face, or the hull of its lowest vertices when no bottom face
    /// remains. The node is raised to the highest ground under that footprint, and walls run from that
    /// seat down to the sampled ground along every outline edge.
    /// </summary>
    public static class CommercialFittedBases
    {
        /// <summary>
        /// GameData key that turns the feature on when its integer value is 1.
        /// </summary>
        public const string SwitchKey = "grading.commercial_fitted_bases_trial";

        /// <summary>
        /// A non-negative Override decides alone: 1 means on and any other value means off.
        /// Otherwise the data must be non-null, hold the key, and have the value 1.
        /// </summary>
        public static bool On(GameData d) => Override >= 0 ? Override == 1
            : d != null && d.Has(SwitchKey) && d.Int(SwitchKey) == 1;

        /// <summary>
        /// -1 leaves the decision to GameData; 0 or 1 forces the switch off or on regardless of
        /// data.
        /// </summary>
        public static int Override = -1;

        /// <summary>
        /// Tuning values for Apply. The heights and lengths are in the z-up frame produced by
        /// ToSrc.
        /// </summary>
        public sealed class Settings
        {
            /// <summary>
            /// Vertices no more than this above the part's lowest vertex count as bottom when
            /// Outlines classifies triangles and picks hull points.
            /// </summary>
            public float OutlineBandM = 0.002f;
            /// <summary>
            /// A "fitting" part becomes a bench only with at least this many footprint outlines;
            /// with fewer it is skipped.
            /// </summary>
            public int BenchMinFeet = 2;
            /// <summary>
            /// Wall cut length for LOD0, LOD1 and LOD2. A value of zero or less, which is the
            /// default, cuts at the ground's own breakpoints instead.
            /// </summary>
            public float[] WallStepM = new float[3];
            /// <summary>
            /// A wall end less than this below the seat counts as touching the ground. A run with
            /// both ends this close gets no triangle.
            /// </summary>
            public float MinDropM = 0.0005f;
            /// <summary>
            /// A lower LOD whose lowest point differs from LOD0's by more than this keeps its
            /// authored base and gets no walls.
            /// </summary>
            public float SameBaseTolM = 0.002f;
            public bool WallsIntoNode = true;
            /// <summary>
            /// Passed to EdgePoints as its height tolerance. A wall cut is kept only where the
            /// ground strays more than this from the straight line between neighbouring kept cuts;
            /// zero or less keeps every cut.
            /// </summary>
            public float CollinearTolM = 0.001f;

            /// <summary>
            /// With no outline_band_m key, every default stands. With that key present, band, feet,
            /// drop, base tolerance and all three wall steps are read together; only
            /// walls_into_node and collinear_tolerance_m are optional.
            /// </summary>
            public static Settings Read(GameData d)
            {
                var s = new Settings();
                if (d == null || !d.Has("grading.commercial_fitted_bases.outline_band_m")) return s;
                s.OutlineBandM = (float)d.Number("grading.commercial_fitted_bases.outline_band_m");
                s.BenchMinFeet = d.Int("grading.commercial_fitted_bases.bench_min_feet");
                s.MinDropM = (float)d.Number("grading.commercial_fitted_bases.min_drop_m");
                s.SameBaseTolM = (float)d.Number("grading.commercial_fitted_bases.same_base_tolerance_m");
                s.WallStepM = new[] {
                    (float)d.Number("grading.commercial_fitted_bases.wall_step_m_lod0"),
                    (float)d.Number("grading.commercial_fitted_bases.wall_step_m_lod1"),
                    (float)d.Number("grading.commercial_fitted_bases.wall_step_m_lod2") };
                if (d.Has("grading.commercial_fitted_bases.walls_into_node"))
                    s.WallsIntoNode = d.Int("grading.commercial_fitted_bases.walls_into_node") == 1;
                if (d.Has("grading.commercial_fitted_bases.collinear_tolerance_m"))
                    s.CollinearTolM = (float)d.Number("grading.commercial_fitted_bases.collinear_tolerance_m");
                return s;
            }
        }

        /// <summary>
        /// Diagnostic record for one fitted node, filled by Apply.
        /// </summary>
        public sealed class PartRecord
        {
            public string Node;          // part name after the LOD tag
            public string Kind;          // "bench" / "planter"
            public int Feet;
            /// <summary>
            /// Lowest LOD0 vertex height in the z-up frame; ShiftZ is measured from it.
            /// </summary>
            public float AuthoredBaseZ;
            public float SeatZ;          // highest ground under the footprint
            public float ShiftZ;         // the node's parts are moved up by this much
            /// <summary>
            /// Lowest and highest ground found by Range over all of the node's outlines.
            /// </summary>
            public float GroundMin, GroundMax;
            public float ExposedMax, ExposedMean;   // against the fitted seat
            /// <summary>
            /// Summed edge length of all LOD0 outlines; ExposedMean divides by it.
            /// </summary>
            public float PerimeterM;
            public Vector2 ExposedAt, GroundMaxAt;
            public Vector2[][] Outlines;
            public string OutlineSource;
            public readonly List<string> Notes = new List<string>();
            public readonly bool[] Walls = new bool[3];   // emitted on LOD0/1/2
            /// <summary>
            /// Stays NaN for any LOD at which no part of the node is found.
            /// </summary>
            public readonly float[] LodLowestZ = { float.NaN, float.NaN, float.NaN };
        }

        /// <summary>
        /// Everything one Apply call produced, for inspection and for later cleanup.
        /// </summary>
        public sealed class Result
        {
            public bool Active;
            public double BuildMilliseconds;
            public readonly List<PartRecord> Parts = new List<PartRecord>();
            /// <summary>
            /// Tails of the nodes that were fitted.
            /// </summary>
            public readonly HashSet<string> Handled = new HashSet<string>();
            /// <summary>
            /// Filled only when walls go into one shared mesh per LOD; stays null when walls are
            /// merged into node meshes.
            /// </summary>
            public readonly Mesh[] Meshes = new Mesh[3];
            public readonly MeshRenderer[] Renderers = new MeshRenderer[3];
            /// <summary>
            /// Wall triangle count per LOD. It is accumulated per node in merged mode and set once
            /// per LOD in shared mode.
            /// </summary>
            public readonly int[] Triangles = new int[3];
            /// <summary>Ground segments under each emitted wall run, per LOD.</summary>
            public readonly List<Vector3[]>[] BottomEdges = { new List<Vector3[]>(), new List<Vector3[]>(), new List<Vector3[]>() };
            /// <summary>Wall vertices emitted per LOD.</summary>
            public readonly List<Vector3>[] WallVertices = { new List<Vector3>(), new List<Vector3>(), new List<Vector3>() };
            /// <summary>Nodes whose walls were merged into their own mesh.</summary>
            public readonly List<NodeWalls> InNode = new List<NodeWalls>();
        }

        /// <summary>
        /// One merged node mesh. FirstWallVertex is the source mesh's vertex count, which is where
        /// the appended wall vertices begin.
        /// </summary>
        public sealed class NodeWalls
        {
            public int Lod;
            public string Node;
            public Mesh Mesh;
            public int FirstWallVertex;
            public MeshRenderer Renderer;
        }

        /// <summary>
        /// ToSrc swaps y and z and scales by 16, and ToObj undoes it. For example, ToSrc(1,2,3)
        /// gives (16,48,32), and ToObj(16,48,32) gives back (1,2,3).
        /// </summary>
        static Vector3 ToSrc(Vector3 o) => new Vector3(o.x, o.z, o.y) * 16f;
        static Vector3 ToObj(float sx, float sy, float sz) => new Vector3(sx, sz, sy) / 16f;

        /// <summary>
        /// Skips "_LOD" and the two characters after it. For example, "Seat_LOD0_bench" finds
        /// "_LOD" at 4 and returns the text from index 10, which is "bench".
        /// </summary>
        public static string TailOf(BuildingPackage.Part p) => p.Name.Substring(p.Name.IndexOf("_LOD", StringComparison.Ordinal) + 6);

        /// <summary>
        /// Shoelace signed area, positive for counter-clockwise order. For example,
        /// (0,0),(1,0),(1,1),(0,1) sums 0+1+1+0 = 2 and halves to 1.
        /// </summary>
        static float Area(IList<Vector2> p)
        {
            float a = 0;
            for (int i = 0; i < p.Count; i++) { var u = p[i]; var v = p[(i + 1) % p.Count]; a += u.x * v.y - v.x * u.y; }
            return 0.5f * a;
        }

        /// <summary>
        /// Even-odd ray cast toward +x: each edge that straddles q's y and crosses to the right of
        /// q flips the result. A point lying exactly on an edge may come out either way.
        /// </summary>
        static bool Inside(Vector2[] poly, Vector2 q)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                if ((poly[i].y > q.y) != (poly[j].y > q.y)
                    && q.x < (poly[j].x - poly[i].x) * (q.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>The mesh's own bottom face, as footprint polygons: the bottom triangles' boundary edges are
        /// traced into closed loops, collinear corners are dropped, and loops lying inside a larger loop are
        /// discarded. Without any loop, the hull of the lowest vertices is used.</summary>
        public static List<Vector2[]> Outlines(BuildingPackage.Part part, float band,
            out float zMin, out string source, out Vector2 uv)
        {
            var mesh = part.Mesh;
            var verts = mesh.vertices;
            var uvs = new List<Vector2>();
            // If the mesh has no channel-0 UVs, the list stays shorter than the vertex list, and
            // every UV step below is skipped, so uv stays zero.
            mesh.GetUVs(0, uvs);
            var tris = mesh.triangles;

            // All footprint work happens in the z-up frame; zMin is the height that the band is
            // measured from.
            var src = new Vector3[verts.Length];
            zMin = float.MaxValue;
            for (int i = 0; i < verts.Length; i++)
            {
                src[i] = ToSrc(verts[i]);
                zMin = Mathf.Min(zMin, src[i].z);
            }

            uv = Vector2.zero;
            int uvCount = 0;
            var corners = new Dictionary<Key, Vector2>();
            var bottomTris = new List<int>();
            // A triangle is bottom when all three corners lie within the band. A non-bottom
            // triangle that touches the band and is near vertical (normal z below 0.01) is a side
            // face: its corner UVs are averaged into uv so the walls can reuse the side texture.
            for (int t = 0; t < tris.Length; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                bool bottom = src[a].z <= zMin + band && src[b].z <= zMin + band && src[c].z <= zMin + band;
                if (!bottom)
                {
                    var n = Vector3.Cross(src[b] - src[a], src[c] - src[a]);
                    bool flat = (src[a].z <= zMin + band || src[b].z <= zMin + band || src[c].z <= zMin + band)
                                && n.sqrMagnitude > 1e-12f && Mathf.Abs(n.normalized.z) < 0.01f;
                    if (flat && uvs.Count == verts.Length)
                        foreach (int i in new[] { a, b, c }) { uv += uvs[i]; uvCount++; }
                    continue;
                }
                bottomTris.Add(t);
            }
            // When no side face is found, the walls take the UV of the first bottom triangle's
            // first corner.
            if (uvCount > 0) uv /= uvCount;
            else if (uvs.Count == verts.Length && bottomTris.Count > 0) uv = uvs[tris[bottomTris[0]]];

            var polys = new List<Vector2[]>();
            source = "bottom faces";
            if (bottomTris.Count > 0)
            {
                // Directed edges of the bottom triangles, keyed by quantised x and y only. An edge
                // whose ends quantise to the same key is skipped.
                var next = new Dictionary<Key, List<Key>>();
                var incoming = new Dictionary<Key, List<Key>>();
                foreach (int t in bottomTris)
                    for (int k = 0; k < 3; k++)
                    {
                        var pa = src[tris[t + k]];
                        var pb = src[tris[t + (k + 1) % 3]];
                        var ka = new Key(pa);
                        var kb = new Key(pb);
                        if (ka.Equals(kb)) continue;
                        corners[ka] = new Vector2(pa.x, pa.y);
                        corners[kb] = new Vector2(pb.x, pb.y);
                        if (!next.TryGetValue(ka, out var ns)) next[ka] = ns = new List<Key>();
                        if (!ns.Contains(kb)) ns.Add(kb);
                    }
                // An edge whose reverse also exists is shared by two bottom triangles and lies
                // inside the face, so it is dropped. incoming[k] ends up holding the boundary
                // edges that leave k.
                foreach (var kv in next)
                    foreach (var nb in kv.Value)
                    {
                        if (next.TryGetValue(nb, out var back) && back.Contains(kv.Key)) continue;
                        if (!incoming.TryGetValue(kv.Key, out var ins)) incoming[kv.Key] = ins = new List<Key>();
                        ins.Add(nb);
                    }
                var starts = new List<Key>(incoming.Keys);
                // Starting keys are sorted by X, then Y, so the loops are traced in the same order
                // on every run.
                starts.Sort((p, q) => p.X != q.X ? p.X.CompareTo(q.X) : p.Y.CompareTo(q.Y));
                // Each step consumes one boundary edge until the walk returns to its start, so
                // every edge is used at most once. A walk that dead-ends, or closes with fewer
                // than three corners, is dropped along with the edges it consumed.
                foreach (var start in starts)
                    while (incoming[start].Count > 0)
                    {
                        var chain = new List<Key> { start };
                        var cur = start;
                        bool closed = false;
                        for (int guard = 0; guard < 100000; guard++)
                        {
                            if (!incoming.TryGetValue(cur, out var left) || left.Count == 0) break;
                            var nxt = left[0];
                            left.RemoveAt(0);
                            if (nxt.Equals(start)) { closed = true; break; }
                            chain.Add(nxt);
                            cur = nxt;
                        }
                        if (!closed || chain.Count < 3) continue;
                        var poly = new List<Vector2>();
                        foreach (var k in chain) poly.Add(corners[k]);
                        // Loops are made counter-clockwise, which AddWalls relies on to point its
                        // walls outward.
                        if (Area(poly) < 0) poly.Reverse();

                        // Removes one corner whose cross product is below 1e-5 per pass, then
                        // rescans. For example, in (0,0),(1,0),(2,0),(2,1),(0,1), the corner (1,0)
                        // has cross 0 and goes. The polygon never drops below three corners.
                        bool trimmed = true;
                        while (trimmed && poly.Count > 3)
                        {
                            trimmed = false;
                            for (int i = 0; i < poly.Count; i++)
                            {
                                var p0 = poly[(i + poly.Count - 1) % poly.Count];
                                var p1 = poly[i];
                                var p2 = poly[(i + 1) % poly.Count];
                                float cross = (p1.x - p0.x) * (p2.y - p0.y) - (p1.y - p0.y) * (p2.x - p0.x);
                                if (Mathf.Abs(cross) < 1e-5f) { poly.RemoveAt(i); trimmed = true; break; }
                            }
                        }
                        // Loops with area of 1e-4 or less are dropped as slivers.
                        if (poly.Count >= 3 && Area(poly) > 1e-4f) polys.Add(poly.ToArray());
                    }

                // A loop whose first corner and middle corner both lie inside a larger loop is
                // treated as inner and discarded. Only the outermost rings survive, so two
                // separate feet give two outlines.
                var kept = new List<Vector2[]>();
                foreach (var p in polys)
                {
                    bool inner = false;
                    foreach (var q in polys)
                        if (q != p && Area(q) > Area(p) && Inside(q, p[0]) && Inside(q, p[p.Length / 2]))
                            inner = true;
                    if (!inner) kept.Add(p);
                }
                polys = kept;
            }

            // When no bottom-face loop survives, the footprint becomes the convex hull of the
            // distinct in-band vertices. Fewer than three such points leave the list empty.
            if (polys.Count == 0)
            {
                source = "hull of the lowest vertices";
                var pts = new List<Vector2>();
                var seen = new HashSet<Key>();
                for (int i = 0; i < src.Length; i++)
                    if (src[i].z <= zMin + band && seen.Add(new Key(src[i]))) pts.Add(new Vector2(src[i].x, src[i].y));
                var h = Hull(pts);
                if (h.Length >= 3) polys.Add(h);
            }

            // Outlines are ordered by centre x, then y, so the order does not depend on tracing
            // order.
            polys.Sort((p, q) => { float px = Centre(p).x, qx = Centre(q).x; return px == qx ? Centre(p).y.CompareTo(Centre(q).y) : px.CompareTo(qx); });
            return polys;
        }

        /// <summary>
        /// Plain average of the corners, not the area centroid.
        /// </summary>
        public static Vector2 Centre(Vector2[] p)
        {
            var c = Vector2.zero;
            foreach (var v in p) c += v;
            return c / p.Length;
        }

        /// <summary>
        /// Monotone-chain convex hull: a lower pass and an upper pass over points sorted by x, then
        /// y. Turns with cross product at or below zero are popped, so collinear points drop out
        /// and the hull runs counter-clockwise.
        /// </summary>
        static Vector2[] Hull(List<Vector2> pts)
        {
            pts.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            // With fewer than three points, they come back sorted but unhulled.
            if (pts.Count < 3) return pts.ToArray();
            float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
            var h = new List<Vector2>();
            int k = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                while (k >= 2 && Cross(h[k - 2], h[k - 1], pts[i]) <= 0) { h.RemoveAt(k - 1); k--; }
                h.Add(pts[i]); k++;
            }
            // t keeps the upper pass from popping into the finished lower chain.
            for (int i = pts.Count - 2, t = k + 1; i >= 0; i--)
            {
                while (h.Count >= t && Cross(h[h.Count - 2], h[h.Count - 1], pts[i]) <= 0) h.RemoveAt(h.Count - 1);
                h.Add(pts[i]);
            }
            // The upper pass ends on the first point again, so that duplicate is removed.
            h.RemoveAt(h.Count - 1);
            return h.ToArray();
        }

        /// <summary>Lowest and highest ground over a polygon, read at its corners, at every breakpoint along
        /// its edges and at every ground grid point inside it.</summary>
        public static void Range(Vector2[] poly, FrontageGround g, out float lo, out float hi, out Vector2 atLo, out Vector2 atHi)
        {
            float mn = float.MaxValue, mx = float.MinValue;
            Vector2 amn = poly[0], amx = poly[0];
            var ts = new List<float>();
            // Reads the ground once and keeps the lowest and highest values together with where
            // they occurred.
            void Take(Vector2 q)
            {
                float h = g.Height(q.x, q.y);
                if (h < mn) { mn = h; amn = q; }
                if (h > mx) { mx = h; amx = q; }
            }
            for (int i = 0; i < poly.Length; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % poly.Length];
                Take(a);
                ts.Clear();
                // Breaks fills ts with fractions along a to b; each edge's end b is read as the
                // next edge's corner.
                g.Breaks(a, b, ts);
                foreach (var f in ts) Take(a + f * (b - a));
            }
            // The grid points inside the footprint are read as well, so no ground vertex under it is missed.
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (var q in poly)
            {
                minX = Mathf.Min(minX, q.x); maxX = Mathf.Max(maxX, q.x);
                minY = Mathf.Min(minY, q.y); maxY = Mathf.Max(maxY, q.y);
            }
            // Grid index span of the bounding box. The 1e-4 slack keeps points lying on the box
            // edge. For example, origin 0, step 0.5 and minX 1.0 give ceil(2 - 1e-4) = 2, so x =
            // 1.0 is tested.
            int i0 = Mathf.CeilToInt((minX - g.OriginX) / g.Step - 1e-4f);
            int i1 = Mathf.FloorToInt((maxX - g.OriginX) / g.Step + 1e-4f);
            int j0 = Mathf.CeilToInt((minY - g.OriginY) / g.Step - 1e-4f);
            int j1 = Mathf.FloorToInt((maxY - g.OriginY) / g.Step + 1e-4f);
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    // Grid points are assumed at origin plus whole multiples of Step; only those
                    // inside the polygon are read.
                    var q = new Vector2(g.OriginX + i * g.Step, g.OriginY + j * g.Step);
                    if (Inside(poly, q)) Take(q);
                }
            lo = mn;
            hi = mx;
            atLo = amn;
            atHi = amx;
        }

        /// <summary>Cuts an edge into runs for the wall: at the ground's breakpoints when no step is given,
        /// otherwise at equal steps no longer than the step. With a tolerance, only the cuts needed to keep the
        /// ground within it are kept; without one, every cut is kept. The edge's end is left to the next edge.</summary>
        static void EdgePoints(Vector2 a, Vector2 b, FrontageGround g, float step, float tol, List<Vector2> outPts, List<float> ts)
        {
            ts.Clear();
            // No step given: cuts fall at the ground's breakpoints along the edge.
            if (step <= 0) g.Breaks(a, b, ts);
            else
            {
                // The smallest piece count whose pieces are no longer than step. For example,
                // length 1.0 and step 0.3 give ceil(3.33) = 4 pieces, cut at 0.25, 0.5 and 0.75.
                // The 1e-4 slack stops an exact multiple from gaining a piece.
                int n = Mathf.Max(1, Mathf.CeilToInt((b - a).magnitude / step - 1e-4f));
                for (int s = 1; s < n; s++) ts.Add((float)s / n);
            }
            ts.Sort();
            // Cuts that coincide with the previous one or with the edge's end are one point.
            var cut = new List<float> { 0f };
            foreach (var t in ts)
                if (t - cut[cut.Count - 1] >= 1e-6f && 1f - t >= 1e-6f) cut.Add(t);
            cut.Add(1f);
            // The edge's start and end are always kept.
            var mandatory = new bool[cut.Count];
            mandatory[0] = mandatory[cut.Count - 1] = true;
            if (tol <= 0) for (int i = 0; i < mandatory.Length; i++) mandatory[i] = true;
            // Splits each run at the cut whose ground strays farthest from the straight line between its ends,
            // as long as that distance exceeds the tolerance.
            if (tol > 0 && cut.Count > 2)
            {
                var zs = new float[cut.Count];
                for (int i = 0; i < cut.Count; i++)
                {
                    var q = a + cut[i] * (b - a);
                    zs[i] = g.Height(q.x, q.y);
                }
                var stack = new Stack<int[]>();
                stack.Push(new[] { 0, cut.Count - 1 });
                while (stack.Count > 0)
                {
                    var run = stack.Pop();
                    int worst = -1;
                    float worstErr = tol;
                    for (int i = run[0] + 1; i < run[1]; i++)
                    {
                        float u = (cut[i] - cut[run[0]]) / (cut[run[1]] - cut[run[0]]);
                        float err = Mathf.Abs(zs[i] - Mathf.Lerp(zs[run[0]], zs[run[1]], u));
                        if (err > worstErr) { worstErr = err; worst = i; }
                    }
                    if (worst >= 0)
                    {
                        mandatory[worst] = true;
                        stack.Push(new[] { run[0], worst });
                        stack.Push(new[] { worst, run[1] });
                    }
                }
            }
            // The final cut at 1 is left out; the next edge's start supplies that point, so a
            // closed polygon produces each corner once.
            for (int i = 0; i < cut.Count - 1; i++)
                if (mandatory[i]) outPts.Add(a + cut[i] * (b - a));
        }

        /// <summary>
        /// Does nothing for a null instance or one that never got an owner component.
        /// </summary>
        public static void Release(BuildingInstance inst)
        {
            if (inst == null) return;
            var owner = inst.GetComponent<FittedBasesOwner>();
            if (owner != null) owner.Release(inst);
        }

        /// <summary>
        /// Gets the instance's owner component, adding one the first time.
        /// </summary>
        static FittedBasesOwner OwnerOf(BuildingInstance inst)
        {
            var owner = inst.GetComponent<FittedBasesOwner>();
            return owner != null ? owner : inst.gameObject.AddComponent<FittedBasesOwner>();
        }

        /// <summary>Raises every planter and bench node of <paramref name="pkg"/> to the highest ground under
        /// its footprint and adds walls from there down to the ground at each LOD whose base and outline count
        /// match LOD0. Off, it only removes what an earlier build left.</summary>
        public static Result Apply(BuildingPackage pkg, BuildingInstance inst, FrontageGround ground, Settings s, bool on)
        {
            // Rebuilt from scratch each time: what an earlier build left comes off first.
            Release(inst);
            // An empty Result with Active false is returned when the switch is off, after the
            // earlier build has been cleared.
            var res = new Result();
            if (!on) return res;
            var clock = Stopwatch.StartNew();
            res.Active = true;

            // Shared per-LOD wall buffers, used only when WallsIntoNode is false.
            var plural = new Buf[3];
            for (int l = 0; l < 3; l++) plural[l] = new Buf();
            // One record per node tail: the first LOD0 part with a given tail wins, and later ones
            // are skipped.
            var metas = new HashSet<string>();

            foreach (var p in pkg.Parts)
            {
                // Nodes are found through LOD0 parts only; their other LODs are reached below by
                // tail.
                if (p.Lod != 0) continue;
                if (p.Role != "planter" && p.Role != "fitting") continue;
                string node = TailOf(p);
                if (!metas.Add(node)) continue;

                var outlines = Outlines(p, s.OutlineBandM, out float baseZ, out string source, out var uv);
                // Planters always qualify. With BenchMinFeet 2, a fitting with one outline is not
                // a bench and is skipped, as is any node with no outline.
                string kind = p.Role == "planter" ? "planter" : (outlines.Count >= s.BenchMinFeet ? "bench" : null);
                if (kind == null || outlines.Count == 0) continue;

                var rec = new PartRecord { Node = node, Kind = kind, Feet = outlines.Count, AuthoredBaseZ = baseZ,
                    Outlines = outlines.ToArray(), OutlineSource = source };
                float lo = float.MaxValue, hi = float.MinValue;
                foreach (var poly in outlines)
                {
                    Range(poly, ground, out float rlo, out float rhi, out var atLo, out var atHi);
                    if (rlo < lo) lo = rlo;
                    if (rhi > hi) { hi = rhi; rec.GroundMaxAt = atHi; }
                }
                rec.GroundMin = lo;
                rec.GroundMax = hi;
                // The seat sits on the highest ground under any outline, so no footprint point
                // ends up below ground. For example, with a base of 0.1 and highest ground of
                // 0.35, the shift is 0.25, which is 0.015625 in object y. A shift can be negative
                // when the ground lies below the authored base.
                rec.SeatZ = hi;
                rec.ShiftZ = hi - baseZ;
                rec.LodLowestZ[0] = baseZ;
                // Every part of the node, at every LOD, is moved by the same amount.
                foreach (var v in inst.Parts)
                    if (TailOf(v.Part) == node)
                    {
                        // The position is assigned, not added to, so rebuilding never stacks
                        // shifts; any earlier offset or scale on these transforms is overwritten.
                        v.Renderer.transform.localPosition = new Vector3(0, rec.ShiftZ / 16f, 0);
                        v.Renderer.transform.localScale = Vector3.one;
                    }

                {
                    foreach (var q in pkg.Parts)
                    {
                        // Only LOD0 to LOD2 are considered, and parts join a node by matching
                        // tail.
                        if (q.Lod > 2 || TailOf(q) != node) continue;
                        List<Vector2[]> lodOutlines;
                        float lodBase;
                        Vector2 lodUv;
                        // LOD0 reuses the outlines already traced; lower LODs are traced again
                        // from their own meshes.
                        if (q.Lod == 0) { lodOutlines = outlines; lodBase = baseZ; lodUv = uv; }
                        else lodOutlines = Outlines(q, s.OutlineBandM, out lodBase, out _, out lodUv);
                        rec.LodLowestZ[q.Lod] = lodBase;
                        // Walls need the same base height within tolerance and the same outline
                        // count; otherwise only a note is left and that LOD keeps its authored
                        // shape.
                        if (Mathf.Abs(lodBase - baseZ) > s.SameBaseTolM)
                            rec.Notes.Add($"LOD{q.Lod}: lowest point {lodBase:0.###} m against {baseZ:0.###} m at LOD0 (authored gap kept, no walls)");
                        else if (lodOutlines.Count != outlines.Count)
                            rec.Notes.Add($"LOD{q.Lod}: {lodOutlines.Count} outline(s) against {outlines.Count} at LOD0 (no walls)");
                        else
                        {
                            rec.Walls[q.Lod] = true;
                            float step = s.WallStepM[Mathf.Clamp(q.Lod, 0, 2)];
                            // With WallsIntoNode the walls go into the part's own mesh, otherwise into one
                            // shared mesh per LOD.
                            var buf = s.WallsIntoNode ? new Buf() : plural[q.Lod];
                            int wallStart = buf.V.Count;
                            foreach (var poly in lodOutlines)
                                AddWalls(buf, res.BottomEdges[q.Lod], poly, ground, rec.SeatZ, step, s.MinDropM, lodUv,
                                    s.CollinearTolM, s.WallsIntoNode ? rec.ShiftZ : 0);
                            // Recorded in the buffer's own frame, which is shifted when walls are
                            // merged.
                            for (int i = wallStart; i < buf.V.Count; i++) res.WallVertices[q.Lod].Add(buf.V[i]);
                            if (s.WallsIntoNode && buf.V.Count > 0)
                            {
                                var nodePart = inst.Parts.First(x => x.Part == q);
                                int firstWall;
                                // Combine appends the wall vertices after the source vertices;
                                // firstWall receives the source vertex count.
                                var merged = Combine(q.Mesh, buf, q.Mesh.name + "_fitted", out firstWall);
                                OwnerOf(inst).Replace(nodePart.Renderer.GetComponent<MeshFilter>(), q.Mesh, merged);
                                res.Triangles[q.Lod] += buf.I.Count / 3;
                                res.InNode.Add(new NodeWalls { Lod = q.Lod, Node = node, Mesh = merged,
                                    FirstWallVertex = firstWall, Renderer = nodePart.Renderer });
                            }
                        }
                    }
                }

                // Exposure is measured on the LOD0 outlines only: V integrates seat height above
                // ground over the perimeter. For example, an edge of 0.012 splits into ceil(2.4) =
                // 3 pieces of 0.004, each sampled at its midpoint.
                float V = 0, W = 0, maxH = 0;
                var worstP = outlines[0][0];
                foreach (var poly in outlines)
                    for (int i = 0; i < poly.Length; i++)
                    {
                        var a = poly[i];
                        var b = poly[(i + 1) % poly.Length];
                        float len = (b - a).magnitude;
                        // Sampled at the middle of equal pieces no longer than 0.005 along each edge.
                        int n = Mathf.Max(1, Mathf.CeilToInt(len / 0.005f));
                        for (int k = 0; k < n; k++)
                        {
                            var q = a + (b - a) * ((k + 0.5f) / n);
                            float h = rec.SeatZ - ground.Height(q.x, q.y);
                            V += h * (len / n);
                            if (h > maxH) { maxH = h; worstP = q; }
                        }
                        W += len;
                    }
                rec.PerimeterM = W;
                // A mean of seat height above ground, weighted by length; zero when the perimeter
                // is zero.
                rec.ExposedMean = W > 0 ? V / W : 0;
                rec.ExposedMax = maxH;
                rec.ExposedAt = worstP;
                res.Parts.Add(rec);
                res.Handled.Add(node);
            }

            // The LOD array is fetched once, extended below, and written back by SetLODs.
            var lodGroup = inst.GetComponent<LODGroup>();
            var lods = lodGroup != null ? lodGroup.GetLODs() : null;
            // The loop runs only in shared mode; merged walls already sit in the node renderers.
            for (int l = 0; l < 3 && !s.WallsIntoNode; l++)
            {
                if (plural[l].V.Count == 0) continue;
                var mesh = plural[l].ToMesh(pkg.MeshName + "_LOD" + l + "_fitted_bases");
                res.Meshes[l] = mesh;
                OwnerOf(inst).Adopt(mesh);
                res.Triangles[l] = plural[l].I.Count / 3;
                var go = new GameObject("LOD" + l + " fitted bases");
                go.transform.SetParent(inst.transform, false);
                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = pkg.Material;
                // LOD0 and LOD1 walls cast shadows; LOD2 walls do not.
                mr.shadowCastingMode = l < 2 ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = true;
                res.Renderers[l] = mr;
                if (lods != null)
                {
                    // The wall renderer is appended to the same LOD slot as its index, so it
                    // switches with that LOD.
                    var rs = new List<Renderer>(lods[l].renderers);
                    rs.Add(mr);
                    lods[l].renderers = rs.ToArray();
                }
                inst.AddExtra(mr);
                OwnerOf(inst).Adopt(go, mr);
            }
            // SetLODs and the bounds update run whenever a LODGroup exists, even in merged mode.
            if (lodGroup != null)
            {
                lodGroup.SetLODs(lods);
                lodGroup.RecalculateBounds();
            }
            clock.Stop();
            res.BuildMilliseconds = clock.Elapsed.TotalMilliseconds;
            return res;
        }

        /// <summary>
        /// Position key quantised to 1e-4 in x and y, with z ignored, so vertices stacked
        /// vertically share a key. For example, (1.23456, 2.0) becomes (12346, 20000).
        /// </summary>
        struct Key : IEquatable<Key>
        {
            public int X, Y;

            public Key(Vector3 p)
            {
                X = Mathf.RoundToInt(p.x * 10000f);
                Y = Mathf.RoundToInt(p.y * 10000f);
            }

            public bool Equals(Key o) => X == o.X && Y == o.Y;
            public override bool Equals(object o) => o is Key k && Equals(k);
            public override int GetHashCode() => X * 73856093 ^ Y * 19349663;
        }

        /// <summary>
        /// Growing wall geometry. Every triangle gets its own three vertices, so each wall piece is
        /// flat-shaded.
        /// </summary>
        sealed class Buf
        {
            public readonly List<Vector3> V = new List<Vector3>(), N = new List<Vector3>();
            public readonly List<Vector4> T = new List<Vector4>();
            public readonly List<Vector2> UV = new List<Vector2>(), UV2 = new List<Vector2>();
            public readonly List<int> I = new List<int>();

            /// <summary>
            /// Near-degenerate triangles are dropped. Winding is flipped when the face normal
            /// points away from outward. All three vertices share the outward normal, a tangent
            /// along the edge with w of 1, one uv, and zero in the channel-2 UVs.
            /// </summary>
            public void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 outward, Vector2 uv, Vector3 along)
            {
                var fn = Vector3.Cross(b - a, c - a);
                if (fn.sqrMagnitude < 1e-16f) return;
                if (Vector3.Dot(fn, outward) < 0) { var tmp = b; b = c; c = tmp; }
                var n = outward.normalized;
                var tg = along.normalized;
                var t4 = new Vector4(tg.x, tg.y, tg.z, 1f);
                foreach (var q in new[] { a, b, c })
                {
                    I.Add(V.Count);
                    V.Add(q);
                    N.Add(n);
                    T.Add(t4);
                    UV.Add(uv);
                    UV2.Add(Vector2.zero);
                }
            }

            public Mesh ToMesh(string name)
            {
                var m = new Mesh();
                m.name = name;
                // 16-bit indices up to 60000 vertices; above that, 32-bit indices.
                m.indexFormat = V.Count > 60000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
                m.SetVertices(V);
                m.SetNormals(N);
                m.SetTangents(T);
                m.SetUVs(0, UV);
                m.SetUVs(2, UV2);
                m.SetTriangles(I, 0);
                m.RecalculateBounds();
                return m;
            }
        }

        /// <summary>Walls along every edge of the polygon, from <paramref name="top"/> down to the ground: two
        /// triangles per run, one where either end lies less than <paramref name="minDrop"/> below the top, none
        /// where both do.</summary>
        /// <param name="frameShift">Amount the node's parts were moved when the walls go into its mesh: the
        /// emitted vertices are offset by it, the recorded ground edges are not.</param>
        static void AddWalls(Buf b, List<Vector3[]> bottomEdges, Vector2[] poly, FrontageGround g,
            float top, float step, float minDrop, Vector2 uv, float tol, float frameShift)
        {
            // Cut points of all edges are gathered in order, so consecutive points, including the
            // last and the first, form the wall runs.
            var pts = new List<Vector2>();
            var ts = new List<float>();
            for (int i = 0; i < poly.Length; i++)
                EdgePoints(poly[i], poly[(i + 1) % poly.Length], g, step, tol, pts, ts);
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                var c = pts[(i + 1) % pts.Count];
                float ga = g.Height(a.x, a.y);
                float gc = g.Height(c.x, c.y);
                float da = top - ga;
                float dc = top - gc;
                // Both ends within minDrop of the seat: the ground already meets the seat there,
                // so no run and no recorded edge.
                if (da < minDrop && dc < minDrop) continue;
                var d = c - a;
                // For a counter-clockwise outline, (d.y, -d.x) in the z-up frame points to the
                // right of the edge, away from the inside. In object space that becomes (d.y, 0,
                // -d.x). For example, d = (1,0) gives -y, which is outside.
                var outward = new Vector3(d.y, 0, -d.x);
                var P = ToObj(a.x, a.y, ga - frameShift);
                var Q = ToObj(c.x, c.y, gc - frameShift);
                var tt = ToObj(a.x, a.y, top - frameShift);
                var rr = ToObj(c.x, c.y, top - frameShift);
                var along = ToObj(d.x, d.y, 0);
                // Ground segments are recorded in the z-up frame without frameShift.
                bottomEdges.Add(new[] { new Vector3(a.x, a.y, ga), new Vector3(c.x, c.y, gc) });
                // One end already at the seat: a single triangle closes the gap, because the top
                // corner there would nearly coincide with its ground corner.
                if (da < minDrop) { b.Tri(P, Q, rr, outward, uv, along); continue; }
                if (dc < minDrop) { b.Tri(P, Q, tt, outward, uv, along); continue; }
                b.Tri(P, Q, rr, outward, uv, along);
                b.Tri(P, rr, tt, outward, uv, along);
            }
        }

        /// <summary>The node's own mesh with the wall vertices appended and the wall triangles added to its
        /// first submesh.</summary>
        static Mesh Combine(Mesh src, Buf w, string name, out int first)
        {
            int nv = src.vertexCount;
            // Wall vertices start after every source vertex, so wall indices are offset by nv.
            first = nv;
            // 32-bit indices above 60 000 vertices, or when the source mesh already uses them.
            bool wide = nv + w.V.Count > 60000 || src.indexFormat == UnityEngine.Rendering.IndexFormat.UInt32;
            var m = new Mesh();
            m.name = name;
            m.indexFormat = wide ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            var list = new List<Vector3>();
            src.GetVertices(list);
            list.AddRange(w.V);
            m.SetVertices(list);
            var normals = new List<Vector3>();
            src.GetNormals(normals);
            // Normals, tangents and colours are carried over only when the source has one per
            // vertex; otherwise the merged mesh leaves that attribute out. Walls get white as
            // their colour.
            if (normals.Count == nv)
            {
                normals.AddRange(w.N);
                m.SetNormals(normals);
            }
            var tangents = new List<Vector4>();
            src.GetTangents(tangents);
            if (tangents.Count == nv)
            {
                tangents.AddRange(w.T);
                m.SetTangents(tangents);
            }
            var colors = new List<Color32>();
            src.GetColors(colors);
            if (colors.Count == nv)
            {
                for (int i = 0; i < w.V.Count; i++) colors.Add(new Color32(255, 255, 255, 255));
                m.SetColors(colors);
            }
            // Every UV channel of the source is carried; the walls get their uv in channel 0 and zero elsewhere.
            for (int c = 0; c < 4; c++)
            {
                // A dimension of 0 means the source has no such channel, and the merged mesh gets
                // none either.
                int dim = src.GetVertexAttributeDimension(UnityEngine.Rendering.VertexAttribute.TexCoord0 + c);
                if (dim == 2)
                {
                    var uvs2 = new List<Vector2>();
                    src.GetUVs(c, uvs2);
                    if (uvs2.Count == nv)
                    {
                        // Only a two-component channel 0 takes the wall uv; a wider channel 0
                        // gives the walls zero.
                        if (c == 0) uvs2.AddRange(w.UV);
                        else for (int i = 0; i < w.V.Count; i++) uvs2.Add(Vector2.zero);
                        m.SetUVs(c, uvs2);
                    }
                }
                else if (dim == 3)
                {
                    var uvs3 = new List<Vector3>();
                    src.GetUVs(c, uvs3);
                    if (uvs3.Count == nv)
                    {
                        for (int i = 0; i < w.V.Count; i++) uvs3.Add(Vector3.zero);
                        m.SetUVs(c, uvs3);
                    }
                }
                else if (dim == 4)
                {
                    var uvs4 = new List<Vector4>();
                    src.GetUVs(c, uvs4);
                    if (uvs4.Count == nv)
                    {
                        for (int i = 0; i < w.V.Count; i++) uvs4.Add(Vector4.zero);
                        m.SetUVs(c, uvs4);
                    }
                }
            }
            // Source submeshes are kept as they are; the wall triangles join submesh 0 and so draw
            // with its material.
            m.subMeshCount = src.subMeshCount;
            for (int sm = 0; sm < src.subMeshCount; sm++)
            {
                var tris = new List<int>(src.GetTriangles(sm));
                if (sm == 0) foreach (int i in w.I) tris.Add(nv + i);
                m.SetTriangles(tris, sm);
            }
            m.RecalculateBounds();
            return m;
        }
    }
}
