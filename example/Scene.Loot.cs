/*
 * Builds the loot part of the example: the resources, the drop animation, the enemy, boss, chest
 * and spice-bag drop tables, the drop and inventory-slot prefabs, the player's pickup range and
 * the room's loot spawners, plus the kitchen wallet view. It also fills the content lookup used to
 * resolve definitions by id. The scripted play then walks the player onto a spice bag, fights an
 * enemy only when nothing lies on the floor, breaks a gem chest and collects the drops. It counts
 * pickups through a static event that it subscribes to at the start and removes at the end.
 */
using System;
using System.Linq;
using AYellowpaper.SerializedCollections;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.Progression;
using JalteRio.ChefKnight.UI;
using JalteRio.ChefKnight.Visuals;
using JalteRio.Utils;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using DropProfile = JalteRio.ChefKnight.Economy.DropLoot.DropProfile;
using Object = UnityEngine.Object;

namespace ChefKnight.Example
{
    // J9 and J10, loot, pickups, wallet and inventories: scene objects, assets and prefabs.
    public static partial class GameScene
    {
        /// <summary>
        /// Set only by BuildLoot, so it stays null until that has run.
        /// </summary>
        public static GameObject KitchenWallet { get; private set; }

        static void BuildLoot(GameObject systems)
        {
            var pickups = Make.Object("Pickups");
            // Content.ResourceDrop is read here, so the manager only gets a drop prefab if
            // LootContent has already assigned it.
            pickups.Add<PickupsManager>(("_resourceDropPrefab", Content.ResourceDrop), ("_pickupSound", pickups.Add<MMF_Player>()));

            // The kitchen's view of the wallet (the run's HUD and death-screen banks are the run manager's).
            var wallet = Bank("Kitchen Wallet", Kitchen.transform);
            KitchenWallet = wallet.gameObject;
            // The wallet's bank viewer is handed to ViewPlayerInventory as the view it fills.
            KitchenWallet.Add<ViewPlayerInventory>(("_viewer", wallet));
            var golden = Make.Text("Golden Counter", Canvas.transform);
            // The counter sits on the shared canvas rather than under the wallet, so it stays
            // visible apart from the kitchen object.
            golden.gameObject.Add<GoldenCounter>(("counterText", golden));
        }

        // A bank view: a slot for each resource held.
        static ResourceBankViewer Bank(string name, Transform parent)
        {
            // The bank is a UI object under the given parent, and its slot collection is wired
            // next.
            var bank = Make.UI(name, parent).Add<ResourceBankViewer>();
            // Slots are made from Content.InventorySlot and laid out by a HorizontalLayoutGroup
            // added to the bank itself, so a bank holding three resources shows three slots in a
            // row.
            var slots = new ViewAbleCollection<InventorySlotViewer, LayoutGroup, InventorySlotHandle>()
                .Set("_prefab", Content.InventorySlot).Set("_container", bank.gameObject.Add<HorizontalLayoutGroup>());
            // Set hands back the bank, so the configured viewer is returned directly.
            return bank.Set("_resourceViews", slots);
        }
    }

    public static partial class Content
    {
        public static Resource Tomato { get; private set; }
        public static Resource Cheese { get; private set; }
        public static Resource Pepper { get; private set; }
        public static Resource Gold { get; private set; }
        public static Resource Gem { get; private set; }
        public static Resource Crown { get; private set; }
        public static DropLootAnimation DropLaunch { get; private set; }
        public static ResourceDrop ResourceDrop { get; private set; }
        public static InventorySlotViewer InventorySlot { get; private set; }
        public static GameObject GemChest { get; private set; }
        public static GameObject RecipeScroll { get; private set; }

        /// <summary>
        /// Drops are placed on this layer, and the pickup scans use the mask 1 &lt;&lt; 10 = 1024,
        /// which selects this layer alone.
        /// </summary>
        public const int PickupLayer = 10;

