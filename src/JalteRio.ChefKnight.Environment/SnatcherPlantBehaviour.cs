/*
 * Drives a stationary plant hazard: it waits for an externally assigned target, charges an attack,
 * then lunges its hit collider at a snapshot of the target's position, damages each overlapping
 * damageable once and retracts. The charge time depends on how far the target is from the
 * detection circle's center. Behavior runs as a cancellable async loop started in OnEnable and
 * writes _currentCharge, _isAttacking and _isAttackCommitted. Update reads those flags each frame
 * to blend the idle sway, the charge shake and the stretched stem. When the killable raises
 * AboutToDie, the loop is cancelled and Update switches to a scripted rise, drop, tilt and shrink
 * death motion. OnDisable cancels the loop and restores every cached base pose, so the next
 * OnEnable re-caches from a resting state.
 */
using System.Collections.Generic;
using System.Threading;
using JalteRio.ChefKnight.Environment;
using JalteRio.Utils;
using JalteRio.Utils.Extensions;
using LitMotion;
using LitMotion.Extensions;
using Cysharp.Threading.Tasks;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using UnityEngine;
using Collider2DExtensions = JalteRio.Utils.Extensions.Collider2DExtensions;
using Object = UnityEngine.Object;

namespace JalteRio.ChefKnight.Environment
{
    /// <summary>
    /// _detectionCollider is a separate serialized reference. Only its world center and radius are
    /// read, to normalize the target distance while charging, so it must have a nonzero radius.
    /// </summary>
    [RequireComponent(typeof(CircleCollider2D))]
    public class SnatcherPlantBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Its center comes from Center(), so the collider's offset is included. Its radius is the
        /// distance that maps to the slowest charge time.
        /// </summary>
        [SerializeField] CircleCollider2D _detectionCollider;
        /// <summary>
        /// The moving head. Its transform is aimed, lunged, retracted and tilted on death. The
        /// collider is disabled on death and on disable and re-enabled in OnEnable.
        /// </summary>
        [SerializeField] Collider2D _hitCollider;
        /// <summary>
        /// When left empty, it is filled from the hit collider's object by CacheHitDamage.
        /// DamageCurrentAttackOverlaps does nothing while it is null.
        /// </summary>
        [SerializeField] DealDamageOnTrigger _hitDamage;
        /// <summary>
        /// Played once each time a charge completes with a target still present. OnDisable zeroes
        /// its transform's scale.
        /// </summary>
        [SerializeField] MMF_Player _hazardTelegraphFeedback;
        /// <summary>
        /// Units per second for the lunge. The duration is distance / max(speed, 0.01); for
        /// example, 3 units at speed 6 gives a 0.5 s lunge.
        /// </summary>
        [SerializeField, Range(0, 10)] float _attackSpeed;
        /// <summary>
        /// Seconds for the head's local XY position to ease back to its cached base after a lunge.
        /// </summary>
        [SerializeField, Range(0, 10)] float _retractTime;
        /// <summary>
        /// Seconds waited on the fixed-update loop after the telegraph plays and before the
        /// anticipation pull-back.
        /// </summary>
        [SerializeField, Range(0, 10)] float _attackDelay;
        /// <summary>
        /// Seconds the head stays extended before the retract motion starts.
        /// </summary>
        [SerializeField, Range(0, 10)] float _retractDelay;

        /// <summary>
        /// Lerped from min to max by distance / radius with the unclamped math.lerp. With radius 4
        /// and distance 2, the charge takes 0.5 + 0.5 * 2.5 = 1.75 s; a target beyond the radius
        /// takes longer than max.
        /// </summary>
        [SerializeField, Tooltip(
             "The time it takes for the plant to attack, depending on the linear distance to the player.")]
        MinMax _chargeUpTime = new MinMax(0.5f, 3f);

        /// <summary>
        /// Only used by the LitMotion tweens. EvaluateEase01 is not involved, so any LitMotion ease
        /// works here.
        /// </summary>
        [SerializeField] Ease _attackEase = Ease.OutExpo;
        [SerializeField] Ease _retractEase = Ease.OutCubic;
        /// <summary>
        /// World units the head is pulled back along the reversed attack direction before lunging.
        /// A value of 0 skips the pull-back entirely.
        /// </summary>
        [SerializeField, Min(0f)] float _anticipationDistance = 0.18f;
        /// <summary>
        /// When 0, the pull-back snaps instantly instead of tweening with InQuad.
        /// </summary>
        [SerializeField, Min(0f)] float _anticipationDuration = 0.08f;

        /// <summary>
        /// When disabled, the idle weight starts at 0 and its target weight never rises, so only
        /// the telegraph offsets move the visual.
        /// </summary>
        [Header("Idle Motion")] [SerializeField]
        bool _idleEnabled = true;

        /// <summary>
        /// Multiplies deltaTime before adding it to _idleTime, so it scales the frequency of every
        /// idle sine wave.
        /// </summary>
        [SerializeField, Min(0f)] float _idleSpeed = 1.35f;
        [SerializeField, Min(0f)] float _idleBobAmplitude = 0.045f;
        [SerializeField, Min(0f)] float _idleSwayAmplitude = 0.02f;
        [SerializeField, Min(0f)] float _idleRotationAmplitude = 4f;
        /// <summary>
        /// The per-axis scale at the peak of the breath wave. The multiplier lerps from (1, 1)
        /// toward this value by breath * idleWeight.
        /// </summary>
        [SerializeField] Vector2 _idleBreathScale = new Vector2(1.03f, 0.98f);
        /// <summary>
        /// The charge at which idle motion has fully faded. With 0.35, a charge of 0.175 gives an
        /// idle target weight of 0.5. At 0, any present target drops the idle target to 0.
        /// </summary>
        [SerializeField, Range(0f, 1f)] float _idleFadeOutCharge = 0.35f;
        /// <summary>
        /// The maximum change per second for both _idleWeight and _visualCharge. A value of 0 or
        /// less makes both snap to their targets each frame.
        /// </summary>
        [SerializeField, Min(0f)] float _idleBlendSpeed = 6f;
        /// <summary>
        /// When set, each enable starts the idle waves at a random angle in [0, 2π), so several
        /// plants do not move in unison.
        /// </summary>
        [SerializeField] bool _idleRandomizePhase = true;

