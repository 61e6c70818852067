using UnityEngine;

namespace ChefKnight.Example
{
    // J14 and J15, the skill tree, stats and run buffs: scene objects, assets and prefabs.
    public static partial class GameScene
    {
        static void BuildSkills(GameObject systems)
        {
        }
    }

    public static partial class Content
    {
        static void SkillsContent()
        {
        }
    }

    // The example's scripted play of this part, printed as it happens.
    public static partial class Play
    {
        public static void Skills()
        {
        }
    }
}
