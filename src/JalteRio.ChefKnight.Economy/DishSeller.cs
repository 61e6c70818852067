/*
 * Runs a shop counter that takes dishes from the player, queues them and sells them one at a time
 * for a resource. OnInteract pops food from the player's kitchen and either enqueues it at once or
 * reserves a slot in _pendingFoodArrivals while a flying animation plays; the item is committed to
 * foodQueue on arrival, in deposit order. A UniTask loop started in Start waits for a non-empty
 * queue, waits out the current selling time in unscaled time, then dequeues, pays and raises
 * events. foodQueue is what gets sold; the tower mirrors it and is rebuilt on enable. ItemUnion,
 * the overlapping value these queues hold, is defined here too.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using JalteRio.ChefKnight.Pool;
using JalteRio.ChefKnight.Visuals;
using Cysharp.Threading.Tasks;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.Economy
{
    public partial class DishSeller : MonoBehaviour
    {
        /// <summary>
        /// Cap on queued plus in-flight items; CanDeposit turns deposits off once it is reached.
        /// </summary>
        public const int DEFAULT_CAPACITY = 256;

        [SerializeField]
        private Image _loadingBar;
        [SerializeField]
        private ItemTower _foodTowerController;
        [SerializeField]
        private InteractionModule _interactionModule;
        [SerializeField]
        private Resource _sellFor;
        [SerializeField]
        private MMF_Player _OnSellFeedback;
        [SerializeField]
        private Transform _resourceNumberParent;
        [SerializeField]
        private Color _moneyNumberColor;
        [SerializeField]
        private ItemFlyingAnimation _addItemAnimation;

        public static UnityAction FoodSoldStatic;
        public event UnityAction<ItemUnion> FoodSold;
        /// <summary>
        /// Sale order. Items land here only when deposited directly or after their animation
        /// commits, and they count with pending arrivals against DEFAULT_CAPACITY.
        /// </summary>
        public Queue<ItemUnion> foodQueue = new Queue<ItemUnion>(DEFAULT_CAPACITY);
        public ItemTower Tower => _foodTowerController;
        
        // Selling
        private ItemUnion _lastSoldDish;
        /// <summary>
        /// Unscaled time at which the current sale began; both the wait in SellInternal and
        /// SellProgress measure from it.
        /// </summary>
        private float _lastSellStartTime;
        /// <summary>
        /// Consecutive sales; UpdateSellingCombo caps it at the remaining queue length, so it falls
        /// to 0 when the queue empties.
        /// </summary>
        private uint _sellingCombo;
        private bool _isCurrentlySelling;
        /// <summary>
        /// Goes from 0 at sale start to 1 when the selling time has passed, recomputed with the
        /// live selling time, so a stat or combo change moves the bar.
        /// </summary>
        private float SellProgress => (Time.unscaledTime - _lastSellStartTime) / GetCurrentSellingTime();

        // View
        public ItemFlyingAnimation ItemFlyingAnimation => _addItemAnimation;
        
        /// <summary>
        /// Holds deposits whose animation is still running, keeping deposit order until each
        /// arrives or is cancelled.
        /// </summary>
        private readonly SequencedArrivalQueue<ItemUnion> _pendingFoodArrivals = new SequencedArrivalQueue<ItemUnion>();

        private void Awake()
        {
            // Both the start and each tick of an interaction deposit, so holding the interaction
            // keeps depositing, paced by the module's cooldown.
            _interactionModule.OnInteractStarted.AddListener(OnInteract);
            _interactionModule.OnInteractTick.AddListener(OnInteract);
            _interactionModule.OnPlayerEnterRange.AddListener(UpdateInteractableState);
            KitchenUIManager.OnUpgradeScreenClosed += UpdateInteractableCooldown;
            PlayerStatsManager.OnStatsChanged += OnStatsChanged;
        }

        /// <summary>
        /// Unsubscribes everything Awake added; the two static events would otherwise keep calling
        /// into a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            _interactionModule.OnInteractStarted.RemoveListener(OnInteract);
            _interactionModule.OnInteractTick.RemoveListener(OnInteract);
            _interactionModule.OnPlayerEnterRange.RemoveListener(UpdateInteractableState);
            KitchenUIManager.OnUpgradeScreenClosed -= UpdateInteractableCooldown;
            PlayerStatsManager.OnStatsChanged -= OnStatsChanged;
        }

        private void Start()
        {
            // Runs until destroyCancellationToken fires on destruction; cancellation ends
            // whichever wait SellSingle is in.
            SellAll(destroyCancellationToken).Forget(); // NOTE: cheap (polling per-frame only if can't sell)
            UpdateInteractableState();
            UpdateInteractableCooldown();
        }
        private void OnEnable()
        {
            // Rebuilds the tower from foodQueue after OnDisable cleared it; items still
            // mid-animation are not in the queue and are not re-added here.
            foreach (ItemUnion foodUnion in foodQueue)
            {
                _foodTowerController.Add(foodUnion);
            }
        }
        private void OnDisable()
        {   
            _foodTowerController.Clear();
        }

        private void Update()
        {
            UpdateSellingProgress();
        }

        public async UniTask SellAll(CancellationToken cancellationToken = default)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await SellSingle(cancellationToken);
            }
        }
        /// <summary>
        /// Polls each frame until the queue has an item, then runs one timed sale.
        /// </summary>
        public async UniTask SellSingle(CancellationToken cancellationToken = default)
        {
            await UniTask.WaitUntil(this, static c => c.CanSell(),
                cancellationToken: cancellationToken);

            await SellInternal(cancellationToken);
        }
        /// <summary>
        /// Setting the flag shows the loading bar; the wait condition is re-evaluated every frame,
        /// so the remaining time follows stat and combo changes.
        /// </summary>
        private async UniTask SellInternal(CancellationToken cancellationToken)
        {
            _lastSellStartTime = Time.unscaledTime;
            _isCurrentlySelling = true;
            await UniTask.WaitWhile(this,
                static c => Time.unscaledTime - c._lastSellStartTime < c.GetCurrentSellingTime(),
                cancellationToken: cancellationToken);

            SellInstant();
        }

        private bool CanSell()
        {
            return foodQueue.Count > 0;
        }
        private void SellInstant()
        {
            // Cleared before the dequeue so the bar hides even if the queue was emptied meanwhile
            // and nothing is sold.
            _isCurrentlySelling = false;

            if (!foodQueue.TryDequeue(out ItemUnion current))
            {
                return;
            }

            // Kept so GetCurrentSellingTime still has a dish to time from once the queue is empty.
            _lastSoldDish = current;
            ulong money = DishExtensions.SellingValue(in current.dish);

            PlayerInventory.TryAddAndReveal(_sellFor, money);

            // Runs after the dequeue, so the cap is what remains: combo 3 with one item left
            // becomes min(4, 1) = 1.
            UpdateSellingCombo();
            UpdateInteractableState();
            UpdateSellingProgress();

            // Payment is attempted regardless, but feedback, the floating number and the sale
            // sound only play while no round is in progress.
            if (!RunManager.Instance.RoundInProgress)
            {
                TriggerFeedbacks();
              
                ResourceNumbersSpawner.Instance.ShowNumber(_resourceNumberParent.position, money, _sellFor.Icon, _moneyNumberColor);
                RisingInteractionSoundManager.Instance.PlaySound(RisingInteractionSoundManager.SoundType.ShopSale);
            }

            // Events
            FoodSold?.Invoke(current);
            FoodSoldStatic?.Invoke();
        }

        /// <summary>
        /// Skips when the counter is full or the player has no landed food; otherwise hands the
        /// player's first item and its visual to DepositFood.
        /// </summary>
        private void OnInteract()
        {
            if (!CanDeposit())
            {
                return;
            }

            ItemUnion foodUnion = PlayerKitchenController.Instance.PopFirst(out Item visuals);
            DepositFood(foodUnion, visuals);

            UpdateInteractableState();
        }
        private bool CanDeposit()
        {
            // In-flight reservations count toward the cap so a burst of animated deposits cannot
            // exceed 256 items; without a PlayerKitchenController only the cap applies.
            return foodQueue.Count + _pendingFoodArrivals.PendingCount < DEFAULT_CAPACITY
                && (!PlayerKitchenController.HasInstance || PlayerKitchenController.Instance.HasLandedFood);
        }
        /// <summary>
        /// Immediate path: the item joins the queue and the tower at once, with no animation.
        /// </summary>
        public void DepositFood(ItemUnion foodUnion)
        {
            foodQueue.Enqueue(foodUnion);
            _foodTowerController.Add(foodUnion);

            UpdateInteractableState();
        }
        public void DepositFood(ItemUnion foodUnion, Item visuals)
        {
            // Without a visual there is nothing to animate, so the immediate path is used.
            if (!visuals)
            {
                DepositFood(foodUnion);
                return;
            }

            SequencedArrivalQueue<ItemUnion>.Reservation reservation = _pendingFoodArrivals.Reserve(foodUnion);
            // Refreshed right after reserving because the reservation already counts against the
            // cap.
            UpdateInteractableState();

            DepositFoodAnimated(visuals, reservation, destroyCancellationToken).Forget();
        }

        // The dish at the counter sets the pace; each sale in a row, up to the combo stat, speeds the next one up.
        public float GetCurrentSellingTime()
        {
            var cooking = PlayerStatsManager.Instance.Stats.cooking;
            // Times the next item in line, or the last sold dish when the queue is empty, so the
            // bar's divisor stays defined between sales.
            ItemUnion current = foodQueue.TryPeek(out ItemUnion next) ? next : _lastSoldDish;
            // A non-dish, including an empty ItemUnion, takes zero time, so the wait in
            // SellInternal ends at its next check.
            if (!current.IsDish)
            {
                return 0f;
            }

            // The floor keeps the divisor positive. Example: SellingTime 3, multiplier 1, combo 2,
            // combo stat 5 gives speed 3 and 1 second; a combo of 7 is capped at 5, giving speed 6
            // and 0.5 seconds.
            float speed = math.max(cooking.shopSellSpeedMultiplier, 0.0001f) * (1 + math.min(_sellingCombo, cooking.sellingCombo));
            return current.dish.recipe.SellingTime / speed;
        }

        private void UpdateInteractableCooldown()
        {
            // Reapplied after the upgrade screen closes and when stats change, so deposit pacing
            // follows the current cooking stat.
            _interactionModule.SetInteractionCooldownMultiplier(PlayerStatsManager.Instance.Stats.cooking.shopDepositRateMultiplier);
        }

        private void UpdateSellingCombo()
        {
            _sellingCombo = math.min(_sellingCombo + 1, (uint)foodQueue.Count);
        }


        public void UpdateInteractableState()
        {
            _interactionModule.InteractionEnabled = CanDeposit();
        }
        private void OnStatsChanged()
        {
            UpdateInteractableCooldown();
            UpdateSellingProgress();
        }
        
        /// <summary>
        /// Called every frame from Update and also right after a sale and on stat changes, so the
        /// bar hides as soon as selling stops.
        /// </summary>
        private void UpdateSellingProgress()
        {
            _loadingBar.gameObject.SetActive(_isCurrentlySelling);

            if (_isCurrentlySelling)
            {
                _loadingBar.fillAmount = SellProgress;
            }
        }
        private void TriggerFeedbacks()
        {
            // A still-playing feedback is stopped and restored so back-to-back sales restart it
            // from its initial state.
            if (_OnSellFeedback.IsPlaying)
            {
                _OnSellFeedback.StopFeedbacks();
                _OnSellFeedback.RestoreInitialValues();
            }

            _OnSellFeedback.PlayFeedbacks();
        }

        /// <summary>
        /// AddAnimatedUntilArrival adds the visual to the tower itself, so arrival only commits the
        /// item to foodQueue through the arrival queue in reservation order.
        /// </summary>
        private async UniTaskVoid DepositFoodAnimated(Item visuals, SequencedArrivalQueue<ItemUnion>.Reservation reservation, CancellationToken cancellationToken)
        {
            try
            {
                await _foodTowerController.AddAnimatedUntilArrival(visuals, _addItemAnimation.Animation, cancellationToken);
                _pendingFoodArrivals.Arrive(reservation, CommitDepositedFood);
            }
            catch (OperationCanceledException)
            {
                // The reservation is withdrawn with the same commit callback, the visual is
                // released if it still exists, and the prompt is refreshed because the slot is
                // free again.
                _pendingFoodArrivals.Cancel(reservation, CommitDepositedFood);

                if (visuals)
                {
                    visuals.Release();
                }

                UpdateInteractableState();
            }
        }

        /// <summary>
        /// Arrival callback; it only enqueues, since the tower already shows the item.
        /// </summary>
        private void CommitDepositedFood(ItemUnion foodUnion)
        {
            foodQueue.Enqueue(foodUnion);
            UpdateInteractableState();
        }
    }

    /// <summary>
    /// All three fields share offset 0, so one stored value is read as content, a resource or a
    /// dish; IsResource and IsDish test the runtime type of _content to tell which reading applies.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Explicit)]
    public struct ItemUnion : IEquatable<ItemUnion>
    {
        [FieldOffset(0)]
        private readonly ContentDefinition _content;

        [FieldOffset(0)]
        public readonly Resource resource;

        [FieldOffset(0)]
        public Dish dish;

        /// <summary>
        /// Unsafe.SkipInit meets the rule that a struct constructor assigns every field without
        /// writing over the shared storage of the field actually set.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ItemUnion(ContentDefinition contentDefinition)
        {
            _content = contentDefinition;
            Unsafe.SkipInit(out resource);
            Unsafe.SkipInit(out dish);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ItemUnion(Resource resource)
        {
            Unsafe.SkipInit(out _content);
            Unsafe.SkipInit(out dish);
            this.resource = resource;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ItemUnion(Dish dish)
        {
            Unsafe.SkipInit(out _content);
            Unsafe.SkipInit(out resource);
            this.dish = dish;
        }

        public readonly bool IsIngredient
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => IsResource && resource.Type == ResourceType.Ingredient;
        }
        public readonly bool IsResource
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _content is Resource;
        }
        public readonly bool IsDish
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _content is Recipe;
        }
        /// <summary>
        /// Reads through the resource view whatever the item holds.
        /// </summary>
        public readonly Sprite Icon
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => resource.Icon;
        }

        /// <summary>
        /// Two dishes compare by Dish equality; any other pair, including a dish against a
        /// resource, compares content references.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly bool Equals(ItemUnion other)
        {
            if (IsDish && other.IsDish)
            {
                return dish.Equals(other.dish);
            }

            return _content == other._content;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override readonly bool Equals(object obj)
        {
            return obj is ItemUnion other && Equals(other);
        }
        /// <summary>
        /// Mirrors Equals: dishes hash as Dish, other items by content, and an item with no content
        /// hashes to 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override readonly int GetHashCode()
        {
            if (!_content)
            {
                return 0;
            }

            return IsDish ? dish.GetHashCode() : _content.GetHashCode();
        }
        public override readonly string ToString()
        {
            if (!_content)
            {
                return null;
            }

            return IsDish ? dish.ToString() : _content.ToString();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(in ItemUnion lhs, in ItemUnion rhs) => lhs.Equals(rhs);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(in ItemUnion lhs, in ItemUnion rhs) => !lhs.Equals(rhs);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator ItemUnion(ContentDefinition content) => new ItemUnion(content);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator ItemUnion(Resource resource) => new ItemUnion(resource);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator ItemUnion(in Dish dish) => new ItemUnion(dish);
        /// <summary>
        /// Unchecked: yields the resource view even when the item holds a dish.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator Resource(in ItemUnion food) => food.resource;
        /// <summary>
        /// Uses Unity's object truth test, so null or destroyed content reads as false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator bool(in ItemUnion food) => food._content;

        #region Serialization
        
        /// <summary>
        /// Writes an item as an object with "Id" and, for dishes only, "tier"; reading resolves Id
        /// through ContentLookup and uses the presence of "tier" to rebuild a Dish.
        /// </summary>
        internal class JsonAdapter : Unity.Serialization.Json.IJsonAdapter<ItemUnion>
        {
            /// <summary>
            /// SubsystemRegistration registers the adapter globally before the first scene loads.
            /// </summary>
            [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
            private static void RegisterAdapter()
            {
                Unity.Serialization.Json.JsonSerialization.AddGlobalAdapter(new JsonAdapter());
            }

            void Unity.Serialization.Json.IJsonAdapter<ItemUnion>.Serialize(
                in Unity.Serialization.Json.JsonSerializationContext<ItemUnion> context, ItemUnion food)
            {
                context.Writer.WriteBeginObject();
                // An item with no content writes a default Hash128.
                context.SerializeValue("Id", food._content ? food._content.Id : new UnityEngine.Hash128());

                if (food.IsDish)
                {
                    context.Writer.WriteKeyValue("tier", (int)food.dish.tier);
                }

                context.Writer.WriteEndObject();
            }

            ItemUnion Unity.Serialization.Json.IJsonAdapter<ItemUnion>.Deserialize(
                in Unity.Serialization.Json.JsonDeserializationContext<ItemUnion> context)
            {
                ContentDefinition result = null;
                Unity.Serialization.Json.SerializedValueView valueView = default;
                if (context.SerializedValue.TryGetValue("Id", out valueView))
                {
                    UnityEngine.Hash128 id = context.DeserializeValue<UnityEngine.Hash128>(valueView);
                    // An unresolved id leaves result null, so the item comes back empty, or as a
                    // dish with a null recipe if "tier" is present.
                    _ = ContentLookup.TryResolve(id, out result);
                }

                if (context.SerializedValue.TryGetValue("tier", out valueView))
                {
                    // If the id resolved to something other than a Recipe, the cast also gives
                    // null.
                    return new Dish(result as Recipe, (byte)valueView.AsInt32());
                }

                return result;
            }
        }
        #endregion
    }
}
