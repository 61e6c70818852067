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

        static void PlayerContent()
        {

            var player = Make.Prefab("Player", typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(PlayerHealthManager), typeof(MMF_Player));
            var health = player.Add<PlayerHealthManager>(("_onDamageFeedback", player.GetComponent<MMF_Player>()), ("_onDeathFeedback", player.GetComponent<MMF_Player>()));
            Player = player.Add<PlayerManager>(
                ("<PlayerHealthManager>k__BackingField", health),
                ("<Rigidbody>k__BackingField", player.GetComponent<Rigidbody2D>()),
                ("<Collider>k__BackingField", player.GetComponent<CircleCollider2D>()));
        }
    }
}
