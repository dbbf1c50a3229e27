/*
 * Plans and builds the front yard of a split building package on sloping ground. Make turns
 * terrain and pavement samples into a Plan of lawn levels, retaining walls, an optional stair, a
 * pavement join and a recess, and Emit turns a Plan into quads appended to a FrontageBuf, plus a
 * separate stone perimeter list. PathTopAt, LawnAt and Risers all read the same Plan, so emitted
 * faces follow the planned heights. Heights are kept in block units over the house datum; local x
 * and z run from about -8 to 8 and are divided by Tm before the block matrix is applied. A
 * MockSpec registered at the block's world position replaces the plan with a hand-specified
 * gate-and-flight driveway, planned by MakeMock and drawn by EmitMock.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CitySim.Buildings;

namespace CitySim.CityPlay
{
    /// <summary>
    /// Slope-aware front yard. Reads HouseFrontageData. Flat blocks keep the
    /// authored frontage. On slopes the path becomes a ramp down to the road
    /// (max 0.35 m) or, where that is too steep, a terraced path with
    /// retaining walls and risers, or a stair. Every surface is built from
    /// the plan so that prediction and assembly agree.
    /// </summary>
    public static class HouseFrontage
    {
        public static bool Enabled = true;

        // ---------- tuning ----------
        public static float FlatTolerance = 0.10f;
        /// <summary>
        /// Rise per unit of run for a single ramp; the ramp length is D / RampSlope, so D = 0.2
        /// gives a ramp 2.0 long.
        /// </summary>
        public static float RampSlope = 0.10f;
        public static float RampMax = 0.35f;          // beyond this go terraced
        /// <summary>
        /// Make uses ceil(D / MaxRetain) terrace walls, so a drop of 1.0 needs 2 walls.
        /// </summary>
        public static float MaxRetain = 0.60f;        // standard retaining step
        /// <summary>
        /// When set, Emit skips EmitPerimeter for normal plans; EmitMock still calls it.
        /// </summary>
        public static bool DebugNoPerimeter;
        /// <summary>
        /// Switches Make to fixed grid sampling of the ground, and turns off PlanJoin, PlanRecess
        /// and the kerb's gap across the path.
        /// </summary>
        public static bool ProofOldMethod;
        /// <summary>
        /// Local block units per model unit: local points are divided by Tm before the block
        /// matrix, and height differences are multiplied by it.
        /// </summary>
        public const float Tm = 16f;
        /// <summary>
        /// Local z of the kerb edge of the lot; level positions, join lengths and stair runs are
        /// all measured from here toward the cut.
        /// </summary>
        public const float EdgeZ = -8f;
        public const float WallOutset = 0.32f;
        /// <summary>
        /// Distance from the mock corner within which the first band or flight coping height is
        /// recorded.
        /// </summary>
        public const float Rim = 0.12f;
        /// <summary>
        /// Depth the perimeter skirt reaches below the lower of terrain and its own top; EmitMock
        /// and EmitMockPieces also use it as the width below which a front piece counts as a post.
        /// </summary>
        public const float WallExtraDepth = 0.80f;
        /// <summary>
        /// Riser height and tread depth for terrace wall steps; the Steep pair is the second spec
        /// Make tries when the first does not fit.
        /// </summary>
        public static float Riser = 0.17f, Tread = 0.30f;
        public static float SteepRiser = 0.20f, SteepTread = 0.25f;
        /// <summary>
        /// GateLanding is added past the gate's inner edge to give G0Min; MidLanding is kept on
        /// every level between two walls, EndLanding on the last level and after a stair.
        /// </summary>
        public static float GateLanding = 0.6f, MidLanding = 0.6f, EndLanding = 0.15f;
        /// <summary>
        /// CopingProud is how far a coping overhangs the face it sits on; the rest of CopingW
        /// reaches back over the higher side.
        /// </summary>
        public static float CopingH = 0.05f, CopingW = 0.2f;
        public static float CopingProud = 0.03f;
        /// <summary>
        /// Allows PlanRecess to plan a cut-out where ground stands above the path.
        /// </summary>
        public static bool Recess = true;
        public static float RecessMinDepth = 0.10f;   // needs this much clear-out
        public static float RecessMaxDepth = 1.50f;   // beyond this it is not a recess but a hole
        public static float RecessEndMargin = 0.10f;
        /// <summary>
        /// Ground must stand this much above the lowest path surface for a sample to count as
        /// covered.
        /// </summary>
        public static float RecessTol = 0.005f;

        /// <summary>
        /// Size in block units of one texture repeat, along the face in x and upward in y; VFace
        /// cuts faces at a quarter of the x size.
        /// </summary>
        private static readonly Vector2 StoneSpan = new Vector2(10f, 6.5f);
        private static readonly Vector2 FoundSpan = new Vector2(16f, 3f);
        private static readonly Vector2 PaveSpan = new Vector2(4f, 1f);

        /// <summary>
        /// Recess and mock retaining faces rise this far above the ground; RecessInset moves recess
        /// walls that far inside the path edge.
        /// </summary>
        public static float RecessWallLip = 0.015f;
        public static float RecessInset = 0.003f;
        public static float RecessSample = 0.0625f;   // sample spacing along z
        /// <summary>
        /// Allows PlanJoin to tilt the first stretch of path; the join is kept only if
        /// min(JoinMaxLength, room before the first drop) is at least JoinMinLength.
        /// </summary>
        public static bool PavementJoin = true;
        public static float JoinMaxLength = 1.20f;
        public static float JoinMinLength = 0.30f;

        // 0 = off, 1 = stair only where no terrace fits, 2 = stair tried
        // before the terraces.
        public static int StairMode = 1;
        /// <summary>
        /// Lets TryStair plan a recess even when Make was called with recessOk false.
        /// </summary>
        public static bool StairRecessAnywhere = true;
        /// <summary>
        /// Stair plans use these much smaller depth and tolerance values, skip the coarse pre-check
        /// and are never refused for depth.
        /// </summary>
        public static float StairRecessMinDepth = 0.002f;
        public static float StairRecessTol = 0.002f;
        /// <summary>
        /// TryStair tries riser heights in this order, so a stair uses 0.17 unless the available
        /// run forces taller risers.
        /// </summary>
        public static float StairRiserPref = 0.17f;
        public static float StairRiserMid = 0.18f;
        public static float StairRiserMax = 0.19f;
        public static float StairTreadMax = 0.30f;    // prefer deep (.30)
        public static float StairTreadMin = 0.28f;
        /// <summary>
        /// Run kept between flights; a flight holds at most StairFlightMax risers.
        /// </summary>
        public static float StairLanding = 0.90f;
        public static int StairFlightMax = 12;

        /// <summary>
        /// TerrainLift is the clearance a terrace level is raised to above the ground under it;
        /// PathOverTerrain is the clearance the path top keeps over the ground near the cut.
        /// </summary>
        public static float TerrainLift = 0.030f;
        public static float PathOverTerrain = 0.010f;

        /// <summary>
        /// Set while MakeMock builds its base plan, so the nested Make call does not look the mock
        /// up again.
        /// </summary>
        private static bool _inMock;
        /// <summary>
        /// Mesh data read once per Mesh by Arrays and reused by every later piece emission.
        /// </summary>
        private static readonly Dictionary<Mesh, MeshArrays> _arrays = new Dictionary<Mesh, MeshArrays>();
        /// <summary>
        /// Mocks are matched to a block by FindMock on world x and z; MockCopingLog is cleared and
        /// refilled by each EmitMock, one entry per coping strip.
        /// </summary>
        public static readonly List<MockSpec> MockSpecs = new List<MockSpec>();
        public static readonly List<float[]> MockCopingLog = new List<float[]>();

        /// <summary>
        /// Authored keeps the modelled frontage, Graded is one ramp, Terraced uses walls, Stair
        /// uses a StairPlan, and Unresolved means nothing fitted.
        /// </summary>
        public enum Kind { Authored, Graded, Terraced, Unresolved, Stair }

        /// <summary>
        /// A stretch of lawn from ZS to ZE whose height runs linearly from TS to TE; away from
        /// steps the path top over it is lawn plus Plan.Rise.
        /// </summary>
        public sealed class Level { public float ZS, ZE, TS, TE; public bool Flat { get { return Mathf.Abs(TS - TE) < 1e-4f; } } }
        /// <summary>
        /// A drop between two levels at Z: H is the signed height, split into Risers steps of Riser
        /// each; the steps through the path cover Run between ZFar and Z, and LL and UL are the
        /// lower and upper level heights.
        /// </summary>
        public sealed class Wall { public float Z, H, Riser, Run, ZFar, LL, UL; public int Risers; public bool Up; }
        /// <summary>
        /// Cut-out along the path from Z0 to Z1 and X0 to X1 where the ground stands above the
        /// path; MaxDepth is the deepest cover found.
        /// </summary>
        public sealed class RecessPlan { public float X0, X1, Z0, Z1, MaxDepth; }
        /// <summary>
        /// Z[i] and H[i], for i from 1 to N, are the z and top height of riser i; FlightRisers
        /// holds the riser count per flight and G0 the run from the edge to the first riser.
        /// </summary>
        public sealed class StairPlan
        {
            public int N, Flights;
            public float Riser, Tread, Landing, G0, Width;
            public float[] Z, H;
            public int[] FlightRisers;
        }

        /// <summary>
        /// Result of Make, read by Emit and by the public height queries; heights are in block
        /// units over the datum.
        /// </summary>
        public sealed class Plan
        {
            public Kind Kind;
            public float D;                     // signed drop: path top - pavement
            public float Pave;                  // the single pavement datum
            public int Tier;
            public BuildingPackage Pkg;
            public float RampZ0, RampZ1;        // ramp start and end (z)
            public float Rise;                  // path stands this much above the lawn
            public float GateInner;             // rear edge of the authored front blocks
            public float G0Min;                 // run from the kerb past the gate landing
            public float End;                   // lawn top at the cut
            public bool Steep;                  // terraces use Steep* risers/treads
            public bool FollowsGround;          // levels raised to clear the ground
            public bool Overrun;
            public float RecessRefused;         // depth seen where the rule said no
            public MockSpec Mock;
            public StairPlan Stair;
            public float StairNeed;             // run the smallest stair would need
            public float StairAvail;            // run available for a stair
            public RecessPlan Recess;
            /// <summary>
            /// JoinL, JoinC and JoinR are the pavement heights at path left, centre and right minus
            /// Pave; JoinLen is the tilted length, 0 when there is no join, and JoinAvail the room
            /// before the first drop.
            /// </summary>
            public float JoinL, JoinC, JoinR, JoinLen, JoinAvail;
            public bool Sloped { get { return Kind == Kind.Graded || Kind == Kind.Terraced || Kind == Kind.Stair; } }
            public float TotalRise { get { return Mathf.Abs(D); } }
            public readonly List<Level> Levels = new List<Level>();
            public readonly List<Wall> Walls = new List<Wall>();
        }

        /// <summary>
        /// State shared by one Emit call and its helpers: block matrix, plan, frontage data, output
        /// buffer, slot number, samplers, datum, path x extent and the extent of a kept driveway.
        /// </summary>
        private sealed class Ctx
        {
            public Matrix4x4 M;
            public Plan P;
            public BuildingPackage Pkg;
            public HouseFrontageData Fd;
            public FrontageBuf B;
            public int Slot;
            public Func<float, float, float> Terrain;
            public PaveFn Pave;
            public float Datum;
            public float X0, X1;
            public bool HasDrive;
            public float DX0, DX1, DZ0, DYBot, DYTop;
        }

        /// <summary>
        /// Arrays read from one Mesh; UV0 and UV2 stay empty when the mesh lacks those channels,
        /// and callers then write zero UVs.
        /// </summary>
        private sealed class MeshArrays
        {
            public Vector3[] V;
            public Vector3[] N;
            public Vector4[] T;
            public int[] I;
            public List<Vector2> UV0 = new List<Vector2>();
            public List<Vector2> UV2 = new List<Vector2>();
        }

        // A modeller's own driveway drawn where the object asks for it.
        public sealed class MockSpec
        {
            public float WorldX, WorldZ;        // matches Matrix4x4.GetPosition()
            /// <summary>
            /// Side multiplies x offsets to set which way the cross flight runs; N1 and N2 are the
            /// riser counts of the cross and along-z flights, W is the walk width, Xg and Xc are
            /// the centres of the gate and the second column, Zb is the run from the edge to the
            /// band.
            /// </summary>
            public int Side, N1, N2; public float W, Xg, Xc, Zb, Pg, Top, Riser;
            public float PaveL, PaveR, GateX0, GateX1;
            public float Tread = 0.29f, Clear = 0.05f, Landing = 0.9f; public int FlightMax = 12;
            public float PierClear = 0.05f;
            public string Report = "";
            public float PierW = 0.60f, SegLen = 1f;
            public int PierMode; public float WallBack = 0.30f, NarrowPier = 0.25f;
            /// <summary>
            /// Slot edges set by EmitMockPieces: the gate width plus PierClear each side.
            /// </summary>
            public float SlotA, SlotB;
            public int PiecesMoved, PiecesDropped, PiecesFilled;
            public bool CornerFix;
            public bool FootOnCoping;
            public float CornerX = float.NaN, CornerZ = float.NaN, CornerBandY = float.NaN, CornerF2Y = float.NaN;
            public bool HasPosts;         // the asset has door posts
            public readonly List<float[]> Foot = new List<float[]>(); // x0,x1,yTop,yCoping (NaN = no coping)
            public float PierBaseL = float.NaN, PierBaseR = float.NaN, PierZa = float.NaN, PierZb = float.NaN, PierTop = float.NaN;
            public float PierWidthNeeded() { return PierClear + PierW; }
            public float PierWidthPlaced = float.NaN;
            public float PierInnerL = float.NaN, PierInnerR = float.NaN, PierOuterL = float.NaN, PierOuterR = float.NaN;
        }

        /// <summary>
        /// One rectangle of a mock walk: Kind 0 is a flat pad at L0, 1 and 2 are flights whose
        /// riser offsets S are measured from Start in direction Dir; Warped marks the gate pad that
        /// slopes up from the pavement.
        /// </summary>
        private sealed class MRect
        {
            public float Xa, Xb, Za, Zb;
            public int Kind;
            public float L0;
            public int N;
            public int Dir;
            public float Start;
            public float[] S;
            public bool Warped;
        }

        /// <summary>
        /// Vertex carried through polygon clipping in EmitPieceCopy.
        /// </summary>
        private struct MV
        {
            public Vector3 P;
            public Vector3 N;
            public Vector4 T;
            public Vector2 UV;
            public Vector2 UV2;
        }

        // ------------------------------------------------------------------
        // The frontage plan. Null-free: flat/authored blocks come back as
        // Kind.Authored.
        // ------------------------------------------------------------------
        public delegate bool PaveFn(float wx, float wz, out float y);

        /// <summary>
        /// Maps local block coordinates, u across and z toward the house, to world through the
        /// block matrix; Ground and PaveAt return heights over datum in block units, PaveAt giving
        /// NaN where there is no pavement. datum must be set before either is used.
        /// </summary>
        private sealed class Sampler
        {
            public Matrix4x4 m; public Func<float, float, float> terrain; public float datum; public PaveFn pave;
            internal Vector3 Local(float u, float h, float z) { return m.MultiplyPoint3x4(new Vector3(u / Tm, h / Tm, z / Tm)); }
            internal float Ground(float u, float z) { Vector3 a = Local(u, 0.0f, z); return (terrain(a.x, a.z) - datum) * Tm; }
            internal float PaveAt(float u, float z) { Vector3 a = Local(u, 0.0f, z); float y; return pave(a.x, a.z, out y) ? (y - datum) * Tm : float.NaN; }
        }

        /// <summary>
        /// Picks the Kind in this order: mock, Authored for a missing or unsplit package, missing
        /// centre pavement or a flat drop, one ramp, stair when StairMode is 2, terraces in the
        /// standard then the steep spec, stair when StairMode is 1, else Unresolved. Each early
        /// return keeps the fields already set, so an Authored plan may still carry Pave and D.
        /// </summary>
        public static Plan Make(Matrix4x4 m, int tier, BuildingPackage pkg,
                                Func<float, float, float> terrain, PaveFn pave, bool recessOk = false)
        {
            Sampler sampler = new Sampler();
            sampler.m = m;
            sampler.terrain = terrain;
            sampler.pave = pave;
            // A matching mock replaces the whole plan; _inMock stops the nested Make inside
            // MakeMock from coming back here.
            if (!_inMock && MockSpecs.Count > 0 && pkg != null && pkg.IsSplit)
            {
                MockSpec mk = FindMock(sampler.m);
                if (mk != null) return MakeMock(sampler.m, tier, pkg, sampler.terrain, sampler.pave, mk);
            }
            var plan = new Plan { Kind = Kind.Authored, Tier = tier, Pkg = pkg };
            if (pkg == null || !pkg.IsSplit) return plan;

            var f = pkg.Frontage;
            var path = f.Path;
            // Pavement in block units: height (m) over the house datum.
            sampler.datum = sampler.m.MultiplyPoint3x4(Vector3.zero).y;
            float pathL = path.Min.x, pathR = path.Max.x;
            float pathC = 0.5f * (pathL + pathR);
            float pathTopV = path.TopY;
            float cut = f.CutZ;
            plan.Rise = path.TopY - f.LawnTopY;
            // Pavement is sampled at z = -8.06, just outside the kerb edge, at the path's centre
            // and both sides; without a centre sample the block stays Authored.
            float paveC = sampler.PaveAt(pathC, -8.06f);
            float paveL = sampler.PaveAt(pathL, -8.06f);
            float paveR = sampler.PaveAt(pathR, -8.06f);
            if (float.IsNaN(paveC)) return plan;
            // The pavement sample farthest from the path top is the datum.
            float paveV = paveC;
            // With path top 0.5 and samples C 0.2, L 0.1, R 0.3, the left sample differs most
            // (0.4), so Pave = 0.1 and the plan is built for the largest drop the path must make.
            if (!float.IsNaN(paveL) && Mathf.Abs(pathTopV - paveL) > Mathf.Abs(pathTopV - paveV)) paveV = paveL;
            if (!float.IsNaN(paveR) && Mathf.Abs(pathTopV - paveR) > Mathf.Abs(pathTopV - paveV)) paveV = paveR;
            plan.Pave = paveV;
            plan.D = pathTopV - paveV;
            if (Mathf.Abs(plan.D) <= FlatTolerance) return plan;     // flat block

            // rear edge of the authored front blocks = gate
            float g0min = f.GateZ;
            // Front pieces anchored within 0.4 of GateZ push the gate's inner edge back to their
            // far z.
            foreach (var pc in pkg.Frontage.Pieces[1])
                if (Mathf.Abs(pc.Anchor.z - f.GateZ) < 0.4f && pc.Max.z > g0min) g0min = pc.Max.z;
            plan.GateInner = g0min;
            // G0Min is the run from the kerb to the gate's inner edge plus GateLanding, never
            // below 0.30; for a piece ending at -7.2 it is -7.2 + 0.6 + 8 = 1.4.
            plan.G0Min = Mathf.Max(0.30f, g0min + GateLanding - EdgeZ);

            // depth is the whole run from kerb to cut; T0 is the lawn level at which the path top,
            // lawn plus Rise, meets the pavement datum.
            float depth = cut - EdgeZ;
            float T0 = paveV - plan.Rise;
            Func<float, float, float> terr = sampler.Ground;
            float r = f.LawnTopY;
            float Gmax = float.MinValue;
            // Gmax is the highest ground across the path width in the last 0.25 before the cut,
            // from six grid points in the old method or MaxOverRect otherwise.
            if (ProofOldMethod)
            {
                for (int ui = 0; ui <= 2; ui++)
                    for (int zi = 0; zi <= 1; zi++)
                        Gmax = Mathf.Max(Gmax, terr(Mathf.Lerp(pathL, pathR, ui / 2f), cut - 0.25f * zi));
            }
            else
            {
                Gmax = MaxOverRect(terr, pathL, pathR, cut - 0.25f, cut);
            }
            // If the path at the cut would not clear that ground by PathOverTerrain, the end lawn
            // level r is raised until it does, and D below is recomputed from the raised r.
            if (Gmax + PathOverTerrain - plan.Rise > r)
            {
                r = Gmax + PathOverTerrain - plan.Rise;
                plan.FollowsGround = true;
            }
            plan.End = r;
            plan.D = r + plan.Rise - paveV;
            float D = Mathf.Abs(plan.D);
            // tiltCap is the largest drop a RampSlope ramp can make in the run left after G0Min; a
            // ramp is chosen only when D fits under both it and RampMax.
            float tiltCap = RampSlope * (depth - plan.G0Min);
            if (D <= Mathf.Min(RampMax, tiltCap))
            {
                // --- one ramp: kerb level -> full height in one straight run
                // ending at the cut.
                float G0 = D / RampSlope;
                plan.RampZ1 = cut; plan.RampZ0 = cut - G0;
                if (plan.RampZ0 > EdgeZ + 1e-3f)
                    plan.Levels.Add(new Level { ZS = EdgeZ, ZE = plan.RampZ0, TS = T0, TE = T0 });
                plan.Levels.Add(new Level { ZS = Mathf.Max(EdgeZ, plan.RampZ0), ZE = cut, TS = T0, TE = r });
                plan.Kind = Kind.Graded;
                PlanJoin(plan, paveL, paveC, paveR);
                if (recessOk) PlanRecess(plan, terr, pathL, pathR, cut);
                return plan;
            }
            // Stairs are built only for a path that climbs from the pavement (D > 0); with
            // StairMode 2 they are tried before terraces.
            if (StairMode == 2 && plan.D > 0f && TryStair(plan, terr, pathL, pathR, cut, T0, r, depth,
                                                          paveL, paveC, paveR, recessOk))
                return plan;
            // --- terraced: standard risers first, then the steep spec.
            int stepsMin = Mathf.Max(1, Mathf.CeilToInt(D / MaxRetain - 1e-4f));
            bool rising = r > T0;
            for (int spec = 0; spec < 2; spec++)
            {
                float rise = spec == 0 ? Riser : SteepRiser;
                float tread = spec == 0 ? Tread : SteepTread;
                var T = new float[stepsMin + 1];
                for (int k = 0; k <= stepsMin; k++) T[k] = Mathf.Lerp(T0, r, k / (float)stepsMin);
                List<Wall> walls; float[] zs, ze;
                // If walls, steps and landings do not fit in depth, the steep spec is tried next.
                if (!Layout(T, plan.G0Min, depth, cut, rise, tread, out walls, out zs, out ze))
                    continue;
                // A level whose stretch sits below the ground is raised to
                // clear it.
                bool levelsRaised = false;
                // Each level after the first is checked against the highest ground over its
                // stretch and raised to that plus TerrainLift when this is more than 0.005 higher;
                // T[0] stays at the kerb height.
                for (int k = 1; k <= stepsMin; k++)
                {
                    float need = float.MinValue;
                    if (ProofOldMethod)
                    {
                        for (int ui = 0; ui <= 4; ui++)
                            for (int zi = 0; zi <= 4; zi++)
                                need = Mathf.Max(need, terr(
                                    Mathf.Lerp(pathL, pathR, ui / 4f),
                                    Mathf.Lerp(zs[k], ze[k], zi / 4f)));
                    }
                    else
                    {
                        need = MaxOverRect(terr, pathL, pathR, zs[k], ze[k]);
                    }
                    float need2 = Mathf.Max(T[k], need + TerrainLift);
                    if (need2 > T[k] + 0.005f) { T[k] = need2; levelsRaised = true; }
                }
                // Raising can reverse the direction of travel, so levels are clamped never to fall
                // back on a rising path or rise on a falling one: rising T = 0, 0.8, 0.6 becomes
                // 0, 0.8, 0.8.
                for (int k = 1; k <= stepsMin; k++)
                    T[k] = rising ? Mathf.Max(T[k], T[k - 1]) : Mathf.Min(T[k], T[k - 1]);
                // Raised levels change wall heights and so riser counts and runs, which is why the
                // layout is redone with the new T.
                if (levelsRaised)
                {
                    plan.FollowsGround = true;
                    // a raise too big to fit falls through to the next spec
                    if (!Layout(T, plan.G0Min, depth, cut, rise, tread, out walls, out zs, out ze))
                        continue;
                }
                // The last level ends at min(its height, max(r, authored lawn top)), so a level
                // raised above both slopes back down to meet the lawn at the cut.
                for (int k = 0; k <= stepsMin; k++)
                    plan.Levels.Add(new Level { ZS = zs[k], ZE = ze[k], TS = T[k], TE = k == stepsMin ? Mathf.Min(T[k], Mathf.Max(r, f.LawnTopY)) : T[k] });
                plan.Walls.AddRange(walls);
                plan.Steep = spec == 1;
                plan.Kind = Kind.Terraced;
                PlanJoin(plan, paveL, paveC, paveR);
                if (recessOk) PlanRecess(plan, terr, pathL, pathR, cut);
                return plan;
            }
            // With StairMode 1 a stair is tried only when neither terrace spec fitted.
            if (StairMode == 1 && plan.D > 0f && TryStair(plan, terr, pathL, pathR, cut, T0, r, depth,
                                                          paveL, paveC, paveR, recessOk))
                return plan;
            plan.Kind = Kind.Unresolved;
            return plan;
        }

        // ------------------------------------------------------------------
        // General stair: preferred risers first, deepest tread first.
        // ------------------------------------------------------------------
        private static bool TryStair(Plan plan, Func<float, float, float> terr,
            float x0, float x1, float zc, float T0, float TE, float avail,
            float pL, float pC, float pR, bool recessOk)
        {
            // avail is the kerb-to-cut run; D and Pave come from the plan, so the stair climbs
            // from the pavement datum to the path top at the cut.
            float D = plan.D, pave = plan.Pave;
            if (D <= 0f) return false;                  // a descending stair is not built
            plan.StairAvail = avail;
            // StairNeed records the run the smallest possible stair needs, with the tallest risers
            // and shortest treads, even when no candidate fits; for D = 1.0, nMin = ceil(5.26) = 6
            // in one flight, needing G0Min + 5 × 0.28 + 0.15.
            int nMin = Mathf.CeilToInt(D / StairRiserMax - 1e-4f);
            int flightsMin = Mathf.Max(1, Mathf.CeilToInt(nMin / (float)StairFlightMax - 1e-4f));
            plan.StairNeed = plan.G0Min + (nMin - flightsMin) * StairTreadMin + (flightsMin - 1) * StairLanding + EndLanding;
            var preferred = new[] { StairRiserPref, StairRiserMid, StairRiserMax };
            var treadCands = new[] { StairTreadMax, 0.5f * (StairTreadMax + StairTreadMin), StairTreadMin };
            // Candidates go riser by riser (0.17, 0.18, 0.19) and, within each, tread by tread
            // (0.30, 0.29, 0.28); the first that fits is taken.
            foreach (float riserCand in preferred)
            {
                int n = Mathf.Max(1, Mathf.CeilToInt(D / riserCand - 1e-4f));
                int flights = Mathf.Max(1, Mathf.CeilToInt(n / (float)StairFlightMax - 1e-4f));
                foreach (float tread in treadCands)
                {
                    // A flight of c risers needs c - 1 treads because its last riser leads onto a
                    // landing; flights are separated by landings and EndLanding follows the last
                    // one.
                    float minForward = (n - flights) * tread + (flights - 1) * StairLanding;
                    float need = plan.G0Min + minForward + EndLanding;
                    if (need > avail + 1e-4f) continue;
                    float span = avail - need;
                    // G0 lengthens the lead-in up to JoinMaxLength + 0.05 without using more than
                    // the spare run. With G0Min 0.5 and 2.0 spare, G0 = 0.5 + 0.75 = 1.25, and
                    // PlanJoin then finds 1.25 - 0.02 = 1.23, enough for a full 1.2 join before
                    // the first riser.
                    float G0 = plan.G0Min + Mathf.Min(span, Mathf.Max(0f, JoinMaxLength + 0.05f - plan.G0Min));
                    // Riser is D / n exactly, so H[n] lands on the path top; Z and H are sized n +
                    // 2 and index 0 is unused.
                    var s = new StairPlan { N = n, Flights = flights, Riser = D / n,
                        Tread = tread, Landing = StairLanding, G0 = G0, Width = x1 - x0,
                        Z = new float[n + 2], H = new float[n + 2], FlightRisers = new int[flights] };
                    float z = EdgeZ + G0;
                    int r = 1;
                    for (int fl = 0; fl < flights; fl++)
                    {
                        // Risers are shared out with the remainder going to the earliest flights,
                        // so 13 risers in 2 flights give 7 then 6. Within a flight z advances by
                        // the tread, and after a flight's last riser by StairLanding.
                        int c = n / flights + (fl < n % flights ? 1 : 0);
                        s.FlightRisers[fl] = c;
                        for (int i = 0; i < c; i++) { s.Z[r] = z; s.H[r] = pave + r * s.Riser; r++; z += i < c - 1 ? tread : StairLanding; }
                    }
                    float endZ = s.Z[n], firstZ = s.Z[1];
                    plan.Stair = s;
                    plan.Kind = Kind.Stair;
                    // Levels or walls from an earlier attempt are dropped; the stair plan has
                    // three levels: flat T0 up to the first riser, a slope to TE at the last
                    // riser, and flat TE to the cut.
                    plan.Levels.Clear(); plan.Walls.Clear();
                    plan.Levels.Add(new Level { ZS = EdgeZ, ZE = firstZ, TS = T0, TE = T0 });
                    plan.Levels.Add(new Level { ZS = firstZ, ZE = endZ, TS = T0, TE = TE });
                    plan.Levels.Add(new Level { ZS = endZ, ZE = zc, TS = TE, TE = TE });
                    PlanJoin(plan, pL, pC, pR);
                    if (recessOk || StairRecessAnywhere) PlanRecess(plan, terr, x0, x1, zc);
                    return true;
                }
            }
            return false;
        }

        /// Pavement join: the first stretch of path tilts from the measured
        /// pavement (left, centre, right) back to the plan's datum, up to
        /// JoinMaxLength and never past the first drop.
        private static void PlanJoin(Plan plan, float pL, float pC, float pR)
        {
            // No join is planned when turned off, in the old method, when any pavement sample is
            // missing or before any level exists.
            if (!PavementJoin || ProofOldMethod || float.IsNaN(pL) || float.IsNaN(pC) || float.IsNaN(pR) || plan.Levels.Count == 0)
                return;
            float dl = pL - plan.Pave, dc = pC - plan.Pave, dr = pR - plan.Pave;
            // Pavement within 0.005 of the datum at all three points needs no join.
            if (Mathf.Max(Mathf.Abs(dl), Mathf.Max(Mathf.Abs(dc), Mathf.Abs(dr))) < 0.005f) return;
            // The join may run only up to the first level's end or the nearer end of any wall's
            // steps, less 0.02.
            float firstDrop = plan.Levels[0].ZE;
            foreach (Wall w in plan.Walls)
                firstDrop = Mathf.Min(firstDrop, Mathf.Min(w.Z, w.ZFar));
            plan.JoinAvail = Mathf.Max(0f, firstDrop - EdgeZ - 0.02f);
            // The offsets are stored even when the join turns out too short; JoinLen then stays 0,
            // which JoinOffset and the emitters read as no join.
            plan.JoinL = dl;
            plan.JoinC = dc;
            plan.JoinR = dr;
            float len = Mathf.Min(JoinMaxLength, plan.JoinAvail);
            if (len < JoinMinLength) return;
            plan.JoinLen = len;
        }

        public static float JoinOffset(Plan p, float u, float z)
        {
            // Height added to the path top at (u, z): the cross-path profile fades linearly from
            // full at the kerb to nothing at JoinLen. Left of centre it runs from JoinL to JoinC,
            // right of centre from JoinC to JoinR. With JoinLen 1.2, z = -7.4 and u at the centre,
            // s = 0.5 and the result is 0.5 × JoinC.
            if (p == null || p.JoinLen <= 0f || p.Pkg == null) return 0f;
            float s = 1f - (z - EdgeZ) / p.JoinLen;
            if (s <= 0f) return 0f;
            s = Mathf.Min(1f, s);
            var path = p.Pkg.Frontage.Path;
            float a = path.Min.x, b = path.Max.x, uc = 0.5f * (a + b);
            float tilt = u <= uc ? Mathf.Lerp(p.JoinL, p.JoinC, Mathf.InverseLerp(a, uc, u))
                                 : Mathf.Lerp(p.JoinC, p.JoinR, Mathf.InverseLerp(uc, b, u));
            return s * tilt;
        }

        public static float PathLowAt(Plan p, float z)
        {
            // Lowest path surface across the width at z: the path top plus only the most negative
            // join offset, faded the same way; raising offsets are ignored, so the result never
            // exceeds PathTopAt.
            float top = PathTopAt(p, z);
            if (p.JoinLen <= 0f) return top;
            float s = 1f - (z - EdgeZ) / p.JoinLen;
            if (s <= 0f) return top;
            return top + Mathf.Min(1f, s) * Mathf.Min(0f, Mathf.Min(p.JoinL, Mathf.Min(p.JoinC, p.JoinR)));
        }

        private static void PlanRecess(Plan plan, Func<float, float, float> terr, float x0, float x1, float zc)
        {
            // Plans a recess from the kerb edge to just past the last point where ground covers
            // the path, with the wall height limits applied afterwards.
            if (!Recess || ProofOldMethod) return;
            // A coarse pass every 0.25 takes the highest ground across the path minus the lowest
            // path surface; coarse starts at 0, so only ground above the path counts, and
            // non-stair plans stop when it is under half the minimum depth.
            float coarse = 0f;
            for (float z = EdgeZ; z <= zc + 1e-4f; z += 0.25f)
                coarse = Mathf.Max(coarse, MaxOverRect(terr, x0, x1, z, z) - PathLowAt(plan, Mathf.Min(z, zc)));
            float minDepth = plan.Kind == Kind.Stair ? StairRecessMinDepth : RecessMinDepth;
            if (plan.Kind != Kind.Stair && coarse < 0.5f * minDepth) return;
            float lastZ = float.NaN;
            float maxDepth = 0f;
            // The fine pass every 0.05 finds the deepest cover and the last z where cover exceeds
            // the tolerance; the recess ends RecessEndMargin past that z, capped at the cut.
            for (float z = EdgeZ; z <= zc + 1e-4f; z += 0.05f)
            {
                float cover = MaxOverRect(terr, x0, x1, z, z) - PathLowAt(plan, Mathf.Min(z, zc));
                if (cover > (plan.Kind == Kind.Stair ? StairRecessTol : RecessTol))
                {
                    lastZ = z;
                    if (cover > maxDepth) maxDepth = cover;
                }
            }
            if (float.IsNaN(lastZ) || maxDepth < minDepth) return;
            // Non-stair plans refuse cover deeper than RecessMaxDepth and record it in
            // RecessRefused instead of planning a recess.
            if (maxDepth > RecessMaxDepth && plan.Kind != Kind.Stair)
            {
                plan.RecessRefused = maxDepth;
                return;
            }
            plan.Recess = new RecessPlan { X0 = x0, X1 = x1, Z0 = EdgeZ, Z1 = Mathf.Min(zc, lastZ + RecessEndMargin), MaxDepth = maxDepth };
        }

        public static float MaxOverRect(Func<float, float, float> t, float u0, float u1, float z0, float z1)
        {
            // Upper estimate of the ground over a rectangle in u and z: its four corners and the
            // peak EdgeMax finds on each edge; a bump lying wholly inside the rectangle is not
            // seen. Called with z0 equal to z1 it scans a single line across the path.
            float m = Mathf.Max(Mathf.Max(t(u0, z0), t(u1, z0)), Mathf.Max(t(u0, z1), t(u1, z1)));
            m = Mathf.Max(m, EdgeMax(t, u0, z0, u1, z0));
            m = Mathf.Max(m, EdgeMax(t, u0, z1, u1, z1));
            m = Mathf.Max(m, EdgeMax(t, u0, z0, u0, z1));
            return Mathf.Max(m, EdgeMax(t, u1, z0, u1, z1));
        }

        // Highest point along an edge: the ends, plus the crossing of the two
        // end tangents when it falls inside the edge.
        private static float EdgeMax(Func<float, float, float> t, float ua, float za, float ub, float zb)
        {
            // End slopes come from a 1% step and are per whole edge. The tangent lines ya +
            // slopeA·s and yb + slopeB·(s - 1) cross at s = (yb - slopeB - ya) / (slopeA -
            // slopeB); with both ends at 0 and slopes 2 and -2 that is 0.5, and the ground is also
            // sampled there.
            float ya = t(ua, za);
            float yb = t(ub, zb);
            float yaNext = t(Mathf.Lerp(ua, ub, 0.01f), Mathf.Lerp(za, zb, 0.01f));
            float ybPrev = t(Mathf.Lerp(ua, ub, 0.99f), Mathf.Lerp(za, zb, 0.99f));
            float slopeA = (yaNext - ya) / 0.01f;
            float slopeB = (yb - ybPrev) / 0.01f;
            float den = slopeA - slopeB;
            float best = Mathf.Max(ya, yb);
            // Parallel tangents, or a crossing outside the edge, leave just the two end heights.
            if (Mathf.Abs(den) < 1e-6f) return best;
            float s = (yb - slopeB - ya) / den;
            if (s <= 0f || s >= 1f) return best;
            return Mathf.Max(best, t(Mathf.Lerp(ua, ub, s), Mathf.Lerp(za, zb, s)));
        }

        private static bool Layout(float[] T, float g0min, float avail, float zc, float riser, float tread,
                                   out List<Wall> walls, out float[] zs, out float[] ze)
        {
            // Lays out n + 1 levels and n walls in z from per-level heights T. Each wall gets
            // ceil(|h| / riser) equal risers; all but the wall's own riser are steps across the
            // path needing (risers - 1) treads. A rising wall's steps use the end of the level
            // before it, a falling wall's the start of the level after it.
            int n = T.Length - 1;
            walls = new List<Wall>();
            zs = new float[n + 1];
            ze = new float[n + 1];
            var runBefore = new float[n + 1];
            var runAfter = new float[n + 1];
            var landing = new float[n + 1];
            for (int k = 1; k <= n; k++)
            {
                float h = T[k] - T[k - 1];
                float ah = Mathf.Abs(h);
                int risers = Mathf.Max(1, Mathf.CeilToInt(ah / riser - 1e-4f));
                var w = new Wall { H = h, Risers = risers, Riser = ah / risers, Run = (risers - 1) * tread, Up = h > 0f,
                                   LL = Mathf.Min(T[k], T[k - 1]), UL = Mathf.Max(T[k], T[k - 1]) };
                walls.Add(w);
                if (h < 0f) runBefore[k] = w.Run;
                else runAfter[k - 1] = w.Run;
            }
            // Worked case: T = 0, 0.5, 1.0 with riser 0.17 and tread 0.30 gives 3 risers of 0.167
            // and a run of 0.6 per wall; with landings 1.4, 0.6 and 0.15 the total is 3.35, so a
            // depth of 5 leaves 0.55 spare per level.
            float total = 0f;
            for (int k = 0; k <= n; k++)
            {
                landing[k] = k == 0 ? g0min : k == n ? EndLanding : MidLanding;
                total += landing[k] + runBefore[k] + runAfter[k];
            }
            // Fails when runs and landings do not fit; otherwise the spare is shared equally among
            // all levels.
            if (total > avail + 1e-4f) return false;
            float spare = (avail - total) / (n + 1);
            float z = EdgeZ;
            for (int k = 0; k <= n; k++)
            {
                zs[k] = z;
                z += runBefore[k] + landing[k] + spare + runAfter[k];
                ze[k] = z;
                if (k >= 1)
                {
                    Wall w = walls[k - 1];
                    w.Z = zs[k];
                    // A wall stands at its level's start; its steps reach back to ZFar = Z - Run
                    // when rising, or forward to Z + Run when falling.
                    w.ZFar = w.Up ? w.Z - w.Run : w.Z + w.Run;
                }
            }
            // The last level is pinned to end exactly at the cut.
            ze[n] = zc;
            return true;
        }

        private static float LawnAt(Plan p, float z)
        {
            // Interpolates the first level whose end is at or past z; z before the first level
            // gives its TS, z past the last level the final TE, and a zero-length level its TS.
            foreach (Level lv in p.Levels)
            {
                if (z <= lv.ZE + 1e-4f)
                {
                    float t = lv.ZE - lv.ZS < 1e-5f ? 0f : (z - lv.ZS) / (lv.ZE - lv.ZS);
                    return Mathf.Lerp(lv.TS, lv.TE, Mathf.Clamp01(t));
                }
            }
            return p.Levels[p.Levels.Count - 1].TE;
        }

        public static float CutLine(BuildingPackage pkg)
        {
            return pkg.Frontage.CutZ;
        }

        public static float LawnHeightAt(Plan p, float z)
        {
            return LawnAt(p, z);
        }

        public static List<float[]> Risers(Plan p)
        {
            // Lists [z, riser height] for each riser. For walls the steps run from ZFar toward Z
            // at Run / (Risers - 1) spacing with the last at the wall: Risers 3, Run 0.6, ZFar
            // -5.6 and Z -5.0 give -5.6, -5.3 and -5.0.
            var list = new List<float[]>();
            if (p.Stair != null)
            {
                for (int i = 1; i <= p.Stair.N; i++)
                    list.Add(new float[] { p.Stair.Z[i], p.Stair.Riser });
                return list;
            }
            foreach (Wall w in p.Walls)
            {
                float step = w.Risers > 1 ? w.Run / (w.Risers - 1) : 0f;
                for (int i = 1; i <= w.Risers; i++)
                    list.Add(new float[] { i == w.Risers ? w.Z : w.ZFar + (w.Z - w.ZFar) * ((i - 1) * step / Mathf.Max(1e-5f, w.Run)), w.Riser });
            }
            return list;
        }

        private static float LawnMax(Plan p, float z0, float z1)
        {
            // Levels are linear, so the highest lawn over [z0, z1] lies at its ends or at a level
            // start inside it; a level ending inside contributes both its ends, one reaching past
            // z1 only its start.
            float m = Mathf.Max(LawnAt(p, z0), LawnAt(p, z1));
            foreach (Level lv in p.Levels)
                if (lv.ZS > z0 && lv.ZS < z1)
                    m = Mathf.Max(m, lv.ZE < z1 ? Mathf.Max(lv.TS, lv.TE) : lv.TS);
            return m;
        }

        public static float PathTopAt(Plan p, float z)
        {
            // On a stair the path top is the height of the last riser at or before z, and lawn
            // plus Rise before the first riser.
            if (p.Stair != null)
            {
                for (int i = p.Stair.N; i >= 1; i--)
                    if (z >= p.Stair.Z[i] - 1e-4f) return p.Stair.H[i];
                return LawnAt(p, z) + p.Rise;
            }
            // Inside a wall's step span, along is the distance from ZFar; from Run on the top is
            // the upper level, otherwise k counts risers climbed from the lower level. With step
            // 0.3, Riser 0.167 and along 0.2, k = 1 and the top is LL + Rise + 0.167.
            foreach (Wall w in p.Walls)
            {
                float lo = Mathf.Min(w.Z, w.ZFar);
                float hi = Mathf.Max(w.Z, w.ZFar);
                if (!(z < lo - 1e-4f) && !(z > hi + 1e-4f))
                {
                    float along = Mathf.Abs(z - w.ZFar);
                    float step = w.Risers > 1 ? w.Run / (w.Risers - 1) : 1f;
                    if (along >= w.Run - 1e-4f) return w.UL + p.Rise;
                    int k = Mathf.Min(Mathf.FloorToInt(along / step + 1e-4f), w.Risers - 2) + 1;
                    return w.LL + p.Rise + k * w.Riser;
                }
            }
            // Outside any steps the path stands Rise above the lawn.
            return LawnAt(p, z) + p.Rise;
        }

        // ---------- mesh emission ----------
        private static Vector3 W(Ctx c, Vector3 loc)
        {
            // Local block units to world: divide by Tm, then apply the block matrix.
            return c.M.MultiplyPoint3x4(loc / Tm);
        }

        private static float TerrM(Ctx c, float u, float z)
        {
            // Ground height at local (u, z) in block units over the datum, matching
            // Sampler.Ground.
            Vector3 w = W(c, new Vector3(u, 0f, z));
            return (c.Terrain(w.x, w.z) - c.Datum) * Tm;
        }

        private static float PaveM(Ctx c, float u)
        {
            // Pavement height just outside the kerb at z -8.06, NaN where there is none or no
            // PaveFn was given.
            Vector3 w = W(c, new Vector3(u, 0f, -8.06f));
            float y;
            if (c.Pave == null || !c.Pave(w.x, w.z, out y)) return float.NaN;
            return (y - c.Datum) * Tm;
        }

        private static Vector2 CellUv(HouseFrontageData.Cell cell, float fu, float fv)
        {
            return new Vector2(Mathf.Lerp(cell.UvMin.x, cell.UvMax.x, Mathf.Clamp01(fu)),
                               Mathf.Lerp(cell.UvMin.y, cell.UvMax.y, Mathf.Clamp01(fv)));
        }

        private static Vector2 Clamp(HouseFrontageData.Cell cell, Vector2 uv)
        {
            return new Vector2(Mathf.Clamp(uv.x, cell.UvMin.x, cell.UvMax.x), Mathf.Clamp(uv.y, cell.UvMin.y, cell.UvMax.y));
        }

        private static void Quad(Ctx c, Vector3 a, Vector3 b, Vector3 pc, Vector3 pd,
                                 Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, Vector3 want)
        {
            // Appends one quad a, b, pc, pd with a flat normal and tangent. The normal comes from
            // the first triangle, or the second if that is degenerate; when both are degenerate
            // nothing is added.
            Vector3 n = Vector3.Cross(b - a, pc - a);
            if (n.sqrMagnitude < 1e-12f)
            {
                n = Vector3.Cross(pc - a, pd - a);
                if (n.sqrMagnitude < 1e-12f) return;
            }
            // The normal is turned to face want, and the index order below is reversed with it so
            // the winding agrees with the normal.
            bool flip = Vector3.Dot(n, want) < 0f;
            n = (flip ? -n : n).normalized;
            Vector3 e1 = b - a;
            Vector3 e2 = pc - a;
            Vector2 d1 = ub - ua;
            Vector2 d2 = uc - ua;
            // Tangent and bitangent come from solving the two edges against their UV deltas; when
            // the UVs span no area, a tangent perpendicular to the normal and world up is used.
            float det = d1.x * d2.y - d2.x * d1.y;
            Vector3 tangent, bitangent;
            if (Mathf.Abs(det) > 1e-12f)
            {
                float inv = 1f / det;
                tangent = (e1 * d2.y - e2 * d1.y) * inv;
                bitangent = (e2 * d1.x - e1 * d2.x) * inv;
            }
            else
            {
                tangent = Vector3.Cross(n, Vector3.up);
                if (tangent.sqrMagnitude < 1e-6f) tangent = Vector3.right;
                bitangent = Vector3.Cross(n, tangent);
            }
            // The tangent is made perpendicular to the normal; the stored tangent's w holds +1 or
            // -1 for the bitangent's handedness.
            tangent -= n * Vector3.Dot(n, tangent);
            if (tangent.sqrMagnitude < 1e-12f) tangent = Vector3.Cross(n, Vector3.up);
            tangent.Normalize();
            float handed = Vector3.Dot(Vector3.Cross(n, tangent), bitangent) < 0f ? -1f : 1f;
            Vector3 wn = c.M.MultiplyVector(n).normalized;
            Vector3 wt = c.M.MultiplyVector(tangent).normalized;
            FrontageBuf buf = c.B;
            int first = buf.V.Count;
            var pts = new[] { a, b, pc, pd };
            var uvs = new[] { ua, ub, uc, ud };
            for (int v = 0; v < 4; v++)
            {
                buf.V.Add(W(c, pts[v]));
                buf.N.Add(wn);
                buf.T.Add(new Vector4(wt.x, wt.y, wt.z, handed));
                buf.UV.Add(uvs[v]);
                buf.UV2.Add(Vector2.zero);
                // Channel L keeps the local position in model units and the slot number in w.
                buf.L.Add(new Vector4(pts[v].x / Tm, pts[v].y / Tm, pts[v].z / Tm, c.Slot));
            }
            if (!flip)
            {
                buf.I.Add(first); buf.I.Add(first + 1); buf.I.Add(first + 2);
                buf.I.Add(first); buf.I.Add(first + 2); buf.I.Add(first + 3);
                return;
            }
            buf.I.Add(first); buf.I.Add(first + 2); buf.I.Add(first + 1);
            buf.I.Add(first); buf.I.Add(first + 3); buf.I.Add(first + 2);
        }

        private static void Top(Ctx c, HouseFrontageData.Patch patch, float x0, float x1, float z0, float z1, float ya, float yb)
        {
            // Quad spanning x0..x1 and z0..z1 whose height runs from ya at z0 to yb at z1,
            // textured with the patch's UVs clamped into its atlas cell; slivers under 1e-4 are
            // skipped.
            if (x1 - x0 < 1e-4f || z1 - z0 < 1e-4f) return;
            HouseFrontageData.Cell cell = c.Fd.Cells[patch.Cell];
            Quad(c, new Vector3(x0, ya, z0), new Vector3(x1, ya, z0), new Vector3(x1, yb, z1), new Vector3(x0, yb, z1),
                 Clamp(cell, patch.Uv(x0, z0)), Clamp(cell, patch.Uv(x1, z0)), Clamp(cell, patch.Uv(x1, z1)), Clamp(cell, patch.Uv(x0, z1)),
                 Vector3.up);
        }

        // Lawn top; on the first level the part beside the path is split at
        // the end of the pavement join.
        private static void LawnTop(Ctx c, HouseFrontageData.Patch lawn, bool firstLevel, float xa, float xb,
                                    float zs, float ze, float za, float zbH)
        {
            Plan p = c.P;
            float x0 = c.X0;
            float x1 = c.X1;
            // zj is the end of the pavement join on the first level, or zs when there is no join,
            // in which case the whole stretch is one quad.
            float zj = firstLevel && p.JoinLen > 0f ? Mathf.Min(ze, EdgeZ + p.JoinLen) : zs;
            if (zj <= zs + 1e-4f || xb <= x0 || xa >= x1 || ze - zs < 1e-5f)
            {
                Top(c, lawn, xa, xb, zs, ze, za, zbH);
                return;
            }
            // Before zj only the parts left of the path's x0 and right of its x1 are drawn, split
            // at height hj; the path's own strip there is left to the join slab and its side
            // faces, and from zj the lawn spans the full width.
            float hj = Mathf.Lerp(za, zbH, (zj - zs) / (ze - zs));
            if (x0 > xa) Top(c, lawn, xa, Mathf.Min(x0, xb), zs, zj, za, hj);
            if (x1 < xb) Top(c, lawn, Mathf.Max(x1, xa), xb, zs, zj, za, hj);
            Top(c, lawn, xa, xb, zj, ze, hj, zbH);
        }

        private static void TopWarped(Ctx c, HouseFrontageData.Patch patch, float x0, float x1, float z0, float z1,
                                      float h00, float h10, float h11, float h01)
        {
            // Like Top, but with a separate height at each corner, listed (x0,z0), (x1,z0),
            // (x1,z1), (x0,z1); the quad need not be planar.
            if (x1 - x0 < 1e-4f || z1 - z0 < 1e-4f) return;
            HouseFrontageData.Cell cell = c.Fd.Cells[patch.Cell];
            Quad(c, new Vector3(x0, h00, z0), new Vector3(x1, h10, z0), new Vector3(x1, h11, z1), new Vector3(x0, h01, z1),
                 Clamp(cell, patch.Uv(x0, z0)), Clamp(cell, patch.Uv(x1, z0)), Clamp(cell, patch.Uv(x1, z1)), Clamp(cell, patch.Uv(x0, z1)),
                 Vector3.up);
        }

        private static void JoinSide(Ctx c, float x, float sign, float z0, float z1, float lawn0, float edge0, float lawn1, float edge1)
        {
            // Paving face on one side of the join, between lawn and path edge. Edge above the lawn
            // at both ends gives a face rising from the lawn facing along sign; below at both
            // ends, a face from edge to lawn facing inward. Mixed ends split at t = d0 / (d0 -
            // d1), e.g. 0.1 and -0.05 give 0.667, and each half then has one zero-height end.
            float d0 = edge0 - lawn0;
            float d1 = edge1 - lawn1;
            if (d0 >= 0f && d1 >= 0f)
            {
                VFace(c, "paving", PaveSpan, false, x, z0, z1, lawn0, edge0, lawn1, edge1, sign);
                return;
            }
            if (d0 <= 0f && d1 <= 0f)
            {
                VFace(c, "paving", PaveSpan, false, x, z0, z1, edge0, lawn0, edge1, lawn1, -sign);
                return;
            }
            float t = d0 / (d0 - d1);
            float zc = Mathf.Lerp(z0, z1, t);
            float yc = Mathf.Lerp(lawn0, lawn1, t);
            JoinSide(c, x, sign, z0, zc, lawn0, edge0, yc, yc);
            JoinSide(c, x, sign, zc, z1, yc, yc, lawn1, edge1);
        }

        private static void EmitJoinSlab(Ctx c, HouseFrontageData.Patch pp, float x0, float x1, float a, float b,
                                         float ha, float hb, float rise)
        {
            // Draws the first JoinLen of a path level as a warped slab: height runs from ha to hj
            // along z, plus the cross-path join offset fading from full at a to nothing at zj.
            // From zj to b the path is a plain Top with side faces.
            Plan plan = c.P;
            float L = plan.JoinLen;
            float zj = a + L;
            float hj = Mathf.Lerp(ha, hb, (zj - a) / (b - a));
            float uc = 0.5f * (x0 + x1);
            float edgeL = ha + plan.JoinL;
            float edgeR = ha + plan.JoinR;
            Func<float, float> off = u => u <= uc
                ? Mathf.Lerp(plan.JoinL, plan.JoinC, Mathf.InverseLerp(x0, uc, u))
                : Mathf.Lerp(plan.JoinC, plan.JoinR, Mathf.InverseLerp(uc, x1, u));
            Func<float, float, float> height = (u, z) =>
                Mathf.Lerp(ha, hj, (z - a) / (zj - a)) + Mathf.Clamp01(1f - (z - a) / L) * off(u);
            for (int half = 0; half < 2; half++)
            {
                float u0 = half == 0 ? x0 : uc;
                float u1 = half == 0 ? uc : x1;
                float drop = Mathf.Abs(half == 0 ? plan.JoinC - plan.JoinL : plan.JoinR - plan.JoinC);
                // Each half of the width is gridded by its cross-fall, one cell per 0.006: a drop
                // of 0.05 gives 9 cells as 3 columns by 3 rows, capped at 8 columns and 12 rows,
                // so larger twists are split into smaller warped quads.
                int cells = Mathf.Max(1, Mathf.CeilToInt(drop / 0.006f));
                int cols = Mathf.Clamp(Mathf.CeilToInt(Mathf.Sqrt(cells)), 1, 8);
                int rows = Mathf.Clamp(Mathf.CeilToInt(cells / (float)cols), 1, 12);
                for (int row = 0; row < rows; row++)
                {
                    for (int col = 0; col < cols; col++)
                    {
                        float ua = Mathf.Lerp(u0, u1, col / (float)cols);
                        float ub = Mathf.Lerp(u0, u1, (col + 1) / (float)cols);
                        float za = Mathf.Lerp(a, zj, row / (float)rows);
                        float zb = Mathf.Lerp(a, zj, (row + 1) / (float)rows);
                        TopWarped(c, pp, ua, ub, za, zb, height(ua, za), height(ub, za), height(ub, zb), height(ua, zb));
                    }
                }
            }
            // At the kerb the side faces start at the edge heights with the outer offsets applied,
            // over lawn one Rise below the path.
            JoinSide(c, x0, -1f, a, zj, ha - rise, edgeL, hj - rise, hj);
            JoinSide(c, x1, 1f, a, zj, ha - rise, edgeR, hj - rise, hj);
            Top(c, pp, x0, x1, zj, b, hj, hb);
            VFace(c, "paving", PaveSpan, false, x0, zj, b, hj - rise, hj, hb - rise, hb, -1f);
            VFace(c, "paving", PaveSpan, false, x1, zj, b, hj - rise, hj, hb - rise, hb, 1f);
        }

        // Vertical face along z (alongX = false, at x = fixedCoord) or along x
        // (alongX = true, at z = fixedCoord), cut into tiles of a quarter span.
        private static void VFace(Ctx c, string cellName, Vector2 span, bool alongX, float fixedCoord,
                                  float s0, float s1, float lo0, float hi0, float lo1, float hi1, float sign)
        {
            Vector3 Pt(float s, float y)
            {
                if (!alongX) return new Vector3(fixedCoord, y, s);
                return new Vector3(s, y, fixedCoord);
            }
            // Skips a face with no length, or with no height at both ends.
            if (Mathf.Abs(s1 - s0) < 1e-4f || (hi0 - lo0 < 1e-4f && hi1 - lo1 < 1e-4f)) return;
            HouseFrontageData.Cell cell = c.Fd.Cells[cellName];
            // Faces are cut at multiples of a quarter of span.x so u restarts every span; for
            // StoneSpan a run from 1 to 6 is cut at 2.5 and 5. v is height over the face's lowest
            // bottom divided by span.y.
            float step = span.x * 0.25f;
            float yBase = Mathf.Min(lo0, lo1);
            float sMin = Mathf.Min(s0, s1);
            float sMax = Mathf.Max(s0, s1);
            // ds is signed, so s0 may be larger than s1; heights are interpolated from s0 either
            // way.
            float ds = s1 - s0;
            var cuts = new List<float> { sMin };
            for (float k = Mathf.Floor(sMin / step) + 1f; k * step < sMax - 1e-4f; k++)
                cuts.Add(k * step);
            cuts.Add(sMax);
            Vector3 want = alongX ? new Vector3(0f, 0f, sign) : new Vector3(sign, 0f, 0f);
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                float sa = cuts[i];
                float sb = cuts[i + 1];
                float ta = (sa - s0) / ds;
                float tb = (sb - s0) / ds;
                float la = Mathf.Lerp(lo0, lo1, ta);
                float lb = Mathf.Lerp(lo0, lo1, tb);
                float ha = Mathf.Lerp(hi0, hi1, ta);
                float hb = Mathf.Lerp(hi0, hi1, tb);
                float ua = sa / span.x - Mathf.Floor(sa / span.x + 1e-5f);
                float ub = ua + (sb - sa) / span.x;
                Quad(c, Pt(sa, la), Pt(sb, lb), Pt(sb, hb), Pt(sa, ha),
                     CellUv(cell, ua, (la - yBase) / span.y), CellUv(cell, ub, (lb - yBase) / span.y),
                     CellUv(cell, ub, (hb - yBase) / span.y), CellUv(cell, ua, (ha - yBase) / span.y), want);
            }
        }

        public static void Emit(Plan plan, Matrix4x4 m, Func<float, float, float> terrain, PaveFn pave,
                                FrontageBuf buf, int slot, List<Vector3> stoneV, List<int> stoneT)
        {
            // Draws nothing for a missing or unsloped plan, and mock plans go to EmitMock.
            // Otherwise the order is lawn and base per level with the kerb, path per level, walls,
            // stair, recess, pieces, fixed items, replaced side paving, then the perimeter.
            if (plan == null || !plan.Sloped) return;
            BuildingPackage pkg = plan.Pkg;
            HouseFrontageData fd = pkg.Frontage;
            HouseFrontageData.Patch path = fd.Path;
            var c = new Ctx
            {
                M = m, P = plan, Pkg = pkg, Fd = fd, B = buf, Slot = slot, Terrain = terrain, Pave = pave,
                Datum = m.MultiplyPoint3x4(Vector3.zero).y, X0 = path.Min.x, X1 = path.Max.x
            };
            if (plan.Mock != null)
            {
                EmitMock(c, stoneV, stoneT);
                return;
            }
            HouseFrontageData.Patch drive;
            // A driveway patch that is kept on slopes is left out of the lawn, walls and kerb
            // through the free x spans.
            if (fd.Patches.TryGetValue("driveway", out drive) && !drive.ReplaceOnSlopes)
            {
                c.HasDrive = true;
                c.DX0 = drive.Min.x;
                c.DX1 = drive.Max.x;
                c.DZ0 = drive.Min.z;
                c.DYBot = drive.Min.y;
                c.DYTop = drive.TopY;
            }
            // x spans of the front not taken by a kept driveway
            var free = new List<Vector2>();
            if (c.HasDrive)
            {
                free.Add(new Vector2(-8f, c.DX0));
                free.Add(new Vector2(c.DX1, 8f));
            }
            else
            {
                free.Add(new Vector2(-8f, 8f));
            }
            Level first = plan.Levels[0];
            HouseFrontageData.Patch lawn = fd.Patches["lawn"];
            float lawnX0 = lawn.Min.x;
            float lawnX1 = lawn.Max.x;
            float lawnZ0 = lawn.Min.z;
            HouseFrontageData.Patch basePatch = fd.Patches["base"];
            foreach (Level lv in plan.Levels)
            {
                // Lawn starts at the lawn patch's z; ts is the level's height re-interpolated at
                // that clipped start.
                float zs = Mathf.Max(lv.ZS, lawnZ0);
                float ts = lv.TS + (zs - lv.ZS) / Mathf.Max(1e-5f, lv.ZE - lv.ZS) * (lv.TE - lv.TS);
                foreach (Vector2 span in free)
                {
                    float xa = Mathf.Max(span.x, lawnX0);
                    float xb = Mathf.Min(span.y, lawnX1);
                    if (xb <= xa) continue;
                    // On a stair, levels after the first get lawn only beside the path, because
                    // EmitStair draws the treads across the path width.
                    if (plan.Stair != null && lv != first)
                    {
                        if (Mathf.Min(xb, c.X0) > xa)
                            LawnTop(c, lawn, false, xa, Mathf.Min(xb, c.X0), zs, lv.ZE, ts, lv.TE);
                        if (xb > Mathf.Max(xa, c.X1))
                            LawnTop(c, lawn, false, Mathf.Max(xa, c.X1), xb, zs, lv.ZE, ts, lv.TE);
                    }
                    else
                    {
                        LawnTop(c, lawn, lv == first, xa, xb, zs, lv.ZE, ts, lv.TE);
                    }
                }
                // Base strips outside the lawn's x range move by the level's height over the
                // authored lawn top.
                float baseS = lv.TS - fd.LawnTopY;
                float baseE = lv.TE - fd.LawnTopY;
                Top(c, basePatch, -8f, lawnX0, lv.ZS, lv.ZE, baseS, baseE);
                Top(c, basePatch, lawnX1, 8f, lv.ZS, lv.ZE, baseS, baseE);
                if (lv == first) Kerb(c, free, lv.TS, lawnZ0);
            }

            float rise = plan.Rise;
            for (int li = 0; li < plan.Levels.Count; li++)
            {
                Level lv = plan.Levels[li];
                float za = lv.ZS;
                float zb = lv.ZE;
                // Stair plans draw plain path only on the first level, up to the first riser.
                if (plan.Stair != null && li >= 1) continue;
                foreach (Wall w in plan.Walls)
                {
                    // The path top is shortened where wall steps take over: a falling wall at the
                    // level start moves the start to ZFar, a rising wall at the level end moves
                    // the end back to ZFar.
                    if (!w.Up && Mathf.Abs(w.Z - lv.ZS) < 0.001f) za = Mathf.Max(za, w.ZFar);
                    if (w.Up && Mathf.Abs(w.Z - lv.ZE) < 0.001f) zb = Mathf.Min(zb, w.ZFar);
                }
                if (zb - za < 1e-4f) continue;
                float ha = lv.TS + (za - lv.ZS) / Mathf.Max(1e-5f, lv.ZE - lv.ZS) * (lv.TE - lv.TS) + rise;
                float hb = lv.TS + (zb - lv.ZS) / Mathf.Max(1e-5f, lv.ZE - lv.ZS) * (lv.TE - lv.TS) + rise;
                // The join slab is used only on the first level, when it starts at the kerb and is
                // longer than the join.
                if (li == 0 && plan.JoinLen > 0f && Mathf.Abs(za - EdgeZ) < 0.001f && zb - za > plan.JoinLen + 1e-4f)
                {
                    EmitJoinSlab(c, path, c.X0, c.X1, za, zb, ha, hb, rise);
                }
                else
                {
                    Top(c, path, c.X0, c.X1, za, zb, ha, hb);
                    VFace(c, "paving", PaveSpan, false, c.X0, za, zb, ha - rise, ha, hb - rise, hb, -1f);
                    VFace(c, "paving", PaveSpan, false, c.X1, za, zb, ha - rise, ha, hb - rise, hb, 1f);
                }
            }
            foreach (Wall w in plan.Walls)
                EmitWall(c, w, free);
            if (plan.Stair != null) EmitStair(c);
            EmitRecess(c);
            EmitPieces(c);
            EmitFixed(c);
            HouseFrontageData.Patch side;
            // A side paving patch marked for replacement is redrawn on each level, raised by its
            // authored height over the lawn, with faces on both sides and across its front.
            if (fd.Patches.TryGetValue("side_paving", out side) && side.ReplaceOnSlopes)
            {
                foreach (Level lv in plan.Levels)
                {
                    float za = Mathf.Max(lv.ZS, side.Min.z);
                    float zb = Mathf.Min(lv.ZE, side.CutZ);
                    if (zb - za < 1e-4f) continue;
                    float ta = lv.TS + (za - lv.ZS) / Mathf.Max(1e-5f, lv.ZE - lv.ZS) * (lv.TE - lv.TS);
                    float tb = lv.TS + (zb - lv.ZS) / Mathf.Max(1e-5f, lv.ZE - lv.ZS) * (lv.TE - lv.TS);
                    float h = side.TopY - fd.LawnTopY;
                    Top(c, side, side.Min.x, side.Max.x, za, zb, ta + h, tb + h);
                    VFace(c, "paving", PaveSpan, false, side.Min.x, za, zb, ta, ta + h, tb, tb + h, -1f);
                    VFace(c, "paving", PaveSpan, false, side.Max.x, za, zb, ta, ta + h, tb, tb + h, 1f);
                    if (za <= side.Min.z + 0.001f)
                        VFace(c, "paving", PaveSpan, true, za, side.Min.x, side.Max.x, ta, ta + h, ta, ta + h, -1f);
                }
            }
            if (!DebugNoPerimeter) EmitPerimeter(c, stoneV, stoneT);
        }

        private static void Kerb(Ctx c, List<Vector2> free, float t0, float zIn)
        {
            // The kerb top stands at least 0.008 above the first level, and 0.004 under the
            // measured pavement where that is higher.
            HouseFrontageData.Cell cell = c.Fd.Cells["trim"];
            Vector2 U(float fu, float fv) { return CellUv(cell, fu, fv); }
            float TopAt(float x)
            {
                float pv = PaveM(c, x);
                return Mathf.Max(t0 + 0.008f, float.IsNaN(pv) ? t0 : pv - 0.004f);
            }
            var spans = new List<Vector2>();
            foreach (Vector2 s in free)
            {
                // The kerb is left out across the path's width, where the pavement join meets the
                // road, except in the old method.
                if (ProofOldMethod || s.y <= c.X0 || s.x >= c.X1)
                {
                    spans.Add(s);
                }
                else
                {
                    if (c.X0 - s.x > 0.001f) spans.Add(new Vector2(s.x, c.X0));
                    if (s.y - c.X1 > 0.001f) spans.Add(new Vector2(c.X1, s.y));
                }
            }
            foreach (Vector2 s in spans)
            {
                // Spans are split into segments of at most 2 so the top follows the pavement;
                // where the top stands more than 0.004 above the level, a face at the lawn's start
                // closes the gap down to it.
                int segs = Mathf.Max(1, Mathf.CeilToInt((s.y - s.x) / 2f));
                for (int i = 0; i < segs; i++)
                {
                    float xa = Mathf.Lerp(s.x, s.y, i / (float)segs);
                    float xb = Mathf.Lerp(s.x, s.y, (i + 1) / (float)segs);
                    float ya = TopAt(xa);
                    float yb = TopAt(xb);
                    Quad(c, new Vector3(xa, ya, EdgeZ), new Vector3(xb, yb, EdgeZ), new Vector3(xb, yb, zIn), new Vector3(xa, ya, zIn),
                         U(0f, 0f), U(1f, 0f), U(1f, 1f), U(0f, 1f), Vector3.up);
                    if (Mathf.Max(ya, yb) > t0 + 0.004f)
                        Quad(c, new Vector3(xa, t0, zIn), new Vector3(xb, t0, zIn), new Vector3(xb, yb, zIn), new Vector3(xa, ya, zIn),
                             U(0f, 0f), U(1f, 0f), U(1f, 1f), U(0f, 1f), Vector3.forward);
                }
            }
        }

        private static void EmitRecess(Ctx c)
        {
            // Lines the recess with stone walls and coping on both sides, split along z, and
            // closes its far end.
            RecessPlan rp = c.P.Recess;
            if (rp == null) return;
            float z0 = rp.Z0;
            float z1 = rp.Z1;
            float inset = RecessInset;
            float lip = RecessWallLip;
            // PathUnder gives the path surface 0.03 down at z nudged into the current segment, so
            // a riser's z is read on the correct side of its step.
            float PathUnder(float z, float eps, float uu)
            {
                float zz = Mathf.Clamp(z + eps, z0, z1);
                return PathTopAt(c.P, zz) + JoinOffset(c.P, uu, zz) - 0.03f;
            }
            // Wall segments break at each riser, level start and join end, and at least every
            // RecessSample, so each straight face follows the stepped path and the ground; cuts
            // closer than 0.001 are merged.
            var cuts = new List<float> { z0 };
            foreach (float[] rz in Risers(c.P))
                if (rz[0] > z0 + 0.001f && rz[0] < z1 - 0.001f) cuts.Add(rz[0]);
            foreach (Level lv in c.P.Levels)
                if (lv.ZS > z0 + 0.001f && lv.ZS < z1 - 0.001f) cuts.Add(lv.ZS);
            if (c.P.JoinLen > 0f && z0 + c.P.JoinLen < z1 - 0.001f) cuts.Add(z0 + c.P.JoinLen);
            for (float z = z0 + RecessSample; z < z1 - 0.001f; z += RecessSample)
                cuts.Add(z);
            cuts.Add(z1);
            cuts.Sort();
            for (int i = cuts.Count - 1; i > 0; i--)
                if (cuts[i] - cuts[i - 1] < 0.001f) cuts.RemoveAt(i);
            Func<float, float, float> ground = (uu, zz) => TerrM(c, uu, zz);
            HouseFrontageData.Cell trim = c.Fd.Cells["trim"];
            var copingSpan = new Vector2(2f, 0.5f);
            // Each side's stone face sits RecessInset inside the recess edge, faces into the path
            // and runs from the path surface to the ground plus the lip. Coping runs from
            // CopingProud inside the face to CopingW - CopingProud outside, topped at the higher
            // of the wall top and the ground under it plus CopingH; for X0 = -1 the face is at
            // -0.997 and coping spans -0.967 to -1.17.
            for (int side = 0; side < 2; side++)
            {
                float x = side == 0 ? rp.X0 + inset : rp.X1 - inset;
                float sign = side == 0 ? 1f : -1f;
                float xi = side == 0 ? rp.X0 + inset + CopingProud : rp.X1 - inset - CopingProud;
                float xo = side == 0 ? rp.X0 - (CopingW - CopingProud) : rp.X1 + (CopingW - CopingProud);
                float xMin = Mathf.Min(xi, xo);
                float xMax = Mathf.Max(xi, xo);
                for (int i = 0; i + 1 < cuts.Count; i++)
                {
                    float za = cuts[i];
                    float zb = cuts[i + 1];
                    float lowA = PathUnder(za, 0.0002f, x);
                    float lowB = PathUnder(zb, -0.0002f, x);
                    float highA = Mathf.Max(lowA, TerrM(c, x, za) + lip);
                    float highB = Mathf.Max(lowB, TerrM(c, x, zb) + lip);
                    VFace(c, "stone", StoneSpan, false, x, za, zb, lowA, highA, lowB, highB, sign);
                    float topA = Mathf.Max(highA, MaxOverRect(ground, xMin, xMax, za, za) + CopingH);
                    float topB = Mathf.Max(highB, MaxOverRect(ground, xMin, xMax, zb, zb) + CopingH);
                    CopingStrip(c, trim, copingSpan, xi, xo, za, zb, topA, topB, sign);
                }
            }
            // An end face across x, RecessInset before Z1 and facing the kerb, closes the recess.
            float zEnd = z1 - RecessInset;
            float endL = PathUnder(z1, -0.0002f, rp.X0);
            float endR = PathUnder(z1, -0.0002f, rp.X1);
            float endLTop = Mathf.Max(endL, TerrM(c, rp.X0, z1) + lip);
            float endRTop = Mathf.Max(endR, TerrM(c, rp.X1, z1) + lip);
            VFace(c, "stone", StoneSpan, true, zEnd, rp.X0 + inset, rp.X1 - inset, endL, endLTop, endR, endRTop, -1f);
        }

        private static void CopingStrip(Ctx c, HouseFrontageData.Cell cell, Vector2 span, float xi, float xo,
                                        float za, float zb, float ta, float tb, float sign)
        {
            Vector2 U(float fu, float fv) { return CellUv(cell, fu, fv); }
            // Coping along z in tiles of a quarter span, each with a top, an inner face dropping
            // CopingH + 0.03 and an outer face dropping 0.15; u follows absolute z so tiles line
            // up across calls.
            if (zb - za < 1e-4f) return;
            float step = span.x * 0.25f;
            var cuts = new List<float> { za };
            for (float k = Mathf.Floor(za / step) + 1f; k * step < zb - 1e-4f; k++)
                cuts.Add(k * step);
            cuts.Add(zb);
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                float z0 = cuts[i];
                float z1 = cuts[i + 1];
                float t0 = (z0 - za) / (zb - za);
                float t1 = (z1 - za) / (zb - za);
                float y0 = Mathf.Lerp(ta, tb, t0);
                float y1 = Mathf.Lerp(ta, tb, t1);
                float u0 = z0 / span.x - Mathf.Floor(z0 / span.x + 1e-5f);
                float u1 = u0 + (z1 - z0) / span.x;
                Quad(c, new Vector3(xi, y0, z0), new Vector3(xi, y1, z1), new Vector3(xo, y1, z1), new Vector3(xo, y0, z0),
                     U(u0, 0f), U(u1, 0f), U(u1, 1f), U(u0, 1f), Vector3.up);
                float innerDrop = CopingH + 0.03f;
                float outerDrop = 0.15f;
                Quad(c, new Vector3(xi, y0 - innerDrop, z0), new Vector3(xi, y1 - innerDrop, z1), new Vector3(xi, y1, z1), new Vector3(xi, y0, z0),
                     U(u0, 0f), U(u1, 0f), U(u1, 0.25f), U(u0, 0.25f), new Vector3(sign, 0f, 0f));
                Quad(c, new Vector3(xo, y0 - outerDrop, z0), new Vector3(xo, y1 - outerDrop, z1), new Vector3(xo, y1, z1), new Vector3(xo, y0, z0),
                     U(u0, 0f), U(u1, 0f), U(u1, 0.25f), U(u0, 0.25f), new Vector3(-sign, 0f, 0f));
            }
        }

        private static void EmitWall(Ctx c, Wall w, List<Vector2> free)
        {
            // ZAt maps a run distance from ZFar toward the wall's Z; a wall with no run gives Z.
            float ZAt(float run)
            {
                if (!(w.Run > 1e-5f)) return w.Z;
                return w.ZFar + (w.Z - w.ZFar) * (run / w.Run);
            }
            Plan plan = c.P;
            float x0 = c.X0;
            float x1 = c.X1;
            float rise = plan.Rise;
            // Retaining faces point toward the lower side: -z for a rising wall, +z for a falling
            // one.
            float dir = w.Up ? -1f : 1f;
            foreach (Vector2 span in free)
            {
                // Across each free span the face and coping are drawn only beside the path, left
                // of x0 and right of x1; the path width gets steps instead.
                foreach (Vector2 part in new[] { new Vector2(span.x, Mathf.Min(span.y, x0)), new Vector2(Mathf.Max(span.x, x1), span.y) })
                {
                    if (part.y - part.x < 0.001f) continue;
                    VFace(c, "stone", StoneSpan, true, w.Z, part.x, part.y, w.LL - 0.02f, w.UL, w.LL - 0.02f, w.UL, dir);
                    Coping(c, w, part.x, part.y, dir);
                }
            }
            int n = w.Risers;
            float low = w.LL;
            float step = n > 1 ? w.Run / (n - 1) : 0f;
            HouseFrontageData.Patch path = c.Fd.Path;
            // Riser k rises from LL + Rise + (k - 1) × Riser to k × Riser; the last stands at the
            // wall's Z and the others at even spacing from ZFar, with a tread and side faces down
            // to LL - 0.02 between each pair.
            for (int k = 1; k <= n; k++)
            {
                float yLo = low + rise + (k - 1) * w.Riser;
                float yHi = low + rise + k * w.Riser;
                float z = k == n ? w.Z : ZAt((k - 1) * step);
                VFace(c, "stone", StoneSpan, true, z, x0, x1, yLo, yHi, yLo, yHi, dir);
                if (k == n) break;
                float zNext = ZAt(k * step);
                float za = Mathf.Min(z, zNext);
                float zb = Mathf.Max(z, zNext);
                Top(c, path, x0, x1, za, zb, yHi, yHi);
                VFace(c, "stone", StoneSpan, false, x0, za, zb, low - 0.02f, yHi, low - 0.02f, yHi, -1f);
                VFace(c, "stone", StoneSpan, false, x1, za, zb, low - 0.02f, yHi, low - 0.02f, yHi, 1f);
            }
        }

        private static void EmitStair(Ctx c)
        {
            Plan plan = c.P;
            StairPlan s = plan.Stair;
            HouseFrontageData.Patch path = c.Fd.Path;
            float x0 = c.X0;
            float x1 = c.X1;
            float cutZ = c.Fd.CutZ;
            float pave = plan.Pave;
            // Riser i rises from the pavement for i = 1, or from the previous riser's height, to
            // H[i]; its tread runs to the next riser, the last one to the cut.
            for (int i = 1; i <= s.N; i++)
            {
                float z = s.Z[i];
                float yLo = i == 1 ? pave : s.H[i - 1];
                float yHi = s.H[i];
                float zNext = i == s.N ? cutZ : s.Z[i + 1];
                VFace(c, "stone", StoneSpan, true, z, x0, x1, yLo, yHi, yLo, yHi, -1f);
                Top(c, path, x0, x1, z, zNext, yHi, yHi);
                // A recess already lines the sides up to Recess.Z1, so stair sides start no
                // earlier than that.
                float sideZ = plan.Recess != null ? Mathf.Max(z, plan.Recess.Z1) : z;
                if (zNext - sideZ < 1e-4f) continue;
                StairSide(c, x0, -1f, sideZ, zNext, yHi);
                StairSide(c, x1, 1f, sideZ, zNext, yHi);
            }
        }

        private static void StairSide(Ctx c, float x, float sign, float za, float zb, float h)
        {
            // Side of a tread at height h against the lawn read just inside za and zb. Tread at or
            // above the lawn: a face from the lower of lawn and h, less 0.02, up to h, facing out.
            // Below the lawn: a retaining face RecessInset inward, from 0.03 under h to the lawn
            // plus the lip, facing the stair. Mixed ends split at the crossing.
            float ga = LawnAt(c.P, za + 1e-4f);
            float gb = LawnAt(c.P, zb - 1e-4f);
            float da = h - ga;
            float db = h - gb;
            if (da >= -0.001f && db >= -0.001f)
            {
                VFace(c, "stone", StoneSpan, false, x, za, zb, Mathf.Min(ga, h) - 0.02f, h, Mathf.Min(gb, h) - 0.02f, h, sign);
                return;
            }
            if (da <= 0.001f && db <= 0.001f)
            {
                float xi = x - sign * RecessInset;
                VFace(c, "stone", StoneSpan, false, xi, za, zb, h - 0.03f, Mathf.Max(ga, h) + RecessWallLip,
                      h - 0.03f, Mathf.Max(gb, h) + RecessWallLip, -sign);
                return;
            }
            float t = da / (da - db);
            float zc = Mathf.Lerp(za, zb, t);
            StairSide(c, x, sign, za, zc, h);
            StairSide(c, x, sign, zc, zb, h);
        }

        private static void Coping(Ctx c, Wall w, float xa, float xb, float dirFar)
        {
            HouseFrontageData.Cell cell = c.Fd.Cells["trim"];
            Vector2 U(float fu, float fv) { return CellUv(cell, fu, fv); }
            // Coping on a retaining wall: top CopingH over the upper level and bottom 0.01 under
            // it; it overhangs the face by CopingProud toward the lower side and reaches CopingW -
            // CopingProud back, with a front face and two end caps.
            float top = w.UL + CopingH;
            float bottom = w.UL - 0.01f;
            float zNear = w.Z + dirFar * CopingProud;
            float zFar = w.Z - dirFar * (CopingW - CopingProud);
            Quad(c, new Vector3(xa, top, zNear), new Vector3(xb, top, zNear), new Vector3(xb, top, zFar), new Vector3(xa, top, zFar),
                 U(0f, 0f), U(1f, 0f), U(1f, 1f), U(0f, 1f), Vector3.up);
            Quad(c, new Vector3(xa, bottom, zNear), new Vector3(xb, bottom, zNear), new Vector3(xb, top, zNear), new Vector3(xa, top, zNear),
                 U(0f, 0f), U(1f, 0f), U(1f, 1f), U(0f, 1f), new Vector3(0f, 0f, dirFar));
            Quad(c, new Vector3(xa, bottom, zNear), new Vector3(xa, bottom, zFar), new Vector3(xa, top, zFar), new Vector3(xa, top, zNear),
                 U(0f, 0f), U(1f, 0f), U(1f, 1f), U(0f, 1f), Vector3.left);
            Quad(c, new Vector3(xb, bottom, zNear), new Vector3(xb, bottom, zFar), new Vector3(xb, top, zFar), new Vector3(xb, top, zNear),
                 U(0f, 0f), U(1f, 0f), U(1f, 1f), U(0f, 1f), Vector3.right);
        }

        private static MeshArrays Arrays(Mesh m)
        {
            // Mesh array properties return fresh copies, so each mesh's data is read once and kept
            // in _arrays.
            MeshArrays a;
            if (_arrays.TryGetValue(m, out a)) return a;
            a = new MeshArrays { V = m.vertices, N = m.normals, T = m.tangents, I = m.triangles };
            m.GetUVs(0, a.UV0);
            m.GetUVs(2, a.UV2);
            _arrays[m] = a;
            return a;
        }

        // Front pieces ride up with the lawn under them.
        private static void EmitPieces(Ctx c)
        {
            // Each front piece is lifted by the highest lawn under its z range above the authored
            // lawn top, with a stone skirt under its base; its mesh passes through the piece
            // matrix, the lift and then the block matrix, and UV channels whose count differs from
            // the vertex count are written as zero.
            BuildingPackage pkg = c.Pkg;
            HouseFrontageData fd = c.Fd;
            Plan plan = c.P;
            List<HouseFrontageData.Piece> pieces = fd.Pieces[1];
            for (int i = 0; i < pieces.Count; i++)
            {
                HouseFrontageData.Piece pc = pieces[i];
                float za = Mathf.Max(pc.Min.z, EdgeZ);
                float zb = Mathf.Min(pc.Max.z, fd.CutZ);
                float lift = LawnMax(plan, za, zb) - fd.LawnTopY;
                float baseY = pc.Min.y + lift;
                SkirtRect(c, pc.Min.x, pc.Max.x, pc.Min.z, pc.Max.z, baseY, 0.05f, "stone", StoneSpan);
                MeshArrays mesh = Arrays(pkg.PieceMeshes[1][i]);
                Matrix4x4 pm = pkg.PieceMatrices[1][i];
                FrontageBuf buf = c.B;
                int first = buf.V.Count;
                for (int v = 0; v < mesh.V.Length; v++)
                {
                    Vector3 local = pm.MultiplyPoint3x4(mesh.V[v]) + new Vector3(0f, lift / Tm, 0f);
                    Vector3 nrm = c.M.MultiplyVector(pm.MultiplyVector(mesh.N[v])).normalized;
                    Vector4 tg = mesh.T[v];
                    Vector3 tw = c.M.MultiplyVector(pm.MultiplyVector(new Vector3(tg.x, tg.y, tg.z))).normalized;
                    buf.V.Add(c.M.MultiplyPoint3x4(local));
                    buf.N.Add(nrm);
                    buf.T.Add(new Vector4(tw.x, tw.y, tw.z, tg.w));
                    buf.UV.Add(mesh.UV0.Count == mesh.V.Length ? mesh.UV0[v] : Vector2.zero);
                    buf.UV2.Add(mesh.UV2.Count == mesh.V.Length ? mesh.UV2[v] : Vector2.zero);
                    buf.L.Add(new Vector4(local.x, local.y, local.z, c.Slot));
                }
                for (int t = 0; t < mesh.I.Length; t++)
                    buf.I.Add(first + mesh.I[t]);
            }
        }

        private static void EmitFixed(Ctx c)
        {
            HouseFrontageData fd = c.Fd;
            // Fixed items reaching into the frontage between the edge and the cut get a skirt at
            // their authored base, a driveway gets Pit; none of them are lifted.
            foreach (HouseFrontageData.Fixed fx in fd.FixedInCore)
            {
                float za = Mathf.Max(fx.Min.z, EdgeZ);
                if (Mathf.Min(fx.Max.z, fd.CutZ) - za < 0.001f) continue;
                if (fx.Id == "driveway")
                    Pit(c, fx);
                else
                    SkirtRect(c, fx.Min.x, fx.Max.x, fx.Min.z, fx.Max.z, fx.Min.y, 0.05f, "stone", StoneSpan);
            }
        }

        // Skirt faces from the lawn up to a footprint's base where it stands
        // above the ground.
        private static void SkirtRect(Ctx c, float xa, float xb, float za, float zb, float y, float minH, string cell, Vector2 span)
        {
            // Front and back faces are added where that z lies in the frontage, the back only
            // short of the cut; side faces are split at each level start so they follow the lawn,
            // and a part is skipped where the base is within minH of the lower lawn.
            Plan p = c.P;
            float z0 = Mathf.Max(za, EdgeZ);
            float z1 = Mathf.Min(zb, c.Fd.CutZ);
            if (z1 - z0 < 0.001f) return;
            if (za >= EdgeZ && za <= c.Fd.CutZ)
            {
                float g = LawnAt(p, za);
                if (y - g > minH) VFace(c, cell, span, true, za, xa, xb, g - 0.01f, y, g - 0.01f, y, -1f);
            }
            if (zb >= EdgeZ && zb <= c.Fd.CutZ - 0.01f)
            {
                float g = LawnAt(p, zb);
                if (y - g > minH) VFace(c, cell, span, true, zb, xa, xb, g - 0.01f, y, g - 0.01f, y, 1f);
            }
            var cuts = new List<float> { z0 };
            foreach (Level lv in p.Levels)
                if (lv.ZS > z0 + 0.001f && lv.ZS < z1 - 0.001f) cuts.Add(lv.ZS);
            cuts.Add(z1);
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                float ca = cuts[i];
                float cb = cuts[i + 1];
                float ga = LawnAt(p, ca + 0.001f);
                float gb = LawnAt(p, cb - 0.001f);
                if (y - Mathf.Min(ga, gb) <= minH) continue;
                VFace(c, cell, span, false, xa, ca, cb, ga - 0.01f, y, gb - 0.01f, y, -1f);
                VFace(c, cell, span, false, xb, ca, cb, ga - 0.01f, y, gb - 0.01f, y, 1f);
            }
        }

        // A kept driveway: walls where the lawn stands above its rim, skirts
        // where it falls below its floor.
        private static void Pit(Ctx c, HouseFrontageData.Fixed f)
        {
            // Along each side, per level segment: where the lawn rises above the rim, a wall from
            // rim to lawn faces into the pit; where it falls below the floor, a skirt from lawn to
            // floor faces out. At the front edge the same test draws at most one face, the wall
            // taking precedence.
            Plan p = c.P;
            float z0 = Mathf.Max(f.Min.z, EdgeZ);
            float z1 = Mathf.Min(f.Max.z, c.Fd.CutZ);
            float floorY = f.Min.y;
            float rimY = c.DYTop;
            var cuts = new List<float> { z0 };
            foreach (Level lv in p.Levels)
                if (lv.ZS > z0 + 0.001f && lv.ZS < z1 - 0.001f) cuts.Add(lv.ZS);
            cuts.Add(z1);
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                float za = cuts[i];
                float zb = cuts[i + 1];
                float ga = LawnAt(p, za + 0.001f);
                float gb = LawnAt(p, zb - 0.001f);
                foreach (float x in new[] { f.Min.x, f.Max.x })
                {
                    float sign = x == f.Min.x ? -1f : 1f;
                    if (Mathf.Max(ga, gb) > rimY + 0.01f)
                        VFace(c, "stone", StoneSpan, false, x, za, zb, rimY, Mathf.Max(ga, rimY), rimY, Mathf.Max(gb, rimY), -sign);
                    if (Mathf.Min(ga, gb) < floorY - 0.01f)
                        VFace(c, "stone", StoneSpan, false, x, za, zb, Mathf.Min(ga, floorY) - 0.01f, floorY, Mathf.Min(gb, floorY) - 0.01f, floorY, sign);
                }
            }
            if (f.Min.z >= EdgeZ && f.Min.z <= c.Fd.CutZ)
            {
                float g = LawnAt(p, f.Min.z + 0.001f);
                if (g > rimY + 0.01f)
                {
                    VFace(c, "stone", StoneSpan, true, f.Min.z, f.Min.x, f.Max.x, rimY, g, rimY, g, 1f);
                    return;
                }
                if (g < floorY - 0.01f)
                    VFace(c, "stone", StoneSpan, true, f.Min.z, f.Min.x, f.Max.x, g - 0.01f, floorY, g - 0.01f, floorY, -1f);
            }
        }

        // Foundation skirt around the lot, down into the terrain.
        private static void EmitPerimeter(Ctx c, List<Vector3> V, List<int> Tri)
        {
            // Stone skirt into separate position and index lists: the front at z = -8.32, the
            // sides at x = ±8.32 following the levels, then the sides behind the cut and the back
            // at 8.32, which is 8 plus WallOutset. Tops are heights over the authored lawn top, so
            // an unchanged lawn gives 0.
            Plan plan = c.P;
            float cutZ = c.Fd.CutZ;
            float outer = 8.32f;
            float lawnTop = c.Fd.LawnTopY;
            Level first = plan.Levels[0];
            float topF = first.TS - lawnTop;
            // Q reverses the winding when the world-space face normal points away from want mapped
            // through the block matrix.
            void Q(Vector3 pa, Vector3 pb, Vector3 pc, Vector3 pd, Vector3 want)
            {
                Vector3 wa = W(c, pa);
                Vector3 wb = W(c, pb);
                Vector3 wc = W(c, pc);
                Vector3 wd = W(c, pd);
                bool flip = Vector3.Dot(Vector3.Cross(wb - wa, wc - wa), c.M.MultiplyVector(want)) < 0f;
                int baseIdx = V.Count;
                V.Add(wa);
                V.Add(wb);
                V.Add(wc);
                V.Add(wd);
                if (!flip)
                {
                    Tri.Add(baseIdx); Tri.Add(baseIdx + 1); Tri.Add(baseIdx + 2);
                    Tri.Add(baseIdx); Tri.Add(baseIdx + 2); Tri.Add(baseIdx + 3);
                    return;
                }
                Tri.Add(baseIdx); Tri.Add(baseIdx + 2); Tri.Add(baseIdx + 1);
                Tri.Add(baseIdx); Tri.Add(baseIdx + 3); Tri.Add(baseIdx + 2);
            }
            // A skirt reaches WallExtraDepth below the lower of the ground and its top.
            float Bottom(float u, float z, float top)
            {
                return Mathf.Min(TerrM(c, u, z), top) - WallExtraDepth;
            }
            // The front top follows the first level but stays 0.03 under the pavement where there
            // is any.
            float FrontTop(float u)
            {
                float pv = PaveM(c, u);
                if (!float.IsNaN(pv)) return Mathf.Min(topF, pv - 0.03f);
                return topF;
            }
            // Mock plans skip the front and the level-following sides; only the sides behind the
            // cut and the back are drawn.
            bool mock = plan.Mock != null;
            for (int i = 0; i < 6 && !mock; i++)
            {
                float xa = Mathf.Lerp(-outer, outer, i / 6f);
                float xb = Mathf.Lerp(-outer, outer, (i + 1) / 6f);
                float ya = FrontTop(xa);
                float yb = FrontTop(xb);
                Q(new Vector3(xa, ya, -outer), new Vector3(xb, yb, -outer), new Vector3(xb, Bottom(xb, -outer, yb), -outer),
                  new Vector3(xa, Bottom(xa, -outer, ya), -outer), Vector3.back);
            }
            for (int side = 0; side < 2; side++)
            {
                float x = side == 0 ? -outer : outer;
                Vector3 want = side == 0 ? Vector3.left : Vector3.right;
                foreach (Level lv in plan.Levels)
                {
                    if (mock) break;
                    // The first level's side is stretched forward to the outer front line so the
                    // corner closes.
                    float za = lv.ZS == plan.Levels[0].ZS ? -outer : lv.ZS;
                    float zb = lv.ZE;
                    int segs = Mathf.Max(1, Mathf.CeilToInt((zb - za) / 2f));
                    for (int k = 0; k < segs; k++)
                    {
                        float z0 = Mathf.Lerp(za, zb, k / (float)segs);
                        float z1 = Mathf.Lerp(za, zb, (k + 1) / (float)segs);
                        float y0 = Mathf.Lerp(lv.TS, lv.TE, (z0 - lv.ZS) / Mathf.Max(1e-5f, lv.ZE - lv.ZS)) - lawnTop;
                        float y1 = Mathf.Lerp(lv.TS, lv.TE, (z1 - lv.ZS) / Mathf.Max(1e-5f, lv.ZE - lv.ZS)) - lawnTop;
                        Q(new Vector3(x, y0, z0), new Vector3(x, y1, z1), new Vector3(x, Bottom(x, z1, y1), z1),
                          new Vector3(x, Bottom(x, z0, y0), z0), want);
                    }
                }
                for (int k = 0; k < 3; k++)
                {
                    float z0 = Mathf.Lerp(cutZ, outer, k / 3f);
                    float z1 = Mathf.Lerp(cutZ, outer, (k + 1) / 3f);
                    Q(new Vector3(x, 0f, z0), new Vector3(x, 0f, z1), new Vector3(x, Bottom(x, z1, 0f), z1),
                      new Vector3(x, Bottom(x, z0, 0f), z0), want);
                }
            }
            for (int k = 0; k < 3; k++)
            {
                float x0 = Mathf.Lerp(-outer, outer, k / 3f);
                float x1 = Mathf.Lerp(-outer, outer, (k + 1) / 3f);
                Q(new Vector3(x0, 0f, outer), new Vector3(x1, 0f, outer), new Vector3(x1, Bottom(x1, outer, 0f), outer),
                  new Vector3(x0, Bottom(x0, outer, 0f), outer), Vector3.forward);
            }
        }

        // ------------------------------------------------------------------
        // Mock driveways, found by world position.
        // ------------------------------------------------------------------
        private static MockSpec FindMock(Matrix4x4 m)
        {
            // A mock matches when the block matrix's position is within 0.02 of its WorldX and
            // WorldZ; the first match in the list wins.
            Vector3 pos = m.GetPosition();
            foreach (MockSpec mk in MockSpecs)
                if (Mathf.Abs(mk.WorldX - pos.x) < 0.02f && Mathf.Abs(mk.WorldZ - pos.z) < 0.02f)
                    return mk;
            return null;
        }

        private static Plan MakeMock(Matrix4x4 m, int tier, BuildingPackage pkg, Func<float, float, float> terrain,
                                     PaveFn pave, MockSpec mk)
        {
            // The base plan is built with stairs off and _inMock set, so the nested Make neither
            // builds a stair nor finds this mock again; both are restored even if Make throws.
            int savedMode = StairMode;
            StairMode = 0;
            _inMock = true;
            Plan basePlan;
            try
            {
                basePlan = Make(m, tier, pkg, terrain, pave, false);
            }
            finally
            {
                _inMock = false;
                StairMode = savedMode;
            }
            HouseFrontageData fd = pkg.Frontage;
            float datum = m.MultiplyPoint3x4(Vector3.zero).y;
            // Samples at model z -0.50375, which is -8.06 / Tm, the same kerb line the Sampler
            // uses.
            Func<float, float> paveAt = u =>
            {
                Vector3 w = m.MultiplyPoint3x4(new Vector3(u / Tm, 0f, -0.50375f));
                float y;
                if (!pave(w.x, w.z, out y)) return float.NaN;
                return (y - datum) * Tm;
            };
            // top is the base plan's path top at the cut; low is the lowest of 7 pavement samples
            // across the gate width, and with no pavement under the gate the base plan is returned
            // unchanged.
            float top = basePlan.Pave + basePlan.D;
            float low = float.MaxValue;
            for (int i = 0; i <= 6; i++)
            {
                float py = paveAt(mk.Xg + (i / 6f - 0.5f) * mk.W);
                if (!float.IsNaN(py)) low = Mathf.Min(low, py);
            }
            if (low == float.MaxValue) return basePlan;
            mk.Top = top;
            mk.Pg = low;
            // All N1 + N2 risers share the climb evenly: top 1.2, low 0 and 3 + 4 risers give
            // 0.171 each.
            mk.Riser = (top - low) / Mathf.Max(1, mk.N1 + mk.N2);
            mk.PaveL = paveAt(mk.Xg - mk.W / 2f);
            mk.PaveR = paveAt(mk.Xg + mk.W / 2f);
            // A missing pavement sample at a gate side falls back to the lowest sample.
            if (float.IsNaN(mk.PaveL)) mk.PaveL = low;
            if (float.IsNaN(mk.PaveR)) mk.PaveR = low;
            mk.GateX0 = mk.Xg - mk.W / 2f;
            mk.GateX1 = mk.Xg + mk.W / 2f;
            var plan = new Plan
            {
                Kind = Kind.Stair, Tier = tier, Pkg = pkg, D = top - low, Pave = low, Rise = basePlan.Rise,
                Mock = mk, G0Min = basePlan.G0Min, GateInner = basePlan.GateInner
            };
            float x0 = Mathf.Min(mk.Xg - mk.W / 2f, mk.Xc - mk.W / 2f);
            float x1 = Mathf.Max(mk.Xg + mk.W / 2f, mk.Xc + mk.W / 2f);
            // The recess covers both walk columns over the full depth, and one flat level sits one
            // Rise below top.
            plan.Recess = new RecessPlan { X0 = x0, X1 = x1, Z0 = EdgeZ, Z1 = fd.CutZ, MaxDepth = top - low };
            float lawnY = top - plan.Rise;
            plan.Levels.Add(new Level { ZS = EdgeZ, ZE = fd.CutZ, TS = lawnY, TE = lawnY });
            return plan;
        }

        // Riser offsets along a mock flight; every FlightMax-th step is a landing.
        private static float[] Risers(int n, MockSpec mk)
        {
            // s[i] is riser i's offset from the flight start: s[1] = 0, then one Tread per riser
            // and a Landing after every FlightMax-th, so with FlightMax 12, s[13] = 11 × Tread +
            // Landing. s[0] is unused.
            var s = new float[n + 1];
            float at = 0f;
            for (int i = 1; i <= n; i++)
            {
                s[i] = at;
                at += i % mk.FlightMax == 0 ? mk.Landing : mk.Tread;
            }
            return s;
        }

        // Kind 0 = flat pad, 1 = flight across x, 2 = flight along z.
        private static List<MRect> MockRects(MockSpec mk, float depth)
        {
            // Builds the walk: a gate pad from the kerb across the band, an optional flight across
            // x with a pad at the second column, a flight along z and a top pad to the cut. Each
            // rect's L0 is its starting height, so the top pad's Pg + (N1 + N2) × Riser equals
            // Top.
            var rects = new List<MRect>();
            float w = mk.W;
            float xg = mk.Xg;
            float xc = mk.Xc;
            float zb = mk.Zb;
            int side = mk.Side;
            // The gate pad also covers the band's z range; MockTop checks rects in list order, so
            // the pad wins where they overlap.
            rects.Add(new MRect { Xa = xg - w / 2f, Xb = xg + w / 2f, Za = EdgeZ, Zb = EdgeZ + zb + w, Kind = 0, L0 = mk.Pg, Warped = true });
            float level = mk.Pg;
            if (mk.N1 > 0)
            {
                float[] s1 = Risers(mk.N1, mk);
                float run1 = s1[mk.N1];
                float start = xg + side * w / 2f;
                float end = start + side * run1;
                rects.Add(new MRect { Xa = Mathf.Min(start, end), Xb = Mathf.Max(start, end), Za = EdgeZ + zb, Zb = EdgeZ + zb + w,
                                      Kind = 1, L0 = level, N = mk.N1, Dir = side, Start = start, S = s1 });
                level += mk.N1 * mk.Riser;
                rects.Add(new MRect { Xa = xc - w / 2f, Xb = xc + w / 2f, Za = EdgeZ + zb, Zb = EdgeZ + zb + w, Kind = 0, L0 = level });
            }
            float[] s2 = Risers(mk.N2, mk);
            float run2 = s2[mk.N2];
            rects.Add(new MRect { Xa = xc - w / 2f, Xb = xc + w / 2f, Za = EdgeZ + zb + w, Zb = EdgeZ + zb + w + run2,
                                  Kind = 2, L0 = level, N = mk.N2, Dir = 1, Start = EdgeZ + zb + w, S = s2 });
            rects.Add(new MRect { Xa = xc - w / 2f, Xb = xc + w / 2f, Za = EdgeZ + zb + w + run2, Zb = EdgeZ + depth, Kind = 0, L0 = mk.Top });
            return rects;
        }

        private static float MockTop(MockSpec mk, List<MRect> R, float x, float z)
        {
            // Height of the first rect containing (x, z) within 1e-4, or NaN outside all. On a
            // flight, k counts risers whose offset is at or behind the point: offsets 0, 0.29,
            // 0.58 and along 0.3 give k = 2 and L0 + 2 × Riser.
            foreach (MRect r in R)
            {
                if (x < r.Xa - 1e-4f || x > r.Xb + 1e-4f || z < r.Za - 1e-4f || z > r.Zb + 1e-4f) continue;
                if (r.Kind == 0) return r.L0;
                float along = r.Kind == 1 ? (x - r.Start) * r.Dir : z - r.Start;
                int k = 0;
                for (int i = 1; i <= r.N; i++)
                    if (r.S[i] <= along + 1e-4f) k = i;
                return r.L0 + k * mk.Riser;
            }
            return float.NaN;
        }

        public static float MockWalkTop(MockSpec mk, float cutZ, float x, float z)
        {
            return MockTop(mk, MockRects(mk, cutZ - EdgeZ), x, z);
        }

        public static List<float[]> MockRoute(MockSpec mk, float cutZ)
        {
            // Centre-line segments as [x0, z0, x1, z1, kind]: from the gate to the band's middle,
            // across to the second column, then up to 0.05 short of the cut; without a cross
            // flight one segment runs from the gate to the cut.
            var route = new List<float[]>();
            float zMid = EdgeZ + mk.Zb + mk.W / 2f;
            route.Add(new float[] { mk.Xg, EdgeZ, mk.Xg, mk.N1 > 0 ? zMid : cutZ - 0.05f, 0f });
            if (mk.N1 > 0)
            {
                route.Add(new float[] { mk.Xg, zMid, mk.Xc, zMid, 1f });
                route.Add(new float[] { mk.Xc, zMid, mk.Xc, cutZ - 0.05f, 2f });
            }
            return route;
        }

        private static void EmitMock(Ctx c, List<Vector3> stoneV, List<int> stoneT)
        {
            MockSpec mk = c.P.Mock;
            HouseFrontageData fd = c.Fd;
            float depth = fd.CutZ - EdgeZ;
            List<MRect> rects = MockRects(mk, depth);
            HouseFrontageData.Patch path = fd.Path;
            HouseFrontageData.Patch lawn = fd.Patches["lawn"];
            float w = mk.W;
            mk.HasPosts = false;
            // Front pieces ending before z -7.1, under 0.80 wide and centred within 6 of the
            // middle count as posts; PierW takes the width of the last one found.
            foreach (HouseFrontageData.Piece pc in fd.Pieces[1])
            {
                if (pc.Max.z < -7.1f && pc.Max.x - pc.Min.x < WallExtraDepth && Mathf.Abs(0.5f * (pc.Min.x + pc.Max.x)) < 6f)
                {
                    mk.HasPosts = true;
                    mk.PierW = pc.Max.x - pc.Min.x;
                }
            }
            if (mk.N1 > 0)
            {
                // CornerX and CornerZ mark where the band's far edge meets the side of the second
                // column that faces the gate.
                mk.CornerX = mk.Xc - mk.Side * w / 2f;
                mk.CornerZ = EdgeZ + mk.Zb + w;
            }
            // Diagnostic fields are reset so each emission reports fresh values.
            mk.CornerBandY = mk.CornerF2Y = float.NaN;
            mk.Foot.Clear();
            MockCopingLog.Clear();
            mk.PierInnerL = mk.PierInnerR = mk.PierOuterL = mk.PierOuterR = mk.PierBaseL = mk.PierBaseR = mk.PierZa = mk.PierZb = mk.PierTop = float.NaN;

            // walking surfaces
            foreach (MRect rc in rects)
            {
                if (rc.Kind == 0)
                {
                    // The gate pad is warped from the measured pavement at its kerb corners to Pg
                    // at its far edge; the other pads are flat.
                    if (rc.Warped)
                        TopWarped(c, path, rc.Xa, rc.Xb, rc.Za, rc.Zb, mk.PaveL, mk.PaveR, rc.L0, rc.L0);
                    else
                        Top(c, path, rc.Xa, rc.Xb, rc.Za, rc.Zb, rc.L0, rc.L0);
                    continue;
                }
                for (int k = 1; k <= rc.N; k++)
                {
                    float s0 = rc.S[k];
                    // For the last riser the end equals the flight's far edge, where that riser
                    // stands, so its tread is empty and Top skips it; the next pad carries the
                    // walk on.
                    float s1 = k < rc.N ? rc.S[k + 1]
                             : rc.Kind == 1 ? Mathf.Abs((rc.Dir > 0 ? rc.Xb : rc.Xa) - rc.Start)
                             : rc.Zb - rc.Start;
                    float yLo = rc.L0 + (k - 1) * mk.Riser;
                    float yHi = rc.L0 + k * mk.Riser;
                    if (rc.Kind == 1)
                    {
                        float xa = rc.Start + rc.Dir * s0;
                        float xb = rc.Start + rc.Dir * s1;
                        VFace(c, "stone", StoneSpan, false, xa, rc.Za, rc.Zb, yLo, yHi, yLo, yHi, -rc.Dir);
                        Top(c, path, Mathf.Min(xa, xb), Mathf.Max(xa, xb), rc.Za, rc.Zb, yHi, yHi);
                    }
                    else
                    {
                        float za = rc.Start + s0;
                        float zb = rc.Start + s1;
                        VFace(c, "stone", StoneSpan, true, za, rc.Xa, rc.Xb, yLo, yHi, yLo, yHi, -1f);
                        Top(c, path, rc.Xa, rc.Xb, za, zb, yHi, yHi);
                    }
                }
            }

            // edges: retaining faces where the ground stands above the walk,
            // skirts where it falls below
            HouseFrontageData.Cell trim = fd.Cells["trim"];
            foreach (MRect rc in rects)
            {
                // Each edge with its outward normal, checked in segments of about 0.1; a segment
                // is skipped when a point 0.03 outside lies in another rect, before z -7.98 or
                // past the cut.
                var edges = new List<float[]>
                {
                    new float[] { rc.Xa, rc.Za, rc.Xb, rc.Za, 0f, -1f },
                    new float[] { rc.Xa, rc.Zb, rc.Xb, rc.Zb, 0f, 1f },
                    new float[] { rc.Xa, rc.Za, rc.Xa, rc.Zb, -1f, 0f },
                    new float[] { rc.Xb, rc.Za, rc.Xb, rc.Zb, 1f, 0f }
                };
                foreach (float[] e in edges)
                {
                    float len = Mathf.Abs(e[2] - e[0]) + Mathf.Abs(e[3] - e[1]);
                    int segs = Mathf.Max(1, Mathf.CeilToInt(len / 0.1f));
                    float nx = e[4];
                    float nz = e[5];
                    for (int k = 0; k < segs; k++)
                    {
                        float t0 = k / (float)segs;
                        float t1 = (k + 1) / (float)segs;
                        float tm = 0.5f * (t0 + t1);
                        float ax = Mathf.Lerp(e[0], e[2], t0);
                        float az = Mathf.Lerp(e[1], e[3], t0);
                        float bx = Mathf.Lerp(e[0], e[2], t1);
                        float bz = Mathf.Lerp(e[1], e[3], t1);
                        float mx = Mathf.Lerp(e[0], e[2], tm);
                        float mz = Mathf.Lerp(e[1], e[3], tm);
                        float ox = mx + nx * 0.03f;
                        float oz = mz + nz * 0.03f;
                        bool covered = false;
                        foreach (MRect other in rects)
                            if (other != rc && ox >= other.Xa - 0.001f && ox <= other.Xb + 0.001f && oz >= other.Za - 0.001f && oz <= other.Zb + 0.001f)
                                covered = true;
                        if (covered || oz < -7.98f || oz > fd.CutZ - 0.001f) continue;
                        float walk = MockTop(mk, rects, mx - nx * 0.03f, mz - nz * 0.03f);
                        if (float.IsNaN(walk)) continue;
                        float ga = TerrM(c, ax + nx * 0.03f, az + nz * 0.03f);
                        float gb = TerrM(c, bx + nx * 0.03f, bz + nz * 0.03f);
                        bool alongX = nz != 0f;
                        // Ground more than 0.002 above the walk gets a retaining face 0.003 inside
                        // the edge, facing the walk, from 0.03 under the walk to the ground plus
                        // the lip; ground more than 0.002 below gets a skirt at the edge facing
                        // out.
                        if (Mathf.Max(ga, gb) > walk + 0.002f)
                        {
                            float fixedC = (alongX ? mz : mx) - (alongX ? nz : nx) * 0.003f;
                            float s0 = alongX ? ax : az;
                            float s1 = alongX ? bx : bz;
                            float hiA = Mathf.Max(walk, ga) + RecessWallLip;
                            float hiB = Mathf.Max(walk, gb) + RecessWallLip;
                            VFace(c, "stone", StoneSpan, alongX, fixedC, s0, s1, walk - 0.03f, hiA, walk - 0.03f, hiB, -(alongX ? nz : nx));
                            // Where the ground stands over 0.1 above the walk a coping is added,
                            // topped at the higher of the ground at the edge and 0.17 out, plus
                            // CopingH, and never lower than the wall top plus CopingH.
                            if (Mathf.Max(ga, gb) - walk > 0.1f)
                            {
                                float ya = Mathf.Max(ga, TerrM(c, ax + nx * 0.17f, az + nz * 0.17f)) + CopingH;
                                float yb = Mathf.Max(gb, TerrM(c, bx + nx * 0.17f, bz + nz * 0.17f)) + CopingH;
                                ya = Mathf.Max(ya, hiA - RecessWallLip + CopingH);
                                yb = Mathf.Max(yb, hiB - RecessWallLip + CopingH);
                                // On the gate pad's x-facing edges in front of the band, PierMode
                                // 1 with posts stretches the coping outward to PierClear + PierW
                                // so it reaches past the moved pier.
                                bool gateSide = rc.Warped && nz == 0f && mz < EdgeZ + mk.Zb;
                                float tout = mk.PierMode == 1 && mk.HasPosts && gateSide ? mk.PierWidthNeeded() : -1f;
                                // Within 0.45 of the corner, the first coping heights on the band
                                // edge and the flight edge are recorded; with CornerFix both are
                                // raised to the highest ground within 0.2 of the corner plus
                                // CopingH, and band-edge coping within 0.19 of the corner is left
                                // out.
                                if (mk.N1 > 0 && Mathf.Abs(mx - mk.CornerX) < 0.45f && Mathf.Abs(mz - mk.CornerZ) < 0.45f)
                                {
                                    bool bandEdge = nz != 0f && Mathf.Abs(mz - mk.CornerZ) < 0.01f;
                                    bool flightEdge = nx != 0f && Mathf.Abs(mx - mk.CornerX) < 0.01f;
                                    if (bandEdge && Mathf.Abs(mx - mk.CornerX) < Rim && float.IsNaN(mk.CornerBandY))
                                        mk.CornerBandY = ya;
                                    if (flightEdge && Mathf.Abs(mz - mk.CornerZ) < Rim && float.IsNaN(mk.CornerF2Y))
                                        mk.CornerF2Y = ya;
                                    if (mk.CornerFix)
                                    {
                                        float cornerTop = MaxGround(c, mk.CornerX - 0.2f, mk.CornerX + 0.2f, mk.CornerZ - 0.2f, mk.CornerZ + 0.2f) + CopingH;
                                        ya = Mathf.Max(ya, cornerTop);
                                        yb = Mathf.Max(yb, cornerTop);
                                        if (bandEdge && Mathf.Abs(mx - mk.CornerX) < 0.19f) continue;
                                    }
                                }
                                MockCoping(c, trim, ax, az, bx, bz, nx, nz, ya, yb, tout);
                            }
                        }
                        else if (walk - Mathf.Min(ga, gb) > 0.002f)
                        {
                            float fixedC = alongX ? mz : mx;
                            float s0 = alongX ? ax : az;
                            float s1 = alongX ? bx : bz;
                            VFace(c, "stone", StoneSpan, alongX, fixedC, s0, s1, ga - 0.02f, walk, gb - 0.02f, walk, alongX ? nz : nx);
                        }
                    }
                }
            }

            // lawn following the terrain beside the walk
            float xMin = Mathf.Min(mk.Xg - w / 2f, mk.Xc - w / 2f);
            float xMax = Mathf.Max(mk.Xg + w / 2f, mk.Xc + w / 2f);
            // Lawn beside the walk follows the terrain in 0.25 cells: strips either side of the
            // gate pad up to the band, and with a cross flight the area behind the band between
            // the gate column's far side and the second column's near side, up to the cut.
            var fills = new List<float[]>();
            if (mk.Xg - w / 2f > xMin + 0.001f)
                fills.Add(new float[] { xMin, mk.Xg - w / 2f, EdgeZ, EdgeZ + mk.Zb });
            if (xMax > mk.Xg + w / 2f + 0.001f)
                fills.Add(new float[] { mk.Xg + w / 2f, xMax, EdgeZ, EdgeZ + mk.Zb });
            if (mk.N1 > 0)
            {
                if (mk.Side > 0)
                    fills.Add(new float[] { mk.Xg - w / 2f, mk.Xc - w / 2f, EdgeZ + mk.Zb + w, fd.CutZ });
                else
                    fills.Add(new float[] { mk.Xc + w / 2f, mk.Xg + w / 2f, EdgeZ + mk.Zb + w, fd.CutZ });
            }
            foreach (float[] fill in fills)
            {
                int nxCells = Mathf.Max(1, Mathf.CeilToInt((fill[1] - fill[0]) / 0.25f));
                int nzCells = Mathf.Max(1, Mathf.CeilToInt((fill[3] - fill[2]) / 0.25f));
                for (int i = 0; i < nxCells; i++)
                {
                    for (int j = 0; j < nzCells; j++)
                    {
                        float xa = Mathf.Lerp(fill[0], fill[1], i / (float)nxCells);
                        float xb = Mathf.Lerp(fill[0], fill[1], (i + 1) / (float)nxCells);
                        float za = Mathf.Lerp(fill[2], fill[3], j / (float)nzCells);
                        float zb = Mathf.Lerp(fill[2], fill[3], (j + 1) / (float)nzCells);
                        TopWarped(c, lawn, xa, xb, za, zb, TerrM(c, xa, za), TerrM(c, xb, za), TerrM(c, xb, zb), TerrM(c, xa, zb));
                    }
                }
            }
            EmitMockPieces(c, rects, mk);
            EmitPerimeter(c, stoneV, stoneT);
        }

        private static void MockCoping(Ctx c, HouseFrontageData.Cell cell, float ax, float az, float bx, float bz,
                                       float nx, float nz, float ya, float yb, float toutOverride = -1f)
        {
            Vector2 U(float fu, float fv) { return CellUv(cell, fu, fv); }
            // P offsets a point along the edge by t along its outward normal. The coping reaches
            // CopingProud over the walk and CopingW - CopingProud out, or toutOverride when
            // positive, with the same three faces as CopingStrip; each call is logged to
            // MockCopingLog.
            Vector3 P(float t, float s, float y)
            {
                return new Vector3(Mathf.Lerp(ax, bx, s) + nx * t, y, Mathf.Lerp(az, bz, s) + nz * t);
            }
            float tin = -CopingProud;
            float tout = toutOverride > 0f ? toutOverride : CopingW - CopingProud;
            float innerDrop = CopingH + 0.03f;
            float outerDrop = 0.15f;
            MockCopingLog.Add(new float[] { ax, az, bx, bz, nx, nz, ya, yb, tin, tout });
            Quad(c, P(tin, 0f, ya), P(tin, 1f, yb), P(tout, 1f, yb), P(tout, 0f, ya),
                 U(0f, 0f), U(1f, 0f), U(1f, 1f), U(0f, 1f), Vector3.up);
            Quad(c, P(tin, 0f, ya - innerDrop), P(tin, 1f, yb - innerDrop), P(tin, 1f, yb), P(tin, 0f, ya),
                 U(0f, 0f), U(1f, 0f), U(1f, 0.25f), U(0f, 0.25f), new Vector3(-nx, 0f, -nz));
            Quad(c, P(tout, 0f, ya - outerDrop), P(tout, 1f, yb - outerDrop), P(tout, 1f, yb), P(tout, 0f, ya),
                 U(0f, 0f), U(1f, 0f), U(1f, 0.25f), U(0f, 0.25f), new Vector3(nx, 0f, nz));
        }

        private static float MaxGround(Ctx c, float xa, float xb, float za, float zb)
        {
            // Grid of ground samples at most 0.25 apart including both ends; a range 0.6 wide
            // gives ceil(2.4) = 3 intervals and 4 samples.
            float m = float.MinValue;
            int nx = Mathf.Max(1, Mathf.CeilToInt((xb - xa) / 0.25f));
            int nz = Mathf.Max(1, Mathf.CeilToInt((zb - za) / 0.25f));
            for (int i = 0; i <= nx; i++)
                for (int j = 0; j <= nz; j++)
                    m = Mathf.Max(m, TerrM(c, Mathf.Lerp(xa, xb, i / (float)nx), Mathf.Lerp(za, zb, j / (float)nz)));
            return m;
        }

        private static float MinGround(Ctx c, float xa, float xb, float za, float zb)
        {
            float m = float.MaxValue;
            int nx = Mathf.Max(1, Mathf.CeilToInt((xb - xa) / 0.25f));
            int nz = Mathf.Max(1, Mathf.CeilToInt((zb - za) / 0.25f));
            for (int i = 0; i <= nx; i++)
                for (int j = 0; j <= nz; j++)
                    m = Mathf.Min(m, TerrM(c, Mathf.Lerp(xa, xb, i / (float)nx), Mathf.Lerp(za, zb, j / (float)nz)));
            return m;
        }

        private static MV MLerp(MV a, MV b, float t)
        {
            // Interpolates every attribute; the normal is renormalised, the tangent is not.
            return new MV
            {
                P = Vector3.Lerp(a.P, b.P, t),
                N = Vector3.Lerp(a.N, b.N, t).normalized,
                T = Vector4.Lerp(a.T, b.T, t),
                UV = Vector2.Lerp(a.UV, b.UV, t),
                UV2 = Vector2.Lerp(a.UV2, b.UV2, t)
            };
        }

        // Clips a polygon against the plane x = lim.
        private static List<MV> MClip(List<MV> poly, float lim, bool keepLess)
        {
            // One clipping pass against x = lim: vertices on the kept side stay and a point is
            // added where an edge crosses. A crossing edge has its two x values on opposite sides,
            // so the division is defined.
            var result = new List<MV>();
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                MV a = poly[i];
                MV b = poly[(i + 1) % n];
                bool inA = keepLess ? a.P.x <= lim : a.P.x >= lim;
                bool inB = keepLess ? b.P.x <= lim : b.P.x >= lim;
                if (inA) result.Add(a);
                if (inA != inB) result.Add(MLerp(a, b, (lim - a.P.x) / (b.P.x - a.P.x)));
            }
            return result;
        }

        // Copies a front piece, clipped to [xmin, xmax] in its own x and
        // shifted by (dx, dy).
        private static void EmitPieceCopy(Ctx c, int index, float dx, float dy, float xmin, float xmax)
        {
            BuildingPackage pkg = c.Pkg;
            MeshArrays mesh = Arrays(pkg.PieceMeshes[1][index]);
            Matrix4x4 pm = pkg.PieceMatrices[1][index];
            FrontageBuf buf = c.B;
            // Works triangle by triangle in block units, positions times Tm, so xmin and xmax are
            // in the piece's own x before the shift; each clipped polygon is fanned into triangles
            // with its own vertices.
            for (int t = 0; t + 2 < mesh.I.Length; t += 3)
            {
                var poly = new List<MV>();
                for (int k = 0; k < 3; k++)
                {
                    int vi = mesh.I[t + k];
                    poly.Add(new MV
                    {
                        P = pm.MultiplyPoint3x4(mesh.V[vi]) * Tm,
                        N = pm.MultiplyVector(mesh.N[vi]).normalized,
                        T = mesh.T[vi],
                        UV = mesh.UV0.Count == mesh.V.Length ? mesh.UV0[vi] : Vector2.zero,
                        UV2 = mesh.UV2.Count == mesh.V.Length ? mesh.UV2[vi] : Vector2.zero
                    });
                }
                poly = MClip(MClip(poly, xmin, false), xmax, true);
                if (poly.Count < 3) continue;
                int first = buf.V.Count;
                foreach (MV v in poly)
                {
                    Vector3 local = (v.P + new Vector3(dx, dy, 0f)) / Tm;
                    Vector3 nrm = c.M.MultiplyVector(v.N).normalized;
                    // Normals already went through the piece matrix before clipping; tangents were
                    // interpolated raw and are transformed here.
                    Vector3 tw = c.M.MultiplyVector(pm.MultiplyVector(new Vector3(v.T.x, v.T.y, v.T.z))).normalized;
                    buf.V.Add(c.M.MultiplyPoint3x4(local));
                    buf.N.Add(nrm);
                    buf.T.Add(new Vector4(tw.x, tw.y, tw.z, v.T.w));
                    buf.UV.Add(v.UV);
                    buf.UV2.Add(v.UV2);
                    buf.L.Add(new Vector4(local.x, local.y, local.z, c.Slot));
                }
                for (int k = 1; k + 1 < poly.Count; k++)
                {
                    buf.I.Add(first);
                    buf.I.Add(first + k);
                    buf.I.Add(first + k + 1);
                }
            }
        }

        // Front walls are cut back to leave the mock gate slot, the old gap is
        // filled, posts move beside the slot and other pieces sit on the ground.
        private static void EmitMockPieces(Ctx c, List<MRect> R, MockSpec mk)
        {
            HouseFrontageData fd = c.Fd;
            List<HouseFrontageData.Piece> list = fd.Pieces[1];
            float w = mk.W;
            float clear = mk.PierClear;
            var front = new List<int>();
            var walls = new List<int>();
            var posts = new List<int>();
            // Front pieces, those ending before z -7.1, are sorted: under 0.80 wide and centred
            // within 6 are posts, 0.80 or wider are walls, and other narrow ones are placed on the
            // ground later.
            for (int i = 0; i < list.Count; i++)
            {
                HouseFrontageData.Piece pc = list[i];
                if (pc.Max.z < -7.1f)
                {
                    front.Add(i);
                    if (pc.Max.x - pc.Min.x < WallExtraDepth)
                    {
                        if (Mathf.Abs(0.5f * (pc.Min.x + pc.Max.x)) < 6f) posts.Add(i);
                    }
                    else
                    {
                        walls.Add(i);
                    }
                }
            }
            // gapL and gapR are the nearest front-piece edges either side of the authored gate's
            // middle; with nothing on one side the old gap collapses to that middle.
            float gateMid = 0.5f * (fd.GateX0 + fd.GateX1);
            float gapL = -99f;
            float gapR = 99f;
            foreach (int i in front)
            {
                HouseFrontageData.Piece pc = list[i];
                if (pc.Max.x <= gateMid + 0.01f) gapL = Mathf.Max(gapL, pc.Max.x);
                if (pc.Min.x >= gateMid - 0.01f) gapR = Mathf.Min(gapR, pc.Min.x);
            }
            float postW = 0f;
            foreach (int i in posts)
                postW = Mathf.Max(postW, list[i].Max.x - list[i].Min.x);
            // The new slot is the mock gate width plus PierClear each side; walls stop one pier
            // width outside it, where pierW is the post width in modes 0 and 1, NarrowPier in mode
            // 3 and 0 otherwise.
            float slotA = mk.Xg - w / 2f - clear;
            float slotB = mk.Xg + w / 2f + clear;
            mk.SlotA = slotA;
            mk.SlotB = slotB;
            int mode = posts.Count > 0 ? mk.PierMode : 0;
            float pierW = mode == 0 || mode == 1 ? postW : mode == 3 ? mk.NarrowPier : 0f;
            float wallEndL = slotA - pierW;
            float wallStartR = slotB + pierW;
            // The old gap is widened by the post width because the posts leave their authored
            // places.
            float oldL = gapL - (posts.Count > 0 ? postW : 0f);
            float oldR = gapR + (posts.Count > 0 ? postW : 0f);
            if (gapL < -90f || gapR > 90f) oldL = oldR = gateMid;
            int moved = 0;
            int dropped = 0;
            int filled = 0;
            // Modes 2 and 4 put stone caps on the cut ends of wall runs.
            bool capNeeded = posts.Count > 0 && (mode == 2 || mode == 4);
            float bandXa = float.MaxValue;
            float bandXb = float.MinValue;
            // bandXa and bandXb span the rects that cover the band's whole z range, leaving out
            // the along-z flight.
            foreach (MRect rc in R)
            {
                if (rc.Za <= EdgeZ + mk.Zb + 0.01f && rc.Zb >= EdgeZ + mk.Zb + mk.W - 0.01f && rc.Kind != 2)
                {
                    bandXa = Mathf.Min(bandXa, rc.Xa);
                    bandXb = Mathf.Max(bandXb, rc.Xb);
                }
            }

            // Copies piece x range [a, b] shifted by shift in SegLen segments, each lifted to the
            // highest ground under its shifted footprint, with diagnostics written to mk.Foot.
            void EmitRun(int idx, float a, float b, float shift, bool capLow, bool capHigh)
            {
                HouseFrontageData.Piece piece = list[idx];
                int segs = Mathf.Max(1, Mathf.CeilToInt((b - a) / mk.SegLen));
                for (int k = 0; k < segs; k++)
                {
                    float xa = Mathf.Lerp(a, b, k / (float)segs);
                    float xb = Mathf.Lerp(a, b, (k + 1) / (float)segs);
                    float high = MaxGround(c, xa + shift, xb + shift, piece.Min.z, piece.Max.z);
                    float low = MinGround(c, xa + shift, xb + shift, piece.Min.z, piece.Max.z);
                    float lift = high - fd.LawnTopY;
                    float copingY = float.NaN;
                    bool onBand = piece.Max.z - EdgeZ > mk.Zb - 0.17f && piece.Min.z - EdgeZ < mk.Zb + 0.03f
                                  && xb + shift > bandXa - 0.03f && xa + shift < bandXb + 0.03f
                                  && (!(xa + shift >= mk.SlotA) || !(xb + shift <= mk.SlotB));
                    // A segment on the band's outer edge and not wholly inside the slot compares
                    // ground 0.03 outside with the walk 0.03 inside every 0.1; where ground stands
                    // over 0.1 higher, the coping height is kept and FootOnCoping lifts the piece
                    // onto it.
                    if (onBand)
                    {
                        float zOut = EdgeZ + mk.Zb - 0.03f;
                        float zIn = EdgeZ + mk.Zb + 0.03f;
                        float best = float.MinValue;
                        bool over = false;
                        int samples = Mathf.Max(1, Mathf.CeilToInt((xb - xa) / 0.1f));
                        for (int j = 0; j <= samples; j++)
                        {
                            float x = Mathf.Lerp(xa, xb, j / (float)samples) + shift;
                            float walk = MockTop(mk, R, x, zIn);
                            if (float.IsNaN(walk)) continue;
                            float g = TerrM(c, x, zOut);
                            if (g - walk > 0.1f)
                            {
                                over = true;
                                best = Mathf.Max(best, g + CopingH);
                            }
                        }
                        if (over)
                        {
                            copingY = best;
                            if (mk.FootOnCoping) lift = Mathf.Max(lift, best - piece.Min.y);
                        }
                    }
                    EmitPieceCopy(c, idx, shift, lift, xa, xb);
                    float footY = piece.Min.y + lift;
                    float groundY = low - 0.01f;
                    mk.Foot.Add(new float[] { xa + shift, xb + shift, footY, copingY });
                    // Skirts close the gap under a segment whose foot is over 0.05 above the
                    // ground, with end faces only on the first and last segment.
                    if (footY - groundY > 0.05f)
                    {
                        VFace(c, "stone", StoneSpan, true, piece.Min.z, xa + shift, xb + shift, groundY, footY, groundY, footY, -1f);
                        VFace(c, "stone", StoneSpan, true, piece.Max.z, xa + shift, xb + shift, groundY, footY, groundY, footY, 1f);
                        if (k == 0)
                            VFace(c, "stone", StoneSpan, false, xa + shift, piece.Min.z, piece.Max.z, groundY, footY, groundY, footY, -1f);
                        if (k == segs - 1)
                            VFace(c, "stone", StoneSpan, false, xb + shift, piece.Min.z, piece.Max.z, groundY, footY, groundY, footY, 1f);
                    }
                    // Caps rise from the foot to the piece top at a run end marked capLow or
                    // capHigh.
                    if (capNeeded)
                    {
                        bool atLow = k == 0 && capLow;
                        bool atHigh = k == segs - 1 && capHigh;
                        if (atLow || atHigh)
                        {
                            float capX = atLow ? xa + shift : xb + shift;
                            float capDir = atLow ? 1f : -1f;
                            VFace(c, "stone", StoneSpan, false, capX, piece.Min.z, piece.Max.z, footY, piece.Max.y + lift, footY, piece.Max.y + lift, capDir);
                        }
                    }
                }
            }

            foreach (int i in walls)
            {
                HouseFrontageData.Piece pc = list[i];
                float xa = pc.Min.x;
                float xb = pc.Max.x;
                // Each wall keeps its parts left of wallEndL and right of wallStartR; a cap goes
                // where a wall was cut.
                if (xa < wallEndL) EmitRun(i, xa, Mathf.Min(xb, wallEndL), 0f, false, xb > wallEndL);
                if (xb > wallStartR) EmitRun(i, Mathf.Max(xa, wallStartR), xb, 0f, xa < wallStartR, false);
            }
            // Parts of the old gap not covered by the new slot and piers are filled from the wall
            // whose centre is nearest, taking a stretch from 0.2 inside its left end, or ending at
            // its right end when that is too short, and shifting it onto the gap.
            if (walls.Count > 0 && oldR > oldL + 0.01f)
            {
                var gaps = new List<float[]>();
                if (oldL < wallEndL) gaps.Add(new float[] { oldL, Mathf.Min(oldR, wallEndL) });
                if (oldR > wallStartR) gaps.Add(new float[] { Mathf.Max(oldL, wallStartR), oldR });
                foreach (float[] gap in gaps)
                {
                    if (gap[1] - gap[0] < 0.02f) continue;
                    int src = walls[0];
                    float bestDist = 1e9f;
                    foreach (int i in walls)
                    {
                        float dist = Mathf.Abs(0.5f * (list[i].Min.x + list[i].Max.x) - 0.5f * (gap[0] + gap[1]));
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            src = i;
                        }
                    }
                    HouseFrontageData.Piece pc = list[src];
                    float len = gap[1] - gap[0];
                    float a = pc.Min.x + 0.2f;
                    float b = a + len;
                    if (b > pc.Max.x)
                    {
                        b = pc.Max.x;
                        a = b - len;
                    }
                    // A filled stretch is capped where it meets a pier edge of the slot.
                    EmitRun(src, a, b, gap[0] - a, Mathf.Abs(gap[0] - wallStartR) < 0.001f, Mathf.Abs(gap[1] - wallEndL) < 0.001f);
                    filled++;
                }
            }
            // Posts move beside the slot except in mode 4: mode 2 sets them WallBack away from it,
            // mode 3 puts the inner face on the slot and keeps NarrowPier of the post, other modes
            // place the whole post against the slot; mode 1 also raises them by CopingH.
            if (posts.Count > 0 && mode != 4)
            {
                int left = -1;
                int right = -1;
                foreach (int i in posts)
                {
                    // left and right are the last posts found on each side of the authored gate's
                    // middle.
                    if (0.5f * (list[i].Min.x + list[i].Max.x) < gateMid) left = i;
                    else right = i;
                }
                float raise = mode == 1 ? CopingH : 0f;
                if (left >= 0)
                {
                    HouseFrontageData.Piece pc = list[left];
                    float dx;
                    float clipMin = -99f;
                    float clipMax = 99f;
                    if (mode == 2)
                    {
                        dx = slotA - mk.WallBack - pc.Max.x;
                    }
                    else if (mode == 3)
                    {
                        dx = slotA - pc.Max.x;
                        clipMin = pc.Max.x - mk.NarrowPier;
                    }
                    else
                    {
                        // A post from -1.3 to -1.0 with slotA -0.8 moves by 0.2 to -1.1 .. -0.8.
                        dx = slotA - (pc.Max.x - pc.Min.x) - pc.Min.x;
                    }
                    float ground = MaxGround(c, pc.Min.x + dx, pc.Max.x + dx, pc.Min.z, pc.Max.z) + raise;
                    EmitPieceCopy(c, left, dx, ground - fd.LawnTopY, clipMin, clipMax);
                    moved++;
                    PostSkirt(c, pc, dx, ground - fd.LawnTopY, fd.LawnTopY);
                    mk.PierInnerL = pc.Max.x + dx;
                    mk.PierOuterL = (mode == 3 ? pc.Max.x - mk.NarrowPier : pc.Min.x) + dx;
                    mk.PierBaseL = pc.Min.y + ground - fd.LawnTopY;
                    mk.PierZa = pc.Min.z;
                    mk.PierZb = pc.Max.z;
                    mk.PierTop = pc.Max.y + ground - fd.LawnTopY;
                    mk.PierWidthPlaced = mk.PierInnerL - mk.PierOuterL;
                }
                if (right >= 0)
                {
                    HouseFrontageData.Piece pc = list[right];
                    float dx;
                    float clipMin = -99f;
                    float clipMax = 99f;
                    if (mode == 2)
                    {
                        dx = slotB + mk.WallBack - pc.Min.x;
                    }
                    else if (mode == 3)
                    {
                        dx = slotB - pc.Min.x;
                        clipMax = pc.Min.x + mk.NarrowPier;
                    }
                    else
                    {
                        dx = slotB - pc.Min.x;
                    }
                    float ground = MaxGround(c, pc.Min.x + dx, pc.Max.x + dx, pc.Min.z, pc.Max.z) + raise;
                    EmitPieceCopy(c, right, dx, ground - fd.LawnTopY, clipMin, clipMax);
                    moved++;
                    PostSkirt(c, pc, dx, ground - fd.LawnTopY, fd.LawnTopY);
                    mk.PierInnerR = pc.Min.x + dx;
                    mk.PierOuterR = (mode == 3 ? pc.Min.x + mk.NarrowPier : pc.Max.x) + dx;
                    mk.PierBaseR = pc.Min.y + ground - fd.LawnTopY;
                    mk.PierZa = pc.Min.z;
                    mk.PierZb = pc.Max.z;
                    mk.PierTop = pc.Max.y + ground - fd.LawnTopY;
                }
            }
            // Remaining pieces: front walls and posts are already drawn, pieces behind the front
            // within 0.15 of a walk rect are dropped, and the rest are lifted to the highest
            // ground under them with skirts.
            for (int i = 0; i < list.Count; i++)
            {
                if (front.Contains(i) && (walls.Contains(i) || posts.Contains(i))) continue;
                HouseFrontageData.Piece pc = list[i];
                bool underWalk = false;
                if (!front.Contains(i))
                {
                    foreach (MRect rc in R)
                        if (pc.Max.x > rc.Xa - 0.15f && pc.Min.x < rc.Xb + 0.15f && pc.Max.z > rc.Za - 0.15f && pc.Min.z < rc.Zb + 0.15f)
                            underWalk = true;
                }
                if (underWalk)
                {
                    dropped++;
                    continue;
                }
                float high = MaxGround(c, pc.Min.x, pc.Max.x, pc.Min.z, pc.Max.z);
                float low = MinGround(c, pc.Min.x, pc.Max.x, pc.Min.z, pc.Max.z);
                float lift = high - fd.LawnTopY;
                EmitPieceCopy(c, i, 0f, lift, -99f, 99f);
                float footY = pc.Min.y + lift;
                float groundY = low - 0.01f;
                if (footY - groundY > 0.05f)
                {
                    VFace(c, "stone", StoneSpan, true, pc.Min.z, pc.Min.x, pc.Max.x, groundY, footY, groundY, footY, -1f);
                    VFace(c, "stone", StoneSpan, true, pc.Max.z, pc.Min.x, pc.Max.x, groundY, footY, groundY, footY, 1f);
                    VFace(c, "stone", StoneSpan, false, pc.Min.x, pc.Min.z, pc.Max.z, groundY, footY, groundY, footY, -1f);
                    VFace(c, "stone", StoneSpan, false, pc.Max.x, pc.Min.z, pc.Max.z, groundY, footY, groundY, footY, 1f);
                }
            }
            mk.PiecesMoved = moved;
            mk.PiecesDropped = dropped;
            mk.PiecesFilled = filled;
            // Summary of counts and x ranges, kept on the spec for diagnostics.
            mk.Report = "front pieces " + front.Count.ToString() + " (walls " + walls.Count.ToString() + ", posts " + posts.Count.ToString()
                      + "), old gap " + oldL.ToString("0.00") + " to " + oldR.ToString("0.00")
                      + ", slot " + slotA.ToString("0.00") + " to " + slotB.ToString("0.00")
                      + ", moved " + moved.ToString() + ", filled " + filled.ToString() + ", dropped " + dropped.ToString();
        }

        private static void PostSkirt(Ctx c, HouseFrontageData.Piece pc, float dx, float dy, float lawnTop)
        {
            // Skirt around a moved post, from 0.01 under the lowest ground under its new footprint
            // up to its base, when that gap exceeds 0.05.
            float low = MinGround(c, pc.Min.x + dx, pc.Max.x + dx, pc.Min.z, pc.Max.z);
            float footY = pc.Min.y + dy;
            float groundY = low - 0.01f;
            if (footY - groundY <= 0.05f) return;
            VFace(c, "stone", StoneSpan, true, pc.Min.z, pc.Min.x + dx, pc.Max.x + dx, groundY, footY, groundY, footY, -1f);
            VFace(c, "stone", StoneSpan, true, pc.Max.z, pc.Min.x + dx, pc.Max.x + dx, groundY, footY, groundY, footY, 1f);
            VFace(c, "stone", StoneSpan, false, pc.Min.x + dx, pc.Min.z, pc.Max.z, groundY, footY, groundY, footY, -1f);
            VFace(c, "stone", StoneSpan, false, pc.Max.x + dx, pc.Min.z, pc.Max.z, groundY, footY, groundY, footY, 1f);
        }
    }
}
