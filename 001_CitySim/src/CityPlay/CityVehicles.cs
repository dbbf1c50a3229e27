/*
 * Simulates and draws decorative road traffic: cars move tile by tile along curved segments over
 * the map's road tiles, and buses and trains loop along the transit routes. Each frame, Update
 * calls Advance and then Draw. Advance finds which 32-tile chunks are live from the camera. It
 * turns the traffic flows into per-lane target densities with a BPR congestion factor, seeds and
 * tops up cars toward those targets, and steps every car with leader following and junction
 * yielding. A car holds its cell through EnterCell and LeaveCell, which keep the occupancy,
 * lead-slot and junction counters consistent. Draw packs every visible car, bus and train carriage
 * into instanced batches, one list per mesh index. Rebind, which Init calls, must run again
 * whenever the engine's map changes size.
 */
using System;
using System.Collections.Generic;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace CitySim.CityPlay
{
    // The cars, buses and trains, drawn from the engine sim.
    //
    // This layer is purely visual. It reads the TrafficSystem flows and the TransitSystem
    // routes and writes no engine state: it keeps its own cars array, free stack and counters.
    public sealed class CityVehicles : MonoBehaviour
    {
        // ---------------------------------------------------------------- identity/boot

        public bool On { get; private set; }
        /// <summary>
        /// When true, Init leaves the layer off whatever the user setting says.
        /// </summary>
        public static bool Disabled;
        /// <summary>
        /// When above zero, RefreshChunk replaces the real flows with this rate per lane for every
        /// direction that has a road tile behind it, and MwBlockRates feeds three times this value
        /// into every motorway end.
        /// </summary>
        public static float TestRate;
        /// <summary>
        /// When above zero, Rebind uses this as the density multiple instead of the game data
        /// value.
        /// </summary>
        public static float TestDensity;

        /// <summary>
        /// Chunk edge in tiles; _n = _size / CH chunks per side, so a 256-tile map has 8 x 8
        /// chunks.
        /// </summary>
        const int CH = 32;
        /// <summary>
        /// Metres per tile: km/h * _speedMul / 3.6 / TileM gives tiles per second, e.g. 50 km/h * 5
        /// / 3.6 / 16 = 4.34 tiles/s.
        /// </summary>
        const float TileM = 16f;
        /// <summary>
        /// Distance in world units (one tile is one unit) below which a follower's wanted speed
        /// drops to zero.
        /// </summary>
        const float MinGap = 0.42f;
        /// <summary>
        /// Acceleration and braking in tiles per second squared, applied by StepCar toward the
        /// wanted speed; Decel of 9 also shapes the stop-line approach curve, sqrt(2 * 9 * room).
        /// </summary>
        const float Accel = 4.5f;
        const float Decel = 9f;
        /// <summary>
        /// Camera distance beyond which a car is drawn with its far mesh, shape index + 7.
        /// </summary>
        const float LodFar = 45f;

        CityGame _g;
        CityRenderer _r;
        CityMap _m;
        TrafficSystem _t;
        TransitSystem _tr;
        /// <summary>
        /// _size is tiles per map side and _n is chunks per side; every tile index in this class is
        /// z * _size + x.
        /// </summary>
        int _size, _n;
        Material _mat;

        // tunables, overridden from game data in Rebind
        int _maxCars = 6000;
        /// <summary>
        /// Multiplies real speeds so that traffic moves visibly on screen; RefreshChunk divides it
        /// back out to get real km/h for the density formula.
        /// </summary>
        float _speedMul = 5f;
        float _densityMul = 1f;
        /// <summary>
        /// Draw scales vehicles down from _fadeFrom and hides them at _fadeTo; _fadeTo is also the
        /// reach used when deciding which chunks are live.
        /// </summary>
        float _fadeFrom = 300f;
        float _fadeTo = 340f;
        float _busDwell = 4f;
        float _trainDwell = 5f;
        /// <summary>
        /// BPR congestion factor is 1 + _alpha * (v/c)^4, capped at _factorCap.
        /// </summary>
        float _alpha = 0.15f;
        float _factorCap = 6f;
        float _busKmh = 25f;
        float _railKmh = 60f;
        /// <summary>
        /// Service hours and train frequency used by InService and BuildLine.
        /// </summary>
        int _trainsPerHour = 8;
        int _serviceFrom = 5;
        int _serviceTo = 24;
        /// <summary>
        /// Indexed by road class 1 to 4 and filled in Rebind; index 0, meaning no road, stays zero.
        /// _freeTiles is free speed in tiles per second and _capacity is at least 1 so v/c never
        /// divides by zero.
        /// </summary>
        readonly float[] _freeTiles = new float[5];
        readonly float[] _capacity = new float[5];
        /// <summary>
        /// Lanes per direction by class; they set lane choice, lane offsets and the density ceiling
        /// of 2.2 cars per lane.
        /// </summary>
        readonly int[] _lanes = { 1, 1, 2, 3, 1 };

        // cars and per-lane bookkeeping
        Car[] _cars = new Car[0];
        int _high, _count;
        /// <summary>
        /// Ids of released slots, reused before _high grows.
        /// </summary>
        readonly Stack<int> _free = new Stack<int>();
        /// <summary>
        /// Cars currently holding a cell in each chunk.
        /// </summary>
        int[] _chunkCars;
        /// <summary>
        /// Cars holding each cell, indexed tile * 4 + incoming direction and capped at 255.
        /// </summary>
        byte[] _occ;
        /// <summary>
        /// Id of the last car to enter each lane, indexed tile * 16 + direction * 4 + lane, or -1;
        /// the next car to enter the lane takes it as leader.
        /// </summary>
        int[] _lead;
        /// <summary>
        /// Target cars per tile for each lane direction, and the speed factor 1 / BPR factor, both
        /// indexed tile * 4 + direction and written by RefreshChunk.
        /// </summary>
        float[] _rho;
        float[] _slow;
        /// <summary>
        /// Cars inside a junction tile per axis, indexed tile * 2 + (In &amp; 1), where axis 0 is
        /// north-south and axis 1 is east-west.
        /// </summary>
        byte[] _jc;
        /// <summary>
        /// Junction tile mapped to (axis, _clock when claimed); for 6 seconds a claim makes the
        /// other axis wait in JunctionBlocked.
        /// </summary>
        readonly Dictionary<int, KeyValuePair<int, float>> _claim = new Dictionary<int, KeyValuePair<int, float>>();

        // chunks
        int[][] _roads;
        bool[] _live;
        bool[] _refreshed;
        bool[] _seeded;
        /// <summary>
        /// _seen is the _clock time each chunk was last in view, and _target is the chunk's summed
        /// density before _scale.
        /// </summary>
        float[] _seen;
        float[] _target;
        /// <summary>
        /// Road tiles of all live chunks, which SpawnSlice samples; it is rebuilt only when
        /// _liveDirty is set.
        /// </summary>
        readonly List<int> _liveTiles = new List<int>();
        bool _liveDirty = true;
        int _refreshCursor;
        float _targetTotal;
        /// <summary>
        /// Factor of 1 or less applied to every density so that live targets fit under _maxCars.
        /// </summary>
        float _scale = 1f;
        /// <summary>
        /// _clock advances even while paused so that live timeouts and claims keep ageing;
        /// _animTime advances only with real dt and drives buses and trains.
        /// </summary>
        float _clock;
        float _animTime;
        float _hourNow;
        long _spawned;
        long _faded;
        /// <summary>
        /// Xorshift state for Rnd; xorshift needs it to be nonzero.
        /// </summary>
        uint _rng = 2654435769u;
        readonly Plane[] _planes = new Plane[6];

        // motorways
        readonly Dictionary<long, float[]> _mwPaths = new Dictionary<long, float[]>();
        byte[] _mwJunc;
        /// <summary>
        /// Per lane-direction rates for motorway tiles, written by MwBlockRates; _hwStamp marks
        /// each 2x2 block already handled in the current pass.
        /// </summary>
        float[] _hwRate;
        int[] _hwStamp;
        /// <summary>
        /// Inputs to MotorwayNet.CellRates: slots 0 to 3 are the block's four ends and 4 + m * 2 +
        /// w are the contacts. _cell16 holds its output of four cells times four directions.
        /// </summary>
        readonly float[] _fin = new float[12];
        readonly float[] _cell16 = new float[16];
        /// <summary>
        /// Move counters reported by MotorwayCounters; slots are assigned by MwCount, slot 5 by
        /// EnterCell's closed-end case, and slot 7 is unused.
        /// </summary>
        readonly long[] _mwCount = new long[8];

        // transit
        readonly Dictionary<int, BusRoute> _busCache = new Dictionary<int, BusRoute>();
        readonly Dictionary<int, TrainLine> _trainCache = new Dictionary<int, TrainLine>();
        int _railStamp;
        int _busDrawn, _trainDrawn;
        /// <summary>
        /// Scratch arrays for Bfs; a tile counts as visited only when _bfsSeen equals the current
        /// _bfsStamp, so the arrays never need clearing.
        /// </summary>
        int[] _bfsPar, _bfsSeen, _bfsQ, _bfsDist;
        int _bfsStamp;

        // drawing
        static Vector4[] s_paint;
        /// <summary>
        /// Batch lists per mesh index: 0 to 4 are near car shapes, 5 is the bus, 6 is a train
        /// carriage and 7 to 11 are the far car shapes. _batchFill is the batch currently being
        /// filled for each index.
        /// </summary>
        readonly List<Batch>[] _batches = new List<Batch>[12];
        readonly int[] _batchFill = new int[12];
        /// <summary>
        /// Property blocks reused by position each frame; Draw adds one only when it needs more
        /// than any earlier frame did.
        /// </summary>
        readonly List<MaterialPropertyBlock> _mpbs = new List<MaterialPropertyBlock>();
        readonly Plane[] _drawPlanes = new Plane[6];
        int _mpbNext;
        int _drawCalls;
        int _instances;
        int _carsDrawn;
        float _advanceMs;
        float _drawMs;

        /// <summary>
        /// World x and z step for each direction 0 N, 1 E, 2 S, 3 W; north is +z because tile rows
        /// run southward while world z is Z1 - row.
        /// </summary>
        static readonly float[] HX = { 0f, 1f, 0f, -1f };
        static readonly float[] HZ = { 1f, 0f, -1f, 0f };
        static readonly string[] PaintNames = { "white", "black", "silver", "grey", "blue", "red", "green", "beige", "brown", "orange", "yellow", "navy" };
        /// <summary>
        /// Relative paint odds, parallel to PaintNames and PaintRgb and summing to 100, so white
        /// has a 25% chance.
        /// </summary>
        static readonly int[] PaintWeight = { 25, 17, 14, 12, 8, 8, 4, 3, 3, 2, 1, 3 };
        static readonly Color[] PaintRgb =
        {
            new Color32(236, 236, 232, 255), new Color32(30, 30, 33, 255), new Color32(182, 186, 190, 255),
            new Color32(104, 108, 112, 255), new Color32(48, 92, 164, 255), new Color32(176, 28, 32, 255),
            new Color32(44, 104, 70, 255), new Color32(196, 178, 142, 255), new Color32(104, 72, 52, 255),
            new Color32(222, 118, 30, 255), new Color32(228, 190, 40, 255), new Color32(26, 40, 84, 255),
        };
        /// <summary>
        /// Odds for car shapes 0 to 4, also summing to 100.
        /// </summary>
        static readonly int[] ShapeWeight = { 34, 20, 12, 10, 24 };
        static readonly int PaintId = Shader.PropertyToID("_Paint");

        /// <summary>
        /// Rebind runs first so the sim references exist even if the shader fails to load. Without
        /// the shader, On stays false and _mat stays null, and both Advance and Draw return at
        /// once.
        /// </summary>
        public void Init(CityGame g, CityRenderer r)
        {
            _g = g; _r = r; Rebind();
            var sh = Resources.Load<Shader>("Shaders/CitySimVehicles");
            if (sh == null) { Debug.LogError("Vehicles: shader Shaders/CitySimVehicles not found"); On = false; return; }
            _mat = new Material(sh) { name = "Vehicles", enableInstancing = true };
            // Filled once per process; each sRGB colour is converted to linear and its w slot is
            // left for the per-car brake value.
            if (s_paint == null)
            {
                s_paint = new Vector4[PaintRgb.Length];
                for (int i = 0; i < s_paint.Length; i++) { Color c = PaintRgb[i].linear; s_paint[i] = new Vector4(c.r, c.g, c.b, 0); }
            }
            On = !Disabled && UserSettings.Current.Vehicles;
        }

        // The engine may swap in another CityMap and every array this layer cached has the
        // old map's length. Re-read the references and redimension everything size-dependent.
        public void Rebind()
        {
            // Before the sim exists nothing is rebound, and the arrays keep whatever size they
            // had.
            if (_g == null || _g.Sim == null) return;
            _m = _g.Sim.Map; _t = _g.Sim.Traffic; _tr = _g.Sim.Transit;
            _size = _m.Size; _n = _size / CH;
            var d = _g.Data;
            _maxCars = D(d, "traffic.view.max_cars", 6000);
            _speedMul = D(d, "traffic.view.screen_speed_multiple", 5f);
            _densityMul = D(d, "traffic.view.density_multiple", 1f);
            _fadeFrom = D(d, "traffic.view.fade_from_tiles", 300f);
            _fadeTo = D(d, "traffic.view.fade_to_tiles", 340f);
            _busDwell = D(d, "traffic.view.bus_dwell_s", 4f);
            _trainDwell = D(d, "traffic.view.train_dwell_s", 5f);
            if (TestDensity > 0f) _densityMul = TestDensity;       // test override: stress above the cap
            _alpha = D(d, "traffic.congestion.bpr_alpha", 0.15f);
            _factorCap = D(d, "traffic.congestion.factor_cap", 6f);
            _busKmh = D(d, "transit.bus.speed_kmh", 25f);
            _railKmh = D(d, "transit.rail.speed_kmh", 60f);
            _trainsPerHour = (int)D(d, "transit.rail.trains_per_hour", 8f);
            _serviceFrom = (int)D(d, "transit.service.from_hour", 5f);
            _serviceTo = (int)D(d, "transit.service.to_hour", 24f);
            // Only classes 1 to 4 are road classes; the km/h-to-tiles conversion matches the one
            // used for buses and trains.
            for (int k = 1; k <= 4; k++)
            {
                RoadClass rc = (RoadClass)(byte)k;
                _freeTiles[k] = _t.FreeSpeedKmh(rc) * _speedMul / 3.6f / TileM;
                _capacity[k] = Mathf.Max(1, _t.CapacityEachWay(rc));
            }
            int tiles = _size * _size;
            // Reallocating drops every car, and the pool has 512 slots beyond the _maxCars cap
            // that Spawn checks.
            _cars = new Car[_maxCars + 512]; _high = 0; _free.Clear(); _count = 0;
            _chunkCars = new int[(_size / CH) * (_size / CH)];
            // Four cells per tile for _occ, _rho and _slow, sixteen lead slots (four directions
            // times four lanes) and two junction axes.
            _occ = new byte[tiles * 4]; _lead = new int[tiles * 16];
            _rho = new float[tiles * 4]; _slow = new float[tiles * 4];
            _jc = new byte[tiles * 2];
            // No lane has a last entrant yet, and every lane starts at full free speed.
            for (int i = 0; i < _lead.Length; i++) _lead[i] = -1;
            for (int i = 0; i < _slow.Length; i++) _slow[i] = 1f;
            _claim.Clear();
            int chunks = _n * _n;
            _roads = new int[chunks][];
            _live = new bool[chunks]; _refreshed = new bool[chunks]; _seeded = new bool[chunks];
            _seen = new float[chunks]; _target = new float[chunks];
            // -100 makes every chunk count as unseen at start, since live means seen within the
            // last 4 seconds of _clock.
            for (int i = 0; i < chunks; i++) _seen[i] = -100f;
            // Bumping the stamp makes LineOf rebuild every train line against the new map.
            _liveDirty = true; _railStamp++;
            _trainCache.Clear(); _busCache.Clear();
            MwAlloc(tiles);
        }

        /// <summary>
        /// The fallback is returned when there is no game data or the key is absent.
        /// </summary>
        static float D(GameData d, string key, float fallback) => d == null || !d.Has(key) ? fallback : (float)d.Number(key);
        static int D(GameData d, string key, int fallback) => d == null || !d.Has(key) ? fallback : d.Int(key);

        void OnDestroy() { if (_mat != null) Destroy(_mat); }

        // --------------------------------------------------------------------- toggle

        public void SetOn(bool on, bool remember = true)
        {
            if (on == On) return;
            On = on;
            if (!on) ClearCars();
            if (remember) { UserSettings.Current.Vehicles = on; UserSettings.Current.Save(); }
        }

        // Tiles in a chunk changed: its road list goes stale and cached motorway paths may be wrong.
        public void Invalidate(int cx, int cy)
        {
            if (_roads == null) return;
            int i = cy * _n + cx;
            // The unsigned compare also rejects negative indices.
            if ((uint)i < (uint)_roads.Length) { _roads[i] = null; _refreshed[i] = false; _liveDirty = true; }
            _railStamp++;
            MwReset();
        }

        /// <summary>
        /// Each car is released so its counters fall, then every counter array is zeroed anyway.
        /// Unseeding and clearing _live make chunks still in view become live and get seeded again
        /// on the next Advance.
        /// </summary>
        void ClearCars()
        {
            for (int i = 0; i < _high; i++) if (_cars[i].State != 0) Release(i);
            _high = 0; _free.Clear(); _count = 0;
            System.Array.Clear(_occ, 0, _occ.Length);
            System.Array.Clear(_chunkCars, 0, _chunkCars.Length);
            System.Array.Clear(_jc, 0, _jc.Length);
            for (int i = 0; i < _lead.Length; i++) _lead[i] = -1;
            _claim.Clear();
            for (int i = 0; i < _seeded.Length; i++) { _seeded[i] = false; _live[i] = false; }
            _liveDirty = true;
        }

        // ------------------------------------------------------------------- the sim

        float Rnd() { _rng ^= _rng << 13; _rng ^= _rng >> 17; _rng ^= _rng << 5; return (_rng & 0xFFFFFF) / 16777216f; }

        /// <summary>
        /// Weighted choice. With ShapeWeight and Rnd() = 0.5, r = 50: subtracting 34 leaves 16,
        /// subtracting 20 goes below zero, so shape 1 is chosen. The final return covers float
        /// rounding on the last weight.
        /// </summary>
        int Pick(int[] weights)
        {
            int sum = 0;
            for (int i = 0; i < weights.Length; i++) sum += weights[i];
            float r = Rnd() * sum;
            for (int i = 0; i < weights.Length; i++) { r -= weights[i]; if (r < 0) return i; }
            return weights.Length - 1;
        }

        // clockwise from north
        int Nb(int tile, int d)
        {
            // Returns -1 when the step would leave the map on that side, so callers test nb >= 0.
            int x = tile % _size;
            switch (d)
            {
                case 0: return tile < _size ? -1 : tile - _size;
                case 1: return x >= _size - 1 ? -1 : tile + 1;
                case 2: return tile + _size >= _size * _size ? -1 : tile + _size;
                default: return x <= 0 ? -1 : tile - 1;
            }
        }

        /// <summary>
        /// 0 means not a road; 1 to 4 index _lanes, _freeTiles and _capacity.
        /// </summary>
        int Class(int tile) => (int)TrafficSystem.ClassOf(_m.Kind[tile]);

        /// <summary>
        /// Directional: two road tiles that are neither Highway connect both ways. Otherwise a move
        /// is allowed only from OnRamp onto Highway, or from Highway onto Highway or OnRamp, so a
        /// surface street never links straight to a carriageway.
        /// </summary>
        bool CanMove(int a, int b)
        {
            TileKind ka = _m.Kind[a], kb = _m.Kind[b];
            RoadClass ca = TrafficSystem.ClassOf(ka), cb = TrafficSystem.ClassOf(kb);
            bool ga = ca != RoadClass.None && ka != TileKind.Highway, gb = cb != RoadClass.None && kb != TileKind.Highway;
            if (ga && gb) return true;                        // same surface
            if (ka == TileKind.OnRamp && kb == TileKind.Highway) return true;   // merge onto it
            if (ka == TileKind.Highway && (kb == TileKind.Highway || kb == TileKind.OnRamp)) return true; // leave it
            return false;
        }

        /// <summary>
        /// Counts a link for junction detection when a move is allowed in either direction.
        /// </summary>
        bool Linked(int a, int b) => CanMove(a, b) || CanMove(b, a);

        // three or more real connections
        bool IsJunction(int tile)
        {
            // Motorway carriageway tiles ask the motorway renderer through the per-tile cache;
            // other tiles count linked road neighbours, where 3 or more makes a junction.
            if (_m.Kind[tile] == TileKind.Highway && Mw(tile)) return MwJunction(tile);
            int links = 0;
            for (int d = 0; d < 4; d++)
            {
                int nb = Nb(tile, d);
                if (nb >= 0 && Class(nb) != 0 && Linked(tile, nb)) links++;
            }
            return links >= 3;
        }

        /// <summary>
        /// Row chunk times chunks per side plus column chunk; e.g. with _size 256, tile 33 * 256 +
        /// 70 falls in chunk 1 * 8 + 2 = 10.
        /// </summary>
        int ChunkOf(int tile) => tile / _size / CH * _n + tile % _size / CH;

        /// <summary>
        /// Reverses a direction: 0 and 2 swap, 1 and 3 swap.
        /// </summary>
        static int Opp(int d) => (d + 2) & 3;

        /// <summary>
        /// Lanes on the edge between two tiles: two or three only where both tiles share that
        /// class, otherwise one.
        /// </summary>
        static int EdgeLanes(int ca, int cb)
        {
            if (ca == 2 && cb == 2) return 2;
            if (ca == 3 && cb == 3) return 3;
            return 1;
        }

        /// <summary>
        /// Distance of a lane's centreline from the tile's middle; lane 0 is the outermost. Lanes
        /// past the count clamp to the last lane, e.g. lane 2 on a two-lane edge gives 0.085.
        /// </summary>
        static float LaneOffset(int lanes, int lane)
        {
            if (lane >= lanes) lane = lanes - 1;
            if (lanes == 2) return lane == 0 ? 0.255f : 0.085f;
            if (lanes == 3) return lane == 0 ? 0.38f : lane == 1 ? 0.26f : 0.14f;
            return 0.115f;
        }

        /// <summary>
        /// Height above ground at which cars ride, depending on which layer draws the tile surface.
        /// </summary>
        float RoadLift(int tile)
        {
            if (_r != null && _r.Motorways != null && _r.Motorways.Handles(tile)) return MotorwayDims.HTarmac + 0.0004f;
            if (_r != null && _r.Streets != null && _r.Streets.Handles(tile)) return 0.011f;
            return 0.06f;
        }

        // A cubic through one tile, entering on `din` and leaving on `dout`, offset sideways into the lane.
        void MakeSeg(int tile, int din, int dout, float oIn, float oOut, out Seg s)
        {
            // cx and cz are the tile centre in world space; z falls as the row grows.
            int tx = tile % _size, tz = tile / _size;
            float cx = _g.X0 + tx + 0.5f, cz = _g.Z1 - tz - 0.5f;
            float ix = HX[din], iz = HZ[din], ox = HX[dout], oz = HZ[dout];
            // The entry point is the middle of the back edge and the exit point the middle of the
            // far edge, each pushed by the lane offset along (-z, x) of its heading, which is to
            // the left of travel seen from above.
            float x0 = cx - 0.5f * ix + oIn * -iz, z0 = cz - 0.5f * iz + oIn * ix;
            float x3 = cx + 0.5f * ox + oOut * -oz, z3 = cz + 0.5f * oz + oOut * ox;
            float x1, z1, x2, z2;
            // Straight through: control points at the thirds make the cubic a straight line.
            if (din == dout)
            {
                x1 = x0 + (x3 - x0) / 3f; z1 = z0 + (z3 - z0) / 3f;
                x2 = x0 + (x3 - x0) * 2f / 3f; z2 = z0 + (z3 - z0) * 2f / 3f;
            }
            else if (((din ^ dout) & 1) == 1)
            {
                float dx = x3 - x0, dz = z3 - z0;
                float along = Mathf.Max(0.05f, dx * ix + dz * iz);
                float across = Mathf.Max(0.05f, dx * ox + dz * oz);
                x1 = x0 + ix * along * 0.55f; z1 = z0 + iz * along * 0.55f;
                x2 = x3 - ox * across * 0.55f; z2 = z3 - oz * across * 0.55f;
            }
            else
            {
                x1 = x0 + ix * 0.6f; z1 = z0 + iz * 0.6f;
                x2 = x3 + ix * 0.6f; z2 = z3 + iz * 0.6f;
            }
            float lift = RoadLift(tile);
            // Height is read from the ground only at the two ends; SegAt interpolates it linearly
            // in between.
            s = new Seg { X0 = x0, Z0 = z0, X1 = x1, Z1 = z1, X2 = x2, Z2 = z2, X3 = x3, Z3 = z3, Y0 = Ground(x0, z0) + lift, Y3 = Ground(x3, z3) + lift };
            float l01 = Mathf.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0));
            float l12 = Mathf.Sqrt((x2 - x1) * (x2 - x1) + (z2 - z1) * (z2 - z1));
            float l23 = Mathf.Sqrt((x3 - x2) * (x3 - x2) + (z3 - z2) * (z3 - z2));
            float chord = Mathf.Sqrt((x3 - x0) * (x3 - x0) + (z3 - z0) * (z3 - z0));
            // Arc length estimated as the mean of control-polygon length and chord, at least 0.2;
            // a straight one-tile segment gives (1 + 1) / 2 = 1.
            s.Len = Mathf.Max(0.2f, (l01 + l12 + l23 + chord) * 0.5f);
        }

        static void SegAt(in Seg s, float t, out float x, out float z, out float tx, out float tz, out float y)
        {
            SegAt(in s, t, out x, out z, out tx, out tz, out y, out float _);
        }

        /// <summary>
        /// A segment with a polyline P is read by PolyAt; otherwise it is a cubic Bezier whose
        /// tangent is the unnormalised derivative, and slope is rise over the estimated length.
        /// </summary>
        static void SegAt(in Seg s, float t, out float x, out float z, out float tx, out float tz, out float y, out float slope)
        {
            if (s.P != null) { PolyAt(s.P, t, out x, out z, out tx, out tz, out y, out slope); return; }
            float u = 1f - t;
            float b0 = u * u * u, b1 = 3f * u * u * t, b2 = 3f * u * t * t, b3 = t * t * t;
            x = b0 * s.X0 + b1 * s.X1 + b2 * s.X2 + b3 * s.X3;
            z = b0 * s.Z0 + b1 * s.Z1 + b2 * s.Z2 + b3 * s.Z3;
            float d0 = 3f * u * u, d1 = 6f * u * t, d2 = 3f * t * t;
            tx = d0 * (s.X1 - s.X0) + d1 * (s.X2 - s.X1) + d2 * (s.X3 - s.X2);
            tz = d0 * (s.Z1 - s.Z0) + d1 * (s.Z2 - s.Z1) + d2 * (s.Z3 - s.Z2);
            y = s.Y0 + (s.Y3 - s.Y0) * t;
            slope = (s.Y3 - s.Y0) / s.Len;
        }

        float Ground(float wx, float wz)
        {
            // A motorway deck under the point wins; otherwise the street ground height is used, or
            // 0 when there is no street layer.
            if (_r.Motorways != null && _r.Motorways.DeckSurfaceY(wx, wz, out float deck)) return deck;
            return _r.Streets != null ? _r.Streets.GroundAt(wx, wz) : 0f;
        }

        // Flow of one whole hour; the current hour blends in what has been counted so far.
        float Fh(int tile, int dir, int hour, int simHour, float simFrac)
        {
            // Wraps any integer hour into 0 to 23, so -1 becomes 23.
            hour = (hour % 24 + 24) % 24;
            // Hours already past prefer the Flow count read with false and fall back to the one
            // read with true; later hours prefer true and fall back to false.
            if (hour < simHour)
            {
                int done = _t.Flow(tile, dir, hour, false);
                return done > 0 ? done : _t.Flow(tile, dir, hour, true);
            }
            int planned = _t.Flow(tile, dir, hour, true);
            if (hour > simHour) return planned > 0 ? planned : _t.Flow(tile, dir, hour, false);
            // The current hour scales its partial false-flag count up to a whole hour and blends
            // from the true-flag count toward it, reaching it after a quarter of the hour. E.g. at
            // simFrac 0.1 the weight is 0.4 and the count so far is divided by 0.25.
            float sofar = _t.Flow(tile, dir, hour, false);
            float w = Mathf.Clamp01(simFrac / 0.25f);
            return Mathf.Lerp(planned, sofar / Mathf.Max(simFrac, 0.25f), w);
        }

        // Interpolated between hour centres, so the rate has no jumps on the hour.
        float Rate(int tile, int dir, float hour, int simHour, float simFrac)
        {
            // Hour values are centred on the half hour: at hour 8.25, h0 = 7 and f = 0.75, so the
            // result is 0.25 of hour 7 plus 0.75 of hour 8; at 8.5 it is exactly hour 8.
            float h = hour - 0.5f;
            int h0 = Mathf.FloorToInt(h);
            float f = h - h0;
            float r0 = Fh(tile, dir, h0, simHour, simFrac);
            float r1 = Fh(tile, dir, h0 + 1, simHour, simFrac);
            return r0 + (r1 - r0) * f;
        }

        /// <summary>
        /// Built once per chunk and cached until Invalidate nulls it; a chunk with no roads caches
        /// an empty array.
        /// </summary>
        int[] RoadsOf(int chunk)
        {
            int[] roads = _roads[chunk];
            if (roads != null) return roads;
            int cx = chunk % _n, cz = chunk / _n;
            var list = new List<int>();
            for (int z = cz * CH; z < cz * CH + CH; z++)
                for (int x = cx * CH; x < cx * CH + CH; x++)
                {
                    int tile = z * _size + x;
                    if (Class(tile) != 0) list.Add(tile);
                }
            return _roads[chunk] = list.ToArray();
        }

        // Densities and slowdowns per lane direction from the flows, with a BPR congestion factor.
        void RefreshChunk(int chunk, float hour, int simHour, float simFrac)
        {
            // Motorway block rates must be written before the loop because it reads _hwRate for
            // motorway carriageway tiles.
            int[] roads = RoadsOf(chunk);
            float total = 0f;
            if (_r.Motorways != null && _r.Motorways.On) MwBlockRates(roads, hour, simHour, simFrac);
            for (int k = 0; k < roads.Length; k++)
            {
                int tile = roads[k];
                int cls = Class(tile);
                float cap = _capacity[cls];
                // Undoes the screen speed multiple to get the real free speed in km/h.
                float freeKmh = _freeTiles[cls] * 3.6f * TileM / _speedMul;
                for (int d = 0; d < 4; d++)
                {
                    // d is the direction of travel in the cell, so i indexes the same cells as
                    // _occ and _lead without the lane.
                    int i = tile * 4 + d;
                    float rate;
                    if (TestRate > 0f)
                    {
                        int back = Nb(tile, Opp(d));
                        rate = back >= 0 && Class(back) != 0 ? TestRate * _lanes[cls] : 0f;
                    }
                    else rate = _t.Active ? Rate(tile, d, hour, simHour, simFrac) : 0f;
                    if (cls == 3 && Mw(tile)) rate = _hwRate[i];
                    if (rate <= 0.01f) { _rho[i] = 0f; _slow[i] = 1f; continue; }
                    // Vehicles per hour over km/h gives vehicles per km; times 0.016 (a 16 m tile)
                    // gives cars per tile. E.g. rate 600, capacity 1200: factor 1.009; at 50 km/h,
                    // rho = 600 * 1.009 * 0.016 / 50 = 0.19 cars per tile.
                    float vc = rate / cap;
                    float factor = 1f + _alpha * vc * vc * vc * vc;
                    if (factor > _factorCap) factor = _factorCap;
                    float rho = rate * factor * 0.016f / freeKmh * _densityMul;
                    // At most 2.2 cars per lane per tile, so a three-lane class tops out at 6.6.
                    float max = 2.2f * _lanes[cls];
                    if (rho > max) rho = max;
                    _rho[i] = rho;
                    _slow[i] = 1f / factor;
                    total += rho;
                }
            }
            // Stores the chunk's density sum before _scale; UpdateLive sums these over live
            // chunks.
            _target[chunk] = total;
            _refreshed[chunk] = true;
        }

        // A chunk stays live for a few seconds after it was last in view and within reach.
        void UpdateLive(Camera cam)
        {
            // A chunk is seen when its padded 56 x 40 x 56 box is within _fadeTo of the camera and
            // inside the frustum; it stays live for 4 seconds of _clock after that.
            GeometryUtility.CalculateFrustumPlanes(cam, _planes);
            Vector3 cp = cam.transform.position;
            float reach = _fadeTo * _fadeTo;
            for (int i = 0; i < _live.Length; i++)
            {
                int cx = i % _n, cz = i / _n;
                var box = new Bounds(new Vector3(_g.X0 + cx * CH + CH * 0.5f, 8f, _g.Z1 - cz * CH - CH * 0.5f), new Vector3(56f, 40f, 56f));
                if (box.SqrDistance(cp) < reach && GeometryUtility.TestPlanesAABB(_planes, box)) _seen[i] = _clock;
                bool live = _clock - _seen[i] < 4f;
                if (live != _live[i])
                {
                    _live[i] = live;
                    _liveDirty = true;
                    // A chunk that drops out loses its seeded flag, so it is filled again at full
                    // density when it returns.
                    if (!live) _seeded[i] = false;
                }
            }
            _targetTotal = 0f;
            for (int i = 0; i < _live.Length; i++) if (_live[i]) _targetTotal += _target[i];
            // E.g. live targets summing to 9000 with _maxCars 6000 give _scale 0.667, thinning
            // every lane in proportion.
            _scale = _targetTotal > _maxCars ? _maxCars / _targetTotal : 1f;
            if (_liveDirty)
            {
                _liveDirty = false;
                _liveTiles.Clear();
                // The live tile list is rebuilt only after a chunk changes state or its roads were
                // invalidated.
                for (int i = 0; i < _live.Length; i++) if (_live[i]) _liveTiles.AddRange(RoadsOf(i));
            }
        }

        /// <summary>
        /// Takes a freed id first, then grows _high; returns -1 when all slots are used. The struct
        /// is reset whole, so no field of a previous car survives.
        /// </summary>
        int NewCar()
        {
            int id;
            if (_free.Count > 0) id = _free.Pop();
            else
            {
                if (_high >= _cars.Length) return -1;
                id = _high++;
            }
            _cars[id] = default;
            _cars[id].Leader = -1;
            _cars[id].State = 1;
            _count++;
            return id;
        }

        /// <summary>
        /// Leaves the cell before marking the slot free so that every counter drops; calling it on
        /// a freed car does nothing.
        /// </summary>
        void Release(int id)
        {
            ref Car c = ref _cars[id];
            if (c.State == 0) return;
            LeaveCell(ref c, id);
            c.State = 0;
            _count--;
            _free.Push(id);
        }

        // frees a car that holds no cell
        void Release2(int id)
        {
            // Used where EnterCell failed or the cell was already left, so no counter is touched.
            ref Car c = ref _cars[id];
            if (c.State == 0) return;
            c.State = 0;
            _count--;
            _free.Push(id);
        }

        /// <summary>
        /// Each counter is only decremented while above zero, and the lead slot is cleared only if
        /// this car is still the lane's last entrant.
        /// </summary>
        void LeaveCell(ref Car c, int id)
        {
            int occ = c.Tile * 4 + c.In;
            if (_occ[occ] > 0) _occ[occ]--;
            int chunk = ChunkOf(c.Tile);
            if (_chunkCars[chunk] > 0) _chunkCars[chunk]--;
            if (c.Junc)
            {
                int jc = c.Tile * 2 + (c.In & 1);
                if (_jc[jc] > 0) _jc[jc]--;
                c.Junc = false;
            }
            int slot = c.Tile * 16 + c.In * 4 + c.Lane;
            if (_lead[slot] == id) _lead[slot] = -1;
        }

        // Picks the way out of the car's new tile, weighted by the densities ahead, builds its
        // segment and takes the cell.
        bool EnterCell(int id)
        {
            // The caller has set Tile, In and Lane; this picks Out and Next, builds the segment
            // and takes the cell.
            ref Car c = ref _cars[id];
            int tile = c.Tile;
            int cls = Class(tile);
            if (cls == 0) return false;
            int din = c.In;
            int lanes = _lanes[cls];
            // Clamps a lane carried over from a wider road, e.g. lane 2 entering a two-lane tile
            // becomes lane 1.
            if (c.Lane >= lanes) c.Lane = (byte)(lanes - 1);
            bool onMw = Mw(tile);
            MotorwayNet net = null;
            int cell = 0;
            // On a motorway, arriving from a slip road changes which lanes and paths the net
            // allows.
            int back = onMw ? Nb(tile, Opp(din)) : -1;
            bool fromRamp = back >= 0 && _m.Kind[back] == TileKind.OnRamp;
            if (onMw) net = _r.Motorways.NetOf(tile, out cell);
            int next = -1;
            float sum = 0f;
            Span4 w = default;
            int dout = -1;
            // Weighs every way out except straight back: the neighbour's density in that direction
            // plus 0.0005, so empty roads can still be chosen, with straight ahead times 1.15.
            // Blocked ways get -1 and are skipped in the draw.
            for (int d = 0; d < 4; d++)
            {
                if (d == Opp(din)) continue;
                int nb = Nb(tile, d);
                if (nb < 0 || Class(nb) == 0 || !CanMove(tile, nb)) { w[d] = -1f; continue; }
                if (onMw)
                {
                    // The motorway net decides allowed moves per cell, lane and ramp; after a turn
                    // inside a junction piece only straight on is allowed.
                    if (!net.Allowed(cell, din, d, c.Lane, fromRamp, _m.Kind[nb] == TileKind.OnRamp) || (c.Turned && net.Junction && d != din)) { w[d] = -1f; continue; }
                }
                else if (_m.Kind[nb] == TileKind.Highway && Mw(nb) && !MwCanEnterFromRamp(nb, d)) { w[d] = -1f; continue; }
                float wt = _rho[nb * 4 + d] + 0.0005f;
                if (d == din) wt *= 1.15f;
                w[d] = wt;
                sum += wt;
            }
            // Roulette draw over the weights; e.g. weights 0.2, skip, 0.6, 0.2 with r = 0.5 land
            // on the third.
            if (sum > 0f)
            {
                float r = Rnd() * sum;
                for (int d = 0; d < 4; d++)
                {
                    if (w[d] < 0f) continue;
                    dout = d;
                    r -= w[d];
                    if (r < 0f) break;
                }
                if (dout >= 0) next = Nb(tile, dout);
            }
            if (next < 0 && onMw)
            {
                // no way on: run out to the closed end and fade there
                if (_spawning) return false;
                // Takes the first direction the net has any path for in this lane, then drives it
                // while fading.
                int end = -1;
                for (int d = 0; d < 4 && end < 0; d++) if (net.Get(cell, din, d, c.Lane) != null) end = d;
                if (end < 0 || !MwMakeSeg(tile, din, end, c.Lane, fromRamp, false, out c.S)) return false;
                c.Out = (byte)end;
                c.Next = -1;
                c.Chunk = ChunkOf(tile);
                int oi = tile * 4 + din;
                _occ[oi] = (byte)Mathf.Min(255, _occ[oi] + 1);
                _chunkCars[c.Chunk]++;
                int li = tile * 16 + din * 4 + c.Lane;
                int lead = _lead[li];
                c.Leader = lead >= 0 && lead != id && _cars[lead].State != 0 && LeaderOk(ref c, lead) ? lead : -1;
                _lead[li] = id;
                c.State = 2;
                c.Fade = 1f;
                // Fade rate in units per second of speed over segment length times 1.4, so the car
                // vanishes about 0.7 of the way along, but never slower than 2.5 per second.
                c.FadeK = Mathf.Max(2.5f, c.Cur / Mathf.Max(0.1f, c.S.Len) * 1.4f);
                _mwCount[5]++;
                return true;
            }
            // Off a motorway, a dead end makes the car turn back when that move is allowed;
            // otherwise entry fails.
            if (next < 0)
            {
                int rev = Nb(tile, Opp(din));
                if (rev >= 0 && Class(rev) != 0 && CanMove(tile, rev)) { dout = Opp(din); next = rev; }
                else return false;
            }
            c.Out = (byte)dout;
            c.Next = next;
            c.Chunk = ChunkOf(tile);
            if (onMw)
            {
                bool toRamp = _m.Kind[next] == TileKind.OnRamp;
                if (!MwMakeSeg(tile, din, dout, c.Lane, fromRamp, toRamp, out c.S)) return false;
                MwCount(net, din, dout, fromRamp, toRamp);
            }
            else
            {
                int prev = Nb(tile, Opp(din));
                int prevCls = prev >= 0 && Class(prev) != 0 ? Class(prev) : cls;
                int nextCls = Class(next);
                // The lane offset at each end follows the lane count of the edge shared with the
                // previous and the next tile, so offsets match across tile borders.
                MakeSeg(tile, din, dout, LaneOffset(EdgeLanes(cls, prevCls), c.Lane), LaneOffset(EdgeLanes(cls, nextCls), c.Lane), out c.S);
            }
            int occ = tile * 4 + din;
            // Occupancy saturates at 255 because it is a byte.
            _occ[occ] = (byte)Mathf.Min(255, _occ[occ] + 1);
            _chunkCars[c.Chunk]++;
            int slot = tile * 16 + din * 4 + c.Lane;
            int ahead = _lead[slot];
            // The lane's previous last entrant becomes this car's leader if it is still driving
            // and passes LeaderOk; this car then becomes the lane's last entrant.
            c.Leader = ahead >= 0 && ahead != id && _cars[ahead].State != 0 && LeaderOk(ref c, ahead) ? ahead : -1;
            _lead[slot] = id;
            // Entering a junction counts the car on its axis and uses up any claim held for that
            // axis.
            if (IsJunction(tile))
            {
                c.Junc = true;
                int jc = tile * 2 + (din & 1);
                if (_jc[jc] < 255) _jc[jc]++;
                if (_claim.TryGetValue(tile, out var claim) && claim.Key == (din & 1)) _claim.Remove(tile);
            }
            return true;
        }

        /// <summary>
        /// A leader in the same cell and lane must be further along; otherwise it must sit in this
        /// car's next tile, having entered it in this car's exit direction.
        /// </summary>
        bool LeaderOk(ref Car me, int l)
        {
            ref Car lead = ref _cars[l];
            if (lead.State == 0) return false;
            if (lead.Tile == me.Tile && lead.In == me.In && lead.Lane == me.Lane) return lead.T > me.T;
            return lead.Tile == me.Next && lead.In == me.Out;
        }

        void StepCar(int id, float dt)
        {
            ref Car c = ref _cars[id];
            if (c.State == 2)
            {
                // Fading cars lose Fade at FadeK per second, or at 2.5 per second (0.4 s in all)
                // when FadeK is unset, and are released at zero.
                c.Fade -= dt * (c.FadeK > 0f ? c.FadeK : 2.5f);
                if (c.Fade <= 0f) { _faded++; Release(id); return; }
            }
            // Cars in chunks that went dead, or on tiles that are no longer roads, vanish at once.
            if (!_live[c.Chunk]) { Release(id); return; }
            int cls = Class(c.Tile);
            if (cls == 0) { Release(id); return; }
            // Wanted speed is free speed times the lane's congestion factor times the car's own
            // preference; quarter turns cut it to 0.62 and U-turns to 0.45.
            float want = _freeTiles[cls] * _slow[c.Tile * 4 + c.In] * c.Pref;
            if (c.In != c.Out) want *= ((c.In ^ c.Out) & 1) == 1 ? 0.62f : 0.45f;
            float len = c.S.Len;
            if (c.Leader >= 0)
            {
                if (!LeaderOk(ref c, c.Leader)) c.Leader = -1;
                else
                {
                    ref Car lead = ref _cars[c.Leader];
                    // Gap in world units: within a tile it is the T difference times this
                    // segment's length; across tiles it is what remains of this segment plus the
                    // leader's progress into its own.
                    float gap = lead.Tile == c.Tile ? (lead.T - c.T) * len : (1f - c.T) * len + lead.T * lead.S.Len;
                    if (gap < MinGap) want = 0f;
                    else want = Mathf.Min(want, lead.Cur + (gap - MinGap) * 2.2f);
                }
            }
            float stopAt = 1f - 0.17f / len;
            bool held = false;
            if (c.T < stopAt && c.Next >= 0 && JunctionBlocked(ref c))
            {
                held = true;
                float room = (stopAt - c.T) * len;
                // sqrt(2 * 9 * room) is the speed from which braking at Decel just stops at the
                // line, here reduced by 15%.
                want = Mathf.Min(want, Mathf.Sqrt(18f * Mathf.Max(0f, room)) * 0.85f);
                if (room < 0.004f) want = 0f;
                c.Wait += dt;
                // waited long enough: claim the junction for this axis
                if (c.Wait > 2.5f && (!_claim.TryGetValue(c.Next, out var claim) || _clock - claim.Value > 6f))
                    _claim[c.Next] = new KeyValuePair<int, float>(c.In & 1, _clock);
            }
            // Wait only resets once the car moves freely, so slow creeping still accumulates
            // toward the claim and the stuck limit.
            if (!held && c.Cur > 0.2f) c.Wait = 0f;
            float was = c.Cur;
            if (want > c.Cur) c.Cur = Mathf.Min(want, c.Cur + Accel * dt);
            else c.Cur = Mathf.Max(want, c.Cur - Decel * dt);
            // The brake lamp shows while slowing by more than 0.01 in a step or below 0.15 tiles
            // per second.
            c.Brake = c.Cur < was - 0.01f || c.Cur < 0.15f ? 1f : 0f;
            if (c.Cur < 0.05f)
            {
                c.Wait += dt;
                // A driving car stopped for 14 s in total starts fading, which clears deadlocks.
                if (c.Wait > 14f && c.State == 1) { c.State = 2; c.Fade = 1f; }
            }
            c.T += c.Cur * dt / len;
            // Loops because a fast car on a short segment may cross more than one tile in a step;
            // the overshoot carries into the next segment as a fraction.
            while (c.T >= 1f)
            {
                int next = c.Next;
                float over = c.T - 1f;
                int dout = c.Out;
                if (next < 0 || Class(next) == 0 || !_live[ChunkOf(next)]) { Release(id); return; }
                // Turned records a turn made inside one motorway junction block, which EnterCell
                // then uses to allow only straight moves.
                bool turned = c.In != c.Out && Mw(c.Tile) && SameBlock(c.Tile, next) && MwJunctionPiece(c.Tile);
                LeaveCell(ref c, id);
                c.Tile = next;
                c.In = (byte)dout;
                c.T = over;
                c.Turned = turned;
                c.FadeK = 0f;
                // The cell was already left, so a failed entry releases without touching counters.
                if (!_refreshed[ChunkOf(next)] || !EnterCell(id)) { c.State = 1; Release2(id); return; }
                // On entering a new cell a driving car fades if the lane has no target or the cell
                // or chunk is overfull; e.g. an expected 2 fades it once occupancy exceeds 2 * 1.6
                // + 3 = 6.2.
                if (c.State == 1)
                {
                    int i = c.Tile * 4 + c.In;
                    float expect = _rho[i] * _scale;
                    if (_rho[i] <= 0f || _occ[i] > expect * 1.6f + 3f || _chunkCars[c.Chunk] > _target[c.Chunk] * _scale * 1.5f + 3f)
                    {
                        c.State = 2;
                        c.Fade = 1f;
                    }
                }
                len = c.S.Len;
            }
        }

        // Yields to a fresh claim from the other axis, then to cross traffic of equal or higher priority.
        bool JunctionBlocked(ref Car c)
        {
            int next = c.Next;
            if (!IsJunctionFast(next)) return false;
            // Axis 0 is north-south and 1 east-west, taken from the approach direction.
            int axis = c.In & 1, cross = 1 - axis;
            if (_claim.TryGetValue(next, out var claim) && _clock - claim.Value < 6f && claim.Key != axis) return true;
            if (_jc[next * 2 + cross] == 0) return false;
            // Priority is the car's current tile against the best tile on the cross axis around
            // the junction; ties yield, so equal roads wait for cross traffic, and a class 2
            // approach yields to a class 3 cross road.
            int mine = Pri(c.Tile), theirs = 0;
            for (int d = 0; d < 4; d++)
            {
                if ((d & 1) == axis) continue;
                int nb = Nb(next, d);
                if (nb >= 0) theirs = Mathf.Max(theirs, Pri(nb));
            }
            return mine <= theirs;
        }

        bool IsJunctionFast(int tile) => IsJunction(tile);

        /// <summary>
        /// Set only around Spawn's call to EnterCell, so a motorway dead end fails the spawn
        /// instead of making a fading car.
        /// </summary>
        bool _spawning;

        /// <summary>
        /// Fails at the car cap, on non-road tiles and on junction tiles, and releases the slot
        /// when no way out exists.
        /// </summary>
        bool Spawn(int tile, int dir, float t)
        {
            if (_count >= _maxCars) return false;
            int cls = Class(tile);
            if (cls == 0 || IsJunction(tile)) return false;
            int id = NewCar();
            if (id < 0) return false;
            ref Car c = ref _cars[id];
            c.Tile = tile;
            c.In = (byte)dir;
            // Random lane; motorway tiles then move it to one the net allows for this approach.
            c.Lane = (byte)Mathf.Min(_lanes[cls] - 1, (int)(Rnd() * _lanes[cls]));
            if (Mw(tile)) c.Lane = MwPickLane(tile, dir, c.Lane);
            c.Shape = (byte)Pick(ShapeWeight);
            // Shape 3 is painted index 0 (white) 55% of the time before the usual paint odds
            // apply.
            c.Paint = (byte)(c.Shape == 3 && Rnd() < 0.55f ? 0 : Pick(PaintWeight));
            c.Pref = 0.92f + Rnd() * 0.16f;
            c.Fade = 1f;
            // Starts at its cruising speed so it does not brake the lane behind while
            // accelerating.
            c.Cur = _freeTiles[cls] * _slow[tile * 4 + dir] * c.Pref;
            _spawning = true;
            bool ok = EnterCell(id);
            _spawning = false;
            if (!ok) { Release2(id); return false; }
            // T is written only after EnterCell, so any leader check inside it saw this car at the
            // start of the segment.
            c.T = t;
            _spawned++;
            return true;
        }

        // Fills a chunk that just came into view at its target density, spread along each tile.
        void SeedChunk(int chunk)
        {
            _seeded[chunk] = true;
            foreach (int tile in RoadsOf(chunk))
            {
                for (int d = 0; d < 4; d++)
                {
                    // E.g. want 2.3 gives two cars plus a third with 30% chance; for three cars
                    // the slots are [2/3,1), [1/3,2/3) and [0,1/3), spawned front first.
                    float want = _rho[tile * 4 + d] * _scale;
                    if (want <= 0f) continue;
                    int n = (int)want;
                    if (Rnd() < want - n) n++;
                    // Spawning from the front backward makes each later car in a lane find the one
                    // ahead as its leader; the first failure stops that direction.
                    for (int k = n - 1; k >= 0; k--)
                        if (!Spawn(tile, d, Mathf.Clamp01((k + Rnd()) / n))) break;
                }
            }
        }

        // Samples live lane directions and tops up those below their density.
        void SpawnSlice(int samples, float dt)
        {
            int live = _liveTiles.Count;
            if (live == 0) return;
            // Scales a sample's chance so that each lane direction spawns roughly missing cars
            // times free speed per second, the inflow of a lane that is short of cars.
            float per = dt * (live * 4f) / samples;
            for (int k = 0; k < samples && _count < _maxCars; k++)
            {
                int tile = _liveTiles[(int)(Rnd() * live) % live];
                int d = (int)(Rnd() * 4f) & 3;
                int i = tile * 4 + d;
                float want = _rho[i] * _scale;
                // Lanes in chunks whose densities have not been computed yet are skipped.
                if (want <= 0f || !_refreshed[ChunkOf(tile)]) continue;
                float missing = want - _occ[i];
                if (missing <= 0f) continue;
                int cls = Class(tile);
                int chunk = ChunkOf(tile);
                // Chunks already half a car or more over their scaled target get no more.
                if (_target[chunk] * _scale - _chunkCars[chunk] <= -0.5f) continue;
                float p = missing * _freeTiles[cls] * _slow[i] * per;
                if (Rnd() > p) continue;
                int lanes = _lanes[cls];
                int head = tile * 16 + d * 4;
                bool clear = true;
                // A new car enters at T 0.02 only if no lane of that cell holds its last entrant
                // in the first 0.55 of the tile.
                for (int l = 0; l < lanes; l++)
                {
                    int last = _lead[head + l];
                    if (last >= 0 && _cars[last].State != 0 && _cars[last].Tile == tile && _cars[last].In == d && _cars[last].T < 0.55f) { clear = false; break; }
                }
                if (clear) Spawn(tile, d, 0.02f);
            }
        }

        /// <summary>
        /// Snapshot for diagnostics; Target is the unscaled sum over live chunks.
        /// </summary>
        public Stats Count()
        {
            int live = 0;
            for (int i = 0; i < _live.Length; i++) if (_live[i]) live++;
            return new Stats
            {
                Cars = _count, Target = (int)_targetTotal, LiveChunks = live, Buses = _busDrawn, TrainCars = _trainDrawn,
                DrawCalls = _drawCalls, Instances = _instances, Scale = _scale, AdvanceMs = _advanceMs, DrawMs = _drawMs,
                Spawned = _spawned, Faded = _faded,
            };
        }

        void Update()
        {
            Camera cam = Camera.main;
            if (cam == null || _g == null || _g.Sim == null) return;
            // Unscaled time capped at 0.1 s, and zero while paused; Draw with a null camera
            // restriction renders for every camera.
            float dt = _g.Paused ? 0f : Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            Advance(dt, cam);
            Draw(cam, null);
        }

        public void Advance(float dt, Camera cam)
        {
            if (!On || _m == null || cam == null) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The clock always moves a little so that live timeouts work while paused.
            _clock += Mathf.Max(dt, 0.0001f);
            if (dt > 0f) _animTime += dt;
            _hourNow = _g.Hour;
            int simHour = _t.CurrentHour;
            // Fraction of the current sim hour already elapsed, e.g. minute 510 at hour 8 gives
            // 0.5.
            float simFrac = (_t.MinuteOfDay - simHour * 60) / 60f;
            UpdateLive(cam);
            int refreshed = 0;
            // Up to 6 newly live chunks are computed first; then the round-robin cursor refreshes
            // live chunks until 8 in all, so every live chunk is recomputed now and then as the
            // hour moves on.
            for (int i = 0; i < _live.Length && refreshed < 6; i++)
            {
                if (_live[i] && !_refreshed[i]) { RefreshChunk(i, _hourNow, simHour, simFrac); refreshed++; }
            }
            for (int k = 0; k < _live.Length && refreshed < 8; k++)
            {
                _refreshCursor = (_refreshCursor + 1) % _live.Length;
                if (_live[_refreshCursor]) { RefreshChunk(_refreshCursor, _hourNow, simHour, simFrac); refreshed++; }
            }
            int seeded = 0;
            // At most three chunks are seeded per frame, and only after their densities exist.
            for (int i = 0; i < _live.Length && seeded < 3; i++)
            {
                if (_live[i] && _refreshed[i] && !_seeded[i]) { SeedChunk(i); seeded++; }
            }
            // At least 0.016 s of spawning per frame, so lanes still fill while paused.
            SpawnSlice(2400, Mathf.Max(dt, 0.016f));
            if (dt > 0f)
            {
                for (int i = 0; i < _high; i++) if (_cars[i].State != 0) StepCar(i, dt);
            }
            sw.Stop();
            _advanceMs = Mathf.Lerp(_advanceMs, (float)sw.Elapsed.TotalMilliseconds, 0.1f);
        }

        /// <summary>
        /// Runs Advance in fixed 0.1 s steps, e.g. 2 seconds gives 20 calls.
        /// </summary>
        public void Warm(Camera cam, float seconds)
        {
            for (float t = 0f; t < seconds; t += 0.1f) Advance(0.1f, cam);
        }

        // ------------------------------------------------------------------- drawing

        bool Seen(float x, float y, float z, float r)
        {
            // Sphere test: the point is hidden only when it lies more than r behind any frustum
            // plane.
            for (int k = 0; k < 6; k++)
                if (_drawPlanes[k].GetDistanceToPoint(new Vector3(x, y, z)) < -r) return false;
            return true;
        }

        void Emit(int shape, in Matrix4x4 m, Vector4 paint)
        {
            // Batches persist across frames and are reset by setting N to 0; a batch at 1023
            // instances moves the fill index on, and the next Emit adds a new batch if there is
            // none.
            List<Batch> list = _batches[shape] ?? (_batches[shape] = new List<Batch>());
            int at = _batchFill[shape];
            if (at == list.Count) list.Add(new Batch());
            Batch b = list[at];
            b.M[b.N] = m;
            b.P[b.N] = paint;
            b.N++;
            if (b.N == 1023) _batchFill[shape]++;
            _instances++;
        }

        public void Draw(Camera cam, Camera only)
        {
            if (!On || _mat == null || cam == null || _m == null) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Counters and batch fill restart each frame; the batch arrays themselves are kept.
            _drawCalls = 0;
            _instances = 0;
            _carsDrawn = 0;
            _mpbNext = 0;
            for (int k = 0; k < _batches.Length; k++)
            {
                if (_batches[k] == null) continue;
                foreach (Batch b in _batches[k]) b.N = 0;
            }
            System.Array.Clear(_batchFill, 0, _batchFill.Length);
            GeometryUtility.CalculateFrustumPlanes(cam, _drawPlanes);
            Vector3 cp = cam.transform.position;
            // Models are enlarged in proportion to distance once dist * minScale passes 1, keeping
            // their screen size; with a 60 degree field of view and 1080 pixels, minScale is
            // 0.0082, so that starts at about 122 units.
            float tanHalf = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float pixels = Mathf.Max(1, cam.pixelHeight);
            float minScale = 4f * tanHalf / (0.26f * pixels);
            float fadeSpan = Mathf.Max(1f, _fadeTo - _fadeFrom);
            for (int i = 0; i < _high; i++)
            {
                ref Car c = ref _cars[i];
                if (c.State == 0) continue;
                SegAt(in c.S, Mathf.Clamp01(c.T), out float x, out float z, out float tx, out float tz, out float y, out float slope);
                float dx = x - cp.x, dy = y - cp.y, dz = z - cp.z;
                float dist = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
                // Culled beyond _fadeTo or when a 1.5-unit sphere is outside the frustum.
                if (dist > _fadeTo || !Seen(x, y, z, 1.5f)) continue;
                float scale = FadeScale(dist, minScale, fadeSpan);
                if (c.State == 2) scale *= Mathf.SmoothStep(0f, 1f, c.Fade);
                if (scale <= 0.01f) continue;
                // Vertical part is slope times horizontal length, so the model pitches with the
                // road grade; a zero tangent falls back to forward.
                var fwd = new Vector3(tx, slope * Mathf.Sqrt(tx * tx + tz * tz), tz);
                Quaternion rot = Quaternion.LookRotation(fwd.sqrMagnitude > 1e-8f ? fwd : Vector3.forward, Vector3.up);
                Matrix4x4 m = Matrix4x4.TRS(new Vector3(x, y, z), rot, new Vector3(scale, scale, scale));
                Vector4 paint = s_paint[c.Paint];
                // The shader reads brake lamps from the paint's w slot.
                paint.w = c.Brake;
                Emit(dist > LodFar ? c.Shape + 7 : c.Shape, in m, paint);
                _carsDrawn++;
            }
            DrawTransit(cam, cp, minScale);
            for (int k = 0; k < _batches.Length; k++)
            {
                if (_batches[k] == null) continue;
                Mesh mesh = CityVehicleMeshes.Get(k);
                foreach (Batch b in _batches[k])
                {
                    if (b.N == 0) continue;
                    // Property blocks are taken in order from the pool, one per batch.
                    MaterialPropertyBlock mpb = _mpbNext < _mpbs.Count ? _mpbs[_mpbNext] : null;
                    if (mpb == null) { mpb = new MaterialPropertyBlock(); _mpbs.Add(mpb); }
                    _mpbNext++;
                    mpb.SetVectorArray(PaintId, b.P);
                    var rp = new RenderParams(_mat)
                    {
                        worldBounds = new Bounds(new Vector3(_g.X0 + _g.PlotSize * 0.5f, 20f, _g.Z1 - _g.PlotSize * 0.5f), new Vector3(_g.PlotSize + 100f, 200f, _g.PlotSize + 100f)),
                        matProps = mpb,
                        shadowCastingMode = ShadowCastingMode.Off,
                        receiveShadows = true,
                        lightProbeUsage = LightProbeUsage.Off,
                        reflectionProbeUsage = ReflectionProbeUsage.Off,
                        motionVectorMode = MotionVectorGenerationMode.Camera,
                    };
                    // When only is set, the batch renders for that camera alone.
                    if (only != null) rp.camera = only;
                    Graphics.RenderMeshInstanced(rp, mesh, 0, b.M, b.N);
                    _drawCalls++;
                }
            }
            sw.Stop();
            _drawMs = Mathf.Lerp(_drawMs, (float)sw.Elapsed.TotalMilliseconds, 0.1f);
        }

        void EmitVehicle(int shape, float x, float y, float z, Vector3 fwd, float slope, float scale, float brake)
        {
            // Buses and trains use a 6-unit culling radius and white paint, with w carrying the
            // brake value.
            if (!Seen(x, y, z, 6f)) return;
            var dir = new Vector3(fwd.x, slope * Mathf.Sqrt(fwd.x * fwd.x + fwd.z * fwd.z), fwd.z);
            Quaternion rot = Quaternion.LookRotation(dir.sqrMagnitude > 1e-8f ? dir : Vector3.forward, Vector3.up);
            Matrix4x4 m = Matrix4x4.TRS(new Vector3(x, y, z), rot, new Vector3(scale, scale, scale));
            Emit(shape, in m, new Vector4(1f, 1f, 1f, brake));
        }

        float FadeScale(float dist, float minScale, float fadeSpan)
        {
            // The distance enlargement times a smoothstep fade from _fadeFrom to _fadeTo; e.g. at
            // 320 with 300 to 340 the fade is 0.5.
            return Mathf.Max(1f, dist * minScale) * (dist > _fadeFrom ? 1f - Mathf.SmoothStep(0f, 1f, (dist - _fadeFrom) / fadeSpan) : 1f);
        }

        // =================================================================== motorways

        void MwCount(MotorwayNet net, int din, int dout, bool inRamp, bool outRamp)
        {
            // Counts each move under its first matching category: slip road join, slip road exit,
            // bend, straight, junction turn, else slot 6.
            if (inRamp) { _mwCount[3]++; return; }
            if (outRamp) { _mwCount[4]++; return; }
            if (net.Bend) { _mwCount[2]++; return; }
            if (din == dout) { _mwCount[0]++; return; }
            if (net.Junction) { _mwCount[1]++; return; }
            _mwCount[6]++;
        }

        public string MotorwayCounters()
        {
            int onMw = 0;
            for (int i = 0; i < _high; i++) if (_cars[i].State != 0 && Mw(_cars[i].Tile)) onMw++;
            // Text for diagnostics.
            return "MWCARS: " + onMw + " cars on motorway tiles now; moves: " + _mwCount[0] + " straight, " + _mwCount[2] + " along bend arcs, " + _mwCount[1] + " turns in junction pieces, " + _mwCount[3] + " joins from a slip road, " + _mwCount[4] + " leaves to a slip road, " + _mwCount[5] + " closed end fades, " + _mwCount[6] + " changes of column on a straight piece or closed end (must be 0)";
        }

        void MwAlloc(int tiles)
        {
            _mwPaths.Clear();
            // One stamp per 2x2 motorway block, _size / 2 per side; the stamp counter restarts
            // with the arrays.
            _mwJunc = new byte[tiles];
            _hwRate = new float[tiles * 4];
            _hwStamp = new int[_size / 2 * (_size / 2)];
            _hwStampNow = 0;
        }

        void MwReset()
        {
            // Clears paths and the junction cache; _hwRate is overwritten on the next chunk
            // refresh.
            _mwPaths.Clear();
            if (_mwJunc != null) System.Array.Clear(_mwJunc, 0, _mwJunc.Length);
        }

        /// <summary>
        /// A Highway tile that the motorway renderer draws; other tiles use the Bezier street
        /// logic.
        /// </summary>
        bool Mw(int tile) => _r != null && _r.Motorways != null && _m.Kind[tile] == TileKind.Highway && _r.Motorways.Handles(tile);

        // cached per tile: 0 unknown, 1 no, 2 yes
        bool MwJunction(int tile)
        {
            byte known = _mwJunc[tile];
            if (known != 0) return known == 2;
            bool junction = _r.Motorways.JunctionTile(tile);
            _mwJunc[tile] = (byte)(junction ? 2 : 1);
            return junction;
        }

        /// <summary>
        /// Junction flag of the motorway piece holding the tile.
        /// </summary>
        bool MwJunctionPiece(int tile) => _r.Motorways.NetOf(tile, out int _).Junction;

        bool MwCanEnterFromRamp(int tile, int din) => _r.Motorways.NetOf(tile, out int cell).CanEnterFromRamp(cell, din);

        /// <summary>
        /// Same 2x2 block: both x &gt;&gt; 1 and z &gt;&gt; 1 match, e.g. columns 4 and 5 share a
        /// block.
        /// </summary>
        bool SameBlock(int a, int b) => (a % _size >> 1) == (b % _size >> 1) && (a / _size >> 1) == (b / _size >> 1);

        // motorway carriageways outrank every road; other tiles of the motorway net rank lowest
        int Pri(int tile)
        {
            // Gives 9 for carriageways and 0 for other tiles of the motorway net; plain roads rank
            // by class 1 to 4.
            if (_r != null && _r.Motorways != null && _r.Motorways.Handles(tile))
                return _m.Kind[tile] != TileKind.Highway ? 0 : 9;
            return Class(tile);
        }

        byte MwPickLane(int tile, int din, byte lane)
        {
            // The mask has one bit per allowed lane; the lane is kept if its bit is set or the
            // mask is empty, otherwise the lowest allowed lane of 0 to 2 is used.
            MotorwayNet net = _r.Motorways.NetOf(tile, out int cell);
            int back = Nb(tile, Opp(din));
            bool fromRamp = back >= 0 && _m.Kind[back] == TileKind.OnRamp;
            int mask = net.LanesAt(cell, din, fromRamp);
            if (mask == 0 || (mask & 1 << lane) != 0) return lane;
            for (int l = 0; l < 3; l++) if ((mask & 1 << l) != 0) return (byte)l;
            return lane;
        }

        bool MwMakeSeg(int tile, int din, int dout, int lane, bool inRamp, bool outRamp, out Seg s)
        {
            s = default;
            // Packs tile, entry direction, exit direction and lane, then two ramp flag bits; e.g.
            // tile 10, din 1, dout 1, lane 2 gives ((41 * 4 + 1) * 3 + 2) << 2 = 1988 before the
            // flags.
            long key = ((((long)tile * 4 + din) * 4 + dout) * 3 + lane) << 2 | (inRamp ? 1L : 0) | (outRamp ? 2L : 0);
            if (!_mwPaths.TryGetValue(key, out float[] p))
            {
                int cell;
                MotorwayNet net = _r.Motorways.NetOf(tile, out cell);
                var path = net.PathFor(cell, din, dout, lane, inRamp, outRamp);
                if (path == null) p = null;
                else
                {
                    int bx = tile % _size, bz = tile / _size;
                    // Path points are relative to the centre of the tile's 2x2 block; their y runs
                    // opposite to world z.
                    float ox = _g.X0 + (bx >> 1) * 2 + 1f, oz = _g.Z1 - (bz >> 1) * 2 - 1f;
                    float lift = RoadLift(tile);
                    // [x,z,y,cumulative length] per point
                    p = new float[path.Length * 4];
                    float acc = 0f;
                    for (int i = 0; i < path.Length; i++)
                    {
                        float wx = ox + path[i].x, wz = oz - path[i].y;
                        if (i > 0) { float ddx = wx - p[(i - 1) * 4], ddz = wz - p[(i - 1) * 4 + 1]; acc += Mathf.Sqrt(ddx * ddx + ddz * ddz); }
                        p[i * 4] = wx; p[i * 4 + 1] = wz; p[i * 4 + 2] = Ground(wx, wz) + lift; p[i * 4 + 3] = acc;
                    }
                }
                // Missing paths are cached as null, so the net is asked only once per key until
                // MwReset.
                _mwPaths[key] = p;                            // null cached too
            }
            if (p == null) return false;
            // End points are copied into X0/Z0 and X3/Z3 so gap, slope and transit code can treat
            // the segment like a Bezier.
            int l = (p.Length / 4 - 1) * 4;
            s = new Seg { P = p, X0 = p[0], Z0 = p[1], Y0 = p[2], X3 = p[l], Z3 = p[l + 1], Y3 = p[l + 2], Len = Mathf.Max(0.08f, p[l + 3]) };
            return true;
        }

        // [x,z,y,cumulativeLength] quads. Returns the tangent and, separately, the road's slope.
        static void PolyAt(float[] p, float t, out float x, out float z, out float tx, out float tz, out float y, out float slope)
        {
            // Finds the span containing the arc length t * total by a linear scan and interpolates
            // position and height within it.
            int pts = p.Length / 4;
            float total = p[(pts - 1) * 4 + 3];
            float s = Mathf.Clamp01(t) * total;
            int i = 0;
            while (i < pts - 2 && p[(i + 1) * 4 + 3] < s) i++;
            float s0 = p[i * 4 + 3], s1 = p[(i + 1) * 4 + 3];
            float f = s1 > s0 + 1e-6f ? Mathf.Clamp01((s - s0) / (s1 - s0)) : 0f;
            x = Mathf.Lerp(p[i * 4], p[(i + 1) * 4], f); z = Mathf.Lerp(p[i * 4 + 1], p[(i + 1) * 4 + 1], f);
            y = Mathf.Lerp(p[i * 4 + 2], p[(i + 1) * 4 + 2], f);
            float a = p[(i + 1) * 4] - p[i * 4], b = p[(i + 1) * 4 + 1] - p[i * 4 + 1];
            float m = Mathf.Sqrt(a * a + b * b);
            // A zero-length span gets a north heading so the normalisation below cannot divide by
            // zero.
            if (m < 1e-6f) { a = 0f; b = 1f; m = 1f; }
            slope = (p[(i + 1) * 4 + 2] - p[i * 4 + 2]) / Mathf.Max(m, 1e-6f);
            a /= m; b /= m;
            // smooth the heading across three points so vertex tangents match on both sides
            float ax = a, bz = b, cx = a, cz = b;
            // The heading blends from the mean of the previous and current span directions at f =
            // 0 to the mean of the current and next at f = 1, so the heading is continuous at
            // every vertex.
            if (i > 0) { float qx = p[i * 4] - p[(i - 1) * 4], qz = p[i * 4 + 1] - p[(i - 1) * 4 + 1]; float q = Mathf.Sqrt(qx * qx + qz * qz); if (q > 1e-6f) { ax = a + qx / q; bz = b + qz / q; } }
            if (i + 2 < pts) { float qx = p[(i + 2) * 4] - p[(i + 1) * 4], qz = p[(i + 2) * 4 + 1] - p[(i + 1) * 4 + 1]; float q = Mathf.Sqrt(qx * qx + qz * qz); if (q > 1e-6f) { cx = a + qx / q; cz = b + qz / q; } }
            tx = ax + (cx - ax) * f; tz = bz + (cz - bz) * f;
            if (tx * tx + tz * tz < 1e-8f) { tx = a; tz = b; }
        }

        // =================================================================== within-net

        int _hwStampNow;

        // Per-cell rates for each 2x2 motorway block, from the flows at its ends; each block
        // is handled once per pass.
        void MwBlockRates(int[] roads, float hour, int simHour, float simFrac)
        {
            // A fresh stamp per call lets a block shared by many road tiles be computed once per
            // call.
            _hwStampNow++;
            int half = _size / 2;
            for (int k = 0; k < roads.Length; k++)
            {
                int tile = roads[k];
                if (_m.Kind[tile] != TileKind.Highway || !Mw(tile)) continue;
                int bx = tile % _size, bz = tile / _size;
                // Block index among the (_size / 2)^2 blocks; px and pz are its north-west tile.
                int blk = (bz >> 1) * half + (bx >> 1);
                if (_hwStamp[blk] == _hwStampNow) continue;
                _hwStamp[blk] = _hwStampNow;
                int px = (bx >> 1) * 2, pz = (bz >> 1) * 2;
                MotorwayNet net = _r.Motorways.NetOfBlock(bx >> 1, bz >> 1);
                for (int e = 0; e < 12; e++) _fin[e] = 0f;
                // Each end's inflow sums, over the block tiles that face it, the flow heading
                // opposite to that end.
                for (int d = 0; d < 4; d++)
                {
                    if (!net.Has(d)) continue;
                    if (TestRate > 0f) _fin[d] = TestRate * 3f;            // synthetic: every end equals TestRate
                    else if (_t.Active)
                    {
                        for (int c = 0; c < 4; c++)
                        {
                            if (!MotorwayNet.FaceTile(c, d)) continue;
                            int anyTile = (pz + (c >> 1)) * _size + px + (c & 1);
                            if (_m.Kind[anyTile] == TileKind.Highway) _fin[d] += Rate(anyTile, Opp(d), hour, simHour, simFrac);
                        }
                    }
                }
                for (int m = 0; m < 4; m++)
                {
                    for (int w = 0; w < 2; w++)
                    {
                        // Contact bits are numbered m * 2 + w; the contact tile's coordinates,
                        // clamped to 0 and 1, pick the block cell whose flow feeds slot 4 + m * 2
                        // + w.
                        if ((net.Contacts & 1 << m * 2 + w) == 0) continue;
                        MotorwayShape.ContactTile(m, w, out int bsU, out int bt);
                        int c = Mathf.Clamp(bt, 0, 1) * 2 + Mathf.Clamp(bsU, 0, 1), anyTile = (pz + (c >> 1)) * _size + px + (c & 1);
                        if (_m.Kind[anyTile] == TileKind.Highway) _fin[4 + m * 2 + w] = TestRate > 0f ? TestRate * 3f : _t.Active ? Rate(anyTile, Opp(m), hour, simHour, simFrac) : 0f;
                    }
                }
                // The net spreads the twelve inputs over four cells times four directions; the
                // cells are numbered with c & 1 as x and c >> 1 as z.
                net.CellRates(_fin, _cell16);
                for (int c = 0; c < 4; c++)
                {
                    int anyTile = (pz + (c >> 1)) * _size + px + (c & 1);
                    for (int e = 0; e < 4; e++) _hwRate[anyTile * 4 + e] = _cell16[c * 4 + e];
                }
            }
        }

        // =================================================================== transit

        // The sim's own direction encoding: 0 N, 1 E, 2 S, 3 W.
        int DirOf(int from, int to)
        {
            // Only single steps east, west, south or north map to a direction; anything else gives
            // -1.
            int d = to - from;
            if (d == 1) return 1;
            if (d == -1) return 3;
            if (d == _size) return 2;
            if (d == -_size) return 0;
            return -1;
        }

        bool InService()
        {
            // E.g. from 5 to 24 means 5:00 up to midnight, with the end hour excluded.
            float h = _g.Hour;
            return h >= _serviceFrom && h < _serviceTo;
        }

        void DrawTransit(Camera cam, Vector3 cp, float minScale)
        {
            _busDrawn = 0;
            _trainDrawn = 0;
            // Nothing is drawn while transit is disabled or outside service hours, and the counts
            // stay zero.
            if (_tr == null || !_tr.Enabled || !InService()) return;
            float fadeSpan = Mathf.Max(1f, _fadeTo - _fadeFrom);
            for (int i = 0; i < _tr.Routes.Count; i++)
            {
                TransitRoute route = _tr.Routes[i];
                if (route.Kind == ServiceKind.Bus) DrawBuses(route, cp, minScale, fadeSpan);
                else if (route.Kind == ServiceKind.Rail) DrawTrains(route, cp, minScale, fadeSpan);
            }
        }

        BusRoute BusOf(TransitRoute r)
        {
            // A failed build is cached as a route with null Segs, so it is not retried until the
            // transit version changes.
            if (_busCache.TryGetValue(r.Id, out BusRoute bus) && bus.Version == _tr.Version) return bus;
            bus = BuildBus(r);
            if (bus != null) bus.Version = _tr.Version;
            else bus = new BusRoute { Version = _tr.Version, Segs = null };
            _busCache[r.Id] = bus;
            return bus;
        }

        // One segment per route tile in the rightmost lane; stops pull into the kerb and dwell.
        BusRoute BuildBus(TransitRoute r)
        {
            var tiles = new List<int>();
            int[] slot = new int[r.Path.Length];
            // Consecutive repeats collapse into one tile, and slot maps every path index to its
            // collapsed tile.
            for (int i = 0; i < r.Path.Length; i++)
            {
                int tile = r.Path[i];
                if (tiles.Count == 0 || tiles[tiles.Count - 1] != tile) tiles.Add(tile);
                slot[i] = tiles.Count - 1;
            }
            // A path that ends where it began drops the repeat, and indices that pointed at it map
            // to tile 0.
            if (tiles.Count > 1 && tiles[0] == tiles[tiles.Count - 1])
            {
                tiles.RemoveAt(tiles.Count - 1);
                for (int i = 0; i < slot.Length; i++) if (slot[i] >= tiles.Count) slot[i] = 0;
            }
            int n = tiles.Count;
            if (n < 2) return null;
            int[] dir = new int[n];
            // The route is treated as a loop: every tile, including the last-to-first wrap, must
            // step to an orthogonal neighbour on a road, or the build returns null.
            for (int i = 0; i < n; i++)
            {
                int d = DirOf(tiles[i], tiles[(i + 1) % n]);
                if (d < 0 || Class(tiles[i]) == 0) return null;
                dir[i] = d;
            }
            var bus = new BusRoute { Segs = new Seg[n], TStart = new float[n + 1], Shift = new float[n], IsStop = new bool[n], Tile = tiles.ToArray(), Buses = r.Buses };
            // E.g. 25 km/h * 5 / 3.6 / 16 = 2.17 tiles per second.
            bus.Speed = _busKmh * _speedMul / 3.6f / TileM;
            for (int k = 0; k < r.StopPathIndex.Length; k++)
            {
                int pi = r.StopPathIndex[k];
                if (pi < 0 || pi >= slot.Length) continue;
                int s = slot[pi];
                TransitStop stop = k < r.StopIds.Count ? _tr.StopById(r.StopIds[k]) : null;
                // A stop counts only for a bus stop facing the direction of travel on a straight
                // run, where the previous tile enters in the same direction.
                if (stop != null && stop.Kind == StopKind.BusStop && stop.Dir == dir[s] && dir[(s + n - 1) % n] == dir[s]) bus.IsStop[s] = true;
            }
            float acc = 0f;
            for (int i = 0; i < n; i++)
            {
                int tile = tiles[i];
                int din = dir[(i + n - 1) % n], dout = dir[i];
                int cls = Class(tile);
                int prev = tiles[(i + n - 1) % n], next = tiles[(i + 1) % n];
                float oIn = LaneOffset(EdgeLanes(cls, Class(prev)), 0);
                float oOut = LaneOffset(EdgeLanes(cls, Class(next)), 0);
                MakeSeg(tile, din, dout, oIn, oOut, out bus.Segs[i]);
                if (bus.IsStop[i])
                {
                    // Sideways pull toward the kerb at stops; e.g. on class 1: kerb 0.23, margin
                    // 0.1, lane offset 0.115 gives 0.23 + 0.1 - 0.08 - 0.115 = 0.135.
                    float kerb = cls == 2 ? 0.34f : 0.23f;
                    float margin = Mathf.Min(0.1f, (0.5f - kerb) * 0.5f);
                    bus.Shift[i] = Mathf.Max(0f, kerb + margin - 0.08f - LaneOffset(EdgeLanes(cls, cls), 0));
                }
                bus.TStart[i] = acc;
                // TStart holds cumulative times, where each tile costs its drive time plus the
                // dwell at stops; the final entry is the full cycle.
                acc += bus.Segs[i].Len / bus.Speed + (bus.IsStop[i] ? _busDwell : 0f);
            }
            bus.TStart[n] = acc;
            bus.Cycle = acc;
            return bus;
        }

        void DrawBuses(TransitRoute r, Vector3 cp, float minScale, float fadeSpan)
        {
            if (r.Buses <= 0) return;
            BusRoute route = BusOf(r);
            if (route.Segs == null || route.Cycle <= 0.1f) return;
            int segs = route.Segs.Length;
            // At most 12 buses per route, spread evenly over the cycle with a phase offset per
            // route id.
            int buses = Mathf.Min(r.Buses, 12);
            for (int k = 0; k < buses; k++)
            {
                float time = Mathf.Repeat(_animTime + k * route.Cycle / buses + r.Id * 3.7f, route.Cycle);
                // Binary search for the last segment whose start time is at or before now.
                int lo = 0, hi = segs - 1;
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) >> 1;
                    if (route.TStart[mid] <= time) lo = mid; else hi = mid - 1;
                }
                int seg = lo;
                float into = time - route.TStart[seg];
                float drive = route.Segs[seg].Len / route.Speed;
                bool dwelling = false;
                float t;
                // Stop tiles drive to the middle, dwell, then drive on; e.g. drive 0.5 s and dwell
                // 4 s: 0.1 s in gives t 0.2, 1 s in holds at 0.5, 4.4 s in gives t 0.8.
                if (route.IsStop[seg])
                {
                    float halfway = drive * 0.5f;
                    if (into < halfway) t = into / drive;
                    else if (into < halfway + _busDwell) { t = 0.5f; dwelling = true; }
                    else t = (into - _busDwell) / drive;
                }
                else t = into / drive;
                t = Mathf.Clamp01(t);
                SegAt(in route.Segs[seg], t, out float x, out float z, out float tx, out float tz, out float y);
                if (route.IsStop[seg])
                {
                    // The kerb shift eases in over the first 0.3 of t and out over the last 0.3,
                    // along the same left perpendicular as the lane offsets.
                    float shift = route.Shift[seg] * Mathf.SmoothStep(0f, 1f, t / 0.3f) * (1f - Mathf.SmoothStep(0f, 1f, (t - 0.7f) / 0.3f));
                    float len = Mathf.Sqrt(tx * tx + tz * tz);
                    if (len > 1e-5f) { x += -tz / len * shift; z += tx / len * shift; }
                }
                float dx = x - cp.x, dy = y - cp.y, dz = z - cp.z;
                float dist = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
                if (dist > _fadeTo) continue;
                float scale = FadeScale(dist, minScale, fadeSpan);
                if (scale <= 0.01f) continue;
                // Brake lamps show while dwelling.
                EmitVehicle(5, x, y, z, new Vector3(tx, 0f, tz), (route.Segs[seg].Y3 - route.Segs[seg].Y0) / route.Segs[seg].Len, scale, dwelling ? 1f : 0f);
                _busDrawn++;
            }
        }

        /// <summary>
        /// Moves a tile by the map's anchor offsets, so every tile of a building resolves to the
        /// same anchor.
        /// </summary>
        int AnchorOf(int tile) => tile + _m.AnchorDy[tile] * _size + _m.AnchorDx[tile];

        /// <summary>
        /// True for a depot tile belonging to the station at the given anchor.
        /// </summary>
        bool IsFoot(int tile, int anchor) => _m.Kind[tile] == TileKind.RailDepot && AnchorOf(tile) == anchor;

        // Breadth-first search over rail tiles; returns the path to `to`, or null.
        List<int> Bfs(int from, int to)
        {
            int tiles = _size * _size;
            // Scratch arrays are reallocated only when the map size changes.
            if (_bfsPar == null || _bfsPar.Length != tiles)
            {
                _bfsPar = new int[tiles];
                _bfsSeen = new int[tiles];
                _bfsQ = new int[tiles];
                _bfsDist = new int[tiles];
                _bfsStamp = 0;
            }
            _bfsStamp++;
            int head = 0, tail = 0;
            _bfsQ[tail++] = from;
            _bfsSeen[from] = _bfsStamp;
            _bfsPar[from] = -1;
            _bfsDist[from] = 0;
            while (head < tail)
            {
                int tile = _bfsQ[head++];
                // With to = -1 no tile matches, so the search covers everything reachable and
                // leaves distances for the stations check in BuildLine.
                if (tile == to)
                {
                    var path = new List<int>();
                    for (int at = tile; at >= 0; at = _bfsPar[at]) path.Add(at);
                    path.Reverse();
                    return path;
                }
                for (int d = 0; d < 4; d++)
                {
                    int nb = Nb(tile, d);
                    // Beyond the start, only rail-like tiles that are not RailDepot are entered.
                    if (nb < 0 || _bfsSeen[nb] == _bfsStamp || !_m.IsRailLike(nb) || _m.Kind[nb] == TileKind.RailDepot) continue;
                    _bfsSeen[nb] = _bfsStamp;
                    _bfsPar[nb] = tile;
                    _bfsDist[nb] = _bfsDist[tile] + 1;
                    _bfsQ[tail++] = nb;
                }
            }
            return null;
        }

        TrainLine LineOf(TransitRoute r)
        {
            // Valid only while both the transit version and the rail stamp match; a failed build
            // is cached as an empty line with null Segs.
            if (_trainCache.TryGetValue(r.Id, out TrainLine line) && line.Version == _tr.Version && line.Stamp == _railStamp) return line;
            line = BuildLine(r) ?? new TrainLine();
            line.Version = _tr.Version;
            line.Stamp = _railStamp;
            _trainCache[r.Id] = line;
            return line;
        }

        // The track through the line's stations in order, and a timetable that runs out to the
        // far end and back, dwelling at every station.
        TrainLine BuildLine(TransitRoute r)
        {
            var stations = new List<int>();
            foreach (int stopId in r.StopIds)
            {
                TransitStop stop = _tr.StopById(stopId);
                // Only rail station stops standing on a depot tile count as stations, and at least
                // two are needed.
                if (stop != null && stop.Kind == StopKind.RailStation && _m.Kind[stop.Tile] == TileKind.RailDepot) stations.Add(stop.Tile);
            }
            if (stations.Count < 2) return null;
            // order the stations by track distance from the one farthest from the first
            Bfs(stations[0], -1);
            // Picks as one end the station farthest along the track from the first, then sorts all
            // stations by track distance from that end; unreachable ones sort last.
            int end = stations[0], far = -1;
            foreach (int s in stations)
            {
                if (_bfsSeen[s] == _bfsStamp && _bfsDist[s] > far) { far = _bfsDist[s]; end = s; }
            }
            Bfs(end, -1);
            var order = new List<int>(stations);
            var dist = new Dictionary<int, int>();
            foreach (int s in stations) dist[s] = _bfsSeen[s] == _bfsStamp ? _bfsDist[s] : int.MaxValue;
            order.Sort((a, b) => dist[a].CompareTo(dist[b]));
            var path = new List<int>();
            // Joins consecutive legs, dropping each leg's first tile because it repeats the
            // previous leg's last; any missing leg fails the build.
            for (int i = 0; i + 1 < order.Count; i++)
            {
                List<int> leg = Bfs(order[i], order[i + 1]);
                if (leg == null) return null;
                if (i > 0) leg.RemoveAt(0);
                path.AddRange(leg);
            }
            // trim the track that runs on through the end stations
            int first = order[0], last = order[order.Count - 1];
            while (path.Count > 2 && IsFoot(path[0], first) && IsFoot(path[1], first)) path.RemoveAt(0);
            while (path.Count > 2 && IsFoot(path[path.Count - 1], last) && IsFoot(path[path.Count - 2], last)) path.RemoveAt(path.Count - 1);
            int n = path.Count;
            if (n < 2) return null;
            var line = new TrainLine { Segs = new Seg[n], D = new float[n + 1] };
            int[] dir = new int[n];
            for (int i = 0; i < n - 1; i++)
            {
                dir[i] = DirOf(path[i], path[i + 1]);
                if (dir[i] < 0) return null;
            }
            // The last tile keeps the heading of the step before it, so the final segment runs
            // straight.
            dir[n - 1] = dir[n - 2];
            float acc = 0f;
            for (int i = 0; i < n; i++)
            {
                int din = i > 0 ? dir[i - 1] : dir[0];
                MakeSeg(path[i], din, dir[i], 0f, 0f, out line.Segs[i]);
                // Rails sit 0.075 above ground instead of at the road lift MakeSeg added.
                line.Segs[i].Y0 += 0.075f - RoadLift(path[i]);
                line.Segs[i].Y3 += 0.075f - RoadLift(path[i]);
                line.D[i] = acc;
                acc += line.Segs[i].Len;
            }
            line.D[n] = acc;
            line.Total = acc;
            // Stops are at the start, 0.3 past the first foot tile of each intermediate station,
            // and at the track end, sorted along the track.
            var halts = new List<float> { 0f };
            for (int k = 1; k + 1 < order.Count; k++)
            {
                for (int i = 0; i < n; i++)
                {
                    if (IsFoot(path[i], order[k])) { halts.Add(line.D[i] + 0.3f); break; }
                }
            }
            halts.Add(line.Total);
            halts.Sort();
            // Timetable of (time, place) pairs running out to the far end and back with a dwell at
            // each halt; e.g. halts 0, 10, 20 at 5.21 tiles/s with 5 s dwells reach the far end by
            // 18.84 s and complete the cycle at 32.68 s.
            float speed = _railKmh * _speedMul / 3.6f / TileM;
            var times = new List<float>();
            var places = new List<float>();
            float t = 0f;
            times.Add(0f); places.Add(halts[0]);
            t += _trainDwell;
            times.Add(t); places.Add(halts[0]);
            for (int k = 1; k < halts.Count; k++)
            {
                t += Mathf.Abs(halts[k] - halts[k - 1]) / speed;
                times.Add(t); places.Add(halts[k]);
                t += _trainDwell;
                times.Add(t); places.Add(halts[k]);
            }
            line.TurnTime = t;
            for (int k = halts.Count - 2; k >= 0; k--)
            {
                t += Mathf.Abs(halts[k + 1] - halts[k]) / speed;
                times.Add(t); places.Add(halts[k]);
                t += _trainDwell;
                times.Add(t); places.Add(halts[k]);
            }
            line.T = times.ToArray();
            line.S = places.ToArray();
            line.Cycle = t;
            // E.g. a 32.68 s cycle at 8 per hour gives round(4.36) = 4 trains, clamped between 1
            // and 12.
            line.Trains = Mathf.Clamp(Mathf.RoundToInt(line.Cycle * _trainsPerHour / 60f), 1, 12);
            return line;
        }

        void PathAt(TrainLine l, float s, out float x, out float z, out float tx, out float tz, out float y, out float slope)
        {
            // Finds the segment by binary search on cumulative distance; the tangent is
            // normalised, with north as the fallback.
            float along = Mathf.Clamp(s, 0f, l.Total);
            int lo = 0, hi = l.Segs.Length - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) >> 1;
                if (l.D[mid] <= along) lo = mid; else hi = mid - 1;
            }
            Seg seg = l.Segs[lo];
            float t = Mathf.Clamp01((along - l.D[lo]) / seg.Len);
            SegAt(in seg, t, out x, out z, out tx, out tz, out y);
            float len = Mathf.Sqrt(tx * tx + tz * tz);
            float nx = len > 1e-6f ? tx / len : 0f;
            float nz = len > 1e-6f ? tz / len : 1f;
            slope = (seg.Y3 - seg.Y0) / seg.Len;
            // past either end the carriage runs on along the end tangent
            float over = s - along;
            if (over != 0f)
            {
                x += nx * over;
                z += nz * over;
                y += slope * over;
            }
            tx = nx;
            tz = nz;
        }

        void DrawTrains(TransitRoute r, Vector3 cp, float minScale, float fadeSpan)
        {
            TrainLine line = LineOf(r);
            if (line.Segs == null || line.Cycle < 1f) return;
            // Distance between carriage positions along the track.
            float gap = 1.3f;
            for (int k = 0; k < line.Trains; k++)
            {
                float time = Mathf.Repeat(_animTime + k * line.Cycle / line.Trains, line.Cycle);
                // Binary search for the timetable pair bracketing now; the place is interpolated
                // between them.
                int lo = 0, hi = line.T.Length - 1;
                while (lo < hi - 1)
                {
                    int mid = (lo + hi) >> 1;
                    if (line.T[mid] <= time) lo = mid; else hi = mid;
                }
                float span = line.T[hi] - line.T[lo];
                float f = span > 1e-5f ? (time - line.T[lo]) / span : 0f;
                float s = Mathf.Lerp(line.S[lo], line.S[hi], f);
                // Trains head outward before TurnTime and back after it; sign flips both the
                // heading and which way trailing carriages lie.
                float sign = time < line.TurnTime ? 1f : -1f;
                // Equal places at both ends of the bracket mean a station dwell, which lights the
                // brake lamps.
                bool halted = Mathf.Abs(line.S[hi] - line.S[lo]) < 0.0001f;
                for (int car = 0; car < 4; car++)
                {
                    // Four carriages trail the lead at 1.3-unit steps; near the track ends PathAt
                    // runs them on along the end tangent.
                    PathAt(line, s - sign * car * gap, out float x, out float z, out float tx, out float tz, out float y, out float slope);
                    float dx = x - cp.x, dy = y - cp.y, dz = z - cp.z;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
                    if (dist > _fadeTo) continue;
                    float scale = FadeScale(dist, minScale, fadeSpan);
                    if (scale <= 0.01f) continue;
                    EmitVehicle(6, x, y, z, new Vector3(tx * sign, 0f, tz * sign), slope * sign, scale, halted ? 1f : 0f);
                    _trainDrawn++;
                }
            }
        }

        // ------------------------------------------------------------------- types

        sealed class BusRoute
        {
            /// <summary>
            /// Transit version the geometry was built for.
            /// </summary>
            public int Version;
            public Seg[] Segs;
            /// <summary>
            /// Cycle time at which each route tile starts, with n + 1 entries; the last equals
            /// Cycle.
            /// </summary>
            public float[] TStart;
            /// <summary>
            /// Sideways shift toward the kerb on stop tiles, zero elsewhere.
            /// </summary>
            public float[] Shift;
            public bool[] IsStop;
            public float Cycle;
            public float Speed;
            public int[] Tile;
            public int Buses;
        }

        sealed class TrainLine
        {
            public int Version;
            /// <summary>
            /// Rail stamp at build time; D holds the cumulative track distance at each segment
            /// start, with n + 1 entries.
            /// </summary>
            public int Stamp;
            public Seg[] Segs;
            public float[] D;
            public float Total;
            /// <summary>
            /// Timetable times and matching track positions, in pairs of arrival and departure.
            /// </summary>
            public float[] T;
            public float[] S;
            public float Cycle;
            /// <summary>
            /// Time at which the train reaches the far end and turns back.
            /// </summary>
            public float TurnTime;
            public int Trains;
        }

        struct Span4
        {
            /// <summary>
            /// Four weights addressed by index on the stack, without allocating an array; any index
            /// other than 0 to 2 maps to D.
            /// </summary>
            public float A, B, C, D;

            public float this[int i]
            {
                get
                {
                    switch (i)
                    {
                        case 0: return A;
                        case 1: return B;
                        case 2: return C;
                        default: return D;
                    }
                }
                set
                {
                    if (i == 0) A = value;
                    else if (i == 1) B = value;
                    else if (i == 2) C = value;
                    else D = value;
                }
            }
        }

        sealed class Batch
        {
            /// <summary>
            /// Instance count used; the arrays are fixed at 1023 entries and reused every frame.
            /// </summary>
            public int N;
            public readonly Matrix4x4[] M = new Matrix4x4[1023];
            public readonly Vector4[] P = new Vector4[1023];
        }

        struct Car
        {
            public byte State;        // 0 free, 1 driving, 2 fading out
            public byte Shape;
            public byte Paint;
            /// <summary>
            /// In is the travel direction on entering the tile (the previous tile's Out) and Out
            /// the chosen exit; Lane indexes _lead.
            /// </summary>
            public byte In;
            public byte Out;
            public byte Lane;
            /// <summary>
            /// Junc means the car is counted in _jc; Turned allows only straight on in the next
            /// motorway junction cell.
            /// </summary>
            public bool Junc;
            public bool Turned;
            /// <summary>
            /// Fade rate per second set for closed-end fades; zero selects the default of 2.5.
            /// </summary>
            public float FadeK;
            public int Tile;
            /// <summary>
            /// Next is the tile after this one, or -1 for a closed end; Leader is a car id or -1.
            /// </summary>
            public int Next;
            public int Leader;
            public int Chunk;
            /// <summary>
            /// T is progress along S from 0 to 1, Cur is the speed in tiles per second, and Pref is
            /// the personal speed factor from 0.92 to 1.08.
            /// </summary>
            public float T;
            public float Cur;
            public float Pref;
            public float Fade;
            /// <summary>
            /// Seconds spent held or nearly stopped; Brake is 0 or 1 and goes into the paint's w
            /// slot.
            /// </summary>
            public float Wait;
            public float Brake;
            public Seg S;
        }

        struct Seg
        {
            /// <summary>
            /// Bezier control points on the ground plane, with heights only at the two ends.
            /// </summary>
            public float X0, Z0, X1, Z1, X2, Z2, X3, Z3;
            public float Y0, Y3;
            public float Len;
            /// <summary>
            /// When set, a polyline of (x, z, y, cumulative length) that replaces the Bezier in
            /// SegAt.
            /// </summary>
            public float[] P;
        }

        public struct Stats
        {
            /// <summary>
            /// Per-frame numbers returned by Count for diagnostics.
            /// </summary>
            public int Cars;
            public int Target;
            public int LiveChunks;
            public int Buses;
            public int TrainCars;
            public int DrawCalls;
            public int Instances;
            public float Scale;
            public float AdvanceMs;
            public float DrawMs;
            public long Spawned;
            public long Faded;
        }
    }
}
