/*
 * Tracks the single active task and decides when it is complete. The definition is held in memory
 * while its baseline lives in save data, and ActiveTask joins the two on each read. It
 * re-evaluates on statistic changes only when the changed key matches the active task's key,
 * raising TaskCompleted each time the target is met. The owner calls Dispose to unsubscribe.
 */
using System;
using JalteRio.ChefKnight.IO;
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    public sealed class TaskManager : IDisposable
    {
        public event Action<TaskInstance> TaskCompleted;

        private TaskDefinition _currentTask;
        private ref SaveData Save => ref SaveDataHandler.Instance.data;
        private ref GameplayStatistics Stats => ref Save.gameplayStatistics;
        /// <summary>
        /// A new value on every read, so it always carries the current saved baseline.
        /// </summary>
        public TaskInstance ActiveTask => new (_currentTask, Save.currentTaskBaseline);

        private Action<TaskInstance> TaskAdded;

        public TaskManager()
        {
            Stats.StatChanged += OnStatChanged;
        }

        public void Dispose()
        {
            Stats.StatChanged -= OnStatChanged;
        }

        /// <summary>
        /// Sets the definition without touching the baseline, then evaluates once, so a task that
        /// is already met fires TaskCompleted right away.
        /// </summary>
        public TaskInstance RestoreTask(TaskDefinition task)
        { 
            _currentTask = task;
            if(task) Evaluate();
            return ActiveTask;
        }
        
        public TaskInstance SetNewTask(TaskDefinition task)
        {
            // Stores the stat's current value as the baseline, so progress restarts at 0; a null
            // task stores 0.
            SaveDataHandler.Instance.data.currentTaskBaseline = task ? Stats[task.BuildKey()] : 0;
            return RestoreTask(task);
        }

        /// <summary>
        /// Falls back to TotalEnemiesKilled for an instance without a definition.
        /// </summary>
        public StatKind GetMode(TaskInstance instance) => instance ? instance.task.Stat : StatKind.TotalEnemiesKilled;
        
        public ulong GetProgress()
        {
            if (!ActiveTask) return 0;
            return ActiveTask.GetProgress(Stats);
        }

        
        /// <summary>
        /// Clears only the in-memory definition; the baseline and the saved index are left for the
        /// caller to advance.
        /// </summary>
        public bool TryClaimReward()
        {
            if (!ActiveTask.IsComplete(Stats))
                return false;
            
            _currentTask = null;
            return true;
        }

        private void OnStatChanged(StatKey key)
        {
            if(ActiveTask && ActiveTask.task.BuildKey().Equals(key))
                Evaluate();
        }
        
        /// <summary>
        /// Raises TaskCompleted on every call while the target is met, not just on the first
        /// crossing, so a listener can receive it several times for the same task.
        /// </summary>
        public bool Evaluate()
        {
            bool result = ActiveTask.IsComplete(Stats);
            if (result)
                TaskCompleted?.Invoke(ActiveTask);
            return result;
        }
    }
}
