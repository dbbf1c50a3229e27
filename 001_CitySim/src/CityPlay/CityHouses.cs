/*
 * Keeps one record per residential tile, grouped by chunk, and turns those records into
 * per-instance matrices and state vectors for instanced drawing, plus collider objects built later
 * for picking. A caller refreshes a chunk with Begin, then Add for each tile, then End, which
 * drops tiles not added since Begin and recomputes the chunk bounds. Add measures the ground fit
 * only when the terrain epoch has moved, queues the house for a collider, and starts a timed fade
 * when its abandoned target changes. Update then builds queued colliders under a small time budget
 * and advances the fades. Init or Rebind must run before Add, because the map and seed come from
 * Rebind.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using CitySim.Buildings;
using CitySim.Simulation.Cities;

namespace CitySim.CityPlay
{
    /// <summary>
    /// Houses on the city's residential tiles. Every house draws by instancing per tier and LOD;
    /// one root per chunk holds the collider proxies used for picking. Placement is a function of
    /// (seed, x, y) and the fitted footprint; a terrain change re-measures the fit.
    /// </summary>
    public sealed partial class CityHouses : MonoBehaviour
    {
        /// <summary>
        /// Shader property ids are looked up once; StateId names the per-instance state array that
        /// each Submit uploads.
        /// </summary>
        static readonly int StateId = Shader.PropertyToID("_State");
        static readonly int FrontStatesId = Shader.PropertyToID("_FrontageState");

        /// <summary>
        /// Set true only when Init loads all three packages; while false, Update, SpawnPreview and
        /// PickTile do nothing.
        /// </summary>
        public bool Active;
        /// <summary>Kill switch checked by Init.</summary>
        public static bool Disabled;
        /// <summary>Load the accepted house packages instead of the frontage packages.</summary>
        public static bool UseAccepted;

        /// <summary>
        /// Mirrors the size of _pending: each enqueue in Add raises it, each dequeue in Update or
        /// Flush lowers it, and Rebind resets it to 0 along with the queue.
        /// </summary>
        public int PendingCount;
        /// <summary>
        /// Raised once for every Submit that draws a non-empty bucket.
        /// </summary>
        public int DrawCalls;

        // When set, every house takes this tier.
        public static int ProofForceTier = -1;

        public readonly int[] Census = new int[4];
        /// <summary>
        /// Returns a copy, so callers cannot change the counts held in Census.
        /// </summary>
        public int[] LodCensus() { return (int[])Census.Clone(); }
        public int ForceLod = -1;

        // Placement rule, read from the city data in Rebind; these defaults hold until then.
        int _perTier = 4, _tiers = 3;

        CityGame _g;
        CityMap _m;
        /// <summary>
        /// Fed with the tile coordinates into SpecFor and WindowMask, so the same seed and tile
        /// always give the same tier, yaw and windows.
        /// </summary>
        ulong _citySeed;
        /// <summary>
        /// Raised by Rebind and TerrainChanged; a house whose FitEpoch differs from it re-measures
        /// its footprint on its next Add.
        /// </summary>
        int _epoch;
        /// <summary>
        /// Set whenever a collider is created or moved; PickTile syncs physics transforms before
        /// raycasting, then clears it.
        /// </summary>
        bool _physicsDirty;

        /// <summary>
        /// One package per tier index 0..2; every lookup clamps the tier into this range first.
        /// </summary>
        readonly BuildingPackage[] _pkg = new BuildingPackage[3];
        readonly int[] _used = new int[3];    // window groups the package uses, as a bit mask

        sealed class House
        {
            public int I, X, Y, Tier, Yaw, Mask;
            /// <summary>
            /// Abandoned is the shown value, moving toward Target (0 or 1). FloorY is the fitted
            /// mean height plus the clearance.
            /// </summary>
            public float Seed, FloorY, Target, Abandoned;
            public Vector3 Pos;
            public Quaternion Rot;
            public Matrix4x4 M;
            /// <summary>
            /// Packs (Powered, Abandoned, Seed, Mask) for the shader; a mask of at most 0xffff
            /// (65535) fits exactly in a float.
            /// </summary>
            public Vector4 State;
            /// <summary>
            /// Queued stops a house from entering _pending twice. Gone marks a house that End
            /// removed, so a stale queue entry builds no collider.
            /// </summary>
            public bool Queued, Gone;
            public GameObject Collider;
            public ChunkSet Set;
            /// <summary>1 when the tile is powered, 0 when not.</summary>
            public float Powered = 1;
            /// <summary>Terrain epoch the footprint was measured under; -1 forces a re-measure.</summary>
            public int FitEpoch = -1;
            /// <summary>Frontage slot of the house; -1 for none.</summary>
            public int FrontSlot = -1;
        }

        sealed class ChunkSet
        {
            public GameObject Root;
            public readonly Dictionary<int, House> Map = new Dictionary<int, House>();
            /// <summary>
            /// Tile ids passed to Add since the last Begin; End removes every map entry that is
            /// missing from this set.
            /// </summary>
            public readonly HashSet<int> Seen = new HashSet<int>();
            public Bounds Bounds;
            public bool Visible = true;
            public MeshRenderer FrontRenderer;
            public int FrontCount;
            public bool FrontDirty;
            public Vector4[] FrontStates;
            public MaterialPropertyBlock FrontBlock;
        }
        readonly Dictionary<int, ChunkSet> _chunks = new Dictionary<int, ChunkSet>();

        // Frontage material, cloned from the medium tier's material when its package is split.
        public Material FrontMaterial { get; private set; }
        /// <summary>
        /// Counts houses, across all chunks, that have a frontage slot assigned.
        /// </summary>
        public int SlopedHouses
        {
            get
            {
                int n = 0;
                foreach (var z in _chunks.Values)
                    foreach (var h in z.Map.Values) if (h.FrontSlot >= 0) n++;
                return n;
            }
        }

        readonly Queue<House> _pending = new Queue<House>();

        // Houses whose abandoned fraction is moving toward its target.
        readonly List<House> _animating = new List<House>();
        /// <summary>
        /// A full 0 to 1 change takes 2.5 s of unscaled time; at 60 fps each frame moves the value
        /// about 0.0067.
        /// </summary>
        const float AbandonSeconds = 2.5f;

        // Lift of the body above the fitted ground.
        const float ClearanceTiles = 0.01875f;
        /// <summary>
        /// Size of each of the 18 bucket arrays allocated in Init.
        /// </summary>
        const int Batch = 1023;    // matrices per instanced draw

        public void Init(CityGame g)
        {
            _g = g;
            // Rebind runs before the Disabled check, so the map and seed are bound even when
            // houses are switched off; that early return also skips setting g.Houses.
            Rebind();
            if (Disabled) { Active = false; return; }
            try
            {
                for (int t = 0; t < 3; t++)
                {
                    var p = BuildingPackage.Load(
                        UseAccepted ? ResidentialProofScene.HouseFolders[t] : ResidentialProofScene.HouseFrontageFolders[t],
                        ResidentialProofScene.HouseIds[t]);
                    // Cloned so each package owns its own transition array instead of sharing the
                    // static one.
                    p.LodTransitions = (float[])BuildingPackage.HouseProvisionalTransitions.Clone();
                    p.GroundClearanceMetres = 0.3f;
                    p.Material.SetFloat("_EmissionStrength", 2.1f);
                    p.Material.SetFloat("_NormalStrength", 0.45f);
                    _pkg[t] = p;

                    int used = 0;
                    if (p.Openings != null)
                        foreach (int slot in p.Openings.Group) used |= 1 << Mathf.Clamp(slot, 0, 15);
                    // A package with no openings, or no groups, falls back to 0xffff, which
                    // enables all sixteen groups.
                    _used[t] = used != 0 ? used : 0xffff;
                }
                // 18 buckets are 2 body kinds × 3 tiers × 3 LODs, the same layout that Submit
                // indexes.
                for (int k = 0; k < 18; k++)
                { _mats[k] = new Matrix4x4[Batch]; _states[k] = new Vector4[Batch]; }
                // The frontage material exists only when the medium package is split; otherwise
                // FrontMaterial stays null.
                if (_pkg[1].IsSplit)
                {
                    FrontMaterial = new Material(_pkg[1].Material) { name = "L1 frontage" };
                    FrontMaterial.EnableKeyword("_FRONTAGE");
                    FrontMaterial.SetFloat("_PaneCount", 0);
                }
                Active = true;
            }
            catch (System.Exception e)
            {
                // Any failure while loading leaves Active false, yet g.Houses is still set below,
                // so callers can reach this object.
                Active = false;
                Debug.LogError("L1 houses could not be loaded, the placeholder blocks draw instead: " + e);
            }
            g.Houses = this;
        }

        /// <summary>Re-read the map and seed and drop every chunk.</summary>
        public void Rebind()
        {
            _m = _g.Sim.Map;
            _citySeed = _g.Sim.Seed;
            var cat = _g.Data.IntArray("zoning.catalogue.residential");
            // The per-tier value comes from the second catalogue entry; a missing array, or one
            // with fewer than two entries, keeps 4.
            _perTier = cat != null && cat.Length > 1 ? cat[1] : 4;
            // Kept at 1 or more even when the key yields 0 or a negative value.
            _tiers = Mathf.Max(1, _g.Data.Int("zoning.catalogue.wealth_classes"));
            // Destroying a chunk root also destroys every house collider parented under it.
            foreach (var z in _chunks.Values)
                if (z.Root != null) Destroy(z.Root);
            _chunks.Clear();
            _pending.Clear();
            _animating.Clear();
            // Raising the epoch makes the next Add of every tile re-measure its fit.
            _epoch++;
            PendingCount = 0;
            // One box covers the whole plot with a 4-unit margin on each side, 60 units tall and
            // centred at y 5; every instanced draw uses it for culling.
            _drawBounds = new Bounds(
                new Vector3(_g.X0 + _g.PlotSize * 0.5f, 5f, _g.Z1 - _g.PlotSize * 0.5f),
                new Vector3(_g.PlotSize + 8f, 60f, _g.PlotSize + 8f));
        }

        /// <summary>Terrain heights changed: every footprint is re-measured on its next Add.</summary>
        public void TerrainChanged() { _epoch++; }

        /// <summary>
        /// Must come before Add and End for a chunk, because they index _chunks directly and throw
        /// on an unknown key. The chunk root is created on first use.
        /// </summary>
        public void Begin(int chunk)
        {
            if (!_chunks.TryGetValue(chunk, out var z))
            {
                z = new ChunkSet { Root = new GameObject("Houses " + chunk) };
                z.Root.transform.SetParent(transform, false);
                _chunks[chunk] = z;
            }
            z.Seen.Clear();
        }

        /// <summary>Places or updates the house on a tile; returns its floor height.</summary>
        public float Add(int chunk, int x, int y)
        {
            var z = _chunks[chunk];
            // For example, with Size 256, tile (3, 2) gets id 515.
            var id = y * _m.Size + x;
            z.Seen.Add(id);

            // SpecFor supplies the tier, yaw steps and seed from the map, city seed, tile and
            // placement rule.
            var spec = HouseModels.SpecFor(_m, _citySeed, x, y, _perTier, _tiers);
            if (ProofForceTier >= 0) spec.Tier = ProofForceTier;
            bool isNew = !z.Map.TryGetValue(id, out var h);
            if (isNew)
            {
                h = new House { I = id, X = x, Y = y, Set = z };
                z.Map[id] = h;
            }
            else if (h.Tier != spec.Tier || h.Yaw != spec.YawSteps)
            {
                // Placement changed: drop the collider and re-fit.
                DestroyCollider(h);
                h.FitEpoch = -1;
            }

            h.Tier = spec.Tier;
            h.Yaw = spec.YawSteps;
            h.Seed = spec.Seed;
            // The window mask draws only from the groups that this tier's package actually uses.
            h.Mask = HouseModels.WindowMask(_citySeed, id, _used[Mathf.Clamp(spec.Tier, 0, 2)]);

            // The fit only changes when the terrain does.
            if (h.FitEpoch != _epoch)
            {
                // Tile centre in world space; z falls as y grows, so tile (0, 0) sits at (X0 +
                // 0.5, Z1 - 0.5).
                float wx = _g.X0 + x + 0.5f;
                float wz = _g.Z1 - y - 0.5f;
                // Only the fit's Mean is used here; it becomes Pos.y.
                var fit = FootprintFit.Measure(_g.Field, wx, wz, 1f, Vector2.up, 13, 0f, true);
                h.Pos = new Vector3(wx, fit.Mean, wz);
                h.FloorY = fit.Mean + ClearanceTiles;
                h.FitEpoch = _epoch;

                // Yaw 0 gives a 180° turn and yaw 1 gives 270°.
                h.Rot = Quaternion.Euler(0f, 180f + 90f * h.Yaw, 0f);
                // The same clearance lift is used for colliders, previews and ForEachHouse, so
                // they all line up with the drawn body.
                h.M = Matrix4x4.TRS(h.Pos + new Vector3(0f, ClearanceTiles, 0f), h.Rot, Vector3.one);
                // An existing collider is moved rather than rebuilt.
                if (h.Collider != null)
                {
                    h.Collider.transform.SetPositionAndRotation(
                        h.Pos + new Vector3(0f, ClearanceTiles, 0f), h.Rot);
                    _physicsDirty = true;
                }
            }

            h.Target = _m.State[id] == BuildingState.Abandoned ? 1f : 0f;
            h.Powered = _m.IsPowered(id) ? 1f : 0f;
            // A new house starts at its target, so first placement shows no fade; only a later
            // state change animates.
            if (isNew) h.Abandoned = h.Target;
            // The Contains check keeps each house in the fade list at most once.
            if (!Mathf.Approximately(h.Abandoned, h.Target) && !_animating.Contains(h))
                _animating.Add(h);

            h.State = new Vector4(h.Powered, h.Abandoned, h.Seed, h.Mask);
            z.FrontDirty = true;
            // A placement change destroyed the collider above, so the house is queued again and
            // gets the new tier's selection mesh.
            if (h.Collider == null && !h.Queued)
            {
                h.Queued = true;
                _pending.Enqueue(h);
                PendingCount++;
            }
            // FloorY is returned even when the stored fit was reused.
            return h.FloorY;
        }

        public void End(int chunk, bool visible)
        {
            var z = _chunks[chunk];
            z.Visible = visible;
            z.Root.SetActive(visible);
            // A hidden chunk keeps all its houses; pruning and bounds wait for an End call that is
            // visible.
            if (!visible) return;

            List<int> gone = null;
            foreach (var kv in z.Map)
                if (!z.Seen.Contains(kv.Key)) (gone ??= new List<int>()).Add(kv.Key);
            if (gone != null)
            {
                foreach (var id in gone)
                {
                    var h = z.Map[id];
                    DestroyCollider(h);
                    // A removed house may still sit in _pending; its Gone flag makes MakeCollider
                    // skip it.
                    _animating.Remove(h);
                    h.Gone = true;
                    z.Map.Remove(id);
                }
            }

            bool any = false;
            var bounds = default(Bounds);
            foreach (var h in z.Map.Values)
            {
                // Each house adds a 1.2 × 0.6 × 1.2 box lifted 0.2 above its fitted position.
                var b = new Bounds(h.Pos + new Vector3(0f, 0.2f, 0f), new Vector3(1.2f, 0.6f, 1.2f));
                if (!any) { bounds = b; any = true; }
                else bounds.Encapsulate(b);
            }
            // A chunk with no houses gets the default Bounds: zero size at the origin.
            z.Bounds = bounds;
        }

        // ----- lookups -----

        public bool Frame(int chunk, int x, int y, out Matrix4x4 m, out int tier)
        {
            // When the chunk or house is missing, this leaves the identity matrix and tier 0 and
            // returns false.
            m = Matrix4x4.identity; tier = 0;
            if (!_chunks.TryGetValue(chunk, out var z)) return false;
            if (!z.Map.TryGetValue(y * _m.Size + x, out var h)) return false;
            m = h.M;
            tier = Mathf.Clamp(h.Tier, 0, 2);
            return true;
        }

        public void SetFrontage(int chunk, int x, int y, int slot)
        {
            if (!_chunks.TryGetValue(chunk, out var z)) return;
            if (!z.Map.TryGetValue(y * _m.Size + x, out var h)) return;
            h.FrontSlot = slot;
            // A slot of -1 clears the frontage; only assigning a slot marks the chunk dirty.
            if (slot >= 0) z.FrontDirty = true;
        }

        /// <summary>Attaches the chunk's frontage renderer and allocates the state buffer it reads.</summary>
        public void AttachFront(int chunk, MeshRenderer renderer, int count)
        {
            if (!_chunks.TryGetValue(chunk, out var z)) return;
            z.FrontRenderer = renderer; z.FrontCount = count; z.FrontDirty = true;
            // The 1024-entry buffer is allocated once, on the first call with a positive count;
            // later calls keep it.
            if (count > 0 && z.FrontStates == null)
            {
                z.FrontStates = new Vector4[1024];
                z.FrontBlock = new MaterialPropertyBlock();
            }
        }

        void DestroyCollider(House h)
        {
            if (h.Collider == null) return;
            Destroy(h.Collider);
            h.Collider = null;
        }

        void MakeCollider(House h)
        {
            // Skips houses that were removed or already have a collider.
            if (h.Gone || h.Collider != null) return;
            var p = _pkg[Mathf.Clamp(h.Tier, 0, 2)];
            var go = new GameObject("House " + h.X + "," + h.Y);
            go.transform.SetParent(h.Set.Root.transform, false);
            go.transform.SetPositionAndRotation(h.Pos + new Vector3(0f, ClearanceTiles, 0f), h.Rot);
            // Without a selection mesh the house has no collider.
            if (p.Selection != null)
            {
                var mc = go.AddComponent<MeshCollider>();
                mc.sharedMesh = p.Selection;
                mc.convex = false;
            }
            // The tag lets picking find the tile.
            var tag = go.AddComponent<CityHouseTag>();
            tag.X = h.X; tag.Y = h.Y;
            h.Collider = go;
            _physicsDirty = true;
        }

        void Update()
        {
            // Colliders are built a few milliseconds per frame, at least one each frame.
            if (Active && _pending.Count > 0)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The built == 0 test guarantees progress; if the first collider takes 5 ms, the
                // loop still stops after that one.
                for (int built = 0; _pending.Count > 0 && (built == 0 || sw.ElapsedMilliseconds < 3); built++)
                {
                    var h = _pending.Dequeue(); h.Queued = false; PendingCount--;
                    MakeCollider(h);
                }
            }
            if (Active && _animating.Count > 0)
            {
                float step = Time.unscaledDeltaTime / AbandonSeconds;
                // Runs backwards so that RemoveAt does not skip the next entry.
                for (int i = _animating.Count - 1; i >= 0; i--)
                {
                    var h = _animating[i];
                    h.Abandoned = Mathf.MoveTowards(h.Abandoned, h.Target, step);
                    h.State = new Vector4(h.Powered, h.Abandoned, h.Seed, h.Mask);
                    if (h.FrontSlot >= 0 && h.Set != null) h.Set.FrontDirty = true;
                    // Exact equality is reached because MoveTowards returns the target once the
                    // step covers the gap.
                    if (h.Abandoned == h.Target) _animating.RemoveAt(i);
                }
            }
        }

        void LateUpdate()
        {
            // Draws once per frame, after Update, for the main camera, and only in play mode.
            if (Application.isPlaying) Draw(Camera.main, null);
        }

        public void Flush()
        {
            // Builds every queued collider right now, with no time budget and regardless of
            // Active.
            while (_pending.Count > 0)
            {
                var h = _pending.Dequeue(); h.Queued = false; PendingCount--;
                MakeCollider(h);
            }
        }

        // ----- instanced draw -----
        //
        // One instanced draw per tier, LOD and body kind (whole or sloped core).
        int _mpbNext;
        readonly List<MaterialPropertyBlock> _mpbs = new List<MaterialPropertyBlock>();
        Bounds _drawBounds;
        readonly Plane[] _planes = new Plane[6];
        readonly Matrix4x4[][] _mats = new Matrix4x4[18][];
        readonly Vector4[][] _states = new Vector4[18][];
        readonly int[] _count = new int[18];

        MaterialPropertyBlock NextBlock()
        {
            // Blocks are pooled by index; the list grows only when the index reaches its size.
            if (_mpbNext == _mpbs.Count) _mpbs.Add(new MaterialPropertyBlock());
            return _mpbs[_mpbNext++];
        }

        void Submit(int tier, int lod, bool sloped, Camera only)
        {
            // Bucket index example: a sloped house at tier 2, LOD 1 uses 9 + 6 + 1 = 16.
            int c = (sloped ? 9 : 0) + tier * 3 + lod;
            int n = _count[c];
            // An empty bucket issues no draw, takes no block and leaves DrawCalls unchanged.
            if (n == 0) return;
            var p = _pkg[tier];
            var block = NextBlock();
            block.SetVectorArray(StateId, _states[c]);
            var rp = new RenderParams(p.Material)
            {
                worldBounds = _drawBounds,
                matProps = block,
                receiveShadows = true,
                // The lowest LOD casts no shadows unless the shadow fit is enabled.
                shadowCastingMode = (lod == 2 && !ShadowFit.Enabled)
                    ? ShadowCastingMode.Off : ShadowCastingMode.On,
                lightProbeUsage = LightProbeUsage.Off,
                reflectionProbeUsage = ReflectionProbeUsage.Off
            };
            // A non-null camera restricts the draw to that camera.
            if (only != null) rp.camera = only;
            // Sloped bodies use the core LOD mesh when the package has core LODs, and the
            // whole-body LOD otherwise.
            Graphics.RenderMeshInstanced(rp,
                sloped && p.CoreLods != null ? p.CoreLods[lod] : p.Lods[lod],
                0, _mats[c], n);
            DrawCalls++;
            // Empties the bucket so it can be filled again from zero.
            _count[c] = 0;
        }

        // Test controls: set the state of every house at once.
        public void SetAllStates(float abandoned, float powered)
        {
            foreach (var z in _chunks.Values)
            {
                z.FrontDirty = true;
                foreach (var h in z.Map.Values)
                { h.Powered = powered; h.Abandoned = abandoned; h.Target = abandoned;
                  h.State = new Vector4(powered, abandoned, h.Seed, h.Mask); }
            }
            // Target is set together with the value, so nothing fades back, and the fade list is
            // dropped.
            _animating.Clear();
        }
        public void SetMixedStates()
        {
            foreach (var z in _chunks.Values)
            {
                z.FrontDirty = true;
                foreach (var h in z.Map.Values)
                {
                    // A fixed bucket 0..99 comes from the tile id: r < 12 gives abandoned houses
                    // that still have power, 12..19 gives unpowered occupied houses, and the rest
                    // stay powered and occupied.
                    int r = (int)(((uint)(h.I * 2654435761L) >> 8) % 100);
                    float ab = r < 12 ? 1f : 0f;
                    float po = r >= 12 && r < 20 ? 0f : 1f;
                    h.Powered = po; h.Abandoned = ab; h.Target = ab;
                    h.State = new Vector4(po, ab, h.Seed, h.Mask);
                }
            }
            _animating.Clear();
        }

        /// <summary>
        /// Sums every chunk's map on each call.
        /// </summary>
        public int Count { get { int n = 0; foreach (var z in _chunks.Values) n += z.Map.Count; return n; } }

        /// <summary>Spawns a standalone house for a tile under parent, without colliders, for previews.</summary>
        public BuildingInstance SpawnPreview(Transform parent, int x, int y, out float floorY)
        {
            floorY = 0f;
            if (!Active) return null;
            int id = y * _m.Size + x;
            var spec = HouseModels.SpecFor(_m, _citySeed, x, y, _perTier, _tiers);
            int tier = Mathf.Clamp(spec.Tier, 0, 2);
            float wx = _g.X0 + x + 0.5f, wz = _g.Z1 - y - 0.5f;
            // Uses the same fit as Add, but the result is not stored in any chunk map.
            var fit = FootprintFit.Measure(_g.Field, wx, wz, 1f, Vector2.up, 13, 0f, true);
            floorY = fit.Mean + ClearanceTiles;
            var inst = _pkg[tier].Spawn(parent, new Vector3(wx, fit.Mean, wz), spec.YawSteps,
                "Preview house " + x + "," + y, null, false);
            // A preview must never be picked.
            foreach (var c in inst.GetComponentsInChildren<Collider>(true))
            { c.enabled = false; Destroy(c); }
            inst.GroupMask = HouseModels.WindowMask(_citySeed, id, _used[tier]);
            inst.Set(0f, _m.State[id] == BuildingState.Abandoned ? 1f : 0f, spec.Seed);
            return inst;
        }

        // ----- picking -----

        /// <summary>Raycasts against the house colliders and returns the tile hit.</summary>
        public bool PickTile(Ray ray, out int x, out int y, out float distance)
        {
            x = y = -1; distance = float.MaxValue;
            if (!Active) return false;
            // Applies pending collider moves and creations before the raycast.
            if (_physicsDirty) { Physics.SyncTransforms(); _physicsDirty = false; }
            // Only the nearest hit counts; if that collider has no house tag, this returns false
            // even when a house lies behind it.
            if (!Physics.Raycast(ray, out var hit, 20000f)) return false;
            var tag = hit.collider.GetComponentInParent<CityHouseTag>();
            if (tag == null) return false;
            x = tag.X; y = tag.Y; distance = hit.distance;
            return true;
        }

        /// <summary>One line for the log: houses standing per tier, abandoned and unpowered counts,
        /// frontage orientation and a few positions.</summary>
        public string Summary()
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            string P(Vector3 v) { return "(" + v.x.ToString("0", inv) + ", " + v.z.ToString("0", inv) + ")"; }
            var tiers = new int[3]; var first = new Vector3[3];
            int boarded = 0, dark = 0, all = 0, front = 0, wrong = 0;
            float fx = 0, fz = 0;
            foreach (var z in _chunks.Values)
                foreach (var h in z.Map.Values)
                {
                    all++; fx += h.Pos.x; fz += h.Pos.z;
                    int t = Mathf.Clamp(h.Tier, 0, 2);
                    // Keeps the first house of each tier in enumeration order.
                    if (tiers[t]++ == 0) first[t] = h.Pos;
                    // Counts by target, so a house still fading counts as already abandoned.
                    if (h.Target > 0.5f) boarded++;
                    if (h.Powered < 0.5f) dark++;
                    // The front counts as right when its tile is the first road-like neighbour.
                    Vector3 n = h.Rot * Vector3.back;
                    int bx = h.X + Mathf.RoundToInt(n.x), bz = h.Y - Mathf.RoundToInt(n.z);
                    int rx = h.X, rz = h.Y + 1;
                    // Neighbours are tried in the order (X, Y+1), (X-1, Y), (X, Y-1), (X+1, Y);
                    // with no road-like neighbour, (X, Y+1) is used.
                    int[] cx = { 0, -1, 0, 1 }, cz = { 1, 0, -1, 0 };
                    for (int k = 0; k < 4; k++)
                    {
                        int nx2 = h.X + cx[k], nz2 = h.Y + cz[k];
                        if (_m.InBounds(nx2, nz2) && _m.IsRoadLike(nz2 * _m.Size + nx2)) { rx = nx2; rz = nz2; break; }
                    }
                    if (bx == rx && bz == rz) front++; else wrong++;
                }
            return all.ToString() + " houses standing (low " + tiers[0] + ", medium "
                + tiers[1] + ", high " + tiers[2] + "), " + boarded + " abandoned, " + dark
                + " unpowered, " + PendingCount + " waiting; frontage on the R-34 road side " + front + ", wrong " + wrong
                + "; first low " + P(first[0]) + " medium " + P(first[1]) + " high " + P(first[2])
                + "; middle " + (all > 0 ? P(new Vector3(fx / all, 0, fz / all)) : "-");
        }

        /// <summary>The house position with the most houses within 8 metres; at most about 400
        /// candidates are tried.</summary>
        public Vector3 DenseSpot()
        {
            var all = new List<Vector3>();
            foreach (var z in _chunks.Values) foreach (var h in z.Map.Values) all.Add(h.Pos);
            if (all.Count == 0) return Vector3.zero;
            int best = -1; Vector3 at = all[0];
            // The stride is count / 400, but at least 1; for example, 1000 houses give stride 2
            // and 500 candidates.
            for (int i = 0; i < all.Count; i += Mathf.Max(1, all.Count / 400))
            {
                int within = 0;
                for (int j = 0; j < all.Count; j++)
                    if ((all[j].x - all[i].x) * (all[j].x - all[i].x) + (all[j].z - all[i].z)
                        * (all[j].z - all[i].z) < 64f) within++;
                // Strict > keeps the earlier candidate on a tie.
                if (within > best) { best = within; at = all[i]; }
            }
            return at;
        }

        /// <summary>Visit every standing house with its drawn position, rotation and tier.</summary>
        public void ForEachHouse(System.Action<int, int, Vector3, Quaternion, int> visit)
        {
            foreach (var z in _chunks.Values)
                foreach (var h in z.Map.Values)
                    visit(h.X, h.Y, h.Pos + new Vector3(0f, ClearanceTiles, 0f), h.Rot, h.Tier);
        }

        /// <summary>
        /// Clamps the tier to 0..2 before indexing.
        /// </summary>
        public BuildingPackage Package(int tier) { return _pkg[Mathf.Clamp(tier, 0, 2)]; }
    }
}
