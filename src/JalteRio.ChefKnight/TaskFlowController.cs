/*
 * Drives the task progression: it walks the serialized task list one index at a time, keeps the
 * current index in save data, and routes completion, reward and new-task steps through popups and
 * the HUD. A TaskManager created in Awake watches statistics and raises TaskCompleted. This
 * controller answers with a completion popup whose callback claims the reward, advances the index
 * and shows the next task. The _popupBusy flag together with the popup's visibility lets only one
 * popup run at a time, so queued recipe-unlock popups wait until a popup closes. Jump-ahead entry
 * points skip tasks, granting one reward for each non-null task skipped.
 */
using System;
using System.Collections.Generic;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using LitMotion;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Random = UnityEngine.Random;

namespace JalteRio.ChefKnight
{
    public sealed class TaskFlowController : MMSingleton<TaskFlowController>
    {
        [Header("Config")]
        [SerializeField]
        private TaskList _taskList;

        /// <summary>
        /// Number of saved attempts needed before the first task is offered; with the default 2,
        /// TryInitiateFirstTask returns early while amountOfAttempts is 0 or 1.
        /// </summary>
        [SerializeField] private int _appearAfterAttemptNumber = 2;

        /// <summary>
        /// Granted in a quantity of 1 for each completed task, whether it is claimed through the
        /// popup flow or skipped by CompleteTasksThroughIndex.
        /// </summary>
        [SerializeField] private Resource _rewardResource;

        [Header("UI")]
        [SerializeField]
        private TaskHUDView _hudView;

        [SerializeField] private PopupView _popupView;
        [SerializeField] private DeathScreenTaskView _deathScreenTaskView;

        /// <summary>
        /// Recipe popups waiting their turn, shown oldest first, one per call to
        /// TryShowPendingRecipeUnlockPopup, which OnTaskPopupClosed makes after each popup closes.
        /// </summary>
        private readonly Queue<Recipe> _pendingRecipeUnlockPopups = new();

        private TaskManager _taskManager;
        /// <summary>
        /// Set whenever this controller starts a popup and cleared only in OnTaskPopupClosed.
        /// </summary>
        private bool _popupBusy;
        
        public TaskManager TaskManager => _taskManager;
        public TaskList OrderedTaskList => _taskList;

        /// <summary>
        /// Returned by ref, so assignments such as currentTaskIndex write straight into the
        /// handler's save data rather than into a local struct copy.
        /// </summary>
        private ref SaveData Save => ref SaveDataHandler.Instance.data;

        /// <summary>
        /// Built anew on each read from the manager's definition and the saved baseline; tests
        /// false when no task is set.
        /// </summary>
        private TaskInstance ActiveTask => _taskManager.ActiveTask;
        
        /// <summary>
        /// True while the popup view is visible.
        /// </summary>
        public bool IsTaskPanelOpen => _popupView && _popupView.IsVisible;

        /// <summary>
        /// CompleteTaskUI and TryShowPendingRecipeUnlockPopup both back off while this is true.
        /// </summary>
        public bool IsPopupBusy => _popupBusy || IsTaskPanelOpen;

        protected override void Awake()
        {
            base.Awake();

            _taskManager = new TaskManager();
            _taskManager.TaskCompleted += CompleteTaskUI;
            _popupView.OnTaskPopupClosed += OnTaskPopupClosed;
            
            LocalizationSettings.SelectedLocaleChanged += RefreshTaskVisuals;
            RunManager.OnRunStarted += OnRunStarted;
            
            // Any statistic change refreshes the HUD through OnStatChanged, separately from the
            // manager's own completion check.
            Save.gameplayStatistics.StatChanged += OnStatChanged;

            //We don't have any additional tasks
            if (Save.currentTaskIndex >= _taskList.Count)
            {
                // An index at or past Count means every task is done, so no task is restored and
                // the popup is hidden.
                _popupView.Hide().Forget();
                
            }
            //We have some task to do or claim. It might be hard to re-read from statistics, better handle it manually
            else if (Save.currentTaskIndex >= 0)
            {
                // Restores without resetting the baseline, so progress saved earlier still counts;
                // TryClaimTask then raises TaskCompleted at once if the saved stats already reach
                // the target.
                _taskManager.RestoreTask(_taskList[Save.currentTaskIndex]);
                TryClaimTask();
            }
            else
            {
                // A negative index means no task has started yet; the first one is offered after a
                // gameplay screen closes once enough attempts exist.
                GameManager.OnGameplayScreenClosed += TryInitiateFirstTask;
            }

            // Assigned after the restore above so the HUD binds to the restored task.
            _hudView.View = _taskManager;
        }

