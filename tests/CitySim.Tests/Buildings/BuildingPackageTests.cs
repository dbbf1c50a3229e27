/*
 * Loads building packages from data folders, spawns them into the scene, and checks their LODs,
 * parts, attachment points, picking and ground placement. Start configures a fresh engine world
 * over the shipped data or over a folder that TempPackage builds, and Dispose clears that
 * configuration before deleting the folder. TempPackage writes a manifest plus small OBJ meshes: a
 * half-unit box for each LOD, and a thin post or a flat plate for part meshes, chosen by name
 * suffix. The vertex, triangle and seating figures below are worked from the sizes of those
 * meshes.
 */
using System;
using System.IO;
using System.Linq;
using CitySim.Buildings;
using UnityEngine;
using CitySim.Tests.Game;
using Xunit;

namespace CitySim.Tests.Buildings
{
    /// <summary>Building packages as the game's layers load and spawn them, through the engine stand-in.</summary>
    [Collection("Game")]
    public class BuildingPackageTests : IDisposable
    {
        readonly string m_Dir = Path.Combine(GameEnv.Root, "citysim-pkg-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Clears the configured world first, so the next test's Start begins from nothing.
            PlayerLoopRunner.Configure(null);
            Directory.Delete(m_Dir, true);
        }

        /// <summary>
        /// A 0.5 box from y 0 to 0.5: 8 vertices and 6 quad faces, which come out as 12 triangles
        /// in the merge check.
        /// </summary>
        const string Box = "v -0.25 0 -0.25\nv 0.25 0 -0.25\nv 0.25 0 0.25\nv -0.25 0 0.25\nv -0.25 0.5 -0.25\nv 0.25 0.5 -0.25\nv 0.25 0.5 0.25\nv -0.25 0.5 0.25\n"
            + "f 1 2 3 4\nf 5 8 7 6\nf 1 5 6 2\nf 3 7 8 4\nf 1 4 8 5\nf 2 6 7 3\n";
        /// <summary>
        /// One triangle, 3 vertices, spanning y -0.1 to 0.2.
        /// </summary>
        const string Post = "v -0.01 -0.1 -0.01\nv 0.01 -0.1 -0.01\nv 0.01 0.2 -0.01\nf 1 2 3\n";
        /// <summary>
        /// One quad at y -0.02: 4 vertices and 2 triangles.
        /// </summary>
        const string Plate = "v -0.5 -0.02 -0.5\nv 0.5 -0.02 -0.5\nv 0.5 -0.02 0.5\nv -0.5 -0.02 0.5\nf 1 4 3 2\n";

        /// <summary>A fresh engine world over the shipped data, or over a temporary data folder.</summary>
        void Start(string dataPath = null)
        {
            string persistent = Path.Combine(m_Dir, "persistent");
            Directory.CreateDirectory(persistent);
            PlayerLoopRunner.Configure(new[] { "-datapath", dataPath ?? Path.Combine(TestData.Root, "001_CitySim"), "-persistentdatapath", persistent });
        }

