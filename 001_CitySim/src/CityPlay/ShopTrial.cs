using System;
using System.Collections.Generic;
using CitySim.Buildings;
using CitySim.Simulation.Cities;
using UnityEngine;

namespace CitySim.CityPlay {
    /// <summary>The C1 shop switch: Packaging's three tier-specific shop packages at medium commercial.</summary>
    public static class ShopTrial {
        static bool _read;
        static bool _on;

        /// <summary>-shoptrial 1: medium commercial buildings draw as their tier's shop package (low,
        /// medium, high) instead of the stacks.</summary>
        public static bool On {
            // The flag is read once. The last -shoptrial wins, and a trailing flag with no value
            // is ignored.
            get { if(!_read) { _read = true; string[] a = Environment.GetCommandLineArgs();
                    for(int i = 0; i + 1 < a.Length; i++) if(a[i] == "-shoptrial") { string v = a[i + 1].ToLowerInvariant();
                        _on = (v == "1" || v == "on" || v == "true"); } } return _on; }
        }

        /// <summary>A commercial anchor at level 1, not under construction, in a medium zone: the tiles
        /// that draw as a shop.</summary>
        public static bool IsShop(CityMap m, int i) {
            // The i is the flat tile index, y * Size + x.
            return m.Kind[i] == TileKind.Developed && m.IsAnchor(i) && m.Level[i] == 1
                && m.State[i] != BuildingState.Construction && Zones.ClassOf(m.Zone[i]) == ZoneClass.Commercial;
        }

        /// <summary>0/1/2 forces every shop onto the low/medium/high tier, -1 keeps each shop's own tier.</summary>
        public static int ForceTier = -1;

        /// <summary>
        /// Folders, Ids and Names share one order, tier 0 to 2. Init loads Folders[i] with Ids[i].
        /// </summary>
        public static readonly string[] Folders = {
            "CommercialL1Shops/output/low",
            "CommercialL1Shops/output/medium",
            "CommercialL1Shops/output/high",
        };
        public static readonly string[] Ids = {
            "commercial_local_shop_c1",
            "commercial_brick_bakery_c1",
            "commercial_stone_boutique_c1",
        };
        /// <summary>The three tiers' display names, low to high.</summary>
        public static readonly string[] Names = { "local shop (low)", "brick bakery (medium)", "stone boutique (high)" };
    }

    /// <summary>Tags a shop root object with its city tile, so rays that find it can name the tile.</summary>
    public sealed class CityShopTag : MonoBehaviour { public int X; public int Y; }

    /// <summary>The commercial shop as Packaging standalones, one spawned package per shop tile, each on
    /// its tier's package, lit by power and faded by abandonment. The bundle's ground plate is not spawned.</summary>
    public sealed class CityShopTrial : MonoBehaviour {
        public bool Active;

        /// <summary>
        /// There is one package per tier. Every lookup clamps the tier to 0..2.
        /// </summary>
        readonly BuildingPackage[] _pkg = new BuildingPackage[3];
        int _perTier = 3, _tiers = 3;
        CityGame _g;
        CityMap _m;
        ulong _citySeed;
        /// <summary>
        /// Bumping _epoch makes every shop's cached ground fit stale.
        /// </summary>
        int _epoch;

        /// <summary>The shop's lift above the fitted ground, in tiles.</summary>
        public const float ClearanceTiles = 0.01875f;

        /// <summary>The loaded package for a tier, clamped to the three there are.</summary>
        public BuildingPackage Package(int tier) { return _pkg[Mathf.Clamp(tier, 0, 2)]; }

        public void Init(CityGame g) {
            _g = g;
            // Rebind runs before the loads, so the map and chunk table are set even when a package
            // fails.
            Rebind();
            Active = false;
            try {
                for(int i = 0; i < 3; i++) {
                    BuildingPackage p = BuildingPackage.Load(ShopTrial.Folders[i], ShopTrial.Ids[i]);
                    // The array is cloned so the package does not share, or alter, the common
                    // transitions array.
                    p.LodTransitions = (float[])BuildingPackage.HouseProvisionalTransitions.Clone();
                    p.GroundClearanceMetres = 0.3f;
                    p.Material.SetFloat("_EmissionStrength", 2.1f);
                    p.Material.SetFloat("_NormalStrength", 0.45f);
                    _pkg[i] = p;
                }
                // Active is set only once all three packages have loaded. While it is false,
                // PickTile finds nothing.
                Active = true;
            } catch(Exception e) { Debug.LogError("The shop trial package could not be loaded, the placeholder blocks draw instead: " + e.Message); }
            // The component is registered even when loading failed.
            g.Shops = this;
        }

