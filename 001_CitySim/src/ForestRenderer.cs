using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using CitySim.Simulation;
using CitySim.Simulation.Region;
using UnityEngine;
using UnityEngine.Rendering;

namespace CitySim
{
    /// <summary>Procedural forest. Only the instance matrices are persistent. Three LOD meshes are
    /// generated per species at startup, and each species draws its trees in
    /// Graphics.RenderMeshInstanced batches per cell, culled against the camera frustum. Near the
    /// camera, extra trees are synthesised on the fly for every tile with tree cover.</summary>
    public sealed class ForestRenderer : MonoBehaviour
    {
        /// <summary>Skips drawing. The far-cut global is still updated.</summary>
        public static bool Hidden;

        public const int CellSize = 32;
        public const float TreeScale = 0.52f;
        public const int Species = 6;
        public float Lod0Distance = 90f;
        public float Lod1Distance = 420f;
        public float FarCut = 1100f;
        /// <summary>Dithered rim around the far cut.</summary>
        const float FarBand = 150f;
        /// <summary>Pulls the far cut in towards HighCamCut as the camera rises from HighCamStart to HighCamEnd.</summary>
        public static bool HighCamCutEnabled = true;
        public static float HighCamStart = 470f;
        public static float HighCamEnd   = 640f;
        public static float HighCamCut   = 350f;
        public static MotionVectorGenerationMode MotionVectors = MotionVectorGenerationMode.Camera;

        /// <summary>Trees past the far cut (plus its dithered band) are not drawn.</summary>
        public static bool FarCutEnabled = true;
        public static bool SupersEnabled = true;

        /// <summary>Bounds of a Cell are a fixed padded box around its grid square.</summary>
        sealed class Cell
        {
            public Bounds Bounds;
            public Matrix4x4[][] Far;         // per species
            public List<int> Tiles;           // near-camera synthesis
            public float[] TileCover;
            public Matrix4x4[][] Near;        // per species, lazily built
            public int Seed;
            public HashSet<int> Cleared;
        }
        readonly Mesh[][] _mesh = new Mesh[Species][];

        /// <summary>Groups of Super x Super cells with one union box for the far draw; a group that
        /// passes the test draws its species arrays concatenated, falling back to the cell path where
        /// the camera is near.</summary>
        sealed class Super
        {
            public Bounds Bounds;
            public int[] Cells;
            public Matrix4x4[][] Far;        // concatenated per species
            public bool Any;
            public bool Dirty = true;        // cleared since the arrays were rebuilt
        }
        const int SuperSize = 4;
        Super[] _supers;
        int _supersX, _supersZ;
        Cell[] _cells;
        int _cellsX, _cellsZ;
        Material _material;
        RegionHeightField _hf;
        int[] _salt;
        public int TreeCount;
        public float NearDistance = 160f;
        public int NearPerTile = 9;
        public bool CastShadows = true;

        /// <summary>World-space XZ rectangle (min x, min z, max x, max z) tested against each cell's and
        /// group's bounding box; null = no clip.</summary>
        public Vector4? ClipRect;

        public static double NearBuildMs, SuperBuildMs;
        public static int NearBuilds;
        static readonly int DistFadeId = Shader.PropertyToID("_DistFade");
        static readonly int ForestFarId = Shader.PropertyToID("_CitySimForestFar");
        const float FadeBand = 18f;
        MaterialPropertyBlock[] _lodFade;        // per LOD, and the far pass's cut rim folded into the last
        MaterialPropertyBlock _nearFade;
        /// <summary>FarCutEnabled and FarCut as they were when the fade blocks were built.</summary>
        bool _lodFadeFar;
        float _lodFadeCut;

        /// <summary>Far cut for the given camera height: FarCut near the ground, easing towards
        /// HighCamCut between HighCamStart and HighCamEnd.</summary>
        float EffectiveFarCut(float camHeight)
        {
            if (!HighCamCutEnabled) return FarCut;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(HighCamStart, HighCamEnd, camHeight));
            // The Min stops HighCamCut from pushing the cut beyond FarCut. At camera height 555
            // with the defaults, t is 0.5 and the cut is 725.
            return Mathf.Lerp(FarCut, Mathf.Min(FarCut, HighCamCut), t);
        }

