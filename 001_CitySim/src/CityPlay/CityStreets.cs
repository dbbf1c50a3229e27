using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using CS = CitySim.Simulation.Cities;

namespace CitySim.CityPlay
{
    /// <summary>
    /// The street set (card 19.30, "new street look"): carriageway, kerbs, pavements, lamps, light
    /// pools and street trees on every street and main-road tile, in place of the flat tile colour
    /// while On. Each tile takes <see cref="CityStreetShape.Get"/> for its arms (road-like
    /// neighbours) and main-road flags, laid over the tile's ground plane: the carriageway at
    /// <see cref="RoadLift"/> and pavement and kerb tops one kerb step higher.
    ///
    /// Dressing follows the tile's land-value band, the city's land value map read in the wealth
    /// tiers the growth model uses (zoning.catalogue.wealth_land_value_divisor): low-value streets
    /// get every other lamp and no trees, middle ones every lamp and every other tree, high ones
    /// every lamp and tree on paler paving. Lamps glow and throw light pools where the street has
    /// power (the tile or a neighbour is powered). Bands and power may be forced over a rectangle
    /// (test harnesses), and a keep-clear sector (a civic gate's frontage) removes lamps and trees
    /// that stand in it.
    ///
    /// The renderer drives it like the motorways, in 32-tile chunks: Salt, Begin, Tile, End.
    /// </summary>
    public sealed class CityStreets : MonoBehaviour
    {
        public const float FurnitureRange = 170f; // lamps and trees
        public const float DetailRange = 230f;    // markings
        /// <summary>Carriageway top above the ground plane; the cars ride on it.</summary>
        public const float RoadLift = 0.011f;
        /// <summary>Pavement and kerb top: one kerb step above the carriageway.</summary>
        public const float PaveLift = RoadLift + CityStreetShape.KerbStep;
        private const float LampKind = 7f;        // kind 7 = lamp bulb, shared with the motorways
        private const float PoolKind = 8f;        // kind 8 = light pool
        private const float LampH = 0.5f, PoolR = 0.42f;

        /// <summary>Tile corner heights: north-west, north-east, south-west, south-east.</summary>
        public struct Corners
        {
            public float Nw, Ne, Sw, Se;
        }

        /// <summary>
        /// A sector kept free of kerb furniture, in world x/z: origin O, frontage axis F (towards
        /// the street) and lateral axis L; a point p is inside when (p - O)·L lies in U0..U1 and
        /// (p - O)·F in S0..S1.
        /// </summary>
        public struct KeepClear
        {
            public Vector2 O, F, L;
            public float U0, U1, S0, S1;
        }

        public struct Stats
        {
            public int RoadTiles, Chunks, TrisSurface, TrisDetail, TrisLamps, Lamps, TrisPools, Trees, DrawCallsSurface, DrawCallsLamps;
        }

        public static readonly string[] BandNames = { "low", "middle", "high" };

        public bool On { get; private set; }
        public int Revision { get; private set; }

        private CityGame _g;
        private CityRenderer _r;
        private CS.CityMap _m;
        private int _size, _n, _divisor = 1, _terrain;
        private Material _surf, _detail, _furn, _pool;
        private Cell[] _cells;
        private Cell _cur;
        // The motorways' build buffers: UV0 carries (kind, wear), UV1 the tile.
        private readonly CityMotorways.Buf _bs = new CityMotorways.Buf(), _bd = new CityMotorways.Buf(), _bf = new CityMotorways.Buf(), _bp = new CityMotorways.Buf();
        // Forced band (0..2) and power (0 off, 1 on) per tile; -1 reads the city.
        private sbyte[] _band, _power;
        private readonly Dictionary<int, KeepClear> _keep = new Dictionary<int, KeepClear>();
        private int[] _keepVer;

        private sealed class Cell
        {
            public GameObject Go, DetailGo, FurnGo, PoolGo;
            public Mesh Surf, Detail, Furn, Pool;
            public Vector3 Centre;
            public bool Any;
            public int RoadTiles, TrisSurface, TrisDetail, TrisFurn, TrisLamps, Lamps, TrisPools, Trees;
        }

