/*
 * Builds scene 1 in a fixed order. The content assets come first, then a Systems object that
 * receives every manager, then the hidden kitchen, the dungeon root and the game canvas. Last come
 * each feature's Build step, and all of them attach to that same Systems object. Every reference
 * is created before the component that takes it: the biome selection comes before GameManager, and
 * the death screen comes before the UI manager and RunManager.
 */
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;

namespace ChefKnight.Example
{
    // Scene 1: the kitchen, the dungeon the runs take place in, and their managers and screens.
    public static partial class GameScene
    {
        public static GameObject Kitchen { get; private set; }
        public static GameObject Dungeon { get; private set; }
        public static GameObject Canvas { get; private set; }

        public static void Build()
        {
            // Must come first, because the stats manager, GameManager and RunManager are given
            // Content's assets; a repeat call in the same world returns at once.
            Content.Load();
            var systems = Make.Object("Systems");
            systems.Add<EventSystem>();
            systems.Add<RunTimeMono>();
            systems.Add<PlayerStatsManager>(("_save", Content.Save), ("_skillTree", Content.SkillTree), ("_baseStats", Content.BaseStats));

            // Starts hidden; Program waits for it to become active in the hierarchy to know the
            // game has reached the kitchen.
            Kitchen = Make.Object("Kitchen", active: false);
            Dungeon = Make.Object("Dungeon");
            Canvas = Make.UI("Game Canvas");
            Canvas.Add<Canvas>();

            var biomeSelection = Make.UI("Biome Selection", Canvas.transform).Add<BiomeSelection>(("_biomeSelectionToggles", new BiomeSelectionToggle[0]));
            var gameManager = systems.Add<GameManager>(("<BiomeSelection>k__BackingField", biomeSelection), ("<BiomesConfig>k__BackingField", Content.Biomes));

            var deathScreen = Make.UI("Death Screen", Canvas.transform, active: false);
            Canvas.Add<GameplayUIManager>(("DeathScreen", deathScreen.transform), ("<NewBiomeUnlockedText>k__BackingField", Make.Text("New Biome Unlocked", Canvas.transform)));
            // The kitchen is the only kitchen object and no dungeon objects are given; the player
            // prefab is Content.Player, which is set during Content.Load.
            systems.Add<RunManager>(
                ("_dungeonObjects", new GameObject[0]),
                ("_kitchenObjects", new[] { Kitchen }),
                ("_MMFEndLevel", Make.Object("End Level Feedback", systems.transform).Add<MMF_Player>()),
                ("_playerPrefab", Content.Player),
                ("_deathScreen", deathScreen),
                ("_dungeon", Dungeon),
                ("_globalLight", Make.Object("Global Light", systems.transform).Add<Light2D>()),
                ("_deathScreenResourceBank", Bank("Death Screen Bank", deathScreen.transform)),
                ("_hudResourceBank", Bank("HUD Bank", Canvas.transform)));
            systems.Add<StartGame>(("_kitchen", Kitchen));
            TitleScene.BuildGameMenu(Canvas.transform);
            SettingsScene.BuildAppliers(systems.transform);
            BuildRun(systems);
            BuildPlayer(systems);
            BuildEnemies(systems);
            BuildLoot(systems);
            BuildKitchen(systems);
            BuildSkills(systems);
            BuildTasks(systems);
            BuildAudio(systems);
        }
    }
}
