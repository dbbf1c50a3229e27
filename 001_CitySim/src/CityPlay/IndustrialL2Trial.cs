/*
 * Three static switches, one each for industrial levels 2, 3 and 4, each reading its own
 * command-line flag and holding a fixed set of three tiers given as package folders, ids and
 * display names. The L2 and L3 switches take footprint-2 anchors and the L4 switch takes
 * footprint-3 anchors. Each Is* test accepts a map tile only when its switch is on and the tile is
 * a developed, non-abandoned industrial anchor of that exact level and footprint. A tile can match
 * at most one of the three tests, because each requires a different level.
 */
using System.Security.Cryptography;
using UnityEngine;
using CitySim.Buildings;
using CitySim.Simulation.Cities;
using Mini = CitySim.Buildings.MiniJson;

namespace CitySim.CityPlay
{
    /// <summary>
    /// Industrial L2 family, separate from the L1 trial families (IndustrialTrial):
    /// its own Buildings/ folders, off unless switched on.
    /// </summary>
    public static class IndustrialL2Trial
    {
        /// <summary>
        /// _read latches after the first read, so the command line is scanned at most once per run
        /// and later changes to the arguments are ignored.
        /// </summary>
        static bool _read, _on;

        /// <summary>Started by -industrial2trial on.</summary>
        public static bool On
        {
            get
            {
                if (!_read)
                {
                    _read = true;
                    var a = System.Environment.GetCommandLineArgs();
                    // The bound i + 1 < Length skips a flag given as the final argument, since it
                    // has no value after it. The loop does not break, so if the flag repeats, the
                    // last value wins.
                    for (int i = 0; i + 1 < a.Length; i++)
                        if (a[i] == "-industrial2trial")
                        {
                            string v = a[i + 1].ToLowerInvariant();
                            // The value is lowercased first, so "ON" or "True" also count. Any
                            // other value, such as "yes" or "0", leaves the switch off.
                            _on = v == "1" || v == "on" || v == "true";
                        }
                }
                return _on;
            }
        }

        /// <summary>
        /// Folders, Ids and Names are parallel arrays indexed by tier 0 (low) to 2 (high), so each
        /// holds exactly Designs entries.
        /// </summary>
        public const int Designs = 3;
        public const string Root = "IndustrialL2Family";

        /// <summary>SHA-256 of the approved WORKSHOP_FAMILY_PARAMETERS.json for L2.</summary>
        public const string ParametersSha256 =
            "463afe3ae1224eb2843d36fb379f79a8fd95fb5250da39deeba9cd20f84a6a91";

        // tiers low, medium, high: corrugated, brick, precision works.
        public static readonly string[] Folders = { Root + "/output/low", Root + "/output/medium", Root + "/output/high" };
        public static readonly string[] Ids = { "industrial_corrugated_works_i2", "industrial_brick_works_i2", "industrial_precision_works_i2" };
        public static readonly string[] Names = { "I2 low", "I2 medium", "I2 high" };

        public static bool IsI2(CityMap m, int i)
        {
            // On is checked first, so with the switch off no other tile field is read. A level-2
            // anchor whose footprint is not 2 is rejected.
            return On && m.Kind[i] == TileKind.Developed && m.IsAnchor(i) && m.Level[i] == 2
                && m.Footprint[i] == 2 && m.State[i] != BuildingState.Abandoned
                && Zones.ClassOf(m.Zone[i]) == ZoneClass.Industrial;
        }
    }

    /// <summary>
    /// Same pattern as the L2 switch, under its own flag. Only the level it matches and its tier
    /// ids differ.
    /// </summary>
    public static class IndustrialL3Trial
    {
        static bool _read, _on;

        /// <summary>Started by -industrial3trial on.</summary>
        public static bool On
        {
            get
            {
                if (!_read)
                {
                    _read = true;
                    var a = System.Environment.GetCommandLineArgs();
                    for (int i = 0; i + 1 < a.Length; i++)
                        if (a[i] == "-industrial3trial")
                        {
                            string v = a[i + 1].ToLowerInvariant();
                            _on = v == "1" || v == "on" || v == "true";
                        }
                }
                return _on;
            }
        }

        public const int Designs = 3;
        public const string Root = "IndustrialL3Family";

        /// <summary>SHA-256 of the approved WORKSHOP_FAMILY_PARAMETERS.json for L3.</summary>
        public const string ParametersSha256 =
            "d83e11c4c2cd9363f0419834b2b84993fbff11bb2820848ef963e0e43e2605b5";

        // tiers low, medium, high: courtyard works, twin halls, stepped factory.
        public static readonly string[] Folders = { Root + "/output/low", Root + "/output/medium", Root + "/output/high" };
        public static readonly string[] Ids = { "industrial_courtyard_works_i3", "industrial_twin_halls_i3", "industrial_stepped_factory_i3" };
        public static readonly string[] Names = { "I3 low", "I3 medium", "I3 high" };

        public static bool IsI3(CityMap m, int i)
        {
            // Only the level test differs from IsI2: both families expect a footprint of 2 tiles.
            return On && m.Kind[i] == TileKind.Developed && m.IsAnchor(i) && m.Level[i] == 3
                && m.Footprint[i] == 2 && m.State[i] != BuildingState.Abandoned
                && Zones.ClassOf(m.Zone[i]) == ZoneClass.Industrial;
        }
    }

    public static class IndustrialL4Trial
    {
        static bool _read, _on;

        /// <summary>Started by -industrial4trial on.</summary>
        public static bool On
        {
            get
            {
                if (!_read)
                {
                    _read = true;
                    var a = System.Environment.GetCommandLineArgs();
                    for (int i = 0; i + 1 < a.Length; i++)
                        if (a[i] == "-industrial4trial")
                        {
                            string v = a[i + 1].ToLowerInvariant();
                            _on = v == "1" || v == "on" || v == "true";
                        }
                }
                return _on;
            }
        }

        public const int Designs = 3;
        /// <summary>
        /// Used by the L4 test below, where the anchor footprint must be 3 tiles instead of the 2
        /// used at L2 and L3.
        /// </summary>
        public const int FootprintTiles = 3;
        public const string Root = "IndustrialL4Family";

        /// <summary>SHA-256 of the approved WORKSHOP_FAMILY_PARAMETERS.json for L4.</summary>
        public const string ParametersSha256 =
            "9ebde3ea1fc1e4fcd1fe5365aa27ece9594a4c196cf869b6b38f5ee677b0c8cb";

        public static readonly string[] Folders = { Root + "/output/low", Root + "/output/medium", Root + "/output/high" };
        public static readonly string[] Ids = { "industrial_brick_works_i4", "industrial_sawtooth_works_i4", "industrial_precision_works_i4" };
        public static readonly string[] Names = { "I4 low", "I4 medium", "I4 high" };

        public static bool IsI4(CityMap m, int i)
        {
            // Apart from its flag, this is the one test of the three with a footprint of 3,
            // matching FootprintTiles.
            return On && m.Kind[i] == TileKind.Developed && m.IsAnchor(i) && m.Level[i] == 4
                && m.Footprint[i] == 3 && m.State[i] != BuildingState.Abandoned
                && Zones.ClassOf(m.Zone[i]) == ZoneClass.Industrial;
        }
    }
}
