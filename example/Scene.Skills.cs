using System.Linq;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.Progression;
using JalteRio.ChefKnight.UI;
using JalteRio.ChefKnight.UI.SkillTree;
using JalteRio.Utils;
using LitMotion;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using SkillTree = JalteRio.ChefKnight.Progression.SkillTree;
using SkillTreeView = JalteRio.ChefKnight.UI.SkillTree.SkillTree;

namespace ChefKnight.Example
{
    // J14 and J15, the skill tree, stats and run buffs: scene objects, assets and prefabs.
    public static partial class GameScene
    {
        public static GameObject UpgradeScreen { get; private set; }
        public static SkillTreeView SkillTreeView { get; private set; }
        public static RunBuffHudView RunBuffHud { get; private set; }
        public static InteractionModule UpgradeTable;
        public static GameObject KnifeRack { get; private set; }

        static void BuildSkills(GameObject systems)
        {
            systems.Add<RunBuffManager>();

            // The run HUD's buff list, the damage buff in its own slot, and the buff popups.
            var hud = Make.UI("Run Buff HUD", Canvas.transform);
            var entries = Make.UI("Buff Entries", hud.transform);
            var damageSlot = Make.UI("Damage Buff Slot", hud.transform);
            RunBuffHud = hud.Add<RunBuffHudView>(("_entryPrefab", Content.RunBuffEntry), ("_entriesParent", entries.transform), ("_damageBuffSlot", damageSlot.transform));
            Make.UI("Buff Numbers", Canvas.transform).Add<BuffNumbersSpawner>(("_prefab", Content.BuffNumber), ("defaultCapacity", 8));

            // The upgrade screen: the skill tree in a zoomable scroll view, one SkillView per node and the arrows from their parents.
            UpgradeScreen = Make.UI("Upgrade Screen", Canvas.transform, active: false);
            var scroll = Make.UI("Skill Tree Scroll", UpgradeScreen.transform);
            var viewport = Make.UI("Viewport", scroll.transform);
            var content = Make.UI("Skill Tree", viewport.transform);
            var arrows = Make.UI("Arrows", content.transform);
            var scrollRect = scroll.Add<ScrollRect>(("m_Content", content.transform), ("m_Viewport", viewport.transform));
            scroll.Add<UIZoomScroll>(("_scrollRect", scrollRect));
            scroll.Add<ScrollRectControllerInput>(("_scrollRect", scrollRect));
            var views = new ViewAbleCollection<SkillView, RectTransform, SkillViewData>().Set("_views", Content.SkillTree.Select(node => SkillView(node.Value, content.transform)).ToList());
            var arrowViews = new ViewAbleCollection<ParentArrow, RectTransform, ParentArrowViewData>()
                .Set("_prefab", Content.ArrowPrefab).Set("_container", (RectTransform)arrows.transform);
            SkillTreeView = content.Add<SkillTreeView>(("_skillTree", Content.SkillTree), ("_skillViews", views), ("_arrowViews", arrowViews), ("_scrollRect", scrollRect));
            // A purchase pops the tree and the bought node from a little larger back to their size; a node that appears grows from nothing after its arrow fills.
            var pop = new SerializableMotionSettings<Vector2, NoOptions> { StartValue = new Vector2(1.1f, 1.1f), EndValue = Vector2.one, Duration = 0.2f };
            var appear = new SerializableMotionSettings<Vector2, NoOptions> { StartValue = Vector2.zero, EndValue = Vector2.one, Duration = 0.25f };
            var fill = new SerializableMotionSettings<float, NoOptions> { StartValue = 0f, EndValue = 1f, Duration = 0.3f };
            content.Add<SkillTreeAnimations>(("_skillTree", SkillTreeView), ("_parent", content.transform), ("_parentMotion", pop), ("_skillPurchaseMotion", pop),
                ("_childrenAppearMotion", appear), ("_arrowAppearAnimation", fill), ("_lockedChildArrowRevealAnimation", fill));
            KitchenUI.Set("_upgradeScreen", (RectTransform)UpgradeScreen.transform);

            // The upgrade table at the kitchen's end: interacting opens the upgrade screen; the interact key closes it.
            Station("Upgrade Table", Kitchen.transform, 8.5f, 0.2f, out UpgradeTable);
            UpgradeTable.OnInteractStarted.AddListener(KitchenUI.ToggleUpgradesPanel);

            // Beside it a knife rack shows sharpened knives once the stats have the sharper blade.
            var rack = Make.Object("Knife Rack", Kitchen.transform);
            KnifeRack = Make.Object("Sharpened Knives", rack.transform, active: false);
            rack.Add<SetActiveStatCondition>(("_toActivate", KnifeRack),
                ("_stat", new Skill.StatDelta { statType = Content.Stat("weapon.baseDamage"), statInt = Content.BaseStats.Stats.weapon.baseDamage + 1 }));

            // The skill tooltip: cost and stat change of the hovered or selected skill.
            var tooltipRoot = Make.UI("Tooltip", Canvas.transform);
            var tooltip = Make.UI("Tooltip View", tooltipRoot.transform, active: false);
            var layout = Make.UI("Layout", tooltip.transform);
            var costIconParent = Make.UI("Cost Icon", layout.transform);
            var tooltipView = tooltip.Add<TooltipView>(
                ("_maxLevel", Make.String("Skill.MaxLevel")),
                ("titleText", Make.Text("Title", layout.transform)),
                ("description", Make.Label("Description", layout.transform)),
                ("statValueComparison", Make.Text("Stat Comparison", layout.transform)),
                ("cost", Make.Text("Cost", layout.transform)),
                ("costIconParent", costIconParent),
                ("costIcon", costIconParent.AddComponent<Image>()),
                ("layoutGroupTransform", layout.transform),
                ("mmfOnPurchase", tooltip.AddComponent<MMF_Player>()));
            tooltipRoot.Add<TooltipController>(("_toolip", tooltipView));
        }

