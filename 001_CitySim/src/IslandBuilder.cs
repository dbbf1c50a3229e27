/*
 * Turns a RegionHeightField into a renderable island: a root object whose children are mesh chunks
 * of at most 128×128 grid quads, drawn with one shared copy of the terrain material, plus the
 * control, smooth-normal and water-depth textures that material samples. Most work is split into a
 * plain-array Compute step, which touches no Unity objects and can run on a worker thread, and a
 * main-thread Make or Fill step that uploads the result. BuildSteps uses precomputed ChunkBake
 * results when their origins match and meshes any other chunk itself. The smooth-normal texel
 * array is kept in static fields after upload, so RefreshTerrain can recompute normals over an
 * edited grid range and rebuild only the chunks that range touches.
 */
using System.Collections.Generic;
using CitySim.Simulation.Region;
using UnityEngine;
using UnityEngine.Rendering;

namespace CitySim
{
    /// <summary>
    /// Meshes the island terrain from a RegionHeightField in chunks of quads, and bakes
    /// the textures the terrain material samples (control map, smooth normals, water depth).
    /// </summary>
    public static class IslandBuilder
    {
        /// <summary>
        /// Edge length of a chunk in grid quads; BuildSteps, ComputeChunkBakes and RefreshTerrain
        /// all step chunk origins by it, so chunk i in one matches chunk i in the others.
        /// </summary>
        const int ChunkQuads = 128;
        /// <summary>
        /// Ground-colour texels per tile along each axis in PaintGround, so a 100×80 tile terrain
        /// gives a 300×240 texture.
        /// </summary>
        const int TexPerTile = 3;
        /// <summary>
        /// World units each skirt vertex sits below its rim vertex in coarse LOD chunks.
        /// </summary>
        const float SkirtDepth = 3f;

        /// <summary>
        /// Salt and fresh water distance fields, one int per tile, set by PaintGround just before
        /// its texel loop and cleared right after it; Ground checks s_freshD for null before
        /// comparing them.
        /// </summary>
        static int[] s_saltD, s_freshD;

        /// <summary>CPU copy of the smooth-normal texture's base level (two half floats per
        /// texel, x and z), so RefreshTerrain can re-derive only the changed range.
        /// Null until the first MakeSmoothNormals or FillBackground.</summary>
        static ushort[] s_smoothPx;
        /// <summary>
        /// Set only together with s_smoothPx, by MakeSmoothNormals or FillBackground, so
        /// RefreshTerrain re-uploads the array into the texture it was read from.
        /// </summary>
        static Texture2D s_smoothTex;   // the texture that CPU copy belongs to
        /// <summary>
        /// Texel width and height of s_smoothPx, used to turn texel coordinates into array offsets
        /// as (j * width + i) * 2.
        /// </summary>
        static int s_smoothW, s_smoothH;

        /// <summary>
        /// The most recent result of AllocateBackground, replaced on each call.
        /// </summary>
        public static BackgroundTextures LastBackground;

        /// <summary>
        /// Runs BuildSteps to completion in one call: a zero budget never yields, a null smooth
        /// texture makes it bake normals here, and the done callback stores the root so it can be
        /// returned.
        /// </summary>
        public static GameObject Build(RegionHeightField hf, Material terrainMaterial, Texture2D control)
        {
            // Stays null only if the iterator ends without calling done, which BuildSteps does not
            // do.
            GameObject root = null;
            var it = BuildSteps(hf, terrainMaterial, control, null, r => root = r, 0f);
            while (it.MoveNext()) { }
            return root;
        }

        /// <param name="budgetMs">Milliseconds per frame before yielding (0 = never yield, &lt;0 = yield after every chunk).</param>
        public static System.Collections.IEnumerator BuildSteps(
            RegionHeightField hf, Material terrainMaterial, Texture2D control, Texture2D smooth,
            System.Action<GameObject> done, float budgetMs, ChunkBake[] bakes = null)
        {
            // Stall.Begin is also called after every resume further down, so marks recorded after
            // a yield start from that call rather than from the first one.
            Stall.Begin();
            var root = new GameObject("Island");
            // Copies the passed material so the per-island textures and floats set below do not
            // change the shared asset.
            var mat = new Material(terrainMaterial);
            mat.name = "Terrain (runtime)";
            mat.SetTexture("_Control", control);
            Stall.Mark("terrain material");
            mat.SetTexture("_AlbedoArr", Resources.Load<Texture2DArray>("Terrain/TerrainAlbedo"));
            Stall.Mark("load terrain albedo array");
            mat.SetTexture("_NormalArr", Resources.Load<Texture2DArray>("Terrain/TerrainNormal"));
            Stall.Mark("load terrain normal array");
            mat.SetFloat("_LevelHeight", 0.5f);
            mat.SetFloat("_Tile", 0.19f);
            mat.SetVector("_RegionSize", new Vector4(hf.RegionWidth, hf.RegionDepth, 0, 0));
            // A caller-supplied smooth texture skips the main-thread bake; passing null computes
            // and uploads one here, which also sets the static CPU copy used by RefreshTerrain.
            mat.SetTexture("_SmoothNormal", smooth != null ? smooth : BakeSmoothNormals(hf));
            Stall.Mark("smooth normals (main thread path)");

            // Grid nodes NX×NZ give one fewer quad per axis; with NX = 300 there are 299 quads, so
            // chunks start at x 0, 128 and 256 and the last one is 43 quads wide.
            int quadsX = hf.NX - 1, quadsZ = hf.NZ - 1;
            // TerrainLod receives each chunk's filter and meshes through Add, and RefreshTerrain
            // later finds this component on the same root.
            var lod = root.AddComponent<TerrainLod>();
            lod.Field = hf;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Running chunk index in z-then-x order, the same order ComputeChunkBakes fills its
            // array in, so bakes[ci] is the candidate for the current chunk.
            int ci = 0;
            for (int cz = 0; cz < quadsZ; cz += ChunkQuads)
                for (int cx = 0; cx < quadsX; cx += ChunkQuads)
                {
                    int qx = Mathf.Min(ChunkQuads, quadsX - cx), qz = Mathf.Min(ChunkQuads, quadsZ - cz);
                    // The name format "Chunk cx,cz" is parsed back by RefreshTerrain to recover
                    // the chunk origin, so changing it stops edits from rebuilding chunks.
                    var go = new GameObject($"Chunk {cx},{cz}");
                    go.transform.SetParent(root.transform, false);
                    MeshFilter mf;
                    Mesh m1, m2, m3;
                    // A bake is used only if it exists at this index and its origin matches;
                    // otherwise the fine mesh is built here, and this path passes no coarse LOD
                    // meshes to TerrainLod.
                    if (bakes != null && ci < bakes.Length && bakes[ci] != null && bakes[ci].Cx == cx && bakes[ci].Cz == cz)
                    {
                        // Clearing the array slot drops the reference to the plain arrays once
                        // they have been turned into meshes.
                        var bk = bakes[ci]; bakes[ci] = null; // release after consuming
                        m1 = MakeMesh(bk.Fine); m2 = MakeMesh(bk.Coarse1); m3 = MakeMesh(bk.Coarse2);
                        // UploadMeshData(false) keeps the CPU-side mesh data readable after the
                        // upload.
                        m1.UploadMeshData(false); m2.UploadMeshData(false); m3.UploadMeshData(false);
                        mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = m1;
                        lod.Add(mf, m1, cx, cz, qx, qz, m2, m3);
                    }
                    else
                    {
                        var mesh = BuildChunk(hf, cx, cz, qx, qz);
                        mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
                        lod.Add(mf, mesh, cx, cz, qx, qz);
                    }
                    ci++;
                    Stall.Mark("chunk meshes");
                    var mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = mat;
                    mr.shadowCastingMode = ShadowCastingMode.On;
                    mr.receiveShadows = true;
                    Stall.Mark($"terrain chunk {cx},{cz}");
                    // Three yield policies: zero never yields, a positive budget yields only after
                    // the stopwatch passes it, and a negative budget yields after every chunk.
                    if (budgetMs == 0f) continue;        // never yield
                    if (budgetMs > 0f && clock.Elapsed.TotalMilliseconds < budgetMs) continue;
                    yield return null;                   // one frame past budget, or every chunk when negative
                    clock.Restart();
                    Stall.Begin();
                }
            // done is invoked only after every chunk exists, so a caller driving this as a
            // coroutine gets the root just once, when the loop is over.
            done(root);
        }

