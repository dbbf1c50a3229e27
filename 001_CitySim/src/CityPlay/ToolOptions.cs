using System;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;
using UnityEngine;

namespace CitySim.CityPlay {
    /// <summary>The zone tool's road settings: the grid's block size, optional outer closing edge,
    /// and the chosen road pipes, with the player's last choices kept in PlayerPrefs. The minimum
    /// size and the block size list come from the production data.</summary>
    public static class ToolOptions {
        /// <summary>
        /// These built-in values stay when the data lacks zone_streets.default_preset.
        /// </summary>
        static int[] _presets = { 1, 2, 3, 4, 6 };
        static int _defaultPreset = 3;
        static bool _defaultClose, _defaultPipes;
        static bool _read;
        static int _preset;
        static bool _close, _pipes;

        const string PresetKey = "citysim.block_preset";
        const string CloseKey = "citysim.block_close_edge";
        const string PipesKey = "citysim.block_pipes";

        /// <summary>The record's own values, read at game start (before any PlayerPrefs read).</summary>
        public static void Init(GameData d) {
            if(d == null || !d.Has("zone_streets.default_preset")) return;
            _presets = ZoneStreetsCommand.Presets(d);
            _defaultPreset = ZoneStreetsCommand.DefaultPreset(d);
            _defaultClose = ZoneStreetsCommand.DefaultCloseEdge(d);
            _defaultPipes = ZoneStreetsCommand.DefaultPipes(d);
            _read = false;                      // re-read with the record's choices as defaults
        }

        static void Read() {
            if(_read) return;
            _read = true;
            _preset = _defaultPreset;
            _close = _defaultClose;
            _pipes = _defaultPipes;
            // Mode and snap also reset to 0 and false before the stored choices are read.
            _mode = 0;
            _snap = false;
            try {
                if(PlayerPrefs.HasKey(PresetKey)) _preset = PlayerPrefs.GetInt(PresetKey);
                if(PlayerPrefs.HasKey(CloseKey)) _close = PlayerPrefs.GetInt(CloseKey) == 1;
                if(PlayerPrefs.HasKey(PipesKey)) _pipes = PlayerPrefs.GetInt(PipesKey) == 1;
                if(PlayerPrefs.HasKey(ModeKey)) _mode = PlayerPrefs.GetInt(ModeKey);
                if(PlayerPrefs.HasKey(SnapKey)) _snap = PlayerPrefs.GetInt(SnapKey) == 1;
            } catch(Exception) { }
            // A stored preset missing from the list falls back to the default. 0, meaning off, is
            // always allowed.
            if(_preset != 0 && Array.IndexOf(_presets, _preset) < 0) _preset = _defaultPreset;
            // There are four modes, matching ModeNames and CycleMode's % 4.
            if(_mode < 0 || _mode > 3) _mode = 0;
        }

        static void Save(string key, int v) {
            if(!Persist) return;
            try { PlayerPrefs.SetInt(key, v); PlayerPrefs.Save(); } catch(Exception) { }
        }

        public static int BlockPreset {
            get { Read(); return _preset; }
            // The setter stores any value. Only the first Read validates it.
            set { Read(); _preset = value; Save(PresetKey, value); }
        }

        public static bool CloseEdge {
            get { Read(); return _close; }
            set { Read(); _close = value; Save(CloseKey, value ? 1 : 0); }
        }

        public static bool Pipes {
            get { Read(); return _pipes; }
            set { Read(); _pipes = value; Save(PipesKey, value ? 1 : 0); }
        }

        /// <summary>The preset a committed road region uses: the player's choice, or the default
        /// when grids are switched off.</summary>
        public static int GridPreset {
            get {
                int p = BlockPreset;
                if(p > 0) return p;
                // When both the choice and the default are off, the first listed preset is used.
                return _defaultPreset > 0 ? _defaultPreset : _presets[0];
            }
        }

        public static int[] PresetChoices {
            get {
                int[] c = new int[_presets.Length + 1];
                Array.Copy(_presets, c, _presets.Length);
                // Off is last, so cycling runs through the sizes and then off.
                c[_presets.Length] = 0;          // off
                return c;
            }
        }

        public static string PresetName(int preset) {
            // 3 gives "3x3", and 0 or below gives "Off".
            return preset <= 0 ? "Off" : preset + "x" + preset;
        }

        public static void CyclePreset(int dir) {
            int[] c = PresetChoices;
            int i = Array.IndexOf(c, BlockPreset);
            // A preset not in the list restarts the cycle from the first entry.
            if(i < 0) i = 0;
            // The double modulo keeps a negative dir in range: i 0, dir -1 and 6 choices give ((-1
            // % 6) + 6) % 6 = 5, the off entry.
            BlockPreset = c[((i + dir) % c.Length + c.Length) % c.Length];
        }

        /// <summary>When false, choices change in memory only and nothing is written to PlayerPrefs.</summary>
        public static bool Persist = true;

        public static RoadMode Mode {
            get { Read(); return (RoadMode)_mode; }
            set { Read(); _mode = (int)value; Save(ModeKey, _mode); }
        }
        public static bool Snap {
            get { Read(); return _snap; }
            set { Read(); _snap = value; Save(SnapKey, value ? 1 : 0); }
        }
        public static void CycleMode(int dir) {
            // This uses the same wrap as CyclePreset: Line stepped back by 1 gives Grid.
            Mode = (RoadMode)((((int)Mode + dir) % 4 + 4) % 4);
        }

        public static string[] ModeNames = { "Line", "L-shape", "Box", "Grid" };
        static int _mode;
        static bool _snap;
        const string ModeKey = "citysim.road_mode", SnapKey = "citysim.road_snap";
    }
}
