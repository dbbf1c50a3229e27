using System.IO;
using CitySim.CityPlay;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Region;
using CitySim.Tests.Game;
using UnityEngine;

namespace CitySim.Tests.Streets
{
    /// <summary>A city founded on the one plot of a flat island, as Bootstrap.StartCityPlay opens it: CityGame on
    /// the "City game" object and CityRenderer initialised there, which starts the street and motorway layers.</summary>
    public sealed class StreetCity
    {
        public readonly CityGame G;
        public readonly CityRenderer R;
        public CityStreets Streets => R.Streets;
        public CityMotorways Motorways => R.Motorways;
        public CityMap Map => G.Sim.Map;

        /// <param name="size">Plot size in tiles.</param>
        /// <param name="lake">Tiles x0,y0,x1,y1 of a fresh-water lake, or null.</param>
        public StreetCity(int size, int[] lake = null)
        {
            string persistent = Path.Combine(GameEnv.Root, "streets");
            Directory.CreateDirectory(persistent);
            PlayerLoopRunner.Configure(new[] { "-datapath", Path.Combine(TestData.Root, "001_CitySim"), "-persistentdatapath", persistent });
            var t = new RegionTerrain(size, size) { SeaLevel = 4 };
            for (int i = 0; i < t.Heights.Length; i++) t.Heights[i] = 8;
            if (lake != null)
                for (int y = lake[1]; y <= lake[3]; y++)
                    for (int x = lake[0]; x <= lake[2]; x++) t.Water[y * size + x] = 2;
            var go = new GameObject("City game");
            G = CityGame.Create(go, RegionPlay.Preview(42), new RegionHeightField(t), 0, 1, 1, size, "Streetville", 42);
            G.SetSpeed(0);
            G.Sim.Inventions.AllAvailable = true;
            R = go.AddComponent<CityRenderer>();
            R.Init(G);
        }

        public int CountKind(params TileKind[] kinds)
        {
            int n = 0;
            for (int i = 0; i < Map.Kind.Length; i++) if (System.Array.IndexOf(kinds, Map.Kind[i]) >= 0) n++;
            return n;
        }
    }
}
