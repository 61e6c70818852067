/*
 * Checks the shop station: carried dishes are handed over in one interaction, each sale credits
 * the dish's selling value to the gold wallet with a floating +value number and a customer holding
 * the item, and a destroyed shop stops selling the dishes still in its queue.
 */
using ChefKnight.Example;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.Visuals;
using UnityEngine;
using Xunit;
using static ChefKnight.Tests.KitchenTests;

namespace ChefKnight.Tests
{
    // J13, selling: the shop takes the carried dishes and sells them to the queue for their selling value.
    public class SellingTests
    {
        [Fact]
        public void ASoldDishCreditsItsSellingValueToTheWallet()
        {
            World.OpenKitchen();
            var chef = GameScene.Chef;
            var dish = new Dish(Content.TomatoSoup, 1);
            chef.CarryFood(dish, null);
            chef.CarryFood(new Dish(Content.TomatoSoup), null);
            Play.WalkToStation(GameScene.ShopStation);
            Play.Interact(0.5f);
            Assert.Empty(chef.CarriedInventory);

            // The first credit equals the seasoned dish's value, the one carried first, so dishes
            // sell in the order they were carried.
            Assert.True(Host.RunUntil(() => Wallet(Content.Gold) > 0, 60 * 5));
            Assert.Equal(dish.SellingValue(), Wallet(Content.Gold));
            Assert.Contains(Object.FindObjectsByType<ResourceNumber>(FindObjectsSortMode.None), n => n.GetComponent<TMPro.TextMeshProUGUI>().text == $"+{dish.SellingValue()}");
            Assert.Contains(Object.FindObjectsByType<Customer>(FindObjectsSortMode.None), c => c.GetComponentInChildren<Item>());

            Assert.True(Host.RunUntil(() => GameScene.Shop.foodQueue.Count == 0, 60 * 5));
            Assert.Equal(dish.SellingValue() + new Dish(Content.TomatoSoup).SellingValue(), Wallet(Content.Gold));
        }

        // The seller destroyed, as on a scene change, with a dish still queued: its sale loop ends with it.
        [Fact]
        public void ADestroyedSellerSellsNoMore()
        {
            World.OpenKitchen();
            GameScene.Chef.CarryFood(new Dish(Content.TomatoSoup), null);
            GameScene.Chef.CarryFood(new Dish(Content.TomatoSoup), null);
            Play.WalkToStation(GameScene.ShopStation);
            Play.Interact(0.5f);
            Assert.True(Host.RunUntil(() => Wallet(Content.Gold) > 0, 60 * 5));
            ulong gold = Wallet(Content.Gold);

            // Gold after the first sale is the baseline; destroying the shop with the second dish
            // still queued must leave it unchanged 3 s later.
            Object.Destroy(GameScene.Shop.gameObject);
            Host.RunSeconds(3f);
            Assert.Equal(gold, Wallet(Content.Gold));
        }
    }
}
