using UnityEngine;

namespace ChefKnight.Example
{
    // J17 and J18, audio, platform and input prompts: scene objects, assets and prefabs.
    public static partial class GameScene
    {
        static void BuildAudio(GameObject systems)
        {
        }
    }

    public static partial class Content
    {
        static void AudioContent()
        {
        }
    }

    // The example's scripted play of this part, printed as it happens.
    public static partial class Play
    {
        public static void Audio()
        {
        }
    }
}