        /// <summary>Re-reads the map and the shop catalogue line. Called when a new city loads after Init:
        /// every instance was authored over the old map and sits a world away, so they are set down again
        /// over the chunks as the view rebuilds them.</summary>
        public void Rebind() {
            _m = _g.Sim.Map;
            _citySeed = _g.Sim.Seed;
            int[] cat = _g.Data.IntArray("zoning.catalogue.commercial");
            // The catalogue's second entry is the per-tier count, at least 1. The default is 3
            // when the entry is absent or too short.
            _perTier = cat != null && cat.Length > 1 ? Mathf.Max(1, cat[1]) : 3;
            // There is always at least one tier.
            _tiers = Mathf.Max(1, _g.Data.Int("zoning.catalogue.wealth_classes"));
            // Destroying a chunk root destroys the shops parented under it.
            foreach(ChunkSet old in _chunks.Values)
                if(old.Root != null) Destroy(old.Root);
            _chunks.Clear();
            _epoch++;
        }

        /// <summary>The terrain under the city moved (the zone tool): every cached fit is stale, the shops
        /// are re-measured and set down again as their tiles come round this pass.</summary>
        public void TerrainChanged() { _epoch++; }

        public void Begin(int chunk) {
            ChunkSet s;
            if(!_chunks.TryGetValue(chunk, out s)) {
                s = new ChunkSet();
                s.Root = new GameObject("Shops " + chunk);
                s.Root.transform.SetParent(transform, false);
                _chunks[chunk] = s;
            }
            // Seen is reset each pass. End removes every shop that Add did not mark since this
            // Begin.
            s.Seen.Clear();
        }

        /// <summary>Returns the instance's floor level: the fitted terrain plus ClearanceTiles.</summary>
        public float Add(int chunk, int x, int y) {
            // Begin must have run for this chunk, or the lookup throws.
            ChunkSet s = _chunks[chunk];
            // Row-major: Size 64, x 3, y 2 gives 131.
            int i = y * _m.Size + x;
            s.Seen.Add(i);
            HouseModels.Spec spec = HouseModels.SpecFor(_m, _citySeed, x, y, _perTier, _tiers);
            if(ShopTrial.ForceTier >= 0) spec.Tier = ShopTrial.ForceTier;
            Shop s2;
            bool made = !s.Map.TryGetValue(i, out s2);
            // Instances are per tier and take their yaw at spawn, so a change in either replaces
            // the instance.
            if(!made && (s2.Tier != spec.Tier || s2.Yaw != spec.YawSteps)) { Kill(s2); s.Map.Remove(i); made = true; }
            if(made) { s2 = new Shop(); s2.I = i; s2.X = x; s2.Y = y; s.Map[i] = s2; }
            s2.Tier = spec.Tier;
            s2.Yaw = spec.YawSteps;
            s2.Seed = spec.Seed;
            // The ground is refitted when the epoch has moved or there is no instance.
            if(s2.FitEpoch != _epoch || s2.Inst == null) {
                // The tile's centre, with the ground fitted under the shop's footprint.
                float cx = _g.X0 + x + 0.5f, cz = _g.Z1 - y - 0.5f;
                FootprintFit.Fit fit = FootprintFit.Measure(_g.Field, cx, cz,
                    1f, Vector2.up, 13, 0f, true);
                s2.Pos = new Vector3(cx, fit.Mean, cz);
                s2.FloorY = s2.Pos.y + ClearanceTiles;
                s2.FitEpoch = _epoch;
                if(s2.Inst != null) {
                    s2.Inst.transform.position = s2.Pos + new Vector3(0f, ClearanceTiles, 0f);
                    // This puts the moved collider where the next pick ray will find it.
                    Physics.SyncTransforms();
                }
            }
            if(s2.Inst == null) {
                s2.Inst = _pkg[Mathf.Clamp(s2.Tier, 0, 2)].Spawn(s.Root.transform, s2.Pos, s2.Yaw, "Shop " + x + "," + y, null,
                    false);       // no ground plate: see the class comment
                CityShopTag tag = s2.Inst.gameObject.AddComponent<CityShopTag>();
                tag.X = x; tag.Y = y;
                Physics.SyncTransforms();   // the tag's collider must exist before the click's ray reads the tag
            }
            // Power lights the shop at 1, and abandonment fades it at 1.
            s2.Inst.Set(_m.IsPowered(i) ? 1f : 0f, _m.State[i] == BuildingState.Abandoned ? 1f : 0f, s2.Seed);
            return s2.FloorY;
        }

