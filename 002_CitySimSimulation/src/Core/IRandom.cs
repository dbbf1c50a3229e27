/*
 * Contract for a random source whose generator state can be read and restored.
 */
namespace CitySim.Simulation.Core {
    public interface IRandom {
        int Next15();
        int Below(int n);
        int Inclusive(int n);
        ulong State { get; set; }
    }
}
