/*
 * Runs a seasoning station: dishes the player deposits enter Input after their arrival animation,
 * a background loop seasons them one at a time, and finished dishes reach Output for the player to
 * pick up. SeasonAll repeatedly peeks the front of Input and waits for the visuals to report the
 * dish at the seasoning spot. It then waits the recipe's seasoning time on unscaled time, dequeues
 * the dish and sets its tier. Deposits and finished dishes both pass through SequencedArrivalQueue
 * reservations before they are committed to Input or Output. Spice availability comes either from
 * the player inventory or, in AutoStockedMirror mode, from a mirrored copy that
 * ApplySpiceSupplyModeIfNeeded and the inventory events keep in sync.
 */
using System;
using System.Collections.Generic;
using JalteRio.ChefKnight.Progression;
using JalteRio.ChefKnight.UI;
using JalteRio.ChefKnight.Visuals;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

namespace JalteRio.ChefKnight.Economy
{
    public partial class Seasoner : MonoBehaviour
    {
        /// <summary>
        /// Chooses where spice availability is read from: ManualPerDish reads the player inventory
        /// directly, AutoStockedMirror reads a copy of the player's counts for spices that recipes
        /// use; in both modes a deposit still takes the spice from the player inventory.
        /// </summary>
        public enum SpiceSupplyMode
        {
            ManualPerDish,
            AutoStockedMirror,
        }

        /// <summary>
        /// Seconds the spice slot shows the missing spice icon after a failed deposit.
        /// </summary>
        private const float MissingSpiceFeedbackDuration = 1.0f;
        [HeaderAttribute("References")]
        [SerializeField] private CookerInventorySlotViewer _dishOutputBlock;
        [SerializeField] private CookerInventorySlotViewer _spiceInputBlock;
        [SerializeField] private Sprite _noSpiceIcon;
        [SerializeField] private InteractionModule _interactionModule;
        [SerializeField] private AudioSource _cookingAmbientSound;
        [SerializeField] private SeasonerVisuals _visuals;
        [SerializeField] private TMP_Text _capacityFullText;
        [HeaderAttribute("Spice Supply")]
        [SerializeField] private SpiceSupplyMode _spiceSupplyMode;

        [HeaderAttribute("Missing Spice Feedback")]
        [SerializeField] private AudioClip _missingSpiceSound;
        [SerializeField] private AudioMixerGroup _missingSpiceAudioGroup;
        [SerializeField, Range(0f, 1f)]
        private float _missingSpiceSoundVolume = 1f;

        /// <summary>
        /// The dish being seasoned stays at the front of Input until its time is up, which
        /// GetDisplayedRecipe relies on; 256 is only the starting capacity, not a limit.
        /// </summary>
        public Queue<Dish> Input { get; private set; } = new(256);
        public Queue<Dish> Output { get; private set; } = new(256);

        public SpiceSupplyMode CurrentSpiceSupplyMode => _spiceSupplyMode;
        public bool UsesAutoStockedMirror => _spiceSupplyMode == SpiceSupplyMode.AutoStockedMirror;
        public bool ShouldAnimateSpiceDeposit => !UsesAutoStockedMirror;

        private float lastCookingStartTime;
        private float _currentSeasoningDuration;
        private float targetVolume;
        private bool _isCooking;
        /// <summary>
        /// Recreated for each dish and completed by NotifySeasoningSpotReached, which releases the
        /// wait in SeasonSingle.
        /// </summary>
        private UniTaskCompletionSource _seasoningSpotReached;
        /// <summary>
        /// Hold reserved dishes until their animation ends or is canceled, then hand them to
        /// CommitInputDish or CommitOutputDish.
        /// </summary>
        private readonly SequencedArrivalQueue<Dish> _pendingInputArrivals = new();
        private readonly SequencedArrivalQueue<Dish> _pendingOutputArrivals = new();
        /// <summary>
        /// Holds the player's counts for each spice in _knownSpices; it is filled only in
        /// AutoStockedMirror mode and emptied otherwise.
        /// </summary>
        private readonly Inventory<ItemUnion> _mirroredSpiceInventory = new(8);
        private readonly List<Resource> _knownSpices = new(8);
        /// <summary>
        /// Together with _spiceSupplyModeInitialized, records the last applied mode so the sync is
        /// redone only when the serialized mode differs from it.
        /// </summary>
        private SpiceSupplyMode _appliedSpiceSupplyMode;
        private bool _spiceSupplyModeInitialized;
        private bool _knownSpicesInitialized;
        /// <summary>
        /// Spice currently bound to _spiceInputBlock, which lets a non-forced refresh skip
        /// rebinding while the spice stays the same.
        /// </summary>
        private Resource _boundSpiceInputResource;
        private RecipeSelector _recipeSelector;
        private Recipe _selectedRecipe;

