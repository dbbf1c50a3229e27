/*
 * Writes a small hand-made island to the terrain cache and reads it back. A load under the same
 * seed and options key must return the same terrain. Another options key, a seed with no file, or
 * a shortened file must each be refused with a reason.
 */
using CitySim.Simulation.Region;
using Xunit;

namespace CitySim.Tests.Game
{
    [Collection("Game")]
    public class RegionTerrainCacheTests
    {
        /// <summary>
        /// Fills heights, water, trees and the fresh mask of a 16 by 12 terrain with fixed
        /// patterns, and sets seed, sea level and attempt, so the saved terrain holds no default
        /// data.
        /// </summary>
        static RegionTerrain Island(ulong seed)
        {
            var t = new RegionTerrain(16, 12) { Seed = seed, SeaLevel = 40, Attempt = 2 };
            for (int i = 0; i < t.Heights.Length; i++) t.Heights[i] = (i * 37) % 200;
            for (int i = 0; i < t.Water.Length; i++) { t.Water[i] = (byte)(i % 3); t.Trees[i] = i % 5 == 0; }
            t.FreshMask = new bool[t.Water.Length];
            t.FreshMask[7] = true;
            return t;
        }

        [Fact]
        public void ASavedIslandLoadsBackWholeUnderTheSameKey()
        {
            var t = Island(77);
            string key = RegionTerrainCache.Key("{\"a\": 1}");
            RegionTerrainCache.Save(t, key);
            // On success the reason comes back empty.
            var back = RegionTerrainCache.TryLoad(77, key, out string why);
            Assert.Equal("", why);
            Assert.Equal(t.Hash(), back.Hash());
            // Attempt is checked on its own, beside the hash.
            Assert.Equal(t.Attempt, back.Attempt);
        }

        [Fact]
        public void ACacheIsRefusedForOtherOptionsAnotherSeedOrAFileCutShort()
        {
            string key = RegionTerrainCache.Key("{\"a\": 1}");
            RegionTerrainCache.Save(Island(78), key);
            Assert.NotEqual(key, RegionTerrainCache.Key("{\"a\": 2}"));
            // The file for seed 78 exists, but a key other than the one saved refuses it.
            Assert.Null(RegionTerrainCache.TryLoad(78, RegionTerrainCache.Key("{\"a\": 2}"), out string why));
            Assert.Equal("generator or options changed", why);
            // Seed 79 was never saved, so there is no file to read.
            Assert.Null(RegionTerrainCache.TryLoad(79, key, out why));
            Assert.Equal("no cache file", why);

            // A file cut short (a crash mid-copy, a full disk) is refused, not half read.
            RegionTerrainCache.Save(Island(80), key);
            var bytes = System.IO.File.ReadAllBytes(RegionTerrainCache.PathFor(80));
            // Rewrites the file without its last 40 bytes, using the range operator.
            System.IO.File.WriteAllBytes(RegionTerrainCache.PathFor(80), bytes[..(bytes.Length - 40)]);
            Assert.Null(RegionTerrainCache.TryLoad(80, key, out why));
            Assert.Equal("truncated", why);
        }
    }
}
