/*
 * Builds the game's shared assets once per engine world and hands them out through static
 * properties. Load sets s_Loaded on entry, and the static constructor's Host.Resetting handler
 * clears it, so the first Load after a reset builds everything again. The order of Load carries
 * the dependencies: the mixer comes before the settings that take it, the lookup comes before the
 * save handler that takes it, and Register runs last, after every asset exists. Define gives each
 * content definition an id taken from its name, so one name yields one id on every run.
 */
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

        /// <summary>
        /// Stays true from the start of Load until Host.Resetting fires, so a second Load in the
        /// same world creates nothing.
        /// </summary>
        static bool s_Loaded;

        /// <summary>
        /// The handler is attached the first time Content is touched, and Load itself touches it,
        /// so every reset after a load clears the flag.
        /// </summary>
        static Content() => Host.Resetting += () => s_Loaded = false;

        public static void Load()
        {
            if (s_Loaded) return;
            // Set before any build step, so a Load call nested inside one of those steps returns
            // at once instead of starting a second build.
            s_Loaded = true;
            // Runs first, so the English locale and the UI strings exist before the settings and
            // the localization step.
            Strings();
            Mixer = AudioMixer.Create("Mixer", "Master", "Master/Music", "Master/SFX");
            // Takes Mixer, so the mixer has to be created just before; the settings are given the
            // file name settings.json.
            Settings = Host.CreateAsset<SettingsDataHandler>("SettingsData", s => s.Set("_audioMixer", Mixer).Set("_fileName", "settings.json"));
            SettingsScene.Localization();
            Lookup = Host.CreateAsset<ContentLookup>("ContentLookup");
            // Takes Lookup, so the lookup has to exist first; Register fills that same lookup at
            // the end of Load.
            Save = Host.CreateAsset<SaveDataHandler>("SaveData", s => s.Set("_resourceLookup", Lookup).Set("_fileName", "save.json"));
            var fade = ScriptableObject.CreateInstance<FullScreenPassRendererFeature>();
            // The full-screen pass draws with a material on the shader named Fade, and the screen
            // transition below is given this pass.
            fade.passMaterial = new Material(Shader.Find("Fade"));
            Transition = Host.CreateAsset<ScreenTransition>("ScreenTransition", s => s.Set("_fadeScreenFeature", fade).Set("_audio", Make.Clip("Whoosh")));
            BaseStats = Host.CreateAsset<BaseStats>("BaseStats", b => b.Set("_stats", Stats()).Set("_buffDefinitions", RunBuffs()));
            // Array order is the biome index: the meadow is index 0 and the caves index 1, which
            // Report prints as biome 1 and biome 2.
            Biomes = Host.CreateAsset<BiomesCollection>("Biomes", b => b.Set("_biomeConfigs", new[] { Meadow(), Caves() }));
            Prefabs();
            SkillTree = Host.CreateAsset<SkillTree>("SkillTree", t => Skills(t));
            Register(Lookup);
        }

        // A content id, as the editor gives each asset a GUID.
        public static Hash128 Id(string name) => Hash128.Parse(Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(name))));

        /// <summary>
        /// Id hashes the name's UTF-8 bytes with MD5, and its 16 bytes give 32 hex digits for
        /// Hash128.Parse; two definitions with the same name therefore share an id. The icon is the
        /// sprite of the same name, and init runs after both are set.
        /// </summary>
        public static T Define<T>(string name, Action<T> init = null) where T : ContentDefinition
            => Host.CreateAsset<T>(name, c => { c.Set("_id", Id(name)).Set("_icon", Make.Sprite(name)); init?.Invoke(c); });

        static Stats Stats()
        {
            var stats = new Stats();
            stats.player.health = 6;
            stats.player.iFramesDuration = 1f;
            stats.player.movementSpeed = 5f;
            // The weapons: the knife cone, the rolling pin and the staff from the start; the hammer and the lightning once unlocked.
            stats.weapon.baseDamage = 10; stats.weapon.meleeDamageMultiplier = 1f; stats.weapon.meleeCritChance = 0.1f; stats.weapon.meleeCritDamageMultiplier = 2f;
            stats.weapon.meleeAttackSpeed = 2f; stats.weapon.meleeAttackKnockback = 1f; stats.weapon.meleeAngle = 60f; stats.weapon.meleeRange = 5f; stats.weapon.knifeTravelTime = 0.25f;
            stats.weapon.rollingPinUnlocked = 1; stats.weapon.rollingPinDamageMultiplier = 2f; stats.weapon.rollingPinKnockback = 3f; stats.weapon.rollingPinCooldown = 3f;
            stats.weapon.rollingPinProjectileSpeed = 12f; stats.weapon.rollingPinStartSize = 1f; stats.weapon.rollingPinDuration = 2f; stats.weapon.rollingPinBounces = 2;
            stats.weapon.staffUnlocked = 1; stats.weapon.staffDamageMultiplier = 1f; stats.weapon.staffKnockback = 4f; stats.weapon.staffCooldown = 8f;
            stats.weapon.staffHitsPerSecond = 4f; stats.weapon.staffStartSize = 1f; stats.weapon.staffDuration = 3f; stats.weapon.staffPullStrength = 30f; stats.weapon.staffPullRangeMultiplier = 2f;
            stats.weapon.staffPullDeadZoneRadius = 0.5f; stats.weapon.staffPullPeakDistancePercent = 0.5f; stats.weapon.staffPullOuterEdgeMultiplier = 0.3f;
            stats.weapon.hammerDamageMultiplier = 2f; stats.weapon.hammerFireRate = 0.5f; stats.weapon.hammerAoESize = 1.5f; stats.weapon.hammerKnockback = 2f;
            stats.weapon.lightningDamageMultiplier = 0.5f; stats.weapon.lightningProcChance = 0.25f; stats.weapon.lightningChains = 2;
            stats.level.levelTimer = 60;
            stats.level.levelScoreProgressMultiplier = 1f;
            // The enemy waves: two on entering a room, two more every five seconds.
            stats.level.enemiesPerWaveBiome1 = 2; stats.level.roomEntryEnemyWaveMultiplier = 1f; stats.level.waveSpawnInterval = 5f; stats.level.enemyWaveSpawningUnlocked = 1;
            // Copies the first biome's value, so the caves also spawn two enemies per wave.
            stats.level.enemiesPerWaveBiome2 = stats.level.enemiesPerWaveBiome1; // the caves, the second biome
            stats.buffs.baseDamageOnChestKilled = 1;
            stats.adrenaline.adrenalineBoostOnChestKilled = 1;
            stats.adrenaline.adrenalineBoostDuration = 3f;
            stats.adrenaline.adrenalineBoostDamageMultiplier = 1.5f;
            return stats;
        }

        static BiomeConfig Meadow()
        {
            // Enemies and hazards are set before the copy below, so both rooms share them.
            var level = new LevelConfig { killScoreRequirement = 2 }.Set("_enemies", RoomEnemies).Set("_hazards", RoomHazards);
            // Rooms run in array order: the first is a copy of level that needs 6 kills, the
            // second is level itself, which needs 2. The address Dungeons/Meadow is the key
            // Prefabs registers the meadow dungeon under.
            return new BiomeConfig
            {
                hungerDrainMultiplier = 1f,
                hazard = GooStream, secondaryHazard = SnatcherPlant, hazardTelegraph = HazardTelegraph, secondaryHazardTelegraph = PlantTelegraph,
                dungeonPrefab = new UnityEngine.AddressableAssets.AssetReferenceGameObject("Dungeons/Meadow"),
                name = Make.String("Biome.Meadow"),
                endBoss = Boss,
                endBossHealth = 40f,
            }.Set("_levelConfigs", new[] { level with { killScoreRequirement = 6 }, level });
        }

        static void Strings()
        {
            LocalizationSettings.AddLocale("en", "English");
            foreach (var (key, text) in new[]
            {
                ("StartGame.Title", "Start a new game?"), ("StartGame.Body", "Your saved progress will be lost."),
                ("DeleteSave.Title", "Delete save?"), ("DeleteSave.Body", "All progress will be lost."),
            })
                LocalizationSettings.AddString("UI", key, "en", text);
        }

        /// <summary>
        /// These are partial void methods: where a body is given, it runs at its place in Load's
        /// order; where none is given, the call is removed.
        /// </summary>
        static partial void Skills(SkillTree tree);
        static partial void Register(ContentLookup lookup);
        static partial void Prefabs();
    }
}
