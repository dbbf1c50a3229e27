/*
 * Scans the map for buildings with problems and draws a floating symbol above each one as
 * instanced quads. Update calls Frame, which runs Tick and then Draw. Tick starts a scan when the
 * game stamp changes or something sets _dirty, such as Init, Rebind, SetViewing or Snooze, and
 * then spreads the scan over frames with ScanSlice. ScanSlice fills a second buffer that only
 * replaces the drawn list once the whole map has been covered. Draw calls Fill to rebuild the
 * camera-visible batches only when the camera or the list has changed, then makes one instanced
 * draw per non-empty batch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using CitySim.Buildings;
using CitySim.Simulation.Cities;
using UnityEngine;
using UnityEngine.Rendering;

namespace CitySim.CityPlay
{
    /// <summary>Floating symbols above problem buildings. One instanced quad per problem, 1,023 to
    /// a draw, from a marker list built by a scan that is spread over frames and reruns when the
    /// world changes.</summary>
    public sealed class CityProblemMarkers : MonoBehaviour
    {
        // Screenshot only: when above zero, every n-th anchor gets a test problem.
        public static int TestEvery;

        /// <summary>
        /// Fill starts a new batch when the current one reaches this many matrices, so each draw
        /// call carries at most this count.
        /// </summary>
        const int PerBatch = 1023;
        /// <summary>
        /// Only mask bits 0 to 11 are counted in the census; any higher bits still reach Severity
        /// but are never counted.
        /// </summary>
        const int ProblemBits = 12;

        CityGame _g;
        Material _mat;
        Mesh _quad;
        /// <summary>
        /// The finished list that Fill reads, of which only the first _count entries are valid; it
        /// trades places with _nk when a scan completes.
        /// </summary>
        Marker[] _mk = new Marker[256];
        int _count;
        /// <summary>
        /// The number of batches the last Fill used; Draw walks only these, so stale batches beyond
        /// this count are ignored.
        /// </summary>
        int _used;

        static readonly int MarkId = Shader.PropertyToID("_Mark");
        static readonly int MarkBId = Shader.PropertyToID("_MarkB");
        static readonly int AmberId = Shader.PropertyToID("_Amber");
        static readonly int RedId = Shader.PropertyToID("_Red");

        sealed class Batch
        {
            public int N;
            public readonly Matrix4x4[] M = new Matrix4x4[PerBatch];
        }

        /// <summary>
        /// Sev comes from CityProblems.Severity; a Sev of 2 or more doubles the quad's height, and
        /// Phase widens it to 1 + Phase.
        /// </summary>
        struct Marker
        {
            public Vector3 Pos;
            public float Phase;
            public int Anchor;
            public int Mask;
            public int Sev;
        }

        /// <summary>
        /// Until is measured on the Sim.Days counter; Mask holds the problem bits that stay hidden
        /// until then.
        /// </summary>
        struct SnoozeRec
        {
            public int Until;
            public int Mask;
        }

        readonly Dictionary<int, SnoozeRec> _snooze = new Dictionary<int, SnoozeRec>();
        readonly List<int> _tmp = new List<int>();
        readonly List<Batch> _batches = new List<Batch>();
        Vector3 _camPos;
        Quaternion _camRot;
        float _camFov;
        float _camAspect;

        long _stamp = -1;
        bool _dirty = true;
        /// <summary>
        /// Set far in the past so the first scan is not held back by rescan_min_seconds.
        /// </summary>
        float _lastScan = -100f;
        int _viewing = -1;     // the inspected anchor, left out of the markers
        bool _filled;          // the visible list reflects _mk as of this camera

        // Bumped whenever a scan finishes.
        int _listVersion;

        public float ScanMs, DrawMs, FillMs;
        public int Markers, Drawn, DrawCalls, Scans;
        public readonly int[] Counts = new int[ProblemBits];
        public int Snoozed { get { return _snooze.Count; } }

        public static bool Wanted { get { return UserSettings.Current.ProblemIcons; } }

        public void Init(CityGame g)
        {
            _g = g;
            _dirty = true;
            _stamp = -1;
            _snooze.Clear();
            // A scan that was running is abandoned; BeginScan resets its buffer before it is used
            // again.
            _scanAt = -1;
        }

        public void Rebind()
        {
            _snooze.Clear();
            _dirty = true;
            _stamp = -1;
            // Clearing _count stops the old city's markers from being drawn until the first new
            // scan completes.
            _count = 0;
            _scanAt = -1;
            _filled = false;
        }

        public void SetViewing(int anchor)
        {
            if (anchor == _viewing) return;
            _viewing = anchor;
            // The anchor itself is filtered out in Fill, but that only reruns when the camera
            // moves or a scan finishes, so this forces a rescan.
            _dirty = true;
        }

        /// <summary>Hides the symbol for a while. A problem that was not snoozed still shows it.</summary>
        public void Snooze(int anchor, int mask)
        {
            if (mask == 0 || _g == null || _g.Sim == null) return;
            // Converts the configured game days to the Sim.Days scale; for example, 2 days at 48
            // ticks a day adds 96.
            int days = Mathf.RoundToInt(CityProblems.Cfg.snooze_game_days * _g.Sim.Clock.TicksPerDay);
            // Any earlier snooze on this anchor is replaced, both its mask and its end day.
            _snooze[anchor] = new SnoozeRec { Until = _g.Sim.Days + days, Mask = mask };
            _dirty = true;
        }

        void OnDestroy()
        {
            if (_mat != null) Destroy(_mat);
            if (_quad != null) Destroy(_quad);
        }

        void Ensure()
        {
            // Builds the material and mesh lazily; if the shader is missing, _mat stays null and
            // Draw draws nothing.
            if (_mat != null) return;
            var sh = Resources.Load<Shader>("Shaders/CitySimProblemMarker");
            if (sh == null) { Debug.LogError("Problem icons: shader Shaders/CitySimProblemMarker not found"); return; }
            // Queue 3001 draws just after Unity's default transparent queue of 3000.
            _mat = new Material(sh) { name = "ProblemMarkers", enableInstancing = true, renderQueue = 3001 };
            var c = CityProblems.Cfg;
            Color ambHtml;
            // Uses the configured HTML colour strings, falling back to a fixed amber when a string
            // does not parse; the shader receives linear values.
            if (!ColorUtility.TryParseHtmlString(c.amber, out ambHtml)) ambHtml = new Color(0.96f, 0.69f, 0.16f);
            Color redHtml;
            if (!ColorUtility.TryParseHtmlString(c.red, out redHtml)) redHtml = new Color(0.9f, 0.28f, 0.24f);
            _mat.SetColor(AmberId, ambHtml.linear);
            _mat.SetColor(RedId, redHtml.linear);

            _quad = new Mesh { name = "ProblemMarkerQuad" };
            // One unit wide with its pivot at the bottom centre, so the marker position is the
            // foot of the symbol.
            _quad.vertices = new[]
            {
                new Vector3(-0.5f, 0, 0), new Vector3(0.5f, 0, 0),
                new Vector3(0.5f, 1, 0), new Vector3(-0.5f, 1, 0),
            };
            _quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            _quad.bounds = new Bounds(new Vector3(0, 0.5f, 0), Vector3.one);
        }

        void Update()
        {
            // A null second camera lets the markers render in every camera.
            if (_g != null && _g.Sim != null) Frame(Camera.main, null);
        }

        /// <summary>
        /// When only is set, the draws go to that camera alone through RenderParams.camera.
        /// </summary>
        public void Frame(Camera cam, Camera only)
        {
            if (_g == null || _g.Sim == null || cam == null) return;
            if (!Wanted) return;
            Tick();
            Draw(cam, only);
        }

        long Stamp()
        {
            var s = _g.Sim;
            // Multiplies the game hour, Days*24/TicksPerDay, by a large constant and adds the map
            // edits, command log length and grade version, so a new hour or any edit normally
            // changes the value.
            return s.Days * 24L / Math.Max(1, s.Clock.TicksPerDay) * 1000003L
                + s.Map.Edits * 31L + s.CommandLog.Count * 7L + s.Map.GradeVersion;
        }

        void Tick()
        {
            // A running scan keeps going every frame, ignoring the stamp and the throttle, at no
            // fewer than 1024 tiles a frame.
            if (_scanAt >= 0)
            {
                ScanSlice(Mathf.Max(1024, CityProblems.Cfg.scan_tiles_per_frame));
                return;
            }
            long stamp = Stamp();
            if (stamp != _stamp) _dirty = true;
            if (!_dirty) return;
            // _dirty is already set and survives this early return, so a change made during the
            // cool-down is scanned later rather than lost.
            if (Time.unscaledTime - _lastScan < CityProblems.Cfg.rescan_min_seconds) return;
            // The stamp is taken when the scan starts, so changes made during a multi-frame scan
            // trigger one more scan afterwards.
            _stamp = stamp;
            _dirty = false;
            _lastScan = Time.unscaledTime;
            BeginScan();
            ScanSlice(Mathf.Max(1024, CityProblems.Cfg.scan_tiles_per_frame));
        }

        /// <summary>Rebuild right now, for an explicit call; Tick() meters the same work a slice at
        /// a time.</summary>
        public void Scan()
        {
            BeginScan();
            // Covers the whole map in one call and restarts any sliced scan that was in progress.
            ScanSlice(int.MaxValue);
        }

        int _scanAt = -1;
        Marker[] _nk = new Marker[256];
        int _ncount;
        readonly int[] _nc = new int[ProblemBits];
        double _scanTicks;

        void BeginScan()
        {
            _scanAt = 0;
            _ncount = 0;
            Array.Clear(_nc, 0, _nc.Length);
            _scanTicks = 0;
        }

        void ScanSlice(int tiles)
        {
            var sw = Stopwatch.GetTimestamp();
            var s = _g.Sim;
            var map = s.Map;
            var cfg = CityProblems.Cfg;
            int size = map.Size;
            int n = size * size;
            int day = s.Days;
            int every = TestEvery;
            // The long sum keeps int.MaxValue from overflowing when added to _scanAt.
            int hi = (int)Math.Min(n, _scanAt + (long)tiles);
            for (int ai = _scanAt; ai < hi; ai++)
            {
                // Only anchor tiles of civic kinds or above are considered, so each building
                // yields at most one marker.
                if (map.Kind[ai] < TileKind.Civic || !map.IsAnchor(ai)) continue;
                int m = CityProblems.Mask(s, ai);
                // Test problems alternate by group: with every = 10, tile 10 gives (10/10)&1 = 1
                // and gets NoPath, while tile 20 gets Severe.
                if (every > 0 && ai % every == 0)
                    m |= CityProblems.Bit((ai / every & 1) == 0 ? CityProblems.P.Severe : CityProblems.P.NoPath);
                if (m == 0) continue;
                // Per-bit census, before the snooze so a snoozed problem still counts.
                for (int b = 0; b < ProblemBits; b++)
                    if ((m & 1 << b) != 0) _nc[b]++;
                SnoozeRec rec;
                if (_snooze.TryGetValue(ai, out rec))
                {
                    // Bits that have cleared drop out of the snooze; once none remain or the end
                    // day is reached, the record goes and the marker shows.
                    rec.Mask &= m;
                    if (rec.Mask == 0 || day >= rec.Until) _snooze.Remove(ai);
                    else
                    {
                        _snooze[ai] = rec;
                        // If any bit outside the snoozed ones is present, the marker is kept,
                        // carrying the full mask m.
                        if ((m & ~rec.Mask) == 0) continue;   // only what was being hidden is here
                    }
                }
                if (_ncount == _nk.Length) Array.Resize(ref _nk, _nk.Length * 2);
                // The fractional part of ai times 0.618; for example, ai = 3 gives 1.854, so the
                // phase is 0.854.
                float ph = ai * 0.6180339f % 1f;   // golden-ratio phase, nearly even on a row or column
                _nk[_ncount++] = new Marker
                {
                    Pos = PositionOf(ai, cfg), Phase = ph,
                    Anchor = ai, Mask = m, Sev = CityProblems.Severity(m),
                };
            }
            _scanAt = hi;
            _scanTicks += Stopwatch.GetTimestamp() - sw;

            // Until the scan reaches the end of the map, _mk keeps the previous list and that list
            // is what gets drawn.
            if (hi < n)
                return;

            // Finish: the list the frames read is _mk.
            var done = _mk;
            // Swapping the buffers avoids allocation; the old list becomes scratch space for the
            // next scan.
            _mk = _nk;
            _nk = done;
            _count = _ncount;
            Array.Copy(_nc, Counts, Counts.Length);
            _tmp.Clear();
            // Drops snoozes that have expired or whose anchor is no longer a civic or higher kind.
            foreach (var kv in _snooze)
                if (day >= kv.Value.Until || map.Kind[kv.Key] < TileKind.Civic) _tmp.Add(kv.Key);
            foreach (int k in _tmp) _snooze.Remove(k);
            _scanAt = -1;
            _listVersion++;
            _filled = false;
            Markers = _count;
            Scans++;
            ScanMs = (float)(_scanTicks * 1000.0 / Stopwatch.Frequency);
        }

        /// <summary>The tallest corner under the footprint, then the height offset by level or by
        /// footprint size, then the hover.</summary>
        Vector3 PositionOf(int ai, CityProblems.Icons cfg)
        {
            var map = _g.Sim.Map;
            CityInfoPreview.Footprint(map, ai % map.Size, ai / map.Size,
                out int x0, out int y0, out int x1, out int y1);
            // The footprint centre in world space; for example, x0 = 10 and x1 = 11 give X0 + 11.
            // Z runs down from Z1 as the tile row grows.
            float cx = _g.X0 + (x0 + x1 + 1) * 0.5f;
            float cz = _g.Z1 - (y0 + y1 + 1) * 0.5f;
            float ground = _g.Field.HeightAt(cx, cz, false);
            // Takes the highest of the four corners of every footprint tile, with indices clamped
            // to the plot.
            for (int ty = y0; ty <= y1; ty++) for (int tx = x0; tx <= x1; tx++)
                for (int j = 0; j < 4; j++) ground = Mathf.Max(ground,
                    _g.TileCornerY(Mathf.Clamp(tx, 0, _g.PlotSize - 1), Mathf.Clamp(ty, 0, _g.PlotSize - 1), j));
            int wide = Mathf.Max(1, x1 - x0 + 1);
            // Clamped to 1 to 4 so it can index height_by_level_tiles.
            int lv = Mathf.Clamp((int)map.Level[ai], 1, 4);
            // Civic tiles use the per-level table when it is long enough; otherwise the rise is a
            // base plus a step for each extra tile of width. For example, 1 + 0.5 × (3 − 1) gives
            // 2.
            float rise = map.Kind[ai] == TileKind.Civic && cfg.height_by_level_tiles != null && cfg.height_by_level_tiles.Length >= lv
                ? cfg.height_by_level_tiles[lv - 1]
                : cfg.height_other_tiles + cfg.height_per_extra_footprint_tiles * (wide - 1);
            var civic = _g.Civic != null && _g.Civic.Active ? CivicSpec.ByTile(map.Kind[ai], map.Level[ai]) : null;
            // A civic spec that the active civic renderer handles sets the rise from its HeightM
            // instead.
            if (civic != null && _g.Civic.Handles(civic))
                rise = civic.HeightM / 16f + 0.1f;
            return new Vector3(cx, ground + rise + cfg.hover_tiles, cz);
        }

        /// <summary>
        /// Batches are created on demand and kept for reuse; Fill resets their counts.
        /// </summary>
        Batch BatchAt(int k)
        {
            while (_batches.Count <= k) _batches.Add(new Batch());
            return _batches[k];
        }

        void Draw(Camera cam, Camera only)
        {
            Ensure();
            if (_mat == null) return;
            var c = CityProblems.Cfg;
            var cp = cam.transform.position;
            // Nothing is drawn when there are no markers or the camera is more than 40 above
            // fade_to_tiles, and the stats are zeroed.
            if (_count == 0 || cp.y - 40f > c.fade_to_tiles) { Drawn = 0; DrawCalls = 0; DrawMs = 0; return; }
            var sw = Stopwatch.StartNew();
            // The world size of one pixel at unit distance; for example, a 60° field of view at
            // 1080 pixels gives 2 × 0.577 / 1080 ≈ 0.00107.
            float px = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 2f / Mathf.Max(1, cam.pixelHeight);
            _mat.SetVector(MarkId, new Vector4(c.marker_px * px, c.min_world_tiles,
                c.fade_from_tiles, c.fade_to_tiles));
            _mat.SetVector(MarkBId, new Vector4(c.shrink_at_fade, c.bob_share, 0f, 0f));

            // The visible list is rebuilt only when the camera moved or the list changed;
            // a resting camera reuses it.
            var cr = cam.transform.rotation;
            // Approximately avoids a refill caused by tiny float noise in the field of view or
            // aspect.
            if (!_filled || cp != _camPos || cr != _camRot || !Mathf.Approximately(cam.fieldOfView, _camFov)
                || !Mathf.Approximately(cam.aspect, _camAspect))
            {
                var fillSw = Stopwatch.GetTimestamp();
                Fill(cam, c, cp, cr);
                FillMs = (float)((Stopwatch.GetTimestamp() - fillSw) * 1000.0 / Stopwatch.Frequency);
            }

            int calls = 0;
            if (Drawn > 0)
            {
                var rp = new RenderParams(_mat)
                {
                    worldBounds = new Bounds(
                        new Vector3(_g.X0 + _g.PlotSize * 0.5f, 20, _g.Z1 - _g.PlotSize * 0.5f),
                        new Vector3(_g.PlotSize + 100, 400, _g.PlotSize + 100)),
                    shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false,
                    lightProbeUsage = LightProbeUsage.Off, reflectionProbeUsage = ReflectionProbeUsage.Off,
                    motionVectorMode = MotionVectorGenerationMode.ForceNoMotion,
                };
                if (only != null) rp.camera = only;
                for (int k = 0; k < _used; k++)
                {
                    var b = _batches[k];
                    if (b.N == 0) continue;
                    // Only the first N matrices of the batch are drawn.
                    Graphics.RenderMeshInstanced(rp, _quad, 0, b.M, b.N);
                    calls++;
                }
            }
            DrawCalls = calls;
            sw.Stop();
            DrawMs = (float)sw.Elapsed.TotalMilliseconds;
        }

        /// <summary>The six frustum planes of the camera the visible list was last filled for.</summary>
        readonly Plane[] _planes = new Plane[6];

        /// <summary>Every instance rebuilt from the full list, once per camera move or list change:
        /// markers past the fade distance or outside the frustum are left out, up to the configured
        /// maximum.</summary>
        void Fill(Camera cam, CityProblems.Icons cfg, Vector3 cp, Quaternion cr)
        {
            _camPos = cp;
            _camRot = cr;
            _camFov = cam.fieldOfView;
            _camAspect = cam.aspect;
            _filled = true;
            GeometryUtility.CalculateFrustumPlanes(cam, _planes);
            float distSq = cfg.fade_to_tiles * cfg.fade_to_tiles;
            // The clip slack covers the marker's own size and its bob above the anchor point.
            float clip = 2f + cfg.min_world_tiles;
            int drawn = 0;
            int last = -1;
            // When max is reached, the remaining markers are skipped in scan order, which is by
            // ascending tile index.
            int max = Mathf.Max(1, cfg.max_drawn);
            // Every batch is zeroed, including those beyond the previous _used.
            for (int k = 0; k < _batches.Count; k++) _batches[k].N = 0;
            for (int i = 0; i < _count && drawn < max; i++)
            {
                ref Marker p = ref _mk[i];
                if (p.Anchor == _viewing) continue;
                float dx = p.Pos.x - cp.x, dy = p.Pos.y - cp.y, dz = p.Pos.z - cp.z;
                // Comparing squared distances avoids a square root for every marker.
                if (dx * dx + dy * dy + dz * dz > distSq) continue;
                bool inside = true;
                for (int k = 0; k < 6; k++)
                    if (_planes[k].GetDistanceToPoint(p.Pos) < -clip) { inside = false; break; }
                if (!inside) continue;
                // last starts at -1, so the first visible marker opens batch 0, and a full batch
                // moves on to the next one.
                if (last < 0 || _batches[last].N == PerBatch) last++;
                var b = BatchAt(last);
                b.M[b.N].SetTRS(p.Pos, Quaternion.identity,
                    new Vector3(1f + p.Phase, p.Sev >= 2 ? 2f : 1f, 1f));
                b.N++;
                drawn++;
            }
            _used = last + 1;
            Drawn = drawn;
        }
    }
}
