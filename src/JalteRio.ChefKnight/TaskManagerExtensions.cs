/*
 * Extension methods that read a TaskInstance against gameplay statistics and its definition, each
 * returning a neutral value (false, 0, empty string or null) when the instance has no definition.
 */
using JalteRio.ChefKnight.Economy;
using UnityEngine;
using Unity.Mathematics;
using UnityEngine.Localization;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

namespace JalteRio.ChefKnight
{
    public static class TaskManagerExtensions
    {
        /// <summary>
        /// A target of 0 counts as complete as soon as the task is set, since progress is never
        /// negative.
        /// </summary>
        public static bool IsComplete(this in TaskInstance instance, in GameplayStatistics stats)
        {
            if (!instance) return false;

            return instance.GetProgress(stats) >= instance.task.Target;
        }

        public static ulong GetProgress(this in TaskInstance instance, in GameplayStatistics stats)
        {
            if (!stats || !instance) return 0;
            
            var current = stats[instance.task.BuildKey()];
            // The baseline is capped at the current value, so a stat that fell below it reports 0
            // instead of wrapping the unsigned subtraction. Example: baseline 40 and current 55
            // give 15; baseline 40 and current 30 give 0.
            var baseline = math.min(instance.baseline, current);
            return current - baseline;
        }

        public static ulong GetTarget(this in TaskInstance instance)
        {
            if (!instance) return 0;
            return instance.task.Target;
        }

        public static string GetObjectiveText(this in TaskInstance instance)
        {
            if (!instance) return string.Empty;
            // The instance converts implicitly to its TaskDefinition here.
            return TaskObjectiveText.BuildObjectiveText(instance);
        }

        public static UnityEngine.Sprite GetIcon(this in TaskInstance instance)
        {
            if (!instance) return null;
            return instance.task.Icon;
        }
    }
}
