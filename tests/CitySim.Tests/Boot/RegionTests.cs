/*
 * Region-screen tests that read the region camera's height to tell a plot close-up from the
 * overview, and check the region file and save on disk. The overview height is sampled at frame
 * 500, before any click, and later heights are compared with fractions of it. Input is scripted
 * through GameRun, and checks sit between frames.
 */
using System;
using System.IO;
using CitySim.Tests.Game;
using Xunit;

namespace CitySim.Tests.Boot
{
    [Collection("Game")]
    public sealed class RegionTests : IDisposable
    {
        readonly string m_Dir = Path.Combine(GameEnv.Root, "citysim-region-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { Directory.Delete(m_Dir, true); }

        /// <summary>
        /// The camera's y position is taken as the zoom: the lower it is, the closer the view.
        /// </summary>
        static float CameraHeight()
        {
            return UnityEngine.Object.FindAnyObjectByType<Bootstrap>().RegionCamera.transform.position.y;
        }

        [Fact]
        public void ARightClickZoomsOutOfAPlotEscapeThenAsksToExitAndYesEndsTheGame()
        {
            using (var run = new GameRun(m_Dir, false,
                "600 click 480 540", "710 move 960 300", "720 click 960 300 1", "860 key Escape", "900 click 832 593"))
            {
                run.Until("Island " + GameRun.Seed + " ready");
                run.To(500);
                float overview = CameraHeight();
                run.To(700);
                float plot = CameraHeight();
                run.To(850);
                // At the plot the camera is below 70% of the overview height, and after the right
                // click at 720 it is back to the overview within one decimal place.
                Assert.True(plot < overview * 0.7f);
                Assert.Equal(overview, CameraHeight(), 1);
                run.To(899);
                // At 899 one more step still runs; the step after it returns false, because the
                // Yes at frame 900 has ended the game.
                Assert.True(UnityEngine.PlayerLoopRunner.Step());
                Assert.False(UnityEngine.PlayerLoopRunner.Step());
            }
        }

        [Fact]
        public void EscapeClosesTheNamingDialogWithoutAClaimAndThenZoomsOut()
        {
            using (var run = new GameRun(m_Dir, false,
                "600 click 480 540", "800 click 960 980", "850 key Escape", "900 key Escape"))
            {
                run.Until("Island " + GameRun.Seed + " ready");
                run.To(500);
                float overview = CameraHeight();
                run.To(890);
                Assert.True(CameraHeight() < overview * 0.6f);     // the dialog took the first Escape: still at the plot
                run.To(1050);
                Assert.Equal(overview, CameraHeight(), 1);
                // With no region file, nothing was claimed.
                Assert.False(File.Exists(Path.Combine(m_Dir, "region-" + GameRun.Seed + ".json")));
            }
        }

        [Fact]
        public void DeletingAClaimedCityAsksFirstAndThenRemovesItsSaveAndClaim()
        {
            // Writes the files before the run, so the game starts with plot 1 claimed as Ashgrove,
            // an empty second plot, and a one-byte save.
            Directory.CreateDirectory(m_Dir);
            string regionFile = Path.Combine(m_Dir, "region-" + GameRun.Seed + ".json"), save = Path.Combine(m_Dir, "play-" + GameRun.Seed + "-0.bin");
            File.WriteAllText(regionFile, "{\"Seed\":" + GameRun.Seed + ",\"Mayor\":\"Robin\",\"Plots\":[{\"Claimed\":true,\"Name\":\"Ashgrove\"},{}]}");
            File.WriteAllBytes(save, new byte[] { 1 });
            using (var run = new GameRun(m_Dir, false,
                "600 click 480 540", "800 click 1169 980",  // Delete City
                "805 click 832 618",                         // Yes, before the question is armed
                "860 click 832 618"))
            {
                run.Until("Island " + GameRun.Seed + " ready");
                // The Yes at 805 arrives before the question can take it, so at 850 the save is
                // still there; only the Yes at 860 deletes it.
                run.To(850);
                Assert.True(File.Exists(save));
                run.To(900);
                Assert.False(File.Exists(save));
                var region = UnityEngine.JsonUtility.FromJson<RegionState>(File.ReadAllText(regionFile));
                Assert.False(region.Plots[0].Claimed);
                // The released plot's name is reset to the empty string.
                Assert.Equal("", region.Plots[0].Name);
            }
        }
    }
}
