using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using CitySim.Buildings;
using CitySim.Simulation.Cities;

namespace CitySim.CityPlay
{
    /// <summary>
    /// The dwelling towers on the city's 2x2 residential blocks: Lowrise Apartments (level 2) and
    /// Highrise Apartments (level 3), three wealth tiers each, from the ResidentialR23 packages.
    /// As with CityHouses, every tower draws by instancing per design and LOD, and one root per
    /// chunk holds the collider proxies used for picking. The renderer hands each tower's anchor
    /// tile (ApartmentModels.IsApartment) to Add between its chunk's Begin and End; placement is a
    /// function of (seed, anchor) and the fitted footprint, and a terrain change re-measures the fit.
    /// </summary>
    public sealed class CityApartments : MonoBehaviour
    {
        static readonly int StateId = Shader.PropertyToID("_State");

        /// <summary>Kill switch checked by Init.</summary>
        public static bool Disabled;
        /// <summary>-1 follows ApartmentLook.PlotMatch; 0 sets each tower on its mean ground, 1 on
        /// the ground at its entrance.</summary>
        public static int PlotOverride = -1;

        /// <summary>The packages by ApartmentModels design: the lowrise tiers low, medium, high, then
        /// the highrise tiers.</summary>
        public static readonly string[] Folders =
        {
            "ResidentialR23/output/r2/low", "ResidentialR23/output/r2/medium", "ResidentialR23/output/r2/high",
            "ResidentialR23/output/r3/low", "ResidentialR23/output/r3/medium", "ResidentialR23/output/r3/high",
        };
        public static readonly string[] Ids =
        {
            "residential_render_lowrise_r2", "residential_brick_lowrise_r2", "residential_stone_lowrise_r2",
            "residential_concrete_highrise_r3", "residential_brick_highrise_r3", "residential_glass_highrise_r3",
        };

        public bool Active;
        public int DrawCalls;
        /// <summary>Towers not drawn, at LOD0, at LOD1 and at LOD2 in the last Draw.</summary>
        public readonly int[] Census = new int[4];

        // Lift of the floor above the fitted ground, and how far in front of the block's centre
        // the entrance ground is read, in tiles.
        const float ClearanceTiles = 0.01875f;
        const float EntranceTiles = 1.25f;
        const int Batch = 1023;
        const int Buckets = ApartmentModels.Designs * 3;

        CityGame _g;
        CityMap _m, _pristine;
        ulong _citySeed;
        int _epoch;
        bool _physicsDirty;
        // Designs per tier by level, from the catalogue in Rebind.
        readonly int[] _perTier = { 4, 4, 4, 4 };
        int _tiers = 3;
        ApartmentLook _look;

        readonly BuildingPackage[] _pkg = new BuildingPackage[ApartmentModels.Designs];
        readonly int[] _used = new int[ApartmentModels.Designs];     // window groups, as a bit mask
        readonly float[] _size = new float[ApartmentModels.Designs]; // largest side, for the LOD choice

        sealed class Tower
        {
            public int I, X, Y, Level, Tier, Design, Yaw, Mask;
            public float Seed, FloorY, Abandoned, Powered = 1;
            public Vector3 Pos;
            public Quaternion Rot;
            public Matrix4x4 M;
            public Bounds Bounds;
            public ApartmentPadState Pad;
            public GameObject Collider;
            public ChunkSet Set;
            /// <summary>Terrain epoch the footprint was measured under; -1 forces a re-measure.</summary>
            public int FitEpoch = -1;
        }

        sealed class ChunkSet
        {
            public GameObject Root;
            public readonly Dictionary<int, Tower> Map = new Dictionary<int, Tower>();
            public readonly HashSet<int> Seen = new HashSet<int>();
            public bool Visible = true;
        }
        readonly Dictionary<int, ChunkSet> _chunks = new Dictionary<int, ChunkSet>();

