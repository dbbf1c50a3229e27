/*
 * Builds the retaining-wall edges of a commercial forecourt cut as one extra mesh on a building
 * instance. Apply reads the planned cuts and the forecourt height profile. At each cut end that
 * reaches a plot side it fills four vertex buffers: stone panels, joint backing, coping and
 * railing. It then merges them, scales them into model units, and hangs the result on three new
 * LOD renderers tracked by a ForecourtEdgeOwner component. Release removes those objects again,
 * and Apply calls it first, so calling Apply twice replaces the previous edges rather than
 * stacking them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CitySim.CityPlay;
using CitySim.Simulation.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace CitySim.Buildings
{
    /// <summary>
    /// The low basement's lateral wall + handrail. Where a forecourt cut reaches a side of the plot, the exposed face of the dig is closed with
    /// stone panels on a joint backing and capped with a coping. A railing runs along it wherever the drop is deep enough to need one.
    /// The wall ends where the cut ends; past that point nothing is drawn.
    ///
    /// All pieces use the resident's three atlas entries (no new texture) and the resident's material.
    /// </summary>
    public static class CommercialForecourtEdges
    {
        /// <summary>
        /// Tunable dimensions in Apply's working units; vertices are divided by 16 only when the
        /// mesh is built.
        /// </summary>
        public sealed class Settings
        {
            public float CopingWidthM = 0.70f;
            public float CopingProudM = 0.06f;
            public float CopingOverhangM = 0.05f;
            public float PanelAlongM = 1.0f;
            public float PanelCourseM = 0.5f;
            public float TopRailAboveCopingM = 1.100f;
            public float TopRailSectionM = 0.06f;
            public float LowRailAboveCopingM = 0.10f;
            public float LowRailSectionM = 0.04f;
            public float BalusterSectionM = 0.025f;
            public float BalusterCentresM = 0.12f;
            public float PostSectionM = 0.06f;
            public float PostSpacingMaxM = 1.50f;
            /// <summary>
            /// The railing covers only the stretch of the wall where coping height minus the unsunk
            /// forecourt height is at least this value.
            /// </summary>
            public float GuardMinDropM = 0.60f;
            /// <summary>
            /// Offset from the street plane at which the railing begins.
            /// </summary>
            public float GuardStartM = 0.05f;
            public float JointM = 0.010f;
            public float JointDepthM = 0.020f;
            public float FootSinkM = 0.005f;                    // the panel bottom is buried in the column by this much
            public float StreetInsetM = 0.020f;                 // the wall starts this far inside the street plane
            /// <summary>
            /// Wall line of each side: a cut end qualifies only if its scaled position lies within
            /// 0.01 of plus or minus this value.
            /// </summary>
            public float SideLimitM = 23.98f;
            public float MinFaceM = 0.02f;                      // below this the panels are sunk INTO the column - nothing is exposed, draw nothing
        }

        /// <summary>
        /// Atlas cells for the three materials. The Vector4s hold the cell centre as (u, v, u, v),
        /// and the ints are the atlas entry indices they came from.
        /// </summary>
        public sealed class Roles
        {
            public Vector4 Stone, Joint, Trim;
            public int StoneEntry, JointEntry, TrimEntry;
        }

        // stone / joint / trim atlas entries per model
        static readonly Dictionary<string, int[]> RoleTable = new Dictionary<string, int[]>
        {
            { "commercial_stone_tower_a", new[] { 3, 1, 13 } },
            { "commercial_brick_terraces_m4", new[] { 6, 3, 0 } },
            { "commercial_ribbon_slab_l1", new[] { 5, 3, 0 } },
        };

        /// <summary>
        /// Game data key read by On.
        /// </summary>
        public const string SwitchKey = "grading.commercial_forecourt_edge_trial";

        /// <summary>-1 = read the graph; 0/1 force (tests only).</summary>
        public static int Override = -1;

        /// <summary>
        /// Override wins when it is set. Otherwise the feature is on only when the data exists, has
        /// the key, and stores exactly 1 there; null data gives off.
        /// </summary>
        public static bool On(GameData d)
        {
            if (Override >= 0) return Override == 1;
            return d != null && d.Has(SwitchKey) && d.Int(SwitchKey) == 1;
        }

        /// <summary>
        /// Looks up the model's [stone, joint, trim] entry indices, loads the package's atlas
        /// layout from Resources, and throws on an unknown model, a missing file, or too few
        /// entries to index all three.
        /// </summary>
        public static Roles RolesOf(BuildingPackage pkg)
        {
            if (!RoleTable.TryGetValue(pkg.MeshName, out var e))
                throw new Exception("no edge roles for " + pkg.MeshName);
            var text = Resources.Load<TextAsset>(BuildingPackage.ResourcePath("Buildings/" + pkg.Folder + "/atlas-layout.json"));
            if (text == null) throw new Exception("atlas-layout.json of " + pkg.Folder + " not found");
            var file = JsonUtility.FromJson<AtlasFile>(text.text);
            if (file == null || file.entries == null || file.entries.Length <= Mathf.Max(e[0], Mathf.Max(e[1], e[2])))
                throw new Exception("atlas entries of " + pkg.Folder + " not readable");
            // Averages elements 0 and 2 and elements 1 and 3 of uv_rect, giving the centre of the
            // cell. Each polygon samples only that one point, so it shows a single atlas colour.
            Func<int, Vector4> cell = i =>
            {
                var r = file.entries[i].uv_rect;
                float u = (r[0] + r[2]) * 0.5f, v = (r[1] + r[3]) * 0.5f;
                return new Vector4(u, v, u, v);
            };
            return new Roles { Stone = cell(e[0]), Joint = cell(e[1]), Trim = cell(e[2]), StoneEntry = e[0], JointEntry = e[1], TrimEntry = e[2] };
        }

        /// <summary>
        /// Per-wall report. Side is -1 or +1; lengths and areas are in working units; the counts
        /// are the panels, posts and balusters actually emitted.
        /// </summary>
        public sealed class Wall
        {
            public int Side;
            public float XOuter, XInner, YEnd, TopZ, TallestM, GuardLengthM, WallLengthM;
            public int Panels, Posts, Balusters;
            public float FootprintM2;
        }

        public sealed class Part
        {
            public string Name;
            public int Triangles, Vertices;
        }

        /// <summary>
        /// Outcome of Apply. When no mesh is built, Why says which early exit was taken; the
        /// Min/Max fields are plan x, plan y and height bounds before scaling.
        /// </summary>
        public sealed class Result
        {
            public Mesh Mesh;
            public int Triangles, Vertices, Renderers;
            public readonly List<Part> Parts = new List<Part>();
            public readonly List<Wall> Walls = new List<Wall>();
            public float MaxXM, MinXM, MinYM, MaxYM, MinZM, MaxZM;
            public string Why;
            public string RolesUsed;
        }

        [Serializable] sealed class AtlasFile { public int size; public AtlasEntry[] entries; }
        [Serializable] sealed class AtlasEntry { public int slot; public float[] linear_rgb; public float[] uv_rect; }

        /// <summary>
        /// Parallel vertex streams plus a triangle index list. Every vertex gets a zero second UV,
        /// so all streams keep the same length.
        /// </summary>
        sealed class Buf
        {
            public readonly List<Vector3> V = new List<Vector3>(), N = new List<Vector3>();
            public readonly List<Vector4> T = new List<Vector4>();
            public readonly List<Vector2> UV = new List<Vector2>(), UV2 = new List<Vector2>();
            public readonly List<int> I = new List<int>();

            /// <summary>
            /// Appends one vertex to every stream and returns its index.
            /// </summary>
            public int Add(Vector3 p, Vector3 n, Vector4 t, Vector2 uv)
            {
                V.Add(p); N.Add(n); T.Add(t); UV.Add(uv); UV2.Add(Vector2.zero);
                return V.Count - 1;
            }

            /// <summary>
            /// Swaps the last two indices when needed, so that the cross product of edges ab and ac
            /// never points against the given outward direction.
            /// </summary>
            public void Tri(int a, int b, int c, Vector3 outward)
            {
                if (Vector3.Dot(Vector3.Cross(V[b] - V[a], V[c] - V[a]), outward) < 0f) { int k = b; b = c; c = k; }
                I.Add(a); I.Add(b); I.Add(c);
            }

            // a planar polygon (in order around it), textured with a single atlas cell
            public void Poly(List<Vector3> p, Vector3 outward, Vector3 along, Vector4 cell)
            {
                // Fewer than three points enclose nothing.
                if (p.Count < 3) return;
                var uv = new Vector2(cell.x, cell.y);
                // Projects the along direction onto the polygon plane to get a tangent
                // perpendicular to the normal, with handedness +1.
                Vector3 t = (along - outward * Vector3.Dot(along, outward)).normalized;
                var tan = new Vector4(t.x, t.y, t.z, 1f);
                var idx = new int[p.Count];
                for (int i = 0; i < p.Count; i++) idx[i] = Add(p[i], outward, tan, uv);
                for (int i = 1; i + 1 < p.Count; i++)
                {
                    // Fans out from the first point, which covers the polygon when it is convex,
                    // as clipped rectangles and box faces are. Collinear triangles are skipped,
                    // but their vertices stay in the buffer.
                    if (Vector3.Cross(p[i] - p[0], p[i + 1] - p[0]).sqrMagnitude < 1e-12f) continue;
                    Tri(idx[0], idx[i], idx[i + 1], outward);
                }
            }
        }

        /// <summary>
        /// Takes plan x, plan y and height, and returns a Unity vector with height on Y. After this
        /// swap, Vector3.forward is plan +y and Vector3.up is height.
        /// </summary>
        static Vector3 P(float x, float y, float z) { return new Vector3(x, z, y); }

        // an axial box (axis-aligned in x/y/z); the bottom is omitted when hidden
        static void Box(Buf b, float x0, float x1, float y0, float y1, float z0, float z1, Vector4 cell, bool bottom)
        {
            // Always emits five faces, plus the underside only when bottom is set. Each face is
            // textured with the same cell.
            Func<float, float, float, Vector3> p = (x, y, z) => P(x, y, z);
            b.Poly(new[] { p(x1, y0, z0), p(x1, y1, z0), p(x1, y1, z1), p(x1, y0, z1) }.ToList(), Vector3.right, Vector3.forward, cell);
            b.Poly(new[] { p(x0, y0, z0), p(x0, y1, z0), p(x0, y1, z1), p(x0, y0, z1) }.ToList(), Vector3.left, Vector3.forward, cell);
            b.Poly(new[] { p(x0, y1, z0), p(x1, y1, z0), p(x1, y1, z1), p(x0, y1, z1) }.ToList(), Vector3.forward, Vector3.right, cell);
            b.Poly(new[] { p(x0, y0, z0), p(x1, y0, z0), p(x1, y0, z1), p(x0, y0, z1) }.ToList(), Vector3.back, Vector3.right, cell);
            b.Poly(new[] { p(x0, y0, z1), p(x1, y0, z1), p(x1, y1, z1), p(x0, y1, z1) }.ToList(), Vector3.up, Vector3.right, cell);
            if (bottom) b.Poly(new[] { p(x0, y0, z0), p(x1, y0, z0), p(x1, y1, z0), p(x0, y1, z0) }.ToList(), Vector3.down, Vector3.right, cell);
        }

        // (t,z) on the trapezoid [t0,t1]x[z0,z1] above the daylight line z = a + b t, CCW (the exposed face of the dig)
        static List<Vector2> ClipAbove(float t0, float t1, float z0, float z1, float a, float b)
        {
            // Clips the rectangle against the half-plane z >= a + b t, keeping corners within 1e-7
            // below the line. Example: the unit square with a = 0.5, b = 0 gives (1,0.5), (1,1),
            // (0,1), (0,0.5).
            var s = new List<Vector2> { new Vector2(t0, z0), new Vector2(t1, z0), new Vector2(t1, z1), new Vector2(t0, z1) };
            var o = new List<Vector2>();
            for (int i = 0; i < s.Count; i++)
            {
                var cur = s[i];
                var nx = s[(i + 1) % s.Count];
                float dc = cur.y - (a + b * cur.x), dn = nx.y - (a + b * nx.x);
                bool ic = dc >= -1e-7f, inn = dn >= -1e-7f;
                if (ic) o.Add(cur);
                if (ic != inn)
                {
                    // Fraction of the edge at which the signed height above the line crosses zero.
                    float t = dc / (dc - dn);
                    o.Add(cur + (nx - cur) * t);
                }
            }
            return o;
        }

        // a stone panel course band: consecutive courses all share the foot line, so the top of a panel is always the bottom of the next
        static int PanelFace(Buf panels, Buf joints, Func<float, float, Vector3> at, Vector3 outward, Vector3 along, List<Vector2> foot, float top,
            float tAnchor, Roles roles, Settings s)
        {
            // The foot is a polyline of (t, height) points with t ascending; its first and last t
            // bound the face. The panels are a grid anchored at tAnchor, clipped above the foot
            // and cut off at top. The return value counts grid cells that produced any visible
            // piece.
            float tMin = foot[0].x, tMax = foot[foot.Count - 1].x;
            float z0 = foot.Min(p => p.y);
            int count = 0;

            // mortar backing set JointDepthM behind the stone; the joints between panels are JointM wide
            float half = s.JointM * 0.5f;
            // The backing is pushed behind the stone face, so the gaps between panels show the
            // joint cell.
            Vector3 back = -outward * s.JointDepthM;

            // a backing plate under every segment of the foot polyline
            for (int i = 0; i + 1 < foot.Count; i++)
            {
                float u0 = foot[i].x, u1 = foot[i + 1].x;
                if (u1 - u0 < 1e-6f) continue;
                float slope = (foot[i + 1].y - foot[i].y) / (u1 - u0), icpt = foot[i].y - slope * u0;
                // Each backing plate starts 0.01 below the lowest foot point, so it reaches down
                // past the panels' lower edge.
                List<Vector2> fp = ClipAbove(u0, u1, z0 - 0.01f, top, icpt, slope);
                if (fp.Count >= 3) joints.Poly(fp.Select(q => at(q.x, q.y) + back).ToList(), outward, along, roles.Joint);
            }

            // Grid index ranges. Example: tAnchor 0, pitch 1.0, t from 0.02 to 2.5 gives columns 0
            // to 2, the last being 2.0 to 2.5 wide. Courses count from height 0, not from the
            // foot.
            int i0 = Mathf.FloorToInt((tMin - tAnchor) / s.PanelAlongM + 1e-6f);
            int i1 = Mathf.CeilToInt((tMax - tAnchor) / s.PanelAlongM - 1e-6f);
            int j0 = Mathf.FloorToInt(z0 / s.PanelCourseM + 1e-6f);
            int j1 = Mathf.CeilToInt(top / s.PanelCourseM - 1e-6f);
            for (int i = i0; i < i1; i++)
            {
                for (int j = j0; j < j1; j++)
                {
                    float ta = tAnchor + i * s.PanelAlongM, tb = ta + s.PanelAlongM;
                    float za = j * s.PanelCourseM, zb = za + s.PanelCourseM;
                    float x0 = Mathf.Max(ta, tMin), x1 = Mathf.Min(tb, tMax);
                    float z0c = za, z1c = Mathf.Min(zb, top);
                    if (x1 - x0 < 1e-4f || z1c - z0c < 1e-4f) continue;
                    // Half a joint is trimmed from each interior edge, but not at the face ends or
                    // at the coping. The bottom is always trimmed, and the foot clip below takes
                    // off anything under the daylight line.
                    if (x0 > tMin + 1e-5f) x0 += half;
                    if (x1 < tMax - 1e-5f) x1 -= half;
                    if (z1c < top - 1e-5f) z1c -= half;
                    z0c += half;
                    if (x1 - x0 < 1e-4f || z1c - z0c < 1e-4f) continue;
                    bool any = false;
                    // The cell is clipped separately against each foot segment it overlaps,
                    // because the area above a bent foot is not one convex piece.
                    for (int k = 0; k + 1 < foot.Count; k++)
                    {
                        float u0 = Mathf.Max(x0, foot[k].x), u1 = Mathf.Min(x1, foot[k + 1].x);
                        if (u1 - u0 < 1e-5f) continue;
                        float slope = (foot[k + 1].y - foot[k].y) / (foot[k + 1].x - foot[k].x), icpt = foot[k].y - slope * foot[k].x;
                        List<Vector2> fp = ClipAbove(u0, u1, z0c, z1c, icpt, slope);
                        if (fp.Count < 3) continue;
                        float area = 0f;
                        for (int q = 1; q + 1 < fp.Count; q++)
                            area += 0.5f * Mathf.Abs((fp[q].x - fp[0].x) * (fp[q + 1].y - fp[0].y) - (fp[q + 1].x - fp[0].x) * (fp[q].y - fp[0].y));
                        // Pieces under 2e-4 square units are dropped as slivers.
                        if (area < 2e-4f) continue;
                        panels.Poly(fp.Select(q => at(q.x, q.y)).ToList(), outward, along, roles.Stone);
                        any = true;
                    }
                    // A cell split across segments still counts as one panel.
                    if (any) count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Piecewise-linear lookup with clamping at both ends; xs must be ascending for
        /// BinarySearch. Example: xs {0,2}, ys {0,4}, x = 1 gives insertion index 1, t = 0.5, and
        /// the result 2.
        /// </summary>
        static float Interp(float[] xs, float[] ys, float x)
        {
            if (x <= xs[0]) return ys[0];
            if (x >= xs[xs.Length - 1]) return ys[ys.Length - 1];
            int i = Array.BinarySearch(xs, x);
            if (i >= 0) return ys[i];
            i = ~i;
            float t = (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
            return ys[i - 1] + t * (ys[i] - ys[i - 1]);
        }

        /// <summary>
        /// For each cut end at a plot side, it builds the wall face, the street-end face, the
        /// coping and the optional railing. It returns counts, bounds and a Why text when nothing
        /// is built; profileX must be ascending.
        /// </summary>
        public static Result Apply(BuildingPackage pkg, BuildingInstance inst, CommercialGroundOpening.Result plan, float[] profileX, float[] profileY,
            float plane, float front, float padRelM, Settings set = null)
        {
            set = set ?? new Settings();
            Result r = new Result();
            // Any earlier edges are removed before the early exits, so an empty result also leaves
            // the instance bare.
            Release(inst);
            if (plan == null || plan.Cuts.Count == 0) { r.Why = "no cut is planned (the forecourt is nowhere below the plot ground)"; return r; }
            if (profileX == null || profileX.Length < 2) { r.Why = "no forecourt profile"; return r; }

            Roles roles = RolesOf(pkg);
            r.RolesUsed = "stone entry " + roles.StoneEntry + ", joint entry " + roles.JointEntry + ", trim entry " + roles.TrimEntry;

            Func<float, float> profY = x => Interp(profileX, profileY, x);
            // tOf is 1 at the street plane (front) and 0 at plane. Forecourt heights are scaled by
            // it, so the dig fades out between the two.
            float depthTotal = plane - front;
            Func<float, float> tOf = y => (plane - y) / depthTotal;

            Buf panels = new Buf(), joints = new Buf(), coping = new Buf(), guard = new Buf();

            foreach (var cut in plan.Cuts)
            {
                int n = cut.U.Length;
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    // Walls come from the first sample (left side) and the last sample (right
                    // side) of each cut. Cut positions and depths are scaled by 16 into working
                    // units.
                    int k = sign < 0 ? 0 : n - 1;
                    float u = cut.U[k] * 16f, v = cut.D[k] * 16f;
                    // Only a cut end lying on the plot's side line, with at least MinFaceM of
                    // depth, gets a wall.
                    bool side = sign < 0 ? u <= -set.SideLimitM + 0.01f : u >= set.SideLimitM - 0.01f;
                    if (!side || v < set.MinFaceM) continue;

                    float zCoping = padRelM;

                    // outDir points from the side line towards the plot centre, which is the
                    // direction the visible wall face looks.
                    float outDir = -sign;
                    float xOut = sign * set.SideLimitM;
                    // Example for sign +1: xOut 23.98, xIn = 23.98 - (0.70 - 0.05) = 23.33.
                    float xIn = xOut + outDir * (set.CopingWidthM - set.CopingOverhangM);

                    // the hole at the edge AS CUT: the excavation's own depth there, on top of the margin
                    float depthAtLimit = cut.DepthAt(xIn / 16f) * 16f;
                    // The wall runs back from the street to the larger of the cut's end depth and
                    // its depth at the wall's inner face.
                    float yTop = front + Mathf.Max(v, depthAtLimit);

                    var wall = new Wall { Side = sign, XOuter = xOut, XInner = xIn, YEnd = yTop, TopZ = zCoping, WallLengthM = yTop - front };

                    // the wall starts a little inside the street plane
                    float y0 = front + set.StreetInsetM;
                    var outward = new Vector3(outDir, 0f, 0f);
                    // the forecourt profile at the inner face of the wall
                    float pxi = profY(xIn);
                    // Foot height along the inner face: the profile value at xIn, scaled by tOf
                    // and sunk by FootSinkM.
                    Func<float, float> atC = y => tOf(y) * pxi - set.FootSinkM;
                    if (zCoping - atC(y0) < set.MinFaceM) continue;

                    // the daylight line on the face, down to the lowest point of the column
                    var foot = new List<Vector2> { new Vector2(y0, atC(y0)), new Vector2(yTop, atC(yTop)) };
                    float yLow = float.MaxValue;
                    if (Mathf.Abs(pxi) > 1e-6f)
                        yLow = plane - (zCoping + set.FootSinkM) / pxi * depthTotal;
                    float yEnd = Mathf.Min(yTop, Mathf.Max(y0 + 0.01f, yLow));
                    // When the foot reaches the coping before yTop, the face polyline stops there.
                    // Its end height is capped at the coping.
                    if (yEnd < yTop - 0.0001f) foot = new List<Vector2> { new Vector2(y0, atC(y0)), new Vector2(yEnd, Mathf.Min(zCoping, atC(yEnd))) };
                    float tallestM = zCoping - atC(y0);
                    wall.TallestM = tallestM;

                    float y_front = front;
                    Func<float, float, Vector3> at = (y, z) => P(xIn, y, z);
                    // The long face on the inner line. Its panel columns are anchored at the
                    // street plane and run along plan +y.
                    wall.Panels += PanelFace(panels, joints, at, outward, new Vector3(0f, 0f, 1f), foot, zCoping, y_front, roles, set);
                    // the floor face across the width of the wall
                    var floor = new List<float> { Mathf.Min(xIn, xOut), Mathf.Max(xIn, xOut) };
                    foreach (float xp in profileX)
                    {
                        if (xp > floor[0] + 1e-4f && xp < floor[1] - 1e-4f) floor.Add(xp);
                    }
                    floor.Sort();
                    var floorP = new List<Vector2>();
                    foreach (float uf in floor) floorP.Add(new Vector2(uf, Mathf.Min(zCoping, profY(uf) - set.FootSinkM)));
                    // This face looks towards the street. An anchor of -24 puts the panel joints
                    // at -24 plus whole multiples of PanelAlongM.
                    wall.Panels += PanelFace(panels, joints, (x, z) => P(x, y0, z), new Vector3(0f, 0f, -1f), new Vector3(1f, 0f, 0f), floorP, zCoping, -24f, roles, set);

                    // the coping - comes up proud, overhanging the column's top edge; its end closes the wall at its own line
                    float cz0 = zCoping, cz1 = zCoping + set.CopingProudM;
                    // Example for sign +1: the coping's inner edge px is 23.33 - 0.05 = 23.28, so
                    // it spans 23.28 to 23.98, the full 0.70 width, and stands 0.06 proud.
                    float cx0 = Mathf.Min(xOut, xIn + outDir * set.CopingOverhangM), cx1 = Mathf.Max(xOut, xIn + outDir * set.CopingOverhangM);
                    coping.Poly(new[] { P(cx0, y0, cz1), P(cx1, y0, cz1), P(cx1, yTop, cz1), P(cx0, yTop, cz1) }.ToList(), Vector3.up, Vector3.right, roles.Stone);
                    float px = xIn + outDir * set.CopingOverhangM;
                    coping.Poly(new[] { P(px, y0, cz0), P(px, yTop, cz0), P(px, yTop, cz1), P(px, y0, cz1) }.ToList(), outward, Vector3.forward, roles.Stone);
                    coping.Poly(new[] { P(cx0, y0, cz0), P(cx1, y0, cz0), P(cx1, y0, cz1), P(cx0, y0, cz1) }.ToList(), Vector3.back, Vector3.right, roles.Stone);
                    coping.Poly(new[] { P(cx0, yTop, cz0), P(cx1, yTop, cz0), P(cx1, yTop, cz1), P(cx0, yTop, cz1) }.ToList(), Vector3.forward, Vector3.right, roles.Stone);
                    // Only the overhang strip between px and xIn gets an underside; the rest of
                    // the coping sits on the wall.
                    coping.Poly(new[] { P(px, y0, cz0), P(px, yTop, cz0), P(xIn, yTop, cz0), P(xIn, y0, cz0) }.ToList(), Vector3.down, Vector3.right, roles.Stone);
                    // The footprint uses the wall's width without the overhang, so for the
                    // defaults it is 0.65 times the wall length.
                    wall.FootprintM2 = Mathf.Abs(xOut - xIn) * wall.WallLengthM;

                    // the guard: only where the drop is at least GuardMinDropM
                    float cAt = 0.5f * (cx0 + cx1);
                    float topZ = cz1;
                    float gymin = front + set.GuardStartM;
                    float gymax = gymin;
                    if (Mathf.Abs(pxi) > 1e-6f)
                    {
                        // Solves the unsunk profile height for zCoping - GuardMinDropM. If the
                        // profile at xIn is near zero, gymax stays at gymin and no railing is
                        // drawn.
                        float yC = plane - (zCoping - set.GuardMinDropM) / pxi * depthTotal;
                        gymax = Mathf.Min(yTop, yC);
                    }
                    // Railings shorter than 0.30 are not drawn.
                    if (gymax > gymin + 0.30f)
                    {
                        float halfR = set.TopRailSectionM * 0.5f;
                        float halfL = set.LowRailSectionM * 0.5f;
                        // The top rail's upper face sits TopRailAboveCopingM above the coping top,
                        // and its section hangs below that.
                        float zL0 = topZ + set.TopRailAboveCopingM - set.TopRailSectionM, zL1 = topZ + set.TopRailAboveCopingM;
                        Box(guard, cAt - halfR, cAt + halfR, gymin, gymax, zL0, zL1, roles.Trim, true);
                        float lz0 = topZ + set.LowRailAboveCopingM, lz1 = lz0 + set.LowRailSectionM;
                        Box(guard, cAt - halfL, cAt + halfL, gymin, gymax, lz0, lz1, roles.Trim, true);

                        // posts at most PostSpacingMaxM apart, including both ends; they stand on the coping and carry the rail
                        int nPosts = Mathf.Max(2, Mathf.CeilToInt((gymax - gymin) / set.PostSpacingMaxM) + 1);
                        float hPost = set.PostSectionM * 0.5f;
                        for (int q = 0; q < nPosts; q++)
                        {
                            float y = gymin + (gymax - gymin) * q / (nPosts - 1);
                            Box(guard, cAt - hPost, cAt + hPost, y - hPost, y + hPost, topZ, topZ + set.TopRailAboveCopingM, roles.Trim, false);
                        }

                        // balusters at no more than BalusterCentresM, evenly spaced along the guard, between the low and the top rail
                        int nb = Mathf.CeilToInt((gymax - gymin) / set.BalusterCentresM);
                        float hb = set.BalusterSectionM * 0.5f;
                        for (int q = 1; q < nb; q++)
                        {
                            float y = gymin + (gymax - gymin) * q / nb;
                            Box(guard, cAt - hb, cAt + hb, y - hb, y + hb, lz1, zL0, roles.Trim, false);
                            wall.Balusters++;
                        }

                        wall.Posts = nPosts;
                        wall.GuardLengthM = gymax - gymin;
                    }
                    // The wall is reported whether or not it received a railing.
                    r.Walls.Add(wall);
                }
            }

            if (r.Walls.Count == 0) { r.Why = "no cut reaches a side of the plot with a standing face"; return r; }

            // one mesh; each part's triangles are a contiguous run, and the parts are named because the wall is four of them in one batch
            var all = new Buf();
            // The fixed order gives each part one contiguous run of vertices and indices in the
            // merged buffer.
            var pieces = new[] { ("stone panels", panels), ("joint backing", joints), ("coping", coping), ("railing", guard) };
            foreach (var (name, b) in pieces)
            {
                int v0 = all.V.Count, i0 = all.I.Count, baseIdx = all.V.Count;
                all.V.AddRange(b.V); all.N.AddRange(b.N); all.T.AddRange(b.T); all.UV.AddRange(b.UV); all.UV2.AddRange(b.UV2);
                // Indices are shifted by the vertex count already merged, so each part still
                // points at its own vertices.
                foreach (int i in b.I) all.I.Add(i + baseIdx);
                r.Parts.Add(new Part { Name = name, Triangles = (all.I.Count - i0) / 3, Vertices = all.V.Count - v0 });
            }

            // Bounds are taken before scaling; the Y fields read the vector's z and the Z fields
            // read its y, undoing P's swap.
            r.MinXM = r.MinYM = r.MinZM = float.MaxValue;
            r.MaxXM = r.MaxYM = r.MaxZM = float.MinValue;
            foreach (Vector3 m in all.V)
            {
                r.MinXM = Mathf.Min(r.MinXM, m.x); r.MaxXM = Mathf.Max(r.MaxXM, m.x);
                r.MinYM = Mathf.Min(r.MinYM, m.z); r.MaxYM = Mathf.Max(r.MaxYM, m.z);
                r.MinZM = Mathf.Min(r.MinZM, m.y); r.MaxZM = Mathf.Max(r.MaxZM, m.y);
            }

            // model-local units: the mesh is vertex/16, the resident's pivot transform scales it back
            Vector3[] vs = new Vector3[all.V.Count];
            for (int i = 0; i < vs.Length; i++) vs[i] = all.V[i] / 16f;
            // 32-bit indices are used above 65000 vertices, since 16-bit indices cannot address
            // more than 65535.
            var mesh = new Mesh { name = pkg.MeshName + " cs forecourt edges", indexFormat = vs.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            mesh.SetVertices(vs);
            mesh.SetNormals(all.N);
            mesh.SetTangents(all.T);
            mesh.SetUVs(0, all.UV);
            // The zero second UV set goes into channel 2, and everything goes into submesh 0.
            mesh.SetUVs(2, all.UV2);
            mesh.SetTriangles(all.I, 0);
            mesh.RecalculateBounds();
            r.Mesh = mesh;
            r.Triangles = all.I.Count / 3;
            r.Vertices = vs.Length;

            // The owner component records every object, renderer and the mesh, so Release can find
            // and remove them later.
            var owner = inst.gameObject.AddComponent<ForecourtEdgeOwner>();
            var group = inst.GetComponent<LODGroup>();
            var lods = group != null ? group.GetLODs() : null;
            // All three LOD objects share the one mesh and the package material.
            for (int lod = 0; lod < 3; lod++)
            {
                var go = new GameObject("LOD" + lod + " forecourt edges");
                go.transform.SetParent(inst.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var rn = go.AddComponent<MeshRenderer>();
                rn.sharedMaterial = pkg.Material;
                // LOD0 and LOD1 cast shadows; LOD2 only receives them.
                rn.shadowCastingMode = lod < 2 ? ShadowCastingMode.On : ShadowCastingMode.Off;
                rn.receiveShadows = true;
                if (lods != null)
                {
                    // Each renderer is appended to the matching level of an existing LOD group, so
                    // the group switches it together with the building.
                    var list = new List<Renderer>(lods[lod].renderers) { rn };
                    lods[lod].renderers = list.ToArray();
                }
                inst.AddExtra(rn);
                owner.Objects.Add(go);
                owner.Renderers.Add(rn);
            }
            // The modified LOD array must be written back with SetLODs before the group's bounds
            // are recalculated.
            if (group != null) { group.SetLODs(lods); group.RecalculateBounds(); }
            owner.Mesh = mesh;
            r.Renderers = owner.Renderers.Count;

            // Called after the renderers are registered through AddExtra.
            inst.Apply();
            return r;
        }

        /// <summary>
        /// Does nothing for a null instance or one without edges. Otherwise the owner tears down
        /// its objects and the owner component itself is removed.
        /// </summary>
        public static void Release(BuildingInstance inst)
        {
            if (inst == null) return;
            var owner = inst.GetComponent<ForecourtEdgeOwner>();
            if (owner == null) return;
            owner.Release(inst);
            // Destroy is deferred and meant for play mode; outside play, DestroyImmediate removes
            // the component at once.
            if (Application.isPlaying) UnityEngine.Object.Destroy(owner);
            else UnityEngine.Object.DestroyImmediate(owner);
        }

        /// <summary>
        /// Returns the mesh from the last Apply still in place, or null when there is none.
        /// </summary>
        public static Mesh MeshOf(BuildingInstance inst)
        {
            var owner = inst != null ? inst.GetComponent<ForecourtEdgeOwner>() : null;
            return owner != null ? owner.Mesh : null;
        }
    }
}
