/*
 * Drives the visible line of customers in front of a dish seller. On enable it mirrors the
 * seller's food queue onto the food tower, fills the queue area instantly with pooled customers,
 * and subscribes to FoodSold; on disable it releases the queued customers and unsubscribes. Each
 * sale takes a dish off the tower and hands it to the front customer, who walks to a random exit
 * point and is released. The remaining customers then step forward, a sell effect plays, and
 * replacements walk in from the left edge. A set of the prefabs currently on screen keeps customer
 * looks distinct while there are enough prefabs to choose from.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.Pool;
using JalteRio.Utils;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using LitMotion;
using MoreMountains.Feedbacks;
using Unity.Burst;
using Unity.Mathematics;
using UnityEngine;
using ZLinq;
using Random = UnityEngine.Random;

namespace JalteRio.ChefKnight.Visuals
{
    public class ShopQueue : MonoBehaviour
    {
        [SerializeField] private DishSeller _dishSeller;
        [SerializeField] private ItemTower _foodTower;
        [SerializeField] private Customer[] _customerPrefabs;
        [SerializeField] private float _customerSpacing = 1f;
        [SerializeField] private VFXParticleSystem _sellVFX;
        [SerializeField] private Rect _queueArea;
        [SerializeField] private Rect _exitArea;

        private Queue<Customer> _customers;
        private CancellationTokenSource _sellCTS;
        private MultiPool<VFX>.Handle _vfxHandle;
        /// <summary>
        /// Prefabs with a customer currently spawned. GetUniqueCustomer adds to it, and
        /// WalkAwayAndDisappear and OnDisable remove from it, so a look becomes available again
        /// once its customer leaves.
        /// </summary>
        private readonly HashSet<Customer> _visibleCustomerPrefabs = new();
        /// <summary>
        /// Scratch list reused on every pick, so no new list is allocated per customer.
        /// </summary>
        private readonly List<Customer> _availableCustomerPrefabs = new();
        /// <summary>
        /// Warn-once flags, so each warning is logged at most once per component.
        /// </summary>
        private bool _warnedMissingSellVfxPool;
        private bool _warnedNoUniqueCustomerPrefabs;
        
        /// <summary>
        /// Slots that fit across the queue width, rounded up. For example, a width of 5 and a
        /// spacing of 1.5 give ceil(3.33) = 4 customers.
        /// </summary>
        private int DesiredCustomersCount => Mathf.RoundToInt(math.ceil(_queueArea.width / _customerSpacing));
        /// <summary>
        /// Upper bound passed to customer walks; the exit walk gets twice this value.
        /// </summary>
        public float MaxDuration => _dishSeller.GetCurrentSellingTime();
        
        private void Awake()
        {
            _customers = new Queue<Customer>(DesiredCustomersCount);
            // Tried early here; PlayVFX retries when the pool was not ready yet.
            TryInitializeSellVfxHandle();
        }
        
        private void OnEnable()
        {
            // The tower is synced and the queue filled before subscribing, so a sale handler never
            // runs against an empty queue.
            SyncFoodTower();
            AddMissingCustomersInstant();
            _dishSeller.FoodSold += OnFoodSold;
        }
        
        private void OnDisable()
        {
            foreach (var customer in _customers)
                customer.Release();
            // Clearing the visible set lets the next enable pick from every prefab again.
            _customers.Clear();
            _visibleCustomerPrefabs.Clear();
            _dishSeller.FoodSold -= OnFoodSold;
        }

        private void AddMissingCustomersInstant()
        {
            var missingCount = DesiredCustomersCount - _customers.Count;
            if (missingCount <= 0) return;
            
            var pool = CustomersPool.Instance;
            var minMax = (MinMax2)_queueArea;
            for (var i = 0; i < missingCount; i++)
            {
                var customer = GetUniqueCustomer(pool);
                // Placed directly at its slot. Slot 0 is the right edge xMax, and each later slot
                // sits one spacing further left, with y taken at random from the area's Y range.
                customer.transform.localPosition = new(GetTargetX(i), minMax.Y.Random());
                _customers.Enqueue(customer);
            }
        }
        
        private void AddMissingCustomers()
        {
            var missingCount = DesiredCustomersCount - _customers.Count;
            if (missingCount <= 0) return;
            
            var pool = CustomersPool.Instance;
            var minMax = (MinMax2)_queueArea;
            var maxDuration = MaxDuration;
            var cToken = this.GetCancellationTokenSource(ref _sellCTS);
            for (var i = 0; i < missingCount; i++)
            {
                var customer = GetUniqueCustomer(pool);
                // Newcomers start at the left edge and walk to slot _customers.Count. That is the
                // index they hold once enqueued below.
                customer.transform.localPosition = new(_queueArea.xMin, minMax.Y.Random());
                WalkInQueueSingle(customer, _customers.Count, 1f, maxDuration, cToken).Forget();
                _customers.Enqueue(customer);
            }
        }
        
        private void OnFoodSold(ItemUnion _)
        {
            // The top dish is removed before dequeuing, so it goes to the leaving customer, or
            // back to its pool when no one is waiting.
            var removed = _foodTower.Remove(out var soldFood);
            
            if (_customers.TryDequeue(out var customer))
            {
                if (removed)
                    customer.CarryDish(soldFood).ToUniTask(CancelBehavior.Complete, customer.destroyCancellationToken);
                
                WalkAwayAndDisappear(customer, customer.destroyCancellationToken).Forget();
                // The remaining customers each move one slot toward xMax.
                WalkInQueueAll();
                PlayVFX(customer.GetDishCarryPosition());
            }
            else if (removed)
            {
                soldFood.Release();
            }
            
            // Runs after WalkInQueueAll has renewed the token, so newcomers' walks are not
            // cancelled by that reset.
            AddMissingCustomers();
        }
        
        private void WalkInQueueAll()
        {
            // Ends any earlier queue walks before fresh ones start from the current positions.
            _sellCTS.TryCancel();
            if (_customers.Count == 0) return;
            var cToken = this.GetCancellationTokenSource(ref _sellCTS);
            var maxDuration = MaxDuration;
            // Pairs each customer with its position from the front. Customer i walks to slot i
            // with delay multiplier i + 1, so customers further back wait longer before moving.
            foreach (var (customer, index) in _customers.AsValueEnumerable().Zip(ValueEnumerable.Range(0, _customers.Count)))
                WalkInQueueSingle(customer, index, index + 1, maxDuration, cToken).Forget();
        }
        
        private void SyncFoodTower()
        {
            // Copies the seller's food queue into a list for MatchInventory.
            var srcFoods = new List<ItemUnion>(_dishSeller.foodQueue.Count);
            foreach (var item in _dishSeller.foodQueue)
                srcFoods.Add(item);
            _foodTower.MatchInventory(srcFoods);
        }
        
        private async UniTask WalkInQueueSingle(Customer customer, int index, float delayMultiplier, float maxDuration, CancellationToken cancellationToken)
        {
            // Only x changes; the customer keeps its current y in the line.
            var position = new Vector2(GetTargetX(index), customer.transform.localPosition.y);
            await customer.WalkToDelayed(position, delayMultiplier, maxDuration, cancellationToken);
        }
        
        private async UniTask WalkAwayAndDisappear(Customer customer, CancellationToken cancellationToken)
        {
            var minMax = (MinMax2)_exitArea;
            var position = minMax.Random();
            // Uses half the usual delay multiplier and twice the maximum duration. Afterwards the
            // prefab is freed for reuse and the customer returns to its pool.
            await customer.WalkToDelayed(position, 0.5f, MaxDuration * 2, cancellationToken);
            _visibleCustomerPrefabs.Remove(customer.Pool.Prefab);
            customer.Release();
        }

        private void PlayVFX(Vector2 position)
        {
            // Skips the effect when no sell VFX is configured or the pool does not exist yet.
            if (!TryInitializeSellVfxHandle()) return;
            // Only particle-system effects are started here; other VFX kinds taken from the pool
            // are not played.
            if (_vfxHandle.Get(position) is VFXParticleSystem ps) ps.ParticleSystem.Play();
        }
        
        /// <summary>
        /// With xMax 10 and spacing 1.5, slot 0 sits at x 10 and slot 2 at x 7.
        /// </summary>
        private float GetTargetX(int index) => _queueArea.xMax - index * _customerSpacing;

        private Customer GetUniqueCustomer(CustomersPool customersPool)
        {
            // Picks an unused look, marks it visible, and takes an instance from that prefab's own
            // pool.
            var customerPrefab = GetAvailableCustomerPrefab();
            _visibleCustomerPrefabs.Add(customerPrefab);
            return customersPool[customerPrefab].Get();
        }

        private Customer GetAvailableCustomerPrefab()
        {
            _availableCustomerPrefabs.Clear();

            foreach (var customerPrefab in _customerPrefabs)
            {
                if (_visibleCustomerPrefabs.Contains(customerPrefab)) continue;
                _availableCustomerPrefabs.Add(customerPrefab);
            }

            if (_availableCustomerPrefabs.Count > 0)
                return _availableCustomerPrefabs[Random.Range(0, _availableCustomerPrefabs.Count)];

            if (!_warnedNoUniqueCustomerPrefabs)
            {
                Debug.LogWarning($"{nameof(ShopQueue)} on '{name}' has more visible customers than unique customer prefabs. Duplicate customer visuals may appear.", this);
                _warnedNoUniqueCustomerPrefabs = true;
            }

            // When every prefab is already visible, any configured prefab is used, so a look can
            // repeat.
            return _customerPrefabs.GetRandom();
        }

        private bool TryInitializeSellVfxHandle()
        {
            // A handle counts as initialized once its pool is set, and it is never resolved again
            // after that.
            if (_vfxHandle.pool != null) return true;
            // No sell effect is configured, so nothing is played and no warning is logged.
            if (!_sellVFX) return false;

            if (!VFXPool.Instance)
            {
                if (!_warnedMissingSellVfxPool)
                {
                    Debug.LogWarning($"{nameof(ShopQueue)} on '{name}' could not find {nameof(VFXPool)} during initialization. Sell VFX will be skipped until the pool is ready.", this);
                    _warnedMissingSellVfxPool = true;
                }

                return false;
            }

            _vfxHandle = VFXPool.Instance[_sellVFX];
            return true;
        }
    }
}