        /// <summary>Deterministic placement for a region, usable without any scene state, so it can be
        /// computed ahead of Build and handed to it.</summary>
        public static Bake Prebuild(RegionHeightField hf, ulong seed)
        {
            var terrain = hf.Terrain;
            var bake = new Bake { Salt = RegionGenerator.SaltDistance(terrain, 9) };
            bake.CellsX = Mathf.CeilToInt(terrain.Width / (float)CellSize);
            bake.CellsZ = Mathf.CeilToInt(terrain.Height / (float)CellSize);
            bake.Lists = new List<Matrix4x4>[bake.CellsX * bake.CellsZ][];
            bake.Tiles = new List<int>[bake.CellsX * bake.CellsZ];
            bake.Covers = new List<float>[bake.CellsX * bake.CellsZ];
            // One generator is drawn in tile order for the whole region, so changing the loop
            // order or the number of draws per tile moves every later tree. The modulo keeps the
            // cast within int.
            var rng = new System.Random((int)(seed % int.MaxValue));
            for (int z = 0; z < terrain.Height; z++)
            for (int x = 0; x < terrain.Width; x++)
            {
                int i = z * terrain.Width + x;
                // Terrain rows count from the top and world z from the bottom, so the row is
                // flipped and the tile centre is used: with Height 256, row 0 lands at z 255.5.
                float px = x + 0.5f, pz = terrain.Height - z - 1 + 0.5f;
                float cover = hf.TreeCoverAt(px, pz);
                // Tiles below this cover get neither baked trees nor near-camera trees.
                if (cover < 0.08f) continue;
                // Same flipped-row cell mapping as ClearTiles. With CellSize 32, tile x 70 falls
                // in cell column 2.
                int ci = Mathf.Min(x / CellSize, bake.CellsX - 1) + Mathf.Min((terrain.Height - 1 - z) / CellSize, bake.CellsZ - 1) * bake.CellsX;
                (bake.Tiles[ci] ?? (bake.Tiles[ci] = new List<int>())).Add(i);
                (bake.Covers[ci] ?? (bake.Covers[ci] = new List<float>())).Add(cover);
                // Tiles close to the coast get at most one palm; elsewhere up to two trees,
                // the second one rarer (cover^2 * 0.8).
                bool island = bake.Salt[i] <= 8;
                // The draws happen whether or not a tree is placed, keeping the sequence stable
                // for the tiles after this one.
                int n = island ? (rng.NextDouble() < cover ? 1 : 0)
                    : (rng.NextDouble() < cover ? 1 : 0) + (rng.NextDouble() < cover * cover * 0.8 ? 1 : 0);
                for (int t = 0; t < n; t++)
                {
                    // Jitter of up to ±0.8 can put the tree on a neighbouring tile. ClearTiles
                    // judges it by where it stands.
                    float px2 = px + ((float)rng.NextDouble() - 0.5f) * 1.6f, pz2 = pz + ((float)rng.NextDouble() - 0.5f) * 1.6f;
                    // A rejected spot has already consumed its draws, so the rng stays in step.
                    if (!Place(hf, rng, px2, pz2, island, out var matrix, out int species)) continue;
                    if (bake.Lists[ci] == null) bake.Lists[ci] = new List<Matrix4x4>[Species];
                    (bake.Lists[ci][species] ?? (bake.Lists[ci][species] = new List<Matrix4x4>())).Add(matrix);
                    bake.TreeCount++;
                }
            }
            return bake;
        }

        public void Build(RegionHeightField hf, Material material, ulong seed, Bake bake = null)
        {
            var steps = BuildSteps(hf, material, seed, bake, 0f);
            // With a budget of 0 the steps never yield, so this finishes in one call.
            while (steps.MoveNext()) { }
        }

