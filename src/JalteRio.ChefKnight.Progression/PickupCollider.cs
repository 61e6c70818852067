/*
 * Collects pickups around the player in one of two modes. In scan mode, each physics step queries
 * a circle of the pull radius with a cached filter and a reusable buffer, then hands the hits and
 * their count to the pickup manager. Otherwise the circle collider stays enabled and each trigger
 * entry is passed to the manager one at a time. The pull radius is the custom value when positive,
 * else the player's pickup range.
 */
using System;
using UnityEngine;

namespace JalteRio.ChefKnight.Progression
{
    [RequireComponent(typeof(CircleCollider2D))]
    public partial class PickupCollider : MonoBehaviour
    {
        [SerializeField]
        private CircleCollider2D _pullCollider;

        [SerializeField]
        private PlayerPickupManager playerPickupManager;

        [SerializeField]
        private PullMask _thingsToPull;

        [SerializeField]
        [Tooltip(
            "If its set to 0 then it uses the pull radius of the player, " +
            "and if its not 0 then it uses this and doesn't get effected by the pull radius upgrades")]
        private float _customPullRadius;

        [Tooltip(
            "Uses a player-owned overlap scan instead of Unity trigger callbacks. This keeps pickup behavior while avoiding trigger storms in dense pickup fields.")]
        [SerializeField] private bool _usePlayerDrivenScan = true;

        [SerializeField] [Min(8)]
        [Tooltip(
            "Maximum pickup colliders processed by the player scan in one physics step. Remaining pickups are picked up on following steps.")]
        private int _scanCapacity = 512;

        [SerializeField]
        [Tooltip(
            "Layers included in the player-owned pickup scan. Leave empty to derive from this object's Physics2D layer collision settings.")]
        private LayerMask _scanLayerMask = default;

        private ContactFilter2D _scanFilter;
        /// <summary>
        /// Sized once in Awake and reused every step, so the scan allocates no new array.
        /// </summary>
        private Collider2D[] _scanResults;

        private float PickupRadius => PlayerStatsManager.Instance.Stats.player.pickupRange;

        private void Awake()
        {
            // A zero mask falls back to every layer this object's layer collides with; triggers
            // are included so trigger pickups are found.
            _scanFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = _scanLayerMask.value != 0
                    ? _scanLayerMask
                    : BuildCollisionLayerMask(gameObject.layer),
                useTriggers = true
            };

            // Max repeats the inspector minimum of 8 in case the field is set below it in code.
            _scanResults = new Collider2D[Mathf.Max(8, _scanCapacity)];
        }

        private void Start()
        {
            _pullCollider.radius = _customPullRadius > 0 ? _customPullRadius : PickupRadius;
            // Only one path is active: the scan disables the collider so no trigger callbacks fire
            // alongside it.
            _pullCollider.enabled = !_usePlayerDrivenScan;
        }

        private void FixedUpdate()
        {
            if (!_usePlayerDrivenScan || !playerPickupManager)
            {
                return;
            }

            // Re-read each step, so pickup range upgrades apply at once unless a custom radius is
            // set.
            var pickupRadius = _customPullRadius > 0 ? _customPullRadius : PickupRadius;
            if (!Mathf.Approximately(_pullCollider.radius, pickupRadius))
            {
                _pullCollider.radius = pickupRadius;
            }

            // The count never exceeds the buffer length; any extra overlaps are dropped this step.
            var overlapCount = Physics2D.OverlapCircle(
                transform.position,
                pickupRadius,
                _scanFilter,
                _scanResults);

            playerPickupManager.TryCollectColliders(
                _scanResults,
                overlapCount,
                _thingsToPull,
                transform.position,
                pickupRadius);

            // Only the filled slots are cleared, dropping references to this step's colliders
            // until the next scan overwrites them.
            for (var i = 0; i < overlapCount; i++)
            {
                _scanResults[i] = null;
            }
        }

        private static LayerMask BuildCollisionLayerMask(int sourceLayer)
        {
            var mask = 0;
            // Example: if collisions between this layer and layer 3 are ignored, bit 3 (value 8)
            // stays clear.
            for (var layer = 0; layer < 32; layer++)
            {
                if (!Physics2D.GetIgnoreLayerCollision(sourceLayer, layer))
                {
                    mask |= 1 << layer;
                }
            }

            return mask;
        }
        
        
        private void OnTriggerEnter2D(Collider2D collider)
        {
            if (!_usePlayerDrivenScan)
            {
                playerPickupManager.TryCollectCollider(collider, _thingsToPull);
            }
        }
        
        [Flags]
        public enum PullMask : byte
        {
            Pickups = 1 << 0,
            PickupsWorlds = 1 << 1,
            Gatherable = 1 << 2
        }
    }

    public static class PullMaskExtensions
    {
        /// <summary>
        /// True when any flag is shared, not all: Pickups|Gatherable (5) with PickupsWorlds (2)
        /// gives 0, so false.
        /// </summary>
        public static bool Contains(this PickupCollider.PullMask source, PickupCollider.PullMask contains) =>
            (source & contains) != 0;
    }
}
