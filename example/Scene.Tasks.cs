using UnityEngine;

namespace ChefKnight.Example
{
    // J16, tasks, tutorials and popups: scene objects, assets and prefabs.
    public static partial class GameScene
    {
        static void BuildTasks(GameObject systems)
        {
        }
    }

    public static partial class Content
    {
        static void TasksContent()
        {
        }
    }

    // The example's scripted play of this part, printed as it happens.
    public static partial class Play
    {
        public static void Tasks()
        {
        }
    }
}
