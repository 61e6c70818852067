/*
 * Drives the visuals of a seasoning station: dishes fly into an input stack or straight onto the
 * seasoning spot, stay there while a handle spins and particles play, then travel to an output
 * stack. Outside logic calls AddDish, StartSeasoning and FinishSeasoning. The async helpers run
 * the tweens and report back through the passed callbacks and through
 * _seasoner.NotifySeasoningSpotReached. The shared field _dishBeingSeasoned marks which visual
 * holds the spot, and it decides how each entry point behaves and whether the top sways. Each
 * frame, Update advances the handle (spinning while seasoning, then a short grace and an eased
 * stop on a half-turn) and the top sway. Particle simulation speed is raised for short seasoning
 * times and put back after a delayed stop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.Pool;
using JalteRio.ChefKnight.Progression;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using Unity.Mathematics;
using UnityEngine;

namespace JalteRio.ChefKnight.Visuals
{
    public partial class SeasonerVisuals : MonoBehaviour
    {
        /// <summary>
        /// The relative fields below are fractions of one dish's effective seasoning time. For
        /// example, a 4 s dish with 0.1 spends 0.4 s on each move.
        /// </summary>
        [Header("Motion")]
        [SerializeField]
        private Ease _movementEase = Ease.OutQuad;

        /// <summary>
        /// Full handle turns spread over one dish's seasoning. BeginHandleRotation divides this by
        /// the duration, so 3 turns over 6 s gives 0.5 turns per second, unless that is below
        /// _handleMinimumSpinRate.
        /// </summary>
        [SerializeField, Min(0)]
        private float _handleRotationsPerDish = 3f;

        /// <summary>
        /// Share of the seasoning time used for each move, both from the input stack to the spot
        /// and from the spot to the output stack.
        /// </summary>
        [SerializeField, Range(0f, 1f)]
        private float _relativeTimeSpentMoving = 0.1f;

        /// <summary>
        /// Share of the seasoning time the finished dish waits on the spot before MoveDishToOutput
        /// starts moving it.
        /// </summary>
        [SerializeField, Range(0f, 1f)]
        private float _relativeStayDelay = 0.1f;

        [SerializeField]
        private Seasoner _seasoner;
        [SerializeField]
        private ItemTower _inputTower;
        [SerializeField]
        private ItemTower _outputTower;

        [SerializeField]
        private ParticleSystem _seasoningParticles;
        [SerializeField]
        private ParticleSystem[] _seasoningParticleSystems;
        /// <summary>
        /// Restarted from its initial values by TriggerFeedbacks each time a dish finishes.
        /// </summary>
        [SerializeField]
        private MMF_Player _onCookFeedback;

        /// <summary>
        /// Where a spice visual is placed before its flight animation is started from the dish's
        /// start position.
        /// </summary>
        [SerializeField]
        private Transform _launchSpiceTo;
        [SerializeField]
        private Transform _seasoningSpot;

        /// <summary>
        /// Sway amplitude is in degrees and speed in cycles per second, scaled by the player's
        /// seasoning rate multiplier. The two smooth times are used while swaying and while
        /// returning to rest.
        /// </summary>
        [Header("Top Sway")]
        [SerializeField]
        private float _topSwayAngle = 4f;
        [SerializeField]
        private float _topSwaySpeed = 2f;
        [SerializeField, Min(0)]
        private float _topSwaySmoothTime = 0.08f;
        [SerializeField, Min(0)]
        private float _topReturnSmoothTime = 0.16f;

        /// <summary>
        /// Seasoning times at or below the smaller bound get _maxParticleSimulationSpeed, times at
        /// or above the larger bound get each system's base speed, and times in between are blended
        /// linearly.
        /// </summary>
        [Header("Seasoning Particles Speed")]
        [SerializeField, Min(0)]
        private float _minParticleSpeedSeasoningTime = 0.5f;
        [SerializeField, Min(0)]
        private float _maxParticleSpeedSeasoningTime = 3f;
        [SerializeField, Min(0)]
        private float _maxParticleSimulationSpeed = 5f;

        /// <summary>
        /// Grace delays before emission stops, and then before the base simulation speeds are
        /// restored, so the last particles finish at the faster speed.
        /// </summary>
        [Header("Seasoning Particles Stop")]
        [SerializeField, Min(0)]
        private float _particleStopGraceDuration = 0.15f;
        [SerializeField, Min(0)]
        private float _particleSimulationSpeedRestoreDelay = 0.35f;

        /// <summary>
        /// After finishing, the handle keeps spinning for the grace time and then eases onto a
        /// half-turn over the smooth duration. The minimum spin rate is a floor for both phases.
        /// </summary>
        [Header("Handle Stop")]
        [SerializeField, Min(0)]
        private float _handleStopGraceDuration = 0.15f;
        [SerializeField, Min(0)]
        private float _handleStopSmoothDuration = 0.2f;
        [SerializeField, Min(0)]
        private float _handleMinimumSpinRate = 0.5f;

        [SerializeField]
        private Transform _handle;
        [SerializeField]
        private Transform _top;

        [SerializeField]
        private ItemFlyingAnimation _spiceFlyingAnimation;
        [SerializeField]
        private ItemFlyingAnimation _dishFlyingAnimation;

        /// <summary>
        /// The visual on the seasoning spot or already flying to it. Non-null means the spot is
        /// taken, so new dishes go to the input stack.
        /// </summary>
        private Item _dishBeingSeasoned;
        /// <summary>
        /// Measured in turns, not degrees. Update multiplies by 360, so 1.25 becomes 450 degrees,
        /// which shows as 90.
        /// </summary>
        private float _currentRotation;
        private float _topRotation;
        private float _topRotationVelocity;
        private float _topSwayTime;
        private float _seasoningStartRotation;
        private float _activeSeasoningDuration;
        private float _seasoningElapsedTime;
        private float _handleSpinRate;
        private float _handleStopGraceRemaining;
        private float _handleStopElapsedTime;
        private float _handleStopStartRotation;
        private float _handleStopTargetRotation;
        /// <summary>
        /// The two arrays are filled together and indexed in parallel: the base speed at i belongs
        /// to the particle system at i.
        /// </summary>
        private ParticleSystem[] _cachedSeasoningParticleSystems;
        private float[] _baseSeasoningParticleSimulationSpeeds;
        /// <summary>
        /// Held so a newer seasoning, disable or destroy can cancel a pending delayed particle
        /// stop.
        /// </summary>
        private CancellationTokenSource _particleStopCts;
        /// <summary>
        /// Held so ReleaseCurrentDish can cancel a dish still travelling from the input stack to
        /// the spot.
        /// </summary>
        private CancellationTokenSource _moveToSpotCts;
        private bool _isSeasoningActive;
        private bool _isHandleStopping;

        /// <summary>
        /// Caching here records each system's authored simulation speed before any seasoning speed
        /// is applied to it.
        /// </summary>
        private void Awake()
        {
            CacheSeasoningParticleSystems();
        }

        /// <summary>
        /// Rebuilds both stacks from the seasoner's inventories, then resumes seasoning the first
        /// input dish if no visual holds the spot.
        /// </summary>
        private void OnEnable()
        {
            RefreshTowers();
            AddCurrentDish();
        }

        /// <summary>
        /// Drops the spot visual and stops particles with clearing, so a later enable starts again
        /// from the inventory state alone.
        /// </summary>
        private void OnDisable()
        {
            ReleaseCurrentDish();
            CancelScheduledParticleStop();
            StopSeasoningParticles();
        }

        private void OnDestroy()
        {
            CancelScheduledParticleStop();
        }

        /// <summary>
        /// While seasoning, rotation is recomputed from the start angle plus elapsed time times
        /// rate, not added up frame by frame. The stop path runs only when seasoning is not active.
        /// </summary>
        private void Update()
        {
            if (_isSeasoningActive)
            {
                _seasoningElapsedTime += Time.deltaTime;
                _currentRotation = _seasoningStartRotation + _seasoningElapsedTime * _handleSpinRate;
            }
            else if (_isHandleStopping)
            {
                UpdateHandleStop();
            }

            // The handle's z angle is written every frame from _currentRotation in every state, so
            // a stopped handle keeps its last angle.
            if (_handle)
            {
                Vector3 eulers = _handle.localEulerAngles;
                eulers.z = _currentRotation * 360f;
                _handle.localEulerAngles = eulers;
            }

            // The sway speed follows the player's seasoning rate multiplier, read again on every
            // frame.
            UpdateTopSway(PlayerStatsManager.Instance.Stats.cooking.seasoningRateMultiplier);
        }

        /// <summary>
        /// The result and the out visual come straight from the output tower's Remove.
        /// </summary>
        public bool TryTakeOutputVisual(out Item visuals) => _outputTower.Remove(out visuals);

        /// <summary>
        /// Starts the dish flight and, when the seasoner asks for it, a separate spice flight from
        /// the same start position. Both run unawaited and are tied to this component's destroy
        /// token.
        /// </summary>
        public void AddDish(Dish dish, Vector2 startPosition, Item visuals, Action onArrived, Action onCanceled)
        {
            AddDishAnimated(visuals, dish.recipe.GetEffectiveSeasoningTime(), startPosition, onArrived, onCanceled, destroyCancellationToken).Forget();

            if (_seasoner && _seasoner.ShouldAnimateSpiceDeposit)
            {
                AddSpiceAnimated(dish.recipe.Spice, startPosition, _spiceFlyingAnimation.Animation, destroyCancellationToken).Forget();
            }
        }

        /// <summary>
        /// Handles three cases. If a visual already holds the spot because it flew there directly,
        /// particles and handle start at once. Otherwise the first stacked dish is moved to the
        /// spot, and the notify comes after it arrives. If the stack is empty, the seasoner is
        /// notified immediately without a visual.
        /// </summary>
        public void StartSeasoning(Dish dish)
        {
            if (_dishBeingSeasoned)
            {
                float totalSeasoningTime = dish.recipe.GetEffectiveSeasoningTime();
                PlaySeasoningParticles(totalSeasoningTime);
                BeginHandleRotation(totalSeasoningTime);
                _seasoner.NotifySeasoningSpotReached();
                return;
            }

            if (_inputTower.Remove(0, out Item dishToSeason))
            {
                // The move's token source is kept in _moveToSpotCts, so ReleaseCurrentDish can
                // cancel this move.
                MoveDishToSeasoningSpot(dishToSeason, dish.recipe.GetEffectiveSeasoningTime(), this.GetCancellationTokenSource(ref _moveToSpotCts)).Forget();
            }
            else
                _seasoner.NotifySeasoningSpotReached();
        }

        /// <summary>
        /// With no visual on the spot, the output callback runs at once. Otherwise the visual takes
        /// the dish's tier, flashes, and starts the eased handle stop and the delayed particle stop
        /// before travelling to the output stack.
        /// </summary>
        public void FinishSeasoning(Dish dish, Action onOutputArrived, Action onCanceled)
        {
            if (!_dishBeingSeasoned)
            {
                onOutputArrived?.Invoke();
                return;
            }

            _dishBeingSeasoned.Tier = dish.tier;
            _dishBeingSeasoned.PlaySeasoningCompleteFlash();
            // A local copy is needed because the field is cleared below while the move to output
            // still needs this visual.
            Item dishBeingSeasoned = _dishBeingSeasoned;
            ScheduleHandleStop();
            // Clearing the field here frees the spot right away. A following AddDish or
            // StartSeasoning treats it as empty, and the top starts returning to rest, even while
            // this visual still waits and travels.
            _dishBeingSeasoned = null;
            ScheduleSeasoningParticlesStop();
            MMSingleton<RisingInteractionSoundManager>.Instance.PlaySound(RisingInteractionSoundManager.SoundType.CookFinished);
            TriggerFeedbacks();

            MoveDishToOutput(dishBeingSeasoned, dish.recipe.GetEffectiveSeasoningTime(), onOutputArrived, onCanceled, destroyCancellationToken).Forget();
        }

        /// <summary>
        /// A pooled visual shows the spice icon and is placed at _launchSpiceTo before its
        /// animation plays. The finally block releases it both after it arrives and after it is
        /// cancelled.
        /// </summary>
        private async UniTaskVoid AddSpiceAnimated(ItemUnion item, Vector2 startPosition, ItemFlyingAnimation.AnimationParameters animation, CancellationToken cancellationToken)
        {
            Item visuals = ItemsVisualsPool.Instance.Get();
            visuals.Renderer.sprite = item.Icon;
            Transform view = visuals.transform;
            view.position = _launchSpiceTo.position;
            // The start position comes in world space; it is converted into the parent's local
            // space with z set to 0.
            startPosition = view.parent.InverseTransformPoint((Vector3)startPosition);

            try
            {
                await animation.Animate(visuals, startPosition).ToUniTask(cancellationToken);
            }
            finally
            {
                visuals.Release();
            }
        }

        /// <summary>
        /// A missing visual counts as arrived at once. On cancellation, the caller is told, the
        /// spot is freed only if this visual still holds it, and the visual is released.
        /// </summary>
        private async UniTaskVoid AddDishAnimated(Item visuals, float totalSeasoningTime, Vector2 startPosition, Action onArrived, Action onCanceled, CancellationToken cancellationToken)
        {
            if (!visuals)
            {
                onArrived?.Invoke();
                return;
            }

            try
            {
                // A dish goes straight to the spot only when the spot is free and no dish is
                // stacked, so stacked dishes are taken first.
                if (!_dishBeingSeasoned && _inputTower.Count == 0)
                {
                    // The spot is claimed before awaiting, so a second AddDish during this flight
                    // sees it taken and stacks its dish instead.
                    _dishBeingSeasoned = visuals;
                    await FlyDishToTarget(visuals, _seasoningSpot, cancellationToken);
                }
                else
                {
                    await ItemTowerAddAnimation.AddAnimatedUntilArrival(_inputTower, visuals, _dishFlyingAnimation.Animation, cancellationToken);
                }

                onArrived?.Invoke();
            }
            catch (OperationCanceledException)
            {
                onCanceled?.Invoke();

                if (_dishBeingSeasoned == visuals)
                {
                    _dishBeingSeasoned = null;
                }

                if (visuals)
                {
                    visuals.Release();
                }
            }
        }

        /// <summary>
        /// Reparents the visual to the target with a zero local pose. Its previous world position,
        /// read before reparenting and converted into the target's local space, becomes the
        /// animation's start.
        /// </summary>
        private async UniTask FlyDishToTarget(Item visuals, Transform target, CancellationToken cancellationToken)
        {
            Vector2 startPosition = visuals.transform.position;
            visuals.transform.SetParent(target);
            visuals.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            startPosition = target.InverseTransformPoint(startPosition);

            await _dishFlyingAnimation.Animation.Animate(visuals, startPosition).ToUniTask(cancellationToken);
        }

        /// <summary>
        /// The move lasts totalSeasoningTime times _relativeTimeSpentMoving, and arrival starts
        /// particles, handle and notify as in StartSeasoning. If cancelled, the handle stops, the
        /// spot is freed if still held, and the visual is released. The seasoner is still notified.
        /// </summary>
        private async UniTaskVoid MoveDishToSeasoningSpot(Item dish, float totalSeasoningTime, CancellationToken cancellationToken)
        {
            try
            {
                _dishBeingSeasoned = dish;
                await MoveDish(dish.transform, dish.transform.position, _seasoningSpot.position, totalSeasoningTime * _relativeTimeSpentMoving, cancellationToken);
                PlaySeasoningParticles(totalSeasoningTime);
                BeginHandleRotation(totalSeasoningTime);
                _seasoner.NotifySeasoningSpotReached();
            }
            catch (OperationCanceledException)
            {
                StopHandleRotation();

                if (_dishBeingSeasoned == dish)
                {
                    _dishBeingSeasoned = null;
                }

                if (dish)
                {
                    dish.Release();
                }

                // Put away on the way: the seasoning goes on without its visual, as for a dish already on the spot.
                _seasoner.NotifySeasoningSpotReached();
            }
        }

        /// <summary>
        /// Example: a 5 s dish with 0.1 stay and 0.1 move waits 0.5 s, moves for 0.5 s to the
        /// output tower's parent, and is then added to that tower. A zero stay fraction skips the
        /// wait.
        /// </summary>
        private async UniTaskVoid MoveDishToOutput(Item dish, float totalSeasoningTime, Action onOutputArrived, Action onCanceled, CancellationToken cancellationToken)
        {
            try
            {
                if (_relativeStayDelay > 0)
                {
                    await UniTask.WaitForSeconds(totalSeasoningTime * _relativeStayDelay, cancellationToken: cancellationToken);
                }
                await MoveDish(dish.transform, dish.transform.position, _outputTower.Parent.position, totalSeasoningTime * _relativeTimeSpentMoving, cancellationToken);
                _outputTower.Add(dish);
                onOutputArrived?.Invoke();
            }
            catch (OperationCanceledException)
            {
                onCanceled?.Invoke();

                if (dish)
                {
                    dish.Release();
                }
            }
        }

        /// <summary>
        /// LitMotion tweens only x and y of the world position with _movementEase; z keeps its
        /// value.
        /// </summary>
        private async UniTask MoveDish(Transform dish, Vector2 startPosition, Vector2 endPosition, float duration, CancellationToken cancellationToken)
        {
            await LMotion.Create(startPosition, endPosition, duration)
                .WithEase(_movementEase)
                .BindToPositionXY(dish)
                .ToUniTask(cancellationToken);
        }

        /// <summary>
        /// Each inventory is copied into an ItemUnion list, sized to its count, and handed to the
        /// matching tower's MatchInventory.
        /// </summary>
        private void RefreshTowers()
        {
            List<ItemUnion> input = new List<ItemUnion>(_seasoner.Input.Count);
            foreach (Dish dish in _seasoner.Input)
            {
                input.Add(dish);
            }
            _inputTower.MatchInventory(input);

            List<ItemUnion> output = new List<ItemUnion>(_seasoner.Output.Count);
            foreach (Dish dish in _seasoner.Output)
            {
                output.Add(dish);
            }
            _outputTower.MatchInventory(output);
        }

        /// <summary>
        /// Peeks at the first input dish without removing it; the seasoner keeps ownership of its
        /// inventory.
        /// </summary>
        private void AddCurrentDish()
        {
            if (_dishBeingSeasoned)
            {
                return;
            }

            if (_seasoner.Input.TryPeek(out Dish dish))
            {
                StartSeasoning(dish);
            }
        }

        /// <summary>
        /// Cancels a pending move to the spot, and stops the handle at once at its current angle
        /// without the eased stop. Then the spot visual is released.
        /// </summary>
        private void ReleaseCurrentDish()
        {
            _moveToSpotCts?.Cancel();
            StopHandleRotation();

            if (_dishBeingSeasoned)
            {
                _dishBeingSeasoned.Release();
            }

            _dishBeingSeasoned = null;
        }

        /// <summary>
        /// Cancels any running stop, so the next dish continues from the current angle. The
        /// duration floor of Epsilon prevents division by zero. Example: 3 turns over 10 s gives
        /// 0.3, raised to a minimum of 0.5.
        /// </summary>
        private void BeginHandleRotation(float seasoningDuration)
        {
            CancelHandleStop();
            _isSeasoningActive = true;
            _activeSeasoningDuration = Mathf.Max(seasoningDuration, Mathf.Epsilon);
            _seasoningElapsedTime = 0f;
            _seasoningStartRotation = _currentRotation;
            _handleSpinRate = Mathf.Max(_handleRotationsPerDish / _activeSeasoningDuration, _handleMinimumSpinRate);
        }

        /// <summary>
        /// Hands Update over to the stop path. The grace phase keeps the current rate, and the
        /// target is only a placeholder until BeginHandleSmoothStop sets it.
        /// </summary>
        private void ScheduleHandleStop()
        {
            _isSeasoningActive = false;
            _activeSeasoningDuration = 0f;
            _seasoningElapsedTime = 0f;
            _isHandleStopping = true;
            _handleStopGraceRemaining = _handleStopGraceDuration;
            _handleStopElapsedTime = 0f;
            // The grace spin uses at least the minimum rate, even if the rate had been reset to
            // zero.
            _handleSpinRate = Mathf.Max(_handleSpinRate, _handleMinimumSpinRate);

            _handleStopStartRotation = _currentRotation;
            _handleStopTargetRotation = _currentRotation;
        }

        /// <summary>
        /// Clears both modes and the rate but leaves _currentRotation, so the handle freezes where
        /// it is.
        /// </summary>
        private void StopHandleRotation()
        {
            _isSeasoningActive = false;
            _isHandleStopping = false;
            _activeSeasoningDuration = 0f;
            _seasoningElapsedTime = 0f;
            _handleSpinRate = 0f;
            _handleStopGraceRemaining = 0f;
            _handleStopElapsedTime = 0f;
        }

        private void CancelHandleStop()
        {
            _isHandleStopping = false;
            _handleStopGraceRemaining = 0f;
            _handleStopElapsedTime = 0f;
        }

        /// <summary>
        /// First phase: spin on at the kept rate until the grace time runs out, then pick the eased
        /// target. Second phase: ease from the start angle to the target. A smooth duration near
        /// zero snaps to the target.
        /// </summary>
        private void UpdateHandleStop()
        {
            float deltaTime = Time.deltaTime;

            if (_handleStopGraceRemaining > 0f)
            {
                _handleStopGraceRemaining = Mathf.Max(0f, _handleStopGraceRemaining - deltaTime);
                _currentRotation += _handleSpinRate * deltaTime;

                if (_handleStopGraceRemaining <= 0f)
                {
                    BeginHandleSmoothStop();
                }

                return;
            }

            if (_handleStopSmoothDuration <= Mathf.Epsilon)
            {
                _currentRotation = _handleStopTargetRotation;
                StopHandleRotation();
                return;
            }

            // Elapsed time is clamped, so progress reaches exactly 1 on the last frame and the
            // stop completes.
            _handleStopElapsedTime = Mathf.Min(_handleStopElapsedTime + deltaTime, _handleStopSmoothDuration);
            float progress = _handleStopElapsedTime / _handleStopSmoothDuration;
            _currentRotation = Mathf.Lerp(_handleStopStartRotation, _handleStopTargetRotation, EaseOutCubic(progress));

            if (progress >= 1f)
            {
                StopHandleRotation();
            }
        }

        /// <summary>
        /// The ease-out cubic starts at three times its average slope. Easing over rate × duration
        /// / 3 turns therefore starts at the current spin speed, and the result is rounded to the
        /// nearest half-turn. Example: 2.3 turns, rate 0.5, duration 0.2 gives 2.333, then 4.667
        /// rounds to 5, so the target is 2.5.
        /// </summary>
        private void BeginHandleSmoothStop()
        {
            _handleStopStartRotation = _currentRotation;
            _handleStopElapsedTime = 0f;

            float naturalCelebrationRotation = _currentRotation + _handleSpinRate * _handleStopSmoothDuration / 3f;
            _handleStopTargetRotation = Mathf.Round(naturalCelebrationRotation * 2f) * 0.5f;

            // If rounding lands at or behind the current angle, half a turn is added so the handle
            // only moves forward. Example: 2.0 gives 2.033, which rounds to 2.0, so the target
            // becomes 2.5.
            if (_handleStopTargetRotation <= _currentRotation + 0.01f)
            {
                _handleStopTargetRotation += 0.5f;
            }
        }

        /// <summary>
        /// Computes 1 − (1 − p)³ with p clamped to 0..1; p = 0.5 gives 0.875.
        /// </summary>
        private static float EaseOutCubic(float progress)
        {
            progress = Mathf.Clamp01(progress);
            float inverse = 1f - progress;
            return 1f - inverse * inverse * inverse;
        }

        /// <summary>
        /// Cancels any pending delayed stop first, so it cannot stop the new emission. Systems
        /// already emitting are not restarted.
        /// </summary>
        private void PlaySeasoningParticles(float seasoningDuration)
        {
            CancelScheduledParticleStop();
            ApplySeasoningParticleSimulationSpeed(seasoningDuration);

            foreach (ParticleSystem particle in GetSeasoningParticleSystems())
            {
                if (particle && !particle.isEmitting)
                {
                    particle.Play(false);
                }
            }
        }

        /// <summary>
        /// The source is linked to the destroy token, so destroying the component also cancels the
        /// waits.
        /// </summary>
        private void ScheduleSeasoningParticlesStop()
        {
            CancelScheduledParticleStop();
            _particleStopCts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            StopSeasoningParticlesSmoothly(_particleStopCts).Forget();
        }

        /// <summary>
        /// Stops emission after the grace delay, leaving live particles to fade, then restores base
        /// speeds after a second delay. The finally block clears the field only if it still holds
        /// this source, because a newer schedule may have replaced it, and always disposes this
        /// source.
        /// </summary>
        private async UniTaskVoid StopSeasoningParticlesSmoothly(CancellationTokenSource particleStopCts)
        {
            try
            {
                if (_particleStopGraceDuration > 0f)
                {
                    await UniTask.WaitForSeconds(_particleStopGraceDuration, cancellationToken: particleStopCts.Token);
                }

                foreach (ParticleSystem particle in GetSeasoningParticleSystems())
                {
                    if (particle)
                    {
                        particle.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                    }
                }

                if (_particleSimulationSpeedRestoreDelay > 0f)
                {
                    await UniTask.WaitForSeconds(_particleSimulationSpeedRestoreDelay, cancellationToken: particleStopCts.Token);
                }

                RestoreSeasoningParticleSimulationSpeeds();
            }
            catch (OperationCanceledException)
            {
                // A newer seasoning request or object lifecycle event cancelled this stop.
            }
            finally
            {
                if (_particleStopCts == particleStopCts)
                {
                    _particleStopCts = null;
                }

                particleStopCts.Dispose();
            }
        }

        private void StopSeasoningParticles()
        {
            foreach (ParticleSystem particle in GetSeasoningParticleSystems())
            {
                if (particle)
                {
                    particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }

            RestoreSeasoningParticleSimulationSpeeds();
        }

        /// <summary>
        /// The field is cleared before Cancel, so the cancelled task's finally block finds a
        /// different value, leaves the field alone, and disposes its own source.
        /// </summary>
        private void CancelScheduledParticleStop()
        {
            if (_particleStopCts == null)
            {
                return;
            }

            CancellationTokenSource particleStopCts = _particleStopCts;
            _particleStopCts = null;
            particleStopCts.Cancel();
        }

        /// <summary>
        /// Example: bounds 0.5 and 3, duration 1.75 gives t = 0.5. With max 5 and base 1 the speed
        /// is 3. Durations of 0.5 or less give 5, and durations of 3 or more give the base speed.
        /// </summary>
        private void ApplySeasoningParticleSimulationSpeed(float seasoningDuration)
        {
            ParticleSystem[] particles = GetSeasoningParticleSystems();
            for (int i = 0; i < particles.Length; i++)
            {
                float baseSimulationSpeed = _baseSeasoningParticleSimulationSpeeds[i];
                ParticleSystem.MainModule main = particles[i].main;
                main.simulationSpeed = Mathf.Lerp(
                    _maxParticleSimulationSpeed,
                    baseSimulationSpeed,
                    GetParticleSpeedT(seasoningDuration));
            }
        }

        /// <summary>
        /// The bounds are ordered even if configured the other way round. InverseLerp clamps the
        /// result to 0..1.
        /// </summary>
        private float GetParticleSpeedT(float seasoningDuration)
        {
            float lowerBound = Mathf.Min(_minParticleSpeedSeasoningTime, _maxParticleSpeedSeasoningTime);
            float upperBound = Mathf.Max(_minParticleSpeedSeasoningTime, _maxParticleSpeedSeasoningTime);
            return Mathf.InverseLerp(lowerBound, upperBound, seasoningDuration);
        }

        private void RestoreSeasoningParticleSimulationSpeeds()
        {
            ParticleSystem[] particles = GetSeasoningParticleSystems();
            for (int i = 0; i < particles.Length; i++)
            {
                ParticleSystem.MainModule main = particles[i].main;
                main.simulationSpeed = _baseSeasoningParticleSimulationSpeeds[i];
            }
        }

        /// <summary>
        /// Fills the cache on first use if Awake has not run yet.
        /// </summary>
        private ParticleSystem[] GetSeasoningParticleSystems()
        {
            if (_cachedSeasoningParticleSystems == null)
            {
                CacheSeasoningParticleSystems();
            }

            return _cachedSeasoningParticleSystems;
        }

        /// <summary>
        /// Collects the explicitly listed systems first, then _seasoningParticles and all its
        /// children, including inactive ones. Null and duplicate entries are skipped, and each base
        /// speed is stored in the same order.
        /// </summary>
        private void CacheSeasoningParticleSystems()
        {
            List<ParticleSystem> particleSystems = new List<ParticleSystem>();
            void AddUniqueParticleSystems(IEnumerable<ParticleSystem> systems)
            {
                if (systems == null)
                {
                    return;
                }

                foreach (ParticleSystem system in systems)
                {
                    if (system && !particleSystems.Contains(system))
                    {
                        particleSystems.Add(system);
                    }
                }
            }

            AddUniqueParticleSystems(_seasoningParticleSystems);

            if (_seasoningParticles)
            {
                AddUniqueParticleSystems(_seasoningParticles.GetComponentsInChildren<ParticleSystem>(true));
            }

            _cachedSeasoningParticleSystems = particleSystems.ToArray();
            _baseSeasoningParticleSimulationSpeeds = new float[_cachedSeasoningParticleSystems.Length];

            for (int i = 0; i < _cachedSeasoningParticleSystems.Length; i++)
            {
                _baseSeasoningParticleSimulationSpeeds[i] = _cachedSeasoningParticleSystems[i].main.simulationSpeed;
            }
        }

        /// <summary>
        /// A playing feedback is stopped and restored to its initial values first, so a quick
        /// second finish replays it from the start.
        /// </summary>
        private void TriggerFeedbacks()
        {
            if (!_onCookFeedback)
            {
                return;
            }

            if (_onCookFeedback.IsPlaying)
            {
                _onCookFeedback.StopFeedbacks();
                _onCookFeedback.RestoreInitialValues();
            }

            _onCookFeedback.PlayFeedbacks();
        }

        /// <summary>
        /// While a visual holds the spot, the phase advances and the target follows a sine of
        /// ±_topSwayAngle; speed 2 with multiplier 1 gives 2 cycles per second. The 0.01 floor
        /// keeps the phase moving forward. With the spot empty, the phase resets and the top damps
        /// back to 0 using the return smooth time.
        /// </summary>
        private void UpdateTopSway(float rateMultiplier)
        {
            if (_top)
            {
                Item seasonedDish = _dishBeingSeasoned;
                float swayRate = math.max(rateMultiplier, 0.01f);

                float targetTopRotation = 0f;
                if (seasonedDish)
                {
                    _topSwayTime += Time.deltaTime * _topSwaySpeed * swayRate;
                    targetTopRotation = math.sin(_topSwayTime * Mathf.PI * 2f) * _topSwayAngle;
                }
                else
                {
                    _topSwayTime = 0f;
                }

                float topSmoothTime = seasonedDish ? _topSwaySmoothTime : _topReturnSmoothTime;
                _topRotation = Mathf.SmoothDampAngle(
                    _topRotation,
                    targetTopRotation,
                    ref _topRotationVelocity,
                    topSmoothTime);

                // Snaps to exactly 0 once angle and velocity are both tiny, so the resting top
                // ends level.
                if (!seasonedDish && Mathf.Abs(_topRotation) < 0.01f && Mathf.Abs(_topRotationVelocity) < 0.01f)
                {
                    _topRotation = 0f;
                }

                Vector3 eulers = _top.localEulerAngles;
                eulers.z = _topRotation;
                _top.localEulerAngles = eulers;
            }
        }
    }
}