        /// <summary>
        /// Resources and DropLaunch are created first because the drop profiles, PlayerPickup and
        /// LootRoom below all read them.
        /// </summary>
        static void LootContent(GameObject dungeon)
        {
            Tomato = Resource("Tomato", ResourceType.Ingredient, BiomeId.Meadow);
            Cheese = Resource("Cheese", ResourceType.Ingredient, BiomeId.Meadow);
            Pepper = Resource("Pepper", ResourceType.Feild, BiomeId.Meadow);
            Gold = Resource("Gold", ResourceType.Gold, BiomeId.None);
            Gem = Resource("Gem", ResourceType.SecondaryCurrency, BiomeId.None);
            Crown = Resource("Crown", ResourceType.Tickets, BiomeId.Meadow);
            // Each launch waits 0.05 s, strays up to 60 from its direction, and travels 0.5 to 1.5
            // units over 0.2 to 0.4 s with an OutQuad ease.
            DropLaunch = Host.CreateAsset<DropLootAnimation>("Drop Launch", a => a.Set("_launch", new DropLootAnimation.LaunchSettings
            {
                delay = 0.05f, directionRandomRange = 60, distance = new MinMax(0.5f, 1.5f), duration = new MinMax(0.2f, 0.4f), ease = LitMotion.Ease.OutQuad,
            }));

            // The player picks up what lands within its pickup range; gem chests and spice bags come with the first skills' stats.
            var stats = BaseStats.Stats;
            // Edits are made on the value read from BaseStats and only reach the asset through the
            // Set call below.
            stats.player.pickupRange = 2.5f;
            stats.player.gemChestUnlocked = 1;
            // The chained assignment sets both guaranteed extra rooms to 1.
            stats.chests.guaranteedExtraRoom1 = stats.chests.guaranteedExtraRoom2 = 1;
            // One bag at level start and one per wave, with at most 2 present, a new one every 8.
            stats.resourceBags.bagsAtLevelStart = stats.resourceBags.bagsPerWave = 1;
            stats.resourceBags.bagSpawnInterval = 8;
            stats.resourceBags.maxBags = 2;
            BaseStats.Set("_stats", stats);
            // Only biomes without a spice drop get Pepper; a biome that already names one keeps
            // it. The result is written back as a new array.
            Biomes.Set("_biomeConfigs", Biomes.Select(b => { b.spiceDrop ??= Pepper; return b; }).ToArray());

            // Enemies drop ingredients; the boss gives the round its biome's token (the first of its drops).
            foreach (var enemy in new[] { Slime, Rat })
            {
                // A new array is built on each pass, so Slime and Rat each own their drop table:
                // always 1 to 2 Tomato, and 1 Cheese half the time.
                enemy.Set("_drops", new[] { Profile(Tomato, 1, 2), Profile(Cheese, 1, 1, 0.5f) });
                enemy.EnemyPrefab.gameObject.Add<DropLootEnemy>(("_enemy", enemy.EnemyPrefab), ("_animation", DropLaunch));
            }
            // The boss's only profile is the Crown, so it is the first of its drops.
            Boss.Set("_drops", new[] { Profile(Crown, 1, 1) });
            Boss.EnemyPrefab.gameObject.Add<DropLootBoss>(("_enemy", Boss.EnemyPrefab), ("_animation", DropLaunch));

            var drop = Make.Prefab("Resource Drop", typeof(SpriteRenderer), typeof(CircleCollider2D), typeof(TrailRenderer));
            // Putting the prefab on PickupLayer is what lets the player's range scan find the
            // drop.
            drop.layer = PickupLayer;
            var dropCollider = drop.GetComponent<CircleCollider2D>();
            // As a trigger of radius 0.3 the drop is detected without pushing anything.
            dropCollider.isTrigger = true;
            dropCollider.radius = 0.3f;
            ResourceDrop = drop.Add<ResourceDrop>(("_spriteRenderer", drop.GetComponent<SpriteRenderer>()), ("_collider", dropCollider), ("_trailRenderer", drop.GetComponent<TrailRenderer>()));

            var slot = Make.Prefab("Inventory Slot");
            // Child creates the Count and Icon children and adds the text and image components
            // they lack.
            InventorySlot = slot.Add<InventorySlotViewer>(("_count", Child<TextMeshProUGUI>(slot, "Count")), ("_icon", Child<Image>(slot, "Icon")));

            // Both helpers use PickupLayer, DropLaunch, Gem and Pepper, which are all set above.
            PlayerPickup();
            LootRoom(dungeon);
        }

