using System;
using System.Collections.Generic;
using CitySim.CityPlay;
using CitySim.Simulation.Core;
using UnityEngine;

namespace CitySim.Buildings
{
    /// <summary>
    /// A shop or office with a forecourt cut into the plot ground.
    ///
    /// From the authored forecourt profile this plans the ground cuts around one
    /// commercial house, and the recess end faces that go with them. Wherever the
    /// profile lies below the pad level the plot is cut; where it reaches the pad
    /// the cut feathers out to nothing.
    ///
    /// Switched on per building by building_note:
    ///   grading.commercial_ground_opening_trial = on
    /// </summary>
    public static class CommercialGroundOpening
    {
        public const string SwitchKey = "grading.commercial_ground_opening_trial";

        /// <summary>Overrides the switch when not negative (runtime only, not saved).
        /// 1 turns the cut on, 0 turns it off.</summary>
        public static int Override = -1;

        public static bool On(GameData d)
        {
            // A non-negative Override wins over the saved note, and any value other than 1 turns
            // the cut off.
            if (Override >= 0) return Override == 1;
            // A null GameData or a missing key reads as off; the key is checked before Int reads
            // it.
            return d != null && d.Has(SwitchKey) && d.Int(SwitchKey) == 1;
        }

        public sealed class Settings
        {
            /// <summary>Setback of the profile's ends from the plot sides.</summary>
            public float SideInsetM = 0.02f;
            /// <summary>Douglas-Peucker tolerance on the profile polyline, in metres.</summary>
            public float DepthToleranceM = 0.005f;
            /// <summary>Sample pitch along the profile, in metres.</summary>
            public float StepM = 0.25f;
            /// <summary>How far a face bottom sits under the ground profile, in metres.</summary>
            public float FaceHairM = 0.005f;
        }

        /// <summary>What the plan produced, or why there is none.</summary>
        public sealed class Result
        {
            public readonly List<GroundCut> Cuts = new List<GroundCut>();
            /// <summary>The recess end faces of all cuts.</summary>
            public readonly List<RecessOpening> Faces = new List<RecessOpening>();
            public float MaxDepthM;
            public float WidthM;
            public float AreaM2;
            public string Why;
        }

