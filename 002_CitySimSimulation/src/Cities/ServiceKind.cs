/*
 * The three byte-sized transit service kinds: bus, rail and subway.
 */
namespace CitySim.Simulation.Cities {

public enum ServiceKind : byte { Bus, Rail, Subway }

}
