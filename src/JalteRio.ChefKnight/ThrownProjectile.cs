/*
 * Flies a projectile along a quadratic Bézier arc from its launch point to a random point near a
 * live target. The end point is re-read every physics step, so the arc follows a moving target.
 * Arc length in time and arc height shrink for closer targets through _distancePercentMultiplier.
 * A hit comes either from touching the target's main collider or from finishing the arc. On a hit,
 * the projectile deals damage, parents itself to the target, switches to the stuck sprite, waits,
 * fades its sprites and then releases itself. A lifetime check in Update and a target-lost check
 * in FixedUpdate also release it, and disabling the component cancels any pending stick or fade.
 */
using UnityEngine;
using JalteRio.Utils.Extensions;
using JalteRio.Utils;
using MoreMountains.Tools;
using System.Threading;
using Cysharp.Threading.Tasks;
using Random = UnityEngine.Random;

namespace JalteRio.ChefKnight
{
    /// <summary>
    /// Projectile that flies towards its target and then sticks on it for a while and then fades out.
    /// </summary>
    public class ThrownProjectile : Projectile
    {
        #region Fields

        [Header("Arc Parameters")]
            [Tooltip("Min/Max height of the arc, as world-space offset perpendicular to the line.")]
            [SerializeField] private MinMax _heightRange = new MinMax(0.5f, 1.5f);
            [Tooltip("When the distance between the player to the enemy is 0, the arc duration & height are multiplied by this value")]
            [SerializeField, Range(0f, 1f)] private float _minArcShorteningMultiplier = 0.5f;
            [Tooltip("The knife will hit the target at a random position within this radius, relative to the target position (center).")]
            [Range(0f, 1f)]
            [SerializeField] private float _randomizeHitPositionRadius;
            [Tooltip("Optional: force a hit when t reaches 1 even if collider didn't trigger.")]
            [SerializeField] private bool _forceHitAtEnd = true;
            [SerializeField] private bool _randomizeSides = true;

        [Header("Hit stick and fade")]
            [Tooltip("How long the projectile remains stuck in the enemy before fading.")]
            [SerializeField] private float _stickDuration = 1f;
            [Tooltip("How long it takes for the knife/axe to fade out after sticking.")]
            [SerializeField] private float _fadeDuration = 0.5f;
            [Tooltip("Degrees per second to rotate the visuals while in the air.")]
            [SerializeField] private float _fullSpinsOverDuration = 3f;

        [Header("Visuals")]
            [Tooltip("Child transform that visually rotates in flight.")]
            [SerializeField] private Transform _visualRoot;
            [Tooltip("Sprite renderers to fade when stuck (if null, will auto-grab from children).")]
            [SerializeField] private SpriteRenderer[] _spriteRenderers;
            [SerializeField] private Sprite _originalSprite;
            [SerializeField] private Sprite _stuckSprite;

        [Header("Hit Filtering")]
            [Tooltip("Optional: only react to colliders on this layer mask. If zero, reacts to any.")]
            [SerializeField] private LayerMask _hittableLayers;

        /// <summary>
        /// Set by Launch and checked again each step through the TryGetLiveTarget helpers, since
        /// the target may be destroyed or disabled mid-flight.
        /// </summary>
        private IDamageable _target;
        private Vector2 _startPosition;
        private Vector2 _randomOffset;
        private float _height;
        private float _arcSide;
        private float _xDirectionToEnemy;
        /// <summary>
        /// Flight progress; 0 at launch and 1 at the arc's end. It can pass 1, so it is clamped
        /// before use.
        /// </summary>
        private float _t;
        /// <summary>
        /// Between _minArcShorteningMultiplier and 1, depending on launch distance relative to
        /// _maxRange.
        /// </summary>
        private float _distancePercentMultiplier;
        private bool _flying;
        private bool _hit;

        private Color[] _originalColors;
        private CancellationTokenSource _cts;
        
        /// <summary>
        /// Base spin in degrees per second; 3 spins over a 0.5 s max travel time gives 2160°/s.
        /// Dividing by the distance multiplier in FixedUpdate keeps the spin count at
        /// _fullSpinsOverDuration however short the flight is.
        /// </summary>
        private float _effectiveSpinningSpeed => _fullSpinsOverDuration / _maxTravelTime * 360f;
        /// <summary>
        /// For example, a 0.6 s max travel time with a multiplier of 0.75 gives a 0.45 s flight.
        /// </summary>
        private float _effectiveTravelTime => _maxTravelTime * _distancePercentMultiplier;
        /// <summary>
        /// Flight, stick and fade plus 0.1 s of slack before the fail-safe in Update releases the
        /// projectile.
        /// </summary>
        private float _maxLifetime => _effectiveTravelTime + _stickDuration + _fadeDuration + 0.1f;

