/*
 * Checks that ToolOptions keeps the zone tool's block preset, close-edge flag and road mode across
 * a fresh Init. Also checks that stored values outside the allowed ones fall back to defaults, and
 * that cycling the preset and the mode wraps at both ends.
 */
using System;
using CitySim.CityPlay;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;
using UnityEngine;
using Xunit;

namespace CitySim.Tests.Game
{
    [Collection("Game")]
    public class ToolOptionsTests
    {
        /// <summary>
        /// Game data is loaded once for the class; both tests pass it to Init, which takes defaults
        /// and choices from it.
        /// </summary>
        static readonly GameData Data = TestData.LoadSimData();

        [Fact]
        public void ZoneOptionsChosenInOneGameAreThereAtTheNextStart()
        {
            ToolOptions.Init(Data);
            int[] choices = ToolOptions.PresetChoices;
            // A choice other than the data's default, so only the stored value can bring it back.
            int pick = Array.Find(choices, c => c > 0 && c != ZoneStreetsCommand.DefaultPreset(Data));
            // The setters store the options, so a second Init with the same data reads them back
            // rather than the defaults.
            ToolOptions.BlockPreset = pick;
            ToolOptions.CloseEdge = !ZoneStreetsCommand.DefaultCloseEdge(Data);
            ToolOptions.Mode = RoadMode.Box;

            ToolOptions.Init(Data);
            Assert.Equal(pick, ToolOptions.BlockPreset);
            Assert.Equal(!ZoneStreetsCommand.DefaultCloseEdge(Data), ToolOptions.CloseEdge);
            Assert.Equal(RoadMode.Box, ToolOptions.Mode);
        }

        [Fact]
        public void StoredValuesOutsideTheChoicesFallBackAndTheCyclesWrap()
        {
            // Values are planted under the keys Init reads: 999 is not a preset choice and 7 is
            // not a road mode.
            PlayerPrefs.SetInt("citysim.block_preset", 999);
            PlayerPrefs.SetInt("citysim.road_mode", 7);
            ToolOptions.Init(Data);
            Assert.Equal(ZoneStreetsCommand.DefaultPreset(Data), ToolOptions.BlockPreset);
            Assert.Equal(RoadMode.Line, ToolOptions.Mode);

            int[] choices = ToolOptions.PresetChoices;
            // The choices end in 0, so one step back from the first choice wraps to 0.
            Assert.Equal(0, choices[choices.Length - 1]);
            ToolOptions.BlockPreset = choices[0];
            ToolOptions.CyclePreset(-1);
            Assert.Equal(0, ToolOptions.BlockPreset);
            // With grids off, a committed road region still uses the default block size.
            Assert.Equal(ZoneStreetsCommand.DefaultPreset(Data), ToolOptions.GridPreset);
            // One step forward from 0, the last choice, wraps to the first.
            ToolOptions.CyclePreset(1);
            Assert.Equal(choices[0], ToolOptions.BlockPreset);
            // Mode is still Line from the fallback, and one step back from Line wraps to Grid.
            ToolOptions.CycleMode(-1);
            Assert.Equal(RoadMode.Grid, ToolOptions.Mode);
        }
    }
}