        /// <summary>
        /// Main-thread shortcut over ComputeChunk; RefreshTerrain uses it with the defaults to
        /// rebuild a fine chunk.
        /// </summary>
        public static Mesh BuildChunk(RegionHeightField hf, int ox, int oz, int qx, int qz,
                                      int stride = 1, bool skirt = false)
        {
            return MakeMesh(ComputeChunk(hf, ox, oz, qx, qz, stride, skirt));
        }

        /// <summary>One chunk mesh as plain arrays (no Unity objects), so it can be
        /// computed on a worker thread.</summary>
        public sealed class MeshBake
        {
            /// <summary>
            /// Vertex positions in world units; N and UV are parallel to it, index for index.
            /// </summary>
            public Vector3[] V;
            public Vector3[] N;
            public Vector2[] UV;
            /// <summary>
            /// Triangle list, three indices per triangle, into V.
            /// </summary>
            public int[] T;
            /// <summary>
            /// Requests 32-bit indices; ComputeChunk sets it when the vertex count exceeds 65000,
            /// while coarse bakes always leave it false.
            /// </summary>
            public bool U32;
            public string Name;
        }
        /// <summary>One chunk's three LOD meshes, computed off-thread and uploaded on the main
        /// thread. BuildSteps uses a bake only when its Cx/Cz match the chunk being built;
        /// otherwise the chunk is rebuilt.</summary>
        public sealed class ChunkBake
        {
            /// <summary>
            /// Chunk origin in grid quads (Cx, Cz) and its size in quads (Qx, Qz), the same values
            /// BuildSteps derives for that chunk.
            /// </summary>
            public int Cx, Cz, Qx, Qz;
            /// <summary>
            /// Fine is the full-resolution mesh, and the two coarse meshes use the strides passed
            /// to ComputeChunkBakes with skirts on.
            /// </summary>
            public MeshBake Fine, Coarse1, Coarse2;
        }

        /// <summary>Plain-array output of <see cref="ComputeSmoothNormals"/>.</summary>
        public sealed class SmoothBake
        {
            /// <summary>
            /// Two half floats per texel, normal x then z, so the length is W * H * 2.
            /// </summary>
            public ushort[] Px;
            public int W;
            public int H;
            /// <summary>
            /// Mip data consumed by FillBackground; ComputeSmoothNormals leaves it null.
            /// </summary>
            public ushort[][] Mips;
        }

        /// <summary>Plain-array output of <see cref="ComputeControlMap"/>.</summary>
        public sealed class ControlBake
        {
            /// <summary>
            /// One texel per array entry in row-major order, W * H entries.
            /// </summary>
            public Color32[] Px;
            public int W;
            public int H;
            /// <summary>
            /// Mip data for FillBackground; ComputeControlMap does not set it.
            /// </summary>
            public Color32[][] Mips;
        }

        /// <summary>Plain-array output of <see cref="ComputeDepthMap"/>.</summary>
        public sealed class DepthBake
        {
            /// <summary>
            /// ComputeDepthMap fills exactly one of V16 and V8, and MakeDepthMap picks the texture
            /// format from which one is non-null.
            /// </summary>
            public ushort[] V16;
            public Color32[] V8;
            public int W;
            public int H;
            /// <summary>
            /// Mip data for FillBackground; ComputeDepthMap leaves it null, and FillBackground
            /// skips the depth texture while it is.
            /// </summary>
            public ushort[][] Mips;
        }

        /// <summary>The three background-bake result textures.</summary>
        public sealed class BackgroundTextures
        {
            /// <summary>
            /// Created empty by AllocateBackground and filled later by FillBackground.
            /// </summary>
            public Texture2D Control;
            public Texture2D Smooth;
            public Texture2D Depth;
            public int W;
            /// <summary>
            /// Texel size shared by all three textures, two texels per terrain tile on each axis.
            /// </summary>
            public int H;
        }

        /// <summary>Allocate the three background-bake result textures (main thread) — empty; the
        /// data is applied by <see cref="FillBackground"/>. Without <paramref name="r16"/> no depth texture is made.</summary>
        public static BackgroundTextures AllocateBackground(int tilesW, int tilesH, bool r16)
        {
            // Two texels per tile, matching the control, smooth-normal and depth bakes, so a
            // 100×80 tile terrain gives 200×160 textures.
            int w = tilesW * 2, h = tilesH * 2;
            var bt = new BackgroundTextures { W = w, H = h,
                Control = TextureStripes.Allocate("TerrainControl", w, h, TextureFormat.RGBA32, true, false, FilterMode.Trilinear),
                Smooth = TextureStripes.Allocate("SmoothNormals", w, h, TextureFormat.RGHalf, true, true, FilterMode.Trilinear) };
            // Depth stays null without R16, and FillBackground then skips the depth upload.
            bt.Depth = r16 ? TextureStripes.Allocate("WaterDepth", w, h, TextureFormat.R16, true, false, FilterMode.Trilinear) : null;
            LastBackground = bt;
            return bt;
        }

        /// <summary>Stripe-upload the precomputed mips into the background textures: control first,
        /// then smooth normals, then depth.</summary>
        public static System.Collections.IEnumerator FillBackground(BackgroundTextures t,
            ControlBake c, SmoothBake sm, DepthBake d)
        {
            // the smooth texture's CPU copy follows the new bake, so RefreshTerrain works on it
            s_smoothPx = sm.Px; s_smoothTex = t.Smooth; s_smoothW = sm.W; s_smoothH = sm.H;
            // Each Fill iterator is drained with one yield per step, so the three uploads are
            // spread over frames one after another.
            var it = TextureStripes.Fill(t.Control, TextureFormat.RGBA32, true, c.Mips, c.W, c.H, 4, 1);
            while (it.MoveNext()) yield return null;
            it = TextureStripes.Fill(t.Smooth, TextureFormat.RGHalf, true, sm.Mips, sm.W, sm.H, 4, 2);
            while (it.MoveNext()) yield return null;
            // Both checks are needed: the texture exists only when AllocateBackground had r16, and
            // the bake must carry mips.
            if (t.Depth != null && d.Mips != null)
            {
                it = TextureStripes.Fill(t.Depth, TextureFormat.R16, true, d.Mips, d.W, d.H, 2, 1);
                while (it.MoveNext()) yield return null;
            }
        }