        #endregion Fields

        #region Unity Lifecycle

        private static float GetAdrenalineBaseAttackRangeMultiplier()
        {
            return PlayerManager.HasInstance &&
                   PlayerManager.Instance.AdrenalineBoostManager
                ? PlayerManager.Instance.AdrenalineBoostManager.BaseAttackRangeMultiplier
                : 1f;
        }

        protected override void Awake()
        {
            base.Awake();
            // Auto-grabbed renderers are used when none are assigned; index 0 must exist, since
            // Launch and HandleHit swap its sprite.
            if (_spriteRenderers == null || _spriteRenderers.Length == 0)
                _spriteRenderers = GetComponentsInChildren<SpriteRenderer>();
            // Colors are captured once, so every fade and reset rebuilds color from these rather
            // than from an already faded value.
            _originalColors = new Color[_spriteRenderers.Length];
            for (int i = 0; i < _spriteRenderers.Length; i++)
            {
                if (_spriteRenderers[i] != null)
                    _originalColors[i] = _spriteRenderers[i].color;
            }
        }

        protected void OnEnable()
        {
            // A fresh token source is prepared on each enable; OnDisable cancels it so that a
            // pending stick or fade stops.
            this.GetCancellationTokenSource(ref _cts);
        }

        protected override void OnDisable()
        {
            _cts.TryCancel();
            base.OnDisable();
        }

        public override void LaunchAtTarget(IDamageable target)
        {
            // Base launch bookkeeping runs first, then the arc set-up below.
            base.LaunchAtTarget(target);
            Launch(target);
        }

        public void Launch(IDamageable target)
        {
            _target = target;
            // Anchor at target's world position
            const float twoPi = 2f * Mathf.PI;
            // Picks a point evenly spread over a disk of the hit radius; the square root counters
            // area growing with r², so that hits do not bunch at the centre. A random value of
            // 0.25 gives half the radius.
            Vector2 GetRandomOffset()
            {
                // Random angle in [0, 2π)
                float randomAngle = Random.value * twoPi;

                // Random radius with sqrt for uniform distribution
                float randomRadius = _randomizeHitPositionRadius * Mathf.Sqrt(Random.value);

                // Convert polar to Cartesian
                return new Vector2(
                    randomRadius * Mathf.Cos(randomAngle),
                    randomRadius * Mathf.Sin(randomAngle)
                );
            }

            // If the target is already gone, the method returns before flight is armed.
            if (!TryGetLiveTargetAnchor(out _, out _, out Vector2 targetPos))
                return;
            _randomOffset = GetRandomOffset();
            _startPosition = transform.position;
            var targetPositionWithRandomOffset = targetPos + _randomOffset;
            
            // With a minimum of 0.5, a 3-unit distance and a 6-unit max range, the multiplier is
            // Lerp(0.5, 1, 0.5) = 0.75. Lerp clamps, so 0 distance gives 0.5 and anything past max
            // range gives 1.
            _distancePercentMultiplier = Mathf.Lerp(_minArcShorteningMultiplier, 1f, Vector2.Distance(_startPosition, targetPositionWithRandomOffset) /_maxRange);
            // Pick arc direction: prefer the direction that "goes around"; simplest is upward relative to path.
            _height = _heightRange.Random() * _distancePercentMultiplier;
            
            // Either a coin flip for the arc side, or the sign of the path's upward component;
            // Mathf.Sign returns 1 for 0, so a level throw arcs to the +perpendicular side.
            _arcSide = _randomizeSides
                ? (Random.value < 0.5f ? -1f : 1f)
                : Mathf.Sign(Vector2.Dot(Vector2.up, (targetPositionWithRandomOffset - _startPosition).normalized));

            // Time setup based on distance
            _t = 0f;

            _flying = true;
            _hit = false;

            // Detaches from any target it was stuck in while keeping its world position.
            transform.SetParent(ProjectileSpawner.Instance.transform, true);

            // Reset visuals
            _xDirectionToEnemy = Mathf.Sign(targetPositionWithRandomOffset.x - transform.position.x);
            // Points the projectile along the launch-to-target line using the DegFromDirection
            // extension.
            transform.localRotation = Quaternion.Euler(0f, 0f,
                (targetPositionWithRandomOffset - _startPosition).DegFromDirection());

            transform.localScale = Vector3.one;
            _spriteRenderers[0].sprite = _originalSprite;
            // Mirrors the sprite vertically for arcs bending to the negative side, so the blade
            // faces along the curve.
            _spriteRenderers[0].flipY = _arcSide < 0f;
            // Undoes the zero alpha left by a previous fade.
            ResetAlpha();
        }

