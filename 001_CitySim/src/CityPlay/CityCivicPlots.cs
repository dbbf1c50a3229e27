using System;
using System.Collections.Generic;
using CitySim.Buildings;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;
using UnityEngine;
namespace CitySim.CityPlay
{
    /// <summary>
    /// The civic plots. A matched plot's tiles are forced to the fronting
    /// street's pavement top, less the gate attachment's rise and the
    /// clearance, so the front door meets paved ground with no step.
    /// </summary>
    public sealed class CityCivicPlots
    {
        public CityStreets Streets;
        /// <summary>The civic kinds that get a plot, by kind, not by name.</summary>
        public static bool Applies(TileKind k)
        {
            // Relies on Police through CityHall being contiguous in TileKind; any kind added
            // inside that range also gets a plot.
            return k == TileKind.Hospital
                || (k >= TileKind.PoliceStation && k <= TileKind.CityHall);
        }
        public sealed class Plot { public int Chunk; public int Ax, Ay, Fp, Yaw;
            public bool Matched; public float Datum, Pave, RiseM, GateU, SampleU;
            public string Attachment;
            // Cut and fill at the datum, and why the match failed.
            public float MaxCutM, MaxFillM;
            public string Why;
            public DrivewayPlan Drive;
            public RecessOpening Opening;
            public List<RecessOpening> Extra;
            /// <summary>There is a built drive here, not just a candidate.</summary>
            public bool DriveBuilt { get { return Drive != null && Drive.Why == null && !Drive.Flat; } }
            public string OpeningWhy; public bool Panel; }
        private readonly CityGame _g;
        private CityMap _m;
        /// <summary>
        /// Keyed by the plot's corner tile index, ay * Size + ax, which is also its keep-clear key
        /// in Streets.
        /// </summary>
        private readonly Dictionary<int, Plot> _plots = new Dictionary<int, Plot>();
        /// <summary>
        /// Per chunk, the plot keys that Match recorded since that chunk's last Begin; End drops
        /// the chunk's plots missing from it.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> _seen = new Dictionary<int, HashSet<int>>();

        // A/B toggle for the QC capture (../docs/49.md): 1 forces the match
        // on ignoring the shipped default, 0 forces it off.
        public static int ModeOverride = -1;
        public bool Enabled { get {
            return ModeOverride < 0 ? _g.Data.Int("grading.civic_plot_match") == 1
                : ModeOverride == 1; } }

        public CityCivicPlots(CityGame g) { _g = g; _m = g.Sim.Map; }

        public void Rebind()
        {
            // Unforce must run before _m is replaced, because it indexes tiles with the old map's
            // size.
            foreach (var pair in _plots)
            {
                Unforce(pair.Value);
                if (Streets != null) Streets.SetKeepClear(pair.Key, null);
            }
            _plots.Clear(); _seen.Clear(); _m = _g.Sim.Map;
            if (CityGrading.Current != null) CityGrading.Current.Invalidate();
        }

        public void Begin(int chunk)
        {
            HashSet<int> seen;
            if (!_seen.TryGetValue(chunk, out seen)) { seen = new HashSet<int>(); _seen[chunk] = seen; }
            // Without a Begin for a chunk, Match records nothing for it, and End for that chunk
            // drops nothing.
            seen.Clear();
        }
        /// <summary>Ends a visible chunk's pass: a plot of the chunk that the
        /// pass did not see has lost its model, so it is unforced and its
        /// keep-clear sector dropped.</summary>
        public void End(int chunk, bool visible)
        {
            // Only a visible pass can drop plots; a hidden chunk keeps its forced tiles.
            if (!visible) return;
            HashSet<int> seen;
            if (!_seen.TryGetValue(chunk, out seen)) return;
            // Keys are gathered first because removing from _plots while enumerating it would
            // throw.
            List<int> dead = null;
            foreach (KeyValuePair<int, Plot> pair in _plots)
            {
                if (pair.Value.Chunk != chunk) continue;
                if (!seen.Contains(pair.Key)) (dead ?? (dead = new List<int>())).Add(pair.Key);
            }
            if (dead == null) return;
            bool changed = false;
            foreach (int key in dead)
            {
                changed |= Unforce(_plots[key]);
                if (Streets != null && Streets.SetKeepClear(key, null)) changed = true;
                _plots.Remove(key);
            }
            if (changed && CityGrading.Current != null) CityGrading.Current.Invalidate();
        }

