/*
 * Swaps an interaction prompt icon to match the active input scheme and interaction state, and
 * plays a shake and a sound when interaction is blocked. Awake subscribes to both scheme-change
 * events and applies the current scheme at once. SetSprite chooses among the three sprites of the
 * scheme's SpriteInfo. PlayBlockedFeedback starts a realtime, decaying horizontal shake and a
 * cooldown-limited sound. The icon's local position is cached once and restored when a shake
 * finishes or the component is disabled.
 */
using UnityEngine;
using UnityEngine.UI;
using AYellowpaper.SerializedCollections;
using Cysharp.Threading.Tasks;
using MoreMountains.Tools;
using LitMotion;
using LitMotion.Adapters;

namespace JalteRio.ChefKnight.UI {
    public class InputIconSwitcher : MonoBehaviour {
        /// <summary>
        /// Any scheme without an entry falls back to the XboxController entry, so that key must be
        /// present or the lookup throws.
        /// </summary>
        [SerializeField] private SerializedDictionary<IO.InputListener.ControlScheme, SpriteInfo> _platformSpecificIcons = new();
        [Tooltip("UI Image to swap")]
        public Image iconImage;
        [SerializeField] private bool _canBeDisabled = false;

        [Header("Blocked Feedback")]
        [SerializeField] private AudioClip _blockedAudioClip;
        /// <summary>
        /// The two pitch bounds may be entered in either order, because PlayBlockedSound sorts
        /// them.
        /// </summary>
        [SerializeField] private float _blockedMinPitch = 1, _blockedMaxPitch = 1;
        [SerializeField, Range(0, 1)] private float _blockedVolume = 1;
        [SerializeField] private UnityEngine.Audio.AudioMixerGroup _blockedAudioGroup;
        [SerializeField, Min(0)] private float _blockedSoundCooldown = 0.12f;
        [SerializeField, Min(0)] private float _blockedShakeDuration = 0.2f;
        [SerializeField, Min(0)] private float _blockedShakeDistance = 10;
        [SerializeField, Min(1)] private int _blockedShakeOscillations = 3;
        [SerializeField] private Ease _blockedShakeEase;

        private SpriteInfo currentSpriteInfo;
        /// <summary>
        /// Negative infinity lets the first blocked sound pass the cooldown check.
        /// </summary>
        private float _lastBlockedSoundTime = float.NegativeInfinity;
        private IO.InputListener _inputListener;
        private Vector3 _baseLocalPosition;
        private bool _hasCachedBaseLocalPosition;
        private MotionHandle _blockedShakeHandle;

        private void Awake() {
            _inputListener = MMPersistentSingleton<IO.InputListener>.Instance;
            _inputListener.ControlSchemeChanged += OnControlSchemeChanged;
            PlayerMovement.OnControlModeChanged += OnControlSchemeChanged;
            OnControlSchemeChanged(_inputListener.CurrentControlScheme);
        }
        
        private void OnDestroy() {
            // Unity's null check skips unsubscribing if the listener was already destroyed.
            if (_inputListener)
                _inputListener.ControlSchemeChanged -= OnControlSchemeChanged;
            PlayerMovement.OnControlModeChanged -= OnControlSchemeChanged;
        }

        private void OnDisable() {
            // Cancels a running shake and puts the icon back at its base position.
            _blockedShakeHandle.TryCancel();
            ResetBlockedFeedbackPosition();
        }

        private void OnControlSchemeChanged(PlayerMovement.ControlMode controlMode) {
            // The movement control mode only picks the icon set while the listener reports
            // XboxController. Mouse mode then maps to SwordMove when aim-towards-movement is
            // enabled, otherwise to XboxController, and every other mode maps to JoystickMove.
            if (_inputListener.CurrentControlScheme != IO.InputListener.ControlScheme.XboxController)
                return;
            OnControlSchemeChanged(controlMode == PlayerMovement.ControlMode.Mouse
                ? PlayerMovement.EnableAimTowardsMovementMode ? IO.InputListener.ControlScheme.SwordMove : IO.InputListener.ControlScheme.XboxController
                : IO.InputListener.ControlScheme.JoystickMove);
        }

