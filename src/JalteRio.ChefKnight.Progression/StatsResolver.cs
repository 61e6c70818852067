/*
 * Derives combat numbers from weapon stats: effective damage per projectile type, critical rolls
 * for thrown knives, knockback and speed per type, and unlock checks for weapons, wave spawning
 * and the gem chest. Damage also reads two global singletons, the GoldenSlimeBoostsManager damage
 * bonus and the player's adrenaline state, so results depend on scene state as well as on the
 * passed stats.
 */
using System.Runtime.CompilerServices;
using JalteRio.Utils.Extensions;
using UnityEngine;

namespace JalteRio.ChefKnight.Progression
{
	public static partial class StatsExtensions
	{
		/// <summary>
		/// Result of a damage calculation: the final integer damage and whether a critical
		/// multiplier was applied to it.
		/// </summary>
		public readonly struct DamageRoll
		{
			public readonly int damage;
			public readonly bool isCritical;

			public DamageRoll(int damage, bool isCritical)
			{
				this.damage = damage;
				this.isCritical = isCritical;
			}
		}

		public static int GetEffectiveDamage(in this Stats.Weapon weaponStats, ProjectileType projectileType)
		{
			// The flat bonus is added before multiplying, and rounding up happens once at the end.
			// Base 10, bonus 2, multiplier 1.5 and adrenaline 1.25 give 12 × 1.875 = 22.5, so 23.
			// A projectile type without a multiplier yields 0.
			int normalDamage = weaponStats.baseDamage + GoldenSlimeBoostsManager.Instance.damageBoost;
			float typeMultiplier = weaponStats.GetDamageMultiplier(projectileType);
			float adrenalineMultiplier = GetAdrenalineDamageMultiplier();
			return Mathf.CeilToInt(normalDamage * typeMultiplier * adrenalineMultiplier);
		}

		// Damage multiplier while the player's adrenaline boost is active.
		public static float GetAdrenalineDamageMultiplier()
		{
			PlayerManager player = PlayerManager.TryGetInstance();
			// Returns 1 if the player, its adrenaline manager or the stats manager is missing, or
			// if the boost is inactive. Max(1, …) keeps a configured value below 1 from lowering
			// damage.
			if (!player || !player.AdrenalineBoostManager || !player.AdrenalineBoostManager.IsActive || !PlayerStatsManager.Instance)
				return 1f;

			return Mathf.Max(1f, PlayerStatsManager.Instance.Stats.adrenaline.adrenalineBoostDamageMultiplier);
		}

		public static DamageRoll RollDamage(in this Stats.Weapon weaponStats, ProjectileType projectileType)
		{
			int normalDamage = weaponStats.GetEffectiveDamage(projectileType);
			// Only thrown knives can crit. Every other type returns its effective damage with no
			// crit.
			if (projectileType != ProjectileType.ThrowingKnife)
				return new DamageRoll(normalDamage, false);

			float meleeCritChance = Mathf.Clamp01(weaponStats.meleeCritChance);
			// The chance is clamped to 0..1, and a zero chance returns before any roll.
			if (meleeCritChance <= 0f || !meleeCritChance.TryRoll())
				return new DamageRoll(normalDamage, false);

			// The crit multiplier scales the already rounded damage and rounds up again: 23 × 1.5
			// = 34.5 gives 35.
			int critDamage = Mathf.CeilToInt(normalDamage * weaponStats.meleeCritDamageMultiplier);
			return new DamageRoll(critDamage, true);
		}

		/// <summary>
		/// Gives the same result as a successful RollDamage roll, but without rolling: knives
		/// always crit, and other types never do.
		/// </summary>
		public static DamageRoll RollCriticalDamage(in this Stats.Weapon weaponStats, ProjectileType projectileType)
		{
			int normalDamage = weaponStats.GetEffectiveDamage(projectileType);
			if (projectileType != ProjectileType.ThrowingKnife)
				return new DamageRoll(normalDamage, false);

			int critDamage = Mathf.CeilToInt(normalDamage * weaponStats.meleeCritDamageMultiplier);
			return new DamageRoll(critDamage, true);
		}

		public static float GetDamageMultiplier(in this Stats.Weapon weaponStats, ProjectileType projectileType)
		{
			// QuarterSpatula reads the staff fields. Any type not listed gets 0, which
			// GetEffectiveDamage turns into 0 damage.
			return projectileType switch
			{
				ProjectileType.ThrowingKnife => weaponStats.meleeDamageMultiplier,
				ProjectileType.QuarterSpatula => weaponStats.staffDamageMultiplier,
				ProjectileType.RollingPin => weaponStats.rollingPinDamageMultiplier,
				ProjectileType.Hammer => weaponStats.hammerDamageMultiplier,
				_ => 0f
			};
		}

		public static float GetKnockback(in this Stats.Weapon weaponStats, ProjectileType projectileType)
		{
			return projectileType switch
			{
				ProjectileType.ThrowingKnife => weaponStats.meleeAttackKnockback,
				ProjectileType.QuarterSpatula => weaponStats.staffKnockback,
				ProjectileType.RollingPin => weaponStats.rollingPinKnockback,
				ProjectileType.Hammer => weaponStats.hammerKnockback,
				_ => 0f
			};
		}

		public static float GetSpeed(in this Stats.Weapon weaponStats, ProjectileType projectileType)
		{
			// Only knives and rolling pins have a speed here. For knives it is meleeAttackSpeed,
			// which the Weapon tooltip describes as damage ticks per second.
			return projectileType switch
			{
				ProjectileType.ThrowingKnife => weaponStats.meleeAttackSpeed,
				ProjectileType.RollingPin => weaponStats.rollingPinProjectileSpeed,
				_ => 0f
			};
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsRollingPinUnlocked(in this Stats.Weapon weaponStats)
		{
			// As with the flags on Stats, any positive value means unlocked.
			return weaponStats.rollingPinUnlocked > 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsStaffUnlocked(in this Stats.Weapon weaponStats)
		{
			return weaponStats.staffUnlocked > 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsHammerUnlocked(in this Stats.Weapon weaponStats)
		{
			return weaponStats.hammerUnlocked > 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsLightningUnlocked(in this Stats.Weapon weaponStats)
		{
			return weaponStats.lightningUnlocked > 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsEnemyWaveSpawningUnlocked(in this Stats.Level levelStats)
		{
			return levelStats.enemyWaveSpawningUnlocked > 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsGemChestUnlocked(in this Stats.Player playerStats)
		{
			return playerStats.gemChestUnlocked > 0;
		}

	}
}
