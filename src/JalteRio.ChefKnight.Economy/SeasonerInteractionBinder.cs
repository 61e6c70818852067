/*
 * Handles the player depositing carried dishes into the Seasoner. On interact it asks the Seasoner
 * for the best carried dish whose spice is available and lifts that dish's visual off the food
 * tower. It then passes the dish to TryAddDishToPot, puts the visual back at the same index if the
 * Seasoner refuses, or else removes the dish from the carried list. When no dish matches, it shows
 * missing-spice feedback for the first seasonable dish that lacks its spice. Interaction stays
 * enabled only while such a match exists, and the Seasoner's supply mode is polled each frame.
 */
using System.Collections.Generic;
using JalteRio.ChefKnight.Visuals;
using JalteRio.Utils.Extensions;
using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight.Economy
{
    [RequireComponent(typeof(InteractionModule))]
    public partial class SeasonerInteractionBinder : MonoBehaviour
    {
        [SerializeField] private Seasoner _seasoner;
        [SerializeField] private InteractionModule _interactionModule;

        /// <summary>
        /// Polled in Update, since the Seasoner raises no event when its mode changes.
        /// </summary>
        private Seasoner.SpiceSupplyMode _lastObservedSpiceSupplyMode;

        private bool Unlocked => _seasoner.Unlocked;

        private void Awake()
        {
            _interactionModule.OnPlayerEnterRange.AddListener(UpdateInteractableState);
            _interactionModule.OnInteractStarted.AddListener(OnInteract);
            _interactionModule.OnInteractTick.AddListener(OnInteract);
            // Blocked interactions still show missing-spice feedback.
            _interactionModule.OnInteractionBlocked += OnInteractionBlocked;
            GameManager.OnGameplayScreenClosed += UpdateInteractableState;
            KitchenUIManager.OnUpgradeScreenClosed += UpdateInteractableCooldown;
            PlayerStatsManager.OnStatsChanged += OnStatsChanged;
            PlayerInventory.Instance.InventoryChanged += OnPlayerInventoryChanged;
            PlayerKitchenController.Instance.OnFoodAddedToInventory += OnDishAddedToPlayerInventory;
        }

        private void OnDestroy()
        {
            _interactionModule.OnPlayerEnterRange.RemoveListener(UpdateInteractableState);
            _interactionModule.OnInteractStarted.RemoveListener(OnInteract);
            _interactionModule.OnInteractTick.RemoveListener(OnInteract);
            _interactionModule.OnInteractionBlocked -= OnInteractionBlocked;
            GameManager.OnGameplayScreenClosed -= UpdateInteractableState;
            KitchenUIManager.OnUpgradeScreenClosed -= UpdateInteractableCooldown;
            PlayerStatsManager.OnStatsChanged -= OnStatsChanged;
            PlayerInventory.Instance.InventoryChanged -= OnPlayerInventoryChanged;
            PlayerKitchenController.Instance.OnFoodAddedToInventory -= OnDishAddedToPlayerInventory;
        }

        private void Start()
        {
            // Captured before the first state update so Update doesn't repeat the same work on the
            // next frame.
            _lastObservedSpiceSupplyMode = _seasoner.CurrentSpiceSupplyMode;
            UpdateInteractableState();
            UpdateInteractableCooldown();
        }

        private void Update()
        {
            if (_lastObservedSpiceSupplyMode == _seasoner.CurrentSpiceSupplyMode)
                return;

            _lastObservedSpiceSupplyMode = _seasoner.CurrentSpiceSupplyMode;
            UpdateInteractableState();
        }

        private void OnInteract()
        {
            if (!Unlocked)
                return;

            var carriedInventory = PlayerKitchenController.Instance.CarriedInventory;

            if (carriedInventory.NullOrEmpty())
                return;

            // Comes back empty when no carried dish has its spice available.
            var matchedDish = _seasoner.FindOptimalDish(carriedInventory);

            if (!matchedDish)
            {
                ShowMissingSpiceFeedback(carriedInventory);
                return;
            }

            // One index serves both the tower and the carried list, which this method keeps
            // aligned.
            var dishIndex = PlayerKitchenController.Instance.CarriedInventory.IndexOf(matchedDish);
            // The visual comes off the tower first because it is handed to the pot animation.
            PlayerKitchenController.Instance.FoodTower.Remove(dishIndex, out var matchedVisual);
            if(!_seasoner.TryAddDishToPot(matchedDish, PlayerKitchenController.Instance.FoodTower.Parent.position, matchedVisual))
            {
                // Refused (locked, not seasonable, or spice not taken): the visual returns to the
                // same index and the dish stays carried.
                PlayerKitchenController.Instance.FoodTower.Add(matchedVisual, dishIndex);
                return;
            }

            // The carried entry is removed only after the Seasoner accepted the dish.
            PlayerKitchenController.Instance.CarriedInventory.RemoveAt(dishIndex);
            _seasoner.RefreshSeasoningPreview();
            PlayerKitchenController.Instance.TriggerFeedbacks();
            PlayerKitchenController.Instance.UpdateAnimatorData();
        }

        private void OnInteractionBlocked()
        {
            if (!Unlocked)
                return;

            ShowMissingSpiceFeedback(PlayerKitchenController.Instance.CarriedInventory);
        }

        private void UpdateInteractableState()
        {
            if (!Unlocked)
            {
                _interactionModule.SetPairingEnabled(false);
                _interactionModule.InteractionEnabled = false;
                return;
            }

            _interactionModule.SetPairingEnabled(true);
            var carriedInventory = PlayerKitchenController.Instance.CarriedInventory;
            // Enabled only when some carried dish can be seasoned with the spices at hand.
            _interactionModule.InteractionEnabled = !carriedInventory.NullOrEmpty() && _seasoner.FindOptimalDish(carriedInventory);
            _seasoner.RefreshSeasoningPreview();
        }

        private void UpdateInteractableCooldown()
        {
            // Deposit rate, kept separate from the Seasoner's pickup rate.
            _interactionModule.SetInteractionCooldownMultiplier(PlayerStatsManager.Instance.Stats.cooking.seasoningDepositRateMultiplier);
        }

        private void OnStatsChanged()
        {
            UpdateInteractableState();
            UpdateInteractableCooldown();
        }

        private void OnPlayerInventoryChanged(ItemUnion _, ulong __)
        {
            UpdateInteractableState();
        }

        private void OnDishAddedToPlayerInventory()
        {
            // Re-evaluated only while the module reports IsPaired.
            if (_interactionModule.IsPaired)
            {
                UpdateInteractableState();
            }
        }

        private void ShowMissingSpiceFeedback(IEnumerable<ItemUnion> carriedInventory)
        {
            // Nothing is shown if no seasonable carried dish lacks its spice.
            var matchedDish = _seasoner.FindFirstSeasonableDishMissingSpice(carriedInventory);
            if (!matchedDish)
                return;

            _seasoner.ShowMissingSpiceFeedback(matchedDish.recipe.Spice);
        }
    }
}
