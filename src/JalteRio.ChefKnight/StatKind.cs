namespace JalteRio.ChefKnight
{
    // Order matters: StatKindExtensions tells id- and biome-keyed kinds apart by range.
    public enum StatKind
    {
        TotalEnemiesKilled,
        TotalDishesCooked,
        TotalResourcesGathered,
        TotalMoneyEarned,
        TotalSkillsBought,
        EnemyKilledById,
        DishCookedById,
        ResourceGatheredById,
        /// <summary>
        /// Any kind added after this point is treated as biome-keyed.
        /// </summary>
        EnemiesKilledInBiome,
        DishesCookedInBiome,
        ResourcesGatheredInBiome
    }
}
