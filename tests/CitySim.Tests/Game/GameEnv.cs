using System;
using System.IO;
using Xunit;

namespace CitySim.Tests.Game
{
    /// <summary>The game's tests share the engine stand-in's persistentDataPath (a fresh temporary folder, set before
    /// any of them reads it) and PlayerPrefs, so they run one at a time.</summary>
    [CollectionDefinition("Game", DisableParallelization = true)]
    public sealed class GameCollection : ICollectionFixture<GameEnv> { }

    public sealed class GameEnv : IDisposable
    {
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "citysim-game-tests-" + Guid.NewGuid().ToString("N"));

        public GameEnv()
        {
            Directory.CreateDirectory(m_Dir);
            Environment.SetEnvironmentVariable(UnityEngine.Application.PersistentDataPathVariable, m_Dir);
        }

        public void Dispose() { Directory.Delete(m_Dir, true); }
    }
}