        /// <summary>Turn a plain-array bake into a mesh (main thread: Unity Mesh API only).</summary>
        public static Mesh MakeMesh(MeshBake b)
        {
            // The index format must be set before triangles are assigned, or indices above 65535
            // cannot be stored.
            var m = new Mesh { name = b.Name, indexFormat = b.U32 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            m.vertices = b.V; m.normals = b.N;
            // Coarse bakes carry no UVs, so uv is set only when present.
            if (b.UV != null) m.uv = b.UV;
            m.triangles = b.T;
            // Bounds are recomputed from the assigned vertices; skirt vertices hanging below the
            // surface are included.
            m.RecalculateBounds();
            return m;
        }

        /// <summary>All chunk geometry for a region — the fine mesh and two coarse strides,
        /// no Unity objects — so it can be built off the main thread.</summary>
        public static ChunkBake[] ComputeChunkBakes(RegionHeightField hf, int stride1, int stride2)
        {
            // Uses the same chunk layout as BuildSteps, so the returned array lines up index for
            // index with its ci counter.
            int quadsX = hf.NX - 1, quadsZ = hf.NZ - 1;
            var list = new List<ChunkBake>();
            for (int cz = 0; cz < quadsZ; cz += ChunkQuads)
                for (int cx = 0; cx < quadsX; cx += ChunkQuads)
                {
                    int qx = Mathf.Min(ChunkQuads, quadsX - cx), qz = Mathf.Min(ChunkQuads, quadsZ - cz);
                    list.Add(new ChunkBake {
                        Cx = cx, Cz = cz, Qx = qx, Qz = qz,
                        Fine = ComputeChunk(hf, cx, cz, qx, qz, 1, false),
                        Coarse1 = ComputeChunk(hf, cx, cz, qx, qz, stride1, true),
                        Coarse2 = ComputeChunk(hf, cx, cz, qx, qz, stride2, true) });
                }
            // One entry per chunk: with 300×200 grid nodes that is 3×2 = 6 bakes, each holding
            // three meshes.
            return list.ToArray();
        }

        /// <summary>
        /// Any stride above 1 goes to the coarse path, which skips holes and graded tiles; stride 1
        /// builds one vertex per grid node in the chunk, including both edges, so neighbouring
        /// chunks share edge positions.
        /// </summary>
        public static MeshBake ComputeChunk(RegionHeightField hf, int ox, int oz, int qx, int qz,
                                            int stride, bool skirt)
        {
            if (stride > 1) return ComputeCoarseChunk(hf, ox, oz, qx, qz, stride, skirt);
            // A 128-quad chunk needs 129×129 = 16641 shared grid vertices.
            int vx = qx + 1, vz = qz + 1;
            var v = new Vector3[vx * vz];
            var n = new Vector3[vx * vz];
            var uv = new Vector2[vx * vz];
            float cs = 1f; // one grid cell = one quad at spacing 1
            for (int j = 0; j < vz; j++)
                for (int i = 0; i < vx; i++)
                {
                    // Chunk-local (i, j) is offset by the chunk origin to index the global height
                    // array, which is row-major with NX nodes per row.
                    int gi = ox + i, gj = oz + j;
                    float x = gi * cs, z = gj * cs;
                    v[j * vx + i] = new Vector3(x, hf.Y[gj * hf.NX + gi], z);
                    n[j * vx + i] = hf.NormalAt(x, z);
                    // UVs span the whole region from 0 to 1, not the chunk, so every chunk samples
                    // the region-wide textures at the matching spot.
                    uv[j * vx + i] = new Vector2(x / hf.RegionWidth, z / hf.RegionDepth);
                }
            // Sized for two triangles per quad; skipped and clipped tiles leave the tail unused,
            // which is trimmed below.
            var tris = new int[qx * qz * 6];
            int t = 0;
            List<Vector3> extraV = null, extraN = null;
            List<Vector2> extraUV = null;
            List<int> extraTris = null;
            for (int j = 0; j < qz; j++)
                for (int i = 0; i < qx; i++)
                {
                    // GradedCount is checked first so the per-tile lookup is only made when graded
                    // tiles exist.
                    if (hf.GradedCount > 0 && hf.IsGradedTile(ox + i, oz + j)) continue; // inside a building plinth mesh
                    if (hf.HoleCount > 0)
                    {
                        // A non-null result is a four-float rect in world x0, x1, z0, z1 order,
                        // which ClipTile cuts out of this tile.
                        float[] hole = hf.HoleOf(ox + i, oz + j);
                        if (hole != null)
                        {
                            // The extra lists are created lazily, so chunks without holes allocate
                            // nothing for them.
                            if (extraV == null)
                            {
                                extraV = new List<Vector3>(); extraN = new List<Vector3>();
                                extraUV = new List<Vector2>(); extraTris = new List<int>();
                            }
                            // The clipped pieces' indices start at v.Length, because their
                            // vertices are appended after every grid vertex when the arrays are
                            // merged below.
                            ClippedTile(hf, ox + i, oz + j, hole, v.Length, extraV, extraN, extraUV, extraTris);
                            continue;
                        }
                    }
                    // a is the tile's south-west node, b2 south-east, c north-west, d north-east;
                    // both triangles use the order sw, nw, se, the same winding ClipTile gives its
                    // output.
                    int a = j * vx + i, b2 = a + 1, c = a + vx, d = c + 1;
                    tris[t++] = a; tris[t++] = c; tris[t++] = b2;
                    tris[t++] = b2; tris[t++] = c; tris[t++] = d;
                }
            // After skipping, t is the count of indices written, so the array shrinks to exactly
            // that.
            if (t < tris.Length) System.Array.Resize(ref tris, t);
            if (extraV != null)
            {
                var v2 = new Vector3[v.Length + extraV.Count];
                var n2 = new Vector3[v2.Length];
                var uv2 = new Vector2[v2.Length];
                // Grid data comes first and the extra vertices after it, matching the baseIndex
                // offset used when their triangle indices were made.
                v.CopyTo(v2, 0); n.CopyTo(n2, 0); uv.CopyTo(uv2, 0);
                extraV.CopyTo(v2, v.Length); extraN.CopyTo(n2, v.Length); extraUV.CopyTo(uv2, v.Length);
                var full = new int[tris.Length + extraTris.Count];
                tris.CopyTo(full, 0); extraTris.CopyTo(full, tris.Length);
                v = v2; n = n2; uv = uv2; tris = full;
            }
            // The 65000 limit keeps a margin under the 16-bit index range; only chunks with many
            // clipped vertices can pass it.
            return new MeshBake { Name = "IslandChunk", U32 = v.Length > 65000, V = v, N = n, UV = uv, T = tris };
        }

        /// <summary>Clip one terrain tile against its hole rect and emit the surviving
        /// pieces as plain (unshared) triangles.</summary>
        static void ClippedTile(RegionHeightField hf, int gi, int gj, float[] hole, int baseIndex,
                                List<Vector3> V, List<Vector3> N, List<Vector2> UV, List<int> T)
        {
            // Tile corner coordinates at one world unit per tile, the same spacing ComputeChunk
            // uses.
            float cs = 1f, x0 = gi * cs, x1 = (gi + 1) * cs, z0 = gj * cs, z1 = (gj + 1) * cs;
            // tile SW, SE, NW, NE — Y is row-major z*NX+x
            var sw = new Vector3(x0, hf.Y[gj * hf.NX + gi], z0);
            // The +1 and +NX offsets step to the east node and the next row north in the node
            // grid.
            var se = new Vector3(x1, hf.Y[gj * hf.NX + gi + 1], z0);
            var nw = new Vector3(x0, hf.Y[(gj + 1) * hf.NX + gi], z1);
            var ne = new Vector3(x1, hf.Y[(gj + 1) * hf.NX + gi + 1], z1);
            foreach (var poly in ClipTile(sw, se, nw, ne, hole))
                foreach (var p in poly)
                {
                    // Every clipped vertex is its own entry, with no sharing between triangles;
                    // the index is taken before V.Add so it points at the vertex added next.
                    T.Add(baseIndex + V.Count); V.Add(p);
                    // Normals and UVs are sampled at each clipped vertex's own position, so cut
                    // edges shade like the surrounding grid.
                    N.Add(hf.NormalAt(p.x, p.z));
                    UV.Add(new Vector2(p.x / hf.RegionWidth, p.z / hf.RegionDepth));
                }
        }

        /// <summary>Clip each triangle half of a tile against an axis-aligned hole rect
        /// (x0, x1, z0, z1), keeping the parts outside it, and fan-triangulate them.
        /// Zero-area triangles are dropped; the rest are wound to face up.</summary>
        public static List<Vector3[]> ClipTile(Vector3 sw, Vector3 se, Vector3 nw, Vector3 ne, float[] hole)
        {
            // Tile bounds come from the corners; the hole rect may extend past them.
            float x0 = sw.x, x1 = se.x, z0 = sw.z, z1 = nw.z;
            var result = new List<Vector3[]>();
            // The same diagonal split as ComputeChunk (sw, nw, se and se, nw, ne), so clipped
            // tiles match the unclipped ones.
            var tris = new[] { new[] { sw, nw, se }, new[] { se, nw, ne } };
            // Cloned because the snapping below changes the rect and the caller's array must stay
            // as it was.
            hole = (float[])hole.Clone();
            // A hole edge within 1e-4 of the tile edge, or beyond it, is pushed a full unit
            // outside, so the sliver strip on that side clips to nothing instead of emitting
            // near-empty triangles.
            if (hole[0] < x0 + 1e-4f) hole[0] = x0 - 1f;
            if (hole[1] > x1 - 1e-4f) hole[1] = x1 + 1f;
            if (hole[2] < z0 + 1e-4f) hole[2] = z0 - 1f;
            if (hole[3] > z1 - 1e-4f) hole[3] = z1 + 1f;
            foreach (var bt in tris)
            {
                var tri = new List<Vector3>(bt);
                // The part outside the hole is split into four regions that do not overlap: a west
                // of hole[0], b east of hole[1], and the middle band between them cut into c south
                // of hole[2] and d north of hole[3].
                var a = ClipAxis(tri, 0, hole[0], keepLess: true);
                var b = ClipAxis(tri, 0, hole[1], keepLess: false);
                // The band keeps x between hole[0] and hole[1]; only this band is clipped on z, so
                // corner regions are not produced twice.
                var mid = ClipAxis(ClipAxis(tri, 0, hole[0], keepLess: false), 0, hole[1], keepLess: true);
                var c = ClipAxis(mid, 2, hole[2], keepLess: true);
                var d = ClipAxis(mid, 2, hole[3], keepLess: false);
                foreach (var poly in new[] { a, b, c, d })
                    for (int k = 1; k + 1 < poly.Count; k++)
                    {
                        var p0 = poly[0]; var p1 = poly[k]; var p2 = poly[k + 1];
                        // Sign check: for sw(0,0), nw(0,1), se(1,0) this gives +1, so a positive
                        // value is the same winding as the grid triangles.
                        float area = Vector3.Cross(p1 - p0, p2 - p0).y; // twice top area, signed
                        if (Mathf.Abs(area) < 1e-9f) continue;
                        // Swapping the last two points flips a negative result to that same
                        // winding.
                        if (area < 0) { var tmp = p1; p1 = p2; p2 = tmp; }
                        result.Add(new[] { p0, p1, p2 });
                    }
            }
            return result;
        }

        /// <summary>
        /// Clips a polygon against one axis-aligned half-plane on x (axis 0) or z (axis 2), keeping
        /// vertices at or below the limit when keepLess is set, else at or above it, and adding an
        /// interpolated point at each crossing edge.
        /// </summary>
        static List<Vector3> ClipAxis(List<Vector3> poly, int axis, float limit, bool keepLess)
        {
            var output = new List<Vector3>();
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                var cur = poly[i];
                // The modulo wraps the last edge back to the first vertex, so the polygon stays
                // closed.
                var next = poly[(i + 1) % n];
                float s = axis == 0 ? cur.x : cur.z;
                float e = axis == 0 ? next.x : next.z;
                bool curIn = keepLess ? s <= limit : s >= limit;
                bool nextIn = keepLess ? e <= limit : e >= limit;
                if (curIn) output.Add(cur);
                // A crossing means one end is on each side, so e differs from s and the division
                // below is finite.
                if (curIn != nextIn)
                {
                    // Fraction along the edge where it meets the limit: s = 0, e = 2, limit 0.5
                    // gives f = 0.25.
                    float f = (limit - s) / (e - s);
                    // Lerp interpolates y along with x and z, so the new point lies on the
                    // original triangle's plane.
                    output.Add(Vector3.Lerp(cur, next, f));
                }
            }
            return output;
        }

