using System.IO;
using CitySim.CityPlay;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;
using CitySim.Simulation.Region;
using UnityEngine;

namespace CitySim.Tests.Streets
{
    /// <summary>A city on one plot of a fresh engine world, with its street and motorway layers, built
    /// chunk by chunk the way the renderer drives them (Salt, Begin, Tile, End).</summary>
    public sealed class StreetCity
    {
        public readonly CityGame G;
        public readonly CityStreets Streets;
        public readonly CityMotorways Motorways;
        public CityMap Map => G.Sim.Map;

        /// <param name="size">Plot size in tiles.</param>
        /// <param name="lake">Tiles x0,y0,x1,y1 left as open water, or null.</param>
        public StreetCity(int size, int[] lake = null)
        {
            string persistent = Path.Combine(Path.GetTempPath(), "citysim-street-tests");
            Directory.CreateDirectory(persistent);
            PlayerLoopRunner.Configure(new[] { "-datapath", Path.Combine(TestData.Root, "001_CitySim"), "-persistentdatapath", persistent });
            GameData data = TestData.LoadSimData();
            var terrain = new RegionTerrain(size, size);
            for (int i = 0; i < terrain.Heights.Length; i++) terrain.Heights[i] = 6;
            var map = new CityMap(size, 6, data);
            if (lake != null)
                for (int y = lake[1]; y <= lake[3]; y++)
                    for (int x = lake[0]; x <= lake[2]; x++) map.Water[map.Index(x, y)] = 1;
            var city = new City(map, data, 7, 1990, 1_000_000);
            city.Inventions.AllAvailable = true;
            var go = new GameObject("City game");
            G = go.AddComponent<CityGame>();
            G.Sim = city; G.Data = data; G.Field = new RegionHeightField(terrain);
            G.PlotSize = size; G.Rows = 1;
            var r = go.AddComponent<CityRenderer>();
            Streets = r.Streets = go.AddComponent<CityStreets>();
            Streets.Init(G, null);
            Motorways = r.Motorways = go.AddComponent<CityMotorways>();
            Motorways.Init(G, r);
        }

        /// <summary>Rebuilds every chunk whose salt moved (all of them the first time).</summary>
        public int Build()
        {
            int n = Map.Size / 32, built = 0;
            for (int cy = 0; cy < n; cy++)
                for (int cx = 0; cx < n; cx++)
                {
                    ulong s = Streets.Salt(cx * 32, cy * 32);
                    if (_salts[cy * 8 + cx] == s) continue;
                    _salts[cy * 8 + cx] = s; built++;
                    Streets.Begin(cx, cy); Motorways.Begin(cx, cy);
                    for (int y = cy * 32; y < cy * 32 + 32; y++)
                        for (int x = cx * 32; x < cx * 32 + 32; x++) { Streets.Tile(x, y); Motorways.Tile(x, y); }
                    Streets.End(); Motorways.End();
                }
            return built;
        }

        private readonly ulong[] _salts = new ulong[64];

        public int CountKind(params TileKind[] kinds)
        {
            int n = 0;
            for (int i = 0; i < Map.Kind.Length; i++) if (System.Array.IndexOf(kinds, Map.Kind[i]) >= 0) n++;
            return n;
        }
    }
}