        /// <summary>
        /// World units the head rises during the first quarter of the death motion.
        /// </summary>
        [SerializeField, Min(0f)] float _deathPopHeight = 0.18f;
        /// <summary>
        /// The absolute tilt in degrees. The sign is chosen at random in OnAboutToDie, and 70% of
        /// it is reached by the end of the rise.
        /// </summary>
        [SerializeField] MinMax _deathTiltDegrees = new MinMax(65f, 110f);
        [SerializeField] Ease _deathRiseEase = Ease.OutQuad;
        [SerializeField] Ease _deathDropEase = Ease.InQuad;
        [SerializeField] Ease _deathTiltOutEase = Ease.OutSine;
        [SerializeField] Ease _deathTiltReturnEase = Ease.InSine;
        /// <summary>
        /// Acts as the minimum death duration. ResolveDeathDuration takes the larger of this and
        /// the feedback time plus the post duration.
        /// </summary>
        [SerializeField, Min(0f)] float _deathFeedbackDurationFallback = 0.3f;
        [SerializeField, Min(0f)] float _deathPostFeedbackDuration = 0.3f;

        /// <summary>
        /// Stretched every frame between a point on this object and a point on the telegraph
        /// visual. It needs a SpriteRenderer, or it is left untouched.
        /// </summary>
        [Header("Stem")] [SerializeField] Transform _stemVisual;
        /// <summary>
        /// In this object's local space; the stem's fixed root.
        /// </summary>
        [SerializeField] Vector2 _stemStartLocalOffset = new Vector2(0.02f, 0.33f);
        /// <summary>
        /// In the telegraph visual's local space, so the stem's tip follows the head's lunge, shake
        /// and death motion.
        /// </summary>
        [SerializeField] Vector2 _stemEndLocalOffset = new Vector2(-0.54f, -0.02f);
        /// <summary>
        /// Multiplies the cached base Y scale and is applied on every stem update.
        /// </summary>
        [SerializeField, Min(0f)] float _stemThicknessScale = 0.72f;

        /// <summary>
        /// The closed sprite is not serialized; it is whatever the mouth renderer shows when first
        /// cached. If this is left empty, the mouth never visibly opens.
        /// </summary>
        [Header("Mouth Sprites")] [SerializeField] Sprite _openMouthSprite;
        /// <summary>
        /// Seconds before the end of the lunge at which the mouth closes. ResolveMouthCloseDelay
        /// limits this to no earlier than 35% of the lunge.
        /// </summary>
        [SerializeField, Min(0f)] float _mouthCloseLeadTime = 0.06f;

        /// <summary>
        /// Defaults to the hit transform's first child, or to the hit transform itself when it has
        /// no children. It also hosts the mouth renderer.
        /// </summary>
        [Header("Charge Telegraph")] [SerializeField] Transform _telegraphVisual;
        /// <summary>
        /// Below this charge there is no telegraph offset. From here up to a charge of 1, the
        /// telegraph weight ramps from 0 to 1.
        /// </summary>
        [SerializeField, Range(0f, 1f)] float _telegraphStartCharge = 0.45f;
        [SerializeField, Min(0f)] float _telegraphBackOffset = 0.05f;
        [SerializeField, Min(0f)] float _telegraphLateralShake = 0.03f;
        [SerializeField, Min(0f)] float _telegraphVerticalShake = 0.015f;
        [SerializeField, Min(0f)] float _telegraphRotationShake = 7f;
        /// <summary>
        /// In cycles per second. It is multiplied by 2π to turn _telegraphTime into a sine phase.
        /// </summary>
        [SerializeField, Min(0f)] float _telegraphShakeFrequency = 18f;
        [SerializeField] Vector2 _telegraphMaxScale = new Vector2(1.08f, 0.94f);

        /// <summary>
        /// Checked as IKillable to subscribe to AboutToDie and as DamageableMono to override max
        /// health. A component that is neither gets neither behaviour.
        /// </summary>
        [Header("Death Motion")] [SerializeField]
        MonoBehaviour _killable;

        [SerializeField] MMF_Player _deathFeedback;
        [SerializeField] Ease _deathShrinkEase;

        [Header("Audio")] [SerializeField] AudioSource _biteAudioSource;
        [Header("Audio")] [SerializeField] AudioSource _lungeAudioSource;

        /// <summary>
        /// Assigned from outside. Its Unity truthiness starts, continues or aborts each stage of
        /// the loop, and it is cleared on death.
        /// </summary>
        [System.NonSerialized] public Transform target;

