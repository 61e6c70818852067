/*
 * Checks settings from the title screen: a slider writes SettingsData and the audio mixer at once,
 * closing saves the file, a restart applies it before any screen opens, Reset restores the
 * defaults, a corrupt file falls back to them, and a mixer binding that is re-enabled applies the
 * value changed while it was off.
 */
using System.IO;
using ChefKnight.Example;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.IO.Binding;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static JalteRio.ChefKnight.IO.SettingsData;

namespace ChefKnight.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// NaN when the mixer lacks the parameter, and NaN equals nothing, so any volume assert
        /// then fails.
        /// </summary>
        static float MasterDecibels => Content.Mixer.GetFloat("MasterVolume", out float dB) ? dB : float.NaN;

        [Fact]
        public void TheTitlesSettingsScreenAppliesASliderSavesOnCloseAndALaterStartReadsItBackUntilReset()
        {
            World.Boot();
            Program.Click("Open Settings");
            Play.UI("Master Volume").GetComponent<Slider>().value = 0.25f;
            Assert.Equal(0.25f, SettingsData.Instance[SettingFloat.MasterVolume]);
            // 0.0625 is 0.25 squared, so the slider value is squared before conversion: 20 *
            // log10(0.0625) is about -24.08 dB, compared to three decimals.
            Assert.Equal(20f * Mathf.Log10(0.0625f), MasterDecibels, 3);
            Program.Click("Close Settings");
            Assert.True(File.Exists(Content.Settings.FullPath));

            // A later start applies the saved volume and its screen shows it; Reset Settings brings back the defaults.
            World.Restart();
            Assert.Equal(20f * Mathf.Log10(0.0625f), MasterDecibels, 3);
            Program.Click("Open Settings");
            var slider = Play.UI("Master Volume").GetComponent<Slider>();
            Assert.Equal(0.25f, slider.value);
            Program.Click("Reset Settings");
            Assert.Equal(0.5f, SettingsData.Instance[SettingFloat.MasterVolume]);
            Assert.Equal(0.5f, slider.value);
            // The 0.5 default squares to 0.25, about -12.04 dB.
            Assert.Equal(20f * Mathf.Log10(0.25f), MasterDecibels, 3);
        }

        [Fact]
        public void AGameStartedOnAnUnreadableSettingsFileShowsTheDefaults()
        {
            World.Reset();
            Directory.CreateDirectory(Application.persistentDataPath);
            // Not valid JSON, so the screen must show the defaults: volume 0.5 and damage numbers
            // on.
            File.WriteAllText(Path.Combine(Application.persistentDataPath, "settings.json"), "{ not json");
            World.Start();
            Program.Click("Open Settings");
            Assert.Equal(0.5f, Play.UI("Master Volume").GetComponent<Slider>().value);
            Assert.True(Play.UI("Damage Numbers").GetComponent<Toggle>().isOn);
        }

        [Fact]
        public void AVolumeChangedWhileItsMixerBindingIsDisabledIsAppliedWhenItIsEnabledAgain()
        {
            World.Boot();
            var bindings = Object.FindObjectsByType<BindSettingToMixerParameter>(FindObjectsSortMode.None);
            foreach (var binding in bindings) binding.enabled = false;
            SettingsData.Instance[SettingFloat.MasterVolume] = 0.25f;
            foreach (var binding in bindings) binding.enabled = true;
            Assert.Equal(20f * Mathf.Log10(0.0625f), MasterDecibels, 3);
        }
    }
}
