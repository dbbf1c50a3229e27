using System.Collections.Generic;
using CitySim.Simulation.Core;
using CitySim.Simulation.Region;
using UnityEngine;

namespace CitySim
{
    /// <summary>
    /// The region's terrain, smoothed once for display.
    ///
    /// The mesh used to be built straight off the cell grid: flat coloured
    /// patches, a slab-sided water silhouette and banks that cut hard across
    /// the shoreline. This resamples the heights and blurs them, which removes
    /// the riser walls, softens the land into rolling relief and lets the banks
    /// round off at the water rather than stop dead.
    ///
    /// The simulation is untouched — it still reads the cell heightmap, so
    /// flood, drainage and placement are exactly as tested. This is a render
    /// skin over the top of it.
    ///
    /// Samples are in CELL units (1.0 = one cell).
    /// </summary>
    public sealed class RegionHeightField
    {
        public float RegionWidth => Terrain.Width;
        public float RegionDepth => Terrain.Height;

        /// <summary>
        /// One sample per cell corner, so NX is Width + 1. HeightAt scales positions by this value.
        /// </summary>
        public const int Samples = 1;
        public const float LevelHeight = 0.5f;
        public readonly RegionTerrain Terrain;
        public readonly int NX, NZ;
        /// <summary>
        /// Row-major, NX wide, with z rising with world z. After construction the values are world
        /// heights, with 0 at seaEdge.
        /// </summary>
        public readonly float[] Y;

        float[] _cover;
        /// <summary>
        /// Read only while a field is being built, so a change affects fields built afterwards.
        /// </summary>
        public static int ExtraLandSmooth = 0;
        public static float DetailNoiseScale = 1f;
        /// <summary>
        /// All three maps are keyed j*NX + i, the sample at the tile's low-x, low-z corner, as
        /// HeightAt computes it.
        /// </summary>
        readonly Dictionary<int, float[]> _graded = new Dictionary<int, float[]>();
        readonly Dictionary<int, float[]> _plotAlt = new Dictionary<int, float[]>();
        readonly Dictionary<int, float[]> _holes = new Dictionary<int, float[]>();
        /// <summary>
        /// The order is upsample, blur, smooth open land, erode, then noise. Every step before the
        /// noise works in heightmap units, and only the noise pass converts to world height.
        /// </summary>
        public RegionHeightField(RegionTerrain t)
        {
            Terrain = t;
            NX = t.Width + Samples;
            NZ = t.Height + Samples;
            Y = new float[NX * NZ];

            // Bicubic upsample of the cell heightmap. Cell (ix,iy) sits at a
            // sample coordinate of ix*Samples, since one cell spans Samples steps.
            int cw = t.Width + 1;
            for (int z = 0; z < NZ; z++)
            for (int x = 0; x < NX; x++)
            {
                // Bottom-up, matching the roads and the land classes: they are
                // shared between world space and image space.
                float cx = x / (float)Samples;
                // Sample row z reads heightmap row Height - z, so z = 0 reads the last row.
                Y[z * NX + x] = Bicubic(t, cw, cx, t.Height - z / (float)Samples);
            }

            // Three passes of a small box, radius 2: softens the cell steps
            // while keeping the rolling hills.
            Blur(Y, 3, 2);
            // Pull open land toward its own neighbours before erosion, so a
            // coarse cell cannot stand 1.5 m above the hill around it and
            // throw a cliff lip when the slope falls off the other side.
            SmoothOpenLand(t);
            // World height 0 is half a level below sea. With SeaLevel 4, a raw height of 5 ends up
            // at (5 - 3.5) × 0.5 = 0.75.
            float seaEdge = t.SeaLevel - LevelHeight;
            Erode(t, seaEdge);

            // Small-scale detail: noise, damped near water so a lake stays flat.
            for (int z = 0; z < NZ; z++)
            for (int x = 0; x < NX; x++)
            {
                float h = Y[z * NX + x];
                // n lies roughly between -0.43 and 0.42.
                float n = Mathf.PerlinNoise(x * 0.09f + 11.3f, z * 0.09f + 4.7f) * 0.6f
                        + Mathf.PerlinNoise(x * 0.31f, z * 0.31f + 9f) * 0.25f - 0.43f;
                // Noise is absent at seaEdge and below, and reaches full strength 1.5 units above
                // it. At 0.75 above, half of it applies.
                float near = Mathf.Clamp01((h - seaEdge) / 1.5f);
                Y[z * NX + x] = (h - seaEdge + n * 0.5f * near * DetailNoiseScale) * LevelHeight;
            }
        }

