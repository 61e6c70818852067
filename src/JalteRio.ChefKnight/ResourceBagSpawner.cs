/*
 * Pools resource bags, keeps a collider-to-bag lookup of the bags it has handed out, and drives
 * their spawning per floor. Run and game events call OnFloorStart, which releases the active bags,
 * cancels the previous spawn loop and, if the cap allows, spawns the start bags and launches
 * SpawnBagsContinuously; OnFloorEnd only cancels that loop. The loop waits for a free slot, then
 * for the spawn interval, then fires a wave without awaiting it. The lookup count is the live bag
 * count checked against EffectiveMaxBags, and GetSafe and ReleaseSafe keep it and the bag event
 * subscriptions in step.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.Pool;
using JalteRio.ChefKnight.Progression;
using JalteRio.Utils;
using JalteRio.Utils.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Events;

using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using Math = JalteRio.Utils.Math;

namespace JalteRio.ChefKnight
{
    public partial class ResourceBagSpawner : MultiPool<ResourceBag>, IReadOnlyDictionary<Collider2D, ResourceBag>
    {
        public static ResourceBagSpawner Instance { get; private set; }
        [SerializeField]
        private ResourceBag _resourceBagPrefab;
        [SerializeField]
        private Resource BagResource;
        [SerializeField]
        private RectangleSpawnArea _spawnArea;
        [SerializeField]
        private MMF_Player _MMF_OnPickupGlobal;
        [SerializeField]
        [Tooltip("Interval between bags in single wave (small offset)")]
        private float _waveSpawnMinInterval = 0.2f;


        [Header("Halton Config")]
        [SerializeField]
        private Unity.Mathematics.int2 _haltonBases = new Unity.Mathematics.int2(2, 3);
        [SerializeField]
        [Range(1, 2048)]
        private int _haltonMaxIndex = 1024;
        [SerializeField]
        [Tooltip("Enemy will re-roll its position if it spawns closer than this.")]
        private float _playerAvoidance = 3f;
        [SerializeField]
        private bool _shouldStopSpawningOnDoorOpen;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Filled by GetSafe and emptied by ReleaseSafe; its count is ActiveCount, and it backs the
        /// read-only dictionary members.
        /// </summary>
        private Dictionary<Collider2D, ResourceBag> _colliderLookup;
        /// <summary>
        /// Reused scratch list, so bags are released after the dictionary has been enumerated
        /// rather than while it shrinks.
        /// </summary>
        private readonly List<ResourceBag> _releaseBuffer = new();

        /// <summary>
        /// False when no GameManager exists, which forces EffectiveMaxBags to 0.
        /// </summary>
        private static bool CurrentBiomeAllowsSpiceBags =>
            MMSingleton<GameManager>.Instance != null && MMSingleton<GameManager>.Instance.CurrentBiome.spiceDrop != null;

        private static Stats.ResourceBags Stats => PlayerStatsManager.Instance.Stats.resourceBags;

        // Bags are unlocked once the stats spawn any: at level start or in waves.
        private static bool BagsUnlocked =>
            PlayerStatsManager.Instance && (Stats.bagsAtLevelStart > 0u || Stats.bagsPerWave > 0u);

        /// <summary>
        /// Cap on live bags: 0 when bags aren't unlocked or the biome has no spice drop, otherwise
        /// maxBags, with 0 read as 1. For example, maxBags 0 and bagsPerWave 2 gives a cap of 1.
        /// </summary>
        private static uint EffectiveMaxBags =>
            !BagsUnlocked || !CurrentBiomeAllowsSpiceBags
                ? 0u
                : (Stats.maxBags == 0u ? 1u : Stats.maxBags);

        protected override void Awake()
        {
            // Singleton registration
            bool TryRegisterSingleton()
            {
                bool isFirst = Instance == null;
                if (isFirst)
                {
                    Instance = this;
                    return isFirst;
                }
                Destroy(gameObject);
                return isFirst;
            }

            // A second instance destroys its own object and returns before base.Awake, the lookup
            // and the event subscriptions are set up.
            if (!TryRegisterSingleton()) return;

            base.Awake();
            _colliderLookup = new Dictionary<Collider2D, ResourceBag>();
            OnAwake();
        }
        private void OnAwake()
        {
            // Run start and level transition both restart spawning. Entering a door or ending the
            // run stops it, as does a door opening when that option is set.
            GameManager.OnGameplayScreenClosed += DestroyAllBagsAndResetManager;
            RunManager.OnRunStarted += OnFloorStart;
            RunManager.OnPlayerEnteredDoor += OnFloorEnd;
            RunManager.DuringLevelTransition += OnFloorStart;
            RunManager.OnRunEnded += OnFloorEnd;
            if (_shouldStopSpawningOnDoorOpen)
                RunManager.OnDoorOpened += OnFloorEnd;
        }

        protected override void OnDestroy()
        {
            GameManager.OnGameplayScreenClosed -= DestroyAllBagsAndResetManager;
            RunManager.OnRunStarted -= OnFloorStart;
            RunManager.OnPlayerEnteredDoor -= OnFloorEnd;
            RunManager.DuringLevelTransition -= OnFloorStart;
            RunManager.OnRunEnded -= OnFloorEnd;
            if (_shouldStopSpawningOnDoorOpen)
                RunManager.OnDoorOpened -= OnFloorEnd;
            // Stops a running spawn loop so it doesn't keep spawning into a destroyed pool.
            _cancellationTokenSource.TryCancel();
            base.OnDestroy();
        }

        private void ReleaseAllBags()
        {
            _releaseBuffer.Clear();
            foreach (var bag in _colliderLookup.Values)
            {
                if (bag && bag.IsActive)
                {
                    _releaseBuffer.Add(bag);
                }
            }

            foreach (var bag in _releaseBuffer)
            {
                ReleaseSafe(bag);
            }

            _releaseBuffer.Clear();
        }

        /// <summary>
        /// Walks the children backwards and destroys each one, then clears every pool handle and
        /// the lookup, so nothing refers to the destroyed bags.
        /// </summary>
        private void DestroyAllBagsAndResetManager()
        {
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                Destroy(transform.GetChild(i).gameObject);
            }

            foreach (var handle in this)
            {
                handle.Clear();
            }

            _colliderLookup.Clear();
        }

        /// <summary>
        /// Runs after a bag's pickup feedback ends, and returns the bag only while its object is
        /// still active.
        /// </summary>
        public void OnPickupAnimationEnded(ResourceBag resourceBag)
        {
            if (resourceBag.IsActive)
            {
                ReleaseSafe(resourceBag);
            }
        }

        public MultiPool<ResourceBag>.Handle GetResourceBagPool()
        {
            // One handle, keyed by the bag prefab, serves every bag this spawner creates.
            return this[_resourceBagPrefab];
        }

        public int ActiveCount => _colliderLookup.Count;

        public IEnumerable<Collider2D> Keys => _colliderLookup.Keys;

        public IEnumerable<ResourceBag> Values => _colliderLookup.Values;

        public ResourceBag this[Collider2D key] => _colliderLookup[key];

        public bool TryRegisterCollider(Collider2D collider, ResourceBag pickup) => _colliderLookup.TryAdd(collider, pickup);
        public void UnregisterCollider(Collider2D collider) => _colliderLookup.Remove(collider);

        public bool ContainsKey(Collider2D key) => _colliderLookup.ContainsKey(key);

        public bool TryGetValue(Collider2D key, out ResourceBag pickup) => _colliderLookup.TryGetValue(key, out pickup);

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _colliderLookup.GetEnumerator();

        IEnumerator<KeyValuePair<Collider2D, ResourceBag>> System.Collections.Generic.IEnumerable<KeyValuePair<Collider2D, ResourceBag>>.GetEnumerator() => _colliderLookup.GetEnumerator();
        public ResourceBag GetSafe(Vector2 spawnPosition)
        {
            ResourceBag bag = this.GetResourceBagPool().Get(spawnPosition);
            // A null bag, or one whose handle belongs to another pool type, comes back
            // unregistered and without event subscriptions.
            if (bag?.Pool.pool is not ResourceBagSpawner pool) return bag;
            pool.TryRegisterCollider(bag.Collider, bag);
            // ReleaseSafe undoes these exact subscriptions, so each Get paired with one release
            // leaves a reused bag with one handler per event.
            bag.OnPickUp += pool.OnPickup;
            bag.OnPickUpAnimationEnded += pool.OnPickupAnimationEnded;
            return bag;
        }

        public void ReleaseSafe(ResourceBag bag)
        {
            if (bag == null || bag.Pool.pool is not ResourceBagSpawner pool) return;
            // Disabled before release so the pooled bag can't trigger a pickup; OnEnable turns it
            // back on.
            if (bag.Collider) bag.Collider.enabled = false;
            pool.UnregisterCollider(bag.Collider);
            bag.OnPickUp -= pool.OnPickup;
            bag.OnPickUpAnimationEnded -= pool.OnPickupAnimationEnded;
            bag.Pool.Release(bag);
        }

        private void OnFloorStart()
        {
            ReleaseAllBags();
            // Cancelling the previous token means at most one spawn loop started here is running.
            _cancellationTokenSource.TryCancel();

            if (EffectiveMaxBags == 0u)
                return;

            SpawnStartBags();
            // The loop's token comes from _cancellationTokenSource, which OnFloorEnd, the next
            // OnFloorStart and OnDestroy cancel.
            SpawnBagsContinuously(this.GetCancellationTokenSource(ref _cancellationTokenSource)).Forget();
        }

        private void OnPickup(ResourceBag bag)
        {
            if (_MMF_OnPickupGlobal) _MMF_OnPickupGlobal.PlayFeedbacks();
        }

        private void SpawnStartBags()
        {
            // For example, 5 start bags with a cap of 3 spawns 3; the stack buffer holds exactly
            // that many points.
            int bagsCount = Mathf.Min((int)Stats.bagsAtLevelStart, (int)EffectiveMaxBags);
            if (bagsCount <= 0) return;

            Span<float2> spawnPoints = stackalloc float2[bagsCount];
            GetSpawnPoints(spawnPoints);
            float2 playerPosition = GetPlayerPosition();
            foreach (float2 spawnPoint in spawnPoints)
                SpawnBagSingle(spawnPoint, playerPosition);
        }

        private void OnFloorEnd()
        {
            _cancellationTokenSource.TryCancel();
        }

        private async UniTaskVoid SpawnBagsContinuously(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await WaitForFreeBagSlot(cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // Read on each cycle, so a changed interval stat applies to the next wait.
                float spawnInterval = Stats.bagSpawnInterval;
                bool roomStillAvailable = await WaitForSpawnIntervalWhileRoomExists(spawnInterval, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // If the cap filled during the wait, the cycle restarts, so the full interval is
                // waited again once a slot frees.
                if (!roomStillAvailable || ActiveCount >= EffectiveMaxBags)
                {
                    continue;
                }

                // Not awaited: the next interval starts while the wave is still spawning, and each
                // wave rechecks the cap per bag.
                SpawnBagWave(cancellationToken).Forget();
            }
        }

        private async UniTask WaitForFreeBagSlot(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested && ActiveCount >= EffectiveMaxBags)
            {
                await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
            }
        }

        private async UniTask<bool> WaitForSpawnIntervalWhileRoomExists(float duration, CancellationToken cancellationToken)
        {
            float elapsed = 0f;

            while (elapsed < duration && !cancellationToken.IsCancellationRequested)
            {
                // Returns false as soon as the cap is reached. Elapsed grows by frame time, so a 2
                // s interval at 60 fps takes about 120 frames.
                if (ActiveCount >= EffectiveMaxBags)
                {
                    return false;
                }

                elapsed += Time.deltaTime;
                await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
            }

            return !cancellationToken.IsCancellationRequested;
        }

        private async UniTaskVoid SpawnBagWave(CancellationToken cancellationToken)
        {
            float waveSpawnInterval = _waveSpawnMinInterval;
            int bagsCount = (int)Stats.bagsPerWave;
            // The rented array may be longer than needed, hence the span of exactly bagsCount.
            using var pooledSpawnPoints = PooledArrayHandle<float2>.Rent(bagsCount);
            float2[] spawnPoints = pooledSpawnPoints;
            GetSpawnPoints(spawnPoints.AsSpan(0, bagsCount));

            for (int i = 0; i < bagsCount && !cancellationToken.IsCancellationRequested; i++)
            {
                if (ActiveCount >= EffectiveMaxBags)
                {
                    break;
                }

                SpawnBagSingle(spawnPoints[i], GetPlayerPosition());
                // With the default 0.2 s and 3 bags per wave, bags appear at 0, 0.2 and 0.4 s; the
                // wait also follows the last bag.
                await UniTask.WaitForSeconds(waveSpawnInterval, ignoreTimeScale: false, PlayerLoopTiming.Update, cancellationToken);

                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
            }
        }

        private ResourceBag SpawnBagSingle(float2 spawnPoint, float2 playerPosition)
        {
            // A point within _playerAvoidance of the player is replaced by one fresh Halton point
            // drawn from a new random start.
            if (math.distancesq(playerPosition, spawnPoint) < math.square(_playerAvoidance))
                GetHaltonPoints(CollectionsExtensions.AsSpan(ref spawnPoint, 1));

            return GetSafe(spawnPoint);
        }


        /// <summary>
        /// Calculates spawn points using Halton sequence.
        /// </summary>
        private void GetSpawnPoints(Span<float2> spawnPoints)
        {
            GetHaltonPoints(spawnPoints);
        }

        private void GetHaltonPoints(Span<float2> spawnPoints)
        {
            Rect spawnRect = _spawnArea.SpawnRect.ExternalToRect();

            // Random start index from 1 to _haltonMaxIndex - 1 (1 to 1023 by default). Consecutive
            // indices from it give well-spread points, which are mapped from the unit square onto
            // the spawn rectangle.
            int haltonStart = UnityEngine.Random.Range(1, _haltonMaxIndex);
            for (int i = 0; i < spawnPoints.Length; i++)
            {
                float2 halton01 = new(
                    Math.Halton(_haltonBases.x, i + haltonStart),
                    Math.Halton(_haltonBases.y, i + haltonStart)
                );

                // Direct array write (no copy)
                spawnPoints[i] = Math.ClampedRemap(0, 1, spawnRect.min, spawnRect.max, halton01);
            }
        }

        /// <summary>
        /// Drops z and reads the PlayerManager singleton on each call.
        /// </summary>
        private static float2 GetPlayerPosition() => (float2)(Vector2)MMSingleton<PlayerManager>.Instance.transform.position;
    }
}
