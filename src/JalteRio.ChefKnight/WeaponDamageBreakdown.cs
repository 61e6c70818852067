/*
 * Adds up damage per weapon in five float totals. AddDamage routes each amount to one total, and
 * Clear zeroes all five.
 */
namespace JalteRio.ChefKnight
{
	public struct WeaponDamageBreakdown
	{
		public float throwingKnifeDamage;
		public float rollingPinDamage;
		public float quarterSpatulaDamage;
		public float hammerDamage;
		public float lightningDamage;

		public void AddDamage(WeaponDamageSource source, float amount)
		{
			// Zero and negative amounts are ignored, and sources with no case here are dropped.
			if (amount <= 0)
				return;

			switch (source)
			{
				case WeaponDamageSource.ThrowingKnife:
					throwingKnifeDamage += amount;
					break;
				case WeaponDamageSource.RollingPin:
					rollingPinDamage += amount;
					break;
				case WeaponDamageSource.QuarterSpatula:
					quarterSpatulaDamage += amount;
					break;
				case WeaponDamageSource.Hammer:
					hammerDamage += amount;
					break;
				case WeaponDamageSource.Lightning:
					lightningDamage += amount;
					break;
			}
		}

		public void Clear()
		{
			throwingKnifeDamage = 0;
			rollingPinDamage = 0;
			quarterSpatulaDamage = 0;
			hammerDamage = 0;
			lightningDamage = 0;
		}
	}
}
