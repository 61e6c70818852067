namespace JalteRio.ChefKnight
{
    // Gameplay biomes are contiguous from 1 (BiomeIdExtensions.ToIndex = value - 1); Market is the kitchen side.
    public enum BiomeId : byte
    {
        /// <summary>
        /// 0 is not a gameplay biome.
        /// </summary>
        None,
        Meadow,
        Forest,
        Sewer,
        Frost,
        Market
    }
}