        /// <summary>
        /// Clamping repeats edge heights, so the bicubic near the border needs no special case.
        /// </summary>
        static float Corner(RegionTerrain t, int cw, int x, int y)
        {
            x = Mathf.Clamp(x, 0, t.Width);
            y = Mathf.Clamp(y, 0, t.Height);
            return t.Heights[y * cw + x];
        }

        /// <summary>
        /// Catmull-Rom form: it returns p1 at f = 0 and p2 at f = 1, and may overshoot between
        /// them.
        /// </summary>
        static float Cubic(float p0, float p1, float p2, float p3, float f)
        {
            return p1 + 0.5f * f * (p2 - p0 + f * (2f * p0 - 5f * p1 + 4f * p2 - p3
                 + f * (3f * (p1 - p2) + p3 - p0)));
        }

        static float Bicubic(RegionTerrain t, int cw, float x, float y)
        {
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float fx = x - ix, fy = y - iy;
            float[] col = new float[4];
            for (int j = -1; j <= 2; j++)
            {
                col[j + 1] = Cubic(
                    Corner(t, cw, ix - 1, iy + j), Corner(t, cw, ix, iy + j),
                    Corner(t, cw, ix + 1, iy + j), Corner(t, cw, ix + 2, iy + j), fx);
            }
            return Cubic(col[0], col[1], col[2], col[3], fy);
        }

        void Erode(RegionTerrain t, float seaEdge)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Work in cell units, with the droplet count scaled to the grid size.
            var up = new double[Y.Length];
            // The division by LevelHeight is undone on write-back, so Y leaves here still in
            // heightmap units.
            for (int i = 0; i < Y.Length; i++) up[i] = Y[i] / LevelHeight;
            var reference = (double[])up.Clone();
            // Droplets scale with sample count: 60000 for 1,575,425 samples, and 10,022 for
            // 513×513. The long arithmetic keeps 60000*NX*NZ from overflowing int.
            int droplets = (int)(60000L * NX * NZ / 1575425L);
            Erosion.Hydraulic(up, NX, NZ, DeterministicRng.Stream(t.Seed, 4242UL),
                              droplets, 0.0);

            for (int i = 0; i < Y.Length; i++)
            {
                // Only the erosion's change is kept. It is clamped to ±0.45 before scaling, which
                // is ±0.225 in Y.
                double diff = up[i] - reference[i];
                // Bound the change, and fade it out toward low ground so the
                // shore keeps its shape.
                diff = Mathf.Clamp((float)diff, -0.45f, 0.45f);
                // No erosion at or below 0, full erosion from 1.2 up, both in divided units, so
                // from Y = 0.6.
                float keep = Mathf.Clamp01((float)reference[i] / 1.2f);
                Y[i] = (float)(reference[i] + diff * keep) * LevelHeight;
            }
            Debug.Log($"Render erosion: {droplets} droplets in {sw.ElapsedMilliseconds} ms");
        }

        /// Replaces open land with a heavily blurred copy of itself, weighted by
        /// how far each sample is from the nearest cell underwater. Water and the
        /// shore band keep their hand-tuned relief; interior rolls smoothly.
        void SmoothOpenLand(RegionTerrain t)
        {
            // The target copy is blurred far harder than the whole field: radius 6, and 3 +
            // ExtraLandSmooth passes.
            var blurred = (float[])Y.Clone();
            Blur(blurred, 3 + ExtraLandSmooth, 6);

            // 1 = keep the original (water or shore), 0 = use the blurred copy.
            var keep = new float[Y.Length];
            for (int z = 0; z < NZ; z++)
            for (int x = 0; x < NX; x++)
            {
                float dist = 0f;
                // Scans an 11×11 block of cells and marks the sample as kept as soon as any water
                // cell turns up.
                for (int oy = -5; oy <= 5 && dist == 0f; oy++)
                for (int ox = -5; ox <= 5; ox++)
                {
                    int cx = Mathf.Clamp(x + ox, 0, t.Width - 1);
                    // Same vertical flip as the upsample, clamped into the cell grid.
                    int cy = Mathf.Clamp(t.Height - (z + oy), 0, t.Height - 1);
                    if (t.Water[cy * t.Width + cx] != 0) { dist = 1f; break; }
                }
                keep[z * NX + x] = dist;
            }

            // Also keep anything that is genuinely low even when its cell isn't
            // flagged water — level streets and the shore shelf below.
            for (int i = 0; i < Y.Length; i++)
                if (Y[i] <= t.SeaLevel + 0.05f) keep[i] = 1f;
            // Softening the mask, then scaling it by 1.6, makes the change gradual. Mask values of
            // 0.625 and above keep the original fully.
            Blur(keep, 2, 3);

            for (int i = 0; i < Y.Length; i++)
                Y[i] = Mathf.Lerp(blurred[i], Y[i], Mathf.Clamp01(keep[i] * 1.6f));
        }