        // --- coarse-LOD mesh: every (stride)-th node, optional skirt ---
        static MeshBake ComputeCoarseChunk(RegionHeightField hf, int ox, int oz, int qx, int qz,
                                           int stride, bool skirt)
        {
            // Quads per axis round up: qx = 43 with stride 4 gives 11 columns, and the last column
            // is narrower because its far node is clamped to the chunk edge below.
            int cols = Mathf.CeilToInt((float)qx / stride), rows = Mathf.CeilToInt((float)qz / stride);
            int vx = cols + 1, vz = rows + 1;
            // One skirt vertex per rim node: the perimeter walk visits cols + rows + cols + rows
            // nodes.
            int skirtVerts = skirt ? 2 * (cols + rows) : 0;
            var v = new Vector3[vx * vz + skirtVerts];
            var n = new Vector3[v.Length];
            float cs = 1f;
            for (int j = 0; j < vz; j++)
                for (int i = 0; i < vx; i++)
                {
                    // Clamping keeps the last row and column on the chunk's true edge (ox + 44
                    // becomes ox + 43 in the example above), so coarse and fine chunks share their
                    // border positions.
                    int gi = Mathf.Min(ox + i * stride, ox + qx);
                    int gj = Mathf.Min(oz + j * stride, oz + qz);
                    float x = gi * cs, z = gj * cs;
                    v[j * vx + i] = new Vector3(x, hf.Y[gj * hf.NX + gi], z);
                    n[j * vx + i] = hf.NormalAt(x, z);
                }
            // Only a starting capacity; the list grows if the skirt adds more indices.
            var tris = new List<int>(cols * rows * 6 + skirtVerts * 6);
            // Same triangle layout as the fine grid, one quad per stride cell, with no hole
            // clipping or graded-tile skipping.
            for (int j = 0; j < rows; j++)
                for (int i = 0; i < cols; i++)
                {
                    int a = j * vx + i, b2 = a + 1, c = a + vx, d = c + 1;
                    tris.Add(a); tris.Add(c); tris.Add(b2);
                    tris.Add(b2); tris.Add(c); tris.Add(d);
                }
            // Skirt: a vertical curtain walking the perimeter, dropped SkirtDepth below each
            // rim node. Each quad is emitted with both windings so it covers cracks against
            // a finer neighbour from either side.
            if (skirt)
            {
                // Skirt vertices follow the grid vertices in the array.
                int skirtStart = vx * vz;
                var rim = new List<int>();                    // grid indices around the perimeter
                // The four loops walk the rim once in order: south row west to east, east column
                // south to north, north row east to west, west column north to south, without
                // repeating a corner.
                for (int i = 0; i < cols; i++) rim.Add(i);
                for (int j = 0; j < rows; j++) rim.Add(j * vx + cols);
                for (int i = cols; i > 0; i--) rim.Add(rows * vx + i);
                for (int j = rows; j > 0; j--) rim.Add(j * vx);
                for (int k = 0; k < rim.Count; k++)
                {
                    // Each skirt vertex copies its rim vertex's normal so the curtain shades like
                    // the surface edge above it.
                    v[skirtStart + k] = v[rim[k]] - new Vector3(0, SkirtDepth, 0);
                    n[skirtStart + k] = n[rim[k]];
                }
                for (int k = 0; k < rim.Count; k++)
                {
                    // The modulo joins the last rim node to the first, closing the curtain around
                    // the chunk.
                    int k2 = (k + 1) % rim.Count, ti = rim[k], tj = rim[k2];
                    int bi = skirtStart + k, bj = skirtStart + k2;
                    tris.Add(ti); tris.Add(bi); tris.Add(tj);
                    tris.Add(tj); tris.Add(bi); tris.Add(bj);
                    tris.Add(ti); tris.Add(tj); tris.Add(bi);
                    tris.Add(tj); tris.Add(bj); tris.Add(bi);
                }
            }
            // No UV array is filled here, so MakeMesh leaves the coarse mesh without UVs.
            return new MeshBake { Name = $"IslandChunkLod{stride}", U32 = false, V = v, N = n, T = tris.ToArray() };
        }