        // ---------------------------------------------------------------------------------------
        // Lifecycle
        // ---------------------------------------------------------------------------------------
        public void Init(CityGame g, CityRenderer r)
        {
            _g = g; _r = r;
            _m = g.Sim.Map; _size = _m.Size; _n = _size / 32;
            _divisor = Mathf.Max(1, g.Data.Int("zoning.catalogue.wealth_land_value_divisor"));
            var sh = Resources.Load<Shader>("Shaders/CitySimStreets");
            // Polygon offsets order the layers on one surface, as on the motorways: surface -1,
            // markings -3, pools -4 in the transparent queue without depth writes.
            _surf = new Material(sh) { name = "StreetSurface" };
            _surf.SetFloat("_OffsetFactor", -1f); _surf.SetFloat("_OffsetUnits", -1f);
            _detail = new Material(sh) { name = "StreetMarkings" };
            _detail.SetFloat("_OffsetFactor", -3f); _detail.SetFloat("_OffsetUnits", -3f);
            _furn = new Material(sh) { name = "StreetFurniture" };
            _pool = new Material(sh) { name = "StreetLightPools" };
            _pool.SetFloat("_Mode", 1); _pool.SetFloat("_SrcBlend", 1); _pool.SetFloat("_DstBlend", 1);
            _pool.SetFloat("_ZWrite", 0);
            _pool.SetFloat("_OffsetFactor", -4f); _pool.SetFloat("_OffsetUnits", -4f);
            _pool.renderQueue = (int)RenderQueue.Geometry + 1000;
            _cells = new Cell[_n * _n];
            _keepVer = new int[_n * _n];
            Rebind();
            On = true;
        }

        /// <summary>The city's map was replaced: forcing and keep-clear sectors go with the old one.</summary>
        public void Rebind()
        {
            if (_g == null) return;
            _m = _g.Sim.Map;
            _band = new sbyte[_size * _size]; _power = new sbyte[_size * _size];
            ClearForced();
            _keep.Clear();
            Revision++;
        }

        /// <summary>Ground heights changed: every chunk's salt changes.</summary>
        public void TerrainChanged() { _terrain++; }

        public void SetOn(bool on)
        {
            if (_cells == null || on == On) return;
            On = on; Revision++;
            if (_r != null) _r.ForceAll();
        }

        void OnDestroy()
        {
            if (_cells != null)
                foreach (var c in _cells)
                {
                    if (c == null) continue;
                    Destroy(c.Surf); Destroy(c.Detail); Destroy(c.Furn); Destroy(c.Pool);
                }
            if (_surf != null) { Destroy(_surf); Destroy(_detail); Destroy(_furn); Destroy(_pool); }
        }

        void Update() { Draw(Camera.main, null); }

        // ---------------------------------------------------------------------------------------
        // What a tile is
        // ---------------------------------------------------------------------------------------
        private static bool StreetKind(CS.TileKind k) { return k == CS.TileKind.Road || k == CS.TileKind.MainRoad; }

        // Streets and main roads on the ground; bridges keep the grid's deck.
        private bool Street(int i) { return StreetKind(_m.Kind[i]) && (_m.Variant[i] & CS.NetworkVariant.Bridge) == 0; }

        public bool Handles(int i) { return On && _m != null && Street(i); }

        private int Band(int x, int y)
        {
            int f = _band[y * _size + x];
            return f >= 0 ? f : Mathf.Clamp(_m.LandValue.AtTile(x, y) / _divisor, 0, BandNames.Length - 1);
        }

        private bool Lit(int x, int y)
        {
            int f = _power[y * _size + x];
            if (f >= 0) return f == 1;
            if (_m.IsPowered(y * _size + x)) return true;
            for (int d = 0; d < 4; d++)
            {
                int nx = x + Dx[d], ny = y + Dy[d];
                if (_m.InBounds(nx, ny) && _m.IsPowered(ny * _size + nx)) return true;
            }
            return false;
        }

        private static readonly int[] Dx = { 0, 1, 0, -1 }, Dy = { -1, 0, 1, 0 };