        public void End(int chunk, bool visible) {
            ChunkSet s = _chunks[chunk];
            s.Root.SetActive(visible);
            // Pruning runs only for visible chunks. A hidden chunk keeps its shops as they were.
            if(!visible) return;
            List<int> gone = null;
            foreach(KeyValuePair<int, Shop> kv in s.Map)
                if(!s.Seen.Contains(kv.Key)) { if(gone == null) gone = new List<int>(); gone.Add(kv.Key); }
            if(gone != null) foreach(int i in gone) { Kill(s.Map[i]); s.Map.Remove(i); }
        }

        sealed class Shop {
            public int I, X, Y;
            public int Tier, Yaw;
            public float Seed, FloorY;
            public Vector3 Pos;
            /// <summary>
            /// -1 never equals _epoch, which only counts up from 0, so the first Add always
            /// measures.
            /// </summary>
            public int FitEpoch = -1;
            public BuildingInstance Inst;
        }
        sealed class ChunkSet {
            public GameObject Root;
            public readonly Dictionary<int, Shop> Map = new Dictionary<int, Shop>();
            public readonly HashSet<int> Seen = new HashSet<int>();
        }
        static void Kill(Shop s) {
            if(s.Inst != null) { Destroy(s.Inst.gameObject); s.Inst = null; }
        }

        readonly Dictionary<int, ChunkSet> _chunks = new Dictionary<int, ChunkSet>();

        /// <summary>The standing instance on a tile, for the city screen's readout. Only valid for the
        /// chunks built this pass.</summary>
        public BuildingInstance InstanceAt(int x, int y) {
            // The tile's chunk is not known here, so every chunk is searched.
            int i = y * _m.Size + x;
            foreach(ChunkSet s in _chunks.Values) {
                Shop sh;
                if(s.Map.TryGetValue(i, out sh) && sh.Inst != null) return sh.Inst;
            }
            return null;
        }

        /// <summary>The standing instances, each keyed by its tile with its tier. Empty when nothing
        /// has been spawned.</summary>
        public List<KeyValuePair<UnityEngine.Vector2Int, KeyValuePair<int, BuildingInstance>>> Standing() {
            List<KeyValuePair<UnityEngine.Vector2Int, KeyValuePair<int, BuildingInstance>>> o =
                new List<KeyValuePair<UnityEngine.Vector2Int, KeyValuePair<int, BuildingInstance>>>();
            foreach(ChunkSet s in _chunks.Values)
                foreach(Shop sh in s.Map.Values)
                    if(sh.Inst != null) o.Add(new KeyValuePair<UnityEngine.Vector2Int, KeyValuePair<int, BuildingInstance>>(
                        new UnityEngine.Vector2Int(sh.X, sh.Y), new KeyValuePair<int, BuildingInstance>(sh.Tier, sh.Inst)));
            return o;
        }

        /// <summary>Resolve a ray against the shop colliders: true with the tile it named. The caller compares
        /// the distance against the rest of the city's tile test and the moving frame's own collider.</summary>
        public bool PickTile(Ray ray, out int x, out int y, out float distance) {
            x = y = -1; distance = float.MaxValue;
            if(!Active) return false;
            RaycastHit h;
            // Only the nearest hit is tested. If it is not a shop, the result is false even when a
            // shop lies behind it.
            if(!Physics.Raycast(ray, out h, 20000f)) return false;
            CityShopTag tag = h.collider.GetComponentInParent<CityShopTag>();
            if(tag == null) return false;
            x = tag.X; y = tag.Y; distance = h.distance;
            return true;
        }
    }
}
