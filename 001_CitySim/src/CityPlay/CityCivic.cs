/*
 * Keeps a table of civic model instances for each chunk, keyed by anchor tile index, which a chunk
 * builder fills by calling Begin, then Add for each anchor tile, then End. Add picks a spec from
 * the tile kind and level, loads its package lazily through PackageFor, faces the model towards
 * nearby roads, tries a street plot match, and rebuilds the instance only when one of its recorded
 * inputs has changed. End shows or hides a chunk's models and, when the chunk is visible, destroys
 * entries not added again since Begin. Update rebuilds everything when the wanted spec list
 * changes, then pushes power values to every instance. Begin must run before Add or End for a
 * chunk, since both index the chunk tables directly.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;
using System.Collections.Generic;
using System.Globalization;
using CitySim.Buildings;
using CitySim.Simulation;
using CitySim.Simulation.Cities;

namespace CitySim.CityPlay
{
    // Places the civic building models on their anchor tiles, chunk by chunk,
    // fitted either to a street-matched plot or to the ground under the
    // footprint, and keeps them in step with the map's power state.
    public sealed class CityCivic : MonoBehaviour
    {
        /// <summary>
        /// The order is kept and matters: Package returns the first loadable entry, and SameList
        /// compares the lists in order.
        /// </summary>
        public static readonly List<CivicSpec> Specs = new List<CivicSpec>();
        // -1 reads each tile's own power; 0 or more forces that value on every model.
        public static int ForcePower = -1;
        // 1 gives every model a selection slab collider under its plot.
        public static int Selection = 0;
        /// <summary>
        /// Used by FacingSteps only when the caller passes no size; Add passes each spec's own
        /// footprint.
        /// </summary>
        public const int Footprint = 3;

        /// <summary>
        /// Set by Init, and true only when Wanted is non-empty; Handles and PickTile return nothing
        /// while it is false.
        /// </summary>
        public bool Active;
        public CityCivicPlots Plots;
        CityGame _g;
        CityMap _m;
        /// <summary>
        /// Raised by Rebind and TerrainChanged; a ground-fitted entry whose FitEpoch differs is
        /// refitted on its next Add.
        /// </summary>
        int _epoch;

        // True while any civic spec is wanted.
        public static bool Enabled
        {
            // Outside a proof run Wanted also appends every CivicSpec.All entry, so this can be
            // true while Specs is empty.
            get { return Wanted().Count > 0; }
            set
            {
                // Setting false clears only Specs; outside a proof run Wanted still returns the
                // CivicSpec.All entries.
                if (value) Enable("f3,p2");
                else Specs.Clear();
            }
        }

        // Adds spec keys to the show list without clearing it.
        public static void Enable(string keys)
        {
            foreach (CivicSpec b in CivicSpec.Parse(keys))
                if (!Specs.Contains(b)) Specs.Add(b);
        }

        static bool _shotRun;
        public static void MarkShotRun() { _shotRun = true; }
        // Cleared by the runtime itself, so the flag does not outlive the scene.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ClearShotRun() { _shotRun = false; }
        /// <summary>
        /// In a proof run Wanted is limited to the keys in Specs.
        /// </summary>
        public static bool ProofRun { get { return Application.isBatchMode || _shotRun; } }

        // A proof run keeps exactly the keys it plants; otherwise every spec is
        // appended, a key already named not twice.
        public static List<CivicSpec> Wanted()
        {
            // A copy, so callers cannot change Specs through the returned list.
            List<CivicSpec> list = new List<CivicSpec>(Specs);
            if (!ProofRun)
                foreach (CivicSpec extra in CivicSpec.All)
                    if (!list.Contains(extra)) list.Add(extra);
            return list;
        }

        public BuildingPackage Package
        {
            get
            {
                // A spec that is not in the shown list or fails to load is skipped; the result is
                // null when none loads.
                for (int i = 0; i < Specs.Count; i++)
                {
                    BuildingPackage p = PackageFor(Specs[i]);
                    if (p != null) return p;
                }
                return null;
            }
        }

        // Packages are loaded on demand and cached; a failed load is remembered
        // too, so it is named once.
        readonly Dictionary<CivicSpec, BuildingPackage> _pkgs = new Dictionary<CivicSpec, BuildingPackage>();
        readonly HashSet<CivicSpec> _failed = new HashSet<CivicSpec>();
        List<CivicSpec> _shown = new List<CivicSpec>();

        public BuildingPackage PackageFor(CivicSpec sp)
        {
            // Only specs captured in _shown at the last Init are served, so a change to Specs has
            // no effect here until Update calls Init again.
            if (sp == null || !_shown.Contains(sp)) return null;
            BuildingPackage p;
            if (_pkgs.TryGetValue(sp, out p)) return p;
            if (_failed.Contains(sp)) return null;
            // Both caches are cleared only in Init, so a failed spec is not retried or logged
            // again until then.
            try { p = sp.LoadPackage(); _pkgs[sp] = p; return p; }
            catch (Exception e)
            {
                _failed.Add(sp);
                Debug.LogWarning("CityCivic: " + sp.Label + " package not loaded (" + e.Message + "), it keeps its block");
                return null;
            }
        }

        public bool Handles(TileKind k, int level = 0) { return Active && PackageFor(CivicSpec.ByTile(k, level)) != null; }
        public bool Handles(CivicSpec sp) { return Active && PackageFor(sp) != null; }

        // Chunk key -> tile slot -> instance.
        private readonly Dictionary<int, Dictionary<int, Entry>> _chunks =
            new Dictionary<int, Dictionary<int, Entry>>();
        // Chunk key -> tile slots added since the chunk's last Begin.
        private readonly Dictionary<int, HashSet<int>> _seen = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Height of the selection slab in metres; Add divides by 16 to convert it to tile units.
        /// </summary>
        public static float SlabMetres = 4f;

        /// <summary>
        /// Does not clear the chunk tables; Update calls Rebind before this. g.Civic is left null
        /// when nothing is wanted, so the game sees no civic layer.
        /// </summary>
        public void Init(CityGame g)
        {
            _g = g;
            _m = g.Sim.Map;
            Active = false;
            _pkgs.Clear();
            _failed.Clear();
            g.Civic = null;
            _shown = Wanted();
            Active = _shown.Count > 0;
            if (Active) g.Civic = this;
        }

        // Drops every spawned model; the chunks place them again on their next build.
        public void Rebind()
        {
            _m = _g.Sim.Map;
            LibraryTransition.ReleaseAll();
            foreach (Dictionary<int, Entry> entries in _chunks.Values)
                foreach (Entry e in entries.Values)
                    if (e.Inst != null) Object.Destroy(e.Inst.gameObject);
            _chunks.Clear();
            _seen.Clear();
            _epoch++;
        }

        public void TerrainChanged() { _epoch++; }

        public void Begin(int chunk)
        {
            // The first Begin creates both tables; later calls only clear the seen set, so
            // existing instances survive and Add can reuse them.
            if (!_chunks.ContainsKey(chunk))
            {
                _chunks[chunk] = new Dictionary<int, Entry>();
                _seen[chunk] = new HashSet<int>();
            }
            _seen[chunk].Clear();
        }

        /// <summary>
        /// Tiles outside the map never count as road.
        /// </summary>
        bool Road(int x, int y) { return _m.InBounds(x, y) && _m.IsRoadLike(y * _m.Size + x); }

        // The quarter turns that face the model towards the roads along its footprint.
        public int FacingSteps(int ax, int ay, int fp = Footprint)
        {
            // The footprint covers columns ax to ax+fp-1 and rows top to ay. With fp 3 and ay 10
            // that is rows 8 to 10, so rows 11 and 7 and columns ax-1 and ax+3 are tested.
            int top = ay - fp + 1;
            bool rowAfter = false, colBefore = false, rowBefore = false, colAfter = false;
            for (int i = 0; i < fp; i++)
            {
                rowAfter |= Road(ax + i, ay + 1);
                rowBefore |= Road(ax + i, top - 1);
                colBefore |= Road(ax - 1, top + i);
                colAfter |= Road(ax + fp, top + i);
            }
            // Each flag is true if any tile along that side is road; the quarter-turn count that
            // comes back is used as the yaw.
            return HouseModels.Facing(rowAfter, colBefore, rowBefore, colAfter);
        }

        // Places (or keeps) the model on its anchor tile and returns its floor height.
        public float Add(int chunk, TileKind kind, int ax, int ay)
        {
            // The spec depends on both kind and level, so a level change gives a different spec
            // and forces a rebuild.
            CivicSpec spec = CivicSpec.ByTile(kind, _m.Level[ay * _m.Size + ax]);
            int fp = spec.Footprint;
            Dictionary<int, Entry> entries = _chunks[chunk];
            int index = ay * _m.Size + ax;
            // Recording the slot here keeps the entry alive in End.
            _seen[chunk].Add(index);
            Entry e;
            if (!entries.TryGetValue(index, out e))
            {
                e = new Entry { I = index, X = ax, Y = ay, Spec = spec };
                entries[index] = e;
            }
            BuildingPackage pkg = PackageFor(spec);
            // 16 metres per tile is used throughout: a 0.8 m clearance becomes 0.05 tiles.
            float clearance = pkg.GroundClearanceMetres / 16f;
            int yaw = FacingSteps(ax, ay, fp);
            float plotY = 0f;
            // plotY stays 0 when there is no match and is then unused; a driveway signature of 0
            // means no driveway.
            bool matched = Plots != null && Plots.Match(chunk, ax, ay, fp, yaw, pkg, clearance, out plotY, spec.GateSpanM, spec);
            ulong driveSig = matched && Plots != null ? Plots.DriveSigAt(ax, ay) : 0UL;

            LibraryTransition.Plan plan = null;
            ulong libSig = 0UL;
            if (matched && spec == CivicSpec.LB2 && LibraryTransition.On(_g.Data))
            {
                int planTop = ay - fp + 1;
                Vector3 planPos = new Vector3(_g.X0 + ax + fp * 0.5f, plotY + clearance, _g.Z1 - planTop - fp * 0.5f);
                plan = LibraryTransition.Read(_g.Data, pkg, planPos, yaw, -pkg.GroundClearanceMetres,
                    Plots != null ? Plots.Streets : null, (int)_g.X0, (int)_g.Z1, index);
                // A signature of 1 marks a plan that could not be read or came with a reason, so
                // the plan is dropped; the nonzero signature still makes switching between states
                // cause a rebuild.
                libSig = plan != null && plan.Why == null ? plan.Sig : 1UL;
                if (libSig == 1UL) plan = null;
            }

            // A model is rebuilt when its spec, facing, plot match, driveway or library signature
            // changes. A plot-matched model also rebuilds when its plot height moves, and a
            // ground-fitted one when the fit epoch has moved on since its last fit.
            bool stale = e.Inst == null || e.Spec != spec || e.Yaw != yaw || matched != e.Matched || driveSig != e.DriveSig || libSig != e.LibSig
                || (matched ? Mathf.Abs(e.Centre.y - plotY) > 1e-6f : e.FitEpoch != _epoch);
            if (stale)
            {
                int top = ay - fp + 1;
                // World x grows from X0 with the column, and world z falls from Z1 as the row
                // grows. With X0 0, ax 4 and fp 3, cx is 5.5.
                float cx = _g.X0 + ax + fp * 0.5f;
                float cz = _g.Z1 - top - fp * 0.5f;
                // With yaw 0 the back vector turned 180 degrees gives (0, 0, 1); each further step
                // adds a quarter turn.
                Vector3 front = Quaternion.Euler(0f, 180f + 90f * yaw, 0f) * Vector3.back;
                Vector2 facing = new Vector2(front.x, front.z);
                FootprintFit.Fit fit = FootprintFit.Measure(_g.Field, cx, cz, fp, facing, 13, 1.5f, false);
                // The footprint shrunk by 0.1 tile leaves the border ring out of the sample.
                FootprintFit.Fit inner = FootprintFit.Measure(_g.Field, cx, cz, fp - 0.1f, facing, 13, 1.5f, false);

                // A footprint whose tiles are all graded sits on the inner fit.
                bool pad = true;
                // Scans rows ay down to ay-fp+1 and stops at the first tile that is not forced.
                for (int dy = 0; dy < fp && pad; dy++)
                    for (int dx = 0; dx < fp; dx++)
                        if (!CityGrading.IsForced(_m.Index(ax + dx, ay - dy))) { pad = false; break; }
                // The plot height wins; then the inner mean for a fully graded pad; otherwise the
                // mean over the whole footprint.
                float ground = matched ? plotY : pad ? inner.Mean : fit.Mean;

                e.Spec = spec;
                e.Yaw = yaw;
                e.Matched = matched;
                e.DriveSig = driveSig;
                e.LibSig = libSig;
                e.Centre = new Vector3(cx, ground, cz);
                e.FloorY = ground + clearance;
                e.FitEpoch = _epoch;
                // The old instance is released from the library transition and destroyed before
                // the new one is spawned into the same entry.
                if (e.Inst != null)
                {
                    LibraryTransition.Release(index);
                    Discard(e.Inst.gameObject);
                }

                CultureInfo inv = CultureInfo.InvariantCulture;
                // Invariant culture keeps the decimal point fixed; the last figure in the next log
                // converts tiles to metres by multiplying by 16.
                Debug.Log(string.Format(inv, "CIVICFIT " + e.Spec.Key + " inner " + (fp - 0.1f).ToString("0.0", inv)
                    + " tiles (inside the border): range {0:0.00} m, min {1:0.0000} max {2:0.0000}",
                    inner.RangeM, inner.Min, inner.Max));
                Debug.Log(string.Format(inv, "CIVICFIT " + e.Spec.Key + (matched ? " (street-matched plot)" : pad ? " (R-66 pad)" : "")
                    + ": tile {0},{1} yaw {2} centre ({3:0.00}, {4:0.00}) plot datum {5:0.0000} floor datum {6:0.0000} (tiles);"
                    + " ground range under the footprint {7:0.00} m (min {8:0.0000} max {9:0.0000}), lowest on the border {10:0.0000},"
                    + " ground at the street edge in front of the door line {11:0.0000}; downhill foundation need {12:0.00} m"
                    + " (the model's skirt is 1.00 m), uphill cut {13:0.00} m, street edge {14:+0.00;-0.00} m against the floor datum",
                    ax, ay, yaw, cx, cz, ground, e.FloorY, fit.RangeM, fit.Min, fit.Max, fit.Edge, fit.Entrance,
                    FootprintFit.DownhillM(fit, ground, 0.3f), FootprintFit.UphillM(fit, ground, 0.3f),
                    (fit.Entrance - e.FloorY) * 16f));

                string label = e.Spec.Label + " " + ax.ToString() + "," + ay.ToString();
                if (e.Spec == CivicSpec.U2 && CollegeTrial.On)
                    e.Inst = CollegeTrial.Spawn(transform, pkg, e.Centre, yaw, label, Plots != null ? Plots.Streets : null, _g, Plots, ax, ay);
                else
                    e.Inst = pkg.Spawn(transform, e.Centre, yaw, label, null, false);

                // A driveway signature exists only for a matched plot, and DriveAt may still
                // return null.
                if (driveSig != 0UL)
                {
                    DrivewayPlan drive = Plots.DriveAt(ax, ay);
                    if (drive != null) CoalDriveway.Attach(e.Inst, pkg, drive);
                }
                if (plan != null) LibraryTransition.Attach(e.Inst, pkg, plan, index);

                // The tag lets PickTile map a collider hit back to the anchor tile.
                CityCivicTag tag = e.Inst.gameObject.AddComponent<CityCivicTag>();
                tag.X = ax;
                tag.Y = ay;
                if (Selection == 1)
                {
                    GameObject slab = new GameObject("plot selection slab");
                    slab.transform.SetParent(e.Inst.transform, false);
                    BoxCollider box = slab.AddComponent<BoxCollider>();
                    // In local units the slab spans fp by fp and reaches from -1/16 to
                    // SlabMetres/16: with 4 m, its centre at 3/32 and height 5/16 give -1/16 to
                    // 4/16.
                    box.size = new Vector3(fp, (SlabMetres + 1f) / 16f, fp);
                    box.center = new Vector3(0f, (SlabMetres - 1f) / 32f, 0f);
                    CityCivicTag slabTag = slab.AddComponent<CityCivicTag>();
                    slabTag.X = ax;
                    slabTag.Y = ay;
                }
            }
            // Returns the stored floor height even when nothing was rebuilt.
            return e.FloorY;
        }

        static void Discard(GameObject go)
        {
            // Destroy is deferred and only works in play mode; edit mode needs DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(go);
            else Object.DestroyImmediate(go);
        }

        // Shows or hides the chunk's models; a visible chunk drops those not added since Begin.
        public void End(int chunk, bool visible)
        {
            Dictionary<int, Entry> entries = _chunks[chunk];
            foreach (KeyValuePair<int, Entry> kv in entries)
                if (kv.Value.Inst != null) kv.Value.Inst.gameObject.SetActive(visible);
            // A hidden chunk keeps every entry, so stale slots are pruned only on a visible End.
            if (!visible) return;

            // Slots are collected first because removing them while enumerating the dictionary
            // would throw.
            List<int> gone = null;
            foreach (KeyValuePair<int, Entry> kv in entries)
            {
                if (_seen[chunk].Contains(kv.Key)) continue;
                if (gone == null) gone = new List<int>();
                gone.Add(kv.Key);
            }
            if (gone == null) return;
            foreach (int slot in gone)
            {
                if (entries[slot].Inst != null)
                {
                    LibraryTransition.Release(slot);
                    Discard(entries[slot].Inst.gameObject);
                }
                entries.Remove(slot);
            }
        }

        void Update()
        {
            // Any change in Specs, in their order or in proof state triggers a full Rebind, Init
            // and a forced redraw by the renderer.
            if (_g != null && !SameList(Wanted(), _shown))
            {
                Rebind();
                Init(_g);
                CityRenderer cityRenderer = GetComponent<CityRenderer>();
                if (cityRenderer != null) cityRenderer.ForceAll();
            }
            Refresh();
        }

        static bool SameList(List<CivicSpec> a, List<CivicSpec> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        public void Refresh()
        {
            foreach (Dictionary<int, Entry> entries in _chunks.Values)
                foreach (Entry e in entries.Values)
                {
                    if (e.Inst == null) continue;
                    // Uses 1 or 0 from the tile's power unless a force value is set; Set is called
                    // only when the value differs, so an unchanged model is not touched each
                    // frame.
                    float power = ForcePower >= 0 ? ForcePower : _m.IsPowered(e.I) ? 1f : 0f;
                    if (!Mathf.Approximately(e.Inst.Powered, power)) e.Inst.Set(power, 0f, 0f);
                }
        }

        /// <summary>
        /// Lists the anchor tile and instance of every live model, or only those of one spec when a
        /// spec is passed.
        /// </summary>
        public List<KeyValuePair<Vector2Int, BuildingInstance>> Stations(CivicSpec only = null)
        {
            List<KeyValuePair<Vector2Int, BuildingInstance>> list = new List<KeyValuePair<Vector2Int, BuildingInstance>>();
            foreach (Dictionary<int, Entry> entries in _chunks.Values)
                foreach (Entry e in entries.Values)
                    if (e.Inst != null && (only == null || e.Spec == only))
                        list.Add(new KeyValuePair<Vector2Int, BuildingInstance>(new Vector2Int(e.X, e.Y), e.Inst));
            return list;
        }

        // The anchor tile of the nearest civic model the ray hits.
        public bool PickTile(Ray ray, out int x, out int y, out float distance)
        {
            x = y = -1;
            distance = 0f;
            if (!Active) return false;
            // RaycastAll returns hits in no set order, hence the search for the smallest distance.
            RaycastHit[] hits = Physics.RaycastAll(ray, 5000f);
            float best = float.MaxValue;
            bool found = false;
            foreach (RaycastHit hit in hits)
            {
                // Searching the parents lets colliders on model children or on the slab find their
                // tag.
                CityCivicTag tag = hit.collider.GetComponentInParent<CityCivicTag>();
                if (tag != null && hit.distance < best)
                {
                    best = hit.distance;
                    x = tag.X;
                    y = tag.Y;
                    found = true;
                }
            }
            // When nothing is hit, distance is float.MaxValue.
            distance = best;
            return found;
        }

        public string Summary()
        {
            int count = 0;
            foreach (Dictionary<int, Entry> entries in _chunks.Values) count += entries.Count;
            if (!Active) return "civic proof off";
            return "civic buildings: " + count.ToString() + " (selection mode " + Selection.ToString() + ")";
        }

        /// <summary>
        /// One entry per anchor tile; the fields record the inputs of the last build so that Add
        /// can test staleness.
        /// </summary>
        sealed class Entry
        {
            public int I;
            public int X;
            public int Y;
            public int Yaw;
            public ulong DriveSig;
            public ulong LibSig;
            public bool Matched;
            public float FloorY;
            public Vector3 Centre;
            public BuildingInstance Inst;
            public GameObject Slab;
            public CivicSpec Spec;
            /// <summary>
            /// Starts at -1 while the epoch starts at 0, so a new entry never counts as already
            /// fitted.
            /// </summary>
            public int FitEpoch = -1;
        }
    }
}
