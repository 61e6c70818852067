using System;
using JalteRio.ChefKnight;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ChefKnight.Example
{
    // Prints one line for each thing the game does, with the game time it happened at.
    public static partial class Report
    {
        public static Action<string> Write = Console.WriteLine;

        public static void Line(string text) => Write($"[{Time.unscaledTime,7:0.00}s] {text}");

        static bool s_Hooked;

        public static void Hook()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            SceneManager.sceneLoaded += (scene, _) => Line($"scene {scene.buildIndex} '{scene.name}' loaded");
            RunManager.OnRunStarted += () => Line($"run started in biome {RunManager.Instance.SelectedBiomeIndexAtRunStart}, {RunManager.Instance.remainingTime:0}s of hunger");
            RunManager.OnLevelStarted += () => Line($"room {RunManager.Instance.CurrentLevelIndex + 1} of {RunManager.LevelsInCurrentBiome} started, {RunManager.Instance.killScoreRequirementAfterPlayerBonus} kills to open the door");
            RunManager.OnKillScoreUpdated += score => Line($"kill score {score}");
            RunManager.OnDoorOpened += () => Line("exit door opened");
            RunManager.OnPlayerEnteredDoor += () => Line("player entered the door");
            RunManager.OnRunEnded += () => Line("run ended");
            GameManager.OnGameplayScreenClosed += () => Line("back in the kitchen");
            PlayerHealthManager.OnDamageTaken += () => Line("player took damage");
            PlayerHealthManager.OnPlayerDeath += () => Line("player died");
            Extend();
        }

        static partial void Extend();
    }
}
