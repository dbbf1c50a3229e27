using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// <summary>The kinds of moving unit.</summary>
    public enum MoverKind
    {
        /// <summary>
        /// As the first member, None is the default.
        /// </summary>
        None,
        Monster,
        Tornado,
        Airplane

    }

    /// <summary>
    /// A moving unit: its position, timer, origin, heading and kind.
    /// </summary>
    public sealed class Thing
    {
        public int X, Y;           // current tile
        public int Timer;
        public int OriginX, OriginY;
        public int Dx, Dy;         // current heading
        public UnitKind Unit;
    }
}
