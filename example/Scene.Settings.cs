/*
 * Builds the title scene's settings screen and the scene objects that carry the saved settings
 * into audio, frame rate, VSync, cursor and post-processing, then registers localization and
 * scripts a pass through the screen. Screen controls and appliers never reference each other: both
 * are bound to the same SettingsData entries, so a value changed on screen reaches its applier
 * through the shared settings. Play.Settings drives that loop and reports each resulting value.
 */
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.IO.Binding;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.UI;
using JalteRio.ChefKnight.UI.Settings;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using static JalteRio.ChefKnight.IO.SettingsData;

namespace ChefKnight.Example
{
    // J3, the settings: the settings screen of the title scene, and the objects of both scenes that apply the settings.
    public static class SettingsScene
    {
        // What applies the settings to the game: mixer volumes, frame rate, VSync, cursor, bloom, and the music's mixer group.
        public static void BuildAppliers(Transform parent)
        {
            var go = Make.Object("Settings Appliers", parent);
            // Each pair gives a volume setting and the mixer parameter name it writes, so each
            // volume gets its own binder on the one object.
            foreach (var (setting, parameter) in new[] { (SettingFloat.MasterVolume, "MasterVolume"), (SettingFloat.MusicVolume, "MusicVolume"), (SettingFloat.SFXVolume, "SFXVolume") })
                go.AddComponent<BindSettingToMixerParameter>().Set("mixer", Content.Mixer).Set("_setting", setting).Set("parameterName", parameter);
            go.AddComponent<BindSettingToTargetFramerate>().Set("_setting", SettingInt.TargetRefreshRate);
            go.AddComponent<BindSettingToVSync>().Set("_setting", SettingInt.VSyncCount);
            go.AddComponent<BindSettingToConfineCursor>().Set("_setting", SettingBool.ConfineCursor);
            // The profile exists only in memory, and Bloom is its only added override.
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.Add<Bloom>();
            var volume = go.Add<Volume>(("sharedProfile", profile));
            // The ScreenShake float is handed to the binder with this Volume.
            go.AddComponent<BindSettingToVolumeIntensity>().Set("_setting", SettingFloat.ScreenShake).Set("_volume", volume);
            var music = Make.Object("Music", go.transform).Add<AudioSource>();
            // The Music source is a child of the appliers object and is passed in a one-element
            // array with the group name "Music".
            go.Add<BindMixerGroup>(("_mixerGroupName", "Music"), ("_toBind", new[] { music }));
        }

        // The settings screen: sliders, toggles and dropdowns bound to SettingsData; it saves when closed.
        public static GameObject BuildScreen(Transform parent)
        {
            // The screen starts inactive; the Close button below only deactivates it.
            var screen = Make.UI("Settings", parent, active: false);
            // Sits on the screen root, so deactivating it, as the Close button does, is the moment
            // the settings are saved.
            screen.Add<SaveSettingsOnDisable>();
            Slider(screen, "Master Volume", SettingFloat.MasterVolume);
            Slider(screen, "Music Volume", SettingFloat.MusicVolume);
            Slider(screen, "SFX Volume", SettingFloat.SFXVolume);
            Slider(screen, "Screen Shake", SettingFloat.ScreenShake);
            Toggle(screen, "Damage Numbers", SettingBool.DamageNumbers);
            Toggle(screen, "Confine Cursor", SettingBool.ConfineCursor);
            Toggle(screen, "Move To Cursor", SettingBool.MoveToCursor);
            Toggle(screen, "Aim At Movement", SettingBool.AimAtMovementDirection);
            var vsync = Make.UI("VSync", screen.transform);
            var vsyncToggle = vsync.Add<Toggle>();
            // The int VSyncCount setting is shown as a toggle; Play turns it on and then reads
            // QualitySettings.vSyncCount back.
            vsync.Add<BindInt01>(("_toggle", vsyncToggle), ("_setting", SettingInt.VSyncCount));
            var frameRate = Make.UI("Frame Rate", screen.transform);
            // The target frame rate setting is limited to whole numbers from 30 to 240.
            var frameRateSlider = frameRate.Add<Slider>(("m_MinValue", 30f), ("m_MaxValue", 240f), ("m_WholeNumbers", true));
            frameRate.Add<BindInt>(("_slider", frameRateSlider), ("_setting", SettingInt.TargetRefreshRate));

            var language = Make.UI("Language", screen.transform);
            var languageDropdown = language.Add<TMP_Dropdown>(("m_CaptionText", Make.Text("Caption", language.transform)));
            var languageMenu = language.Add<LanguageMenu>(("_dropdown", languageDropdown));
            // Choosing an entry calls SetLanguage directly with the picked index.
            languageDropdown.onValueChanged.AddListener(languageMenu.SetLanguage);
            language.Add<SoundOnValueChangedDropdown>(("_dropdown", languageDropdown), ("_audioClip", Make.Clip("Click", 0.1f)));

            var video = Make.UI("Video", screen.transform);
            var fullscreen = Make.UI("Fullscreen Mode", video.transform).Add<TMP_Dropdown>();
            var resolution = Make.UI("Resolution", video.transform).Add<TMP_Dropdown>();
            var videoMenu = video.Add<VideoMenu>(("_fullscreenMode", fullscreen), ("_resolution", resolution));
            fullscreen.onValueChanged.AddListener(videoMenu.SetFullscreenMode);
            // Both dropdowns forward their index to the same VideoMenu, which holds both.
            resolution.onValueChanged.AddListener(videoMenu.SetResolution);

            var reset = screen.Add<ResetSettings>();
            Make.Button("Reset Settings", screen.transform, reset.ResetSettingsToDefault);
            Make.Button("Close Settings", screen.transform, () => screen.SetActive(false));
            return screen;
        }

