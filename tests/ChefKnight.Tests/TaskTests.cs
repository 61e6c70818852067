using System;
using ChefKnight.Example;
using Cysharp.Threading.Tasks;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ChefKnight.Tests
{
    public class TaskTests
    {
        static TaskManager Tasks => TaskFlowController.Instance.TaskManager;
        static ulong Gems => PlayerInventory.Instance[Content.Gem];

        // Plays a run (started at the kitchen's level select station if none is going) until done, ends it, and goes back to the kitchen.
        static void FinishRun(Func<bool> until = null)
        {
            // A round is started only when none is going, so a run begun by the caller is kept.
            if (!RunManager.Instance.RoundInProgress) Play.StartRunFromLevelSelect();
            Assert.True(RunManager.Instance.RoundInProgress);
            if (until != null) Assert.True(Host.RunUntil(until, 60 * 60));
            Play.EndRunBackToKitchen();
            // Back in the kitchen there is no player instance.
            Assert.True(GameScene.Kitchen.activeInHierarchy && !PlayerManager.HasInstance);
        }

        static void ClickOk()
        {
            Program.Click("Task Popup OK");
            // A few frames for the popup to close and the next one, if any, to show.
            Host.RunFrames(5);
        }

        // The tasks tutorial that follows the first task's popup, closed by the pause input.
        static void CloseTheTutorial()
        {
            // The tutorial shows a few frames after the popup has closed.
            Host.RunFrames(5);
            Assert.True(PopupManager.Instance.Active);
            Play.Press(Key.Escape);
            // A second for the close to finish before the test goes on.
            Host.RunSeconds(1f);
        }

        [Fact]
        public void TaskGivenPastTheThresholdCountsTheKillsOfTheRun()
        {
            World.StartFirstRun();
            // The first finished run gives no task.
            FinishRun();
            Assert.False(Tasks.ActiveTask);
            Assert.False(Play.UI("Task HUD").activeSelf);

            // The second finished run hands out the kill task.
            FinishRun();
            Assert.Equal(Content.KillTask, (TaskDefinition)Tasks.ActiveTask);
            Assert.Equal("New task", Play.Text("Popup Title"));
            Assert.Equal("Defeat 3 enemies", Play.Text("Popup Objective"));
            ClickOk();
            Assert.False(Play.UI("Task Popup Panel").activeInHierarchy);
            Assert.Equal("0/3", Play.Text("Task Progress"));
            CloseTheTutorial();

            // The round lasts until three kills are counted.
            FinishRun(() => Tasks.GetProgress() >= 3);
            Assert.Equal("Defeat 3 enemies - (3/3)", Play.Text("Death Screen Task Text"));
        }

        [Fact]
        public void ProgressStartsAtTheBaselineAndTheRewardIsPaidOnce()
        {
            World.StartFirstRun();
            FinishRun();
            ref var stats = ref GameManager.Instance.GameplayStatistics;
            // A kill before the task is given goes into its baseline and not into its progress.
            stats.RegisterEnemyKilled(Content.Slime);
            FinishRun();
            Assert.Equal(0, SaveDataHandler.Instance.data.currentTaskIndex);
            // The baseline is the kill total at the moment the task was given.
            Assert.Equal(stats.TotalEnemiesKilled, SaveDataHandler.Instance.data.currentTaskBaseline);
            ClickOk();
            Assert.Equal("0/3", Play.Text("Task Progress"));

            stats.RegisterEnemyKilled(Content.Slime);
            stats.RegisterEnemyKilled(Content.Rat);
            // Kills of any enemy type count toward the task: one slime and one rat give 2.
            Assert.Equal("2/3", Play.Text("Task Progress"));
            Assert.False(Play.UI("Task Popup Panel").activeInHierarchy);

            // Reaching the target in the kitchen shows the popup at once; claiming pays one gem, and only once.
            ulong gems = Gems;
            stats.RegisterEnemyKilled(Content.Slime);
            Host.RunFrames(2);
            // The target reached in the kitchen brings up the popup without a new run.
            Assert.Equal("Task complete", Play.Text("Popup Title"));
            ClickOk();
            // A second claim pays nothing more.
            TaskFlowController.Instance.TryClaimTask();
            ClickOk();
            Assert.Equal(gems + 1, Gems);
            Assert.Equal(1, SaveDataHandler.Instance.data.currentTaskIndex);
            // The next task starts from a fresh baseline.
            Assert.Equal(0UL, Tasks.GetProgress());

            // After the last task nothing is left to show.
            stats.RegisterResourceGathered(Content.Tomato, 10);
            Host.RunFrames(2);
            ClickOk();
            // The index moves past the last task.
            Assert.Equal(2, SaveDataHandler.Instance.data.currentTaskIndex);
            Assert.False(Tasks.ActiveTask);
            Assert.False(Play.UI("Task HUD").activeSelf);
            Assert.Equal(gems + 2, Gems);
        }

        [Fact]
        public void RecipeUnlockedInARunWaitsForTheTaskPopupThenShowsInTurn()
        {
            World.StartFirstRun();
            FinishRun();
            FinishRun();
            ClickOk();
            CloseTheTutorial();
            Play.StartRunFromLevelSelect();

            // The content's recipe scroll at the player's feet, picked up: the next recipe is unlocked during the run.
            UnityEngine.Object.Instantiate(Content.RecipeScroll, PlayerManager.Instance.transform.position, Quaternion.identity);
            Host.RunFrames(5);

            // Back in the kitchen the completed-task popup comes first; the recipe's follows once it is closed, and closes itself.
            FinishRun(() => Tasks.GetProgress() >= 3);
            Assert.Equal("Task complete", Play.Text("Popup Title"));
            ClickOk();
            // The new-task popup comes before the recipe's.
            Assert.Equal("New task", Play.Text("Popup Title"));
            ClickOk();
            Assert.True(Play.UI("Popup Recipe Unlocked").activeInHierarchy);
            Assert.Equal("Cheese Pie", Play.Text("Popup Recipe Name"));
            // The recipe popup closes by itself within two seconds.
            Host.RunSeconds(2f);
            Assert.False(Play.UI("Task Popup Panel").activeInHierarchy);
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
            CloseTheTutorial();
            Assert.False(window);
            // The tutorial is stored by its asset name.
            Assert.Contains(Content.TasksTutorial.name, SaveDataHandler.Instance.data.seenTutorials);
            // A kill after the task was given, to be seen as 1/3 after the restart.
            GameManager.Instance.GameplayStatistics.RegisterEnemyKilled(Content.Rat);
            Program.Quit();

            // A later start continues into the kitchen with the task and its progress, and no tutorial.
            World.Restart();
            Program.ContinueToKitchen();
            Host.RunSeconds(2f);
            Assert.Equal(Content.KillTask, (TaskDefinition)Tasks.ActiveTask);
            Assert.Equal("1/3", Play.Text("Task Progress"));
            Assert.False(PopupManager.Instance.Active);
        }

        [Fact]
        public void CompletingThroughTheLastTaskLeavesNoTaskToShow()
        {
            World.StartFirstRun();
            FinishRun();
            FinishRun();
            ClickOk();
            Assert.True(Tasks.ActiveTask);
            ulong gems = Gems;

            // Completing through the last index pays every open task: two tasks, two gems.
            Assert.True(TaskFlowController.Instance.CompleteTasksThroughIndex(Content.Tasks.Count - 1));
            Assert.Equal(gems + 2, Gems);
            Assert.Equal(2, SaveDataHandler.Instance.data.currentTaskIndex);
            Assert.False(Tasks.ActiveTask);
            Assert.False(Play.UI("Task HUD").activeSelf);
        }

        [Fact]
        public void ATaskAlreadyPastItsTargetWhenTheRunStartsShowsTheTargetOnTheDeathScreen()
        {
            World.StartFirstRun();
            FinishRun();
            FinishRun();
            // Four kills while the new task's popup is still open: the task is past its target before the next run.
            for (int i = 0; i < 4; i++) GameManager.Instance.GameplayStatistics.RegisterEnemyKilled(Content.Slime);
            ClickOk();
            CloseTheTutorial();

            FinishRun();
            Assert.Equal("Defeat 3 enemies - (3/3)", Play.Text("Death Screen Task Text"));
        }

        [Fact]
        public void TheRecipePopupRunsItsCallbackWhenItClosesItself()
        {
            World.OpenKitchen();
            bool called = false;
            // Not awaited: the callback must come from the popup closing itself.
            UnityEngine.Object.FindAnyObjectByType<PopupView>().ShowRecipeUnlocked(Content.CheesePie, () => called = true).Forget();
            Host.RunSeconds(2f);
            Assert.False(Play.UI("Task Popup Panel").activeInHierarchy);
            Assert.True(called);
        }
    }
}
