/*
 * An authored recipe asset holding resource-stack ingredients, plus a spice, level, value and
 * cooking, seasoning and selling times, exposed as a read-only list, span or memory.
 * RecipeExtensions checks an ItemUnion inventory against such a list and consumes from it. One
 * resource may appear in several ingredient entries. IsFirstRequirement makes each distinct
 * resource get handled once, and GetRequiredStacks totals all its entries, while inventory
 * holdings are summed over every matching entry.
 */
using System;
using System.Collections.Generic;
using ZLinq;
using UnityEngine;
using UnityEngine.Localization;

namespace JalteRio.ChefKnight.Economy
{
    [CreateAssetMenu(fileName = "NewRecipe", menuName = "Game/Recipe")]
    public class Recipe : ContentDefinition, IReadOnlyList<StackedObject<Resource>>
    {
        [field: SerializeField] public LocalizedString RecipeName { get; private set; }
        [field: SerializeField] public Resource Spice { get; private set; }
        [SerializeField] private StackedObject<Resource>[] _ingredients;
        
        [field: SerializeField] public int RecipeLevel { get; private set; } = 1;
        [field: SerializeField] public ulong Value { get; private set; } = 5;
        
        [field: SerializeField] public float CookingTime { get; private set; } = 1.0F;
        [field: SerializeField] public float SeasoningTime { get; private set; } = 1.0F;
        [field: SerializeField] public float SellingTime { get; private set; } = 1.0F;
        
        public int Count => _ingredients.Length;
        public StackedObject<Resource> this[int index] => _ingredients[index];

        /// <summary>
        /// foreach on a Recipe picks this public span enumerator over the interface versions, so
        /// iteration does not allocate.
        /// </summary>
        public ReadOnlySpan<StackedObject<Resource>>.Enumerator GetEnumerator() => 
            new ReadOnlySpan<StackedObject<Resource>>(_ingredients).GetEnumerator();
        
        IEnumerator<StackedObject<Resource>> IEnumerable<StackedObject<Resource>>.GetEnumerator()
        {
            foreach (var item in _ingredients) yield return item;
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _ingredients.GetEnumerator();

        /// <summary>
        /// Lets a Recipe be passed where the span or memory helpers below expect an ingredient
        /// list.
        /// </summary>
        public static implicit operator ReadOnlyMemory<StackedObject<Resource>>(Recipe recipe) =>
            recipe._ingredients.AsMemory();

        public static implicit operator ReadOnlySpan<StackedObject<Resource>>(Recipe recipe) =>
            recipe._ingredients.AsSpan();
    }

    public static class RecipeExtensions
    {
        /// <summary>
        /// Example: for ingredients A×2, B×1, A×3, A is checked once at index 0 against 5 stacks
        /// and B against 1, and index 2 is skipped. An empty recipe counts as makeable.
        /// </summary>
        public static bool CanMakeRecipe(this ReadOnlySpan<StackedObject<Resource>> recipe, ReadOnlySpan<StackedObject<ItemUnion>> inventory)
        {
            for (var i = 0; i < recipe.Length; i++)
            {
                var ingredient = recipe[i];
            
                // Check if this ingredient was already checked as a requirement
                if (!IsFirstRequirement(recipe, i)) continue;
            
                // Check if inventory has enough of this ingredient
                var ingredientResource = ingredient.obj;
                var requiredStacks = GetRequiredStacks(recipe, ingredientResource);
                var currentStacks = inventory.Sum(ingredientResource, (i, ingredient) => 
                    i.obj.Equals(ingredient) ? i.stacks : 0);
            
                if (currentStacks < requiredStacks) return false;
            }
        
            return true;
        }

        public static bool HasEnoughOfIngredientForRecipe(this ReadOnlyMemory<StackedObject<Resource>> recipe, Resource ingredient, 
            ReadOnlySpan<StackedObject<ItemUnion>> inventory, out ulong neededStacks)
        {
            // A resource that is absent from the recipe needs 0 stacks, so the result is true.
            var currentStacks = inventory.Sum(i => i.obj.Equals(ingredient) ? i.stacks : 0);
            neededStacks = GetRequiredStacks(recipe.Span, ingredient);
            
            return currentStacks >= neededStacks;
        }

        public static bool HasAnyIngredientForRecipe(this ReadOnlySpan<StackedObject<Resource>> recipe, ReadOnlySpan<StackedObject<ItemUnion>> inventory)
        {
            for (var i = 0; i < recipe.Length; i++)
            {
                var ingredientCountPair = recipe[i];
            
                // Check if this ingredient was already checked as a requirement
                if (!IsFirstRequirement(recipe, i)) continue;
                // True as soon as any distinct ingredient is held with at least one stack; an
                // empty recipe gives false.
                if (inventory.Sum(ingredientCountPair, (i, ingredientCountPair) => 
                    i.obj.Equals(ingredientCountPair.obj) ? i.stacks : 0) > 0) return true;
            }

            return false;
        }

        public static bool TryRemoveRecipeIngredientsFromInventory(this ReadOnlySpan<StackedObject<Resource>> recipe, Inventory<ItemUnion> inventory)
        {
            for (var i = 0; i < recipe.Length; i++)
            {
                var nextRequirement = recipe[i];
                
                // If this ingredient was already checked as a requirement
                if (!IsFirstRequirement(recipe, i)) continue;
                
                // Check if inventory has enough of this ingredient for the whole recipe
                var requiredStacks = GetRequiredStacks(recipe, nextRequirement.obj);
                // Each distinct resource's full total is taken from the item of the first
                // inventory entry the predicate matches. When one removal fails, removals already
                // made for earlier ingredients are kept.
                if (!inventory.TryRemove(nextRequirement.obj, (i, ingredient) => i.obj.Equals(ingredient), requiredStacks)) 
                    return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// The multiplier is clamped to at least 0.0001 so the division never divides by zero.
        /// SeasoningTime 2 with multiplier 1.5 gives about 1.33, and with multiplier 0 it gives
        /// 20000.
        /// </summary>
        public static float GetEffectiveSeasoningTime(this Recipe recipe) =>
            recipe.SeasoningTime / Mathf.Max(PlayerStatsManager.Instance.Stats.cooking.seasoningRateMultiplier, 0.0001F);

        public static bool Contains(this ReadOnlyMemory<StackedObject<Resource>> recipe, Resource ingredient) =>
            recipe.AsValueEnumerable().Any(ingredientCountPair => ingredientCountPair.obj.Equals(ingredient));

        /// <summary>
        /// True when no earlier entry holds the same resource, so repeated resources are handled
        /// only at their first position.
        /// </summary>
        private static bool IsFirstRequirement(ReadOnlySpan<StackedObject<Resource>> recipe, int index)
        {
            var ingredient = recipe[index].obj;
            
            for (var i = 0; i < index; i++)
                if (recipe[i].obj.Equals(ingredient)) return false;
            return true;
        }
        
        /// <summary>
        /// Sums every entry for the resource: A×2 and A×3 give 5, and an absent resource gives 0.
        /// </summary>
        private static ulong GetRequiredStacks(ReadOnlySpan<StackedObject<Resource>> recipe, Resource ingredient)
        {
            var totalStackedRequired = 0UL;
            
            foreach (var item in recipe)
                if (item.obj.Equals(ingredient))
                    totalStackedRequired += item.stacks;
            
            return totalStackedRequired;
        }
    }
}
