using UnityEngine;

namespace ChefKnight.Example
{
    // J7 and J8, enemies, hazards and the level: scene objects, assets and prefabs.
    public static partial class GameScene
    {
        static void BuildEnemies(GameObject systems)
        {
        }
    }

    public static partial class Content
    {
        static void EnemiesContent(GameObject dungeon)
        {
        }
    }

    // The example's scripted play of this part, printed as it happens.
    public static partial class Play
    {
        public static void Enemies()
        {
        }
    }
}
