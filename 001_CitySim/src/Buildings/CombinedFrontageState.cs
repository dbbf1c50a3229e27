/*
 * Swaps a commercial building's three LOD body meshes for merged package meshes and hides its
 * separate parts, but only after each part passes a ground-fit grading. Check compares each part's
 * authored height with the lowest and highest ground under its outline or bounds and collects the
 * results in an Eligibility. Apply calls Release first, then, if switched on and eligible, records
 * the original meshes, transforms, activity and LOD membership in a CombinedFrontageState
 * component before changing them. Release reads that memo back to undo the swap, so both rely on
 * the component and its Combined flag.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CitySim.Buildings {

/// The combined-frontage path replaces the shared LOD meshes and pools parts once. This keeps exactly the pre-run objects
/// and transforms needed to put a reused prefab instance back without rebuilding it.
public sealed class CombinedFrontageState : MonoBehaviour {
    /// <summary>
    /// Apply sets this only after meshes and parts are swapped, and Release does nothing unless it
    /// is true.
    /// </summary>
    public bool Combined;
    /// <summary>
    /// Original shared mesh of each LOD body renderer, indexed by LOD and cleared again on Release.
    /// </summary>
    public readonly Mesh[] BodyBefore = new Mesh[3];
    public readonly List<PartMemo> Parts = new List<PartMemo>();

    /// <summary>
    /// Snapshot of one part renderer taken before Apply hides it, which Release restores value for
    /// value.
    /// </summary>
    public sealed class PartMemo {
        public BuildingInstance.PartInstance Part;
        public bool WasActive;
        public bool WasInLod;
        public Vector3 Position;
        public Vector3 Scale;
        /// <summary>
        /// Release re-adds the renderer to this level only when the index lies within the
        /// LODGroup's levels.
        /// </summary>
        public int Lod;
    }
}

/// Ground height sampler for the combined path, laid out on a square grid with diagonals.
public sealed class FrontageGround {
    public System.Func<float, float, float> Height;
    public float OriginX;
    public float OriginY;
    public float Step = 0.25f;

    /// Collects the parameters along a-b where the segment crosses a grid line in x, in y, or a diagonal.
    public void Breaks(Vector2 a, Vector2 b, List<float> ts) {
        double st = Step;
        Cross((a.x - OriginX) / st, (b.x - OriginX) / st, ts);
        Cross((a.y - OriginY) / st, (b.y - OriginY) / st, ts);
        // The diagonal family is x minus y in grid units, whose integer values are the cell
        // diagonals.
        Cross((a.x - OriginX) / st - (a.y - OriginY) / st, (b.x - OriginX) / st - (b.y - OriginY) / st, ts);
    }

    /// <summary>
    /// Adds each t strictly inside (0,1) where f0+t(f1-f0) hits an integer; e.g. f0=0.4, f1=2.4
    /// gives k=1,2 and t=0.3, 0.8. Values are appended unsorted and may repeat where lines meet.
    /// </summary>
    static void Cross(double f0, double f1, List<float> ts) {
        double d = f1 - f0;
        // A segment parallel to this line family crosses none of its lines, and skipping it avoids
        // dividing by zero.
        if (System.Math.Abs(d) < 1e-12) return;
        // The 1e-9 widening keeps integers that rounding pushed just past an endpoint; the
        // endpoint t values themselves are dropped by the range test below.
        int lo = (int)System.Math.Ceiling(System.Math.Min(f0, f1) - 1e-9), hi = (int)System.Math.Floor(System.Math.Max(f0, f1) + 1e-9);
        for (int k = lo; k <= hi; k++) { double t = (k - f0) / d; if (t > 1e-7 && t < 0.9999999) ts.Add((float)t); }
    }
}

/// Commercial combined frontage: the whole LOD set pooled into ONE mesh per LOD, after every part has been graded against
/// the ground. Opt-in per save (`grading.commercial_combined_trial`); nothing changes when it is off.
public static class CommercialCombinedFrontage {
    public const string SwitchKey = "grading.commercial_combined_trial";

    /// -1 = follow the save's key, 0 = force the ordinary path, 1 = force the combined path.
    public static int Override = -1;

    public static bool On(CitySim.Simulation.Core.GameData d) {
        // A non-negative Override beats the save, so 0 disables the path even when the key is 1.
        if (Override >= 0) return Override == 1;
        return d != null && d.Has(SwitchKey) && d.Int(SwitchKey) == 1;
    }

    /// The per-part verdict thresholds, read from the save: `grading.commercial_combined.float_tolerance_m`,
    /// `grading.commercial_combined.bury_tolerance_m`, `grading.commercial_combined.paving_tolerance_m`,
    /// `grading.commercial_combined.outline_band_m`.
    public sealed class Settings {
        public float FloatToleranceM = 0.02f;
        public float BuryToleranceM = 0.10f;
        public float PavingToleranceM = 0.02f;
        public float OutlineBandM = 0.002f;

        public static Settings Read(CitySim.Simulation.Core.GameData d) {
            var s = new Settings();
            // The float tolerance key decides whether the save holds settings: without it all
            // defaults stay, with it bury and paving are read too, and only the outline band is
            // optional.
            if (d == null || !d.Has("grading.commercial_combined.float_tolerance_m")) return s;
            s.FloatToleranceM = (float)d.Number("grading.commercial_combined.float_tolerance_m");
            s.BuryToleranceM = (float)d.Number("grading.commercial_combined.bury_tolerance_m");
            s.PavingToleranceM = (float)d.Number("grading.commercial_combined.paving_tolerance_m");
            if (d.Has("grading.commercial_combined.outline_band_m")) s.OutlineBandM = (float)d.Number("grading.commercial_combined.outline_band_m");
            return s;
        }
    }

    public sealed class Finding {
        public string Group, Node;
        public int Lod = -1;
        public float AuthoredZ, GroundMin, GroundMax, Floating, Buried, ToleranceFloat, ToleranceBury;
        public Vector2 WorstAt;
        public bool Pass;
    }

    public sealed class Eligibility {
        public bool Eligible;
        public readonly List<Finding> Findings = new List<Finding>();
        /// <summary>
        /// Evaluated on each access, so it reflects findings added later.
        /// </summary>
        public IEnumerable<Finding> Failed => Findings.Where(f => !f.Pass);
        public string WorstNode = "";
        public float WorstExcessM;
    }

    /// Grades the main plate and every part against the ground. Ground parts are graded by their bounds, other parts by
    /// their outlines; a part without an outline is recorded as unmeasurable and fails.
    public static Eligibility Check(BuildingPackage pkg, FrontageGround ground, Settings s, float planeY) {
        // A package with no parts is never eligible; otherwise eligibility holds until a finding
        // fails.
        var el = new Eligibility { Eligible = pkg.Parts.Length > 0 };
        // Tiles are scaled by 16, e.g. 2 tiles give half = 16; the plate is graded at authored
        // height 0 with the paving tolerance both ways.
        float half = pkg.FootprintTiles * 16f / 2f;
        var mainPoly = new[] { new Vector2(-half, planeY), new Vector2(half, planeY), new Vector2(half, half), new Vector2(-half, half) };
        Add(el, "pad", "main plate", -1, 0f, mainPoly, ground, s.PavingToleranceM, s.PavingToleranceM);
        foreach (BuildingPackage.Part p in pkg.Parts) {
            string tail = TailOf(p);
            if (p.Role == "ground") {
                Bounds bounds = p.Mesh.bounds;
                // Bounds are scaled by 16 like the footprint, with mesh x and z forming the ground
                // rectangle and the top y the authored height.
                float x0 = bounds.min.x * 16f, x1 = bounds.max.x * 16f, y0 = bounds.min.z * 16f, y1 = bounds.max.z * 16f;
                var rect = new[] { new Vector2(x0, y0), new Vector2(x1, y0), new Vector2(x1, y1), new Vector2(x0, y1) };
                Add(el, "paving", tail, p.Lod, bounds.max.y * 16f, rect, ground, s.PavingToleranceM, s.PavingToleranceM);
            } else {
                float top; string outlineNode; Vector2 outlineAt;
                List<Vector2[]> outlines = CommercialFittedBases.Outlines(p, s.OutlineBandM, out top, out outlineNode, out outlineAt);
                // With no outline there is nothing to sample, so the part is recorded as
                // unmeasurable, which fails it and clears eligibility.
                if (outlines.Count == 0) {
                    Add(el, "furniture", tail, p.Lod, top, new[] { Vector2.zero }, ground, s.FloatToleranceM, s.BuryToleranceM, true);
                } else {
                    // Paving groups use the paving tolerance for both floating and burying.
                    string gc = p.Role == "path" ? "paving" : p.Role == "support" ? "post" : "furniture";
                    float tf = gc == "paving" ? s.PavingToleranceM : s.FloatToleranceM;
                    float tb = gc == "paving" ? s.PavingToleranceM : s.BuryToleranceM;
                    Add(el, gc, tail, p.Lod, top, outlines.ToArray(), ground, tf, tb);
                }
            }
        }
        return el;
    }

    public static string TailOf(BuildingPackage.Part p) {
        // Skips six characters from the start of "_LOD", so e.g. "Shop_LOD1_Bench" yields "Bench".
        int i = p.Name.IndexOf("_LOD", System.StringComparison.Ordinal);
        return p.Name.Substring(i + 6);
    }

    public static bool IsCombined(BuildingInstance inst) {
        if (inst == null) return false;
        var s = inst.GetComponent<CombinedFrontageState>();
        return s != null && s.Combined;
    }

    static void Add(Eligibility el, string group, string node, int lod, float z0, Vector2[] poly, FrontageGround g, float tf, float tb, bool unmeasurable = false) {
        Add(el, group, node, lod, z0, new[] { poly }, g, tf, tb, unmeasurable);
    }
    /// <summary>
    /// The ground range is merged over all polygons; floating is how far z0 sits above the lowest
    /// ground, burying how far the highest ground rises over z0.
    /// </summary>
    static void Add(Eligibility el, string group, string node, int lod, float z0, Vector2[][] polys, FrontageGround g, float tf, float tb, bool unmeasurable = false) {
        float gMin = float.MaxValue, gMax = float.MinValue; Vector2 at = Vector2.zero;
        if (!unmeasurable) {
            foreach (Vector2[] poly in polys) {
                float a, b; Vector2 fa, fb;
                CommercialFittedBases.Range(poly, g, out a, out b, out fa, out fb);
                if (a < gMin) gMin = a;
                if (b > gMax) gMax = b;
                // The reported point is the low ground sample when floating is at least as large
                // as burying, else the high one.
                if ((z0 - a) >= (b - z0)) at = fa; else at = fb;
            }
        } else { gMin = float.NaN; gMax = float.NaN; }
        float floatExcess = unmeasurable ? float.PositiveInfinity : Mathf.Max(0f, z0 - gMin), buryExcess = unmeasurable ? float.PositiveInfinity : Mathf.Max(0f, gMax - z0);
        // The 1e-6 slack lets a value equal to its tolerance pass despite rounding. Example:
        // z0=0.05 over ground 0.01..0.04 gives floating 0.04 and burying 0, failing a 0.02 float
        // tolerance.
        bool pass = !unmeasurable && floatExcess <= tf + 1e-6f && buryExcess <= tb + 1e-6f;
        el.Findings.Add(new Finding { Group = group, Node = node, Lod = lod, AuthoredZ = z0, GroundMin = gMin, GroundMax = gMax, Floating = floatExcess, Buried = buryExcess, ToleranceFloat = tf, ToleranceBury = tb, WorstAt = at, Pass = pass });
        // Continuing the example with bury tolerance 0.10, the excess is max(0.02, -0.10) = 0.02;
        // the plate, with lod -1, gets no "LOD" prefix.
        if (!pass) { el.Eligible = false; float ex = Mathf.Max(floatExcess - tf, buryExcess - tb); if (ex > el.WorstExcessM) { el.WorstExcessM = ex; el.WorstNode = (lod >= 0 ? "LOD" + lod + " " : "") + node; } }
    }

    public static void Release(BuildingInstance inst) {
        if (inst == null) return;
        var s = inst.GetComponent<CombinedFrontageState>();
        // Without a combined state nothing was recorded, so the instance is left untouched.
        if (s == null || !s.Combined) return;
        for (int l = 0; l < 3; l++) {
            var f = inst.Renderers[l] ? inst.Renderers[l].GetComponent<MeshFilter>() : null;
            // A missing renderer or memo leaves that LOD's mesh as is, but the slot is cleared
            // either way.
            if (f != null && s.BodyBefore[l] != null) f.sharedMesh = s.BodyBefore[l];
            s.BodyBefore[l] = null;
        }
        var lg = inst.GetComponent<LODGroup>();
        LOD[] lods = lg != null ? lg.GetLODs() : null;
        foreach (CombinedFrontageState.PartMemo m in s.Parts) {
            var r = m.Part.Renderer;
            if (r == null) continue;
            r.transform.localPosition = m.Position;
            r.transform.localScale = m.Scale;
            r.gameObject.SetActive(m.WasActive);
            // The renderer is appended only if Apply removed it and it is not listed already, so
            // no duplicate enters the level.
            if (m.WasInLod && lods != null && m.Lod >= 0 && m.Lod < lods.Length && lods[m.Lod].renderers.Contains(r) == false) {
                var rr = new List<Renderer>(lods[m.Lod].renderers); rr.Add(r); lods[m.Lod].renderers = rr.ToArray();
            }
        }
        s.Parts.Clear();
        s.Combined = false;
        // GetLODs returns a copy, so array edits take effect only once SetLODs stores them.
        if (lg != null) { lg.SetLODs(lods); lg.RecalculateBounds(); }
    }

    public sealed class Result {
        public bool Active, Combined;
        public Eligibility Eligibility;
    }

    public static Result Apply(BuildingPackage pkg, BuildingInstance inst, FrontageGround ground, Settings s, bool on, float planeY) {
        // Releasing first makes the memo below record the authored meshes rather than merged ones
        // from an earlier Apply.
        Release(inst);
        var r = new Result();
        // Active stays false when off or given null input, and turns true once grading runs even
        // if the building then fails.
        if (!on || inst == null || pkg == null) return r;
        r.Active = true;
        r.Eligibility = Check(pkg, ground, s, planeY);
        if (!r.Eligibility.Eligible) return r;
        CommercialFittedBases.Release(inst);
        var state = inst.GetComponent<CombinedFrontageState>();
        if (state == null) state = inst.gameObject.AddComponent<CombinedFrontageState>();
        var lg = inst.GetComponent<LODGroup>();
        LOD[] lods = lg != null ? lg.GetLODs() : null;
        for (int l = 0; l < 3; l++) {
            var f = inst.Renderers[l].GetComponent<MeshFilter>();
            // Each body's original mesh is saved before the merged mesh for that LOD replaces it.
            state.BodyBefore[l] = f.sharedMesh;
            f.sharedMesh = pkg.MergedLod(l);
        }
        foreach (var pr in inst.Parts) {
            var rend = pr.Renderer;
            if (rend == null) continue;
            int lod = pr.Part.Lod;
            bool wasInLod = lods != null && lod >= 0 && lod < lods.Length && lods[lod].renderers.Contains(rend);
            // The memo is taken before any change below, since Release restores exactly these
            // values.
            state.Parts.Add(new CombinedFrontageState.PartMemo { Part = pr, WasActive = rend.gameObject.activeSelf, WasInLod = wasInLod, Position = rend.transform.localPosition, Scale = rend.transform.localScale, Lod = lod });
            if (wasInLod) {
                // Hidden parts also leave the LODGroup so its levels and recomputed bounds no
                // longer include them.
                lods[lod].renderers = lods[lod].renderers.Where(x => x != rend).ToArray();
            }
            rend.gameObject.SetActive(false);
            rend.transform.localPosition = Vector3.zero;
            rend.transform.localScale = Vector3.one;
        }
        state.Combined = true;
        r.Combined = true;
        if (lg != null) { lg.SetLODs(lods); lg.RecalculateBounds(); }
        inst.Apply();
        return r;
    }
}
}