        /// <summary>
        /// Plan the forecourt cut around one commercial house.
        ///
        /// <paramref name="profileX"/>/<paramref name="profileY"/> are the authored
        /// forecourt profile, already rebased to this house. <paramref name="W"/> maps
        /// (x, z) metres to world, so the caller owns the transform.
        ///
        /// Returned faces are in tile space with F1 (Gi,Gj), house entry
        /// (HouseX,HouseY) and street exit (StreetX,StreetY).
        /// </summary>
        public static Result Plan(float[] profileX, float[] profileY, float plane,
            float front, float padRelM, float floorY, Func<float, float, Vector2> W,
            int owner, int gridX0, int gridZ1, Settings set = null)
        {
            set = set ?? new Settings();
            var res = new Result();
            // profileX must rise strictly because the lookup below binary-searches it, and
            // profileY must be at least as long.
            if (profileX == null || profileX.Length < 2) { res.Why = "no forecourt profile"; return res; }
            float depthTotal = plane - front;
            if (depthTotal < 0.5f) { res.Why = "no forecourt depth"; return res; }

            // Profile height at x, interpolated linearly and held at the ends.
            Func<float, float> prof = x =>
            {
                if (x <= profileX[0]) return profileY[0];
                if (x >= profileX[profileX.Length - 1]) return profileY[profileY.Length - 1];
                // The end cases above leave the insertion index ~k between 1 and Length - 1, so k
                // - 1 and k bracket x.
                int k = Array.BinarySearch(profileX, x);
                if (k >= 0) return profileY[k];
                k = ~k;
                // Example: profileX {0, 4}, profileY {0, 2} and x = 1 give u = 0.25 and a height
                // of 0.5.
                float u = (x - profileX[k - 1]) / (profileX[k] - profileX[k - 1]);
                return profileY[k - 1] + u * (profileY[k] - profileY[k - 1]);
            };

            // The cut spans -24..24 m, less the side inset.
            float x0 = -24f + set.SideInsetM, x1 = 24f - set.SideInsetM;

            // Build the cut profile along x.
            var xs = new List<float>();
            var ds = new List<float>(); // cut depth under the plot ground
            Func<float, float> depthAt = x =>
            {
                float ground = prof(x);
                // No cut where the ground reaches the pad level.
                return ground >= padRelM ? 0f : depthTotal * (1f - Mathf.Clamp01(ground / padRelM));
            };
            float prevX = x0, prevG = prof(x0);
            xs.Add(x0); ds.Add(depthAt(x0));
            // The last sample is pinned to x1 so the span ends exactly there. A 0.02 inset leaves
            // 47.96 m, which at 0.25 m is 191.84 steps, so n = 192 and sample 192 is x1 rather
            // than 24.02. StepM must be positive.
            int n = Mathf.CeilToInt((x1 - x0) / set.StepM);
            for (int k = 1; k <= n; k++)
            {
                float x = k == n ? x1 : x0 + k * set.StepM;
                float g = prof(x);
                // A zero-depth point exactly where the ground crosses the pad level.
                if ((prevG - padRelM) * (g - padRelM) < 0f)
                {
                    // This is the linear crossing point. With prevX 0, prevG 0.8, x 0.25, g 1.2
                    // and the pad at 1 it gives 0.125. The strict test adds nothing when a sample
                    // sits exactly on the pad.
                    xs.Add(prevX + (x - prevX) * (padRelM - prevG) / (g - prevG)); ds.Add(0f);
                }
                xs.Add(x); ds.Add(depthAt(x));
                prevX = x; prevG = g;
            }

            // Split into runs where the cut is actually open, and Douglas-Peucker each.
            float peak = 0f, area = 0f, width = 0f;
            for (int i = 0; i < xs.Count;)
            {
                // Depths at or below 1e-6 count as closed ground.
                if (ds[i] <= 1e-6f) { i++; continue; }
                // The run takes one closed neighbour on each side where there is one, so it starts
                // and ends at zero depth and the cut feathers out.
                int a = i > 0 ? i - 1 : i;
                int b = i;
                while (b + 1 < xs.Count && ds[b + 1] > 1e-6f) b++;
                int e = b + 1 < xs.Count ? b + 1 : b;
                var px = new List<float>(); var pd = new List<float>();
                for (int k = a; k <= e; k++) { px.Add(xs[k]); pd.Add(ds[k]); }
                // Simplify always keeps both ends, so those zero-depth anchors survive.
                var keep = Simplify(px, pd, set.DepthToleranceM);
                int nk = keep.Count;

                // Each control point keeps the floor height above it rather than
                // assuming a constant depth.
                var cu = new GroundCut();
                cu.Owner = owner;
                cu.U = new float[nk]; cu.D = new float[nk]; cu.FarFloorY = new float[nk];
                // Origin, Along and In come from W by one-metre differences, which holds only if W
                // is affine.
                Vector2 o = W(0f, front);
                cu.Origin = o;
                cu.Along = (W(1f, front) - o).normalized;
                cu.In = (W(0f, front + 1f) - o).normalized;
                var useX = new float[nk]; var useD = new float[nk];
                for (int k = 0; k < nk; k++)
                {
                    useX[k] = px[keep[k]]; useD[k] = pd[keep[k]];
                    // Metres are stored divided by 16, the same factor as FootprintFit.TileMetres,
                    // so 8 m becomes 0.5.
                    cu.U[k] = useX[k] / 16f; cu.D[k] = useD[k] / 16f;
                    // Open points take the pad height for the far floor, while the zero-depth
                    // anchors follow the ground profile.
                    cu.FarFloorY[k] = floorY + (useD[k] > 1e-6f ? padRelM : prof(useX[k])) / 16f;
                }
                cu.NearFloorY0 = floorY + prof(useX[0]) / 16f;
                cu.NearFloorY1 = floorY + prof(useX[nk - 1]) / 16f;
                res.Cuts.Add(cu);

                for (int k = 0; k + 1 < nk; k++)
                {
                    // This is the trapezoid rule: depths of 0 and 1 m over 0.25 m add 0.125 m².
                    area += 0.5f * (useD[k] + useD[k + 1]) * (useX[k + 1] - useX[k]);
                    peak = Mathf.Max(peak, Mathf.Max(useD[k], useD[k + 1]));
                }
                // Only the run lengths are summed; closed gaps between runs do not count.
                width += useX[nk - 1] - useX[0];
                // Resuming at the closing anchor lets it also open the next run. When a run
                // reaches the end, i passes the last index and the loop stops.
                i = e > b ? e : b + 1;
            }
            res.MaxDepthM = peak; res.AreaM2 = area; res.WidthM = width;
            if (res.Cuts.Count == 0) { res.Why = "the forecourt is nowhere below the plot ground"; return res; }

            // The recess's end faces: one per span between the cut's ends, the
            // profile vertices and the tile boundaries the front line crosses.
            foreach (var cu in res.Cuts)
            {
                float ub = cu.U[0] * 16f, ue = cu.U[cu.U.Length - 1] * 16f;
                // Picks which world axis serves as the tile coordinate along the front line.
                bool alongX = Mathf.Abs(cu.Along.x) > 0.5f;
                var cuts = new List<float> { ub, ue };
                // The 1e-4 margin keeps a profile vertex lying on a run end from adding a
                // zero-length span.
                foreach (float u in profileX)
                    if (u > ub + 1e-4f && u < ue - 1e-4f)
                        cuts.Add(u);
                // Tile coordinate along the front line, for the tile boundaries it crosses.
                Func<float, float> crossU = uu =>
                {
                    var p = W(uu, front);
                    // Tile rows count down from gridZ1, so z is flipped.
                    return alongX ? p.x - gridX0 : gridZ1 - p.y;
                };
                float cc0 = crossU(ub), cc1 = crossU(ue);
                if (Mathf.Abs(cc1 - cc0) > 1e-6f)
                {
                    // The nudges skip boundaries the run only touches. For example, cc0 2.3 and
                    // cc1 5.0 give lo 2 and hi 4, so boundaries 3 and 4 are added.
                    int lo = Mathf.FloorToInt(Mathf.Min(cc0, cc1) + 1e-4f);
                    int hi = Mathf.FloorToInt(Mathf.Max(cc0, cc1) - 1e-4f);
                    for (int m = lo + 1; m <= hi; m++)
                        cuts.Add(ub + (ue - ub) * (m - cc0) / (cc1 - cc0));
                }
                cuts.Sort();
                var uc = new List<float>();
                foreach (float u in cuts)
                    if (uc.Count == 0 || u - uc[uc.Count - 1] > 1e-4f) uc.Add(u);
                for (int k = 0; k + 1 < uc.Count; k++)
                {
                    float a = uc[k], b = uc[k + 1];
                    // The midpoint is taken 1 mm behind the front line so it falls inside the
                    // house tile rather than on a tile boundary.
                    var mid = W(0.5f * (a + b), front + 1e-3f);
                    int gi = Mathf.FloorToInt(mid.x - gridX0);
                    int gj = Mathf.FloorToInt(gridZ1 - mid.y);
                    // The street tile is the neighbour one step against In, with the row axis
                    // flipped. dir is 0 or 2 for a row step and 1 or 3 for a column step.
                    int hx = gi - Mathf.RoundToInt(cu.In.x), hy = gj + Mathf.RoundToInt(cu.In.y);
                    int dxs = gi - hx, dzs = gj - hy;
                    int dir = dxs == 0 ? (dzs < 0 ? 0 : 2) : (dxs > 0 ? 1 : 3);

                    var pa = W(a, front);
                    var pb = W(b, front);
                    float fa = alongX ? pa.x : pa.y, fb = alongX ? pb.x : pb.y;
                    bool bottomA = fa <= fb; // the first face bottom belongs to the lower coordinate
                    // Face bottoms sit FaceHairM under the ground profile.
                    float fpa = floorY + (prof(a) - set.FaceHairM) / 16f, fpb = floorY + (prof(b) - set.FaceHairM) / 16f;
                    // Gi and Gj turn the local tile back into grid coordinates, and U0 and U1 are
                    // ordered ascending whatever the run direction.
                    res.Faces.Add(new RecessOpening
                    {
                        HouseX = gi, HouseY = gj, Gi = gridX0 + gi, Gj = gridZ1 - gj - 1,
                        StreetX = hx, StreetY = hy, Dir = dir, U0 = Mathf.Min(fa, fb), U1 = Mathf.Max(fa, fb),
                        FaceBottomY = bottomA ? fpa : fpb, FaceBottomY1 = bottomA ? fpb : fpa,
                    });
                }
            }
            return res;
        }

