/*
 * Names a skill's planned biome stage: None or one of four biomes.
 */
namespace JalteRio.ChefKnight.Progression
{
    public enum SkillPlannedBiomeStage
    {
        None,
        Biome1,
        Biome2,
        Biome3,
        Biome4
    }
}