        // Separable box blur at render resolution.
        void Blur(float[] Y, int passes, int radius)
        {
            // Separable pass: rows into tmp, then columns back. Edges average fewer samples, and n
            // never reaches zero because r = 0 is always in range. The array must be NX*NZ long.
            float[] tmp = new float[Y.Length];
            for (int p = 0; p < passes; p++)
            {
                for (int z = 0; z < NZ; z++)
                for (int x = 0; x < NX; x++)
                {
                    float s = 0; int n = 0;
                    for (int r = -radius; r <= radius; r++)
                    {
                        int xx = x + r;
                        if (xx < 0 || xx >= NX) continue;
                        s += Y[z * NX + xx]; n++;
                    }
                    tmp[z * NX + x] = s / n;
                }
                for (int z = 0; z < NZ; z++)
                for (int x = 0; x < NX; x++)
                {
                    float s = 0; int n = 0;
                    for (int r = -radius; r <= radius; r++)
                    {
                        int zz = z + r;
                        if (zz < 0 || zz >= NZ) continue;
                        s += tmp[zz * NX + x]; n++;
                    }
                    Y[z * NX + x] = s / n;
                }
            }
        }


        // =================== the commitment ==========================
        public int GradedCount => _graded.Count;
        public bool IsGradedTile(int i, int j) =>
            _graded.Count > 0 && _graded.ContainsKey(j * NX + i);
        public float[] GradedTile(int i, int j) =>
            _graded.Count > 0 && _graded.TryGetValue(j * NX + i, out var a) ? a : null;
        /// <summary>
        /// Corners are sw, se, nw, ne, meaning (i, j), (i+1, j), (i, j+1), (i+1, j+1), in the order
        /// HeightAt interpolates them.
        /// </summary>
        public void SetGradedTile(int i, int j, float sw, float se, float nw, float ne) =>
            _graded[j * NX + i] = new[] { sw, se, nw, ne };
        /// <summary>
        /// Clearing a grade also drops that tile's natural-ground copy.
        /// </summary>
        public bool ClearGradedTile(int i, int j)
        {
            _plotAlt.Remove(j * NX + i);
            return _graded.Remove(j * NX + i);
        }
        /// <summary>The ground with this tile's plot removed, kept ALONGSIDE the
        /// drawn one so a natural-ground read finds it without changing what the
        /// land itself looks like.</summary>
        public void SetPlotAlt(int i, int j, float[] withoutPlot) => _plotAlt[j * NX + i] = withoutPlot;
        public void ClearPlotAlt(int i, int j) => _plotAlt.Remove(j * NX + i);
        public IEnumerable<int> GradedKeys => _graded.Keys;

        public int HoleCount => _holes.Count;
        public IEnumerable<int> HoleKeys => _holes.Keys;
        public float[] HoleOf(int i, int j) =>
            _holes.Count > 0 && _holes.TryGetValue(j * NX + i, out var a) ? a : null;
        /// <summary>
        /// Stored as (x0, x1, z0, z1).
        /// </summary>
        public void SetHole(int i, int j, float x0, float x1, float z0, float z1) =>
            _holes[j * NX + i] = new[] { x0, x1, z0, z1 };
        public bool ClearHole(int i, int j) => _holes.Remove(j * NX + i);
        /// <summary>Normal of a graded tile's two triangles, so water and walk can
        /// treat it as the flat plane it was deleted down to.</summary>
        public Vector3 GradedNormal(int i, int j)
        {
            var c = GradedTile(i, j);
            if (c == null) return Vector3.up;
            // Mean rise across the tile in each direction. sw = nw = 0 with se = ne = 1 gives dx =
            // 1, dz = 0, and a normal of (-1, 1, 0)/√2.
            float dx = (c[1] + c[3] - c[0] - c[2]) * 0.5f;
            float dz = (c[2] + c[3] - c[0] - c[1]) * 0.5f;
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        /// <summary>Ground height at a world position, in world units.</summary>
        /// <param name="natural">Read the ground without the plot's footing where
        /// one was recorded.</param>
        public float HeightAt(float x, float z, bool natural = false)
        {
            // Samples live in cell space; do the lookup in sample space.
            float fx = Mathf.Clamp(x * Samples, 0, NX - 1.001f);
            // Clamping to NX - 1.001 keeps i + 1 inside the array, so points off the field read
            // the edge.
            float fz = Mathf.Clamp(z * Samples, 0, NZ - 1.001f);
            int i = (int)fx, j = (int)fz;
            float u = fx - i, v = fz - j;
            // With natural set, a recorded copy wins. A null copy falls through to the plain field
            // and skips the graded corners.
            if (natural && _plotAlt.Count > 0 && _plotAlt.TryGetValue(j * NX + i, out var np))
            { if (np != null) return Mathf.Lerp(Mathf.Lerp(np[0], np[1], u), Mathf.Lerp(np[2], np[3], u), v); }
            else if (_graded.Count > 0 && _graded.TryGetValue(j * NX + i, out var c))
                return Mathf.Lerp(Mathf.Lerp(c[0], c[1], u), Mathf.Lerp(c[2], c[3], u), v);
            float a = Y[j * NX + i], b = Y[j * NX + i + 1];
            float cc = Y[(j + 1) * NX + i], d = Y[(j + 1) * NX + i + 1];
            return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(cc, d, u), v);
        }