        public bool IsCooking => _isCooking;
        public bool Unlocked => PlayerStatsManager.Instance.Stats.cooking.IsSeasoningStationUnlocked;

        private void Awake()
        {
            _visuals ??= GetComponentInChildren<SeasonerVisuals>(true);

            Output ??= new Queue<Dish>(256);
            Input ??= new Queue<Dish>(256);
            UpdateInteractableState();

            // Each subscription here has a matching removal in OnDestroy; add any new one in both
            // places.
            KitchenUIManager.OnUpgradeScreenClosed += UpdateInteractableCooldown;
            GameManager.OnGameplayScreenClosed += OnGameplayScreenClosed;
            _interactionModule.OnPlayerEnterRange.AddListener(UpdateInteractableState);
            _interactionModule.OnInteractStarted.AddListener(OnInteract);
            _interactionModule.OnInteractTick.AddListener(OnInteract);
            PlayerStatsManager.OnStatsChanged += OnStatsChanged;
            PlayerInventory.Instance.InventoryChanged += OnPlayerInventoryChanged;
            PlayerKitchenController.Instance.OnFoodAddedToInventory += OnPlayerCarriedInventoryChanged;
        }

        private void OnDestroy()
        {
            if (_recipeSelector)
            {
                _recipeSelector.RecipeChanged -= OnRecipeChanged;
            }

            KitchenUIManager.OnUpgradeScreenClosed -= UpdateInteractableCooldown;
            GameManager.OnGameplayScreenClosed -= OnGameplayScreenClosed;
            _interactionModule.OnPlayerEnterRange.RemoveListener(UpdateInteractableState);
            _interactionModule.OnInteractStarted.RemoveListener(OnInteract);
            _interactionModule.OnInteractTick.RemoveListener(OnInteract);
            PlayerStatsManager.OnStatsChanged -= OnStatsChanged;
            PlayerInventory.Instance.InventoryChanged -= OnPlayerInventoryChanged;
            if (PlayerKitchenController.HasInstance)
            {
                PlayerKitchenController.Instance.OnFoodAddedToInventory -= OnPlayerCarriedInventoryChanged;
            }
        }

        private void Start()
        {
            // Order matters: spices must be known before the mode is applied so the mirror can be
            // filled, and the selector must be read before the first display refresh.
            EnsureKnownSpicesInitialized();
            ApplySpiceSupplyModeIfNeeded();
            SubscribeToRecipeSelector();
            RefreshSelectedRecipe();
            UpdateInteractableCooldown();
            // Starts the endless seasoning loop; destroyCancellationToken ends it when this object
            // is destroyed.
            SeasonAll(destroyCancellationToken).Forget();
            RefreshDisplayBlocks(forceRebind: true);
        }

        private void Update()
        {
            // Catches a supply mode changed on the serialized field at runtime and re-evaluates
            // interaction.
            if (ApplySpiceSupplyModeIfNeeded())
            {
                UpdateInteractableState();
            }

            UpdateCookingProgressVisuals();
            UpdateCookingAmbientVolume();
        }

        private async UniTask SeasonAll(System.Threading.CancellationToken cancellationToken)
        {
            while(!cancellationToken.IsCancellationRequested)
            {
                await SeasonSingle(cancellationToken);
            }

            _isCooking = false;
        }

