using System.IO;
using CitySim.Simulation.Core;

namespace CitySim.Tests
{
    /// <summary>Finds the repository's folders from the test's output folder.</summary>
    public static class TestData
    {
        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(System.AppContext.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "CitySim.sln"))) dir = dir.Parent;
                return dir?.FullName ?? throw new DirectoryNotFoundException("CitySim.sln not found above the test folder");
            }
        }

        public static string SimDataFolder => Path.Combine(Root, "001_CitySim", "Resources", "data", "sim");

        /// <summary>The simulation's shipped data, loaded as the game loads it.</summary>
        public static GameData LoadSimData() => GameData.LoadDirectory(SimDataFolder);
    }
}
