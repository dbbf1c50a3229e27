/*
 * Reads a coal-trial parameter set and two on/off gates from GameData, then builds a driveway
 * height field from street pavement samples. CoalTrial.Read fills every field from keys under
 * "grading.coal_trial.". The gates let a static override win over the data. DrivewayPlan.Make
 * probes pavement at two setbacks for each station across the opening, derives a join height and
 * grade per station, and records flatness and a signature. Height then blends from that join
 * profile down to YardZ over Depth, interpolating the station arrays linearly in x.
 */
using System;
using UnityEngine;
using CitySim.Simulation.Core;

namespace CitySim.CityPlay
{
    /// <summary>
    /// Coal trial only. Two inert definition seams: the values and the gate.
    /// </summary>
    public sealed class CoalTrial
    {
        public float X0;
        public float X1;
        public float Depth;
        public float EdgeW;
        public float EdgeH;
        public float YardZ;
        public float StepX;
        public float StepY;
        public float AxisX;
        public float DashHalf;
        public float DashStart;
        public float DashPitch;
        public float DashLen;
        public float DashLift;
        public float ReadNear;
        public float ReadFar;
        public float FlatTol;
        public float FlatGrade;
        public float Bay;
        public float Pier;
        public float Tier;
        public float RibDepth;
        public float RibH;
        public float BaseRibH;
        public float MinFace;
        public float JoinShare;
        public int DashCount;

        /// <summary>-1 unset, 0 off, 1 on</summary>
        public static int DrivewayOverride = -1;
        /// <summary>
        /// Same convention as DrivewayOverride: any value of 0 or more replaces the data flag, and
        /// -1 defers to it.
        /// </summary>
        public static int PanelOverride = -1;

        /// <summary>
        /// An override of 0 or 1 decides alone; otherwise the key must exist and hold exactly 1, so
        /// a missing key means off.
        /// </summary>
        public static bool DrivewayOn(GameData d)
        {
            if (DrivewayOverride >= 0) return DrivewayOverride == 1;
            return d.Has("grading.coal_driveway_trial")
                && d.Int("grading.coal_driveway_trial") == 1;
        }

        public static bool PanelsOn(GameData d)
        {
            if (PanelOverride >= 0) return PanelOverride == 1;
            return d.Has("grading.coal_panel_face_trial")
                && d.Int("grading.coal_panel_face_trial") == 1;
        }

        /// <summary>
        /// Every field comes from GameData.Number under the "grading.coal_trial." prefix; DashCount
        /// is the same float rounded to the nearest int.
        /// </summary>
        public static CoalTrial Read(GameData d)
        {
            System.Func<string, float> g = k => (float)d.Number("grading.coal_trial." + k);
            return new CoalTrial
            {
                X0 = g("x0_m"), X1 = g("x1_m"), Depth = g("depth_m"),
                EdgeW = g("edge_width_m"), EdgeH = g("edge_height_m"), YardZ = g("yard_z_m"),
                StepX = g("mesh_step_x_m"), StepY = g("mesh_step_y_m"), AxisX = g("axis_x_m"),
                DashHalf = g("dash_half_width_m"), DashStart = g("dash_start_m"),
                DashPitch = g("dash_pitch_m"), DashLen = g("dash_length_m"),
                DashCount = Mathf.RoundToInt(g("dash_count")),
                DashLift = g("dash_lift_m"),
                ReadNear = g("pavement_read_near_m"), ReadFar = g("pavement_read_far_m"),
                FlatTol = g("flat_tolerance_m"), FlatGrade = g("flat_grade"),
                Bay = g("panel_bay_m"), Pier = g("panel_pier_m"), Tier = g("panel_tier_m"),
                RibDepth = g("panel_rib_depth_m"), RibH = g("panel_rib_height_m"),
                BaseRibH = g("panel_base_rib_height_m"),
                MinFace = g("panel_min_face_m"),
                JoinShare = g("join_slope_share"),
            };
        }
    }

