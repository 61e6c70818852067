/*
 * Builds the player, its weapons and their HUD, and scripts how they are played.
 * Content.PlayerContent runs inside Content.Load, so its prefabs exist before
 * GameScene.BuildPlayer, which adds the camera, the hit and pool managers, the damage numbers, the
 * hearts and the cooldown icons to the game scene. Content.Player becomes RunManager's player
 * prefab. Play.Player then drives one room by keyboard and mouse: walking, aiming, a touch from an
 * enemy, a rolling pin throw and a staff spin. Through Report.Line it prints what the game reads
 * back after each step.
 */
using System.Linq;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.IO.Binding;
using JalteRio.ChefKnight.Visuals;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using static JalteRio.ChefKnight.IO.SettingsData;

namespace ChefKnight.Example
{
    // J5 and J6, the player and the weapons: scene objects, assets and prefabs.
    public static partial class GameScene
    {
        /// <summary>
        /// Needs Canvas from GameScene.Build and the prefabs from Content.Load.
        /// </summary>
        static void BuildPlayer(GameObject systems)
        {
            // The camera the cursor is read through (the game's main camera, looking at the room).
            var camera = Make.Object("Main Camera");
            // The tag makes this Camera.main, which Play.AimAt uses to turn world points into
            // screen points.
            camera.tag = "MainCamera";
            // Set 10 units back along z, so the room at z 0 lies in front of it.
            camera.transform.position = new Vector3(0f, 0f, -10f);
            // A size of 9 shows 9 world units above and below the centre. On a 1920×1080 screen
            // the half-width is 9 × 1920 / 1080 = 16, so AimAt puts a point 3 units left of the
            // camera at x = (−3/16 + 1) × 0.5 × 1920 = 780.
            camera.Add<Camera>().orthographicSize = 9f;

            // The pools and the lookup the weapons hit through, and the damage numbers over what they hit.
            systems.Add<ColliderDamageableLookup>();
            systems.Add<ProjectileSpawner>();
            systems.Add<VFXPool>();
            // The prefab comes from Content.DamageNumber, which PlayerContent sets.
            Make.Object("Damage Numbers", Canvas.transform).Add<DamageNumberSpawner>(("_prefab", Content.DamageNumber));

            // The run HUD's hearts and the two cooldown icons.
            var hud = Canvas.transform.Find("Run HUD") ?? Canvas.transform;
            // hud is the canvas's Run HUD child when there is one, otherwise the canvas itself.
            var hearts = Make.UI("Hearts", hud).Add<HorizontalLayoutGroup>();
            // Play.Player counts the Image children of Hearts whose sprite is named Heart Full, so
            // the object and sprite names here are read back.
            Make.UI("Health Bar", hud).Add<PlayerHealthBar>(("_heartsContainer", hearts), ("_heartPrefab", Content.Heart),
                ("_heartFull", Make.Sprite("Heart Full")), ("_heartEmpty", Make.Sprite("Heart Empty")));
            // Play.Player looks these icons up by name and reads each one's Fill child.
            CooldownIcon("Rolling Pin Icon", hud, WeaponCooldownIndicator.WeaponType.RollingPin);
            CooldownIcon("Staff Icon", hud, WeaponCooldownIndicator.WeaponType.Staff);
        }

        /// <summary>
        /// Each icon gets six Image children named after their parts; Fill must keep its name for
        /// Play.Player to find it.
        /// </summary>
        static void CooldownIcon(string name, Transform hud, WeaponCooldownIndicator.WeaponType type)
        {
            var icon = Make.UI(name, hud);
            Image Part(string part) => Make.UI(part, icon.transform).Add<Image>();
            // The cooldown-over feedback sits on the icon itself and the ready loop on a child of
            // its own, so they are separate components.
            icon.Add<WeaponCooldownIndicator>(("_fillImage", Part("Fill")), ("_backgroundImage", Part("Background")), ("_borderImage", Part("Border")),
                ("_iconImage", Part("Icon")), ("_lockImage", Part("Lock")), ("_inputImage", Part("Input")),
                ("_cooldownOverFeedback", icon.Add<MMF_Player>()), ("_readyLoopFeedback", Make.UI("Ready Loop", icon.transform).Add<MMF_Player>()),
                ("_displayLocked", true), ("_weaponType", type));
        }
    }