        /// <summary>The facing of a plot with corner (ax,ay) and footprint
        /// fp, from the sides that have a road along them.</summary>
        public static int FacingSteps(CityMap m, int ax, int ay, int fp)
        {
            // The footprint spans rows ay-fp+1 to ay. With ay=10 and fp=3 that is rows 8..10, so
            // north probes row 11 and south probes row 7.
            int y0 = ay - fp + 1;
            bool north = false, south = false, west = false, east = false;
            for (int dx = 0; dx < fp; dx++)
            {
                north |= Road(m, ax + dx, ay + 1);
                south |= Road(m, ax + dx, y0 - 1);
                west |= Road(m, ax - 1, y0 + dx);
                east |= Road(m, ax + fp, y0 + dx);
            }
            return HouseModels.Facing(north, west, south, east);
        }
        private static bool Road(CityMap m, int x, int y)
        {
            // A neighbour outside the map counts as no road.
            return m.InBounds(x, y) && m.IsRoadLike(y * m.Size + x);
        }

        /// <summary>The first gate attachment the model declares, the vehicle
        /// entrance first, and its local position; null when it declares
        /// none.</summary>
        public static string GateOf(BuildingPackage pkg, out Vector3 local)
        {
            // Order of preference: the first name the model declares wins.
            foreach (string name in new[] { "ap_vehicle_entrance_00", "ap_entrance_00", "ap_entrance_01" })
            {
                if (pkg.Attachments.TryGetValue(name, out local)) return name;
            }
            local = Vector3.zero;
            return null;
        }
        public Plot PlotAt(int ax, int ay)
        {
            Plot p; return _plots.TryGetValue(ay * _m.Size + ax, out p) ? p : null;
        }
        public bool IsMatched(int ax, int ay)
        {
            Plot p = PlotAt(ax, ay);
            return p != null && p.Matched;
        }
        public IEnumerable<Plot> All { get { return _plots.Values; } }

