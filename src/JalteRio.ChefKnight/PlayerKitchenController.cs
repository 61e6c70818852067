/*
 * Tracks the dishes the player carries and caps them at a set size, counting dishes still flying
 * onto the tower as well as those that have landed. CarryFood reserves a slot in a sequenced
 * arrival queue. It then either awaits a flying animation onto the item tower or marks the dish as
 * arrived at once. Either way the queue hands the dish to CommitCarriedFood, which adds it to the
 * carried list. PopFirst removes the oldest landed dish together with a visual from the tower. The
 * animator's holding flag follows only landed dishes.
 */
using ZLinq;

using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.Pool;
using JalteRio.ChefKnight.Visuals;
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    public partial class PlayerKitchenController : MMSingleton<PlayerKitchenController>
    {
        [SerializeField]
        Visuals.ItemTower _foodTowerController;

        [SerializeField]
        MMF_Player _OnDishTakenFeedback;

        [SerializeField]
        Animator _playerAnimator;

        [SerializeField]
        Visuals.ItemFlyingAnimation _addItemAnimation;

        /// <summary>
        /// Dishes that have landed, oldest at index 0, which is the one PopFirst takes.
        /// </summary>
        List<Economy.ItemUnion> _carriedInventory = new();
        /// <summary>
        /// Dishes reserved by CarryFood that have not yet been committed; they count toward
        /// capacity and IsCarrying but not HasLandedFood.
        /// </summary>
        private readonly SequencedArrivalQueue<Economy.ItemUnion> _pendingCarryArrivals = new();

        [SerializeField]
        private PlayerMovement _playerMovement;

        [SerializeField, Min(1)]
        private int _maxInventorySize = 5;

        public Visuals.ItemTower FoodTower => _foodTowerController;
        public PlayerMovement PlayerMovement => _playerMovement;
        public int MaxInventorySize => _maxInventorySize;

        public event UnityAction OnFoodAddedToInventory;

        /// <summary>
        /// Counts in-flight dishes too, so this is true from the moment CarryFood reserves a slot.
        /// </summary>
        public bool IsCarrying => _carriedInventory.Count + _pendingCarryArrivals.PendingCount > 0;

        public bool HasLandedFood => _carriedInventory.Count > 0;

        /// <summary>
        /// With the default max of 5, three landed plus two pending gives 3 + 2 = 5, so CanHold is
        /// false even though CarriedInventory holds only three.
        /// </summary>
        public bool CanHold => _carriedInventory.Count + _pendingCarryArrivals.PendingCount < MaxInventorySize;
        public List<Economy.ItemUnion> CarriedInventory => _carriedInventory;

        protected override void Awake()
        {
            base.Awake();
            UpdateAnimatorData();
        }

        public void UpdateAnimatorData()
        {
            // Driven by HasLandedFood, so the holding pose starts only when the first dish lands,
            // not when its flight begins.
            _playerAnimator.SetBool("is Holding Dish", HasLandedFood);
        }

        // If you cannot fit the next food item onto the pedestal, this function won't
        // carry it.
        public void CarryFood(Economy.Dish dish, Visuals.Item visuals)
        {
            // Pending dishes count toward the limit, so quick repeated calls cannot overfill the
            // tower while animations are still running.
            if (!CanHold)
            {
                return;
            }

            // Reserving before any animation starts makes the slot count toward CanHold right
            // away.
            SequencedArrivalQueue<Economy.ItemUnion>.Reservation reservation =
                _pendingCarryArrivals.Reserve(dish);

            if (visuals)
            {
                // The destroy token cancels the flight if this controller is destroyed, sending it
                // to the cancel path below.
                CarryFoodAnimated(visuals, reservation, destroyCancellationToken).Forget();
            }
            else
            {
                // Without a visual there is nothing to animate, so the dish arrives immediately.
                _pendingCarryArrivals.Arrive(reservation, CommitCarriedFood);
            }

            TriggerFeedbacks();
            UpdateAnimatorData();
        }

        // Removes and returns the first item of this kitchen controller's carried inventory.
        // Additionally also takes and returns the matching visuals object.
        public ItemUnion PopFirst(out Item visuals)
        {
            if (_carriedInventory.Count == 0)
            {
                visuals = null;
                // On an empty inventory nothing is removed and no feedback plays; callers get a
                // default union and a null visual.
                return default;
            }

            ItemUnion result = _carriedInventory[0];
            _carriedInventory.RemoveAt(0);
            _foodTowerController.Remove(out visuals);
            TriggerFeedbacks();
            UpdateAnimatorData();
            return result;
        }

        public void TriggerFeedbacks()
        {
            // A feedback already playing is stopped and reset first, so each call restarts it from
            // its initial values.
            if (_OnDishTakenFeedback.IsPlaying)
            {
                _OnDishTakenFeedback.StopFeedbacks();
                _OnDishTakenFeedback.RestoreInitialValues();
            }

            _OnDishTakenFeedback.PlayFeedbacks();
            MMSingleton<RisingInteractionSoundManager>.Instance.PlaySound(RisingInteractionSoundManager.SoundType.PlayerInteraction);
        }

        private async UniTaskVoid CarryFoodAnimated(
            Visuals.Item visuals,
            SequencedArrivalQueue<Economy.ItemUnion>.Reservation reservation,
            CancellationToken cancellationToken)
        {
            try
            {
                await ItemTowerAddAnimation.AddAnimatedUntilArrival(
                    _foodTowerController,
                    visuals,
                    _addItemAnimation.Animation,
                    cancellationToken
                );

                _pendingCarryArrivals.Arrive(reservation, CommitCarriedFood);
            }
            catch (System.OperationCanceledException)
            {
                // Cancelling the reservation frees its slot, so CanHold and IsCarrying stop
                // counting this dish.
                _pendingCarryArrivals.Cancel(reservation, CommitCarriedFood);

                if (visuals)
                {
                    // The visual never landed on the tower, so it is released here.
                    visuals.Release();
                }
                UpdateAnimatorData();
            }
        }

        private void CommitCarriedFood(Economy.ItemUnion dish)
        {
            _carriedInventory.Add(dish);
            OnFoodAddedToInventory?.Invoke();
            UpdateAnimatorData();
        }
    }
}
