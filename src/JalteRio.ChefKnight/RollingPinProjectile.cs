/*
 * Drives a thrown rolling pin that flies in a straight line, shrinks over time, damages each enemy
 * at most once per bounce or per flight, and ricochets off walls until its bounce budget runs out.
 * InitProjectileStats reads the weapon stats and must run before FixedUpdate does any work.
 * FixedUpdate sweeps the non-trigger capsule ahead along the velocity to catch walls before the
 * physics step, and OnCollisionEnter2D handles contacts the sweep misses; both feed
 * ResolveBounceFromNormals, which flips the direction per hit axis, speeds the pin up and spends
 * one bounce. With no bounces left, a wall hit enters a crash state that disables colliders, hides
 * flight visuals and waits on the non-looping particle systems before finishing through the base
 * final collision. Shrinking below the minimum scale or passing the maximum lifetime ends the pin
 * at once, and ResetProperties restores the states cached in Awake for the next launch.
 */
using System.Collections.Generic;
using JalteRio.Utils;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    public partial class RollingPinProjectile : Projectile
    {
        /// <summary>
        /// Raised from ApplyScale with the current size multiplier, so listeners see every shrink
        /// step and the reset to the starting size.
        /// </summary>
        public event UnityAction<float> OnSizeChanged;
        /// <summary>
        /// Raised only on the shrink or lifetime ending, not when the pin crashes into a wall.
        /// </summary>
        public event UnityAction OnRollingPinExpired;
        [HeaderAttribute("Rolling Pin Config")]
        [SerializeField]
        private Transform _scalingTransform;
        [SerializeField]
        [Tooltip("The rolling pin's non-trigger collider used for wall collisions.")]
        private CapsuleCollider2D _nonTriggerCollider;
        [SerializeField]
        private LayerMask _wallLayerMask;
        /// <summary>
        /// Size multiplier at or below which the pin expires; with a start size of 1 and the
        /// default 0.1, about 90% of the shrink runs before it ends.
        /// </summary>
        [SerializeField]
        private float _minimumScaleToLive = 0.1f;
        [SerializeField]
        private bool _destroyOnWallHitIfCannotBounce = true;
        [SerializeField]
        [Tooltip("If true, the rolling pin can hit each enemy once PER BOUNCE, instead of per lifetime.")]
        private bool _clearHitListOnBounce = true;
        [SerializeField]
        private float _maxLifetime = 10f;
        /// <summary>
        /// Together with _launchWallGraceDistance, defines the window just after launch in which
        /// wall hits facing away from the flight direction are ignored.
        /// </summary>
        [SerializeField]
        private float _launchWallGraceTime = 0.08f;
        [SerializeField]
        private float _launchWallGraceDistance = 0.4f;
        [SerializeField]
        private float _finalCollisionParticleTimeout = 2f;
        /// <summary>
        /// Minimum seconds between two resolved bounces, checked by both the sweep and the
        /// collision paths so one wall contact doesn't flip the pin twice.
        /// </summary>
        [SerializeField]
        private float _bounceCooldown = 0.03f;
        /// <summary>
        /// Push-out distance after a collision-driven bounce; it is capped at WallSweepSkin, so
        /// values above 0.01 have no further effect.
        /// </summary>
        [SerializeField]
        private float _postBounceSeparation = 0.02f;
        [SerializeField]
        [Tooltip("Temporary local size applied to the non-trigger collider when thrown.")]
        private Vector2 _temporaryNonTriggerColliderSize = new Vector2(0.5f, 1f);
        [SerializeField]
        [Min(0f)]
        [Tooltip("Seconds before the non-trigger collider returns to its original local size.")]
        private float _temporaryNonTriggerColliderSizeDuration = 0.2f;
        [HeaderAttribute("Sounds")]
        [SerializeField]
        private List<AudioClip> _bounceSounds;
        [SerializeField]
        private AudioClip _finalCollisionSound;
        [SerializeField]
        private AudioMixerGroup _bounceAudioGroup;
        [SerializeField]
        private AudioMixerGroup _crashAudioGroup;
        [SerializeField]
        private MinMax _bounceSoundPitchRange = new MinMax(0.9f, 1.1f);

        /// <summary>
        /// Gap kept between the capsule and a swept wall: added to the cast length and subtracted
        /// from the travel distance before a bounce.
        /// </summary>
        private const float WallSweepSkin = 0.01f;
        /// <summary>
        /// Hits within this distance of the closest sweep hit count as the same impact, so hitting
        /// two walls of a corner together reverses both axes.
        /// </summary>
        private const float CornerSweepDistanceTolerance = 0.05f;

        private Vector3 _baseVisualScale = Vector3.one;
        private float _currentSizeMultiplier = 1f;
        /// <summary>
        /// Unsigned, so the CanBounce check before every decrement is what keeps it from wrapping
        /// to a huge value.
        /// </summary>
        private uint _bouncesLeft;
        /// <summary>
        /// False until InitProjectileStats runs; FixedUpdate does nothing while it is false.
        /// </summary>
        private bool _isInitialized;
        private bool _isWaitingForFinalCollisionParticles;
        private Vector2 _launchPosition;
        /// <summary>
        /// -999 works as a "never" timestamp so time comparisons against it pass until a real value
        /// is set.
        /// </summary>
        private float _finalCollisionEffectStartTime = -999f;
        private float _baseBounceSpeed;
        private float _currentBounceSpeed;
        private float _lastBounceTime = -999f;

        /// <summary>
        /// Damageables already hit; HashSet.Add returning false is what blocks a second hit on the
        /// same target.
        /// </summary>
        private readonly HashSet<IDamageable> _hitTargets = new HashSet<IDamageable>();
        /// <summary>
        /// Fixed buffer for the capsule cast; at most 8 hits are reported per sweep and any beyond
        /// that are dropped.
        /// </summary>
        private readonly RaycastHit2D[] _wallSweepHits = new RaycastHit2D[8];

        private Collider2D[] _colliders;
        /// <summary>
        /// The three enabled-state arrays record each component's authored enabled flag from Awake,
        /// so restores return to that flag rather than forcing everything on.
        /// </summary>
        private bool[] _colliderEnabledStates;
        private SpriteRenderer[] _spriteRenderers;
        private bool[] _spriteRendererEnabledStates;
        private TrailRenderer[] _trailRenderers;
        private bool[] _trailRendererEnabledStates;
        private ParticleSystem[] _loopingParticles;
        private ParticleSystem[] _finalCollisionParticles;
        private bool _defaultDamageEnemies;
        private ContactFilter2D _wallContactFilter;
        private Vector2 _originalNonTriggerColliderSize;
        /// <summary>
        /// Time at which the shrunken capsule returns to full size; -1 when no restore is pending.
        /// </summary>
        private float _restoreNonTriggerColliderSizeTime = -1f;
        private bool _nonTriggerColliderSizeIsTemporary;


        private bool CanBounce => _bouncesLeft != 0;

        protected override void Awake()
        {
            base.Awake();

            // Captured once, so every later scale is the authored scale times the size multiplier
            // rather than compounding on the previous frame.
            _baseVisualScale = _scalingTransform.localScale;

            // Must run before the size is read, because it may replace the serialized collider
            // with a non-trigger capsule found among the children.
            CacheNonTriggerColliderReference();

            if (_nonTriggerCollider)
            {
                _originalNonTriggerColliderSize = _nonTriggerCollider.size;
            }

            // Searches include inactive children, so components switched off in the prefab are
            // still cached and later restored to their authored state.
            _colliders = GetComponentsInChildren<Collider2D>(true);
            _colliderEnabledStates = new bool[_colliders.Length];

            for (int i = 0; i < _colliders.Length; i++)
            {
                _colliderEnabledStates[i] = _colliders[i]
                    && _colliders[i].enabled;
            }

            _spriteRenderers = GetComponentsInChildren<SpriteRenderer>(true);
            _spriteRendererEnabledStates = new bool[_spriteRenderers.Length];

            for (int i = 0; i < _spriteRenderers.Length; i++)
            {
                _spriteRendererEnabledStates[i] = _spriteRenderers[i]
                    && _spriteRenderers[i].enabled;
            }

            _trailRenderers = GetComponentsInChildren<TrailRenderer>(true);
            _trailRendererEnabledStates = new bool[_trailRenderers.Length];

            for (int i = 0; i < _trailRenderers.Length; i++)
            {
                _trailRendererEnabledStates[i] = _trailRenderers[i]
                    && _trailRenderers[i].enabled;
            }

            CacheParticleSystems();

            _defaultDamageEnemies = damageEnemies;
            // Filter for the wall sweep: only wall layers and only solid colliders, so trigger
            // volumes on those layers never cause a bounce.
            _wallContactFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = _wallLayerMask,
                useTriggers = false
            };

            // Final collision particles start inactive and stay hidden during flight until a crash
            // activates them.
            SetFinalCollisionParticlesActive(false);
        }

        protected void OnEnable()
        {
            // Clearing these on every enable stops FixedUpdate from running on stale state until
            // InitProjectileStats runs again.
            _isInitialized = false;
            _isWaitingForFinalCollisionParticles = false;
        }

        public override void InitProjectileStats()
        {
            base.InitProjectileStats();

            // Bounce budget and start size come from the weapon stats each launch, so changes to
            // the stats apply to the next throw.
            _bouncesLeft = WeaponStats.rollingPinBounces;
            _currentSizeMultiplier = WeaponStats.rollingPinStartSize;

            _baseBounceSpeed = this.GetSpeed();
            _currentBounceSpeed = _baseBounceSpeed;

            // Starting point for the launch grace distance in ShouldIgnoreLaunchWallHit.
            _launchPosition = transform.position;
            _lastBounceTime = -999f;
            _isWaitingForFinalCollisionParticles = false;
            _finalCollisionEffectStartTime = -999f;

            RestoreFlightVisuals();
            ApplyScale();
            // Shrinks the solid capsule briefly after the throw; FixedUpdate restores it once the
            // duration passes.
            ApplyTemporaryNonTriggerColliderSize();

            // Set last, so FixedUpdate only sees a fully prepared pin.
            _isInitialized = true;
        }

        public override void Launch(Vector2 direction)
        {
            base.Launch(direction);
        }

        public override void LaunchInDirection(Vector2 direction)
        {
            // A zero vector normalizes to zero in Unity, which leaves the pin with zero velocity.
            direction = direction.normalized;

            Direction = direction;
            // Speed is reread here, so bounce speed-ups accumulated earlier are discarded whenever
            // the pin is relaunched.
            _baseBounceSpeed = this.GetSpeed();
            _currentBounceSpeed = _baseBounceSpeed;
            _rb.linearVelocity = direction * _currentBounceSpeed;
        }

        private void FixedUpdate()
        {
            if (!IsActive || !_isInitialized)
            {
                return;
            }

            // Runs before the crash check so the capsule size is restored even while the pin is
            // waiting on crash particles.
            UpdateTemporaryNonTriggerColliderSize();

            // In the crash state only the particle wait is polled; no movement, shrinking or
            // lifetime checks happen.
            if (_isWaitingForFinalCollisionParticles)
            {
                UpdateFinalCollisionParticles();
                return;
            }

            // The sweep may start the crash state, so the flag is checked again before shrinking.
            HandleSweptWallBounce();

            if (_isWaitingForFinalCollisionParticles)
            {
                return;
            }

            UpdateShrink();

            // Lifetime is measured from the base class launch time; ExpireProjectile ignores the
            // call if the shrink already ended the pin this step.
            if (Time.time - _launchTime >= _maxLifetime)
            {
                ExpireProjectile();
            }
        }

        private void UpdateShrink()
        {
            // A duration of zero or less turns shrinking off and avoids dividing by zero.
            if (WeaponStats.rollingPinDuration <= 0f)
            {
                return;
            }

            // Loses one full size unit per rollingPinDuration seconds. With a duration of 5 s and
            // a 0.02 s step, each step removes 0.004, so a pin starting at 1 reaches 0.1 after 4.5
            // s.
            _currentSizeMultiplier -=
                (1f / WeaponStats.rollingPinDuration) * Time.fixedDeltaTime;

            // Clamped so the scale never goes negative, which would mirror the sprite.
            _currentSizeMultiplier = Mathf.Max(0f, _currentSizeMultiplier);

            ApplyScale();

            if (_currentSizeMultiplier <= _minimumScaleToLive)
            {
                ExpireProjectile();
            }
        }

        private void ApplyScale()
        {
            _scalingTransform.localScale = _baseVisualScale * _currentSizeMultiplier;
            OnSizeChanged?.Invoke(_currentSizeMultiplier);
        }

        protected override void OnTriggerEnter2D(Collider2D hitCollider)
        {
            if (!IsActive || _isWaitingForFinalCollisionParticles)
            {
                return;
            }

            // A target is hit only when enemy damage is on, the collider maps to a damageable, and
            // that damageable isn't already in _hitTargets.
            if (damageEnemies
                && ColliderDamageableLookup.Instance.TryGetValue(hitCollider, out IDamageable damageable)
                && _hitTargets.Add(damageable))
            {
                HitTarget(damageable);
            }
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            if (!IsActive || _isWaitingForFinalCollisionParticles)
            {
                return;
            }

            // Only layers in _wallLayerMask cause a bounce; other solid contacts are ignored here.
            if (!IsWallLayer(collision.gameObject.layer))
            {
                return;
            }

            HandleWallCollisionBounce(collision);
        }

        /// <summary>
        /// Works out a bounce from a wall collider's closest point instead of from contact normals,
        /// reflecting the flight and snapping it to a cardinal axis through Bounce.
        /// </summary>
        private void HandleWallTriggerBounce(Collider2D wallCollider)
        {
            // If the pin's centre is inside the wall, ClosestPoint returns the centre itself and
            // the normal below comes out as zero.
            Vector2 closestPoint = wallCollider.ClosestPoint(transform.position);

            Vector2 wallNormal =
                ((Vector2)transform.position - closestPoint)
                .normalized;

            if (wallNormal.sqrMagnitude <= 0.0001f)
            {
                // With no usable normal, the wall is assumed to face straight back along the
                // flight.
                wallNormal = -Direction;
            }

            if (ShouldIgnoreLaunchWallHit(wallNormal))
            {
                return;
            }

            wallNormal = GetImpactNormal(wallNormal, Direction);

            if (!CanBounce)
            {
                // The terrain event fires for the final hit whether or not the pin is destroyed.
                InvokeOnProjectileHitTerrain();

                if (_destroyOnWallHitIfCannotBounce)
                {
                    HandleFinalWallCollision();
                }

                return;
            }

            Bounce(wallNormal);
        }

        private void HandleWallCollisionBounce(Collision2D collision)
        {
            // The summed contact normals approximate the wall; with no contacts the pin assumes it
            // hit a wall straight ahead.
            Vector2 wallNormal = collision.contactCount > 0
                ? GetAccumulatedCollisionNormal(collision)
                : -Direction;

            // The raw contact normal is tested here, before GetImpactNormal turns it to face
            // against the flight.
            if (ShouldIgnoreLaunchWallHit(wallNormal))
            {
                return;
            }

            wallNormal = GetImpactNormal(wallNormal, Direction);

            // The cooldown is checked after the grace test so the grace test runs on every
            // contact.
            if (Time.time < _lastBounceTime + _bounceCooldown)
            {
                return;
            }

            if (!CanBounce)
            {
                InvokeOnProjectileHitTerrain();

                if (_destroyOnWallHitIfCannotBounce)
                {
                    HandleFinalWallCollision();
                }

                return;
            }

            // A contact event with no contact points still reports terrain but gives no axes to
            // bounce off, so nothing else changes.
            if (collision.contactCount <= 0)
            {
                InvokeOnProjectileHitTerrain();
                return;
            }

            // Unlike the sweep, this path pushes the pin out of the wall by
            // min(_postBounceSeparation, WallSweepSkin), 0.01 with the defaults.
            ResolveBounceFromNormals(
                GetImpactAxes(collision),
                GetFallbackSeparationDistance());
        }

        private void Bounce(Vector2 wallNormal)
        {
            // Example: flying (0.8, 0.6) into a wall with normal (-1, 0) reflects to (-0.8, 0.6),
            // which the snap below turns into (-1, 0).
            Vector2 reflectedDirection =
                Vector2.Reflect(
                    Direction.normalized,
                    wallNormal.normalized);

            reflectedDirection =
                SnapToDominantAxis(reflectedDirection);

            Direction = reflectedDirection;

            _rb.linearVelocity = reflectedDirection * _currentBounceSpeed;

            InvokeOnProjectileHitTerrain();
            OnBounce();

            // This bounce path doesn't stamp _lastBounceTime, so the cooldown doesn't apply to
            // what follows it.
            _bouncesLeft--;

            if (_clearHitListOnBounce)
            {
                _hitTargets.Clear();
            }
        }

        /// <summary>
        /// Flips the velocity component on each axis that was hit instead of reflecting around a
        /// normal. Example with incoming (0.6, 0.8): a vertical hit gives (-0.6, 0.8), a horizontal
        /// hit gives (0.6, -0.8), and both give (-0.6, -0.8). With no axis flagged, the larger
        /// component of the summed normal picks the axis, so (0.3, -0.9) flips y.
        /// </summary>
        private static Vector2 GetBounceDirection(
            Vector2 incomingDirection,
            bool hitVerticalSurface,
            bool hitHorizontalSurface,
            Vector2 accumulatedNormal)
        {
            Vector2 reflectedDirection = incomingDirection.normalized;

            if (hitVerticalSurface && hitHorizontalSurface)
            {
                return -reflectedDirection;
            }

            if (hitVerticalSurface)
            {
                reflectedDirection.x *= -1f;
                return reflectedDirection.normalized;
            }

            if (hitHorizontalSurface)
            {
                reflectedDirection.y *= -1f;
                return reflectedDirection.normalized;
            }

            if (Mathf.Abs(accumulatedNormal.x) >= Mathf.Abs(accumulatedNormal.y))
            {
                reflectedDirection.x *= -1f;
            }
            else
            {
                reflectedDirection.y *= -1f;
            }

            return reflectedDirection.normalized;
        }

        private Vector2 GetAccumulatedCollisionNormal(Collision2D collision)
        {
            Vector2 accumulatedNormal = Vector2.zero;

            for (int i = 0; i < collision.contactCount; i++)
            {
                accumulatedNormal += collision.GetContact(i).normal;
            }

            // Opposite contacts can cancel out, for example (1, 0) and (-1, 0), so a near-zero sum
            // falls back to a wall straight ahead.
            if (accumulatedNormal.sqrMagnitude <= 0.0001f)
            {
                return -Direction;
            }

            return accumulatedNormal.normalized;
        }

        private void HandleSweptWallBounce()
        {
            // The sweep needs a solid capsule; without one, walls are left to OnCollisionEnter2D.
            if (!_nonTriggerCollider
                || !_nonTriggerCollider.enabled)
            {
                return;
            }

            Vector2 velocity =
                _rb.linearVelocity;

            float speed =
                velocity.magnitude;

            if (speed <= 0.0001f)
            {
                return;
            }

            if (Time.time < _lastBounceTime + _bounceCooldown)
            {
                return;
            }

            Vector2 moveDirection =
                velocity / speed;

            // Cast length covers one physics step plus the skin. Example: 10 units/s with a 0.02 s
            // step casts 0.21 units.
            float castDistance =
                speed * Time.fixedDeltaTime
                + WallSweepSkin;

            // Only true when speed times the fixed step adds nothing, such as a zero step.
            if (castDistance <= WallSweepSkin)
            {
                return;
            }

            int hitCount =
                _nonTriggerCollider.Cast(
                    moveDirection,
                    _wallContactFilter,
                    _wallSweepHits,
                    castDistance);

            if (hitCount <= 0)
            {
                return;
            }

            float closestHitDistance =
                float.PositiveInfinity;

            for (int i = 0;
                 i < hitCount;
                 i++)
            {
                // Hits without a collider are skipped; if all are, the distance stays infinite and
                // the check below ends the sweep.
                if (_wallSweepHits[i].collider)
                {
                    closestHitDistance =
                        Mathf.Min(
                            closestHitDistance,
                            _wallSweepHits[i].distance);
                }
            }

            if (float.IsNaN(closestHitDistance)
                || float.IsInfinity(closestHitDistance))
            {
                return;
            }

            BounceAxes bounceAxes =
                new BounceAxes();

            for (int i = 0;
                 i < hitCount;
                 i++)
            {
                RaycastHit2D wallHit =
                    _wallSweepHits[i];

                // Only hits close to the nearest one take part. Example: nearest at 0.15 keeps
                // hits up to 0.20, so a second wall at 0.18 makes a corner.
                if (!wallHit.collider
                    || wallHit.distance
                       > closestHitDistance
                         + CornerSweepDistanceTolerance)
                {
                    continue;
                }

                // Each normal is turned to oppose the motion so hits on a surface's back face
                // still count against the pin.
                Vector2 normal =
                    GetImpactNormal(
                        wallHit.normal,
                        moveDirection);

                // A normal mostly along x means a left or right wall; the 0.5 threshold lets a
                // 45-degree normal set both flags.
                if (Mathf.Abs(normal.x) > 0.5f)
                {
                    bounceAxes.hitVerticalSurface = true;
                }

                if (Mathf.Abs(normal.y) > 0.5f)
                {
                    bounceAxes.hitHorizontalSurface = true;
                }

                bounceAxes.accumulatedNormal += normal;
            }

            Vector2 wallNormal =
                bounceAxes.accumulatedNormal.sqrMagnitude > 0.0001f
                    ? bounceAxes.accumulatedNormal.normalized
                    : -moveDirection;

            if (ShouldIgnoreLaunchWallHit(wallNormal))
            {
                return;
            }

            // Moves the pin up to the wall minus the skin before bouncing. Example: a hit at 0.15
            // moves it 0.14 units, and a hit within the skin doesn't move it.
            float safeTravelDistance =
                Mathf.Max(
                    0f,
                    closestHitDistance
                    - WallSweepSkin);

            if (safeTravelDistance > 0f)
            {
                transform.position +=
                    (Vector3)(moveDirection * safeTravelDistance);
            }

            // With no bounces left the pin crashes at the wall position it was just moved to.
            if (!CanBounce)
            {
                InvokeOnProjectileHitTerrain();

                if (_destroyOnWallHitIfCannotBounce)
                {
                    HandleFinalWallCollision();
                }

                return;
            }

            // No push-out is needed here, since the pin already stopped short of the wall.
            ResolveBounceFromNormals(
                bounceAxes,
                0f);
        }

        /// <summary>
        /// Same axis classification as the sweep, but built from collision contacts measured
        /// against the current Direction.
        /// </summary>
        private BounceAxes GetImpactAxes(Collision2D collision)
        {
            BounceAxes bounceAxes =
                new BounceAxes();

            for (int i = 0;
                 i < collision.contactCount;
                 i++)
            {
                Vector2 normal =
                    GetImpactNormal(
                        collision.GetContact(i).normal,
                        Direction);

                bounceAxes.accumulatedNormal += normal;

                if (Mathf.Abs(normal.x) > 0.5f)
                {
                    bounceAxes.hitVerticalSurface = true;
                }

                if (Mathf.Abs(normal.y) > 0.5f)
                {
                    bounceAxes.hitHorizontalSurface = true;
                }
            }

            return bounceAxes;
        }

        private void ResolveBounceFromNormals(
            BounceAxes bounceAxes,
            float fallbackSeparationDistance)
        {
            Vector2 currentDirection =
                Direction.normalized;

            Vector2 bounceDirection =
                GetBounceDirection(
                    currentDirection,
                    bounceAxes.hitVerticalSurface,
                    bounceAxes.hitHorizontalSurface,
                    bounceAxes.accumulatedNormal);

            // This timestamp is what both the sweep and collision paths check against
            // _bounceCooldown.
            _lastBounceTime = Time.time;
            Direction = bounceDirection;
            // Speed is kept across the turn; OnBounce then scales it by the bounce multiplier.
            _rb.linearVelocity = bounceDirection * _currentBounceSpeed;

            if (fallbackSeparationDistance > 0f)
            {
                // Push-out follows the summed wall normal, or straight back along the old
                // direction if the normals cancel.
                Vector2 separationNormal =
                    bounceAxes.accumulatedNormal.sqrMagnitude > 0.0001f
                        ? bounceAxes.accumulatedNormal.normalized
                        : -currentDirection;

                transform.position +=
                    (Vector3)(
                        separationNormal
                        * fallbackSeparationDistance);
            }

            InvokeOnProjectileHitTerrain();
            OnBounce();

            // Both callers check CanBounce first, so the unsigned count never wraps here.
            _bouncesLeft--;

            if (_clearHitListOnBounce)
            {
                _hitTargets.Clear();
            }
        }

        private float GetFallbackSeparationDistance()
        {
            // The smaller of the two wins; with the defaults, 0.02 and 0.01, the result is 0.01.
            return Mathf.Min(
                _postBounceSeparation,
                WallSweepSkin);
        }

        /// <summary>
        /// Turns any direction into the nearest of the four axis directions; ties favour x, so
        /// (0.7, 0.7) becomes (1, 0).
        /// </summary>
        private static Vector2 SnapToDominantAxis(Vector2 direction)
        {
            if (Mathf.Abs(direction.x) >= Mathf.Abs(direction.y))
            {
                return new Vector2(Mathf.Sign(direction.x), 0f);
            }

            return new Vector2(0f, Mathf.Sign(direction.y));
        }

        /// <summary>
        /// Returns a unit normal that points against the motion. Example: incoming (1, 0) with
        /// normal (1, 0) gives a positive dot, so the result becomes (-1, 0). A zero normal falls
        /// back to the reversed direction, and a zero direction is treated as (1, 0).
        /// </summary>
        private static Vector2 GetImpactNormal(
            Vector2 wallNormal,
            Vector2 incomingDirection)
        {
            Vector2 normal =
                wallNormal.sqrMagnitude > 0.0001f
                    ? wallNormal.normalized
                    : -incomingDirection.normalized;

            Vector2 normalizedIncomingDirection =
                incomingDirection.sqrMagnitude > 0.0001f
                    ? incomingDirection.normalized
                    : Vector2.right;

            if (Vector2.Dot(
                    normalizedIncomingDirection,
                    normal) > 0f)
            {
                normal = -normal;
            }

            return normal;
        }

        /// <summary>
        /// True only within _launchWallGraceTime of launch, within _launchWallGraceDistance of the
        /// launch point when that is above zero, and when the normal doesn't oppose the flight.
        /// With the defaults, a wall met 0.05 s and 0.2 units after launch whose normal points the
        /// same way as the flight is ignored, while one facing the flight still bounces.
        /// </summary>
        private bool ShouldIgnoreLaunchWallHit(Vector2 wallNormal)
        {
            if (_isWaitingForFinalCollisionParticles)
            {
                return false;
            }

            float timeSinceLaunch =
                Time.time - _launchTime;

            if (timeSinceLaunch < 0f
                || timeSinceLaunch > _launchWallGraceTime)
            {
                return false;
            }

            float graceDistance =
                _launchWallGraceDistance;

            if (graceDistance > 0f
                && ((Vector2)transform.position - _launchPosition).sqrMagnitude >
                    graceDistance * graceDistance)
            {
                return false;
            }

            Vector2 direction =
                Direction.sqrMagnitude > 0.0001f
                    ? Direction.normalized
                    : Vector2.zero;

            Vector2 normal =
                wallNormal.sqrMagnitude > 0.0001f
                    ? wallNormal.normalized
                    : -direction;

            // With a zero Direction the dot is zero, so any hit inside the grace window is
            // ignored.
            return Vector2.Dot(direction, normal) >= 0f;
        }

        private void HandleFinalWallCollision()
        {
            // The guard keeps a second wall report from restarting the particles and sound.
            if (_isWaitingForFinalCollisionParticles)
            {
                return;
            }

            _isWaitingForFinalCollisionParticles = true;
            _finalCollisionEffectStartTime = Time.time;
            // Damage is switched off so no trigger contact hurts enemies during the crash;
            // ResetProperties restores the Awake value.
            damageEnemies = false;

            SetCollidersEnabled(false);
            _rb.linearVelocity = Vector2.zero;
            HideFlightVisuals();
            PlayFinalCollisionParticles();
            PlayFinalCollisionSound();

            // With no crash particles to wait on, the pin finishes at once.
            if (_finalCollisionParticles.Length == 0)
            {
                base.OnFinalCollision();
            }
        }

        /// <summary>
        /// Polled each physics step while crashing; returns without finishing while any crash
        /// particle system is alive.
        /// </summary>
        private void UpdateFinalCollisionParticles()
        {
            if (_finalCollisionParticles.Length == 0)
            {
                base.OnFinalCollision();
                return;
            }

            for (int i = 0; i < _finalCollisionParticles.Length; i++)
            {
                ParticleSystem particles =
                    _finalCollisionParticles[i];

                if (particles && particles.IsAlive(true))
                {
                    return;
                }
            }

            // Once none is alive, the timeout applies: inside it the pin keeps waiting if no
            // system has started ticking, and after it the pin finishes either way.
            if (_finalCollisionParticleTimeout > 0f
                && Time.time <
                   _finalCollisionEffectStartTime + _finalCollisionParticleTimeout)
            {
                bool anyParticlesStillTicking = false;

                for (int i = 0; i < _finalCollisionParticles.Length; i++)
                {
                    ParticleSystem particles =
                        _finalCollisionParticles[i];

                    if (particles
                        && particles.time > 0f)
                    {
                        anyParticlesStillTicking = true;
                        break;
                    }
                }

                if (!anyParticlesStillTicking)
                {
                    return;
                }
            }

            base.OnFinalCollision();
        }

        private void CacheParticleSystems()
        {
            ParticleSystem[] allParticleSystems =
                GetComponentsInChildren<ParticleSystem>(true);

            List<ParticleSystem> loopingParticles =
                new List<ParticleSystem>();

            List<ParticleSystem> finalCollisionParticles =
                new List<ParticleSystem>();

            for (int i = 0; i < allParticleSystems.Length; i++)
            {
                ParticleSystem particles =
                    allParticleSystems[i];

                if (!particles)
                {
                    continue;
                }

                // Looping systems count as flight effects; non-looping ones count as crash
                // particles, which is why the crash wait can see them die out.
                if (particles.main.loop)
                {
                    loopingParticles.Add(particles);
                }
                else
                {
                    finalCollisionParticles.Add(particles);
                }
            }

            _loopingParticles = loopingParticles.ToArray();
            _finalCollisionParticles =
                finalCollisionParticles.ToArray();
        }

        private void HideFlightVisuals()
        {
            for (int i = 0; i < _spriteRenderers.Length; i++)
            {
                if (_spriteRenderers[i])
                {
                    _spriteRenderers[i].enabled = false;
                }
            }

            for (int i = 0; i < _trailRenderers.Length; i++)
            {
                TrailRenderer trailRenderer =
                    _trailRenderers[i];

                if (trailRenderer)
                {
                    trailRenderer.enabled = false;
                    // Clearing drops the trail's points so it doesn't draw a streak the next time
                    // it is enabled.
                    trailRenderer.Clear();
                }
            }

            for (int i = 0; i < _loopingParticles.Length; i++)
            {
                ParticleSystem particles =
                    _loopingParticles[i];

                if (particles)
                {
                    // Looping effects stop and clear at once instead of fading while the crash
                    // plays.
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
        }

        private void RestoreFlightVisuals()
        {
            for (int i = 0; i < _spriteRenderers.Length; i++)
            {
                if (_spriteRenderers[i])
                {
                    // The index check guards against arrays of unequal length; a missing state
                    // counts as disabled.
                    _spriteRenderers[i].enabled =
                        i < _spriteRendererEnabledStates.Length
                        && _spriteRendererEnabledStates[i];
                }
            }

            for (int i = 0; i < _trailRenderers.Length; i++)
            {
                TrailRenderer trailRenderer =
                    _trailRenderers[i];

                if (trailRenderer)
                {
                    trailRenderer.enabled =
                        i < _trailRendererEnabledStates.Length
                        && _trailRendererEnabledStates[i];

                    trailRenderer.Clear();
                }
            }

            for (int i = 0; i < _loopingParticles.Length; i++)
            {
                ParticleSystem particles =
                    _loopingParticles[i];

                if (particles)
                {
                    particles.Clear(true);

                    // Play only runs on active objects; inactive ones are left cleared.
                    if (particles.gameObject.activeInHierarchy)
                    {
                        particles.Play(true);
                    }
                }
            }

            // Hides crash particles again, so restoring flight visuals also ends any leftover
            // crash effect.
            SetFinalCollisionParticlesActive(false);
        }

        private void PlayFinalCollisionParticles()
        {
            SetFinalCollisionParticlesActive(true);

            for (int i = 0; i < _finalCollisionParticles.Length; i++)
            {
                ParticleSystem particles =
                    _finalCollisionParticles[i];

                if (particles)
                {
                    // Stop and clear before Play so each crash starts from a fresh burst rather
                    // than continuing an old one.
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    particles.Clear(true);
                    particles.Play(true);
                }
            }
        }

        // Speeds the pin up by the bounce multiplier and plays a random bounce sound.
        private void OnBounce()
        {
            // The multiplier compounds per bounce: 10 units/s with 1.2 becomes 12, then 14.4. A
            // multiplier of zero or less leaves speed unchanged.
            float speedMultiplier = WeaponStats.rollingPinBounceSpeedMultiplier;
            if (speedMultiplier > 0f)
            {
                _currentBounceSpeed *= speedMultiplier;
                _rb.linearVelocity = Direction * _currentBounceSpeed;
            }

            if (_bounceSounds == null || _bounceSounds.Count == 0)
            {
                return;
            }

            // The integer Random.Range excludes its upper bound, so any clip in the list can be
            // picked; pitch is drawn from the configured range.
            MMSoundManagerSoundPlayEvent.Trigger(
                _bounceSounds[Random.Range(0, _bounceSounds.Count)],
                MMSoundManager.MMSoundManagerTracks.Sfx,
                transform.position,
                audioGroup: _bounceAudioGroup,
                pitch: _bounceSoundPitchRange.Random());
        }

        private void PlayFinalCollisionSound()
        {
            // Skipped when no clip is assigned; otherwise plays on the Sfx track at the crash
            // point, routed to _crashAudioGroup.
            if (_finalCollisionSound)
            {
                MMSoundManagerSoundPlayEvent.Trigger(
                    _finalCollisionSound,
                    MMSoundManager.MMSoundManagerTracks.Sfx,
                    transform.position,
                    false,
                    1f,
                    0,
                    false,
                    0f,
                    1f,
                    null,
                    false,
                    null,
                    _crashAudioGroup);
            }
        }

        private void SetFinalCollisionParticlesActive(bool isActive)
        {
            for (int i = 0; i < _finalCollisionParticles.Length; i++)
            {
                ParticleSystem particles =
                    _finalCollisionParticles[i];

                if (particles)
                {
                    // Each system is activated or deactivated as a whole; when deactivating it is
                    // also stopped and cleared.
                    particles.gameObject.SetActive(isActive);
                    particles.Play();

                    if (!isActive)
                    {
                        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        particles.Clear(true);
                    }
                }
            }
        }

        private void SetCollidersEnabled(bool isEnabled)
        {
            for (int i = 0; i < _colliders.Length; i++)
            {
                if (_colliders[i])
                {
                    // Enabling returns each collider to its Awake state, so one authored as
                    // disabled stays off; disabling turns every collider off.
                    bool shouldBeEnabled =
                        i < _colliderEnabledStates.Length
                        && _colliderEnabledStates[i];

                    _colliders[i].enabled =
                        isEnabled && shouldBeEnabled;
                }
            }
        }

        private void ApplyTemporaryNonTriggerColliderSize()
        {
            if (!_nonTriggerCollider
                || _temporaryNonTriggerColliderSizeDuration <= 0f)
            {
                return;
            }

            // Each axis is clamped between zero and the original size. Example: original (0.8, 2)
            // with temporary (0.5, 1) gives (0.5, 1), while temporary (1, 3) clamps to (0.8, 2).
            Vector2 temporarySize =
                Vector2.Min(
                    _originalNonTriggerColliderSize,
                    Vector2.Max(
                        Vector2.zero,
                        _temporaryNonTriggerColliderSize));

            // If clamping lands on the original size there is nothing to restore, so no timer is
            // started.
            if (Mathf.Approximately(temporarySize.x,
                                    _originalNonTriggerColliderSize.x)
                && Mathf.Approximately(temporarySize.y,
                                       _originalNonTriggerColliderSize.y))
            {
                return;
            }

            _nonTriggerCollider.size = temporarySize;
            _restoreNonTriggerColliderSizeTime =
                Time.time
                + _temporaryNonTriggerColliderSizeDuration;
            _nonTriggerColliderSizeIsTemporary = true;
        }

        private void UpdateTemporaryNonTriggerColliderSize()
        {
            // Restores once the scheduled time is reached; before that, or with no temporary size
            // active, it does nothing.
            if (!_nonTriggerColliderSizeIsTemporary
                || Time.time < _restoreNonTriggerColliderSizeTime)
            {
                return;
            }

            RestoreNonTriggerColliderSize();
        }

        private void RestoreNonTriggerColliderSize()
        {
            if (_nonTriggerCollider)
            {
                _nonTriggerCollider.size =
                    _originalNonTriggerColliderSize;
            }

            // Flags are cleared even without a collider, so a reset never leaves a pending restore
            // behind.
            _restoreNonTriggerColliderSizeTime = -1f;
            _nonTriggerColliderSizeIsTemporary = false;
        }

        private void CacheNonTriggerColliderReference()
        {
            // A serialized solid collider is kept as is; a missing or trigger one is replaced by
            // the first solid capsule among the children.
            if (_nonTriggerCollider
                && !_nonTriggerCollider.isTrigger)
            {
                return;
            }

            CapsuleCollider2D[] capsuleColliders =
                GetComponentsInChildren<CapsuleCollider2D>(true);

            // If no solid capsule exists, the field keeps whatever was assigned, which may be null
            // or a trigger.
            for (int i = 0; i < capsuleColliders.Length; i++)
            {
                if (capsuleColliders[i]
                    && !capsuleColliders[i].isTrigger)
                {
                    _nonTriggerCollider = capsuleColliders[i];
                    return;
                }
            }
        }

        private bool IsWallLayer(int layer)
        {
            // Tests the layer's bit in the mask. Example: layer 8 checks bit value 256.
            return (_wallLayerMask.value & (1 << layer)) != 0;
        }

        private void ExpireProjectile()
        {
            // Guards against ending twice, such as the shrink and the lifetime ending the pin in
            // the same step, or an expiry during the crash wait.
            if (!IsActive || _isWaitingForFinalCollisionParticles)
            {
                return;
            }

            OnRollingPinExpired?.Invoke();
            // Finishes through OnFinalCollision directly, without the particle wait used for wall
            // crashes.
            OnFinalCollision();
        }

        protected override void ResetProperties()
        {
            base.ResetProperties();

            // Puts the capsule back to its full size even if the temporary restore time hadn't
            // passed yet.
            RestoreNonTriggerColliderSize();
            _hitTargets.Clear();

            _baseBounceSpeed = 0f;
            _currentBounceSpeed = 0f;
            _currentSizeMultiplier = 1f;

            _scalingTransform.localScale = _baseVisualScale;

            _isInitialized = false;
            _isWaitingForFinalCollisionParticles = false;
            // The current position stands in as the launch point until InitProjectileStats records
            // the real one.
            _launchPosition = transform.position;
            _lastBounceTime = -999f;
            _finalCollisionEffectStartTime = -999f;
            damageEnemies = _defaultDamageEnemies;

            // Colliders come back before visuals so the pin is solid again once it reappears.
            SetCollidersEnabled(true);
            RestoreFlightVisuals();
        }

        /// <summary>
        /// Combined result of one wall impact: the two flags record whether a left or right wall
        /// and a floor or ceiling were hit, and the summed normal breaks ties when neither flag is
        /// set.
        /// </summary>
        private struct BounceAxes
        {
            public bool hitVerticalSurface;
            public bool hitHorizontalSurface;
            public Vector2 accumulatedNormal;
        }
    }
}
