/*
 * Binds a ResourceBankViewer to the player's inventory and filters which ingredients it shows by
 * the active recipe's biome. The filter is applied once at Start and again whenever the recipe
 * selector reports a recipe change. The filter is cleared when there is no recipe or no selector.
 */
using JalteRio.ChefKnight.Economy;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.EventSystems;

namespace JalteRio.ChefKnight.UI
{
    [RequireComponent(typeof(ResourceBankViewer))]
    public class ViewPlayerInventory : UIBehaviour
    {
        [SerializeField] private ResourceBankViewer _viewer;
        [SerializeField, Min(1)] private int _maxVisibleIngredients = 4;

        private RecipeSelector _recipeSelector;

        protected override void Start()
        {
            // The viewer wraps a reference to the PlayerInventory instance instead of receiving a
            // snapshot of it.
            _viewer.View = new UnsafeResourceBankRef(ref PlayerInventory.Instance);
            SubscribeToRecipeSelector();
            ApplyRecipeFilter(_recipeSelector != null ? _recipeSelector.CurrentRecipe : null);
        }

        protected override void OnDestroy()
        {
            UnsubscribeFromRecipeSelector();
            base.OnDestroy();
        }

        private void SubscribeToRecipeSelector()
        {
            // Unsubscribing first keeps OnRecipeChanged from being attached twice to the same
            // selector.
            UnsubscribeFromRecipeSelector();

            _recipeSelector = RecipeSelector.TryGetInstance();
            if (_recipeSelector != null)
                _recipeSelector.RecipeChanged += OnRecipeChanged;
        }

        private void UnsubscribeFromRecipeSelector()
        {
            if (_recipeSelector != null)
                _recipeSelector.RecipeChanged -= OnRecipeChanged;
            _recipeSelector = null;
        }

        private void OnRecipeChanged(Recipe recipe)
        {
            ApplyRecipeFilter(recipe);
        }

        private void ApplyRecipeFilter(Recipe recipe)
        {
            // A filter is set only for a recipe whose biome passes IsGameplayBiome, capped at
            // _maxVisibleIngredients, which is at least 1. A null recipe or any other biome shows
            // the unfiltered inventory.
            if (recipe && recipe.Biome.IsGameplayBiome())
                _viewer.SetIngredientBiomeFilter(recipe.Biome, _maxVisibleIngredients);
            else
                _viewer.ClearIngredientBiomeFilter();
        }
    }
}
