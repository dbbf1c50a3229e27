/*
 * Starts the packaged small-island game through GameRun and checks, from its log and reports, that
 * a bench or proof ran either on the island or in its place. The bench is chosen by a settings
 * file, by bench command-line flags, or by a proof argument. Each test uses its own scratch
 * folder, which Dispose removes.
 */
using System;
using System.IO;
using CitySim.Tests.Boot;
using UnityEngine;
using CitySim.Tests.Game;
using Xunit;

namespace CitySim.Tests.Proofs
{
    /// <summary>The proof scenes and benches as the game's Start builds them from the command line or a settings file
    /// beside the game's folder, on the small island's copy of the game.</summary>
    [Collection("Game")]
    public sealed class StartTests : IDisposable
    {
        readonly string m_Dir = Path.Combine(GameEnv.Root, "citysim-proofstart-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { Directory.Delete(m_Dir, true); }

        [Fact]
        public void TowerbenchTxtBesideTheGameStartsTheFlatTowerProofWithTheBenchWhichReportsAndQuits()
        {
            // The settings file goes into the folder holding the small game. The finally block
            // below deletes it so no later start picks it up.
            string settings = Path.Combine(Path.GetDirectoryName(GameRun.SmallGame), "towerbench.txt");
            File.WriteAllText(settings, "out=" + Path.Combine(m_Dir, "out") + "\nframes=30\nviews=4\nnights=0\nmodes=off\n");
            try
            {
                using (var run = new GameRun(m_Dir, false))
                {
                    while (PlayerLoopRunner.Step()) Assert.True(Time.frameCount < 2000, "the bench did not quit");
                    Assert.Contains("Tower bench written to " + Path.Combine(m_Dir, "out"), run.Log);
                    // The island is never reported ready, so the bench scene took its place.
                    Assert.DoesNotContain("Island " + GameRun.Seed + " ready", run.Log);
                }
            }
            finally { File.Delete(settings); }
            Assert.Contains("\"scene\": \"100 towers\"", File.ReadAllText(Path.Combine(m_Dir, "out", "tower-bench.json")));
        }

        [Fact]
        public void TowerProofPutsNineFittedTowersOnTheIslandWithTheTowerBench()
        {
            // The flags give the bench the same output, frames, views, nights and modes as the
            // file above, plus -towerproof, -benchquit 1 and a run capped at 1200 frames.
            string log = GameRun.Play(m_Dir, "-towerproof", "-towerbench", "-benchquit", "1", "-benchout", Path.Combine(m_Dir, "out"), "-benchframes", "30",
                "-benchviews", "4", "-benchnights", "0", "-benchmodes", "off", "-frames", "1200");

            // Here the island is made first and the towers are fitted to it, so the report names 9
            // towers, not the flat proof's 100.
            Assert.Contains("Island " + GameRun.Seed + " ready", log);
            Assert.Contains("Island placement (commercial_stone_tower_a; 13 x 13 samples", log);
            Assert.Contains("Island tower 1,1: mean ", log);
            Assert.Contains("\"scene\": \"9 towers\"", File.ReadAllText(Path.Combine(m_Dir, "out", "tower-bench.json")));
        }

        [Theory]
        [InlineData("-civicproof", "p2", "P2 police station: expected LOD 0 at camera distance 7.5")]
        [InlineData("-residentialproof", "houses", "Residential high: expected LOD 0 at camera distance 1.9")]
        public void AProofArgumentStartsItsSceneInPlaceOfTheIslandAndLKeyLogsItsExpectedLod(string proof, string which, string line)
        {
            Directory.CreateDirectory(m_Dir);
            // The script presses L at frame 30, within the 40 frames the run is given.
            File.WriteAllText(Path.Combine(m_Dir, "input.txt"), "30 key L\n");
            string log = GameRun.Play(m_Dir, proof, which, "-input", Path.Combine(m_Dir, "input.txt"), "-frames", "40");

            Assert.Contains(line, log);
            // No island line for the seed appears at all, so the proof replaced the island.
            Assert.DoesNotContain("Island " + GameRun.Seed, log);
        }
    }
}