        private async UniTask SeasonSingle(System.Threading.CancellationToken cancellationToken)
        {
            // Cleared while waiting so progress and ambient sound idle between dishes.
            _isCooking = false;
            // Peeks without removing the dish.
            var dish = await WaitUntillDishAvailable(cancellationToken);
            _seasoningSpotReached = new UniTaskCompletionSource();

            if (_visuals)
            {
                _visuals.StartSeasoning(dish);
            }
            else
            {
                // With no visuals there is no travel animation, so the wait below completes at
                // once.
                NotifySeasoningSpotReached();
            }

            // External cancellation lets destruction end this wait even if the visuals never
            // report arrival.
            await _seasoningSpotReached.Task.AttachExternalCancellation(cancellationToken);

            _isCooking = true;
            lastCookingStartTime = Time.unscaledTime;
            // The Mathf.Epsilon floor keeps the progress division in UpdateCookingProgressVisuals
            // from dividing by zero when a recipe reports zero time.
            _currentSeasoningDuration = Mathf.Max(dish.recipe.GetEffectiveSeasoningTime(), Mathf.Epsilon);
            RefreshDisplayBlocks(forceRebind: true);
            await UniTask.WaitForSeconds(_currentSeasoningDuration, true, PlayerLoopTiming.Update, cancellationToken);
            // Removed only now, after seasoning; it is the same front entry that was peeked
            // earlier.
            Input.Dequeue();
            SeasonDish(ref dish);
            QueueSeasonedDishOutput(dish);
            RefreshDisplayBlocks(forceRebind: true);
        }

        private async UniTask<Dish> WaitUntillDishAvailable(System.Threading.CancellationToken cancellationToken)
        {
            while (true)
            {
                // Polls once per frame until a committed dish exists.
                if (Input.TryPeek(out var first))
                {
                    return first;
                }

                await UniTask.Yield(cancellationToken);
            }
        }

        public bool TryAddDishToPot(Dish dish, Vector2 startPosition, Visuals.Item visuals)
        {
            ApplySpiceSupplyModeIfNeeded();

            if (!Unlocked)
                return false;

            // The spice is taken from the player inventory before any animation starts, and only
            // for a seasonable dish; false tells the caller to keep the dish.
            if (!dish.Seasonable() || !TryConsumeSpice(dish.recipe.Spice))
                return false;

            // The slot is reserved before the animation, and both the arrival and cancel callbacks
            // pass CommitInputDish, so a cut-short animation still goes through the queue.
            var reservation = _pendingInputArrivals.Reserve(dish);

            if (visuals && _visuals)
            {
                _visuals.AddDish(dish, startPosition, visuals, onArrived: () =>
                {
                    _pendingInputArrivals.Arrive(reservation, CommitInputDish);
                }, onCanceled: () =>
                {
                    _pendingInputArrivals.Cancel(reservation, CommitInputDish);
                });
            }
            else
            {
                // With no item visual or no station visuals, the dish arrives immediately.
                _pendingInputArrivals.Arrive(reservation, CommitInputDish);
            }

            // True means the spice was taken and the dish reserved, even if it has not reached
            // Input yet.
            return true;
        }

        public void UpdateInteractableState()
        {
            if (!Unlocked)
            {
                _interactionModule.SetPairingEnabled(false);
                _interactionModule.InteractionEnabled = false;
                _capacityFullText.gameObject.SetActive(false);
                return;
            }

            _interactionModule.SetPairingEnabled(true);
            // Pickup is allowed only while a finished dish waits and the player can hold more; the
            // capacity text shows exactly when a dish waits but the player's hands are full.
            _interactionModule.InteractionEnabled = Output.Count > 0 && PlayerKitchenController.Instance.CanHold;
            _capacityFullText.gameObject.SetActive(Output.Count > 0 && !PlayerKitchenController.Instance.CanHold);
            RefreshDisplayBlocks();
        }

        private void OnInteract()
        {
            if (!Unlocked)
                return;

            // Also wired to OnInteractTick, so holding interact keeps picking up dishes at the
            // module's cooldown rate while CanHold stays true.
            if (PlayerKitchenController.Instance.CanHold && TryDequeue(out var dish, out var visuals))
            {
                PlayerKitchenController.Instance.CarryFood(dish, visuals);
                UpdateInteractableState();
            }
        }

