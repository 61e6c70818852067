/*
 * Drives each of the player's weapons in the first run's room 1, cleared so that only the enemies
 * the test spawns are present. QuietRoom does the clearing, Enemy spawns a slime with a chosen HP,
 * and RunHeld advances frames while pinning those enemies to their spawn points, so a weapon's
 * reach stays fixed. Weapon and Damage read the live weapon stats and this run's damage totals at
 * each access. Unlock raises a stat at runtime, as a run upgrade would.
 */
using System.Collections.Generic;
using ChefKnight.Example;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.Environment;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace ChefKnight.Tests
{
    public class WeaponTests
    {
        // The first run's room 1 with its own enemies gone, no more coming and no hazards, the aim turned to the right: the test places its enemies.
        internal static PlayerManager QuietRoom()
        {
            World.StartFirstRun();
            // The enemy spawner, the hazard spawner and the pressure plate (found even if
            // inactive) are removed before the room's enemies are released, so nothing brings new
            // ones in.
            Object.Destroy(Object.FindAnyObjectByType<EnemySpawner>());
            Object.Destroy(HazardSpawner.Instance.gameObject);
            Object.Destroy(Object.FindAnyObjectByType<PressurePlate>(FindObjectsInactive.Include).gameObject);
            EnemyManager.Instance.ReleaseAllEnemies();
            // Aiming at +5 on x turns the cone weapons toward the enemies that the tests place at
            // positive x.
            Play.AimAt(new Vector2(5f, 0f));
            Host.RunSeconds(0.5f);
            return PlayerManager.Instance;
        }

        static BasicEnemy Enemy(Vector2 at, float hp) => EnemyManager.Instance.SpawnEnemy(at, Content.Slime, hp);

        // Runs frames with the enemies held where they are (they would walk off), until done or the time is out.
        static void RunHeld(float seconds, System.Func<bool> done, params BasicEnemy[] enemies)
        {
            // Positions are captured once. Every frame restores them before done is checked. The
            // frame budget is seconds times 60, so 1.5 s gives 90 frames. The result of RunUntil
            // is dropped, so a done that never holds simply uses the full time.
            var at = System.Array.ConvertAll(enemies, e => e.transform.position);
            Host.RunUntil(() => { for (int i = 0; i < enemies.Length; i++) enemies[i].transform.position = at[i]; return done(); }, (int)(seconds * 60));
        }

        /// <summary>
        /// A ref to the live stats, so each read sees any buff applied since the last one.
        /// </summary>
        static ref readonly Stats.Weapon Weapon => ref PlayerStatsManager.Instance.Stats.weapon;

        static WeaponDamageBreakdown Damage => WeaponDamageTracker.Instance.CurrentRunBreakdown;

        static void Unlock(string stat, float value)
        {
            // The private field name is set on the stat type, and IsFloat picks the overload; an
            // int stat gets the value truncated, so 1f becomes 1.
            var type = new StatType().Set("_fieldName", stat);
            if (type.IsFloat) PlayerStatsManager.Instance.ApplyRuntimeDelta(type, value);
            else PlayerStatsManager.Instance.ApplyRuntimeDelta(type, (int)value);
        }

        [Fact]
        public void KnifeConeKillsTheEnemyInItsConeWithTheStatsDamageAndNotTheOneBehind()
        {
            QuietRoom();
            int damage = Weapon.GetEffectiveDamage(ProjectileType.ThrowingKnife);
            // The HP equals one knife's effective damage, so a single hit that is not critical
            // kills this enemy.
            var inCone = Enemy(new Vector2(3f, 0f), damage);
            var behind = Enemy(new Vector2(-3f, 0f), damage);
            var hits = new List<(DamageTakenEvent hit, float expected)>();
            // The stats at the hit (a run buff or the adrenaline may have come since).
            inCone.DamageTaken += e => hits.Add((e, e.isCritical ? Mathf.CeilToInt(Weapon.GetEffectiveDamage(ProjectileType.ThrowingKnife) * Weapon.meleeCritDamageMultiplier) : Weapon.GetEffectiveDamage(ProjectileType.ThrowingKnife)));
            float knifeBefore = Damage.throwingKnifeDamage;

            RunHeld(1.5f, () => false, inCone, behind);

            // Exactly one hit must land on the enemy in the cone.
            var (hit, expected) = Assert.Single(hits);
            Assert.Equal(expected, hit.amountDealt);
            Assert.Equal(0f, inCone.CurrentHP);
            Assert.Equal(behind.MaxHealth, behind.CurrentHP);
            Assert.True(Damage.throwingKnifeDamage - knifeBefore >= inCone.MaxHealth);
        }

        // An enemy with two colliders in the cone is one target: one knife for it at each attack.
        [Fact]
        public void AnEnemyWithTwoCollidersInTheConeTakesOneKnifeAnAttack()
        {
            var cone = QuietRoom().MeleeConeWeapon;
            var enemy = Enemy(new Vector2(3f, 0f), 1000f);
            // A second collider is registered for the same enemy. The test expects exactly one
            // knife per attack, not one per collider.
            ColliderDamageableLookup.Instance.TryRegisterCollider(enemy.gameObject.AddComponent<CircleCollider2D>(), enemy);
            int attacks = 0, knives = 0;
            cone.OnAttackStarted += () => attacks++;
            cone.OnSingleThrow += () => knives++;

            RunHeld(1.6f, () => false, enemy);
            Assert.True(attacks > 0);
            Assert.Equal(attacks, knives);
        }

        [Fact]
        public void RollingPinRefusesToFireDuringItsCooldownAndItsIconFills()
        {
            QuietRoom();
            var pin = RollingPinThrower.Instance;
            int fired = 0;
            pin.OnRollingPinFired += () => fired++;
            var enemy = Enemy(new Vector2(4f, 0f), 1000f);
            var fill = GameObject.Find("Rolling Pin Icon").transform.Find("Fill").GetComponent<Image>();

            Play.Press(Mouse.current.leftButton);
            // The first press fires at once, before any frame has run.
            Assert.Equal(1, fired);
            RunHeld(0.5f, () => false, enemy);
            // The icon's fill must match the cooldown percentage to two decimal places.
            Assert.Equal(pin.CooldownPercent, fill.fillAmount, 2);
            Play.Press(Mouse.current.leftButton);
            Assert.Equal(1, fired);
            Assert.True(Damage.rollingPinDamage > 0f);

            // About 0.5 s of the cooldown has already passed, so waiting the full cooldown is
            // enough to make the pin ready.
            Host.RunSeconds(Weapon.rollingPinCooldown);
            Assert.True(pin.IsReady);
            Play.Press(Mouse.current.leftButton);
            Assert.Equal(2, fired);
        }

        // A cooldown icon that shows nothing while its weapon is locked (as in the kitchen, where there is no weapon) comes back with the weapon in the next run.
        [Fact]
        public void ACooldownIconHiddenWhileLockedShowsAgainInTheNextRun()
        {
            World.OpenKitchen();
            var icon = System.Array.Find(Object.FindObjectsByType<WeaponCooldownIndicator>(FindObjectsInactive.Include, FindObjectsSortMode.None), i => i.name == "Rolling Pin Icon");
            // Setting the private flag to false makes this icon hide while its weapon is locked,
            // as it is in the kitchen.
            icon.Set("_displayLocked", false);
            Play.StartRunFromLevelSelect();
            Host.RunSeconds(1f);
            Assert.True(RollingPinThrower.Instance.IsUnlocked);
            Assert.True(icon.gameObject.activeInHierarchy);
        }

        [Fact]
        public void SpinningStaffHurtsWhatItSweepsForItsDurationThenCoolsDown()
        {
            QuietRoom();
            var staff = SpinningStaffCooldownManager.Instance;
            // The knife cone is disabled, so the staff is the only source of damage to the enemy
            // just above the player.
            PlayerManager.Instance.MeleeConeWeapon.enabled = false;
            var enemy = Enemy(new Vector2(0f, 1f), 1000f);

            Play.Press(Mouse.current.rightButton);
            RunHeld(0.5f, () => false, enemy);
            Assert.True(staff.IsStaffActive);
            Assert.True(Damage.quarterSpatulaDamage > 0f);
            // The enemy's lost HP equals the staff's whole damage total, so the staff hit nothing
            // else.
            Assert.Equal(enemy.MaxHealth - Damage.quarterSpatulaDamage, enemy.CurrentHP);

            Host.RunSeconds(Weapon.staffDuration);
            Assert.False(staff.IsStaffActive);
            Assert.True(staff.IsOnCooldown);
            // During the cooldown, a press must neither start the staff nor add to its total.
            float dealt = Damage.quarterSpatulaDamage;
            Play.Press(Mouse.current.rightButton);
            Host.RunSeconds(0.5f);
            Assert.False(staff.IsStaffActive);
            Assert.Equal(dealt, Damage.quarterSpatulaDamage);
        }

        [Fact]
        public void HammerAndChainLightningStrikeOnceTheStatsUnlockThem()
        {
            QuietRoom();
            var enemies = new[] { Enemy(new Vector2(3f, 0f), 1000f), Enemy(new Vector2(3f, 2f), 1000f) };
            // Two seconds before any unlock set the baseline: neither hammer nor lightning has
            // dealt damage.
            RunHeld(2f, () => false, enemies);
            Assert.Equal(0f, Damage.hammerDamage);
            Assert.Equal(0f, Damage.lightningDamage);

            Unlock("weapon.hammerUnlocked", 1);
            Unlock("weapon.lightningUnlocked", 1);
            // With the proc chance raised to 1, the loop waits up to 5 s (300 frames) until both
            // totals are positive.
            Unlock("weapon.lightningProcChance", 1f);
            RunHeld(5f, () => Damage.hammerDamage > 0f && Damage.lightningDamage > 0f, enemies);
            Assert.True(Damage.hammerDamage > 0f);
            Assert.True(Damage.lightningDamage > 0f);
        }

        [Fact]
        public void DamageNumbersShowTheDamageWhileTheSettingIsOn()
        {
            QuietRoom();
            var numbers = Object.FindAnyObjectByType<DamageNumberSpawner>().transform;
            // With the setting off, damage is still dealt but no number appears under the spawner.
            SettingsData.Instance[SettingsData.SettingBool.DamageNumbers] = false;
            var enemy = Enemy(new Vector2(3f, 0f), 1000f);
            float dealt = 0f;
            enemy.DamageTaken += e => dealt = e.amountDealt;
            RunHeld(1f, () => false, enemy);
            Assert.True(dealt > 0f);
            Assert.Empty(numbers.GetComponentsInChildren<DamageNumber>());

            SettingsData.Instance[SettingsData.SettingBool.DamageNumbers] = true;
            dealt = 0f;
            RunHeld(1f, () => dealt > 0f, enemy);
            var number = Assert.Single(numbers.GetComponentsInChildren<DamageNumber>());
            // The number's text is the dealt amount in default float formatting, so 12 shows as
            // "12".
            Assert.Equal($"{dealt}", number.GetComponent<TextMeshProUGUI>().text);
        }
    }
}