    public static partial class Content
    {
        /// <summary>
        /// Set by PlayerContent during Content.Load. GameScene.BuildPlayer uses DamageNumber and
        /// Heart, and the player's weapons take Knife, RollingPin and Hammer.
        /// </summary>
        public static ThrownProjectile Knife { get; private set; }
        public static RollingPinProjectile RollingPin { get; private set; }
        public static ArcAoEProjectile Hammer { get; private set; }
        public static DamageNumber DamageNumber { get; private set; }
        public static Image Heart { get; private set; }

        static void PlayerContent()
        {
            // Made before the player, because its weapon components take these prefabs.
            Knife = KnifePrefab();
            RollingPin = RollingPinPrefab();
            Hammer = HammerPrefab();
            DamageNumber = DamageNumberPrefab();
            Heart = Make.Prefab("Heart").Add<Image>();

            // The player prefab with a rigidbody, a circle collider of radius 0.4 and an animator.
            var player = Make.Prefab("Player", typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(Animator));
            player.tag = "Player";
            var body = player.GetComponent<Rigidbody2D>();
            var collider = player.GetComponent<CircleCollider2D>();
            collider.radius = 0.4f;
            var sprite = Make.Object("Sprite", player.transform).Add<SpriteRenderer>();
            sprite.sprite = Make.Sprite("Chef");
            // Health gets a damage feedback and a death feedback, each on its own child object.
            var health = player.Add<PlayerHealthManager>(("_onDamageFeedback", Feedback("Damage Feedback", player)), ("_onDeathFeedback", Feedback("Death Feedback", player)));
            var movement = player.Add<PlayerMovement>(("animator", player.GetComponent<Animator>()), ("spriteRenderer", sprite));
            // Both bindings drive the same movement component, one from the move-to-cursor setting
            // and one from the aim-at-movement-direction setting.
            player.Add<BindSettingToMouseMovement>(("_setting", SettingBool.MoveToCursor), ("_playerMovement", movement));
            player.Add<BindSettingToAimAtMovement>(("_setting", SettingBool.AimAtMovementDirection), ("_playerMovement", movement));
            player.Add<PlayerFootstepAudio>(("_playerRigidbody", body), ("_footstepClip", Make.Clip("Footstep", 0.2f)));
            player.Add<PlayerVisualsController>(("_spriteRenderer", sprite));
            // Kept so PlayerManager can be given them at the end.
            var adrenaline = player.Add<AdrenalineBoostManager>();
            var statEvents = player.Add<GameplayStatEventManager>();

            // The aim turns toward the cursor or stick (or the movement, by the aim setting); the knife cone and the rolling pin follow it.
            var aim = Make.Object("Aim", player.transform);
            // Both aimers rotate the single Aim transform, so the cone under it and the rolling
            // pin spawned at it follow whichever aimer turns it.
            aim.Add<CursorAimer2D>(("_playerMovement", movement), ("targetToRotate", aim.transform));
            aim.Add<DirectionalAimer2D>(("_playerMovement", movement), ("targetToRotate", aim.transform));

            var cone = Make.Object("Knife Cone", aim.transform);
            // The cone is a child of Aim, so it turns with the aim; knives spawn at the cone's
            // position.
            var knives = cone.Add<SpawnProjectileOnFire>(("_projectilePrefab", Knife), ("_projectileSpawnPoint", cone.transform));
            // A new MainWeaponHardConfig asset is created here as the weapon's stats.
            var weapon = cone.Add<MeleeConeWeapon>(("muzzle", cone.transform), ("stats", Host.CreateAsset<MainWeaponHardConfig>("MainWeaponHardConfig")),
                ("spawnProjectileOnFire", knives));
            var coneLength = Make.Object("Cone Length", cone.transform);
            // The background and the charge fill sit under Cone Length, which is passed as the
            // cone length controller.
            cone.Add<ConeWeaponVisualController>(("_weapon", weapon), ("_coneLengthController", coneLength.transform),
                ("_coneBackground", Make.Object("Cone", coneLength.transform).Add<SpriteRenderer>()),
                ("_coneChargeFill", Make.Object("Cone Charge", coneLength.transform).Add<SpriteRenderer>()),
                ("_attackFeedback", Feedback("Attack Feedback", cone)), ("_throwFeedback", Feedback("Throw Feedback", cone)));

            var pin = Make.Object("Rolling Pin", player.transform);
            // The pin spawns at the Aim transform, which is also its muzzle, so its throws follow
            // the aim.
            pin.Add<RollingPinThrower>(("_spawnProjectileOnFire", pin.Add<SpawnProjectileOnFire>(("_projectilePrefab", RollingPin), ("_projectileSpawnPoint", aim.transform))),
                ("_muzzle", aim.transform), ("_fireFeedback", Feedback("Fire Feedback", pin)));

            // The spinning staff: out on the alternate input for its duration, hurting and pulling the enemies it sweeps.
            var staff = Make.Object("Spinning Staff", player.transform);
            var staffWeapon = Make.Object("Staff Weapon", staff.transform);
            var staffCollider = staffWeapon.Add<CircleCollider2D>();
            // A trigger circle of radius 1.5 around the staff's centre, which sits on the player.
            staffCollider.isTrigger = true;
            staffCollider.radius = 1.5f;
            var staffVisuals = Make.Object("Staff Visuals", staffWeapon.transform);
            staffVisuals.Add<SpriteRenderer>().sprite = Make.Sprite("Staff");
            // Created first because the behaviour and the visual controller take it; it gets
            // references to both only at the end of this block, once they exist.
            var manager = staff.Add<SpinningStaffCooldownManager>();
            var staffBehavior = staffWeapon.Add<SpinningStaffWeaponBehavior>(("_manager", manager), ("_collider", staffCollider));
            var staffVisual = staff.Add<SpinningStaffVisualController>(("_manager", manager), ("_weaponBehavior", staffBehavior), ("_visuals", staffVisuals.transform),
                ("_animator", staff.Add<Animator>()), ("_extendAnimationTime", 0.2f), ("_retractAnimationTime", 0.2f), ("_loopingWhooshSound", staff.Add<AudioSource>()));
            manager.Set("_staffWeapon", staffBehavior).Set("_visualController", staffVisual);

            // The hammers, thrown on their fire rate at the cursor and at the toughest enemy near, once the stats unlock them.
            var hammer = Make.Object("Hammer", player.transform);
            // One spawner fed by two targeting components: one at the cursor, one at random within
            // 6 units over every layer (~0 sets every mask bit).
            var hammers = hammer.Add<SpawnProjectileOnFire>(("_projectilePrefab", Hammer));
            hammer.Add<TargetWeaponCursor>(("spawnProjectileOnFire", hammers));
            var randomHammer = hammer.Add<TargetWeaponRandom>(("spawnProjectileOnFire", hammers), ("_enemyLayers", (LayerMask)~0), ("_distanceLimit", 6f));
            var hammerFill = Make.UI("Hammer Charge", hammer.transform).Add<Image>();
            // The charge image follows the random targeting's attack timer.
            hammer.Add<BindFireRateToImageFill>(("_attackTimer", randomHammer), ("_image", hammerFill));

            // Added last, after every component it is given has been made.
            Player = player.Add<PlayerManager>(
                ("<PlayerHealthManager>k__BackingField", health),
                ("<Rigidbody>k__BackingField", body),
                ("<Collider>k__BackingField", collider),
                ("<PlayerMovement>k__BackingField", movement),
                ("<GameplayStatEventManager>k__BackingField", statEvents),
                ("<AdrenalineBoostManager>k__BackingField", adrenaline),
                ("<MeleeConeWeapon>k__BackingField", weapon));
            // PlayerVisualsController was added before PlayerManager existed, so its reference is
            // filled in here.
            player.GetComponent<PlayerVisualsController>().Set("_playerManager", Player);
        }

