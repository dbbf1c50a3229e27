/*
 * The four map borders, as a byte, used to pick a neighbour slot or a neighbour link.
 */
namespace CitySim.Simulation.Cities {

public enum Edge : byte { North, East, South, West }

}
