/*
 * xUnit tests of a run's course: rooms opened by kill score, the boss room and the boss's death,
 * hunger running out and the run statistics, a second biome with its own lighting and faster
 * drain, and the pause menu. StartRun makes the player invincible so that only the run's own rules
 * can end it, and KillUntil kills enemies one at a time until a condition holds, checking a rule
 * after each kill. Tests then read RunManager, the save data and the UI through Play's helpers.
 */
using System;
using System.Linq;
using ChefKnight.Example;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace ChefKnight.Tests
{
    public class RunTests
    {
        // The first run, with the player kept out of harm's way so that only the run's own rules end it.
        static RunManager StartRun()
        {
            var run = World.StartFirstRun();
            // Infinite invincibility keeps enemies from ending the run.
            PlayerManager.Instance.PlayerHealthManager.SetInvincible(float.PositiveInfinity);
            return run;
        }

        // Strikes the room's enemies down one by one, checking a rule after each kill, until done.
        static void KillUntil(Func<bool> done, Action afterEachKill = null)
        {
            while (!done())
            {
                BasicEnemy enemy = null;
                // The lambda stores the first foe it sees; the wait allows 600 frames for a foe to
                // appear or the goal to be reached.
                Assert.True(Host.RunUntil(() => done() || (enemy = Play.Foes().FirstOrDefault()) != null, 60 * 10));
                // The goal can be reached during the wait, so it is checked again before a kill.
                if (done()) return;
                // Damage equal to the current HP kills in one hit.
                enemy.TakeDamage(enemy.CurrentHP, null);
                // Lets the death and its effects settle before the rule is checked.
                Host.RunSeconds(0.4f);
                afterEachKill?.Invoke();
            }
        }

        [Fact]
        public void RunGoesThroughTheDoorToTheBossRoomAndBackToTheKitchen()
        {
            var run = StartRun();
            var door = UnityEngine.Object.FindAnyObjectByType<ExitDoorManager>();
            var trigger = door.GetComponent<Collider2D>();
            // Level index 0 of 2 in the biome, shown as 1F.
            Assert.Equal((0, 2, "1F"), (run.CurrentLevelIndex, RunManager.LevelsInCurrentBiome, Play.Text("Floor Text")));

            // The door opens once the room's kill score reaches its requirement, not before.
            KillUntil(() => trigger.enabled, () => Assert.Equal(run.currentKillScore >= run.killScoreRequirementAfterPlayerBonus, trigger.enabled));
            // Walks into the door until the room transition begins.
            Play.WalkTo(door.transform.position, () => run.IsTransitioningRoom);
            Assert.True(Host.RunUntil(() => !run.IsTransitioningRoom, 60 * 5));
            // The next room is index 1 and its kill score starts again at 0.
            Assert.Equal((1, 0u), (run.CurrentLevelIndex, run.currentKillScore));
            // The player is placed within half a unit of (0, -6).
            Assert.True(Vector2.Distance(new Vector2(0f, -6f), PlayerManager.Instance.transform.position) < 0.5f);
            Assert.Equal("2F", Play.Text("Floor Text"));
            Assert.Equal("Boss Room Icon", Play.UI("Room Icon").GetComponent<Image>().sprite.name);

            // On the last room the kill score brings the boss out at the door instead of opening it.
            var biome = run.CurrentRunBiome;
            // Kills go on until the boss appears; on the last room the door trigger must stay off
            // after every kill.
            KillUntil(() => Play.Foes().Any(e => e.Data == biome.endBoss), () => Assert.False(trigger.enabled));
            var boss = Play.Foes().Single(e => e.Data == biome.endBoss);
            // The boss appears within one unit of the door.
            Assert.True(Vector2.Distance(door.transform.position, boss.transform.position) < 1f);
            Assert.Equal(biome.endBossHealth, boss.MaxHealth);

            // The boss's death ends the run after its room-clear sequence, shows the death screen and unlocks the next biome.
            boss.TakeDamage(boss.CurrentHP, null);
            // The flag is set at once by the killing hit.
            Assert.True(run.wasFinalBossKilled);
            Assert.True(Host.RunUntil(() => Play.UI("Death Screen").activeSelf, 60 * 10));
            Assert.False(run.RoundInProgress);
            Assert.True(Play.UI("New Biome Unlocked").activeSelf);
            Assert.Equal(1, SaveDataHandler.Instance.data.biomesCompleted);
            // Every biome toggle, inactive ones included, becomes interactable.
            Assert.True(UnityEngine.Object.FindObjectsByType<BiomeSelectionToggle>(FindObjectsInactive.Include, FindObjectsSortMode.None).All(t => t._toggle.interactable));
            // The selection moves on to biome index 1.
            Assert.Equal(1, GameManager.Instance.BiomeSelection.SelectedBiome);

            Play.EndRunBackToKitchen();
            // Back in the kitchen the player instance no longer exists.
            Assert.True(GameScene.Kitchen.activeInHierarchy && !PlayerManager.HasInstance);
            Assert.False(Play.UI("Death Screen").activeSelf);
            Assert.False(Play.UI("Run HUD").activeSelf);
        }

        [Fact]
        public void HungerRunsOutAndEndsTheRunWithItsStatistics()
        {
            var run = StartRun();
            // The first attempt's timer waits for the first kill.
            KillUntil(() => run.currentKillScore > 0 && !float.IsInfinity(run.remainingTime));
            // From here on, hunger and run time are measured together.
            float hunger = run.remainingTime, clock = RunTime.Time;
            Host.RunSeconds(2f);
            // Hunger drains one for one with run time.
            Assert.Equal(RunTime.Time - clock, hunger - run.remainingTime, 3);
            // The slider shows the remaining time to one decimal.
            Assert.Equal(run.remainingTime, Play.UI("Run Timer").GetComponent<Slider>().value, 1);

            // Known amounts are added, so the statistics can be checked against them.
            run.AddResource(Content.Tomato, 2);
            WeaponDamageTracker.RegisterDamage(WeaponDamageSource.Hammer, 5f);
            // The last half second of hunger, skipping the minute in between.
            run.remainingTime = 0.5f;
            Assert.True(Host.RunUntil(() => !run.RoundInProgress, 60));
            // The timer goes below zero when the run ends.
            Assert.True(run.remainingTime < 0f);
            Assert.False(Play.UI("Level Progression Bar").activeSelf);
            Assert.False(Play.UI("Death Screen").activeSelf);
            // The death screen is not shown at once; it appears within 70 frames.
            Assert.True(Host.RunUntil(() => Play.UI("Death Screen").activeSelf, 70));
            var stats = run.RoundStatistics;
            Assert.Equal(RunTime.Time, stats.timeElapsed);
            Assert.Equal(GameManager.Instance.GameplayStatistics.TotalEnemiesKilled, stats.enemiesKilled);
            Assert.True(stats.resourcesCollected[Content.Tomato] >= 2);
            Assert.Equal(PlayerInventory.Instance[Content.Tomato], stats.resourcesCollected[Content.Tomato]);
            Assert.Equal(WeaponDamageTracker.Instance.LastCompletedRunBreakdown, stats.weaponDamageBreakdown);
            Assert.True(stats.weaponDamageBreakdown.hammerDamage >= 5f);
            Assert.False(run.wasFinalBossKilled);
            Assert.False(Play.UI("New Biome Unlocked").activeSelf);
            Assert.Equal(0, SaveDataHandler.Instance.data.biomesCompleted);
        }

        [Fact]
        public void UnlockedBiomesRunSwapsTheDungeonInTheDarkAndDrainsFaster()
        {
            var run = StartRun();
            Play.EndRunBackToKitchen();
            Assert.True(GameScene.Kitchen.activeInHierarchy);
            var caves = Play.UI("Biome 2").GetComponent<Toggle>();
            Assert.False(caves.interactable);
            // Unlocking the biome after index 0 makes the caves toggle interactable.
            GameManager.Instance.UnlockNextBiome(0);
            Assert.True(caves.interactable);

            // The level select station: the caves chosen, the start button.
            Play.WalkToStation(GameScene.LevelSelectStation);
            Play.Interact();
            Program.Click("Biome 2");
            Program.Click("Start Run");
            Assert.True(Host.RunUntil(() => run.RoundInProgress, 60 * 5));
            PlayerManager.Instance.PlayerHealthManager.SetInvincible(float.PositiveInfinity);
            var light = UnityEngine.Object.FindAnyObjectByType<UnityEngine.Rendering.Universal.Light2D>(FindObjectsInactive.Include).gameObject;
            // The caves run has index 1, the light object is off and the biome name shows Caves.
            Assert.Equal((1, false, "Caves"), (run.SelectedBiomeIndexAtRunStart, light.activeSelf, Play.Text("Biome Name Text")));
            // The dungeon holds a single room.
            Assert.Equal(1, GameScene.Dungeon.transform.childCount);
            Assert.True(Host.RunUntil(() => Play.Foes().Length > 0, 60 * 2));
            float hunger = run.remainingTime, clock = RunTime.Time;
            Host.RunSeconds(1f);
            // The caves drain hunger 1.5 times as fast: one second of run time costs 1.5.
            Assert.Equal(1.5f * (RunTime.Time - clock), hunger - run.remainingTime, 3);

            Play.EndRunBackToKitchen();
            Assert.True(GameScene.Kitchen.activeInHierarchy);
            // Back in the kitchen the light returns and the dungeon is hidden.
            Assert.True(light.activeSelf);
            Assert.False(GameScene.Dungeon.activeSelf);
        }

        [Fact]
        public void PauseStopsTheRunClockAndItsEndLevelButtonEndsTheRun()
        {
            var run = StartRun();
            Play.Press(Key.Escape);
            Assert.True(PauseMenu.Instance.IsOpen);
            // The pause menu stops time by setting the scale to 0.
            Assert.Equal(0f, Time.timeScale);
            float clock = RunTime.Time, hunger = run.remainingTime;
            Host.RunSeconds(1f);
            // Neither the run clock nor hunger moves while paused.
            Assert.Equal((clock, hunger), (RunTime.Time, run.remainingTime));

            Play.Press(Key.Escape);
            Assert.False(PauseMenu.Instance.IsOpen);
            Host.RunSeconds(1f);
            // Once unpaused, the clock advances again.
            Assert.True(RunTime.Time > clock + 0.9f);

            Play.Press(Key.Escape);
            // Ending the level from the pause menu closes it and resets the time scale to 1.
            Program.Click("End Level");
            Assert.False(PauseMenu.Instance.IsOpen);
            Assert.Equal(1f, Time.timeScale);
            Assert.False(run.RoundInProgress);
            Assert.True(Host.RunUntil(() => Play.UI("Death Screen").activeSelf, 70));
        }
    }
}
