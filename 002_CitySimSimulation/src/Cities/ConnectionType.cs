/*
 * The three byte-sized link kinds that a neighbour connection offer is asked for.
 */
namespace CitySim.Simulation.Cities {

public enum ConnectionType : byte { Road, Rail, Highway }

}
