/*
 * Four building states stored as a byte; Alive and Maintained are aliases with the same value as
 * Normal.
 */
namespace CitySim.Simulation.Cities {
public enum BuildingState : byte { Normal, Construction, Abandoned, Rubble, Alive = Normal, Maintained = Normal }
}