        /// <summary>Super expansion, concatenating the cells' Far arrays per species; called when a group's
        /// dirty bit is set (Clear on a cell in it) before drawing.</summary>
        void EnsureSuper(Super s)
        {
            if (!s.Dirty) return;
            // Cleared first, so a Clear arriving later marks the group for another rebuild.
            s.Dirty = false;
            var sw = Stopwatch.StartNew();
            s.Far = new Matrix4x4[Species][];
            s.Any = false;
            for (int sp = 0; sp < Species; sp++)
            {
                int n = 0;
                // The first pass only counts, so the concatenated array is allocated once at its
                // exact size.
                foreach (int ci in s.Cells) { var a = _cells[ci].Far == null ? null : _cells[ci].Far[sp]; if (a != null) n += a.Length; }
                if (n == 0) continue;
                var arr = new Matrix4x4[n];
                int k = 0;
                foreach (int ci in s.Cells)
                {
                    var a = _cells[ci].Far == null ? null : _cells[ci].Far[sp];
                    if (a == null) continue;
                    System.Array.Copy(a, 0, arr, k, a.Length);
                    k += a.Length;
                }
                s.Far[sp] = arr;
                s.Any = true;
            }
            SuperBuildMs += sw.Elapsed.TotalMilliseconds;
        }

        void BuildSupers()
        {
            // Ceiling division: 10 cells make 3 groups, and the last one is 2 cells wide.
            _supersX = (_cellsX + SuperSize - 1) / SuperSize;
            _supersZ = (_cellsZ + SuperSize - 1) / SuperSize;
            _supers = new Super[_supersX * _supersZ];
            for (int sz = 0; sz < _supersZ; sz++)
            for (int sx = 0; sx < _supersX; sx++)
            {
                var list = new List<int>();
                Bounds box = default;
                bool first = true, any = false;
                for (int cz = sz * SuperSize; cz < Mathf.Min(_cellsZ, (sz + 1) * SuperSize); cz++)
                for (int cx = sx * SuperSize; cx < Mathf.Min(_cellsX, (sx + 1) * SuperSize); cx++)
                {
                    int i = cx + cz * _cellsX;
                    list.Add(i);
                    // The union starts from the first cell's box, because a default Bounds would
                    // stretch it to the origin.
                    if (first) { box = _cells[i].Bounds; first = false; } else box.Encapsulate(_cells[i].Bounds);
                    if (_cells[i].Far != null) any = true;
                }
                // Dirty starts true, so the first EnsureSuper fills Far. Any only lets empty
                // groups be skipped before that.
                _supers[sx + sz * _supersX] = new Super { Bounds = box, Cells = list.ToArray(), Any = any };
            }
        }

        int SuperOf(int cellIndex)
        {
            // Inverse of the cx + cz * _cellsX layout used for _cells.
            int cx = cellIndex % _cellsX, cz = cellIndex / _cellsX;
            return (cx / SuperSize) + (cz / SuperSize) * _supersX;
        }

        /// <summary>
        /// Species 0-2 are broadleaf, 3-4 conifer, 5 palm. Palm LOD 2 asks for the LOD 1 mesh.
        /// </summary>
        static Mesh MakeMesh(int species, int lod) => species < 3
            ? TreeMeshes.Broadleaf(lod, species)
            : species < 5
                ? TreeMeshes.Conifer(lod, species - 3)
                : TreeMeshes.Palm(Mathf.Min(lod, 1));

