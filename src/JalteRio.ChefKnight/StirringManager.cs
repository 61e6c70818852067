/*
 * Runs a stirring minigame in which the player must alternate left and right stir inputs while
 * paired with an interaction module. Each accepted input flips the remembered side, swings the
 * ladle between 0 and 180 degrees around Y, and gives the pot sprite a short out-and-back tilt and
 * slide. It also recolours the two input prompts, plays feedbacks and raises OnSideSwitched. An
 * input is ignored if it repeats the last side, arrives during the cooldown, or comes while the
 * module is not paired. Input subscriptions are added in Start and removed in OnDestroy.
 */
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using LitMotion;
using LitMotion.Extensions;
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace JalteRio.ChefKnight
{
    public class StirringManager : MonoBehaviour
    {
        [Header("Ladle Animation Config")]
        [SerializeField]
        private float _stirCooldown = 0.2f;
        [SerializeField]
        private float _animationDuration = .5f;
        [SerializeField]
        private Ease _stirEase = Ease.OutQuart;

        [Header("Pot Animation Config")]
        [SerializeField]
        private float _potMotionDelay = 0.1f;
        [SerializeField]
        private float _potAnimationDuration = 0.1f;
        [SerializeField]
        private Vector3 _potAngleChange = new(0, 5, 0);
        [SerializeField]
        private Vector3 _potPositionChange = new(0.5f, 0, 0);
        [SerializeField]
        private Ease _potAnimationEase = Ease.OutQuart;


        [SerializeField]
        private InteractionModule _interactionModule;
        [SerializeField]
        private Transform _ladleParent;
        [SerializeField]
        private Transform _potSpriteRenderer;

        [SerializeField]
        private Image _leftInputImage;
        [SerializeField]
        private Image _rightInputImage;

        [SerializeField]
        private MMF_Player _leftInputFeedback;
        [SerializeField]
        private MMF_Player _rightInputFeedback;

        [Header("Input Blocks Config")]
        [SerializeField]
        private Color _activeColor;
        [Header("Input Blocks Config")]
        [SerializeField]
        private Color _inactiveColor;

        [SerializeField]
        private InputListener _input;

        [SerializeField]
        private MMF_Player _stirSoundFeedback;

        [SerializeField]
        private MMF_Player _dishBlockFeedback;

        [SerializeField]
        private Cooker _cookingPot;

        /// <summary>
        /// Starts false, so the first accepted stir must be a right input. The flag also decides
        /// which prompt is shown as active.
        /// </summary>
        private bool wasLastSideRight = false;
        public event UnityAction OnSideSwitched;

        private InputListener _inputListener;

        private MotionHandle _ladleMotionHandle;
        private MotionHandle _potRotationMotionHandle;
        private MotionHandle _potPositionMotionHandle;

        /// <summary>
        /// The ladle's swing target in local Euler angles: right stirs animate from 0 to 180, and
        /// left stirs from 180 back to 0.
        /// </summary>
        private Vector3 _stirVector = new Vector3(0, 180, 0);

        private float _lastStirTime;
        private bool CanStir => Time.time - _lastStirTime >= _stirCooldown;

        private void Start()
        {
            _input.LeftStir += OnLeftInput;
            _input.RightStir += OnRightInput;

            _interactionModule.OnPlayerAboutToEnterRange += UpdateInteractionModule;
        }

        private void OnDestroy()
        {
            _input.LeftStir -= OnLeftInput;
            _input.RightStir -= OnRightInput;

            _interactionModule.OnPlayerAboutToEnterRange -= UpdateInteractionModule;

            // Leaves the prompts in the left-active colouring that matches wasLastSideRight being
            // false.
            _leftInputImage.color = _activeColor;
            _rightInputImage.color = _inactiveColor;
        }

        private void OnRightInput()
        {
            // Rejects a right input when the last accepted side was already right, which enforces
            // strict alternation.
            if (!_interactionModule.IsPaired || wasLastSideRight || !CanStir)
                return;

            wasLastSideRight = true;
            SwitchSides();
        }

        private void OnLeftInput()
        {
            if (!_interactionModule.IsPaired || !wasLastSideRight || !CanStir)
                return;

            wasLastSideRight = false;
            SwitchSides();
        }

        private void UpdateInteractionModule() { }

        private void SwitchSides()
        {
            // Stamped first, so CanStir blocks any input that arrives during this switch's
            // animations, for example until 1.2 s for a stir at 1.0 s with a 0.2 cooldown.
            _lastStirTime = Time.time;

            if (wasLastSideRight)
            {
                _leftInputImage.color = _inactiveColor;
                _rightInputImage.color = _activeColor;

                // The other side's feedback is stopped and restored before this side's feedback
                // plays, so its prompt effect does not linger.
                _leftInputFeedback.StopFeedbacks();
                _leftInputFeedback.RestoreInitialValues();
                _rightInputFeedback.PlayFeedbacks();

                // TryComplete snaps any ladle motion still running to its end before a new one is
                // bound, so two motions never drive the same transform at once.
                _ladleMotionHandle.TryComplete();
                _ladleMotionHandle = LMotion.Create(Vector3.zero, _stirVector, _animationDuration)
                                            .WithEase(_stirEase)
                                            .BindToLocalEulerAngles(_ladleParent);

                _potRotationMotionHandle.TryComplete();
                // Two Yoyo loops play the tilt out and back, so the pot returns to zero after the
                // delay plus twice the duration, which is 0.3 s with the defaults.
                _potRotationMotionHandle = LMotion.Create(Vector3.zero, _potAngleChange, _potAnimationDuration)
                                                  .WithEase(_potAnimationEase)
                                                  .WithDelay(_potMotionDelay)
                                                  .WithLoops(2, LoopType.Yoyo)
                                                  .BindToLocalEulerAngles(_potSpriteRenderer);

                _potPositionMotionHandle.TryComplete();
                _potPositionMotionHandle = LMotion.Create(Vector3.zero, _potPositionChange, _potAnimationDuration)
                                                  .WithEase(_potAnimationEase)
                                                  .WithDelay(_potMotionDelay)
                                                  .WithLoops(2, LoopType.Yoyo)
                                                  .BindToLocalPosition(_potSpriteRenderer);
            }
            else
            {
                _leftInputImage.color = _activeColor;
                _rightInputImage.color = _inactiveColor;

                _rightInputFeedback.StopFeedbacks();
                _rightInputFeedback.RestoreInitialValues();
                _leftInputFeedback.PlayFeedbacks();

                _ladleMotionHandle.TryComplete();
                // Mirrors the right branch: the ladle swings back from 180 to 0, and the pot tilts
                // and slides the opposite way through the negated vectors.
                _ladleMotionHandle = LMotion.Create(_stirVector, Vector3.zero, _animationDuration)
                                            .WithEase(_stirEase)
                                            .BindToLocalEulerAngles(_ladleParent);

                _potRotationMotionHandle.TryComplete();
                _potRotationMotionHandle = LMotion.Create(Vector3.zero, -_potAngleChange, _potAnimationDuration)
                                                  .WithEase(_potAnimationEase)
                                                  .WithDelay(_potMotionDelay)
                                                  .WithLoops(2, LoopType.Yoyo)
                                                  .BindToLocalEulerAngles(_potSpriteRenderer);

                _potPositionMotionHandle.TryComplete();
                _potPositionMotionHandle = LMotion.Create(Vector3.zero, -_potPositionChange, _potAnimationDuration)
                                                  .WithEase(_potAnimationEase)
                                                  .WithDelay(_potMotionDelay)
                                                  .WithLoops(2, LoopType.Yoyo)
                                                  .BindToLocalPosition(_potSpriteRenderer);
            }

            // Raised after the visuals have started, so listeners see the updated
            // wasLastSideRight.
            OnSideSwitched?.Invoke();

            _stirSoundFeedback.PlayFeedbacks();
            // The dish feedback is restarted rather than layered, so rapid stirs reset it each
            // time.
            StopResetAndPlayFeedbacks(_dishBlockFeedback);
        }

        /// <summary>
        /// Restarts a feedback player: one that is already playing is stopped and has its initial
        /// values restored before it plays again, while an idle one simply plays.
        /// </summary>
        public void StopResetAndPlayFeedbacks(MMF_Player player)
        {
            if (player.IsPlaying)
            {
                player.StopFeedbacks();
                player.RestoreInitialValues();
            }

            player.PlayFeedbacks();
        }
    }
}
