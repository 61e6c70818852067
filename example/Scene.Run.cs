using UnityEngine;

namespace ChefKnight.Example
{
    // J4, a run: rooms, door, boss, hunger timer, end of run, death screen, pause menu, run HUD: scene objects, assets and prefabs.
    public static partial class GameScene
    {
        static void BuildRun(GameObject systems)
        {
        }
    }

    public static partial class Content
    {
        static void RunContent(GameObject dungeon)
        {
        }
    }

    // The example's scripted play of this part, printed as it happens.
    public static partial class Play
    {
        public static void Run()
        {
        }
    }
}