        /// <summary>
        /// Cancelled by OnDisable and OnAboutToDie. Its token ends the Behavior loop and every
        /// tween and wait inside it.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>
        /// True from the start of the lunge proper (after the anticipation) until the finally block
        /// after the retract. It stops idle time, idle weight and the telegraph.
        /// </summary>
        bool _isAttacking;
        /// <summary>
        /// True from the moment the attack direction is fixed. It stops HandleAttackRotation from
        /// re-aiming and holds the telegraph target at full charge.
        /// </summary>
        bool _isAttackCommitted;
        bool _isDying;
        bool _hasTarget;
        /// <summary>
        /// _currentCharge is the logical 0..1 charge written by the loop. _visualCharge eases
        /// toward it in Update and is what the pose uses.
        /// </summary>
        float _currentCharge;
        float _visualCharge;
        float _idleWeight;
        float _idlePhase;
        float _idleTime;
        /// <summary>
        /// The stem sprite's width in local units. Defaulting to 1 keeps the stem scale division
        /// valid before any sprite is cached.
        /// </summary>
        float _stemSpriteLength = 1f;
        /// <summary>
        /// The hit transform's resting local pose, captured in OnEnable. The retract and reset
        /// return to it.
        /// </summary>
        Vector3 _hitBaseLocalPosition;
        Quaternion _hitBaseLocalRotation;
        Vector3 _telegraphBaseLocalPosition, _telegraphBaseLocalScale;
        Quaternion _telegraphBaseLocalRotation;
        SpriteRenderer _stemSpriteRenderer;
        SpriteRenderer _mouthSpriteRenderer;
        Vector3 _stemBaseLocalScale;
        Sprite _closedMouthSprite;
        float _telegraphTime;
        float _deathElapsed;
        float _deathDuration;
        float _deathTilt;
        Vector3 _deathStartWorldPosition;
        Quaternion _deathStartWorldRotation;
        Vector3 _deathStartVisualScale;
        /// <summary>
        /// -1 marks that the designer's max health has not yet been captured.
        /// </summary>
        float _defaultMaxHealth = -1f;

        /// <summary>
        /// Captures the inspector max health before any room override, so later enables apply
        /// overrides relative to the original value and not to a previous override.
        /// </summary>
        void Awake()
        {
            CacheHitDamage();
            if (_killable is DamageableMono damageable)
            {
                _defaultMaxHealth = damageable.MaxHealth;
            }
        }

        /// <summary>
        /// The order matters here. The caches must run before InitializeVisualState and the pose
        /// calls that read them. OnDisable has already restored the hit transform, so
        /// CacheHitTransform records its resting pose rather than a mid-lunge one.
        /// </summary>
        void OnEnable()
        {
            if (_killable is IKillable killable)
                killable.AboutToDie += OnAboutToDie;
            ApplyRoomHealthOverride();

            CacheHitDamage();
            _hitCollider.enabled = true;
            CacheHitTransform();
            CacheTelegraphVisual();
            CacheStemVisual();
            CacheMouthSprites();
            InitializeVisualState();
            ResetDeathState();
            ResetHitTransform();
            SetMouthOpen(false);
            ApplyVisualPose(_idleWeight, _visualCharge);
            UpdateStemVisual();

            // The loop's token comes from _cts, the same source OnDisable and OnAboutToDie cancel.
            Behavior(this.GetCancellationTokenSource(ref _cts)).Forget();
        }

        void Update()
        {
            // While dying, only the death motion runs. The idle and telegraph blending is skipped,
            // so it cannot overwrite the tilt and shrink.
            if (_isDying)
            {
                UpdateDeathMotion(Time.deltaTime);
                return;
            }

            UpdateVisualMotion(Time.deltaTime);
        }

        /// <summary>
        /// Unsubscribes before cancelling. It then restores every base pose and clears every flag,
        /// so a re-enable starts with a clean state and correct cached bases.
        /// </summary>
        void OnDisable()
        {
            if (_killable is IKillable killable)
                killable.AboutToDie -= OnAboutToDie;
            _cts.TryCancel();
            _isAttacking = false;
            _isAttackCommitted = false;
            _hasTarget = false;
            _hitCollider.enabled = false;
            _hazardTelegraphFeedback.transform.localScale = Vector3.zero;
            ResetVisualState();
            ResetDeathState();
            ResetHitTransform();
            ResetVisualPose();
            ResetStemVisual();
            SetMouthOpen(false);
        }

        /// <summary>
        /// Uses the room's carnivorousPlantHealth when a RunManager exists during play and that
        /// value is positive; otherwise it uses the captured default. For example, default 10 with
        /// room 25 applies 25, and with room 0 applies 10.
        /// </summary>
        void ApplyRoomHealthOverride()
        {
            if (_killable is not DamageableMono damageable)
            {
                return;
            }

            // Covers the case where Awake saw no DamageableMono health, or saw a non-positive one.
            if (_defaultMaxHealth <= 0f)
            {
                _defaultMaxHealth = damageable.MaxHealth;
            }

            var healthToApply = _defaultMaxHealth;
            if (Application.isPlaying && MMSingleton<RunManager>.HasInstance)
            {
                var roomMaxHealth = MMSingleton<RunManager>.Instance.CurrentLevelConfig.carnivorousPlantHealth;
                if (roomMaxHealth > 0)
                {
                    healthToApply = roomMaxHealth;
                }
            }

            damageable.SetMaxHealth(healthToApply);
        }

