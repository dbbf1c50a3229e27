using System;
using CitySim.Buildings;
using CitySim.Simulation.Cities;
using UnityEngine;

namespace CitySim.CityPlay {
    /// <summary>The ST2 stadium trial switch: one occupied footprint in play.</summary>
    public static class StadiumTrial {
        static bool _read, _on, _corrected;
        static void Read() {
            // The flag is read once, and the last -stadiumtrial wins.
            if(_read) return; _read = true;
            string[] a = Environment.GetCommandLineArgs();
            for(int i = 0; i + 1 < a.Length; i++) if(a[i] == "-stadiumtrial") { string v = a[i + 1].ToLowerInvariant();
                // "2" and "corrected" turn the trial on as well as choosing the rebuild.
                _on = (v == "1" || v == "on" || v == "true" || v == "2" || v == "corrected");
                _corrected = (v == "2" || v == "corrected"); }
        }
        /// <summary>-stadiumtrial 1 places the measured ST2 stadium, 2 places Packaging's corrected
        /// rebuild: the same gate, keys and tile in play.</summary>
        public static bool On { get { Read(); return _on; } }
        public static bool UseCorrected { get { Read(); return _corrected; } }

        /// <summary>The spec for a source key, or null when the trial is off or the key is another one's.</summary>
        public static CivicSpec ByKey(string key) {
            if(!On || key == null) return null;
            string k = key.Trim().ToLowerInvariant();
            // Both keys resolve whichever variant the flag chose, so "st2c" matches even under
            // -stadiumtrial 1.
            if(Spec.Key == k) return Spec;
            // Corrected copies Spec's offsets, so Spec must stay declared above it: static
            // initializers run in text order, and a later Spec would still be null.
            if(Corrected.Key == k) return Corrected;
            return null;
        }
        public static CivicSpec ByTile(TileKind k, int level) {
            if(!On || k != Spec.Kind) return null;
            // Both specs share one tile kind, so by tile the flag picks the variant.
            return UseCorrected ? Corrected : Spec;
        }

        /// <summary>The stadium's civic spec on its four by four footprint: door, second door, props, yard,
        /// wall and sign offsets, its built height and its reference frame.</summary>
        public static readonly CivicSpec Spec = new CivicSpec {
            Key = "st2", Folder = "CivicStadiumSt2/output", Id = "stadium_st2", Label = "ST2 stadium",
            DataKey = "stadium", FilePrefix = "stadium_st2", Kind = TileKind.Stadium, Footprint = 4,
            Door     = new Vector3(0f, -23.78f, 1.5f),
            Second   = new Vector3(-27.2f, -24.0f, 1.2f),
            Props    = new Vector3(0f, -18.0f, 3.0f),
            Yard     = new Vector3(0f, -28f, 0.5f),
            Wall     = new Vector3(-5.8f, -24.0f, 3.4f),
            WallClose= new Vector3(-5.8f, -24.0f, 3.4f),
            Sign     = new Vector3(0f, -24.825f, 5.92f),
            HeightM  = 16.1f,
            // Reference frame: 98m across the 4x4 frame, a 4.6m wall.
            RefWidthM = 98f, RefTargetM = 4.6f,
        };

        /// <summary>The corrected rebuild at the same frame: its own folder and file prefix, the base
        /// spec's placements.</summary>
        public static readonly CivicSpec Corrected = new CivicSpec {
            Key = "st2c", Folder = "CivicStadiumSt2Corrected/output", Id = "stadium_st2", Label = "ST2 stadium (corrected)",
            DataKey = "stadium", FilePrefix = "stadium_st2c", Kind = TileKind.Stadium, Footprint = 4,
            Door     = Spec.Door, Second = Spec.Second, Props = Spec.Props, Yard = Spec.Yard,
            Wall     = Spec.Wall, WallClose = Spec.WallClose, Sign = Spec.Sign,
            HeightM  = 16.1f,
            RefWidthM = 98f, RefTargetM = 4.60f,
        };
    }
}
