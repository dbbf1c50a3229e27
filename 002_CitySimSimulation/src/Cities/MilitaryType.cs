/*
 * A byte-backed military choice, with None and Declined as separate values ahead of the four other
 * kinds.
 */
namespace CitySim.Simulation.Cities {

public enum MilitaryType : byte { None, Declined, Army, AirForce, Navy, Silos }

}
