/*
 * Round-trips user settings through the settings file, then checks how Load clamps out-of-range
 * values and what it does with a file that does not parse.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace CitySim.Tests.Game
{
    [Collection("Game")]
    public class UserSettingsTests
    {
        [Fact]
        public void CommittedSettingsAreReadBackFromSettingsJson()
        {
            // Changes go to a clone; Commit writes it to FilePath, and Load must bring the same
            // values back.
            var draft = UserSettings.Current.Clone();
            draft.ShowFps = true;
            draft.SfxVolume = 0.25f;
            draft.Microphone = "Desk mic";
            UserSettings.Commit(draft);
            Assert.True(File.Exists(UserSettings.FilePath));

            UserSettings.Load();
            Assert.True(UserSettings.Current.ShowFps);
            Assert.Equal(0.25f, UserSettings.Current.SfxVolume);
            Assert.Equal("Desk mic", UserSettings.Current.Microphone);
        }

        [Fact]
        public void LoadClampsOutOfRangeValuesAndAnUnreadableFileTakesTheOldPlayerPrefs()
        {
            // Each value here is out of range: the volumes are clamped into 0 to 1, and
            // ShaderQuality 5 comes back as 1.
            File.WriteAllText(UserSettings.FilePath, "{\"SfxVolume\": 3, \"MusicVolume\": -1, \"ShaderQuality\": 5}");
            UserSettings.Load();
            Assert.Equal(1f, UserSettings.Current.SfxVolume);
            Assert.Equal(0f, UserSettings.Current.MusicVolume);
            Assert.Equal(1, UserSettings.Current.ShaderQuality);

            File.WriteAllText(UserSettings.FilePath, "not json");
            PlayerPrefs.SetInt("citysim.upscaler", 2);
            PlayerPrefs.SetInt("citysim.windowed", 1);
            // With the file unreadable, Load takes the upscaler and windowed values from the
            // player prefs, with windowed 1 giving DisplayMode 1. Other settings fall back to
            // defaults, such as SfxVolume 0.8.
            UserSettings.Load();
            Assert.Equal(2, UserSettings.Current.Upscaler);
            Assert.Equal(1, UserSettings.Current.DisplayMode);
            Assert.Equal(0.8f, UserSettings.Current.SfxVolume);
            // The file is removed so that later loads do not pick up these values.
            File.Delete(UserSettings.FilePath);
        }
    }
}