        /// <summary>One tree's matrix and species; an explicit rng keeps the placement deterministic.
        /// Fails on low ground and steep slopes.</summary>
        static bool Place(RegionHeightField hf, System.Random rng, float x, float z, bool palm, out Matrix4x4 m, out int species)
        {
            m = Matrix4x4.identity;
            species = 0;
            float height = hf.HeightAt(x, z, false), slope = hf.NormalAt(x, z).y;
            // Normal y below 0.8 is a slope steeper than about 37 degrees.
            if (height < 0.1f || slope < 0.8f) return false;
            float meters = height / 0.5f;
            // Conifers grow more likely with altitude; a low-frequency perlin field varies the mix locally.
            float perlin = Mathf.PerlinNoise(x * 0.012f + 3f, z * 0.012f + 9f);
            // Rises with altitude. At meters 12 and perlin 0.5 it is 0.93; at 6 or below it is
            // 0.08. Perlin shifts it by up to ±0.15.
            float broadwood = Mathf.Clamp01((meters - 6f) / 6f) * 0.85f + 0.08f + (perlin - 0.5f) * 0.3f;
            // Drawn even for palms, so both branches consume the same leading draw.
            double roll = rng.NextDouble();
            if (palm) species = Species - 1;   // always palm
            else if (roll < broadwood)
                species = rng.NextDouble() < 0.6 + (perlin - 0.5f) * 0.5 ? 3 : 4;
            else
            {
                double t = rng.NextDouble() + (perlin - 0.5) * 0.6;
                // Perlin shifts t by up to ±0.3, tilting the mix between the three broadleaf
                // species.
                species = t < 0.45 ? 0 : t < 0.8 ? 1 : 2;
            }
            // Base size per species plus a random spread, then TreeScale.
            float mesh = species == Species - 1 ? 0.85f : species == 2 ? 0.7f : 0.75f;
            // A broadleaf tree gets (0.75 to 1.35) × 0.52, about 0.39 to 0.70.
            float scale = (mesh + (float)rng.NextDouble() * 0.6f) * TreeScale;
            var rot = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
            // Palms lean up to 8 degrees.
            if (palm) rot = Quaternion.Euler((float)rng.NextDouble() * 8f, 0f, 0f) * rot;
            // Sink the trunk slightly into the ground.
            m = Matrix4x4.TRS(
                new Vector3(x, height - 0.04f, z),
                rot,
                new Vector3(scale, scale * (0.9f + (float)rng.NextDouble() * 0.3f), scale));
            return true;
        }

        void BuildNear(Cell cell)
        {
            var sw = Stopwatch.StartNew();
            NearBuilds++;
            var terrain = _hf.Terrain;
            // A fixed seed per cell, so a rebuilt Near list reproduces the same trees minus the
            // cleared tiles.
            var rng = new System.Random(cell.Seed);
            var lists = new List<Matrix4x4>[Species];
            for (int t = 0; t < cell.Tiles.Count; t++)
            {
                int i = cell.Tiles[t];
                if (cell.Cleared != null && cell.Cleared.Contains(i)) continue;
                int x = i % terrain.Width, z = i / terrain.Width;
                bool island = _salt[i] <= 8;
                float cover = cell.TileCover[t];
                // Scales with cover squared. Cover 0.5 with 9 per tile rounds 2.25 to 2 trees;
                // coastal tiles cap at 3.
                int n = Mathf.RoundToInt((island ? 3 : NearPerTile) * cover * cover);
                for (int k = 0; k < n; k++)
                {
                    // Unlike the baked trees, these stay inside their own tile.
                    float px = x + (float)rng.NextDouble(), pz = terrain.Height - z - 1 + (float)rng.NextDouble();
                    if (!Place(_hf, rng, px, pz, island, out var matrix, out int species)) continue;
                    (lists[species] ?? (lists[species] = new List<Matrix4x4>())).Add(matrix);
                }
            }
            cell.Near = new Matrix4x4[Species][];
            for (int s = 0; s < Species; s++) cell.Near[s] = lists[s]?.ToArray();
            NearBuildMs += sw.Elapsed.TotalMilliseconds;
        }

