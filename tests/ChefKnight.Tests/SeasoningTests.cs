/*
 * Drives the seasoner station through the chef's interactions: a carried soup is refused without
 * its spice, taken with one Pepper, and comes back as a tier-one dish worth the base value times
 * the tier-one multiplier. A second test puts the kitchen away while a dish is moving and checks
 * that its pooled visual is left inactive at its origin. Give and Wallet come from KitchenTests.
 */
using ChefKnight.Example;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.Visuals;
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
            // A null visual: only the inventory is under test here.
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
            // The 1 is the tier matching the tier-one multiplier checked below; a seasoned dish
            // cannot be seasoned again.
            Assert.Equal(new Dish(Content.TomatoSoup, 1), seasoned);
            Assert.False(seasoned.Seasonable());
            // The ulong cast truncates the product: for example a value of 10 with a multiplier of
            // 1.25 gives 12.
            Assert.Equal((ulong)(soup.SellingValue() * Content.BaseStats.Stats.cooking.seasoningTier1ValueMultiplier), seasoned.SellingValue());

            Play.WalkToStation(GameScene.SeasonerCounter);
            Play.Interact();
            Assert.True(Host.RunUntil(() => chef.HasLandedFood, 60));
            Assert.Equal((ItemUnion)seasoned, chef.CarriedInventory[0]);
        }

        // The kitchen put away (as when a run starts) while the next dish moves onto the seasoning spot:
        // its visual goes back to the pool and is moved no more.
        [Fact]
        public void ADishPutAwayOnItsWayToTheSpotStaysInThePool()
        {
            World.OpenKitchen();
            var chef = GameScene.Chef;
            // Real pooled visuals this time, since the visual's return to the pool is what is
            // tested.
            chef.CarryFood(new Dish(Content.TomatoSoup), ItemsVisualsPool.Instance.Get());
            chef.CarryFood(new Dish(Content.TomatoSoup), ItemsVisualsPool.Instance.Get());
            Assert.True(Host.RunUntil(() => chef.HasLandedFood && chef.CarriedInventory.Count == 2, 60));
            Give(Content.Pepper, 2);
            Play.WalkToStation(GameScene.SeasonerStation);
            Play.Interact(0.5f);
            var waiting = GameScene.Seasoner.transform.Find("Dishes To Season").GetComponent<ItemTower>();
            Assert.True(Host.RunUntil(() => waiting.Count == 1, 60));
            // Captured while still in the waiting tower; once the tower empties it is on its way
            // to the seasoning spot.
            Item next = waiting[0];
            Assert.True(Host.RunUntil(() => waiting.Count == 0, 60 * 5));

            GameScene.Kitchen.SetActive(false);
            Host.RunSeconds(0.5f);
            Assert.False(next.IsActive);
            Assert.Equal(Vector3.zero, next.transform.localPosition);
        }
    }
}