        /// <summary>
        /// Each feedback gets its own child object, so one parent can hold several.
        /// </summary>
        static MMF_Player Feedback(string name, GameObject parent) => Make.Object(name, parent.transform).Add<MMF_Player>();

        /// <summary>
        /// A trigger circle of radius 0.15, with the normal and the stuck sprites, sticking for 0.5
        /// s and fading over 0.25 s.
        /// </summary>
        static ThrownProjectile KnifePrefab()
        {
            var knife = Make.Prefab("Knife", typeof(Rigidbody2D), typeof(CircleCollider2D));
            var collider = knife.GetComponent<CircleCollider2D>();
            collider.isTrigger = true;
            collider.radius = 0.15f;
            var visual = Make.Object("Visual", knife.transform);
            visual.Add<SpriteRenderer>();
            var projectile = knife.Add<ThrownProjectile>(("_rb", knife.GetComponent<Rigidbody2D>()), ("_visualRoot", visual.transform),
                ("_originalSprite", Make.Sprite("Knife")), ("_stuckSprite", Make.Sprite("Knife Stuck")), ("_stickDuration", 0.5f), ("_fadeDuration", 0.25f));
            knife.Add<ProjectileFeedbacks>(("_projectile", projectile), ("_hitFeedback", Feedback("Hit Feedback", knife)));
            // Made inside KnifePrefab, which PlayerContent calls once per Load, so one load makes
            // one ChainLightning asset.
            var lightning = Host.CreateAsset<ChainLightningParams>("ChainLightning", p =>
            {
                p.chainVFX = VfxPrefab<ChainAnimation>("Lightning Chain");
                p.normal = new ChainLightningTierVisuals { hitVFX = VfxPrefab<VFXParticleSystem>("Lightning Hit"), chainMaterial = new Material(Shader.Find("Lightning")) };
                p.lightningSound = Make.Clip("Zap", 0.3f);
            });
            knife.Add<ChainLightningOnHit>(("_projectile", projectile), ("_params", lightning));
            return projectile;
        }