        /// <summary>Removes every tree standing on the given tiles (logging). Affected cells drop their
        /// cached Near list and any Far instances on the tiles, so the removal is permanent and a cell that
        /// gets close later regenerates without them.</summary>
        public void ClearTiles(IEnumerable<int> tileIndices)
        {
            if (_cells == null) return;
            var terrain = _hf.Terrain;
            var dirty = new HashSet<int>();
            foreach (int index in tileIndices)
            {
                int x = index % terrain.Width, z = index / terrain.Width;
                int cell = Mathf.Min(x / CellSize, _cellsX - 1) + Mathf.Min((terrain.Height - 1 - z) / CellSize, _cellsZ - 1) * _cellsX;
                if (cell < 0 || cell >= _cells.Length) continue;
                var c = _cells[cell];
                c.Cleared ??= new HashSet<int>();
                // Add is false for an already-cleared tile, so duplicates don't dirty the cell
                // again.
                if (c.Cleared.Add(index)) dirty.Add(cell);
            }
            foreach (int cell in dirty)
            {
                var c = _cells[cell];
                c.Near = null;
                // The group's concatenated arrays still hold the removed trees until EnsureSuper
                // rebuilds them.
                _supers[SuperOf(cell)].Dirty = true;
                if (c.Far == null) continue;
                for (int s = 0; s < Species; s++)
                {
                    var arr = c.Far[s];
                    if (arr == null) continue;
                    var kept = new List<Matrix4x4>(arr.Length);
                    foreach (var m in arr)
                    {
                        // Tile recovered from the translation column (m03 = x, m23 = z), flipped
                        // back to a terrain row.
                        int tx = Mathf.FloorToInt(m.m03), tz = terrain.Height - 1 - Mathf.FloorToInt(m.m23);
                        // Only baked trees are counted; near-camera trees never enter TreeCount.
                        if (c.Cleared.Contains(tz * terrain.Width + tx)) TreeCount--;
                        else kept.Add(m);
                    }
                    // An emptied species becomes null so the draw loops skip it.
                    c.Far[s] = kept.Count > 0 ? kept.ToArray() : null;
                }
            }
        }

        void Update() => Draw(Camera.main, null);

        MaterialPropertyBlock LodFade(int lod)
        {
            // Rebuilt whenever the far cut settings change.
            if (_lodFade != null && (_lodFadeFar != FarCutEnabled || _lodFadeCut != FarCut)) _lodFade = null;
            if (_lodFade == null)
            {
                _lodFadeFar = FarCutEnabled;
                _lodFadeCut = FarCut;
                _lodFade = new MaterialPropertyBlock[3];
                for (int l = 0; l < 3; l++)
                {
                    _lodFade[l] = new MaterialPropertyBlock();
                    // Fade-in: LOD 0 has none; LOD 1 fades across 72-108 and LOD 2 across 402-438
                    // with the defaults.
                    Vector2 near = l == 0 ? Vector2.zero : new Vector2((l == 1 ? Lod0Distance : Lod1Distance) - FadeBand, (l == 1 ? Lod0Distance : Lod1Distance) + FadeBand);
                    // The last LOD fades out across the far cut band instead of at a handover distance.
                    Vector2 far = l == 2
                        ? (FarCutEnabled ? new Vector2(FarCut - FarBand, FarCut + FarBand) : Vector2.zero)
                        : new Vector2((l == 0 ? Lod0Distance : Lod1Distance) - FadeBand, (l == 0 ? Lod0Distance : Lod1Distance) + FadeBand);
                    // Layout: fade-in start, fade-in end, fade-out start, fade-out end.
                    _lodFade[l].SetVector(DistFadeId, new Vector4(near.x, near.y, far.x, far.y));
                }
            }
            return _lodFade[lod];
        }

        MaterialPropertyBlock NearFade()
        {
            if (_nearFade == null)
            {
                _nearFade = new MaterialPropertyBlock();
                // Rim entirely inside the cell build radius (NearDistance), so the first tile at the
                // freshly built ring fades from the frame of its first draw
                _nearFade.SetVector(DistFadeId, new Vector4(0f, 0f, NearDistance * 0.55f, NearDistance * 0.8f));
            }
            return _nearFade;
        }

