namespace CitySim.Simulation.Cities;

/// <summary>
/// A command that plants a unit on the map: it checks the site and its cost, then places it.
/// </summary>
public interface IUnitPlacement : ICommand {
    int AnchorX { get; }
    int AnchorY { get; }
    int Footprint(City c);
    /// <summary>
    /// Place is meant to take the cost and pad that Check returned.
    /// </summary>
    bool Check(City c, bool roll, out long cost, out Grading.PadPlan pad);
    bool Place(City c, long cost, Grading.PadPlan pad);
}