        public bool TryDequeue(out Dish dish, out Visuals.Item visuals)
        {
            if (!Unlocked)
            {
                dish = default;
                visuals = null;
                return false;
            }

            if (!Output.TryDequeue(out dish))
            {
                visuals = null;
                return false;
            }

            // The logical dish is still returned without a visual; the caller then gets null
            // visuals.
            if (!TryGetOutputVisual(out visuals))
            {
                Debug.LogWarning("Seasoner lost sync between logical output and visuals.");
            }

            return true;
        }

        public void ShowMissingSpiceFeedback(Resource spice)
        {
            if (!spice)
                return;

            if (_missingSpiceSound)
            {
                MMSoundManagerSoundPlayEvent.Trigger(_missingSpiceSound, MMSoundManager.MMSoundManagerTracks.Sfx, transform.position,
                    false, _missingSpiceSoundVolume, 0, false, 0f, 1f, null, false, null, _missingSpiceAudioGroup);
            }

            _spiceInputBlock.ShowTemporaryMissingRequirement(
                spice.Icon,
                MissingSpiceFeedbackDuration,
                refreshState: () => RefreshDisplayBlocks(forceRebind: true));
        }

        public void RefreshSeasoningPreview()
        {
            RefreshDisplayBlocks(forceRebind: true);
        }

        public void NotifySeasoningSpotReached()
        {
            // The null-conditional covers calls made before the first dish; TrySetResult ignores
            // repeat calls for the same dish.
            _seasoningSpotReached?.TrySetResult();
        }

        private void OnStatsChanged()
        {
            UpdateInteractableState();
            UpdateInteractableCooldown();
            RefreshDisplayBlocks();
        }

        private void UpdateInteractableCooldown()
        {
            // Sets the pickup rate; the binder sets the deposit rate on its own module.
            _interactionModule.SetInteractionCooldownMultiplier(PlayerStatsManager.Instance.Stats.cooking.potPickupRateMultiplier);
        }

        // A seasoned dish goes up one tier; the extra-seasoning chance lifts it a tier further.
        private static void SeasonDish(ref Dish dish)
        {
            dish.tier = (byte)(PlayerStatsManager.Instance.Stats.cooking.seasoningExtraChance.TryRoll() ? 2 : 1);
        }

        private void UpdateCookingProgressVisuals()
        {
            if (!IsCooking)
                return;

            // Elapsed unscaled time over duration, clamped to 0..1: 1.5 s into a 3 s seasoning
            // gives 0.5.
            var progressValue = Mathf.Clamp01((Time.unscaledTime - lastCookingStartTime) / _currentSeasoningDuration);
            _dishOutputBlock.UpdateProgress(progressValue);
        }

        private void UpdateCookingAmbientVolume()
        {
            // Full volume while cooking between rounds, 0.3 while the upgrade screen is open, and
            // silent during a round or when nothing cooks.
            targetVolume = IsCooking && !RunManager.Instance.RoundInProgress
                ? (KitchenUIManager.Instance.IsUpgradeScreenActive ? 0.3f : 1.0f)
                : 0;
            // Snaps to the target once close so the lerp stops adjusting.
            if (Mathf.Approximately(_cookingAmbientSound.volume, targetVolume))
            {
                _cookingAmbientSound.volume = targetVolume;
                return;
            }

            // Each frame closes deltaTime*5 of the remaining gap: at 60 fps, going from 0 toward 1
            // the first step reaches about 0.083.
            _cookingAmbientSound.volume = Mathf.Lerp(_cookingAmbientSound.volume, targetVolume, Time.deltaTime * 5f);
        }