        /// <summary>
        /// Each pass waits for a target, charges, and then either performs the lunge and retract
        /// or, if the target vanished, resets the charge and waits again.
        /// </summary>
        async UniTask Behavior(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                _currentCharge = 0f;
                // Polls on FixedUpdate until target is a live object.
                await UniTask.WaitUntil(this, b => b.target, PlayerLoopTiming.FixedUpdate,
                    cancellationToken: cancellationToken);

                // Runs alongside the charge and keeps the head aimed at the target. It ends on its
                // own once the target is lost or the attack is committed.
                HandleAttackRotation().Forget();

                await HandleAttackCharge();

                // Handle what happens when the charge up is complete but the player is no longer in range
                if (target)
                {
                    _hazardTelegraphFeedback.PlayFeedbacks();

                    var hitTransform = _hitCollider.transform;
                    // Only this snapshot is used, so the lunge goes to where the target stood when
                    // the charge finished, even if it moves afterwards.
                    var snapshotPosition = (Vector2)target.position;
                    var attackDirection = snapshotPosition - (Vector2)hitTransform.position;

                    // A target sitting on the head would give a zero direction. The head's current
                    // facing is used instead, then world right as a last resort.
                    if (attackDirection.sqrMagnitude <= Mathf.Epsilon)
                        attackDirection = (Vector2)hitTransform.right;

                    if (attackDirection.sqrMagnitude <= Mathf.Epsilon)
                        attackDirection = Vector2.right;

                    attackDirection.Normalize();
                    // Set before writing hitTransform.right, so the rotation loop stops re-aiming
                    // and cannot override this facing during the anticipation.
                    _isAttackCommitted = true;
                    hitTransform.right = attackDirection;

                    // The finally block clears the attack flags and the charge even when
                    // cancellation interrupts the lunge or the retract.
                    try
                    {
                        await PerformAttack(snapshotPosition, attackDirection, cancellationToken);
                        // Only the local XY position is tweened back to the base; the rotation
                        // keeps the attack facing until the next aim.
                        await LMotion.Create((Vector2)hitTransform.localPosition, (Vector2)_hitBaseLocalPosition, _retractTime)
                            .WithDelay(_retractDelay)
                            .WithEase(_retractEase)
                            .WithScheduler(MotionScheduler.FixedUpdate)
                            .WithImmediateBind(false)
                            .BindToLocalPositionXY(hitTransform)
                            .ToUniTask(cancellationToken);
                    }
                    finally
                    {
                        _isAttacking = false;
                        _isAttackCommitted = false;
                        ResetChargeState();
                    }
                }
                else
                {
                    _isAttackCommitted = false;
                    _currentCharge = 0f;
                }
            }

            // Aims the head once per player-loop yield with LookAt2D while the charge runs. It
            // exits as soon as the target is gone or the attack starts or is committed.
            async UniTaskVoid HandleAttackRotation()
            {
                while (target && !_isAttacking && !_isAttackCommitted)
                {
                    _hitCollider.transform.LookAt2D(target);
                    await UniTask.Yield(cancellationToken);
                }
            }

            // Adds fixedDeltaTime / chargeUpTime every fixed step until the charge reaches 1 or
            // the target disappears. The distance is re-measured each step, so an approaching
            // target speeds up the remaining charge.
            async UniTask HandleAttackCharge()
            {
                var colliderCenter = (Vector2)Center(_detectionCollider);
                // Precomputed once per charge. A zero radius makes it infinite.
                var invColliderRadius = 1f / _detectionCollider.radius;
                _currentCharge = 0f;

                while (_currentCharge < 1f && target)
                {
                    var normalizedDistance =
                        Vector2.Distance((Vector2)target.position, colliderCenter) * invColliderRadius;
                    var chargeUpTime =
                        Unity.Mathematics.math.lerp(_chargeUpTime.min, _chargeUpTime.max, normalizedDistance);
                    // For example, with a fixed step of 0.02 s and a charge time of 1.75 s, each
                    // step adds about 0.0114, so the charge completes after about 88 steps.
                    _currentCharge = Mathf.Clamp01(_currentCharge + Time.fixedDeltaTime / chargeUpTime);
                    await UniTask.WaitForFixedUpdate(cancellationToken);
                }

                // Losing the target mid-charge drops the charge to 0, so the telegraph eases away
                // rather than holding.
                if (!target)
                    _currentCharge = 0f;
            }

            // Runs the optional delay and the anticipation pull-back, then the lunge. The mouth
            // closing and the overlap damage run concurrently with the lunge tween.
            async UniTask PerformAttack(Vector2 snapshotPosition, Vector2 attackDirection,
                CancellationToken attackCancellationToken)
            {
                var hitTransform = _hitCollider.transform;

                if (_attackDelay > 0f)
                    await UniTask.WaitForSeconds(_attackDelay, false, PlayerLoopTiming.FixedUpdate,
                        attackCancellationToken);

                if (_anticipationDistance > 0f)
                {
                    // A point behind the head, opposite the attack direction, in world space.
                    var anticipationPosition =
                        (Vector2)hitTransform.position - attackDirection * _anticipationDistance;

                    if (_anticipationDuration > 0f)
                    {
                        await LMotion.Create((Vector2)hitTransform.position, anticipationPosition,
                                _anticipationDuration)
                            .WithEase(Ease.InQuad)
                            .WithScheduler(MotionScheduler.FixedUpdate)
                            .BindToPositionXY(hitTransform)
                            .ToUniTask(attackCancellationToken);
                    }
                    else
                    {
                        hitTransform.position = anticipationPosition;
                    }
                }

                _isAttacking = true;
                // Cleared per lunge, so each damageable can be hit at most once per attack and
                // again on the next one.
                _damagedAttackTargets.Clear();
                ResetChargeState();
                // Forces the telegraph visual to its neutral pose the moment the lunge starts,
                // without waiting for Update's blending.
                ApplyVisualPose(0f, 0f);
                SetMouthOpen(true);
                _lungeAudioSource.Play();

                try
                {
                    // Measured from the pulled-back position, so the anticipation distance
                    // lengthens the lunge slightly.
                    var attackDuration = Vector2.Distance((Vector2)hitTransform.position, snapshotPosition) /
                                         Mathf.Max(_attackSpeed, 0.01f);

                    // A lunge of zero duration snaps to the target position, and no overlap damage
                    // or bite sound happens.
                    if (attackDuration <= Mathf.Epsilon)
                    {
                        hitTransform.position = snapshotPosition;
                        return;
                    }

                    var attackTask = LMotion.Create((Vector2)hitTransform.position, snapshotPosition, attackDuration)
                        .WithEase(_attackEase)
                        .WithScheduler(MotionScheduler.FixedUpdate)
                        .BindToPositionXY(hitTransform)
                        .ToUniTask(attackCancellationToken);
                    var damageTask = DamageAttackOverlaps(attackDuration, attackCancellationToken);
                    var mouthCloseDelay = ResolveMouthCloseDelay(attackDuration);

                    // With a positive lead time the delay is always shorter than the lunge, so the
                    // mouth closes before the lunge ends. Otherwise it closes right after the
                    // lunge and damage scan both finish.
                    if (mouthCloseDelay < attackDuration)
                    {
                        await (attackTask, CloseMouthAfterDelay(mouthCloseDelay, attackCancellationToken),
                            damageTask);
                    }
                    else
                    {
                        await (attackTask, damageTask);
                        SetMouthOpen(false);
                        _biteAudioSource.Play();
                    }
                }
                finally
                {
                    // Closes the mouth on every exit, including cancellation, unless dying.
                    if (!_isDying)
                        SetMouthOpen(false);
                }
            }

