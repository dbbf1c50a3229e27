using System.IO;
using CitySim.Simulation.Core;

namespace CitySim.Tests
{
    /// <summary>Finds the repository's folders from the test's output folder.</summary>
    public static class TestData
    {
        public static string Root => Above(System.AppContext.BaseDirectory) ?? Above(SourceFolder())
            ?? throw new DirectoryNotFoundException("CitySim.sln not found above the test folder");

        /// <summary>The folder holding CitySim.sln at or above <paramref name="start"/>; null if none.</summary>
        private static string Above(string start)
        {
            var dir = new DirectoryInfo(start);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "CitySim.sln"))) dir = dir.Parent;
            return dir?.FullName;
        }

        /// <summary>This file's folder, for builds whose output lies outside the repository.</summary>
        private static string SourceFolder([System.Runtime.CompilerServices.CallerFilePath] string file = "") => Path.GetDirectoryName(file);

        public static string SimDataFolder => Path.Combine(Root, "001_CitySim", "Resources", "data", "sim");

        /// <summary>The simulation's shipped data, loaded as the game loads it.</summary>
        public static GameData LoadSimData() => GameData.LoadDirectory(SimDataFolder);
    }
}
