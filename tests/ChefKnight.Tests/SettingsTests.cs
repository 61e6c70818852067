using System.IO;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.IO.Binding;
using JalteRio.ChefKnight.UI.Settings;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Xunit;

namespace ChefKnight.Tests
{
    public class SettingsTests
    {
        static SettingsDataHandler CreateHandler(AudioMixer mixer) => Host.CreateAsset<SettingsDataHandler>("Settings", h =>
        {
            Host.SetField(h, "_audioMixer", mixer);
            Host.SetField(h, "_fileName", "settings.json");
        });

        [Fact]
        public void SliderMixerSaveLoadAndReset()
        {
            World.Reset();
            var mixer = AudioMixer.Create("Mixer", "Master");
            var handler = CreateHandler(mixer);

            var menu = new GameObject("Settings Menu");
            menu.SetActive(false);
            var slider = menu.AddComponent<Slider>();
            var bindFloat = menu.AddComponent<BindFloat>();
            Host.SetField(bindFloat, "_slider", slider);
            Host.SetField(bindFloat, "_setting", SettingsData.SettingFloat.MasterVolume);
            var mixerBinder = menu.AddComponent<BindSettingToMixerParameter>();
            Host.SetField(mixerBinder, "mixer", mixer);
            Host.SetField(mixerBinder, "_setting", SettingsData.SettingFloat.MasterVolume);
            Host.SetField(mixerBinder, "parameterName", "MasterVolume");
            var reset = menu.AddComponent<ResetSettings>();
            menu.SetActive(true);
            Host.RunFrames(1);

            slider.value = 0.25f;
            Assert.Equal(0.25f, SettingsData.Instance[SettingsData.SettingFloat.MasterVolume]);
            Assert.True(mixer.GetFloat("MasterVolume", out float dB));
            Assert.Equal(20f * Mathf.Log10(0.0625f), dB, 3);

            handler.Save();
            Assert.True(File.Exists(handler.FullPath));

            reset.ResetSettingsToDefault();
            Assert.Equal(0.5f, SettingsData.Instance[SettingsData.SettingFloat.MasterVolume]);
            Assert.Equal(0.5f, slider.value);
            mixer.GetFloat("MasterVolume", out dB);
            Assert.Equal(20f * Mathf.Log10(0.25f), dB, 3);

            var reloaded = CreateHandler(mixer);
            Assert.Equal(0.25f, reloaded.data[SettingsData.SettingFloat.MasterVolume]);
        }

        [Fact]
        public void UnreadableSettingsFileFallsBackToDefaults()
        {
            World.Reset();
            var path = Path.Combine(Application.persistentDataPath, "settings.json");
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(path, "{ not json");
            var handler = CreateHandler(AudioMixer.Create("Mixer", "Master"));
            Assert.Equal(0.5f, handler.data[SettingsData.SettingFloat.MasterVolume]);
            Assert.True(handler.data[SettingsData.SettingBool.DamageNumbers]);
        }
    }
}
