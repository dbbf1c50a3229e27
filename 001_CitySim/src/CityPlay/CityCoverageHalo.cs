/*
 * Show maps a station tile to its coverage block and arms the rim; Init and Hide disarm it.
 * LateUpdate runs Refresh every frame, and Refresh calls Build only when the camera band or the
 * terrain stamp differs from the last build. The block, kind, band and stamp fields are that
 * shared state. Ensure creates the object, mesh and material lazily on the first Show that finds a
 * station.
 */
using CitySim.Simulation.Cities;
using UnityEngine;
using UnityEngine.Rendering;

namespace CitySim.CityPlay
{
    /// <summary>
    /// Translucent coverage rim around a police or fire station's coverage
    /// block: soft bands that fade in to a solid middle ring and out again,
    /// blue for police and orange for fire. The rim widens with the camera's
    /// distance in half-octave bands and is rebuilt only when the station,
    /// the band or the ground under the rim changes. One reusable mesh and
    /// one blended material.
    /// </summary>
    public sealed class CityCoverageHalo : MonoBehaviour
    {
        private CityGame _g;
        private Material _blend;
        private GameObject _go;
        private Mesh _mesh;
        private readonly CityMeshBuf _b = new CityMeshBuf();
        private bool _on, _fire;
        /// <summary>
        /// _bx and _by are coverage block indices, not tiles; _terrain is the ground stamp the
        /// current mesh was built against.
        /// </summary>
        private int _bx, _by, _terrain;
        /// <summary>
        /// int.MinValue never equals a computed band, so the first Refresh after Show always
        /// builds.
        /// </summary>
        private int _band = int.MinValue;

        private const float Hover = 3f;
        private const int Segments = 96;
        private const float RingAlpha = 0.5f;
        private static readonly Color PoliceRim = CityPalette.C(0.4f, 0.72f, 1f, 1f);
        private static readonly Color FireRim = CityPalette.C(1f, 0.55f, 0.18f, 1f);

        public void Init(CityGame g)
        {
            _g = g;
            // Before any Show, _go is still null, so this only clears _on.
            Hide();
        }

