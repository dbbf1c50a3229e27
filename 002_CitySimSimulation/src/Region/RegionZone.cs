using CitySim.Simulation.Cities;

namespace CitySim.Simulation.Region
{
    /// <summary>One claimed plot of the region and its city: the unit of per-zone work a scheduler runs.</summary>
    public sealed class RegionZone
    {
        public readonly int Plot;
        /// <summary>The region tick the zone was founded (or adopted) at.</summary>
        public readonly int FoundedTick;
        public readonly City City;

        public RegionZone(int plot, int foundedTick, City city)
        {
            Plot = plot;
            FoundedTick = foundedTick;
            City = city;
        }
    }
}
