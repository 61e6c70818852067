/*
 * Checks the hazard system: the room's hazard pattern with telegraphs and timing, the goo stream,
 * the pressure-plate turret and the snatcher plant. Active lists hazards under the spawner, while
 * SpawnPoints are its children that carry no Hazard. AppearedWithin records new hazards frame by
 * frame and can stop once one of a given type shows up. FirstRunCleared kills the enemies first,
 * so only hazards and the player act.
 */
using System.Collections.Generic;
using System.Linq;
using ChefKnight.Example;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.Environment;
using JalteRio.ChefKnight.Visuals;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace ChefKnight.Tests
{
    public class HazardTests
    {
        static Hazard[] Active => HazardSpawner.Instance.GetComponentsInChildren<Hazard>();
        /// <summary>
        /// Children without a Hazard component are taken as spawn points.
        /// </summary>
        static Transform[] SpawnPoints => HazardSpawner.Instance.transform.Cast<Transform>().Where(p => !p.GetComponent<Hazard>()).ToArray();

        // The hazards that came out of the spawner's pools, frame by frame, over some seconds or until one is of the given kind.
        static List<Hazard> AppearedWithin(float seconds, System.Type until = null)
        {
            var known = new HashSet<Hazard>(Active);
            var appeared = new List<Hazard>();
            // As with enemies, IntersectWith forgets hazards that went back to their pool, so one
            // handed out again counts as newly appeared. The until type lets the wait end at the
            // first match.
            Host.RunUntil(() =>
            {
                foreach (var hazard in Active) if (known.Add(hazard)) appeared.Add(hazard);
                known.IntersectWith(Active);
                return until != null && appeared.Any(h => h.GetComponent(until));
            }, Mathf.CeilToInt(seconds / Host.FrameDeltaTime));
            return appeared;
        }

        // The first run with its enemies killed and the knives put away: the door opens, no more waves come, nothing but the player walks about.
        static RunManager FirstRunCleared()
        {
            var run = World.StartFirstRun();
            PlayerManager.Instance.MeleeConeWeapon.enabled = false;
            // The registry is copied first because each kill removes an enemy from it. Damage
            // equal to current HP kills each one.
            foreach (var enemy in EnemyManager.Instance.ActiveEnemies.ToArray()) enemy.TakeDamage(enemy.CurrentHP, null);
            Host.RunSeconds(0.5f);
            Assert.Empty(EnemyManager.Instance.ActiveEnemies.ToArray());
            return run;
        }

        [Fact]
        public void TheRoomsHazardPatternStartsWithTheRoomTelegraphsAndStopsWhenTheRunEnds()
        {
            World.Boot();
            Program.Click("New Game");
            Assert.True(Host.RunUntil(() => RunManager.HasInstance && RunManager.Instance.RoundInProgress, 1800));
            var config = RunManager.Instance.CurrentLevelConfig.Hazards[0];
            // One or two decoration variants must be active in the room.
            Assert.InRange(Object.FindAnyObjectByType<RoomDecorationVariation>().transform.Cast<Transform>().Count(t => t.gameObject.activeSelf), 1, 2);

            // No hazard may appear before the shortest initial delay plus 0.2 s, yet the goo
            // telegraph VFX must already be showing.
            Assert.Empty(AppearedWithin(config.initialSpawnDelay.min + 0.2f));
            Assert.Contains(VFXPool.Instance.GetComponentsInChildren<VFX>(), t => t.name.StartsWith("Goo Telegraph"));
            var first = AppearedWithin(config.telegraphInterval);
            var goo = first.Single(h => h.GetComponent<GooStreamBehaviour>());
            var plant = first.Single(h => h.GetComponent<SnatcherPlantBehaviour>());
            var points = SpawnPoints;
            // The goo must sit on a spawn point, within 0.01 units, and face along that point's
            // right axis (dot above 0.99).
            Assert.Contains(points, p => Vector2.Distance(p.position, goo.transform.position) < 0.01f && Vector2.Dot(p.right, goo.transform.right) > 0.99f);
            Assert.Contains(points, p => Vector2.Distance(p.position, plant.transform.position) < 0.01f);

            // For example, with a spawn interval of 5–8 s and a telegraph interval of 1 s, this
            // waits 4 s, then watches up to 3.6 s for the next goo.
            Host.RunSeconds(config.spawnInterval.min - config.telegraphInterval);
            Assert.Contains(AppearedWithin(config.spawnInterval.max - config.spawnInterval.min + 0.6f, typeof(GooStreamBehaviour)), h => h.GetComponent<GooStreamBehaviour>());

            RunManager.Instance.EndRunExternal();
            // After the run ends, no hazard may appear for the longest spawn interval plus 1 s.
            Assert.Empty(AppearedWithin(config.spawnInterval.max + 1f));
        }

        [Fact]
        public void AGooStreamReachesAcrossTheRoomHurtsWhatStandsInItAndGoesBackToItsPool()
        {
            FirstRunCleared();
            var goo = AppearedWithin(12f, typeof(GooStreamBehaviour)).First(h => h.GetComponent<GooStreamBehaviour>());
            var opening = SpawnPoints.First(p => Vector2.Distance(p.position, goo.transform.position) < 0.01f);
            // The opening's light must be on, with intensity above 0.5, when the goo appears.
            Assert.True(opening.GetComponentInChildren<Light2D>().intensity > 0.5f);
            Host.RunSeconds(0.5f);
            var box = goo.GetComponent<BoxCollider2D>();
            // Half a second in, the collider must be over 15 units long, reaching across the room.
            Assert.True(box.size.x > 15f);

            // A 20-HP rat placed at the middle of the stream must lose health within 0.5 s. By 2.5
            // s in, the hazard must have gone inactive.
            var rat = EnemyManager.Instance.SpawnEnemy(box.bounds.center, Content.Rat, 20f);
            Host.RunSeconds(0.5f);
            Assert.True(rat.CurrentHP < 20f);
            Host.RunSeconds(2f);
            Assert.False(goo.IsActive);
        }

        [Fact]
        public void AGooStreamDisabledMidwayAndEnabledAgainRunsItsWholeStreamAnew()
        {
            FirstRunCleared();
            var goo = AppearedWithin(12f, typeof(GooStreamBehaviour)).First(h => h.GetComponent<GooStreamBehaviour>());
            Host.RunSeconds(1f);
            // The switch off and on happens with no frame run in between.
            goo.IsActive = false;
            goo.IsActive = true;
            // The first stream would have ended 1.3 s from here; the new one lasts its whole 2.3 s.
            Host.RunSeconds(1.8f);
            Assert.True(goo.IsActive);
            Host.RunSeconds(1f);
            Assert.False(goo.IsActive);
        }

        [Fact]
        public void APressurePlateFiresOnceThenOnlyAfterItsCooldown()
        {
            FirstRunCleared();
            // Include finds the plate even while its object is inactive. The plate stays disabled
            // until it is ready, up to 180 frames.
            var plate = Object.FindAnyObjectByType<PressurePlate>(FindObjectsInactive.Include);
            var turret = plate.transform.parent;
            Assert.True(Host.RunUntil(() => plate.enabled, 60 * 3));
            // The turret must stand exactly on the left border and show its left-facing sprite.
            Assert.Equal(LevelBorder.Instance.Border.xMin, turret.position.x);
            Assert.Equal("Turret Left", turret.GetComponentInChildren<SpriteRenderer>().sprite.name);
            int fired = 0;
            plate.ProjectileFired += () => fired++;
            var player = PlayerManager.Instance.transform;
            void StepOn()
            {
                // Stepping 3 units away first and then back makes each call a fresh step onto the
                // plate.
                player.position = plate.transform.position + new Vector3(3f, 0f);
                Host.RunFrames(3);
                player.position = plate.transform.position;
                Host.RunFrames(3);
            }

            StepOn();
            Assert.Equal(1, fired);
            // Firing disables the plate for its cooldown. Its projectile shows up as a hazard
            // named Seed and must move within 5 frames.
            Assert.False(plate.enabled);
            var seed = AppearedWithin(0.5f).Single();
            Assert.Equal("Seed", seed.name.Replace("(Clone)", ""));
            Vector3 from = seed.transform.position;
            Host.RunFrames(5);
            Assert.NotEqual(from, seed.transform.position);

            // A step during the cooldown must not fire, even after 1 s. Once the plate is enabled
            // again, a step fires a second time.
            StepOn();
            Host.RunSeconds(1f);
            Assert.Equal(1, fired);
            Assert.True(Host.RunUntil(() => plate.enabled, 60 * 3));
            StepOn();
            Assert.Equal(2, fired);
        }

        [Fact]
        public void ASnatcherPlantLungesAtThePlayerNearItBitesAnEnemyInItsWayAndIsReleasedAfterDying()
        {
            FirstRunCleared();
            var plant = Active.Select(h => h.GetComponent<SnatcherPlantBehaviour>()).First(p => p);
            var player = PlayerManager.Instance.transform;
            // toCentre is the unit vector from the plant toward the origin. The player stands 2.5
            // units along it, and the rat stands 1.2 units along it, between the plant and the
            // player.
            Vector3 toCentre = -plant.transform.position.normalized;
            player.position = plant.transform.position + toCentre * 2.5f;
            var rat = EnemyManager.Instance.SpawnEnemy(plant.transform.position + toCentre * 1.2f, Content.Rat, 100f);
            rat.GetComponent<EnemyMovement>().CurrentMoveDirection = Vector2.zero;
            int bites = 0;
            // Only hits of exactly 3 damage are counted as bites. The rat's zero direction keeps
            // it in the plant's way.
            rat.DamageTaken += hit => { if (hit.amountDealt == 3f) bites++; };
            Host.RunFrames(3);
            Assert.Same(player, plant.target);

            Assert.True(Host.RunUntil(() => bites > 0, 60 * 3));
            Host.RunSeconds(0.5f);
            // Within the 0.5 s after the first bite, no second bite may land.
            Assert.Equal(1, bites);
            // Moving the player to the origin puts it beyond the plant's reach, so the target must
            // clear within 3 frames.
            player.position = Vector3.zero;
            Host.RunFrames(3);
            Assert.Null(plant.target);

            var health = plant.GetComponent<DamageableMono>();
            // The plant stays active on the killing hit and must be released within 120 frames.
            health.TakeDamage(health.CurrentHP);
            Assert.True(plant.GetComponent<Hazard>().IsActive);
            Assert.True(Host.RunUntil(() => !plant.GetComponent<Hazard>().IsActive, 60 * 2));
        }
    }
}