        private void ResetAlpha()
        {
            for (int i = 0; i < _spriteRenderers.Length; i++)
            {
                if (_spriteRenderers[i])
                {
                    Color color = _originalColors[i];
                    color.a = 1f;
                    _spriteRenderers[i].color = color;
                }
            }
        }

        private void Update()
        {
            // Lifetime fail-safe
            if (Time.time - _launchTime > _maxLifetime)
            {
                ReleaseSelf();
            }
        }

        private void FixedUpdate()
        {
            if (!_flying)
                return;
            // A target lost mid-flight releases the projectile without damage.
            if (!TryGetLiveTargetAnchor(out IDamageable target, out _, out Vector2 targetPos))
            {
                ReleaseSelf();
                return;
            }
            // Target position might move while flying; keep reading live:
            var targetPositionWithRandomOffset = targetPos + _randomOffset;

            // A zero travel time would divide by zero below, so the projectile jumps straight to
            // the end point and hits.
            if (_effectiveTravelTime <= 0f)
            {
                transform.position = targetPositionWithRandomOffset;
                HandleHit(target, transform.position);
                return;
            }

            // With a 0.02 s fixed step and a 0.4 s flight, the arc takes 20 steps.
            _t += Time.fixedDeltaTime / _effectiveTravelTime;
            float tt = Mathf.Clamp01(_t);
            
            // Positions
            Vector2 startPos = _startPosition;
            Vector2 endPos = targetPositionWithRandomOffset;

            // Perpendicular for arc offset
            Vector2 delta = endPos - startPos;
            float distance = delta.magnitude;
            
            // Avoid zero-distance divide
            if (distance < 0.0001f) { delta = Vector2.right; distance = 1f; }
            
            Vector2 dir = delta / distance;
            // The direction turned 90° counter-clockwise; _arcSide chooses which side the arc
            // bends to.
            Vector2 perp = new Vector2(-dir.y, dir.x);
            
            // On a quadratic Bézier, the curve at t = 0.5 lies halfway between the chord midpoint
            // and this control point, so the visible peak is half of _height.
            Vector2 control = (startPos + endPos) * 0.5f + perp * (_height * _arcSide);

            // Bezier position
            transform.position = Bezier2(startPos, control, endPos, tt);
            
            if (_visualRoot)
            {
                // The visual child turns at the scaled speed, with the direction of spin set by
                // _arcSide.
                _visualRoot.Rotate(0f, 0f, -_effectiveSpinningSpeed * _xDirectionToEnemy * _xDirectionToEnemy * _arcSide / _distancePercentMultiplier * Time.fixedDeltaTime, Space.Self);
            }
            
            // Without this forced hit, a projectile whose trigger never fired would sit at the
            // arc's end, following the target, until the lifetime check releases it.
            if (tt >= 1f && !_hit && _forceHitAtEnd)
            {
                HandleHit(target, transform.position);
            }
        }

        #endregion Unity Lifecycle

        #region Hit Handling

        protected override void OnTriggerEnter2D(Collider2D other)
        {
            // IsActive comes from the base class.
            if (!IsActive) return;

            if (!_flying || _hit)
                return;
            if (!TryGetLiveTargetCollider(out var target, out Collider2D targetMainCollider))
                return;

            // A zero mask accepts any layer; otherwise the collider's layer bit must be set, for
            // example layer 8 is bit 256.
            if (_hittableLayers.value != 0 && (_hittableLayers.value & (1 << other.gameObject.layer)) == 0)
                return;

            // Only the chosen target's main collider counts, so the projectile passes through
            // other colliders on its way.
            if (other != targetMainCollider)
                return;

            HandleHit(target, transform.position);
        }

