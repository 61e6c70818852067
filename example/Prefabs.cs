using JalteRio.ChefKnight;
using MoreMountains.Feedbacks;
using UnityEngine;

namespace ChefKnight.Example
{
    // Prefabs: the player, the dungeon, the cutscenes; Addressables hand out the ones registered under a key.
    public static partial class Content
    {
        public static PlayerManager Player { get; private set; }

        static partial void Prefabs()
        {
            Host.RegisterAsset("Cutscenes/Intro", TitleScene.IntroCutscene());
            var dungeon = Make.Prefab("Meadow Dungeon");
            Host.RegisterAsset("Dungeons/Meadow", dungeon);
            RunContent(dungeon);
            PlayerContent();
            EnemiesContent(dungeon);
            LootContent(dungeon);
            KitchenContent();
            SkillsContent();
            TasksContent();
            AudioContent();
        }
    }
}