        private void OnDestroy()
        {
            if (_popupView != null)
            {
                _popupView.OnTaskPopupClosed -= OnTaskPopupClosed;
            }

            if (_taskManager != null)
            {
                _taskManager.TaskCompleted -= CompleteTaskUI;
            }

            // Save is reached through the handler instance, so the stat unsubscription is skipped
            // once that instance is gone.
            if (SaveDataHandler.Instance)
            {
                Save.gameplayStatistics.StatChanged -= OnStatChanged;
            }

            // Dispose detaches the manager's own StatChanged handler.
            _taskManager?.Dispose();

            GameManager.OnGameplayScreenClosed -= TryInitiateFirstTask;
            RunManager.OnRunStarted -= OnRunStarted;
            LocalizationSettings.SelectedLocaleChanged -= RefreshTaskVisuals;
        }

        private void TryInitiateFirstTask()
        {
            // Stays subscribed and retries on every gameplay-screen close until enough attempts
            // exist; also returns if a task is already active.
            if (Save.amountOfAttempts < _appearAfterAttemptNumber ||
                ActiveTask) return;

            GameManager.OnGameplayScreenClosed -= TryInitiateFirstTask;
            // With index 0 and no active task, TryClaimReward in the next call returns false, so
            // no reward is granted and task 0 is set and announced.
            Save.currentTaskIndex = 0;
            AdvanceToNextTaskAndShowPopup();
        }

        private void OnRunStarted()
        {
            // Rebinds the death-screen view to the manager at the start of each run.
            _deathScreenTaskView.Bind(_taskManager);
        }

        /// <summary>
        /// Skips from the first incomplete task through the clamped target, granting one reward per
        /// non-null task, then makes the following task current and saves. Example: index 2 and
        /// target 4 on a list of 6 grants three rewards and sets index 5. Returns false for an
        /// empty list or when the first incomplete index already lies past the target.
        /// </summary>
        public bool CompleteTasksThroughIndex(int targetTaskIndexInclusive)
        {
            if (_taskList.NullOrEmpty() || _taskManager == null)
            {
                return false;
            }

            // Out-of-range targets are clamped, so a target of 99 on a 6-task list completes
            // through index 5 and then sets the index to 6, past the end.
            int targetIndex = Mathf.Clamp(targetTaskIndexInclusive, 0, _taskList.Count - 1);
            int firstIncompleteIndex = GetFirstIncompleteTaskIndex();
            
            // When every task is done, GetFirstIncompleteTaskIndex returns Count, which is above
            // any clamped target, so nothing is granted.
            if (firstIncompleteIndex > targetIndex)
            {
                return false;
            }

            // The index is set explicitly below, so the first-task trigger is unhooked to keep it
            // from later resetting the index to 0.
            GameManager.OnGameplayScreenClosed -= TryInitiateFirstTask;

            for (int taskIndex = firstIncompleteIndex; taskIndex <= targetIndex; taskIndex++)
            {
                if (_taskList[taskIndex] == null)
                {
                    continue;
                }

                GrantTaskReward();
            }

            // targetIndex + 1 can equal Count, which SetCurrentTaskFromIndex treats as all tasks
            // finished.
            SetCurrentTaskFromIndex(targetIndex + 1);
            SaveDataHandler.Instance.Save();
            return true;
        }

        /// <summary>
        /// Completes through the last task whose effective biome, as computed by TaskList, matches;
        /// returns false for a non-gameplay biome or when no task maps to it.
        /// </summary>
        public bool CompleteTasksThroughBiome(BiomeId biome)
        {
            if (_taskList == null ||
                !_taskList.TryGetLastTaskIndexForBiome(biome, out int targetTaskIndex))
            {
                return false;
            }

            return CompleteTasksThroughIndex(targetTaskIndex);
        }

        /// <summary>
        /// TaskCompleted handler that shows the completion popup only for the current task, outside
        /// a round and while no popup is busy. A declined call queues nothing, so the completion
        /// comes back only on a later Evaluate, such as TryClaimTask or another matching stat
        /// change.
        /// </summary>
        private void CompleteTaskUI(TaskInstance completed)
        {
            //No task tied to callback or completed is the active task replaced after task completion
            if (!ActiveTask || ActiveTask != completed || RunManager.Instance.RoundInProgress ||
                IsPopupBusy)
            {
                return;
            }

            // Close any open pause panel before showing the completion popup.
            _hudView.View = _taskManager;
            PauseMenu.Instance.TryClosingCurrentlyActivePanel();
            // AdvanceToNextTaskAndShowPopup is passed as the popup's callback, and the reward is
            // claimed and the index advanced only there.
            _popupView.ShowTaskComplete(
                    completed,
                    AdvanceToNextTaskAndShowPopup,
                    cancellationToken: _popupView.destroyCancellationToken)
                .Forget();
            // Cleared again when OnTaskPopupClosed fires.
            _popupBusy = true;
        }

