/*
 * Checks run buffs and temporary damage effects during a run: a chest's buff raises the stats and
 * shows on the HUD until the round ends, grants outside a round are ignored, each basic enemy kill
 * grants the per-kill damage buff, and the adrenaline boost multiplies thrown-knife damage for its
 * duration. BreakChests clears the scene's buff chests so each test starts from a known damage
 * value.
 */
using System.Linq;
using ChefKnight.Example;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.Progression;
using JalteRio.ChefKnight.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace ChefKnight.Tests
{
    public class StatsTests
    {
        static Stats Stats => PlayerStatsManager.Instance.Stats;
        /// <summary>
        /// The text of each HUD buff entry, in hierarchy order.
        /// </summary>
        static string[] HudBuffs => GameScene.RunBuffHud.GetComponentsInChildren<RunBuffHudEntryView>().Select(e => e.GetComponentInChildren<TMP_Text>().text).ToArray();

        static void BreakChests()
        {
            // Only chests whose damageable is still enabled, so broken ones are skipped; the two
            // frames let their deaths grant buffs.
            foreach (var chest in Object.FindObjectsByType<RunBuffSourceOnDeath>(FindObjectsSortMode.InstanceID).Select(c => c.GetComponent<DamageableMono>()).Where(c => c.enabled))
                chest.TakeDamage(chest.MaxHealth);
            Host.RunFrames(2);
        }

        [Fact]
        public void AChestsRunBuffIsInTheStatsAndTheHudDuringTheRoundAndGoneAtItsEnd()
        {
            var run = World.StartFirstRun();
            int baseDamage = Content.BaseStats.Stats.weapon.baseDamage;
            // The starting chests are broken first so their buffs are already in the baseline
            // damage.
            BreakChests();
            int damage = Stats.weapon.baseDamage;
            Object.Instantiate(Content.GemChest, new Vector3(5f, 5f, 0f), Quaternion.identity);
            BreakChests();
            Assert.Equal(damage + 1, Stats.weapon.baseDamage);
            // A single entry showing the total over the base: if the base is 3 and earlier chests
            // raised it to 4, the gem chest makes 5 and the entry shows 2.
            Assert.Equal(new[] { $"{damage + 1 - baseDamage}" }, HudBuffs);

            // A reload during the round (a purchase, a stats refresh) keeps the buff.
            PlayerStatsManager.Instance.ReloadStats();
            Assert.Equal(damage + 1, Stats.weapon.baseDamage);

            run.EndRunExternal();
            Host.RunFrames(2);
            Assert.Equal(baseDamage, Stats.weapon.baseDamage);
            Assert.Empty(HudBuffs);

            // Outside a round no buff is granted.
            RunBuffManager.Instance.Grant(new RunBuffReward { definition = Content.DamageBuff, amountInt = 1 });
            Assert.Equal(baseDamage, Stats.weapon.baseDamage);
            Assert.Empty(RunBuffManager.Instance.ActiveBuffs);
        }

        [Fact]
        public void EachEnemyKilledGrantsTheDamageBuffTheStatsAskFor()
        {
            World.StartFirstRun();
            BreakChests();
            // Asks for one damage buff per basic enemy kill.
            PlayerStatsManager.Instance.ApplyRuntimeDelta(Content.Stat("buffs.baseDamageOnBasicEnemyKilled"), 1);
            int kills = 0, granted = 0;
            void Killed(IKillable killable) => kills += killable is BasicEnemy ? 1 : 0;
            void Granted(RunBuffManager.BuffGrantedEvent e) => granted += (int)e.grantedAmount;
            IKillable.OnDeathStatic += Killed;
            RunBuffManager.OnBuffGranted += Granted;
            var enemy = Object.FindObjectsByType<BasicEnemy>(FindObjectsSortMode.InstanceID).First(e => e.isActiveAndEnabled);
            enemy.TakeDamage(enemy.CurrentHP, null);
            Host.RunUntil(() => kills > 0, 600);
            // Unsubscribed before asserting, so a failed wait doesn't leave handlers attached to
            // static events.
            IKillable.OnDeathStatic -= Killed;
            RunBuffManager.OnBuffGranted -= Granted;
            Assert.True(kills > 0);
            Assert.Equal(kills, granted);
        }

        [Fact]
        public void TheAdrenalineBoostRaisesTheDamageAndEndsAfterItsDuration()
        {
            World.StartFirstRun();
            var adrenaline = PlayerManager.Instance.AdrenalineBoostManager;
            BreakChests();
            // Waits until no boost is active, so the baseline damage is unboosted.
            Assert.True(Host.RunUntil(() => !adrenaline.IsActive, 600));
            int damage = Stats.weapon.GetEffectiveDamage(ProjectileType.ThrowingKnife);

            adrenaline.Activate(1f);
            Assert.True(adrenaline.IsActive);
            // CeilToInt rounds up: damage 3 with a multiplier of 1.5 gives 4.5, which becomes 5.
            Assert.Equal(Mathf.CeilToInt(damage * Stats.adrenaline.adrenalineBoostDamageMultiplier), Stats.weapon.GetEffectiveDamage(ProjectileType.ThrowingKnife));
            Host.RunSeconds(0.5f);
            Assert.True(adrenaline.IsActive);
            // With a 1 s duration the boost is on at 0.5 s and off at 1.1 s.
            Host.RunSeconds(0.6f);
            Assert.False(adrenaline.IsActive);
            Assert.Equal(damage, Stats.weapon.GetEffectiveDamage(ProjectileType.ThrowingKnife));
        }
    }
}
