using System.Linq;
using ChefKnight.Example;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ChefKnight.Tests
{
    public class SkillTreeTests
    {
        static ulong Gold => PlayerInventory.Instance[Content.Gold];
        static byte[] Levels => SaveDataHandler.Instance.data.skillLevels;
        static Stats Stats => PlayerStatsManager.Instance.Stats;

        // The kitchen after the first run, with gold in the wallet.
        static void KitchenWithGold(ulong gold)
        {
            World.OpenKitchen();
            KitchenTests.Give(Content.Gold, gold);
        }

        [Fact]
        public void AtTheUpgradeTableAGamepadZoomsTheTreeAndBuyingASkillSpendsItsCostRaisesItsLevelAndTheStat()
        {
            // 15 gold pays for the first skill's cost of 10 and leaves 5, too little for anything
            // else.
            KitchenWithGold(15);
            int damage = Stats.weapon.baseDamage;
            Play.WalkToStation(GameScene.UpgradeTable);
            Play.Interact();
            Host.RunSeconds(0.5f);
            Assert.True(GameScene.UpgradeScreen.activeSelf);
            var views = GameScene.SkillTreeView.SkillViews.ToArray();
            Assert.True(views[0].IsBuyable && !views[0].IsFullyBought);
            // The child node is only previewed until its parent is bought.
            Assert.True(views[1].IsPreviewOnly);
            // The knife rack appears only once the first skill is bought.
            Assert.False(GameScene.KnifeRack.activeSelf);
            var tooltip = Object.FindAnyObjectByType<TooltipView>().GetComponentsInChildren<TMP_Text>(true);
            Assert.Equal("10", tooltip.First(t => t.name == "Cost").text);
            // The comparison shows the current damage and the damage after one more level.
            Assert.Equal($"{damage} -> {damage + 1}", tooltip.First(t => t.name == "Stat Comparison").text);

            // The gamepad's right stick zooms the tree while it is held, and no further once let go.
            var tree = GameScene.SkillTreeView.transform;
            // A virtual gamepad, so its stick can be set directly.
            var stick = InputSystem.AddDevice<Gamepad>().rightStick;
            float before = tree.localScale.x;
            stick.SetValue(Vector2.up);
            Host.RunSeconds(0.5f);
            stick.SetValue(Vector2.zero);
            // Two frames let the released stick be read before the scale is taken.
            Host.RunFrames(2);
            float zoom = tree.localScale.x;
            Assert.True(zoom > before);
            Host.RunSeconds(0.5f);
            // Half a second later the scale has not moved: the zoom does not carry on after
            // release.
            Assert.Equal(zoom, tree.localScale.x);

            Program.Click("Sharp Knives");
            // 15 - 10 = 5.
            Assert.Equal(5UL, Gold);
            Assert.Equal(1, Levels[0]);
            Assert.Equal(damage + 1, Stats.weapon.baseDamage);
            Assert.Equal(1UL, GameManager.Instance.GameplayStatistics.TotalSkillsBought);
            Assert.True(views[1].IsBuyable);
            Assert.True(GameScene.KnifeRack.activeSelf);

            // The purchase animations leave the tree, the bought node and the newly available nodes at their normal scale, and a new node's arrow filled.
            Host.RunSeconds(1f);
            // The earlier zoom is gone: the purchase animations return the tree to unit scale.
            Assert.Equal(Vector3.one, tree.localScale);
            Assert.All(views, v => Assert.Equal(Vector3.one, v.MotionTarget.localScale));
            var arrow = GameScene.SkillTreeView.ArrowViews[1];
            // The arrow to the newly buyable node is fully filled and fully opaque.
            Assert.Equal((1f, 1f), (arrow.FillAmount, arrow.color.a));

            // The open tree keeps the chef still after the purchase (made with no player in the kitchen).
            float x = GameScene.Chef.transform.position.x;
            // Holding A would walk the chef left if the tree let the input through.
            Play.Press(Key.A, 0.5f);
            Assert.Equal(x, GameScene.Chef.transform.position.x);

            // The next run, from the level select station, starts with the skill in the stats; the save keeps the level.
            Play.Interact();
            Play.StartRunFromLevelSelect();
            Assert.True(RunManager.Instance.RoundInProgress);
            Assert.Equal(damage + 1, Stats.weapon.baseDamage);
            Assert.Equal(1, SaveDataHandler.Instance.data.skillLevels[0]);

            // In that run an enemy's touch takes the last heart: the player's own death turns its collider off.
            var player = PlayerManager.Instance;
            var enemy = EnemyManager.Instance.SpawnEnemy(player.transform.position, Content.Slime, 1000f);
            // The enemy is put on the player every frame until the last heart is gone.
            Assert.True(Host.RunUntil(() => { enemy.transform.position = player.transform.position; return player.PlayerHealthManager.CurrentHealth == 0; }, 60 * 30));
            // Two frames let the death handling turn the collider off.
            Host.RunFrames(2);
            Assert.False(player.Collider.enabled);
        }

        [Fact]
        public void APurchaseIsRefusedWhenUnaffordableWithTheParentUnboughtOrAtTheMaximumLevel()
        {
            // 5 gold, below the first node's cost of 10.
            KitchenWithGold(5);
            var tree = Content.SkillTree;
            int health = Stats.player.health;
            int purchases = 0;
            void Count(PurchaseSkill.Event _) => purchases++;
            PurchaseSkill.OnSkillPurchased += Count;

            Assert.False(tree[0].TryPurchaseSkill(Levels));
            PlayerInventory.TryAddAndReveal(Content.Gold, 100);
            // Refused with gold enough: node 2's parent is not bought yet.
            Assert.False(tree[2].TryPurchaseSkill(Levels));
            Assert.Equal(105UL, Gold);
            // Refused attempts take no gold and raise no purchase event.
            Assert.Equal(0, purchases);

            Assert.True(tree[0].TryPurchaseSkill(Levels));
            Assert.True(tree[0].TryPurchaseSkill(Levels));
            // The third level is refused: node 0 stops at level 2.
            Assert.False(tree[0].TryPurchaseSkill(Levels));
            Assert.True(tree[2].TryPurchaseSkill(Levels));
            Assert.Equal(new byte[] { 2, 0, 1 }, Levels);
            // 10 and 20 for node 0's two levels, 25 for node 2: 105 - 55 = 50.
            Assert.Equal(105UL - 10 - 20 - 25, Gold);
            Assert.Equal(health + 1, Stats.player.health);
            PurchaseSkill.OnSkillPurchased -= Count;
            // Only the three purchases that went through raised the event.
            Assert.Equal(3, purchases);
        }
    }
}
