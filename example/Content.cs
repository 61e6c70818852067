using System;
using System.Security.Cryptography;
using System.Text;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.Progression;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Localization.Settings;
using UnityEngine.Rendering.Universal;

namespace ChefKnight.Example
{
    // The game's project assets, as Unity loads them with the scenes that reference them: made once per engine world.
    public static partial class Content
    {
        public static AudioMixer Mixer { get; private set; }
        public static SettingsDataHandler Settings { get; private set; }
        public static ContentLookup Lookup { get; private set; }
        public static SaveDataHandler Save { get; private set; }
        public static ScreenTransition Transition { get; private set; }
        public static BaseStats BaseStats { get; private set; }
        public static SkillTree SkillTree { get; private set; }
        public static BiomesCollection Biomes { get; private set; }

        static bool s_Loaded;

        static Content() => Host.Resetting += () => s_Loaded = false;

        public static void Load()
        {
            if (s_Loaded) return;
            s_Loaded = true;
            Strings();
            Mixer = AudioMixer.Create("Mixer", "Master", "Master/Music", "Master/SFX");
            Settings = Host.CreateAsset<SettingsDataHandler>("SettingsData", s => s.Set("_audioMixer", Mixer).Set("_fileName", "settings.json"));
            SettingsScene.Localization();
            Lookup = Host.CreateAsset<ContentLookup>("ContentLookup");
            Save = Host.CreateAsset<SaveDataHandler>("SaveData", s => s.Set("_resourceLookup", Lookup).Set("_fileName", "save.json"));
            var fade = ScriptableObject.CreateInstance<FullScreenPassRendererFeature>();
            fade.passMaterial = new Material(Shader.Find("Fade"));
            Transition = Host.CreateAsset<ScreenTransition>("ScreenTransition", s => s.Set("_fadeScreenFeature", fade).Set("_audio", Make.Clip("Whoosh")));
            BaseStats = Host.CreateAsset<BaseStats>("BaseStats", b => b.Set("_stats", Stats()));
            SkillTree = Host.CreateAsset<SkillTree>("SkillTree", t => Skills(t));
            Biomes = Host.CreateAsset<BiomesCollection>("Biomes", b => b.Set("_biomeConfigs", new[] { Meadow() }));
            Register(Lookup);
            Prefabs();
        }

        // A content id, as the editor gives each asset a GUID.
        public static Hash128 Id(string name) => Hash128.Parse(Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(name))));

        public static T Define<T>(string name, Action<T> init = null) where T : ContentDefinition
            => Host.CreateAsset<T>(name, c => { c.Set("_id", Id(name)).Set("_icon", Make.Sprite(name)); init?.Invoke(c); });

        static Stats Stats()
        {
            var stats = new Stats();
            stats.player.health = 3;
            stats.player.iFramesDuration = 0.5f;
            stats.level.levelTimer = 60;
            stats.level.levelScoreProgressMultiplier = 1f;
            return stats;
        }

        static BiomeConfig Meadow()
        {
            var level = new LevelConfig { killScoreRequirement = 2 };
            return new BiomeConfig
            {
                hungerDrainMultiplier = 1f,
                dungeonPrefab = new UnityEngine.AddressableAssets.AssetReferenceGameObject("Dungeons/Meadow"),
                name = Make.String("Biome.Meadow"),
            }.Set("_levelConfigs", new[] { level, level });
        }

        static void Strings()
        {
            LocalizationSettings.AddLocale("en", "English");
            foreach (var (key, text) in new[]
            {
                ("StartGame.Title", "Start a new game?"), ("StartGame.Body", "Your saved progress will be lost."),
                ("DeleteSave.Title", "Delete save?"), ("DeleteSave.Body", "All progress will be lost."),
                ("Biome.Meadow", "Meadow"),
            })
                LocalizationSettings.AddString("UI", key, "en", text);
        }

        static partial void Skills(SkillTree tree);
        static partial void Register(ContentLookup lookup);
        static partial void Prefabs();
    }
}
