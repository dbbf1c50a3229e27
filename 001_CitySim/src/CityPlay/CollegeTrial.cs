/*
 * Reads trial switches from the command-line arguments once, caches them, and spawns the college
 * either as the plain package or with a hand-built approach. In b1 mode, Spawn samples pavement
 * heights along a seam in front of the building through CityStreets.PavementTop. If any sample
 * fails, it falls back to the plain package; otherwise it drops the replaced parts, attaches the
 * approach, and hands the walk and drive courts to the civic plot as recess openings built by
 * MakeHole. Two parallel classes hold the descriptor lists and tile tests for the level-2 and
 * level-3 commercial families.
 */
using CitySim.Buildings;
using CitySim.Simulation.Cities;
using System.Collections.Generic;
using UnityEngine;

namespace CitySim.CityPlay
{
    // Trial switch for the college building, read from the command line:
    // -collegetrial flat = the plain package instance.
    // -collegetrial b1   = the college with its hand-built approach laid over the pavement heights,
    //                      its courts cutting extra openings into the civic plot.
    // Any other word, or no flag, leaves the trial off.
    public static class CollegeTrial
    {
        public const string SplitFolder = "CivicCollegeU2Split/output";
        private static string _mode;
        /// <summary>
        /// Set on the first read of Mode, so the arguments are scanned only once per run.
        /// </summary>
        private static bool _read;
        // null = off, else "flat" | "b1".
        public static string Mode
        {
            get
            {
                // The -collegefinish switch is also applied here, so CollegeApproach.Finish keeps
                // its default until something first reads Mode or On.
                if (!_read)
                {
                    _read = true;
                    string[] a = System.Environment.GetCommandLineArgs();
                    // The bound i + 1 < a.Length means a flag needs a following word, so a flag
                    // given as the last argument is ignored; if the flag appears twice, the later
                    // value wins.
                    for (int i = 0; i + 1 < a.Length; i++)
                        if (string.Equals(a[i], "-collegetrial", System.StringComparison.Ordinal))
                            _mode = a[i + 1].ToLowerInvariant();
                    // Anything but the two known modes, including a missing flag (still null),
                    // turns the trial off.
                    if (_mode != "flat" && _mode != "b1") _mode = null;
                    // -collegefinish plain turns the approach's finish off.
                    for (int i = 0; i + 1 < a.Length; i++)
                        if (a[i] == "-collegefinish" && a[i + 1].ToLowerInvariant() == "plain")
                            CollegeApproach.Finish = false;
                }
                return _mode;
            }
        }
        // Either mode, flat or b1.
        public static bool On => Mode != null;

        // Parts the hand-built approach replaces: every drive_ part and the walk_ parts ending in _a.
        public static bool OmitPart(BuildingPackage.Part p, string meshName)
        {
            // Precondition: the part name must be at least meshName.Length + 6 characters long, or
            // Substring throws ArgumentOutOfRangeException; the remainder is the part's own name.
            string n = p.Name.Substring(meshName.Length + 6);
            // For example, drive_gate is omitted, walk_2_a is omitted and walk_2_b is kept.
            return n.StartsWith("drive_") || (n.StartsWith("walk_") && n.EndsWith("_a"));
        }

        // Per-instance records, keyed by label.
        public static readonly Dictionary<string, CollegeApproach.Result> Results =
            new Dictionary<string, CollegeApproach.Result>();
        /// <summary>
        /// Every spawn records "flat" or "b1" here, including a b1 request that fell back; Results
        /// only gains entries for spawns that built an approach.
        /// </summary>
        public static readonly Dictionary<string, string> Modes =
            new Dictionary<string, string>();