        /// <summary>
        /// Adds the English string under the key "Resource." plus the name, for example
        /// "Resource.Tomato", then fills the DisplayName and Type backing fields and _biome by
        /// name.
        /// </summary>
        static Resource Resource(string name, ResourceType type, BiomeId biome)
        {
            LocalizationSettings.AddString("UI", "Resource." + name, "en", name);
            return Define<Resource>(name, r => r.Set("<DisplayName>k__BackingField", Make.String("Resource." + name)).Set("<Type>k__BackingField", type).Set("_biome", biome));
        }

        /// <summary>
        /// chance defaults to 1, so Profile(Tomato, 1, 2) always spawns, while Profile(Cheese, 1,
        /// 1, 0.5f) does so half the time.
        /// </summary>
        public static DropProfile Profile(Resource resource, int min, int max, float chance = 1f) =>
            new() { resource = resource, amount = new MinMaxInt { min = min, max = max }, spawnChance = chance };

        /// <summary>
        /// The child keeps its local transform under the parent. An existing T is reused, so
        /// Child&lt;Transform&gt; returns the child's own Transform instead of adding one.
        /// </summary>
        static T Child<T>(GameObject parent, string name, params Type[] components) where T : Component
        {
            var child = Make.Prefab(name, components);
            child.transform.SetParent(parent.transform, false);
            return child.TryGetComponent(out T component) ? component : child.AddComponent<T>();
        }

        // The player's pickup range: a scan of the pickup layer each physics step, the pan flip and its rising sound.
        static void PlayerPickup()
        {
            var pan = Make.Prefab("Pickup Pan", typeof(Animation));
            var panVfx = pan.Add<VFXAnimation>(("_animation", pan.GetComponent<Animation>()));
            // The range is a child of the player, so it follows the player around.
            var range = Child<CircleCollider2D>(Player.gameObject, "Pickup Range");
            range.isTrigger = true;
            var sound = range.gameObject.Add<RisingInteractionSoundController>(("_audioClip", Make.Clip("Pan")));
            // The pickup manager and the pull collider below are given the same single-layer mask,
            // matching the layer of the drop prefab.
            var manager = range.gameObject.Add<PlayerPickupManager>(("PICKUP_ABLE_LAYER", (LayerMask)(1 << PickupLayer)), ("_pickupPanPrefab", panVfx), ("_pickupPanSoundController", sound));
            // The pull targets both the Pickups and PickupsWorlds flags.
            range.gameObject.Add<PickupCollider>(("_pullCollider", range), ("playerPickupManager", manager),
                ("_thingsToPull", PickupCollider.PullMask.Pickups | PickupCollider.PullMask.PickupsWorlds), ("_scanLayerMask", (LayerMask)(1 << PickupLayer)));
        }