        private void AdvanceToNextTaskAndShowPopup()
        {
            // Only a task whose stats meet its target is claimed. A failed claim leaves the index
            // unchanged, so the same task is set again below with a fresh baseline.
            if (_taskManager.TryClaimReward())
            {
                GrantTaskReward();
                Save.IncreaseCurrentTaskIndex();
            }

            // Past the end: the task is cleared and the popup hidden instead of announcing a new
            // task.
            if (Save.currentTaskIndex >= _taskList.Count)
            {
                _taskManager.SetNewTask(null);
                _hudView.View = _taskManager;
                _popupView.Hide().Forget();
                return;
            }

            // A negative index means tasks have not begun, so nothing is set or shown.
            if (Save.currentTaskIndex < 0)
            {
                return;
            }

            var nextTask = _taskList[Save.currentTaskIndex];
            // SetNewTask records the stat's current value as the baseline, so only progress made
            // from here counts toward the new task.
            _taskManager.SetNewTask(nextTask);
            _popupView.ShowNewTask(ActiveTask, ActiveTask.GetIcon(),
                    cancellationToken: _popupView.destroyCancellationToken)
                .Forget();
            _popupBusy = true;
        }

       /// <summary>
       /// Clears the busy flag, rebinds and refreshes the HUD, then lets one waiting recipe popup
       /// show.
       /// </summary>
       private void OnTaskPopupClosed()
        {
            _popupBusy = false;
            _hudView.Bind(_taskManager);
            _hudView.Refresh();
            TryShowPendingRecipeUnlockPopup();
        }

        /// <summary>
        /// Only enqueues: the popup appears on a later TryShowPendingRecipeUnlockPopup call.
        /// Recipes that test false are dropped.
        /// </summary>
        public void QueueRecipeUnlockPopup(Recipe recipe)
        {
            if (!recipe)
            {
                return;
            }

            _pendingRecipeUnlockPopups.Enqueue(recipe);
        }

        /// <summary>
        /// Shows at most one queued recipe per call, and only while no popup is busy or visible;
        /// the rest wait for the next OnTaskPopupClosed.
        /// </summary>
        public void TryShowPendingRecipeUnlockPopup()
        {
            if (_popupView == null || _pendingRecipeUnlockPopups.Count == 0 || _popupBusy ||
                IsTaskPanelOpen)
            {
                return;
            }

            Recipe recipe = _pendingRecipeUnlockPopups.Dequeue();
            _popupBusy = true;
            _popupView.ShowRecipeUnlocked(recipe,
                    cancellationToken: _popupView.destroyCancellationToken)
                .Forget();
        }

        /// <summary>
        /// Refreshes on any stat key, but only while the HUD's GameObject is active in the
        /// hierarchy.
        /// </summary>
        private void OnStatChanged(StatKey key)
        {
            if (_hudView.gameObject.activeInHierarchy)
            {
                _hudView.Refresh();
            }
        }

        /// <summary>
        /// Only re-evaluates: if the active task is met, TaskCompleted fires and CompleteTaskUI may
        /// show the popup, where the reward is later claimed.
        /// </summary>
        public void TryClaimTask()
        {
            _taskManager.Evaluate();
        }

        /// <summary>
        /// Inspector context-menu entry that skips the current task, granting its reward and moving
        /// on to the next.
        /// </summary>
        [ContextMenu("Complete Current Task")]
        public void CompleteCurrentTask()
        {
            if (ActiveTask)
            {
                CompleteTasksThroughIndex(Save.currentTaskIndex);
            }
        }

        /// <summary>
        /// Returns Count when all tasks are done, otherwise the saved index clamped into the list,
        /// so an index of -1 maps to 0.
        /// </summary>
        private int GetFirstIncompleteTaskIndex()
        {
            if (Save.currentTaskIndex >= _taskList.Count)
            {
                return _taskList.Count;
            }

            return ActiveTask ? 
                Mathf.Clamp(Save.currentTaskIndex, 0, _taskList.Count - 1) : 
                Mathf.Clamp(Save.currentTaskIndex, 0, _taskList.Count - 1);
        }

        /// <summary>
        /// Clamps to 0..Count, where Count means finished; hides any popup, installs the task with
        /// a fresh baseline and rebinds both the HUD and the death-screen view.
        /// </summary>
        private void SetCurrentTaskFromIndex(int taskIndex)
        {
            Save.currentTaskIndex = Mathf.Clamp(taskIndex, 0, _taskList.Count);
            _popupView.Hide().Forget();
            
            if (Save.currentTaskIndex >= _taskList.Count)
            {
                _taskManager.SetNewTask(null);
                _hudView.View = _taskManager;
                _deathScreenTaskView.Bind(_taskManager);
                return;
            }

            var nextTask = _taskList[Save.currentTaskIndex];
            _taskManager.SetNewTask(nextTask);
            _hudView.View = _taskManager;
            _deathScreenTaskView.Bind(_taskManager);
        }

        private void GrantTaskReward()
        {
            PlayerInventory.TryAddAndReveal(_rewardResource, 1UL);
        }

        /// <summary>
        /// On a locale change the HUD is refreshed, so its text is redrawn for the new language.
        /// </summary>
        private void RefreshTaskVisuals(Locale locale)
        {
            _hudView.Refresh();
        }
    }
}
