/*
 * Draws the ground the simulation has levelled as chunked meshes, and bends the engine's height
 * field to match it. Each Update calls Sync, which does work only when the map's grade version
 * moves. Sync undoes the last pass's field edits, computes averaged corner heights into the game's
 * GradedY table, registers graded cells in the field, blends nearby field vertices toward those
 * heights while recording each change, refreshes the touched terrain rectangle and then rebuilds
 * every chunk through Build. Callers supply recess openings and ground cuts through SetChunkRecess
 * and SetGroundCuts, which rebuild the opening table that the wall code splits around, while
 * static pad, plot and panel sets are shared across instances. Init has to run before anything
 * else, and OnDestroy gives the field its original heights back.
 */
using System.Collections.Generic;
using System.Diagnostics;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;
using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>
    /// Shows the ground the simulation has made level: the graded tile tops, the walls
    /// between them and the land around them, and the cuts recessed floors make in them.
    /// </summary>
    public sealed class CityGrading : MonoBehaviour
    {
        /// <summary>
        /// Used only for panels: a wall's drop times this is compared with the panel settings'
        /// MinFace, and this divided by the settings' Bay gives the number of panel bays along one
        /// tile side.
        /// </summary>
        private const float Tm = 16f;

        /// <summary>
        /// Weight on how far a graded corner's level sits from the map's own corner height.
        /// ComputeHeights adds ShiftScale × (level − map height) × 0.5 to the corner's Y, so with
        /// 0.4, level 3 over map height 1 adds 0.4.
        /// </summary>
        public static float ShiftScale = 0.4f;

        /// <summary>
        /// Set by Init to the latest instance; OnDestroy clears it, and the static tile sets with
        /// it, only when the destroyed instance is still the current one.
        /// </summary>
        public static CityGrading Current;

        /// <summary>
        /// A wall whose neighbour rises by at least this much, in world units, is coloured as rock;
        /// walls touching plot tiles are rock at any height.
        /// </summary>
        public const float RockFromHeight = 0.12f;
        /// <summary>
        /// Lean of a falling bank at full height (a drop of 0.5 or more); LowBankLean is the lean
        /// near zero drop. Walls lerps between them by drop / 0.5, so a 0.25 drop leans 0.9 + (0.22
        /// − 0.9) × 0.5 = 0.56.
        /// </summary>
        public const float TallBankLean = 0.22f;
        public const float LowBankLean = 0.9f;

        /// <summary>Grade version last brought in step.</summary>
        private int _seen = -1;

        /// <summary>
        /// Scene objects per block of Chunk × Chunk tiles, keyed (tile row / Chunk) × 1000 + tile
        /// column / Chunk; tile (130, 70) falls in key 1 × 1000 + 2 = 1002. Build adds and removes
        /// entries to match what it drew.
        /// </summary>
        private readonly Dictionary<int, GameObject> _chunks = new Dictionary<int, GameObject>();
        private const int Chunk = 64;

        /// <summary>
        /// Field cell indices (row × NX + column) handed to SetGradedTile by the last Sync. The
        /// next Sync clears any it does not register again, then replaces the set.
        /// </summary>
        private HashSet<int> _registered = new HashSet<int>();
        /// <summary>
        /// Field vertex index to how much the blend step raised field.Y there. Sync and OnDestroy
        /// subtract these before anything else, so blending never builds on its own earlier output.
        /// </summary>
        private readonly Dictionary<int, float> _fieldDelta = new Dictionary<int, float>();
        /// <summary>
        /// Recess openings per caller-supplied chunk key; each has a hole set in the field, which
        /// SetChunkRecess and ClearRecess clear again.
        /// </summary>
        private readonly Dictionary<int, List<RecessOpening>> _recessByChunk = new Dictionary<int, List<RecessOpening>>();
        /// <summary>
        /// Openings by tile side, keyed tile index × 4 + direction, built by RebuildOpenings from
        /// both recess openings and ground-cut openings; Walls looks its own side up here.
        /// </summary>
        private readonly Dictionary<int, List<RecessOpening>> _openings = new Dictionary<int, List<RecessOpening>>();

        private CityGame _g;
        private CityMap _m;
        private GameObject _island;
        private CityRenderer _r;
        private Material _topMat;
        private Material _faceMat;
        /// <summary>
        /// Map size in tiles; the map's corner arrays hold _n + 1 entries per row.
        /// </summary>
        private int _n;

        /// <summary>
        /// Number of field cells registered as graded by the last Sync.
        /// </summary>
        public int Tiles { get; private set; }
        public int WallQuads { get; private set; }
        /// <summary>
        /// Tile index to a fixed pad height. A forced tile counts as graded for drawing even when
        /// the map has not graded it, and ComputeHeights writes the pad into all four of its
        /// corners.
        /// </summary>
        public static readonly Dictionary<int, float> ForcedPads = new Dictionary<int, float>();
        /// <summary>
        /// Plot tiles: their walls are always rock and never lean, flat plot tops can be milled by
        /// ground cuts, and their heights without the pad go to the field as plot alternatives.
        /// </summary>
        public static readonly HashSet<int> PlotTiles = new HashSet<int>();
        public static readonly HashSet<int> PanelTiles = new HashSet<int>();
        /// <summary>
        /// Panel walls are emitted only while both this material and PanelSettings are set.
        /// </summary>
        public static Material PanelMaterial;
        public static UnityEngine.Vector4 PanelCell;
        public static CoalTrial PanelSettings;

        /// <summary>
        /// Has to run before Update does anything, since Update and Sync return early while _g is
        /// null. Registers this instance as Current.
        /// </summary>
        public void Init(CityGame g, GameObject islandRoot, CityRenderer renderer)
        {
            _g = g;
            _m = g.Sim.Map;
            _island = islandRoot;
            _r = renderer;
            _n = _m.Size;
            Current = this;

            // Without the face shader _faceMat stays null, and NewChunk gives faces and panels the
            // top material instead.
            var faceShader = Resources.Load<Shader>("Shaders/CitySimGradeFace");
            if (faceShader != null)
            {
                _faceMat = new Material(faceShader) { name = "GradeFace" };
                _faceMat.SetTexture("_AlbedoArr", Resources.Load<Texture2DArray>("Terrain/TerrainAlbedo"));
                _faceMat.SetTexture("_NormalArr", Resources.Load<Texture2DArray>("Terrain/TerrainNormal"));
                _faceMat.SetFloat("_LevelHeight", 0.5f);
                _faceMat.SetFloat("_Tile", 0.19f);
            }

            // Tops reuse the material of the first MeshRenderer under the island root; with no
            // root or no renderer it stays null.
            var barMr = _island != null ? _island.GetComponentInChildren<MeshRenderer>() : null;
            _topMat = barMr != null ? barMr.sharedMaterial : null;
        }

        /// <summary>Called after the simulation has been replaced wholesale.</summary>
        public void Rebind()
        {
            _m = _g.Sim.Map;
            _n = _m.Size;
            // Back to the starting marker, so the next Update compares the new map's version
            // against it rather than the old map's.
            _seen = -1;
            // Any ground cuts and their openings are dropped, and the opening table is rebuilt
            // from the recess openings alone.
            if (_cutsByOwner.Count > 0)
            {
                _cutsByOwner.Clear();
                _cutOpenings.Clear();
                RebuildOpenings();
            }
        }

        /// <summary>
        /// Makes the next Sync run even when the grade version has not moved, without rebinding the
        /// map.
        /// </summary>
        public void Invalidate()
        {
            _seen = -1;
        }

        /// <summary>
        /// Runs once a frame; Sync itself returns at once while the grade version matches the last
        /// one seen.
        /// </summary>
        void Update()
        {
            if (_g == null) return;
            var city = _g.Sim;
            if (city == null || _m == null) return;
            Sync(false);
        }

        /// <summary>
        /// Bring the plateau, the ground around it, and the face walls in step with the tiles
        /// the simulation has graded.  Cheap when nothing changed.
        /// </summary>
        public bool Sync(bool force)
        {
            // Both a game and a field are needed. With force false nothing happens unless the
            // map's GradeVersion differs from the last one processed; the version is stored before
            // any work starts.
            if (_g == null || _m == null || _g.Field == null) return false;
            if (!force && _m.GradeVersion == _seen) return false;
            _seen = _m.GradeVersion;

            _clock.Restart();
            var field = _g.Field;

            // Dirty rectangle in field coordinates, started inverted so x1 stays −1 until Grow
            // records a point; the refresh below uses x1 >= 0 to know anything changed.
            int x0 = int.MaxValue, z0 = int.MaxValue, x1 = -1, z1 = -1;
            var dirty = new HashSet<int>();
            // The engine's land, put back wherever it was moved.
            foreach (var d in _fieldDelta)
            {
                // Undo the previous blend first, so the blend below starts from the engine's own
                // heights and every vertex it once moved is in the refresh rectangle even if it is
                // not moved again.
                field.Y[d.Key] -= d.Value;
                Grow(ref x0, ref z0, ref x1, ref z1, d.Key % field.NX, d.Key / field.NX);
            }
            _fieldDelta.Clear();
            long tRestore = _clock.ElapsedMilliseconds;
            // Only when the map reports GradeUsed is the engine terrain brought in line before
            // heights are computed.
            if (_m.GradeUsed) CityTerrainSync.Sync(_g, _island, null);
            long tSync = _clock.ElapsedMilliseconds;
            // Must run before the loops below: it fills _g.GradedY, _plotWithout and _blend, which
            // the registration, plot and blend steps read.
            ComputeHeights();
            long tCompute = _clock.ElapsedMilliseconds;
            if (AnyGraded)
            {
                var tileList = GradedList();
                foreach (var key in tileList)
                {
                    // Tile to field cell: x shifts by X0 and rows flip, since tile rows grow
                    // toward smaller z. With X0 10 and Z1 100, tile (3, 5) is cell (13, 94).
                    int gx = key % _n, gy = key / _n;
                    int nx2 = (int)_g.X0 + gx, nz2 = (int)_g.Z1 - gy - 1;
                    // Cells outside columns 0..NX−2 or rows 0..NZ−2 are skipped and never
                    // registered.
                    if (nx2 < 0 || nz2 < 0 || nx2 >= field.NX - 1 || nz2 >= field.NZ - 1) continue;
                    dirty.Add(nz2 * field.NX + nx2);
                    // TileCornerY's corner k runs nw, ne, sw, se. The field takes them south row
                    // first (sw, se, nw, ne), because field rows run the other way; each tcNy
                    // holds the corner that goes in field slot N.
                    var tc2y = _g.TileCornerY(gx, gy, 0);
                    var tc3y = _g.TileCornerY(gx, gy, 1);
                    var tc1y = _g.TileCornerY(gx, gy, 2);
                    var tc0y = _g.TileCornerY(gx, gy, 3);
                    var have = field.GradedTile(nx2, nz2);
                    // Plot tiles get their heights without the pad in the same south-first order;
                    // a plot tile that is not forced has none recorded and gets null.
                    if (PlotTiles.Contains(key))
                    {
                        float[] others;
                        field.SetPlotAlt(nx2, nz2,
                            _plotWithout.TryGetValue(key, out others)
                                ? new[] { others[2], others[3], others[0], others[1] }
                                : null);
                    }
                    else field.ClearPlotAlt(nx2, nz2);
                    // Heights are written, and the cell added to the refresh rectangle, only when
                    // they differ from what the field holds, so an unchanged tile costs no terrain
                    // rebuild.
                    if (have == null || have[0] != tc1y || have[1] != tc0y
                        || have[2] != tc2y || have[3] != tc3y)
                    {
                        field.SetGradedTile(nx2, nz2, tc1y, tc0y, tc2y, tc3y);
                        Grow(ref x0, ref z0, ref x1, ref z1, nx2, nz2);
                    }
                }
            }
            // A graded tile that has left the city releases its heights.
            foreach (var key in _registered)
            {
                // Cells registered last time but not this time belong to tiles that stopped being
                // graded; clearing them hands their heights back to the engine.
                if (dirty.Contains(key)) continue;
                int sx = key % field.NX, sz = key / field.NX;
                field.ClearGradedTile(sx, sz);
                Grow(ref x0, ref z0, ref x1, ref z1, sx, sz);
            }
            // This pass's set becomes the registry that the next Sync and OnDestroy release from.
            _registered = dirty;
            Tiles = dirty.Count;

            // Blend the field toward the heights the mesh now has, remembering each change so
            // it can be put back.
            foreach (var hv in _blend)
            {
                // Keys are field vertex indices from ComputeHeights; out-of-range keys are ignored
                // and changes under 1e-5 are left alone. A vertex at 2.0 with lifted height 2.3
                // becomes 2.3 and 0.3 is remembered, for the next Sync to subtract.
                int ne = hv.Key;
                if (ne < 0 || ne >= field.Y.Length) continue;
                var was = hv.Value;
                float delta = was - field.Y[ne];
                if (Mathf.Abs(delta) < 1e-5f) continue;
                field.Y[ne] = was;
                _fieldDelta[ne] = delta;
                Grow(ref x0, ref z0, ref x1, ref z1, ne % field.NX, ne / field.NX);
            }

            long tPrep = _clock.ElapsedMilliseconds;
            // Skipped when nothing grew the rectangle.
            if (x1 >= 0)
                IslandBuilder.RefreshTerrain(_island, field, x0, z0, x1 + 1, z1 + 1, true);
            long tTerrain = _clock.ElapsedMilliseconds;
            // Every chunk mesh is rebuilt on each run, not just those in the changed rectangle.
            Build();

            _phases = "terrain sync " + (tSync - tRestore)
                + ", heights " + (tCompute - tSync)
                + ", registry and blend " + (tPrep - tCompute)
                + ", island refresh " + (tTerrain - tPrep)
                + ", meshes " + (_clock.ElapsedMilliseconds - tTerrain);
            // _tallest is filled by Walls during Build and reset after the log line, so each run
            // reports its own tallest wall; dividing by 0.5 expresses it in the level height also
            // given to the face shader.
            if (_r != null) _r.ForceAll();
            UnityEngine.Debug.Log($"GRADING: {Tiles} graded tiles, {WallQuads} wall quads, {_clock.ElapsedMilliseconds} ms to bring the ground in step ({_phases}), tallest wall {_tallest:0.00} world units ({_tallest / 0.5f:0.0} levels)");
            _tallest = 0;
            return true;
        }

        private float _tallest;

        /// <summary>
        /// Parent array for grouping corner nodes in ComputeHeights. Find walks to a root while
        /// pointing each visited entry at its grandparent, which shortens later walks; Union hangs
        /// one root under the other.
        /// </summary>
        int[] _uf;
        int Find(int a) { while (_uf[a] != a) { _uf[a] = _uf[_uf[a]]; a = _uf[a]; } return a; }
        void Union(int a, int b) { a = Find(a); b = Find(b); if (a != b) _uf[a] = b; }

        /// <summary>
        /// Plot tile index to its four averaged heights in tile corner order, recorded only for
        /// tiles that are both forced and plots, before the pad replaces them in GradedY.
        /// </summary>
        private readonly Dictionary<int, float[]> _plotWithout = new Dictionary<int, float[]>();
        /// <summary>
        /// Field vertex index to the averaged height Sync should write into the field there.
        /// </summary>
        private readonly Dictionary<int, float> _blend = new Dictionary<int, float>();

        /// <summary>
        /// Fills _g.GradedY with four heights per tile, at tile × 4 + k. Each tile corner becomes a
        /// node keyed by grid corner and level, so neighbouring tiles share a node only where their
        /// levels agree; nodes along a flat stretch are grouped and averaged, so each group ends at
        /// one common height.
        /// </summary>
        private void ComputeHeights()
        {
            var grid = _g.GradedY;
            grid.Clear();
            _blend.Clear();
            _plotWithout.Clear();
            if (!AnyGraded) return;

            int gw = _n, m = gw + 1;
            var corners = new Dictionary<long, int>();
            var heights = new List<float>();
            var mesh = new List<int>();
            var onTile = new List<int>();
            var list = GradedList();
            foreach (var key in list)
            {
                // Plot tiles the map has not graded are left to the loop at the end, which gives
                // them their pad.
                if (PlotOnly(key)) continue;
                int tx = key % gw, ty = key / gw;
                var c = new int[4];
                var ly = new int[4];
                for (int k = 0; k < 4; k++)
                {
                    // Bit 0 of k steps one column east and bit 1 one row south: k = 3 is corner
                    // (tx + 1, ty + 1).
                    int ix = tx + (k & 1), iz = ty + (k >> 1);
                    ly[k] = Lvl(tx, ty, k);
                    // The key packs corner and level, so levels must stay within 0..63 for keys to
                    // stay apart. With m 101, corner (4, 2) at level 3 gives (2 × 101 + 4) × 64 +
                    // 3 = 13187.
                    long ck = ((long)iz * m + ix) * 64 + ly[k];
                    if (!corners.TryGetValue(ck, out int at))
                    {
                        at = heights.Count;
                        corners[ck] = at;
                        // Start height: the terrain's corner height plus the ShiftScale level
                        // offset.
                        heights.Add(_g.CornerY(ix, iz) + ShiftScale * (ly[k] - _m.CornerHeights[iz * m + ix]) * 0.5f);
                    }
                    c[k] = at;
                }
                // mesh holds four node ids per tile at 4 × t, matching onTile[t].
                mesh.Add(c[0]); mesh.Add(c[1]); mesh.Add(c[2]); mesh.Add(c[3]);
                onTile.Add(key);
            }

            // Corners that share a level across a flat tile, or along a flat half of one, are
            // joined into one group.
            _uf = new int[heights.Count];
            for (int c = 0; c < _uf.Length; c++) _uf[c] = c;
            for (int t = 0; t < onTile.Count; t++)
            {
                int tx = onTile[t] % gw, ty = onTile[t] / gw;
                int a = mesh[4 * t], b = mesh[4 * t + 1], cc = mesh[4 * t + 2], d = mesh[4 * t + 3];
                int la0 = Lvl(tx, ty, 0), la1 = Lvl(tx, ty, 1), la2 = Lvl(tx, ty, 2), la3 = Lvl(tx, ty, 3);
                // A fully flat tile joins all four corners. Otherwise a tile level along its west
                // and east edges (nw = sw, ne = se) joins each edge's pair, one level along north
                // and south (nw = ne, sw = se) joins those, and a tile with neither joins nothing.
                if (la0 == la1 && la1 == la2 && la2 == la3) { Union(a, b); Union(a, cc); Union(a, d); }
                else
                {
                    if (la0 == la2 && la1 == la3) { Union(a, cc); Union(b, d); }
                    if (la0 == la1 && la2 == la3) { Union(a, b); Union(cc, d); }
                }
            }

            // Average each group's corners.
            var acc = new float[heights.Count];
            // Each root sums its group's start heights and counts them; three nodes at 1.0, 1.2
            // and 1.1 all come out at 1.1.
            var cnt = new int[heights.Count];
            for (int c = 0; c < heights.Count; c++) { int r = Find(c); acc[r] += heights[c]; cnt[r]++; }

            var field = _g.Field;
            for (int t = 0; t < onTile.Count; t++)
                for (int k = 0; k < 4; k++)
                {
                    int root = Find(mesh[4 * t + k]);
                    float lifted = acc[root] / cnt[root];
                    int key = onTile[t];
                    int tx = key % gw, ty = key / gw;
                    int cx = tx + (k & 1), cz = ty + (k >> 1);
                    // A forced tile gets its pad in every corner, and a forced plot tile first
                    // records the averaged height in _plotWithout. Forced tiles that are not plots
                    // never feed the blend.
                    bool forced = ForcedPads.TryGetValue(key, out float pad);
                    if (forced && PlotTiles.Contains(key))
                    {
                        float[] others;
                        if (!_plotWithout.TryGetValue(key, out others))
                        {
                            others = new float[4];
                            _plotWithout[key] = others;
                        }
                        others[k] = lifted;
                    }
                    if (forced && !PlotTiles.Contains(key))
                        grid[key * 4 + k] = pad;
                    else
                    {
                        grid[key * 4 + k] = forced ? pad : lifted;
                        // The field vertex under a corner is blended only where the tile's level
                        // equals the map's shared corner height, so stepped corners leave the
                        // field alone. Vertex rows run Z1 − cz: with Z1 100 a tile in row 5 spans
                        // vertex rows 95 and 94.
                        if (_m.CornerAt(tx, ty, k) == _m.CornerHeights[cz * m + cx])
                        {
                            {
                                int ngi = (int)_g.X0 + cx, ngj = (int)_g.Z1 - cz;
                                if (ngi >= 0 && ngj >= 0 && ngi < field.NX && ngj < field.NZ)
                                    _blend[ngj * field.NX + ngi] = lifted;
                            }
                        }
                    }
                }
            // Plot tiles the map has not graded were skipped above; those with a pad get it in all
            // four corners here, with no blend.
            foreach (var key in PlotTiles)
                if (!_m.IsGraded(key) && ForcedPads.TryGetValue(key, out float pad))
                    for (int k = 0; k < 4; k++) grid[key * 4 + k] = pad;
        }

        /// <summary>
        /// Extends the rectangle to take in a field point; x1 and z1 stay −1 until the first call.
        /// </summary>
        private static void Grow(ref int x0, ref int z0, ref int x1, ref int z1, int ngi, int ngj)
        {
            if (ngi < x0) x0 = ngi;
            if (ngj < z0) z0 = ngj;
            if (ngi > x1) x1 = ngi;
            if (ngj > z1) z1 = ngj;
        }

        /// <summary>
        /// Mesh lists kept in step: V, N and C share an index and T holds triangle indices into
        /// them. Vert appends one vertex and returns its index; each triangle or quad adds its own
        /// vertices, so separate faces keep separate normals.
        /// </summary>
        private sealed class Buf
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<Color32> C = new List<Color32>();
            public readonly List<int> T = new List<int>();
            public int Vert(Vector3 p, Vector3 n, Color32 c)
            {
                V.Add(p); N.Add(n); C.Add(c);
                return V.Count - 1;
            }
        }

        /// <summary>
        /// Rebuilds every chunk: top and four sides for each graded tile, then cut walls, then the
        /// meshes. The cut counters are reset here and counted up by TopWithCuts and Face.
        /// </summary>
        private void Build()
        {
            var bufs = new Dictionary<int, ChunkBufs>();
            int wallQuads = 0;
            CutTopTriangles = 0;
            CutFaceTriangles = 0;

            if (AnyGraded)
            {
                foreach (var key in GradedList())
                {
                    int tx = key % _n, ty = key / _n;
                    // Same key as _chunks; keys stay distinct only while tx / Chunk is under 1000.
                    int ck = (ty / Chunk) * 1000 + (tx / Chunk);
                    if (!bufs.TryGetValue(ck, out ChunkBufs cb))
                    {
                        cb = new ChunkBufs();
                        bufs[ck] = cb;
                    }
                    var b = cb.Top;
                    Top(b, tx, ty);
                    for (int dir = 0; dir < 4; dir++)
                        wallQuads += Walls(cb.Face, cb.Panel, tx, ty, dir);
                }
            }
            if (_cutsByOwner.Count > 0)
                wallQuads += CutFaces(bufs);
            WallQuads = wallQuads;

            // Tear down chunks that emptied out so the scene doesn't accumulate stale meshes.
            var stale = new List<int>();
            foreach (var kv in _chunks)
                if (!bufs.ContainsKey(kv.Key)) stale.Add(kv.Key);
            foreach (var k in stale) { DestroyChunk(_chunks[k]); _chunks.Remove(k); }

            // Chunks are created on first use, and each one's three children are found by the
            // names AddPart gave them.
            foreach (var kv in bufs)
            {
                if (!_chunks.TryGetValue(kv.Key, out GameObject go))
                {
                    go = NewChunk(kv.Key);
                    _chunks[kv.Key] = go;
                }
                Fill(go.transform.Find("Tops").GetComponent<MeshFilter>(), kv.Value.Top);
                Fill(go.transform.Find("Faces").GetComponent<MeshFilter>(), kv.Value.Face);
                FillPanels(go.transform.Find("Panels"), kv.Value.Panel);
            }
        }

        private sealed class ChunkBufs
        {
            public readonly Buf Top = new Buf();
            public readonly Buf Face = new Buf();
            public readonly CoalDriveway.MB Panel = new CoalDriveway.MB();
        }

        private GameObject NewChunk(int key)
        {
            // The name shows the chunk column, then row, taken back out of the key.
            var go = new GameObject("Grading " + (key % 1000) + "," + (key / 1000));
            go.transform.SetParent(transform, false);
            AddPart(go, "Tops", _topMat);
            AddPart(go, "Faces", _faceMat != null ? _faceMat : _topMat);
            AddPart(go, "Panels", _faceMat != null ? _faceMat : _topMat);
            return go;
        }

        private static void AddPart(GameObject go, string name, Material mat)
        {
            var child = new GameObject(name);
            child.transform.SetParent(go.transform, false);
            var mf = child.AddComponent<MeshFilter>();
            // Each part owns a new mesh of its own, which DestroyChunk destroys along with the
            // object.
            var mesh = new Mesh { name = "CityGrading" + name };
            mf.sharedMesh = mesh;
            var mr = child.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
        }

        private static void DestroyChunk(GameObject go)
        {
            // Meshes made with new Mesh are not freed when their GameObject is destroyed, so they
            // are destroyed first.
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>())
                if (mf.sharedMesh != null) Destroy(mf.sharedMesh);
            Destroy(go);
        }

        private static void Fill(MeshFilter mf, Buf b)
        {
            var mesh = mf.sharedMesh;
            mesh.Clear();
            if (b.V.Count == 0) { mf.gameObject.SetActive(false); return; }
            mf.gameObject.SetActive(true);
            // An empty buffer hides the part instead of keeping an empty mesh. Above 60000
            // vertices the mesh switches to 32-bit indices, since 16-bit indices stop at 65535.
            mesh.indexFormat = b.V.Count > 60000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(b.V);
            mesh.SetNormals(b.N);
            mesh.SetColors(b.C);
            mesh.SetTriangles(b.T, 0);
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Panels are hidden when there is nothing to draw or no PanelMaterial. The material is
        /// assigned on every fill, so a new PanelMaterial shows at the next Build; the panel
        /// buffer's lists fill vertices, normals, tangents, UV channels 0 and 2, and triangles.
        /// </summary>
        private static void FillPanels(Transform part, CoalDriveway.MB b)
        {
            if (part == null) return;
            var mf = part.GetComponent<MeshFilter>();
            var mr = part.GetComponent<MeshRenderer>();
            var mesh = mf.sharedMesh;
            mesh.Clear();
            if (b.V.Count == 0 || PanelMaterial == null)
            {
                part.gameObject.SetActive(false);
                return;
            }
            part.gameObject.SetActive(true);
            mr.sharedMaterial = PanelMaterial;
            mesh.indexFormat = b.V.Count > 60000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(b.V);
            mesh.SetNormals(b.N);
            mesh.SetTangents(b.T);
            mesh.SetUVs(0, b.UV);
            mesh.SetUVs(2, b.UV2);
            mesh.SetTriangles(b.I, 0);
            mesh.RecalculateBounds();
        }

        // ---- geometry -------------------------------------------------------

        private System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Per-phase timings of the last Sync, for its log line.
        /// </summary>
        private string _phases = "";

        /// <summary>
        /// World position of tile corner k at height y. With X0 10 and Z1 100, corner 3 of tile (3,
        /// 5) is at x 14, z 94.
        /// </summary>
        private UnityEngine.Vector3 Pos(int tx, int ty, int k, float y)
        {
            return new Vector3(_g.X0 + tx + (k & 1), y, _g.Z1 - ty - (k >> 1));
        }

        /// <summary>
        /// Appends one tile's top to b, taking the first case that applies: a recess hole in the
        /// tile's field cell, a flat plot tile reached by a ground cut, or the plain two triangles.
        /// </summary>
        private void Top(Buf b, int tx, int ty)
        {
            var nw = Pos(tx, ty, 0, _g.TileCornerY(tx, ty, 0));
            var ne = Pos(tx, ty, 1, _g.TileCornerY(tx, ty, 1));
            var sw = Pos(tx, ty, 2, _g.TileCornerY(tx, ty, 2));
            var se = Pos(tx, ty, 3, _g.TileCornerY(tx, ty, 3));
            var col = new Color32(255, 255, 255, 255);
            // A tile with a recess hole keeps only the pieces the hole leaves.
            float[] hole = _recessByChunk.Count > 0 && _g.Field != null
                ? _g.Field.HoleOf((int)_g.X0 + tx, (int)_g.Z1 - ty - 1)
                : null;
            // ClipTile yields triangles; each gets a flat normal from its own two edges.
            if (hole != null)
            {
                foreach (var q in IslandBuilder.ClipTile(sw, se, nw, ne, hole))
                {
                    var qn = Vector3.Cross(q[1] - q[0], q[2] - q[0]).normalized;
                    int q0 = b.Vert(q[0], qn, col), q1 = b.Vert(q[1], qn, col), q2 = b.Vert(q[2], qn, col);
                    b.T.Add(q0); b.T.Add(q1); b.T.Add(q2);
                }
                return;
            }
            // TopWithCuts returns false when the tile is not a flat plot or no cut reaches it, and
            // the plain top is drawn instead.
            if (_cutsByOwner.Count > 0 && TopWithCuts(b, tx, ty, nw, ne, sw, se)) return;
            // Two triangles, split along the nw-se diagonal.
            {
                // Each triangle gets its own normal, so a tile whose corners are not coplanar
                // shows a crease along the diagonal.
                var n1 = Vector3.Cross(nw - sw, se - sw).normalized;
                var n2 = Vector3.Cross(nw - se, ne - se).normalized;
                int t0 = b.Vert(sw, n1, col), t1 = b.Vert(nw, n1, col), t2 = b.Vert(se, n1, col);
                b.T.Add(t0); b.T.Add(t1); b.T.Add(t2);
                int s0 = b.Vert(se, n2, col), s1 = b.Vert(nw, n2, col), s2 = b.Vert(ne, n2, col);
                b.T.Add(s0); b.T.Add(s1); b.T.Add(s2);
            }
        }

        /// <summary>
        /// Triangles emitted by TopWithCuts and by Face in the last Build.
        /// </summary>
        public int CutTopTriangles { get; private set; }

        /// <summary>
        /// Depth by which a cut wall's foot is pushed below the recess floor.
        /// </summary>
        public const float CutFootSink = 0.0003125f;
        public int CutFaceTriangles { get; private set; }

        /// <summary>
        /// Ground cuts per owner id, and the face openings that came with them; an owner may hold
        /// an empty cut list when it supplied only openings.
        /// </summary>
        private readonly Dictionary<int, List<GroundCut>> _cutsByOwner = new Dictionary<int, List<GroundCut>>();
        private readonly Dictionary<int, List<RecessOpening>> _cutOpenings = new Dictionary<int, List<RecessOpening>>();
        /// <summary>
        /// Totals over all owners.
        /// </summary>
        public int GroundCutCount { get { int n = 0; foreach (var c in _cutsByOwner.Values) n += c.Count; return n; } }
        public IEnumerable<GroundCut> GroundCuts
        {
            get { foreach (var owner in _cutsByOwner.Values) foreach (var cut in owner) yield return cut; }
        }
        public int GroundCutOpeningCount { get { int n = 0; foreach (var c in _cutOpenings.Values) n += c.Count; return n; } }

        /// <summary>
        /// Replaces one owner's cuts and openings. Nothing happens when the owner is new and brings
        /// nothing, or when both lists match what is stored, in order; null counts as empty. Lists
        /// are stored as new lists, so later edits to the caller's lists do not change them, though
        /// the items are shared. A change rebuilds the opening table and, when a field exists, all
        /// chunk meshes.
        /// </summary>
        public void SetGroundCuts(int owner, List<GroundCut> cuts, List<RecessOpening> faceOpenings)
        {
            bool any = cuts != null && cuts.Count > 0, anyFace = faceOpenings != null && faceOpenings.Count > 0;
            bool had = _cutsByOwner.ContainsKey(owner);
            if (!had && !any && !anyFace) return;
            if (had && (any || anyFace))
            {
                // When only openings were given, the stored cuts are compared with an empty list.
                if (SameCuts(_cutsByOwner[owner], any ? cuts : new List<GroundCut>()))
                {
                    var had2 = _cutOpenings.ContainsKey(owner) ? _cutOpenings[owner] : null;
                    if (SameList(had2, faceOpenings)) return;
                }
            }
            if (any || anyFace)
            {
                _cutsByOwner[owner] = any ? new List<GroundCut>(cuts) : new List<GroundCut>();
                if (faceOpenings != null && faceOpenings.Count > 0) _cutOpenings[owner] = new List<RecessOpening>(faceOpenings);
                else _cutOpenings.Remove(owner);
            }
            else
            {
                _cutsByOwner.Remove(owner);
                _cutOpenings.Remove(owner);
            }
            RebuildOpenings();
            if (_g != null && _m != null && _g.Field != null) Build();
        }
        /// <summary>
        /// Two nulls drop the owner and rebuild.
        /// </summary>
        public void ClearGroundCuts(int owner) { SetGroundCuts(owner, null, null); }

        /// <summary>
        /// Order matters: the same cuts in another order count as a change.
        /// </summary>
        private static bool SameCuts(List<GroundCut> a, List<GroundCut> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (!a[i].SameAs(b[i])) return false;
            return true;
        }

        /// <summary>
        /// Each opening is filed twice, on its street tile's side Dir and on its house tile's
        /// opposite side (Dir + 2) &amp; 3, so both walls of the shared edge see it; Dir 1 on the
        /// street side becomes 3 on the house side.
        /// </summary>
        private void AddCutOpenings()
        {
            foreach (var list in _cutOpenings.Values)
                foreach (var o in list)
                {
                    AddOpening((o.StreetY * _n + o.StreetX) * 4 + o.Dir, o);
                    AddOpening((o.HouseY * _n + o.HouseX) * 4 + ((o.Dir + 2) & 3), o);
                }
        }

        // The pad height of the plot tile under a point, if there is one.
        private bool PlotTopOf(Vector2 p, Vector2 nudge, out float y)
        {
            y = 0f;
            // p holds world x and z. The nudge moves the sample a hair off an edge, so a point
            // lying on a tile boundary reads the tile on the intended side. Fails outside the map
            // or when the tile is not a plot with a pad.
            int tx = Mathf.FloorToInt(p.x + nudge.x - _g.X0), ty = Mathf.FloorToInt(_g.Z1 - (p.y + nudge.y));
            if (tx < 0 || ty < 0 || tx >= _n || ty >= _n) return false;
            int key = ty * _n + tx;
            return IsPlotTile(tx, ty) && ForcedPads.TryGetValue(key, out y);
        }

        // A flat plot tile's top with the ground cuts that reach it milled out.
        private bool TopWithCuts(Buf b, int tx, int ty, Vector3 nw, Vector3 ne, Vector3 sw, Vector3 se)
        {
            // Works in the first hitting cut's frame: u along Along and d along In, from its
            // Origin. The tile's corners are projected into that frame, the tile is cut into
            // strips at every u where a joined cut's outline changes, and each strip keeps only
            // the part from the cut depth out to the tile's far edge dmax, fanned into triangles
            // at the tile's height.
            if (!IsPlotTile(tx, ty)) return false;
            // Only flat tiles qualify: every corner within 1e-4 of the nw corner.
            if (Mathf.Max(Mathf.Abs(nw.y - ne.y), Mathf.Max(Mathf.Abs(nw.y - sw.y), Mathf.Abs(nw.y - se.y))) > 1e-4f) return false;
            float x0 = sw.x, x1 = se.x, z0 = sw.z, z1 = nw.z;
            GroundCut any = null;
            var cuts = new List<GroundCut>();
            foreach (var list in _cutsByOwner.Values)
                foreach (var cut in list)
                {
                    float cu0 = float.MaxValue, cu1 = float.MinValue, cd0 = float.MaxValue, cd1 = float.MinValue;
                    foreach (var p in new[] { new Vector2(x0, z0), new Vector2(x1, z0), new Vector2(x0, z1), new Vector2(x1, z1) })
                    {
                        float u = Vector2.Dot(p - cut.Origin, cut.Along), d = Vector2.Dot(p - cut.Origin, cut.In);
                        cu0 = Mathf.Min(cu0, u); cu1 = Mathf.Max(cu1, u); cd0 = Mathf.Min(cd0, d); cd1 = Mathf.Max(cd1, d);
                    }
                    // A cut is considered only when every tile corner lies on its inward side (d ≥
                    // −1e-4); it hits when some outline segment overlaps the tile's u range and
                    // reaches deeper than the tile's nearest edge.
                    if (cd0 < -1e-4f) continue;
                    bool hits = false;
                    for (int p = 0; p + 1 < cut.U.Length && !hits; p++)
                        if (cut.U[p + 1] > cu0 + 1e-6f && cut.U[p] < cu1 - 1e-6f && Mathf.Max(cut.D[p], cut.D[p + 1]) > cd0 + 1e-6f) hits = true;
                    if (!hits) continue;
                    // The first cut sets the frame; others are milled with it only when they share its axes and its edge.
                    if (any == null)
                    {
                        any = cut;
                        cuts.Add(cut); continue;
                    }
                    // A later cut joins only with the same Along and In and an Origin on the same
                    // d = 0 line, so all joined cuts share one frame up to a u offset.
                    if ((cut.Along - any.Along).sqrMagnitude < 1e-8f && (cut.In - any.In).sqrMagnitude < 1e-8f
                        && Mathf.Abs(Vector2.Dot(cut.Origin - any.Origin, any.In)) < 1e-4f) cuts.Add(cut);
                }
            if (any == null) return false;
            var an = any.Origin; var au = any.Along; var ai = any.In;
            float umin = float.MaxValue, umax = float.MinValue, dmin = float.MaxValue, dmax = float.MinValue;
            foreach (var p in new[] { new Vector2(x0, z0), new Vector2(x1, z0), new Vector2(x0, z1), new Vector2(x1, z1) })
            {
                float u = Vector2.Dot(p - an, au), d = Vector2.Dot(p - an, ai);
                umin = Mathf.Min(umin, u); umax = Mathf.Max(umax, u); dmin = Mathf.Min(dmin, d); dmax = Mathf.Max(dmax, d);
            }
            // Positions along u where the cut outline changes inside the tile.
            var levs = new List<float> { umin, umax };
            foreach (var cut in cuts)
            {
                // ph shifts this cut's own u values into the frame's u.
                float ph = Vector2.Dot(cut.Origin - an, au);
                for (int p = 0; p < cut.U.Length; p++)
                {
                    float v = cut.U[p] + ph;
                    if (v > umin + 1e-6f && v < umax - 1e-6f) levs.Add(v);
                }
                // Also split where a profile segment crosses the tile's near or far edge in d,
                // found by linear interpolation; a segment from depth 0.2 to 0.6 over u 0..1
                // crosses d 0.4 at u 0.5.
                for (int p = 0; p + 1 < cut.U.Length; p++)
                    foreach (float dv in new[] { dmin, dmax })
                    {
                        float d0 = cut.D[p], d1 = cut.D[p + 1];
                        if ((d0 - dv) * (d1 - dv) < 0)
                        {
                            float v = cut.U[p] + ph + (cut.U[p + 1] - cut.U[p]) * (dv - d0) / (d1 - d0);
                            if (v > umin + 1e-6f && v < umax - 1e-6f) levs.Add(v);
                        }
                    }
            }
            // Sorted, then any value within 1e-6 of the previous kept one is dropped.
            levs.Sort(); var us = new List<float>();
            foreach (float v in levs) if (us.Count == 0 || v - us[us.Count - 1] > 1e-6f) us.Add(v);
            var col2 = new Color32(255, 255, 255, 255);
            float z = nw.y; int cells = 0;
            for (int i = 0; i + 1 < us.Count; i++)
            {
                // A cut covers the strip when the strip's midpoint u lies in its range; lo and hi
                // are the deepest cover at the strip's two ends, clamped to the tile. With no
                // cover both stay at dmin and the whole strip is kept.
                float a = us[i], c = us[i + 1], u = 0.5f * (a + c);
                float lo = dmin, hi = dmin;
                List<Vector2> seg;
                foreach (var cut in cuts)
                {
                    float ph = Vector2.Dot(cut.Origin - an, au);
                    if (u < cut.U[0] + ph || u > cut.U[cut.U.Length - 1] + ph) continue;
                    lo = Mathf.Max(lo, Mathf.Clamp(cut.DepthAt(a - ph), dmin, dmax));
                    hi = Mathf.Max(hi, Mathf.Clamp(cut.DepthAt(c - ph), dmin, dmax));
                }
                seg = new List<Vector2>();
                // An end is left out where the cut reaches the far edge, turning the quad into a
                // triangle, or into nothing when both ends reach it.
                if (lo < dmax - 1e-6f) seg.Add(new Vector2(a, lo));
                seg.Add(new Vector2(a, dmax)); seg.Add(new Vector2(c, dmax));
                if (hi < dmax - 1e-6f) seg.Add(new Vector2(c, hi));
                for (int k = 1; k + 1 < seg.Count; k++)
                {
                    Vector2 p0 = an + au * seg[0].x + ai * seg[0].y, p1 = an + au * seg[k].x + ai * seg[k].y, p2 = an + au * seg[k + 1].x + ai * seg[k + 1].y;
                    var q0 = new Vector3(p0.x, z, p0.y); var q1 = new Vector3(p1.x, z, p1.y); var q2 = new Vector3(p2.x, z, p2.y);
                    // Vertices are ordered so the triangle's cross product points up, matching its
                    // up normal.
                    if (Vector3.Cross(q1 - q0, q2 - q0).y < 0) { var t = q1; q1 = q2; q2 = t; }
                    // Degenerate triangles are skipped.
                    if (Mathf.Abs(Vector3.Cross(q1 - q0, q2 - q0).y) < 1e-8f) continue;
                    int r0 = b.Vert(q0, Vector3.up, col2), r1 = b.Vert(q1, Vector3.up, col2), r2 = b.Vert(q2, Vector3.up, col2);
                    b.T.Add(r0); b.T.Add(r1); b.T.Add(r2); cells++;
                }
            }
            CutTopTriangles += cells;
            return true;
        }

        /// <summary>The walls between a plot's deck and the floors of the cuts in it.</summary>
        private int CutFaces(Dictionary<int, ChunkBufs> bufs)
        {
            // For every cut, one wall per profile segment with any depth, along the outline and
            // facing −In, plus end walls at the first and last profile points when they have
            // depth, running from d 0 to the profile depth. Each wall's top is the pad of the plot
            // tile under its midpoint, sampled a little toward the side the wall faces; a midpoint
            // off any padded plot gets no wall.
            int quads = 0;
            var col = new Color32(0, 0, 0, 255);
            foreach (var list in _cutsByOwner.Values)
                foreach (var cut in list)
            {
            int n = cut.U.Length;
            Vector3 air = new Vector3(cut.In.x, 0, cut.In.y), along = new Vector3(cut.Along.x, 0, cut.Along.y);
            for (int i = 0; i + 1 < n; i++)
            {
                if (cut.D[i] < 1e-6f && cut.D[i + 1] < 1e-6f) continue;
                var mid = cut.WorldAt(0.5f * (cut.U[i] + cut.U[i + 1]), 0.5f * (cut.D[i] + cut.D[i + 1]));
                float ymid;
                if (PlotTopOf(mid, -cut.In * 0.001f, out ymid))
                    quads += Face(bufs, mid, cut.WorldAt(cut.U[i], cut.D[i]), cut.WorldAt(cut.U[i + 1], cut.D[i + 1]), ymid, cut.FarFloorY[i], cut.FarFloorY[i + 1], -air, col);
            }
            if (cut.D[0] > 1e-6f)
            {
                var mid = cut.WorldAt(cut.U[0], 0.5f * cut.D[0]);
                float ymid;
                if (PlotTopOf(mid, cut.Along * 0.001f, out ymid))
                    quads += Face(bufs, mid, cut.WorldAt(cut.U[0], 0), cut.WorldAt(cut.U[0], cut.D[0]), ymid, cut.NearFloorY0, cut.FarFloorY[0], along, col);
            }
            if (cut.D[n - 1] > 1e-6f)
            {
                var mid = cut.WorldAt(cut.U[n - 1], 0.5f * cut.D[n - 1]);
                float ymid;
                if (PlotTopOf(mid, -cut.Along * 0.001f, out ymid))
                    quads += Face(bufs, mid, cut.WorldAt(cut.U[n - 1], 0), cut.WorldAt(cut.U[n - 1], cut.D[n - 1]), ymid, cut.NearFloorY1, cut.FarFloorY[n - 1], -along, col);
            }
            }
            return quads;
        }

        /// <summary>A wall between the plot's deck and the recess floor, facing <paramref name="air"/>.</summary>
        private int Face(Dictionary<int, ChunkBufs> bufs, Vector2 chunkAt, Vector2 pa, Vector2 pb, float top, float floorA, float floorB, Vector3 air, Color32 col)
        {
            // Returns 1 for a wall drawn, as a triangle or a quad, and 0 when the deck is not 1e-4
            // above either floor. Floors are sunk by CutFootSink and capped at top. The chunk
            // comes from the midpoint's tile clamped into the map, so a wall can open a chunk no
            // graded tile created.
            if (top - floorA < 1e-4f && top - floorB < 1e-4f) return 0;
            // Sunk by CutFootSink, so the wall seats in the floor.
            float fa = Mathf.Min(top, floorA - CutFootSink), fb = Mathf.Min(top, floorB - CutFootSink);
            int tx = Mathf.Clamp(Mathf.FloorToInt(chunkAt.x - _g.X0), 0, _n - 1);
            int ty = Mathf.Clamp(Mathf.FloorToInt(_g.Z1 - chunkAt.y), 0, _n - 1);
            int ck = (ty / Chunk) * 1000 + (tx / Chunk);
            if (!bufs.TryGetValue(ck, out ChunkBufs cbuf)) { cbuf = new ChunkBufs(); bufs[ck] = cbuf; }
            var lo0 = new Vector3(pa.x, fa, pa.y);
            var lo1 = new Vector3(pb.x, fb, pb.y);
            var hi1 = new Vector3(pb.x, top, pb.y);
            var hi0 = new Vector3(pa.x, top, pa.y);
            // Normal from the wall's own edges, turned to agree with air; when turned, the vertex
            // order is reversed too so the winding follows the normal.
            var nrm = Vector3.Cross(lo1 - lo0, hi1 - lo0).normalized;
            bool flip = Vector3.Dot(nrm, air) < 0f;
            if (flip) nrm = -nrm;
            var b = cbuf.Face;
            // An end whose floor, after sinking, is still at or above the top has zero height, and
            // the wall becomes a triangle. With top 1.0 and floorA 1.001, fa = min(1.0, 1.0006875)
            // = 1.0, so only the other end rises.
            bool half = top - fa < 1e-6f;
            bool hb = top - fb < 1e-6f;
            if (half || hb)
            {
                Vector3 p = lo0, q = lo1;
                var r = half ? hi1 : hi0;
                if (flip) { var t = q; q = r; r = t; }
                int i0 = b.Vert(p, nrm, col), i1 = b.Vert(q, nrm, col), i2 = b.Vert(r, nrm, col);
                b.T.Add(i0); b.T.Add(i1); b.T.Add(i2);
                CutFaceTriangles += 1; return 1;
            }
            if (!flip)
            {
                int i0 = b.Vert(lo0, nrm, col), i1 = b.Vert(lo1, nrm, col), i2 = b.Vert(hi1, nrm, col), i3 = b.Vert(hi0, nrm, col);
                b.T.Add(i0); b.T.Add(i1); b.T.Add(i2);
                b.T.Add(i0); b.T.Add(i2); b.T.Add(i3);
            }
            else
            {
                int i0 = b.Vert(lo1, nrm, col), i1 = b.Vert(lo0, nrm, col), i2 = b.Vert(hi0, nrm, col), i3 = b.Vert(hi1, nrm, col);
                b.T.Add(i0); b.T.Add(i1); b.T.Add(i2);
                b.T.Add(i0); b.T.Add(i2); b.T.Add(i3);
            }
            CutFaceTriangles += 2; return 1;
        }

        /// <summary>
        /// Per direction (0 north, 1 east, 2 south, 3 west, by Dx, Dy and the corner order of Pos),
        /// Own0 and Own1 are this tile's two corners on that side and Nb0 and Nb1 the neighbour's
        /// matching corners: north pairs own nw, ne with the neighbour's sw, se.
        /// </summary>
        private static readonly int[] Own0 = { 0, 1, 2, 0 }, Own1 = { 1, 3, 3, 2 };
        private static readonly int[] Nb0 = { 2, 0, 0, 1 }, Nb1 = { 3, 2, 1, 3 };
        private static readonly int[] Dx = { 0, 1, 0, -1 }, Dy = { -1, 0, 1, 0 };

        /// <summary>
        /// Graded by the map or forced with a pad.
        /// </summary>
        private bool IsG(int x, int y) { return _m.IsGraded(x, y) || IsForced(y * _n + x); }
        public static bool IsForced(int tile) { return ForcedPads.Count > 0 && ForcedPads.ContainsKey(tile); }
        /// <summary>
        /// Returns false for coordinates off the map.
        /// </summary>
        private bool IsPlotTile(int x, int y) { return PlotTiles.Count > 0 && x >= 0 && y >= 0 && x < _n && y < _n && PlotTiles.Contains(y * _n + x); }

        /// <summary>
        /// A plot tile the map has not graded.
        /// </summary>
        private bool PlotOnly(int tile) { return PlotTiles.Count > 0 && PlotTiles.Contains(tile) && !_m.IsGraded(tile); }

        /// <summary>One corner's graded level: a forced tile the simulation has not graded keeps
        /// the map's own corner height.</summary>
        private int Lvl(int tx, int ty, int k)
        {
            // The fallback reads corner (tx + (k & 1), ty + (k >> 1)) from the map's corner array,
            // which has _n + 1 entries per row.
            return IsForced(ty * _n + tx) && !_m.IsGraded(tx, ty) ? _m.CornerHeights[(ty + (k >> 1)) * (_n + 1) + tx + (k & 1)] : _m.CornerAt(tx, ty, k);
        }

        /// <summary>
        /// True when the map has graded tiles or any pad is forced.
        /// </summary>
        private bool AnyGraded
        {
            get { return _m.GradedTiles > 0 || ForcedPads.Count > 0; }
        }

        /// <summary>
        /// Map-graded tiles first, then forced tiles the map has not graded, so a tile both graded
        /// and forced appears once.
        /// </summary>
        private List<int> GradedList()
        {
            var list = new List<int>();
            if (_m.GradedTiles > 0)
                foreach (int key in _m.GradedIndices) list.Add(key);
            if (ForcedPads.Count > 0)
                foreach (int key in ForcedPads.Keys)
                    if (!_m.IsGraded(key)) list.Add(key);
            return list;
        }

        /// <summary>
        /// Totals over every chunk's recess openings.
        /// </summary>
        public int RecessCount { get { int n = 0; foreach (var c in _recessByChunk.Values) n += c.Count; return n; } }
        public IEnumerable<RecessOpening> Recesses
        {
            get { foreach (var list in _recessByChunk.Values) foreach (var o in list) yield return o; }
        }

        /// <summary>
        /// Null counts as empty; items are compared in order with SameAs.
        /// </summary>
        private static bool SameList(List<RecessOpening> a, List<RecessOpening> b)
        {
            int na = a == null ? 0 : a.Count;
            int nb = b == null ? 0 : b.Count;
            if (na != nb) return false;
            for (int i = 0; i < na; i++) if (!a[i].SameAs(b[i])) return false;
            return true;
        }

        /// <summary>
        /// Replaces one chunk's recess openings. Needs a field, and an identical list changes
        /// nothing. Old holes are cleared before new ones are set, so a hole that stays is cleared
        /// and set again, and every touched cell widens the refresh rectangle. The opening table is
        /// rebuilt before Build so the walls see the new openings.
        /// </summary>
        public void SetChunkRecess(int chunk, List<RecessOpening> now)
        {
            if (_g == null || _m == null || _g.Field == null) return;
            List<RecessOpening> was;
            _recessByChunk.TryGetValue(chunk, out was);
            if (SameList(was, now)) return;
            var field = _g.Field;
            int x0 = int.MaxValue, z0 = int.MaxValue, x1 = -1, z1 = -1;
            if (was != null)
                foreach (var o in was)
                {
                    field.ClearHole(o.Gi, o.Gj);
                    Grow(ref x0, ref z0, ref x1, ref z1, o.Gi, o.Gj);
                }
            if (now == null || now.Count == 0) _recessByChunk.Remove(chunk);
            else
            {
                _recessByChunk[chunk] = new List<RecessOpening>(now);
                foreach (var o in now)
                {
                    field.SetHole(o.Gi, o.Gj, o.X0, o.X1, o.Z0, o.Z1);
                    Grow(ref x0, ref z0, ref x1, ref z1, o.Gi, o.Gj);
                }
            }
            RebuildOpenings();
            if (x1 >= 0 && _island != null)
                IslandBuilder.RefreshTerrain(_island, field, x0, z0, x1 + 1, z1 + 1, false);
            Build();
        }

        /// <summary>
        /// Rebuilds the whole table from scratch, so it has to follow any change to recess or cut
        /// openings.
        /// </summary>
        private void RebuildOpenings()
        {
            _openings.Clear();
            foreach (var list in _recessByChunk.Values)
                foreach (var o in list)
                {
                    AddOpening((o.StreetY * _n + o.StreetX) * 4 + o.Dir, o);
                    AddOpening((o.HouseY * _n + o.HouseX) * 4 + ((o.Dir + 2) & 3), o);
                }
            AddCutOpenings();
        }

        /// <summary>
        /// Appends to the list for that tile side, creating it on first use.
        /// </summary>
        private void AddOpening(int key, RecessOpening o)
        {
            List<RecessOpening> list;
            if (!_openings.TryGetValue(key, out list))
            {
                list = new List<RecessOpening>();
                _openings[key] = list;
            }
            list.Add(o);
        }

        /// <summary>
        /// Removes every recess hole from the field and refreshes those cells; with no field or no
        /// recesses it only forgets them.
        /// </summary>
        private void ClearRecess()
        {
            if (_recessByChunk.Count == 0 || _g == null || _g.Field == null)
            {
                _recessByChunk.Clear();
                RebuildOpenings();
                return;
            }
            var field = _g.Field;
            int x0 = int.MaxValue, z0 = int.MaxValue, x1 = -1, z1 = -1;
            foreach (var list in _recessByChunk.Values)
                foreach (var o in list)
                {
                    field.ClearHole(o.Gi, o.Gj);
                    Grow(ref x0, ref z0, ref x1, ref z1, o.Gi, o.Gj);
                }
            _recessByChunk.Clear();
            RebuildOpenings();
            if (x1 >= 0 && _island != null)
                IslandBuilder.RefreshTerrain(_island, field, x0, z0, x1 + 1, z1 + 1, false);
        }

        /// <summary>The wall along one side of a graded tile, down (or up) to its neighbour.</summary>
        private int Walls(Buf b, CoalDriveway.MB panels, int tx, int ty, int dir)
        {
            // Returns the walls drawn on this side: 0 or 1 for a plain or panel wall, possibly
            // more when split around openings. Off-map neighbours get nothing.
            int nx = tx + Dx[dir], ny = ty + Dy[dir];
            if (nx < 0 || ny < 0 || nx >= _n || ny >= _n) return 0;
            // IsG counts forced tiles too. When both tiles are graded only south and east sides
            // draw, so between (3, 5) and (3, 6) the wall comes from (3, 5)'s south side.
            bool nbGraded = IsG(nx, ny);
            // Between two graded tiles only one of the pair draws the wall.
            if (nbGraded && (dir == 0 || dir == 3)) return 0;
            int o0 = Own0[dir], o1 = Own1[dir], n0 = Nb0[dir], n1 = Nb1[dir];
            float ya = _g.TileCornerY(tx, ty, o0);
            float yb = _g.TileCornerY(tx, ty, o1);
            float na, nb;
            if (nbGraded)
            {
                na = _g.TileCornerY(nx, ny, n0);
                nb = _g.TileCornerY(nx, ny, n1);
            }
            else
            {
                // An ungraded neighbour is met at the terrain's shared grid corners.
                na = _g.CornerY(nx + (n0 & 1), ny + (n0 >> 1));
                nb = _g.CornerY(nx + (n1 & 1), ny + (n1 >> 1));
            }
            // Positive da or db means the neighbour stands higher than this tile's edge; under
            // 0.004 at both ends no wall is drawn.
            float da = na - ya, db = nb - yb;
            _tallest = Mathf.Max(_tallest, Mathf.Max(Mathf.Abs(da), Mathf.Abs(db)));
            if (Mathf.Abs(da) < 0.004f && Mathf.Abs(db) < 0.004f) return 0;

            // World direction toward the neighbour: dir 0 gives +z, dir 1 gives +x.
            var outward = new Vector3(Dx[dir], 0f, -Dy[dir]);
            var pa = Pos(tx, ty, o0, 0f);
            var pb = Pos(tx, ty, o1, 0f);
            // Whether the wall rises is judged by the mean of the two ends, its height by the
            // larger end.
            bool rises = (da + db) * 0.5f > 0f;
            float drop = Mathf.Max(Mathf.Abs(da), Mathf.Abs(db));
            bool plot = IsPlotTile(tx, ty) || IsPlotTile(nx, ny);
            bool rock = plot || (rises && drop >= RockFromHeight);
            // Red is 0 for rock and 255 otherwise.
            var col = new Color32((byte)(rock ? 0 : 255), 0, 0, 255);
            // A bank falling away leans outward, steeper the taller it is.
            float lean = rises || plot ? 0f : Mathf.Lerp(LowBankLean, TallBankLean, Mathf.Clamp01(drop / 0.5f));
            var a0 = new Vector3(pa.x, ya, pa.z);
            var b0 = new Vector3(pb.x, yb, pb.z);
            var a1 = new Vector3(pa.x, na, pa.z);
            var b1 = new Vector3(pb.x, nb, pb.z);
            // Falling walls push their foot outward by lean times the local drop: lean 0.56 and a
            // 0.25 drop move it 0.14. Rising and plot walls stay vertical.
            if (!rises)
            {
                a1 += outward * (lean * Mathf.Max(0f, ya - na));
                b1 += outward * (lean * Mathf.Max(0f, yb - nb));
            }
            var along = b0 - a0;
            var down = (a1 - a0 + (b1 - b0)) * 0.5f;
            // Normal from the edge and the mean downward side, then turned to face back over this
            // tile for a rising wall, and outward, tilted up, for a falling one.
            var nrm = Vector3.Cross(along, down).normalized;
            var facing = rises ? -outward : outward + Vector3.up * 0.25f;
            if (Vector3.Dot(nrm, facing) < 0f) nrm = -nrm;

            // Panels need a plot on either side, panel material and settings, a panel tile on
            // either side and drop × Tm of at least MinFace; a 0.5 drop gives 8.
            bool panel = plot && PanelMaterial != null && PanelSettings != null
                && (PanelTiles.Contains(ty * _n + tx) || PanelTiles.Contains(ny * _n + nx))
                && drop * Tm >= PanelSettings.MinFace;
            List<RecessOpening> ops;
            // A side with openings is split around them; rises is passed as the clip mode, and
            // panels still fill the stretches between openings.
            if (_openings.Count > 0 && _openings.TryGetValue((ty * _n + tx) * 4 + dir, out ops))
                return WallAroundOpenings(b, ops, dir, a0, b0, a1, b1, nrm, col, rises, panel ? panels : null, rises ? -outward : outward);
            if (panel)
                return CoalPanelFace.Emit(panels, a0, b0, ya, yb, na, nb, rises ? -outward : outward, PanelSettings, PanelCell) > 0 ? 1 : 0;

            // Plain quad a0, b0, b1, a1 as two triangles sharing its four vertices.
            int i0 = b.Vert(a0, nrm, col), i1 = b.Vert(b0, nrm, col), i2 = b.Vert(b1, nrm, col), i3 = b.Vert(a1, nrm, col);
            b.T.Add(i0); b.T.Add(i1); b.T.Add(i2);
            b.T.Add(i0); b.T.Add(i2); b.T.Add(i3);
            return 1;
        }

        /// <summary>A wall split around the recess openings along it; each opening's stretch
        /// only reaches down to the opening's own bottom.</summary>
        private int WallAroundOpenings(Buf b, List<RecessOpening> ops, int dir, Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1, Vector3 nrm, Color32 col, bool cut, CoalDriveway.MB panels = null, Vector3 panelAir = default(Vector3))
        {
            // North and south walls are measured along x, east and west along z.
            bool alongX = dir == 0 || dir == 2;
            float u0 = alongX ? a0.x : a0.z;
            float len = (alongX ? b0.x : b0.z) - u0;
            int quads = 0;
            var spans = new List<float[]>();
            foreach (var o in ops)
            {
                // Openings map to t 0..1 from a0 to b0. len is negative on east and west walls,
                // where z falls; on one from z 95 to 94 an opening from 94.2 to 94.8 gives ta 0.8
                // and tb 0.2, so it is flagged back and its bottoms are swapped to keep sp[2] at
                // the smaller t.
                float ta = Mathf.Clamp01((o.U0 - u0) / len);
                float tb = Mathf.Clamp01((o.U1 - u0) / len);
                bool back = tb < ta;
                spans.Add(new[] { Mathf.Min(ta, tb), Mathf.Max(ta, tb), back ? o.FaceBottomY1 : o.FaceBottomY, back ? o.FaceBottomY : o.FaceBottomY1 });
            }
            // Spans are walked by start, with at marking where drawn wall ends; Run draws nothing
            // for a gap of no length.
            spans.Sort((p, q) => p[0].CompareTo(q[0]));
            float at = 0f;
            foreach (var opening in spans)
            {
                quads += Run(at, opening[0], null);
                quads += Run(opening[0], opening[1], opening);
                at = Mathf.Max(at, opening[1]);
            }
            // The stretch after the last opening.
            quads += Run(at, 1f, null);
            return quads;

            // Whole panel bays between t0 and t1 go to the panel mesh, the rest is plain wall.
            int Run(float t0, float t1, float[] sp)
            {
                if (t1 - t0 < 1e-5f) return 0;
                if (panels != null && sp == null)
                {
                    // Only gaps between openings take panels, and only whole bays: Tm / Bay
                    // rounded, at least 1. With 4 bays, t0 0.1 and t1 0.9 give lo 0.25 and hi
                    // 0.75, so one panel run covers 0.25..0.75 and plain quads fill 0.1..0.25 and
                    // 0.75..0.9.
                    int bays = Mathf.Max(1, Mathf.RoundToInt(Tm / PanelSettings.Bay));
                    float lo = Mathf.Ceil(t0 * bays - 1e-4f) / bays, hi = Mathf.Floor(t1 * bays + 1e-4f) / bays;
                    if (hi - lo > 1e-4f)
                    {
                        var pa = Vector3.Lerp(a0, b0, lo);
                        var pb = Vector3.Lerp(a0, b0, hi);
                        var pc = Vector3.Lerp(a1, b1, lo);
                        var pd = Vector3.Lerp(a1, b1, hi);
                        return (CoalPanelFace.Emit(panels, pa, pb, pa.y, pb.y, pc.y, pd.y, panelAir, PanelSettings, PanelCell) > 0 ? 1 : 0)
                            + Quad(t0, lo) + Quad(hi, t1);
                    }
                }
                return Quad(t0, t1, sp);
            }

            // Plain quad between t0 and t1 on both edges. In an opening's stretch the bottom line
            // sp[2]..sp[3] is interpolated at each end and only wall below it is kept: a rising
            // wall's upper, neighbour-side edge is lowered to it (nothing left if it reaches the
            // foot); a falling wall's top edge slides down the leaning side to it (nothing left if
            // the foot already reaches it).
            int Quad(float t0, float t1, float[] sp = null)
            {
                if (t1 - t0 < 1e-5f) return 0;
                var pa = Vector3.Lerp(a0, b0, t0);
                var pb = Vector3.Lerp(a0, b0, t1);
                var pc = Vector3.Lerp(a1, b1, t0);
                var pd = Vector3.Lerp(a1, b1, t1);
                if (sp != null)
                {
                    float width = Mathf.Max(1e-6f, sp[1] - sp[0]);
                    float ya = Mathf.Lerp(sp[2], sp[3], Mathf.Clamp01((t0 - sp[0]) / width));
                    float yb = Mathf.Lerp(sp[2], sp[3], Mathf.Clamp01((t1 - sp[0]) / width));
                    if (cut)
                    {
                        pc.y = Mathf.Min(pc.y, ya); pd.y = Mathf.Min(pd.y, yb);
                        if (pc.y - pa.y < 1e-4f && pd.y - pb.y < 1e-4f) return 0;
                        pc.y = Mathf.Max(pc.y, pa.y); pd.y = Mathf.Max(pd.y, pb.y);
                    }
                    else
                    {
                        if (pc.y >= ya - 1e-4f && pd.y >= yb - 1e-4f) return 0;
                        if (pa.y > ya) pa = Vector3.Lerp(pc, pa, Mathf.Clamp01((ya - pc.y) / (pa.y - pc.y)));
                        if (pb.y > yb) pb = Vector3.Lerp(pd, pb, Mathf.Clamp01((yb - pd.y) / (pb.y - pd.y)));
                    }
                }
                int i0 = b.Vert(pa, nrm, col), i1 = b.Vert(pb, nrm, col), i2 = b.Vert(pd, nrm, col), i3 = b.Vert(pc, nrm, col);
                b.T.Add(i0); b.T.Add(i1); b.T.Add(i2);
                b.T.Add(i0); b.T.Add(i2); b.T.Add(i3);
                return 1;
            }
        }

        /// <summary>
        /// Undoes what this instance did to shared state: cuts, the static sets when it is Current,
        /// recess holes, blended heights and graded cells in the field, the game's GradedY table,
        /// and the chunk objects with their meshes. The field part runs only when something was
        /// registered or blended.
        /// </summary>
        void OnDestroy()
        {
            _cutsByOwner.Clear();
            _cutOpenings.Clear();
            if (Current == this)
            {
                Current = null;
                ForcedPads.Clear();
                PlotTiles.Clear();
                PanelTiles.Clear();
            }
            ClearRecess();
            // Give the engine its land back.
            if (_g != null && _g.Field != null && (_registered.Count > 0 || _fieldDelta.Count > 0))
            {
                var field = _g.Field;
                int x0 = int.MaxValue, z0 = int.MaxValue, x1 = -1, z1 = -1;
                foreach (var d in _fieldDelta)
                {
                    field.Y[d.Key] -= d.Value;
                    Grow(ref x0, ref z0, ref x1, ref z1, d.Key % field.NX, d.Key / field.NX);
                }
                _fieldDelta.Clear();
                _g.GradedY.Clear();
                foreach (var key in _registered)
                {
                    int sx = key % field.NX, sz = key / field.NX;
                    field.ClearGradedTile(sx, sz);
                    Grow(ref x0, ref z0, ref x1, ref z1, sx, sz);
                }
                _registered.Clear();
                if (_island != null && x1 >= 0)
                    IslandBuilder.RefreshTerrain(_island, field, x0, z0, x1 + 1, z1 + 1, true);
            }
            foreach (var go in _chunks.Values)
                if (go != null) DestroyChunk(go);
            _chunks.Clear();
        }
    }
}
