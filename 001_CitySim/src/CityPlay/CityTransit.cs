using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using CitySim.Simulation;
using CitySim.Simulation.Cities;

namespace CitySim.CityPlay
{
    /// Transit as the player sees it: a bus stop is a small shelter drawn at the roadside of
    /// its tile, and a bus depot shows a glowing circle for its reach while the Stop tool is
    /// picked or the depot is queried. All of it is vertex colour geometry. The stops and
    /// depots themselves live in TransitSystem; this class only draws.
    public sealed class CityTransit : MonoBehaviour
    {
        public IList<TransitStop> Stops => _t == null ? null : _t.Stops;

        public System.Func<bool> StopToolPicked;
        public System.Func<int> QueriedDepot;   // anchor tile Info shows, -1 for none

        CityGame _g;
        CityMap _m;
        TransitSystem _t;
        int _size;

        // Furniture is solid with a polygon offset; the glow blends over the ground
        // without writing depth.
        Material _solid, _blend;
        GameObject _furnGo, _glowGo;
        Mesh _furn, _glowMesh;
        readonly CityMeshBuf _fb = new CityMeshBuf();
        readonly CityMeshBuf _gb = new CityMeshBuf();
        int _furnVersion = -1;
        string _glowKey = "";

        public static bool DebugGlow;            // circles always on

        public void Init(CityGame g)
        {
            _g = g; _m = g.Sim.Map; _t = g.Sim.Transit; _size = _m.Size;
            var sh = Resources.Load<Shader>("Shaders/CitySimCityTiles");
            _solid = new Material(sh) { name = "TransitFurniture" };
            _solid.SetFloat("_OffsetFactor", -3f); _solid.SetFloat("_OffsetUnits", -3f);
            _blend = new Material(sh) { name = "TransitGlow" };
            // These are Unity BlendMode values SrcAlpha and OneMinusSrcAlpha, giving ordinary
            // alpha blending.
            _blend.SetFloat("_SrcBlend", 5); _blend.SetFloat("_DstBlend", 10);
            _blend.SetFloat("_ZWrite", 0);
            // The offset is stronger than the furniture's -3.
            _blend.SetFloat("_OffsetFactor", -5f); _blend.SetFloat("_OffsetUnits", -5f);
            // This draws after opaque geometry, so the glow blends over ground that has already
            // been drawn.
            _blend.renderQueue = 2005;
            _furn = new Mesh { name = "TransitFurniture" };
            _glowMesh = new Mesh { name = "TransitGlow" };
            _furnGo = Part("Bus stops", _furn, _solid);
            _glowGo = Part("Depot circles", _glowMesh, _blend);
        }

        GameObject Part(string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        /// After a new city loads: fresh references, forced rebuild.
        public void Rebind()
        {
            _m = _g.Sim.Map; _t = _g.Sim.Transit; _size = _m.Size;
            // This forces both rebuilds on the next RefreshNow, as long as Version is never -1.
            _furnVersion = -1; _glowKey = "";
        }

        void OnDestroy()
        {
            // This class creates these meshes and materials, so it destroys them. The child
            // objects go with this GameObject.
            if (_furn != null) Destroy(_furn);
            if (_glowMesh != null) Destroy(_glowMesh);
            if (_solid != null) Destroy(_solid);
            if (_blend != null) Destroy(_blend);
        }

        void Update() { RefreshNow(); }

        public void RefreshNow()
        {
            // Nothing is drawn before Init or without a transit system.
            if (_g == null || _g.Sim == null || _t == null) return;
            if (_t.Version != _furnVersion)
            {
                _furnVersion = _t.Version;
                BuildFurniture();
            }
            RefreshGlow();
        }

        // Ground height inside one tile, interpolated from its four corners.
        float GroundY(int tx, int ty, float u, float w)
        {
            float a = _g.TileCornerY(tx, ty, 0), b = _g.TileCornerY(tx, ty, 1),
                  c = _g.TileCornerY(tx, ty, 2), d = _g.TileCornerY(tx, ty, 3);
            return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), w);
        }

