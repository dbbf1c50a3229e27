/*
 * Byte road classes with None first, so a default RoadClass is None.
 */
namespace CitySim.Simulation.Cities {

public enum RoadClass : byte { None, Street, MainRoad, Motorway, OnRamp }

}
