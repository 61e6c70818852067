/*
 * Maps a projectile, or its type, to the weapon damage source used when tracking applied damage.
 */
namespace JalteRio.ChefKnight
{
    public static class ProjectileExtensions
    {
        public static WeaponDamageSource GetDamageSource(this Projectile projectile)
        {
            return projectile.ProjectileType.ToDamageSource();
        }

        /// <summary>
        /// Every listed type maps to the source of the same name, and any other type falls back to
        /// ThrowingKnife.
        /// </summary>
        public static WeaponDamageSource ToDamageSource(this ProjectileType projectileType)
        {
            WeaponDamageSource weaponDamageSource;
            switch (projectileType)
            {
                case ProjectileType.ThrowingKnife:
                    weaponDamageSource = WeaponDamageSource.ThrowingKnife;
                    break;
                case ProjectileType.RollingPin:
                    weaponDamageSource = WeaponDamageSource.RollingPin;
                    break;
                case ProjectileType.QuarterSpatula:
                    weaponDamageSource = WeaponDamageSource.QuarterSpatula;
                    break;
                case ProjectileType.Hammer:
                    weaponDamageSource = WeaponDamageSource.Hammer;
                    break;
                default:
                    weaponDamageSource = WeaponDamageSource.ThrowingKnife;
                    break;
            }
            return weaponDamageSource;
        }
    }
}
