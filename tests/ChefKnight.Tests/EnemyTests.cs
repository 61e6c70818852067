/*
 * Checks enemies end to end: the room's entry wave and timed waves, movement toward the player and
 * back from the level border, acceleration per physics step, death with its health bar and
 * pooling, and the boss clearing the room. FirstRunUnarmed turns off the melee weapon, so enemies
 * live until a test deals damage. SpawnedWithin watches the registry frame by frame to catch
 * newcomers and where they appeared.
 */
using System.Collections.Generic;
using System.Linq;
using ChefKnight.Example;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ChefKnight.Tests
{
    public class EnemyTests
    {
        static EnemyManager Enemies => EnemyManager.Instance;
        /// <summary>
        /// Alive is a snapshot array, so a list kept from it, such as others in the boss test,
        /// still holds its enemies after they die and leave the registry.
        /// </summary>
        static BasicEnemy[] Alive => Enemies.ActiveEnemies.ToArray();
        static Vector2 Player => PlayerManager.Instance.transform.position;

        // The first run with the chef's automatic knives put away, so the enemies live until a test strikes them.
        static RunManager FirstRunUnarmed()
        {
            var run = World.StartFirstRun();
            PlayerManager.Instance.MeleeConeWeapon.enabled = false;
            return run;
        }

        // The enemies that came into the registry, frame by frame, over some seconds, and where they came.
        static List<(BasicEnemy enemy, Vector3 at)> SpawnedWithin(float seconds)
        {
            // The set starts with the enemies already alive, so they are never counted.
            // IntersectWith drops those that left, so a pooled enemy handed out again counts as a
            // new spawn.
            var known = new HashSet<BasicEnemy>(Alive);
            var spawned = new List<(BasicEnemy, Vector3)>();
            Host.RunUntil(() =>
            {
                foreach (var enemy in Alive) if (known.Add(enemy)) spawned.Add((enemy, enemy.transform.position));
                known.IntersectWith(Alive);
                // Returning false never stops early, so the full frame count runs. For example,
                // 1.5 s at a 1/60 s frame step is 90 frames.
                return false;
            }, Mathf.CeilToInt(seconds / Host.FrameDeltaTime));
            return spawned;
        }

        [Fact]
        public void ARoomStartsWithItsEntryWaveInsideTheSpawnAreaAndAWaveFollowsOnTheInterval()
        {
            World.Boot();
            Program.Click("New Game");
            // RunUntil returns whether the condition came true within the frame cap, here 1800
            // frames.
            Assert.True(Host.RunUntil(() => RunManager.HasInstance && RunManager.Instance.RoundInProgress, 1800));
            PlayerManager.Instance.MeleeConeWeapon.enabled = false;
            Host.RunFrames(2);

            var level = PlayerStatsManager.Instance.Stats.level;
            var spawnRect = Enemies.SpawnArea.SpawnRect.ExternalToRect();
            // For example, a spawn rect spanning x from -8 to 8 becomes -8.25 to 8.25.
            var area = new Rect(spawnRect.xMin - 0.25f, spawnRect.yMin - 0.25f, spawnRect.width + 0.5f, spawnRect.height + 0.5f); // a frame's step of leeway
            var entry = Alive;
            Assert.Equal(level.GetRoomEntryEnemiesForBiome(0), entry.Length);
            Assert.All(entry, e => Assert.True(area.Contains(e.transform.position)));
            // Every entry enemy must be a slime or a rat with at least 20 max health.
            Assert.All(entry, e => Assert.Contains(e.Data, new[] { Content.Slime, Content.Rat }));
            Assert.All(entry, e => Assert.True(e.MaxHealth >= 20f));

            // No wave may come before the interval minus 0.5 s. The wave must then land within the
            // next 1.5 s, that is, no later than the interval plus 1 s.
            Assert.Empty(SpawnedWithin(level.waveSpawnInterval - 0.5f));
            var wave = SpawnedWithin(1.5f);
            // The cast to int drops any fraction of the per-wave count.
            Assert.Equal((int)level.GetEnemiesPerWaveForBiome(0), wave.Count);
            // The check uses the recorded spawn position, not the current one, since the enemies
            // move after spawning.
            Assert.All(wave, e => Assert.True(area.Contains(e.at)));
        }

        [Fact]
        public void AnEnemyAcceleratesTowardThePlayerAlongItsWaySlowsWhenHitAndTheBorderTurnsItBack()
        {
            FirstRunUnarmed();
            // A slime with 1000 HP starts 9 units right of the player. Its direction is set to
            // point at the player, so it moves from the first frame.
            var slime = Enemies.SpawnEnemy(Player + new Vector2(9f, 0f), Content.Slime, 1000f);
            var movement = slime.GetComponent<EnemyMovement>();
            movement.CurrentMoveDirection = Player - (Vector2)slime.transform.position;
            float distance = Vector2.Distance(slime.transform.position, Player);
            Host.RunSeconds(1.5f);

            var speed = Content.Slime.MovementData.baseSpeed;
            // After 1.5 s the speed must lie within 90 % to 101 % of the base speed. A dot above
            // 0.99 keeps the heading within about 8 degrees of straight left, and the slime must
            // be at least 1.5 units closer.
            Assert.InRange(slime.Rigidbody.linearVelocity.magnitude, speed * 0.9f, speed * 1.01f);
            Assert.True(Vector2.Dot(slime.Rigidbody.linearVelocity.normalized, new Vector2(-1f, 0f)) > 0.99f);
            Assert.True(Vector2.Distance(slime.transform.position, Player) < distance - 1.5f);

            // A 1-damage hit must drop the speed below 60 % of the base speed for at least 0.25 s.
            slime.TakeDamage(1f, null);
            Host.RunSeconds(0.25f);
            Assert.True(slime.Rigidbody.linearVelocity.magnitude < speed * 0.6f);

            var border = LevelBorder.Instance.Border;
            // The slime is put 0.5 units inside the left border and headed further left. The
            // border must keep it inside and turn its direction to point right.
            slime.transform.position = new Vector3(border.xMin + 0.5f, 2f);
            movement.CurrentMoveDirection = new Vector2(-1f, 0f);
            Host.RunSeconds(1.5f);
            Assert.True(border.Contains(slime.transform.position));
            Assert.True(movement.CurrentMoveDirection.x > 0.99f);
        }

        // Each physics step closes the share acceleration x step of the gap to its speed: a rat (8 / s) takes 16 % at its first step.
        [Fact]
        public void AnEnemyTakesUpItsSpeedByItsAccelerationEachPhysicsStep()
        {
            FirstRunUnarmed();
            var rat = Enemies.SpawnEnemy(Player + new Vector2(0f, -4f), Content.Rat, 1000f);
            // Vector2's != is tolerant, so this waits, up to 60 frames, for the first step whose
            // speed is about 1e-5 or more.
            Assert.True(Host.RunUntil(() => rat.Rigidbody.linearVelocity != Vector2.zero, 60));

            var data = Content.Rat.MovementData;
            Assert.Equal(data.acceleration * Time.fixedDeltaTime * data.baseSpeed, rat.Rigidbody.linearVelocity.magnitude, 2);
        }

        [Fact]
        public void AKilledEnemyLeavesTheRegistryAndItsPoolHandsItOutAgainWithFreshHealth()
        {
            FirstRunUnarmed();
            // With 30 max HP, a 10-damage hit leaves 20, so the bar's slider should read 20/30 ≈
            // 0.667.
            var slime = Enemies.SpawnEnemy(new Vector2(10f, 2f), Content.Slime, 30f);
            Assert.Contains(slime, Alive);

            // Once hit, a bar from the pool follows the enemy and shows its health.
            slime.TakeDamage(10f, null);
            // First throws if no pooled bar shows this slime. ReferenceEquals compares the bar's
            // View with the enemy object itself.
            var bar = EnemyHealthBarPool.Instance.GetComponentsInChildren<EnemyHealthBar>().First(b => ReferenceEquals(b.View, slime));
            Host.RunFrames(1);
            Assert.True(Vector2.Distance(bar.transform.position, slime.transform.position) < 1f);
            Assert.Equal(20f / 30f, bar.GetComponentInChildren<Slider>().value, 3);

            int deaths = 0;
            void Died(IKillable killable) { if (ReferenceEquals(killable, slime)) deaths++; }
            // The event is static and the world is shared, so the handler is removed in finally
            // even when an assertion fails.
            IKillable.OnDeathStatic += Died;
            try
            {
                // 25 damage against the 20 HP left kills the slime. It is disabled and its bar
                // hidden at once, but the death event only fires within the next 0.5 s.
                slime.TakeDamage(25f, null);
                Assert.False(slime.enabled);
                Assert.False(bar.gameObject.activeSelf);
                Assert.Equal(0, deaths);
                Host.RunSeconds(0.5f);
                Assert.Equal(1, deaths);
            }
            finally { IKillable.OnDeathStatic -= Died; }
            Assert.DoesNotContain(slime, Alive);
            Assert.False(slime.gameObject.activeSelf);

            // Inactive children are counted too, so an unchanged count after the spawn shows the
            // dead slime was reused rather than a new one made.
            int made = Enemies.GetComponentsInChildren<BasicEnemy>(true).Length;
            var again = Enemies.SpawnEnemy(new Vector2(-10f, 2f), Content.Slime, 30f);
            Assert.Equal(made, Enemies.GetComponentsInChildren<BasicEnemy>(true).Length);
            Assert.Equal(30f, again.CurrentHP);
            Assert.True(again.enabled);
            Assert.Contains(again, Alive);
        }

        [Fact]
        public void TheBossAboutToDieKillsTheOtherEnemiesOfTheRoom()
        {
            FirstRunUnarmed();
            Enemies.SpawnEnemy(new Vector2(12f, 4f), Content.Slime, 1000f);
            Enemies.SpawnEnemy(new Vector2(-12f, -4f), Content.Rat, 1000f);
            // The snapshot is taken before the boss spawns, so others holds the room's ordinary
            // enemies only.
            var others = Alive;
            var boss = Enemies.SpawnEnemy(new Vector2(0f, 5f), Content.Boss, 100f);
            Assert.True(others.Length >= 2);

            // Killing an ordinary enemy must leave the boss and the remaining enemies untouched.
            others[0].TakeDamage(1000f, null);
            Assert.Equal(100f, boss.CurrentHP);
            Assert.All(others.Skip(1), e => Assert.True(e.CurrentHP > 0f));

            // The boss's lethal hit sets every other enemy's HP to zero right away. Half a second
            // later the registry is empty, boss included.
            boss.TakeDamage(100f, null);
            Assert.All(others, e => Assert.Equal(0f, e.CurrentHP));
            Host.RunSeconds(0.5f);
            Assert.Empty(Alive);
        }
    }
}
