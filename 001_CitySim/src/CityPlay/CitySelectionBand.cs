/*
 * Draws a glowing outline around a rectangle of plot cells as a ribbon mesh that follows the
 * terrain. Init supplies the game and must come before Show. Show stores the rectangle, creates
 * the object, mesh and material on first use through Ensure, and clears the cached band. Each
 * LateUpdate runs Refresh, which rebuilds through Build, Strip, Side and W only when the distance
 * band or terrain stamp differs from the cached pair. Every build refills one vertex buffer and
 * one mesh, both owned by this component.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace CitySim.CityPlay
{
    // Alpha-blended glow band around a selected plot's edge. A flat ribbon that
    // follows the terrain. It is rebuilt only when the camera enters a new stop of
    // coarse distance bands or the terrain under the plot changes, so it does not
    // redraw while the camera moves within one stop.
    public sealed class CitySelectionBand : MonoBehaviour
    {
        private CityGame _g;
        private Material _blend;
        private GameObject _go;
        private Mesh _mesh;
        private readonly CityMeshBuf _b = new CityMeshBuf();
        /// <summary>
        /// Inclusive cell rectangle in plot coordinates; x grows along world x, y along world
        /// negative z.
        /// </summary>
        private int _x0;
        private int _y0;
        private int _x1;
        private int _y1;
        private bool _on;
        /// <summary>
        /// Last built band. A computed band never equals int.MinValue, so this value forces the
        /// next Refresh to rebuild.
        /// </summary>
        private int _band = int.MinValue;
        private int _terrain;

        /// <summary>
        /// Height added above the sampled surface in W.
        /// </summary>
        private const float Lift = 0.02f;
        private const float BaseWidth = 0.02f;  // band width level for the rounding below
        private static readonly float[] Off = { 0.5f, 1f, 2f, 2.5f, 4f };  // rim profile, in cells
        private static readonly float[] Alpha = { 0f, 1f, 1f, 0.25f, 0f };  // per-vertex alpha
        private static readonly Color Core = CityPalette.C(1.5f, 1.3f, 0.85f, 1f);
        private static readonly Color Glow = CityPalette.C(1f, 0.75f, 0.35f, 1f);
        private static readonly Color[] Tint = { Glow, Core, Core, Glow, Glow };  // per-vertex rgb

        public void Init(CityGame g)
        {
            _g = g;
            // On the first call this only clears the shown flag, since the object is created
            // lazily.
            Hide();
        }

        private void Ensure()
        {
            if (_go != null)
            {
                return;
            }

            Shader sh = Resources.Load<Shader>("Shaders/CitySimCityTiles");
            _blend = new Material(sh) { name = "SelectionBand" };
            // SrcAlpha over OneMinusSrcAlpha is ordinary alpha blending over what is already
            // drawn.
            _blend.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _blend.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _blend.SetFloat("_ZWrite", 0);
            _blend.SetFloat("_OffsetFactor", -6);
            _blend.SetFloat("_OffsetUnits", -6);
            // Queue 2006 places the band just after the default geometry queue of 2000.
            _blend.renderQueue = 2006;
            _mesh = new Mesh { name = "SelectionBand" };
            _go = new GameObject("Selection band");
            _go.transform.SetParent(transform, false);
            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            MeshRenderer mr = _go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _blend;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        public void Show(int x0, int y0, int x1, int y1)
        {
            if (_g == null)
            {
                return;
            }

            Ensure();
            // Same rectangle while already shown: return without touching _band, so nothing is
            // rebuilt.
            if (_on && x0 == _x0 && y0 == _y0 && x1 == _x1 && y1 == _y1)
            {
                return;
            }

            _x0 = x0;
            _y0 = y0;
            _x1 = x1;
            _y1 = y1;
            _on = true;
            // Forces a rebuild on the next Refresh even if the camera band and terrain stamp are
            // unchanged.
            _band = int.MinValue;
            _go.SetActive(true);
        }

        public void Hide()
        {
            _on = false;
            if (_go != null)
            {
                _go.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            if (_mesh != null)
            {
                // The mesh and material were created with new here, so they are destroyed here;
                // the child object goes with this one.
                Destroy(_mesh);
            }
            if (_blend != null)
            {
                Destroy(_blend);
            }
        }

        private void LateUpdate()
        {
            Refresh();
        }

        /// <summary>Update the glow against the current camera.</summary>
        public void Refresh()
        {
            if (!_on || _g == null)
            {
                return;
            }

            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }

            // Centre of the rectangle in world space. For example, x0=2 and x1=4 give X0 + 3.5,
            // the middle of cells 2 to 4; plot y runs toward negative world z.
            float cx = _g.X0 + ((_x0 + _x1 + 1) * 0.5f);
            float cy = _g.Z1 - ((_y0 + _y1 + 1) * 0.5f);
            Vector3 p = cam.transform.position;
            // The vertical term uses the camera height as is, not relative to the terrain.
            float dist = Mathf.Sqrt(((p.x - cx) * (p.x - cx)) + (p.y * p.y) + ((p.z - cy) * (p.z - cy)));
            // Quantizes the width into quarter-octave steps. At distance 96, WidthAt gives 0.02 *
            // 8^0.8 ≈ 0.106. Then log2(5.28) ≈ 2.4, times 4 rounds to band 10, so the built width
            // is 0.02 * 2^2.5 ≈ 0.113. Bands run from 0 at distance 12 or closer up to 20 at the
            // 0.6 cap, which builds a width of 0.64.
            int band = Mathf.RoundToInt(Mathf.Log(WidthAt(dist) / BaseWidth, 2f) * 4f);
            int terrain = TerrainStamp();
            if (band == _band && terrain == _terrain)
            {
                return;
            }

            _band = band;
            _terrain = terrain;
            Build(BaseWidth * Mathf.Pow(2f, band / 4f));
        }

        // Near the plot the band lies snug along the edge like a line; with distance
        // it widens mildly (viewed at a grazing angle), with steps coarse enough that
        // the rim seldom rebuilds, capped from a distance of about 850.
        private static float WidthAt(float distance)
        {
            return Mathf.Clamp(BaseWidth * Mathf.Pow(Mathf.Max(distance, 12f) / 12f, 0.8f), 0.02f, 0.6f);
        }

        private int TerrainStamp()
        {
            // Combines the heights of corner 0 of the first tile and corner 3 of the last, in
            // thousandths, so a change at either corner triggers a rebuild. Heights elsewhere
            // under the plot do not enter the stamp.
            return Mathf.RoundToInt(_g.TileCornerY(Mathf.Clamp(_x0, 0, _g.PlotSize - 1), Mathf.Clamp(_y0, 0, _g.PlotSize - 1), 0) * 1000f)
                ^ (Mathf.RoundToInt(_g.TileCornerY(Mathf.Clamp(_x1, 0, _g.PlotSize - 1), Mathf.Clamp(_y1, 0, _g.PlotSize - 1), 3) * 1000f) * 31);
        }

        // One strip per pair of neighbouring ring offsets.
        private void Build(float w)
        {
            _b.Clear();
            // Five offsets give four strips, each fading from one offset's tint and alpha to the
            // next. With w = 0.02 the rings sit 0.01 to 0.08 cells outside the edge.
            for (int r = 0; r + 1 < Off.Length; r++)
            {
                Strip(Off[r] * w, Off[r + 1] * w, Tint[r], Tint[r + 1], Alpha[r], Alpha[r + 1]);
            }

            _b.Apply(_mesh);
        }

        /// <summary>Quads between two concentric rings around the plot's footprint.</summary>
        private void Strip(float d0, float d1, Color c0, Color c1, float a0, float a1)
        {
            // Cell indices are inclusive, so the far edges lie at index + 1.
            float x0 = _x0;
            float x1 = _x1 + 1;
            float y0 = _y0;
            float y1 = _y1 + 1;
            Color ic = WithAlpha(c0, a0);
            Color oc = WithAlpha(c1, a1);
            // Each side runs between the corners of its own ring, so adjoining sides meet at
            // shared diagonal corner points without gaps.
            Side(x0 - d0, y0 - d0, x1 + d0, y0 - d0, x0 - d1, y0 - d1, x1 + d1, y0 - d1, ic, oc);  // N
            Side(x1 + d0, y0 - d0, x1 + d0, y1 + d0, x1 + d1, y0 - d1, x1 + d1, y1 + d1, ic, oc);  // E
            Side(x1 + d0, y1 + d0, x0 - d0, y1 + d0, x1 + d1, y1 + d1, x0 - d1, y1 + d1, ic, oc);  // S
            Side(x0 - d0, y1 + d0, x0 - d0, y0 - d0, x0 - d1, y1 + d1, x0 - d1, y0 - d1, ic, oc);  // W
        }

        private static Color WithAlpha(Color c, float a)
        {
            c.a = a;
            return c;
        }

        /// <summary>Quads between two parallel near/far edges, following the terrain.</summary>
        private void Side(float ix0, float iy0, float ix1, float iy1, float ox0, float oy0, float ox1, float oy1, Color c0, Color c1)
        {
            // One quad per cell of edge length, and at least one, so heights are sampled about
            // once per cell. For example, a side spanning 3.02 cells gets 4 quads.
            float len = Mathf.Max(Mathf.Abs(ix1 - ix0), Mathf.Abs(iy1 - iy0));
            int n = Mathf.Max(1, Mathf.CeilToInt(len));
            for (int i = 0; i < n; i++)
            {
                float t0 = i / (float)n;
                float t1 = (i + 1) / (float)n;
                Vector3 a0 = W(Mathf.Lerp(ix0, ix1, t0), Mathf.Lerp(iy0, iy1, t0));
                Vector3 a1 = W(Mathf.Lerp(ix0, ix1, t1), Mathf.Lerp(iy0, iy1, t1));
                Vector3 b1 = W(Mathf.Lerp(ox0, ox1, t1), Mathf.Lerp(oy0, oy1, t1));
                Vector3 b0 = W(Mathf.Lerp(ox0, ox1, t0), Mathf.Lerp(oy0, oy1, t0));
                int vo = _b.V.Count;
                _b.V.Add(a0);
                _b.V.Add(a1);
                _b.V.Add(b1);
                _b.V.Add(b0);
                _b.C.Add(c0);
                _b.C.Add(c0);
                _b.C.Add(c1);
                _b.C.Add(c1);
                for (int k = 0; k < 4; k++)
                {
                    _b.UV.Add(Vector2.zero);  // colorable flat quad: solid band
                }

                // Two triangles, a0-b1-a1 and a0-b0-b1. Keep this order, since reversing it flips
                // which face is front.
                _b.T.Add(vo);
                _b.T.Add(vo + 2);
                _b.T.Add(vo + 1);
                _b.T.Add(vo);
                _b.T.Add(vo + 3);
                _b.T.Add(vo + 2);
            }
        }

        /// <summary>World point over plot-local (tx, ty), height taken from the nearest tile inside the plot.</summary>
        private Vector3 W(float tx, float ty)
        {
            float wx = _g.X0 + tx;
            float wz = _g.Z1 - ty;
            // Clamping the tile index and fraction makes points outside the plot take the edge
            // tile's height.
            int ix = Mathf.Clamp(Mathf.FloorToInt(tx), 0, _g.PlotSize - 1);
            int iy = Mathf.Clamp(Mathf.FloorToInt(ty), 0, _g.PlotSize - 1);
            float fx = Mathf.Clamp01(tx - ix);
            float fy = Mathf.Clamp01(ty - iy);
            // Bilinear height: corners 0 and 1 are blended along x on one row, corners 2 and 3 on
            // the other, then the two rows are blended by fy.
            float y0 = Mathf.Lerp(_g.TileCornerY(ix, iy, 0), _g.TileCornerY(ix, iy, 1), fx);
            float y1 = Mathf.Lerp(_g.TileCornerY(ix, iy, 2), _g.TileCornerY(ix, iy, 3), fx);
            float y = Mathf.Lerp(y0, y1, fy);
            // Taking the maximum with the field height keeps the ribbon from sinking under the
            // terrain where the two surfaces differ; Lift then raises it.
            return new Vector3(wx, Mathf.Max(y, _g.Field.HeightAt(wx, wz, false)) + Lift, wz);
        }
    }
}
