using UnityEngine;

namespace ChefKnight.Example
{
    // J5 and J6, the player and the weapons: scene objects, assets and prefabs.
    public static partial class GameScene
    {
        static void BuildPlayer(GameObject systems)
        {
        }
    }

    // The example's scripted play of this part, printed as it happens.
    public static partial class Play
    {
        public static void Player()
        {
        }
    }
}