        // --- ground colour texture: TexPerTile x TexPerTile texels per tile ---

        static Texture2D PaintGround(RegionHeightField hf)
        {
            // Sized from the terrain's tile grid at TexPerTile texels per tile on each axis.
            int svw = hf.Terrain.Width * TexPerTile, svh = hf.Terrain.Height * TexPerTile;
            var px = new Color32[svw * svh];
            // water-distance fields read by Ground, released after the paint
            s_saltD = RegionGenerator.SaltDistance(hf.Terrain, 14);
            s_freshD = RegionGenerator.FreshDistance(hf.Terrain, 24);
            for (int y = 0; y < svh; y++)
                for (int x = 0; x < svw; x++)
                    // world position of this texel's centre: tile width 1 world unit
                    px[y * svw + x] = Ground(hf, (x + 0.5f) / TexPerTile, (y + 0.5f) / TexPerTile, x, y);
            // Nulling these fields makes any later Ground call treat every tile as not nearer
            // fresh water.
            s_saltD = null; s_freshD = null;
            var tex = new Texture2D(svw, svh, TextureFormat.RGBA32, true, false)
            {
                name = "IslandGround", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 8
            };
            tex.SetPixels32(px);
            // Apply(true, false) builds the mip chain and keeps the texture readable.
            tex.Apply(true, false);
            return tex;
        }

        /// <summary>
        /// Works out one ground colour from height, water class, slope, tree cover and noise: below
        /// zero it picks lake or sea bed, and above it blends grass, forest, rock and sand by
        /// weights and multiplies in a per-texel grain.
        /// </summary>
        static Color Ground(RegionHeightField hf, float wx, float wz, int px, int py)
        {
            float height = hf.HeightAt(wx, wz, false);
            byte waterClass = hf.WaterClassAt(wx, wz);
            float broad = Noise(wx, wz, 0.045f, 3.1f);
            float mid = Noise(wx, wz, 0.19f, 8.2f);
            float fine = Noise(wx, wz, 0.9f, 1.7f);
            // Grain is a Perlin factor on texel indices ranging from 0.93 to 1.07, which breaks up
            // flat colour areas.
            float grain = 0.93f + 0.14f * Mathf.PerlinNoise(px * 0.8f, py * 0.8f);
            // Tile rows are flipped against world z (row = Height - wz), the same way
            // ComputeControlMap indexes the terrain arrays, and both axes are clamped into the
            // grid.
            int tile = Mathf.Clamp((int)(hf.Terrain.Height - wz), 0, hf.Terrain.Height - 1) * hf.Terrain.Width
                     + Mathf.Clamp((int)wx, 0, hf.Terrain.Width - 1);
            if (height < 0f)
            {
                // under water: lake bed or sea bed
                bool lake = waterClass == 2 || waterClass == 0 && s_freshD != null && s_freshD[tile] < s_saltD[tile];
                // Depth reaches 1 at 3.2 units down; at height -1.6 it is 0.5, and its square root
                // of about 0.71 sets the sea-bed blend toward the deep colour.
                float depth = Mathf.Clamp01(-height / 3.2f);
                Color bed = lake ? Color.Lerp(LakeShore, LakeBed, Mathf.Clamp01(-height / 0.6f))
                                 : Color.Lerp(SeabedShallow, SeabedDeep, Mathf.Sqrt(depth));
                return bed * (0.9f + 0.2f * mid) * grain;
            }
            Vector3 normal = hf.NormalAt(wx, wz);
            // Slope is 0 on flat ground and rises as the normal tilts.
            float slope = 1f - normal.y;
            bool nearFresh = s_freshD != null && s_freshD[tile] < s_saltD[tile];
            // Ground just above the water line, below 0.12, becomes a wet-to-dry sand ramp unless
            // fresh water is nearer than salt water.
            if (height < 0.12f && !nearFresh)
                return Color.Lerp(WetSand, Sand, height / 0.12f) * grain;
            // Sand weight fades from 1 at height 0.15 to 0 at 0.75; at 0.45 it is 0.5, and it is
            // zero near fresh water.
            float beach = nearFresh ? 0f : Mathf.Clamp01((0.75f - height) / 0.6f);
            Color grass = Color.Lerp(Color.Lerp(GrassLush, GrassMid, Mathf.Clamp01(broad * 1.4f + height * 0.05f)),
                                     GrassDry, Mathf.Clamp01((height - 4f) / 9f) * (0.4f + mid * 0.6f))
                          * (0.88f + 0.24f * mid);
            // Forest needs tree cover above 0.25, reaches full weight at about 0.7, and fades out
            // as slope goes from 0.12 to about 0.29.
            float forest = Mathf.Clamp01((hf.TreeCoverAt(wx, wz) - 0.25f) * 2.2f) * (0.7f + 0.3f * fine)
                           * (1f - Mathf.Clamp01((slope - 0.12f) * 6f));
            Color vegetation = Color.Lerp(grass, Forest * (0.8f + 0.5f * fine), forest);
            // Rock weight comes from slope (full at about 0.28) plus up to 0.7 more for heights
            // from 14 to 20; the sum is clamped below.
            float rockWeight = Mathf.Clamp01((slope - 0.1f) * 5.5f) + Mathf.Clamp01((height - 14f) / 6f) * 0.7f;
            Color rock = Color.Lerp(Rock, RockHigh, Mathf.Clamp01((height - 8f) / 14f)) * (0.85f + 0.3f * fine);
            // Sand is laid over the vegetation and rock mix, but dense forest halves its weight.
            return Color.Lerp(Color.Lerp(vegetation, rock, Mathf.Clamp01(rockWeight)), Sand, beach * (1f - forest * 0.5f)) * grain;
        }

        /// <summary>
        /// Fixed palette colours blended by Ground.
        /// </summary>
        static readonly Color Sand = new Color(0.8f, 0.72f, 0.52f);
        static readonly Color WetSand = new Color(0.56f, 0.49f, 0.34f);
        static readonly Color SeabedShallow = new Color(0.72f, 0.66f, 0.48f);
        static readonly Color SeabedDeep = new Color(0.1f, 0.17f, 0.24f);
        static readonly Color LakeBed = new Color(0.3f, 0.34f, 0.24f);
        static readonly Color LakeShore = new Color(0.4f, 0.38f, 0.27f);
        static readonly Color GrassLush = new Color(0.27f, 0.45f, 0.16f);
        static readonly Color GrassMid = new Color(0.4f, 0.5f, 0.2f);
        static readonly Color GrassDry = new Color(0.58f, 0.52f, 0.3f);
        static readonly Color Rock = new Color(0.47f, 0.43f, 0.38f);
        static readonly Color RockHigh = new Color(0.62f, 0.59f, 0.55f);
        static readonly Color Forest = new Color(0.09f, 0.26f, 0.09f);