        /// <summary>A data folder holding one package "Test/output" (id test_pkg): the manifest given and the meshes named.</summary>
        string TempPackage(string manifest, params string[] meshes)
        {
            // Every call gets its own data folder, so one test can build two packages in turn.
            string data = Path.Combine(m_Dir, Guid.NewGuid().ToString("N"));
            string dir = Path.Combine(data, "Resources", "Buildings", "Test", "output");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "manifest.json"), manifest);
            // The three LOD meshes are always written; each extra name gets the post or the plate
            // by suffix, or the box otherwise.
            foreach (string m in new[] { "test_pkg_LOD0", "test_pkg_LOD1", "test_pkg_LOD2" }.Concat(meshes))
                File.WriteAllText(Path.Combine(dir, m + ".obj"), m.EndsWith("_post") ? Post : m.EndsWith("_plate") ? Plate : Box);
            return data;
        }

        /// <summary>
        /// Two LOD0 parts and one LOD1 part; their names end in _post and _plate, so TempPackage
        /// writes the matching mesh for each.
        /// </summary>
        const string Parts = "\"parts\": [{\"name\": \"test_pkg_LOD0_post\", \"role\": \"support\"}, {\"name\": \"test_pkg_LOD0_plate\", \"role\": \"ground\"},"
            + " {\"name\": \"test_pkg_LOD1_plate\", \"role\": \"ground\"}]";

        [Fact]
        public void ShopTrialPackageSpawnsItsLodsPartsAndAPickableInstance()
        {
            Start();
            BuildingPackage pkg = BuildingPackage.Load("CommercialL1Shops/output/low", "commercial_local_shop_c1");
            var city = new GameObject("Shops");
            BuildingInstance shop = pkg.Spawn(city.transform, new Vector3(3.5f, 1f, 2.5f), 0, "Shop 3,2");

            Assert.Contains(shop, city.GetComponentsInChildren<BuildingInstance>());
            LOD[] lods = shop.GetComponent<LODGroup>().GetLODs();
            Assert.Equal(3, lods.Length);
            for (int l = 0; l < 3; l++)
            {
                // Each LOD renderer holds the very mesh the package loaded, not a copy.
                Assert.Same(pkg.Lods[l], shop.Renderers[l].GetComponent<MeshFilter>().sharedMesh);
                Assert.Contains(shop.Renderers[l], lods[l].renderers);
            }
            // Every part of this package is a ground part, and each part's renderer is listed in
            // its own LOD.
            Assert.Equal(3, shop.Parts.Length);
            foreach (BuildingInstance.PartInstance p in shop.Parts)
            {
                Assert.Equal("ground", p.Part.Role);
                Assert.Contains(p.Renderer, lods[p.Part.Lod].renderers);
            }
            // The entrance point sits 0.4375 toward -z, the model's front, and the package's
            // attachment transform carries the same offset.
            Assert.Equal(new Vector3(0f, 0f, -0.4375f), pkg.Attachments["ap_entrance_00"]);
            Assert.Equal(-0.4375f, pkg.Attachment.localPosition.z);
            // A ray from above finds the shop, as the trial's picking does.
            Assert.True(Physics.Raycast(new Ray(new Vector3(3.5f, 50f, 2.5f), Vector3.down), out RaycastHit hit, 100f));
            Assert.Same(shop, hit.collider.GetComponentInParent<BuildingInstance>());
        }

        [Fact]
        public void HouseFrontagePackagesLoadSplitWithCoresAndASelectionMesh()
        {
            Start();
            for (int t = 0; t < 3; t++)
            {
                // Each of the three house frontage packages loads split at z -3 into three core
                // LODs, three piece meshes and a selection mesh.
                BuildingPackage house = BuildingPackage.Load(ResidentialProofScene.HouseFrontageFolders[t], ResidentialProofScene.HouseIds[t]);
                Assert.True(house.IsSplit);
                Assert.Equal(-3f, house.Frontage.CutZ);
                Assert.Equal(3, house.CoreLods.Length);
                Assert.NotNull(house.Selection);
                Assert.Equal(3, house.PieceMeshes.Length);
            }
        }

        [Fact]
        public void EveryShippedPackageLoadsAndSpawnsUnderItsAssetId()
        {
            Start();
            string root = Path.Combine(TestData.Root, "001_CitySim", "Resources", "Buildings");
            string[] manifests = Directory.GetFiles(root, "manifest.json", SearchOption.AllDirectories);
            // The floor of 45 makes the test fail if the search finds too few manifests.
            Assert.True(manifests.Length >= 45);
            foreach (string file in manifests)
            {
                // The folder is made relative to the Buildings root with forward slashes, in the
                // same form as the literal folders used elsewhere.
                string folder = Path.GetRelativePath(root, Path.GetDirectoryName(file)).Replace('\\', '/');
                BuildingPackage pkg = BuildingPackage.Load(folder, JsonUtility.FromJson<PackageManifest>(File.ReadAllText(file)).asset_id);
                BuildingInstance inst = pkg.Spawn(null, Vector3.zero, 0, folder);
                Assert.Equal(3, inst.GetComponent<LODGroup>().GetLODs().Length);
                // The LOD0 width may fall short of the footprint by up to 0.2 tiles, but never
                // exceed it.
                Assert.InRange(pkg.Lods[0].bounds.size.x, pkg.FootprintTiles - 0.2f, pkg.FootprintTiles);
            }
        }

        [Theory]
        [InlineData("Absent/output", null)]
        [InlineData("Test/output", "{\"asset_id\": \"other_pkg\", \"footprint_tiles\": [1, 1]}")]
        [InlineData("Test/output", "{\"asset_id\": \"test_pkg\", \"footprint_tiles\": [1, 1]")]
        [InlineData("Test/output", "{\"asset_id\": \"test_pkg\"}")]
        [InlineData("Test/output", "{\"asset_id\": \"test_pkg\", \"footprint_tiles\": [1, 1], \"parts\": [{\"name\": \"test_pkg_post\", \"role\": \"x\"}]}")]
        [InlineData("Test/output", "{\"asset_id\": \"test_pkg\", \"footprint_tiles\": [1, 1], \"maps\": {\"basecolor\": \"none.png\"}}")]
        [InlineData("Test/output", "{\"asset_id\": \"test_pkg\", \"footprint_tiles\": [1, 1], \"material_notes\": {\"glass_roles\": [1]}}")]
        public void APackageTheReadersRefuseThrows(string folder, string manifest)
        {
            // A null manifest writes "{}"; the rows cover a folder never written, another asset
            // id, unclosed JSON, no footprint, a part with role "x", a basecolor map that is not
            // written, and glass_roles given as a number.
            Start(TempPackage(manifest ?? "{}", "test_pkg_post"));
            Assert.ThrowsAny<Exception>(() => BuildingPackage.Load(folder, "test_pkg"));
        }

        [Fact]
        public void LodHeightsAndClearanceComeFromTheManifestElseTheDefaults()
        {
            // The manifest sets its own LOD screen heights and ground clearance, and the LODGroup
            // must carry those heights in order.
            Start(TempPackage("{\"asset_id\": \"test_pkg\", \"footprint_tiles\": [1, 1], \"lod_screen_heights\": [0.5, 0.2, 0.01], \"ground_clearance_m\": 1.6}"));
            BuildingPackage pkg = BuildingPackage.Load("Test/output", "test_pkg");
            BuildingInstance inst = pkg.Spawn(null, new Vector3(0f, 2f, 0f), 1, "t");
            Assert.Equal(new[] { 0.5f, 0.2f, 0.01f }, inst.GetComponent<LODGroup>().GetLODs().Select(l => l.screenRelativeTransitionHeight));
            // Spawned at y 2 with 1.6 m of clearance, the instance stands at 2.1: the lift is 0.1
            // units, the same 16 m to a unit that the part seating below uses.
            Assert.Equal(2.1f, inst.transform.position.y, 5);
            // Yaw 0 turns the model's front (-z) to world +z; each step turns it a quarter more, to +x at yaw 1.
            Assert.Equal(1f, (inst.transform.rotation * Vector3.back).x, 5);

            // Without those keys the package falls back to the fit lift and the residential
            // transitions, and gets its own array rather than the shared default.
            Start(TempPackage("{\"asset_id\": \"test_pkg\", \"footprint_tiles\": [1, 1]}"));
            pkg = BuildingPackage.Load("Test/output", "test_pkg");
            Assert.Equal(FootprintFit.LiftM, pkg.GroundClearanceMetres);
            Assert.Equal(BuildingPackage.ResidentialProvisionalTransitions, pkg.LodTransitions);
            Assert.NotSame(BuildingPackage.ResidentialProvisionalTransitions, pkg.LodTransitions);
        }

        [Fact]
        public void SpawnLeavesOutGroundPartsAndThoseTheFilterRefuses()
        {
            Start(TempPackage("{\"asset_id\": \"test_pkg\", \"footprint_tiles\": [1, 1], " + Parts + "}", "test_pkg_LOD0_post", "test_pkg_LOD0_plate", "test_pkg_LOD1_plate"));
            BuildingPackage pkg = BuildingPackage.Load("Test/output", "test_pkg");
            // Each part's LOD comes from its name: LOD0, LOD0, LOD1.
            Assert.Equal(new[] { 0, 0, 1 }, pkg.Parts.Select(p => p.Lod));
            Assert.Equal(3, pkg.Spawn(null, Vector3.zero, 0, "all").Parts.Length);
            // Passing false as the last argument leaves out ground parts, so only the post is
            // spawned.
            Assert.Equal(new[] { "test_pkg_LOD0_post" }, pkg.Spawn(null, Vector3.zero, 0, "no ground", null, false).Parts.Select(p => p.Part.Name));
            // The filter keeps only the parts it accepts, here the LOD1 plate.
            Assert.Equal(new[] { "test_pkg_LOD1_plate" }, pkg.Spawn(null, Vector3.zero, 0, "lod1", p => p.Lod == 1).Parts.Select(p => p.Part.Name));
        }

        [Fact]
        public void PartsSeatOnTheGroundAndMergeIntoTheirLod()
        {
            Start(TempPackage("{\"asset_id\": \"test_pkg\", \"footprint_tiles\": [1, 1], " + Parts + "}", "test_pkg_LOD0_post", "test_pkg_LOD0_plate", "test_pkg_LOD1_plate"));
            BuildingPackage pkg = BuildingPackage.Load("Test/output", "test_pkg");
            // The post (-0.1 to 0.2) keeps its top and reaches 3.2 m (0.2 units) below the floor.
            pkg.Parts[0].Seat(-3.2f, out Vector3 pos, out Vector3 scale);
            // With bottom -0.1 mapped to -0.2 and top 0.2 kept at 0.2, the scale is 0.4 / 0.3 =
            // 4/3 and pos.y comes to about -0.067.
            Assert.Equal(-0.2f, pos.y + scale.y * -0.1f, 5);
            Assert.Equal(0.2f, pos.y + scale.y * 0.2f, 5);
            // The flat plate at -0.02 is moved to the ground.
            pkg.Parts[1].Seat(-1.6f, out pos, out scale);
            Assert.Equal(Vector3.one, scale);
            // The plate is only moved: at 1.6 m, or 0.1 units, below the floor its y of -0.02
            // lands at -0.1, so pos.y is -0.08.
            Assert.Equal(-0.1f, pos.y - 0.02f, 5);

            BuildingInstance inst = pkg.Spawn(null, Vector3.zero, 0, "t");
            // Every LOD's copy of a part is seated.
            Assert.Equal(1 + 2, inst.SeatPart("post", -3.2f) + inst.SeatPart("plate", -1.6f));
            Mesh merged = pkg.MergedLod(0);
            // LOD0 merges the box, post and plate: 8 + 3 + 4 vertices and 12 + 1 + 2 triangles.
            Assert.Equal(8 + 3 + 4, merged.vertexCount);
            Assert.Equal(12 + 1 + 2, merged.triangles.Length / 3);
            Assert.Equal(15, pkg.TrianglesOfLod(0));
            // LOD1 has the box and its plate only, 12 + 2 = 14 triangles.
            Assert.Equal(14, pkg.TrianglesOfLod(1));
        }
    }
}
