using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JalteRio.ChefKnight.Economy
{
    public static class InteractionBinderExtensions
    {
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

                if (!bestDish || value > bestValue || (value == bestValue && level > bestLevel))
                {
                    bestDish = dish;
                    bestValue = value;
                    bestLevel = level;
                }
            }

            return bestDish;
        }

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

        private static bool IsNullRef<T>(in T source)
        {
            return Unsafe.IsNullRef(ref Unsafe.AsRef(in source));
        }
    }
}