        static RollingPinProjectile RollingPinPrefab()
        {
            // The circle collider is the trigger; the capsule is passed as the non-trigger
            // collider.
            var pin = Make.Prefab("Rolling Pin Projectile", typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(CapsuleCollider2D));
            pin.GetComponent<CircleCollider2D>().isTrigger = true;
            var scaling = Make.Object("Visual", pin.transform);
            scaling.Add<SpriteRenderer>().sprite = Make.Sprite("Rolling Pin");
            return pin.Add<RollingPinProjectile>(("<ProjectileType>k__BackingField", ProjectileType.RollingPin), ("_rb", pin.GetComponent<Rigidbody2D>()),
                ("_scalingTransform", scaling.transform), ("_nonTriggerCollider", pin.GetComponent<CapsuleCollider2D>()), ("_finalCollisionSound", Make.Clip("Crash", 0.5f)));
        }

        static ArcAoEProjectile HammerPrefab()
        {
            var hammer = Make.Prefab("Hammer Projectile", typeof(Rigidbody2D));
            var renderer = Make.Object("Visual", hammer.transform).Add<SpriteRenderer>();
            renderer.sprite = Make.Sprite("Hammer");
            // The start and end scale are both 1, so the hammer keeps its size in flight; it hits
            // every layer.
            return hammer.Add<ArcAoEProjectile>(("<ProjectileType>k__BackingField", ProjectileType.Hammer), ("_rb", hammer.GetComponent<Rigidbody2D>()),
                ("_layersToHit", (LayerMask)~0), ("_renderer", renderer), ("_startScale", 1f), ("_endScale", 1f),
                ("_impactVfx", VfxPrefab<VFXParticleSystem>("Hammer Impact")), ("_shadowPrefab", VfxPrefab<VFXSprite>("Hammer Shadow")));
        }