        private void HandleHit(IDamageable target, Vector2 hitPosition)
        {
            // Both the trigger path and the end-of-arc path call here, and this flag lets only the
            // first one apply damage.
            if (_hit) return;
            // Re-checks the target so that a destroyed or disabled target yields a release instead
            // of a hit.
            if (!TryGetLiveTargetAnchor(out IDamageable liveTarget, out Transform liveTargetTransform, out Vector2 _))
            {
                ReleaseSelf();
                return;
            }
            _hit = true;
            _flying = false;

            // Apply damage
            HitTarget(target);

            transform.position = hitPosition;
            if (_visualRoot)
            {
                
                _visualRoot.localRotation = _visualRoot.localRotation;
            }

            _spriteRenderers[0].sprite = _stuckSprite;

            // Keep parented to the target for natural movement
            transform.SetParent(liveTargetTransform ? liveTargetTransform : ProjectileSpawner.Instance.transform, true);
            // Stick for a while, then fade
            StickAndFadeAsync(false, _cts.Token).Forget();
        }

        private async UniTask StickAndFadeAsync(bool skipToFade = false ,CancellationToken cancellationToken = default)
        {
            // skipToFade goes straight to the fade; the hit path passes false.
            if (_stickDuration > 0f && !skipToFade)
            {
                await UniTask.WaitForSeconds(_stickDuration, cancellationToken: cancellationToken);
            }

            // Fade
            if (_fadeDuration > 0f)
            {
                float elapsed = 0f;
                // Alpha falls linearly with frame time: a 0.5 s fade at 0.1 s frames gives 0.8,
                // 0.6, … 0 after five frames.
                while (elapsed < _fadeDuration)
                {
                    elapsed += Time.deltaTime;
                    float t = Mathf.Clamp01(elapsed / _fadeDuration);
                    float alpha = 1f - t;

                    for (int i = 0; i < _spriteRenderers.Length; i++)
                    {
                        if (_spriteRenderers[i])
                        {
                            Color color = _originalColors[i];
                            color.a = alpha;
                            _spriteRenderers[i].color = color;
                        }
                    }

                    // One fade step per frame; cancellation also ends the loop here.
                    await UniTask.Yield(cancellationToken);
                }
            }

            // Reached after the fade, or at once when both durations are zero.
            ReleaseSelf();
        }

        private void ReleaseSelf()
        {
            // Returns the projectile under the spawner before the base class handles the final
            // collision.
            transform.SetParent(ProjectileSpawner.Instance.transform);
            OnFinalCollision();
        }
        /// <summary>
        /// Prefers the centre of the main collider's bounds, which follows the visible body, over
        /// the transform's pivot.
        /// </summary>
        private bool TryGetLiveTargetAnchor(out IDamageable target, out Transform targetTransform, out Vector2 targetPosition)
        {
            targetTransform = null;
            targetPosition = default;

            if (!TryGetLiveTargetComponent(_target, out _))
            {
                target = null;
                return false;
            }

            target = _target;

            if (target.MainCollider)
            {
                targetTransform = target.MainCollider.transform;
                targetPosition = target.MainCollider.bounds.center;
                return true;
            }

            targetTransform = ((Component)target).transform;
            targetPosition = targetTransform.position;
            return true;
        }

        /// <summary>
        /// Reports success only when the live target also has a main collider, because the trigger
        /// test compares against it.
        /// </summary>
        private bool TryGetLiveTargetCollider(out IDamageable target, out Collider2D targetCollider)
        {
            targetCollider = null;

            if (!TryGetLiveTargetComponent(_target, out _))
            {
                target = null;
                return false;
            }

            target = _target;
            targetCollider = target.MainCollider;
            return targetCollider;
        }

        /// <summary>
        /// Fails when the target is not a Component, has been destroyed (Unity null), or is a
        /// disabled Behaviour.
        /// </summary>
        private static bool TryGetLiveTargetComponent(IDamageable target, out Component targetComponent)
        {
            targetComponent = target as Component;
            if (!targetComponent)
                return false;

            if (targetComponent is Behaviour behaviour && !behaviour.enabled)
                return false;

            return true;
        }
        #endregion Hit Handling

        #region Math Helpers

        /// <summary>
        /// Standard quadratic Bézier: t = 0 gives p0 and t = 1 gives p2, and the curve bends toward
        /// p1 without passing through it.
        /// </summary>
        private static Vector2 Bezier2(Vector2 p0, Vector2 p1, Vector2 p2, float t) =>
            (1f - t) * (1f - t) * p0 + 2f * (1f - t) * t * p1 + t * t * p2;
        #endregion Math Helpers
    }
}
