/*
 * Builds the localized objective line for a task, plus compact progress strings. The objective
 * picks a key from the "Tasks" table by the task's stat kind, fills a value variable with the
 * formatted target and, depending on the stat key, adds a localized enemy, recipe, resource or
 * biome name. Lookups are forced to finish synchronously with WaitForCompletion, so each call
 * blocks until its strings load. A name that cannot be resolved is logged and replaced by a
 * visible marker, and the rest of the text is still built.
 */
using System;
using System.Text;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.Economy;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using UnityEngine.Localization.Tables;

namespace JalteRio.ChefKnight
{
    public static class TaskObjectiveText
    {
        public static string BuildObjectiveText(TaskDefinition task)
        {
            if (task is null)
            {
                return string.Empty;
            }

            // The target goes in as the "value" smart-format variable, already run through the
            // compact formatter.
            var objective = new LocalizedString("Tasks", GetObjectiveKey(task.Stat))
            {
                { "value", new StringVariable { Value = FormatValue(task.Target) } }
            };

            AddModeVariables(objective, task);
            return objective.GetLocalizedStringAsync().WaitForCompletion();
        }

        /// <summary>
        /// Both numbers pass through the same compact formatter and are joined by a slash with no
        /// spaces.
        /// </summary>
        public static string BuildProgressText(ulong progress, ulong target)
        {
            return $"{FormatValue(progress)}/{FormatValue(target)}";
        }

        public static string FormatValue(ulong value)
        {
            return CompactNumberFormatter.FormatCompact(Math.Max(0, value));
        }

        /// <summary>
        /// Maps each stat kind to a key in the Tasks table; unlisted kinds reuse the kill-enemies
        /// key.
        /// </summary>
        private static string GetObjectiveKey(StatKind mode)
        {
            return mode switch
            {
                StatKind.TotalEnemiesKilled => "TaskObjective.KillEnemies",
                StatKind.EnemyKilledById => "TaskObjective.KillSpecificEnemy",
                StatKind.TotalDishesCooked => "TaskObjective.CookDishes",
                StatKind.DishCookedById => "TaskObjective.CookSpecificRecipe",
                StatKind.TotalResourcesGathered => "TaskObjective.GainResources",
                StatKind.ResourceGatheredById => "TaskObjective.GainSpecificResource",
                StatKind.TotalMoneyEarned => "TaskObjective.EarnMoney",
                StatKind.TotalSkillsBought => "TaskObjective.PurchaseSkills",
                StatKind.EnemiesKilledInBiome => "TaskObjective.KillEnemiesInBiome",
                StatKind.DishesCookedInBiome => "TaskObjective.CookDishesInBiome",
                StatKind.ResourcesGatheredInBiome => "TaskObjective.GainResourcesInBiome",
                _ => "TaskObjective.KillEnemies"
            };
        }

        /// <summary>
        /// A key with an id adds a name only for an enemy, recipe or resource id, and then returns
        /// without a biome name even if a biome is set; other id types add nothing. Only keys
        /// without an id but with a biome get biomeName.
        /// </summary>
        private static void AddModeVariables(LocalizedString objective, TaskDefinition task)
        {
            var key = task.BuildKey();
            if (key.HasId)
            {
                switch (key.id)
                {
                    case EnemyData enemy:
                        // An enemy that tests false passes null, which ResolveLocalizedName logs
                        // and replaces with the missing marker.
                        AddLocalizedName(objective, "enemyName", enemy ? enemy.DisplayName : null, task);
                        break;
                    case Recipe recipe:
                        AddLocalizedName(objective, "recipeName", recipe ? recipe.RecipeName : null, task);
                        break;
                    case Resource resource:
                        AddLocalizedName(objective, "resourceName", resource ? resource.DisplayName : null, task);
                        break;
                }
                return;
            }
            
            if(key.HasBiome)
                AddLocalizedName(objective, "biomeName", GetBiomeName(key.biome), task);
        }