        private CityStreetShape.Shape ShapeOf(int x, int y)
        {
            int i = y * _size + x, mask = 0, armMain = 0;
            for (int e = 0; e < 4; e++)
            {
                int nx = x + Dx[e], ny = y + Dy[e];
                if (!_m.InBounds(nx, ny))
                {
                    // A connected edge tile runs on off the map.
                    if (_m.IsConnection(i)) mask |= 1 << e;
                    continue;
                }
                int k = ny * _size + nx;
                if (!_m.IsRoadLike(k)) continue;
                mask |= 1 << e;
                if (_m.IsMainRoad(k)) armMain |= 1 << e;
            }
            return CityStreetShape.Get(mask, _m.Kind[i] == CS.TileKind.MainRoad, armMain);
        }

        private Corners CornersOf(int x, int y)
        {
            return new Corners
            {
                Nw = _g.TileCornerY(x, y, 0), Ne = _g.TileCornerY(x, y, 1),
                Sw = _g.TileCornerY(x, y, 2), Se = _g.TileCornerY(x, y, 3)
            };
        }

        /// <summary>
        /// Height of the tile's ground at (x, y) in tile units (x east, y south), on the triangle
        /// given by side: 0 the north-east one (x ≥ y), 1 the south-west one (x ≤ y).
        /// </summary>
        public static float Plane(Corners co, byte side, float x, float y)
        {
            if (side == 0) return co.Nw + (co.Ne - co.Nw) * x + (co.Se - co.Ne) * y;
            return co.Nw + (co.Sw - co.Nw) * y + (co.Se - co.Sw) * x;
        }

        /// <summary>The ground plane's height at (u, v), on whichever triangle holds the point.</summary>
        public static float PlaneAuto(Corners co, float u, float v) { return Plane(co, (byte)(u >= v ? 0 : 1), u, v); }

        /// <summary>The ground under the streets at a world point (the tile's plane; off the map, the edge tile's).</summary>
        public float GroundAt(float wx, float wz)
        {
            if (_g == null) return 0f;
            int x = Mathf.Clamp(Mathf.FloorToInt(wx - _g.X0), 0, _size - 1);
            int y = Mathf.Clamp(Mathf.FloorToInt(_g.Z1 - wz), 0, _size - 1);
            return PlaneAuto(CornersOf(x, y), Mathf.Clamp01(wx - (_g.X0 + x)), Mathf.Clamp01(_g.Z1 - y - wz));
        }

        /// <summary>The pavement's top at a world point, when the point lies on a drawn street tile
        /// off its carriageway (pavement or kerb).</summary>
        public bool PavementTop(float wx, float wz, out float top)
        {
            top = 0f;
            if (_g == null) return false;
            int x = Mathf.FloorToInt(wx - _g.X0), y = Mathf.FloorToInt(_g.Z1 - wz);
            if (!_m.InBounds(x, y) || !Handles(y * _size + x)) return false;
            float u = wx - (_g.X0 + x), v = _g.Z1 - y - wz;
            if (CityStreetShape.InRoad(ShapeOf(x, y), new Vector2(u, v), 0f)) return false;
            top = PlaneAuto(CornersOf(x, y), u, v) + PaveLift;
            return true;
        }

        // ---------------------------------------------------------------------------------------
        // Forcing and keep-clear sectors
        // ---------------------------------------------------------------------------------------
        public void ForceBand(int x0, int y0, int x1, int y1, int band) { Force(_band, x0, y0, x1, y1, Mathf.Clamp(band, 0, BandNames.Length - 1)); }

        public void ForcePower(int x0, int y0, int x1, int y1, bool powered) { Force(_power, x0, y0, x1, y1, powered ? 1 : 0); }

        private void Force(sbyte[] to, int x0, int y0, int x1, int y1, int v)
        {
            if (to == null) return;
            for (int y = Mathf.Max(0, Mathf.Min(y0, y1)); y <= Mathf.Min(_size - 1, Mathf.Max(y0, y1)); y++)
                for (int x = Mathf.Max(0, Mathf.Min(x0, x1)); x <= Mathf.Min(_size - 1, Mathf.Max(x0, x1)); x++)
                    to[y * _size + x] = (sbyte)v;
        }