            // For example, a 0.5 s lunge with a 0.06 s lead closes at 0.44 s. An 0.08 s lunge
            // gives 0.02, which is raised to the 35% floor of 0.028 s.
            float ResolveMouthCloseDelay(float duration)
            {
                if (_mouthCloseLeadTime <= 0f || duration <= Mathf.Epsilon)
                    return duration;

                var closeTime = duration - _mouthCloseLeadTime;
                var minCloseTime = duration * 0.35f;
                return Mathf.Clamp(closeTime, minCloseTime, duration);
            }

            // The bite sound plays together with the close. Both are skipped if death started
            // during the wait.
            async UniTask CloseMouthAfterDelay(float delay, CancellationToken closeCancellationToken)
            {
                if (delay > 0f)
                    await UniTask.WaitForSeconds(delay, false, PlayerLoopTiming.FixedUpdate,
                        closeCancellationToken);

                if (!_isDying)
                {
                    SetMouthOpen(false);
                    _biteAudioSource.Play();
                }
            }
        }

        /// <summary>
        /// Leaves an inspector-assigned component alone and only looks it up on the hit collider's
        /// own object.
        /// </summary>
        void CacheHitDamage()
        {
            if (_hitDamage == null && _hitCollider)
                _hitDamage = _hitCollider.GetComponent<DealDamageOnTrigger>();
        }

        /// <summary>
        /// Filled by DamageCurrentAttackOverlaps and cleared at the start of each lunge.
        /// </summary>
        private readonly HashSet<IDamageable> _damagedAttackTargets = new();

        /// <summary>
        /// The do-while scans once before the first wait, so even a very short lunge checks
        /// overlaps. It then scans each fixed step until the elapsed time passes the duration. A
        /// 0.1 s lunge with a 0.02 s step gives about six scans.
        /// </summary>
        async UniTask DamageAttackOverlaps(float duration, CancellationToken cancellationToken)
        {
            var elapsed = 0f;

            do
            {
                DamageCurrentAttackOverlaps();
                await UniTask.WaitForFixedUpdate(cancellationToken);
                elapsed += Time.fixedDeltaTime;
            } while (elapsed <= duration && !cancellationToken.IsCancellationRequested);
        }

        void DamageCurrentAttackOverlaps()
        {
            if (_hitCollider == null || _hitDamage == null)
                return;

            // Includes trigger colliders, so trigger-only damageables are found as well.
            var filter = new ContactFilter2D
            {
                useTriggers = true
            };

            // The using statement disposes the overlap result once the loop ends.
            using var overlapResults = _hitCollider.Overlap(filter);
            foreach (var collider in overlapResults)
            {
                // Skips the head itself and anything parented under this plant, so it never
                // damages its own parts.
                if (collider == null || collider == _hitCollider || collider.transform.IsChildOf(transform))
                    continue;

                // Player colliders are skipped by this scan whenever a PlayerManager instance
                // exists.
                if (MMSingleton<PlayerManager>.Instance && MMSingleton<PlayerManager>.Instance.IsPlayerCollider(collider))
                    continue;

                if (!_hitDamage.CanDamage(collider))
                    continue;

                if (!_hitDamage.TryResolveDamageable(collider, out var damageable))
                    continue;

                // HashSet.Add returns false for a damageable already hit in this lunge. This also
                // dedupes several colliders that resolve to the same damageable.
                if (!_damagedAttackTargets.Add(damageable))
                    continue;

                _hitDamage.TryDealDamage(collider);
            }
        }

        void CacheHitTransform()
        {
            if (_hitCollider == null)
                return;

            var hitTransform = _hitCollider.transform;
            _hitBaseLocalPosition = hitTransform.localPosition;
            _hitBaseLocalRotation = hitTransform.localRotation;
        }

        /// <summary>
        /// Records the telegraph's resting local pose and scale, which every visual pose and reset
        /// is applied relative to.
        /// </summary>
        void CacheTelegraphVisual()
        {
            if (_telegraphVisual == null && _hitCollider)
            {
                var hitTransform = _hitCollider.transform;
                _telegraphVisual = hitTransform.childCount > 0 ? hitTransform.GetChild(0) : hitTransform;
            }

            if (_telegraphVisual == null)
                return;

            _telegraphBaseLocalPosition = _telegraphVisual.localPosition;
            _telegraphBaseLocalRotation = _telegraphVisual.localRotation;
            _telegraphBaseLocalScale = _telegraphVisual.localScale;
        }

        /// <summary>
        /// Searches the telegraph object first and then its children, including inactive ones. The
        /// sprite present at that moment becomes the closed-mouth sprite.
        /// </summary>
        void CacheMouthSprites()
        {
            if (_mouthSpriteRenderer == null && _telegraphVisual)
            {
                _mouthSpriteRenderer = _telegraphVisual.GetComponent<SpriteRenderer>();
                if (_mouthSpriteRenderer == null)
                {
                    _mouthSpriteRenderer = _telegraphVisual.GetComponentInChildren<SpriteRenderer>(true);
                }
            }

            if (_closedMouthSprite == null && _mouthSpriteRenderer)
            {
                _closedMouthSprite = _mouthSpriteRenderer.sprite;
            }
        }

        /// <summary>
        /// The stem is only managed when it has a SpriteRenderer. Its base scale and the sprite's X
        /// width are used to stretch it.
        /// </summary>
        void CacheStemVisual()
        {
            if (_stemVisual == null)
                return;

            _stemSpriteRenderer = _stemVisual.GetComponent<SpriteRenderer>();
            if (_stemSpriteRenderer == null)
                return;

            _stemBaseLocalScale = _stemVisual.localScale;
            if (_stemSpriteRenderer.sprite)
                _stemSpriteLength = Mathf.Max(_stemSpriteRenderer.sprite.bounds.size.x, 0.01f);
        }

        /// <summary>
        /// Idle starts at full weight when enabled, so the plant sways immediately instead of
        /// fading in.
        /// </summary>
        void InitializeVisualState()
        {
            _isAttackCommitted = false;
            _hasTarget = false;
            _currentCharge = 0f;
            _visualCharge = 0f;
            _idleTime = 0f;
            _idlePhase = _idleRandomizePhase ? Random.value * Mathf.PI * 2f : 0f;
            _idleWeight = _idleEnabled ? 1f : 0f;
            _telegraphTime = 0f;
        }

        /// <summary>
        /// Computes target weights from the attack flags and the charge, then moves _idleWeight and
        /// _visualCharge toward them at the blend rate. It finally applies the pose and
        /// re-stretches the stem.
        /// </summary>
        void UpdateVisualMotion(float deltaTime)
        {
            if (_telegraphVisual == null)
                return;

            _hasTarget = target;

            if (_idleEnabled && !_isAttacking)
            {
                _idleTime += deltaTime * _idleSpeed;
            }

            var idleTargetWeight = 0f;
            // Idle is fully on with no target and fades as the charge rises. It is off while
            // attacking or committed.
            if (_idleEnabled && !_isAttacking && !_isAttackCommitted)
            {
                if (!_hasTarget)
                {
                    idleTargetWeight = 1f;
                }
                else if (_idleFadeOutCharge > 0f)
                {
                    idleTargetWeight = 1f - Mathf.Clamp01(_currentCharge / _idleFadeOutCharge);
                }
            }

            var telegraphTargetCharge = 0f;
            // The telegraph follows the charge, is held at 1 once committed, and drops to 0 during
            // the lunge.
            if (!_isAttacking)
            {
                if (_isAttackCommitted)
                {
                    telegraphTargetCharge = 1f;
                }
                else if (_hasTarget)
                {
                    telegraphTargetCharge = _currentCharge;
                }
            }

            // At a speed of 6 and a 16 ms frame, each frame moves about 0.1, so a full 0 to 1
            // change takes about 1/6 s.
            var blend = _idleBlendSpeed <= 0f ? 1f : _idleBlendSpeed * deltaTime;
            _idleWeight = Mathf.MoveTowards(_idleWeight, idleTargetWeight, blend);
            _visualCharge = Mathf.MoveTowards(_visualCharge, telegraphTargetCharge, blend);
            // The shake clock only runs while a telegraph is visible, and restarts from 0 each
            // time it fades out or a lunge starts.
            _telegraphTime = _visualCharge > 0f && !_isAttacking ? _telegraphTime + deltaTime : 0f;

            ApplyVisualPose(_idleWeight, _visualCharge);
            UpdateStemVisual();
        }

        /// <summary>
        /// Layers the idle offsets (bob, sway, rotation, breathing scale) with the telegraph
        /// offsets (back offset, shake, squash) on top of the cached base pose. Each contribution
        /// is scaled by its weight.
        /// </summary>
        void ApplyVisualPose(float idleWeight, float charge)
        {
            if (_telegraphVisual == null)
                return;

            var localPositionOffset = Vector3.zero;
            var localRotationOffset = 0f;
            var currentScaleMultiplier = Vector3.one;

            if (idleWeight > 0f)
            {
                var phase = _idleTime + _idlePhase;
                var bob = Mathf.Sin(phase);
                // Each wave uses a different frequency ratio and phase, so bob, sway, rotation and
                // breath drift apart instead of peaking together.
                var sway = Mathf.Sin(phase * 0.82f + 0.65f);
                var rot = Mathf.Sin(phase * 0.93f + 1.1f);
                // Remapped from -1..1 to 0..1, so the breathing only scales between 1 and
                // _idleBreathScale.
                var breath = Mathf.Sin(phase * 1.08f + 0.3f) * 0.5f + 0.5f;

                localPositionOffset = new Vector3(sway * _idleSwayAmplitude * idleWeight,
                    bob * _idleBobAmplitude * idleWeight, 0f);
                localRotationOffset = rot * _idleRotationAmplitude * idleWeight;
                currentScaleMultiplier = Vector3.Lerp(Vector3.one,
                    new Vector3(_idleBreathScale.x, _idleBreathScale.y, 1f), breath * idleWeight);
            }

            var telegraphPositionOffset = Vector3.zero;
            var telegraphRotationOffset = 0f;
            var telegraphScaleMultiplier = Vector3.one;
            // For example, with a start charge of 0.45, a charge of 0.725 gives a weight of 0.5,
            // and any charge at or below 0.45 gives 0.
            var weight = Mathf.InverseLerp(_telegraphStartCharge, 1f, charge);
            if (weight > 0f)
            {
                var shakePhase = _telegraphTime * (_telegraphShakeFrequency * Mathf.PI * 2f);
                var lateralShake = Mathf.Sin(shakePhase);
                var verticalShake = Mathf.Sin(shakePhase * 1.37f + 0.6f);
                var rotationShake = Mathf.Sin(shakePhase * 1.81f + 1.1f);

                // The back offset pulls the visual along its local negative X, and the lateral
                // shake oscillates around that pulled-back point.
                telegraphPositionOffset = new Vector3(
                    -_telegraphBackOffset * weight + lateralShake * _telegraphLateralShake * weight,
                    verticalShake * _telegraphVerticalShake * weight,
                    0f);
                telegraphRotationOffset = rotationShake * _telegraphRotationShake * weight;
                telegraphScaleMultiplier = Vector3.Lerp(Vector3.one,
                    new Vector3(_telegraphMaxScale.x, _telegraphMaxScale.y, 1f), weight);
            }

            _telegraphVisual.SetLocalPositionAndRotation(_telegraphBaseLocalPosition + localPositionOffset +
                telegraphPositionOffset,
                _telegraphBaseLocalRotation * Quaternion.Euler(0f, 0f, localRotationOffset + telegraphRotationOffset));
            // The idle and telegraph scale multipliers are combined per axis before being applied
            // to the base scale.
            _telegraphVisual.localScale = Vector3.Scale(_telegraphBaseLocalScale,
                Vector3.Scale(currentScaleMultiplier, telegraphScaleMultiplier));
        }

        void ResetChargeState()
        {
            _currentCharge = 0f;
            _visualCharge = 0f;
            _telegraphTime = 0f;
        }

        /// <summary>
        /// Runs once per death; later calls are ignored while _isDying is set. It cancels the loop,
        /// disables hitting, and records the start pose and a random tilt. Update then plays the
        /// death motion from these values.
        /// </summary>
        void OnAboutToDie()
        {
            if (_isDying || _hitCollider == null)
                return;

            _cts.TryCancel();
            target = null;
            _isDying = true;
            _isAttacking = false;
            _isAttackCommitted = false;
            _hasTarget = false;
            _hitCollider.enabled = false;
            ResetChargeState();
            _idleWeight = 0f;
            _idleTime = 0f;
            _deathElapsed = 0f;
            _deathDuration = ResolveDeathDuration();

            var hitTransform = _hitCollider.transform;
            _deathStartWorldPosition = hitTransform.position;
            _deathStartWorldRotation = hitTransform.rotation;
            // The shrink starts from the visual's current scale, so any breathing or telegraph
            // squash at death is kept.
            _deathStartVisualScale = _telegraphVisual ? _telegraphVisual.localScale : Vector3.one;

            // The magnitude comes from the configured range and the sign is a coin flip. A tilt of
            // zero or less keeps its sign.
            var randomTilt = Random.Range(_deathTiltDegrees.min, _deathTiltDegrees.max);
            if (randomTilt > Mathf.Epsilon)
                randomTilt *= Random.value < 0.5f ? -1f : 1f;
            _deathTilt = randomTilt;
        }

        void ResetVisualState()
        {
            ResetChargeState();
            _idleTime = 0f;
            _idleWeight = 0f;
        }

        void ResetDeathState()
        {
            _isDying = false;
            _deathElapsed = 0f;
            _deathDuration = 0f;
            _deathTilt = 0f;
            _deathStartWorldPosition = Vector3.zero;
            _deathStartWorldRotation = Quaternion.identity;
            _deathStartVisualScale = Vector3.one;
        }

        void ResetVisualPose()
        {
            if (_telegraphVisual == null)
                return;

            _telegraphVisual.SetLocalPositionAndRotation(_telegraphBaseLocalPosition, _telegraphBaseLocalRotation);
            _telegraphVisual.localScale = _telegraphBaseLocalScale;
        }

        void ResetHitTransform()
        {
            if (_hitCollider == null)
                return;

            _hitCollider.transform.SetLocalPositionAndRotation(_hitBaseLocalPosition, _hitBaseLocalRotation);
        }

        /// <summary>
        /// Places the stem at the midpoint between the root and tip points, points its right axis
        /// at the tip, and scales X by length over the sprite width. For example, a 1.2-unit span
        /// with a 0.6-wide sprite gives an X scale of 2.
        /// </summary>
        void UpdateStemVisual()
        {
            if (_stemVisual == null || _stemSpriteRenderer == null || _telegraphVisual == null)
                return;

            var worldStart = transform.TransformPoint(_stemStartLocalOffset);
            var worldEnd = _telegraphVisual.TransformPoint(_stemEndLocalOffset);
            var stemVector = worldEnd - worldStart;
            var stemLength = stemVector.magnitude;

            // Root and tip coincide, so there is no direction to face; the stem falls back to its
            // reset pose.
            if (stemLength <= Mathf.Epsilon)
            {
                ResetStemVisual();
                return;
            }

            _stemVisual.position = worldStart + stemVector * 0.5f;
            _stemVisual.right = stemVector / stemLength;

            var stemScale = _stemBaseLocalScale;
            stemScale.x = stemLength / Mathf.Max(_stemSpriteLength, 0.01f);
            stemScale.y = _stemBaseLocalScale.y * _stemThicknessScale;
            _stemVisual.localScale = stemScale;
        }

        void ResetStemVisual()
        {
            if (_stemVisual == null)
                return;

            _stemVisual.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            // A zero base scale means the stem was never cached, and 1 is used so the stem stays
            // visible.
            _stemVisual.localScale = _stemBaseLocalScale == Vector3.zero ? Vector3.one : _stemBaseLocalScale;
        }

        void SetMouthOpen(bool isOpen)
        {
            if (_mouthSpriteRenderer == null)
                return;

            // Falls back to the closed sprite when no open sprite is set.
            _mouthSpriteRenderer.sprite = isOpen && _openMouthSprite ? _openMouthSprite : _closedMouthSprite;
        }

        /// <summary>
        /// For example, a 0.5 s feedback with a 0.3 s post duration gives 0.8 s. With no feedback,
        /// the result is max(0.3, 0.3) = 0.3 s.
        /// </summary>
        float ResolveDeathDuration()
        {
            return Mathf.Max((_deathFeedback ? _deathFeedback.TotalDuration : 0f) + _deathPostFeedbackDuration,
                _deathFeedbackDurationFallback);
        }

        /// <summary>
        /// Splits the death time into a 25% rise with tilt-out, a 25% drop with tilt-return, and a
        /// 50% shrink of the visual. With 0.8 s, these run over 0–0.2 s, 0.2–0.4 s and 0.4–0.8 s.
        /// </summary>
        void UpdateDeathMotion(float deltaTime)
        {
            if (_hitCollider == null)
                return;

            var hitTransform = _hitCollider.transform;
            var duration = Mathf.Max(_deathDuration, Mathf.Epsilon);
            var riseDuration = duration * 0.25f;
            var dropDuration = duration * 0.25f;
            var shrinkDuration = Mathf.Max(duration - riseDuration - dropDuration, 0f);

            // Clamped at the duration, so after the motion ends every frame re-applies the final
            // tilted, shrunk pose.
            _deathElapsed = Mathf.Min(_deathElapsed + deltaTime, duration);
            UpdateStemVisual();

            if (_deathElapsed <= riseDuration && riseDuration > Mathf.Epsilon)
            {
                var riseT = EvaluateEase01(_deathElapsed / riseDuration, _deathRiseEase);
                var tiltT = EvaluateEase01(_deathElapsed / riseDuration, _deathTiltOutEase);
                hitTransform.SetPositionAndRotation(_deathStartWorldPosition + Vector3.up * (_deathPopHeight * riseT),
                    _deathStartWorldRotation *
                    Quaternion.Euler(0f, 0f, Mathf.LerpUnclamped(0f, _deathTilt * 0.7f, tiltT)));
                return;
            }

            if (_deathElapsed <= riseDuration + dropDuration && dropDuration > Mathf.Epsilon)
            {
                var dropElapsed = _deathElapsed - riseDuration;
                var dropT = EvaluateEase01(dropElapsed / dropDuration, _deathDropEase);
                var tiltT = EvaluateEase01(dropElapsed / dropDuration, _deathTiltReturnEase);
                hitTransform.SetPositionAndRotation(
                    _deathStartWorldPosition + Vector3.up * Mathf.LerpUnclamped(_deathPopHeight, 0f, dropT),
                    _deathStartWorldRotation *
                    Quaternion.Euler(0f, 0f, Mathf.LerpUnclamped(_deathTilt * 0.7f, _deathTilt, tiltT)));
                return;
            }

            // From here on the head holds at its start position with the full tilt while the
            // visual shrinks.
            hitTransform.SetPositionAndRotation(_deathStartWorldPosition,
                _deathStartWorldRotation * Quaternion.Euler(0f, 0f, _deathTilt));

            if (_telegraphVisual == null)
                return;

            if (shrinkDuration <= Mathf.Epsilon)
            {
                _telegraphVisual.localScale = Vector3.zero;
                return;
            }

            var shrinkElapsed = _deathElapsed - riseDuration - dropDuration;
            var shrinkT = EvaluateEase01(Mathf.Min(shrinkElapsed, shrinkDuration) / shrinkDuration, _deathShrinkEase);
            _telegraphVisual.localScale =
                Vector3.LerpUnclamped(_deathStartVisualScale, Vector3.zero, shrinkT);
        }

        /// <summary>
        /// Evaluates only the few eases listed here; every other Ease value falls back to linear.
        /// InBack dips below 0 early on, which the unclamped lerps pass through.
        /// </summary>
        static float EvaluateEase01(float t, Ease ease)
        {
            t = Mathf.Clamp01(t);

            return ease switch
            {
                Ease.InSine => 1f - Mathf.Cos(t * Mathf.PI * 0.5f),
                Ease.OutSine => Mathf.Sin(t * Mathf.PI * 0.5f),
                Ease.InQuad => t * t,
                Ease.OutQuad => 1f - (1f - t) * (1f - t),
                Ease.InBack => (2.70158f * t - 1.70158f) * t * t,
                _ => t
            };
        }

        /// <summary>
        /// The collider's offset converted to world space through its own transform.
        /// </summary>
        static Vector3 Center(Collider2D collider)
        {
            return collider.transform.TransformPoint(collider.offset);
        }
    }
}