        /// <summary>
        /// x grows with u, and z falls as w grows, so rows run toward negative z.
        /// </summary>
        Vector3 World(int tx, int ty, float u, float w, float y)
            => new Vector3(_g.X0 + tx + u, y, _g.Z1 - ty - w);

        // ------------------------------------------------------------------ furniture

        struct Frame
        {
            public int Tx, Ty;
            public float A;           // usable strip [A, 1-A] in kerb-local space
            public float BaseY;
            public float Ax, Ay, Ox, Oy;   // along and out directions
        }

        Frame FrameOf(int tile, int kerb)
        {
            // Tile indices are row-major: index = ty * _size + tx.
            int tx = tile % _size, ty = tile / _size;
            bool wide = _m.Kind[tile] == TileKind.MainRoad;
            // Avenues get a wider strip, which pushes the furniture further out.
            var f = new Frame { Tx = tx, Ty = ty, A = wide ? 0.34f : 0.23f };
            // The ground is sampled once at the tile centre, so all of a stop's furniture sits on
            // one flat height.
            f.BaseY = GroundY(tx, ty, 0.5f, 0.5f) + 0.02f;
            switch (kerb)
            {
                case 0:  f.Ax = 1; f.Oy = -1; break;
                case 1:  f.Ay = 1; f.Ox = 1;  break;
                case 2:  f.Ax = 1; f.Oy = 1;  break;
                default: f.Ay = 1; f.Ox = -1; break;
            }
            return f;
        }

        Vector3 P(Frame f, float s, float d, float h)
        {
            // s runs 0..1 along the kerb, and d runs outward from the strip edge at A. For
            // example, on kerb 0 with A 0.23, s 0.5 and d 0 give u 0.5 and w 0.27.
            float u = 0.5f + f.Ax * (s - 0.5f) + f.Ox * (f.A + d);
            float w = 0.5f + f.Ay * (s - 0.5f) + f.Oy * (f.A + d);
            return World(f.Tx, f.Ty, u, w, f.BaseY + h);
        }

        void Box(Frame f, float s0, float s1, float d0, float d1, float h0, float h1, Color c)
        {
            // The top face is drawn, then four sides each with its own shade. No bottom face is
            // drawn.
            var tl = P(f, s0, d0, h1); var tr = P(f, s1, d0, h1);
            var br = P(f, s1, d1, h1); var bl = P(f, s0, d1, h1);
            _fb.Quad(tl, tr, br, bl, c);
            var t2 = P(f, s0, d0, h0); var t3 = P(f, s1, d0, h0);
            var t4 = P(f, s1, d1, h0); var t5 = P(f, s0, d1, h0);
            _fb.Quad(tl, tr, t3, t2, CityPalette.Shade(c, 0.8f));
            _fb.Quad(tr, br, t4, t3, CityPalette.Shade(c, 0.66f));
            _fb.Quad(br, bl, t5, t4, CityPalette.Shade(c, 0.74f));
            _fb.Quad(bl, tl, t2, t5, CityPalette.Shade(c, 0.6f));
        }