        public void Init(CityGame g)
        {
            _g = g;
            _look = ApartmentLook.Load();
            Rebind();
            // A disabled layer registers nothing, as CityHouses; a load failure still registers.
            if (Disabled) { Active = false; return; }
            try
            {
                for (int d = 0; d < ApartmentModels.Designs; d++)
                {
                    var p = BuildingPackage.Load(Folders[d], Ids[d]);
                    p.LodTransitions = (float[])_look.LodScreenHeights.Clone();
                    p.GroundClearanceMetres = FootprintFit.LiftM;
                    p.Material.SetFloat("_EmissionStrength", _look.EmissionStrength);
                    p.Material.SetFloat("_NormalStrength", _look.NormalStrength);
                    _pkg[d] = p;
                    int used = 0;
                    if (p.Openings != null)
                        foreach (int slot in p.Openings.Group) used |= 1 << Mathf.Clamp(slot, 0, 15);
                    _used[d] = used != 0 ? used : 0xffff;
                    Vector3 s = p.Lods[0].bounds.size;
                    _size[d] = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
                }
                for (int k = 0; k < Buckets; k++)
                { _mats[k] = new Matrix4x4[Batch]; _states[k] = new Vector4[Batch]; }
                Active = true;
            }
            catch (System.Exception e)
            {
                Active = false;
                Debug.LogError("R2/R3 apartments could not be loaded, the placeholder blocks draw instead: " + e);
            }
            g.Apartments = this;
        }

        /// <summary>Re-read the map, seed and catalogue and drop every chunk.</summary>
        public void Rebind()
        {
            _m = _g.Sim.Map;
            _citySeed = _g.Sim.Seed;
            // The ground as the region gave it, before the city graded it: the natural half of the
            // pad verdicts.
            _pristine = new CityMap(_g.Field.Terrain, _g.Col, _g.Row, _g.PlotSize, _g.Data);
            var cat = _g.Data.IntArray("zoning.catalogue.residential");
            for (int lv = 2; lv <= 3; lv++) _perTier[lv] = cat != null && cat.Length > lv ? cat[lv] : 4;
            _tiers = Mathf.Max(1, _g.Data.Int("zoning.catalogue.wealth_classes"));
            foreach (var z in _chunks.Values)
                if (z.Root != null) Destroy(z.Root);
            _chunks.Clear();
            _epoch++;
            _drawBounds = new Bounds(
                new Vector3(_g.X0 + _g.PlotSize * 0.5f, 5f, _g.Z1 - _g.PlotSize * 0.5f),
                new Vector3(_g.PlotSize + 8f, 60f, _g.PlotSize + 8f));
        }

        /// <summary>Terrain heights changed: every footprint is re-measured on its next Add.</summary>
        public void TerrainChanged() { _epoch++; }

        public void Begin(int chunk)
        {
            if (!Active) return;
            if (!_chunks.TryGetValue(chunk, out var z))
            {
                z = new ChunkSet { Root = new GameObject("Apartments " + chunk) };
                z.Root.transform.SetParent(transform, false);
                _chunks[chunk] = z;
            }
            z.Seen.Clear();
        }

