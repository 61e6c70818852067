/*
 * Names the two shapes a skill connection can take.
 */
namespace JalteRio.ChefKnight.Progression
{
    public enum SkillConnectionShape
    {
        Straight,
        Circular
    }
}
