/*
 * Turns the city map's wire tiles into poles, pylons, insulators and sagging three-phase wires,
 * and keeps them as meshes for each 32×32 tile chunk. Init must run first; it loads the shader,
 * makes four materials and sizes the cell array. A chunk is rebuilt in a fixed order: Begin opens
 * a cell and clears four shared buffers, Tile adds one tile's geometry to them, and End uploads
 * the buffers into the cell's meshes. Because the buffers and the current cell are shared fields,
 * only one chunk or preview can be open at a time. The pole plan for each tile comes from masks of
 * its neighbours, built by NodeAt. Each frame, Draw switches each cell's detail tiers on or off by
 * its distance from the camera.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CitySim.CityPlay
{
    // Power lines drawn over the city map. Wooden poles, pylons and insulators
    // are solid meshes; conductors are ribbon meshes that the power-lines shader
    // widens. Built per 32-tile chunk, with distance tiers.
    public sealed class CityPowerLines : MonoBehaviour
    {
        /// <summary>
        /// Converts slot units to world units: 16 slots make one world unit, which is also one
        /// tile's width, so a 12-slot service pole stands 0.75 units tall.
        /// </summary>
        public const float M = 0.0625f;
        /// <summary>
        /// Compass bits used in link masks; the loops that step through bits 0 to 3 with 1 &lt;&lt;
        /// b visit them in the order N, E, S, W.
        /// </summary>
        const int N = 1, E = 2, S = 4, W = 8;
        /// <summary>
        /// Fade distances in world units, passed to the shader as _Fade. Each tier fades out across
        /// the same band where the next tier fades in: near poles end at 70–100, where simple poles
        /// begin.
        /// </summary>
        public const float NearOut0 = 70f, NearOut1 = 100f;
        public const float MidOut0 = 150f, MidOut1 = 200f;
        /// <summary>
        /// Wires have their own shorter band. The far wire has no fade-out, because its upper pair
        /// is set to 1e9.
        /// </summary>
        public const float WireOut0 = 60f, WireOut1 = 95f;
        /// <summary>
        /// PhaseGap is the spacing in slots between the three phases, and it is also the range of
        /// the height jitter on simple poles. MinClear is the lowest wire height in slots above the
        /// ground, and it is also the drop of a pylon's lower arm. PaveLift raises pole bases that
        /// stand on network tiles.
        /// </summary>
        const float PhaseGap = 1.4f, MinClear = 2.6f, PaveLift = 0.02f;
        /// <summary>
        /// Mixed into the pole hashes, so changing it reshuffles heights and wood tones. The next
        /// rebuild shows the change.
        /// </summary>
        public static int Seed = 1;

        CityGame _g;
        CityRenderer _r;
        CitySim.Simulation.Cities.CityMap _m;
        /// <summary>
        /// _n is the number of chunks per side; integer division drops any tiles past the last full
        /// chunk.
        /// </summary>
        int _size, _n;
        Material _matNear, _matMid, _matHi, _matLo;
        Cell[] _cells;
        /// <summary>
        /// The cell being filled between Begin/BeginPreview and End/EndPreview. It is null the rest
        /// of the time, and Tile does nothing then.
        /// </summary>
        Cell _cur;
        bool _powerMap;
        /// <summary>
        /// Fixed light direction for shading that is baked into vertex colours, since the renderers
        /// have lighting features switched off.
        /// </summary>
        static readonly Vector3 LightDir = new Vector3(0.25f, 0.8f, -0.55f).normalized;

        /// <summary>
        /// One chunk: four meshes with a child object each, a centre point for distance tests, and
        /// counters that Count adds up.
        /// </summary>
        sealed class Cell
        {
            public GameObject Go, NearGo, MidGo, HiGo, LoGo;
            public Mesh Near, Mid, Hi, Lo;
            public Vector3 Centre;
            /// <summary>
            /// Set in End when near poles or near wires have vertices; Draw keeps the chunk's
            /// object active only while this is true.
            /// </summary>
            public bool Any;
            public int TrisNear, TrisMid, TrisHi, TrisLo;
            public int Poles, Pylons, Spans, Terminals;
        }

        /// <summary>
        /// Vertex streams for one mesh. D, the wire tangent, is filled only by Wire.
        /// </summary>
        sealed class Buf
        {
            public readonly List<Vector3> V = new List<Vector3>();
            /// <summary>
            /// D reaches the mesh only when it has one entry per vertex. Buffers that hold only
            /// wires meet that rule, and buffers that hold only solids leave D empty.
            /// </summary>
            public readonly List<Vector3> D = new List<Vector3>();
            public readonly List<Color32> C = new List<Color32>();
            public readonly List<Vector2> UV = new List<Vector2>();
            public readonly List<int> T = new List<int>();

            public void Clear() { V.Clear(); D.Clear(); C.Clear(); UV.Clear(); T.Clear(); }
            /// <summary>
            /// Solid geometry gets a zero UV; a zero kind tells the shader it is not a wire.
            /// </summary>
            public int Vert(Vector3 p, Color32 c)
            {
                V.Add(p); C.Add(c); UV.Add(Vector2.zero);
                return V.Count - 1;
            }
            // UV: x = wire kind (1 normal, 2 power map), y = side -1/1.
            public int Wire(Vector3 p, Color32 c, float kind, float side, Vector3 dir)
            {
                // The shader gets the wire kind and the side in UV0, and the tangent (stored in D)
                // in UV1.
                V.Add(p); C.Add(c); UV.Add(new Vector2(kind, side)); D.Add(dir);
                return V.Count - 1;
            }
            public void Tri(int a, int b, int c) { T.Add(a); T.Add(b); T.Add(c); }
            /// <summary>
            /// Fills a mesh from the buffer. The mesh is cleared first, so an empty buffer leaves
            /// an empty mesh instead of stale geometry.
            /// </summary>
            public void Apply(Mesh m)
            {
                m.Clear();
                if (V.Count == 0) return;
                // 16-bit indices reach only 65535 vertices, so larger buffers switch to 32-bit.
                m.indexFormat = V.Count > 60000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                m.SetVertices(V); m.SetColors(C); m.SetUVs(0, UV);
                if (D.Count == V.Count) m.SetUVs(1, D);
                // Bounds are skipped here and rebuilt once on the next line, after the triangles
                // are in place.
                m.SetTriangles(T, 0, false);
                m.RecalculateBounds();
            }
        }

        /// <summary>
        /// _bn holds near poles, insulators and anchor blocks. _bm holds the simple-tier poles. _bh
        /// holds the near wires, including stay wires. _bl holds the far centre wire.
        /// </summary>
        readonly Buf _bn = new Buf();
        readonly Buf _bm = new Buf();
        readonly Buf _bh = new Buf();
        readonly Buf _bl = new Buf();

        public bool On { get; private set; }
        /// <summary>
        /// Bumped by SetOn. Salt mixes it in, so every chunk's hash changes when the layer is
        /// switched.
        /// </summary>
        public int Revision { get; private set; }

        /// <summary>
        /// When the shader is missing, On stays false and _cells stays null. Begin, Draw, Count and
        /// SetOn all return early on a null _cells, so the layer simply stays empty.
        /// </summary>
        public void Init(CityGame g, CityRenderer r)
        {
            _g = g; _r = r;
            // For example, a 256-tile map gives _n = 8, which is 64 cells indexed cy * 8 + cx.
            _m = g.Sim.Map; _size = _m.Size; _n = _size / 32;
            On = true;
            var sh = Resources.Load<Shader>("Shaders/CitySimPowerLines");
            if (sh == null) { Debug.LogError("Power lines: shader Shaders/CitySimPowerLines not found"); On = false; return; }
            _matNear = Mat(sh, "PowerPolesNear", false, new Vector4(0f, 0f, NearOut0, NearOut1));
            _matMid = Mat(sh, "PowerPolesSimple", false, new Vector4(NearOut0, NearOut1, MidOut0, MidOut1));
            _matHi = Mat(sh, "PowerWires", true, new Vector4(0f, 0f, WireOut0, WireOut1));
            _matLo = Mat(sh, "PowerWireFar", true, new Vector4(WireOut0, WireOut1, 1e9f, 1e9f));
            _cells = new Cell[_n * _n];
        }

        // Wires are alpha-blended in the transparent queue without depth writes.
        static Material Mat(Shader shader, string name, bool wire, Vector4 fade)
        {
            // The shader branches on _Mode: 0 for solid poles, 1 for wire ribbons.
            var m = new Material(shader) { name = name };
            m.SetFloat("_Mode", wire ? 1f : 0f);
            m.SetVector("_Fade", fade);
            // With blending and no depth writes, the ribbon edges can fade without blocking what
            // lies behind them.
            if (wire)
            {
                m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                m.SetFloat("_ZWrite", 0f);
                m.renderQueue = (int)RenderQueue.Transparent;
            }
            return m;
        }

        /// <summary>
        /// Frees the meshes and materials made here. The preview meshes belong to the caller's
        /// owned list.
        /// </summary>
        void OnDestroy()
        {
            if (_cells != null)
                foreach (var c in _cells)
                {
                    if (c == null) continue;
                    if (c.Near != null) Destroy(c.Near);
                    if (c.Mid != null) Destroy(c.Mid);
                    if (c.Hi != null) Destroy(c.Hi);
                    if (c.Lo != null) Destroy(c.Lo);
                }
            // All four materials are made together in Init, so checking one covers the rest.
            if (_matNear != null)
            { Destroy(_matNear); Destroy(_matMid); Destroy(_matHi); Destroy(_matLo); }
        }

        /// <summary>
        /// Picks up a replaced map object. The size, chunk count and cells stay as they are, so the
        /// new map must be the same size.
        /// </summary>
        public void Rebind() { if (_g != null) _m = _g.Sim.Map; }

        /// <summary>
        /// Does nothing before Init or when the state doesn't change. Otherwise it bumps Revision
        /// and calls ForceAll on the renderer, so every chunk gets rebuilt or hidden.
        /// </summary>
        public void SetOn(bool on)
        {
            if (_cells == null || on == On) return;
            On = on;
            Revision++;
            if (_r != null) _r.ForceAll();
        }

        /// <summary>
        /// A wire tile is either a dedicated power-line tile or a network tile flagged Conducts.
        /// Tiles outside the map are never wire tiles.
        /// </summary>
        bool IsLine(int x, int y)
        {
            if (!_m.InBounds(x, y)) return false;
            int i = y * _size + x;
            return _m.Kind[i] == CitySim.Simulation.Cities.TileKind.PowerLine
                || (_m.IsNetwork(i) && (_m.Flags[i] & CitySim.Simulation.Cities.TileFlags.Conducts) != 0);
        }

        // --- chunk buffers ---------------------------------------------------

        public bool Handles(int i)
        {
            if (!On) return false;
            var k = _m.Kind[i];
            return k == CitySim.Simulation.Cities.TileKind.PowerLine
                || (_m.IsNetwork(i) && (_m.Flags[i] & CitySim.Simulation.Cities.TileFlags.Conducts) != 0);
        }

        // Hash of the tiles in and around a chunk, so the renderer sees when the
        // power lines in it change.
        public ulong Salt(int x0, int y0)
        {
            // The start value is Revision+1 times the 64-bit golden-ratio constant, so Revision 0
            // still gives a non-zero start.
            ulong s = (ulong)(Revision + 1) * 11400714819323198485UL;
            const int R = 32, P = 4;
            // Reads a 40×40 window: the chunk plus a 4-tile border. A tile's poles and spans
            // depend on its neighbours, and a span can step over one tile, so changes just outside
            // the chunk still show up in its hash.
            for (int yy = y0 - P; yy < y0 + R + P; yy++)
                for (int xx = x0 - P; xx < x0 + R + P; xx++)
                {
                    // Border tiles that fall outside the map are skipped instead of wrapped.
                    if (yy < 0 || yy >= _size || xx < 0 || xx >= _size) continue;
                    int i = yy * _size + xx;
                    var k = _m.Kind[i];
                    // Packs each tile as kind in the low bits, Conducts at bit 8 and level from
                    // bit 9.
                    uint t = (uint)k | ((_m.Flags[i] & CitySim.Simulation.Cities.TileFlags.Conducts) != 0 ? 1u : 0u) << 8
                        | (uint)_m.Level[i] << 9;
                    // Folds the tile in FNV-1a style: XOR, then multiply by the 64-bit FNV prime.
                    s = (s ^ t) * 1099511628211UL;
                }
            return s;
        }

        /// <summary>
        /// Opens chunk (cx, cy) for Tile calls. Every Begin must be followed by End before another
        /// Begin or BeginPreview.
        /// </summary>
        public void Begin(int cx, int cy, bool powerMap)
        {
            _powerMap = powerMap;
            int ci = cy * _n + cx;
            var c = _cells == null ? null : _cells[ci];
            if (_cells == null) { _cur = null; return; }
            if (c == null)
            {
                // A cell is made only on first use while the layer is on. An existing cell is
                // still rebuilt while off, and End then leaves it hidden.
                if (!On) { _cur = null; return; }
                c = new Cell
                {
                    Near = new Mesh { name = "PowerPolesNear" },
                    Mid = new Mesh { name = "PowerPolesSimple" },
                    Hi = new Mesh { name = "PowerWires" },
                    Lo = new Mesh { name = "PowerWireFar" }
                };
                c.Go = new GameObject("Power lines " + cx + "," + cy);
                c.Go.transform.SetParent(transform, false);
                c.NearGo = Part(c.Go, "Poles", c.Near, _matNear);
                c.MidGo = Part(c.Go, "Simple poles", c.Mid, _matMid);
                c.HiGo = Part(c.Go, "Wires", c.Hi, _matHi);
                c.LoGo = Part(c.Go, "Far wire", c.Lo, _matLo);
                _cells[ci] = c;
            }
            _cur = c;
            // Clearing the buffers and counters means a rebuild replaces the whole chunk, never
            // adds to it.
            _bn.Clear(); _bm.Clear(); _bh.Clear(); _bl.Clear();
            c.TrisNear = c.TrisMid = c.TrisHi = c.TrisLo = c.Poles = c.Pylons = c.Spans = c.Terminals = 0;
            // World x grows with the tile column, but world z shrinks as the tile row grows, so
            // north (−y) is +z.
            float x0 = _g.X0 + cx * 32, z1 = _g.Z1 - cy * 32;
            const float s = 32f;
            // The centre sits at height 6 and is used for Draw's distance tests. For example, cx=1
            // and cy=2 give x = X0+48 and z = Z1−80.
            c.Centre = new Vector3(x0 + s * 0.5f, 6f, z1 - s * 0.5f);
        }

        // A separate holder for a previewed pole, kept apart from the city chunks.
        public void BeginPreview()
        {
            if (!On || _cells == null) { _cur = null; return; }
            // This cell has no meshes or objects, so it must be closed with EndPreview; End would
            // try to upload into meshes that don't exist.
            if (_previewCell == null) _previewCell = new Cell();
            _powerMap = false; // normal colours, not the power map
            _cur = _previewCell;
            _bn.Clear(); _bm.Clear(); _bh.Clear(); _bl.Clear();
            _cur.TrisNear = _cur.TrisMid = _cur.TrisHi = _cur.TrisLo = _cur.Poles = _cur.Pylons = _cur.Spans = _cur.Terminals = 0;
        }
        /// <summary>
        /// Kept out of _cells, so Draw and Count never see the preview.
        /// </summary>
        Cell _previewCell;

        // Turns the preview buffers into meshes under parent and releases them.
        public void EndPreview(Transform parent, int layer, List<Object> owned)
        {
            // Does nothing unless a preview is open. This stops a stray call from closing an open
            // chunk.
            if (_cur == null || !ReferenceEquals(_cur, _previewCell)) return;
            _cur = null;
            // The new meshes go into owned, so the caller decides when to destroy them.
            PreviewPart(parent, "Preview poles", _bn, _matNear, layer, owned);
            PreviewPart(parent, "Preview wires", _bh, _matHi, layer, owned);
            // Only the near poles and the near wires are shown for a preview.
            _bn.Clear(); _bm.Clear(); _bh.Clear(); _bl.Clear();
        }

        /// <summary>
        /// An empty buffer adds no child object, so a preview without wires gets no wire object.
        /// </summary>
        static void PreviewPart(Transform parent, string name, Buf b, Material mat, int layer, List<Object> owned)
        {
            if (b.V.Count == 0) return;
            var mesh = new Mesh { name = name };
            owned.Add(mesh);
            b.Apply(mesh);
            var go = Part(parent.gameObject, name, mesh, mat);
            go.layer = layer;
        }

        static GameObject Part(GameObject parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // Shadows and probes are off; the only shading is the vertex colour baked by Lit.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return go;
        }

        public void End()
        {
            var c = _cur; if (c == null) return;
            // Every tier is uploaded, even empty ones, so a chunk that lost its lines ends up with
            // empty meshes.
            _bn.Apply(c.Near); _bm.Apply(c.Mid); _bh.Apply(c.Hi); _bl.Apply(c.Lo);
            c.TrisNear = _bn.T.Count / 3; c.TrisMid = _bm.T.Count / 3;
            c.TrisHi = _bh.T.Count / 3; c.TrisLo = _bl.T.Count / 3;
            // Simple poles are always drawn together with near poles, so checking near poles and
            // near wires is enough to tell whether the chunk has any geometry.
            c.Any = _bn.V.Count > 0 || _bh.V.Count > 0;
            // A chunk with nothing in it, or one rebuilt while the layer is off, stays hidden.
            c.Go.SetActive(c.Any && On);
            _cur = null;
        }

        // --- terrain ---------------------------------------------------------

        struct Corners { public float Nw, Ne, Sw, Se; }

        /// <summary>
        /// Corner index 0 to 3 gives the NW, NE, SW and SE corner heights in that order.
        /// </summary>
        Corners CornersOf(int x, int y) =>
            new Corners { Nw = _g.TileCornerY(x, y, 0), Ne = _g.TileCornerY(x, y, 1), Sw = _g.TileCornerY(x, y, 2), Se = _g.TileCornerY(x, y, 3) };

        // Height of the local plane at (u,w) for the triangle on side 0 (N/E) or 1 (S/W).
        static float Plane(Corners c, int side, float u, float w)
        {
            // The tile is split along its NW–SE diagonal, with u running east and w running south.
            // For u ≥ w this triangle gives Ne at (1,0) and Se at (1,1).
            if (side == 0) return c.Nw + u * (c.Ne - c.Nw) + w * (c.Se - c.Ne);
            // The other triangle gives Sw at (0,1) and Nw at (0,0), so heights are continuous
            // across the diagonal.
            return c.Nw + w * (c.Sw - c.Nw) + u * (c.Se - c.Sw);
        }

        // Height at a world position: on the motorway deck where there is one,
        // on the terrain otherwise.
        float GroundWorld(float wx, float wz)
        {
            float surf;
            // Where the motorway layer reports a deck at this point, the deck height replaces the
            // terrain.
            if (_r != null && _r.Motorways != null && _r.Motorways.DeckSurfaceY(wx, wz, out surf))
                return surf;
            // Tile y grows southward, so z is measured down from Z1. Floor gives the tile, and the
            // fractions give the position inside it.
            float fx = wx - _g.X0, fz = _g.Z1 - wz;
            int tx = Mathf.FloorToInt(fx), ty = Mathf.FloorToInt(fz);
            float u = fx - tx, w = fz - ty;
            var c = CornersOf(tx, ty);
            // Picks the triangle the point falls in.
            return Plane(c, u >= w ? 0 : 1, u, w);
        }

        // --- network ---------------------------------------------------------

        static int Count(int m) => ((m & N) != 0 ? 1 : 0) + ((m & E) != 0 ? 1 : 0)
                                 + ((m & S) != 0 ? 1 : 0) + ((m & W) != 0 ? 1 : 0);

        // Grid step for a compass bit: N is north, i.e. -y.
        static void Step(int dir, out int dx, out int dy)
        {
            // For example, E gives (1, 0) and N gives (0, −1).
            dx = dir == E ? 1 : (dir == W ? -1 : 0);
            dy = dir == S ? 1 : (dir == N ? -1 : 0);
        }

        // Links to neighbouring wire tiles.
        int LineMask(int x, int y)
        {
            // Only the four edge neighbours count; diagonal wire tiles never link.
            return (IsLine(x, y - 1) ? N : 0) | (IsLine(x + 1, y) ? E : 0)
                 | (IsLine(x, y + 1) ? S : 0) | (IsLine(x - 1, y) ? W : 0);
        }

        // A tile that can take a service drop: any building kind.
        bool IsBuilding(int x, int y)
        {
            if (!_m.InBounds(x, y)) return false;
            // Depends on the order of TileKind: Residential and every kind after it count as
            // buildings.
            return _m.Kind[y * _size + x] >= CitySim.Simulation.Cities.TileKind.Residential;
        }
        bool IsPlant(int x, int y)
        {
            return _m.InBounds(x, y) && _m.Kind[y * _size + x] == CitySim.Simulation.Cities.TileKind.PowerPlant;
        }

        /// <summary>
        /// Edge neighbours that get a service drop from this pole.
        /// </summary>
        int TermMask(int x, int y)
        {
            return (IsBuilding(x, y - 1) ? N : 0) | (IsBuilding(x + 1, y) ? E : 0)
                 | (IsBuilding(x, y + 1) ? S : 0) | (IsBuilding(x - 1, y) ? W : 0);
        }

        /// <summary>
        /// Shows which edge neighbours continue the carrier this wire tile sits on (highway, road
        /// or rail), so the pole can stand clear of it.
        /// </summary>
        int NetMask(int x, int y, CitySim.Simulation.Cities.TileKind k)
        {
            int m = 0;
            for (int b = 0; b < 4; b++)
            {
                int dir = 1 << b, dx, dy;
                Step(dir, out dx, out dy);
                int nx = x + dx, ny = y + dy;
                if (!_m.InBounds(nx, ny)) continue;
                int ni = ny * _size + nx;
                bool same;
                // A highway continues into other highway tiles and into motorway overpass tiles.
                if (k == CitySim.Simulation.Cities.TileKind.Highway)
                    same = _m.Kind[ni] == CitySim.Simulation.Cities.TileKind.Highway
                        || _m.Kind[ni] == CitySim.Simulation.Cities.TileKind.PowerlineMotorwayOverpass;
                else
                    // A wire on rail follows only the track; the others follow
                    // the road, and a rail tunnel follows both.
                    same = (k != CitySim.Simulation.Cities.TileKind.Rail && _m.IsRoadLike(ni))
                        || ((k == CitySim.Simulation.Cities.TileKind.Rail
                          || k == CitySim.Simulation.Cities.TileKind.PowerlineRailTunnel) && _m.IsRailLike(ni));
                // Neighbours outside the map never set a bit.
                if (same) m |= dir;
            }
            return m;
        }

        /// <summary>
        /// True only for a wire tile on a network that crosses its carrier at right angles in a
        /// straight run.
        /// </summary>
        bool Passes(int x, int y)
        {
            if (!IsLine(x, y)) return false;
            int i = y * _size + x;
            if (!_m.IsNetwork(i)) return false;
            int lk = LineMask(x, y);
            if (lk != (N | S) && lk != (E | W)) return false; // junctions and turns always carry a pole
            int nm = NetMask(x, y, _m.Kind[i]);
            // A tile with no matching carrier neighbours counts as an E–W carrier.
            if (nm == 0) nm = E | W;
            // For example, a N–S wire over an E–W road gives lk = N|S and nm = E|W, so this
            // returns true. An E–W wire along that road returns false.
            return lk == (N | S) ? (nm & (N | S)) == 0 : (nm & (E | W)) == 0;
        }

        // --- pole plan -------------------------------------------------------

        struct Node
        {
            public bool Line;   // a wire tile at all
            public bool Pole;
            public bool OnNet;
            public int Lk;      // link mask toward other wire-like tiles
            public int Term;    // link mask toward a service terminal
            /// <summary>
            /// Bit 0 is the E–W arm and bit 1 is the N–S arm. A pole with no links still gets the
            /// E–W arm.
            /// </summary>
            public int Axes;    // bit0 E-W, bit1 N-S - arms it must carry
            /// <summary>
            /// 0 is a plain wood pole, 1 is a heavier wood service pole (it also gets a stay wire
            /// when off the network), and 2 is a steel pylon.
            /// </summary>
            public int Type;    // 0 simple, 1 service, 2 full pylon
            public Vector2 Pos; // cell-space (0..1)
            /// <summary>
            /// Height in slots, which also sets the arm and pin heights.
            /// </summary>
            public float H;     // height in slots

            /// <summary>
            /// The E–W arm is always on top. The N–S arm is on top only when it is the sole arm; on
            /// a pole with both arms it moves below, to the lower arm height.
            /// </summary>
            public bool Top(int ax) { return ax == 0 || Axes != 3; }
        }

        /// <summary>
        /// Builds the pole plan for one tile from its neighbour masks. A non-wire tile returns an
        /// empty node with Pole false.
        /// </summary>
        Node NodeAt(int x, int y)
        {
            var n = new Node();
            if (!IsLine(x, y)) return n;
            n.Line = true;
            int i = y * _size + x;
            var k = _m.Kind[i];
            n.OnNet = _m.IsNetwork(i);
            n.Lk = LineMask(x, y);
            n.Term = TermMask(x, y);
            n.Pos = new Vector2(0.5f, 0.5f);
            int fan;

            // An isolated crossing gets no pole and the span steps over it. A crossing with
            // another crossing next to it along the line still gets one.
            bool isMotorwayRun = n.OnNet && Passes(x, y);
            if (isMotorwayRun)
            {
                bool ew = (n.Lk == (E | W));
                int a = ew ? W : N, b = ew ? E : S;
                int da, db;
                Step(a, out da, out db);
                bool sideA = Passes(x + da, y + db);
                Step(b, out da, out db);
                bool sideB = Passes(x + da, y + db);
                if (!sideA && !sideB) { n.Pole = false; return n; }
            }

            n.Pole = true;
            // A pole's fan counts both its wire links and its service drops.
            int fan0 = n.Lk | n.Term;
            fan = Count(fan0);
            // A drop into a power plant always calls for a pylon, whatever the fan.
            bool plantTerm = ((n.Term & N) != 0 && IsPlant(x, y - 1))
                          || ((n.Term & E) != 0 && IsPlant(x + 1, y))
                          || ((n.Term & S) != 0 && IsPlant(x, y + 1))
                          || ((n.Term & W) != 0 && IsPlant(x - 1, y));
            // For example, a straight E–W line with a drop to the south has fan 3, so it becomes a
            // pylon. An N|E corner with no drops has fan 2 and is not straight, so it becomes a
            // service pole.
            bool tall = fan >= 3 || plantTerm;
            if (tall) n.Type = 2;
            else if (fan == 0) n.Type = 0;
            else if (fan == 2 && n.Term == 0 && (n.Lk == (N | S) || n.Lk == (E | W))) n.Type = 0;
            else n.Type = 1;

            bool axEW = (fan0 & (E | W)) != 0, axNS = (fan0 & (N | S)) != 0;
            // An isolated pole with no links or drops still gets the E–W arm.
            if (!axEW && !axNS) axEW = true;
            n.Axes = (axEW ? 1 : 0) | (axNS ? 2 : 0);

            uint h = Hash(x, y, 77 + Seed);
            // Simple poles range from 10.4 to 11.8 slots, set by the low hash byte. Service poles
            // are 12 slots and pylons 14.
            n.H = n.Type == 0 ? 10.4f + ((h & 255) / 255f) * PhaseGap
                : (n.Type == 1 ? 12f : 14f);

            // Only network tiles move off the tile centre.
            if (n.OnNet) n.Pos = PolePos(x, y, k);
            return n;
        }

        // Pole position within the tile, set back to the side of the road or
        // track the wire runs along; motorway poles come from the motorway layout.
        Vector2 PolePos(int x, int y, CitySim.Simulation.Cities.TileKind k)
        {
            // When the motorway layer is on, it decides where poles go on highway tiles.
            if (k == CitySim.Simulation.Cities.TileKind.Highway && _r != null && _r.Motorways != null && _r.Motorways.On)
                return _r.Motorways.PolePos(x, y);
            int nm = NetMask(x, y, k);
            if (nm == 0) nm = E | W;
            int fan = Count(nm);
            // The distance in tile units from the centre to the setback. Crossings, rail and
            // everything else each get their own distance.
            float arm = (k == CitySim.Simulation.Cities.TileKind.PowerplineBridge
                      || k == CitySim.Simulation.Cities.TileKind.PowerlineMotorwayOverpass
                      || k == CitySim.Simulation.Cities.TileKind.PowerlineRailTunnel) ? 0.305f
                      : (k == CitySim.Simulation.Cities.TileKind.Rail ? 0.30f : 0.36f);
            float off = 0.50f, h = 0.33f;
            // A four-way carrier junction puts the pole in the NW quarter, at (0.17, 0.17).
            if (fan == 4) return new Vector2(off - h, off - h);
            if (fan == 3)
            {
                // A T-junction places the pole toward its open side. For example, a road missing
                // its W branch gives (0.14, 0.5).
                if ((nm & W) == 0) return new Vector2(off - arm, off);
                if ((nm & E) == 0) return new Vector2(off + arm, off);
                if ((nm & N) == 0) return new Vector2(off, off - arm);
                return new Vector2(off, off + arm);
            }

            bool isTurn = (nm & (N | S)) != 0 && (nm & (E | W)) == 0;
            bool isLine = (nm & (E | W)) != 0 && (nm & (N | S)) == 0;
            // A carrier running N–S puts the pole west of it, and one running E–W puts it north
            // (cell y grows southward).
            if (isTurn) return new Vector2(off - arm, off);
            if (isLine) return new Vector2(off, off - arm);

            // A bend with one bit on each axis puts the pole on the outside corner. For example,
            // nm = E|S gives (0.17, 0.17).
            return new Vector2(
                (nm & E) != 0 ? off - h : off + h,
                (nm & S) != 0 ? off - h : off + h);
        }

        /// <summary>
        /// World position of the pole foot.
        /// </summary>
        Vector3 BaseOf(int x, int y, Node n)
        {
            float wx = _g.X0 + x + n.Pos.x, wz = _g.Z1 - y - n.Pos.y;
            bool deck = n.OnNet && _r != null && _r.Motorways != null && _r.Motorways.On
                        && _m.Kind[y * _size + x] == CitySim.Simulation.Cities.TileKind.Highway;
            // Deck poles stand at the motorway verge height, network tiles are raised by PaveLift,
            // and other poles are sunk slightly into the terrain.
            float lift = deck ? MotorwayDims.HVerge : (n.OnNet ? PaveLift : -0.004f);
            return new Vector3(wx, GroundWorld(wx, wz) + lift, wz);
        }

        static float ArmY(Node n, int ax)
        {
            // Arm height in slots: 0.8 below the top on pylons and 0.45 on wood poles.
            float y = n.H - (n.Type == 2 ? 0.8f : 0.45f);
            // The other line runs underneath: give it room for a fitting.
            if (!n.Top(ax)) y -= (n.Type == 2) ? MinClear : 1.35f;
            return y;
        }

        /// <summary>
        /// Height in slots of phase k's pin top, where wires attach.
        /// </summary>
        static float PinY(Node n, int ax, int k)
        {
            // The centre pin stands higher on the top arm.
            return ArmY(n, ax) + (k == 1 && n.Top(ax) ? 0.95f : 0.5f);
        }

        /// <summary>
        /// Phases spread across the line's direction: an E–W line (axis 0) spreads its phases along
        /// z.
        /// </summary>
        static Vector3 Lateral(int ax) { return ax == 0 ? new Vector3(0f, 0f, 1f) : new Vector3(1f, 0f, 0f); }

        /// <summary>
        /// Phase k = 0, 1, 2 sits at −1.4, 0 and +1.4 slots across the arm, at the height of that
        /// pin.
        /// </summary>
        static Vector3 Attach(Node n, Vector3 bw, int ax, int k)
        {
            // Three phases across the arm, PhaseGap apart.
            return bw + Lateral(ax) * ((k - 1) * PhaseGap * M) + Vector3.up * (PinY(n, ax, k) * M);
        }

        // --- shading ---------------------------------------------------------

        static Color32 Rgb(int r, int g, int b) { return new Color32((byte)r, (byte)g, (byte)b, 255); }

        /// <summary>
        /// Scales the RGB channels and clamps them to a byte. Alpha is always opaque.
        /// </summary>
        static Color32 Tone(Color32 c, float k)
        {
            return new Color32((byte)Mathf.Clamp(c.r * k, 0, 255), (byte)Mathf.Clamp(c.g * k, 0, 255),
                               (byte)Mathf.Clamp(c.b * k, 0, 255), 255);
        }

        /// <summary>
        /// Lambert shading against LightDir, limited to 0.55–1.0, so faces turned away from the
        /// light stay visible.
        /// </summary>
        static float Lit(Vector3 n) { return 0.55f + 0.45f * Mathf.Clamp01(Vector3.Dot(n.normalized, LightDir)); }

        // Integer hash for per-pole variation.
        static uint Hash(int x, int y, int k)
        {
            // Mixes the coordinates and the salt with large primes, then scrambles the bits.
            // Callers pass different salts (77, 700 and 31+dir) so height, wood tone and sag vary
            // independently.
            int h = (x * 73856093) ^ (y * 19349663) ^ (k * 83492791);
            unchecked
            {
                uint v = (uint)h;
                v = (v ^ (v >> 13)) * 0x5bd1e995u;
                v = (v ^ (v >> 15)) * 0x27d4eb2fu;
                v = v ^ (v >> 16);
                return v;
            }
        }

        /// <summary>
        /// Scales the tone by 0.92–1.08, using hash bits 8 to 15. Service poles get the darker base
        /// colour.
        /// </summary>
        Color32 Wood(uint h, bool heavy)
        {
            // Slight per-pole variation of the wood tone.
            float g = 0.92f + ((h >> 8) & 255) / 255f * 0.16f;
            return Tone(heavy ? Rgb(112, 96, 78) : Rgb(120, 102, 82), g);
        }

        /// <summary>
        /// In the power map, yellow means powered and red means unpowered; otherwise the colour is
        /// a neutral porcelain.
        /// </summary>
        Color32 Ceramic(bool powered)
        {
            if (_powerMap) return powered ? Rgb(255, 224, 90) : Rgb(226, 70, 56);
            return Rgb(226, 222, 208);
        }

        Color32 WireColour(bool powered)
        {
            if (_powerMap) return powered ? Rgb(255, 214, 60) : Rgb(224, 64, 52);
            return Rgb(34, 34, 38);
        }

        // --- geometry --------------------------------------------------------

        // One flat-shaded quad, p0/p1 in the lower colour, p2/p3 in the upper.
        static void Face(Buf b, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 normal, Color32 col, Color32 colLow)
        {
            // The light is baked once per face from its normal, so each quad looks flat-shaded.
            float l = Lit(normal);
            Color32 hi = Tone(col, l), lo = Tone(colLow, l);
            // The quad's vertices go in the order p0, p1, p2, p3, and it is split into triangles
            // (p0, p1, p2) and (p0, p2, p3).
            int a = b.Vert(p0, lo), c = b.Vert(p1, lo), d = b.Vert(p2, hi), e = b.Vert(p3, hi);
            b.Tri(a, c, d); b.Tri(a, d, e);
        }

        // Four-sided tapered prism from baseC to topC, turned by `yaw` radians.
        static void Taper(Buf b, Vector3 baseC, Vector3 topC, float rb, float rt, float yaw, Color32 col, bool cap)
        {
            var b0 = new Vector3[4]; var t0 = new Vector3[4]; var nrm = new Vector3[4];
            for (int k = 0; k < 4; k++)
            {
                // Corners sit at 45° plus k·90°, turned by yaw. The radius measures out to a
                // corner, not to a side.
                float a = yaw + (45f + 90f * k) * Mathf.Deg2Rad;
                var r = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                b0[k] = baseC + r * rb; t0[k] = topC + r * rt; nrm[k] = r;
            }
            // Darker at the foot.
            var colLow = Tone(col, 0.8f);
            for (int k = 0; k < 4; k++)
            {
                int k1 = (k + 1) & 3;
                // Each side's normal points midway between its two corners, tilted slightly up so
                // the sides pick up a little more light.
                var n = (nrm[k] + nrm[k1]).normalized + Vector3.up * 0.1f;
                Face(b, b0[k], b0[k1], t0[k1], t0[k], n, col, colLow);
            }
            // The cap is optional; callers pass true for poles and insulators.
            if (cap) Face(b, t0[0], t0[1], t0[2], t0[3], Vector3.up, col, col);
        }

        static void Box(Buf b, Vector3 c, Vector3 ex, Vector3 ey, Vector3 ez, Color32 col, bool bottom = true)
        {
            // Bit 0 of i sets the sign along ex, bit 1 along ey, and bit 2 along ez. The ex, ey
            // and ez vectors are half-extents.
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++)
                v[i] = c + ex * ((i & 1) == 0 ? -1f : 1f) + ey * ((i & 2) == 0 ? -1f : 1f) + ez * ((i & 4) == 0 ? -1f : 1f);
            // Top, then the optional bottom, then the four sides.
            Face(b, v[2], v[3], v[7], v[6], ey, col, col);
            if (bottom) Face(b, v[0], v[1], v[5], v[4], -ey, col, col);
            Face(b, v[1], v[3], v[7], v[5], ex, col, col);
            Face(b, v[0], v[2], v[6], v[4], -ex, col, col);
            Face(b, v[4], v[5], v[7], v[6], ez, col, col);
            Face(b, v[0], v[1], v[3], v[2], -ez, col, col);
        }

        // Square bar between two points (pylon members).
        static void Bar(Buf b, Vector3 p0, Vector3 p1, float t, Color32 col)
        {
            Vector3 d = p1 - p0;
            float L = d.magnitude;
            // A zero-length bar is skipped.
            if (L < 1e-6f) return;
            d /= L;
            // Near-vertical bars use world x as the helper axis, because a cross product with up
            // would collapse to zero.
            var up = Mathf.Abs(d.y) < 0.9f ? Vector3.up : Vector3.right;
            var fwd = Vector3.Cross(d, up).normalized * t;
            var side = Vector3.Cross(d, fwd).normalized * t;
            Face(b, p0 + fwd + side, p1 + fwd + side, p1 - fwd + side, p0 - fwd + side, side, col, col);
            Face(b, p0 + fwd - side, p1 + fwd - side, p1 - fwd - side, p0 - fwd - side, -side, col, col);
            Face(b, p0 + fwd + side, p1 + fwd + side, p1 + fwd - side, p0 + fwd - side, fwd, col, col);
            Face(b, p0 - fwd + side, p1 - fwd + side, p1 - fwd - side, p0 - fwd - side, -fwd, col, col);
        }

        // Porcelain insulator as a small tapered post.
        // Heights in slots above the pole base.
        void Insulator(Vector3 bw, Vector3 lateral, float lat, float baseY, float topY, bool powered)
        {
            var c = Ceramic(powered);
            var d = bw + lateral * (lat * M);
            var baseC = new Vector3(d.x, bw.y + baseY * M, d.z);
            var topC = new Vector3(d.x, bw.y + topY * M, d.z);
            // Insulators are drawn only into the near buffer; the simple tier has none.
            Taper(_bn, baseC, topC, 0.22f * M, 0.1f * M, 0.4f, c, true);
        }

        // --- draw ------------------------------------------------------------

        // Builds one tile's pole, arms, spans and service drops into the
        // current cell.
        public void Tile(int x, int y)
        {
            // Does nothing outside Begin/End or BeginPreview/EndPreview, and adds nothing for
            // tiles that have no pole.
            var cell = _cur; if (cell == null) return;
            var me = NodeAt(x, y);
            if (!me.Pole) return;
            int i = y * _size + x;
            // This tile's powered state colours its insulators in the power map.
            bool powered = _m.IsPowered(i);
            var bw = BaseOf(x, y, me);
            cell.Poles++;
            if (me.Type == 2) cell.Pylons++;

            // --- pole body ----------------------------------------------------
            uint h = Hash(x, y, 700 + Seed);
            // Pylons and wood poles get different bodies, but the same arm, insulator and span
            // logic.
            if (me.Type == 2) Pylon(me, bw);
            else WoodPole(me, bw, h);

            // --- crossarms ----------------------------------------------------
            for (int ax = 0; ax < 2; ax++)
                if ((me.Axes & (1 << ax)) != 0)
                {
                    // Pylon arms are steel and 2.2 slots to each side. Wood arms are a little
                    // darker than the pole and 1.75 slots.
                    Arm(me, bw, ax,
                        me.Type == 2 ? Rgb(120, 126, 134) : Tone(Wood(h, me.Type == 1), 0.88f),
                        me.Type == 2 ? 2.2f : 1.75f);
                    // The centre insulator on the top arm starts higher (arm + 0.45) than the
                    // others (arm + 0.14), so it reaches up to its taller pin.
                    for (int k = 0; k < 3; k++)
                        Insulator(bw, Lateral(ax), (k - 1) * PhaseGap,
                                  (k == 1 && me.Top(ax) ? ArmY(me, ax) + 0.45f : ArmY(me, ax) + 0.14f),
                                  PinY(me, ax, k), powered);
                }

            // --- spans: one side each way only, so every pair of neighbours
            // is planned exactly once between them.
            Span(x, y, me, bw, E);
            // Drops go only to neighbours that TermMask marks as buildings.
            Span(x, y, me, bw, S);

            // --- service drops to buildings ------------------------------------
            for (int dir = 0; dir < 4; dir++)
                if ((me.Term & (1 << dir)) != 0) Terminal(x, y, me, bw, 1 << dir);

            // --- stay wire ----------------------------------------------------
            if (me.Type == 1 && !me.OnNet) Stay(me, bw);
        }

        /// <summary>
        /// Wood pole drawn identically into the near and simple tiers.
        /// </summary>
        void WoodPole(Node n, Vector3 bw, uint h)
        {
            // Turned by the hash so neighbouring poles differ.
            float yaw = (h & 255) / 255f * 1.57f;
            var col = Wood(h, n.Type == 1);
            // The half-width at the foot in world units; it narrows to 0.62 of that at the top.
            float over = (n.Type == 1 ? 0.52f : 0.4f) * M;
            float under = over * 0.62f;
            var top = bw + Vector3.up * (n.H * M);
            // The foot starts just below the base so no gap shows on sloped ground.
            Taper(_bn, bw - Vector3.up * (0.01f * M), top, over, under, yaw, col, true);
            Taper(_bm, bw - Vector3.up * (0.01f * M), top, over, under, yaw, col, true);
        }

        // Crossarm plank across the pole along Lateral(ax).
        void Arm(Node n, Vector3 bw, int ax, Color32 col, float half)
        {
            // Axis 0 runs the plank along z, across an E–W line, and it is 0.13 slots thick along
            // x.
            Vector3 l = Lateral(ax), fwd = ax == 0 ? new Vector3(1f, 0f, 0f) : new Vector3(0f, 0f, 1f);
            var c = bw + Vector3.up * (ArmY(n, ax) * M);
            // The plank has no bottom face.
            Box(_bn, c, l * (half * M), Vector3.up * (0.14f * M), fwd * (0.13f * M), col, false);
            Box(_bm, c, l * (half * M), Vector3.up * (0.14f * M), fwd * (0.13f * M), col, false);
        }

        // Steel lattice pylon of four braced legs; the simple tier gets a
        // tapered post instead.
        void Pylon(Node n, Vector3 bw)
        {
            var steel = Rgb(134, 140, 148);
            // The legs end 0.4 slots below the pole height, where the tips and top ring sit.
            float top = n.H - 0.4f;
            float spreadHalf = 1.25f * M, tip = 0.45f * M, bar = 0.17f * M;
            var feet = new Vector3[4]; var tips = new Vector3[4]; var mid = new Vector3[4];
            float[] sx = { -1, 1, 1, -1 }, sz = { -1, -1, 1, 1 };
            for (int k = 0; k < 4; k++)
            {
                float wx = bw.x + sx[k] * spreadHalf, wz = bw.z + sz[k] * spreadHalf;
                // Each foot takes the ground height at its own corner and is sunk 0.25 slots, so
                // the legs follow sloped terrain.
                feet[k] = new Vector3(wx, GroundWorld(wx, wz) - 0.25f * M, wz);
                tips[k] = bw + new Vector3(sx[k] * tip, top * M, sz[k] * tip);
                mid[k] = Vector3.Lerp(feet[k], tips[k], 0.5f);
            }
            // Legs, rings at the middle and the top, then diagonal braces
            // between each leg and the next.
            for (int k = 0; k < 4; k++)
            {
                // Each leg adds five bars: the leg, a middle-ring bar and a top-ring bar to the
                // next leg, and two diagonals to the next leg. That is 20 bars in all.
                int k1 = (k + 1) & 3;
                Bar(_bn, feet[k], tips[k], bar, steel);
                Bar(_bn, mid[k], mid[k1], bar * 0.8f, steel);
                Bar(_bn, tips[k], tips[k1], bar * 0.8f, steel);
                Bar(_bn, feet[k], mid[k1], bar * 0.7f, steel);
                Bar(_bn, mid[k], tips[k1], bar * 0.7f, steel);
            }
            // The simple tier replaces the lattice with one tapered steel post of the same height.
            Taper(_bm, bw - Vector3.up * (0.25f * M), bw + Vector3.up * (top * M),
                  1.25f * M, 0.45f * M, 0.785f, steel, true);
        }

        /// <summary>
        /// Guy wire for a service pole that is not on a network tile.
        /// </summary>
        void Stay(Node n, Vector3 bw)
        {
            var dir = Vector3.zero;
            // Adds up unit pulls toward each link and drop; N points +z because world z grows
            // northward.
            int fan = n.Lk | n.Term;
            if ((fan & N) != 0) dir += new Vector3(0f, 0f, 1f);
            if ((fan & S) != 0) dir += new Vector3(0f, 0f, -1f);
            if ((fan & E) != 0) dir += new Vector3(1f, 0f, 0f);
            if ((fan & W) != 0) dir += new Vector3(-1f, 0f, 0f);
            // Pulls that cancel, like a straight run, need no stay and get none.
            if (dir.magnitude < 0.3f) return;
            // For example, an N|E corner pulls toward (1, 0, 1), so the stay runs to the
            // southwest.
            dir = -dir.normalized;
            // Anchored away from the pull of the wires.
            var foot = new Vector3(bw.x + dir.x * 0.2f, 0f, bw.z + dir.z * 0.2f);
            foot.y = GroundWorld(foot.x, foot.z);
            var pinTop = bw + Vector3.up * (n.H * 0.78f * M);
            // A straight two-segment ribbon with no sag and no clearance check, so it can reach
            // the ground.
            WirePath(_bh, pinTop, foot, 2, Rgb(62, 62, 66), 1f, 0f, false);
            // Anchor block where it meets the ground.
            Box(_bn, foot + Vector3.up * (0.12f * M),
                new Vector3(0.18f * M, 0f, 0f), Vector3.up * (0.12f * M),
                new Vector3(0f, 0f, 0.18f * M), Rgb(70, 70, 72));
        }

        // --- wires -----------------------------------------------------------

        // Catenary parameter a with a(cosh(L/2a) - 1) = sag, found by Newton
        // steps from the parabola estimate.
        static float CatenaryParam(float L, float sag)
        {
            // Starts from the parabola estimate. For example, a 16-slot span with sag 0.41 gives a
            // ≈ 78.
            float a = L * L / (8f * sag);
            for (int i = 0; i < 4; i++)
            {
                float u = L / (2f * a);
                float f = a * ((float)System.Math.Cosh(u) - 1f) - sag;
                // Derivative of a(cosh(L/2a) − 1) with respect to a, where u = L/2a.
                float fp = (float)System.Math.Cosh(u) - 1f - u * (float)System.Math.Sinh(u);
                if (Mathf.Abs(fp) < 1e-9f) break;
                // Keeping a at least 0.2·L holds u at or below 2.5, so cosh stays small and a
                // Newton step can't drive a negative.
                a = Mathf.Max(a - f / fp, L * 0.2f);
            }
            return a;
        }

        /// <summary>
        /// Builds one wire as a ribbon of segs segments. sag is in slots.
        /// </summary>
        void WirePath(Buf b, Vector3 pa, Vector3 pb, int segs, Color32 col, float kind, float sag, bool clear)
        {
            var p = new Vector3[segs + 1];
            // The horizontal length in slots; height differences don't change the catenary
            // parameter.
            float L = Mathf.Sqrt((pb.x - pa.x) * (pb.x - pa.x) + (pb.z - pa.z) * (pb.z - pa.z)) / M;
            float a = 0f;
            // A very short span, or one with no sag, stays a straight line.
            if (sag > 1e-4f && L > 0.1f) a = CatenaryParam(L, sag);
            for (int k = 0; k <= segs; k++)
            {
                float t = k / (float)segs;
                var q = Vector3.Lerp(pa, pb, t);
                if (a > 0f)
                {
                    var keyU = (t - 0.5f) * L;
                    // The drop below the chord is zero at both ends and equals sag at the
                    // midpoint.
                    q.y -= a * ((float)System.Math.Cosh(L / (2f * a)) - (float)System.Math.Cosh(keyU / a)) * M;
                }
                if (clear)
                {
                    // Each point is kept at least MinClear slots above the ground under it, even
                    // if that flattens the curve.
                    float ground = GroundWorld(q.x, q.z) + MinClear * M;
                    if (q.y < ground) q.y = ground;
                }
                p[k] = q;
            }
            // Ribbon: two vertices per point, one on each side.
            int prevL = -1, prevR = -1;
            for (int k = 0; k <= segs; k++)
            {
                // The tangent comes from the neighbouring points and is one-sided at the ends. The
                // shader uses it to widen the ribbon.
                var dir = (p[Mathf.Min(k + 1, segs)] - p[Mathf.Max(k - 1, 0)]).normalized;
                int l = b.Wire(p[k], col, kind, -1f, dir);
                int r = b.Wire(p[k], col, kind, 1f, dir);
                // Two triangles join each pair of points, giving 2·segs triangles.
                if (prevL >= 0) { b.Tri(prevL, prevR, l); b.Tri(prevR, r, l); }
                prevL = l; prevR = r;
            }
        }

        // Three phases into the near wire mesh.
        void ThreeWires(Vector3[] pa, Vector3[] pb, bool powered, float sag)
        {
            // Every phase uses the same colour; it depends only on the powered flag.
            var c = WireColour(powered);
            float kind = _powerMap ? 2f : 1f;
            for (int k = 0; k < 3; k++) WirePath(_bh, pa[k], pb[k], 5, c, kind, sag, true);
            // Far tier: the centre phase only.
            WirePath(_bl, pa[1], pb[1], 2, c, kind, sag, true);
        }

        /// <summary>
        /// Joins pole a to the next pole east or south. Calling it only in those two directions
        /// plans each neighbour pair once.
        /// </summary>
        void Span(int x, int y, Node a, Vector3 bwA, int dir)
        {
            int dx, dy;
            Step(dir, out dx, out dy);
            int cx = x + dx, cy = y + dy;
            // No span is drawn unless the neighbour is a wire tile.
            if (!IsLine(cx, cy)) return;
            var b = NodeAt(cx, cy);
            // A neighbour without a pole is stepped over to the next tile.
            if (!b.Pole)
            {
                // Steps over at most one pole-less tile. Two in a row end the line here.
                cx += dx; cy += dy;
                if (!IsLine(cx, cy)) return;
                b = NodeAt(cx, cy);
                if (!b.Pole) return;
            }
            // An east span uses the E–W arm on both poles.
            int ax = dir == E ? 0 : 1;
            var bwB = BaseOf(cx, cy, b);
            var pa = new Vector3[3]; var pb = new Vector3[3];
            for (int k = 0; k < 3; k++) { pa[k] = Attach(a, bwA, ax, k); pb[k] = Attach(b, bwB, ax, k); }
            float L = Mathf.Sqrt((bwB.x - bwA.x) * (bwB.x - bwA.x) + (bwB.z - bwA.z) * (bwB.z - bwA.z)) / M;
            uint h = Hash(x, y, 31 + dir);
            // Sag grows with the square of the span, with a little per-span variation.
            float relS = 0.0016f * L * L * (0.92f + ((h & 255) / 255f) * 0.16f);
            // The wire counts as powered only when both end tiles are powered.
            ThreeWires(pa, pb, _m.IsPowered(y * _size + x) && _m.IsPowered(cy * _size + cx), relS);
            _cur.Spans++;
        }

        // Service drop to the middle of the tile edge facing the building.
        void Terminal(int x, int y, Node a, Vector3 bwA, int dir)
        {
            int dx, dy;
            Step(dir, out dx, out dy);
            int nx = x + dx, ny = y + dy;
            int i = y * _size + x;
            bool pAT = _m.IsPowered(i);
            // The landing point is the middle of the tile edge facing the building. The case
            // values are the compass bits W, E and N, with S as the default.
            Vector2 p; switch (dir)
            {
                case 8: p = new Vector2(0f, .5f); break;
                case 2: p = new Vector2(1f, .5f); break;
                case 1: p = new Vector2(.5f, 0f); break;
                default: p = new Vector2(.5f, 1f); break;
            }
            // The tile's z runs southward, so y is subtracted.
            float wx = _g.X0 + x + p.x, wz = _g.Z1 - y - p.y;
            var bwB = new Vector3(wx, GroundWorld(wx, wz), wz);
            // World-space direction from the pole to the building; the row offset is negated
            // because world z grows northward.
            var nrm = new Vector3(dx, 0f, -dy);
            // The drop lands at three quarters of the building's height, clamped.
            float lift = Mathf.Clamp(CityPalette.BoxHeight(_m.Kind[ny * _size + nx], _m.Level[ny * _size + nx],
                                                           Mathf.Max(1, _m.Footprint[ny * _size + nx])) / M * 0.75f,
                                     2f, 4.6f);
            // For example, a box height of 0.5 world units is 8 slots, three quarters of that is
            // 6, and the clamp lowers it to 4.6 slots.
            bwB += Vector3.up * (lift * M);
            // Pushes the bracket 0.028 world units toward the building.
            bwB += nrm * 0.028f;

            var pa = new Vector3[3]; var pb = new Vector3[3]; var lat = Lateral(dir == E || dir == W ? 0 : 1);
            float L = 0f;
            for (int k = 0; k < 3; k++)
            {
                pa[k] = Attach(a, bwA, dir == E || dir == W ? 0 : 1, k);
                // The wire ends stop just short of the bracket, on the pole side.
                pb[k] = bwB + lat * ((k - 1) * PhaseGap * M) - nrm * 0.0235f;
            }
            L = Mathf.Sqrt((bwB.x - bwA.x) * (bwB.x - bwA.x) + (bwB.z - bwA.z) * (bwB.z - bwA.z)) / M;
            ThreeWires(pa, pb, pAT, 0.0016f * L * L);

            var steel = Rgb(104, 110, 118);
            // A steel bracket 1.9 slots to each side, with three ceramic pins below it.
            Box(_bn, bwB, lat * (1.9f * M), Vector3.up * (0.14f * M), nrm * (0.13f * M), steel);
            for (int k = 0; k < 3; k++)
            {
                var pin = bwB + lat * ((k - 1) * PhaseGap * M) - nrm * (0.14f * M);
                Box(_bn, pin, nrm * (0.2f * M), Vector3.up * (0.09f * M), lat * (0.09f * M), Ceramic(pAT));
            }
            // Drops use the plain square-law sag, with no per-span variation.
            _cur.Terminals++;
        }

        // --- culling and upkeep ----------------------------------------------

        void Update() { Draw(Camera.main, null); }

        /// <summary>
        /// The triangle and draw-call totals of cells that Draw found inside the view frustum.
        /// </summary>
        public int DrawnTris { get; private set; }
        public int DrawnCalls { get; private set; }

        // Switches each cell's detail tiers by camera distance and counts the
        // triangles and draw calls of the cells in view.
        public void Draw(Camera cam, Camera only)
        {
            // Does nothing before Init or without a camera.
            if (_cells == null || cam == null) return;
            // While off, every cell object that is still active is hidden.
            if (!On)
            {
                foreach (var c in _cells)
                    if (c != null && c.Go != null && c.Go.activeSelf) c.Go.SetActive(false);
                return;
            }
            var camP = cam.transform.position;
            var planes = GeometryUtility.CalculateFrustumPlanes(cam);
            // Widens each tier's band by slightly more than half a chunk's diagonal (about 22.6
            // units), so neighbouring tiers overlap across a chunk.
            const float marginCell = 24f;
            int tris = 0, calls = 0;
            foreach (var c in _cells)
            {
                if (c == null || c.Go == null) continue;
                // Cells are woken or hidden to match their content before any distance test.
                if (c.Any != c.Go.activeSelf) c.Go.SetActive(c.Any);
                if (!c.Any) continue;
                // For example, at d = 100 the near, mid, hi and far tests all pass, so every tier
                // is active and the shader's fades blend between them.
                float d = (c.Centre - camP).magnitude, m = marginCell;
                // Uses the wire bounds when the chunk has wires, and the pole bounds otherwise.
                bool inside = GeometryUtility.TestPlanesAABB(planes, c.Hi.bounds.size.sqrMagnitude > 0 ? c.Hi.bounds : c.Near.bounds);
                bool near = d - m < NearOut1;
                bool mid = d + m > NearOut0 && d - m < MidOut1;
                bool hi = d - m < WireOut1;
                bool far = d + m > WireOut0;
                Set(c.NearGo, near); Set(c.MidGo, mid); Set(c.HiGo, hi); Set(c.LoGo, far);
                // Tiers are switched by distance alone; the frustum test only affects the counts.
                if (!inside) continue;
                if (near && c.TrisNear > 0) { tris += c.TrisNear; calls++; }
                if (mid && c.TrisMid > 0) { tris += c.TrisMid; calls++; }
                if (hi && c.TrisHi > 0) { tris += c.TrisHi; calls++; }
                if (far && c.TrisLo > 0) { tris += c.TrisLo; calls++; }
            }
            DrawnTris = tris; DrawnCalls = calls;
        }

        /// <summary>
        /// Skips SetActive when the state wouldn't change.
        /// </summary>
        static void Set(GameObject go, bool on) { if (go.activeSelf != on) go.SetActive(on); }

        /// <summary>
        /// Totals across built chunks, for display or checks.
        /// </summary>
        public struct Stats
        {
            public int Chunks, Poles, Pylons, Spans, Terminals;
            public int TrisNear, TrisSimple, TrisWires, TrisFar;
        }

        public Stats Count()
        {
            var s = new Stats();
            if (_cells == null) return s;
            foreach (var c in _cells)
            {
                // Chunks that are empty or never built add nothing; the preview cell is not in
                // _cells, so it is never counted.
                if (c == null || !c.Any) continue;
                s.Chunks++; s.Poles += c.Poles; s.Pylons += c.Pylons; s.Spans += c.Spans; s.Terminals += c.Terminals;
                s.TrisNear += c.TrisNear; s.TrisSimple += c.TrisMid; s.TrisWires += c.TrisHi; s.TrisFar += c.TrisLo;
            }
            return s;
        }
    }
}