        /// <summary>Places or updates the tower anchored on (x, y), the block's south-west tile;
        /// returns its floor height. An inactive layer places nothing and returns the floor a tower
        /// would have.</summary>
        public float Add(int chunk, int x, int y)
        {
            int id = y * _m.Size + x;
            if (!Active) return Fit(x, y, ApartmentModels.FacingSteps(_m, x, y), out _);
            var z = _chunks[chunk];
            z.Seen.Add(id);

            var spec = ApartmentModels.SpecFor(_m, _citySeed, x, y, _perTier[_m.Level[id] >= 3 ? 3 : 2], _tiers);
            bool isNew = !z.Map.TryGetValue(id, out var t);
            if (isNew)
            {
                t = new Tower { I = id, X = x, Y = y, Set = z };
                z.Map[id] = t;
            }
            else if (t.Design != spec.Design || t.Yaw != spec.YawSteps)
            {
                // Another design or facing: a new collider and a new fit.
                DestroyCollider(t);
                t.FitEpoch = -1;
            }
            t.Level = spec.Level;
            t.Tier = spec.Tier;
            t.Design = spec.Design;
            t.Yaw = spec.YawSteps;
            t.Seed = spec.Seed;
            t.Mask = _look.NightVaried ? ApartmentModels.WindowMask(_citySeed, id, _used[t.Design], _look.LitPercent) : _used[t.Design];

            if (t.FitEpoch != _epoch)
            {
                t.FloorY = Fit(x, y, t.Yaw, out t.Pos);
                t.Rot = Quaternion.Euler(0f, 180f + 90f * t.Yaw, 0f);
                t.M = Matrix4x4.TRS(new Vector3(t.Pos.x, t.FloorY, t.Pos.z), t.Rot, Vector3.one);
                // Quarter turns only: an odd one swaps the box's x and z.
                Bounds b = _pkg[t.Design].Lods[0].bounds;
                Vector3 size = (t.Yaw & 1) == 0 ? b.size : new Vector3(b.size.z, b.size.y, b.size.x);
                t.Bounds = new Bounds(t.M.MultiplyPoint3x4(b.center), size);
                t.Pad = ApartmentPadState.Classify(_m, _g.Data, _pristine, x, y);
                t.FitEpoch = _epoch;
                if (t.Collider != null)
                {
                    t.Collider.transform.SetPositionAndRotation(new Vector3(t.Pos.x, t.FloorY, t.Pos.z), t.Rot);
                    _physicsDirty = true;
                }
            }
            t.Abandoned = _m.State[id] == BuildingState.Abandoned ? 1f : 0f;
            t.Powered = _m.IsPowered(id) ? 1f : 0f;
            if (t.Collider == null) MakeCollider(t);
            return t.FloorY;
        }

        public void End(int chunk, bool visible)
        {
            if (!Active) return;
            var z = _chunks[chunk];
            z.Visible = visible;
            z.Root.SetActive(visible);
            // A hidden chunk keeps its unseen towers until a visible pass.
            if (!visible) return;
            List<int> gone = null;
            foreach (var kv in z.Map)
                if (!z.Seen.Contains(kv.Key)) (gone ??= new List<int>()).Add(kv.Key);
            if (gone == null) return;
            foreach (int id in gone)
            {
                DestroyCollider(z.Map[id]);
                z.Map.Remove(id);
            }
        }

        /// <summary>The ground datum under the block anchored on (x, y) as the plot match reads it,
        /// and the floor height above it.</summary>
        float Fit(int x, int y, int yaw, out Vector3 ground)
        {
            // The block spans columns x..x+1 and rows y-1..y; tile y runs down world z from Z1.
            const int f = ApartmentModels.Footprint;
            float cx = _g.X0 + x + f * 0.5f;
            float cz = _g.Z1 - (y - f + 1) - f * 0.5f;
            Vector3 front = Quaternion.Euler(0f, 180f + 90f * yaw, 0f) * Vector3.back;
            var fit = FootprintFit.Measure(_g.Field, cx, cz, f, new Vector2(front.x, front.z), 13, EntranceTiles);
            ground = new Vector3(cx, EntranceMatch ? fit.Entrance : fit.Mean, cz);
            return ground.y + ClearanceTiles;
        }

        bool EntranceMatch { get { return PlotOverride >= 0 ? PlotOverride == 1 : _look.PlotMatch == "entrance"; } }

        void MakeCollider(Tower t)
        {
            var p = _pkg[t.Design];
            var go = new GameObject("Apartments " + t.X + "," + t.Y);
            go.transform.SetParent(t.Set.Root.transform, false);
            go.transform.SetPositionAndRotation(new Vector3(t.Pos.x, t.FloorY, t.Pos.z), t.Rot);
            go.AddComponent<MeshCollider>().sharedMesh = p.Selection != null ? p.Selection : p.Lods[0];
            // The tag lets picking find the tile.
            var tag = go.AddComponent<CityApartmentTag>();
            tag.X = t.X; tag.Y = t.Y;
            t.Collider = go;
            _physicsDirty = true;
        }

        void DestroyCollider(Tower t)
        {
            if (t.Collider == null) return;
            Destroy(t.Collider);
            t.Collider = null;
        }

        void LateUpdate()
        {
            if (Application.isPlaying) Draw(Camera.main, null);
        }