        private void OnControlSchemeChanged(IO.InputListener.ControlScheme controlScheme) {
            currentSpriteInfo = _platformSpecificIcons.TryGetValue(controlScheme, out var spriteInfo) ? spriteInfo : _platformSpecificIcons[IO.InputListener.ControlScheme.XboxController];
            SetSprite(true);
        }
        
        public void SetSprite(bool interactionEnabled, bool isInteracting = false) {
            // When interaction is disabled, the blocked sprite is shown. When it is enabled, the
            // interacting sprite is shown during interaction and the enabled sprite otherwise.
            iconImage.sprite = interactionEnabled ? isInteracting ? currentSpriteInfo.IsInteracting : currentSpriteInfo.InteractionEnabled : currentSpriteInfo.InteractionBlocked;
            // A null sprite converts to false, so an icon that may be disabled hides itself when
            // the chosen sprite is empty.
            if (_canBeDisabled)
                gameObject.SetActive(iconImage.sprite);
        }

        public void PlayBlockedFeedback() {
            // The shake runs fire-and-forget, so the sound plays in the same call.
            PlayBlockedShake().Forget();
            PlayBlockedSound();
        }

        private async UniTaskVoid PlayBlockedShake() {
            var target = transform;
            if (!target || _blockedShakeDuration <= 0 || _blockedShakeDistance <= 0)
                return;

            // Caching only once means a shake started during another shake still returns to the
            // original position rather than to a shaken offset.
            CacheBaseLocalPosition();
            _blockedShakeHandle.TryCancel();
            // Snapping back before the new motion keeps successive shakes from drifting.
            target.localPosition = _baseLocalPosition;

            _blockedShakeHandle = LMotion.Create(0f, 1f, _blockedShakeDuration)
                .WithScheduler(MotionScheduler.UpdateRealtime)
                .WithEase(_blockedShakeEase)
                .Bind(progress => {
                    if (!target)
                        return;

                    // With 3 oscillations and a distance of 10, an eased progress of 1/12 gives
                    // sin(π/2) × 11/12 × 10 ≈ 9.17. At progress 1 the decay reaches 0, so the
                    // offset ends at zero.
                    float decay = 1 - progress;
                    float offsetX = Mathf.Sin(progress * Mathf.PI * 2 * _blockedShakeOscillations) * decay * _blockedShakeDistance;
                    target.localPosition = _baseLocalPosition + new Vector3(offsetX, 0, 0);
                });

            try {
                // Destroying the object cancels the await, and the catch swallows that
                // cancellation, so no reset runs on a destroyed object.
                await _blockedShakeHandle.ToUniTask(destroyCancellationToken);
                ResetBlockedFeedbackPosition();
            } catch (System.OperationCanceledException) {}
        }

        private void PlayBlockedSound() {
            // The cooldown uses unscaled time. With 0.12 s, a second block 0.05 s after the first
            // plays no sound, although the shake still restarts.
            if (!_blockedAudioClip || Time.unscaledTime - _lastBlockedSoundTime < _blockedSoundCooldown)
                return;

            _lastBlockedSoundTime = Time.unscaledTime;
            float minPitch = Mathf.Min(_blockedMinPitch, _blockedMaxPitch);
            float maxPitch = Mathf.Max(_blockedMinPitch, _blockedMaxPitch);
            float pitch = Random.Range(minPitch, maxPitch);

            MMSoundManagerSoundPlayEvent.Trigger(
                _blockedAudioClip,
                MMSoundManager.MMSoundManagerTracks.Sfx,
                transform.position,
                false,
                _blockedVolume,
                audioGroup: _blockedAudioGroup,
                pitch: pitch
            );
        }

        private void CacheBaseLocalPosition() {
            if (_hasCachedBaseLocalPosition)
                return;

            _baseLocalPosition = transform.localPosition;
            _hasCachedBaseLocalPosition = true;
        }

        private void ResetBlockedFeedbackPosition() {
            // Nothing is restored before a first shake has cached a base position.
            if (_hasCachedBaseLocalPosition && transform)
                transform.localPosition = _baseLocalPosition;
        }

        /// <summary>
        /// One sprite each for the enabled, interacting and blocked states of a single control
        /// scheme.
        /// </summary>
        [System.Serializable] public struct SpriteInfo {
            public Sprite InteractionEnabled, IsInteracting, InteractionBlocked;
        }
    }
}