        /// <summary>Terrain control map, 2x2 texels per tile: R = tree cover, G = blurred nearness
        /// to salt water, B = blurred nearness to fresh water, A = 255 on water class 2 and on
        /// land nearer fresh than salt water, else the shore beach strength.</summary>
        public static ControlBake ComputeControlMap(RegionHeightField hf)
        {
            // Control texels are 2×2 per tile, matching AllocateBackground.
            int tw = hf.Terrain.Width, th = hf.Terrain.Height;
            int texW = tw * 2, texH = th * 2;
            var px = new Color32[texW * texH];
            // The caps passed here, 14 and 24, are the same numbers used below to normalise salt
            // and fresh nearness.
            int[] saltD = RegionGenerator.SaltDistance(hf.Terrain, 14);
            int[] freshD = RegionGenerator.FreshDistance(hf.Terrain, 24);
            var saltNear = new float[texW * texH];
            var freshNear = new float[texW * texH];
            // Uses the same 18-step cap as the beach falloff below.
            var prox = MouthDistance(hf.Terrain, 18);
            // beach strength on water tiles within 18 steps of a mouth
            var beachBase = new float[tw * th];
            for (int k = 0; k < beachBase.Length; k++)
                if (hf.Terrain.Water[k] == 1 && prox[k] <= 18) beachBase[k] = 1f - prox[k] / 18f;
            // blur, normalised by the blurred water mask so land does not dilute it
            var beachWeight = new float[tw * th];
            for (int k = 0; k < beachWeight.Length; k++) beachWeight[k] = hf.Terrain.Water[k] == 1 ? 1f : 0f;
            // Four passes of a radius-6 box blur on both arrays; dividing one by the other gives
            // an average over water tiles only.
            for (int pass = 0; pass < 4; pass++)
            {
                BoxBlur(beachBase, tw, th, 6);
                BoxBlur(beachWeight, tw, th, 6);
            }
            for (int k = 0; k < beachBase.Length; k++)
                beachBase[k] = beachWeight[k] > 1e-4f ? Mathf.Clamp01(beachBase[k] / beachWeight[k]) : 0f;
            // land tiles take the strongest beach value within 3 tiles
            var beachLand = (float[])beachBase.Clone();
            for (int ty = 0; ty < th; ty++)
                for (int tx = 0; tx < tw; tx++)
                {
                    int t = ty * tw + tx;
                    // Only land tiles (class 0) take the neighbourhood maximum; water tiles keep
                    // their blurred value.
                    if (hf.Terrain.Water[t] != 0) continue;
                    float m = 0f;
                    // The 7×7 window (±3 tiles) lets beach colour reach a few tiles inland from
                    // the shore.
                    for (int oy = -3; oy <= 3; oy++)
                        for (int ox = -3; ox <= 3; ox++)
                        {
                            int jx = tx + ox, jy = ty + oy;
                            if (jx < 0 || jy < 0 || jx >= tw || jy >= th) continue;
                            m = Mathf.Max(m, beachBase[jy * tw + jx]);
                        }
                    beachLand[t] = m;
                }
            for (int v = 0; v < texH; v++)
                for (int u = 0; u < texW; u++)
                {
                    // Each texel's centre in world units: texel u = 3 sits at x = 1.75, inside
                    // tile 1.
                    float wx = (u + 0.5f) / 2f, wz = (v + 0.5f) / 2f;
                    int tx = Mathf.Min(tw - 1, u / 2);
                    // The terrain row index is flipped against texel v, matching the row flip
                    // Ground uses.
                    int ti = (th - 1 - Mathf.Min(th - 1, v / 2)) * tw + tx;
                    byte tree = (byte)Mathf.RoundToInt(Mathf.Clamp01(hf.TreeCoverAt(wx, wz)) * 255f);
                    // Nearness is 1 on the water and 0 at the cap or beyond: a salt distance of 7
                    // gives 0.5.
                    float salt = 1f - Mathf.Clamp01(saltD[ti] / 14f);
                    float fresh = 1f - Mathf.Clamp01(freshD[ti] / 24f);
                    byte water = hf.Terrain.Water[ti];
                    // Water class 2, and land nearer fresh than salt water, get full alpha;
                    // everything else gets at most 0.3 of full scale from the beach strength.
                    byte alpha = water == 2 || water == 0 && freshD[ti] < saltD[ti]
                        ? (byte)255
                        : (byte)Mathf.RoundToInt(beachLand[ti] * 0.3f * 255f);
                    // Green and blue are left at 0 here and written after the nearness fields are
                    // blurred.
                    px[v * texW + u] = new Color32(tree, 0, 0, alpha);
                    saltNear[v * texW + u] = salt;
                    freshNear[v * texW + u] = fresh;
                }
            // Two radius-3 passes on the texel grid soften the tile steps in the distance fields.
            for (int pass = 0; pass < 2; pass++)
            {
                BoxBlur(saltNear, texW, texH, 3);
                BoxBlur(freshNear, texW, texH, 3);
            }
            for (int k = 0; k < px.Length; k++)
            {
                px[k].g = (byte)Mathf.RoundToInt(Mathf.Clamp01(saltNear[k]) * 255f);
                px[k].b = (byte)Mathf.RoundToInt(Mathf.Clamp01(freshNear[k]) * 255f);
            }
            return new ControlBake { Px = px, W = texW, H = texH };
        }

        /// <summary>
        /// Runs the compute and upload halves of the control map one after the other on the calling
        /// thread.
        /// </summary>
        public static Texture2D BakeControlMap(RegionHeightField hf)
        {
            return MakeControlMap(ComputeControlMap(hf));
        }

        /// <summary>Main-thread half of the control-map path: upload the bake as a texture.</summary>
        public static Texture2D MakeControlMap(ControlBake b)
        {
            // The texture is created linear (last argument true), so the shader reads the stored
            // bytes without sRGB conversion.
            var tex = new Texture2D(b.W, b.H, TextureFormat.RGBA32, true, true)
            {
                name = "TerrainControl", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear
            };
            tex.SetPixels32(b.Px);
            // Apply(true, false) builds mips and keeps the texture readable.
            tex.Apply(true, false);
            return tex;
        }

