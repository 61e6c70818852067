using System.Linq;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.Environment;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using JalteRio.Utils.Outline;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

namespace ChefKnight.Example
{
    // J4, a run: rooms, door, boss, hunger timer, end of run, death screen, pause menu, run HUD: scene objects, assets and prefabs.
    public static partial class GameScene
    {
        static void BuildRun(GameObject systems)
        {
            var runManager = systems.GetComponent<RunManager>();
            systems.Add<PauseTimerUntillEnemyKilled>();

            // The run HUD: shown with the dungeon, both put away in the kitchen; the kill-score bar as soon as the round is over.
            var hud = Make.UI("Run HUD", Canvas.transform, active: false);
            var progress = Make.UI("Level Progression Bar", hud.transform);
            progress.Add<LevelProgressionBar>(("_slider", progress.Add<Slider>()), ("_roomIconImage", Make.UI("Room Icon", progress.transform).Add<Image>()),
                ("_normalRoomIconSprite", Make.Sprite("Room Icon")), ("_finalRoomIconSprite", Make.Sprite("Boss Room Icon")));
            Make.UI("Floor", hud.transform).Add<LevelNumberText>(("_text", Make.Text("Floor Text", hud.transform)), ("showFloorOnly", true));
            Make.UI("Biome Name", hud.transform).Add<LevelNumberText>(("_text", Make.Text("Biome Name Text", hud.transform)));
            var timer = Make.UI("Run Timer", hud.transform);
            timer.Add<RunTimer>(("_slider", timer.Add<Slider>()), ("_tickingAudio", Sound("Timer Ticking", timer, loop: true)), ("_ringAudio", Sound("Timer Ring", timer)));
            Make.UI("Goo Counter", hud.transform).Add<GooCounter>(("counterText", Make.Text("Goo Count", hud.transform)));
            hud.Add<DisableOnRoundOver>(("_toDisable", new Behaviour[0]), ("_toDeactivate", new[] { progress }));
            // The progress bar is listed next to the HUD because DisableOnRoundOver deactivates it
            // by itself.
            Host.SetField(runManager, "_dungeonObjects", new[] { Dungeon, hud, progress });
            // This address must match the one registered in RunContent.
            Host.SetField(runManager, "_outroCutscene", new AssetReferenceGameObject("Cutscenes/Ending"));

            // The death screen's way back to the kitchen.
            Make.Button("Back To Kitchen", Canvas.transform.Find("Death Screen"), runManager.ReturnToKitchen);

            // The biome buttons of the level select, refreshed when a boss unlocks the next biome.
            var biomeSelection = systems.GetComponent<GameManager>().BiomeSelection;
            var group = Make.UI("Toggle Group", biomeSelection.transform).Add<ToggleGroup>();
            // One toggle per biome, named from "Biome 1" up; the play script clicks "Biome 1" by
            // that name.
            var toggles = Enumerable.Range(0, Content.Biomes.Count).Select(i =>
            {
                // All toggles share one group, so only one biome is selected at a time.
                var toggle = Make.UI($"Biome {i + 1}", group.transform).Add<Toggle>(("m_Group", group));
                var button = toggle.gameObject.Add<BiomeSelectionToggle>(("<_toggle>k__BackingField", toggle), ("lockedImage", Make.UI("Locked", toggle.transform)));
                toggle.onValueChanged.AddListener(_ => button.OnValueChanged());
                return button;
            }).ToArray();
            Host.SetField(biomeSelection, "_biomeSelectionToggles", toggles);

            // The pause menu: always there, its panel opened and closed by the pause input. The component is saved unticked:
            // Unity still sends it Awake (the pause input joined); opening the panel turns the player's actions off, closing it on again.
            var pause = Make.UI("Pause Menu", Canvas.transform);
            var panel = Make.UI("Pause Panel", pause.transform, active: false);
            // Made with no callback because PauseMenu takes this button before it exists; the
            // click is wired just below.
            var endLevel = Make.Button("End Level", panel.transform, null);
            var pauseMenu = pause.Add<PauseMenu>(("_pauseMenu", panel), ("_endLevelButton", endLevel), ("_outlineFeature", ScriptableObject.CreateInstance<JumpFloodOutlineFeature>()));
            pauseMenu.enabled = false;
            endLevel.onClick.AddListener(pauseMenu.EndLevelButtonCallback);
            Make.Button("Resume", panel.transform, pauseMenu.BackButtonCallback);
        }

        /// <summary>
        /// A child object named after the clip holds the source; loop is off unless asked for.
        /// </summary>
        static AudioSource Sound(string clip, GameObject on, bool loop = false)
        {
            var source = Make.Object(clip, on.transform).Add<AudioSource>();
            source.clip = Make.Clip(clip);
            source.loop = loop;
            return source;
        }
    }

