using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.Environment;
using JalteRio.ChefKnight.UI;
using JalteRio.ChefKnight.Visuals;
using JalteRio.Utils;
using JalteRio.Utils.Outline;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Settings;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace ChefKnight.Example
{
    // J7 and J8, enemies, hazards and the level: scene objects, assets and prefabs.
    public static partial class GameScene
    {
        static void BuildEnemies(GameObject systems)
        {
            var enemies = Make.Object("Enemies");
            // Enemies spawn in the ring between a 10 by 4.5 inner rectangle and a 15 by 6.5 outer
            // one.
            enemies.Add<EnemyManager>(("<SpawnArea>k__BackingField", Content.SpawnArea(enemies, new RectangleSpawnArea.Rectangle { widthInternal = 10f, heightInternal = 4.5f, widthExternal = 15f, heightExternal = 6.5f })));
            Make.UI("Enemy Health Bars", Canvas.transform).Add<EnemyHealthBarPool>(("_healthBarPrefab", Content.HealthBar));
        }
    }

    public static partial class Content
    {
        // The project's physics layers of enemies and of hazards (plants, goo, seeds); the player's is its prefab's.
        public const int EnemyLayer = 8, HazardLayer = 9, PlantHeadLayer = 11;
        // The room: as wide and high as the goo streams take it (GooStreamBehaviour's RoomWidth and RoomHeight).
        public static readonly Rect Room = new(-17.5f, -7.725f, 35f, 15.45f);

        static EnemyData s_Slime, s_Rat, s_Boss;
        /// <summary>
        /// The asset is created on first use. Unity's null check also recreates an asset that was
        /// destroyed.
        /// </summary>
        public static EnemyData Slime => s_Slime ? s_Slime : s_Slime = EnemyKind("Slime", 2f, 4f, 1f);
        public static EnemyData Rat => s_Rat ? s_Rat : s_Rat = EnemyKind("Rat", 3f, 8f, 1f);
        public static EnemyData Boss => s_Boss ? s_Boss : s_Boss = EnemyKind("Slime King", 1.2f, 2f, 0.2f);

        // The rooms' enemies and hazards: two kinds in waves, and goo streams with snatcher plants every few seconds.
        public static EnemySpawnEntry[] RoomEnemies => new[]
        {
            new EnemySpawnEntry { enemy = Slime, health = 30, spawnWeight = 2f },
            new EnemySpawnEntry { enemy = Rat, health = 20, spawnWeight = 1f },
        };
        public static HazardConfig[] RoomHazards => new[]
        {
            new HazardConfig
            {
                // Exactly one hazard per spawn, the first after 1 second, then one every 10 to 12
                // seconds.
                spawnCount = new MinMaxInt { min = 1, max = 1 }, initialSpawnDelay = new MinMax(1f, 1f), spawnInterval = new MinMax(10f, 12f),
                telegraphInterval = 0.6f, spawnMode = HazardConfig.SpawnMode.SpawnPoints, spawnAvoidanceRadius = 2f, enemyDamageOverride = -1f,
            },
        };

        // The biome's hazards and their telegraphs; hazards hurt what is on any layer but theirs.
        const int HazardDamage = ~(1 << HazardLayer);
        static Hazard s_GooStream, s_SnatcherPlant;
        static VFXSprite s_HazardTelegraph, s_PlantTelegraph;
        public static Hazard GooStream => s_GooStream ? s_GooStream : s_GooStream = GooStreamPrefab();
        public static Hazard SnatcherPlant => s_SnatcherPlant ? s_SnatcherPlant : s_SnatcherPlant = SnatcherPlantPrefab();
        public static VFXSprite HazardTelegraph => s_HazardTelegraph ? s_HazardTelegraph : s_HazardTelegraph = Telegraph("Goo Telegraph");
        public static VFXSprite PlantTelegraph => s_PlantTelegraph ? s_PlantTelegraph : s_PlantTelegraph = Telegraph("Plant Telegraph");
        public static EnemyHealthBar HealthBar { get; private set; }

        /// <summary>
        /// Display names use the key "Enemy." plus the name, e.g. "Enemy.Slime King", and the
        /// strings added below must match these keys.
        /// </summary>
        static EnemyData EnemyKind(string name, float speed, float acceleration, float knockback) => Define<EnemyData>(name, d =>
        {
            d.DisplayName = Make.String("Enemy." + name);
            d.MovementData = Host.CreateAsset<EnemyMovementData>(name + " Movement", m => { m.baseSpeed = speed; m.acceleration = acceleration; });
            d.knockbackCoefficient = knockback;
        });

        static void EnemiesContent(GameObject dungeon)
        {
            // These keys must stay equal to the ones EnemyKind builds from the enemy names.
            foreach (var (key, text) in new[] { ("Enemy.Slime", "Slime"), ("Enemy.Rat", "Rat"), ("Enemy.Slime King", "Slime King") })
                LocalizationSettings.AddString("UI", key, "en", text);
            // A single bit for the player's layer, read from the player, which must exist by now;
            // a player on layer 3 gives 8.
            int playerMask = 1 << Player.gameObject.layer;
            // The layer collision matrix: a plant's head gets no contacts with enemies; its lunge bites them through its overlaps, once each.
            Physics2D.IgnoreLayerCollision(PlantHeadLayer, EnemyLayer);
            // Collider radii are 0.5 for the slime, 0.4 for the rat and 1.2 for the boss.
            Slime.EnemyPrefab = EnemyPrefab(Slime, 0.5f, playerMask);
            Rat.EnemyPrefab = EnemyPrefab(Rat, 0.4f, playerMask);
            Boss.EnemyPrefab = EnemyPrefab(Boss, 1.2f, playerMask);
            // Only the boss explodes on death.
            Boss.EnemyPrefab.gameObject.Add<BossDeathRoomClearExplosion>(("_enemy", Boss.EnemyPrefab), ("explosionParticles", Boss.EnemyPrefab.gameObject.Add<ParticleSystem>()), ("explosionSound", Make.Clip("Explosion")));
            HealthBar = HealthBarPrefab();

            // The level: its border, which keeps enemies inside and flips their way at the walls.
            var border = Make.Object("Level Border", dungeon.transform);
            // Each part takes the one before it: first the border, then its confiner, then the
            // flip on collision.
            var levelBorder = border.Add<LevelBorder>(("_border", Room));
            var confiner = border.Add<LevelBorderConfiner>(("_levelBorder", levelBorder));
            border.Add<FlipMovementOnCollision>(("_confiner", confiner));

            // The enemies' spawner (their pools, registry and spawn area are the scene's: they outlive a change of biome's dungeon).
            Make.Object("Enemy Spawner", dungeon.transform).Add<EnemySpawner>(("_playerAvoidance", 6f));

            // The hazards: goo streams out of the sewer openings, snatcher plants on their spots.
            var hazards = Make.Object("Hazards", dungeon.transform);
            // The identity rotation faces +x from the left wall. 180° turns +x into -x, from the
            // right wall. 270° turns +x into -y, pointing down from the top.
            var gooPoints = new[] { SewerOpening(hazards, "LeftUp", new Vector3(-17.5f, 4f), Quaternion.identity), SewerOpening(hazards, "RightDown", new Vector3(17.5f, -3.5f), Quaternion.Euler(0f, 0f, 180f)), SewerOpening(hazards, "Top", new Vector3(-8f, 7.7f), Quaternion.Euler(0f, 0f, 270f)) };
            // Spots are numbered from 1.
            var plantPoints = new[] { new Vector3(13.5f, 5.5f), new Vector3(-13.5f, -5.5f), new Vector3(13.5f, -6f), new Vector3(-6f, 6f) }.Select((p, i) => Spot(hazards, $"Plant Spot {i + 1}", p)).ToArray();
            hazards.Add<HazardSpawnerHybrid>(("_spawnPoints", gooPoints), ("_secondarySpawnPoints", plantPoints), ("_avoidPlayerOnSpawn", true));

            SeedTurret(dungeon.transform);

            // Decoration: a random few of its pieces show in each room; a flag rises when the boss falls.
            var decoration = Make.Object("Decoration", dungeon.transform).Add<RoomDecorationVariation>(("minEnabledChildren", 1), ("maxEnabledChildren", 2));
            foreach (var (name, position) in new[] { ("Rock", new Vector3(-5f, 5.5f)), ("Bush", new Vector3(12f, -6f)), ("Barrel", new Vector3(-13f, -6f)) })
                Sprite(name, decoration.transform, position);
            var flag = Sprite("Victory Flag", dungeon.transform, new Vector3(0f, 6.5f));
            var pulse = flag.gameObject.Add<ScalePulse>();
            // The pulse stays disabled until the trigger below enables it.
            pulse.enabled = false;
            Make.Object("Victory Flag Trigger", dungeon.transform).Add<EnableOnBossDeath>(("_toEnable", pulse), ("_biome", 0));
        }

        // An enemy: a trigger body that moves along its way, stays in the border, hurts the player it touches, shows its health and outline.
        static BasicEnemy EnemyPrefab(EnemyData data, float radius, int playerMask)
        {
            // The body is made with the prefab, so GetComponent finds it right away.
            var prefab = Make.Prefab(data.name, typeof(Rigidbody2D));
            prefab.layer = EnemyLayer;
            var rb = prefab.GetComponent<Rigidbody2D>();
            var body = prefab.Add<CircleCollider2D>();
            body.radius = radius;
            // As a trigger, the enemy's body pushes nothing out of the way; the player is hurt
            // through the overlap.
            body.isTrigger = true;
            var enemy = prefab.Add<BasicEnemy>(("<Data>k__BackingField", data), ("<Collider>k__BackingField", body), ("_rb", rb));
            var movement = prefab.Add<EnemyMovement>(("rb", rb), ("enemy", enemy));
            prefab.Add<EnemySpawnDirection>(("_enemy", enemy), ("_movement", movement));
            prefab.Add<ConfineTransformToLevelBorder>(("_identifier", movement));
            // Cast so that the boxed value is a LayerMask, not an int.
            var contact = prefab.Add<DealDamageOnTriggerStay>(("damageableLayers", (LayerMask)playerMask), ("applyKnockback", false));
            var sprite = Sprite("Sprite", prefab.transform, Vector3.zero);
            prefab.Add<EnemySpriteFlipper>(("spriteTransform", sprite.transform), ("enemyMovement", movement), ("rb", rb));
            prefab.Add<EnemyVisualsController>(("_damageable", enemy), ("_enemy", enemy), ("_animator", sprite.gameObject.Add<Animator>()), ("_mmfAnimateAbleParent", sprite.transform));
            // Movement and contact damage are handed to the 0.3 second spawn sequence as the parts
            // it holds back.
            prefab.Add<EnemySpawnSequence>(("_sequenceDuration", 0.3f), ("_disableUntilSequenceComplete", new Behaviour[] { movement, contact }));
            prefab.Add<OutlineOnTarget>(("_target", enemy), ("_outline", sprite.gameObject.Add<JumpFloodOutlineTarget>()));
            prefab.Add<BindHealthBar>(("_damageable", enemy));
            prefab.Add<ShowDamageNumbers>(("_damageable", enemy));
            return enemy;
        }

        static EnemyHealthBar HealthBarPrefab()
        {
            var prefab = Make.Prefab("Enemy Health Bar", typeof(RectTransform));
            var slider = Make.UI("Bar", prefab.transform).Add<Slider>();
            return prefab.Add<EnemyHealthBar>(("_slider", slider), ("_text", Make.Text("Health", prefab.transform)));
        }

        static VFXSprite Telegraph(string name)
        {
            var prefab = Make.Prefab(name);
            var renderer = prefab.Add<SpriteRenderer>();
            renderer.sprite = Make.Sprite(name);
            return prefab.Add<VFXSprite>(("_spriteRenderer", renderer));
        }

        // A goo stream: shoots out of its opening to the far wall, lingers, retracts, hurting what stands in it.
        static Hazard GooStreamPrefab()
        {
            var prefab = Make.Prefab("Goo Stream");
            prefab.layer = HazardLayer;
            var hazard = prefab.Add<Hazard>();
            var box = prefab.Add<BoxCollider2D>();
            box.isTrigger = true;
            // The same two sprites serve both ends.
            var sprites = new[] { Make.Sprite("Goo 1"), Make.Sprite("Goo 2") };
            prefab.Add<GooStreamBehaviour>(("_hazard", hazard), ("_collider", box), ("_startSprites", sprites), ("_endSprites", sprites),
                ("_beam", Sprite("Beam", prefab.transform, Vector3.zero)), ("_end", Sprite("End", prefab.transform, Vector3.zero)),
                ("_start", Sprite("Start", prefab.transform, Vector3.zero)), ("_closingCap", Sprite("Cap", prefab.transform, Vector3.zero)),
                ("_scaleUpDuration", 0.4f), ("_lingerDuration", 1.5f), ("_scaleDownDuration", 0.4f));
            // Stay-based damage, unlike the plant's bite and the seed, which are enter-based.
            prefab.Add<DealDamageOnTriggerStay>(("damageableLayers", (LayerMask)HazardDamage), ("enemyDamage", 0.2f));
            return hazard;
        }

        // A snatcher plant: lunges its head at the player near it, biting what the head meets; released after its death feedback.
        static Hazard SnatcherPlantPrefab()
        {
            var prefab = Make.Prefab("Snatcher Plant");
            prefab.layer = HazardLayer;
            var hazard = prefab.Add<Hazard>(("_applySpawnRotation", false));
            var body = prefab.Add<CircleCollider2D>();
            body.isTrigger = true;
            // The plant has 4 health.
            var health = prefab.Add<DamageableMono>(("<MainCollider>k__BackingField", body), ("<MaxHealth>k__BackingField", 4f));
            var detectionObject = Make.Object("Detection", prefab.transform);
            var detection = detectionObject.Add<CircleCollider2D>();
            // Detection at 2.5 units lies inside the 4-unit avoidance radius and outside the
            // 1.5-unit hard radius.
            detection.radius = 2.5f;
            detection.isTrigger = true;
            var head = Make.Object("Head", prefab.transform);
            // Only the head is on layer 11, so ignoring enemy collisions on that layer leaves the
            // plant's body on the hazard layer untouched.
            head.layer = PlantHeadLayer;
            head.transform.localPosition = new Vector3(0.3f, 0.5f);
            var headCollider = head.Add<CircleCollider2D>();
            headCollider.radius = 0.45f;
            headCollider.isTrigger = true;
            var bite = head.Add<DealDamageOnTriggerEnter>(("damageableLayers", (LayerMask)HazardDamage), ("enemyDamage", 3f));
            Sprite("Mouth", head.transform, Vector3.zero);
            var audio = Make.Object("Audio", prefab.transform);
            var plant = prefab.Add<SnatcherPlantBehaviour>(("_detectionCollider", detection), ("_hitCollider", headCollider), ("_hitDamage", bite),
                ("_hazardTelegraphFeedback", Make.Object("Telegraph Feedback", prefab.transform).Add<MMF_Player>()),
                ("_attackSpeed", 8f), ("_retractTime", 0.3f), ("_attackDelay", 0.1f), ("_retractDelay", 0.2f), ("_chargeUpTime", new MinMax(1f, 2.5f)),
                ("_stemVisual", Sprite("Stem", prefab.transform, Vector3.zero).transform), ("_openMouthSprite", Make.Sprite("Open Mouth")),
                ("_killable", health), ("_biteAudioSource", audio.Add<AudioSource>()), ("_lungeAudioSource", audio.AddComponent<AudioSource>()));
            // This sits on the detection child, so its 2.5-unit collider, not the body, is the one
            // whose entries reach it.
            detectionObject.Add<SetTargetOnTriggerEnter>(("_setTarget", plant));
            prefab.Add<CarnivorousPlantAvoidanceSource>(("detectionCollider", detection), ("damageable", health), ("avoidanceRadius", 4f), ("hardRadius", 1.5f));
            prefab.Add<ReleaseHazardAfterDeathFeedback>(("_hazard", hazard), ("_killable", health), ("_extraDelay", 0.5f));
            return hazard;
        }

        // A seed: flies from the turret and hurts the first thing it hits.
        static Hazard SeedPrefab()
        {
            var prefab = Make.Prefab("Seed");
            prefab.layer = HazardLayer;
            var hazard = prefab.Add<Hazard>();
            prefab.Add<CircleCollider2D>().isTrigger = true;
            var damage = prefab.Add<DealDamageOnTriggerEnter>(("damageableLayers", (LayerMask)HazardDamage), ("enemyDamage", 2f));
            // The unsigned literal keeps the boxed value a uint.
            prefab.Add<LimitHitCount>(("_maxHitCount", 1u), ("_dealDamageOnTrigger", damage), ("_hazard", hazard));
            Sprite("Sprite", prefab.transform, Vector3.zero);
            return hazard;
        }

        // A seed turret on the left wall, fired by the pressure plate in front of it, which rests for its cooldown after each shot.
        static void SeedTurret(Transform dungeon)
        {
            var turret = Make.Object("Seed Turret", dungeon);
            // The turret sits at (-15, 0) in the dungeon, and its plate sits 4 units to the right,
            // at (-11, 0).
            turret.transform.localPosition = new Vector3(-15f, 0f);
            var fire = turret.Add<FireProjectileHazard>(("_projectile", SeedPrefab()), ("_telegraphDuration", 0.3f), ("_velocity", 8f));
            var plate = Make.Object("Pressure Plate", turret.transform);
            plate.transform.localPosition = new Vector3(4f, 0f);
            plate.Add<BoxCollider2D>().isTrigger = true;
            var pressurePlate = plate.Add<PressurePlate>(("_fireProjectile", fire));
            // The plate rests for three seconds after each shot.
            plate.Add<PressurePlateCooldown>(("_pressurePlate", pressurePlate), ("_cooldown", 3f), ("_mmfCooldownFeedback", plate.Add<MMF_Player>()));
            plate.Add<ScalePulse>();
            var visuals = turret.Add<ChangeVisualsBasedOnWallDirection>(("_parentHazard", turret.transform), ("_pressurePlate", plate.transform),
                ("_spriteRenderer", Sprite("Turret", turret.transform, Vector3.zero)),
                ("_upperWallSprite", Make.Sprite("Turret Up")), ("_leftWallSprite", Make.Sprite("Turret Left")), ("_rightWallSprite", Make.Sprite("Turret Right")));
            turret.Add<MoveToLevelBorder>(("_changeVisualsBasedOnWallDirection", visuals));
        }

        static Transform SewerOpening(GameObject hazards, string name, Vector3 position, Quaternion rotation)
        {
            var point = Spot(hazards, name, position);
            point.rotation = rotation;
            var light = Make.Object("Sewer Light", point);
            var audio = Make.Object("Audio", light.transform);
            // Two distinct sources are needed: Add would hand back the first, so the second is
            // added with AddComponent.
            light.Add<SewerLightController>(("_light", light.Add<Light2D>()), ("_emergeAudioSource", audio.Add<AudioSource>()), ("_eruptionAudioSource", audio.AddComponent<AudioSource>()));
            return point;
        }

        static Transform Spot(GameObject parent, string name, Vector3 position)
        {
            var spot = Make.Object(name, parent.transform).transform;
            spot.localPosition = position;
            return spot;
        }

        static SpriteRenderer Sprite(string name, Transform parent, Vector3 position)
        {
            var go = Make.Object(name, parent);
            go.transform.localPosition = position;
            var renderer = go.Add<SpriteRenderer>();
            renderer.sprite = Make.Sprite(name);
            return renderer;
        }

        // A RectangleSpawnArea around the room's centre, between its inner and outer rectangles.
        internal static RectangleSpawnArea SpawnArea(GameObject go, RectangleSpawnArea.Rectangle rectangle)
        {
            var area = go.Add<RectangleSpawnArea>();
            // The private config is read by reflection, and a wrong field name gives null and then
            // a NullReferenceException. For a struct, this value is a boxed copy.
            object config = typeof(RectangleSpawnArea).GetField("_spawnArea", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(area);
            Host.SetField(config, "spawnRect", rectangle);
            Host.SetField(config, "_count", 16);
            // The config is written back, since edits to a boxed struct would otherwise never
            // reach the component.
            Host.SetField(area, "_spawnArea", config);
            return area;
        }
    }

    // The example's scripted play of this part, printed as it happens.
    public static partial class Play
    {
        public static void Enemies()
        {
            var run = RunManager.Instance;
            if (!run.RoundInProgress) { Report.Line("enemies: the run is over already"); return; }
            // Waits up to 360 frames, 6 seconds at 60 fps, for the first enemy.
            Host.RunUntil(() => Foes().Length > 0, 60 * 6);
            Report.Line($"room {run.CurrentLevelIndex + 1}: {Foes().Length} enemies alive, spawned in waves inside the border {Content.Room.min}-{Content.Room.max}");

            // The hazards of the spawner's pool (goo streams, snatcher plants, seeds) watched each frame of this part: which come out, and what they hurt.
            var hazards = new HashSet<Hazard>();
            var hits = new HashSet<string>();
            var seen = new HashSet<string>();
            var handlers = new List<(DealDamageOnTrigger damage, UnityAction<IDamageable> handler)>();
            // Watch always returns false. Passed to RunUntil, it runs the whole span while
            // recording hazards each frame; joined with ||, it never ends a wait.
            bool Watch()
            {
                foreach (var hazard in HazardSpawner.Instance.GetComponentsInChildren<Hazard>(true))
                {
                    if (hazard.gameObject.activeInHierarchy) seen.Add(Name(hazard));
                    // HashSet.Add is false for a known hazard, so each damage component gets only
                    // one handler. The handlers are kept so they can be unsubscribed at the end.
                    if (hazards.Add(hazard))
                        foreach (var damage in hazard.GetComponentsInChildren<DealDamageOnTrigger>(true))
                        {
                            // Each iteration captures its own hazard.
                            UnityAction<IDamageable> handler = target => hits.Add($"{Name(hazard)} hit {Name(target)}");
                            damage.DamageDealt += handler;
                            handlers.Add((damage, handler));
                        }
                }
                return false;
            }
            Watch();

            // An enemy walks its way at its speed (slowed and pushed back when hit); the border keeps it in and turns it back at the walls.
            var enemy = Foes().FirstOrDefault();
            if (enemy)
            {
                var movement = enemy.GetComponent<EnemyMovement>();
                Vector2 from = enemy.transform.position;
                // 60 frames, the one second the report names.
                Host.RunUntil(Watch, 60);
                Vector2 to = enemy.transform.position;
                Report.Line($"{Name(enemy)} moves {(to - from).magnitude:0.0} in 1s (its speed is {enemy.Data.MovementData.baseSpeed:0.0}), now along ({movement.CurrentMoveDirection.x:0.00}, {movement.CurrentMoveDirection.y:0.00}), inside the border: {InsideBorder(to)}");
            }

            // The chef walks onto the pressure plate in front of the seed turret, off it and on again during its cooldown, and once more after it.
            // The turret shoots toward the cursor: it points at an enemy off the plate's line, or up.
            var player = PlayerManager.Instance.transform;
            var plate = Object.FindAnyObjectByType<PressurePlate>(FindObjectsInactive.Include);
            Vector2 turret = plate.transform.parent.position, onPlate = plate.transform.position, offPlate = onPlate + new Vector2(2f, 0f);
            // This keeps only enemies more than about 31.8° off the plate's line to the right (cos
            // 31.8° ≈ 0.85). With none, the turret aims 6 units above itself.
            var mark = Foes().Select(e => (Vector2)e.transform.position).Where(p => Vector2.Dot((p - turret).normalized, Vector2.right) < 0.85f).DefaultIfEmpty(turret + new Vector2(0f, 6f)).First();
            AimAt(mark);
            int fired = 0;
            plate.ProjectileFired += Fired;
            // The walk counts as arrived within 0.2 units; Watch runs each frame but never ends
            // the walk.
            void WalkOnto(Vector2 spot) => Walk(player, () => spot, 0.2f, () => Watch() || Vector2.Distance(player.position, spot) <= 0.2f);
            void OffAndOn() { WalkOnto(offPlate); WalkOnto(onPlate); }
            WalkOnto(onPlate);
            Host.RunUntil(Watch, 30);
            OffAndOn();
            Report.Line($"onto the plate, off and on again within its cooldown: {fired} seed(s) fired, plate armed: {plate.enabled}");
            // Waits up to 300 frames for the plate to be enabled again.
            Host.RunUntil(() => Watch() || plate.enabled, 60 * 5);
            OffAndOn();
            Host.RunUntil(Watch, 30);
            Report.Line($"after the cooldown: {fired} seed(s) fired");
            plate.ProjectileFired -= Fired;

            // The fight goes on while there are enemies, until one more falls to the weapons (or to the hazards).
            int deaths = 0;
            // OnDeathStatic is a static event, so the handler is removed right after the fight to
            // keep it from outliving this method.
            IKillable.OnDeathStatic += Count;
            Fight(() => Watch() || deaths > 0 || Foes().Length == 0 || !run.RoundInProgress, 20f);
            IKillable.OnDeathStatic -= Count;
            var enemies = Foes();
            Report.Line($"after the fight: {deaths} died, {enemies.Length} alive, all inside the border: {enemies.All(e => InsideBorder(e.transform.position))}");
            Report.Line($"hazards out meanwhile: {string.Join(", ", seen)}; {(hits.Count > 0 ? string.Join(", ", hits) : "no hazard hit anything")}");
            foreach (var (damage, handler) in handlers) damage.DamageDealt -= handler;

            // On the border or within it, as the confiner holds them (Rect.Contains leaves out the far edges).
            static bool InsideBorder(Vector2 p) => p == Vector2.Min(Vector2.Max(p, Content.Room.min), Content.Room.max);
            // Only BasicEnemy deaths count; a snatcher plant dying does not.
            void Count(IKillable killable) { if (killable is BasicEnemy) deaths++; }
            void Fired() => fired++;
        }
    }
}
