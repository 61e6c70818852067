/*
 * Checks that the player's inventory survives a quit and a later start, that a spend is refused
 * when the balance falls short and taken in full when it covers the cost, and that the kitchen's
 * wallet viewer mirrors the inventory. Each test starts on a fresh world from the shared helpers
 * and reads the inventory through its singleton.
 */
using System.Collections.Generic;
using ChefKnight.Example;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.UI;
using Xunit;

namespace ChefKnight.Tests
{
    public class WalletTests
    {
        [Fact]
        public void TheWalletIsSavedAndTheKitchenShowsItOnALaterStart()
        {
            World.StartFirstRun();
            // The tomato count is read before adding, so the later check counts only the three
            // added here, whatever the run already held.
            ulong tomatoes = PlayerInventory.Instance[Content.Tomato];
            PlayerInventory.TryAddAndReveal(Content.Tomato, 3);
            PlayerInventory.TryAddAndReveal(Content.Gold, 7);
            // The description is taken before quitting; after the restart both the inventory and
            // the kitchen viewer must produce this same text.
            string wallet = Play.Describe(PlayerInventory.Instance);
            Program.Quit();

            World.Restart();
            Program.ContinueToKitchen();

            Assert.Equal(tomatoes + 3, PlayerInventory.Instance[Content.Tomato]);
            Assert.Equal(7UL, PlayerInventory.Instance[Content.Gold]);
            Assert.Equal(wallet, Play.Describe(PlayerInventory.Instance));
            Assert.Equal(wallet, Play.Shows(GameScene.KitchenWallet.GetComponent<ResourceBankViewer>()));
        }

        [Fact]
        public void SpendingIsRefusedWhenTheWalletCannotAffordItAndTakenWhenItCan()
        {
            World.OpenKitchen();
            var bank = GameScene.KitchenWallet.GetComponent<ResourceBankViewer>();
            var changes = new List<ulong>();
            // Only Gold changes are recorded, so the expected list is exactly 5 then 0; the
            // refused take adds no entry.
            PlayerInventory.Instance.InventoryChanged += (item, stacks) => { if (item == Content.Gold) changes.Add(stacks); };
            PlayerInventory.TryAddAndReveal(Content.Gold, 5);

            Assert.False(PlayerInventory.Instance.CanAfford(Content.Gold, 6));
            Assert.False(PlayerInventory.Instance.TryTake(Content.Gold, 6, out var refused));
            // A refused take reports zero stacks and leaves the balance at 5.
            Assert.Equal(0UL, refused.stacks);
            Assert.Equal(5UL, PlayerInventory.Instance[Content.Gold]);
            Assert.Contains("5 Gold", Play.Shows(bank));

            Assert.True(PlayerInventory.Instance.CanAfford(new StackedObject<Resource>(Content.Gold, 5)));
            Assert.True(PlayerInventory.Instance.TryTake(Content.Gold, 5, out var taken));
            Assert.Equal(5UL, taken.stacks);
            Assert.Equal(new ulong[] { 5, 0 }, changes);
            // Once all five are taken, no Gold entry is left in the inventory, and a further take
            // of 1 fails.
            Assert.DoesNotContain(PlayerInventory.Instance, s => s.obj == Content.Gold);
            Assert.DoesNotContain("Gold", Play.Shows(bank));
            Assert.False(PlayerInventory.Instance.TryTake(Content.Gold, 1, out _));
        }

        [Fact]
        public void AWalletViewGivenNoBankShowsNothing()
        {
            World.OpenKitchen();
            var bank = GameScene.KitchenWallet.GetComponent<ResourceBankViewer>();
            PlayerInventory.TryAddAndReveal(Content.Gold, 5);
            Assert.Contains("5 Gold", Play.Shows(bank));
            // With its view reset to the default, the viewer shows the text "nothing".
            bank.View = default;
            Assert.Equal("nothing", Play.Shows(bank));
        }
    }
}
