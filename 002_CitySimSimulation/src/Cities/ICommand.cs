/*
 * A city action: Apply returns false when it is refused or when the city cannot pay for it, and
 * Describe returns its command text.
 */
namespace CitySim.Simulation.Cities {
public interface ICommand { bool Apply(City city); string Describe(); }
}