        public void ClearForced()
        {
            if (_band == null) return;
            for (int i = 0; i < _band.Length; i++) { _band[i] = -1; _power[i] = -1; }
        }

        /// <summary>Sets (or with null drops) the sector kept clear for a key tile; true when that changed
        /// anything. The chunks under the old and new sector rebuild.</summary>
        public bool SetKeepClear(int tile, KeepClear? sector)
        {
            bool had = _keep.TryGetValue(tile, out var old);
            if (sector == null)
            {
                if (!had) return false;
                _keep.Remove(tile);
                Touch(old);
                return true;
            }
            var s = sector.Value;
            if (had && old.O == s.O && old.F == s.F && old.L == s.L && old.U0 == s.U0 && old.U1 == s.U1 && old.S0 == s.S0 && old.S1 == s.S1)
                return false;
            if (had) Touch(old);
            _keep[tile] = s;
            Touch(s);
            return true;
        }

        // Bumps the version of every chunk the sector's corners span.
        private void Touch(KeepClear k)
        {
            if (_keepVer == null) return;
            int cx0 = int.MaxValue, cy0 = int.MaxValue, cx1 = int.MinValue, cy1 = int.MinValue;
            for (int c = 0; c < 4; c++)
            {
                var p = k.O + k.L * ((c & 1) == 0 ? k.U0 : k.U1) + k.F * ((c & 2) == 0 ? k.S0 : k.S1);
                int cx = Mathf.FloorToInt(p.x - _g.X0) / 32, cy = Mathf.FloorToInt(_g.Z1 - p.y) / 32;
                cx0 = Mathf.Min(cx0, cx); cx1 = Mathf.Max(cx1, cx); cy0 = Mathf.Min(cy0, cy); cy1 = Mathf.Max(cy1, cy);
            }
            for (int cy = Mathf.Max(0, cy0); cy <= Mathf.Min(_n - 1, cy1); cy++)
                for (int cx = Mathf.Max(0, cx0); cx <= Mathf.Min(_n - 1, cx1); cx++)
                    _keepVer[cy * _n + cx]++;
        }

