/*
 * Tests the self-updater against a local static site, with CITYSIM_UPDATE_SITE pointing the
 * updater at it. Run publishes a 3 MB zip and a latest.json describing it, configures the player
 * loop as a Windows player with a temporary data path, then steps frames until the Updater.Run
 * coroutine ends, capturing console output for the assertions. Dispose stops the site and undoes
 * the variable, the loop's configuration and the directory, in that order. One test instead
 * launches a whole player process, since the argument it checks is read from the process's command
 * line.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using CitySim.UpdateSite;
using UnityEngine;
using CitySim.Tests.Game;
using Xunit;

namespace CitySim.Tests.Updater
{
    /// <summary>The self-updater against the local update site, run by the engine stand-in's player loop as the Windows
    /// player. The stand-in's world, the console and the environment are shared, so these tests run alone.</summary>
    [Collection("Game")]
    public sealed class UpdaterTests : IDisposable
    {
        /// <summary>
        /// A unique directory per instance holds the site and the player's data.
        /// </summary>
        readonly string m_Dir = Path.Combine(GameEnv.Root, "citysim-updater-" + Guid.NewGuid().ToString("N"));
        readonly StaticSite m_Site;

        public UpdaterTests()
        {
            Directory.CreateDirectory(Path.Combine(m_Dir, "site"));
            m_Site = new StaticSite(Path.Combine(m_Dir, "site"));
            // The updater fetches its manifest from this address.
            Environment.SetEnvironmentVariable("CITYSIM_UPDATE_SITE", m_Site.Url);
        }

        public void Dispose()
        {
            m_Site.Dispose();
            Environment.SetEnvironmentVariable("CITYSIM_UPDATE_SITE", null);
            // Resetting the configuration keeps these arguments from leaking into later tests.
            PlayerLoopRunner.Configure(null);
            Directory.Delete(m_Dir, true);
        }

        string UpdateDir { get { return Path.Combine(m_Dir, "data", "update"); } }

        byte[] m_Zip;
        bool m_SawProgress;

        /// <summary>Publishes a version and its zip with the checksum given (null: the zip's own), then runs Updater.Run
        /// frame by frame to its end and returns what was logged.</summary>
        string Run(string version, string sha256 = null)
        {
            // 3 << 20 bytes is 3 MB, matching the " of 3 MB)" progress text; seed 7 gives the same
            // bytes on every run.
            m_Zip = new byte[3 << 20];
            new System.Random(7).NextBytes(m_Zip);
            File.WriteAllBytes(Path.Combine(m_Dir, "site", "CitySim-" + version + ".zip"), m_Zip);
            // A given checksum replaces the zip's lowercase hex SHA-256, which lets a test publish
            // a wrong one.
            sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(m_Zip)).ToLowerInvariant();
            File.WriteAllText(Path.Combine(m_Dir, "site", "latest.json"), "{\"version\":\"" + version + "\",\"url\":\"" + m_Site.Url
                + "CitySim-" + version + ".zip\",\"sha256\":\"" + sha256 + "\",\"size\":" + m_Zip.Length + "}");

            PlayerLoopRunner.Configure(new[] { "-platform", "WindowsPlayer", "-persistentdatapath", Path.Combine(m_Dir, "data") });
            var ui = new GameObject("Loading").AddComponent<LoadingScreen>();
            bool over = false;
            // Wraps Run so that over becomes true only after the updater's coroutine has finished.
            IEnumerator Whole() { yield return CitySim.Updater.Run(ui); over = true; }
            var log = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is captured for the return value and restored in finally, even when
            // an assertion inside fails.
            Console.SetOut(log);
            try
            {
                ui.StartCoroutine(Whole());
                var clock = Stopwatch.StartNew();
                // The 60-second limit ends a hung update; every Step must report success.
                while (!over && clock.Elapsed.TotalSeconds < 60)
                {
                    Assert.True(PlayerLoopRunner.Step());
                    // Set if any single frame showed the bar with the status "Updating to
                    // <version> (… of 3 MB)".
                    m_SawProgress |= ui.ShowBar && ui.Status.StartsWith("Updating to " + version + "  (") && ui.Status.EndsWith(" of 3 MB)");
                }
            }
            finally { Console.SetOut(console); }
            Assert.True(over);
            return log.ToString();
        }

        [Theory]
        [InlineData("1.10.0", "1.9.9", true)]
        [InlineData("1.2.3", "1.2.3", false)]
        [InlineData("1.2.2", "1.2.3", false)]
        [InlineData("1.x.0", "1.0.0", false)]
        [InlineData(null, "1.0.0", false)]
        public void IsNewerComparesDottedTriplesByNumberAndCallsTheUnreadableNotNewer(string remote, string local, bool newer)
        {
            // 1.10.0 beats 1.9.9 because each part is compared as a number; a part like "x" or a
            // null version counts as not newer.
            Assert.Equal(newer, CitySim.Updater.IsNewer(remote, local));
        }

        [Fact]
        public void ANewerVersionIsDownloadedWithProgressCheckedAndHandedToTheHelperThenTheGameGoesOn()
        {
            string log = Run("99.0.0");
            Assert.Contains("GET /latest.json?t=", log);
            Assert.True(m_SawProgress);
            Assert.Equal(m_Zip, File.ReadAllBytes(Path.Combine(UpdateDir, "CitySim-99.0.0.zip")));
            Assert.True(File.Exists(Path.Combine(UpdateDir, "update.ps1")));
            // The helper cannot start here, yet the zip and script must be in place and the game
            // must go on.
            Assert.Contains("Could not start the update helper", log);
            Assert.DoesNotContain("mismatch", log);
            Assert.False(CitySim.Updater.Restarting);
        }

        [Fact]
        public void AZipWithTheWrongChecksumIsDiscarded()
        {
            string log = Run("99.0.0", new string('0', 64));
            Assert.True(log.Contains("Update checksum mismatch"), log);
            // The rejected download leaves the update directory empty.
            Assert.Empty(Directory.GetFiles(UpdateDir));
        }

        [Fact]
        public void AnOlderVersionIsUpToDate()
        {
            string log = Run("0.0.1");
            Assert.Contains("Up to date (" + Application.version + ", latest 0.0.1)", log);
            Assert.DoesNotContain("GET /CitySim-0.0.1.zip", log);
        }
    
        [Fact]
        public void TheNoUpdateArgumentOfAPlayerRunSkipsTheCheck()
        {
            // The updater reads the process's own command line, so this one is a whole player run.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            // CitySimPlayer.dll is run from the test output, with -frames 3 so the player exits by
            // itself.
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "CitySimPlayer.dll"), "-game", "CitySim",
                "-platform", "WindowsPlayer", "-noupdate", "-frames", "3" })
                start.ArgumentList.Add(a);
            // The persistent data path is passed through the environment variable the player
            // reads.
            start.Environment[Application.PersistentDataPathVariable] = Path.Combine(m_Dir, "data");
            using (Process player = Process.Start(start))
            {
                string log = player.StandardOutput.ReadToEnd();
                player.WaitForExit();
                Assert.Contains("Update check skipped: -noupdate", log);
            }
        }
    }
}
