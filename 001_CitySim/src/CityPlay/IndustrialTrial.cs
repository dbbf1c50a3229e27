/*
 * Shows special level-1 industrial workshops on a playable city map and checks their parameter
 * file before anything is shown. IndustrialTrial holds the switch, the three tier packages' paths
 * and ids, the workshop tile test and CheckParameters, which hashes and inspects the parameter
 * JSON. CityIndustrialTrial loads one building package per tier in Init. It then keeps one spawned
 * instance per anchor tile, grouped by chunk. Callers must run Begin(chunk), then Add for each
 * workshop tile in that chunk, then End(chunk), which removes workshops not added in that pass. An
 * epoch counter, raised by Rebind and TerrainChanged, makes each workshop re-measure the ground on
 * its next Add.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using CitySim.Buildings;
using static CitySim.Buildings.AtlasRoles;
using static CitySim.Buildings.PaneList;
using CitySim.Simulation.Cities;
using Mini = CitySim.Buildings.MiniJson;

namespace CitySim.CityPlay
{
    /// <summary>
    /// Industrial special L1 workshops: a separate L1 with its own packages,
    /// not the house building with housing stripped off.
    /// </summary>
    public static class IndustrialTrial
    {
        static bool _read, _on;

        /// <summary>Started by -industrialtrial on.</summary>
        public static bool On
        {
            get
            {
                if (!_read)
                {
                    _read = true;
                    var a = System.Environment.GetCommandLineArgs();
                    for (int i = 0; i + 1 < a.Length; i++)
                        if (a[i] == "-industrialtrial")
                        {
                            string v = a[i + 1].ToLowerInvariant();
                            _on = v == "1" || v == "on" || v == "true";
                        }
                }
                return _on;
            }
        }

        public const string Root = "IndustrialL1Workshops";

        /// <summary>SHA-256 of the approved abandoned-parameters.json.</summary>
        public const string ParametersSha256 =
            "d2d4b0690625041fdce7073d179cfd4e17a9e07dfd75f911f5abbd2319150ae4";

        public static readonly string[] Folders = { Root + "/output/low", Root + "/output/medium", Root + "/output/high" };
        public static readonly string[] Ids = { "industrial_corrugated_workshop_i1", "industrial_brick_workshop_i1", "industrial_precision_workshop_i1" };
        public static readonly string[] Names = { "corrugated workshop (low)", "brick workshop (medium)", "precision workshop (high)" };

        /// <summary>
        /// Unlike the L2–L4 tests, this one neither checks a switch nor checks the footprint, and
        /// it accepts any non-abandoned level-1 industrial anchor.
        /// </summary>
        public static bool IsWorkshop(CityMap m, int i)
        {
            return m.Kind[i] == TileKind.Developed && m.IsAnchor(i) && m.Level[i] == 1
                && m.State[i] != BuildingState.Abandoned
                && Zones.ClassOf(m.Zone[i]) == ZoneClass.Industrial;
        }

        /// <summary>Pins the tier whatever the catalogue rolls. Default -1, the rolled tier unchanged.</summary>
        public static int ForceTier = -1;

        /// <summary>The abandoned-parameters.json at the package root, and every field in it, must be there.</summary>
        public static List<string> CheckParameters(out List<string> unconsumedKeys, out string sha256)
        {
            // Returns a list of problem messages, where an empty list means the file passed.
            // sha256 stays empty when the asset cannot be found.
            var missing = new List<string>();
            unconsumedKeys = new List<string>();
            sha256 = "";
            var asset = Resources.Load<TextAsset>("Buildings/IndustrialL1Workshops/abandoned-parameters");
            if (asset == null)
            {
                missing.Add("abandoned-parameters.json is missing at the package root (Buildings/IndustrialL1Workshops/): the workshop derelict look has no parameters and the house defaults are NOT used");
                return missing;
            }
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(asset.bytes);
                var hex = new System.Text.StringBuilder();
                // Formats each byte as two lowercase hex digits, giving a 64-character string. The
                // comparison below is case-sensitive, so this format must match the constant.
                foreach (byte b in h) hex.Append(b.ToString("x2"));
                sha256 = hex.ToString();
            }
            // A hash mismatch is recorded but does not stop the checks, so the field checks below
            // still run on the differing file.
            if (sha256 != ParametersSha256)
                missing.Add("abandoned-parameters.json differs from Robin's approved file (SHA-256 " + sha256 + ", approved " + ParametersSha256 + ")");
            Dictionary<string, object> o = null;
            // A parse failure is turned into a message instead of an exception. The null o that
            // results then ends the check early.
            try { o = Mini.Obj(Mini.Parse(asset.text)); } catch (System.Exception e) { missing.Add("abandoned-parameters.json cannot be read: " + e.Message); }
            if (o == null) return missing;
            var used = new HashSet<string>();
            // GetFields() lists the public fields of both parameter types. Each field name must
            // appear as a top-level JSON key.
            foreach (var f in typeof(DerelictParameters).GetFields())
            {
                used.Add(f.Name);
                if (!o.ContainsKey(f.Name)) missing.Add("abandoned-parameters.json has no \"" + f.Name + "\": the loader would use the house default for it");
            }
            foreach (var f in typeof(GroundParameters).GetFields())
            {
                used.Add(f.Name);
                if (!o.ContainsKey(f.Name)) missing.Add("abandoned-parameters.json has no \"" + f.Name + "\": the ground route would be missing it (no default)");
            }
            // Keys that match no field of either type are reported separately through
            // unconsumedKeys, not as problems.
            foreach (string k in o.Keys) if (!used.Contains(k)) unconsumedKeys.Add(k);
            return missing;
        }
    }

    /// <summary>
    /// Carries the tile coordinates of a spawned workshop, so a raycast hit on any of its child
    /// colliders can be mapped back to a tile.
    /// </summary>
    public sealed class CityIndustrialTag : MonoBehaviour { public int X, Y; }

    /// <summary>
    /// Playable city, the industrial trial: the three special industrial L1 workshops,
    /// one per anchor tile, kept per chunk.
    /// </summary>
    public sealed class CityIndustrialTrial : MonoBehaviour
    {
        public bool Active;
        public string Failure;

        CityGame _g;
        CityMap _m;
        ulong _citySeed;
        /// <summary>
        /// Raised by Rebind and TerrainChanged. A workshop whose FitEpoch differs re-measures the
        /// ground in its next Add.
        /// </summary>
        int _epoch;

        sealed class Workshop
        {
            public int I, X, Y, Tier, Yaw;
            public float Seed, FloorY;
            public Vector3 Pos;
            public BuildingInstance Inst;
            /// <summary>
            /// -1 never equals _epoch, which starts at 0 and only rises, so a new workshop is
            /// always fitted on its first Add.
            /// </summary>
            public int FitEpoch = -1;
        }
        sealed class ChunkSet
        {
            public GameObject Root;
            public readonly Dictionary<int, Workshop> Map = new Dictionary<int, Workshop>();
            /// <summary>
            /// Tile indices added since the last Begin. End destroys entries in Map that are not in
            /// this set.
            /// </summary>
            public readonly HashSet<int> Seen = new HashSet<int>();
        }
        readonly BuildingPackage[] _pkg = new BuildingPackage[3];
        readonly Dictionary<int, ChunkSet> _chunks = new Dictionary<int, ChunkSet>();
        int _perTier = 2, _tiers = 3;

        /// <summary>Lift of the floor above the fitted ground, in tiles.</summary>
        public const float ClearanceTiles = 0.01875f;

        /// <summary>
        /// Out-of-range tiers are clamped, so tier 5 gives the high package and -1 gives the low
        /// one.
        /// </summary>
        public BuildingPackage Package(int tier) { return _pkg[Mathf.Clamp(tier, 0, 2)]; }

        public void Init(CityGame g)
        {
            _g = g;
            // Runs before loading, so the map and seed are bound even when loading fails and
            // Active stays false.
            Rebind();
            Active = false;
            Failure = null;
            try
            {
                var missing = IndustrialTrial.CheckParameters(out _, out _);
                if (missing.Count > 0) throw new System.Exception(string.Join("; ", missing.ToArray()));
                for (int i = 0; i < 3; i++)
                {
                    var p = BuildingPackage.Load(IndustrialTrial.Folders[i], IndustrialTrial.Ids[i]);
                    // The shared transitions array is cloned so that later changes to one package
                    // do not alter the others or the house default.
                    p.LodTransitions = (float[])BuildingPackage.HouseProvisionalTransitions.Clone();
                    p.GroundClearanceMetres = 0.30f;
                    p.Material.SetFloat("_EmissionStrength", 2.1f);
                    p.Material.SetFloat("_NormalStrength", 0.45f);
                    _pkg[i] = p;
                }
                Active = true;
            }
            catch (System.Exception e)
            {
                Failure = e.Message;   // the placeholder blocks draw instead
                Debug.LogError("The industrial trial package could not be loaded, the placeholder blocks draw instead: " + e.Message);
            }
            // Registered with the game even on failure, so callers can read Active and Failure.
            g.Workshops = this;
        }
        public void Rebind()
        {
            _m = _g.Sim.Map;
            _citySeed = _g.Sim.Seed;
            var cat = _g.Data.IntArray("zoning.catalogue.industrial");
            // The second element of the industrial catalogue is the designs-per-tier count, kept
            // at least 1. It is 2 when the array is absent or has fewer than two entries.
            _perTier = cat != null && cat.Length > 1 ? Mathf.Max(1, cat[1]) : 2;
            _tiers = Mathf.Max(1, _g.Data.Int("zoning.catalogue.wealth_classes"));
            // Destroys every chunk root and forgets all workshops. The next Begin/Add pass then
            // rebuilds them from scratch.
            foreach (var cs in _chunks) if (cs.Value.Root != null) Destroy(cs.Value.Root);
            _chunks.Clear();
            _epoch++;
        }
        public void TerrainChanged() { _epoch++; }

        public void Begin(int chunk)
        {
            ChunkSet cs;
            if (!_chunks.TryGetValue(chunk, out cs)) { cs = new ChunkSet { Root = new GameObject("Workshops " + chunk) }; cs.Root.transform.SetParent(transform, false); _chunks[chunk] = cs; }
            cs.Seen.Clear();
        }

        public float Add(int chunk, int x, int y)
        {
            // Throws if Begin was not called for this chunk first, because the indexer does not
            // create entries.
            var cs = _chunks[chunk];
            // Row-major tile index, e.g. on a map of Size 64, x = 3 and y = 2 give 2 × 64 + 3 =
            // 131.
            int i = y * _m.Size + x;
            cs.Seen.Add(i);
            var spec = HouseModels.SpecFor(_m, _citySeed, x, y, _perTier, _tiers);
            if (IndustrialTrial.ForceTier >= 0) spec.Tier = IndustrialTrial.ForceTier;
            Workshop w;
            bool fresh = !cs.Map.TryGetValue(i, out w);
            // A changed tier or yaw cannot be applied in place, so the old instance is destroyed
            // and a new workshop is made at this tile.
            if (!fresh && (w.Tier != spec.Tier || w.Yaw != spec.YawSteps))
            {
                Kill(w); cs.Map.Remove(i); fresh = true;
            }
            if (fresh) { w = new Workshop { I = i, X = x, Y = y }; cs.Map[i] = w; }
            w.Tier = spec.Tier; w.Yaw = spec.YawSteps; w.Seed = spec.Seed;

            if (w.FitEpoch != _epoch || w.Inst == null)
            {
                // Adding 0.5 centres the point on the tile. Tile y grows toward smaller world z,
                // starting from Z1.
                float wx = _g.X0 + x + 0.5f, wz = _g.Z1 - y - 0.5f;
                var fit = FootprintFit.Measure(_g.Field, wx, wz, 1f, Vector2.up, 13, 0f, true);
                w.Pos = new Vector3(wx, fit.Mean, wz);
                w.FloorY = fit.Mean + ClearanceTiles;
                w.FitEpoch = _epoch;
                if (w.Inst != null)
                {
                    w.Inst.transform.position = w.Pos + new Vector3(0f, ClearanceTiles, 0f);
                    // Syncs the physics transforms so PickTile raycasts hit the moved collider in
                    // the same frame, not after the next physics step.
                    Physics.SyncTransforms();
                }
            }
            if (w.Inst == null)
            {
                w.Inst = _pkg[Mathf.Clamp(w.Tier, 0, 2)].Spawn(cs.Root.transform, w.Pos, w.Yaw, "Workshop " + x + "," + y);
                var tag = w.Inst.gameObject.AddComponent<CityIndustrialTag>();
                tag.X = x; tag.Y = y;
                Physics.SyncTransforms();
            }
            // Lights and derelict look are both 0 or 1 flags. A tile whose state becomes Abandoned
            // keeps its instance and switches to the derelict look.
            w.Inst.Set(_m.IsPowered(i) ? 1f : 0f, _m.State[i] == BuildingState.Abandoned ? 1f : 0f, w.Seed);
            return w.FloorY;
        }

        public void End(int chunk, bool visible)
        {
            var cs = _chunks[chunk];
            // A hidden chunk returns before pruning, so workshops not added in a pass stay in Map
            // until the chunk is visible again.
            cs.Root.SetActive(visible);
            if (!visible) return;
            List<int> gone = null;
            // Removals are gathered first because the dictionary cannot be changed while it is
            // being enumerated.
            foreach (var k in cs.Map) if (!cs.Seen.Contains(k.Key)) { (gone = gone ?? new List<int>()).Add(k.Key); }
            if (gone != null) foreach (int i in gone) { Kill(cs.Map[i]); cs.Map.Remove(i); }
        }
        static void Kill(Workshop s)
        {
            if (s.Inst != null) { Destroy(s.Inst.gameObject); s.Inst = null; }
        }

        public BuildingInstance InstanceAt(int x, int y)
        {
            // Scans every chunk, since a tile index alone does not say which chunk holds it.
            foreach (var cs in _chunks.Values)
            {
                Workshop w;
                if (cs.Map.TryGetValue(y * _m.Size + x, out w) && w.Inst != null) return w.Inst;
            }
            return null;
        }

        public bool PickTile(Ray ray, out int x, out int y, out float distance)
        {
            x = y = -1; distance = float.MaxValue;
            if (!Active) return false;
            RaycastHit hit;
            // Only the nearest hit is tested, so a closer collider that is not a workshop makes
            // the pick fail even if a workshop lies behind it.
            if (!Physics.Raycast(ray, out hit, 20000f)) return false;
            var tag = hit.collider.GetComponentInParent<CityIndustrialTag>();
            if (tag == null) return false;
            x = tag.X; y = tag.Y; distance = hit.distance; return true;
        }
    }
}
