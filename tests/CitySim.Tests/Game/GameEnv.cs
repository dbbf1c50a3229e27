using System;
using System.IO;
using Xunit;

namespace CitySim.Tests.Game
{
    /// <summary>The game's tests share the engine stand-in's persistentDataPath (a fresh temporary folder, set before
    /// any of them reads it) and PlayerPrefs, so they run one at a time. Their other temporary folders go under
    /// <see cref="GameEnv.Root"/>, which is deleted when the collection ends.</summary>
    [CollectionDefinition("Game", DisableParallelization = true)]
    public sealed class GameCollection : ICollectionFixture<GameEnv> { }

    public sealed class GameEnv : IDisposable
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "citysim-game-tests-" + Guid.NewGuid().ToString("N"));

        public GameEnv()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable(UnityEngine.Application.PersistentDataPathVariable, Root);
        }

        public void Dispose() { Directory.Delete(Root, true); }
    }
}
