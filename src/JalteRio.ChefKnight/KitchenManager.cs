/*
 * Unlocks recipes one at a time in array order, using the save data's latest unlocked index as the
 * cursor. It then notifies the recipe selector and task flow when they exist, and saves.
 */
using System;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Serialization;

namespace JalteRio.ChefKnight
{
    public class KitchenManager : MMSingleton<KitchenManager>
    {
        [SerializeField, FormerlySerializedAs("<Recipes>k__BackingField")]
        Recipe[] _recipes;

        /// <summary>
        /// Read-only view over the serialized array, made without copying it.
        /// </summary>
        public ReadOnlySpan<Recipe> Recipes => _recipes;

        public bool TryUnlockNextRecipe(out Recipe unlockedRecipe)
        {
            unlockedRecipe = null;

            if (!SaveDataHandler.Instance || _recipes == null || _recipes.Length == 0)
            {
                return false;
            }

            // For example, five recipes give a maximum index of 4. From index 3 the call unlocks
            // _recipes[4], and the next call returns false because 4 has been reached.
            var maxUnlockableIndex = Mathf.Max(0, _recipes.Length - 1);
            if (SaveDataHandler.Instance.data.latestUnlockedRecipeIndex >= maxUnlockableIndex)
            {
                return false;
            }

            SaveDataHandler.Instance.data.IncreaseLatestUnlockedRecipeIndex();
            var unlockedIndex = Mathf.Clamp(SaveDataHandler.Instance.data.latestUnlockedRecipeIndex, 0, maxUnlockableIndex);
            unlockedRecipe = _recipes[unlockedIndex];

            if (RecipeSelector.HasInstance)
            {
                RecipeSelector.Instance.OnNewRecipesUnlocked();
            }

            if (TaskFlowController.HasInstance)
            {
                TaskFlowController.Instance.QueueRecipeUnlockPopup(unlockedRecipe);
            }

            SaveDataHandler.Instance.Save();
            return true;
        }
    }
}