        // The room's loot: gem chests and the recipe scroll, spice bags, and the pot the pickups fly into.
        static void LootRoom(GameObject dungeon)
        {
            GemChest = Make.Prefab("Gem Chest", typeof(SpriteRenderer), typeof(CircleCollider2D));
            var chestCollider = GemChest.GetComponent<CircleCollider2D>();
            chestCollider.isTrigger = true;
            // The chest takes damage through its trigger collider and has 10 health.
            var chest = GemChest.Add<DamageableMono>(("<MainCollider>k__BackingField", chestCollider), ("<MaxHealth>k__BackingField", 10f));
            // When the chest dies its collider is turned off, so it can't be hit again.
            GemChest.Add<DisableOnDeath>(("_killable", chest), ("_toDisable", new Behaviour[] { chestCollider }));
            // The override flags set Gem as the resource and take the amount from the chest stats
            // rather than from the 3 to 6 profile, with the visual drops compressed.
            GemChest.Add<DropLootKillable>(("_killable", chest), ("_animation", DropLaunch), ("_drops", new[] { Profile(Gem, 3, 6) }),
                ("_overrideResourceAmountFromChestStats", true), ("_overrideResource", Gem), ("_compressOverrideResourceVisualDrops", true));

            // The local variable and the RecipeScroll property refer to the same prefab.
            var scroll = RecipeScroll = Make.Prefab("Recipe Scroll", typeof(CircleCollider2D));
            var scrollCollider = scroll.GetComponent<CircleCollider2D>();
            scrollCollider.isTrigger = true;
            // The player mask is built from the player's layer as it is at build time.
            scroll.Add<RecipeUnlockFeedback>(("_collider", scrollCollider), ("_playerLayer", (LayerMask)(1 << Player.gameObject.layer)));

            var bag = Make.Prefab("Spice Bag", typeof(SpriteRenderer), typeof(CircleCollider2D), typeof(MMF_Player));
            bag.GetComponent<CircleCollider2D>().isTrigger = true;
            // A single MMF_Player serves as both the spawn feedback and the pickup feedback.
            var resourceBag = bag.Add<ResourceBag>(("<Collider>k__BackingField", bag.GetComponent<CircleCollider2D>()), ("playerLayer", (LayerMask)(1 << Player.gameObject.layer)),
                ("MMF_OnSpawn", bag.GetComponent<MMF_Player>()), ("MMF_OnPickUp", bag.GetComponent<MMF_Player>()));
            // With the current biome's spice drop in use, the 2 to 3 Pepper profile serves as the
            // base table.
            bag.Add<ResourceBagDropLoot>(("resourceBag", resourceBag), ("_animation", DropLaunch), ("_useCurrentBiomeSpiceDrop", true), ("_drops", new[] { Profile(Pepper, 2, 3) }));

            var loot = Child<Transform>(dungeon, "Loot").gameObject;
            // One rectangle, 2 by 2 inside and 6 by 3.5 outside, is shared by the chest spawner
            // and the bag spawner.
            var area = SpawnArea(Child<Transform>(loot, "Loot Area").gameObject, new RectangleSpawnArea.Rectangle { widthInternal = 2, heightInternal = 2, widthExternal = 6, heightExternal = 3.5f });
            Child<Transform>(loot, "Gem Chests").gameObject.Add<GemChestSpawner>(("_gemChestPrefab", GemChest), ("_recipeScrollPrefab", scroll), ("_spawnArea", area));
            Child<Transform>(loot, "Spice Bags").gameObject.Add<ResourceBagSpawner>(("_resourceBagPrefab", resourceBag), ("BagResource", Pepper), ("_spawnArea", area),
                ("_MMF_OnPickupGlobal", Child<MMF_Player>(loot, "Bag Pickup Feedback")));
            var pot = Child<PotPickupManager>(loot, "Pot");
            // The pot sits 5 units above the Loot object.
            pot.transform.localPosition = new Vector3(0, 5, 0);
        }

        // Every content definition of the example, resolvable by its id (as the save loads items).
        static partial void Register(ContentLookup lookup)
        {
            var all = new SerializedDictionary<Hash128, ContentDefinition>();
            // Definitions with a default Id are skipped. When two share an Id, the later one in
            // InstanceID order overwrites the earlier.
            foreach (var content in Object.FindObjectsByType<ContentDefinition>(FindObjectsSortMode.InstanceID))
                if (content.Id != default) all[content.Id] = content;
            lookup.Set("_lookup", all);
        }
    }

    // The example's scripted play of this part, printed as it happens.
    public static partial class Play
    {
        /// <summary>
        /// Empty stacks and slots whose object is missing are left out. Resources print by asset
        /// name, anything else by ToString, giving for example "3 Tomato, 1 Cheese", or "empty"
        /// when nothing is left.
        /// </summary>
        public static string Describe(in Inventory<ItemUnion> inventory)
        {
            var items = inventory.Where(s => s.stacks > 0 && s.obj).Select(s => $"{s.stacks} {(s.obj.IsResource ? s.obj.resource.name : s.obj.ToString())}").ToArray();
            return items.Length == 0 ? "empty" : string.Join(", ", items);
        }

        // What a bank view shows: the icon and count of each of its active slots.
        public static string Shows(ResourceBankViewer bank)
        {
            // GetComponentsInChildren skips inactive objects by default, so only active slots are
            // listed, each as its count text followed by its icon's name.
            var slots = bank.GetComponentsInChildren<InventorySlotViewer>().Select(v => $"{v.GetComponentInChildren<TextMeshProUGUI>().text} {v.IconSprite?.name}").ToArray();
            return slots.Length == 0 ? "nothing" : string.Join(", ", slots);
        }