        /// <summary>Match the plot at its corner (ax,ay) facing yaw: force the
        /// tiles to the pavement and draw the keep-clear sector. False when a
        /// condition fails, with the reason in the plot's Why.</summary>
        public bool Match(int chunk, int ax, int ay, int fp, int yaw,
            BuildingPackage pkg, float clearanceTiles, out float datum,
            float gateSpanM = 0f, CivicSpec spec = null)
        {
            datum = 0f;
            int tile = ay * _m.Size + ax;
            HashSet<int> seen;
            // Recorded before any check, so a plot that fails here survives End with its Why
            // readable.
            if (_seen.TryGetValue(chunk, out seen)) seen.Add(tile);
            Plot p;
            if (!_plots.TryGetValue(tile, out p))
            {
                p = new Plot();
                _plots[tile] = p;
            }
            if (p.Matched && p.Fp != fp && Unforce(p) && CityGrading.Current != null)
                CityGrading.Current.Invalidate();
            // Set before the checks so a failed plot still reports its current footprint and
            // facing.
            p.Chunk = chunk; p.Ax = ax; p.Ay = ay; p.Fp = fp; p.Yaw = yaw;
            if (!Enabled) return Fail(p, "street-matched plots are off");
            if (Streets == null || !Streets.On) return Fail(p, "no street look");

            int ay0 = ay - fp + 1;
            // Rows grow toward -z. With ay=10 and fp=3, ay0=8 and cz = Z1 - 9.5, the middle of
            // rows 8..10.
            float cx = _g.X0 + ax + fp * 0.5f, cz = _g.Z1 - ay0 - fp * 0.5f;
            Quaternion rot = Quaternion.Euler(0f, 180f + 90f * yaw, 0f);
            Vector3 fwd = rot * Vector3.back;
            // Rounding snaps the facing to a unit axis and drops float noise from the rotation.
            Vector2 f2 = new Vector2(Mathf.Round(fwd.x), Mathf.Round(fwd.z));
            Vector2 l2 = new Vector2(-f2.y, f2.x);
            float u = 0f, gateRise = 0f;
            string gate = "frontage middle";
            if (pkg != null)
            {
                Vector3 local;
                gate = GateOf(pkg, out local);
                if (gate == null) return Fail(p, "the model has no entrance attachment");
                Vector3 o = rot * new Vector3(local.x, 0f, local.z);
                // u is the gate's lateral offset from the plot centre, measured along l2 in tiles.
                u = o.x * l2.x + o.z * l2.y;
                gateRise = local.y;
            }
            // A factor of 16 converts height units to metres, as in the cut and fill check below.
            p.Attachment = gate; p.GateU = u; p.RiseM = gateRise * 16f;
            float half = fp * 0.5f;
            // The attachment's line first, then alternating lateral offsets in
            // 0.1 tile steps, staying inside the frontage; the first pavement
            // the probe finds is taken.
            float pave = 0f; bool take = false; float sampleU = 0f;
            for (int i = 0; i <= fp * 10 && !take; i++)
            {
                // With integer (i+1)/2, the offsets run 0, +0.1, -0.1, +0.2, -0.2 and so on.
                float ou = i == 0 ? 0f : ((i + 1) / 2) * 0.1f * ((i % 2) == 1 ? 1f : -1f);
                float s = u + ou;
                if (Mathf.Abs(s) > half - 0.02f) continue;
                // Probes 0.0125 tile past the front edge, on the street side.
                float qx = cx + f2.x * (half + 0.0125f) + l2.x * (u + ou);
                float qz = cz + f2.y * (half + 0.0125f) + l2.y * (u + ou);
                if (Streets.PavementTop(qx, qz, out pave)) { take = true; sampleU = u + ou; }
            }
            if (!take) return Fail(p, "no street pavement on the frontage");
            p.Pave = pave; p.SampleU = sampleU;
            // Sets the model base so the gate sits the clearance below the pavement. With pave
            // 2.0, rise 0.05 and clearance 0.01, the datum is 1.94.
            float datum2 = pave - gateRise - clearanceTiles;
            // The forcing may not cut or fill the ground under the plot more
            // than this far, measured at the datum on a 13x13 grid over the
            // footprint.
            int levels = _g.Data.Int("grading.max_levels");
            // Each level allows 8 m; 3 levels give a 24 m limit.
            float limitM = levels * 8;
            float maxCut = 0f, maxFill = 0f;
            // i/12 runs from 0 to 1, so the grid includes both edges of the footprint.
            for (int j = 0; j < 13; j++)
                for (int i = 0; i < 13; i++)
                {
                    // A positive e means ground above the datum, which is cut; a negative e is
                    // fill.
                    float e = _g.Field.HeightAt(
                        cx - fp * 0.5f + fp * i / 12f, cz - fp * 0.5f + fp * j / 12f, true)
                        - datum2;
                    if (e * 16f > maxCut) maxCut = e * 16f;
                    if (-e * 16f > maxFill) maxFill = -e * 16f;
                }
            p.MaxCutM = maxCut; p.MaxFillM = maxFill;
            // Strict comparison: a plot exactly at the limit still matches.
            if (maxCut > limitM || maxFill > limitM)
                return Fail(p, "the plot would cut or fill more than " +
                    limitM.ToString() + " m");
            p.Datum = datum2;
            p.Matched = true; p.Why = null;
            datum = datum2;
            bool changed = false;
            for (int dy = 0; dy < fp; dy++)
                for (int dx = 0; dx < fp; dx++)
                {
                    int key = _m.Index(ax + dx, ay - dy);
                    // Writes only a new tile, a datum that moved by more than 1e-5 or an unmarked
                    // tile, so re-matching an unchanged plot does not invalidate grading each
                    // pass.
                    float prev; if (!CityGrading.ForcedPads.TryGetValue(key, out prev)
                            || Mathf.Abs(prev - datum2) > 1E-5f
                            || !CityGrading.PlotTiles.Contains(key))
                    { CityGrading.ForcedPads[key] = datum2; CityGrading.PlotTiles.Add(key); changed = true; }
                }
            // The keep-clear span: the declared gate span when given, else
            // the data default.
            float half2 = gateSpanM > 0f ? gateSpanM
                : _g.Data.Int("grading.civic_gate_keep_clear_m");
            // half2 is a full width in metres centred on u. 8 m gives U0..U1 = u ± 0.25 tile. S
            // runs from 0.05 tile inside the front edge to 0.375 tile into the street.
            var sector = new CityStreets.KeepClear
            {
                O = new Vector2(cx, cz), F = f2, L = l2,
                U0 = u - half2 / 32f, U1 = u + half2 / 32f,
                S0 = half - 0.05f, S1 = half + 0.375f
            };
            if (Streets.SetKeepClear(tile, sector)) changed = true;
            // Trial receives the floor at datum plus clearance, and the clearance in metres.
            if (spec != null && spec.Key == "c4") changed |= Trial(p, pkg, rot,
                new Vector2(cx, cz), f2, l2, half, datum2 + clearanceTiles,
                clearanceTiles * 16f);
            if (changed && CityGrading.Current != null) CityGrading.Current.Invalidate();
            return true;
        }