        public void Draw(Camera cam, Camera only)
        {
            if (_cells == null || cam == null) return;
            Vector3 cp = cam.transform.position;
            // Far cut band for the shaders, zero when the cut is off.
            float cut = FarCutEnabled ? EffectiveFarCut(cp.y) : FarCut;
            // Set before the Hidden check, so shaders get the band even while the forest is not
            // drawn.
            Shader.SetGlobalVector(ForestFarId, FarCutEnabled ? new Vector4(cut - FarBand, cut + FarBand, 0, 0) : Vector4.zero);
            if (Hidden || _supers == null) return;
            var planes = GeometryUtility.CalculateFrustumPlanes(cam);
            // Forces any pending rebuild, so _lodFade is non-null before it is written below.
            LodFade(2);   // hoist the lazy rebuild out of the hot loop
            // The shared LOD 2 block takes the height-dependent cut every frame. Group draws and
            // cell draws both use it.
            if (FarCutEnabled) _lodFade[2].SetVector(DistFadeId, new Vector4(Lod1Distance - FadeBand, Lod1Distance + FadeBand, cut - FarBand, cut + FarBand));
            // The outer edge of the dithered rim. It is passed to DrawCell as its cut.
            float far = FarCutEnabled ? cut + FarBand : float.MaxValue;
            // Whole group beyond the far cut from its nearest point: skip it
            float farSq = float.MaxValue, lod1Sq = (Lod1Distance + FadeBand) * (Lod1Distance + FadeBand);
            if (FarCutEnabled) farSq = far * far;

            foreach (var sup in _supers)
            {
                if (!sup.Any) continue;
                if (ClipRect.HasValue)
                {
                    var clip = ClipRect.Value;
                    if (sup.Bounds.max.x < clip.x || sup.Bounds.min.x > clip.z ||
                        sup.Bounds.max.z < clip.y || sup.Bounds.min.z > clip.w) continue;
                }
                // SqrDistance is 0 with the camera inside the box, so that group always goes
                // through the cell path.
                float sd = sup.Bounds.SqrDistance(cp);
                if (sd > farSq || !GeometryUtility.TestPlanesAABB(planes, sup.Bounds)) continue;
                if (SupersEnabled && sd >= lod1Sq)
                {
                    EnsureSuper(sup);
                    // Far groups cast no shadows, matching LOD 2 on the cell path.
                    var rp = new RenderParams(_material) { worldBounds = sup.Bounds, motionVectorMode = MotionVectors, matProps = LodFade(2), shadowCastingMode = ShadowCastingMode.Off, receiveShadows = true };
                    if (only != null) rp.camera = only;
                    for (int s = 0; s < Species; s++)
                        if (sup.Far[s] != null) Graphics.RenderMeshInstanced(rp, _mesh[s][2], 0, sup.Far[s]);
                    continue;
                }
                foreach (var ci in sup.Cells) DrawCell(_cells[ci], planes, cp, far, only);
            }
        }

        void DrawCell(Cell c, Plane[] planes, Vector3 cp, float cut, Camera only)
        {
            if (c.Far == null) return;
            if (ClipRect.HasValue)
            {
                var clip = ClipRect.Value;
                if (c.Bounds.max.x < clip.x || c.Bounds.min.x > clip.z ||
                    c.Bounds.max.z < clip.y || c.Bounds.min.z > clip.w) return;
            }
            if (!GeometryUtility.TestPlanesAABB(planes, c.Bounds)) return;
            // The cell is treated as a sphere: centre distance ± half-diagonal, about 31 for the
            // 36-unit box.
            float distance = (c.Bounds.center - cp).magnitude, radius = c.Bounds.extents.magnitude;
            // The whole cell is past the cut.
            if (distance - radius > cut) return;
            for (int lod = 0; lod < 3; lod++)
            {
                // -1 makes LOD 0's lower bound always pass.
                float minD = lod == 0 ? -1f : lod == 1 ? Lod0Distance : Lod1Distance;
                float maxD = lod == 0 ? Lod0Distance : lod == 1 ? Lod1Distance : float.MaxValue;
                // Keep the lod until the dither has fully faded it out (up to FadeBand past the handover)
                if (distance + radius < minD - FadeBand || distance - radius > maxD + FadeBand) continue;
                // Only LOD 0 casts shadows.
                var rp = new RenderParams(_material) { worldBounds = c.Bounds, motionVectorMode = MotionVectors, matProps = LodFade(lod), shadowCastingMode = CastShadows && lod == 0 ? ShadowCastingMode.On : ShadowCastingMode.Off, receiveShadows = true };
                if (only != null) rp.camera = only;
                for (int s = 0; s < Species; s++)
                    if (c.Far[s] != null) Graphics.RenderMeshInstanced(rp, _mesh[s][lod], 0, c.Far[s]);
            }
            if (distance < NearDistance)
            {
                if (c.Tiles != null)
                {
                    if (c.Near == null) BuildNear(c);
                    var rp = new RenderParams(_material) { worldBounds = c.Bounds, motionVectorMode = MotionVectors, matProps = NearFade(), shadowCastingMode = CastShadows ? ShadowCastingMode.On : ShadowCastingMode.Off, receiveShadows = true };
                    if (only != null) rp.camera = only;
                    for (int s = 0; s < Species; s++)
                        if (c.Near[s] != null) Graphics.RenderMeshInstanced(rp, _mesh[s][0], 0, c.Near[s]);
                }
            }
            else if (distance > NearDistance * 2f) c.Near = null;
        }

