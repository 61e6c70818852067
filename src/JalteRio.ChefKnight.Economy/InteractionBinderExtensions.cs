/*
 * Chooses items for cooking interactions: which held dish to season given the spices in an
 * inventory, which seasonable dish lacks its spice, and which inventory ingredient a pot is
 * shortest of. They only read their inputs; a null held inventory or null recipe yields the
 * default result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JalteRio.ChefKnight.Economy
{
    public static class InteractionBinderExtensions
    {
        /// <summary>
        /// Among held dishes that are seasonable and whose spice the inventory contains, returns
        /// the highest value, ties broken by higher recipe level. Example: values 10 at level 1, 10
        /// at level 3 and 8 give the level 3 dish.
        /// </summary>
        public static Dish FindOptimalDish(ReadOnlySpan<StackedObject<ItemUnion>> inventory, IEnumerable<ItemUnion> heldInventory)
        {
            if (heldInventory == null)
            {
                return default;
            }

            Dish bestDish = default;
            ulong bestValue = 0;
            int bestLevel = 0;

            foreach (ItemUnion item in heldInventory)
            {
                if (!item.IsDish)
                {
                    continue;
                }

                Dish dish = item.dish;
                if (!dish.Seasonable() || !inventory.Contains(dish.recipe.Spice))
                {
                    continue;
                }

                ulong value = dish.Value;
                int level = dish.recipe.RecipeLevel;

                // While bestDish still tests false, the first eligible dish is taken even if its
                // value is 0.
                if (!bestDish || value > bestValue || (value == bestValue && level > bestLevel))
                {
                    bestDish = dish;
                    bestValue = value;
                    bestLevel = level;
                }
            }

            return bestDish;
        }

        /// <summary>
        /// Returns the first held dish, in enumeration order, that is seasonable but whose spice
        /// the inventory lacks, or default.
        /// </summary>
        public static Dish FindFirstSeasonableDishMissingSpice(ReadOnlySpan<StackedObject<ItemUnion>> inventory,
            IEnumerable<ItemUnion> heldInventory)
        {
            if (heldInventory == null)
            {
                return default;
            }

            foreach (ItemUnion item in heldInventory)
            {
                if (!item.IsDish)
                {
                    continue;
                }

                Dish dish = item.dish;
                if (dish.Seasonable() && !inventory.Contains(dish.recipe.Spice))
                {
                    return dish;
                }
            }

            return default;
        }

        // Index in the inventory of the recipe ingredient that the pot holds least of, relative to what the recipe needs; -1 if none.
        public static int FindOptimalIngredient(Recipe recipe, ReadOnlySpan<StackedObject<ItemUnion>> inventory, ReadOnlySpan<StackedObject<ItemUnion>> pot)
        {
            if (!recipe)
            {
                return -1;
            }

            int bestIndex = -1;
            float bestFill = float.MaxValue;

            for (int i = 0; i < inventory.Length; i++)
            {
                StackedObject<ItemUnion> stack = inventory[i];
                if (stack.stacks == 0 || !stack.obj.IsResource)
                {
                    continue;
                }

                ulong required = 0;
                // Sums every recipe entry for this resource, in case it is listed more than once.
                foreach (StackedObject<Resource> ingredient in recipe)
                {
                    if (ingredient.obj == stack.obj.resource)
                    {
                        required += ingredient.stacks;
                    }
                }

                if (required == 0)
                {
                    continue;
                }

                // Fill is pot amount over required amount. Example: needing 2 tomato and 4 onion
                // with 1 of each in the pot gives 0.5 and 0.25, so onion wins; strict less-than
                // keeps the earlier index on ties.
                float fill = pot.Sum(stack.obj, static (potStack, item) => potStack.obj.Equals(item) ? potStack.stacks : 0UL) / (float)required;
                if (fill < bestFill)
                {
                    bestFill = fill;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        private static bool IsNullRef<T>(in T source)
        {
            return Unsafe.IsNullRef(ref Unsafe.AsRef(in source));
        }
    }
}