        private void RefreshDisplayBlocks(bool forceRebind = false)
        {
            ApplySpiceSupplyModeIfNeeded();
            var displayedRecipe = GetDisplayedRecipe();

            _dishOutputBlock.SetSprite(displayedRecipe ? displayedRecipe.Icon : null);
            if (!IsCooking)
            {
                _dishOutputBlock.UpdateProgress(0);
            }

            var spiceResource = displayedRecipe ? displayedRecipe.Spice : null;
            // No recipe, or a recipe without a spice: unbind the slot and show the no-spice icon.
            if (!spiceResource)
            {
                _boundSpiceInputResource = null;
                _spiceInputBlock.ClearViewDisplay();
                _spiceInputBlock.SetSprite(_noSpiceIcon);
                return;
            }

            // Availability is read from the player inventory in either supply mode.
            var hasRequirement = PlayerInventory.Instance[spiceResource] != 0;
            // A non-forced refresh for the same spice only updates availability; otherwise the
            // slot is rebound to the player's stack of that spice.
            if (!forceRebind && _boundSpiceInputResource == spiceResource)
            {
                _spiceInputBlock.UpdateRequirementAvailabilityVisual(hasRequirement);
            }
            else
            {
                _boundSpiceInputResource = spiceResource;
                _spiceInputBlock.BindInventorySlot(ref PlayerInventory.Instance, spiceResource);
                _spiceInputBlock.UpdateRequirementAvailabilityVisual(hasRequirement);
            }
        }

        private Recipe GetDisplayedRecipe()
        {
            // Priority: the dish being seasoned, then a carried dish, then the recipe picked in
            // the selector.
            if (IsCooking && Input.TryPeek(out var activeDish))
            {
                return activeDish.recipe;
            }

            var carriedDish = FindDisplayedCarriedDish();
            if (carriedDish)
            {
                return carriedDish.recipe;
            }

            return _selectedRecipe;
        }

        private Dish FindDisplayedCarriedDish()
        {
            if (!PlayerKitchenController.HasInstance)
                return default;

            var carriedInventory = PlayerKitchenController.Instance.CarriedInventory;
            if (carriedInventory.NullOrEmpty())
                return default;

            // Prefers a carried dish whose spice is available, else a seasonable carried dish
            // lacking its spice, so the slot can show what is missing.
            var availableSpices = GetAvailableSpiceInventory();
            var optimalDish = InteractionBinderExtensions.FindOptimalDish(availableSpices, carriedInventory);
            if (optimalDish)
                return optimalDish;

            return InteractionBinderExtensions.FindFirstSeasonableDishMissingSpice(availableSpices, carriedInventory);
        }

        /// <summary>
        /// Public lookups apply the supply mode first so the spice source matches the current mode.
        /// </summary>
        public Dish FindOptimalDish(IEnumerable<ItemUnion> carriedInventory)
        {
            ApplySpiceSupplyModeIfNeeded();
            return InteractionBinderExtensions.FindOptimalDish(GetAvailableSpiceInventory(), carriedInventory);
        }

        public Dish FindFirstSeasonableDishMissingSpice(IEnumerable<ItemUnion> carriedInventory)
        {
            ApplySpiceSupplyModeIfNeeded();
            return InteractionBinderExtensions.FindFirstSeasonableDishMissingSpice(GetAvailableSpiceInventory(), carriedInventory);
        }

        private void QueueSeasonedDishOutput(Dish dish)
        {
            // Same reservation pattern as deposits, for the move from pot to output.
            var reservation = _pendingOutputArrivals.Reserve(dish);

            if (_visuals)
            {
                _visuals.FinishSeasoning(dish, onOutputArrived: () =>
                {
                    _pendingOutputArrivals.Arrive(reservation, CommitOutputDish);
                }, onCanceled: () =>
                {
                    _pendingOutputArrivals.Cancel(reservation, CommitOutputDish);
                });
                return;
            }

            _pendingOutputArrivals.Arrive(reservation, CommitOutputDish);
        }

        private void CommitInputDish(Dish dish)
        {
            Input.Enqueue(dish);
            RefreshDisplayBlocks(forceRebind: true);
        }

        private void CommitOutputDish(Dish dish)
        {
            Output.Enqueue(dish);
            // A new output dish may enable pickup or show the capacity text.
            UpdateInteractableState();
            RefreshDisplayBlocks();
        }

        private bool TryGetOutputVisual(out Visuals.Item visuals)
        {
            _visuals ??= GetComponentInChildren<SeasonerVisuals>(true);
            if (_visuals)
            {
                return _visuals.TryTakeOutputVisual(out visuals);
            }

            visuals = null;
            return false;
        }

