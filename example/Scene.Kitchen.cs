/*
 * Builds the kitchen of an example scene in code, fills it with recipes and assets, then plays
 * through it. GameScene.BuildKitchen lays out the stations along one line and creates the chef,
 * pot, seasoner, shop and goblin assistant, wiring each component's fields by name.
 * Content.KitchenContent defines the recipes, the base cooking stats and the prefabs and assets
 * that those components point at, so it has to run before BuildKitchen reads Content. Play.Kitchen
 * then drives one dish from recipe choice to sale, using the static properties and station modules
 * that BuildKitchen stored, and reports each step.
 */
using System.Linq;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using JalteRio.ChefKnight.Visuals;
using JalteRio.Utils;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace ChefKnight.Example
{
    // J11, J12 and J13, cooking, seasoning and selling: scene objects, assets and prefabs.
    // The kitchen is a row of stations the chef walks along: recipe book, pot and its counter, seasoner and its counter, shop.
    public static partial class GameScene
    {
        /// <summary>
        /// These are set only by code in GameScene and read by Play.Kitchen; they stay null until
        /// BuildKitchen has run.
        /// </summary>
        public static KitchenUIManager KitchenUI { get; private set; }
        public static PlayerKitchenController Chef { get; private set; }
        public static Cooker Pot { get; private set; }
        public static Seasoner Seasoner { get; private set; }
        public static DishSeller Shop { get; private set; }
        /// <summary>
        /// Filled by BuildRecipeBook, which runs inside BuildKitchen before the loop that gives
        /// each button the pot.
        /// </summary>
        public static RecipeSelectionButton[] RecipeButtons { get; private set; }
        /// <summary>
        /// Each module is filled through Station's out parameter; Play.Kitchen walks the chef to
        /// these and interacts with them.
        /// </summary>
        public static InteractionModule LevelSelectStation, RecipeBookStation, PotStation, PotCounter, SeasonerStation, SeasonerCounter, ShopStation;

        /// <summary>
        /// Needs a systems object that already carries a GameManager with a BiomeSelection, because
        /// both are read before anything is built.
        /// </summary>
        static void BuildKitchen(GameObject systems)
        {
            // Always there: the recipes (a recipe scroll found in a run unlocks the next) and the kitchen panels' input lock
            // (its upgrade screen is the skill tree's, set by BuildSkills).
            systems.Add<KitchenManager>(("_recipes", new[] { Content.TomatoSoup, Content.CheesePie }));
            // The explicit cast needs the biome selection to be a UI object; a plain Transform
            // would throw InvalidCastException here.
            var levelSelect = (RectTransform)systems.GetComponent<GameManager>().BiomeSelection.transform;
            // The level select panel is handed over so that the Level Select station's interaction
            // can toggle it.
            KitchenUI = systems.Add<KitchenUIManager>(("_levelSelectionPanel", levelSelect));

            // Every station is placed by a local x under this transform, so moving the kitchen
            // moves the whole row.
            var kitchen = Kitchen.transform;
            // The level select by the kitchen's door: interacting opens it (its biome buttons and start button are BuildRun's and BuildAudio's).
            Station("Level Select", kitchen, -8.5f, 0.2f, out LevelSelectStation);
            LevelSelectStation.OnInteractStarted.AddListener(KitchenUI.ToggleLevelSelectPanel);
            Chef = BuildChef(kitchen);
            // The chef is stored into the GameManager by field name after BuildChef, so the chef
            // has to exist first.
            systems.GetComponent<GameManager>().Set("<PlayerKitchenController>k__BackingField", Chef);
            Make.Object("Dishes Pool", kitchen).Add<ItemsVisualsPool>(("_dishPrefab", Content.DishVisual));
            Make.Object("Customers Pool", kitchen).Add<CustomersPool>();
            // The spawner starts its pool with a default capacity of 8 sale numbers.
            Make.Object("Resource Numbers", kitchen).Add<ResourceNumbersSpawner>(("_prefab", Content.SaleNumber), ("defaultCapacity", 8));
            var ui = Make.UI("Kitchen UI", kitchen);
            ui.Add<Canvas>();

            // The pot takes the ingredients; its counter holds the cooked dishes; the goblin assistant throws them on when unlocked.
            var potObject = Station("Pot", kitchen, -3.5f, 0.1f, out PotStation);
            var counter = Station("Pot Counter", kitchen, -1.5f, 0.2f, out PotCounter);
            var recipeBookObject = Station("Recipe Book", kitchen, -6f, 0f, out RecipeBookStation);
            // The book is a toggle station, so Play.Kitchen opens it with one interaction and
            // closes it with the next.
            RecipeBookStation.Set("_isToggle", true);
            var seasonerObject = Station("Seasoner", kitchen, 1.5f, 0.3f, out SeasonerStation);
            var seasonerCounter = Station("Seasoner Counter", kitchen, 3.5f, 0.2f, out SeasonerCounter);
            var shopObject = Station("Shop", kitchen, 6f, 0.2f, out ShopStation);

            // SlotViewer returns the viewer, so the Slider is added to the same object afterwards
            // and set as its loading bar.
            var dishBlock = SlotViewer(Make.UI("Dish Block", ui.transform));
            dishBlock.Set("_loadingBar", dishBlock.gameObject.Add<Slider>());
            var cookingBlocks = IngredientsViewer("Cooking Blocks", ui.transform);
            // Besides the book, this fills RecipeButtons and returns the book's ingredient viewer,
            // which the Cooker receives as _recipeBlocks next to its own cooking blocks.
            var recipeBook = BuildRecipeBook(recipeBookObject, ui.transform, out var bookIngredients);
            // Tomato Soup is the default recipe, and the input and output flights share the one
            // FlyingItem asset.
            Pot = potObject.Add<Cooker>(
                ("_cookingBlocks", cookingBlocks), ("_recipeBlocks", bookIngredients), ("_dishBlock", dishBlock),
                ("_foodTowerController", Tower("Cooked Dishes", counter.transform)), ("_interactionModule", PotCounter),
                ("_cookingAmbientSound", potObject.Add<AudioSource>()), ("defaultRecipe", Content.TomatoSoup),
                ("_capacityFullText", Make.Text("Pot Counter Full", ui.transform)),
                ("_launchPosition", Make.Object("Launch Position", potObject.transform).transform),
                ("_inputAnimation", Content.FlyingItem), ("_outputAnimation", Content.FlyingItem));
            potObject.Add<CookerInteractionBinder>(("_cooker", Pot), ("_interactionModule", PotStation));
            // The book and its buttons were built before the Cooker existed, so they are given it
            // only now.
            recipeBook.Set("_cooker", Pot);
            foreach (var button in RecipeButtons) button.Set("_cooker", Pot);
            // Both helpers look up the Cooker (and Stirring also the InteractionModule) with
            // GetComponent on the pot, so they must run after Pot is added; the module found is
            // the pot station's.
            PotVisuals(potObject);
            Stirring(potObject, ui.transform);

            // The seasoner and shop are built before the goblin, whose automation takes references
            // to both.
            Seasoner = BuildSeasoner(seasonerObject, seasonerCounter, ui.transform);
            Shop = BuildShop(shopObject);

            // The goblin assistant: chatters when the chef comes near, and when its work starts, ends or a throw lands.
            var goblin = Make.Object("Goblin Assistant", potObject.transform);
            // A trigger rather than a solid collider, so the chef can walk through it while its
            // proximity is still noticed.
            goblin.Add<BoxCollider2D>().isTrigger = true;
            var chatter = goblin.Add<GoblinAssistantReactiveAudio>(("_audioSource", goblin.Add<AudioSource>()), ("_proximityClips", new[] { Make.Clip("Goblin Hello") }),
                ("_workStartClips", new[] { Make.Clip("Goblin On It") }), ("_workFinishedClips", new[] { Make.Clip("Goblin Done") }), ("_throwAccentClips", new[] { Make.Clip("Goblin Hup") }));
            // One component feeds the pot's output on to the seasoner and shop; it plays the throw
            // clip itself and sends its work and throw cues through the chatter component.
            goblin.Add<CookerOutputAutomation>(("_cooker", Pot), ("_seasoner", Seasoner), ("_shop", Shop),
                ("_assistantAnimator", goblin.Add<Animator>()), ("_assistantReactiveAudio", chatter),
                ("_foodParentTransform", Make.Object("Goblin Food", goblin.transform).transform), ("_playSoundOnThrow", true), ("_audioClip", Make.Clip("Goblin Throw")));

        }

        // The chef: walks by the player's input, carries dishes on a stack above its head.
        static PlayerKitchenController BuildChef(Transform kitchen)
        {
            // Built under the kitchen like the stations, so positions are in the same local space.
            var chef = Make.Object("Chef", kitchen);
            chef.Add<Rigidbody2D>();
            // A 0.4 radius keeps the chef's body well inside a station's 1.2-wide trigger.
            chef.Add<CircleCollider2D>().radius = 0.4f;
            var animator = chef.Add<Animator>();
            // The same Animator goes to the movement and to the controller, so both drive one
            // animation state; speed is overridden to 4.
            var movement = chef.Add<PlayerMovement>(("animator", animator), ("spriteRenderer", chef.Add<SpriteRenderer>()), ("overrideMovementSpeed", 4f));
            // The carried stack is placed at height 1, above the default tower height of 0.5, so
            // dishes sit over the chef's head.
            return chef.Add<PlayerKitchenController>(("_foodTowerController", Tower("Carried Food", chef.transform, 1f)),
                ("_OnDishTakenFeedback", chef.Add<MMF_Player>()), ("_playerAnimator", animator),
                ("_addItemAnimation", Content.FlyingItem), ("_playerMovement", movement));
        }

        // A place the chef interacts with: a trigger, its interaction module and its input prompt.
        static GameObject Station(string name, Transform kitchen, float x, float cooldown, out InteractionModule module)
        {
            var go = Make.Object(name, kitchen);
            // Only x is set; y and z stay 0, so every station stands on one line.
            go.transform.localPosition = new Vector3(x, 0f, 0f);
            var trigger = go.Add<BoxCollider2D>();
            trigger.isTrigger = true;
            // Each trigger is 1.2 wide and 2 tall around the station's centre.
            trigger.size = new Vector2(1.2f, 2f);
            // Cooldowns differ per station: 0 for the recipe book, 0.1 for the pot, 0.3 for the
            // seasoner and 0.2 for the others. The prompt starts inactive.
            module = go.Add<InteractionModule>(("_baseInteractionCooldown", cooldown),
                ("_interactionIndicator", Make.UI("Prompt", go.transform, active: false).AddComponent<Image>()));
            return go;
        }

        /// <summary>
        /// Makes a stacking point for dishes at the given height above the parent; ItemTowerSpacer
        /// works on the same tower.
        /// </summary>
        static ItemTower Tower(string name, Transform parent, float height = 0.5f)
        {
            var go = Make.Object(name, parent);
            go.transform.localPosition = new Vector3(0f, height, 0f);
            // The tower's own object serves as both _parent and _table, so stacked items are
            // placed relative to this point.
            var tower = go.Add<ItemTower>(("_itemPrefab", Content.DishVisual), ("_parent", go.transform), ("_table", go.transform));
            go.Add<ItemTowerSpacer>(("_tower", tower));
            return tower;
        }

        // A station's slot, shown even when empty.
        static CookerInventorySlotViewer SlotViewer(GameObject go) => go.Add<CookerInventorySlotViewer>(
            ("_count", Make.Text("Count", go.transform)), ("_icon", Make.UI("Icon", go.transform).AddComponent<Image>()),
            ("_disableWhenEmpty", false), ("_goodColor", new Color(0f, 1f, 0f, 1f)), ("_badColor", Color.red));

        // The ingredients of the pot's recipe, one slot each with "+" signs between them.
        static CookerInventoryViewer IngredientsViewer(string name, Transform parent)
        {
            var go = Make.UI(name, parent);
            // Slots are made from Content.IngredientSlot, so KitchenContent must have run; the
            // layout group lines them up horizontally.
            var slots = new ViewAbleCollection<CookerInventorySlotViewer, LayoutGroup, (Cooker cooker, InventorySlotHandle slot)>()
                .Set("_prefab", Content.IngredientSlot).Set("_container", go.Add<HorizontalLayoutGroup>());
            // Three plus signs, "Plus 0" to "Plus 2", are enough to separate up to four slots;
            // each recipe here has two ingredients, so one sign between them is enough.
            var plus = Enumerable.Range(0, 3).Select(i => Make.Text($"Plus {i}", go.transform).transform).ToArray();
            return go.Add<CookerInventoryViewer>(("_resourceViews", slots), ("_plusSigns", plus));
        }

        // The recipe book: a button per recipe (locked ones greyed out), the chosen recipe's details and ingredients.
        static RecipeSelector BuildRecipeBook(GameObject station, Transform ui, out CookerInventoryViewer ingredients)
        {
            // The book gets its own nested Canvas, and its RectTransform is passed on as the
            // book's bounds.
            var canvas = Make.UI("Recipe Book Canvas", ui).Add<Canvas>();
            var scroll = Make.UI("Recipes Scroll", canvas.transform);
            var viewport = Make.UI("Viewport", scroll.transform);
            var grid = Make.UI("Recipes", viewport.transform).Add<GridLayoutGroup>();
            // m_Content and m_Viewport are the ScrollRect's own serialized field names, set
            // directly to the grid and viewport.
            var scrollRect = scroll.Add<ScrollRect>(("m_Content", grid.transform), ("m_Viewport", viewport.transform));
            // The buttons follow the same two recipes, in the same order, as the KitchenManager's
            // list.
            RecipeButtons = new[] { Content.TomatoSoup, Content.CheesePie }.Select(recipe =>
            {
                var go = Make.UI($"Recipe {recipe.name}", grid.transform);
                var button = go.Add<Button>();
                var selection = go.Add<RecipeSelectionButton>(("image", go.Add<Image>()), ("lockImage", Make.UI("Lock", go.transform).AddComponent<Image>()),
                    ("showLock", true), ("button", button), ("_highlightOverlay", Make.UI("Highlight", go.transform, active: false)));
                // A click is passed on to the selection component's OnPointerClick, so a Button
                // click and a pointer click take the same path.
                button.onClick.AddListener(selection.OnPointerClick);
                return selection;
            }).ToArray();
            var tabs = Make.UI("Tabs", canvas.transform);
            // One category tab only, matching the Meadow biome that every recipe is given in
            // Recipe.
            var tab = Make.UI("Meadow Tab", tabs.transform).Add<RecipeCategoryToggle>(("_disabledObject", Make.UI("Tab Disabled", tabs.transform)));
            ingredients = IngredientsViewer("Recipe Ingredients", canvas.transform);
            var nameEvent = Make.Label("Recipe Name", canvas.transform);
            // The module looked up here is the one Station added to the book object, so the book
            // opens from the book station.
            return station.Add<RecipeSelector>(("_recipeBookCanvas", canvas), ("_toggleGroup", tabs.Add<ToggleGroup>()), ("_categoryTabs", new[] { tab }),
                ("_ingredientsView", ingredients), ("_interactionModule", station.GetComponent<InteractionModule>()),
                ("_exclamationMark", Make.Text("New Recipe Mark", ui)), ("_recipeBookBounds", (RectTransform)canvas.transform),
                ("_scrollRect", scrollRect), ("_layoutGroup", grid), ("_detailRecipeName", nameEvent),
                ("_detailRecipeImage", Make.UI("Recipe Image", canvas.transform).AddComponent<Image>()), ("_detailRecipePrice", Make.Text("Recipe Price", canvas.transform)));
        }

        // The flame under the pot, the boiling water and the splash of an ingredient falling in.
        static void PotVisuals(GameObject pot)
        {
            var flame = Make.Object("Flame", pot.transform);
            var water = Make.Object("Water", pot.transform);
            // The flame has two sprites and one Light2D; the water's wave speed is given 0.2 and 1
            // and its boil rate 0 and 1.
            pot.Add<PotVisuals>(("_cooker", pot.GetComponent<Cooker>()),
                ("_flame", new PotVisuals.Flame { parent = flame, renderer = flame.Add<SpriteRenderer>(), lights = new[] { flame.Add<Light2D>() }, sprites = new[] { Make.Sprite("Flame 1"), Make.Sprite("Flame 2") } }),
                ("_splash", Make.Object("Splash", pot.transform).Add<ParticleSystem>()),
                ("_water", new PotVisuals.Water { renderer = water.Add<SpriteRenderer>(), steam = Make.Object("Steam", water.transform).Add<ParticleSystem>(), waveSpeed = new MinMax(0.2f, 1f), boilRate = new MinMax(0f, 1f) }));
        }

        // The stirring minigame: left and right stir inputs in turn rock the ladle and the pot.
        static void Stirring(GameObject pot, Transform ui)
        {
            var panel = Make.UI("Stirring", ui);
            // Needs InputListener.Instance to exist when this runs; four separate feedback players
            // are added to the pot for the left, right, stir sound and dish block cues.
            pot.Add<StirringManager>(("_interactionModule", pot.GetComponent<InteractionModule>()),
                ("_ladleParent", Make.Object("Ladle", pot.transform).transform), ("_potSpriteRenderer", Make.Object("Pot Sprite", pot.transform).transform),
                ("_leftInputImage", Make.UI("Left Stir", panel.transform).AddComponent<Image>()), ("_rightInputImage", Make.UI("Right Stir", panel.transform).AddComponent<Image>()),
                ("_leftInputFeedback", pot.Add<MMF_Player>()), ("_rightInputFeedback", pot.Add<MMF_Player>()), ("_stirSoundFeedback", pot.Add<MMF_Player>()), ("_dishBlockFeedback", pot.Add<MMF_Player>()),
                ("_activeColor", Color.white), ("_inactiveColor", Color.grey), ("_input", InputListener.Instance), ("_cookingPot", pot.GetComponent<Cooker>()));
        }

        // The seasoner takes a carried dish and a spice, seasons the dish on its spot and puts it on its counter.
        static Seasoner BuildSeasoner(GameObject station, GameObject counter, Transform ui)
        {
            var spot = Make.Object("Seasoning Spot", station.transform);
            // The spot is 0.5 above the station; spices fly to it and dishes are seasoned there.
            spot.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            // The input tower sits 0.2 above the seasoner, while the output tower sits on the
            // separate counter station.
            var visuals = station.Add<SeasonerVisuals>(("_inputTower", Tower("Dishes To Season", station.transform, 0.2f)), ("_outputTower", Tower("Seasoned Dishes", counter.transform)),
                ("_seasoningParticles", Make.Object("Seasoning Particles", spot.transform).Add<ParticleSystem>()), ("_onCookFeedback", station.Add<MMF_Player>()),
                ("_launchSpiceTo", spot.transform), ("_seasoningSpot", spot.transform), ("_handle", Make.Object("Handle", station.transform).transform),
                ("_top", Make.Object("Top", station.transform).transform), ("_spiceFlyingAnimation", Content.FlyingItem), ("_dishFlyingAnimation", Content.FlyingItem));
            // As with the pot, the Seasoner gets the counter's module, and the binder below gets
            // the seasoner station's module.
            var seasoner = station.Add<Seasoner>(("_dishOutputBlock", SlotViewer(Make.UI("Seasoned Dish Block", ui))), ("_spiceInputBlock", SlotViewer(Make.UI("Spice Block", ui))),
                ("_noSpiceIcon", Make.Sprite("No Spice")), ("_interactionModule", counter.GetComponent<InteractionModule>()),
                ("_cookingAmbientSound", station.Add<AudioSource>()), ("_visuals", visuals), ("_capacityFullText", Make.Text("Seasoner Counter Full", ui)),
                ("_missingSpiceSound", Make.Clip("Missing Spice")));
            // The visuals were created before the Seasoner existed, so they are given it only now.
            visuals.Set("_seasoner", seasoner);
            station.Add<SeasonerInteractionBinder>(("_seasoner", seasoner), ("_interactionModule", station.GetComponent<InteractionModule>()));
            return seasoner;
        }

        // The shop: dishes left on its counter are sold one by one to the queueing customers.
        static DishSeller BuildShop(GameObject station)
        {
            // The shop has no separate counter station: its tower sits on the shop object and the
            // shop's own module is used.
            var counter = Tower("Shop Counter", station.transform);
            var seller = station.Add<DishSeller>(("_loadingBar", Make.UI("Selling Bar", station.transform).AddComponent<Image>()), ("_foodTowerController", counter),
                ("_interactionModule", station.GetComponent<InteractionModule>()), ("_sellFor", Content.Gold), ("_OnSellFeedback", station.Add<MMF_Player>()),
                ("_resourceNumberParent", counter.transform), ("_moneyNumberColor", Color.yellow), ("_addItemAnimation", Content.FlyingItem));
            var queue = Make.Object("Shop Queue", station.transform);
            // As Unity Rects (x, y, width, height), the queue area spans x -0.5 to 1.5 and y -1 to
            // -0.8, and the exit area x 3 to 4 and y -1 to -0.5.
            queue.Add<ShopQueue>(("_dishSeller", seller), ("_foodTower", counter), ("_customerPrefabs", Content.Customers),
                ("_queueArea", new Rect(-0.5f, -1f, 2f, 0.2f)), ("_exitArea", new Rect(3f, -1f, 1f, 0.5f)));
            return seller;
        }
    }

    public static partial class Content
    {
        // The two recipes, the second unlocked by a recipe scroll; both seasoned with pepper.
        public static Recipe TomatoSoup { get; private set; }
        public static Recipe CheesePie { get; private set; }
        public static Item DishVisual { get; private set; }
        public static CookerInventorySlotViewer IngredientSlot { get; private set; }
        public static ItemFlyingAnimation FlyingItem { get; private set; }
        public static ResourceNumber SaleNumber { get; private set; }
        public static Customer[] Customers { get; private set; }

        static void KitchenContent()
        {
            // Tomato Soup is level 1, worth 10, made of 2 tomatoes and 1 cheese; Cheese Pie is
            // level 2, worth 25, made of 2 cheese and 1 tomato.
            TomatoSoup = Recipe("TomatoSoup", "Tomato Soup", "Soupe de tomates", 1, 10, (Tomato, 2), (Cheese, 1));
            CheesePie = Recipe("CheesePie", "Cheese Pie", "Tarte au fromage", 2, 25, (Cheese, 2), (Tomato, 1));

            // The kitchen's base rates: every station at its normal pace, the seasoner open, a seasoned dish worth half as much again.
            var stats = BaseStats.Stats;
            // Multipliers of 1 leave every rate at its recipe's own times: 2 to cook, 1.5 to
            // season and 1 to sell.
            stats.cooking.potDepositRateMultiplier = stats.cooking.potCookingRateMultiplier = stats.cooking.potPickupRateMultiplier = 1f;
            stats.cooking.seasoningDepositRateMultiplier = stats.cooking.seasoningRateMultiplier = 1f;
            stats.cooking.seasoningTier1ValueMultiplier = 1.5f;
            // The second seasoning tier's multiplier is 2, against 1.5 for the first.
            stats.cooking.seasoningTier2ValueMultiplier = 2f;
            stats.cooking.shopDepositRateMultiplier = stats.cooking.shopSellSpeedMultiplier = stats.cooking.shopSellValueMultiplier = 1f;
            stats.cooking.potOutputAutomationFireRate = stats.cooking.seasonerOutputAutomationFireRate = 1f;
            // This unlock flag is an int, with 1 meaning open.
            stats.cooking.isSeasoningStationUnlocked = 1;
            // The edited stats are stored back into BaseStats by field name after all of the
            // fields have been changed.
            BaseStats.Set("_stats", stats);

            var dish = Make.Prefab("Dish", typeof(SpriteRenderer));
            // Each dish carries a particle child for the seasoned sparkle effect.
            DishVisual = dish.Add<Item>(("_renderer", dish.GetComponent<SpriteRenderer>()), ("_specialVfx", Make.Object("Seasoned Sparkles", dish.transform).Add<ParticleSystem>()));

            var slot = Make.Prefab("Ingredient Slot", typeof(RectTransform));
            // The prefab's count and icon come from child objects created by Child; its colours
            // match those that SlotViewer sets.
            IngredientSlot = slot.Add<CookerInventorySlotViewer>(("_count", Child<TextMeshProUGUI>(slot, "Count", typeof(RectTransform))), ("_icon", Child<Image>(slot, "Icon", typeof(RectTransform))),
                ("_goodColor", new Color(0f, 1f, 0f, 1f)), ("_badColor", Color.red));

            // Each flight takes between 0.3 and 0.4, always rises at the halfway point, climbs 0.5
            // to 1, and stretches to 1.1 by 0.9.
            FlyingItem = Host.CreateAsset<ItemFlyingAnimation>("Flying Dish", a => a.Set("_animation", new ItemFlyingAnimation.AnimationParameters
            {
                duration = new MinMax(0.3f, 0.4f), riseRelative = new MinMax(0.5f, 0.5f), riseHeight = new MinMax(0.5f, 1f),
                easeRise = LitMotion.Ease.OutQuad, easeFall = LitMotion.Ease.InQuad, strechToScale = new Vector2(1.1f, 0.9f), durationExpand = 0.05f, durationContract = 0.1f,
            }));

            var number = Make.Prefab("Sale Number", typeof(RectTransform), typeof(TextMeshProUGUI));
            var numberAnimation = Host.CreateAsset<FloatingNumberAnimationConfig>("Sale Number Animation", a => a.Set("_animation",
                new FloatingNumberAnimationConfig.Animation { movement = new MinMax2(new Vector2(0f, 1f), new Vector2(0f, 1.5f)), maximumScale = 1.2f, duration = 0.8f }));
            SaleNumber = number.Add<ResourceNumber>(("_text", number.GetComponent<TextMeshProUGUI>()), ("_image", Child<Image>(number, "Coin", typeof(RectTransform))), ("_config", numberAnimation));

            Customers = new[] { "Knight", "Farmer", "Witch" }.Select(name =>
            {
                var customer = Make.Prefab($"Customer {name}", typeof(SpriteRenderer), typeof(Animator));
                // Customers walk at speed 4, the same as the chef's overridden speed.
                return customer.Add<Customer>(("_animator", customer.GetComponent<Animator>()), ("_speed", 4f));
            }).ToArray();
        }

        /// <summary>
        /// Registers the English and French names under "Recipe." plus the key, then defines the
        /// recipe with Pepper as its spice and Meadow as its biome. Each (ingredient, amount) pair
        /// becomes one stacked entry, in the given order.
        /// </summary>
        static Recipe Recipe(string key, string english, string french, int level, ulong value, params (Resource ingredient, ulong amount)[] ingredients)
        {
            Strings("Recipe." + key, english, french);
            // Cooking, seasoning and selling times are the same for every recipe made here.
            return Define<Recipe>(key, r => r.Set("<RecipeName>k__BackingField", Make.String("Recipe." + key)).Set("<Spice>k__BackingField", Pepper)
                .Set("_ingredients", ingredients.Select(i => new StackedObject<Resource>(i.ingredient, i.amount)).ToArray())
                .Set("<RecipeLevel>k__BackingField", level).Set("<Value>k__BackingField", value).Set("_biome", BiomeId.Meadow)
                .Set("<CookingTime>k__BackingField", 2f).Set("<SeasoningTime>k__BackingField", 1.5f).Set("<SellingTime>k__BackingField", 1f));
        }
    }

    // The example's scripted play of this part, printed as it happens.
    public static partial class Play
    {
        /// <summary>
        /// Unity's object test treats both a null and a destroyed recipe as false, and either case
        /// prints "nothing".
        /// </summary>
        static string Name(Recipe recipe) => recipe ? recipe.RecipeName.GetLocalizedString() : "nothing";
        /// <summary>
        /// An unseasoned dish (tier 0) prints only its name and value; a tier 1 dish adds
        /// "(seasoned, tier 1)". Anything that is not a dish falls back to ToString.
        /// </summary>
        static string Name(ItemUnion item) => item.IsDish ? $"{Name(item.dish.recipe)}{(item.dish.tier > 0 ? $" (seasoned, tier {item.dish.tier})" : "")} worth {item.dish.SellingValue()} gold" : item.ToString();

        public static void Kitchen()
        {
            // Reads the player's current stock; the before and after readings below give how much
            // each step used.
            static ulong Count(Resource resource) => PlayerInventory.Instance[resource];
            var pot = GameScene.Pot;

            // A recipe unlocked in the run is shown by the popup, which closes itself.
            var popup = UI("Task Popup Panel");
            // The popup may never appear; if the wait returns false, the closing wait is skipped.
            if (Host.RunUntil(() => popup.activeInHierarchy, 60))
            {
                Report.Line($"the popup shows the new recipe '{Text("Popup Recipe Name")}'");
                Host.RunUntil(() => !popup.activeInHierarchy, 60 * 5);
            }

            // The recipe book: a click on each recipe, the last one stays the pot's; the interact key closes the book.
            WalkToStation(GameScene.RecipeBookStation);
            Interact();
            Report.Line($"recipe book open: {RecipeSelector.Instance.IsOpen}; {string.Join(", ", GameScene.RecipeButtons.Select(b => $"{Name(b.Recipe)} {(b.Button.interactable ? "unlocked" : "locked")}"))}");
            // Sorted by level from highest to lowest, so Cheese Pie (2) is clicked first and
            // Tomato Soup (1) last, and the last click is the choice that remains.
            foreach (var button in GameScene.RecipeButtons.OrderByDescending(b => b.Recipe.RecipeLevel))
            {
                Program.Click(button.Button);
                Host.RunFrames(5);
                Report.Line($"the pot's recipe is {Name(pot.CurrentRecipe)}");
            }
            // The second interaction closes the book, because the station was made a toggle.
            Interact();
            Host.RunFrames(5);
            var recipe = pot.CurrentRecipe;
            Report.Line($"recipe book open: {RecipeSelector.Instance.IsOpen}; the pot's recipe is {Name(recipe)} ({string.Join(" + ", recipe.Select(i => $"{i.stacks} {i.obj.name}"))})");

            // The pot: the chef throws the ingredients in while holding the interact key (each throw's sound higher), and stirs with the mouse buttons in turn.
            var stock = recipe.Select(i => (ingredient: i.obj, count: Count(i.obj))).ToArray();
            int stirs = 0, cooked = 0;
            void Stirred() => stirs++;
            void Cooked() => cooked++;
            var stirring = pot.GetComponent<StirringManager>();
            // Named local functions are used so that the same handlers can be removed again once
            // the dish is cooked.
            stirring.OnSideSwitched += Stirred;
            pot.DishCooked += Cooked;
            WalkToStation(GameScene.PotStation);
            Keyboard.current.SetKey(Key.E, true);
            // E is held for the whole Listen, and only heard entries starting with the
            // PlayerInteraction sound type name are kept as throws.
            var throws = Listen(60).Where(h => h.StartsWith(nameof(RisingInteractionSoundManager.SoundType.PlayerInteraction))).ToArray();
            Keyboard.current.SetKey(Key.E, false);
            Host.RunSeconds(0.5f);
            // Even i presses right and odd i presses left, so the four presses go right, left,
            // right, left.
            for (int i = 0; i < 4; i++)
            {
                Press(i % 2 == 0 ? Mouse.current.rightButton : Mouse.current.leftButton);
                Host.RunSeconds(0.3f);
            }
            // Waits until the pot has a cooked dish before unhooking the counters and reporting.
            Host.RunUntil(() => pot.Output.Count > 0, 60 * 10);
            stirring.OnSideSwitched -= Stirred;
            pot.DishCooked -= Cooked;
            Report.Line($"thrown into the pot: {string.Join(", ", stock.Select(s => $"{s.count - Count(s.ingredient)} {s.ingredient.name}"))}, {throws.Length} throw sounds from {throws.FirstOrDefault()} to {throws.LastOrDefault()}; 4 stirs, the ladle switched sides {stirs} times; {cooked} {Name(recipe)} cooked");

            // The counter: the chef takes the dish onto its stack.
            WalkToStation(GameScene.PotCounter);
            Interact();
            // Waits until the taken dish has landed on the chef's stack, so the carried list below
            // includes it.
            Host.RunUntil(() => GameScene.Chef.HasLandedFood, 60 * 2);
            Report.Line($"the chef takes from the counter: {string.Join(", ", GameScene.Chef.CarriedInventory.Select(Name))}");

            // The seasoner: a dish and a spice give a seasoned dish, put on the seasoner's counter.
            ulong spice = Count(recipe.Spice);
            WalkToStation(GameScene.SeasonerStation);
            Interact();
            Host.RunUntil(() => GameScene.Seasoner.Output.Count > 0, 60 * 10);
            WalkToStation(GameScene.SeasonerCounter);
            Interact();
            Host.RunUntil(() => GameScene.Chef.HasLandedFood, 60 * 2);
            Report.Line($"seasoned with {spice - Count(recipe.Spice)} {recipe.Spice.name}: the chef carries {string.Join(", ", GameScene.Chef.CarriedInventory.Select(Name))}");

            // The shop: the dish goes on the counter, the first customer buys it.
            ulong goldBefore = Count(Content.Gold);
            WalkToStation(GameScene.ShopStation);
            Interact();
            Report.Line($"dish on the shop counter, {Object.FindObjectsByType<Customer>(FindObjectsSortMode.None).Length} customer(s) queueing");
            // The sale is detected by the gold count rising above its earlier value.
            Host.RunUntil(() => Count(Content.Gold) > goldBefore, 60 * 10);
            var number = Object.FindObjectsByType<ResourceNumber>(FindObjectsSortMode.None).Select(n => n.GetComponent<TextMeshProUGUI>().text).FirstOrDefault();
            // The buyer is taken to be the first customer holding an Item among its children.
            var buyer = Object.FindObjectsByType<Customer>(FindObjectsSortMode.None).FirstOrDefault(c => c.GetComponentInChildren<Item>());
            Report.Line($"sold for {Count(Content.Gold) - goldBefore} gold: sale number '{number}' over the shop, {(buyer ? Name(buyer) : "no customer")} walks off with the dish; wallet {Describe(PlayerInventory.Instance)}");
        }
    }
}