        static void Slider(GameObject screen, string name, SettingFloat setting)
        {
            var go = Make.UI(name, screen.transform);
            // The minimum stays at the slider's default of 0, so each float setting runs from 0 to
            // 1; Play sets master volume to 0.25.
            var slider = go.Add<Slider>(("m_MaxValue", 1f));
            go.Add<BindFloat>(("_slider", slider), ("_setting", setting));
            go.Add<SoundOnValueChangedSlider>(("_slider", slider), ("_audioClip", Make.Clip("Tick", 0.1f)));
        }

        static void Toggle(GameObject screen, string name, SettingBool setting)
        {
            var go = Make.UI(name, screen.transform);
            go.Add<BindBool>(("_toggle", go.Add<Toggle>()), ("_setting", setting));
        }

        // The project's localization settings: the startup locale selectors (the settings file's locale first) and the formatter extensions.
        public static void Localization()
        {
            LocalizationSettings.AddLocale("fr", "Français");
            // The selector is handed the settings file, so the saved locale is looked up at
            // startup.
            LocalizationSettings.StartupLocaleSelectors.Add(new LocaleSelector().Set("_settings", Content.Settings));
            LocalizationSettings.AddFormatter(new PercentageFormatter());
        }
    }

    public static partial class Play
    {
        // At the title: open the settings, change them, close (which saves them).
        public static void Settings()
        {
            Program.Click("Open Settings");
            // The screen is opened by click, so two frames pass before its controls are looked up
            // and changed.
            Host.RunFrames(2);
            // Assigning Slider.value fires onValueChanged, which is how the binders see a scripted
            // change.
            UI("Master Volume").GetComponent<Slider>().value = 0.25f;
            UI("Damage Numbers").GetComponent<Toggle>().isOn = false;
            UI("VSync").GetComponent<Toggle>().isOn = true;
            UI("Language").GetComponent<TMP_Dropdown>().value = 1;
            // Two more frames give the appliers time to push the new values before they are read
            // back.
            Host.RunFrames(2);
            // The mixer parameter is read back in decibels for comparison with the 0.25 setting.
            Content.Mixer.GetFloat("MasterVolume", out float masterDb);
            Report.Line($"settings: master volume {SettingsData.Instance[SettingFloat.MasterVolume]:0.00} ({masterDb:0.0} dB), damage numbers {SettingsData.Instance[SettingBool.DamageNumbers]}, VSync {QualitySettings.vSyncCount}, frame rate {Application.targetFrameRate}, language {LocalizationSettings.SelectedLocale.LocaleName}");
            // Closing deactivates the screen, which triggers SaveSettingsOnDisable before the path
            // is reported.
            Program.Click("Close Settings");
            Report.Line($"settings saved to {Content.Settings.FullPath}");
        }
    }
}