        /// <summary>
        /// Builds one upward normal per half-tile texel from central differences of SmoothHeightAt,
        /// replacing it with GradedNormal on graded tiles, and stores only x and z as half floats.
        /// </summary>
        public static SmoothBake ComputeSmoothNormals(RegionHeightField hf)
        {
            const int SenS = 2;
            int w = hf.Terrain.Width * SenS, h = hf.Terrain.Height * SenS;
            // smoothed heights at every texel, with a one-texel border
            var hgt = new float[(w + 2) * (h + 2)];
            // Running i and j from -1 to w and h fills the border, so edge texels still have
            // neighbours on both sides.
            for (int j = -1; j <= h; j++)
                for (int i = -1; i <= w; i++)
                    hgt[(j + 1) * (w + 2) + (i + 1)] = hf.SmoothHeightAt((i + 0.5f) / SenS, (j + 0.5f) / SenS);
            var px = new ushort[w * h * 2];
            float cell = 1f;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int o = (j + 1) * (w + 2) + (i + 1);
                    // The two samples in each difference are two texels, or one world unit, apart,
                    // so the gradient is dh / 1 and matches cell = 1 in the vector below.
                    float dhx = hgt[o + 1] - hgt[o - 1], dhz = hgt[o + w + 2] - hgt[o - (w + 2)];
                    // For a unit normal, y can be rebuilt as sqrt(1 - x² - z²), so only x and z
                    // are kept.
                    var vn = new Vector3(-dhx, cell, -dhz).normalized;
                    // graded tiles use the plinth's own normal
                    if (hf.GradedCount > 0 && hf.IsGradedTile(i / SenS, j / SenS)) vn = hf.GradedNormal(i / SenS, j / SenS);
                    px[(j * w + i) * 2] = Mathf.FloatToHalf(vn.x);
                    px[(j * w + i) * 2 + 1] = Mathf.FloatToHalf(vn.z);
                }
            return new SmoothBake { Px = px, W = w, H = h, Mips = null };
        }

        /// <summary>
        /// Uploads a smooth-normal bake and keeps its array as the CPU copy that RefreshTerrain
        /// edits, replacing any earlier one.
        /// </summary>
        public static Texture2D MakeSmoothNormals(SmoothBake b)
        {
            var tex = new Texture2D(b.W, b.H, TextureFormat.RGHalf, true, linear: true)
            {
                name = "SmoothNormals", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear
            };
            // SetPixelData copies the ushort array straight into mip 0, two half floats per RGHalf
            // texel.
            tex.SetPixelData(b.Px, 0);
            tex.Apply(true, false);
            // Keeping the same array, not a copy, lets RefreshTerrain change it in place and
            // upload it again.
            s_smoothPx = b.Px;
            s_smoothTex = tex;
            s_smoothW = b.W; s_smoothH = b.H;
            return tex;
        }

        /// <summary>Compute and upload the smooth-normal texture on the main thread.</summary>
        public static Texture2D BakeSmoothNormals(RegionHeightField hf)
        {
            return MakeSmoothNormals(ComputeSmoothNormals(hf));
        }

        /// <summary>Re-derive the smooth normals around a changed grid range and rebuild the
        /// terrain chunks that range touches.</summary>
        public static void RefreshTerrain(GameObject root, RegionHeightField hf, int gx0, int gz0, int gx1, int gz1, bool smoothNormals = true)
        {
            // Recomputes the smooth normals only when a CPU copy from MakeSmoothNormals or
            // FillBackground exists; chunk meshes are rebuilt either way.
            if (root == null) return;
            // Fast path: rebuild smooth normals ONLY over the changed grid range into
            // the existing texture's pixels, then re-upload.
            if (smoothNormals && s_smoothPx != null && s_smoothTex != null)
            {
                int sw = s_smoothW, sh = s_smoothH;   // smooth texture: 2 texels/tile
                // Pads the grid range by 3 tiles and scales it to texels: gx0 = 10 and gx1 = 12
                // give texels 14 to 31, clamped to the texture.
                int x0 = Mathf.Max(0, (gx0 - 3) * 2), z0 = Mathf.Max(0, (gz0 - 3) * 2);
                int x1 = Mathf.Min(sw - 1, (gx1 + 3) * 2 + 1), z1 = Mathf.Min(sh - 1, (gz1 + 3) * 2 + 1);
                // Two extra rows and columns give the one-texel border the central differences
                // need.
                int rw = x1 - x0 + 3, rh = z1 - z0 + 3;
                var hgt = new float[rw * rh];
                for (int j = 0; j < rh; j++)
                    for (int i = 0; i < rw; i++)
                        hgt[j * rw + i] = hf.SmoothHeightAt((x0 - 1 + i + 0.5f) / 2f, (z0 - 1 + j + 0.5f) / 2f);
                float cell = 1f;
                for (int j = z0; j <= z1; j++)
                    for (int i = x0; i <= x1; i++)
                    {
                        int o = (j - z0 + 1) * rw + (i - x0 + 1);
                        // Differences and the graded-tile override match ComputeSmoothNormals, so
                        // texels rebuilt here equal what a full bake would produce.
                        float dhx = hgt[o + 1] - hgt[o - 1], dhz = hgt[o + rw] - hgt[o - rw];
                        var vn = new Vector3(-dhx, cell, -dhz).normalized;
                        if (hf.GradedCount > 0 && hf.IsGradedTile(i / 2, j / 2)) vn = hf.GradedNormal(i / 2, j / 2);
                        s_smoothPx[(j * sw + i) * 2] = Mathf.FloatToHalf(vn.x);
                        s_smoothPx[(j * sw + i) * 2 + 1] = Mathf.FloatToHalf(vn.z);
                    }
                // The whole array is uploaded again, not just the changed rectangle, and Apply
                // rebuilds every mip.
                s_smoothTex.SetPixelData(s_smoothPx, 0);
                s_smoothTex.Apply(true, false);
            }
            int quadsX = hf.NX - 1, quadsZ = hf.NZ - 1;
            // Only children named by BuildSteps count; anything else under the root is skipped.
            foreach (Transform child in root.transform)
            {
                if (!child.name.StartsWith("Chunk ")) continue;
                // Substring(6) drops the six-character "Chunk " prefix, leaving "cx,cz".
                var parts = child.name.Substring(6).Split(',');
                int cx = int.Parse(parts[0]), cz = int.Parse(parts[1]);
                int qx = Mathf.Min(ChunkQuads, quadsX - cx), qz = Mathf.Min(ChunkQuads, quadsZ - cz);
                // Only rebuild chunks the changed grid range can touch (+1 quad to
                // catch cross-boundary bends).
                if (cx > gx1 + 1 || cx + qx < gx0 - 1 || cz > gz1 + 1 || cz + qz < gz0 - 1) continue;
                var mf = child.GetComponent<MeshFilter>();
                var old = mf.sharedMesh;
                // Only the fine stride-1 mesh is rebuilt; coarse LOD meshes are not recomputed
                // here.
                var fresh = BuildChunk(hf, cx, cz, qx, qz);
                mf.sharedMesh = fresh;
                var lod = root.GetComponent<TerrainLod>();
                // With a TerrainLod present the new mesh goes through Replaced; the old mesh is
                // destroyed here only when there is no TerrainLod.
                if (lod != null) lod.Replaced(mf, fresh);
                else if (old != null) Object.Destroy(old);
            }
        }

