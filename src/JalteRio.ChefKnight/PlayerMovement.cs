/*
 * Moves the player's Rigidbody2D toward either a keyboard direction or a mouse target, and keeps
 * animation, sprite facing and cursor visibility in step. InputListener callbacks store the
 * direction or cursor world position and switch the control mode. FixedUpdate then smooths a staff
 * boost, computes the effective speed, picks a desired velocity, accelerates toward it and scales
 * the result by an interaction slowdown. Update flips the sprite from the same mode and input
 * state. PredictFuturePosition replays the physics step without touching the body.
 */
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    [RequireComponent(typeof(Rigidbody2D))]
    public partial class PlayerMovement : MonoBehaviour
    {
        /// <summary>
        /// Animator parameter ids are hashed once, so the per-step SetFloat calls avoid string
        /// lookups.
        /// </summary>
        private static readonly int MovementSpeed = Animator.StringToHash("MovementSpeed");
        private static readonly int AnimationSpeed = Animator.StringToHash("AnimationSpeed");
        public enum ControlMode { Keyboard, Mouse }
        /// <summary>
        /// Replace runs at exactly overrideMovementSpeed. AddPersistentPlayerMovementDelta also
        /// adds how far the persistent speed stat exceeds its base.
        /// </summary>
        private enum OverrideMovementHandling { Replace, AddPersistentPlayerMovementDelta }

        /// <summary>
        /// Holds the total added through IncreaseMovementSpeedForRemainderOfRun; within this class
        /// only Awake resets it.
        /// </summary>
        private float _bonusMovementSpeed;
        private float _currentStaffMovementSpeedBoost;
        private float _effectiveSpeed;

        private PlayerMovement.ControlMode _currentMode;
        [SerializeField]
        private bool _enableMouseMovement;

        /// <summary>
        /// Static, so it applies to every instance. When set, keyboard mode hides the cursor during
        /// a round.
        /// </summary>
        public static bool EnableAimTowardsMovementMode = false;

        /// <summary>
        /// A squared length, so an input or desired velocity counts as active above a magnitude of
        /// 0.1.
        /// </summary>
        private const float ACTIVE_THRESHOLD_SQ = 0.010f;

        [HeaderAttribute("References")]
        [SerializeField]
        private Animator animator;
        [SerializeField]
        private SpriteRenderer spriteRenderer;

        [HeaderAttribute("Movement Settings")]
        [SerializeField]
        private float acceleration = 15f;
        [SerializeField]
        private float deceleration = 20f;
        [SerializeField]
        [Min(0f)]
        private float _staffMovementBoostLerpSpeed = 8f;
        /// <summary>
        /// Any value above zero switches effective speed to the override path, which ignores run
        /// bonus, staff boost and adrenaline.
        /// </summary>
        [SerializeField]
        private float overrideMovementSpeed = 0f;
        [SerializeField]
        private OverrideMovementHandling _overrideMovementHandling = OverrideMovementHandling.Replace;

        [HeaderAttribute("Mouse Settings")]
        [SerializeField]
        private float stopDistance = 0.1f;
        [SerializeField]
        private float slowDownRadius = 1.5f;

        [HeaderAttribute("Flip Settings")]
        [SerializeField]
        private float flipSmoothTime = 0.1f;

        [HeaderAttribute("Interaction Settings")]
        [SerializeField]
        private bool _slowdownWhileInteracting = true;
        /// <summary>
        /// Multiplier applied to the body's velocity while InteractionModule reports any active
        /// interaction.
        /// </summary>
        [SerializeField]
        private float _speedWhileInteracting = 0.1f;

        // Components & References
        private InputListener inputListener;
        private PauseMenu _pauseMenu;
        private Camera _mainCamera;
        private Rigidbody2D _rb;

        // Input & State
        private Vector2 _inputDir;
        private bool _isInteracting => InteractionModule.CurrentInteractions > 0;

        // Movement State
        private Vector2 _currentVelocity;
        private Vector2 _desiredVelocity;
        private Vector2 _mouseWorldPos;

        // Visuals State & Smoothing
        private bool _facingRight = true;

        private float _currentFlipValue = 1f;
        /// <summary>
        /// _currentFlipValue eases toward this target, which is +1 for right and −1 for left. The
        /// sprite flips only when the eased value crosses zero.
        /// </summary>
        private float _targetFlipValue = 1f;

        public ControlMode CurrentMode => _currentMode;

        public static event UnityAction<ControlMode> OnControlModeChanged;

        /// <summary>
        /// These stat properties read PlayerStatsManager.Instance on every access, so stat changes
        /// apply on the next physics step.
        /// </summary>
        private float BasePersistentMovementSpeed => PlayerStatsManager.Instance.BasePlayerMovementSpeed;
        private float PersistentMovementSpeed => PlayerStatsManager.Instance.Stats.player.movementSpeed;
        private float AdrenalineBoostSpeedMultiplier => PlayerStatsManager.Instance.Stats.adrenaline.adrenalineBoostSpeedMultiplier;
        private float StaffMovementSpeedBoost => PlayerStatsManager.Instance.Stats.player.staffMovementSpeedBoost;

        private void Awake()
        {
            _rb = GetComponent<Rigidbody2D>();
            // The singletons are cached once. If one is missing at Awake, OnEnable subscribes to
            // nothing from it.
            inputListener = InputListener.Instance;
            _pauseMenu = PauseMenu.Instance;
            _mainCamera = Camera.main;
            _currentFlipValue = 1f;
            _targetFlipValue = 1f;
            _bonusMovementSpeed = 0f;
        }

        private void OnEnable()
        {
            if (inputListener)
            {
                inputListener.MoveRequested += SetDirection;
                inputListener.AimScreen += SetMousePosition;
                inputListener.ControlSchemeChanged += OnControlSchemeChanged;
            }
            if (_pauseMenu)
            {
                _pauseMenu.OnCloseMenu += OnPauseMenuClosed;
            }
            UpdateCursorVisibility();
        }

        private void OnDisable()
        {
            if (inputListener)
            {
                inputListener.MoveRequested -= SetDirection;
                inputListener.AimScreen -= SetMousePosition;
                inputListener.ControlSchemeChanged -= OnControlSchemeChanged;
            }
            if (_pauseMenu)
            {
                _pauseMenu.OnCloseMenu -= OnPauseMenuClosed;
            }
            _inputDir = Vector2.zero;
            _rb.linearVelocity = Vector2.zero;
            animator.SetFloat(MovementSpeed, _rb.linearVelocity.sqrMagnitude);
            animator.SetFloat(AnimationSpeed, 0f);
            UpdateCursorVisibility();
        }

        private void FixedUpdate()
        {
            // With the listener disabled the last direction is dropped, so the player decelerates
            // instead of keeping stale input.
            if (inputListener && !inputListener.enabled) _inputDir = Vector2.zero;

            // The staff boost must be updated before GetEffectiveSpeed reads it.
            UpdateStaffMovementSpeedBoost();
            _effectiveSpeed = GetEffectiveSpeed();
            _desiredVelocity = GetDesiredVelocity(transform.position, _effectiveSpeed);
            float accelRate = _desiredVelocity.sqrMagnitude > ACTIVE_THRESHOLD_SQ ? acceleration : deceleration;
            // MoveTowards caps the change per step. With acceleration 15 and a 0.02 s step,
            // velocity grows by 0.3 per step, so reaching speed 6 takes 20 steps.
            _currentVelocity = Vector2.MoveTowards(_currentVelocity, _desiredVelocity, accelRate * Time.fixedDeltaTime);
            // The interaction multiplier scales only the applied velocity, not _currentVelocity,
            // so ending an interaction restores full speed at once.
            _rb.linearVelocity = _currentVelocity * GetInteractionSpeedMultiplier();

            // Animation Speed Logic
            float animationSpeed = overrideMovementSpeed > 0f ?
                GetOverrideSpeedWithPersistentPlayerMovementDelta() / overrideMovementSpeed :
                GetEffectiveSpeed() / BasePersistentMovementSpeed;
            // Animation runs faster in proportion to speed above base but never below normal.
            // Persistent 6 over base 5 gives 1.2, while 4 over 5 is raised to 1. The override path
            // divides override-plus-delta by the override.
            animator.SetFloat(AnimationSpeed, Mathf.Max(animationSpeed, 1f));
            // Gets the body's actual speed, including the interaction slowdown.
            animator.SetFloat(MovementSpeed, _rb.linearVelocity.magnitude);
        }

        private void Update()
        {
            UpdateSpriteFlip();
        }

        #region Input Callbacks

        private void SetDirection(Vector2 input)
        {
            _inputDir = input;
            if (EnableAimTowardsMovementMode && Cursor.visible) UpdateCursorVisibility();

            // Only input above the dead zone switches to keyboard mode, so a released stick
            // reporting zero keeps mouse mode.
            if (input.sqrMagnitude > ACTIVE_THRESHOLD_SQ && _currentMode != ControlMode.Keyboard)
            {
                _currentMode = ControlMode.Keyboard;
                OnControlModeChanged?.Invoke(_currentMode);
                UpdateCursorVisibility();
            }
        }

        private void SetMousePosition(Vector2 screenPos)
        {
            // Aim updates are ignored unless mouse movement is enabled, the scheme is keyboard and
            // mouse, and a camera was found. Ignored updates leave the mode unchanged.
            if (!_enableMouseMovement) return;
            if (inputListener.CurrentControlScheme != InputListener.ControlScheme.KeyboardAndMouse) return;
            if (!_mainCamera) return;

            _mouseWorldPos = _mainCamera.ScreenToWorldPoint(screenPos);

            // Each accepted aim update switches to mouse mode, which ignores direction input until
            // a new direction above the dead zone arrives.
            if (_currentMode != ControlMode.Mouse)
            {
                _currentMode = ControlMode.Mouse;
                OnControlModeChanged?.Invoke(_currentMode);
                UpdateCursorVisibility();
            }
        }

        #endregion

        #region Static Condition Handling

        private void UpdateCursorVisibility()
        {
            // The cursor is hidden only in keyboard mode with aim-towards-movement on, a round in
            // progress and the pause menu closed. Showing it also always requires the
            // keyboard-and-mouse scheme.
            bool allowMouse = _currentMode != ControlMode.Keyboard
                || !EnableAimTowardsMovementMode
                || !RunManager.Instance.RoundInProgress
                || PauseMenu.Instance.IsOpen;
            Cursor.visible = allowMouse && inputListener.CurrentControlScheme == InputListener.ControlScheme.KeyboardAndMouse;
        }

        #endregion

        #region Visual Logic

        private void UpdateSpriteFlip()
        {
            float directionValue = 0f;

            // With no keyboard input above the dead zone, directionValue stays 0 and the current
            // facing is kept.
            if (_currentMode == ControlMode.Keyboard && _inputDir.sqrMagnitude > ACTIVE_THRESHOLD_SQ)
            {
                directionValue = _inputDir.x;
            }
            else if (_currentMode == ControlMode.Mouse)
            {
                directionValue = _mouseWorldPos.x - transform.position.x;
            }

            // A 0.05 dead zone stops facing from flickering while the cursor sits near the
            // player's x.
            if (Mathf.Abs(directionValue) > 0.05f)
            {
                bool shouldFaceRight = directionValue > 0;
                if (shouldFaceRight != _facingRight)
                {
                    _facingRight = shouldFaceRight;
                    _targetFlipValue = _facingRight ? 1f : -1f;
                }
            }

            // With flipSmoothTime 0.1 at 60 fps, t is about 0.167 per frame, so turning from 1 to
            // −1 crosses zero on the fourth frame. Settings that make t at least 1 snap at once.
            _currentFlipValue = Mathf.Lerp(_currentFlipValue, _targetFlipValue, Time.deltaTime / flipSmoothTime);

            if (spriteRenderer)
            {
                spriteRenderer.flipX = _currentFlipValue < 0;
            }
        }

        #endregion

        public Vector2 PredictFuturePosition(float seconds)
        {
            // A horizon of zero or less returns the current position.
            if (seconds <= 0f)
                return (Vector2)transform.position;

            float effectiveSpeed = GetEffectiveSpeed();
            float interactionMultiplier = GetInteractionSpeedMultiplier();
            Vector2 position = transform.position;
            // Starts from the body's real velocity, which already includes the interaction
            // slowdown.
            Vector2 velocity = _rb ? _rb.linearVelocity : (_currentVelocity * interactionMultiplier);
            float remaining = seconds;

            // Steps through time in fixed slices: 0.05 s with a 0.02 s step runs 0.02, 0.02, 0.01,
            // and 0.02 is used if fixedDeltaTime is not positive. Input, mode, cursor target and
            // speed are held constant, while mouse-mode velocity is recomputed from the simulated
            // position.
            while (remaining > 0f)
            {
                float step = Mathf.Min(remaining, Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : 0.02f);
                Vector2 desiredVelocity = GetDesiredVelocity(position, effectiveSpeed) * interactionMultiplier;
                float accelRate = desiredVelocity.sqrMagnitude > ACTIVE_THRESHOLD_SQ ? acceleration : deceleration;

                // Unlike FixedUpdate, the interaction multiplier also scales acceleration here.
                velocity = Vector2.MoveTowards(velocity, desiredVelocity, accelRate * interactionMultiplier * step);
                position += velocity * step;
                remaining -= step;
            }

            return position;
        }

        public void IncreaseMovementSpeedForRemainderOfRun(float amount)
        {
            // Amounts accumulate and may be negative. The total has no effect while an override
            // speed is set.
            _bonusMovementSpeed += amount;
        }

        private float GetEffectiveSpeed()
        {
            if (overrideMovementSpeed > 0f)
            {
                return _overrideMovementHandling == OverrideMovementHandling.AddPersistentPlayerMovementDelta ?
                    GetOverrideSpeedWithPersistentPlayerMovementDelta() :
                    overrideMovementSpeed;
            }

            float adrenalineMultiplier = GetAdrenalineMovementMultiplier();
            // Example: persistent 5, run bonus 1, staff boost 2 and adrenaline multiplier 1.5 give
            // (5+1+2)×1.5 = 12.
            return (PersistentMovementSpeed + _bonusMovementSpeed + _currentStaffMovementSpeedBoost) * adrenalineMultiplier;
        }

        private float GetAdrenalineMovementMultiplier()
        {
            if (!PlayerManager.Instance.AdrenalineBoostManager.IsActive)
            {
                return 1f;
            }

            // Clamped to at least 1, so an active boost never slows the player.
            return Mathf.Max(1f, AdrenalineBoostSpeedMultiplier);
        }

        private void UpdateStaffMovementSpeedBoost()
        {
            float targetBoost = GetTargetStaffMovementSpeedBoost();

            if (_staffMovementBoostLerpSpeed <= 0f)
            {
                _currentStaffMovementSpeedBoost = targetBoost;
                return;
            }

            // Exponential smoothing independent of step size. Lerp speed 8 with a 0.02 s step
            // gives 1 − e^−0.16 ≈ 0.15, closing about 15% of the gap each step.
            float lerpFactor = 1f - Mathf.Exp(-_staffMovementBoostLerpSpeed * Time.fixedDeltaTime);
            _currentStaffMovementSpeedBoost = Mathf.Lerp(_currentStaffMovementSpeedBoost, targetBoost, lerpFactor);
        }

        private float GetTargetStaffMovementSpeedBoost()
        {
            var spinningStaffCooldownManager = SpinningStaffCooldownManager.TryGetInstance();
            // A missing or inactive staff yields a target of zero, which the smoothing then eases
            // down to.
            if (!spinningStaffCooldownManager || !spinningStaffCooldownManager.IsStaffActive)
            {
                return 0f;
            }

            return StaffMovementSpeedBoost;
        }

        private float GetOverrideSpeedWithPersistentPlayerMovementDelta()
        {
            // Only gains above base count. Override 3, persistent 6 and base 5 give 4, while
            // persistent 4 still gives 3.
            float persistentMovementDelta = Mathf.Max(0f, PersistentMovementSpeed - BasePersistentMovementSpeed);
            return overrideMovementSpeed + persistentMovementDelta;
        }

        private float GetInteractionSpeedMultiplier()
        {
            if (!_slowdownWhileInteracting || !_isInteracting)
            {
                return 1f;
            }

            return _speedWhileInteracting;
        }

        private Vector2 GetDesiredVelocity(Vector2 origin, float effectiveSpeed)
        {
            if (_currentMode == ControlMode.Mouse)
            {
                Vector2 dir = _mouseWorldPos - origin;
                // Between rounds the vertical offset is dropped, so the player moves only
                // horizontally.
                if (!RunManager.Instance.RoundInProgress) dir.y = 0;

                float dist = dir.magnitude;
                if (dist > stopDistance)
                {
                    // With radius 1.5, a cursor 0.75 away gives ratio 0.5 and half speed; beyond
                    // 1.5 the speed is full.
                    float ratio = Mathf.Clamp01(dist / slowDownRadius);
                    float tSpeed = Mathf.Lerp(0f, effectiveSpeed, ratio);
                    return dir.normalized * tSpeed;
                }
            }
            else if (_inputDir.sqrMagnitude > ACTIVE_THRESHOLD_SQ)
            {
                // ClampMagnitude keeps diagonal input from exceeding the effective speed and
                // leaves partial analog input proportional.
                return Vector2.ClampMagnitude(_inputDir, 1f) * effectiveSpeed;
            }
            return Vector2.zero;
        }

        public void SetEnableMouseMovement(bool enable)
        {
            // Only gates future aim updates. An active mouse mode and its last target stay in use
            // until direction input switches to keyboard.
            _enableMouseMovement = enable;
        }

        /// <summary>
        /// Cursor visibility depends on the pause state and the control scheme, so both events
        /// recompute it.
        /// </summary>
        void OnPauseMenuClosed() => UpdateCursorVisibility();
        private void OnControlSchemeChanged(InputListener.ControlScheme controlScheme) => UpdateCursorVisibility();
    }
}
