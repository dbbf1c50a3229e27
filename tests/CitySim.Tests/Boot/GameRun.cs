using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using CitySim.Tests.Game;
using Xunit;

namespace CitySim.Tests.Boot
{
    /// <summary>One run of the game in this process as the player runs it (PlayerLoopRunner: Configure, Boot, Step), on
    /// a small island (the game's folder copied with a 2 x 1 grid of 128-tile plots, the least the minimap reads), with
    /// its persistent data in a folder of its own, an input script of frame-numbered lines and the log. The island builds
    /// on a worker thread, so frames wait on real time until it is ready; the script's first line must come after that.</summary>
    sealed class GameRun : IDisposable
    {
        public const ulong Seed = 20261011;
        static readonly Lazy<string> Small = new Lazy<string>(CopyGame);

        /// <summary>The game's folder with the small island.</summary>
        public static string SmallGame { get { return Small.Value; } }

        public readonly string Data;
        readonly StringWriter _log = new StringWriter();
        readonly TextWriter _console = Console.Out;
        readonly int _firstAction = int.MaxValue;

        /// <summary>Starts the game: the region straight away (a batch run), or the home screen.</summary>
        public GameRun(string data, bool home, params string[] script)
        {
            Data = data;
            Directory.CreateDirectory(data);
            string input = Path.Combine(data, "input.txt");
            File.WriteAllLines(input, script);
            foreach (string line in script)
                if (line.Length > 0 && char.IsDigit(line[0])) _firstAction = Math.Min(_firstAction, int.Parse(line.Split(' ')[0]));
            PlayerLoopRunner.Configure(home
                ? new[] { "-datapath", SmallGame, "-persistentdatapath", data, "-input", input }
                : new[] { "-datapath", SmallGame, "-persistentdatapath", data, "-input", input, "-batchmode" });
            Console.SetOut(_log);
            PlayerLoopRunner.Boot(typeof(Bootstrap).Assembly);
        }

        public string Log { get { return _log.ToString(); } }

        /// <summary>Frames until the log holds the line, each a millisecond of real time long (the island builds on its
        /// own thread meanwhile); it must come before the script's first line.</summary>
        public void Until(string line)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!Log.Contains(line))
            {
                Assert.True(clock.Elapsed.TotalSeconds < 60, "no \"" + line + "\" in " + Log);
                PlayerLoopRunner.Step();
                Thread.Sleep(1);
            }
            Assert.True(Time.frameCount < _firstAction, "\"" + line + "\" came at frame " + Time.frameCount);
        }

        /// <summary>Frames up to the given one.</summary>
        public void To(int frame)
        {
            while (Time.frameCount < frame) PlayerLoopRunner.Step();
        }

        /// <summary>The end of the run, as the player ends it (every object's OnDestroy).</summary>
        public void Dispose()
        {
            PlayerLoopRunner.Shutdown();
            Console.SetOut(_console);
            PlayerLoopRunner.Configure(null);
        }

        /// <summary>A whole player run (the game reads the process's own command line) on the small island to its end,
        /// with its persistent data in <paramref name="data"/>; what it logged.</summary>
        public static string Play(string data, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "CitySimPlayer.dll"), "-datapath", SmallGame,
                "-persistentdatapath", data })
                start.ArgumentList.Add(a);
            foreach (string a in args) start.ArgumentList.Add(a);
            using (Process player = Process.Start(start))
            {
                string log = player.StandardOutput.ReadToEnd();
                player.WaitForExit();
                return log;
            }
        }

        static string CopyGame()
        {
            string game = Path.Combine(GameEnv.Root, "citysim-boot-" + Guid.NewGuid().ToString("N"), "001_CitySim");
            string from = Path.Combine(TestData.Root, "001_CitySim", "Resources");
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(game, "Resources", Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            File.WriteAllText(Path.Combine(game, "Resources", "data", "region", "terrain.json"),
                "{\"width\":256,\"height\":128,\"cols\":2,\"rows\":1,\"plot_size\":128}");
            return game;
        }
    }
}
