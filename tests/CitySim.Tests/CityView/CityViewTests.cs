/*
 * Builds a small city on a flat or gently sloped 64 by 64 island, runs it through the game's own
 * player loop, and checks what CityRenderer puts into its meshes and draws. Found points the loop
 * at the shipped data and a scratch folder, founds the city and attaches the renderer. Town adds a
 * laid-out town grown by explicit ticks. Quads reads the colours of one tile back out of the chunk
 * mesh. Dispose resets the runner and then removes the scratch folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CitySim.Buildings;
using CitySim.CityPlay;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Region;
using CitySim.Tests.Simulation;
using UnityEngine;
using CitySim.Tests.Game;
using Xunit;

namespace CitySim.Tests.CityView
{
    /// <summary>The city view as Bootstrap.StartCityPlay builds it: a city founded on a plot of a flat island
    /// through RegionPlay and CityGame, CityRenderer added to the "City game" object and initialised.</summary>
    [Collection("Game")]
    public class CityViewTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance, so no two runs share persistent data.
        /// </summary>
        readonly string m_Dir = Path.Combine(GameEnv.Root, "citysim-view-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The runner is reset before the folder it was given as persistent data path is
            // deleted.
            PlayerLoopRunner.Configure(null);
            Directory.Delete(m_Dir, true);
        }

        /// <summary>
        /// Every test starts here, directly or through Town. Founds Testville with the loop pointed
        /// at the shipped data and this test's folder, then adds the renderer to the same object
        /// and initialises it with the game.
        /// </summary>
        CityGame Found(out CityRenderer r, int rise = 0)
        {
            Directory.CreateDirectory(m_Dir);
            PlayerLoopRunner.Configure(new[] { "-datapath", Path.Combine(TestData.Root, "001_CitySim"), "-persistentdatapath", m_Dir });
            var t = new RegionTerrain(64, 64) { SeaLevel = 4 };
            // Integer steps: the height grows by one for every six multiples of 65 in the index.
            // With rise 1, index 130 gives 8 + 2 / 6 = 8 and index 780 gives 8 + 12 / 6 = 10. Rise
            // 0 leaves every height at 8, above SeaLevel 4.
            for (int i = 0; i < t.Heights.Length; i++) t.Heights[i] = 8 + rise * (i / 65) / 6;
            var go = new GameObject("City game");
            CityGame g = CityGame.Create(go, RegionPlay.Preview(42), new RegionHeightField(t), 0, 1, 1, 64, "Testville", 42);
            // Speed 0, so the only ticks are the explicit Step calls in Town.
            g.SetSpeed(0);
            r = go.AddComponent<CityRenderer>();
            r.Init(g);
            return g;
        }

        /// <summary>A town zoned, wired and grown for the given ticks.</summary>
        CityGame Town(int ticks, out CityRenderer r, int rise = 0)
        {
            CityGame g = Found(out r, rise);
            g.Sim.Funds = 1000000;
            TestCity.LayTown(g.Sim);
            for (int k = 0; k < ticks; k++) g.Step();
            return g;
        }

        /// <summary>The colours of the grid's quads centred on tile (x, y), lowest first: the ground, then a block's top.</summary>
        static List<Color32> Quads(CityGame g, CityRenderer r, int x, int y)
        {
            // Tiles are meshed in 32-tile chunks named by chunk column and row, so tile (40, 40)
            // is read from "City tiles 1,1".
            Mesh mesh = r.transform.Find("City tiles " + x / 32 + "," + y / 32).GetComponent<MeshFilter>().sharedMesh;
            Vector3[] v = mesh.vertices;
            Color32[] c = mesh.colors32;
            var found = new List<KeyValuePair<float, Color32>>();
            // Quads are four consecutive vertices, and the colour of a quad's first vertex is
            // taken as the quad's colour.
            for (int q = 0; q + 3 < v.Length; q += 4)
            {
                Vector3 mid = (v[q] + v[q + 1] + v[q + 2] + v[q + 3]) / 4f;
                // A quad belongs to the tile when its centre lies within 0.01 of the tile's
                // centre. Map rows run toward lower world z, so row y sits at Z1 - y - 0.5.
                if (Mathf.Abs(mid.x - (g.X0 + x + 0.5f)) < 0.01f && Mathf.Abs(mid.z - (g.Z1 - y - 0.5f)) < 0.01f)
                    found.Add(new KeyValuePair<float, Color32>(mid.y, c[q]));
            }
            // Sorting by centre height puts the ground first and any block top last, which the [0]
            // and Last() checks rely on. A tile with no quads gives an empty list.
            return found.OrderBy(f => f.Key).Select(f => f.Value).ToList();
        }

        [Fact]
        public void BuildAllNowColoursZonedTilesFromThePaletteAndThePowerLayerRecoloursThem()
        {
            CityGame g = Town(60, out CityRenderer r);
            CityMap m = g.Sim.Map;
            r.BuildAllNow();
            // Picks the first empty light-residential lot, whose ground should carry the zone
            // tint. Map indices are row-major with 64 columns, so index 130 is tile (2, 2).
            int lot = Enumerable.Range(0, m.Size * m.Size).First(i => m.Zone[i] == ZoneCode.ResLight && m.Kind[i] == TileKind.Empty);
            var blocks = Enumerable.Range(0, m.Size * m.Size)
                .Where(i => m.Kind[i] == TileKind.Developed && Zones.ClassOf(m.Zone[i]) == ZoneClass.Industrial).ToList();
            // Sixty ticks must have grown at least one industrial block, or the loop below would
            // check nothing.
            Assert.NotEmpty(blocks);
            Color32 tint = CityPalette.ZoneTint(ZoneCode.ResLight);
            Assert.Equal(tint, Quads(g, r, lot % 64, lot / 64)[0]);
            foreach (int i in blocks)
                Assert.Equal((Color32)CityPalette.ZoneBuilding(ZoneClass.Industrial, m.Level[i]), Quads(g, r, i % 64, i / 64).Last());

            // BuildAllNow runs again, so the meshes read below are built under the power layer.
            r.Layer = "power";
            r.BuildAllNow();
            Assert.NotEqual(tint, Quads(g, r, lot % 64, lot / 64)[0]);
            Color32 unpowered = CityPalette.Unpowered;
            foreach (int i in blocks)
                Assert.Equal(!m.IsPowered(i), unpowered.Equals(Quads(g, r, i % 64, i / 64).Last()));
        }

        [Fact]
        public void HousesStandOnTheGrownResidentialTilesAndTheCameraCountsThem()
        {
            CityGame g = Town(60, out CityRenderer r);
            CityMap m = g.Sim.Map;
            r.BuildAllNow();
            var grown = Enumerable.Range(0, m.Size * m.Size).Where(i => HouseModels.IsHouse(m, i)).ToList();
            var standing = new List<int>();
            // ForEachHouse reports tile coordinates. They are turned back into map indices and
            // sorted to compare with the grown list.
            r.Houses.ForEachHouse((x, y, at, rot, tier) => standing.Add(y * m.Size + x));
            Assert.NotEmpty(grown);
            Assert.Equal(grown, standing.OrderBy(i => i));

            // A camera over the town sees every house, at the LOD its distance gives or the forced one.
            var cam = new GameObject("Camera").AddComponent<Camera>();
            // Euler(90, 0, 0) points the camera straight down from 20 units above a point 30 tiles
            // in from the X0, Z1 corner. The 120 degree field of view keeps the houses in frame.
            cam.transform.SetPositionAndRotation(new Vector3(g.X0 + 30f, 20f, g.Z1 - 30f), Quaternion.Euler(90f, 0f, 0f));
            cam.fieldOfView = 120f;
            r.Houses.Draw(cam, cam);
            // Census[0] counts houses left undrawn, so zero there with the full sum means every
            // house got a LOD.
            Assert.Equal(0, r.Houses.Census[0]);
            Assert.Equal(grown.Count, r.Houses.Census.Sum());
            Assert.True(r.Houses.DrawCalls > 0);
            // Forcing LOD 2 puts every house in Census[3], because the LOD slots come after the
            // undrawn count.
            r.Houses.ForceLod = 2;
            r.Houses.Draw(cam, cam);
            Assert.Equal(grown.Count, r.Houses.Census[3]);
            // Beyond the last transition, or looking away, none is drawn.
            r.Houses.ForceLod = -1;
            // Raising the camera 30 units past the z component of the transition distances for
            // this field of view puts every house beyond the last transition.
            cam.transform.position = new Vector3(g.X0 + 30f, r.Houses.TransitionDistances(cam.fieldOfView).z + 30f, g.Z1 - 30f);
            r.Houses.Draw(cam, cam);
            Assert.Equal(grown.Count, r.Houses.Census[0]);
            // Euler(-90, 0, 0) points the camera straight up, away from the town, so no draw call
            // is issued at all.
            cam.transform.SetPositionAndRotation(new Vector3(g.X0 + 30f, 20f, g.Z1 - 30f), Quaternion.Euler(-90f, 0f, 0f));
            r.Houses.Draw(cam, cam);
            Assert.Equal(grown.Count, r.Houses.Census[0]);
            Assert.Equal(0, r.Houses.DrawCalls);
        }

        [Fact]
        public void HousesOnSlopingGroundGetAFrontageDownToThePavement()
        {
            // rise 1 gives the ground the stepped slope traced in Found, so some houses stand on
            // uneven tiles.
            CityGame g = Town(60, out CityRenderer r, rise: 1);
            r.BuildAllNow();
            Assert.True(r.Houses.SlopedHouses > 0);
            // The frontage mesh is looked for under the chunk holding tiles 0 to 31 in both
            // directions.
            Mesh fronts = r.transform.Find("City tiles 0,0/House frontages").GetComponent<MeshFilter>().sharedMesh;
            Assert.True(fronts.vertexCount > 0);
        }

        [Fact]
        public void ATerrainEditReachesTheFieldAndTheGridThroughTheSync()
        {
            CityGame g = Found(out CityRenderer r);
            // TerrainChanged is wired to the sync. One sync runs first so the field matches the
            // map before the reference heights are read.
            g.TerrainChanged = () => CityTerrainSync.Sync(g, null, r);
            CityTerrainSync.Sync(g, null, r);
            RegionHeightField f = g.Field;
            float raised = f.HeightAt(g.X0 + 20, g.Z1 - 20), far = f.HeightAt(g.X0 + 5, g.Z1 - 5);
            // Raising tiles 18 to 22 by one level moves corner (20, 20) from the flat 8 set in
            // Found to 9. Tile (5, 5) lies outside the edit.
            Assert.True(g.Do(new TerrainCommand(TerrainEdit.Raise, 18, 18, 22, 22)));
            // Calling the hook by hand runs the sync that carries the edited corners into the
            // field and the grid.
            g.TerrainChanged();

            Assert.Equal(9, g.Sim.Map.Corner(20, 20));
            // Compared to four decimal places, since field heights are floats.
            Assert.Equal(raised + RegionHeightField.LevelHeight, f.HeightAt(g.X0 + 20, g.Z1 - 20), 4);
            Assert.Equal(far, f.HeightAt(g.X0 + 5, g.Z1 - 5));
            Assert.Equal(raised + RegionHeightField.LevelHeight, g.TileCornerY(20, 20, 0), 4);
        }

        [Fact]
        public void AChangedTileIsDrawnAgainOnTheNextFrame()
        {
            CityGame g = Found(out CityRenderer r);
            r.BuildAllNow();
            // An unzoned empty tile adds no quad to the grid.
            Assert.Empty(Quads(g, r, 40, 40));
            Assert.True(g.Do(new ZoneCommand(38, 38, 42, 42, ZoneCode.ComLight)));
            // One frame of the player loop, with no BuildAllNow, must be enough for the renderer
            // to pick up the zoned tiles.
            PlayerLoopRunner.Step();
            Assert.Equal((Color32)CityPalette.ZoneTint(ZoneCode.ComLight), Quads(g, r, 40, 40)[0]);
        }

        [Fact]
        public void TheInformationPictureStagesACopyOfTheQueriedHouseOnItsOwnLayer()
        {
            CityGame g = Town(60, out CityRenderer r);
            r.BuildAllNow();
            CityMap m = g.Sim.Map;
            int house = Enumerable.Range(0, m.Size * m.Size).First(i => HouseModels.IsHouse(m, i));
            // The preview is added to the game's object and given the game and the renderer. The
            // third argument is left null here.
            var preview = g.gameObject.AddComponent<CityInfoPreview>();
            preview.Init(g, r, null);
            preview.Show(house % 64, house / 64);
            // One Tick after Show stages the copy that the checks below find.
            preview.Tick();

            GameObject staged = GameObject.Find("Info preview");
            BuildingInstance copy = staged.GetComponentInChildren<BuildingInstance>();
            // Only x and z are compared: the copy must sit at the queried tile's centre, whatever
            // its height.
            Assert.Equal(new Vector3(g.X0 + house % 64 + 0.5f, 0f, g.Z1 - house / 64 - 0.5f), new Vector3(copy.transform.position.x, 0f, copy.transform.position.z));
            // Every staged transform, inactive ones included, must be on layer 29, and every
            // collider on the copy must be off.
            Assert.All(staged.GetComponentsInChildren<Transform>(true), t => Assert.Equal(29, t.gameObject.layer));
            Assert.All(copy.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
            Assert.Equal(512, preview.Texture.width);
            preview.Hide();
            // The staged object is gone only after a frame, because Unity destroys objects at the
            // end of the frame.
            PlayerLoopRunner.Step();
            Assert.Null(GameObject.Find("Info preview"));
        }
    }
}