        /// <summary>The height on the triangle the mesh draws for this point, which
        /// the roads and the baked graph must agree with. <see cref="HeightAt"/>
        /// reads the same corners bilinearly; the two are equal on every corner and
        /// differ in between, so a prop that follows one while the cap follows the
        /// other floats or sinks.</summary>
        public float DrawnHeightAt(float x, float z, bool natural = false)
        {
            float fx = Mathf.Clamp(x * Samples, 0, NX - 1.001f);
            float fz = Mathf.Clamp(z * Samples, 0, NZ - 1.001f);
            int i = (int)fx, j = (int)fz;
            float u = fx - i, v = fz - j;
            // Same order as HeightAt.
            float a, b, c, d;
            float[] gc = null;
            if (natural && _plotAlt.Count > 0 && _plotAlt.TryGetValue(j * NX + i, out gc)
                    ? gc != null
                    : _graded.Count > 0 && _graded.TryGetValue(j * NX + i, out gc))
            { a = gc[0]; b = gc[1]; c = gc[2]; d = gc[3]; }
            else { a = Y[j * NX + i]; b = Y[j * NX + i + 1]; c = Y[(j + 1) * NX + i]; d = Y[(j + 1) * NX + i + 1]; }
            // Split along the se–nw diagonal. At u = v = 0.5 both halves give (b + c)/2, while the
            // bilinear read gives the mean of all four corners.
            return u + v <= 1f
                ? a + u * (b - a) + v * (c - a)
                : d + (1f - u) * (c - d) + (1f - v) * (b - d);
        }

        /// <summary>
        /// A Catmull-Rom read of the SAME height data, reconstructed continuously.
        ///
        /// Bilinear shares no derivatives across a cell edge, so once the noise stops
        /// forcing a slope everywhere the ground on the two sides of the line breaks
        /// into two unrelated planes — a dent along every boundary. That dent is a
        /// true discontinuity, so no amount of blurring removes it. This reconstructs
        /// with a C1 curve over the 16 surrounding samples: the data is untouched,
        /// the interpolant is not.
        /// </summary>
        public float SmoothHeightAt(float x, float z)
        {
            // Reads only Y: graded tiles and natural-ground copies are not consulted. S clamps, so
            // edges repeat.
            float sx = x * Samples, sz = z * Samples;
            int xi = Mathf.FloorToInt(sx), zi = Mathf.FloorToInt(sz);
            float tx = sx - xi, tz = sz - zi;
            float r0 = Cr(S(xi - 1, zi - 1), S(xi, zi - 1), S(xi + 1, zi - 1), S(xi + 2, zi - 1), tx);
            float r1 = Cr(S(xi - 1, zi), S(xi, zi), S(xi + 1, zi), S(xi + 2, zi), tx);
            float r2 = Cr(S(xi - 1, zi + 1), S(xi, zi + 1), S(xi + 1, zi + 1), S(xi + 2, zi + 1), tx);
            float r3 = Cr(S(xi - 1, zi + 2), S(xi, zi + 2), S(xi + 1, zi + 2), S(xi + 2, zi + 2), tx);
            return Cr(r0, r1, r2, r3, tz);
        }

        float S(int i, int j) => Y[Mathf.Clamp(j, 0, NZ - 1) * NX + Mathf.Clamp(i, 0, NX - 1)];