        // The drops lying in the room, not yet picked up, away from the exit door (which would end the room).
        static ResourceDrop[] DropsOnTheFloor() => PickupsManager.Instance.Values.OfType<ResourceDrop>()
            .Where(d => d && d.IsActive && !d.Grabbed && d.transform.position.y < 3.5f).ToArray();

        // Walks to the nearest drops until they are in the pickup range, and lets them fly to the pot.
        static void CollectDrops(int count)
        {
            var player = PlayerManager.Instance.transform;
            for (int i = 0; i < count; i++)
            {
                // The floor is queried again on every pass, so drops pulled in by earlier walks
                // are no longer counted. count is only an upper bound, because the loop stops as
                // soon as nothing is left.
                var drop = DropsOnTheFloor().OrderBy(d => (d.transform.position - player.position).sqrMagnitude).FirstOrDefault();
                if (!drop) break;
                // A walk ends once the drop is gone, grabbed or within 1 unit of the player, and
                // the last argument, 2, is passed to Walk alongside that check.
                Walk(player, () => drop.transform.position, 1f, () => !drop.IsActive || drop.Grabbed || Vector2.Distance(drop.transform.position, player.position) <= 1f, 2f);
            }
            // The second at the end lets the pulled drops finish their flight.
            Host.RunSeconds(1f);
        }

        public static void Loot()
        {
            var run = RunManager.Instance;
            var player = PlayerManager.Instance.transform;
            int pickups = 0;
            void PickedUp(IPickupAble _) => pickups++;
            // The handler counts every pickup made anywhere while this part runs, and it is
            // removed below so that later parts don't keep adding to the count.
            PlayerPickupManager.OnPickUpStatic += PickedUp;

            // Both null checks keep this step from failing when no spawner exists or no bag is
            // active.
            var bag = ResourceBagSpawner.Instance ? ResourceBagSpawner.Instance.Values.FirstOrDefault(b => b && b.IsActive) : null;
            if (bag)
            {
                Report.Line($"spice bag at {At(bag.transform.position)}: walking onto it");
                Walk(player, () => bag.transform.position, 0.3f, seconds: 5f);
                Host.RunFrames(30);
                CollectDrops(2);
            }

            // An enemy is hunted only when the floor is empty, which avoids stacking new drops
            // onto ones already lying there.
            var enemy = DropsOnTheFloor().Length == 0 ? Nearest() : null;
            if (enemy)
            {
                Report.Line($"walking up to {Name(enemy)} at {At(enemy.transform.position)}");
                Walk(player, () => Hunt(enemy), 2.5f, seconds: 2f);
                Host.RunUntil(() => !Alive(enemy), 90);
                Host.RunFrames(30);
            }
            var drops = DropsOnTheFloor();
            // Amounts are summed as long and grouped by resource name, so drops of 2 and 1 Tomato
            // show as "3 Tomato".
            Report.Line(drops.Length == 0 ? "nothing on the floor" : $"on the floor: {drops.Length} drop(s) of {string.Join(", ", drops.GroupBy(d => d.Resource.name).Select(g => $"{g.Sum(d => (long)d.Amount)} {g.Key}"))}");
            CollectDrops(3);

            // The chest is the first DropLootKillable whose damageable is still enabled, meaning
            // it is not yet broken.
            var chest = Object.FindObjectsByType<DropLootKillable>(FindObjectsSortMode.InstanceID).Select(c => c.GetComponent<DamageableMono>()).FirstOrDefault(c => c.enabled);
            if (chest)
            {
                Report.Line($"gem chest at {At(chest.transform.position)}: walking up to it");
                Walk(player, () => chest.transform.position, 2f, seconds: 3f);
                // The damageable is switched off once the chest dies, which is what ends this
                // wait.
                Host.RunUntil(() => !chest.enabled, 60);
                Host.RunFrames(30);
                CollectDrops(2);
            }
            // The handler is removed before the summary is written, so pickups made later are not
            // counted.
            PlayerPickupManager.OnPickUpStatic -= PickedUp;
            Report.Line($"{pickups} pickups flew to the pot; this round: {Describe(run.ResourcesCollectedInRound)}; HUD bank shows {Shows(UI("HUD Bank").GetComponent<ResourceBankViewer>())}, bags counter {Text("Golden Counter")}");
        }
    }
}
