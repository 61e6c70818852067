/*
 * A dish's value is its recipe value times a seasoning multiplier chosen by tier, and its selling
 * value also multiplies that by the shop multiplier. Both multipliers come from cooking stats,
 * which are passed in or read from the PlayerStatsManager singleton. Example: recipe value 100,
 * tier-1 multiplier 1.5 and shop multiplier 2 give Value 150 and a selling value of 300. Each
 * ulong cast drops the fraction.
 */
using System;
using System.Runtime.CompilerServices;
using static JalteRio.ChefKnight.Progression.Stats;
using UnityEngine;

namespace JalteRio.ChefKnight.Economy
{
    [Serializable]
    public struct Dish : IEquatable<Dish>
    {
        public Recipe recipe;
        public byte tier;

        /// <summary>
        /// Reads the stats singleton each time it is accessed, so the result follows the current
        /// stats.
        /// </summary>
        public readonly ulong Value => (ulong)(recipe.Value * this.SeasoningValueMultiplier());

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Dish(Recipe recipe, byte tier = 0)
        {
            this.recipe = recipe;
            this.tier = tier;
        }

        #region Union methods

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly bool Equals(Dish other)
        {
            return recipe == other.recipe &&
                   tier == other.tier;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override readonly int GetHashCode()
        {
            return HashCode.Combine(recipe.GetHashCode(), tier);
        }

        public override readonly string ToString()
        {
            return $"{recipe} - Tier {tier}";
        }

        #endregion

        #region Operators

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator bool(in Dish dish) => dish.recipe;

        #endregion
    }

    public static class DishExtensions
    {
        /// <summary>
        /// Only tier-0 dishes whose recipe has a spice can be seasoned.
        /// </summary>
        public static bool Seasonable(this in Dish dish) => dish.tier == 0 && dish.recipe.Spice;

        public static ulong SellingValue(this in Dish dish) => dish.SellingValue(PlayerStatsManager.Instance.Stats.cooking);

        public static float SeasoningValueMultiplier(this in Dish dish) => dish.SeasoningValueMultiplier(PlayerStatsManager.Instance.Stats.cooking);

        public static ulong SellingValue(this in Dish dish, in Cooking stats)
        {
            return (ulong)(dish.Value * stats.shopSellValueMultiplier);
        }

        /// <summary>
        /// Tier 2 and every higher tier share the tier-2 multiplier.
        /// </summary>
        public static float SeasoningValueMultiplier(this in Dish dish, in Cooking stats)
        {
            return dish.tier switch
            {
                0 => 1,
                1 => stats.seasoningTier1ValueMultiplier,
                _ => stats.seasoningTier2ValueMultiplier,
            };
        }
    }
}