        /// <summary>
        /// A VFX prefab of the given name. A type assignable to VFXParticleSystem gets a
        /// ParticleSystem; any other gets a SpriteRenderer, and a ChainAnimation also receives that
        /// renderer as _renderer.
        /// </summary>
        static T VfxPrefab<T>(string name) where T : VFX
        {
            var vfx = Make.Prefab(name);
            if (typeof(VFXParticleSystem).IsAssignableFrom(typeof(T)))
                return vfx.Add<T>(("_particleSystem", vfx.Add<ParticleSystem>()));
            var sprite = vfx.Add<SpriteRenderer>();
            var result = vfx.Add<T>(("_spriteRenderer", sprite));
            if (result is ChainAnimation) result.Set("_renderer", (Renderer)sprite);
            return result;
        }

        static DamageNumber DamageNumberPrefab()
        {
            var number = Make.Prefab("Damage Number");
            // Each number's movement ranges from (−0.2, 0.5) to (0.2, 0.8); it grows to at most
            // 1.3 times its size over 0.6 s.
            var animation = Host.CreateAsset<FloatingNumberAnimationConfig>("DamageNumberAnimation", a => a.Set("_animation", new FloatingNumberAnimationConfig.Animation
            {
                movement = new JalteRio.Utils.MinMax2(new Vector2(-0.2f, 0.5f), new Vector2(0.2f, 0.8f)), maximumScale = 1.3f, duration = 0.6f,
            }));
            return number.Add<DamageNumber>(("_text", number.Add<TextMeshProUGUI>()), ("_config", animation));
        }
    }

