/*
 * Builds the apartment towers' display settings, layer by layer: built-in defaults, then an
 * optional JSON resource, then a "-aptlook" command-line override. Load turns the text choices
 * into flags and bounds the numbers. ToString prints the result in one line.
 */
using System;
using UnityEngine;

namespace CitySim.Buildings
{
    /// <summary>
    /// How the dwelling towers read, from
    /// Assets/Assets/Buildings/ResidentialR23/look.json (absence leaves a level
    /// closest to the original, named in ToString()).
    /// </summary>
    public sealed class ApartmentLook
    {
        public bool GlassDirtyWhenAbandoned = true;
        public bool NightVaried;
        public string PlotMatch = "mean_ground";
        public int LitPercent = 70;
        public float EmissionStrength = 2.1f;
        public float NormalStrength = 0.45f;
        public float[] LodScreenHeights = { 0.15f, 0.06f, 0.008f };

        [Serializable]
        private sealed class Raw
        {
            public string glass_when_abandoned = "dirty";
            public string night_windows = "all_lit";
            public string plot_match = "entrance";
            public int varied_lit_percent = 70;
            public float emission_strength = 2.1f;
            public float normal_strength = 0.45f;
            public float[] lod_screen_heights = { 0.15f, 0.06f, 0.008f };
        }

        public static ApartmentLook Load()
        {
            // Raw holds its own defaults, so any key missing from the JSON keeps its default;
            // FromJsonOverwrite replaces only the keys that are present.
            var r = new Raw();
            try
            {
                var ta = Resources.Load<TextAsset>("Buildings/ResidentialR23/look");
                if (ta != null) JsonUtility.FromJsonOverwrite(ta.text, r);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Apartment look file unreadable, using the provisional defaults: " + e.Message);
            }
            string glass = r.glass_when_abandoned, night = r.night_windows, plot = r.plot_match;
            // A review trial can switch one feature before the next full-game run.
            var args = Environment.GetCommandLineArgs();
            // The loop stops one short so args[i + 1] always exists; a trailing "-aptlook" with no
            // value after it is ignored.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-aptlook")
                    foreach (var kv in args[i + 1].Split(','))
                    {
                        // Pairs that do not split into exactly two parts, or that use another key,
                        // are skipped. A later pair for the same key wins, e.g.
                        // "glass=unchanged,glass=dirty" gives dirty.
                        var parts = kv.Split('=');
                        if (parts.Length == 2 && parts[0] == "glass") glass = parts[1];
                        else if (parts.Length == 2 && parts[0] == "night") night = parts[1];
                        else if (parts.Length == 2 && parts[0] == "plot") plot = parts[1];
                    }
            var L = new ApartmentLook();
            // Any glass value except "unchanged" means dirty, and only "varied" turns on varied
            // night windows. Any plot value other than "entrance" falls back to "mean_ground".
            L.GlassDirtyWhenAbandoned = glass != "unchanged";
            L.NightVaried = night == "varied";
            L.PlotMatch = plot == "entrance" ? "entrance" : "mean_ground";
            // The value is kept in the range 1 to 100, so 0 becomes 1 and 150 becomes 100.
            L.LitPercent = Mathf.Clamp(r.varied_lit_percent, 1, 100);
            L.EmissionStrength = r.emission_strength;
            L.NormalStrength = r.normal_strength;
            // A missing or shorter array keeps the three field defaults, which ToString reads at
            // indices 0 to 2.
            if (r.lod_screen_heights != null && r.lod_screen_heights.Length >= 3)
                L.LodScreenHeights = (float[])r.lod_screen_heights.Clone();
            return L;
        }

        public override string ToString()
        {
            return "glass when abandoned " + (GlassDirtyWhenAbandoned ? "dirty" : "unchanged")
                + ", night windows " + (NightVaried ? "varied " + LitPercent + " %" : "all lit")
                + ", emission " + EmissionStrength + ", plot " + PlotMatch
                + ", LOD screen heights " + LodScreenHeights[0] + "/" + LodScreenHeights[1] + "/" + LodScreenHeights[2];
        }
    }
}
