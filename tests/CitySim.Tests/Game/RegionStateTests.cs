/*
 * Saves and reloads the per-seed region record through RegionState.LoadOrNew, which reads the file
 * for a seed or starts a fresh record. Checks what a claim, a delete, a later mayor, and a
 * mismatched or broken file do to that record.
 */
using System.IO;
using Xunit;

namespace CitySim.Tests.Game
{
    [Collection("Game")]
    public class RegionStateTests
    {
        [Fact]
        public void AClaimedPlotIsKeptInTheRegionFileUntilItIsDeleted()
        {
            const ulong seed = 4242;
            var s = RegionState.LoadOrNew(seed, 6);
            // The name and mayor are given padded with spaces; the reload shows both trimmed.
            s.Claim(2, "  Ashgrove  ", "  Robin ");
            // Claim writes the record at once, to a file named by the seed in the persistent data
            // path.
            Assert.True(File.Exists(Path.Combine(UnityEngine.Application.persistentDataPath, "region-4242.json")));

            var back = RegionState.LoadOrNew(seed, 6);
            Assert.True(back.Plots[2].Claimed);
            Assert.Equal("Ashgrove", back.Plots[2].Name);
            Assert.Equal("Robin", back.Mayor);
            Assert.NotEqual("", back.Plots[2].FoundedUtc);
            Assert.False(back.Plots[1].Claimed);

            // Deleting frees the plot and empties its name, but the mayor stays with the region.
            back.Delete(2);
            var gone = RegionState.LoadOrNew(seed, 6);
            Assert.False(gone.Plots[2].Claimed);
            Assert.Equal("", gone.Plots[2].Name);
            Assert.Equal("Robin", gone.Mayor);
        }

        [Fact]
        public void TheMayorIsTheFirstOneGivenAndARecordThatNoLongerFitsStartsFresh()
        {
            const ulong seed = 4343;
            var s = RegionState.LoadOrNew(seed, 4);
            // No mayor is given with the first claim, so Ann, the first one named, becomes mayor,
            // and Bob's later claim does not replace Ann.
            s.Claim(0, "First");
            s.Claim(1, "Second", "Ann");
            s.Claim(3, "Third", "Bob");
            Assert.Equal("Ann", RegionState.LoadOrNew(seed, 4).Mayor);

            // Another plot count, or a file that cannot be read, costs the record and nothing else.
            Assert.All(RegionState.LoadOrNew(seed, 5).Plots, p => Assert.False(p.Claimed));
            // PathFor gives the same file LoadOrNew reads, so this overwrites the record with text
            // that does not parse.
            File.WriteAllText(RegionState.PathFor(seed), "{ broken");
            var fresh = RegionState.LoadOrNew(seed, 4);
            // The fresh record still carries the seed it was asked for.
            Assert.Equal(seed, fresh.Seed);
            Assert.All(fresh.Plots, p => Assert.False(p.Claimed));
        }
    }
}