        // A node's button in the scene: a click buys its next level; hovering or selecting it shows the tooltip.
        static SkillView SkillView(in Skill skill, Transform parent)
        {
            var go = Make.UI(skill.icon.name, parent);
            var button = go.Add<Button>();
            var view = go.Add<SkillView>(
                ("_button", button),
                ("_icon", Make.UI("Icon", go.transform).AddComponent<Image>()),
                ("_iconBackground", go.AddComponent<Image>()),
                ("_affordableBackgroundSprite", Make.Sprite("Affordable")),
                ("_unAffordableBackgroundSprite", Make.Sprite("Unaffordable")),
                ("_fullyBoughtBackgroundSprite", Make.Sprite("Fully Bought")),
                ("_hidden", Make.UI("Hidden", go.transform, active: false)));
            go.Add<DisplayTooltipOnHover>(("skillView", view));
            button.onClick.AddListener(view.TryPurchase);
            return view;
        }
    }

    public static partial class Content
    {
        public static RunBuffDefinition DamageBuff { get; private set; }
        public static RunBuffHudEntryView RunBuffEntry { get; private set; }
        public static BuffNumber BuffNumber { get; private set; }
        public static ParentArrow ArrowPrefab { get; private set; }

        // The authored tree: knives that hit harder (two levels), and behind them faster knives and a heartier chef; in both locales.
        static partial void Skills(SkillTree tree)
        {
            Strings("Skill.MaxLevel", "Max level", "Niveau max");
            var root = new Tree<Skill>.NodeHandle(tree, -1);
            Tree<Skill>.Add(root, Skill(("Sharp Knives", "Couteaux aiguisés"), ("+{value} damage per knife", "+{value} dégâts par couteau"), "weapon.baseDamage", 1, Vector2.zero, 10, 20));
            Tree<Skill>.Add(tree[0], Skill(("Quick Hands", "Mains agiles"), ("+{value} knives per second", "+{value} couteaux par seconde"), "weapon.meleeAttackSpeed", 0.5f, new Vector2(0, 150), 15));
            Tree<Skill>.Add(tree[0], Skill(("Hearty Stew", "Ragoût copieux"), ("+{value} heart", "+{value} cœur"), "player.health", 1, new Vector2(150, 0), 25));
        }

        // A string of a table, in both locales.
        static void Strings(string key, string en, string fr, string table = "UI")
        {
            LocalizationSettings.AddString(table, key, "en", en);
            LocalizationSettings.AddString(table, key, "fr", fr);
        }