        /// <summary>Ramer-Douglas-Peucker over (x, depth), keeping end points.</summary>
        static List<int> Simplify(List<float> x, List<float> d, float tol)
        {
            // Both ends are always kept. Callers pass at least two points; with only one, index 0
            // would appear twice.
            var keep = new List<int> { 0, x.Count - 1 };
            var stack = new Stack<KeyValuePair<int, int>>();
            stack.Push(new KeyValuePair<int, int>(0, x.Count - 1));
            while (stack.Count > 0)
            {
                var s = stack.Pop();
                int lo = s.Key, hi = s.Value;
                float maxE = 0f; int at = -1;
                for (int k = lo + 1; k < hi; k++)
                {
                    // The Max guard keeps a zero span from dividing by zero.
                    float t = (x[k] - x[lo]) / Mathf.Max(1e-9f, x[hi] - x[lo]);
                    float line = d[lo] + (d[hi] - d[lo]) * t;
                    float e = Mathf.Abs(d[k] - line);
                    if (e > maxE) { maxE = e; at = k; }
                }
                // Each split point lies strictly between lo and hi, so no index is added twice.
                if (at >= 0 && maxE > tol)
                {
                    keep.Add(at); stack.Push(new KeyValuePair<int, int>(lo, at)); stack.Push(new KeyValuePair<int, int>(at, hi));
                }
            }
            keep.Sort();
            return keep;
        }
    }
}
