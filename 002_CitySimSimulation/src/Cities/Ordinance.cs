/*
 * Ordinances numbered from zero; Count ends the list, so it equals twenty, and inserting a member
 * shifts the value of every member after it.
 */
namespace CitySim.Simulation.Cities {

public enum Ordinance {
    SalesTax, IncomeTax, Gambling, ParkingFines, VolunteerFire, SmokingBan, FreeClinics, JuniorSports, ProReading,
    AntiDrug, CprTraining, NeighbourhoodWatch, TouristAdvertising, BusinessAdvertising, CityBeautification,
    AnnualCarnival, EnergyConservation, NuclearFree, HomelessShelters, PollutionControls, Count,
}

}