        // A node: its name and description, the stat it changes by how much a level, where it sits and its gold cost per level.
        static Skill Skill((string en, string fr) name, (string en, string fr) description, string stat, float amount, Vector2 position, params ulong[] goldPerLevel)
        {
            string key = "Skill." + name.en.Replace(" ", "");
            Strings(key, name.en, name.fr);
            Strings(key + ".Description", description.en, description.fr);
            var delta = new Skill.StatDelta { statType = Stat(stat) };
            if (delta.statType.IsFloat) delta.statFloat = amount;
            else delta.statInt = (int)amount;
            return new Skill
            {
                name = Make.String(key),
                description = Make.String(key + ".Description"),
                icon = Make.Sprite(name.en),
                costPerLevel = goldPerLevel.Select(gold => new StackedObject<Resource>(Gold, gold)).ToArray(),
                costPerBiomeStage = goldPerLevel.Select(_ => SkillPlannedBiomeStage.Biome1).ToArray(), // each level planned for the first biome (UnlockEverything maxes by it)
                stat = delta,
                position = position,
            };
        }

        // A stat field picked by its path, as the inspector's stat picker stores it.
        public static StatType Stat(string path)
        {
            var stat = new StatType().Set("_fieldName", path);
            stat.Validate();
            return stat;
        }

        static BaseStats.BuffDefinitions RunBuffs()
        {
            DamageBuff = Host.CreateAsset<RunBuffDefinition>("Damage Buff", d => d
                .Set("_icon", Make.Sprite("Damage Buff")).Set("_tint", new Color(1f, 0.5f, 0.3f, 1f)).Set("_statType", Stat("weapon.baseDamage")));
            return new BaseStats.BuffDefinitions { baseDamageBuffDefinition = DamageBuff };
        }

        static void SkillsContent()
        {
            var entry = Make.Prefab("Run Buff Entry", typeof(RectTransform));
            RunBuffEntry = entry.Add<RunBuffHudEntryView>(("_icon", entry.AddComponent<Image>()), ("_amountText", Make.Text("Amount", entry.transform)));

            var number = Make.Prefab("Buff Number", typeof(RectTransform), typeof(TextMeshProUGUI));
            var animation = Host.CreateAsset<FloatingNumberAnimationConfig>("Buff Number Animation", a => a.Set("_animation",
                new FloatingNumberAnimationConfig.Animation { movement = new MinMax2(new Vector2(0, 1), new Vector2(0, 1.5f)), maximumScale = 1.2f, duration = 0.8f }));
            BuffNumber = number.Add<BuffNumber>(("_text", number.GetComponent<TextMeshProUGUI>()), ("_config", animation), ("_image", Make.UI("Icon", number.transform).AddComponent<Image>()));

            ArrowPrefab = Make.Prefab("Parent Arrow", typeof(RectTransform)).Add<ParentArrow>();

            // Each golden slime bag picked up in a run adds to the damage boost for the rest of the run.
            var stats = BaseStats.Stats;
            stats.resourceBags.damageBoostPerBag = 1;
            BaseStats.Set("_stats", stats);

            // The golden slime boosts ride on the player (beside its adrenaline and stat-triggered rewards).
            Player.gameObject.Add<GoldenSlimeBoostsManager>(("damageBoostIcon", Make.Sprite("Damage Boost")), ("ingredientDropBoostIcon", Make.Sprite("Drop Boost")));

            // A gem chest broken in a run grants its run buff (and adrenaline), as the chest stats say.
            GemChest.Add<RunBuffSourceOnDeath>(("_killable", GemChest.GetComponent<DamageableMono>()));
        }
    }

    // The example's scripted play of this part, printed as it happens.
    public static partial class Play
    {
        static byte[] Levels => SaveDataHandler.Instance.data.skillLevels;

        public static string SkillLevels()
        {
            var bought = Content.SkillTree.Where(n => Levels[n] > 0).Select(n => $"{n.Value.icon.name} level {Levels[n]}").ToArray();
            return bought.Length == 0 ? "none" : string.Join(", ", bought);
        }

        public static string StatsLine()
        {
            var stats = PlayerStatsManager.Instance.Stats;
            string knife = RunManager.Instance.RoundInProgress ? $", knife damage {stats.weapon.GetEffectiveDamage(ProjectileType.ThrowingKnife)}" : "";
            return $"stats: base damage {stats.weapon.baseDamage}{knife}, knives per second {stats.weapon.meleeAttackSpeed:0.##}, hearts {stats.player.health}";
        }

        // Each node's state as its SkillView shows it.
        static string TreeLine() => string.Join(", ", GameScene.SkillTreeView.SkillViews.ToArray().Select(v =>
            $"{v.name} {(!v.gameObject.activeSelf ? "hidden" : !v.IsBuyable ? "locked" : v.IsFullyBought ? "maxed" : v.View.GetLevel() > 0 ? $"bought (level {v.View.GetLevel()})" : "available")}"));