        private void Ensure()
        {
            if (_go != null) return;
            Shader shader = Resources.Load<Shader>("Shaders/CitySimCityTiles");
            _blend = new Material(shader) { name = "CoverageHalo" };
            _blend.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            _blend.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            // With depth writes off, the rim does not hide transparent geometry drawn after it.
            _blend.SetFloat("_ZWrite", 0f);
            _blend.renderQueue = (int)RenderQueue.Transparent;
            _mesh = new Mesh { name = "CoverageHalo", indexFormat = IndexFormat.UInt32 };
            _go = new GameObject("Coverage halo");
            _go.transform.SetParent(transform, false);
            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            MeshRenderer mr = _go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _blend;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        /// <summary>Whether the tile holds a police or fire station.</summary>
        public static bool IsStation(CityMap m, int ax, int ay)
        {
            if (!m.InBounds(ax, ay)) return false;
            TileKind k = m.Kind[m.Index(ax, ay)];
            return k == TileKind.PoliceStation || k == TileKind.FireStation;
        }

        public void Show(int ax, int ay)
        {
            if (_g == null || _g.Sim == null) return;
            CityMap m = _g.Sim.Map;
            if (!IsStation(m, ax, ay)) { Hide(); return; }
            Ensure();
            int block = _g.Sim.Maps.CoverageBlockTiles;
            // Integer division maps every tile in a block to the same rim; with a block of 8
            // tiles, tile (19,5) lies in block (2,0).
            int bx = ax / block, by = ay / block;
            bool fire = m.Kind[m.Index(ax, ay)] == TileKind.FireStation;
            // A second station of the same kind in the same block keeps the current mesh with no
            // rebuild.
            if (_on && bx == _bx && by == _by && fire == _fire) return;
            _bx = bx; _by = by; _fire = fire;
            _on = true;
            // Clearing the band makes the next Refresh rebuild for the new block or colour.
            _band = int.MinValue;
            _go.SetActive(true);
        }

        public void Hide()
        {
            _on = false;
            if (_go != null) _go.SetActive(false);
        }

        private void OnDestroy()
        {
            if (_mesh != null) Destroy(_mesh);
            if (_blend != null) Destroy(_blend);
        }

        private void LateUpdate()
        {
            Refresh();
        }

        /// <summary>Rebuilds the rim when the camera's distance band or the
        /// ground under the rim has changed.</summary>
        public void Refresh()
        {
            if (!_on || _g == null || _g.Sim == null) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            int block = _g.Sim.Maps.CoverageBlockTiles;
            float cx = _g.X0 + (_bx + 0.5f) * block;
            float cz = _g.Z1 - (_by + 0.5f) * block;
            Vector3 eye = cam.transform.position;
            // The vertical term is the eye's full height rather than its height above the ground.
            float dist = Mathf.Sqrt((eye.x - cx) * (eye.x - cx) + eye.y * eye.y + (eye.z - cz) * (eye.z - cz));
            // The band is twice the base-2 log of the rim width over 0.1, rounded, giving
            // half-octave steps. At distance 12 the rim is 0.1, so band 0. At distance 48, RimAt
            // gives about 0.303, so 2·log2(3.03) ≈ 3.2 rounds to band 3. Build then gets 0.1·2^1.5
            // ≈ 0.283.
            int band = Mathf.RoundToInt(Mathf.Log(RimAt(dist) / 0.1f, 2f) * 2f);
            int terrain = TerrainStamp(block);
            if (band == _band && terrain == _terrain) return;
            _band = band;
            _terrain = terrain;
            Build(0.1f * Mathf.Pow(2f, band / 2f));
        }

        private static float RimAt(float distance)
        {
            // Distances under 12 give the minimum width of 0.1. Growth follows the 0.8 power and
            // reaches the 4 cap near distance 1207.
            return Mathf.Clamp(0.1f * Mathf.Pow(Mathf.Max(distance, 12f) / 12f, 0.8f), 0.1f, 4f);
        }

        private int TerrainStamp(int block)
        {
            float tx = (_bx + 0.5f) * block;
            float ty = (_by + 0.5f) * block;
            float radius = _g.Sim.Maps.CoverageRadiusTiles;
            int stamp = 0;
            // Four ground samples at 0.7 of the radius go into the stamp, then the centre sample
            // is XORed in. Heights are rounded to hundredths, so smaller changes, or changes away
            // from these five points, do not trigger a rebuild.
            for (int i = 0; i < 4; i++)
            {
                float a = i * Mathf.PI * 0.5f;
                stamp = stamp * 31 + Mathf.RoundToInt(Ground(tx + Mathf.Cos(a) * radius * 0.7f,
                    ty + Mathf.Sin(a) * radius * 0.7f) * 100f);
            }
            return stamp ^ Mathf.RoundToInt(Ground(tx, ty) * 100f);
        }

        private void Build(float w)
        {
            _b.Clear();
            DataMapSystem maps = _g.Sim.Maps;
            int block = maps.CoverageBlockTiles;
            float radius = maps.CoverageRadiusTiles;
            float tx = (_bx + 0.5f) * block;
            float ty = (_by + 0.5f) * block;
            Color rim = _fire ? FireRim : PoliceRim;
            // Seven rings, with the innermost kept at least 0.5 from the centre. For radius 10 and
            // w 0.1 they sit at 9.4, 9.7, 9.9, 10, 10.1, 10.25 and 10.4, and the alphas below fade
            // from 0 up to the solid pair and back to 0.
            float[] radii =
            {
                Mathf.Max(radius - 6f * w, 0.5f), radius - 3f * w, radius - w, radius,
                radius + w, radius + 2.5f * w, radius + 4f * w
            };
            float[] alphas = { 0f, 0.15f, RingAlpha, RingAlpha, 0.25f, 0.075f, 0f };
            int rings = radii.Length;
            for (int r = 0; r < rings; r++)
            {
                Color col = rim;
                col.a = alphas[r];
                // Segments + 1 vertices per ring, 97 in all, with the last on the first's angle so
                // each strip closes without wrapping indices.
                for (int s = 0; s <= Segments; s++)
                {
                    float a = s * (Mathf.PI * 2f / Segments);
                    _b.V.Add(W(tx + Mathf.Cos(a) * radii[r], ty + Mathf.Sin(a) * radii[r]));
                    _b.C.Add(col);
                    _b.UV.Add(Vector2.zero);
                }
            }
            int row = Segments + 1;
            for (int r = 0; r + 1 < rings; r++)
            {
                for (int s = 0; s < Segments; s++)
                {
                    // v0 and v1 are neighbours on ring r; v2 and v3 sit at the same angles on ring
                    // r + 1.
                    int v0 = r * row + s;
                    int v1 = v0 + 1;
                    int v2 = v0 + row;
                    int v3 = v2 + 1;
                    // Both windings, so the rim shows from either side.
                    _b.T.Add(v0); _b.T.Add(v3); _b.T.Add(v2);
                    _b.T.Add(v0); _b.T.Add(v1); _b.T.Add(v3);
                    _b.T.Add(v0); _b.T.Add(v2); _b.T.Add(v3);
                    _b.T.Add(v0); _b.T.Add(v3); _b.T.Add(v1);
                }
            }
            _b.Apply(_mesh);
        }

        /// <summary>The higher of the tile surface and the terrain field at a
        /// tile position.</summary>
        private float Ground(float tx, float ty)
        {
            float wx = _g.X0 + tx;
            float wz = _g.Z1 - ty;
            // Clamping the tile index and the fractions holds positions beyond the plot at the
            // edge tile's corners.
            int ix = Mathf.Clamp(Mathf.FloorToInt(tx), 0, _g.PlotSize - 1);
            int iy = Mathf.Clamp(Mathf.FloorToInt(ty), 0, _g.PlotSize - 1);
            float fx = Mathf.Clamp01(tx - ix);
            float fy = Mathf.Clamp01(ty - iy);
            // Corners 0 and 1 are blended along x on the near row, 2 and 3 on the far row, then
            // the two rows are blended along y.
            float tile = Mathf.Lerp(
                Mathf.Lerp(_g.TileCornerY(ix, iy, 0), _g.TileCornerY(ix, iy, 1), fx),
                Mathf.Lerp(_g.TileCornerY(ix, iy, 2), _g.TileCornerY(ix, iy, 3), fx), fy);
            return Mathf.Max(tile, _g.Field.HeightAt(wx, wz, false));
        }

        private Vector3 W(float tx, float ty)
        {
            // Tile y runs against world z, matching Refresh's centre; Hover lifts every vertex 3
            // units above the sampled ground.
            return new Vector3(_g.X0 + tx, Ground(tx, ty) + Hover, _g.Z1 - ty);
        }
    }
}