        private bool TryConsumeSpice(Resource spice)
        {
            if (!spice)
                return false;

            // Takes exactly one unit; a null spice fails before the inventory is touched.
            return PlayerInventory.Instance.TryTake((ItemUnion)spice, 1, out _);
        }

        private ReadOnlySpan<StackedObject<ItemUnion>> GetAvailableSpiceInventory()
        {
            ApplySpiceSupplyModeIfNeeded();

            // Mirror mode reads the copy, which is limited to recipe spices; manual mode reads the
            // whole player inventory.
            return UsesAutoStockedMirror
                ? _mirroredSpiceInventory.AsReadOnly()
                : PlayerInventory.Instance.AsReadOnly();
        }

        private void EnsureKnownSpicesInitialized()
        {
            // Runs once; if KitchenManager doesn't exist yet, the flag stays unset and a later
            // call retries.
            if (_knownSpicesInitialized || !KitchenManager.HasInstance)
                return;

            _knownSpicesInitialized = true;
            _knownSpices.Clear();

            foreach (var recipe in KitchenManager.Instance.Recipes)
            {
                var spice = recipe ? recipe.Spice : null;
                // Skips null recipes, recipes without a spice and duplicates, so two recipes
                // sharing a spice add it once.
                if (!spice || _knownSpices.Contains(spice))
                    continue;

                _knownSpices.Add(spice);
            }
        }

        private void SyncMirroredSpicesFromPlayerInventory()
        {
            EnsureKnownSpicesInitialized();
            // Rebuilt from scratch each time, leaving out spices the player has none of.
            _mirroredSpiceInventory.Clear();

            foreach (var spice in _knownSpices)
            {
                var playerAmount = PlayerInventory.Instance[spice];
                if (playerAmount == 0)
                    continue;

                _mirroredSpiceInventory.TryAdd((ItemUnion)spice, playerAmount);
            }
        }

        private bool ApplySpiceSupplyModeIfNeeded()
        {
            EnsureKnownSpicesInitialized();

            // Returns true on the first call and after each mode change, which Update uses to
            // refresh interaction.
            if (_spiceSupplyModeInitialized && _appliedSpiceSupplyMode == _spiceSupplyMode)
                return false;

            _spiceSupplyModeInitialized = true;
            _appliedSpiceSupplyMode = _spiceSupplyMode;

            if (UsesAutoStockedMirror)
            {
                SyncMirroredSpicesFromPlayerInventory();
            }
            else
            {
                _mirroredSpiceInventory.Clear();
            }

            return true;
        }

        /// <summary>
        /// The mirror is only a copy, so each inventory change resyncs it.
        /// </summary>
        private void OnPlayerInventoryChanged(ItemUnion _, ulong __)
        {
            if (UsesAutoStockedMirror)
            {
                SyncMirroredSpicesFromPlayerInventory();
            }

            RefreshDisplayBlocks(forceRebind: true);
        }

        private void OnPlayerCarriedInventoryChanged()
        {
            RefreshDisplayBlocks(forceRebind: true);
        }

        private void OnGameplayScreenClosed()
        {
            if (UsesAutoStockedMirror)
            {
                SyncMirroredSpicesFromPlayerInventory();
            }

            RefreshDisplayBlocks(forceRebind: true);
        }

        private void SubscribeToRecipeSelector()
        {
            _recipeSelector = RecipeSelector.TryGetInstance();
            if (_recipeSelector)
            {
                _recipeSelector.RecipeChanged += OnRecipeChanged;
            }
        }

        private void RefreshSelectedRecipe()
        {
            _selectedRecipe = _recipeSelector ? _recipeSelector.CurrentRecipe : null;
        }

        private void OnRecipeChanged(Recipe recipe)
        {
            _selectedRecipe = recipe;

            // While cooking, the display follows the active dish, so only the stored recipe
            // changes; it appears on the first refresh after cooking stops.
            if (!IsCooking)
            {
                RefreshDisplayBlocks(forceRebind: true);
            }
        }
    }
}