        void BuildFurniture()
        {
            _fb.Clear();
            var pad = CityPalette.C(0.40f, 0.41f, 0.45f, 1f);
            var yellow = CityPalette.C(0.95f, 0.85f, 0.25f, 1f);
            var blue = CityPalette.C(0.78f, 0.14f, 0.14f, 1f);
            var glass = CityPalette.C(0.55f, 0.78f, 0.86f, 1f);
            var wood = CityPalette.C(0.50f, 0.38f, 0.25f, 1f);
            var iron = CityPalette.C(0.45f, 0.47f, 0.52f, 1f);
            var red = CityPalette.C(0.90f, 0.15f, 0.15f, 1f);

            foreach (var s in _t.Stops)
            {
                if (s.Kind != StopKind.BusStop) continue;
                int kerb = TransitSystem.KerbOf(s.Dir);
                var f = FrameOf(s.Tile, kerb);
                float inner = 0.5f - f.A;                     // toward the kerb line
                // Some examples: A 0.23 gives inner 0.27 and out0 0.10; A 0.34 gives inner 0.16
                // and out0 0.08.
                float out0 = Mathf.Min(0.10f, inner * 0.5f);
                float lift = 0.0035f;
                // flag pad + yellow line
                var a = P(f, 0.10f, -0.004f, lift); var b = P(f, 0.90f, -0.004f, lift);
                var c = P(f, 0.78f, out0, lift); var d = P(f, 0.22f, out0, lift);
                _fb.Quad(a, b, c, d, pad);
                _fb.Quad(P(f, 0.22f, out0 - 0.008f, lift + 0.0012f), P(f, 0.78f, out0 - 0.008f, lift + 0.0012f),
                         P(f, 0.78f, out0, lift + 0.0012f), P(f, 0.22f, out0, lift + 0.0012f), yellow);
                // shelter roof, glass back and sides, bench, flag pole + sign
                float outer = out0 + 0.020f;                   // furniture toward the roadside
                Box(f, 0.34f, 0.66f, outer - 0.006f, outer + 0.058f, 0.145f, 0.158f, blue);
                Box(f, 0.350f, 0.650f, outer + 0.040f, outer + 0.046f, 0f, 0.145f, glass);
                Box(f, 0.350f, 0.358f, outer + 0.004f, outer + 0.046f, 0f, 0.145f, glass);
                Box(f, 0.642f, 0.650f, outer + 0.004f, outer + 0.046f, 0f, 0.145f, glass);
                Box(f, 0.40f, 0.60f, outer + 0.024f, outer + 0.038f, 0.034f, 0.044f, wood);
                Box(f, 0.17f, 0.176f, outer + 0.020f, outer + 0.026f, 0f, 0.170f, iron);
                Box(f, 0.155f, 0.190f, outer + 0.016f, outer + 0.030f, 0.145f, 0.170f, red);
            }
            _fb.Apply(_furn);
        }

        // ------------------------------------------------------------------ glow circles

        void RefreshGlow()
        {
            var shown = new List<int>();
            // A null delegate counts as not picked. The Stop tool, or DebugGlow, shows every depot
            // and takes precedence over a queried one.
            bool pick = DebugGlow || (StopToolPicked != null && StopToolPicked());
            int query = QueriedDepot != null ? QueriedDepot() : -1;
            if (pick) foreach (var d in _t.Depots) shown.Add(d.Anchor);
            else if (query >= 0) shown.Add(query);
            // The key changes only when the transit version or the shown anchor list changes, so
            // the glow mesh is rebuilt only then and not every frame. An empty list still gives a
            // key, and applying it clears the circles.
            string key = _t.Version + ":" + string.Join(",", shown);
            if (key == _glowKey) return;
            _glowKey = key;
            _gb.Clear();
            foreach (int anchor in shown) BuildCircle(anchor);
            _gb.Apply(_glowMesh);
        }

