/*
 * Builds a display-only ramp where a library building meets the street, and keeps the building's
 * own meshes and the terrain grading in step with it. Read samples the street pavement just
 * outside the plot line and clips the building's three LOD meshes through CutBody and ClipOne,
 * which results are cached per package. It then lays out the lowered ground runs and the per-cell
 * face openings in PlanGround and folds them into a signature. Attach must be given a plan whose
 * Why is null: it swaps in the clipped meshes, builds the ramp with BuildMesh, registers the
 * result per tile and hands the cuts to the grading. Release and ReleaseAll take that hand-off
 * back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CitySim.Buildings;
using CitySim.Simulation.Core;
using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>Display-only transition at a library building's front. The building's
    /// LOD meshes are cut along a rectangle in plan, a ramp is built from the street at
    /// the plot line up to the retained paving, and the lowered ground runs and the face
    /// openings along the plot line are handed to the terrain grading. The town's own
    /// floors, walls and furniture are untouched. Switched by
    /// grading.library_transition_trial or Override.</summary>
    public static class LibraryTransition
    {
        /// <summary>
        /// Key in GameData whose integer value 1 turns the transition on when Override is negative.
        /// </summary>
        public const string SwitchKey = "grading.library_transition_trial";
        private const float Tm = 16f;
        /// <summary>
        /// Override 1 forces the transition on and 0 forces it off. Any negative value, the default
        /// -1 included, defers to GameData. Any other positive value gives off.
        /// </summary>
        public static int Override = -1;

        /// <summary>
        /// Returns false for a null GameData or a missing key, so the transition stays off unless
        /// it is asked for.
        /// </summary>
        public static bool On(GameData d)
        {
            if (Override >= 0) return Override == 1;
            return d != null && d.Has(SwitchKey) && d.Int(SwitchKey) == 1;
        }

        /// <summary>
        /// Tuning values read from GameData under the grading.library_transition prefix. Lengths
        /// and heights are compared against mesh positions scaled by 16, so they are in body units.
        /// Plan y runs inward from the plot line, and z is up.
        /// </summary>
        public sealed class Settings
        {
            public float DepthM, X0M, X1M;
            public float PlotLineYM;
            public float PavingZM;
            public float FoundationZM;
            public float SeamStepM, SeamReadM, MeshStepM;
            public float SlabTopMaxM;
            public float PlotTopMarginM;
            public float FaceHairM;
            public float DepthToleranceM;

            public static Settings Read(GameData d)
            {
                Func<string, float> n = k => (float)d.Number("grading.library_transition." + k);
                return new Settings
                {
                    DepthM = n("depth_m"), X0M = n("x0_m"), X1M = n("x1_m"),
                    PlotLineYM = n("plot_line_y_m"), PavingZM = n("retained_paving_z_m"),
                    FoundationZM = n("foundation_z_m"),
                    SeamStepM = n("seam_step_m"), SeamReadM = n("seam_read_outside_m"),
                    MeshStepM = n("mesh_step_m"),
                    SlabTopMaxM = n("slab_top_max_m"),
                    PlotTopMarginM = n("plot_top_margin_m"),
                    FaceHairM = n("face_hair_m"),
                    DepthToleranceM = n("depth_tolerance_m"),
                };
            }
            /// <summary>
            /// Covers only the fields that change how ClipOne cuts the LOD meshes, so that plans
            /// differing in other settings share one cached cut body.
            /// </summary>
            public string Key()
            {
                return DepthM + "|" + X0M + "|" + X1M + "|" + PlotLineYM + "|" + SlabTopMaxM;
            }
        }

        public sealed class Plan
        {
            public Settings S;
            public Matrix4x4 Pose;
            /// <summary>
            /// FloorY is the building's world height. PlotTopRelM is a body-unit height above that
            /// floor.
            /// </summary>
            public float FloorY, PlotTopRelM;
            /// <summary>
            /// Null when the plan is complete. Otherwise it holds the reason the first failing step
            /// gave, and the fields after that step are left unset.
            /// </summary>
            public string Why;
            /// <summary>
            /// Stays 0 when Read returns early. A finished plan never carries 0, because a zero
            /// hash is mapped to 1.
            /// </summary>
            public ulong Sig;

            /// The street height along the street, above the plot floor.
            public float[] KnotX, KnotZ;
            /// <summary>
            /// Totals over the lowered ground runs that PlanGround fills in. They are computed from
            /// the simplified samples in body units.
            /// </summary>
            public float CutWidthM, CutAreaM2, CutMaxDepthM;
            public Mesh[] CutBody;
            /// <summary>
            /// One entry per LOD, in the same order as CutBody.
            /// </summary>
            public ClipStats[] Clip;
            /// <summary>
            /// Filled in by BuildMesh. TopTriangles counts only the paving surface, before the
            /// stone faces are added.
            /// </summary>
            public int Triangles, Vertices, TopTriangles;

            /// The corner-following polygon runs of the lowered ground.
            public readonly List<GroundCut> Cuts = new List<GroundCut>();
            /// <summary>
            /// One face opening per grid cell that the span crosses along the plot line.
            /// </summary>
            public readonly List<RecessOpening> Faces = new List<RecessOpening>();

            /// The street height at x, linear between the knots and held at the ends.
            public float Street(float x)
            {
                int n = KnotX.Length;
                if (x <= KnotX[0]) return KnotZ[0];
                if (x >= KnotX[n - 1]) return KnotZ[n - 1];
                // The knots are evenly spaced by SeamStepM starting at KnotX[0], so the segment
                // index comes straight from the offset and needs no search. For example, with
                // knots 0, 2, 4 and a step of 2, x = 3 gives i = 1 and f = 0.5, which is halfway
                // between KnotZ[1] and KnotZ[2].
                int i = Mathf.Min(n - 2, Mathf.Max(0, Mathf.FloorToInt((x - KnotX[0]) / S.SeamStepM + 1e-6f)));
                float f = (x - KnotX[i]) / (KnotX[i + 1] - KnotX[i]);
                return KnotZ[i] + (KnotZ[i + 1] - KnotZ[i]) * f;
            }

            /// The eased ground at (x, y): the street at the plot line, the retained
            /// paving at the far edge, linear between them.
            public float Surface(float x, float y)
            {
                // f is 0 on the plot line and 1 at DepthM inward. It is not clamped, so y outside
                // that band extrapolates the same line.
                float f = (y - S.PlotLineYM) / S.DepthM;
                return (1f - f) * Street(x) + f * S.PavingZM;
            }
            /// <summary>
            /// Maps a body-unit plan point (x along the span, y inward) through Pose to world X and
            /// Z. The division by 16 turns body units into world units.
            /// </summary>
            public Vector2 W(float xs, float ys)
            {
                Vector3 p = Pose.MultiplyPoint3x4(new Vector3(xs / 16f, 0f, ys / 16f));
                return new Vector2(p.x, p.z);
            }

        }

        /// <summary>Reads the conditions and builds the plan. Why records what stopped it.</summary>
        public static Plan Read(GameData data, BuildingPackage pkg, Vector3 pos, int yawSteps,
            float plotTopRelM, CityStreets streets, int gridX0, int gridZ1, int tile)
        {
            // The pose turns the building by 180 degrees plus a quarter turn for each yaw step.
            Settings s = Settings.Read(data);
            var p = new Plan
            {
                S = s, FloorY = pos.y, PlotTopRelM = plotTopRelM,
                Pose = Matrix4x4.TRS(pos, Quaternion.Euler(0f, 180f + 90f * yawSteps, 0f), Vector3.one),
            };

            // Every failure sets Why and returns the partly built plan, so callers test Why before
            // they use the meshes or the cuts.
            if (streets == null || !streets.On) { p.Why = "no street look"; return p; }

            // The street height along the span, read from the pavement just outside
            // the plot line.
            int i0 = Mathf.FloorToInt(s.X0M / s.SeamStepM + 1e-4f);
            // The knots run from the last multiple of SeamStepM at or before X0M to the first one
            // at or after X1M, so they cover the whole span. For example, X0M = 1, X1M = 7 and a
            // step of 2 give i0 = 0 and n = 5, with knots at 0, 2, 4, 6 and 8. The small epsilons
            // stop an end that lies exactly on a multiple from adding an extra knot.
            int n = Mathf.CeilToInt(s.X1M / s.SeamStepM - 1e-4f) - i0 + 1;
            p.KnotX = new float[n]; p.KnotZ = new float[n];
            for (int i = 0; i < n; i++)
            {
                float x = (i0 + i) * s.SeamStepM;
                // Each knot is read SeamReadM outside the plot line, which is on the street side,
                // at smaller plan y.
                Vector2 q = p.W(x, s.PlotLineYM - s.SeamReadM);
                float gz;
                if (!streets.PavementTop(q.x, q.y, out gz))
                {
                    p.Why = "no street pavement at the plot line across the span (x " + x.ToString("0.00") + ")";
                    return p;
                }
                // Stored like PlotTopRelM - as a height above the plot floor, in body units.
                p.KnotX[i] = x;
                // A single missing pavement sample rejects the whole span, so KnotZ never has
                // gaps.
                p.KnotZ[i] = (gz - pos.y) * 16f;
            }

            string why;
            // A cut body that fails, for example because a tall triangle reaches into the
            // rectangle, stops the plan before any ground is laid out.
            p.CutBody = CutBody(pkg, s, out p.Clip, out why);
            if (p.CutBody == null) { p.Why = why; return p; }
            PlanGround(p, gridX0, gridZ1, tile);

            // The signature is an FNV-1a style fold of 64-bit values rather than bytes. Each value
            // is rounded to 1/10000 first, so float noise below that step does not change it.
            ulong h = 1469598103934665603UL;
            // Heights and runs are scaled back to body units before hashing. Face positions are
            // scaled by 4.
            Action<float> A = v => { h = (h ^ (ulong)(long)Mathf.Round(v * 10000f)) * 1099511628211UL; };
            for (int i = 0; i < n; i++) A(p.KnotZ[i]);
            A(pos.y * 16f); A(yawSteps);
            foreach (GroundCut c in p.Cuts)
                for (int i = 0; i < c.U.Length; i++) { A(c.U[i] * 16f); A(c.D[i] * 16f); }
            foreach (RecessOpening o in p.Faces)
            {
                A(o.U0 * 4f); A(o.U1 * 4f); A(o.FaceBottomY * 16f);
            }
            p.Sig = h == 0UL ? 1UL : h;
            return p;
        }

        /// <summary>Lays out the lowered ground runs from the street profile and the
        /// face openings along the plot line, one opening per grid cell the span
        /// crosses.</summary>
        private static void PlanGround(Plan p, int gridX0, int gridZ1, int owner)
        {
            Settings s = p.S;
            // plotTop is the plot's top height above the floor plus a margin. Ground is lowered
            // only where the street lies below it.
            float front = s.PlotLineYM, plotTop = p.PlotTopRelM + s.PlotTopMarginM;
            float T = s.PavingZM, D = s.DepthM;
            // Gives how far inward, along the ramp, the eased surface stays below plotTop. The
            // surface rises linearly from the street fp to the paving T over D, so it reaches
            // plotTop at D*(plotTop-fp)/(T-fp). For example, fp = 0, T = 8, plotTop = 2 and D = 16
            // give 4.
            Func<float, float> lower = x => {
                float fp = p.Street(x);
                // The result is 0 when the street already reaches plotTop, or when the paving is
                // not above the street. The second test also keeps the division away from zero.
                return fp >= plotTop || T - fp < 1e-6f ? 0f : D * Mathf.Clamp01((plotTop - fp) / (T - fp));
            };

            // The samples are the two span ends plus every knot strictly inside the span.
            var knots = new List<float> { s.X0M };
            foreach (float v in p.KnotX)
                if (v > s.X0M + 1e-4f && v < s.X1M - 1e-4f) knots.Add(v);
            knots.Add(s.X1M);

            // Where the street crosses the plot top between two knots, the crossing
            // is added with no lowering.
            var f0 = new List<float>(); var f1 = new List<float>();
            for (int i = 0; i < knots.Count; i++)
            {
                if (i > 0)
                {
                    float l0 = p.Street(knots[i - 1]) - plotTop, l1 = p.Street(knots[i]) - plotTop;
                    // A strict sign change means the street passes through plotTop between these
                    // samples. A sample lying exactly on plotTop adds nothing here.
                    if (l0 * l1 < 0f)
                    {
                        // Linear root of the street minus plotTop. For example, l0 = -1 and l1 = 3
                        // between x = 0 and x = 2 give x = 0.5.
                        f0.Add(knots[i - 1] + (knots[i] - knots[i - 1]) * l0 / (l0 - l1));
                        f1.Add(0f);
                    }
                }
                f0.Add(knots[i]); f1.Add(lower(knots[i]));
            }
            // World frame of the plot line: the origin at plan x = 0, a unit vector along the span
            // and a unit vector inward, all in world X and Z.
            Vector2 o = p.W(0f, front), x2 = (p.W(1f, front) - o).normalized, z2 = (p.W(0f, front + 1f) - o).normalized;
            float area = 0f, deep = 0f, run = 0f;
            // Each pass finds one maximal stretch of samples with positive lowering and turns it
            // into a GroundCut.
            for (int f = 0; f < f0.Count; )
            {
                if (f1[f] <= 1e-6f) { f++; continue; }
                // a and b take in the zero-depth sample on each side of the stretch, when there is
                // one, so each run starts and ends at no lowering.
                int a = f > 0 ? f - 1 : f;
                int e = f; while (e + 1 < f0.Count && f1[e + 1] > 1e-6f) e++;
                int b = e + 1 < f0.Count ? e + 1 : e;
                var w = new List<float>(); var d = new List<float>();
                for (int i = a; i <= b; i++) { w.Add(f0[i]); d.Add(f1[i]); }
                // The run keeps only the samples needed to stay within DepthToleranceM of its
                // depth profile. Its end samples are always kept.
                List<int> keep = Simplify(w, d, s.DepthToleranceM);
                int K = keep.Count;
                var c = new GroundCut
                {
                    Owner = owner, U = new float[K], D = new float[K], FarFloorY = new float[K],
                    Origin = o, Along = x2, In = z2,
                };
                float[] ws = new float[K], ds = new float[K];
                for (int i = 0; i < K; i++)
                {
                    ws[i] = w[keep[i]]; ds[i] = d[keep[i]];
                    c.U[i] = ws[i] / 16f; c.D[i] = ds[i] / 16f;
                    // Where a sample is lowered, the far floor sits at plotTop. At the zero-depth
                    // ends it follows the street.
                    c.FarFloorY[i] = p.FloorY + (ds[i] > 1e-6f ? plotTop : p.Street(ws[i])) / 16f;
                }
                // Both near-floor heights follow the street at the run's first and last kept
                // samples.
                c.NearFloorY0 = p.FloorY + p.Street(ws[0]) / 16f;
                c.NearFloorY1 = p.FloorY + p.Street(ws[K - 1]) / 16f;
                p.Cuts.Add(c);
                for (int i = 0; i + 1 < K; i++)
                {
                    // Trapezoid rule over the kept samples.
                    area += 0.5f * (ds[i] + ds[i + 1]) * (ws[i + 1] - ws[i]);
                    deep = Mathf.Max(deep, Mathf.Max(ds[i], ds[i + 1]));
                }
                run += ws[K - 1] - ws[0];
                // The search resumes after the run's last positive sample. A trailing zero sample
                // is skipped at the top of the loop.
                f = b > e ? b : e + 1;
            }
            p.CutAreaM2 = area; p.CutMaxDepthM = deep; p.CutWidthM = run;

            float gx0 = s.X0M, gx1 = s.X1M;
            // Decides whether the span runs mostly along world X or world Z, and so which grid
            // axis it crosses.
            bool alongX = Mathf.Abs(x2.x) > 0.5f;
            var lines = new List<float> { gx0, gx1 };
            foreach (float v in p.KnotX)
                if (v > gx0 + 1e-4f && v < gx1 - 1e-4f) lines.Add(v);
            // Position of a plot-line point in grid cells along the span's axis. The Z axis is
            // counted down from gridZ1.
            Func<float, float> U = x => {
                Vector2 pt = p.W(x, front);
                return alongX ? pt.x - gridX0 : gridZ1 - pt.y;
            };
            float u0 = U(gx0), u1 = U(gx1);
            if (Mathf.Abs(u1 - u0) > 1e-6f)
            {
                // Every whole grid line strictly between u0 and u1 is mapped back to a plan x by
                // linear interpolation. For example, u0 = 2.3 and u1 = 5.7 add the lines at 3, 4
                // and 5.
                int lo = Mathf.FloorToInt(Mathf.Min(u0, u1) + 1e-4f), hi = Mathf.FloorToInt(Mathf.Max(u0, u1) - 1e-4f);
                for (int g = lo + 1; g <= hi; g++) lines.Add(gx0 + (gx1 - gx0) * (g - u0) / (u1 - u0));
            }
            lines.Sort();
            var cells = new List<float>();
            // Sorting and merging breaks closer than 1e-4 stops a knot that lies on a grid line
            // from making a zero-width cell.
            foreach (float v in lines) if (cells.Count == 0 || v - cells[cells.Count - 1] > 1e-4f) cells.Add(v);
            for (int i = 0; i + 1 < cells.Count; i++)
            {
                float l = cells[i], r = cells[i + 1];
                // The cell midpoint is nudged just inside the plot line, so it lands in the house
                // cell rather than on the boundary.
                Vector2 car = p.W(0.5f * (l + r), front + 0.001f);
                int hx = Mathf.FloorToInt(car.x - gridX0), hy = Mathf.FloorToInt(gridZ1 - car.y);
                // The street cell is one step from the house cell against the inward direction.
                // The y step adds z2.y because grid rows count down as world Z rises.
                int sx = hx - Mathf.RoundToInt(z2.x), sy = hy + Mathf.RoundToInt(z2.y);
                int dx = hx - sx, dy = hy - sy;
                // Dir encodes the rounded house-minus-street step as 0 to 3.
                int dir = dx == 0 ? (dy < 0 ? 0 : 2) : dx > 0 ? 1 : 3;
                Vector2 present_position = p.W(l, front), en = p.W(r, front);
                // The world coordinate along the span's axis at each end of the cell. The order of
                // the two can flip with the building's yaw.
                float pu = alongX ? present_position.x : present_position.y, eu = alongX ? en.x : en.y;
                bool asc = pu <= eu;
                // The face bottoms sit FaceHairM below the street at each end of the cell.
                float near = p.FloorY + (p.Street(l) - s.FaceHairM) / 16f,
                      far = p.FloorY + (p.Street(r) - s.FaceHairM) / 16f;
                // FaceBottomY always belongs to the U0 end, so the two bottoms are swapped when
                // the span runs in descending world order.
                p.Faces.Add(new RecessOpening
                {
                    HouseX = hx, HouseY = hy,
                    Gi = gridX0 + hx, Gj = gridZ1 - hy - 1, StreetX = sx, StreetY = sy, Dir = dir,
                    U0 = Mathf.Min(pu, eu), U1 = Mathf.Max(pu, eu),
                    FaceBottomY = asc ? near : far, FaceBottomY1 = asc ? far : near,
                });
            }
        }

        /// <summary>
        /// Iterative Douglas–Peucker over depth against x. It returns the sorted indices to keep,
        /// and always includes the first and last.
        /// </summary>
        private static List<int> Simplify(List<float> x, List<float> d, float tol)
        {
            // Each split point lies strictly inside its range, so no index is added twice.
            var keep = new List<int> { 0, x.Count - 1 };
            var stack = new Stack<KeyValuePair<int, int>>();
            stack.Push(new KeyValuePair<int, int>(0, x.Count - 1));
            while (stack.Count > 0)
            {
                var range = stack.Pop();
                int lo = range.Key, hi = range.Value;
                float worst = 0f; int at = -1;
                for (int i = lo + 1; i < hi; i++)
                {
                    // The guard stops equal x values from dividing by zero.
                    float t = (x[i] - x[lo]) / Mathf.Max(1e-9f, x[hi] - x[lo]);
                    float line = d[lo] + (d[hi] - d[lo]) * t, e = Mathf.Abs(d[i] - line);
                    if (e > worst) { worst = e; at = i; }
                }
                // A range is split only when its worst vertical miss exceeds tol. The two halves
                // then go on the stack.
                if (at >= 0 && worst > tol) { keep.Add(at); stack.Push(new KeyValuePair<int, int>(lo, at)); stack.Push(new KeyValuePair<int, int>(at, hi)); }
            }
            // The stack pops ranges in no particular order, so the indices are sorted before they
            // are used.
            keep.Sort();
            return keep;
        }
        /// Body units (x, y in plan, z up) to mesh space.
        private static Vector3 L(float xs, float ys, float z)
        {
            // Plan y becomes mesh z and the up value becomes mesh y. All three are divided by 16.
            return new Vector3(xs / 16f, z / 16f, ys / 16f);
        }

        /// Adds a flat convex polygon as a fan wound to face hint, with one tangent
        /// frame and the centre of the atlas cell as its UV.
        private static void Flat(CoalDriveway.MB mb, Vector3 hint, Vector4 cell,
            params Vector3[] pts)
        {
            hint = hint.normalized;
            // Every vertex of the face takes the same UV at the cell centre, so the face shows one
            // flat patch of the atlas.
            Vector2 uv = new Vector2(0.5f * (cell.x + cell.z), 0.5f * (cell.y + cell.w));
            Vector3 t0 = (pts[1] - pts[0]).normalized;
            // Tangent handedness: +1 when the last point lies on the side of the hint crossed with
            // the first edge, and -1 otherwise.
            float h = Vector3.Dot(Vector3.Cross(hint, t0), pts[pts.Length - 1] - pts[0]) >= 0f ? 1f : -1f;
            Vector4 tan = new Vector4(t0.x, t0.y, t0.z, h);
            int[] v = new int[pts.Length];
            for (int i = 0; i < pts.Length; i++) v[i] = mb.Vert(pts[i], hint, tan, uv);
            // Fan triangulation from the first point, which is valid for convex input.
            for (int i = 1; i + 1 < pts.Length; i++)
            {
                Vector3 a = pts[0], b = pts[i], c = pts[i + 1];
                if (Vector3.Cross(b - a, c - a).sqrMagnitude < 1e-16f) continue;
                // Near-zero triangles are skipped. The rest are wound so that their face normal
                // agrees with the hint.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), hint) >= 0f) mb.Tri(v[0], v[i], v[i + 1]);
                else mb.Tri(v[0], v[i + 1], v[i]);
            }
        }

        /// <summary>Builds the ramp mesh: the eased surface from the street at the plot
        /// line to the retained paving, closed by stone end, front, bottom and back
        /// faces.</summary>
        public static Mesh BuildMesh(Plan p, BuildingPackage pkg)
        {
            Settings s = p.S;
            CoalDriveway.MB mb = new CoalDriveway.MB();
            float front = s.PlotLineYM;

            // Paving on the top surface, stone on every other face.
            Vector4 cell = CoalDriveway.AtlasCell(pkg, "paving");
            Vector4 kerb = CoalDriveway.AtlasCell(pkg, "stone");
            // At least one strip along and one row inward, so short spans still get geometry.
            int nu = Mathf.Max(1, Mathf.RoundToInt((s.X1M - s.X0M) / s.MeshStepM));
            int nv = Mathf.Max(1, Mathf.RoundToInt(s.DepthM / s.MeshStepM));
            float du = (s.X1M - s.X0M) / nu, dv = s.DepthM / nv;
            // UVs repeat every 6 body units, snapped to a grid offset by 16. mid fixes one v
            // origin for the whole ramp at its depth centre, and lane does the same for u per
            // strip. For example, a strip centred at x = 10 gives a lane of 24, and x = 10 then
            // maps to a third of the way across the cell.
            float mid = Mathf.Floor((front + s.DepthM * 0.5f + 16f) / 6f) * 6f;

            for (int i = 0; i < nu; i++)
            {
                float l = s.X0M + i * du, r = l + du;
                // Each strip builds its own vertices, so neighbouring strips do not share vertices
                // along their common edge.
                float lane = Mathf.Floor((0.5f * (l + r) + 16f) / 6f) * 6f;
                // top holds the left-edge vertices and outer the right-edge vertices of the strip,
                // one per row.
                var top = new int[nv + 1]; var outer = new int[nv + 1];
                for (int j = 0; j <= nv; j++)
                {
                    float y = front + j * dv;
                    for (int side = 0; side < 2; side++)
                    {
                        float x = side == 0 ? l : r;
                        float z = p.Surface(x, y);
                        // Central difference of the surface along x, clamped to the span so that
                        // it never samples past either end.
                        float slopeX = (p.Surface(Mathf.Min(s.X1M, x + 0.1f), y) - p.Surface(Mathf.Max(s.X0M, x - 0.1f), y))
                            / (Mathf.Min(s.X1M, x + 0.1f) - Mathf.Max(s.X0M, x - 0.1f));
                        // The inward slope is constant along y at a given x, because Surface is
                        // linear in y.
                        float slopeZ = (s.PavingZM - p.Street(x)) / s.DepthM;
                        // Normal of the height field in mesh space, where mesh y is up and mesh z
                        // is plan y.
                        Vector3 nrm = new Vector3(-slopeX, 1f, -slopeZ).normalized;
                        Vector3 tan = new Vector3(1f, slopeX, 0f).normalized;
                        Vector4 cellUse = cell;
                        int id = mb.Vert(L(x, y, z), nrm, new Vector4(tan.x, tan.y, tan.z, -1f),
                            new Vector2(Mathf.Lerp(cellUse.x, cellUse.z, (x + 16f - lane) / 6f), Mathf.Lerp(cellUse.y, cellUse.w, (y + 16f - mid) / 6f)));
                        if (side == 0) top[j] = id; else outer[j] = id;
                    }
                }
                // Two triangles per row cell. Each is skipped when degenerate and otherwise wound
                // to face up.
                for (int j = 0; j < nv; j++)
                    foreach (int[] tri in new[] { new[] { top[j], outer[j], outer[j + 1] }, new[] { top[j], outer[j + 1], top[j + 1] } })
                    {
                        Vector3 a = mb.V[tri[0]], b = mb.V[tri[1]], c = mb.V[tri[2]];
                        Vector3 f = Vector3.Cross(b - a, c - a);
                        if (f.sqrMagnitude < 1e-16f) continue;
                        if (Vector3.Dot(Vector3.Cross(b - a, c - a), Vector3.up) >= 0f) mb.Tri(tri[0], tri[1], tri[2]);
                        else mb.Tri(tri[0], tri[2], tri[1]);
                    }
            }
            p.TopTriangles = mb.I.Count / 3;

            float x0 = s.X0M, x1 = s.X1M;
            float low = s.PavingZM;
            foreach (float w in p.KnotZ) low = Mathf.Min(low, w);
            float p0 = front, p1 = front + s.DepthM, wtop = s.PavingZM,
                ground = Mathf.Min(s.FoundationZM, low - 0.02f);
            foreach (float e in new[] { x0, x1 })
            {
                // At each end of the span, a stone triangle fills between the street height at the
                // plot line, the paving height there and the paving height at the back. It is left
                // out when those heights match, and the hint is flipped between the two cases.
                float na = e == x1 ? 1f : -1f, gz = p.Street(e);
                Vector3 nx = new Vector3(na, 0f, 0f);
                if (gz < wtop - 1e-6f)
                    Flat(mb, -nx, kerb, L(e, p0, gz), L(e, p0, wtop), L(e, p1, wtop));
                else if (gz > wtop + 1e-6f)
                    Flat(mb, nx, kerb, L(e, p0, wtop), L(e, p0, gz), L(e, p1, wtop));
            }
            // Front face per strip, from the bottom up to the street height at each strip edge, so
            // it follows the street profile.
            for (int i = 0; i < nu; i++)
            {
                float l = s.X0M + i * du, r = l + du;
                Flat(mb, new Vector3(0f, 0f, -1f), kerb,
                    L(l, p0, ground), L(r, p0, ground), L(r, p0, p.Street(r)), L(l, p0, p.Street(l)));
            }
            // Bottom and back face.
            Flat(mb, new Vector3(0f, -1f, 0f), kerb, L(x0, p0, ground), L(x0, p1, ground), L(x1, p1, ground), L(x1, p0, ground));
            Flat(mb, new Vector3(0f, 0f, 1f), kerb, L(x1, p1, ground), L(x0, p1, ground), L(x0, p1, wtop), L(x1, p1, wtop));
            // Totals for the whole ramp, stone faces included.
            p.Triangles = mb.I.Count / 3; p.Vertices = mb.V.Count;
            return mb.ToMesh("LB2 front transition");
        }

        /// The packed vertex layout: position, then normal, tangent, colour and the UV
        /// channels the source mesh carries.
        private sealed class Lay
        {
            /// <summary>
            /// Stride is the float count per vertex row, and the three offsets are -1 when the
            /// source lacks normals, tangents or colours.
            /// </summary>
            public int Stride;
            public int OffN = -1, OffT = -1, OffC = -1;
            /// <summary>
            /// Dim gives the component count per UV channel 0 to 3, and is 0 when the channel is
            /// absent. Off gives where that channel starts in the row.
            /// </summary>
            public int[] Dim = new int[4], Off = new int[4];
        }

        /// The cut bodies, one per LOD, cached per package and settings.
        public static Mesh[] CutBody(BuildingPackage pkg, Settings s, out ClipStats[] stats,
            out string why)
        {
            // The package folder and the clipping settings make the key, so each building package
            // is clipped once per distinct cut rectangle.
            string key = pkg.Folder + "|" + s.Key();
            stats = null; why = null;
            Mesh[] hit;
            // A cached null is a remembered failure and is returned with its reason. A cached
            // array whose first mesh has been destroyed compares equal to null, so it is rebuilt.
            if (_cutCache.TryGetValue(key, out hit) && (hit == null || hit[0] != null))
            {
                stats = _cutStats.ContainsKey(key) ? _cutStats[key] : null;
                _cutWhy.TryGetValue(key, out why);
                return hit;
            }
            // Always three LODs. The first LOD that fails makes the whole result null.
            hit = new Mesh[3];
            stats = new ClipStats[3];
            for (int l = 0; l < 3; l++)
            {
                stats[l] = new ClipStats();
                string e;
                hit[l] = ClipOne(pkg.Lods[l], s, stats[l], out e);
                if (hit[l] == null) { why = "LOD" + l + ": " + e; hit = null; break; }
            }
            // Failures are cached too, so the same package and settings are not clipped again.
            _cutCache[key] = hit; _cutStats[key] = stats;
            if (why != null) _cutWhy[key] = why;
            return hit;
        }

        /// <summary>
        /// Reads the plan coordinate of a packed row in body units: mesh x for axis 0, and mesh z
        /// (plan y) otherwise.
        /// </summary>
        private static float Cx(float[] v, int axis) { return axis == 0 ? v[0] * 16f : v[2] * 16f; }

        /// <summary>
        /// A single Sutherland–Hodgman step. It keeps the vertices on the chosen side of the bound
        /// and adds one interpolated row, carrying every packed attribute, at each edge that
        /// crosses it.
        /// </summary>
        private static List<float[]> HalfPlane(List<float[]> poly, int axis, float bound,
            bool keepGreater, float eps)
        {
            var q = new List<float[]>();
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                float[] a = poly[i], b = poly[(i + 1) % n];
                float da = Cx(a, axis) - bound, db = Cx(b, axis) - bound;
                if (!keepGreater) { da = -da; db = -db; }
                // Points within eps of the bound count as kept, so a point on the bound appears in
                // both the inside result and the outside result.
                bool ai = da >= -eps, bi = db >= -eps;
                if (ai) q.Add(a);
                if (ai != bi)
                {
                    // ai and bi differ only when da and db are on opposite sides of -eps, so da -
                    // db is not zero.
                    float f = da / (da - db);
                    var m = new float[a.Length];
                    for (int k = 0; k < m.Length; k++) m[k] = a[k] + (b[k] - a[k]) * f;
                    q.Add(m);
                }
            }
            return q;
        }

        /// <summary>
        /// Surface area of a convex planar polygon in body units, as the sum of its fan triangles.
        /// Fewer than three points gives 0.
        /// </summary>
        private static double Area(List<float[]> poly)
        {
            if (poly.Count < 3) return 0.0;
            Vector3 q = new Vector3(poly[0][0], poly[0][1], poly[0][2]) * 16f;
            double s = 0;
            for (int i = 1; i + 1 < poly.Count; i++)
                s += Vector3.Cross(
                    new Vector3(poly[i][0], poly[i][1], poly[i][2]) * 16f - q,
                    new Vector3(poly[i + 1][0], poly[i + 1][1], poly[i + 1][2]) * 16f - q).magnitude * 0.5;
            return s;
        }

        /// <summary>
        /// Returns a copy of src with every triangle that reaches into the cut rectangle replaced
        /// by its pieces outside it. Triangles elsewhere are kept as they are.
        /// </summary>
        private static Mesh ClipOne(Mesh src, Settings s, ClipStats st, out string why)
        {
            why = null;
            // Both checks are needed because the vertex data is read back, and the result is
            // written as a single submesh.
            if (src == null || !src.isReadable) { why = "mesh not readable"; return null; }
            if (src.subMeshCount != 1) { why = "more than one submesh"; return null; }
            var verts = new List<Vector3>();
            src.GetVertices(verts);
            var idx = src.triangles;
            // The original vertices keep their indices. New vertices are appended from baseV on
            // and are never shared between triangles.
            int baseV = verts.Count;
            st.Triangles = idx.Length / 3;

            // Every attribute the source carries is packed into one float row, so a
            // clip interpolates all of them together.
            var lay = new Lay();
            int stride = 3;
            var normals = new List<Vector3>(); var tans = new List<Vector4>();
            var cols = new List<Color>(); var uvs = new List<Vector4>[4];
            // An attribute is packed only when it has exactly one value per vertex.
            src.GetNormals(normals); if (normals.Count == baseV) { lay.OffN = stride; stride += 3; }
            src.GetTangents(tans); if (tans.Count == baseV) { lay.OffT = stride; stride += 4; }
            src.GetColors(cols); if (cols.Count == baseV) { lay.OffC = stride; stride += 4; }
            for (int u = 0; u < 4; u++)
            {
                var att = UnityEngine.Rendering.VertexAttribute.TexCoord0 + u;
                // A UV channel's dimension, from 2 to 4, decides both the packed width and how the
                // channel is written back.
                int dim = src.HasVertexAttribute(att) ? src.GetVertexAttributeDimension(att) : 0;
                lay.Dim[u] = dim;
                if (dim > 0)
                {
                    uvs[u] = new List<Vector4>();
                    src.GetUVs(u, uvs[u]);
                    lay.Off[u] = stride; stride += dim;
                }
            }
            lay.Stride = stride;
            // Packs vertex i into one row: the position, then each attribute that is present at
            // its offset.
            Func<int, float[]> C = i =>
            {
                var f = new float[stride];
                f[0] = verts[i].x; f[1] = verts[i].y; f[2] = verts[i].z;
                if (lay.OffN >= 0) { f[lay.OffN] = normals[i].x; f[lay.OffN + 1] = normals[i].y; f[lay.OffN + 2] = normals[i].z; }
                if (lay.OffT >= 0) { f[lay.OffT] = tans[i].x; f[lay.OffT + 1] = tans[i].y; f[lay.OffT + 2] = tans[i].z; f[lay.OffT + 3] = tans[i].w; }
                if (lay.OffC >= 0) { f[lay.OffC] = cols[i].r; f[lay.OffC + 1] = cols[i].g; f[lay.OffC + 2] = cols[i].b; f[lay.OffC + 3] = cols[i].a; }
                for (int u = 0; u < 4; u++)
                    if (lay.Dim[u] > 0)
                    {
                        Vector4 q = uvs[u][i];
                        for (int k = 0; k < lay.Dim[u]; k++) f[lay.Off[u] + k] = q[k];
                    }
                return f;
            };

            float y0 = s.PlotLineYM, y1 = s.PlotLineYM + s.DepthM;
            var indices = new List<int>(idx.Length);
            var added = new List<float[]>();
            var addedTris = new List<int>();
            // Triangles are tested in body units against the open rectangle from X0M to X1M along
            // x and from the plot line to DepthM inward.
            for (int t = 0; t < idx.Length; t += 3)
            {
                Vector3 va = verts[idx[t]] * 16f, vb = verts[idx[t + 1]] * 16f, vc = verts[idx[t + 2]] * 16f;
                float mn = Mathf.Min(va.x, Mathf.Min(vb.x, vc.x));
                float mx = Mathf.Max(va.x, Mathf.Max(vb.x, vc.x));
                float mna = Mathf.Min(va.z, Mathf.Min(vb.z, vc.z));
                float mxa = Mathf.Max(va.z, Mathf.Max(vb.z, vc.z));
                float mxy = Mathf.Max(va.y, Mathf.Max(vb.y, vc.y));
                // Overlap of the bounding box with the rectangle's interior. Touching an edge
                // alone does not count.
                bool crosses = mx > s.X0M + 1e-5f && mn < s.X1M - 1e-5f && mxa > y0 + 1e-5f && mna < y1 - 1e-5f;
                // A row lying wholly on the plot line inside the span also touches the cut.
                bool edge = Mathf.Abs(mna - y0) < 1e-4f && Mathf.Abs(mxa - y0) < 1e-4f
                    && mx > s.X0M + 1e-5f && mn < s.X1M - 1e-5f;
                // Triangles clear of the cut keep their original indices untouched.
                if (!crosses && !edge) { indices.Add(idx[t]); indices.Add(idx[t + 1]); indices.Add(idx[t + 2]); continue; }

                st.Overlapping++;
                // One triangle above SlabTopMaxM anywhere in the cut makes this LOD fail, and with
                // it the whole cut body.
                if (mxy > s.SlabTopMaxM)
                {
                    st.Blocked++;
                    why = "a triangle taller than the slab (" + mxy.ToString("0.000") +
                        " m) touches the cut rectangle";
                    return null;
                }
                // The triangle as packed rows, so every attribute is clipped with the position.
                var tri = new List<float[]> { C(idx[t]), C(idx[t + 1]), C(idx[t + 2]) };
                st.OriginalAreaM2 += Area(tri);

                // Four half-plane clips in body units: what lies outside the rectangle
                // is kept as pieces, what is left inside after the last clip is dropped.
                // Each entry is {axis, bound, keep the greater side}.
                var pieces = new List<List<float[]>>();
                var inside = tri;
                foreach (var plane in new[] {
                    new float[] { 0f, s.X0M, 1f }, new float[] { 0f, s.X1M, 0f },
                    new float[] { 1f, y0, 1f }, new float[] { 1f, y1, 0f } })
                {
                    // Once nothing is left inside, the remaining planes are skipped.
                    if (inside.Count == 0) break;
                    int axis = (int)plane[0];
                    bool keepGreater = plane[2] > 0.5f;
                    // A polygon lying wholly on the plane gives no outside piece.
                    bool coplanar = true;
                    foreach (float[] v in inside)
                        if (Mathf.Abs(Cx(v, axis) - plane[1]) > 1e-4f) { coplanar = false; break; }
                    // The same polygon is split twice, once for each side, so the outside piece at
                    // each plane is the part the later planes no longer see.
                    var insideP = HalfPlane(inside, axis, plane[1], keepGreater, 1e-5f);
                    var outsideP = HalfPlane(inside, axis, plane[1], !keepGreater, 1e-5f);
                    // Outside pieces with negligible area are dropped.
                    if (!coplanar && Area(outsideP) > 1e-6) pieces.Add(outsideP);
                    inside = insideP;
                }
                // What lies inside all four planes is the part of the triangle that is removed.
                double removedArea = Area(inside);
                // If nearly nothing lies inside, the original triangle is kept and its pieces are
                // discarded, so the mesh does not change for a grazing touch.
                if (removedArea <= 1e-6)
                {
                    indices.Add(idx[t]); indices.Add(idx[t + 1]); indices.Add(idx[t + 2]);
                    continue;
                }
                // The original triangle's indices are not carried over. Its vertices stay in the
                // buffer.
                st.Replaced++;
                st.RemovedAreaM2 += removedArea;
                double keptArea = 0;
                foreach (var fan in pieces)
                    // Fan around the first vertex of each convex piece.
                    for (int k = 1; k + 1 < fan.Count; k++)
                    {
                        var p3 = new List<float[]> { fan[0], fan[k], fan[k + 1] };
                        double pa = Area(p3);
                        if (pa <= 1e-9) continue;
                        keptArea += pa;
                        // Each kept piece triangle gets three new vertices of its own.
                        foreach (float[] q in p3) { addedTris.Add(baseV + added.Count); added.Add(q); }
                        st.Added++;
                    }
                st.KeptAreaM2 += keptArea;
            }

            int nt = baseV + added.Count;
            var m2 = new Mesh { name = src.name + " (front transition cut)" };
            // 32-bit indices are used once the vertex count passes 65000.
            m2.indexFormat = nt > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            var nv = new List<Vector3>(verts);
            var nn = new List<Vector3>(normals);
            var nt2 = new List<Vector4>(tans);
            var ncols = new List<Color>(cols);
            var ncellv = new List<Vector4>[4];
            for (int u = 0; u < 4; u++) if (lay.Dim[u] > 0) ncellv[u] = new List<Vector4>(uvs[u]);
            foreach (float[] q in added)
            {
                nv.Add(new Vector3(q[0], q[1], q[2]));
                // Normals are renormalized after interpolation. Tangents and colours are written
                // back as interpolated.
                if (lay.OffN >= 0) nn.Add(new Vector3(q[lay.OffN], q[lay.OffN + 1], q[lay.OffN + 2]).normalized);
                if (lay.OffT >= 0) nt2.Add(new Vector4(q[lay.OffT], q[lay.OffT + 1], q[lay.OffT + 2], q[lay.OffT + 3]));
                if (lay.OffC >= 0) ncols.Add(new Color(q[lay.OffC], q[lay.OffC + 1], q[lay.OffC + 2], q[lay.OffC + 3]));
                for (int u = 0; u < 4; u++)
                    if (lay.Dim[u] > 0)
                    {
                        Vector4 v = Vector4.zero;
                        for (int k = 0; k < lay.Dim[u]; k++) v[k] = q[lay.Off[u] + k];
                        ncellv[u].Add(v);
                    }
            }
            m2.SetVertices(nv);
            if (lay.OffN >= 0) m2.SetNormals(nn);
            if (lay.OffT >= 0) m2.SetTangents(nt2);
            if (lay.OffC >= 0) m2.SetColors(ncols);
            for (int u = 0; u < 4; u++)
                if (lay.Dim[u] > 0)
                {
                    // Each UV channel is written back with its source dimension.
                    if (lay.Dim[u] == 2) { var u2 = new List<Vector2>(); foreach (Vector4 v in ncellv[u]) u2.Add(new Vector2(v.x, v.y)); m2.SetUVs(u, u2); }
                    else if (lay.Dim[u] == 3) { var u3 = new List<Vector3>(); foreach (Vector4 v in ncellv[u]) u3.Add(new Vector3(v.x, v.y, v.z)); m2.SetUVs(u, u3); }
                    else m2.SetUVs(u, ncellv[u]);
                }
            // The piece triangles follow all the kept original triangles, in one submesh.
            indices.AddRange(addedTris);
            m2.SetTriangles(indices, 0);
            // The source bounds are copied rather than recalculated.
            m2.bounds = src.bounds;
            return m2;
        }

        /// <summary>
        /// Keyed like CutBody. They live for the whole process and are never cleared here.
        /// </summary>
        private static readonly Dictionary<string, Mesh[]> _cutCache =
            new Dictionary<string, Mesh[]>();
        private static readonly Dictionary<string, ClipStats[]> _cutStats =
            new Dictionary<string, ClipStats[]>();
        private static readonly Dictionary<string, string> _cutWhy =
            new Dictionary<string, string>();

        /// <summary>
        /// Per-LOD counts and areas from ClipOne, in body units. Blocked is at most 1, because the
        /// first blocked triangle ends the clip.
        /// </summary>
        public sealed class ClipStats
        {
            public int Triangles, Overlapping, Replaced, Added, Blocked;
            public double RemovedAreaM2, KeptAreaM2, OriginalAreaM2;
        }

        /// <summary>
        /// Sits on the ramp object and owns the ramp mesh built for it.
        /// </summary>
        public sealed class Owner : MonoBehaviour
        {
            public Mesh Mesh; public Plan Plan; public int Tile;
            public MeshRenderer Renderer;
            void OnDestroy()
            {
                if (Mesh != null)
                {
                    // Destroy is used in play mode, and DestroyImmediate is used in edit mode,
                    // where Destroy is not allowed.
                    if (Application.isPlaying) Destroy(Mesh); else DestroyImmediate(Mesh);
                }
            }
        }

        /// <summary>
        /// One owner per tile. Entries whose object has been destroyed read as null.
        /// </summary>
        private static readonly Dictionary<int, Owner> _owners = new Dictionary<int, Owner>();
        public static Owner OwnerOf(int tile)
        {
            // Returns null both for an unknown tile and for an owner that has been destroyed.
            Owner o; return _owners.TryGetValue(tile, out o) && o != null ? o : null;
        }
        public static int OwnerCount
        {
            // Counts only the owners still alive.
            get { int n = 0; foreach (Owner o in _owners.Values) if (o != null) n++; return n; }
        }

        /// <summary>
        /// Needs a plan with Why null, because it reads CutBody and the knots. The instance also
        /// needs three renderers and a LODGroup.
        /// </summary>
        public static Owner Attach(BuildingInstance inst, BuildingPackage pkg, Plan plan, int tile)
        {
            for (int l = 0; l < 3; l++)
            {
                MeshFilter mf = inst.Renderers[l].GetComponent<MeshFilter>();
                // Every LOD renderer of the building is pointed at the shared clipped mesh from
                // the cache.
                if (mf != null) mf.sharedMesh = plan.CutBody[l];
            }
            Mesh m = BuildMesh(plan, pkg);
            var go = new GameObject("LB2 front transition");
            go.transform.SetParent(inst.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = pkg.Material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
            var o = go.AddComponent<Owner>();
            o.Mesh = m; o.Plan = plan; o.Tile = tile; o.Renderer = mr;

            LODGroup g = inst.GetComponent<LODGroup>();
            LOD[] ls = g.GetLODs();
            // The ramp renderer is added to every LOD level, so it shows at all distances the
            // building does.
            for (int l = 0; l < ls.Length; l++)
            {
                var list = new List<Renderer>(ls[l].renderers);
                list.Add(mr);
                ls[l].renderers = list.ToArray();
            }
            g.SetLODs(ls);
            g.RecalculateBounds();
            inst.AddExtra(mr);
            // Replaces any earlier entry for this tile in the registry.
            _owners[tile] = o;
            Debug.Log("LIBTRANS tile " + tile + ": street seam " + plan.KnotZ[0].ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " to " + plan.KnotZ[plan.KnotZ.Length - 1].ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " m at the span's ends, ramp " + plan.Triangles + " triangles, " + plan.Cuts.Count + " ground cut run(s), " + plan.Faces.Count + " face opening piece(s)");

            CityGrading gr = CityGrading.Current;
            // The ground cuts and face openings reach the grading only when a current grading
            // exists at attach time.
            if (gr != null) gr.SetGroundCuts(tile, plan.Cuts, plan.Faces);
            return o;
        }

        /// <summary>
        /// Does nothing for a tile that was never attached or has already been released.
        /// </summary>
        public static void Release(int tile)
        {
            if (!_owners.Remove(tile)) return;
            CityGrading gr = CityGrading.Current;
            if (gr != null) gr.ClearGroundCuts(tile);
        }

        public static void ReleaseAll()
        {
            // Copies the keys first, because Release removes entries from the dictionary.
            foreach (int t in new List<int>(_owners.Keys)) Release(t);
        }
    }
}
