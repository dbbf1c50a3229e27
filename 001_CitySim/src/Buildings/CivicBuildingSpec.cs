/*
 * Defines a fixed catalog of civic building specs, each giving a key, asset folder, id, tile kind,
 * footprint and anchor points in the instance frame. Specs can be looked up by key, by tile kind
 * and level, or from a delimited text list, and key and tile lookups fall back to the museum and
 * stadium trial catalogs when no built-in spec matches. LoadPackage loads a spec's asset package
 * and overrides its LOD transitions and material strengths. A separate component tracks the
 * forecourt objects, renderers and mesh added to one instance. Its Release method removes those
 * renderers from the instance's LODGroup and extras, then destroys the objects and the mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CitySim.Simulation.Cities;

namespace CitySim.Buildings
{
    /// <summary>
    /// One civic building — F3 (fire station), P2 (police station), H4 (hospital), J1 (prison),
    /// C4 (coal power station, footprint 4), S1 (school), U2 (college), or LB2 (library).
    /// Everything else (LOD chain, transitions, material) lives in <see cref="BuildingPackage"/>.
    /// </summary>
    public sealed class CivicSpec
    {
        public const string FolderRoot = "Buildings/";

        public string Key;                 // "f3" / "p2"
        public string Folder;              // Civic{Job}{Key}/output
        public string Id;                  // civic_fire_station_f3
        public string Label;               // "F3 fire station"
        public string DataKey;             // F3 "fire" | P2 "police"
        public string FilePrefix;          // "fire_station_f3" | "police_station_p2"
        public TileKind Kind;              // F3 FireStation | P2 PoliceStation | H4 Hospital | J1 Prison | C4 CoalPowerStation | S1 School | U2 College | LB2 Library
        /// <summary>
        /// Specs that do not set Footprint, such as F3 and P2, keep this default of 3.
        /// </summary>
        public int Footprint = 3;
        /// <summary>Tile level this spec is bound to; -1 = any level of its kind.</summary>
        public int KindLevel = -1;
        public Vector3 Door, Second, Props, Yard, Wall, WallClose; // tile m in the INSTANCE frame
        public Vector3 Sign;
        /// <summary>
        /// Stays 0 unless a spec sets it; only C4 does so here (9.42).
        /// </summary>
        public float GateSpanM;
        public float HeightM = 11.32f;
        /// <summary>
        /// None of the eight specs below override RefWidthM or RefTargetM, so they all use 77 and
        /// 2.
        /// </summary>
        public float RefWidthM = 77f;
        public float RefTargetM = 2f;

        public static readonly CivicSpec F3 = new CivicSpec
        {
            Key = "f3", Folder = "CivicFireStationF3/output", Id = "civic_fire_station_f3", Label = "F3 fire station",
            FilePrefix = "fire_station_f3", Kind = TileKind.FireStation, DataKey = "fire",
            Door = new Vector3(-12.2f, 0, 1.5f), Second = new Vector3(5.5f, 0, 2f), Props = new Vector3(18, 0, 2f),
            Yard = new Vector3(0, -12, 0.5f), Wall = new Vector3(-4f, 0, 3.5f), WallClose = new Vector3(-4f, 0, 2.4f), Sign = new Vector3(-12.2f, 0, 1.5f),
            HeightM = 11.32f,
        };
        public static readonly CivicSpec P2 = new CivicSpec
        {
            Key = "p2", Folder = "CivicPoliceStationP2/output", Id = "civic_police_station_p2", Label = "P2 police station",
            FilePrefix = "police_station_p2", Kind = TileKind.PoliceStation, DataKey = "police",
            Door = new Vector3(6f, -12f, 1.5f), Second = new Vector3(15.1f, -24f, 1f), Props = new Vector3(20.3f, 6f, 1f),
            Yard = new Vector3(-6f, -18, 0.5f), Wall = new Vector3(-12f, -12f, 3.5f), WallClose = new Vector3(-12f, -12f, 2.4f), Sign = new Vector3(6f, -13f, 4.6f),
            HeightM = 17.4f,
        };
        public static readonly CivicSpec H4 = new CivicSpec
        {
            Key = "h4", Folder = "CivicHospitalH4/output", Id = "hospital_h4", Label = "H4 hospital",
            FilePrefix = "hospital_h4", Kind = TileKind.Hospital, DataKey = "hospital", Footprint = 3,
            Door = new Vector3(-6f, -9f, 1.5f), Second = new Vector3(15f, -5f, 1.5f), Props = new Vector3(15f, -20f, 1f),
            Yard = new Vector3(0, -18, 0.5f), Wall = new Vector3(-12f, -9f, 3.5f), WallClose = new Vector3(-12f, -9f, 2.4f), Sign = new Vector3(-6f, -9f, 4f),
            HeightM = 27.4f,
        };
        public static readonly CivicSpec J1 = new CivicSpec
        {
            Key = "j1", Folder = "CivicPrisonJ1/output", Id = "prison_j1", Label = "J1 prison",
            FilePrefix = "prison_j1", Kind = TileKind.Prison, DataKey = "prison", Footprint = 4,
            Door = new Vector3(-6.575f, -19, 1.5f), Second = new Vector3(0f, -19.4f, 1.5f), Props = new Vector3(0f, 0f, 1f),
            Yard = new Vector3(0f, -26f, 0.5f), Wall = new Vector3(-20f, -19f, 3.5f), WallClose = new Vector3(-20f, -19f, 2.4f), Sign = new Vector3(-6.575f, -19f, 4f),
            HeightM = 12.53f,
        };
        /// <summary>
        /// C4 is bound to level 0, so ByKind(PowerPlant) skips it and returns null.
        /// ByTile(PowerPlant, 0) returns C4, while ByTile(PowerPlant, 1) falls through to the trial
        /// lookups.
        /// </summary>
        public static readonly CivicSpec C4 = new CivicSpec
        {
            Key = "c4", Folder = "CivicCoalPowerStationC4/output", Id = "coal_power_station_c4", Label = "C4 coal power station",
            FilePrefix = "coal_power_station_c4", Kind = TileKind.PowerPlant, DataKey = "coal", Footprint = 4,
            KindLevel = 0,
            Door = new Vector3(1f, -15f, 1.5f), Second = new Vector3(9f, -32f, 1.5f), Props = new Vector3(0, 10, 4f),
            Yard = new Vector3(0f, -24, 0.5f), Wall = new Vector3(-12f, -15, 3.5f), WallClose = new Vector3(-12f, -15, 2.4f), Sign = new Vector3(1f, -15, 4f),
            HeightM = 44f, GateSpanM = 9.42f,
        };
        public static readonly CivicSpec S1 = new CivicSpec
        {
            Key = "s1", Folder = "CivicSchoolS1/output", Id = "school_s1", Label = "S1 school",
            FilePrefix = "school_s1", Kind = TileKind.School, DataKey = "school", Footprint = 3,
            Door = new Vector3(0f, -11.2f, 1.5f), Second = new Vector3(18.7f, -24f, 1f), Props = new Vector3(14f, -18f, 1f),
            Yard = new Vector3(0f, -18, 0.5f), Wall = new Vector3(-12, -11.2f, 3.5f), WallClose = new Vector3(-12f, -11.2f, 2.4f), Sign = new Vector3(0f, -11.2f, 4f),
            HeightM = 11.61f,
        };
        /// <summary>
        /// The folder is chosen once, when the static fields are initialized, so changing
        /// CollegeTrial.On afterwards does not change U2's folder.
        /// </summary>
        public static readonly CivicSpec U2 = new CivicSpec
        {
            Key = "u2", Folder = CityPlay.CollegeTrial.On ? "CivicCollegeU2Split/output" : "CivicCollegeU2/output", Id = "college_u2", Label = "U2 college",
            FilePrefix = "college_u2", Kind = TileKind.College, DataKey = "college", Footprint = 4,
            Door = new Vector3(-6f, 3.22f, 1.5f), Second = new Vector3(24.5f, -32f, 1f), Props = new Vector3(14f, -22, 1f),
            Yard = new Vector3(0, -22, 0.5f), Wall = new Vector3(-20f, -11, 3.5f), WallClose = new Vector3(-20f, -11, 2.4f), Sign = new Vector3(-6f, 3.22f, 4f),
            HeightM = 17.02f,
        };
        public static readonly CivicSpec LB2 = new CivicSpec
        {
            Key = "lb2", Folder = "CivicLibraryLB2/output", Id = "library_lb2", Label = "LB2 library",
            FilePrefix = "library_lb2", Kind = TileKind.Library, DataKey = "library", Footprint = 2,
            Door = new Vector3(0f, -5.58f, 1.5f), Second = new Vector3(0f, 12.78f, 1f), Props = new Vector3(-7.9f, -14.15f, 0.8f),
            Yard = new Vector3(0f, -11, 0.5f), Wall = new Vector3(-8f, -5.125f, 3.5f), WallClose = new Vector3(-8f, -5.125f, 2.4f), Sign = new Vector3(0f, -7.66f, 3.34f),
            HeightM = 9.41f,
        };

        /// <summary>
        /// Lookups take the first match in this array, so the order decides which spec wins when
        /// two share a kind.
        /// </summary>
        public static readonly CivicSpec[] All = { F3, P2, H4, J1, C4, S1, U2, LB2 };

        /// <summary>
        /// The key is trimmed and lower-cased before comparison, so " F3 " matches F3, and null is
        /// treated as empty instead of throwing. The trial lookups receive the raw, unnormalized
        /// key.
        /// </summary>
        public static CivicSpec ByKey(string key) =>
            All.FirstOrDefault(c => c.Key == (key ?? "").Trim().ToLowerInvariant())
            ?? CityPlay.MuseumTrial.ByKey(key)
            ?? CityPlay.StadiumTrial.ByKey(key);
        /// <summary>First spec of a TileKind not bound to a level. Ignores trials. Null = not civic.</summary>
        public static CivicSpec ByKind(TileKind k) => All.FirstOrDefault(c => c.Kind == k && c.KindLevel < 0);

        /// <summary>Civic, else the museum/stadium trials.</summary>
        public static CivicSpec ByTile(TileKind k, int level) =>
            All.FirstOrDefault(c => c.Kind == k && (c.KindLevel < 0 || c.KindLevel == level)) ?? CityPlay.MuseumTrial.ByTile(k, level) ?? CityPlay.StadiumTrial.ByTile(k, level);

        /// <summary>Split a comma/plus/space-separated key list; each token is resolved by ByKey,
        /// unknown tokens and duplicates are skipped.</summary>
        public static List<CivicSpec> Parse(string text)
        {
            // Empty or null input yields an empty list, never null.
            var r = new List<CivicSpec>();
            if (string.IsNullOrEmpty(text)) return r;
            // Separators are not collapsed, so text such as "f3, p2" produces an empty token
            // between the comma and the space, and that token goes through ByKey like any other.
            foreach (var tok in text.Split(new[] { ',', '+', ' ' }))
            {
                var s = ByKey(tok);
                // CivicSpec does not override Equals, so Contains compares references: "F3, p2+f3"
                // yields [F3, P2], with the second f3 dropped.
                if (s != null && !r.Contains(s)) r.Add(s);
            }
            return r;
        }

        public BuildingPackage LoadPackage()
        {
            var p = BuildingPackage.Load(Folder, Id);
            // Cloning gives each package its own transitions array, so later edits to one package
            // do not alter the shared provisional array or other packages.
            p.LodTransitions = (float[])BuildingPackage.CivicProvisionalTransitions.Clone();
            p.Material.SetFloat("_EmissionStrength", 1.8f);
            p.Material.SetFloat("_NormalStrength", 0.45f);
            return p;
        }
    }

    /// <summary>
    /// Owns the extra (forecourt) LODs of one instanced building, so they can be detached and
    /// destroyed without touching the building's other LODs.
    /// </summary>
    [ExecuteAlways]
    public sealed class AdaptedForecourtOwner : MonoBehaviour
    {
        /// <summary>
        /// Objects and Renderers are filled by the code that builds the forecourt; Release empties
        /// both lists.
        /// </summary>
        public readonly List<GameObject> Objects = new List<GameObject>();
        public readonly List<MeshRenderer> Renderers = new List<MeshRenderer>();
        /// <summary>
        /// This mesh belongs to this component and is destroyed with DestroyImmediate by both
        /// Release and OnDestroy.
        /// </summary>
        public Mesh Mesh;

        public void Release(BuildingInstance inst)
        {
            // When no renderers are recorded, the LODGroup and the instance's extras are left
            // untouched.
            if (Renderers.Count > 0)
            {
                var group = inst != null ? inst.GetComponent<LODGroup>() : null;
                if (group != null)
                {
                    // GetLODs returns a copy of the LOD array, so the filtered arrays only take
                    // effect through SetLODs below.
                    var lods = group.GetLODs();
                    for (int i = 0; i < lods.Length; i++)
                    {
                        // Each LOD keeps only renderers that still exist and are not in this
                        // owner's list. As a result, null entries left by earlier destroyed
                        // objects are also dropped.
                        lods[i].renderers = lods[i].renderers.Where(r => r != null && !Renderers.Contains(r as MeshRenderer)).ToArray();
                    }
                    group.SetLODs(lods);
                    // Bounds are recomputed because the removed forecourt renderers may have
                    // widened them.
                    group.RecalculateBounds();
                }
                if (inst != null)
                {
                    foreach (var r in Renderers)
                    {
                        // Renderers are removed from the instance's extras only after the LODGroup
                        // has stopped referencing them.
                        inst.RemoveExtra(r);
                    }
                }
            }
            // The lists are cleared even when inst is null, so a second Release call finds nothing
            // left to remove or destroy.
            Renderers.Clear();
            foreach (var o in Objects)
            {
                if (o != null)
                {
                    // [ExecuteAlways] lets this run in edit mode, where Unity does not allow
                    // Destroy, so DestroyImmediate is used there. In play mode, destruction is
                    // deferred to the end of the frame.
                    if (Application.isPlaying) Destroy(o); else DestroyImmediate(o);
                }
            }
            Objects.Clear();
            if (Mesh != null) DestroyImmediate(Mesh);
            // Setting Mesh to null means OnDestroy will not destroy the same mesh a second time
            // after Release.
            Mesh = null;
        }

        void OnDestroy()
        {
            // Frees the owned mesh if the component is destroyed while Mesh is still set. The
            // objects and LOD entries are not touched here.
            if (Mesh != null) DestroyImmediate(Mesh);
            Mesh = null;
        }
    }
}