    /// <summary>
    /// Driveway height: h(x,y) is the normalized Hermite from the join
    /// height z0(x) down to the yard Z at the back.
    /// </summary>
    public sealed class DrivewayPlan
    {
        public CoalTrial S;
        public float[] Xs;      // sample xs across the opening, the trial's x0..x1
        public float[] P0;      // pavement top at the join, z0
        public float[] G;       // street grade, dz0/dy at the join
        public bool Flat;
        public string Why;
        public ulong Sig;
        public float TerrainZ;
        public float MinZ0, MaxZ0, MaxAbsG, FloorY;
        /// <summary>
        /// Scales the street grade used as the start slope in Height and LineGrade; Make sets it
        /// from JoinShare.
        /// </summary>
        public float Share = 1f;
        /// <summary>
        /// t runs 0..1 over Depth and is clamped, so y below 0 gives z0 and y past Depth gives
        /// YardZ. The value starts at z0 with slope g0*Share and ends at YardZ with zero slope.
        /// </summary>
        public float Height(float x, float y)
        {
            float Lx = S.Depth, t = Mathf.Clamp01(y / Lx);
            float z0 = Interp(Xs, P0, x), g0 = Interp(Xs, G, x);
            float t2 = t * t, t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * z0
                 + (t3 - 2 * t2 + t) * Lx * g0 * Share
                 + (-2 * t3 + 3 * t2) * S.YardZ;
        }
        /// <summary>
        /// Piecewise-linear lookup with flat extension past either end. The first index guess
        /// assumes even spacing, and the two loops on the next line correct it. Example: xs
        /// 0,0.25,...,4 and x=0.3 gives i=1 and u=0.2.
        /// </summary>
        private static float Interp(float[] xs, float[] v, float x)
        {
            if (x <= xs[0]) return v[0];
            int n = xs.Length;
            if (x >= xs[n - 1]) return v[n - 1];
            int i = Mathf.Clamp(Mathf.FloorToInt((x - xs[0]) / (xs[n - 1] - xs[0]) * (n - 1)), 0, n - 2);
            while (i > 0 && xs[i] > x) i--; while (i < n - 2 && xs[i + 1] < x) i++;
            float u = (x - xs[i]) / (xs[i + 1] - xs[i]);
            return v[i] + (v[i + 1] - v[i]) * u;
        }
        /// <summary>Central difference of Height.</summary>
        public Vector2 Gradient(float x, float y)
        {
            // Near y=0 or y=Depth one side of the y difference falls in the clamped zone, so the y
            // component there is roughly halved.
            const float e = 0.02f;
            return new Vector2((Height(x + e, y) - Height(x - e, y)) / (2 * e),
                (Height(x, y + e) - Height(x, y - e)) / (2 * e));
        }
        public float PavementAt(float x)
        {
            return Interp(Xs, P0, x);
        }
        public float StreetGrade(float x)
        {
            return Interp(Xs, G, x);
        }
        /// <summary>
        /// Unlike StreetGrade, this returns the slope Height actually starts with at y=0.
        /// </summary>
        public float LineGrade(float x)
        {
            return Interp(Xs, G, x) * Share;
        }
        public static DrivewayPlan Make(CityStreets st, Vector2 ce,
            Vector2 f2, Vector2 l2, float half, float sign, float floorY,
            float terrainClearanceM, CoalTrial s)
        {
            var p = new DrivewayPlan { S = s, FloorY = floorY,
                TerrainZ = -terrainClearanceM, Share = s.JoinShare };
            // Stations fall about 0.25 apart. Example: X0=0 and X1=4 give n=17.
            int n = Mathf.RoundToInt((s.X1 - s.X0) / 0.25f) + 1;
            p.Xs = new float[n]; p.P0 = new float[n]; p.G = new float[n];
            var near = new float[n]; var far = new float[n];
            var useN = new bool[n]; var useF = new bool[n];
            int seen = 0;
            for (int i = 0; i < n; i++)
            {
                float x = s.X0 + (s.X1 - s.X0) * i / (n - 1);
                p.Xs[i] = x;
                // The station's x is offset by 32 and divided by 16, the same factor that scales
                // the pavement offsets and heights below. sign flips the direction along l2.
                float along = sign * (x - 32f) / 16f;
                Vector2 q = ce + f2 * (half + s.ReadNear / 16f) + l2 * along;
                if (st.PavementTop(q.x, q.y, out float pz))
                { near[i] = (pz - floorY) * 16f; useN[i] = true; seen++; }
                q = ce + f2 * (half + s.ReadFar / 16f) + l2 * along;
                if (st.PavementTop(q.x, q.y, out pz)) { far[i] = (pz - floorY) * 16f; useF[i] = true; }
            }
            // Only near reads count toward seen. On this early return the arrays stay zero-filled,
            // Flat stays false and Sig stays 0.
            if (seen == 0) { p.Why = "no street pavement across the gate opening"; return p; }
            // Missing ends take the nearest measured station.
            for (int i = 0; i < n; i++) if (!useN[i]) near[i] = near[Nearest(useN, i)];
            // If no far read hit, every grade is 0 and P0 is just the near read.
            bool farNeeded = false;
            for (int i = 0; i < n; i++) farNeeded |= useF[i];
            float L = s.ReadFar - s.ReadNear;
            p.MinZ0 = float.MaxValue; p.MaxZ0 = float.MinValue; float dev = 0;
            for (int i = 0; i < n; i++)
            {
                // The grade is the drop per unit between the near and far reads, taken at the
                // nearest station that has a far read.
                float g = 0; if (farNeeded) { int j = useF[i] ? i : Nearest(useF, i); g = (near[j] - far[j]) / L; }
                p.G[i] = g;
                // Extends the near-to-far line back to the join. Example: ReadNear=1, ReadFar=3,
                // near=10, far=8 give g=1 and P0=11.
                p.P0[i] = near[i] + s.ReadNear * g;
                p.MinZ0 = Mathf.Min(p.MinZ0, p.P0[i]); p.MaxZ0 = Mathf.Max(p.MaxZ0, p.P0[i]);
                p.MaxAbsG = Mathf.Max(p.MaxAbsG, Mathf.Abs(g));
                dev = Mathf.Max(dev, Mathf.Abs(p.P0[i] - s.YardZ));
            }
            // The plan is flat only if every join height is within FlatTol of YardZ and no
            // station's grade exceeds FlatGrade in magnitude.
            p.Flat = dev <= s.FlatTol && p.MaxAbsG <= s.FlatGrade;
            // FNV-1a style hash over whole rounded values rather than bytes: each value times 1000
            // is rounded, xored in, then multiplied by the prime.
            ulong h = 1469598103934665603UL;
            System.Action<float> mix = v => { h = (h ^ (ulong)(long)Mathf.Round(v * 1000)) * 1099511628211UL; };
            for (int i = 0; i < n; i++) { mix(p.P0[i]); mix(p.G[i] * 10); }
            mix(floorY * 16); mix(p.Flat ? 1 : 0); mix(s.JoinShare * 100);
            // A zero hash is mapped to 1, so any completed plan has a nonzero Sig and only the
            // early return above leaves it 0.
            p.Sig = h == 0 ? 1UL : h;
            return p;
        }
        /// <summary>
        /// Searches outward from i and checks i-d before i+d, so ties go to the lower index. If no
        /// entry is true it returns i itself.
        /// </summary>
        private static int Nearest(bool[] ok, int i)
        {
            for (int d = 1; d < ok.Length; d++)
            { if (i - d >= 0 && ok[i - d]) return i - d; if (i + d < ok.Length && ok[i + d]) return i + d; }
            return i;
        }
    }
}
