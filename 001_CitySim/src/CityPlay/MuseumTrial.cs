using System;
using CitySim.Buildings;
using CitySim.Simulation.Cities;
using UnityEngine;

namespace CitySim.CityPlay {
    /// <summary>The MU1 museum trial switch.</summary>
    public static class MuseumTrial {
        static bool _read;
        static bool _on;

        /// <summary>-museumtrial 1 (or on, true) places the MU1 museum on its tile.</summary>
        public static bool On {
            // The flag is read once and cached. A later -museumtrial overrides an earlier one, and
            // a flag given as the last argument has no value and is ignored. Values are compared
            // in lower case, so "ON" and "True" count.
            get { if(!_read) { _read = true; string[] a = Environment.GetCommandLineArgs();
                    for(int i = 0; i + 1 < a.Length; i++) if(a[i] == "-museumtrial") { string v = a[i + 1].ToLowerInvariant();
                        _on = (v == "1" || v == "on" || v == "true"); } } return _on; }
        }

        /// <summary>
        /// The key is trimmed and lower-cased before the compare, so " MU1 " matches "mu1". A null
        /// key returns null.
        /// </summary>
        public static CivicSpec ByKey(string key) { if(!On || key == null || Spec.Key != key.Trim().ToLowerInvariant()) return null; return Spec; }
        public static CivicSpec ByTile(TileKind k, int level) { if(!On || k != Spec.Kind) return null; return Spec; }

        /// <summary>The museum's civic spec: a three by three footprint with its door, second door, props,
        /// yard, wall and sign offsets and its built height.</summary>
        public static readonly CivicSpec Spec = new CivicSpec {
            Key = "mu1", Folder = "CivicMuseumMu1/output", Id = "museum_mu1", Label = "MU1 museum",
            DataKey = "museum", FilePrefix = "museum_mu1", Kind = TileKind.Museum, Footprint = 3,
            Door     = new Vector3(-3.5f, -5.78f, 1.5f),
            Second   = new Vector3(14.5f, -24.0f, 1.0f),
            Props    = new Vector3(20.25f, -13.40f, 1.0f),
            Yard     = new Vector3(0f, -16f, 0.5f),
            Wall     = new Vector3(-15f, -3.0f, 3.5f),
            WallClose= new Vector3(-15f, -3.0f, 2.4f),
            Sign     = new Vector3(-3.5f, -6.19f, 11.15f),
            HeightM  = 15.065f,
        };
    }
}
