/*
 * xUnit tests that step the game frame by frame through Host and check how loot comes into being
 * and is credited: an enemy's death, the room's gem chest, a spice bag, the recipe scroll, the
 * DropLoot helpers, and the arc a thrown object follows. Floor reads the live pickups, Sum totals
 * them per resource, and PickUp moves the player beside each drop and lets frames run so the drop
 * is grabbed and credited. Most tests compare the wallet and the round counters before and after a
 * pickup rather than absolute values, since other drops may land meanwhile.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ChefKnight.Example;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.Progression;
using JalteRio.ChefKnight.UI;
using JalteRio.ChefKnight.Visuals;
using UnityEngine;
using Xunit;

namespace ChefKnight.Tests
{
    public class LootTests
    {
        /// <summary>
        /// Keeps only ResourceDrops that Unity still considers alive (the bare d test is false for
        /// destroyed objects), that are active and not yet grabbed, so a drop already flying to the
        /// pot is not counted again.
        /// </summary>
        static ResourceDrop[] Floor() => PickupsManager.Instance.Values.OfType<ResourceDrop>().Where(d => d && d.IsActive && !d.Grabbed).ToArray();

        /// <summary>
        /// Adds the amounts of one resource as long and casts back; drops of 1 and 2 tomatoes plus
        /// 1 cheese give 3 for Tomato.
        /// </summary>
        static ulong Sum(IEnumerable<ResourceDrop> drops, Resource resource) => (ulong)drops.Where(d => d.Resource == resource).Sum(d => (long)d.Amount);

        // The player steps next to each drop: its pickup range grabs it and it flies to the pot.
        static void PickUp(IEnumerable<ResourceDrop> drops)
        {
            // The snapshot stops a lazy query such as Floor() from being evaluated again while
            // pickups change the pool.
            foreach (var drop in drops.ToArray())
            {
                // A drop may already have been taken while the player stood beside a neighbouring
                // one, so it is skipped.
                if (!drop.IsActive || drop.Grabbed) continue;
                // One unit to the right puts the player beside the drop instead of on top of it.
                PlayerManager.Instance.Rigidbody.position = (Vector2)drop.transform.position + Vector2.right;
                Host.RunFrames(3);
            }
            // Gives the grabbed drops time to finish their flight and credit their amounts.
            Host.RunSeconds(1.5f);
        }

        [Fact]
        public void AnEnemysDeathDropsWhatItsProfileSaysAndThePickupsCreditTheWalletAndTheRound()
        {
            var run = World.StartFirstRun();
            var enemy = EnemyManager.Instance.SpawnEnemy(new Vector2(12f, -5f), Content.Slime, 3f);
            var at = Vector2.zero;
            // The death position is recorded because drops are later matched by their distance
            // from where the slime died, not from where it spawned.
            enemy.OnDeath += _ => at = enemy.transform.position;
            // One frame lets the freshly spawned enemy set itself up before it is hit.
            Host.RunFrames(1);
            enemy.TakeDamage(3f, null);
            Host.RunSeconds(1f);

            // The 2.5 unit radius keeps drops from other kills out of the totals.
            var drops = Floor().Where(d => Vector2.Distance(d.transform.position, at) < 2.5f).ToArray();
            Assert.All(drops, d => Assert.Contains(d.Resource, new[] { Content.Tomato, Content.Cheese }));
            ulong tomatoes = Sum(drops, Content.Tomato);
            // The slime's profile yields one or two tomatoes and at most one cheese.
            Assert.InRange(tomatoes, 1UL, 2UL);
            Assert.InRange(Sum(drops, Content.Cheese), 0UL, 1UL);

            var pickedUp = new List<IPickupAble>();
            PlayerPickupManager.OnPickUpStatic += pickedUp.Add;
            // Baselines taken before the pickup, so the gains can be measured as differences.
            ulong wallet = PlayerInventory.Instance[Content.Tomato], round = run.ResourcesCollectedInRound[Content.Tomato];
            PickUp(drops);
            PlayerPickupManager.OnPickUpStatic -= pickedUp.Add;

            // Each drop reached the pot, and was credited to the wallet and to the round alike (with whatever else the knife's kills dropped meanwhile).
            Assert.All(drops, d => Assert.Contains(d, pickedUp));
            ulong gained = PlayerInventory.Instance[Content.Tomato] - wallet;
            // Only a lower bound, because kills made meanwhile may add tomatoes of their own.
            Assert.InRange(gained, tomatoes, ulong.MaxValue);
            // Whatever the wallet gained, the round counter must gain exactly the same.
            Assert.Equal(round + gained, run.ResourcesCollectedInRound[Content.Tomato]);
        }

        [Fact]
        public void TheRoomsGemChestBrokenDropsItsGemsAndTheyAreCredited()
        {
            var run = World.StartFirstRun();
            // Exactly one DropLootKillable exists in the room, and its DamageableMono is what gets
            // hit.
            var chest = Assert.Single(Object.FindObjectsByType<DropLootKillable>(FindObjectsSortMode.None)).GetComponent<DamageableMono>();
            Assert.Equal("Gem Chests", chest.transform.parent.name);
            // Dealing MaxHealth breaks it in one hit; the guard avoids hitting a chest that is
            // already broken, which is marked by a disabled component.
            if (chest.enabled) chest.TakeDamage(chest.MaxHealth);
            Host.RunSeconds(0.5f);
            Assert.False(chest.enabled);

            var gems = Floor().Where(d => d.Resource == Content.Gem).ToArray();
            // The wallet is added in because some gems may have been collected already; 4 on the
            // floor and 0 in the wallet give 4.
            ulong total = Sum(gems, Content.Gem) + PlayerInventory.Instance[Content.Gem];
            Assert.InRange(total, 3UL, 6UL);
            // With a total of 6, for instance, every drop on the floor must hold 2.
            Assert.All(gems, d => Assert.Equal(total <= 5 ? 1UL : 2UL, d.Amount)); // up to five gems show one by one, more two by two
            PickUp(gems);

            Assert.Equal(total, PlayerInventory.Instance[Content.Gem]);
            // The round counter matches the wallet, since the fresh run started with no gems.
            Assert.Equal(PlayerInventory.Instance[Content.Gem], run.ResourcesCollectedInRound[Content.Gem]);
        }

        [Fact]
        public void ASpiceBagWalkedOntoDropsTheBiomesSpiceAndRaisesTheGoldenSlimeDamageBoost()
        {
            var run = World.StartFirstRun();
            // The first biome's spice is pepper.
            Assert.Equal(Content.Pepper, run.SelectedBiomeAtRunStart.spiceDrop);
            // Waits up to 600 frames, ten seconds at 60 per second.
            Assert.True(Host.RunUntil(() => ResourceBagSpawner.Instance.ActiveCount > 0, 60 * 10)); // one at the room's start, more in waves
            var bag = ResourceBagSpawner.Instance.Values.First(b => b.IsActive);
            Vector2 at = bag.transform.position;
            ulong wallet = PlayerInventory.Instance[Content.Pepper];
            int boost = GoldenSlimeBoostsManager.Instance.damageBoost;
            // Walks toward the bag until it goes inactive; the assert requires that to happen.
            Assert.True(Play.Walk(PlayerManager.Instance.transform, () => at, 0.3f, () => !bag.IsActive, 5f));
            Host.RunSeconds(0.5f);

            // A single bag raises the damage boost by exactly one.
            Assert.Equal(boost + 1, GoldenSlimeBoostsManager.Instance.damageBoost);
            var pepper = Floor().Where(d => d.Resource == Content.Pepper && Vector2.Distance(d.transform.position, at) < 2.5f);
            // Pepper already collected counts too: floor pepper near the bag plus the wallet's
            // gain must be 2 or 3.
            Assert.InRange(Sum(pepper, Content.Pepper) + PlayerInventory.Instance[Content.Pepper] - wallet, 2UL, 3UL);
        }

        [Fact]
        public void TheRecipeScrollPickedUpUnlocksTheNextRecipeAndStaysWhenNoneIsLeft()
        {
            World.StartFirstRun();
            // A ref to the save data field, so reads see the scroll's updates and the later
            // assignment writes into the save data itself.
            ref var data = ref JalteRio.ChefKnight.IO.SaveDataHandler.Instance.data;
            Assert.Equal(0, data.latestUnlockedRecipeIndex);
            // Spawned on the player, so it is picked up within a few frames.
            var scroll = Object.Instantiate(Content.RecipeScroll, PlayerManager.Instance.transform.position, Quaternion.identity);
            Host.RunFrames(5);
            // A destroyed scroll compares false.
            Assert.False(scroll);
            Assert.Equal(1, data.latestUnlockedRecipeIndex);
            Assert.Equal("New recipe!", RecipeUnlockTextSpawner.Instance.GetComponentInChildren<RecipeUnlockFloatingText>().GetComponent<TMPro.TMP_Text>().text);

            // Setting the index to the last recipe leaves nothing to unlock.
            int last = data.latestUnlockedRecipeIndex = KitchenManager.Instance.Recipes.Length - 1;
            scroll = Object.Instantiate(Content.RecipeScroll, PlayerManager.Instance.transform.position, Quaternion.identity);
            Host.RunFrames(5);
            // With nothing to unlock, the scroll stays in the scene.
            Assert.True(scroll);
            Assert.Equal(last, data.latestUnlockedRecipeIndex);
        }

        [Fact]
        public void DropCountsRollTheChanceAndResolvedAmountsSplitOverTheVisualPickups()
        {
            World.StartFirstRun();
            var none = CancellationToken.None;
            // A chance of 0 never drops; a chance of 2 gives two rolls of 3 to 3, so 6.
            Assert.False(DropLoot.TryResolveDropCount(none, Content.Profile(Content.Tomato, 3, 3, 0f), out _));
            Assert.True(DropLoot.TryResolveDropCount(none, Content.Profile(Content.Tomato, 3, 3, 2f), out var twoRolls));
            Assert.Equal(6UL, twoRolls);
            // A profile with no resource resolves nothing.
            Assert.False(DropLoot.TryResolveDropCount(none, Content.Profile(null, 3, 3), out _));
            // An already cancelled token makes resolution fail.
            Assert.False(DropLoot.TryResolveDropCount(new CancellationToken(true), Content.Profile(Content.Tomato, 3, 3), out _));

            // Snapshot taken first, so the new drops can be found with Except.
            var before = Floor();
            // Ten gems over three pickups split as 3, 3 and 4: the remainder goes to one of them.
            Assert.True(DropLoot.TrySpawnResolvedResource(Content.Gem, 10, Content.DropLaunch, new Vector2(-12f, -5f), 3, launchArc: 360f));
            // A zero amount spawns nothing and returns false.
            Assert.False(DropLoot.TrySpawnResolvedResource(Content.Gem, 0, Content.DropLaunch, Vector2.zero, 3));
            var split = Floor().Except(before).ToArray();
            Assert.Equal(new ulong[] { 3, 3, 4 }, split.Select(d => d.Amount).OrderBy(a => a));

            // Fake drops are visual only and cannot be picked up, since their colliders are off.
            DropLoot.TrySpawnResolvedResource(Content.Gem, 2, Content.DropLaunch, new Vector2(-12f, 5f), 2, isFake: true);
            var fakes = Floor().Except(before).Except(split).ToArray();
            Assert.Equal(2, fakes.Length);
            Assert.All(fakes, d => Assert.False(d.Collider.enabled));
            Assert.True(Host.RunUntil(() => fakes.All(d => !d.IsActive), 60)); // shown only: back to the pool once landed
        }

        // An arc with its default eases rises fast and slows into its top, then falls slowly at first and faster: at a quarter and at three quarters it is high.
        [Fact]
        public void AnArcWithItsDefaultEasesSlowsIntoItsTopAndSpeedsUpAfterIt()
        {
            // Only a boot here: MoveArc needs no run.
            World.Boot();
            var thrown = new GameObject("Thrown").transform;
            // An arc from the origin to (4, 0) lasting one second.
            thrown.MoveArc(Vector2.zero, new Vector2(4f, 0f), 1f);
            Host.RunSeconds(0.25f);
            Assert.InRange(thrown.position.y, 1.2f, 1.8f);
            // After 0.5 more seconds the object is at three quarters of the arc and again between
            // 1.2 and 1.8 high.
            Host.RunSeconds(0.5f);
            Assert.InRange(thrown.position.y, 1.2f, 1.8f);
        }
    }
}
