/*
 * Runs a cooking pot that repeatedly turns ingredients in its Input inventory into Dish values for
 * the current recipe. A cook loop (CookAll, then CookSingle, then CookInternal) waits until the
 * pot holds the recipe's ingredients, waits the cooking time scaled by the player's cooking-rate
 * stat, consumes the ingredients and launches the dish toward the food tower. The dish enters the
 * Output queue once its arrival or cancellation is reported to _pendingOutputArrivals. SetRecipe
 * is the only way to start a loop: each call bumps _cookLoopVersion so older loops exit, and it
 * clears stopCooking one frame later. Update reads IsCooking and lastCookingStartTime to drive the
 * progress bar and the ambient sound, and player interaction dequeues one dish together with its
 * tower visual.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using JalteRio.ChefKnight.Visuals;
using JalteRio.ChefKnight.Pool;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;

namespace JalteRio.ChefKnight.Economy
{
    public partial class Cooker : MonoBehaviour
    {
        /// <summary>
        /// Chooses which event sets stopCooking: opening the recipe panel (OnStartRecipeSelection)
        /// or choosing a recipe (SetRecipe).
        /// </summary>
        private enum CookingStopTrigger
        {
            OnRecipePanelOpen,
            OnDifferentRecipeSelected
        }
        
        [SerializeField] private CookingStopTrigger cookingStopTrigger = CookingStopTrigger.OnDifferentRecipeSelected;

        [SerializeField] private CookerInventoryViewer _cookingBlocks;
        [SerializeField] private CookerInventoryViewer _recipeBlocks;
        [SerializeField] private CookerInventorySlotViewer _dishBlock;
        [SerializeField] private ItemTower _foodTowerController;
        
        [SerializeField] private InteractionModule _interactionModule;
        [SerializeField] private AudioSource _cookingAmbientSound;
        [SerializeField] private Recipe defaultRecipe;
        [SerializeField] private TMP_Text _capacityFullText;

        [Header("Animation")]
        [SerializeField] private Transform _launchPosition;
        [SerializeField] private ItemFlyingAnimation _inputAnimation;
        [SerializeField] private ItemFlyingAnimation _outputAnimation;

        /// <summary>
        /// Returned by ref, so callers read and modify the stored field itself.
        /// </summary>
        public ref Inventory<ItemUnion> Input => ref _input;
        private Inventory<ItemUnion> _input;
        
        /// <summary>
        /// Ready dishes; TryDequeue pairs the front dish with tower index 0, so dishes must enter
        /// this queue in the same order as the tower.
        /// </summary>
        public Queue<Dish> Output { get; private set; }

        public event UnityEngine.Events.UnityAction<Resource> IngredientAdded;

        public event UnityEngine.Events.UnityAction StartedCooking;
        public event UnityEngine.Events.UnityAction DishCooked;
        public event UnityEngine.Events.UnityAction<Recipe> RecipeChanged;

        /// <summary>
        /// Measured in unscaled time; CookInternal's timer and UpdateCookingProgress both read it.
        /// </summary>
        private float lastCookingStartTime;

        /// <summary>
        /// Latest recipe requested; a SetRecipe call still waiting on the old dish gives up if a
        /// newer call replaced this.
        /// </summary>
        private Recipe _queuedRecipe;
        /// <summary>
        /// Counts SetRecipe calls that are inside their one-frame wait; a loop starts only when
        /// this returns to zero.
        /// </summary>
        private int _queuedRecipes;
        private bool stopCooking;
        private UniTask cookingTask;

        private float targetVolume;
        private bool _isCooking;
        /// <summary>
        /// Bumped by every SetRecipe; each loop captures its value and exits as soon as it differs.
        /// </summary>
        private uint _cookLoopVersion;
        /// <summary>
        /// Set when the gameplay screen closes with a craftable recipe, and cleared by the first
        /// ConsumePendingRecipeBookAutoCenter call.
        /// </summary>
        private bool _pendingRecipeBookAutoCenter;

        /// <summary>
        /// QueueCookedDishArrival reserves an entry here when a dish is launched, then reports its
        /// arrival or cancellation with CommitCookedDish as the callback.
        /// </summary>
        private readonly SequencedArrivalQueue<Dish> _pendingOutputArrivals = new();

        public bool IsCooking
        {
            get => _isCooking;
            // StartedCooking fires only on a false-to-true change; because CookSingle sets false
            // before each dish and CookInternal sets true, it fires once per dish.
            private set
            {
                if (value == _isCooking)
                    return;

                _isCooking = value;

                if (_isCooking)
                    StartedCooking?.Invoke();
            }
        }

        public Recipe CurrentRecipe { get; private set; }

        /// <summary>
        /// Returns true at most once per flag set, so only one consumer acts on it.
        /// </summary>
        public bool ConsumePendingRecipeBookAutoCenter()
        {
            if (!_pendingRecipeBookAutoCenter)
                return false;

            _pendingRecipeBookAutoCenter = false;
            return true;
        }

        #region Unity Functions

        /// <summary>
        /// Output must exist before UpdateInteractableState reads its count; CurrentRecipe holds
        /// defaultRecipe until Start's SetRecipe replaces it.
        /// </summary>
        private void Awake()
        {
            Output = new Queue<Dish>(1024);
            _input = new Inventory<ItemUnion>();

            UpdateInteractableState();
            
            CurrentRecipe = defaultRecipe;

            KitchenUIManager.OnUpgradeScreenClosed += UpdateInteractableCooldown;
            GameManager.OnGameplayScreenClosed += OnGameplayScreenClosed;
            _interactionModule.OnPlayerEnterRange.AddListener(UpdateInteractableState);
            _interactionModule.OnInteractStarted.AddListener(OnInteract);
            _interactionModule.OnInteractTick.AddListener(OnInteract);

            PlayerStatsManager.OnStatsChanged += OnStatsChanged;
        }

        /// <summary>
        /// Removes exactly the handlers added in Awake, so the static events stop calling into a
        /// destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            KitchenUIManager.OnUpgradeScreenClosed -= UpdateInteractableCooldown;
            GameManager.OnGameplayScreenClosed -= OnGameplayScreenClosed;
            _interactionModule.OnPlayerEnterRange.RemoveListener(UpdateInteractableState);
            _interactionModule.OnInteractStarted.RemoveListener(OnInteract);
            _interactionModule.OnInteractTick.RemoveListener(OnInteract);
            PlayerStatsManager.OnStatsChanged -= OnStatsChanged;
        }

        private void Start()
        {
            UpdateInteractableCooldown();

            var initialRecipe = ResolveInitialRecipe();
            // Passing destroyCancellationToken makes the cook loop's waits end when this object is
            // destroyed.
            if (initialRecipe)
                SetRecipe(initialRecipe, destroyCancellationToken).Forget();
        }

        private void Update()
        {
            UpdateCookingProgress();

            // The target is 0 when idle or during a round, 0.3 while the upgrade screen is open,
            // and 1 otherwise.
            targetVolume = IsCooking && !MMSingleton<RunManager>.Instance.RoundInProgress
                ? MMSingleton<KitchenUIManager>.Instance.IsUpgradeScreenActive ? 0.3f : 1f
                : 0f;

            // Moves a fraction deltaTime*5 of the remaining gap each frame; at 60 fps that is
            // about 8% per frame.
            _cookingAmbientSound.volume = Mathf.Lerp(_cookingAmbientSound.volume, targetVolume, Time.deltaTime * 5f);
        }

        #endregion

        /// <summary>
        /// With no recipes it falls back to defaultRecipe and logs an error if that is also unset.
        /// Otherwise the saved index is clamped and written back; for example, a saved 7 with 5
        /// recipes becomes 4, and -1 becomes 0.
        /// </summary>
        private Recipe ResolveInitialRecipe()
        {
            var recipes = MMSingleton<KitchenManager>.Instance.Recipes;
            if (recipes.Length == 0)
            {
                if (!defaultRecipe)
                {
                    Debug.LogError(
                        "Cooker could not resolve an initial recipe because KitchenManager has no recipes and no default recipe is assigned.");
                }

                return defaultRecipe;
            }

            var savedIndex = SaveDataHandler.Instance.data.latestUnlockedRecipeIndex;
            int clampedIndex = Mathf.Clamp(savedIndex, 0, recipes.Length - 1);
            if (clampedIndex != savedIndex)
            {
                Debug.LogWarning(
                    $"Cooker clamped saved recipe index {savedIndex} to {clampedIndex} because only {recipes.Length} recipes are configured.");
                SaveDataHandler.Instance.data.SetLatestUnlockedRecipeIndex(clampedIndex);
            }

            return recipes[clampedIndex];
        }

        #region Recipes

        /// <summary>
        /// The auto-center flag is set whenever some recipe is craftable, even if the current
        /// recipe already matches.
        /// </summary>
        private void OnGameplayScreenClosed()
        {
            var bestCraftableRecipe = FindBestCraftableUnlockedRecipe(PlayerInventory.Instance.AsReadOnly());
            if (!bestCraftableRecipe)
                return;

            _pendingRecipeBookAutoCenter = true;

            if (CurrentRecipe != bestCraftableRecipe)
                SetRecipe(bestCraftableRecipe, destroyCancellationToken).Forget();
        }

        /// <summary>
        /// Scans unlocked recipes 0..latestUnlockedIndex that the inventory can make. It ranks them
        /// by selling value, then by RecipeLevel, then by the later index: two recipes worth 10 at
        /// level 2 with indices 1 and 3 give index 3. It returns null if the manager or save data
        /// is missing or nothing is craftable.
        /// </summary>
        private Recipe FindBestCraftableUnlockedRecipe(System.ReadOnlySpan<StackedObject<ItemUnion>> inventory)
        {
            if (!MMSingleton<KitchenManager>.HasInstance || !SaveDataHandler.Instance)
                return null;

            var recipes = MMSingleton<KitchenManager>.Instance.Recipes;
            if (recipes.Length == 0)
                return null;

            int latestUnlockedIndex = Mathf.Clamp(SaveDataHandler.Instance.data.latestUnlockedRecipeIndex, 0,
                recipes.Length - 1);
            Recipe bestRecipe = null;
            ulong bestRecipeValue = 0UL;
            int bestRecipeLevel = 0;
            int bestRecipeIndex = -1;

            for (int i = 0; i <= latestUnlockedIndex; i++)
            {
                var recipe = recipes[i];
                if (!recipe || !RecipeExtensions.CanMakeRecipe(recipe, inventory))
                    continue;

                ulong recipeValue = new Dish(recipe).SellingValue();

                if (!bestRecipe
                    || recipeValue > bestRecipeValue
                    || (recipeValue == bestRecipeValue && recipe.RecipeLevel > bestRecipeLevel)
                    || (recipeValue == bestRecipeValue && recipe.RecipeLevel == bestRecipeLevel && i > bestRecipeIndex))
                {
                    bestRecipe = recipe;
                    bestRecipeValue = recipeValue;
                    bestRecipeLevel = recipe.RecipeLevel;
                    bestRecipeIndex = i;
                }
            }

            return bestRecipe;
        }

        public void OnStartRecipeSelection()
        {
            // The flag makes the running loop's waits end and stops CookAll; the next SetRecipe
            // clears it.
            if (cookingStopTrigger == CookingStopTrigger.OnRecipePanelOpen)
                stopCooking = true;
        }

        /// <summary>
        /// Bumps the version so the old loop exits, waits for any running dish to stop, and applies
        /// the recipe. After one frame it starts a new CookAll only if no later SetRecipe has
        /// arrived.
        /// </summary>
        public async UniTaskVoid SetRecipe(Recipe recipe, CancellationToken cancellationToken = default)
        {
            try
            {
                if (cookingStopTrigger == CookingStopTrigger.OnDifferentRecipeSelected)
                    stopCooking = true;

                uint cookLoopVersion = ++_cookLoopVersion;

                _queuedRecipe = recipe;

                if (IsCooking)
                {
                    // The version bump ends CookInternal's wait, and CookAll then clears
                    // IsCooking, which releases this wait.
                    await UniTask.WaitWhile(this, c => c.IsCooking, cancellationToken: cancellationToken);

                    if (_queuedRecipe != recipe)
                        return;
                }

                // Brackets the frame wait below; if two calls overlap, the first leaves the count
                // at 1 and only the last one starts a loop.
                ++_queuedRecipes;

                CurrentRecipe = _queuedRecipe;
                _dishBlock.SetSprite(recipe.Icon);

                _cookingBlocks.View = this;
                _recipeBlocks.View = this;

                RecipeChanged?.Invoke(CurrentRecipe);

                await UniTask.NextFrame(cancellationToken);

                // Cleared only after the frame wait, so the old loop has had a frame to observe
                // the stop before it resets.
                stopCooking = false;

                --_queuedRecipes;

                if (_queuedRecipes == 0 && cookLoopVersion == _cookLoopVersion)
                    cookingTask = CookAll(recipe, cookLoopVersion, cancellationToken);
            }
            catch (System.Exception e)
            {
                Debug.LogError(e);
                return;
            }
        }

        /// <summary>
        /// Cooks one dish after another until stopped or superseded, then clears IsCooking so
        /// waiting SetRecipe calls can proceed.
        /// </summary>
        private async UniTask CookAll(Recipe recipe, uint cookLoopVersion, CancellationToken cancellationToken)
        {
            while (!stopCooking && cookLoopVersion == _cookLoopVersion)
                await CookSingle(recipe, cookLoopVersion, cancellationToken);

            IsCooking = false;
        }

        private async UniTask CookSingle(Recipe recipe, uint cookLoopVersion, CancellationToken cancellationToken)
        {
            // Not cooking while it waits for ingredients, so the progress bar reads 0 and the
            // ambient sound fades out.
            IsCooking = false;

            // The tuple and static lambda avoid a capturing closure; the wait ends when
            // ingredients are present, the loop is superseded, or cooking is stopped.
            await UniTask.WaitWhile(
                (this, recipe, cookLoopVersion),
                static s => s.cookLoopVersion == s.Item1._cookLoopVersion && !s.Item1.CanCook(s.recipe) &&
                            !s.Item1.stopCooking,
                cancellationToken: cancellationToken);

            if (stopCooking || cookLoopVersion != _cookLoopVersion)
                return;

            await CookInternal(recipe, cookLoopVersion, cancellationToken);
        }

        private async UniTask CookInternal(Recipe recipe, uint cookLoopVersion, CancellationToken cancellationToken)
        {
            IsCooking = true;
            lastCookingStartTime = Time.unscaledTime;

            // The duration is recomputed every frame, so a stat change applies mid-cook:
            // CookingTime 6 with multiplier 2 needs 3 unscaled seconds.
            await UniTask.WaitWhile(
                (this, lastCookingStartTime, recipe, cookLoopVersion),
                static s => s.cookLoopVersion == s.Item1._cookLoopVersion &&
                            (Time.unscaledTime - s.lastCookingStartTime) < GetCookingTime(s.recipe) &&
                            !s.Item1.stopCooking,
                cancellationToken: cancellationToken);

            if (stopCooking || cookLoopVersion != _cookLoopVersion)
                return;

            // Ingredients are removed only after the timer, so they are checked again here; on
            // failure IsCooking is cleared and the loop tries again.
            if (!TryPrepareDish(recipe, out var dish))
            {
                IsCooking = false;
                return;
            }

            CookInstant(recipe, dish);
        }

        private bool TryPrepareDish(Recipe recipe, out Dish dish)
        {
            if (!RecipeExtensions.CanMakeRecipe(recipe, _input) || !RecipeExtensions.TryRemoveRecipeIngredientsFromInventory(recipe, _input))
            {
                dish = default;
                Debug.LogError(
                    $"Cooker failed to consume ingredients for recipe '{recipe.name}'. A stale cook loop or mismatched recipe requirements was detected.");
                return false;
            }

            dish = new Dish(recipe);
            return true;
        }

        private void CookInstant(Recipe recipe, Dish dish)
        {
            // When the component is active, the dish is animated and committed on arrival;
            // otherwise it goes straight into the tower and Output.
            if (isActiveAndEnabled)
                QueueCookedDishArrival(dish, destroyCancellationToken).Forget();
            else
            {
                _foodTowerController.Add(dish);
                Output.Enqueue(dish);
                UpdateInteractableState();
            }

            MMSingleton<GameManager>.Instance.GameplayStatistics.RegisterDishCooked(recipe);

            // Progress is now at least 1, which UpdateCookingProgress shows as 0, resetting the
            // bar.
            UpdateCookingProgress();
            DishCooked?.Invoke();

            MMSingleton<RisingInteractionSoundManager>.Instance.PlaySound(RisingInteractionSoundManager.SoundType.CookFinished);
        }

        private bool CanCook(Recipe recipe) =>
            RecipeExtensions.CanMakeRecipe(recipe, _input);

        #endregion

        #region Ingredients

        /// <summary>
        /// False when no recipe is set or the ingredient is not part of it.
        /// </summary>
        public bool CanAddIngredientToPot(Resource ingredient) =>
            CurrentRecipe && RecipeExtensions.Contains(CurrentRecipe, ingredient);

        public bool CanDepositInventoryToPot(in Inventory<ItemUnion> inv) => 
            CurrentRecipe ? RecipeExtensions.HasAnyIngredientForRecipe(CurrentRecipe, inv) : false;

        public bool TryAddIngredientToPot(Resource ingredient, Vector2 startPosition)
        {
            return TryAddIngredientToPot(ingredient, 1UL, startPosition);
        }

        /// <summary>
        /// Zero amounts are rejected. Callers check CanAddIngredientToPot first, so a TryAdd
        /// failure is only logged. A single flight animation plays per call, whatever the amount.
        /// </summary>
        public bool TryAddIngredientToPot(Resource ingredient, ulong amount, Vector2 startPosition)
        {
            if (amount == 0UL)
                return false;

            if (!_input.TryAdd(ingredient, amount))
            {
                Debug.LogError("Could not add ingredient to pot, even after tests. This shouldn't happen, ever.");
                return false;
            }

            AnimateIngredient(ingredient, startPosition, _inputAnimation.Animation, destroyCancellationToken).Forget();
            return true;
        }

        /// <summary>
        /// Takes a pooled visual at the launch point and converts the world start position into the
        /// visual parent's local space. Cancellation is suppressed, so the visual is still released
        /// and IngredientAdded still fires.
        /// </summary>
        private async UniTaskVoid AnimateIngredient(Resource ingredient,
            Vector2 startPosition,
            ItemFlyingAnimation.AnimationParameters animation,
            CancellationToken cancellationToken)
        {
            var visuals = ItemsVisualsPool.Instance[0].Get(_launchPosition.position);
            visuals.Renderer.sprite = ingredient.Icon;

            startPosition = visuals.transform.parent.InverseTransformPoint(startPosition);

            await animation.Animate(visuals, startPosition).ToUniTask(cancellationToken: cancellationToken)
                .SuppressCancellationThrow();

            visuals.Release();
            IngredientAdded?.Invoke(ingredient);
        }
        #endregion

        #region Output

        private void UpdateInteractableState()
        {
            // Pickup is possible only when dishes wait and the player can hold one; the capacity
            // text shows when dishes wait but the player's hands are full.
            _interactionModule.InteractionEnabled = Output.Count > 0 && MMSingleton<PlayerKitchenController>.Instance.CanHold;

            _capacityFullText.gameObject.SetActive(Output.Count > 0 && !MMSingleton<PlayerKitchenController>.Instance.CanHold);
        }

        private void UpdateInteractableCooldown()
        {
            _interactionModule.SetInteractionCooldownMultiplier(PlayerStatsManager.Instance.Stats.cooking.potPickupRateMultiplier);
        }

        /// <summary>
        /// The divisor is floored at 0.0001 to avoid division by zero; a multiplier of 0 makes
        /// cooking take 10000 times CookingTime.
        /// </summary>
        private static float GetCookingTime(Recipe recipe) =>
            recipe.CookingTime / Mathf.Max(PlayerStatsManager.Instance.Stats.cooking.potCookingRateMultiplier, 0.0001f);

        private void OnStatsChanged()
        {
            UpdateInteractableCooldown();
            UpdateCookingProgress();
        }

        /// <summary>
        /// Runs on interaction start and each tick, handing over one dish per call.
        /// </summary>
        private void OnInteract()
        {
            if (MMSingleton<PlayerKitchenController>.Instance.CanHold && TryDequeue(out var dish, out var visuals))
            {
                MMSingleton<PlayerKitchenController>.Instance.CarryFood(dish, visuals);
                UpdateInteractableState();
            }
        }

        public bool TryDequeue(out Dish dish, out Item visuals)
        {
            if (!Output.TryDequeue(out dish))
            {
                visuals = null;
                return false;
            }

            _foodTowerController.Remove(0, out visuals);

            return true;
        }

        /// <summary>
        /// Fraction of the cook done; 1.5 s into a 3 s cook gives 0.5, and values past 1 are shown
        /// as 0.
        /// </summary>
        private void UpdateCookingProgress()
        {
            var progressPercentage = (IsCooking && CurrentRecipe)
                ? (Time.unscaledTime - lastCookingStartTime) / GetCookingTime(CurrentRecipe)
                : 0;

            _dishBlock.UpdateProgress(progressPercentage <= 1 ? progressPercentage : 0);
        }

        /// <summary>
        /// The reservation is taken before the flight starts. Arrival and cancellation both resolve
        /// it with CommitCookedDish, and any other exception escapes this fire-and-forget task.
        /// </summary>
        private async UniTaskVoid QueueCookedDishArrival(Dish dish, CancellationToken cancellationToken)
        {
            var reservation = _pendingOutputArrivals.Reserve(dish);

            try
            {
                await _foodTowerController.AddAnimatedUntilArrival(dish, _launchPosition.position,
                    _outputAnimation.Animation, cancellationToken);
                _pendingOutputArrivals.Arrive(reservation, CommitCookedDish);
            }
            catch (System.OperationCanceledException)
            {
                _pendingOutputArrivals.Cancel(reservation, CommitCookedDish);
            }
        }

        /// <summary>
        /// Refreshes interaction so a newly arrived dish can be picked up.
        /// </summary>
        private void CommitCookedDish(Dish dish)
        {
            Output.Enqueue(dish);
            UpdateInteractableState();
        }

        #endregion
    }
}
