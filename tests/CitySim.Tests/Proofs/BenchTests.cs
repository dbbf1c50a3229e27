/*
 * Runs the tower and commercial benches on the flat 100-tower proof through the player loop until
 * the bench ends the loop, then reads the report each bench writes. Run links the shipped
 * Resources into a scratch data folder, writes the bench settings file beside it, builds the
 * camera, sun and scene, adds the bench and steps frames. Dispose resets the runner before the
 * scratch folder is deleted.
 */
using System;
using System.IO;
using CitySim.Buildings;
using UnityEngine;
using CitySim.Tests.Game;
using Xunit;

namespace CitySim.Tests.Proofs
{
    /// <summary>The tower and commercial benches on the flat tower proof, set by their settings files beside a data folder
    /// that holds the shipped Resources, run by the player loop until they quit.</summary>
    [Collection("Game")]
    public sealed class BenchTests : IDisposable
    {
        /// <summary>
        /// Scratch folder for this instance; the data, user, settings and output files all live
        /// under it.
        /// </summary>
        readonly string m_Dir = Path.Combine(GameEnv.Root, "citysim-bench-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            PlayerLoopRunner.Configure(null);
            Directory.Delete(m_Dir, true);
        }

        /// <summary>The flat tower proof with the bench T on it, under the region camera and sun; frames run until the
        /// bench quits.</summary>
        void Run<T>(string settingsFile, string settings) where T : MonoBehaviour
        {
            string data = Path.Combine(m_Dir, "data");
            Directory.CreateDirectory(data);
            // A symbolic link lets the scratch data folder serve the shipped Resources without
            // copying them.
            Directory.CreateSymbolicLink(Path.Combine(data, "Resources"), Path.Combine(TestData.Root, "001_CitySim", "Resources"));
            // The settings file is written beside the data folder, not inside it.
            File.WriteAllText(Path.Combine(m_Dir, settingsFile), settings);
            PlayerLoopRunner.Configure(new[] { "-datapath", data, "-persistentdatapath", Path.Combine(m_Dir, "user") });
            var camGo = new GameObject("Region Camera");
            var orbit = camGo.AddComponent<OrbitCamera>();
            orbit.Cam = camGo.AddComponent<Camera>();
            var go = new GameObject("Tower proof");
            var scene = go.AddComponent<TowerProofScene>();
            scene.Package = BuildingPackage.Load("CommercialStoneTowerA", "commercial_stone_tower_a");
            scene.BuildFlat(orbit.Cam, orbit, Atmosphere.Build(orbit.Cam));
            // BuildFlat must have placed all 100 towers before a bench is added.
            Assert.Equal(100, scene.Towers.Count);
            // Only TowerBench is singled out; every other T gets the commercial bench.
            if (typeof(T) == typeof(TowerBench)) go.AddComponent<TowerBench>().Scene = scene;
            else go.AddComponent<CommercialBench>().Scene = scene;
            int frames = 0;
            while (PlayerLoopRunner.Step()) Assert.True(++frames < 2000, "the bench did not quit");
        }

        [Fact]
        public void TheTowerBenchWritesItsReportAndQuits()
        {
            string outDir = Path.Combine(m_Dir, "out");
            // Two views times two nights, with one mode, give the four report rows checked below,
            // each over 30 frames.
            Run<TowerBench>("towerbench.txt", "out=" + outDir + "\nframes=30\nmodes=off\nviews=2,4\nnights=0,1\n");

            string json = File.ReadAllText(Path.Combine(outDir, "tower-bench.json"));
            Assert.Contains("\"scene\": \"100 towers\"", json);
            Assert.Contains("\"package\": \"commercial_stone_tower_a, triangles per LOD as imported ", json);
            foreach (string row in new[] { "\"day\", \"view\": 2", "\"day\", \"view\": 4", "\"night\", \"view\": 2", "\"night\", \"view\": 4" })
                Assert.Contains("{ \"upscaler\": \"Off\", \"time\": " + row + ", \"frames\": 30", json);
            // The run at mode off, night, view 4 must also leave an image in the output folder.
            Assert.True(File.Exists(Path.Combine(outDir, "bench-off-night-view4.png")));
        }

        [Fact]
        public void TheCommercialBenchWritesItsReportAndQuits()
        {
            Run<CommercialBench>("commercialbench.txt", "what=mem\ntag=stone\n");

            // The report goes to a commercialbench folder in the scratch folder and is named from
            // the tag and what settings.
            string json = File.ReadAllText(Path.Combine(m_Dir, "commercialbench", "commercialbench-stone-mem.json"));
            Assert.Contains("\"towers\": 100, \"towers_active\": 100", json);
            Assert.Contains("\"memory\": { \"packages\": [{ \"package\": \"commercial_stone_tower_a\", \"texture_runtime_mib\": ", json);
            // The closing end marker shows the report was written through to its end.
            Assert.EndsWith("\"end\": true }\n", json);
        }
    }
}