    public static partial class Content
    {
        // The dungeon's exit door: a trigger the player walks into once the room's kill score is reached.
        static void RunContent(GameObject dungeon)
        {
            // Each key gets two locales, the first "en".
            Strings("Biome.Caves", "Caves", "Grottes");
            Strings("Biome.Meadow", "Meadow", "Prairie");
            var door = Make.Prefab("Exit Door", typeof(SpriteRenderer), typeof(BoxCollider2D), typeof(MMF_Player));
            door.transform.SetParent(dungeon.transform, false);
            // Set after SetParent, so this is a world position: the door is at y 6 wherever the
            // dungeon lies.
            door.transform.position = new Vector3(0f, 6f, 0f);
            var trigger = door.GetComponent<BoxCollider2D>();
            trigger.isTrigger = true;
            // A 2 by 1 trigger.
            trigger.size = new Vector2(2f, 1f);
            var blocker = Make.Prefab("Door Blocker", typeof(SpriteRenderer));
            blocker.transform.SetParent(door.transform, false);
            door.Add<ExitDoorManager>(("doorTrigger", trigger), ("doorBlockerDebugVisual", blocker), ("doorOpenFeedback", door.GetComponent<MMF_Player>()),
                ("doorSpriteRenderer", door.GetComponent<SpriteRenderer>()), ("blockerSpriteRenderer", blocker.GetComponent<SpriteRenderer>()));
            // Registers the address RunManager's _outroCutscene points at in BuildRun.
            Host.RegisterAsset("Cutscenes/Ending", TitleScene.IntroCutscene());
        }

        // The second biome: the meadow's rooms in the dark, where hunger drains faster; unlocked by the meadow's boss.
        static BiomeConfig Caves()
        {
            // Built from Meadow(), so every field not set below is the meadow's.
            var caves = Meadow();
            caves.name = Make.String("Biome.Caves");
            // Hunger drains 1.5 times as fast: a drain of 1 per second becomes 1.5.
            caves.hungerDrainMultiplier = 1.5f;
            caves.turnOffTheLights = true;
            return caves;
        }
    }

    // The example's scripted play of this part, printed as it happens.
    public static partial class Play
    {
        public static void Run()
        {
            var run = RunManager.Instance;
            // When the first run has already ended the fights are skipped, but the report and the
            // way back to the kitchen still run.
            if (run.RoundInProgress) Room1ToBoss(run);
            else Report.Line("the first run is already over");
            Report.Line($"run over: boss killed {run.wasFinalBossKilled}, hunger left {run.remainingTime:0.0}s, HUD kill-score bar shown: {UI("Level Progression Bar").activeSelf}, victory flag pulsing: {UI("Victory Flag").GetComponent<ScalePulse>().enabled}");
            EndRunBackToKitchen(() =>
            {
                var stats = run.RoundStatistics;
                Report.Line($"death screen: {stats.enemiesKilled} enemies killed in {stats.timeElapsed:0.0}s; collected {Describe(stats.resourcesCollected)}; the screen's bank shows {UI("Death Screen Bank").GetComponentsInChildren<InventorySlotViewer>().Length} slot(s)");
                Report.Line($"death screen: damage by weapon: {Damage(stats.weaponDamageBreakdown)}");
                Report.Line($"'New Biome Unlocked' shown: {UI("New Biome Unlocked").activeSelf}; biomes completed: {SaveDataHandler.Instance.data.biomesCompleted}; biome buttons interactable: {string.Join(", ", Object.FindObjectsByType<BiomeSelectionToggle>(FindObjectsInactive.Include, FindObjectsSortMode.None).OrderBy(t => t.BiomeIndex).Select(t => t._toggle.interactable))}; selected biome {GameManager.Instance.BiomeSelection.SelectedBiome + 1}");
            });
        }

