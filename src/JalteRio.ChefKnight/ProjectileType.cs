/*
 * Names the four projectile kinds.
 */
namespace JalteRio.ChefKnight
{
    public enum ProjectileType
    {
        ThrowingKnife,
        QuarterSpatula,
        RollingPin,
        Hammer
    }
}
