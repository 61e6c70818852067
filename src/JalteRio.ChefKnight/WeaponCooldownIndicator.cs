/*
 * Drives a weapon's on-screen cooldown icon: a fill image, colours, and a lock or input image, for
 * the rolling pin or the staff as chosen by _weaponType. Run start and run end events, subscribed
 * for the component's whole lifetime, bind and unbind it to the weapon singleton's percent,
 * off-cooldown and fired events. While bound, Update also polls the singleton every frame, so the
 * display corrects itself even if an event is missed. The visual state moves between Locked,
 * CoolingDown and Ready; only ApplyUnlockedPresentation leaves Locked. While in Ready, Update
 * scales and brightens the icon with a one-time burst, periodic reminder pulses and a breathing
 * wave, all relative to _baseScale.
 */
using JalteRio.ChefKnight.UI;
using LitMotion;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace JalteRio.ChefKnight
{
    public partial class WeaponCooldownIndicator : MonoBehaviour
    {
        /// <summary>
        /// Locked blocks both SetCoolingDownPresentation and EnterReadyPresentation, so a locked
        /// weapon never shows cooldown or ready visuals.
        /// </summary>
        private enum CooldownVisualState
        {
            Locked,
            CoolingDown,
            Ready
        }

        public enum WeaponType
        {
            RollingPin,
            Staff
        }

        [SerializeField] Image _fillImage;
        [SerializeField] Image _backgroundImage;
        [SerializeField] Image _borderImage;
        [SerializeField] Image _iconImage;
        [SerializeField] Image _lockImage;
        [SerializeField] Image _inputImage;
        [SerializeField] MMF_Player _cooldownOverFeedback;
        [SerializeField] MMF_Player _readyLoopFeedback;
        [SerializeField] bool _fillInReverse;
        [SerializeField] bool _displayLocked;
        [SerializeField] WeaponType _weaponType;
        [SerializeField] Color _unlockedBorderColor;
        [SerializeField] Color _lockedBorderColor;
        [SerializeField] Color _unlockedBackgroundColor;
        [SerializeField] Color _lockedBackgroundColor;
        [SerializeField] Color _readyBorderColor = new(0.95f, 0.75f, 0.32f, 1f);
        [SerializeField] Color _readyBackgroundColor = new(0.34f, 0.17f, 0.09f, 1f);
        [SerializeField] Color _readyIconColor = new(1f, 0.96f, 0.82f, 1f);
        [SerializeField] Color _readyInputColor = new(1f, 0.96f, 0.82f, 1f);
        /// <summary>
        /// Seconds between reminder pulses while the weapon stays ready; counted from entering
        /// Ready, then from each reminder.
        /// </summary>
        [SerializeField, Min(0.25f)] float _readyReminderInterval = 1.1f;
        [SerializeField, Min(0f)] float _readyBreathAmplitude = 0.04f;
        [SerializeField, Min(0f)] float _readyBreathSpeed = 5f;
        [SerializeField, Min(0f)] float _readyBurstScaleBonus = 0.14f;
        [SerializeField, Min(0.01f)] float _readyBurstDuration = 0.25f;
        [SerializeField, Min(0f)] float _readyReminderScaleBonus = 0.08f;
        [SerializeField, Min(0.01f)] float _readyReminderPulseDuration = 0.2f;

        /// <summary>
        /// True only while this component is subscribed to the weapon's events. It guards against
        /// subscribing twice and gates per-frame polling.
        /// </summary>
        private bool isBarBound = false;
        /// <summary>
        /// Every pulse multiplies this scale, and OnDisable restores it, so the pulses never
        /// accumulate.
        /// </summary>
        private Vector3 _baseScale;
        private CooldownVisualState _visualState = CooldownVisualState.Locked;
        /// <summary>
        /// PositiveInfinity means no reminder is scheduled. Time.time can never reach it, so
        /// TriggerReadyReminder stays idle outside Ready.
        /// </summary>
        private float _nextReadyReminderAt = float.PositiveInfinity;
        /// <summary>
        /// NegativeInfinity marks "no pulse"; EvaluatePulse returns 0 for it.
        /// </summary>
        private float _readyBurstStartedAt = float.NegativeInfinity;
        private float _readyReminderPulseAt = float.NegativeInfinity;
        /// <summary>
        /// Ensures the burst and _cooldownOverFeedback play at most once per cooldown cycle.
        /// SetCoolingDownPresentation and OnWeaponFired clear it.
        /// </summary>
        private bool _hasPlayedReadyBurstThisCycle;

        private void Awake()
        {
            _baseScale = transform.localScale;
            // These subscriptions are made in Awake rather than OnEnable, so they stay active
            // while the object is inactive. That lets BindBar reactivate a hidden indicator when a
            // run starts.
            RunManager.OnRunStarted += BindBar;
            RunManager.OnRunEnded += UnBindBar;
        }

        private void OnDestroy()
        {
            RunManager.OnRunStarted -= BindBar;
            RunManager.OnRunEnded -= UnBindBar;
        }

        private void OnEnable()
        {
            // Forces a fresh bind below. ApplyUnlockedPresentation may deactivate the object again
            // right here when the weapon is locked and _displayLocked is off.
            isBarBound = false;
            _baseScale = transform.localScale;

            var isUnlocked = IsWeaponUnlocked();
            ApplyUnlockedPresentation(isUnlocked);
            if (isUnlocked)
            {
                SetCoolingDownPresentation();
            }

            // Only safe to interrogate the weapon while an active run exists.
            if (MMSingleton<RunManager>.HasInstance && MMSingleton<RunManager>.Instance.RoundInProgress)
            {
                BindBar();
            }
        }

        private void OnDisable()
        {
            UnBindBar();
            // Clears the reminder schedule and stops the loop feedback so nothing keeps running
            // while hidden.
            ResetReadyPresentation();
            transform.localScale = _baseScale;
        }

        private void Update()
        {
            if (!isActiveAndEnabled)
            {
                return;
            }

            if (isBarBound)
            {
                // This poll never passes playReadyBurst true, so the burst only comes from the
                // OnWeaponCooldownOver event.
                RefreshStateFromSource(playReadyBurst: false);
            }

            // Runs after the refresh so that pulse scale and colours override the plain ready
            // colours the refresh just applied for this frame.
            UpdateReadyPresentation();
        }

        private void BindBar()
        {
            // Hidden while locked: shown again once the weapon is unlocked, and OnEnable binds it.
            if (!gameObject.activeSelf && IsWeaponUnlocked())
            {
                // Activation runs OnEnable, which may already bind. The isBarBound check below
                // then returns early.
                gameObject.SetActive(true);
            }

            if (isBarBound || !isActiveAndEnabled)
            {
                return;
            }

            switch (_weaponType)
            {
                case WeaponType.RollingPin:
                    // With no singleton yet, nothing is bound and Update will not poll. Binding is
                    // retried on the next OnRunStarted or OnEnable.
                    if (!MMSingleton<RollingPinThrower>.HasInstance)
                        return;

                    MMSingleton<RollingPinThrower>.Instance.OnCooldownPercentChanged += UpdateBar;
                    MMSingleton<RollingPinThrower>.Instance.OnRollingPinOffCooldown += OnWeaponCooldownOver;
                    MMSingleton<RollingPinThrower>.Instance.OnRollingPinFired += OnWeaponFired;
                    isBarBound = true;
                    break;

                case WeaponType.Staff:
                    if (!MMSingleton<SpinningStaffCooldownManager>.HasInstance)
                        return;

                    MMSingleton<SpinningStaffCooldownManager>.Instance.OnCooldownPercentChanged += UpdateBar;
                    MMSingleton<SpinningStaffCooldownManager>.Instance.OnStaffOffCooldown += OnWeaponCooldownOver;
                    MMSingleton<SpinningStaffCooldownManager>.Instance.OnStaffFired += OnWeaponFired;
                    isBarBound = true;
                    break;

                default:
                    // Reached only for a _weaponType value outside the two enum members.
                    throw new System.ArgumentOutOfRangeException();
            }

            // The events only report changes, so current percent and readiness are read once right
            // after subscribing.
            RefreshStateFromSource(playReadyBurst: false);
        }

        private void UnBindBar()
        {
            if (!isBarBound)
                return;

            switch (_weaponType)
            {
                case WeaponType.RollingPin:
                    // If the singleton is already gone there is nothing to unsubscribe from, but
                    // the component is still marked unbound below.
                    if (!MMSingleton<RollingPinThrower>.HasInstance)
                        break;

                    MMSingleton<RollingPinThrower>.Instance.OnCooldownPercentChanged -= UpdateBar;
                    MMSingleton<RollingPinThrower>.Instance.OnRollingPinOffCooldown -= OnWeaponCooldownOver;
                    MMSingleton<RollingPinThrower>.Instance.OnRollingPinFired -= OnWeaponFired;
                    break;

                case WeaponType.Staff:
                    if (!MMSingleton<SpinningStaffCooldownManager>.HasInstance)
                        break;

                    MMSingleton<SpinningStaffCooldownManager>.Instance.OnCooldownPercentChanged -= UpdateBar;
                    MMSingleton<SpinningStaffCooldownManager>.Instance.OnStaffOffCooldown -= OnWeaponCooldownOver;
                    MMSingleton<SpinningStaffCooldownManager>.Instance.OnStaffFired -= OnWeaponFired;
                    break;

                default:
                    throw new System.ArgumentOutOfRangeException();
            }

            isBarBound = false;
        }

        private void UpdateBar(float percent)
        {
            if (!isActiveAndEnabled || !isBarBound)
            {
                return;
            }

            UpdateFillVisual(percent);

            // At 1 the state is left alone, so Ready is entered only by OnWeaponCooldownOver or by
            // polling, which keeps the burst tied to the event. For example, 0.4 fills 0.4, or 0.6
            // when reversed.
            if (percent < 1f)
            {
                SetCoolingDownPresentation();
            }
        }

        private void OnWeaponCooldownOver()
        {
            if (!isActiveAndEnabled || !isBarBound)
            {
                return;
            }

            EnterReadyPresentation(playReadyBurst: true);
        }

        private void OnWeaponFired()
        {
            // Unlike the other handlers, this one does not require isBarBound.
            if (!isActiveAndEnabled)
            {
                return;
            }

            // Cleared here as well because SetCoolingDownPresentation returns early without
            // clearing it while Locked.
            _hasPlayedReadyBurstThisCycle = false;
            ResetReadyPresentation();
            SetCoolingDownPresentation();
            UpdateFillVisual(0f);
        }

        private void RefreshStateFromSource(bool playReadyBurst)
        {
            var isUnlocked = IsWeaponUnlocked();
            ApplyUnlockedPresentation(isUnlocked);

            if (!isUnlocked)
            {
                return;
            }

            // Without the singleton, the presentation is left as ApplyUnlockedPresentation set it.
            if (!TryGetCooldownPercent(out var cooldownPercent))
            {
                return;
            }

            UpdateFillVisual(cooldownPercent);

            // If readiness cannot be read, the indicator falls back to cooling down.
            if (TryGetIsReady(out var isReady) && isReady)
            {
                EnterReadyPresentation(playReadyBurst);
            }
            else
            {
                SetCoolingDownPresentation();
            }
        }

        private void ApplyUnlockedPresentation(bool isUnlocked)
        {
            // Deactivating here runs OnDisable, which unbinds and resets the scale.
            gameObject.SetActive(isUnlocked || _displayLocked);
            if (!gameObject.activeSelf)
            {
                return;
            }

            if (!isUnlocked)
            {
                _visualState = CooldownVisualState.Locked;
                _lockImage.gameObject.SetActive(true);
                _inputImage.gameObject.SetActive(false);
                _backgroundImage.color = _lockedBackgroundColor;
                _borderImage.color = _lockedBorderColor;
                _iconImage.color = Color.black;
                ResetReadyPresentation();
                // A locked indicator shows a full bar, or an empty one when _fillInReverse is set.
                UpdateFillVisual(1f);
                return;
            }

            _lockImage.gameObject.SetActive(false);
            _inputImage.gameObject.SetActive(true);
            _backgroundImage.color = _unlockedBackgroundColor;
            _borderImage.color = _unlockedBorderColor;
            _iconImage.color = Color.white;
            _inputImage.color = Color.white;

            // Only moves out of Locked; an existing CoolingDown or Ready state is kept so polling
            // does not restart the ready cycle.
            if (_visualState == CooldownVisualState.Locked)
            {
                _visualState = CooldownVisualState.CoolingDown;
            }
        }

        private void SetCoolingDownPresentation()
        {
            if (_visualState == CooldownVisualState.Locked)
            {
                return;
            }

            _visualState = CooldownVisualState.CoolingDown;
            _hasPlayedReadyBurstThisCycle = false;
            _backgroundImage.color = _unlockedBackgroundColor;
            _borderImage.color = _unlockedBorderColor;
            _iconImage.color = Color.white;
            _inputImage.color = Color.white;
            ResetReadyPresentation();
        }

        private void EnterReadyPresentation(bool playReadyBurst)
        {
            if (_visualState == CooldownVisualState.Locked)
            {
                return;
            }

            // Polling calls this every frame while ready. Rescheduling only on the first entry
            // keeps _nextReadyReminderAt from being pushed forward each frame, which would stop
            // the reminder from ever firing.
            var wasAlreadyReady = _visualState == CooldownVisualState.Ready;
            _visualState = CooldownVisualState.Ready;
            UpdateFillVisual(1f);
            // Applies base ready colours; UpdateReadyPresentation adds the pulse brightening on
            // top later in the frame.
            ApplyReadyColors(0f);

            if (!wasAlreadyReady)
            {
                _nextReadyReminderAt = Time.time + _readyReminderInterval;
                _readyReminderPulseAt = float.NegativeInfinity;
            }

            // A polled re-entry, or a second off-cooldown event in the same cycle, skips the
            // burst.
            if (!playReadyBurst || _hasPlayedReadyBurstThisCycle)
            {
                return;
            }

            _hasPlayedReadyBurstThisCycle = true;
            _readyBurstStartedAt = Time.time;
            if (_cooldownOverFeedback)
            {
                _cooldownOverFeedback.PlayFeedbacks();
            }
        }

        private void UpdateReadyPresentation()
        {
            if (_visualState != CooldownVisualState.Ready)
            {
                transform.localScale = _baseScale;
                return;
            }

            // While paused the reminder timer is not advanced. A reminder that fell due during the
            // pause fires on the first unpaused frame.
            if (IsReadyReminderPaused())
            {
                transform.localScale = _baseScale;
                ApplyReadyColors(0f);
                return;
            }

            if (Time.time >= _nextReadyReminderAt)
            {
                TriggerReadyReminder();
            }

            var burstPulse = EvaluatePulse(_readyBurstStartedAt, _readyBurstDuration);
            // The burst takes priority and suppresses breathing. At the burst's midpoint (0.125 s
            // of 0.25) the pulse is sin(π/2) = 1, so the scale becomes 1.14 × base.
            if (burstPulse > 0f)
            {
                transform.localScale = _baseScale * (1f + burstPulse * _readyBurstScaleBonus);
                ApplyReadyColors(burstPulse);
                return;
            }

            var reminderPulse = EvaluatePulse(_readyReminderPulseAt, _readyReminderPulseDuration);
            // Sine remapped from -1..1 to 0..1, then scaled, so breathing adds 0 to 0.04 with the
            // defaults.
            var breathingPulse = (Mathf.Sin(Time.time * _readyBreathSpeed) * 0.5f + 0.5f) * _readyBreathAmplitude;
            // Default peak when a reminder coincides with a breathing maximum: 1 + 0.04 + 0.08 =
            // 1.12.
            var scaleMultiplier = 1f
                                   + breathingPulse
                                   + burstPulse * _readyBurstScaleBonus
                                   + reminderPulse * _readyReminderScaleBonus;
            transform.localScale = _baseScale * scaleMultiplier;
            ApplyReadyColors(Mathf.Max(burstPulse, reminderPulse));
        }

        private void TriggerReadyReminder()
        {
            _readyReminderPulseAt = Time.time;
            // The next reminder is counted from this trigger, not from the missed due time, so
            // late frames do not cause catch-up bursts.
            _nextReadyReminderAt = Time.time + _readyReminderInterval;

            if (_readyLoopFeedback)
            {
                _readyLoopFeedback.PlayFeedbacks();
            }
        }

        private void ResetReadyPresentation()
        {
            _readyBurstStartedAt = float.NegativeInfinity;
            _readyReminderPulseAt = float.NegativeInfinity;
            _nextReadyReminderAt = float.PositiveInfinity;
            transform.localScale = _baseScale;

            if (_readyLoopFeedback)
            {
                // Stops the ready loop feedback that TriggerReadyReminder started.
                _readyLoopFeedback.StopFeedbacks();
            }
        }

        private void ApplyReadyColors(float pulseAmount)
        {
            var brightenedColor = Color.white;
            // pulseAmount runs from 0 to 1. At 1, the background moves 20% toward white, the
            // border 55%, and the icon and input 45%.
            _backgroundImage.color = Color.Lerp(_readyBackgroundColor, brightenedColor, pulseAmount * 0.2f);
            _borderImage.color = Color.Lerp(_readyBorderColor, brightenedColor, pulseAmount * 0.55f);
            _iconImage.color = Color.Lerp(_readyIconColor, brightenedColor, pulseAmount * 0.45f);
            _inputImage.color = Color.Lerp(_readyInputColor, brightenedColor, pulseAmount * 0.45f);
        }

        private void UpdateFillVisual(float percent)
        {
            // With _fillInReverse, the bar shows the remaining time instead; for example, 0.25
            // fills 0.75.
            _fillImage.fillAmount = _fillInReverse ? 1 - percent : percent;
        }

        private bool IsWeaponUnlocked()
        {
            // A missing singleton counts as locked.
            return _weaponType switch
            {
                WeaponType.RollingPin => MMSingleton<RollingPinThrower>.HasInstance && MMSingleton<RollingPinThrower>.Instance.IsUnlocked,
                WeaponType.Staff => MMSingleton<SpinningStaffCooldownManager>.HasInstance && MMSingleton<SpinningStaffCooldownManager>.Instance.IsUnlocked,
                _ => false
            };
        }

        private bool TryGetIsReady(out bool isReady)
        {
            switch (_weaponType)
            {
                case WeaponType.RollingPin:
                    if (MMSingleton<RollingPinThrower>.HasInstance)
                    {
                        isReady = MMSingleton<RollingPinThrower>.Instance.IsReady;
                        return true;
                    }

                    break;

                case WeaponType.Staff:
                    if (MMSingleton<SpinningStaffCooldownManager>.HasInstance)
                    {
                        isReady = MMSingleton<SpinningStaffCooldownManager>.Instance.IsReady;
                        return true;
                    }

                    break;
            }

            // Also reached for an unknown _weaponType. The caller then treats the weapon as not
            // ready.
            isReady = false;
            return false;
        }

        private bool TryGetCooldownPercent(out float cooldownPercent)
        {
            switch (_weaponType)
            {
                case WeaponType.RollingPin:
                    if (MMSingleton<RollingPinThrower>.HasInstance)
                    {
                        cooldownPercent = MMSingleton<RollingPinThrower>.Instance.CooldownPercent;
                        return true;
                    }

                    break;

                case WeaponType.Staff:
                    if (MMSingleton<SpinningStaffCooldownManager>.HasInstance)
                    {
                        cooldownPercent = MMSingleton<SpinningStaffCooldownManager>.Instance.CooldownPercent;
                        return true;
                    }

                    break;
            }

            // The fallback of 1 is never used by RefreshStateFromSource, which returns early when
            // this call fails.
            cooldownPercent = 1f;
            return false;
        }

        private static float EvaluatePulse(float startedAt, float duration)
        {
            if (float.IsNegativeInfinity(startedAt))
            {
                return 0f;
            }

            var elapsed = Time.time - startedAt;
            if (elapsed < 0f || elapsed > duration)
            {
                return 0f;
            }

            // Half a sine wave rising from 0 to 1 and back to 0 over duration. For example, 0.05 s
            // into a 0.2 s pulse gives sin(0.25π) ≈ 0.71.
            return Mathf.Sin(elapsed / duration * Mathf.PI);
        }

        private static bool IsReadyReminderPaused()
        {
            // The first check uses Unity's object truthiness, so a missing or destroyed PauseMenu
            // counts as not paused.
            return PauseMenu.Instance && PauseMenu.Instance.IsOpen;
        }
    }
}
