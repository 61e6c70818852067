/*
 * Shows the active task's progress on the death screen and animates the bar and counter from the
 * value captured at round start to the current value. Bind stores the objective text, icon, target
 * and starting progress, then activates the object. That activation runs OnEnable, which reads the
 * current progress and starts UpdateSliderAnimated. The animation first shows the starting value,
 * waits a real-time delay, and then runs two LitMotion tweens, one for the slider and one for the
 * text. Disabling cancels the pending delay and both tweens, and each enable creates a new
 * cancellation source.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LitMotion;
using LitMotion.Extensions;

namespace JalteRio.ChefKnight
{
    public sealed class DeathScreenTaskView : MonoBehaviour
    {
        [SerializeField]
        private TMP_Text _taskText;
        [SerializeField]
        private Image _taskTargetIcon;
        [SerializeField]
        private Slider _slider;
        [SerializeField]
        private float _timeToFill = 3f;
        [SerializeField]
        private float _animationDelay = 1f;
        [SerializeField]
        private bool _clampToTargetGoal = true;
        [SerializeField]
        private bool _forceDisable;

        private TaskManager _manager;
        private MotionHandle _motionHandle;
        private MotionHandle _textMotionHandle;
        private CancellationTokenSource _animationCancellationTokenSource;
        private ulong _newProgress;
        private ulong _target;
        /// <summary>
        /// Progress read in Bind; the tweens always start from this value, not from whatever the
        /// bar showed before.
        /// </summary>
        private ulong _progressAtRoundStart;
        private string _objectiveDescription;

        private TaskInstance ActiveTask => _manager.ActiveTask;

        private void Awake()
        {
            if (_forceDisable)
            {
                gameObject.SetActive(false);
            }
        }

        public void Bind(TaskManager manager)
        {
            _manager = manager;
            // The fields below must be set before SetActive(true), because activation runs
            // OnEnable, which reads them.
            if (_manager == null || !ActiveTask || _forceDisable)
            {
                gameObject.SetActive(false);
                return;
            }

            _objectiveDescription = ActiveTask.GetObjectiveText();
            _progressAtRoundStart = _manager.GetProgress();
            _taskTargetIcon.sprite = ActiveTask.GetIcon();
            _target = ActiveTask.GetTarget();
            gameObject.SetActive(true);
        }

        private void OnEnable()
        {
            if (_manager == null || !ActiveTask)
            {
                gameObject.SetActive(false);
                return;
            }

            // Only kill and gather kinds get the animated view; any other kind hides the object
            // and returns before an animation starts.
            switch (_manager.GetMode(ActiveTask))
            {
                case StatKind.TotalEnemiesKilled:
                case StatKind.EnemiesKilledInBiome:
                case StatKind.EnemyKilledById:
                case StatKind.ResourceGatheredById:
                case StatKind.ResourcesGatheredInBiome:
                    gameObject.SetActive(true);
                    break;
                default:
                    gameObject.SetActive(false);
                    return;
            }

            _newProgress = _manager.GetProgress();
            if (_clampToTargetGoal)
            {
                // For example, progress 70 with target 50 is shown as 50.
                _newProgress = Math.Min(_newProgress, _target);
            }

            ResetAnimationCancellationTokenSource();
            UpdateSliderAnimated(_animationCancellationTokenSource.Token).Forget();
        }

        private async UniTaskVoid UpdateSliderAnimated(CancellationToken cancellationToken)
        {
            if (!_slider || !_taskText)
            {
                return;
            }

            _taskText.text = $"{_objectiveDescription} - ({TaskObjectiveText.BuildProgressText(_progressAtRoundStart, _target)})";
            _slider.value = CalculateFillRatio(_progressAtRoundStart, _target);

            // A realtime delay keeps counting when Time.timeScale is zero; cancellation returns a
            // flag instead of throwing, and the component checks cover destruction during the
            // wait.
            bool canceled = await UniTask.Delay(TimeSpan.FromSeconds(_animationDelay), DelayType.Realtime, cancellationToken: cancellationToken).SuppressCancellationThrow();
            if (canceled || !_slider || !_taskText)
            {
                return;
            }

            // Stops tweens left from an earlier enable so that two motions never write the same
            // slider or text.
            _motionHandle.TryCancel();
            _textMotionHandle.TryCancel();

            float targetProgress = CalculateFillRatio(_newProgress, _target);
            // Starts from the slider's current value, which was just set to the round-start ratio.
            _motionHandle = LMotion.Create(_slider.value, targetProgress, _timeToFill)
                .WithEase(Ease.OutQuad)
                .WithScheduler(MotionScheduler.UpdateRealtime)
                .Bind(this, (value, view) =>
                {
                    // The view is passed as state instead of being captured; this check skips
                    // frames after the view or slider is destroyed.
                    if (!view || !view._slider)
                    {
                        return;
                    }

                    view._slider.value = value;
                });

            // The text tween runs a factor from 0 to 1, which LerpLong turns into a whole count
            // between the start progress and the new progress.
            _textMotionHandle = LMotion.Create(0f, 1f, _timeToFill)
                .WithEase(Ease.OutQuad)
                .WithScheduler(MotionScheduler.UpdateRealtime)
                .Bind(this, (progress, view) =>
                {
                    if (!view || !view._taskText || view._manager == null || !view.ActiveTask)
                    {
                        return;
                    }

                    ulong interpolated = LerpLong(view._progressAtRoundStart, view._newProgress, progress);
                    view._taskText.text = $"{view._objectiveDescription} - ({TaskObjectiveText.BuildProgressText(interpolated, view._target)})";
                });
        }

        private void OnDisable()
        {
            CancelAnimations();
        }

        private void OnDestroy()
        {
            CancelAnimations();
            // Disposed only here; OnDisable only cancels, and the next OnEnable replaces the
            // source.
            _animationCancellationTokenSource?.Dispose();
        }

        private void ResetAnimationCancellationTokenSource()
        {
            _animationCancellationTokenSource?.Cancel();
            _animationCancellationTokenSource?.Dispose();
            // Linking to destroyCancellationToken also ends the delay when the component is
            // destroyed.
            _animationCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        }

        private void CancelAnimations()
        {
            _animationCancellationTokenSource?.Cancel();
            _motionHandle.TryCancel();
            _textMotionHandle.TryCancel();
        }

        /// <summary>
        /// Returns 0 for a zero target, otherwise progress divided by target and clamped to [0,1];
        /// for example, 30 of 50 gives 0.6 and 80 of 50 gives 1.
        /// </summary>
        private static float CalculateFillRatio(ulong progress, ulong target)
        {
            if (target == 0UL)
            {
                return 0f;
            }

            return Mathf.Clamp01((float)((double)progress / target));
        }

        private static ulong LerpLong(ulong from, ulong to, float t)
        {
            // Interpolates in double so a decreasing range also works: from 30 to 50 at t 0.5
            // gives 30 + 20 × 0.5 = 40, rounded to the nearest integer.
            return (ulong)Math.Round(from + (((double)to - from) * t));
        }
    }
}
