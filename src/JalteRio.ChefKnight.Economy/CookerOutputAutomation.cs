/*
 * Moves dishes out of either the cooker's output queue (pot assistant) or the seasoner's output
 * queue at a fire rate read from the player's cooking stats, and keeps the assistant's throw
 * animation in step with each move. Update stops everything while automation is locked, the rate
 * is zero or below, or the queue is empty. Otherwise it starts a run and takes one of three paths:
 * the first throw of the run, a continuous loop when the rate reaches the animation's natural
 * rate, or discrete throws with pauses between them. All three paths share a normalized phase in
 * [0,1) that holds _throwsPerAnimationLoop swing ends, and a dish is moved each time the phase
 * reaches one of them. Cooker dishes go into the seasoner's pot, or to the shop if that fails,
 * while seasoner dishes go straight to the shop.
 */
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight.Economy
{
    public class CookerOutputAutomation : MonoBehaviour
    {
        [SerializeField] private bool _isPotAssistant = true;
        [SerializeField] private Cooker _cooker;
        [SerializeField] private Seasoner _seasoner;
        [SerializeField] private DishSeller _shop;
        [SerializeField] private float _foodParentNewXPosition = .88f;
        [SerializeField] private Animator _assistantAnimator;
        [SerializeField] private GoblinAssistantReactiveAudio _assistantReactiveAudio;
        [SerializeField] private Transform _foodParentTransform;
        [SerializeField, Min(0)] private int _throwAnimationLayer;

        [Header("Animation Sync")]
        [SerializeField, Min(1)] private int _throwsPerAnimationLoop = 2;
        [SerializeField, Min(0.01f)] private float _animationLoopDurationAtSpeedOne = 1;
        [SerializeField] private bool _freezeAnimatorBetweenLowRateThrows = true;
        [SerializeField] private bool _snapAnimatorToFreezePose = true;
        [SerializeField] private string _throwAnimationStateName = "throw";
        [SerializeField, Min(0)] private float _idleExitAnimationSpeed = 1;
        [SerializeField, Min(0), Tooltip("When zero, the continuous-loop threshold is derived from " +
                                         "Throws Per Animation Loop / Animation Loop Duration At Speed One.")]
        private float _minimumThrowRateForContinuousLoop;
        [SerializeField] private float _minPitch = 1;
        [SerializeField] private float _maxPitch = 1;

        [Header("Throw Sound")]
        [SerializeField] private bool _playSoundOnThrow;
        [SerializeField] private float _throwSoundCooldown = .1f;
        [SerializeField] private AudioClip _audioClip;
        [SerializeField] private UnityEngine.Audio.AudioMixerGroup _audioGroup;

        /// <summary>
        /// The queue that keeps automation running while it is non-empty. Only its state is checked
        /// here; MoveInstant dequeues through the cooker or seasoner itself.
        /// </summary>
        private Queue<Dish> Input =>
            _isPotAssistant
                ? _cooker.Output
                : _seasoner.Output;

        private float _lastThrowTime;
        private float _animationPhase;
        private float _timeUntilNextThrow;
        /// <summary>
        /// Throws per second the animation gives at speed 1, unless an override is set. For
        /// example, 2 throws per loop and a 1 second loop give 2 per second, so rates of 2 or more
        /// use the continuous loop.
        /// </summary>
        private float NaturalContinuousThrowRate =>
            _minimumThrowRateForContinuousLoop > 0
                ? _minimumThrowRateForContinuousLoop
                : _throwsPerAnimationLoop / _animationLoopDurationAtSpeedOne;
        /// <summary>
        /// Phase gap between swing ends. With 2 throws per loop, swing ends fall at phase 0.5 and
        /// 1.0, which wraps to 0.
        /// </summary>
        private float ThrowPhaseSpacing => 1f / _throwsPerAnimationLoop;

        private bool _automationActive;
        private bool _usingContinuousLoop;
        private bool _hasThrownSinceAutomationStarted;
        private bool _lastAnimatorThrowing;
        /// <summary>
        /// Starts at float.MinValue so that the first SetAnimatorThrowing call always writes the
        /// speed.
        /// </summary>
        private float _lastAnimatorSpeed = float.MinValue;

        private int _throwAnimationStateHash;

        private static readonly int IsThrowing = Animator.StringToHash("isThrowing");
        private static readonly int ThrowingSpeed = Animator.StringToHash("throwingSpeed");
        /// <summary>
        /// Tolerance for float drift when comparing phases, so a phase that sits on a swing end
        /// does not count as just short of it.
        /// </summary>
        private const float PhaseEpsilon = 0.0001f;

        private void Awake()
        {
            _throwAnimationStateHash = Animator.StringToHash(_throwAnimationStateName);

            // Falls back to a GoblinAssistantReactiveAudio found above the animator when none is
            // assigned.
            if (!_assistantReactiveAudio && _assistantAnimator)
                _assistantReactiveAudio = _assistantAnimator.GetComponentInParent<GoblinAssistantReactiveAudio>();
        }

        private void Start()
        {
            SetAnimatorThrowing(false, _idleExitAnimationSpeed);
        }

        private void OnEnable()
        {
            _foodParentTransform.localPosition = new Vector3(_foodParentNewXPosition,
                _foodParentTransform.localPosition.y, _foodParentTransform.localPosition.z);
        }

        private void Update()
        {
            var cooking = PlayerStatsManager.Instance.Stats.cooking;
            var unlocked = _isPotAssistant ? cooking.IsPotAutomationUnlocked : cooking.IsSeasonerAutomationUnlocked;
            var throwRate = _isPotAssistant ? cooking.potOutputAutomationFireRate : cooking.seasonerOutputAutomationFireRate;

            // TryPeek is used only to test that the queue is non-empty; the dish is discarded.
            if (!unlocked || throwRate <= 0 || !Input.TryPeek(out _))
            {
                StopAutomation();
                return;
            }

            // The mode is re-chosen every frame, so a rate change in the stats can switch modes
            // mid-run.
            var continuousLoop = throwRate >= NaturalContinuousThrowRate;
            BeginAutomationIfNeeded(throwRate, continuousLoop);

            if (!_hasThrownSinceAutomationStarted)
                UpdateFirstScheduledThrow(throwRate, continuousLoop);
            else if (continuousLoop)
                UpdateContinuousLoop(throwRate);
            else
                UpdateDiscreteThrows(throwRate);
        }

        /// <summary>
        /// On the first call of a run, resets the phase, schedules the first throw one interval
        /// away and leaves the animator idle. Later calls only react when the mode flips.
        /// </summary>
        private void BeginAutomationIfNeeded(float throwRate, bool continuousLoop)
        {
            if (!_automationActive)
            {
                _automationActive = true;
                _animationPhase = 0;
                _timeUntilNextThrow = 1f / throwRate;
                _usingContinuousLoop = continuousLoop;
                _hasThrownSinceAutomationStarted = false;
                SetAnimatorThrowing(false, _idleExitAnimationSpeed);
                return;
            }

            if (_usingContinuousLoop == continuousLoop)
                return;

            _usingContinuousLoop = continuousLoop;

            // The loop state is already represented by the animator phase. When we cross the threshold during
            // an empty discrete pause, keep that restored phase intact instead of waiting another idle interval.
            if (!continuousLoop || !_hasThrownSinceAutomationStarted)
                _timeUntilNextThrow = 1f / throwRate;
        }

        /// <summary>
        /// In discrete mode the animator stays idle until the remaining wait is no longer than the
        /// animation time left to the next swing end, so the swing lands as the throw comes due.
        /// Example: phase 0, 2 throws per loop, 1 s loop, rate 1/s: the swing end is 0.5 phase, or
        /// 0.5 s, away and the timer starts at 1 s, so the animator idles for 0.5 s and then
        /// swings. In continuous mode it swings at once.
        /// </summary>
        private void UpdateFirstScheduledThrow(float throwRate, bool continuousLoop)
        {
            _timeUntilNextThrow -= Time.deltaTime;

            var animatorSpeed = continuousLoop ? GetContinuousAnimatorSpeed(throwRate) : 1f;
            var phaseDistance = GetPhaseDistanceToNextSwingEnd() * _animationLoopDurationAtSpeedOne / animatorSpeed;
            if (!continuousLoop && _timeUntilNextThrow > phaseDistance)
            {
                SetAnimatorThrowing(false, _idleExitAnimationSpeed);
                return;
            }

            SetAnimatorThrowing(true, animatorSpeed);

            // At phase zero the animator is put at the loop's start so that its pose matches the
            // tracked phase.
            if (_animationPhase <= PhaseEpsilon)
                SnapAnimatorToCurrentPhase();

            var phaseDelta = Time.deltaTime * animatorSpeed / _animationLoopDurationAtSpeedOne;
            if (!AdvancePhaseUntilNextSwingEnd(phaseDelta))
                return;

            MoveInstant();
            _hasThrownSinceAutomationStarted = true;
            // Adding the interval to the timer, instead of resetting it, carries over any
            // overshoot and keeps the average rate.
            _timeUntilNextThrow += 1f / throwRate;

            // If the queue is now empty, Update calls StopAutomation on the next frame.
            if (!Input.TryPeek(out _))
                return;

            if (continuousLoop)
            {
                SetAnimatorThrowing(true, GetContinuousAnimatorSpeed(throwRate));
                return;
            }

            // In discrete mode the pose is held at the swing end, frozen at speed 0 or left
            // running at speed 1, until UpdateDiscreteThrows takes over.
            SnapAnimatorToCurrentPhase();
            SetAnimatorThrowing(true, _freezeAnimatorBetweenLowRateThrows ? 0 : 1);
        }

        /// <summary>
        /// Runs at animator speed 1, so the phase distance converts to seconds using the loop
        /// duration alone. While frozen, the phase does not advance. It starts animating once the
        /// remaining wait fits within the swing time, and a dish moves when the swing end is
        /// reached.
        /// </summary>
        private void UpdateDiscreteThrows(float throwRate)
        {
            _timeUntilNextThrow -= Time.deltaTime;

            var phaseDistance = GetPhaseDistanceToNextSwingEnd() * _animationLoopDurationAtSpeedOne;
            var animateThisFrame = !_freezeAnimatorBetweenLowRateThrows ||
                                   _timeUntilNextThrow <= phaseDistance;
            SetAnimatorThrowing(true, animateThisFrame ? 1 : 0);
            if (!animateThisFrame)
                return;

            var phaseDelta = Time.deltaTime / _animationLoopDurationAtSpeedOne;
            if (!AdvancePhaseUntilNextSwingEnd(phaseDelta))
                return;

            MoveInstant();
            _timeUntilNextThrow += 1f / throwRate;

            // Freezes again only if another dish is waiting and the next throw is not already due.
            // Otherwise the swing continues straight into the next throw.
            if (_freezeAnimatorBetweenLowRateThrows && Input.TryPeek(out _) &&
                _timeUntilNextThrow > PhaseEpsilon)
            {
                SnapAnimatorToCurrentPhase();
                SetAnimatorThrowing(true, 0);
            }
        }

        /// <summary>
        /// The animator speed is rate over natural rate, and one frame's phase advance may cross
        /// several swing ends, each of which moves a dish. The loop cap is the number of swing ends
        /// the advance could reach, plus one, limited by the queue size. Example: rate 8, natural
        /// 2, so speed 4; dt 0.1 s and a 1 s loop give a phaseDelta of 0.4; with 2 throws per loop
        /// the cap is ceil(0.8)+1 = 2. The throw timer is not used on this path.
        /// </summary>
        private void UpdateContinuousLoop(float throwRate)
        {
            var animatorSpeed = GetContinuousAnimatorSpeed(throwRate);
            SetAnimatorThrowing(true, animatorSpeed);

            var phaseDelta = Time.deltaTime * animatorSpeed / _animationLoopDurationAtSpeedOne;
            var maxThrowsThisFrame = Mathf.Min(Input.Count,
                Mathf.CeilToInt(phaseDelta * _throwsPerAnimationLoop) + 1);

            for (var i = 0; i < maxThrowsThisFrame && phaseDelta > 0; i++)
            {
                var phaseDistance = GetPhaseDistanceToNextSwingEnd();
                if (phaseDelta + PhaseEpsilon < phaseDistance)
                {
                    _animationPhase = Mathf.Repeat(_animationPhase + phaseDelta, 1f);
                    return;
                }

                // Lands exactly on the swing end and keeps the surplus in phaseDelta for the next
                // pass.
                _animationPhase = Mathf.Repeat(_animationPhase + phaseDistance, 1f);
                phaseDelta -= phaseDistance;
                MoveInstant();

                if (!Input.TryPeek(out _))
                    return;
            }

            // Whatever phase is left after the cap or the loop ends is applied without another
            // throw.
            _animationPhase = Mathf.Repeat(_animationPhase + phaseDelta, 1f);
        }

        /// <summary>
        /// Returns true when this advance reaches the next swing end, placing the phase exactly on
        /// it and dropping any surplus. Otherwise it advances the phase and returns false.
        /// </summary>
        private bool AdvancePhaseUntilNextSwingEnd(float phaseDelta)
        {
            var phaseDistance = GetPhaseDistanceToNextSwingEnd();
            if (phaseDelta + PhaseEpsilon < phaseDistance)
            {
                _animationPhase = Mathf.Repeat(_animationPhase + phaseDelta, 1f);
                return false;
            }

            _animationPhase = Mathf.Repeat(_animationPhase + phaseDistance, 1f);
            return true;
        }

        private void SnapAnimatorToCurrentPhase()
        {
            if (!_snapAnimatorToFreezePose || !_assistantAnimator || string.IsNullOrEmpty(_throwAnimationStateName))
                return;

            // Playing at the normalized phase and then calling Update(0) applies the pose in this
            // same frame.
            _assistantAnimator.Play(_throwAnimationStateHash, _throwAnimationLayer, _animationPhase);
            _assistantAnimator.Update(0f);
        }

        /// <summary>
        /// Example with spacing 0.5: phase 0.3 gives floor(0.6)=0 and a distance of 0.2, while
        /// phase 0.5 gives floor(1)=1 and 1.0-0.5=0.5. When the phase sits within the epsilon just
        /// below a swing end, a full spacing is returned instead, so a phase already on a swing end
        /// never yields a near-zero step.
        /// </summary>
        private float GetPhaseDistanceToNextSwingEnd()
        {
            var currentLoop = Mathf.Floor(_animationPhase / ThrowPhaseSpacing);
            var phaseDistance = Mathf.Repeat((currentLoop + 1) * ThrowPhaseSpacing - _animationPhase, 1f);
            return phaseDistance <= PhaseEpsilon ? ThrowPhaseSpacing : phaseDistance;
        }

        /// <summary>
        /// Equals 1 at the natural rate. For example, 4/s against a natural 2/s gives speed 2.
        /// </summary>
        private float GetContinuousAnimatorSpeed(float throwRate) => throwRate / NaturalContinuousThrowRate;

        private void StopAutomation()
        {
            // Returns early when already idle, so calling this every frame while idle does
            // nothing.
            if (!_automationActive && !_lastAnimatorThrowing)
                return;

            // Work-stopped is sent only if this run actually threw, which pairs it with the
            // work-started call in MoveInstant.
            if (_hasThrownSinceAutomationStarted)
                _assistantReactiveAudio?.NotifyWorkStopped();

            _automationActive = false;
            _usingContinuousLoop = false;
            _hasThrownSinceAutomationStarted = false;
            _animationPhase = 0f;
            _timeUntilNextThrow = 0f;
            SetAnimatorThrowing(false, _idleExitAnimationSpeed);
        }

        /// <summary>
        /// Caches the last bool and speed so that the animator is written only on change. Speeds
        /// are compared with Mathf.Approximately.
        /// </summary>
        private void SetAnimatorThrowing(bool isThrowing, float speed)
        {
            if (!_assistantAnimator)
                return;

            if (_lastAnimatorThrowing != isThrowing)
            {
                _assistantAnimator.SetBool(IsThrowing, isThrowing);
                _lastAnimatorThrowing = isThrowing;
            }

            if (Mathf.Approximately(_lastAnimatorSpeed, speed))
                return;

            _assistantAnimator.SetFloat(ThrowingSpeed, speed);
            _lastAnimatorSpeed = speed;
        }

        /// <summary>
        /// Pot assistant: dequeues from the cooker and offers the dish to the seasoner's pot from
        /// this object's position, sending it to the shop if the pot rejects it. Seasoner
        /// assistant: dequeues and deposits to the shop. Work-started fires only for the first dish
        /// moved in a run, because the first-throw path sets its flag only after this call returns.
        /// </summary>
        private void MoveInstant()
        {
            var movedItem = false;
            if (_isPotAssistant)
            {
                if (!_cooker.TryDequeue(out var item, out var visuals))
                    return;

                if (!_seasoner.TryAddDishToPot(item, transform.position, visuals))
                    _shop.DepositFood(item, visuals);

                movedItem = true;
            }
            else
            {
                if (_seasoner.TryDequeue(out var dish, out var visuals))
                {
                    _shop.DepositFood(dish, visuals);
                    movedItem = true;
                }
            }

            if (movedItem && !_hasThrownSinceAutomationStarted)
                _assistantReactiveAudio?.NotifyWorkStarted();

            // The sound cooldown uses unscaled time, so time scale does not change it.
            if (!_playSoundOnThrow || Time.unscaledTime - _lastThrowTime < _throwSoundCooldown)
                return;

            _lastThrowTime = Time.unscaledTime;
            PlaySound(_audioClip, _audioGroup, _minPitch, _maxPitch);
            if (_audioClip)
                _assistantReactiveAudio?.NotifyThrowSoundPlayed();
        }

        private void PlaySound(AudioClip clip,
            UnityEngine.Audio.AudioMixerGroup group,
            float minPitch,
            float maxPitch)
        {
            if (!clip)
                return;

            // Pitch is picked at random between the two bounds for each play, and the clip is sent
            // through MMSoundManager's Sfx track at this object's position.
            var randomPitch = Random.Range(minPitch, maxPitch);
            MMSoundManagerSoundPlayEvent.Trigger(clip,
                MMSoundManager.MMSoundManagerTracks.Sfx,
                transform.position,
                false,
                1f,
                0,
                false,
                0,
                1f,
                null,
                false,
                null,
                group,
                randomPitch);
        }
    }
}