        /// <summary>Precomputed tree placements; cells without trees keep null lists.</summary>
        public sealed class Bake
        {
            public int[] Salt;
            public int CellsX, CellsZ;
            public int TreeCount;
            public List<Matrix4x4>[][] Lists;
            public List<int>[] Tiles;
            public List<float>[] Covers;
        }

        /// <summary>Build with an optional Prebuild result and an optional frame budget in
        /// milliseconds (0 = uncapped): the build yields once its budget is spent, so it can be spread
        /// across frames.</summary>
        public IEnumerator BuildSteps(RegionHeightField hf, Material material, ulong seed, Bake bake, float budgetMs)
        {
            var sw = Stopwatch.StartNew();
            // A copy, so enabling instancing and swapping the shader leave the passed material
            // untouched.
            _material = new Material(material) { name = "Foliage (runtime)", enableInstancing = true };
            _hf = hf;
            // Use the foliage shader when it is available.
            var foliageShader = Shader.Find("CitySim/Foliage");
            if (foliageShader != null && _material.shader != foliageShader) _material.shader = foliageShader;
            Stall.Mark("forest: material");
            for (int s = 0; s < Species; s++)
            {
                _mesh[s] = new Mesh[3];
                for (int lod = 0; lod < 3; lod++)
                    _mesh[s][lod] = MakeMesh(s, lod);
                if (budgetMs > 0f && sw.Elapsed.TotalMilliseconds >= budgetMs) { yield return null; sw.Restart(); }
            }
            Stall.Mark("forest: species meshes");
            if (bake == null)
                bake = Prebuild(hf, seed);
            _salt = bake.Salt;
            _cellsX = bake.CellsX;
            _cellsZ = bake.CellsZ;
            var lists = bake.Lists;
            var tiles = bake.Tiles;
            var covers = bake.Covers;
            TreeCount = bake.TreeCount;
            // While this is null, Draw returns after setting the far-cut global, so a build spread
            // over frames draws nothing half-made.
            _supers = null;
            _cells = new Cell[_cellsX * _cellsZ];
            for (int c = 0; c < _cells.Length; c++)
            {
                int cx = c % _cellsX, cz = c / _cellsX;
                var cell = new Cell
                {
                    Bounds = new Bounds(new Vector3((cx + 0.5f) * CellSize, 18f, (cz + 0.5f) * CellSize), new Vector3(36f, 36f, 36f)),
                    Tiles = tiles[c],
                    TileCover = covers[c]?.ToArray(),
                    Seed = (int)((ulong)((long)seed + c * 7919L) % int.MaxValue)
                };
                if (lists[c] != null)
                {
                    cell.Far = new Matrix4x4[Species][];
                    for (int s = 0; s < Species; s++) cell.Far[s] = lists[c][s]?.ToArray();
                }
                _cells[c] = cell;
                if (budgetMs > 0f && sw.Elapsed.TotalMilliseconds >= budgetMs) { yield return null; sw.Restart(); }
            }
            Stall.Mark("forest: cells");
            BuildSupers();
            Stall.Mark("forest: supers");
            // Built ahead, so the first far draws don't pay for concatenation.
            foreach (var s in _supers)                // concatenated far arrays per group
            {
                EnsureSuper(s);
                if (budgetMs > 0f && sw.Elapsed.TotalMilliseconds >= budgetMs) { yield return null; sw.Restart(); }
            }
        }
    }
}
