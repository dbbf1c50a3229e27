namespace CitySim.Simulation.Random
{
    /// <summary>
    /// The simulation's generators live in CitySim.Simulation.Core (SplitMixRandom, RandomStreams,
    /// DeterministicRng); this namespace holds no generator of its own and is kept for the files
    /// that import it.
    /// </summary>
    internal static class RandomNamespace { }
}
