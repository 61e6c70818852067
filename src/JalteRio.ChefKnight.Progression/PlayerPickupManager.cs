/*
 * Pulls pickups from the world into the pot. Colliders come from a caller's scan or are handed in
 * one at a time, and are resolved to pickups. A world pickup also pulls in its neighbours within a
 * chain radius. The caller's scan results are reused when the scan circle fully covers the chain
 * circle; otherwise the manager runs its own overlap query. Each item is marked grabbed, has its
 * collider disabled and flies in an arc to the pot. On arrival it is handed back under
 * PickupsManager, collected and announced. When many animations are in flight, same-resource drops
 * are merged to cut their number.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.Pool;
using JalteRio.ChefKnight.Visuals;
using JalteRio.Utils;
using JalteRio.Utils.Collections;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using LitMotion;
using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight.Progression
{
    public class PlayerPickupManager : MonoBehaviour
    {
        /// <summary>
        /// Used only by the contact filter built in Awake. It is separate from
        /// PICKUPABLE_LAYER_INT, the raw layer index written back after a flight.
        /// </summary>
        [SerializeField] private LayerMask PICKUP_ABLE_LAYER;

        [Header("Pan Flip Settings")]
        [SerializeField] private VFXAnimation _pickupPanPrefab;

        [Header("SFX")]
        [SerializeField] private RisingInteractionSoundController _pickupPanSoundController;

        [Header("Timing")]
        [SerializeField, Tooltip("Defines how the pull duration scales with distance. X-axis = distance, Y-axis = pull duration.")]
        private AnimationCurve _pullDurationByDistance;

        [SerializeField, Tooltip("Extra delay applied after each pickup based on the current accumulated delay. X-axis = current delay, Y-axis = added delay.")]
        private AnimationCurve _addDelayByCurrentDelay;

        [Header("Animation")]
        [SerializeField, Tooltip("Curve for scaling the pickup during the pull animation. X-axis = normalized time, Y-axis = scale amount.")]
        private AnimationCurve _sizeCurve;

        [SerializeField, Tooltip("Curve for controlling the movement speed during the pull animation. X-axis = normalized time, Y-axis = speed factor.")]
        private AnimationCurve _movementCurve;

        [Header("Magnet Settings")]
        [Header("Timing")]
        [SerializeField, Tooltip("Defines how the magnet pull duration scales with distance. X-axis = distance, Y-axis = pull duration.")]
        private AnimationCurve _magnetPullDurationByDistance;

        [SerializeField, Tooltip("Extra delay applied after each magnetized pickup based on the current accumulated delay. X-axis = current delay, Y-axis = added delay.")]
        private AnimationCurve _magnetAddDelayByCurrentDelay;

        [Header("Animation")]
        [SerializeField, Tooltip("Curve for scaling magnetized pickups during the pull animation. X-axis = normalized time, Y-axis = scale amount.")]
        private AnimationCurve _magnetSizeCurve;

        [SerializeField, Tooltip("Curve for controlling magnetized pickup movement speed during the pull animation. X-axis = normalized time, Y-axis = speed factor.")]
        private AnimationCurve _magnetMovementCurve;

        [Header("food reach pot settings")]
        [SerializeField, Tooltip("The time it takes the pan animation to hit the pickup. After this delay, the pickup will be launched towards the pot.")]
        private float _pickupFlipDelay = 0.1f;

        [Header("Food fly to pot settings")]
        [SerializeField, Tooltip("Value between 0 and 1 that describes how far along the duration does the transform reach its highest point."), Range(0, 1)]
        private float _riseRelative = 0.5f;

        [SerializeField] private float _riseHeight = 2;

        [SerializeField] private float _duration = 0.5f;

        /// <summary>
        /// Distances at or above this value all get the longest flight. See PickupAnimation for the
        /// mapping.
        /// </summary>
        [SerializeField, Tooltip("the x range of were the food can go into the pot")]
        private float _potDurationRange = 17;

        [SerializeField] private float _remapDurationRange = 0.3f;

        /// <summary>
        /// Only the y component of each ease reaches MoveArc. The implicit conversion from Ease
        /// fills both components, which is what lets these initializers compile.
        /// </summary>
        public EaseXY _easeRise = LitMotion.Ease.OutQuad;
        public EaseXY _easeFall = LitMotion.Ease.InQuad;

        /// <summary>
        /// Seconds left until _nextPull, clamped so a timestamp in the past gives 0 rather than a
        /// negative value.
        /// </summary>
        private float CurrentDelay => Mathf.Max(_nextPull - Time.time, 0);

        private float _nextPull = 0;

        private ContactFilter2D _contactFilter2D;
        /// <summary>
        /// Layer index written back in OnAnimationComplete. PickUpSingleInternalAsync moves the
        /// object to layer 0 for the flight.
        /// </summary>
        private const int PICKUPABLE_LAYER_INT = 10;

        [SerializeField, Tooltip("Pickups will be group with other pickups within this radius when picked up.")]
        private float _chainPickupRadius = 1;

        [SerializeField, Tooltip("Same-resource pickups are batched only when active pickup animations plus chain candidates exceeds this value.")]
        private int _batchPickupAnimationThreshold = 30;

        /// <summary>
        /// Raised and lowered inside PickUpSingleInternalAsync's try/finally, so cancelled or
        /// failed flights still decrement it.
        /// </summary>
        private int _activePickupAnimations;

        /// <summary>
        /// Reused lists that are cleared around each use. This one holds the current chain, the
        /// next holds the world pickups resolved from one TryCollectColliders call, and the
        /// dictionary maps each resource to its representative drop while batching.
        /// </summary>
        private readonly List<IPickupAbleWorld> _chainPickupsBuffer = new(128);
        private readonly List<IPickupAbleWorld> _scanWorldPickupsBuffer = new(256);
        private readonly Dictionary<Resource, ResourceDrop> _resourceDropBatchBuffer = new();

        /// <summary>
        /// Raised last in OnAnimationComplete, after the pickup's own Pickup() has run.
        /// </summary>
        public static event Action<IPickupAble> OnPickUpStatic;
        
        /// <summary>
        /// Diagnostics for the latest chain: raw hits from the reused scan or overlap query, valid
        /// candidates before batching, and drops merged away. An invalid seed pickup returns before
        /// any of them is reset.
        /// </summary>
        public int LastChainPickupHitCount { get; private set; }
        public int LastChainPickupCandidateCount { get; private set; }
        public int LastChainPickupBatchedCount { get; private set; }
        
        private void Awake()
        {
            // Built once from the serialized mask. Trigger colliders are included so trigger-only
            // pickups are found.
            _contactFilter2D = new ContactFilter2D
            {
                useLayerMask = true, layerMask = PICKUP_ABLE_LAYER, useTriggers = true
            };
        }

        /// <summary>
        /// Same fire-and-forget flight as PickupInstant, but it first advances the delay timer.
        /// Both paths use GameManager's gameplay-screen-closed token for cancellation.
        /// </summary>
        public void Pickup(IPickupAble pickup)
        {
            GetAndAddDelay();
            PickUpSingleInternal(pickup, MMSingleton<GameManager>.Instance.GameplayScreenClosedCancellationToken);
        }

        public void PickupInstant(IPickupAble pickup)
        {
            PickUpSingleInternal(pickup, MMSingleton<GameManager>.Instance.GameplayScreenClosedCancellationToken);
        }
        
        public bool TryCollectCollider(Collider2D collider, PickupCollider.PullMask thingsToPull)
        {
            // With no scan data, the scan radius is 0, so CanReuseScanForChain fails and the chain
            // always runs its own overlap query.
            return TryCollectCollider(collider, thingsToPull, null, Vector2.zero, 0f);
        }

        public void TryCollectColliders(Collider2D[] colliders, int hitCount, PickupCollider.PullMask thingsToPull, Vector2 scanCenter, float scanRadius)
        {
            // hitCount must not exceed colliders.Length; the loops index up to it.
            if (colliders is null || hitCount <= 0)
            {
                return;
            }

            _scanWorldPickupsBuffer.Clear();

            // First pass: resolve the world pickups once, so each chain below can pick neighbours
            // from this list instead of querying physics again. If world pickups aren't requested,
            // the list stays empty.
            if (thingsToPull.Contains(PickupCollider.PullMask.PickupsWorlds))
            {
                for (var i = 0; i < hitCount; i++)
                {
                    var collider = colliders[i];

                    if (!collider || !PickupsManager.Instance.TryGetValue(collider, out IPickupAbleWorld pickup))
                    {
                        continue;
                    }

                    if (pickup.Grabbed || !pickup.gameObject.activeSelf)
                    {
                        continue;
                    }

                    _scanWorldPickupsBuffer.Add(pickup);
                }
            }

            // Pickups started by an earlier collider's chain are already Grabbed, because
            // PickUpSingleInternalAsync sets that before its first await. So later colliders
            // pointing at them return false, and the candidate filter skips them.
            for (var i = 0; i < hitCount; i++)
            {
                TryCollectCollider(colliders[i], thingsToPull, _scanWorldPickupsBuffer, scanCenter, scanRadius);
            }

            // Cleared again so the list holds no pickup references between calls.
            _scanWorldPickupsBuffer.Clear();
        }
        
        /// <summary>
        /// A collider registered with PickupsManager as a world pickup never falls through to the
        /// component path. It either starts a chain, returning true even if that chain ends up
        /// collecting nothing, or returns false if the pickup is grabbed or inactive.
        /// </summary>
        private bool TryCollectCollider(
            Collider2D collider,
            PickupCollider.PullMask thingsToPull,
            IReadOnlyList<IPickupAbleWorld> scanCandidates,
            Vector2 scanCenter,
            float scanRadius)
        {
            if (!collider)
            {
                return false;
            }

            if (thingsToPull.Contains(PickupCollider.PullMask.PickupsWorlds) &&
                PickupsManager.Instance.TryGetValue(collider, out IPickupAbleWorld pickupWorld))
            {
                if (pickupWorld.Grabbed || !pickupWorld.gameObject.activeSelf)
                {
                    return false;
                }

                ChainPickupInstant(pickupWorld, scanCandidates, scanCenter, scanRadius);
                return true;
            }

            if (!thingsToPull.Contains(PickupCollider.PullMask.Pickups))
            {
                return false;
            }

            // Non-world pickups found by component are collected at once, without a chain or pan
            // animation.
            if (!collider.TryGetComponent(out IPickupAble pickup))
            {
                return false;
            }

            if (pickup == null || pickup.Grabbed || !pickup.gameObject.activeSelf)
            {
                return false;
            }

            PickupInstant(pickup);
            return true;
        }
        
        /// <summary>
        /// Single pickup with no chain. The pan VFX and sound run alongside, and only the flight is
        /// awaited.
        /// </summary>
        public async UniTask PickupWorldWithPanAsync(IPickupAbleWorld pickup, CancellationToken cancellationToken)
        {
            if (pickup == null || pickup.Grabbed || !pickup.gameObject.activeSelf)
            {
                return;
            }
            
            PlayPanAnimation(pickup.transform.position, cancellationToken).Forget();
            await PickUpSingleInternalAsync(pickup, cancellationToken);
        }

        public void ChainPickupInstant(IPickupAbleWorld pickup)
        {
            ChainPickupInstant(pickup, null, Vector2.zero, 0f);
        }

        private void ChainPickupInstant(
            IPickupAbleWorld pickup,
            IReadOnlyList<IPickupAbleWorld> scanCandidates,
            Vector2 scanCenter,
            float scanRadius)
        {
            if (pickup == null || pickup.Grabbed || !pickup.gameObject.activeSelf)
            {
                return;
            }

            LastChainPickupCandidateCount = 0;
            LastChainPickupBatchedCount = 0;

            var cancellationToken = MMSingleton<GameManager>.Instance.GameplayScreenClosedCancellationToken;
            _chainPickupsBuffer.Clear();

            if (CanReuseScanForChain(pickup.transform.position, scanCenter, scanRadius))
            {
                LastChainPickupHitCount = scanCandidates?.Count ?? 0;
                AppendChainCandidatesFromScan(pickup, scanCandidates, _chainPickupRadius, _chainPickupsBuffer);
            }
            else
            {
                // The overlap result is disposable; the using declaration disposes it when the
                // else block ends.
                using var pickupColliders = Physics2DExtensions.OverlapCircle(pickup.transform.position, _chainPickupRadius, _contactFilter2D);
                LastChainPickupHitCount = pickupColliders.Count;

                // Nothing hit means no pan animation and no pickups.
                if (pickupColliders.Count == 0)
                {
                    return;
                }

                foreach (var pickupCollider in pickupColliders)
                {
                    if (!pickupCollider || !PickupsManager.Instance.TryGetValue(pickupCollider, out IPickupAbleWorld pickupWorld))
                    {
                        continue;
                    }

                    if (pickupWorld.Grabbed || !pickupWorld.gameObject.activeSelf)
                    {
                        continue;
                    }

                    _chainPickupsBuffer.Add(pickupWorld);
                }
            }

            if (_chainPickupsBuffer.Count == 0)
            {
                return;
            }

            // One pan animation per chain, played at the seed pickup, not one per item.
            PlayPanAnimation(pickup.transform.position, cancellationToken).Forget();

            LastChainPickupCandidateCount = _chainPickupsBuffer.Count;

            if (_activePickupAnimations + _chainPickupsBuffer.Count > _batchPickupAnimationThreshold)
            {
                LastChainPickupBatchedCount = BatchResourceDrops(_chainPickupsBuffer);
            }

            foreach (var pickupWorld in _chainPickupsBuffer)
            {
                if (pickupWorld.Grabbed || !pickupWorld.gameObject.activeSelf)
                {
                    continue;
                }
                
                PickUpSingleInternal(pickupWorld, cancellationToken);
            }

            _chainPickupsBuffer.Clear();
        }

        /// <summary>
        /// Walks backwards so RemoveAt never shifts entries not yet visited. The last drop of each
        /// resource in the list becomes the representative; earlier ones add their Amount to it,
        /// are removed and released. Example: A(3), B(2), A(4) becomes B(2), A(7) and returns 1.
        /// Entries that aren't ResourceDrops, or that have no resource, are left alone.
        /// </summary>
        private int BatchResourceDrops(List<IPickupAbleWorld> pickupsToAnimate)
        {
            var removedCount = 0;
            _resourceDropBatchBuffer.Clear();

            for (var pickupIdx = pickupsToAnimate.Count - 1; pickupIdx >= 0; pickupIdx--)
            {
                if (pickupsToAnimate[pickupIdx] is not ResourceDrop resourceDrop || !resourceDrop.Resource)
                {
                    continue;
                }

                if (!_resourceDropBatchBuffer.TryGetValue(resourceDrop.Resource, out var representative))
                {
                    _resourceDropBatchBuffer.Add(resourceDrop.Resource, resourceDrop);
                    continue;
                }

                representative.Amount += resourceDrop.Amount;
                pickupsToAnimate.RemoveAt(pickupIdx);
                resourceDrop.ReleaseSafe();
                removedCount++;
            }

            // Cleared so the dictionary keeps no drop references after the call.
            _resourceDropBatchBuffer.Clear();
            return removedCount;
        }

        /// <summary>
        /// Returns the remaining delay from before the update. Example: _nextPull is 0.2 s ahead
        /// and the curve gives 0.05 at 0.2, so _nextPull becomes now + 0.25 and 0.2 is returned.
        /// When idle, _nextPull becomes now + curve(0).
        /// </summary>
        private float GetAndAddDelay()
        {
            var currentDelay = CurrentDelay;

            void AddDelay()
            {
                _nextPull = Time.time + currentDelay + _addDelayByCurrentDelay.Evaluate(currentDelay);
            }

            AddDelay();
            return currentDelay;
        }

        private void PickUpSingleInternal(IPickupAble pickup, CancellationToken cancellationToken)
        {
            PickUpSingleInternalAsync(pickup, cancellationToken).Forget();
        }

        /// <summary>
        /// Everything before the first await runs synchronously, even through Forget, so a second
        /// call for the same pickup in the same frame sees Grabbed and returns. CommitCollection
        /// runs only while a round is in progress.
        /// </summary>
        private async UniTask PickUpSingleInternalAsync(IPickupAble pickup, CancellationToken cancellationToken)
        {
            if (pickup.Grabbed || !pickup.gameObject.activeSelf)
            {
                return;
            }

            pickup.gameObject.layer = 0;
            pickup.Grabbed = true;
            SetPickupColliderEnabled(pickup, false);

            if (MMSingleton<RunManager>.Instance.RoundInProgress && pickup is ResourceDrop resourceDrop)
            {
                resourceDrop.CommitCollection();
            }

            _activePickupAnimations++;

            var completed = false;

            try
            {
                await PickupAnimation(pickup, cancellationToken);
                completed = true;
                OnAnimationComplete(pickup);
            }
            finally
            {
                // Reached on cancellation or failure of the flight. The collider is re-enabled
                // only if the object is still active.
                if (!completed && pickup.gameObject.activeSelf)
                {
                    SetPickupColliderEnabled(pickup, true);
                }

                _activePickupAnimations--;
            }
        }

        /// <summary>
        /// Appends to results without clearing them, and adds nothing if any input is null. Squared
        /// distances avoid a square root. The seed pickup itself passes when it is in the list,
        /// since its distance is 0.
        /// </summary>
        public static void AppendChainCandidatesFromScan(
            IPickupAbleWorld pickup,
            IReadOnlyList<IPickupAbleWorld> scanCandidates,
            float chainPickupRadius,
            List<IPickupAbleWorld> results)
        {
            if (pickup == null || scanCandidates is null || results is null)
            {
                return;
            }

            var radiusSqr = chainPickupRadius * chainPickupRadius;
            var pickupPosition = (Vector2)pickup.transform.position;

            for (var i = 0; i < scanCandidates.Count; i++)
            {
                var candidate = scanCandidates[i];
                if (candidate == null || candidate.Grabbed || !candidate.gameObject.activeSelf)
                {
                    continue;
                }

                if (((Vector2)candidate.transform.position - pickupPosition).sqrMagnitude > radiusSqr)
                {
                    continue;
                }

                results.Add(candidate);
            }
        }

        /// <summary>
        /// Reuse is allowed only if the chain circle lies fully inside the scan circle. Example:
        /// scan radius 5 and chain radius 1, with the pickup 3.5 from the center, gives 4.5 ≤ 5, so
        /// the scan is reused. At 4.2 from the center, 5.2 &gt; 5, so a new query runs.
        /// </summary>
        private bool CanReuseScanForChain(Vector2 pickupPosition, Vector2 scanCenter, float scanRadius)
        {
            if (scanRadius <= 0f)
            {
                return false;
            }

            return Vector2.Distance(scanCenter, pickupPosition) + _chainPickupRadius <= scanRadius;
        }

        private static void SetPickupColliderEnabled(IPickupAble pickup, bool enabled)
        {
            // Only world pickups expose a collider here; any other pickup is ignored.
            if (pickup is not IPickupAbleWorld pickupWorld)
            {
                return;
            }

            var pickupCollider = pickupWorld.Collider;

            if (pickupCollider is not null)
            {
                pickupCollider.enabled = enabled;
            }
        }
        
        /// <summary>
        /// The layer, parent and Grabbed flag are restored before pickup.Pickup() runs, and
        /// listeners of OnPickUpStatic are notified last.
        /// </summary>
        private void OnAnimationComplete(IPickupAble pickup)
        {
            pickup.gameObject.layer = PICKUPABLE_LAYER_INT;
            pickup.transform.parent = PickupsManager.Instance.transform;
            pickup.Grabbed = false;
            pickup.Pickup();
            OnPickUpStatic?.Invoke(pickup);
        }

        private async UniTask PickupAnimation(IPickupAble pickup, CancellationToken cancellationToken)
        {
            // The wait matches the pan VFX hitting the item.
            await UniTask.WaitForSeconds(_pickupFlipDelay, cancellationToken: cancellationToken);
            
            var endPos = PotPickupManager.Instance.GetEndPosition(pickup.transform.position); 

            // Flight time is _duration plus a distance share of _remapDurationRange. With the
            // defaults 17, 0.3 and 0.5, a distance of 8.5 gives InverseLerp 0.5, then Lerp 0.15,
            // so the flight takes 0.65 s. Any distance of 17 or more takes 0.8 s.
            var dist = Vector2.Distance(pickup.transform.position, endPos);
            dist = Mathf.Clamp(dist, 0, _potDurationRange);
            dist = Mathf.InverseLerp(0, _potDurationRange, dist);
            dist = Mathf.Lerp(0, _remapDurationRange, dist);
            dist += _duration;
            
            pickup.SetLayer(IPickupAble.SortingLayer.VFX);
            // The end position is asked for again here, from the item's current position, and used
            // as the arc's target.
            await pickup.transform.MoveArc(pickup.transform.position, PotPickupManager.Instance.GetEndPosition(pickup.transform.position), dist, _riseRelative, _riseHeight, _easeRise.y, _easeFall.y).ToUniTask(cancellationToken);
        }

        /// <summary>
        /// Asynchronously plays a pan animation at the specified position after a configured flip delay.
        /// </summary>
        /// <param name="position">The world-space position where the pan animation is instantiated. No parent or
        /// rotation is applied.</param>
        /// <param name="cancellationToken">A cancellation token that can be used to cancel the animation or delay operation.</param>
        private async UniTaskVoid PlayPanAnimation(Vector2 position, CancellationToken cancellationToken)
        {
            // The VFX spawns at once; only the sound waits for _pickupFlipDelay.
            VFXPool.Instance[_pickupPanPrefab].Get(position); // No rotation

            await UniTask.WaitForSeconds(_pickupFlipDelay, cancellationToken: cancellationToken);
            _pickupPanSoundController.PlaySound();
        }
    }
    
    [Serializable]
    public struct EaseXY
    {
        public LitMotion.Ease x;
        public LitMotion.Ease y;

        /// <summary>
        /// Both axes get the same ease, so a single Ease can be assigned where an EaseXY is
        /// expected.
        /// </summary>
        public static implicit operator EaseXY(LitMotion.Ease ease)
        {
            return new EaseXY
            {
                x = ease,
                y = ease
            };
        }
    }
}
