/*
 * Builds the tower, civic, residential and package proof scenes on a camera, orbit and sun like
 * the game's, runs a few frames with a scripted key press, and checks the scene and what it logs.
 * Stage points the player loop at the shipped data, this test's folder and the input script, and
 * makes the camera rig. Log captures console output during the build and the frames. Every test
 * calls Stage first, and Dispose resets the runner before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CitySim.Buildings;
using CitySim.Simulation.Region;
using UnityEngine;
using CitySim.Tests.Game;
using Xunit;

namespace CitySim.Tests.Proofs
{
    /// <summary>The proof scenes built as Bootstrap builds them, under the region camera and sun, run by the player loop
    /// with an input script that presses their keys.</summary>
    [Collection("Game")]
    public sealed class ProofSceneTests : IDisposable
    {
        /// <summary>
        /// Scratch folder for the input script and persistent data of one test instance.
        /// </summary>
        readonly string m_Dir = Path.Combine(GameEnv.Root, "citysim-proofs-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Camera, orbit and sun, made by Stage and passed to each scene's build.
        /// </summary>
        Camera m_Cam;
        OrbitCamera m_Orbit;
        Light m_Sun;

        public void Dispose()
        {
            PlayerLoopRunner.Configure(null);
            Directory.Delete(m_Dir, true);
        }

        /// <summary>A fresh world over the shipped data with the input script given, and the camera, orbit and sun
        /// Bootstrap.InitCamera makes.</summary>
        void Stage(string input)
        {
            Directory.CreateDirectory(m_Dir);
            // The script is written before Configure, which is given its path after -input.
            File.WriteAllText(Path.Combine(m_Dir, "input.txt"), input);
            PlayerLoopRunner.Configure(new[] { "-datapath", Path.Combine(TestData.Root, "001_CitySim"),
                "-persistentdatapath", m_Dir, "-input", Path.Combine(m_Dir, "input.txt") });
            var camGo = new GameObject("Region Camera");
            m_Cam = camGo.AddComponent<Camera>();
            m_Cam.fieldOfView = 38f;
            m_Orbit = camGo.AddComponent<OrbitCamera>();
            m_Orbit.Cam = m_Cam;
            m_Sun = Atmosphere.Build(m_Cam);
        }

        /// <summary>What the build and the frames log.</summary>
        static string Log(Action build, int frames)
        {
            // Console output goes to a buffer for the build and the frames. The finally block
            // restores it even when a build throws, so later tests still write to the real
            // console.
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                build();
                for (int i = 0; i < frames; i++) PlayerLoopRunner.Step();
            }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        [Fact]
        public void TheTowerProofOnTheIslandFitsNineTowersToTheGroundAndLogsTheirLodUse()
        {
            Stage("3 key L\n");
            var terrain = new RegionTerrain(64, 64);
            // Heights rise with i % 65, one step per four, so along each run of 65 the ground
            // climbs from 20 to 36.
            for (int i = 0; i < terrain.Heights.Length; i++) terrain.Heights[i] = 20 + i % 65 / 4;
            var field = new RegionHeightField(terrain);
            var scene = new GameObject("Tower proof").AddComponent<TowerProofScene>();
            scene.Package = BuildingPackage.Load("CommercialStoneTowerA", "commercial_stone_tower_a");
            // The placement is centred at (32, 0, 32). Five frames run, past the 3 that leads the
            // script's key line.
            string log = Log(() => scene.BuildOnIsland(m_Cam, m_Orbit, m_Sun, field, new Vector3(32f, 0f, 32f)), 5);

            Assert.Equal(9, scene.Towers.Count);
            // Each footprint is sampled on a 13 by 13 grid, and the log describes the placement
            // once before the per-tower lines.
            Assert.Contains("Island placement (commercial_stone_tower_a; 13 x 13 samples over each 3 x 3 footprint", log);
            // One line for each of the nine towers, with offsets -1 to 1 in both directions.
            for (int j = -1; j <= 1; j++)
                for (int i = -1; i <= 1; i++)
                    Assert.Contains("Island tower " + i + "," + j + ": mean ", log);
            // The ground rises along x, so a tower stands higher than the one west of it.
            Assert.True(scene.Towers[2].transform.position.y > scene.Towers[0].transform.position.y);
            // The L press logs LOD counts at the camera distance.
            Assert.Matches(@"LOD use: culled \d+, LOD0 \d+, LOD1 \d+, LOD2 \d+ at camera distance 30\.0", log);
        }

        [Fact]
        public void TheCivicProofLogsItsExpectedLod()
        {
            Stage("3 key L\n5 key Alpha4\n6 key L\n");
            // Spec is static, so it is set before the scene is made and put back to F3 in finally
            // for the tests that follow.
            CivicProofScene.Spec = CivicSpec.P2;
            var scene = new GameObject("Civic proof").AddComponent<CivicProofScene>();
            string log;
            // Eight frames run, past the key lines at 3, 5 and 6.
            try { log = Log(() => scene.Build(m_Cam, m_Orbit, m_Sun), 8); }
            finally { CivicProofScene.Spec = CivicSpec.F3; }

            Assert.Equal("civic_police_station_p2", scene.Package.MeshName);
            // The twin exists but must be switched off.
            Assert.False(scene.Twin.gameObject.activeSelf);
            // The plot view, then the mid view farther out.
            Assert.Contains("P2 police station: expected LOD 0 at camera distance 7.5", log);
            Assert.Matches(@"P2 police station: expected LOD \d at camera distance 16\.0", log);
        }

        [Fact]
        public void TheResidentialProofLogsTheExpectedLodOfEachTier()
        {
            Stage("3 key L\n");
            var scene = new GameObject("Residential proof").AddComponent<ResidentialProofScene>();
            // Houses is set before Build runs.
            scene.Houses = true;
            string log = Log(() => scene.Build(m_Cam, m_Orbit, m_Sun), 5);

            Assert.Equal("residential_render_bungalow_r1", scene.Packages[0].MeshName);
            foreach (string tier in ResidentialProofScene.Wealth)
                Assert.Matches("Residential " + tier + @": expected LOD -?\d at camera distance 1\.9", log);
        }

        [Fact]
        public void ThePackageProofStagesItsEntriesAndConfiguresTheShownOne()
        {
            // An empty input script: this test drives the scene through Configure, not keys.
            Stage("");
            var entries = new List<PackageProofScene.Entry>
            {
                new PackageProofScene.Entry { Folder = "CommercialRibbonSlabL1", Id = "commercial_ribbon_slab_l1" },
                new PackageProofScene.Entry { Folder = "CommercialStoneTowerA", Id = "commercial_stone_tower_a", Label = "tower" },
            };
            // Only the second entry gets look groups: 16 weights with the fourth set to 1.
            entries[1].Look.Groups = new float[16];
            entries[1].Look.Groups[3] = 1f;
            var scene = new GameObject("Package proof").AddComponent<PackageProofScene>();
            scene.Build(m_Cam, m_Orbit, m_Sun, entries);

            // Build fills in each entry's footprint and building; the tower's footprint is 3.
            Assert.Equal(3, entries[1].Footprint);
            // The second entry stands one Spacing along x, to four decimal places.
            Assert.Equal(scene.Spacing, entries[1].Building.transform.position.x, 4);
            // Configure takes its options as key-value pairs and returns a status line. The "only"
            // option picks the entry whose Label is "tower".
            string status = scene.Configure(new Dictionary<string, string> { { "only", "tower" }, { "view", "far" }, { "night", "1" } });
            Assert.StartsWith("tower yaw 0 view far, night 1, powered 1, abandoned 0, groups family, expected LOD 2 at ", status);
            Assert.Same(entries[1], scene.Shown);
            // The other entries are hidden, and night 1 dims the sun below 0.1.
            Assert.False(entries[0].Building.gameObject.activeSelf);
            Assert.True(m_Sun.intensity < 0.1f);
        }
    }
}
