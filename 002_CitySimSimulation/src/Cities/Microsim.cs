using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// Service-building microsim. Keeps A / B / C / D quantities and Grade
    /// for one building between updates.
    public sealed class Microsim
    {
        /// <summary>
        /// Kind is checked on the next yearly rebuild, so Grade and A carry over only while the
        /// anchor keeps the same kind.
        /// </summary>
        public TileKind Kind;
        /// Anchor tile index of this building.
        public int Anchor;
        public int A;
        public int B;
        public int C;
        public int D;
        public int Grade;
    }
}