    // The example's scripted play of this part, printed as it happens.
    public static partial class Play
    {
        // In room 1: walk by the keyboard, aim by the mouse, take a touch, let the knives fly, throw the rolling pin, spin the staff.
        public static void Player()
        {
            var player = PlayerManager.Instance.transform;
            var aim = player.Find("Aim");
            // Holds D for 0.6 s, then releases it and runs two frames.
            Press(Key.D, 0.6f);
            string afterD = At(player.position);
            // For (−1, 1) the length is 1.41, so the threshold is 0.57: x of −1 is below −0.57 and
            // holds A, y of 1 is above 0.57 and holds W, so the player walks up and to the left.
            Steer(new Vector2(-1f, 1f));
            Host.RunSeconds(0.6f);
            Steer(Vector2.zero);
            Host.RunSeconds(0.3f);
            Report.Line($"held D, then W+A, 0.6s each: player at {afterD}, then {At(player.position)}, moving by {PlayerManager.Instance.PlayerMovement.CurrentMode}");
            AimAt(player.position + new Vector3(-3f, 0f));
            Host.RunSeconds(0.5f);
            Report.Line($"cursor 3 left of the player: aim turned to {aim.eulerAngles.z:0} degrees");

            // A touch: walk into the nearest enemy with the cursor on the other side (so that the knives fly away from it); then the cursor turns on it and the player follows it.
            var health = PlayerManager.Instance.PlayerHealthManager;
            int before = health.CurrentHealth;
            // Waits up to 360 frames for an enemy to be alive.
            Host.RunUntil(() => Nearest(), 60 * 6);
            var enemy = Nearest();
            if (enemy)
            {
                Report.Line($"walking into {Name(enemy)} at {At(enemy.transform.position)} with the aim turned away");
                // When done is given, Walk stops only on done or on timeout, never on reach. So it
                // keeps steering into the enemy until the player is hurt or the enemy dies, for at
                // most 6 s.
                Walk(player, () => SweepInto(enemy), 0f, () => health.CurrentHealth < before || !Alive(enemy), 6f);
                // Then it hunts from within 3 units until the enemy dies, for at most 4 s.
                Walk(player, () => Hunt(enemy), 3f, () => !Alive(enemy), 4f);
                Report.Line($"cursor on {Name(enemy)}: {(Alive(enemy) ? "still standing" : "down")}; knife damage so far {WeaponDamageTracker.Instance.CurrentRunBreakdown.throwingKnifeDamage:0}");
            }

            // The rolling pin on the left button at the nearest enemy (from beyond the knives' reach), refused again during its cooldown.
            var pin = RollingPinThrower.Instance;
            int throws = 0;
            // Counts each throw that the thrower reports.
            pin.OnRollingPinFired += () => throws++;
            enemy = Nearest();
            // First closes to within 6 units of the nearest enemy.
            if (enemy) Walk(player, () => Hunt(enemy), 6f, seconds: 4f);
            Press(Mouse.current.leftButton);
            // Keeps the cursor on the nearest enemy for 30 frames; the condition always returns
            // false, so all of them run.
            Host.RunUntil(() => { Hunt(Nearest()); return false; }, 30);
            Press(Mouse.current.leftButton);
            Report.Line($"left click, and again 0.5s later: {throws} rolling pin(s) thrown, cooldown {pin.CooldownPercent:P0}");
            Host.RunUntil(() => { Hunt(Nearest()); return false; }, 60);

            // The spinning staff on the right button: out for its duration, swept into the nearest enemy with the knives turned away.
            var staff = SpinningStaffCooldownManager.Instance;
            enemy = Nearest();
            // Closes in until within 3.5 units or until the enemy dies, for at most 5 s.
            if (enemy) Walk(player, () => Hunt(enemy), 3f, () => !Alive(enemy) || Vector2.Distance(enemy.transform.position, player.position) < 3.5f, 5f);
            Press(Mouse.current.rightButton);
            // Gives the staff up to 60 frames to come out.
            bool drawn = Host.RunUntil(() => staff.IsStaffActive, 60);
            Report.Line($"right click: spinning staff {(drawn ? $"out for {staff.RemainingTime:0.0}s" : "not out")}");
            // Each frame steers toward SweepInto's point for the nearest enemy, or stands still
            // when there is none, until the staff is put away, for at most 600 frames.
            Host.RunUntil(() => { var e = Nearest(); Steer(e ? SweepInto(e) - (Vector2)player.position : Vector2.zero); return !staff.IsStaffActive; }, 60 * 10);
            Steer(Vector2.zero);
            // The time left is Cooldown × (1 − CooldownPercent): a cooldown of 8 s at 25% leaves
            // 6.0 s.
            Report.Line($"staff put away, ready again in {staff.Cooldown * (1f - staff.CooldownPercent):0.0}s; damage dealt: {Damage(WeaponDamageTracker.Instance.CurrentRunBreakdown)}");
            var hearts = UI("Hearts").GetComponentsInChildren<Image>();
            static string Icon(string name) => $"{UI(name).transform.Find("Fill").GetComponent<Image>().fillAmount:P0}";
            // A full heart is one whose sprite is named Heart Full; each icon's percentage is the
            // fill of its Fill image.
            Report.Line($"HUD: {hearts.Count(h => h.sprite.name == "Heart Full")} of {hearts.Length} hearts full; cooldown icons: rolling pin {Icon("Rolling Pin Icon")}, staff {Icon("Staff Icon")}");
        }

        public static string Damage(WeaponDamageBreakdown damage) => $"knife {damage.throwingKnifeDamage:0}, rolling pin {damage.rollingPinDamage:0}, staff {damage.quarterSpatulaDamage:0}, hammer {damage.hammerDamage:0}, lightning {damage.lightningDamage:0}";

        // The cursor on the other side of the player from the enemy, so that the knives fly away from it: where to walk to bump into it.
        static Vector2 SweepInto(BasicEnemy enemy)
        {
            Vector2 player = PlayerManager.Instance.transform.position;
            // Mirrors the enemy through the player: with the player at (0, 0) and the enemy at (2,
            // 1), the cursor goes to (−2, −1), so the knives fly away from the enemy.
            AimAt(2f * player - (Vector2)enemy.transform.position);
            // The walk target is the enemy itself, with y held to at most 4 by ShortOfTheDoor.
            return ShortOfTheDoor(enemy.transform.position);
        }
    }
}