        /// <summary>Steps from each water-class-1 tile to the nearest one bordering water
        /// class 2, capped at <paramref name="cap"/>; steps through a channel cost nothing.</summary>
        static int[] MouthDistance(RegionTerrain t, int cap)
        {
            // Returns cap + 1 for tiles it never reaches, and for every tile that is not water
            // class 1.
            int tw = t.Width, th = t.Height;
            var d = new int[tw * th];
            for (int i = 0; i < d.Length; i++) d[i] = cap + 1;
            var q = new System.Collections.Generic.Queue<int>();
            for (int y = 0; y < th; y++)
                for (int x = 0; x < tw; x++)
                {
                    int i = y * tw + x;
                    // Seeds are class 1 tiles with a class 2 tile among their four direct
                    // neighbours, at distance 0.
                    if (t.Water[i] == 1 &&
                        ((x > 0 && t.Water[i - 1] == 2) || (x < tw - 1 && t.Water[i + 1] == 2)
                      || (y > 0 && t.Water[i - tw] == 2) || (y < th - 1 && t.Water[i + tw] == 2)))
                    { d[i] = 0; q.Enqueue(i); }
                }
            // 0-1 BFS: zero-cost steps go to the front, unit steps to the back
            var nodes = new System.Collections.Generic.LinkedList<int>();
            // A linked list works as the double-ended queue: zero-cost neighbours go to the front
            // and unit-cost ones to the back, so tiles come off in order of distance.
            foreach (int s in q) nodes.AddLast(s);
            while (nodes.Count > 0)
            {
                int cur = nodes.First.Value;
                nodes.RemoveFirst();
                int cx = cur % tw, cz = cur / tw;
                // Tiles at the cap are not expanded, so no distance grows beyond it.
                if (d[cur] >= cap) continue;
                int[] nb = { cx > 0 ? cur - 1 : -1, cx < tw - 1 ? cur + 1 : -1,
                             cz > 0 ? cur - tw : -1, cz < th - 1 ? cur + tw : -1 };
                foreach (int n in nb)
                {
                    if (n < 0 || t.Water[n] != 1) continue;
                    // The step cost depends on the neighbour being entered: a tile inside a
                    // channel, judged over 22 tiles, costs 0.
                    int step = InChannel(t, n % tw, n / tw, 22) ? 0 : 1;
                    // A tile may be queued more than once; a later, smaller distance overwrites
                    // the earlier one before it is expanded.
                    if (d[n] > d[cur] + step) { d[n] = d[cur] + step; if (step == 0) nodes.AddFirst(n); else nodes.AddLast(n); }
                }
            }
            return d;
        }

        /// <summary>True when (x,y) has water class 0 within r tiles on both sides along
        /// one of four axes (horizontal, vertical, both diagonals).</summary>
        static bool InChannel(RegionTerrain t, int x, int y, int r)
        {
            int tw = t.Width, th = t.Height;
            // The four direction vectors: east-west, north-south and the two diagonals.
            int[,] ax = { { 1, 0 }, { 0, 1 }, { 1, 1 }, { 1, -1 } };
            for (int d = 0; d < 4; d++)
            {
                bool a = false, b = false;
                // The loop stops early once land is found on both sides; for example, class 0 five
                // tiles east and eight west makes the first axis true.
                for (int s = 1; s <= r && !(a && b); s++)
                {
                    int xa = x + ax[d, 0] * s, ya = y + ax[d, 1] * s;
                    int xb = x - ax[d, 0] * s, yb = y - ax[d, 1] * s;
                    if (!a && xa >= 0 && ya >= 0 && xa < tw && ya < th && t.Water[ya * tw + xa] == 0) a = true;
                    if (!b && xb >= 0 && yb >= 0 && xb < tw && yb < th && t.Water[yb * tw + xb] == 0) b = true;
                }
                if (a && b) return true;
            }
            return false;
        }

        /// <summary>
        /// Separable box blur of radius r in place, first along rows into tmp, then along columns
        /// back into a; out-of-range samples take the edge value.
        /// </summary>
        static void BoxBlur(float[] a, int w, int h, int r)
        {
            var tmp = new float[a.Length];
            // Each output is the mean of a window of 2r + 1 samples: radius 6 averages 13.
            float inv = 1f / (2 * r + 1);
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                float sum = 0f;
                // Fills the running sum for the window centred on x = 0, with negative offsets
                // clamped to the first sample.
                for (int dx = -r; dx <= r; dx++) sum += a[row + Mathf.Clamp(dx, 0, w - 1)];
                for (int x = 0; x < w; x++)
                {
                    tmp[row + x] = sum * inv;
                    // Slides the window one step: it adds the sample entering at x + r + 1 and
                    // removes the one leaving at x - r, both clamped to the row, so each row costs
                    // O(w) whatever r is.
                    sum += a[row + Mathf.Min(x + r + 1, w - 1)] - a[row + Mathf.Max(x - r, 0)];
                }
            }
            for (int x = 0; x < w; x++)
            {
                float sum = 0f;
                // Same as the row pass, but reading the row results in tmp down each column.
                for (int dy = -r; dy <= r; dy++) sum += tmp[Mathf.Clamp(dy, 0, h - 1) * w + x];
                for (int y = 0; y < h; y++)
                {
                    a[y * w + x] = sum * inv;
                    sum += tmp[Mathf.Min(y + r + 1, h - 1) * w + x] - tmp[Mathf.Max(y - r, 0) * w + x];
                }
            }
        }

        /// <summary>
        /// Scales world coordinates by the frequency and adds an offset (70% of it on z), so the
        /// same coordinates land in different parts of the Perlin field for each call with
        /// different arguments.
        /// </summary>
        static float Noise(float x, float z, float scale, float off) =>
            Mathf.PerlinNoise(x * scale + off, z * scale + off * 0.7f);

        /// <summary>Compute and upload the water-depth texture on the main thread.</summary>
        public static Texture2D BakeDepthMap(RegionHeightField hf, float maxDepth)
        {
            // Runs the compute and upload halves of the depth map one after the other on the
            // calling thread.
            return MakeDepthMap(ComputeDepthMap(hf, maxDepth));
        }

        /// <summary>Plain-array core of <see cref="BakeDepthMap"/>: depth below zero height per
        /// half-tile texel, normalised to <paramref name="maxDepth"/>. R16 when supported, grey
        /// RGBA32 otherwise; a null <paramref name="r16Support"/> asks the platform.</summary>
        public static DepthBake ComputeDepthMap(RegionHeightField hf, float maxDepth,
                                                bool? r16Support = null)
        {
            // Two texels per tile, matching the other background textures.
            int texW = hf.Terrain.Width * 2, texH = hf.Terrain.Height * 2;
            // An explicit r16Support decides the format without querying SystemInfo; null makes
            // the call query it.
            bool r16 = r16Support ?? SystemInfo.SupportsTextureFormat(TextureFormat.R16);
            var px16 = r16 ? new ushort[texW * texH] : null;
            var px8 = r16 ? null : new Color32[texW * texH];
            for (int y = 0; y < texH; y++)
                for (int x = 0; x < texW; x++)
                {
                    // Land gives a negative depth, clamped to 0; with maxDepth 4, height -1 gives
                    // 0.25.
                    float depth = Mathf.Clamp01(-hf.HeightAt((x + 0.5f) / 2f, (y + 0.5f) / 2f, false) / maxDepth);
                    if (r16)
                    {
                        // 16-bit storage: 0.25 × 65535 rounds to 16384.
                        px16[y * texW + x] = (ushort)Mathf.RoundToInt(depth * 65535f);
                    }
                    else
                    {
                        // 8-bit fallback: 0.25 × 255 rounds to 64, written to red, green and blue
                        // with alpha 255.
                        byte d = (byte)Mathf.RoundToInt(depth * 255f);
                        px8[y * texW + x] = new Color32(d, d, d, 255);
                    }
                }
            return new DepthBake { V16 = px16, V8 = px8, W = texW, H = texH, Mips = null };
        }

        /// <summary>Main-thread half of the depth-map path: upload the bake as a texture.</summary>
        public static Texture2D MakeDepthMap(DepthBake b)
        {
            // The format follows which array ComputeDepthMap filled, so the texture always matches
            // the data it receives.
            bool r16 = b.V16 != null;
            var tex = new Texture2D(b.W, b.H, r16 ? TextureFormat.R16 : TextureFormat.RGBA32, true, true)
            {
                name = "WaterDepth", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear
            };
            if (r16) tex.SetPixelData(b.V16, 0);
            else tex.SetPixels32(b.V8);
            // Apply(true, false) builds mips and keeps the texture readable.
            tex.Apply(true, false);
            return tex;
        }
    }
}