        private bool Fail(Plot p, string why)
        {
            bool changed = Unforce(p);
            p.Matched = false; p.Why = why;
            p.Drive = null; p.Opening = null; p.OpeningWhy = null;
            // The plot stays in _plots after a failure so its Why can still be queried.
            if (Streets != null && Streets.SetKeepClear(p.Ay * _m.Size + p.Ax, null)) changed = true;
            if (changed && CityGrading.Current != null) CityGrading.Current.Invalidate();
            return false;
        }

        private bool Unforce(Plot p)
        {
            bool changed = false;
            // An unmatched plot forced nothing, so it clears nothing, not even panel tiles.
            if (!p.Matched) return false;
            for (int dy = 0; dy < p.Fp; dy++)
                for (int dx = 0; dx < p.Fp; dx++)
                {
                    int key = _m.Index(p.Ax + dx, p.Ay - dy);
                    // A pad is removed only when the tile was marked as a plot tile.
                    if (CityGrading.PlotTiles.Remove(key))
                    { CityGrading.ForcedPads.Remove(key); changed = true; }
                    if (CityGrading.PanelTiles.Remove(key)) changed = true;
                }
            p.Matched = false; p.Panel = false;
            return changed;
        }

        /// <summary>Signature of the built drive over a tile, 0 where none is
        /// built.</summary>
        public ulong DriveSigAt(int ax, int ay)
        {
            Plot p = PlotAt(ax, ay);
            return p != null && p.Matched && p.DriveBuilt ? p.Drive.Sig : 0UL;
        }
        /// <summary>Extra openings for the plot at (ax,ay), collected with its
        /// own opening by CollectOpenings.</summary>
        public void SetExtraOpenings(int ax, int ay, List<RecessOpening> list)
        {
            Plot p = PlotAt(ax, ay);
            if (p != null) p.Extra = list;
        }
        /// <summary>The built drive over a tile, or null if the plot is
        /// unmatched or has no built drive.</summary>
        public DrivewayPlan DriveAt(int ax, int ay)
        {
            Plot p = PlotAt(ax, ay);
            return p != null && p.Matched && p.DriveBuilt ? p.Drive : null;
        }

        /// <summary>Every matched plot's road-edge opening for a chunk, then
        /// the extra openings of the chunk's plots.</summary>
        public void CollectOpenings(int chunk, List<RecessOpening> into)
        {
            // Two passes, so every own opening of the chunk comes before any extra opening.
            foreach (Plot p in _plots.Values)
                if (p.Chunk == chunk && p.Matched && p.Opening != null) into.Add(p.Opening);
            foreach (Plot p in _plots.Values)
                if (p.Chunk == chunk && p.Extra != null) into.AddRange(p.Extra);
        }

        /// <summary>The c4 trial: mark or clear the plot's panel tiles, then
        /// plan the driveway, its side taken from the model's right, and its
        /// opening.</summary>
        private bool Trial(Plot p, BuildingPackage pkg, Quaternion rot, Vector2 ce,
            Vector2 f2, Vector2 l2, float half, float floorY, float clearanceM)
        {
            bool changed = false;
            GameData d = _g.Data;
            bool panels = CoalTrial.PanelsOn(d), driveway = CoalTrial.DrivewayOn(d);
            CoalTrial panelsS = panels | driveway ? CoalTrial.Read(d) : null;
            for (int dy = 0; dy < p.Fp; dy++)
                for (int dx = 0; dx < p.Fp; dx++)
                {
                    int key = _m.Index(p.Ax + dx, p.Ay - dy);
                    // Panel tiles are set or cleared on every match, so a data toggle takes effect
                    // on the next pass.
                    if (panels) { if (CityGrading.PanelTiles.Add(key)) changed = true; }
                    else if (CityGrading.PanelTiles.Remove(key)) changed = true;
                }
            p.Panel = panels;
            if (panels)
            {
                CityGrading.PanelMaterial = pkg.Material;
                CityGrading.PanelCell = CoalDriveway.AtlasCell(pkg, "stone");
                CityGrading.PanelSettings = panelsS;
            }
            // Cleared before planning, so a driveway that is off leaves no stale plan or opening.
            p.Drive = null; p.Opening = null; p.OpeningWhy = null;
            if (!driveway) return changed;
            // +1 when the model's right lies along l2, otherwise -1.
            float sign = Vector3.Dot(rot * Vector3.right,
                new Vector3(l2.x, 0f, l2.y)) >= 0f ? 1f : -1f;
            var plan = DrivewayPlan.Make(Streets, ce, f2, l2, half, sign,
                floorY, clearanceM, panelsS);
            p.Drive = plan;
            // A failed or flat plan stays in Drive but gets no opening, and DriveBuilt is false.
            if (plan.Why != null || plan.Flat) return changed;
            p.Opening = MakeOpening(p, plan, ce, f2, l2, half, sign,
                out p.OpeningWhy);
            return changed;
        }

