using System;
using System.Linq;
using ChefKnight.Example;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ChefKnight.Tests
{
    public class TaskTests
    {
        static GameObject Find(string name) => Array.Find(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None), t => t.name == name).gameObject;
        static string Text(string name) => Find(name).GetComponent<TMP_Text>().text;
        static TaskManager Tasks => TaskFlowController.Instance.TaskManager;
        static ulong Gems => PlayerInventory.Instance[Content.Gem];

        // Plays the rest of a run (starting one from the kitchen's level select if none is going) until done, ends it, and goes back to the kitchen.
        internal static void FinishRun(Func<bool> until = null)
        {
            if (!RunManager.Instance.RoundInProgress)
            {
                KitchenUIManager.Instance.ToggleLevelSelectPanel();
                Program.Click("Start Run");
                Host.RunUntil(() => RunManager.Instance.RoundInProgress, 60 * 10);
            }
            if (until != null) Assert.True(Host.RunUntil(until, 60 * 60));
            RunManager.Instance.EndRunExternal();
            Host.RunUntil(() => Find("Death Screen").activeSelf, 60 * 10);
            Host.RunSeconds(2f);
            Program.Click("Back To Kitchen");
            Host.RunUntil(() => GameScene.Kitchen.activeInHierarchy && !PlayerManager.HasInstance, 60 * 10);
            Host.RunFrames(10);
        }

        static void ClickOk()
        {
            Program.Click("Task Popup OK");
            Host.RunFrames(5);
        }

        [Fact]
        public void TaskGivenPastTheThresholdCountsKillsAndPaysOnReturn()
        {
            World.StartFirstRun();
            FinishRun();
            Assert.False(Tasks.ActiveTask);
            Assert.False(Find("Task HUD").activeSelf);

            FinishRun();
            Assert.Equal(Content.KillTask, (TaskDefinition)Tasks.ActiveTask);
            Assert.Equal("New task", Text("Popup Title"));
            Assert.Equal("Defeat 3 enemies", Text("Popup Objective"));
            ClickOk();
            Assert.False(Find("Task Popup Panel").activeInHierarchy);
            Assert.Equal("0/3", Text("Task Progress"));

            FinishRun(() => Tasks.GetProgress() >= 3);
            Assert.Equal("Defeat 3 enemies - (3/3)", Text("Death Screen Task Text"));
            Assert.Equal("Task complete", Text("Popup Title"));
            ulong gems = Gems;
            ClickOk();
            Assert.Equal(gems + 1, Gems);
            Assert.Equal(Content.GatherTask, (TaskDefinition)Tasks.ActiveTask);
            Assert.Equal("Gather 10 resources", Text("Popup Objective"));
        }

        [Fact]
        public void ProgressStartsAtTheBaselineAndTheRewardIsPaidOnce()
        {
            World.StartFirstRun();
            FinishRun();
            ref var stats = ref GameManager.Instance.GameplayStatistics;
            stats.RegisterEnemyKilled(Content.Slime);
            FinishRun();
            Assert.Equal(0, SaveDataHandler.Instance.data.currentTaskIndex);
            Assert.Equal(stats.TotalEnemiesKilled, SaveDataHandler.Instance.data.currentTaskBaseline);
            ClickOk();
            Assert.Equal("0/3", Text("Task Progress"));

            stats.RegisterEnemyKilled(Content.Slime);
            stats.RegisterEnemyKilled(Content.Rat);
            Assert.Equal("2/3", Text("Task Progress"));
            Assert.False(Find("Task Popup Panel").activeInHierarchy);

            // Reaching the target in the kitchen shows the popup at once; claiming pays one gem, and only once.
            ulong gems = Gems;
            stats.RegisterEnemyKilled(Content.Slime);
            Host.RunFrames(2);
            Assert.Equal("Task complete", Text("Popup Title"));
            ClickOk();
            TaskFlowController.Instance.TryClaimTask();
            ClickOk();
            Assert.Equal(gems + 1, Gems);
            Assert.Equal(1, SaveDataHandler.Instance.data.currentTaskIndex);
            Assert.Equal(0UL, Tasks.GetProgress());

            // After the last task nothing is left to show.
            stats.RegisterResourceGathered(Content.Tomato, 10);
            Host.RunFrames(2);
            ClickOk();
            Assert.Equal(2, SaveDataHandler.Instance.data.currentTaskIndex);
            Assert.False(Tasks.ActiveTask);
            Assert.False(Find("Task HUD").activeSelf);
            Assert.Equal(gems + 2, Gems);
        }

        [Fact]
        public void RecipeUnlockedInARunWaitsForTheTaskPopupThenShowsInTurn()
        {
            World.StartFirstRun();
            FinishRun();
            FinishRun();
            ClickOk();
            KitchenUIManager.Instance.ToggleLevelSelectPanel();
            Program.Click("Start Run");
            Host.RunUntil(() => RunManager.Instance.RoundInProgress, 60 * 10);

            // A recipe scroll at the player's feet: picked up, it unlocks the next recipe with "New recipe!" over the player.
            var scroll = new GameObject("Recipe Scroll");
            scroll.SetActive(false);
            scroll.AddComponent<CircleCollider2D>().isTrigger = true;
            Host.SetField(scroll.AddComponent<RecipeScrollPickup>(), "_playerLayer", (LayerMask)~0);
            scroll.transform.position = PlayerManager.Instance.transform.position;
            scroll.SetActive(true);
            Host.RunFrames(5);
            Assert.False(scroll);
            Assert.Equal(1, SaveDataHandler.Instance.data.latestUnlockedRecipeIndex);
            var text = RecipeUnlockTextSpawner.Instance.GetComponentInChildren<RecipeUnlockFloatingText>();
            Assert.Equal("New recipe!", text.GetComponent<TMP_Text>().text);

            // Back in the kitchen the completed-task popup comes first; the recipe's follows once it is closed, and closes itself.
            FinishRun(() => Tasks.GetProgress() >= 3);
            Assert.Equal("Task complete", Text("Popup Title"));
            ClickOk();
            Assert.Equal("New task", Text("Popup Title"));
            ClickOk();
            Assert.True(Find("Popup Recipe Unlocked").activeInHierarchy);
            Assert.Equal("Cheese Pie", Text("Popup Recipe Name"));
            Host.RunSeconds(2f);
            Assert.False(Find("Task Popup Panel").activeInHierarchy);
        }

        [Fact]
        public void SeenTutorialAndActiveTaskAreKeptInTheSave()
        {
            World.StartFirstRun();
            FinishRun();
            FinishRun();
            ClickOk();
            Host.RunFrames(5);
            var window = PopupManager.Instance.Active;
            Assert.Equal("Finish tasks to earn gems", window.View.Description.GetLocalizedString());

            // The pause input closes the tutorial, which the save then remembers.
            Keyboard.current.SetKey(Key.Escape, true);
            Host.RunFrames(1);
            Keyboard.current.SetKey(Key.Escape, false);
            Host.RunSeconds(1f);
            Assert.False(window);
            Assert.Contains(Content.TasksTutorial.name, SaveDataHandler.Instance.data.seenTutorials);
            GameManager.Instance.GameplayStatistics.RegisterEnemyKilled(Content.Rat);
            Program.Quit();

            // A later start continues into the kitchen with the task and its progress, and no tutorial.
            string folder = Application.persistentDataPath;
            Host.Reset();
            Application.persistentDataPath = folder;
            Program.Boot();
            Host.RunFrames(10);
            Program.ContinueToKitchen();
            Host.RunSeconds(2f);
            Assert.Equal(Content.KillTask, (TaskDefinition)Tasks.ActiveTask);
            Assert.Equal("1/3", Text("Task Progress"));
            Assert.False(PopupManager.Instance.Active);
        }
    }
}
