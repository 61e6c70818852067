/*
 * RoundStatistics gathers the per-round tallies: collected resources, kills, elapsed time and
 * weapon damage.
 */
using JalteRio.ChefKnight.Economy;

namespace JalteRio.ChefKnight
{
    public struct RoundStatistics
    {
        public Inventory<ItemUnion> resourcesCollected;
        public uint enemiesKilled;
        public float timeElapsed;
        public WeaponDamageBreakdown weaponDamageBreakdown;

        /// <summary>
        /// The explicit parameterless constructor creates the inventory and breakdown;
        /// default(RoundStatistics) or array elements skip it and leave those fields unset.
        /// </summary>
        public RoundStatistics()
        {
            resourcesCollected = new();
            enemiesKilled = 0;
            timeElapsed = 0.0f;
            weaponDamageBreakdown = new();
        }

        public RoundStatistics(
            Inventory<ItemUnion> resourcesCollected,
            uint enemiesKilled,
            float timeElapsed,
            WeaponDamageBreakdown weaponDamageBreakdown)
        {
            this.resourcesCollected = resourcesCollected;
            this.enemiesKilled = enemiesKilled;
            this.timeElapsed = timeElapsed;
            this.weaponDamageBreakdown = weaponDamageBreakdown;
        }
    }
}