        // The first run from where the other parts left it: pause and resume, kill score, door, next room, boss.
        static void Room1ToBoss(RunManager run)
        {
            Report.Line($"run: room {run.CurrentLevelIndex + 1}, kill score {run.currentKillScore}/{run.killScoreRequirementAfterPlayerBonus}, hunger {run.remainingTime:0.0}s, HUD floor '{Text("Floor Text")}' biome '{Text("Biome Name Text")}' goo {Text("Goo Count")}");

            // Escape opens the pause menu: the run clock and the hunger stop; Escape again resumes them.
            Press(Key.Escape);
            // Taken right after the press, so the next second shows what the pause lets through.
            float clock = RunTime.Time, hunger = run.remainingTime;
            Host.RunSeconds(1f);
            Report.Line($"Escape: pause menu open {PauseMenu.Instance.IsOpen}, time scale {Time.timeScale}; in 1s the run clock advanced {RunTime.Time - clock:0.00}s, hunger {hunger - run.remainingTime:0.00}s");
            Press(Key.Escape);
            // Only the clock is taken again; hunger is reported only for the paused second.
            clock = RunTime.Time;
            Host.RunSeconds(1f);
            Report.Line($"Escape again: pause menu open {PauseMenu.Instance.IsOpen}, time scale {Time.timeScale}; in 1s the run clock advanced {RunTime.Time - clock:0.00}s");

            // The player fights until the room's kill score opens the door, then walks into it.
            Fight(() => !run.RoundInProgress || DoorTrigger().enabled);
            // The run can end during the fight; then there is no door to walk to.
            if (!run.RoundInProgress) return;
            Report.Line($"walking to the door at {At(DoorTrigger().transform.position)}");
            // Stops as soon as the room change starts or the round ends.
            WalkTo(DoorTrigger().transform.position, () => run.IsTransitioningRoom || !run.RoundInProgress);
            Host.RunUntil(() => !run.IsTransitioningRoom, 60 * 5);
            // Checked again, since the round can end during the transition.
            if (!run.RoundInProgress) return;
            var scroll = Object.FindFirstObjectByType<RecipeUnlockFeedback>();
            Report.Line($"room {run.CurrentLevelIndex + 1}: player at {At(PlayerManager.Instance.transform.position)}, HUD floor '{Text("Floor Text")}', room icon '{UI("Room Icon").GetComponent<Image>().sprite.name}', door shown: {Door().GetComponent<SpriteRenderer>().enabled}{(scroll ? $", a recipe scroll at {At(scroll.transform.position)}" : "")}");

            // The player walks onto the recipe scroll: the next recipe is unlocked for the kitchen.
            if (scroll)
            {
                // Stops once the scroll is gone (Unity null) or the round is over.
                WalkTo(ShortOfTheDoor(scroll.transform.position), () => !scroll || !run.RoundInProgress);
                var text = Object.FindAnyObjectByType<RecipeUnlockFloatingText>();
                // An empty text when no floating text is found.
                if (!scroll) Report.Line($"recipe scroll picked up: '{(text ? text.GetComponent<TMP_Text>().text : "")}' over the player, {Name(KitchenManager.Instance.Recipes[SaveDataHandler.Instance.data.latestUnlockedRecipeIndex])} unlocked");
            }

            // On the last room the kill score brings the boss out at the door; its death ends the run.
            Fight(() => !run.RoundInProgress || Foes().Any(e => e.Data == run.CurrentRunBiome.endBoss));
            var boss = Foes().FirstOrDefault(e => e.Data == run.CurrentRunBiome.endBoss);
            if (boss) Report.Line($"boss {boss.Data.name} out at {At(boss.transform.position)} with {boss.CurrentHP:0} hp; kill score {run.currentKillScore}/{run.killScoreRequirementAfterPlayerBonus}");
            Fight(() => !run.RoundInProgress);
        }

        static GameObject Door() => Object.FindAnyObjectByType<ExitDoorManager>().gameObject;

        static Collider2D DoorTrigger() => Door().GetComponent<Collider2D>();

        // The kitchen's level select: the chef walks to its station and interacts; the meadow's toggle, then the start button begins a run there.
        public static void StartRunFromLevelSelect(System.Action halfASecondLater = null)
        {
            WalkToStation(GameScene.LevelSelectStation);
            Interact();
            Report.Line($"interact at the level select station: level select open {KitchenUIManager.Instance.IsLevelSelectPanelActive}");
            Program.Click("Biome 1");
            Program.Click("Start Run");
            Host.RunSeconds(0.5f);
            // Called once the run start has been clicked, before waiting for the round.
            halfASecondLater?.Invoke();
            Host.RunUntil(() => RunManager.Instance.RoundInProgress, 60 * 10);
        }

        // The pause menu's End Level ends the run; the death screen leads back to the kitchen.
        public static void EndRunBackToKitchen(System.Action onDeathScreen = null)
        {
            // Only a round in progress is ended from the pause menu; after a death the death
            // screen is already on its way.
            if (RunManager.Instance.RoundInProgress)
            {
                Press(Key.Escape);
                Program.Click("End Level");
            }
            Host.RunUntil(() => UI("Death Screen").activeSelf, 60 * 10);
            Host.RunSeconds(2f);
            onDeathScreen?.Invoke();
            Program.Click("Back To Kitchen");
            // Waits for both the kitchen to be active and the run's player to be gone.
            Host.RunUntil(() => GameScene.Kitchen.activeInHierarchy && !PlayerManager.HasInstance, 60 * 10);
            Host.RunSeconds(1f);
        }
    }
}
