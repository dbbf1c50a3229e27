using CitySim.Simulation.Core;

namespace CitySim.Simulation.Region
{
    /// <summary>The region's options, read from the data (region.*) each time a region is made or loaded.</summary>
    public sealed class RegionSettings
    {
        /// <summary>When false, every zone's random disasters are held back (the monthly roll is still drawn).</summary>
        public bool DisastersEnabled;
        /// <summary>Ticks of the world clock that lie before region tick 0, so play starts at that time of day.</summary>
        public int StartOffsetTicks;

        public static RegionSettings FromData(GameData data)
        {
            return new RegionSettings
            {
                DisastersEnabled = data.Bool("region.disasters_enabled"),
                StartOffsetTicks = data.Int("region.start_offset_ticks"),
            };
        }
    }
}
