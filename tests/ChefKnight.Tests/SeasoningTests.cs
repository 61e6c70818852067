using ChefKnight.Example;
using JalteRio.ChefKnight.Economy;
using UnityEngine;
using Xunit;
using static ChefKnight.Tests.KitchenTests;

namespace ChefKnight.Tests
{
    // J12, seasoning: a carried dish and a spice give the better dish.
    public class SeasoningTests
    {
        [Fact]
        public void ASeasonedDishTakesASpiceAndIsWorthItsMultiplierMore()
        {
            World.OpenKitchen();
            var chef = GameScene.Chef;
            var soup = new Dish(Content.TomatoSoup);
            chef.CarryFood(soup, null);
            Play.WalkToStation(GameScene.SeasonerStation);

            // Without the recipe's spice the seasoner refuses the dish.
            Play.Interact();
            Assert.Single(chef.CarriedInventory);
            Assert.Empty(GameScene.Seasoner.Input);

            Give(Content.Pepper, 1);
            Play.Interact();
            Assert.Empty(chef.CarriedInventory);
            Assert.Equal(0UL, Wallet(Content.Pepper));
            Assert.True(Host.RunUntil(() => GameScene.Seasoner.Output.Count > 0, 60 * 5));
            var seasoned = GameScene.Seasoner.Output.Peek();
            Assert.Equal(new Dish(Content.TomatoSoup, 1), seasoned);
            Assert.False(seasoned.Seasonable());
            Assert.Equal((ulong)(soup.SellingValue() * Content.BaseStats.Stats.cooking.seasoningTier1ValueMultiplier), seasoned.SellingValue());

            Play.WalkToStation(GameScene.SeasonerCounter);
            Play.Interact();
            Assert.True(Host.RunUntil(() => chef.HasLandedFood, 60));
            Assert.Equal((ItemUnion)seasoned, chef.CarriedInventory[0]);
        }
    }
}
