/*
 * Tests how the game starts: booting to the home screen and entering, a screenshot run that goes
 * on behind the home screen, and the seed and no-home start options. Most checks look for log
 * lines the game prints; the first and last tests also read island.json to confirm it records the
 * seed of the island that was built, the one the next start reopens. The first test uses a
 * scripted GameRun, the second GameRun.Play with flags, and the third starts the player process
 * itself, because those options come from its own command line.
 */
using System;
using System.Diagnostics;
using System.IO;
using CitySim.Tests.Game;
using Xunit;

namespace CitySim.Tests.Boot
{
    [Collection("Game")]
    public sealed class HomeTests : IDisposable
    {
        readonly string m_Dir = Path.Combine(GameEnv.Root, "citysim-home-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { Directory.Delete(m_Dir, true); }

        [Fact]
        public void TheGameBootsToTheHomeScreenBuildsTheIslandBehindItAndEnterFliesToTheRegion()
        {
            // Return at frame 900 presses Enter on the home screen, which starts the flight to the
            // region.
            using (var run = new GameRun(m_Dir, true, "900 key Return"))
            {
                run.Until("HOMETIME: island ready");
                run.To(2400);
                string log = run.Log;
                Assert.Contains("HOMETIME: home screen up", log);
                Assert.Contains("Island " + GameRun.Seed + " ready", log);
                Assert.Contains("HOMETIME: click: the flight starts", log);
                Assert.Contains("HOMETIME: click to island view", log);
            }
            // The island that built is the one the next start opens.
            Assert.Contains("\"Seed\":" + GameRun.Seed, File.ReadAllText(Path.Combine(m_Dir, "island.json")));
        }

        [Fact]
        public void WithHomeAShotsRunOfUipreviewGoesOnBehindTheHomeScreenThroughHomeflowThenOpensACityOnThatIsland()
        {
            string settings = Path.Combine(Path.GetDirectoryName(GameRun.SmallGame), "uipreview.txt");
            // The settings file sits beside the game data; it is deleted in finally so that a
            // failed run cannot leave it to steer later runs.
            File.WriteAllText(settings, "shots homeflow city:1 ticks:1");
            string log;
            try { log = GameRun.Play(m_Dir, "-home", "-frames", "6000"); }
            finally { File.Delete(settings); }
            Assert.Contains("HOMETIME: home screen up", log);
            Assert.Contains("HOMEFLOW: island ready", log);
            // The fade-in line's position is where the next search starts, so the shots line only
            // counts if it comes after it.
            int faded = log.IndexOf("HOMEFLOW: grid faded in", StringComparison.Ordinal);
            Assert.True(faded > 0, log);
            // city:1 then opens plot 1 of the island the home screen built, and the run ends by itself.
            Assert.True(log.IndexOf("Shots: ticks 1 -> engine day", faded, StringComparison.Ordinal) > 0, log);
            Assert.Contains("Shots done", log);
        }

        [Fact]
        public void TheStartCommandsSeedAndNoHomeOpenThatIslandStraightAwayAndRememberIt()
        {
            // The game reads the process's own command line, so this one is a whole player run.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "CitySimPlayer.dll"), "-datapath", GameRun.SmallGame,
                "-persistentdatapath", m_Dir, "-seed", "42", "-nohome", "-frames", "3600" })
                start.ArgumentList.Add(a);
            using (Process player = Process.Start(start))
            {
                // A paced run goes on until its frame limit; it is stopped once the island has been built and remembered.
                var log = new System.Text.StringBuilder();
                // Reads output until the ready line has been seen or the stream ends; a paced run
                // would otherwise go on to its 3600-frame limit.
                for (string line; !log.ToString().Contains("Island 42 ready") && (line = player.StandardOutput.ReadLine()) != null;) log.AppendLine(line);
                string island = Path.Combine(m_Dir, "island.json");
                // Then waits up to 100 times 50 ms, five seconds, for island.json to appear, since
                // it may be written after the log line.
                for (int i = 0; i < 100 && !player.HasExited && !File.Exists(island); i++) System.Threading.Thread.Sleep(50);
                // Kills the player only if it is still running, then waits for exit so the process
                // is finished before the folder is read and deleted.
                if (!player.HasExited) player.Kill();
                player.WaitForExit();
                Assert.Contains("Island 42 ready", log.ToString());
                // With -nohome none of the home screen's timing lines are printed.
                Assert.DoesNotContain("HOMETIME", log.ToString());
            }
            Assert.Contains("\"Seed\":42", File.ReadAllText(Path.Combine(m_Dir, "island.json")));
        }
    }
}
