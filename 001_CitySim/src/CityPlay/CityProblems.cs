using System;
using CitySim.Simulation.Cities;
using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>Reads <c>Resources/City/problems.json</c>: the twelve per building problems the renderer marks,
    /// their labels, severities and thresholds, and the icon settings.</summary>
    public static class CityProblems
    {
        /// <summary>Number of problems, one bit each.</summary>
        public const int Count = 12;

        // The ids in bit order, matching P.
        private static readonly string[] Ids =
        {
            "fire", "flood", "shutdown", "no_power", "abandoned", "no_water",
            "crime", "pollution", "no_police", "no_fire_cover", "long_commute", "no_route",
        };

        /// <summary>Bit index; a building's mask is <c>1 &lt;&lt; (int)P.X</c>.</summary>
        public enum P { Fire, Flood, ShutDown, NoPower, Abandoned, NoWater, Crime, Pollution, NoPolice, NoFireCover, LongCommute, NoRoute, Severe = Fire, NoPath = NoRoute }

        [Serializable]
        public sealed class Def
        {
            public string id = "";
            public string label = "";
            public string layer = "";
            /// <summary>Zone letters this applies to (R/C/I).</summary>
            public string classes = "RCI";
            public int severity = 1;
            /// <summary>Cell value above which the problem shows.</summary>
            public int above = -1;
            /// <summary>
            /// With the default of -1 for above and at_most, crime and pollution flag any reading
            /// above -1, while police and fire cover flag only readings of -1 or less.
            /// </summary>
            public int at_most = -1;
            public int min_level = 1;
            /// <summary>Require a police/fire station tile: with none, 0-level publics are the expected state, not a problem.</summary>
            public bool needs_station;
            public bool needs_supply;
        }

        [Serializable]
        public sealed class Icons
        {
            public float snooze_game_days = 1f;
            public float marker_px = 28f;
            public float min_world_tiles = 0.3f;
            public float fade_from_tiles = 100f;
            public float fade_to_tiles = 220f;
            public float shrink_at_fade = 0.55f;
            public float bob_share = 0.07f;
            public float hover_tiles = 0.12f;
            /// <summary>Approach height in tiles, by zone level 1..4.</summary>
            public float[] height_by_level_tiles = { 0.8f, 1f, 1.6f, 3.5f };
            public float height_other_tiles = 0.6f;
            public float height_per_extra_footprint_tiles = 0.3f;
            public string amber = "#F5B028";
            public string red = "#E5473C";
            public float rescan_min_seconds = 0.5f;
            public int max_drawn = 4000;
            /// <summary>Map cells scanned per frame.</summary>
            public int scan_tiles_per_frame = 16384;
        }

        [Serializable]
        sealed class Table
        {
            public Icons icons = new Icons();
            public Def[] problems = new Def[0];
        }

        static Def[] _defs;
        static Icons _icons;

        /// <summary>The icon settings.</summary>
        public static Icons Cfg { get { Ensure(); return _icons; } }
        public static Def DefOf(P p) { Ensure(); return _defs[(int)p]; }
        public static int Bit(P p) { return 1 << (int)p; }

        static void Ensure()
        {
            // This loads once. A missing or unreadable file still leaves the defaults in place, so
            // the load is never retried and the error is logged only once.
            if (_defs != null) return;
            var t = new Table();
            var asset = Resources.Load<TextAsset>("City/problems");
            if (asset != null)
            {
                try { t = JsonUtility.FromJson<Table>(asset.text); }
                catch (Exception e) { Debug.LogError("problems.json unreadable: " + e.Message); }
            }
            else Debug.LogError("problems.json not found under Resources/City");
            _icons = t.icons ?? new Icons();
            var defs = new Def[Count];
            for (int i = 0; i < Count; i++)
            {
                // Each id starts with a default entry labelled by its id. A JSON entry with the
                // same id replaces it whole, the last such entry wins, and entries with unknown
                // ids are ignored.
                defs[i] = new Def { id = Ids[i], label = Ids[i] };
                if (t.problems != null)
                    foreach (var p in t.problems)
                        if (p != null && p.id == Ids[i]) defs[i] = p;
            }
            _defs = defs;
        }

        /// <summary>The highest severity among the mask's problems, 0 for none.</summary>
        public static int Severity(int mask)
        {
            Ensure();
            int m = 0;
            for (int i = 0; i < Count; i++)
                if ((mask & (1 << i)) != 0) m = Math.Max(m, _defs[i].severity);
            return m;
        }

        /// <summary>The problem mask of the building at map index <paramref name="ai"/>, 0 for anything that is not a building.
        /// Fire and flood are read over the building's footprint.</summary>
        public static int Mask(City s, int ai)
        {
            Ensure();
            var map = s.Map;
            if (ai < 0 || ai >= map.Kind.Length) return 0;
            var kind = map.Kind[ai];
            // Buildings only; roads and land parcels don't have these readings.
            if ((int)kind < (int)TileKind.Developed) return 0;
            // The map index is y * size + x.
            int size = map.Size, x = ai % size, y = ai / size, m = 0;
            // A building under construction can still burn, flood, shut down or be abandoned. It
            // is spared only the power, water and zone checks.
            bool placed = map.State[ai] != BuildingState.Construction;
            int w = Math.Max(1, (int)map.Footprint[ai]), d = w;
            // For these services the depth comes from Variant while the width stays the footprint.
            // With footprint 2 and variant 3, the cells scanned are x..x+1 and y-2..y.
            if (kind == TileKind.PoliceStation || kind == TileKind.FireStation || kind == TileKind.Hospital) d = Math.Max(1, (int)map.Variant[ai]);
            var dis = s.Disasters;
            // A building's footprint reaches back from its anchor towards y-1, so fire and flood on those cells are the same building's problem.
            for (int yy = y - d + 1; yy <= y; yy++)
                for (int xx = x; xx < x + w; xx++)
                {
                    // Footprint cells off the map edge are skipped rather than wrapped into the
                    // neighbouring row.
                    if (xx < 0 || yy < 0 || xx >= size || yy >= size) continue;
                    int j = yy * size + xx;
                    if (dis.Burning[j]) m |= Bit(P.Fire);
                    if (dis.Flooded[j]) m |= Bit(P.Flood);
                }
            // Shutdown counts only for buildings that age.
            if (s.Ageing.Ages(x, y) && s.IsShutDown(x, y)) m |= Bit(P.ShutDown);
            if (map.State[ai] == BuildingState.Abandoned) m |= Bit(P.Abandoned);
            if (placed && kind != TileKind.Substation && !map.IsPowered(ai)) m |= Bit(P.NoPower);
            // With no water supply anywhere there is no "no water" problem; the water facilities themselves are exempt.
            if (placed && s.Water.TotalSupply > 0 && !map.IsWatered(ai) && kind != TileKind.WaterPump && kind != TileKind.WaterTower && kind != TileKind.WaterTreatment && kind != TileKind.Reservoir) m |= Bit(P.NoWater);
            if (kind == TileKind.Developed && placed)
            {
                var cls = Zones.ClassOf(map.Zone[ai]);
                // Any class that is neither residential nor commercial is matched against 'I'.
                char ch = cls == ZoneClass.Residential ? 'R' : cls == ZoneClass.Commercial ? 'C' : 'I';
                var def = _defs[(int)P.Crime];
                if (def.classes.IndexOf(ch) >= 0 && map.Crime.AtTile(x, y) > def.above) m |= Bit(P.Crime);
                def = _defs[(int)P.Pollution];
                if (def.classes.IndexOf(ch) >= 0 && map.Pollution.AtTile(x, y) > def.above) m |= Bit(P.Pollution);
                def = _defs[(int)P.NoPolice];
                if (def.classes.IndexOf(ch) >= 0 && map.Level[ai] >= def.min_level
                    && (!def.needs_station || s.Services.PoliceTiles > 0) && map.Police.AtTile(x, y) <= def.at_most) m |= Bit(P.NoPolice);
                def = _defs[(int)P.NoFireCover];
                if (def.classes.IndexOf(ch) >= 0 && map.Level[ai] >= def.min_level
                    && (!def.needs_station || s.Services.FireTiles > 0) && map.Fire.AtTile(x, y) <= def.at_most) m |= Bit(P.NoFireCover);
                var tr = s.Traffic;
                if (tr.Active)
                {
                    // An unreachable building reads as no route, never as a long commute.
                    if (tr.Result(ai) == 2) m |= Bit(P.NoRoute);
                    else
                    {
                        int tenths = tr.JourneyTenths(ai, 0);
                        // A negative value means no journey reading. The limit is in minutes, so
                        // it is scaled to tenths: a 30-minute limit flags 301 tenths but not 300.
                        if (tenths >= 0 && tenths > tr.LimitMinutes(map.Level[ai], cls) * 10) m |= Bit(P.LongCommute);
                    }
                }
            }
            return m;
        }
    }
}
