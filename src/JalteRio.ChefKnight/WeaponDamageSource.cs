/*
 * Names the source of weapon damage: four weapons or lightning.
 */
namespace JalteRio.ChefKnight
{
    public enum WeaponDamageSource
    {
        ThrowingKnife,
        RollingPin,
        QuarterSpatula,
        Hammer,
        Lightning
    }
}
