using UnityEngine;

namespace ChefKnight.Example
{
    // J11, J12 and J13, cooking, seasoning and selling: scene objects, assets and prefabs.
    public static partial class GameScene
    {
        static void BuildKitchen(GameObject systems)
        {
        }
    }

    public static partial class Content
    {
        static void KitchenContent()
        {
        }
    }

    // The example's scripted play of this part, printed as it happens.
    public static partial class Play
    {
        public static void Kitchen()
        {
        }
    }
}
