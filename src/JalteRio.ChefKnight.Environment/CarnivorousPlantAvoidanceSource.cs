/*
 * Keeps a shared list of enabled plant avoidance sources and bends a caller's movement direction
 * away from any registered plant whose avoidance circle contains the position and whose center the
 * direction heads toward. OnEnable caches references, clears the dying flag, subscribes to
 * AboutToDie and registers the source; OnDisable unregisters it and unsubscribes.
 * TryAdjustDirection walks the list, and each source's TryGetSteering returns a push-away
 * direction plus a weight built from heading alignment, distance and strength. Each result is
 * blended in turn into a running direction. A source stops contributing once it is dying,
 * disabled, its collider is off, or its HP is zero or less.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalteRio.ChefKnight.Environment {
    public sealed class CarnivorousPlantAvoidanceSource : MonoBehaviour {
        [SerializeField] private CircleCollider2D detectionCollider;
        /// <summary>
        /// Cast to IDamageable and IKillable in CacheReferences; either cast can give null, which
        /// skips the HP check or the AboutToDie subscription.
        /// </summary>
        [SerializeField] private MonoBehaviour damageable;
        [SerializeField, Min(0f)] private float avoidanceRadius = 7.5f;
        /// <summary>
        /// Inside this distance the distance factor stays at 1; where it is used, it is clamped to
        /// the avoidance radius.
        /// </summary>
        [SerializeField, Min(0f)] private float hardRadius = 2f;
        [SerializeField, Range(0f, 1f)] private float steeringStrength = 0.85f;

        private const float Epsilon = 0.0001f;
        /// <summary>
        /// Static, so it is shared by every instance; Unregister swaps in the last entry, so order
        /// is not kept.
        /// </summary>
        private static readonly List<CarnivorousPlantAvoidanceSource> ActiveSources =
            new List<CarnivorousPlantAvoidanceSource>(8);

        private IDamageable _damageable;
        private IKillable _killable;
        private bool _isDying;

        private void Awake() {
            CacheReferences();
        }

        private void OnEnable() {
            CacheReferences();
            // Reset so that a source re-enabled after dying contributes again.
            _isDying = false;

            if (_killable != null) {
                _killable.AboutToDie += OnAboutToDie;
            }

            Register(this);
        }

        private void OnDisable() {
            Unregister(this);

            if (_killable != null) {
                // Pairs with the subscription in OnEnable, so each enable leaves at most one
                // handler attached.
                _killable.AboutToDie -= OnAboutToDie;
            }
        }

        /// <summary>
        /// Leaves the desired direction untouched and returns false when no source steers. Each
        /// source sees the direction already steered by earlier sources, so list order affects the
        /// result, and the output is normalized.
        /// </summary>
        public static bool TryAdjustDirection(Vector2 position, Vector2 desiredDirection, out Vector2 adjustedDirection) {
            adjustedDirection = desiredDirection;
            if (ActiveSources.Count == 0 || desiredDirection.sqrMagnitude <= Epsilon) {
                return false;
            }

            var steeredDirection = desiredDirection.normalized;
            var didSteer = false;

            for (var i = 0; i < ActiveSources.Count; i++) {
                var source = ActiveSources[i];
                // Unity's boolean test also skips destroyed objects still in the list.
                if (!source || !source.TryGetSteering(position, steeredDirection, out var sourceSteering, out var weight)) {
                    continue;
                }

                // Example: steered (1,0), source steering (0,1), weight 0.5 lerps to (0.5,0.5),
                // which normalizes to about (0.707,0.707).
                steeredDirection = Vector2.Lerp(steeredDirection, sourceSteering, weight).normalized;
                didSteer = true;
            }

            if (didSteer) {
                adjustedDirection = steeredDirection;
            }

            return didSteer;
        }

        /// <summary>
        /// The steering direction is the unit vector from the collider center to the position,
        /// pointing straight away from the plant.
        /// </summary>
        private bool TryGetSteering(Vector2 position, Vector2 desiredDirection, out Vector2 steeringDirection, out float weight) {
            steeringDirection = desiredDirection;
            weight = 0f;

            if (!IsContributing()) {
                return false;
            }

            var radius = GetAvoidanceRadius();
            if (radius <= Epsilon) {
                return false;
            }

            var center = GetCenter();
            var fromCenter = position - center;
            var distanceSqr = fromCenter.sqrMagnitude;
            var radiusSqr = radius * radius;
            if (distanceSqr >= radiusSqr) {
                return false;
            }

            var distance = Mathf.Sqrt(distanceSqr);
            // At the center the away direction is undefined, so the reverse of the desired
            // direction is used, which makes alignment 1.
            var approach = distance <= Epsilon
                ? -desiredDirection
                : fromCenter / distance;

            // Cosine between the desired direction and the direction toward the center; at zero or
            // below the mover is going sideways or away, so there is no steering.
            var approachAlignment = Vector2.Dot(desiredDirection, -approach);
            if (approachAlignment <= 0f) {
                return false;
            }

            // Example: hard radius 2, radius 7.5, distance 4.75 gives InverseLerp 0.5 and scale
            // 0.5; head-on alignment 1 with strength 0.85 gives weight 0.425.
            var effectiveHardRadius = Mathf.Min(hardRadius, radius);
            var distanceScale = distance <= effectiveHardRadius
                ? 1f
                : 1f - Mathf.InverseLerp(effectiveHardRadius, radius, distance);

            weight = Mathf.Clamp01(approachAlignment * distanceScale * steeringStrength);
            if (weight <= Epsilon) {
                return false;
            }

            steeringDirection = approach;
            return true;
        }

        private bool IsContributing() {
            return isActiveAndEnabled
                   && !_isDying
                   && detectionCollider
                   && detectionCollider.enabled
                   && (_damageable == null || _damageable.CurrentHP > 0f);
        }

        private Vector2 GetCenter() {
            return detectionCollider.transform.TransformPoint(detectionCollider.offset);
        }

        /// <summary>
        /// A positive avoidanceRadius wins; at 0 the collider radius times the larger absolute
        /// lossy scale axis is used, e.g. radius 1 with scale (2,-3) gives 3.
        /// </summary>
        private float GetAvoidanceRadius() {
            if (avoidanceRadius > Epsilon) {
                return avoidanceRadius;
            }

            var lossyScale = detectionCollider.transform.lossyScale;
            return detectionCollider.radius * Mathf.Max(Mathf.Abs(lossyScale.x), Mathf.Abs(lossyScale.y));
        }

        /// <summary>
        /// Fills unassigned fields from the same GameObject; the damageable is looked up as
        /// DamageableMono.
        /// </summary>
        private void CacheReferences() {
            if (!detectionCollider) {
                detectionCollider = GetComponent<CircleCollider2D>();
            }

            if (!damageable) {
                damageable = GetComponent<DamageableMono>();
            }

            _damageable = damageable as IDamageable;
            _killable = damageable as IKillable;
        }

        private void OnAboutToDie() {
            _isDying = true;
        }

        private static void Register(CarnivorousPlantAvoidanceSource source) {
            if (!ActiveSources.Contains(source)) {
                ActiveSources.Add(source);
            }
        }

        /// <summary>
        /// Swap-remove: the last entry moves into the freed slot and the tail is removed, so no
        /// elements shift.
        /// </summary>
        private static void Unregister(CarnivorousPlantAvoidanceSource source) {
            var index = ActiveSources.IndexOf(source);
            if (index < 0) {
                return;
            }

            var lastIndex = ActiveSources.Count - 1;
            ActiveSources[index] = ActiveSources[lastIndex];
            ActiveSources.RemoveAt(lastIndex);
        }

        private void OnValidate() {
            // Editor-time clamping keeps radii non-negative and strength within 0..1 even when
            // values are set outside the attribute limits.
            avoidanceRadius = Mathf.Max(0f, avoidanceRadius);
            hardRadius = Mathf.Max(0f, hardRadius);
            steeringStrength = Mathf.Clamp01(steeringStrength);
        }

        private void OnDrawGizmosSelected() {
            // Falls back to GetComponent because the gizmo can draw in the editor while
            // detectionCollider is still unassigned.
            var sourceCollider = detectionCollider
                ? detectionCollider
                : GetComponent<CircleCollider2D>();
            if (!sourceCollider) {
                return;
            }

            var center = (Vector2) sourceCollider.transform.TransformPoint(sourceCollider.offset);
            var radius = GetAvoidanceRadius(sourceCollider);

            if (radius > Epsilon) {
                Gizmos.color = new Color(0.2f, 0.85f, 0.35f, 0.75f);
                Gizmos.DrawWireSphere(center, radius);
            }

            // Clamped the same way as in TryGetSteering, so the orange circle never exceeds the
            // green one.
            var clampedHardRadius = Mathf.Min(hardRadius, radius);
            if (clampedHardRadius > Epsilon) {
                Gizmos.color = new Color(1f, 0.55f, 0.1f, 0.85f);
                Gizmos.DrawWireSphere(center, clampedHardRadius);
            }
        }

        /// <summary>
        /// Same rule as GetAvoidanceRadius(), but with an explicit collider so gizmo drawing works
        /// when the field is unassigned.
        /// </summary>
        private float GetAvoidanceRadius(CircleCollider2D sourceCollider) {
            if (avoidanceRadius > Epsilon) {
                return avoidanceRadius;
            }

            var lossyScale = sourceCollider.transform.lossyScale;
            return sourceCollider.radius * Mathf.Max(Mathf.Abs(lossyScale.x), Mathf.Abs(lossyScale.y));
        }
    }
}
