/*
 * Checks the kitchen: cooking a recipe in the pot with stirring and carrying, recipe unlocking,
 * the goblin assistant selling dishes, the input lock while a panel is open, where pickups land by
 * a moved pot, slot feedbacks, and a station turned off mid-interaction. Wallet and Give read and
 * add to the player's inventory, and other test classes use them too. Most tests open the kitchen,
 * hand over ingredients, walk the chef to a station and interact.
 */
using System.Linq;
using ChefKnight.Example;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ChefKnight.Tests
{
    // J11, cooking: recipes, the pot, the stirring, the carried dishes, the goblin assistant and the panels' input lock.
    public class KitchenTests
    {
        /// <summary>
        /// The inventory's indexer gives the amount held of a resource.
        /// </summary>
        internal static ulong Wallet(Resource resource) => PlayerInventory.Instance[resource];

        /// <summary>
        /// Whether the add succeeded is not checked.
        /// </summary>
        internal static void Give(Resource resource, ulong amount) => PlayerInventory.TryAddAndReveal(resource, amount);

        [Fact]
        public void TheRecipesIngredientsThrownInThePotCookIntoItsDishAfterTheCookingTime()
        {
            World.OpenKitchen();
            var pot = GameScene.Pot;
            int stirs = 0;
            float started = 0f, cooked = 0f;
            pot.GetComponent<StirringManager>().OnSideSwitched += () => stirs++;
            // Unscaled time is used, so the measured cooking time does not depend on the time
            // scale.
            pot.StartedCooking += () => started = Time.unscaledTime;
            pot.DishCooked += () => cooked = Time.unscaledTime;
            Give(Content.Tomato, 2);
            Play.WalkToStation(GameScene.PotStation);
            Play.Interact(1f);
            Host.RunSeconds(3f);
            Assert.Equal(2UL, pot.Input[Content.Tomato]);
            Assert.Equal(0UL, Wallet(Content.Tomato));
            // Two tomatoes alone do not start cooking; the pot starts only after the cheese
            // arrives.
            Assert.False(pot.IsCooking);
            Assert.Empty(pot.Output);

            // Stirring takes the left and right inputs in turn only (each held past the stir's cooldown).
            Play.Press(Mouse.current.rightButton, 0.3f);
            Play.Press(Mouse.current.rightButton, 0.3f);
            Play.Press(Mouse.current.leftButton, 0.3f);
            Assert.Equal(2, stirs);

            // The pot takes the rest once the chef comes back with it.
            Give(Content.Cheese, 1);
            Play.WalkToStation(GameScene.PotCounter);
            Play.WalkToStation(GameScene.PotStation);
            Play.Interact(0.5f);
            Assert.True(Host.RunUntil(() => pot.Output.Count > 0, 60 * 5));
            // The gap between the cooking events must lie between the recipe's cooking time and
            // 0.1 s more.
            Assert.InRange(cooked - started, Content.TomatoSoup.CookingTime, Content.TomatoSoup.CookingTime + 0.1f);
            Assert.Equal(new Dish(Content.TomatoSoup), pot.Output.Peek());
            Assert.True(pot.Input.Empty);

            // The counter hands the dish to the chef, who carries it until the stack is full.
            Play.WalkToStation(GameScene.PotCounter);
            Play.Interact();
            Assert.True(Host.RunUntil(() => GameScene.Chef.HasLandedFood, 60));
            Assert.Equal((ItemUnion)new Dish(Content.TomatoSoup), GameScene.Chef.CarriedInventory.Single());
            Assert.Empty(pot.Output);
            // The loop starts at 1 because one dish is already carried. For example, a max size of
            // 3 adds two more dishes.
            for (int i = 1; i < GameScene.Chef.MaxInventorySize; i++) GameScene.Chef.CarryFood(new Dish(Content.TomatoSoup), null);
            Assert.False(GameScene.Chef.CanHold);
        }

        [Fact]
        public void ALockedRecipeCannotBeChosenUntilItIsUnlocked()
        {
            World.OpenKitchen();
            var book = RecipeSelector.Instance;
            var pie = GameScene.RecipeButtons.Single(b => b.Recipe == Content.CheesePie);
            Play.WalkToStation(GameScene.RecipeBookStation);
            Play.Interact();
            Assert.True(book.IsOpen);
            // Clicking the locked pie does nothing: its button is not interactable and the pot
            // keeps tomato soup.
            pie.Button.onClick.Invoke();
            Host.RunFrames(5);
            Assert.False(pie.Button.interactable);
            Assert.Equal(Content.TomatoSoup, GameScene.Pot.CurrentRecipe);

            // The unlock saves index 1. A second unlock fails because no further recipe is left.
            Assert.True(KitchenManager.Instance.TryUnlockNextRecipe(out var unlocked));
            Assert.Equal(Content.CheesePie, unlocked);
            Assert.Equal(1, SaveDataHandler.Instance.data.latestUnlockedRecipeIndex);
            Assert.False(KitchenManager.Instance.TryUnlockNextRecipe(out _));
            Play.Interact();
            Assert.False(book.IsOpen);
            // Reopening the book refreshes the buttons, so the pie is now selectable.
            Play.Interact();
            Assert.True(pie.Button.interactable);
            pie.Button.onClick.Invoke();
            Host.RunFrames(5);
            Assert.Equal(Content.CheesePie, GameScene.Pot.CurrentRecipe);
            Play.Interact();
            Assert.False(book.IsOpen);
        }

        [Fact]
        public void TheGoblinAssistantThrowsCookedDishesOnOnceUnlocked()
        {
            World.OpenKitchen();
            var stats = Content.BaseStats.Stats;
            stats.cooking.potAutomationUnlocked = 1;
            // The stats are written back into the private _stats field and reloaded, so the
            // manager sees the automation unlock.
            Content.BaseStats.Set("_stats", stats);
            PlayerStatsManager.Instance.ReloadStats();
            Give(Content.Tomato, 2);
            Give(Content.Cheese, 1);
            Play.WalkToStation(GameScene.PotStation);
            Play.Interact(0.5f);

            // Without a pepper the seasoner refuses the dish, so it goes to the shop and is sold.
            Assert.True(Host.RunUntil(() => Wallet(Content.Gold) > 0, 60 * 10));
            // The gold must equal the selling value of exactly one tomato soup.
            Assert.Equal(new Dish(Content.TomatoSoup).SellingValue(), Wallet(Content.Gold));
            Assert.Empty(GameScene.Pot.Output);
            Assert.Empty(GameScene.Seasoner.Input);
        }

        [Fact]
        public void AnOpenKitchenPanelLocksTheInputUntilItCloses()
        {
            World.OpenKitchen();
            Give(Content.Tomato, 1);
            Play.WalkToStation(GameScene.PotStation);
            GameScene.KitchenUI.ToggleUpgradesPanel();
            Assert.True(GameScene.KitchenUI.IsUpgradeScreenActive);
            Assert.False(InputListener.Instance.enabled);
            // With the upgrades panel open, interacting must leave the tomato in the wallet.
            Play.Interact(0.5f);
            Assert.Equal(1UL, Wallet(Content.Tomato));

            GameScene.KitchenUI.ToggleUpgradesPanel();
            Assert.True(InputListener.Instance.enabled);
            Play.Interact(0.5f);
            Assert.Equal(0UL, Wallet(Content.Tomato));
            Assert.Equal(1UL, GameScene.Pot.Input[Content.Tomato]);
        }
        [Fact]
        public void APotStandingAsideStillCatchesThePickups()
        {
            World.StartFirstRun();
            var pot = PotPickupManager.Instance;
            pot.transform.position = new Vector3(6f, 5f, 0f);
            // The end point follows the moved pot: x is 6 + 0.1 and y is 5.
            Assert.Equal(new Vector2(6.1f, 5f), pot.GetEndPosition(new Vector2(7f, -2f)));
        }

        [Fact]
        public void AnIngredientSlotWithOnlyOneOfItsFeedbacksStillFollowsThePot()
        {
            World.OpenKitchen();
            var blocks = Object.FindObjectsByType<CookerInventoryViewer>(FindObjectsSortMode.None).Single(v => v.name == "Cooking Blocks");
            var slots = blocks.GetComponentsInChildren<CookerInventorySlotViewer>(true);
            var tomato = slots.Single(v => v.DisplaysItem(Content.Tomato));
            var cheese = slots.Single(v => v.DisplaysItem(Content.Cheese));
            // The tomato slot gets only an added feedback, and the cheese slot only a taken one.
            tomato.Set("_itemAddedFeedback", tomato.gameObject.AddComponent<MMF_Player>());
            cheese.Set("_itemTakenFeedback", cheese.gameObject.AddComponent<MMF_Player>());
            var landed = new System.Collections.Generic.List<Resource>();
            GameScene.Pot.IngredientAdded += landed.Add;
            Give(Content.Tomato, 2);
            Give(Content.Cheese, 1);
            Play.WalkToStation(GameScene.PotStation);
            Play.Interact(0.5f);
            Assert.True(Host.RunUntil(() => GameScene.Pot.Output.Count > 0, 60 * 5));
            Assert.Contains(Content.Tomato, landed);
            // The cheese slot must show "0/1" once cooking used the cheese.
            Assert.Equal("0/1", cheese.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text);
        }

        [Fact]
        public void AStationPutAwayWhileItsInteractionIsHeldLeavesTheChefAtFullSpeed()
        {
            World.OpenKitchen();
            Give(Content.Tomato, 2);
            Play.WalkToStation(GameScene.PotStation);
            var interact = Keyboard.current[Key.E];
            // E is held for 5 frames and the station is switched off while it is held. The key is
            // then released and the station switched back on.
            interact.SetValue(1f);
            Host.RunFrames(5);
            GameScene.PotStation.gameObject.SetActive(false);
            interact.SetValue(0f);
            Host.RunFrames(2);
            GameScene.PotStation.gameObject.SetActive(true);
            float x = GameScene.Chef.transform.position.x;
            Play.Press(Key.D, 0.5f);
            // Half a second of walking right must move the chef 1 to 3 units, so no slow from the
            // interrupted interaction is left over.
            Assert.InRange(GameScene.Chef.transform.position.x - x, 1f, 3f);
        }
    }
}