        private bool KeptClear(float wx, float wz)
        {
            foreach (var k in _keep.Values)
            {
                var d = new Vector2(wx, wz) - k.O;
                float u = Vector2.Dot(d, k.L), s = Vector2.Dot(d, k.F);
                if (u >= k.U0 && u <= k.U1 && s >= k.S0 && s <= k.S1) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------------------------------
        // Chunks
        // ---------------------------------------------------------------------------------------
        /// <summary>Hash of everything a chunk's streets are built from: the tiles in it and one
        /// beyond (their arms), power, bands, keep-clear sectors, the ground and the on/off state.</summary>
        public ulong Salt(int x0, int y0)
        {
            ulong s = (ulong)(Revision + 1) * 11400714819323198485UL ^ (ulong)_terrain;
            s = (s ^ (ulong)(uint)_keepVer[Mathf.Clamp(y0 / 32, 0, _n - 1) * _n + Mathf.Clamp(x0 / 32, 0, _n - 1)]) * 1099511628211UL;
            for (int y = y0 - 1; y <= y0 + 32; y++)
                for (int x = x0 - 1; x <= x0 + 32; x++)
                {
                    if (!_m.InBounds(x, y)) continue;
                    int i = y * _size + x;
                    var k = _m.Kind[i];
                    uint t = (uint)k | (uint)_m.Variant[i] << 8 | (_m.IsConnection(i) ? 1u : 0u) << 16 | (_m.IsPowered(i) ? 1u : 0u) << 17;
                    if (StreetKind(k)) t |= (uint)(_power[i] + 1) << 18 | (uint)Band(x, y) << 20;
                    s = (s ^ t) * 1099511628211UL;
                }
            return s;
        }

        public void Begin(int cx, int cy)
        {
            int idx = cy * _n + cx;
            var c = _cells[idx];
            if (c == null)
            {
                // While off, no new cell is made; Tile and End then do nothing.
                if (!On) { _cur = null; return; }
                c = new Cell
                {
                    Surf = new Mesh { name = "StreetSurface" }, Detail = new Mesh { name = "StreetMarkings" },
                    Furn = new Mesh { name = "StreetFurniture" }, Pool = new Mesh { name = "StreetLightPools" }
                };
                c.Go = new GameObject("Streets " + cx + "," + cy);
                c.Go.transform.SetParent(transform, false);
                c.Go.AddComponent<MeshFilter>().sharedMesh = c.Surf;
                Flat(c.Go.AddComponent<MeshRenderer>(), _surf);
                c.DetailGo = Part(c.Go, "Markings", c.Detail, _detail);
                c.FurnGo = Part(c.Go, "Lamps and trees", c.Furn, _furn);
                c.PoolGo = Part(c.Go, "Light pools", c.Pool, _pool);
                _cells[idx] = c;
            }
            _cur = c;
            _bs.Clear(); _bd.Clear(); _bf.Clear(); _bp.Clear();
            c.RoadTiles = c.TrisSurface = c.TrisDetail = c.TrisFurn = c.TrisLamps = c.Lamps = c.TrisPools = c.Trees = 0;
            c.Centre = new Vector3(_g.X0 + cx * 32 + 16f, 6f, _g.Z1 - cy * 32 - 16f);
        }

        private static GameObject Part(GameObject parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Flat(go.AddComponent<MeshRenderer>(), mat);
            return go;
        }

        private static void Flat(MeshRenderer mr, Material mat)
        {
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = true;
            mr.lightProbeUsage = LightProbeUsage.Off; mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        public void End()
        {
            var c = _cur;
            if (c == null) return;
            _bs.Apply(c.Surf); _bd.Apply(c.Detail); _bf.Apply(c.Furn); _bp.Apply(c.Pool);
            c.TrisSurface = _bs.T0.Count / 3; c.TrisDetail = _bd.T0.Count / 3;
            c.TrisFurn = _bf.T0.Count / 3; c.TrisPools = _bp.T0.Count / 3;
            c.Any = _bs.V.Count > 0;
            c.Go.SetActive(c.Any && On);
            _cur = null;
        }

        public void Tile(int x, int y)
        {
            var c = _cur;
            if (c == null) return;
            int i = y * _size + x;
            if (!Handles(i)) return;
            c.RoadTiles++;
            _bs.Tile = _bd.Tile = _bf.Tile = _bp.Tile = new Vector2(x, y);
            var sh = ShapeOf(x, y);
            var co = CornersOf(x, y);
            int band = Band(x, y);
            bool main = _m.Kind[i] == CS.TileKind.MainRoad;
            Emit(sh.PaveL, x, y, co, PaveC[band], 0, PaveLift, _bs);
            Emit(sh.KerbL, x, y, co, KerbC, 0, PaveLift, _bs);
            Emit(sh.RoadL, x, y, co, main ? MainTarmac : StreetTarmac, 1, RoadLift, _bs);
            // The kerb's face, from the carriageway up to the kerb top, along every road edge.
            foreach (var e in sh.Edges)
            {
                var p0 = W(x, y, e.P0, co, RoadLift); var p1 = W(x, y, e.P1, co, RoadLift);
                var up = new Vector3(0f, CityStreetShape.KerbStep, 0f);
                int a = _bs.Vert(p0, KerbFace, 0, 0), b = _bs.Vert(p1, KerbFace, 0, 0), d = _bs.Vert(p1 + up, KerbFace, 0, 0), f = _bs.Vert(p0 + up, KerbFace, 0, 0);
                _bs.Tri(a, b, d); _bs.Tri(a, d, f);
            }
            Emit(sh.MarkL, x, y, co, MarkC, 0, RoadLift + 0.0015f, _bd);
            // Kerb furniture: lamps by band, trees by band, none in a keep-clear sector.
            bool lit = Lit(x, y);
            for (int k = 0; k < sh.Lamps.Count; k++)
            {
                if (band == 0 && ((x + y + k) & 1) != 0) continue;
                var sl = sh.Lamps[k];
                if (KeptClear(_g.X0 + x + sl.Pos.x, _g.Z1 - y - sl.Pos.y)) continue;
                int t0 = _bf.T0.Count;
                Lamp(W(x, y, sl.Pos, co, PaveLift), new Vector3(sl.ToRoad.x, 0f, -sl.ToRoad.y), lit);
                c.TrisLamps += (_bf.T0.Count - t0) / 3;
                c.Lamps++;
            }
            for (int k = 0; k < sh.Trees.Count; k++)
            {
                if (band == 0 || (band == 1 && ((x + y + k) & 1) != 0)) continue;
                var sl = sh.Trees[k];
                if (KeptClear(_g.X0 + x + sl.Pos.x, _g.Z1 - y - sl.Pos.y)) continue;
                Tree(W(x, y, sl.Pos, co, PaveLift), (uint)(i * 4 + k));
                c.Trees++;
            }
        }

        // A tile-space point on the tile's ground plane plus lift, in world space.
        private Vector3 W(int x, int y, Vector2 p, Corners co, float lift)
        {
            return new Vector3(_g.X0 + x + p.x, PlaneAuto(co, p.x, p.y) + lift, _g.Z1 - y - p.y);
        }

        private void Emit(CityStreetShape.Layer l, int x, int y, Corners co, Color32 col, float kind, float lift, CityMotorways.Buf b)
        {
            if (l == null || l.Idx.Length == 0) return;
            int baseV = b.V.Count;
            for (int i = 0; i < l.Pts.Length; i++)
                b.Vert(new Vector3(_g.X0 + x + l.Pts[i].x, Plane(co, l.Side[i], l.Pts[i].x, l.Pts[i].y) + lift,
                    _g.Z1 - y - l.Pts[i].y), col, kind, kind > 0f ? 0.15f : 0f);
            for (int i = 0; i < l.Idx.Length; i += 3) b.Tri(baseV + l.Idx[i], baseV + l.Idx[i + 1], baseV + l.Idx[i + 2]);
        }

        // ---------------------------------------------------------------------------------------
        // Furniture
        // ---------------------------------------------------------------------------------------
        private static void Face(CityMotorways.Buf b, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Color32 col, float kind)
        {
            int a = b.Vert(p0, col, kind, 0), c = b.Vert(p1, col, kind, 0), d = b.Vert(p2, col, kind, 0), e = b.Vert(p3, col, kind, 0);
            b.Tri(a, c, d); b.Tri(a, d, e);
        }

        // Four-sided frustum standing on p.
        private static void Taper(CityMotorways.Buf b, Vector3 p, float r0, float r1, float h, Color32 col)
        {
            for (int i = 0; i < 4; i++)
            {
                float a0 = i * Mathf.PI * 0.5f, a1 = (i + 1) * Mathf.PI * 0.5f;
                var d0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)); var d1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
                Face(b, p + d0 * r0, p + d1 * r0, p + d1 * r1 + Vector3.up * h, p + d0 * r1 + Vector3.up * h, Shade(col, 0.7f + 0.1f * i), 0);
            }
        }

        // Column on the pavement, an arm reaching over the road and a head whose lens glows (and
        // throws a pool) when the street has power.
        private void Lamp(Vector3 p, Vector3 toRoad, bool lit)
        {
            Taper(_bf, p, 0.012f, 0.007f, LampH, ColumnC);
            var top = p + Vector3.up * LampH;
            var end = top + toRoad * 0.12f + Vector3.up * 0.015f;
            var side = new Vector3(-toRoad.z, 0f, toRoad.x) * 0.004f;
            Face(_bf, top - side, end - side, end + side, top + side, ColumnC, 0);
            var head = end + toRoad * 0.03f;
            var hs = new Vector3(-toRoad.z, 0f, toRoad.x) * 0.012f;
            var ha = toRoad * 0.03f;
            Face(_bf, head - ha - hs + Vector3.up * 0.01f, head + ha - hs + Vector3.up * 0.01f, head + ha + hs + Vector3.up * 0.01f, head - ha + hs + Vector3.up * 0.01f, HeadC, 0);
            Face(_bf, head - ha + hs, head + ha + hs, head + ha - hs, head - ha - hs, lit ? GlassC : HeadC, lit ? LampKind : 0f);
            if (lit) Pool(head.x, head.z);
        }

        // An eight-sector, two-ring fan on the street under a lamp head; the colour carries the offset
        // from the centre, as on the motorways.
        private void Pool(float cx, float cz)
        {
            int ctr = _bp.Vert(new Vector3(cx, GroundAt(cx, cz) + RoadLift + 0.004f, cz), PoolCol(0f, 0f), PoolKind, 0);
            var ra = new int[8]; var rb = new int[8];
            for (int k = 0; k < 8; k++)
            {
                float ang = (k + 0.5f) * Mathf.PI * 0.25f, dx = Mathf.Cos(ang), dz = Mathf.Sin(ang);
                for (int ring = 1; ring <= 2; ring++)
                {
                    float r = PoolR * ring * 0.5f, px = cx + dx * r, pz = cz + dz * r;
                    int v = _bp.Vert(new Vector3(px, GroundAt(px, pz) + RoadLift + 0.004f, pz), PoolCol(dx * ring * 0.45f, dz * ring * 0.45f), PoolKind, 0);
                    if (ring == 1) ra[k] = v; else rb[k] = v;
                }
            }
            for (int k = 0; k < 8; k++)
            {
                int j = (k + 1) & 7;
                _bp.Tri(ctr, ra[k], ra[j]); _bp.Tri(ra[k], rb[k], rb[j]); _bp.Tri(ra[k], rb[j], ra[j]);
            }
        }

        private static Color32 PoolCol(float dx, float dz)
        {
            return new Color32((byte)Mathf.Clamp(Mathf.RoundToInt((dx * 0.5f + 0.5f) * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt((dz * 0.5f + 0.5f) * 255f), 0, 255), 0, 255);
        }

        // A trunk and a crown of two four-sided pyramids; size and green vary by a hash of the slot.
        private void Tree(Vector3 p, uint seed)
        {
            uint h = seed * 2654435761u; h ^= h >> 13;
            float s = 0.85f + (h & 255) / 255f * 0.3f;
            Taper(_bf, p, 0.01f, 0.007f, 0.14f * s, TrunkC);
            var crown = TreeC[(h >> 8) % (uint)TreeC.Length];
            var mid = p + Vector3.up * 0.24f * s;
            float r = 0.1f * s;
            for (int i = 0; i < 4; i++)
            {
                float a0 = i * Mathf.PI * 0.5f, a1 = (i + 1) * Mathf.PI * 0.5f;
                var d0 = mid + new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * r; var d1 = mid + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * r;
                var tip = mid + Vector3.up * 0.14f * s; var foot = mid - Vector3.up * 0.1f * s;
                var col = Shade(crown, 0.75f + 0.1f * i);
                int a = _bf.Vert(d0, col, 0, 0), b = _bf.Vert(d1, col, 0, 0), t = _bf.Vert(tip, col, 0, 0), f = _bf.Vert(foot, Shade(col, 0.8f), 0, 0);
                _bf.Tri(a, t, b); _bf.Tri(a, b, f);
            }
        }

        // ---------------------------------------------------------------------------------------
        // Drawing and counts
        // ---------------------------------------------------------------------------------------
        public void Draw(Camera cam, Camera only)
        {
            if (_cells == null || cam == null) return;
            if (!On)
            {
                foreach (var c in _cells)
                    if (c != null && c.Go.activeSelf) c.Go.SetActive(false);
                return;
            }
            var o = cam.transform.position;
            foreach (var c in _cells)
            {
                if (c == null) continue;
                if (c.Any && !c.Go.activeSelf) c.Go.SetActive(true);
                if (!c.Any) continue;
                // Expanded by about half the chunk's diagonal.
                float d = (c.Centre - o).magnitude - 24f;
                bool furn = d < FurnitureRange, det = d < DetailRange;
                bool pools = furn && c.TrisPools > 0 && CityDayNight.Lamp > 0.01f;
                if (c.DetailGo.activeSelf != det) c.DetailGo.SetActive(det);
                if (c.FurnGo.activeSelf != furn) c.FurnGo.SetActive(furn);
                if (c.PoolGo.activeSelf != pools) c.PoolGo.SetActive(pools);
            }
        }

        /// <summary>What the drawn chunks hold; draw calls estimate one per filled mesh, pools only at night.</summary>
        public Stats Count()
        {
            var s = new Stats();
            if (_cells == null) return s;
            foreach (var c in _cells)
            {
                if (c == null || !c.Any || !c.Go.activeSelf) continue;
                s.Chunks++; s.RoadTiles += c.RoadTiles;
                s.TrisSurface += c.TrisSurface; s.TrisDetail += c.TrisDetail; s.TrisLamps += c.TrisLamps;
                s.Lamps += c.Lamps; s.TrisPools += c.TrisPools; s.Trees += c.Trees;
                s.DrawCallsSurface += 1 + (c.TrisDetail > 0 ? 1 : 0);
                s.DrawCallsLamps += (c.TrisFurn > 0 ? 1 : 0) + (c.TrisPools > 0 && CityDayNight.Lamp > 0.01f ? 1 : 0);
            }
            return s;
        }

        /// <summary>How the city's street tiles fall into the land-value bands.</summary>
        public string LandValueSpread()
        {
            if (_m == null) return "no streets";
            var n = new int[BandNames.Length];
            int forced = 0, total = 0, lo = int.MaxValue, hi = 0;
            for (int y = 0; y < _size; y++)
                for (int x = 0; x < _size; x++)
                {
                    int i = y * _size + x;
                    if (!Street(i)) continue;
                    total++; n[Band(x, y)]++;
                    if (_band[i] >= 0) forced++;
                    int v = _m.LandValue.AtTile(x, y);
                    lo = Mathf.Min(lo, v); hi = Mathf.Max(hi, v);
                }
            var sb = new System.Text.StringBuilder("land value bands over ").Append(total).Append(" street tiles:");
            for (int b = 0; b < n.Length; b++) sb.Append(' ').Append(BandNames[b]).Append(' ').Append(n[b]).Append(b + 1 < n.Length ? "," : "");
            sb.Append(" (").Append(forced).Append(" forced; map values ").Append(total > 0 ? lo : 0).Append("..").Append(hi)
              .Append(", ").Append(_divisor).Append(" a band)");
            return sb.ToString();
        }

        // ---------------------------------------------------------------------------------------
        // Colours
        // ---------------------------------------------------------------------------------------
        static Color32 Rgb(int r, int g, int b) { return new Color32((byte)r, (byte)g, (byte)b, 255); }
        static Color32 Shade(Color32 c, float k)
        {
            return new Color32((byte)Mathf.Min(255f, c.r * k), (byte)Mathf.Min(255f, c.g * k), (byte)Mathf.Min(255f, c.b * k), c.a);
        }

        static readonly Color32 StreetTarmac = Rgb(140, 141, 144);   // the same surfaces the slip roads blend to
        static readonly Color32 MainTarmac = Rgb(36, 37, 40);
        static readonly Color32 KerbC = Rgb(178, 176, 168);
        static readonly Color32 KerbFace = Rgb(124, 122, 116);
        static readonly Color32 MarkC = Rgb(236, 236, 230);
        // Paving by band: plain concrete, slabs, warm stone.
        static readonly Color32[] PaveC = { Rgb(150, 148, 142), Rgb(170, 166, 158), Rgb(196, 184, 164) };
        static readonly Color32 ColumnC = Rgb(122, 128, 136);
        static readonly Color32 HeadC = Rgb(88, 92, 98);
        static readonly Color32 GlassC = Rgb(255, 232, 176);
        static readonly Color32 TrunkC = Rgb(92, 70, 50);
        static readonly Color32[] TreeC = { Rgb(70, 112, 52), Rgb(84, 126, 58), Rgb(62, 100, 60) };
    }
}
