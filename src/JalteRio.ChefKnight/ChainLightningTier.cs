/*
 * Strength tiers of a chain lightning hit.
 */
namespace JalteRio.ChefKnight
{
    public enum ChainLightningTier
    {
        Normal,
        Crit,
        MegaCrit
    }
}
