namespace CitySim.Simulation.Cities {
/// <summary>
/// The state a building is in.
/// </summary>
public enum BuildingState : byte { Normal, Construction, Abandoned, Alive = Normal, Maintained = Normal }
}
