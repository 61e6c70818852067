/*
 * Moves ingredients from the player's inventory into the cooker's pot while the player interacts
 * in range. Each interaction start or tick works out how many ingredients this throw carries, then
 * plans that many single-unit deposits against simulated copies of the inventory and pot. Only
 * afterwards are the planned stacks taken for real, and any stack the pot refuses goes back to the
 * player. The deposit-rate stat sets the cooldown multiplier up to a throws-per-second cap; beyond
 * the cap each throw carries more ingredients, with fractions kept between throws.
 */
using System;
using AYellowpaper.SerializedCollections;
using JalteRio.ChefKnight.Visuals;
using LitMotion;
using LitMotion.Extensions;
using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight.Economy
{
    [RequireComponent(typeof(InteractionModule))]
    public partial class CookerInteractionBinder : MonoBehaviour
    {
        /// <summary>
        /// Cap on throws per second; deposit rate beyond it becomes extra ingredients per throw.
        /// </summary>
        [SerializeField] [Min(1)] private float _maxSingleIngredientThrowsPerSecond = 60;
        [SerializeField] private Cooker _cooker;
        [SerializeField] private InteractionModule _interactionModule;

        /// <summary>
        /// Refers directly to the player's inventory, so every read and write here acts on it.
        /// </summary>
        private static ref Inventory<ItemUnion> Inventory => ref PlayerInventory.Instance;

        /// <summary>
        /// Fractional ingredients left over from earlier throws, added to the next one.
        /// </summary>
        private double _depositValueRemainder;

        #region Unity Functions

        private void Awake()
        {
            _interactionModule.OnPlayerEnterRange.AddListener(UpdateInteractableState);
            _interactionModule.OnInteractStarted.AddListener(OnInteract);
            _interactionModule.OnInteractTick.AddListener(OnInteract);

            GameManager.OnGameplayScreenClosed += UpdateInteractableState;
            KitchenUIManager.OnUpgradeScreenClosed += UpdateInteractableCooldown;

            PlayerStatsManager.OnStatsChanged += UpdateInteractableCooldown;
        }

        private void OnDestroy()
        {
            _interactionModule.OnPlayerEnterRange.RemoveListener(UpdateInteractableState);
            _interactionModule.OnInteractStarted.RemoveListener(OnInteract);
            _interactionModule.OnInteractTick.RemoveListener(OnInteract);

            GameManager.OnGameplayScreenClosed -= UpdateInteractableState;
            KitchenUIManager.OnUpgradeScreenClosed -= UpdateInteractableCooldown;

            PlayerStatsManager.OnStatsChanged -= UpdateInteractableCooldown;
        }

        private void Start()
        {
            UpdateInteractableState();
            UpdateInteractableCooldown();
        }

        #endregion

        private void OnInteract()
        {
            if (Inventory.Empty)
                return;

            ulong depositsToPlan = GetDepositsForThisThrow();
            if (depositsToPlan == 0UL || !TryBuildDepositPlan(depositsToPlan, out var depositPlan))
                return;

            Vector3 ingredientStartCenter =
                MMSingleton<PlayerKitchenController>.Instance.FoodTower.Parent.position;

            var plannedDeposits = depositPlan.AsReadOnly();
            for (int i = 0; i < plannedDeposits.Length; i++)
            {
                var stacked = plannedDeposits[i];

                // The take may fail if the inventory changed since planning, in which case that
                // stack is skipped.
                if (!Inventory.TryTake(stacked.obj, stacked.stacks, out var removedStack))
                    continue;

                // A stack the pot rejects is returned to the player's inventory.
                if (!_cooker.TryAddIngredientToPot((Resource)removedStack.obj, removedStack.stacks, ingredientStartCenter))
                    Inventory.TryAdd(removedStack);
            }

            UpdateInteractableState();

            MMSingleton<RisingInteractionSoundManager>.Instance.PlaySound(
                RisingInteractionSoundManager.SoundType.PlayerInteraction);
        }

        private void UpdateInteractableState()
        {
            // Enabled only when the player has items and at least one of them belongs to the
            // current recipe.
            _interactionModule.InteractionEnabled = !Inventory.Empty && _cooker.CanDepositInventoryToPot(Inventory);
        }

        private void UpdateInteractableCooldown()
        {
            _interactionModule.SetInteractionCooldownMultiplier(GetCappedCooldownMultiplier());
        }

        // Throws per second are capped; the part of the deposit rate above the cap is carried by each throw instead.
        private float GetCappedCooldownMultiplier()
        {
            float depositRate = PlayerStatsManager.Instance.Stats.cooking.potDepositRateMultiplier;
            float baseCooldown = _interactionModule.BaseInteractionCooldown;
            // With base cooldown 0.1 and a cap of 60, the multiplier is capped at 6, so a deposit
            // rate of 9 yields 6.
            return baseCooldown > 0 ? Mathf.Min(depositRate, _maxSingleIngredientThrowsPerSecond * baseCooldown) : depositRate;
        }

        private double GetIngredientValuePerThrow()
        {
            float cappedMultiplier = GetCappedCooldownMultiplier();
            // In the example above, 9 / 6 gives 1.5 ingredients per throw; a non-positive
            // multiplier falls back to 1.
            return cappedMultiplier > 0 ? PlayerStatsManager.Instance.Stats.cooking.potDepositRateMultiplier / (double)cappedMultiplier : 1d;
        }

        private ulong GetDepositsForThisThrow()
        {
            double totalIngredientValuePerThrow = GetIngredientValuePerThrow();
            // At 1 or below every throw deposits one ingredient and no remainder is kept.
            if (totalIngredientValuePerThrow <= 1)
            {
                _depositValueRemainder = 0;
                return 1UL;
            }

            _depositValueRemainder += totalIngredientValuePerThrow;

            // With 1.5 per throw, the remainder goes 1.5 (deposit 1, keep 0.5) and then 2.0
            // (deposit 2, keep 0), so throws alternate between 1 and 2.
            ulong deposits = (ulong)Math.Floor(_depositValueRemainder);
            _depositValueRemainder -= deposits;

            return deposits;
        }

        /// <summary>
        /// Plans one unit at a time, adding each planned unit to the simulated pot so that
        /// FindOptimalIngredient sees it filling up. The plan ends at the first invalid index or
        /// unusable ingredient, and the method returns false if nothing was planned.
        /// </summary>
        private bool TryBuildDepositPlan(ulong depositsToPlan, out Inventory<ItemUnion> depositPlan)
        {
            depositPlan = new Inventory<ItemUnion>();

            var simulatedInventory = new Inventory<ItemUnion>(Inventory);
            var simulatedPot = new Inventory<ItemUnion>(_cooker.Input);

            for (ulong i = 0; i < depositsToPlan; i++)
            {
                int ingredientIndex =
                    InteractionBinderExtensions.FindOptimalIngredient(_cooker.CurrentRecipe, simulatedInventory.AsReadOnly(),
                        simulatedPot.AsReadOnly());
                // The uint cast also sends negative indices, such as -1, to this break.
                if ((uint)ingredientIndex >= (uint)simulatedInventory.Count)
                    break;

                var ingredient = simulatedInventory.AsReadOnly()[ingredientIndex].obj;
                if (!_cooker.CanAddIngredientToPot((Resource)ingredient) ||
                    !simulatedInventory.TryTake(ingredient, 1UL, out var removedIngredient))
                    break;

                simulatedPot.TryAdd(removedIngredient.obj, removedIngredient.stacks);
                depositPlan.TryAdd(removedIngredient.obj, removedIngredient.stacks);
            }

            return !depositPlan.Empty;
        }
    }
}
