/*
 * Runs the spinning staff's cycle on the alt-fire input: a ready check, then the visual
 * controller's extend step, then an active period with the weapon behaviour enabled, then
 * retraction. TryFire marks the staff active, stamps the fire time and raises OnStaffFired, which
 * the visual controller answers with the extend visual. The controller's extend-complete event
 * enables the weapon and sets RemainingTime from the duration stat. Update counts that time down;
 * at zero it disables the weapon and raises OnStaffDurationOver, which starts retraction, and only
 * when retraction completes does the active flag clear. Readiness therefore needs the cooldown to
 * run out and the whole cycle to finish, and kills feed in through GrowStaff and ExtendDuration.
 */
using JalteRio.ChefKnight.Progression;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    public partial class SpinningStaffCooldownManager : MMSingleton<SpinningStaffCooldownManager>
    {
        [SerializeField] private SpinningStaffWeaponBehavior _staffWeapon;
        [SerializeField] private SpinningStaffVisualController _visualController;

        private float _lastFireTime = -999f;
        private IO.InputListener _inputListener;
        private bool _wasOnCooldownLastFrame;
        private bool _hasRaisedReadyEventSinceLastFire;
        /// <summary>
        /// True from fire until retraction completes, covering both animations and the active
        /// period; it keeps IsReady false so the staff cannot be fired again mid-cycle, even when
        /// the cooldown is shorter than the cycle.
        /// </summary>
        private bool isCurrentlyActive;
        
        public event UnityAction OnStaffFired, OnStaffDurationOver, OnStaffOffCooldown;
        public event UnityAction<float> OnCooldownPercentChanged;
        public float Cooldown => PlayerStatsManager.Instance.Stats.weapon.staffCooldown;
        public bool IsUnlocked => PlayerStatsManager.Instance.Stats.weapon.IsStaffUnlocked();
        public bool IsOnCooldown => Time.time < _lastFireTime + Cooldown;
        public bool IsReady => IsUnlocked && Cooldown >= 0f && !IsOnCooldown && !isCurrentlyActive;
        public bool IsStaffActive => _staffWeapon && _staffWeapon.enabled;
        public float RemainingTime { get; private set; }

        public float CooldownPercent
        {
            get
            {
                var timeSinceLastFire = Time.time - _lastFireTime;
                if (Cooldown <= 0f)
                    return 1f;

                return Mathf.Clamp01(timeSinceLastFire / Cooldown);
            }
        }

        protected override void Awake()
        {
            base.Awake();

            _inputListener = IO.InputListener.Instance;
        }

        private void OnEnable()
        {
            _visualController.OnExtendComplete += ActivateWeapon;
            _visualController.OnRetractComplete += OnRetractionComplete;
            
            if (_inputListener)
                _inputListener.AltFireStarted += TryFire;

            // Each enable starts with the weapon off, so it deals no damage until the extend step
            // completes.
            _staffWeapon.enabled = false;
        }

        private void OnDisable()
        {
            _visualController.OnExtendComplete -= ActivateWeapon;
            _visualController.OnRetractComplete -= OnRetractionComplete;
            
            if (_inputListener)
                _inputListener.AltFireStarted -= TryFire;
        }

        private void Update()
        {
            UpdateCooldownState();
            // Keeps counting down while the weapon is off; ActivateWeapon overwrites the value
            // before each use, and ExtendDuration ignores it unless it is positive.
            RemainingTime -= Time.deltaTime;
            // Checking enabled makes deactivation and the duration-over event happen once per
            // activation.
            if (_staffWeapon.enabled && RemainingTime <= 0f)
                DeactivateWeapon();
        }

        private void TryFire()
        {
            if (!IsReady || UI.PauseMenu.Instance.IsOpen || Time.timeScale <= 0f)
                return;

            isCurrentlyActive = true;
            // The cooldown runs from the moment of firing, not from retraction, so it can expire
            // while the staff is still out; readiness then waits for retraction.
            _lastFireTime = Time.time;
            _wasOnCooldownLastFrame = true;
            _hasRaisedReadyEventSinceLastFire = false;

            OnStaffFired?.Invoke();
            OnCooldownPercentChanged?.Invoke(0f);
        }

        // Called once the extend animation completes: the staff starts dealing damage for its duration.
        private void ActivateWeapon()
        {
            // Size is reset both here and at retraction, so growth from kills lasts for one use
            // only.
            ResetStaffSize();
            RemainingTime = PlayerStatsManager.Instance.Stats.weapon.staffDuration;
            _staffWeapon.enabled = true;
        }

        private void ResetStaffSize()
        {
            _staffWeapon.transform.localScale = Vector3.one * PlayerStatsManager.Instance.Stats.weapon.staffStartSize;
        }

        private void DeactivateWeapon()
        {
            _staffWeapon.enabled = false;
            OnStaffDurationOver?.Invoke();
        }

        private void OnRetractionComplete()
        {
            ResetStaffSize();
            isCurrentlyActive = false;
            // Checks readiness right away, since earlier checks during the cycle failed on the
            // active flag even if the cooldown had already run out.
            TryRaiseReadyEvent();
        }

        private void UpdateCooldownState()
        {
            if (!_wasOnCooldownLastFrame)
                return;

            OnCooldownPercentChanged?.Invoke(CooldownPercent);
            TryRaiseReadyEvent();
        }

        public void ReduceCooldown(float amount)
        {
            _lastFireTime -= amount;
            OnCooldownPercentChanged?.Invoke(CooldownPercent);
            TryRaiseReadyEvent();
        }

        public void GrowStaff(float amount)
        {
            // Growth applies only while the weapon is enabled and only for positive amounts, added
            // evenly on all axes. Example: start size 1 and three kills of 0.1 give 1.3.
            if (!_staffWeapon.enabled || amount <= 0f) 
                return;
            
            _staffWeapon.transform.localScale += Vector3.one * amount;
        }

        public void ResetCooldown()
        {
            _lastFireTime = Time.time - Mathf.Max(Cooldown, 0f);
            OnCooldownPercentChanged?.Invoke(CooldownPercent);
            TryRaiseReadyEvent();
        }

        public void ExtendDuration(float amount)
        {
            // Only lengthens an active period that is still running; amounts arriving before
            // activation or after expiry are dropped.
            if (_staffWeapon.enabled && RemainingTime > 0)
                RemainingTime += amount;
        }

        private void TryRaiseReadyEvent()
        {
            if (_hasRaisedReadyEventSinceLastFire || !IsReady)
                return;

            _wasOnCooldownLastFrame = false;
            _hasRaisedReadyEventSinceLastFire = true;
            OnStaffOffCooldown?.Invoke();
        }
    }
}
