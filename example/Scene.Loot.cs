using UnityEngine;

namespace ChefKnight.Example
{
    // J9 and J10, loot, pickups, wallet and inventories: scene objects, assets and prefabs.
    public static partial class GameScene
    {
        static void BuildLoot(GameObject systems)
        {
        }
    }

    public static partial class Content
    {
        static void LootContent(GameObject dungeon)
        {
        }
    }

    // The example's scripted play of this part, printed as it happens.
    public static partial class Play
    {
        public static void Loot()
        {
        }
    }
}