        private RecessOpening MakeOpening(Plot p, DrivewayPlan plan,
            Vector2 ce, Vector2 f2, Vector2 l2, float half, float sign,
            out string why)
        {
            why = null;
            CoalTrial S = plan.S;
            // The profile spans are in model units centred on 32, 16 per tile. X0=40 gives U0 =
            // 0.5 * sign.
            float U0 = sign * (S.X0 - 32f) / 16f, U1 = sign * (S.X1 - 32f) / 16f;
            float depth = S.Depth / 16f;
            Vector2 q = ce + f2 * half + l2 * U0, r = ce + f2 * half + l2 * U1;
            Vector2 s = ce + f2 * (half - depth) + l2 * U0,
                t = ce + f2 * (half - depth) + l2 * U1;
            // Axis-aligned bounds of the four corners of the opening.
            float x0 = Mathf.Min(Mathf.Min(q.x, r.x), Mathf.Min(s.x, t.x));
            float x1 = Mathf.Max(Mathf.Max(q.x, r.x), Mathf.Max(s.x, t.x));
            float z0 = Mathf.Min(Mathf.Min(q.y, r.y), Mathf.Min(s.y, t.y));
            float z1 = Mathf.Max(Mathf.Max(q.y, r.y), Mathf.Max(s.y, t.y));
            int gi = Mathf.FloorToInt((x0 + x1) * 0.5f - _g.X0);
            int gj = Mathf.FloorToInt(_g.Z1 - (z0 + z1) * 0.5f);
            const float eps = 1E-4f;
            // The opening must fit within a single tile, with a 1e-4 tolerance.
            if (x0 < _g.X0 + gi - eps || x1 > _g.X0 + gi + 1 + eps
                || z0 < _g.Z1 - gj - 1 - eps || z1 > _g.Z1 - gj + eps)
            { why = "the opening crosses a tile edge"; return null; }
            // The tile must lie within columns ax..ax+fp-1 and rows ay-fp+1..ay.
            if (gi < p.Ax || gi >= p.Ax + p.Fp || gj > p.Ay || gj <= p.Ay - p.Fp)
            { why = "the opening is outside the plot's tiles"; return null; }
            // The street tile is one step along f2; the row sign flips because rows grow toward
            // -z.
            int streetX = gi + Mathf.RoundToInt(f2.x);
            int streetY = gj - Mathf.RoundToInt(f2.y);
            int sx = gi - streetX, sy = gj - streetY;
            // Dir is 0, 1, 2 or 3 for a street at row+1, column-1, row-1 or column+1.
            int dir = sx == 0 ? (sy < 0 ? 0 : 2) : (sx > 0 ? 1 : 3);
            bool longAlongX = dir == 0 || dir == 2;
            // P0 runs from the bottom of the drive to its top, in metres; the 0.02 offset is
            // removed before converting to tiles.
            float bottomY = plan.FloorY + (plan.P0[0] - 0.02f) / 16f;
            float topY = plan.FloorY + (plan.P0[plan.P0.Length - 1] - 0.02f) / 16f;
            float lowU = longAlongX ? q.x : q.y, highU = longAlongX ? r.x : r.y;
            // FaceBottomY is the height at the low-U end, which is q's end when q is the lower
            // one.
            bool bottomLow = lowU <= highU;
            return new RecessOpening
            {
                HouseX = gi, HouseY = gj,
                Gi = (int)_g.X0 + gi, Gj = (int)_g.Z1 - gj - 1,
                StreetX = streetX, StreetY = streetY, Dir = dir,
                X0 = x0, X1 = x1, Z0 = z0, Z1 = z1,
                U0 = Mathf.Min(lowU, highU), U1 = Mathf.Max(lowU, highU),
                FaceBottomY = bottomLow ? bottomY : topY,
                FaceBottomY1 = bottomLow ? topY : bottomY
            };
        }
    }
}