        private static void AddLocalizedName(
            LocalizedString target,
            string variableName,
            LocalizedString localizedName,
            TaskDefinition task)
        {
            target.Add(variableName, new StringVariable { Value = ResolveLocalizedName(localizedName, variableName, task) });
        }

        /// <summary>
        /// A missing reference, an empty or untranslated result, or an exception during lookup each
        /// log an error against the task asset and return a marker such as "&lt;missing
        /// enemyName&gt;".
        /// </summary>
        private static string ResolveLocalizedName(LocalizedString localizedName, string variableName, TaskDefinition task)
        {
            string missingValue = MissingLocalizationMarker(variableName);
            if (localizedName == null || localizedName.IsEmpty)
            {
                Debug.LogError($"Task '{GetTaskName(task)}' cannot build objective text because '{variableName}' is missing a LocalizedString reference.", task);
                return missingValue;
            }

            try
            {
                string value = localizedName.GetLocalizedStringAsync().WaitForCompletion();
                if (!IsValidLocalizedValue(value))
                {
                    Debug.LogError($"Task '{GetTaskName(task)}' cannot build objective text because '{variableName}' resolved to an empty or missing localized value.", task);
                    return missingValue;
                }

                return value;
            }
            catch (Exception exception)
            {
                Debug.LogError($"Task '{GetTaskName(task)}' cannot build objective text because '{variableName}' failed to resolve. {exception.Message}", task);
                return missingValue;
            }
        }

        /// <summary>
        /// Rejects blank results and results beginning with "No translation found", compared
        /// case-insensitively.
        /// </summary>
        private static bool IsValidLocalizedValue(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   !value.StartsWith("No translation found", StringComparison.OrdinalIgnoreCase);
        }

        private static string MissingLocalizationMarker(string variableName)
        {
            return $"<missing {variableName}>";
        }

        private static string GetTaskName(TaskDefinition task)
        {
            return task ? task.name : "<null task>";
        }


        /// <summary>
        /// Returns null for a non-gameplay biome, outside play mode, without a GameManager or biome
        /// config, or when the index is past the configured list; the caller then logs and shows
        /// the missing marker.
        /// </summary>
        private static LocalizedString GetBiomeName(BiomeId biome)
        {
            if (!biome.IsGameplayBiome())
            {
                return null;
            }

            int index = biome.ToIndex();
            return Application.isPlaying && GameManager.Instance && GameManager.Instance.BiomesConfig &&
                   index < GameManager.Instance.BiomesConfig.Count
                ? GameManager.Instance.BiomesConfig[index].name
                : null;
        }

        /// <summary>
        /// Splits an identifier into words: underscores and hyphens become a space, and a space is
        /// inserted where NeedsWordBreak asks. Example: "fireGoblin_boss" becomes "fire Goblin
        /// boss".
        /// </summary>
        private static string HumanizeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(value.Length + 8);
            char previous = '\0';
            for (int i = 0; i < value.Length; i++)
            {
                char current = value[i];
                if (current == '_' || current == '-')
                {
                    if (builder.Length > 0 && builder[builder.Length - 1] != ' ')
                    {
                        builder.Append(' ');
                    }
                    previous = current;
                    continue;
                }

                if (i > 0 && NeedsWordBreak(previous, current))
                {
                    builder.Append(' ');
                }

                builder.Append(current);
                previous = current;
            }

            return builder.ToString().Trim();
        }

        /// <summary>
        /// Breaks on any switch between digit and non-digit, or on a lowercase letter followed by
        /// an uppercase one; for example ('l', '2') and ('e', 'G') break, while ('A', 'B') does
        /// not.
        /// </summary>
        private static bool NeedsWordBreak(char previous, char current)
        {
            if (previous == 0 || previous == ' ')
            {
                return false;
            }

            if (char.IsDigit(previous) != char.IsDigit(current))
            {
                return true;
            }

            return char.IsLetter(previous) && char.IsLetter(current) && char.IsLower(previous) && char.IsUpper(current);
        }
    }
}
