/*
 * Fires a rolling-pin projectile either when the input listener's fire action starts, aimed along
 * the muzzle's right axis, or in an explicit direction passed to TryFire. A shot is blocked while
 * the weapon is locked, on cooldown, given a negative cooldown stat, while the pause menu is open
 * or while time is stopped. A successful shot passes the direction to SpawnProjectileOnFire,
 * stamps the fire time, raises the fired event and plays the fire feedback. Until the weapon is
 * ready again, Update reports the cooldown percent every frame, and TryRaiseReadyEvent raises the
 * off-cooldown event once per shot, which also stops the per-frame reporting. ReduceCooldown and
 * ResetCooldown move the stored fire time and then go through the same ready check.
 */
using JalteRio.ChefKnight.Progression;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    public partial class RollingPinThrower : MMSingleton<RollingPinThrower>
    {
        [SerializeField] private SpawnProjectileOnFire _spawnProjectileOnFire;
        [SerializeField] private Transform _muzzle;
        [SerializeField] private MMF_Player _fireFeedback;

        /// <summary>
        /// Starts far in the past so the first shot is not blocked by any cooldown shorter than
        /// about 999 seconds, and so CooldownPercent reads 1 at start.
        /// </summary>
        private float _lastFireTime = -999f;
        private IO.InputListener _inputListener;
        /// <summary>
        /// Set on each shot and cleared only when the ready event is raised; while it is true,
        /// Update keeps pushing the cooldown percent.
        /// </summary>
        private bool _wasOnCooldownLastFrame;
        /// <summary>
        /// Makes the ready event fire once per shot, even though Update, ReduceCooldown and
        /// ResetCooldown all attempt to raise it.
        /// </summary>
        private bool _hasRaisedReadyEventSinceLastFire;

        public event UnityAction OnRollingPinFired;
        public event UnityAction OnRollingPinOffCooldown;
        public event UnityAction<float> OnCooldownPercentChanged;

        public float Cooldown => PlayerStatsManager.Instance.Stats.weapon.rollingPinCooldown;
        public bool IsUnlocked => PlayerStatsManager.Instance.Stats.weapon.IsRollingPinUnlocked();
        public bool IsOnCooldown => Time.time < _lastFireTime + Cooldown;
        /// <summary>
        /// A negative cooldown stat makes the weapon never ready, while a zero cooldown means no
        /// wait between shots.
        /// </summary>
        public bool IsReady => IsUnlocked && Cooldown >= 0f && !IsOnCooldown;
        public float CooldownPercent
        {
            get
            {
                // Example: with a cooldown of 2 and the last shot 0.5 s ago, this gives 0.25; past
                // 2 s the clamp holds it at 1.
                var timeSinceLastFire = Time.time - _lastFireTime;
                // A zero or negative cooldown counts as fully recharged, which also avoids
                // dividing by zero.
                if (Cooldown <= 0f)
                    return 1f;

                return Mathf.Clamp01(timeSinceLastFire / Cooldown);
            }
        }

        protected override void Awake()
        {
            base.Awake();

            if (!_spawnProjectileOnFire)
                _spawnProjectileOnFire = GetComponent<SpawnProjectileOnFire>();
            
            // Cached here so OnEnable can subscribe; if no listener exists at this point, fire
            // input is never hooked up.
            _inputListener = IO.InputListener.Instance;
        }

        private void OnEnable()
        {
            if (_inputListener)
                _inputListener.FireStarted += TryFire;
        }

        private void OnDisable()
        {
            if (_inputListener)
                _inputListener.FireStarted -= TryFire;
        }

        private void TryFire()
        {
            TryFire(_muzzle.right.normalized);
        }

        private void Update()
        {
            UpdateCooldownState();
        }

        public bool TryFire(Vector2 direction)
        {
            if (!IsUnlocked || IsOnCooldown || Cooldown < 0f ||
                UI.PauseMenu.Instance.IsOpen || Time.timeScale <= 0f)
                return false;
            
            // Rejects directions shorter than 0.01, since normalizing them gives no usable aim;
            // the check uses the squared length.
            if (direction.sqrMagnitude <= 0.0001f)
                return false;

            _spawnProjectileOnFire.FireProjectileExternal(direction.normalized);
            _lastFireTime = Time.time;
            _wasOnCooldownLastFrame = true;
            _hasRaisedReadyEventSinceLastFire = false;

            OnRollingPinFired?.Invoke();
            // Reports 0 directly, because the fire time has just been set to now.
            OnCooldownPercentChanged?.Invoke(0f);
            _fireFeedback.PlayFeedbacks();
            
            return true;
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
            // Moving the fire time back shortens the remaining wait. Example: cooldown 4, fired 1
            // s ago, reduce by 2, so the shot now counts as 3 s old and 1 s remains.
            _lastFireTime -= amount;
            OnCooldownPercentChanged?.Invoke(CooldownPercent);
            TryRaiseReadyEvent();
        }

        public void ResetCooldown()
        {
            // Puts the fire time exactly one cooldown back, so IsOnCooldown is false at once; the
            // Max stops a negative cooldown from placing it in the future.
            _lastFireTime = Time.time - Mathf.Max(Cooldown, 0f);
            OnCooldownPercentChanged?.Invoke(CooldownPercent);
            TryRaiseReadyEvent();
        }

        private void TryRaiseReadyEvent()
        {
            // When the weapon is not ready yet, the on-cooldown flag stays set, so Update keeps
            // polling until this check succeeds.
            if (_hasRaisedReadyEventSinceLastFire || !IsReady)
                return;

            _wasOnCooldownLastFrame = false;
            _hasRaisedReadyEventSinceLastFire = true;
            OnRollingPinOffCooldown?.Invoke();
        }
    }
}