        /// <summary>
        /// Passes through p1 and p2 with tangents taken from the neighbours, so the slope is
        /// continuous across sample lines.
        /// </summary>
        static float Cr(float p0, float p1, float p2, float p3, float t)
            => 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t * t
                       + (3f * p1 - p0 - 3f * p2 + p3) * t * t * t);

        /// <summary>Surface normal via central differences on the height field.</summary>
        public Vector3 NormalAt(float x, float z)
        {
            const float d = 1f;
            float hL = HeightAt(x - d, z), hR = HeightAt(x + d, z);
            float hD = HeightAt(x, z - d), hU = HeightAt(x, z + d);
            // The y term is 2d/LevelHeight = 4, so a rise of 4 across the two-unit span gives a
            // 45° normal.
            return new Vector3(-(hR - hL), 2f * d / LevelHeight, -(hU - hD)).normalized;
        }

        /// <summary>Water classification at a world position (0 land, 1 shallow,
        /// 2 deep). Tile centres sit on integer world coordinates.</summary>
        public byte WaterClassAt(float x, float z)
        {
            // The cast truncates, so any x in [0, 1) is tile 0. Values outside the grid clamp to
            // the edge tile.
            int tx = Mathf.Clamp((int)x, 0, Terrain.Width - 1);
            int ty = Mathf.Clamp((int)(Terrain.Height - z), 0, Terrain.Height - 1);
            return Terrain.Water[ty * Terrain.Width + tx];
        }

        /// <summary>A smooth field of tree cover over the region, 0..1.
        /// Per tile this is rough — a tile is either plainly in the wood or
        /// plainly not. Blurring the tree mask over a few tiles gives the soft
        /// fringes a canopy is supposed to have.</summary>
        void BuildCover()
        {
            // Built once from Terrain.Trees, so later changes to the tree mask are not seen.
            int w = Terrain.Width, h = Terrain.Height;
            float[] raw = new float[w * h];
            for (int i = 0; i < raw.Length; i++) raw[i] = Terrain.Trees[i] ? 1f : 0f;

            // Two passes of a small box blur: cheap, and no seam or lattice in it.
            const int Int = 2;
            float[] tmp = new float[w * h];
            for (int p = 0; p < 2; p++)
            {
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        float s = 0; int n = 0;
                        for (int dx = -Int; dx <= Int; dx++)
                        {
                            int xx = x + dx; if (xx < 0 || xx >= w) continue;
                            s += raw[y * w + xx]; n++;
                        }
                        tmp[y * w + x] = s / n;
                    }
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        float s = 0; int n = 0;
                        for (int dy = -Int; dy <= Int; dy++)
                        {
                            int yy = y + dy; if (yy < 0 || yy >= h) continue;
                            s += tmp[yy * w + x]; n++;
                        }
                        raw[y * w + x] = s / n;
                    }
            }
            _cover = raw;
        }

        /// <summary>0..1 canopy over a world point, blending tile centres and
        /// breaking the smooth edge with a little fractal noise.</summary>
        public float TreeCoverAt(float x, float z)
        {
            // Built on first use.
            if (_cover == null) BuildCover();
            // World to tile space: tile centres sit on integer coordinates.
            float fx = x - 0.5f, fz = Terrain.Height - z - 0.5f;
            // Tile tx's centre sits at x = tx + 0.5 here, so x = 10.5 reads tile 10 with u = 0.
            int tx = Mathf.FloorToInt(fx), ty = Mathf.FloorToInt(fz);
            float u = fx - tx, v = fz - ty;
            // Tiles off the grid read 0, so cover fades out past the edge.
            float a = Cover(tx, ty), b = Cover(tx + 1, ty);
            float c = Cover(tx, ty + 1), d = Cover(tx + 1, ty + 1);
            float blend = Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
            float noise = Mathf.PerlinNoise(x * 0.45f + 40f, z * 0.45f + 17f) * 0.6f
                        + Mathf.PerlinNoise(x * 1.3f, z * 1.3f + 5f) * 0.4f;
            // The 1.15 gain with ±0.175 of noise keeps deep wood at 0.975 or above.
            return Mathf.Clamp01(blend * 1.15f + (noise - 0.5f) * 0.35f);
        }

        float Cover(int tx, int ty)
        {
            if (tx < 0 || ty < 0 || tx >= Terrain.Width || ty >= Terrain.Height) return 0f;
            return _cover[ty * Terrain.Width + tx];
        }

        float Tree(int tx, int ty)
        {
            if (tx < 0 || ty < 0 || tx >= Terrain.Width || ty >= Terrain.Height) return 0f;
            return Terrain.Trees[ty * Terrain.Width + tx] ? 1f : 0f;
        }
    }
}
