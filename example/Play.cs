using System;
using System.Linq;
using JalteRio.ChefKnight;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Object = UnityEngine.Object;

namespace ChefKnight.Example
{
    // The example's scripted play: the input the host feeds (keys, buttons, the cursor, walking, fighting), and what it reads back.
    public static partial class Play
    {
        // A key or button held for some seconds (or two frames), then let go.
        public static void Press(ButtonControl button, float seconds = 0f)
        {
            button.SetValue(1f);
            if (seconds > 0f) Host.RunSeconds(seconds);
            else Host.RunFrames(2);
            button.SetValue(0f);
            Host.RunFrames(2);
        }

        public static void Press(Key key, float seconds = 0f) => Press(Keyboard.current[key], seconds);

        // The interact key held for a while, then let go.
        public static void Interact(float seconds = 0.1f) => Press(Key.E, seconds);

        // Holds the keys of the direction nearest to the way (none for zero).
        public static void Steer(Vector2 way)
        {
            var keyboard = Keyboard.current;
            float slope = 0.4f * way.magnitude;
            keyboard.SetKey(Key.D, way.x > slope);
            keyboard.SetKey(Key.A, way.x < -slope);
            keyboard.SetKey(Key.W, way.y > slope);
            keyboard.SetKey(Key.S, way.y < -slope);
        }

        // Walks by the keys toward the target until within reach (or until done), for at most some seconds; true when arrived (or done).
        public static bool Walk(Transform walker, Func<Vector2> target, float reach, Func<bool> done = null, float seconds = 10f)
        {
            bool arrived = Host.RunUntil(() =>
            {
                var way = target() - (Vector2)walker.position;
                Steer(way.magnitude > reach ? way : Vector2.zero);
                return done?.Invoke() ?? way.magnitude <= reach;
            }, (int)(seconds * 60));
            Steer(Vector2.zero);
            return arrived;
        }

        public static void WalkTo(Vector2 target, Func<bool> done) => Walk(PlayerManager.Instance.transform, () => target, 0.2f, done, 60f);

        // Walks the chef along the kitchen into the station's reach.
        public static bool WalkToStation(InteractionModule station)
        {
            var chef = GameScene.Chef.transform;
            bool arrived = Walk(chef, () => new Vector2(station.transform.position.x, chef.position.y), 0.1f,
                () => station.IsPaired && Mathf.Abs(station.transform.position.x - chef.position.x) < 0.3f);
            Host.RunFrames(10);
            return arrived;
        }

        // The player hunts until done: aims at the boss, or else at the nearest enemy, and walks up to it; the knife cone throws where the aim points.
        public static bool Fight(Func<bool> done, float seconds = 60f) => Walk(PlayerManager.Instance.transform, () => Hunt(Nearest(bossFirst: true)), 4f, done, seconds);

        // The cursor on the enemy: where to walk to hunt it.
        static Vector2 Hunt(BasicEnemy enemy)
        {
            if (!enemy) return PlayerManager.Instance.transform.position;
            AimAt(enemy.transform.position);
            return ShortOfTheDoor(enemy.transform.position);
        }

        // A point of the room as far as the player may walk without meeting the exit door at the top wall (which ends the room).
        static Vector2 ShortOfTheDoor(Vector2 point) => new(point.x, Mathf.Min(point.y, 4f));

        // The enemies alive, and the nearest of them to the player.
        static bool Alive(BasicEnemy enemy) => enemy.isActiveAndEnabled && enemy.CurrentHP > 0f;

        public static BasicEnemy[] Foes() => EnemyManager.Instance ? EnemyManager.Instance.ActiveEnemies.ToArray().Where(Alive).ToArray() : new BasicEnemy[0];

        static BasicEnemy Nearest(bool bossFirst = false)
        {
            Vector2 player = PlayerManager.Instance.transform.position;
            return Foes().OrderBy(e => bossFirst && e.Data != RunManager.Instance.CurrentRunBiome.endBoss)
                .ThenBy(e => ((Vector2)e.transform.position - player).sqrMagnitude).FirstOrDefault();
        }

        // Moves the mouse to the screen point where the main camera shows the world point.
        public static void AimAt(Vector2 world)
        {
            var camera = Camera.main;
            float h = camera.orthographicSize, w = h * Screen.width / Screen.height;
            var d = world - (Vector2)camera.transform.position;
            Mouse.current.position.SetValue(new Vector2((d.x / w + 1f) * 0.5f * Screen.width, (d.y / h + 1f) * 0.5f * Screen.height));
        }

        public static string At(Vector2 position) => $"({position.x:0.0}, {position.y:0.0})";

        public static string Name(object o) => o switch
        {
            BasicEnemy enemy when enemy.Data => enemy.Data.name,
            Component component => component.name.Replace("(Clone)", ""),
            _ => o?.ToString(),
        };

        // A scene object by its name, shown or not; and the text it shows.
        public static GameObject UI(string name) => Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(t => t.name == name).gameObject;

        public static string Text(string name) => UI(name).GetComponent<TMP_Text>().text;
    }
}
