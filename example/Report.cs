/*
 * Prints timestamped lines about the game through Write and attaches its event handlers once. Line
 * prefixes the unscaled time, right-aligned in seven characters with two decimals: at 3.5 seconds
 * it prints "[   3.50s] text". Hook subscribes to the scene, run, player and skill events.
 * s_Hooked stops a second call from subscribing again, which would print each event twice.
 */
using System;
using System.Linq;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.Progression;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ChefKnight.Example
{
    // Prints what the game does, with the game time it happened at: the events that mark a run, and a short summary of each part played.
    public static class Report
    {
        /// <summary>
        /// The console by default; assign another delegate to send the lines elsewhere.
        /// </summary>
        public static Action<string> Write = Console.WriteLine;

        public static void Line(string text) => Write($"[{Time.unscaledTime,7:0.00}s] {text}");

        static bool s_Hooked;

        public static void Hook()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            SceneManager.sceneLoaded += (scene, _) =>
            {
                Line($"scene {scene.buildIndex} '{scene.name}' loaded");
                // Build index 1 is the Game scene as Program.Boot registers it, so the summary of
                // the save is printed only when the game scene loads.
                if (scene.buildIndex == 1) Line($"from the save: wallet {Play.Describe(PlayerInventory.Instance)}; skills {Play.SkillLevels()}; {Play.StatsLine()}; task {Play.TaskLine()}");
            };
            RunManager.OnRunStarted += () => Line($"run started in biome {RunManager.Instance.SelectedBiomeIndexAtRunStart + 1}, {RunManager.Instance.remainingTime:0}s of hunger");
            RunManager.OnLevelStarted += () => Line($"room {RunManager.Instance.CurrentLevelIndex + 1} of {RunManager.LevelsInCurrentBiome} started, {RunManager.Instance.killScoreRequirementAfterPlayerBonus} kills to open the door; decoration: {string.Join(", ", UnityEngine.Object.FindAnyObjectByType<RoomDecorationVariation>().transform.Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.name))}");
            RunManager.OnDoorOpened += () => Line($"kill score {RunManager.Instance.currentKillScore}/{RunManager.Instance.killScoreRequirementAfterPlayerBonus}: exit door opened");
            // The boss's explosion on its death clears the room: the enemies that die with it.
            int caught = -1;
            // caught stays at -1 outside a boss death. BossAboutToDie starts it at 0, each
            // non-boss enemy death after that adds one, and BossDeath prints the count and sets it
            // back to -1. For example, two enemies caught in the blast print 2.
            RunManager.BossAboutToDie += () => caught = 0;
            IKillable.OnDeathStatic += killable => { if (caught >= 0 && killable is BasicEnemy enemy && enemy.Data != RunManager.Instance.CurrentRunBiome.endBoss) caught++; };
            RunManager.BossDeath += () => { Line($"the boss died, its explosion took {caught} more enemy(s) with it; the room's ingredients are collected"); caught = -1; };
            RunManager.OnRunEnded += () => Line("run ended");
            GameManager.OnGameplayScreenClosed += () => Line($"back in the kitchen, wallet {Play.Describe(PlayerInventory.Instance)}");
            PlayerHealthManager.OnDamageTaken += () => Line($"the player is hurt: {PlayerManager.Instance.PlayerHealthManager.CurrentHealth} hearts left, invincible for {PlayerStatsManager.Instance.Stats.player.iFramesDuration}s");
            PlayerHealthManager.OnPlayerDeath += () => Line("player died");
            PurchaseSkill.OnSkillPurchased += e => Line($"skill bought: {e.skill.Value.name.GetLocalizedString()} level {e.oldLevel} -> {e.newLevel} for {e.spentAmount} {e.spentResource.name}");
        }
    }
}