        // A recess opening from a court's x-extents under M; refused unless it lies inside one tile.
        private static RecessOpening MakeHole(CityGame g, Matrix4x4 M, float x0, float x1, float depth,
                                              System.Func<float, float> seam, float floorY)
        {
            // Maps package coordinates to world space: subtracting 32 and dividing by 16 puts x =
            // 32 at local 0, so x = 40 becomes 0.5; the second coordinate goes onto local z.
            System.Func<float, float, Vector3> w = (x, y) =>
                M.MultiplyPoint3x4(new Vector3((x - 32f) / 16f, 0f, (y - 32f) / 16f));
            // The bounds use all four corners because the yaw rotation can turn the court's sides
            // onto either world axis.
            Vector3 a = w(x0, 0f), b = w(x1, 0f), c = w(x0, depth), d = w(x1, depth);
            float mnX = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x));
            float mxX = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x));
            float mnZ = Mathf.Min(Mathf.Min(a.z, b.z), Mathf.Min(c.z, d.z));
            float mxZ = Mathf.Max(Mathf.Max(a.z, b.z), Mathf.Max(c.z, d.z));
            // The tile is picked from the box centre, with the column counted from g.X0 and the
            // row counted downward from g.Z1; a centre at g.X0 + 3.4 gives hx = 3.
            int hx = Mathf.FloorToInt((mnX + mxX) * 0.5f - g.X0);
            int ry = Mathf.FloorToInt(g.Z1 - (mnZ + mxZ) * 0.5f);
            // The box must fit inside that one tile, x within [X0+hx, X0+hx+1] and z within
            // [Z1-ry-1, Z1-ry], with 1e-4 slack.
            if (mnX < g.X0 + hx - 1e-4f || mxX > g.X0 + hx + 1f + 1e-4f
                || mnZ < g.Z1 - ry - 1f - 1e-4f || mxZ > g.Z1 - ry + 1e-4f)
            {
                Debug.LogWarning("COLLEGETRIAL: a hole crosses a tile edge, skipped");
                return null;
            }
            // Local -z is rotated into world space and rounded to one grid step to find the
            // neighbouring street tile; the row subtracts v.z because rows run against z.
            Vector3 v = M.MultiplyVector(new Vector3(0f, 0f, -1f));
            int sx = hx + Mathf.RoundToInt(v.x), sy = ry - Mathf.RoundToInt(v.z);
            int dx = hx - sx, dz = ry - sy;
            // Example: if v = (0,0,1), then sy = ry - 1 and dz = 1, so dz is not negative and dir
            // = 2.
            int dir = dx == 0 ? (dz < 0 ? 0 : 2) : (dx > 0 ? 1 : 3);
            bool z = dir == 0 || dir == 2;
            // For dir 0 or 2 the opening runs along world x, otherwise along z; u0 and u1 are the
            // depth-0 corners at x0 and x1.
            float u0 = z ? a.x : a.z, u1 = z ? b.x : b.z;
            bool nearFirst = u0 <= u1;
            // Seam heights are in package units: 0.02 is taken off, the result is divided by 16
            // and added to floorY. nearFirst makes FaceBottomY belong to the U0 end, so if u0 >
            // u1, farUp comes first.
            float seamUp = floorY + (seam(x0) - 0.02f) / 16f, farUp = floorY + (seam(x1) - 0.02f) / 16f;
            // Gi and Gj give the same tile as absolute grid indices, with Gj counted upward as Z1
            // - ry - 1.
            return new RecessOpening
            {
                HouseX = hx, HouseY = ry, Gi = (int)g.X0 + hx, Gj = (int)g.Z1 - ry - 1,
                StreetX = sx, StreetY = sy, Dir = dir,
                X0 = mnX, X1 = mxX, Z0 = mnZ, Z1 = mxZ,
                U0 = Mathf.Min(u0, u1), U1 = Mathf.Max(u0, u1),
                FaceBottomY = nearFirst ? seamUp : farUp, FaceBottomY1 = nearFirst ? farUp : seamUp,
            };
        }

        // Draws the building: in b1 with the hand-built approach when the pavement heights are all
        // found, otherwise as the plain package.
        public static BuildingInstance Spawn(Transform parent, BuildingPackage pkg, Vector3 centre, int yawSteps,
            string label, CityStreets streets, CityGame g, CityCivicPlots plots, int ax, int ay)
        {
            CollegeApproach.Result r = null;
            if (Mode == "b1" && streets != null)
            {
                // The ground clearance is divided by 16, like the other package units; pos and M
                // must match those in the opening code below.
                Vector3 pos = centre + new Vector3(0f, pkg.GroundClearanceMetres / 16f, 0f);
                Matrix4x4 M = Matrix4x4.TRS(pos, Quaternion.Euler(0f, 180f + 90f * yawSteps, 0f), Vector3.one);
                bool ok = true;
                // Samples the pavement top at local z -2.003125 for a package x and returns its
                // height above pos.y times 16; a failed lookup clears ok and returns 0.
                System.Func<float, float> seam = x =>
                {
                    Vector3 g2 = M.MultiplyPoint3x4(new Vector3((x - 32f) / 16f, 0f, -2.003125f));
                    float t;
                    if (!streets.PavementTop(g2.x, g2.z, out t)) { ok = false; return 0f; }
                    return (t - pos.y) * 16f;
                };
                r = CollegeApproach.Build(pkg, seam);
                // ok can only be checked after Build, since Build calls the seam; a single missing
                // sample discards the approach.
                if (!ok) r = null;
            }

            BuildingInstance inst;
            if (r == null)
            {
                inst = pkg.Spawn(parent, centre, yawSteps, label, null, true);
            }
            else
            {
                string mesh = pkg.MeshName;
                // Only parts that OmitPart rejects are spawned, and the approach then supplies
                // them.
                inst = pkg.Spawn(parent, centre, yawSteps, label,
                    p => !OmitPart(p, mesh), false);
                CollegeApproach.Attach(inst, pkg, r);
                // The walk and drive courts become extra openings in the civic plot.
                if (plots != null && g != null)
                {
                    Vector3 pos = centre + new Vector3(0f, pkg.GroundClearanceMetres / 16f, 0f);
                    Matrix4x4 M = Matrix4x4.TRS(pos, Quaternion.Euler(0f, 180f + 90f * yawSteps, 0f), Vector3.one);
                    // This seam never fails: a missing sample just gives 0.
                    System.Func<float, float> seam = x =>
                    {
                        Vector3 g2 = M.MultiplyPoint3x4(new Vector3((x - 32f) / 16f, 0f, -2.003125f));
                        float t;
                        return streets.PavementTop(g2.x, g2.z, out t) ? (t - pos.y) * 16f : 0f;
                    };
                    var opens = new List<RecessOpening>();
                    RecessOpening walk = MakeHole(g, M, r.WalkX0, r.WalkX1, r.Run, seam, pos.y);
                    if (walk != null) opens.Add(walk);
                    // The drive court's depth is fixed at 8.3, while the walk court's depth comes
                    // from r.Run.
                    RecessOpening drive = MakeHole(g, M, r.DriveX0, r.DriveX1, 8.3f, seam, pos.y);
                    if (drive != null) opens.Add(drive);
                    // The list is passed even when both holes were skipped and it is empty.
                    plots.SetExtraOpenings(ax, ay, opens);
                }
            }
            // A label spawned again overwrites its mode, but a fallback to flat leaves any earlier
            // Results entry in place.
            Modes[label] = r == null ? "flat" : "b1";
            if (r != null) Results[label] = r;
            return inst;
        }
    }

    // Level 2 of the commercial family: three descriptors and their ids.
    public static class CommercialL2Trial
    {
        /// <summary>
        /// Folders, Ids and Names are parallel arrays indexed by design, 0 to 2, with low, medium
        /// and high in that order.
        /// </summary>
        public static readonly string[] Folders = new[]
        {
            "CommercialL2Family/output/low",
            "CommercialL2Family/output/medium",
            "CommercialL2Family/output/high",
        };
        public static readonly string[] Ids = new[]
        {
            "commercial_shopping_parade_c2", "commercial_brick_block_c2", "commercial_stone_block_c2",
        };
        public static readonly string[] Names = new[] { "C2 low", "C2 medium", "C2 high" };
        public const int FirstDesign = 6;
        public const int Designs = 3;
        /// <summary>
        /// Same once-only parse as CollegeTrial.Mode.
        /// </summary>
        private static bool _read;
        private static bool _on;
        // -commercialtrial 1 | on | true rolls the C2 family out.
        public static bool On
        {
            get
            {
                if (!_read)
                {
                    _read = true;
                    string[] a = System.Environment.GetCommandLineArgs();
                    for (int i = 0; i + 1 < a.Length; i++)
                        if (string.Equals(a[i], "-commercialtrial", System.StringComparison.Ordinal))
                        {
                            string v = a[i + 1].ToLowerInvariant();
                            // Each occurrence of the flag reassigns _on, so the last one wins and
                            // any other word turns it off.
                            _on = v == "1" || v == "on" || v == "true";
                        }
                }
                return _on;
            }
        }
        // With the trial on: a commercial, level-2, 2x2 anchor that is not abandoned, in a commercial zone.
        public static bool IsC2(CityMap m, int i)
            => On && m.Kind[i] == TileKind.Developed && m.IsAnchor(i) && m.Level[i] == 2 && m.Footprint[i] == 2
               && m.State[i] != BuildingState.Abandoned
               && CitySim.Simulation.Cities.Zones.ClassOf(m.Zone[i]) == ZoneClass.Commercial;
    }

    // Level 3, the same roll as CommercialL2Trial: three descriptors and their ids.
    public static class CommercialL3Trial
    {
        /// <summary>
        /// Same layout as CommercialL2Trial, but there is no FirstDesign constant.
        /// </summary>
        public static readonly string[] Folders = new[]
        {
            "CommercialL3Family/output/low",
            "CommercialL3Family/output/medium",
            "CommercialL3Family/output/high",
        };
        public static readonly string[] Ids = new[]
        {
            "commercial_ribbon_offices_c3", "commercial_brick_offices_c3", "commercial_stone_business_c3",
        };
        public static readonly string[] Names = new[] { "C3 low", "C3 medium", "C3 high" };
        public const int Designs = 3;
        private static bool _read;
        private static bool _on;
        // -commercial3trial 1 | on | true rolls the C3 family out.
        public static bool On
        {
            get
            {
                if (!_read)
                {
                    _read = true;
                    string[] a = System.Environment.GetCommandLineArgs();
                    for (int i = 0; i + 1 < a.Length; i++)
                        if (string.Equals(a[i], "-commercial3trial", System.StringComparison.Ordinal))
                        {
                            string v = a[i + 1].ToLowerInvariant();
                            _on = v == "1" || v == "on" || v == "true";
                        }
                }
                return _on;
            }
        }
        /// <summary>
        /// Same test as IsC2 but for level 3; because On is checked first, the map is not read
        /// while the trial is off.
        /// </summary>
        public static bool IsC3(CityMap m, int i)
            => On && m.Kind[i] == TileKind.Developed && m.IsAnchor(i) && m.Level[i] == 3 && m.Footprint[i] == 2
               && m.State[i] != BuildingState.Abandoned
               && CitySim.Simulation.Cities.Zones.ClassOf(m.Zone[i]) == ZoneClass.Commercial;
    }
}