        // ----- instanced draw: one per design and LOD -----
        int _mpbNext;
        readonly List<MaterialPropertyBlock> _mpbs = new List<MaterialPropertyBlock>();
        Bounds _drawBounds;
        readonly Plane[] _planes = new Plane[6];
        readonly Matrix4x4[][] _mats = new Matrix4x4[Buckets][];
        readonly Vector4[][] _states = new Vector4[Buckets][];
        readonly int[] _count = new int[Buckets];

        /// <summary>Culls the towers with cam's frustum, picks each one's LOD from its screen
        /// height as a LODGroup would, and draws them (for the camera only when given).</summary>
        public void Draw(Camera cam, Camera only)
        {
            for (int k = 0; k < Census.Length; k++) Census[k] = 0;
            DrawCalls = 0;
            _mpbNext = 0;
            if (!Active || cam == null) return;
            GeometryUtility.CalculateFrustumPlanes(cam, _planes);
            Vector3 eye = cam.transform.position;
            // Screen height of one unit of size: at unit distance in perspective, anywhere in
            // orthographic.
            float perUnit = QualitySettings.lodBias * 0.5f / (cam.orthographic
                ? cam.orthographicSize : Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
            foreach (var z in _chunks.Values)
                foreach (var t in z.Map.Values)
                {
                    int lod = -1;
                    if (z.Visible && GeometryUtility.TestPlanesAABB(_planes, t.Bounds))
                    {
                        float h = _size[t.Design] * perUnit
                            / (cam.orthographic ? 1f : Mathf.Max(0.001f, Vector3.Distance(eye, t.Bounds.center)));
                        float[] tr = _pkg[t.Design].LodTransitions;
                        for (int l = 2; l >= 0; l--) if (h >= tr[l]) lod = l;
                    }
                    Census[lod + 1]++;
                    if (lod < 0) continue;
                    int c = t.Design * 3 + lod;
                    _mats[c][_count[c]] = t.M;
                    // Powered in x, abandoned in y, the seed in z and the window mask in w, as the
                    // houses' state.
                    _states[c][_count[c]] = new Vector4(t.Powered, t.Abandoned, t.Seed, t.Mask);
                    if (++_count[c] == Batch) Submit(c, only);
                }
            for (int c = 0; c < Buckets; c++) Submit(c, only);
        }

        void Submit(int c, Camera only)
        {
            int n = _count[c];
            if (n == 0) return;
            var p = _pkg[c / 3];
            int lod = c % 3;
            if (_mpbNext == _mpbs.Count) _mpbs.Add(new MaterialPropertyBlock());
            var block = _mpbs[_mpbNext++];
            block.SetVectorArray(StateId, _states[c]);
            var rp = new RenderParams(p.Material)
            {
                worldBounds = _drawBounds,
                matProps = block,
                receiveShadows = true,
                shadowCastingMode = (lod == 2 && !ShadowFit.Enabled) ? ShadowCastingMode.Off : ShadowCastingMode.On,
                lightProbeUsage = LightProbeUsage.Off,
                reflectionProbeUsage = ReflectionProbeUsage.Off
            };
            if (only != null) rp.camera = only;
            Graphics.RenderMeshInstanced(rp, p.Lods[lod], 0, _mats[c], n);
            DrawCalls++;
            _count[c] = 0;
        }

        // ----- test controls: the state of every tower at once -----

        public void SetAllStates(float abandoned, float powered)
        {
            foreach (var z in _chunks.Values)
                foreach (var t in z.Map.Values) { t.Abandoned = abandoned; t.Powered = powered; }
        }

        public void SetMixedStates()
        {
            foreach (var z in _chunks.Values)
                foreach (var t in z.Map.Values)
                {
                    // The tile id hashes to a stable bucket from 0 to 99, as the houses': below 12
                    // abandoned, 12 to 19 unpowered, the rest occupied and powered.
                    int r = (int)(((uint)(t.I * 2654435761L) >> 8) % 100);
                    t.Abandoned = r < 12 ? 1f : 0f;
                    t.Powered = r >= 12 && r < 20 ? 0f : 1f;
                }
        }

        /// <summary>Towers standing.</summary>
        public int Count { get { int n = 0; foreach (var z in _chunks.Values) n += z.Map.Count; return n; } }

        // ----- picking -----

        /// <summary>Raycasts against the tower colliders and returns the anchor tile hit.</summary>
        public bool PickTile(Ray ray, out int x, out int y, out float distance)
        {
            x = y = -1; distance = float.MaxValue;
            if (!Active) return false;
            if (_physicsDirty) { Physics.SyncTransforms(); _physicsDirty = false; }
            if (!Physics.Raycast(ray, out var hit, 20000f)) return false;
            // Only the nearest hit counts: anything else in front makes the pick return false.
            var tag = hit.collider.GetComponentInParent<CityApartmentTag>();
            if (tag == null) return false;
            x = tag.X; y = tag.Y; distance = hit.distance;
            return true;
        }

        /// <summary>One line for the log: towers standing per level and tier, abandoned and
        /// unpowered counts, the plot match and the ground they stand on, a few positions, the
        /// look and the first tower's pad details.</summary>
        public string Summary()
        {
            var inv = CultureInfo.InvariantCulture;
            string P(Vector3 v) { return "(" + v.x.ToString("0", inv) + ", " + v.z.ToString("0", inv) + ")"; }
            int all = 0, low = 0, high = 0, abandoned = 0, dark = 0;
            var tiers = new int[3];
            var pads = new int[4];
            Vector3 firstLow = default, firstHigh = default;
            float fx = 0, fz = 0;
            ApartmentPadState firstPad = null;
            foreach (var z in _chunks.Values)
                foreach (var t in z.Map.Values)
                {
                    all++; fx += t.Pos.x; fz += t.Pos.z;
                    if (t.Level >= 3) { if (high++ == 0) firstHigh = t.Pos; }
                    else if (low++ == 0) firstLow = t.Pos;
                    tiers[Mathf.Clamp(t.Tier, 0, 2)]++;
                    if (t.Abandoned > 0.5f) abandoned++;
                    if (t.Powered < 0.5f) dark++;
                    string v = t.Pad.Verdict;
                    pads[v == ApartmentPadState.LevelPad ? 0 : v == ApartmentPadState.NaturalLevel ? 1
                        : v == ApartmentPadState.OriginalRule ? 2 : 3]++;
                    if (firstPad == null) firstPad = t.Pad;
                }
            return all + " apartment towers standing (lowrise L2 " + low + ", highrise L3 " + high
                + "; low " + tiers[0] + ", medium " + tiers[1] + ", high " + tiers[2] + "), "
                + abandoned + " abandoned, " + dark + " unpowered; plot " + (EntranceMatch ? "entrance" : "mean_ground")
                + "; ground: R-74a pad " + pads[0] + ", natural level " + pads[1] + ", original rule " + pads[2]
                + ", not level " + pads[3]
                + "; first lowrise " + (low > 0 ? P(firstLow) : "-") + " highrise " + (high > 0 ? P(firstHigh) : "-")
                + "; middle " + (all > 0 ? P(new Vector3(fx / all, 0, fz / all)) : "-")
                + "; look " + _look + (firstPad != null ? "; first pad " + firstPad.Json() : "");
        }

        /// <summary>The tower position with the most towers within 8 units; at most about 400
        /// candidates are tried.</summary>
        public Vector3 DenseSpot()
        {
            var all = new List<Vector3>();
            foreach (var z in _chunks.Values) foreach (var t in z.Map.Values) all.Add(t.Pos);
            if (all.Count == 0) return Vector3.zero;
            int best = -1; Vector3 at = all[0];
            for (int i = 0; i < all.Count; i += Mathf.Max(1, all.Count / 400))
            {
                int within = 0;
                for (int j = 0; j < all.Count; j++)
                    if ((all[j].x - all[i].x) * (all[j].x - all[i].x) + (all[j].z - all[i].z)
                        * (all[j].z - all[i].z) < 64f) within++;
                // Strict comparison keeps the earliest candidate on ties.
                if (within > best) { best = within; at = all[i]; }
            }
            return at;
        }
    }
}