        public static void Skills()
        {
            static ulong Gold() => PlayerInventory.Instance[Content.Gold];

            // The upgrade table opens the skill tree; the first node is selected and its tooltip shows.
            WalkToStation(GameScene.UpgradeTable);
            Interact();
            Host.RunSeconds(0.5f);
            Report.Line($"upgrade screen open: {GameScene.UpgradeScreen.activeSelf}; tree: {TreeLine()}; knife rack shows sharpened knives: {GameScene.KnifeRack.activeSelf}");
            Report.Line($"arrows drawn: {string.Join(", ", GameScene.SkillTreeView.ArrowViews.ToArray().Where(a => a.isActiveAndEnabled).Select(a => $"{a.View.parent.name} -> {a.View.child.name} ({a.points.Length} points)"))}");
            Report.Line($"tooltip{(UI("Tooltip View").activeInHierarchy ? "" : " (hidden)")} '{Text("Title")}': {Text("Description")}; stat {Text("Stat Comparison")}; cost {Text("Cost")}");
            var zoom = GameScene.UpgradeScreen.GetComponentInChildren<UIZoomScroll>();
            zoom.OnScroll(new PointerEventData(EventSystem.current) { scrollDelta = new Vector2(0f, 2f) });
            Report.Line($"mouse wheel on the tree: zoom {zoom.Content.localScale.x:0.00}");

            // A click buys the node's next level with the gold the sale earned; clicking on buys more until the wallet or the levels run out.
            Program.Click("Sharp Knives");
            Host.RunSeconds(0.5f);
            Report.Line($"saved levels [{string.Join(", ", Levels)}]; skills bought {GameManager.Instance.GameplayStatistics.TotalSkillsBought}; {StatsLine()}");
            Report.Line($"tree: {TreeLine()}; shown at scale {GameScene.SkillTreeView.transform.localScale.x:0.00}; knife rack shows sharpened knives: {GameScene.KnifeRack.activeSelf}");
            var costs = Content.SkillTree[0].Value.costPerLevel;
            while (true)
            {
                int level = Levels[0];
                ulong gold = Gold();
                Program.Click("Sharp Knives");
                Host.RunFrames(2);
                if (Levels[0] > level) continue;
                Report.Line($"refused: {(level >= costs.Length ? $"level {level} is the last" : $"level {level + 1} costs {costs[level].stacks} gold, the wallet holds {gold}")}; level {Levels[0]}");
                break;
            }

            // The interact key closes the upgrade screen.
            Interact();
            Report.Line($"upgrade screen open: {GameScene.UpgradeScreen.activeSelf}");

            // The next run: the bought skill is in the stats; a gem chest broken grants a run buff shown in the HUD until the run ends.
            StartRunFromLevelSelect();
            Host.RunSeconds(0.5f);
            Report.Line($"run started; {StatsLine()}");
            var chest = Object.FindObjectsByType<RunBuffSourceOnDeath>(FindObjectsSortMode.InstanceID).Select(c => c.GetComponent<DamageableMono>()).FirstOrDefault(c => c.enabled);
            if (chest)
            {
                Report.Line($"gem chest at {At(chest.transform.position)}, {chest.CurrentHP:0} hp");
                WalkTo(chest.transform.position, () => { AimAt(chest.transform.position); return !chest.enabled; });
                Host.RunFrames(10);
            }
            Report.Line($"HUD buffs: {HudBuffs()}; buff popups showing: {string.Join(", ", Object.FindObjectsByType<BuffNumber>(FindObjectsSortMode.InstanceID).Select(n => n.GetComponent<TMP_Text>().text))}; adrenaline active {PlayerManager.Instance.AdrenalineBoostManager.IsActive}; {StatsLine()}");
            Host.RunSeconds(3.5f);

            // The pause menu's End Level ends the run: the buffs are gone from the stats and the HUD; the death screen leads back to the kitchen.
            EndRunBackToKitchen(() => Report.Line($"run over; HUD buffs: {HudBuffs()}; {StatsLine()}"));
        }

        static string HudBuffs()
        {
            var entries = GameScene.RunBuffHud.GetComponentsInChildren<RunBuffHudEntryView>();
            return entries.Length == 0 ? "none" : string.Join(", ", entries.Select(e => $"{e.transform.parent.name}: {e.GetComponentInChildren<TMP_Text>().text}"));
        }
    }
}