        /// A depot's reach around the centre of its footprint: a soft disc out to the
        /// depot radius, thin rings every 25 tiles and a bright centre spot, every
        /// vertex lifted to follow the ground.
        void BuildCircle(int anchor)
        {
            // Max keeps a zero footprint centred on half a tile.
            int ft = Mathf.Max(1, _m.Footprint[anchor]);
            int ax = anchor % _size, ay = anchor / _size;
            // This is the centre of the footprint in tile units. For example, with anchor (10, 20)
            // and ft 3, the footprint covers rows 18 to 20, so cx = 11.5 and cy = 20 - 1.5 + 1 =
            // 19.5.
            float cx = ax + ft * 0.5f, cy = ay - ft * 0.5f + 1f;   // footprint is (ax..ax+ft, ay-ft+1..ay]
            float r = _t.DepotRadiusTiles;
            var col = new Vector3(0.30f, 0.82f, 1f);

            // soft disc, brightening toward the rim and fading out just past it
            Band(cx, cy, r, col,
                new[] { 0f, 0.55f, 0.85f, 0.95f, 1.00f, 1.03f },
                new[] { 0.13f, 0.15f, 0.19f, 0.30f, 0.48f, 0f }, 256);
            // thin rings every 25 tiles, stopping short of the rim
            const int Samples = 256;
            // Rings sit at 25, 50 and so on while d < r - 8. With r = 60 the rings are at 25 and
            // 50; with r = 33 there are none.
            for (float d = 25f; d < r - 8f; d += 25f)
                Band(cx, cy, 1f, col, new[] { d - 1.4f, d - 0.5f, d + 0.5f, d + 1.4f },
                    new[] { 0f, 0.34f, 0.34f, 0f }, Samples);
            // centre spot, strongest in the middle and fading outward
            Band(cx, cy, 1f, col, new[] { 0f, 3f, 6f, 9f },
                new[] { 0.5f, 0.42f, 0.2f, 0f }, 96);
        }

        /// <summary>
        /// Each pair of neighbouring radii makes one annulus of n quads, with alpha going from
        /// alpha[k] on the inside to alpha[k+1] on the outside. The radius and alpha arrays must be
        /// the same length. Scale multiplies every radius: the disc passes r with fractions, and
        /// the rings pass 1 with radii in tiles.
        /// </summary>
        void Band(float cx, float cy, float scale, Vector3 col, float[] radius, float[] alpha, int n)
        {
            for (int k = 0; k + 1 < radius.Length; k++)
                for (int i = 0; i < n; i++)
                {
                    // Both angles come from i, so the last segment ends at 2π and the ring closes
                    // on its first vertex.
                    float a0 = i * Mathf.PI * 2f / n, a1 = (i + 1) * Mathf.PI * 2f / n;
                    var inA = Ring(cx, cy, scale * radius[k], a0);
                    var inB = Ring(cx, cy, scale * radius[k], a1);
                    var outA = Ring(cx, cy, scale * radius[k + 1], a0);
                    var outB = Ring(cx, cy, scale * radius[k + 1], a1);
                    var c0 = CityPalette.C(col.x, col.y, col.z, alpha[k]);
                    var c1 = CityPalette.C(col.x, col.y, col.z, alpha[k + 1]);
                    // Indices are offset from the current vertex count because every circle shares
                    // one buffer.
                    int v = _gb.V.Count;
                    _gb.V.Add(inA); _gb.V.Add(inB); _gb.V.Add(outB); _gb.V.Add(outA);
                    _gb.C.Add(c0); _gb.C.Add(c0); _gb.C.Add(c1); _gb.C.Add(c1);
                    // This keeps the UV list the same length as the vertex list.
                    for (int u = 0; u < 4; u++) _gb.UV.Add(Vector2.zero);
                    _gb.T.Add(v); _gb.T.Add(v + 1); _gb.T.Add(v + 2);
                    _gb.T.Add(v); _gb.T.Add(v + 2); _gb.T.Add(v + 3);
                }
        }

        /// One ring vertex: world position at polar offset, height sampled from the ground under it.
        Vector3 Ring(float cx, float cy, float radius, float angle)
        {
            // Clamping keeps every sample inside the map, so near an edge the circle flattens
            // against the border.
            float u = Mathf.Clamp(cx + Mathf.Cos(angle) * radius, 0.01f, _size - 0.01f);
            float w = Mathf.Clamp(cy + Mathf.Sin(angle) * radius, 0.01f, _size - 0.01f);
            int tx = Mathf.Min((int)u, _size - 1), ty = Mathf.Min((int)w, _size - 1);
            float y = GroundY(tx, ty, u - tx, w - ty) + 0.30f;
            return new Vector3(_g.X0 + u, y, _g.Z1 - w);
        }
    }
}
