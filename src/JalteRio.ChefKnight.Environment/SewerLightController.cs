/*
 * Drives a light, a scale pulse on a transform and two audio sources through a charge, erupt and
 * contract sequence that outside callers trigger through the public methods. BeginWarningCharge
 * ramps the light to its peak, starts both sounds after their offsets, and times a scale expansion
 * to finish when the charge ends. OnStreamErupted snaps to the expanded scale and peak light and
 * then fades the light out; the exit, narrowing and shrink calls contract the scale and fade the
 * emerge sound. Each kind of pending work owns one CancellationTokenSource linked to
 * destroyCancellationToken, and starting a new one cancels the previous one of the same kind.
 * ResetVisualState cancels everything and restores a dark light, stopped audio and the original
 * scale; it runs in Awake, OnDisable and OnDestroy, and on RunManager level-transition and run-end
 * events.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace JalteRio.ChefKnight.Environment
{
    public class SewerLightController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField]
        private Transform _animatedTransform;

        [SerializeField]
        private Light2D _light;

        [Header("Audio")]
        [SerializeField]
        private AudioSource _emergeAudioSource;

        [SerializeField]
        private AudioSource _eruptionAudioSource;

        [SerializeField, Range(0f, 1f)]
        private float _emergeAudioVolume = 1f;

        [SerializeField, Range(0f, 1f)]
        private float _eruptionAudioVolume = 1f;

        [SerializeField, Min(0f)]
        private float _emergeAudioPlayOffset = 0f;

        [SerializeField, Min(0f)]
        private float _eruptionAudioPlayOffset = 0f;

        [SerializeField, Min(0f)]
        private float _emergeAudioFadeInDuration = 0.1f;

        [SerializeField, Min(0f)]
        private float _emergeAudioFadeOutDuration = 0.25f;

        /// <summary>
        /// Zero or less means the peak is the light's intensity as set when Awake runs; a positive
        /// value replaces it, e.g. 3 makes every charge ramp to 3 whatever the light started at.
        /// </summary>
        [SerializeField, Min(0f)]
        private float _maxIntensityOverride = 0f;

        [Header("Light")]
        [SerializeField, Min(0f)]
        private float _fadeOutDuration = 0.15f;

        [Header("Entrance Scale")]
        [SerializeField]
        private Vector3 _expandedScaleMultiplier = new Vector3(1.15f, 1.15f, 1f);

        [SerializeField, Min(0f)]
        private float _expandDuration = 0.2f;

        [SerializeField, Min(0f)]
        private float _contractDuration = 0.4f;

        [SerializeField]
        private LitMotion.Ease _expandEase = LitMotion.Ease.OutBack;

        [SerializeField]
        private LitMotion.Ease _contractEase = LitMotion.Ease.OutCubic;

        /// <summary>
        /// A null source means nothing of that kind is running; the matching Cancel method cancels,
        /// disposes and clears it.
        /// </summary>
        private CancellationTokenSource _lightAnimationCancellationTokenSource;
        private CancellationTokenSource _delayedExpandCancellationTokenSource;
        private CancellationTokenSource _scaleAnimationCancellationTokenSource;

        private CancellationTokenSource _emergeAudioCancellationTokenSource;
        private CancellationTokenSource _eruptionAudioCancellationTokenSource;

        private CancellationTokenSource _emergeAudioFadeCancellationTokenSource;
        private float _maxIntensity;
        private Vector3 _originalScale;
        private Vector3 _expandedScale;

        private void Awake()
        {
            if (_animatedTransform == null)
            {
                _animatedTransform = transform;
            }

            // Captured before ResetVisualState runs so that ResetScale and every contraction
            // return to the scale set up in the scene.
            _originalScale = _animatedTransform.localScale;
            _expandedScale = Vector3.Scale(_originalScale, _expandedScaleMultiplier);
            // Must read the light before ResetVisualState, because SetIntensity(0) overwrites
            // light.intensity and would make the peak zero.
            _maxIntensity = _light != null && _maxIntensityOverride <= 0f ? _light.intensity : _maxIntensityOverride;

            ResetVisualState();
        }

        private void OnEnable()
        {
            // Paired with the removals in OnDisable, so a disabled object no longer reacts to run
            // events.
            RunManager.DuringLevelTransition += ResetVisualState;
            RunManager.OnRunEnded += ResetVisualState;
        }

        private void OnDisable()
        {
            RunManager.DuringLevelTransition -= ResetVisualState;
            RunManager.OnRunEnded -= ResetVisualState;
            ResetVisualState();
        }

        private void OnDestroy()
        {
            // Removing a handler that is not subscribed does nothing, so repeating the OnDisable
            // removals here has no effect.
            RunManager.DuringLevelTransition -= ResetVisualState;
            RunManager.OnRunEnded -= ResetVisualState;
            ResetVisualState();
        }

        /// <summary>
        /// The light ramps from its current intensity, not from zero, so a charge restarted
        /// mid-fade continues from the present brightness; a duration of zero or less sets the peak
        /// at once.
        /// </summary>
        public void BeginWarningCharge(float duration)
        {
            PlayEmergeAudio();
            PlayEruptionAudio();

            if (_light != null)
            {
                AnimateLightIntensity(_light.intensity, _maxIntensity, duration);
            }

            ScheduleExpand(duration);
        }

        public void OnStreamErupted()
        {
            CancelDelayedExpand();

            // Mathf.Min caps the snap at 0.05 s, e.g. an expand duration of 0.2 becomes 0.05; if
            // the scheduled expand already finished, from and to match and the scale stays put.
            AnimateScale(_animatedTransform.localScale, _expandedScale, Mathf.Min(_expandDuration, 0.05f), _expandEase);

            if (_light != null)
            {
                // Stops the charge ramp first, so its loop cannot overwrite the peak value set on
                // the next line before FadeOut starts a new ramp from the peak to zero.
                CancelLightAnimation();
                SetIntensity(_maxIntensity);
            }

            FadeOut(_fadeOutDuration);
        }

        public void OnStreamFullyExitedOpening()
        {
            CancelDelayedExpand();

            AnimateScale(
                _animatedTransform.localScale,
                _originalScale,
                _contractDuration,
                _contractEase
            );
        }

        public void OnStreamStartedNarrowingDown()
        {
            FadeOutEmergeAudio();
        }

        /// <summary>
        /// Same contraction as OnStreamFullyExitedOpening, but the caller supplies the duration and
        /// ease instead of the serialized contract settings.
        /// </summary>
        public void SyncContractToStreamShrink(float duration, LitMotion.Ease ease)
        {
            CancelDelayedExpand();

            AnimateScale(
                _animatedTransform.localScale,
                _originalScale,
                duration,
                ease
            );
        }

        public void FadeOut(float duration)
        {
            if (_light == null)
            {
                return;
            }

            AnimateLightIntensity(_light.intensity, 0f, duration);
        }
        private void PlayEmergeAudio()
        {
            CancelEmergeAudio();
            CancelEmergeAudioFade();

            if (_emergeAudioSource == null)
            {
                return;
            }

            // Linking to destroyCancellationToken stops the pending start when the object is
            // destroyed, even if the Cancel methods are never called.
            _emergeAudioCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            PlayEmergeAudioAsync(_emergeAudioCancellationTokenSource.Token).Forget();
        }

        private async UniTaskVoid PlayEmergeAudioAsync(CancellationToken cancellationToken)
        {
            if (_emergeAudioPlayOffset > 0f)
            {
                await UniTask.WaitForSeconds(_emergeAudioPlayOffset, cancellationToken: cancellationToken);
            }

            // The source reference is checked again because it may have been cleared during the
            // wait.
            if (cancellationToken.IsCancellationRequested || _emergeAudioSource == null)
            {
                return;
            }

            // Starts at zero volume so the fade-in on the next lines begins from silence.
            _emergeAudioSource.volume = 0f;
            _emergeAudioSource.Play();
            FadeEmergeAudio(0f, _emergeAudioVolume, _emergeAudioFadeInDuration);
        }

        private void PlayEruptionAudio()
        {
            CancelEruptionAudio();

            if (_eruptionAudioSource == null)
            {
                return;
            }

            _eruptionAudioCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            PlayEruptionAudioAsync(_eruptionAudioCancellationTokenSource.Token).Forget();
        }

        private async UniTaskVoid PlayEruptionAudioAsync(CancellationToken cancellationToken)
        {
            if (_eruptionAudioPlayOffset > 0f)
            {
                await UniTask.WaitForSeconds(_eruptionAudioPlayOffset, cancellationToken: cancellationToken);
            }

            if (cancellationToken.IsCancellationRequested || _eruptionAudioSource == null)
            {
                return;
            }

            // Unlike the emerge sound, this one has no fade and plays at the configured volume at
            // once.
            _eruptionAudioSource.volume = _eruptionAudioVolume;
            _eruptionAudioSource.Play();
        }

        private void FadeOutEmergeAudio()
        {
            // Cancels a start still waiting on its offset, so the sound cannot begin after the
            // fade-out was requested.
            CancelEmergeAudio();

            // A source that is not playing has nothing to fade, for example while its play offset
            // has not yet elapsed.
            if (_emergeAudioSource == null || !_emergeAudioSource.isPlaying)
            {
                return;
            }

            FadeEmergeAudio(_emergeAudioSource.volume, 0f, _emergeAudioFadeOutDuration, true);
        }

        private void FadeEmergeAudio(float from, float to, float duration, bool stopAtEnd = false)
        {
            CancelEmergeAudioFade();

            if (_emergeAudioSource == null)
            {
                return;
            }

            // A duration of zero or less applies the target volume at once instead of starting a
            // loop that would divide by zero.
            if (duration <= 0f)
            {
                _emergeAudioSource.volume = to;
                if (stopAtEnd)
                {
                    _emergeAudioSource.Stop();
                }

                return;
            }

            _emergeAudioFadeCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            FadeEmergeAudioAsync(from, to, duration, stopAtEnd, _emergeAudioFadeCancellationTokenSource.Token).Forget();
        }

        private async UniTaskVoid FadeEmergeAudioAsync(float from, float to, float duration, bool stopAtEnd, CancellationToken cancellationToken)
        {
            float elapsed = 0f;

            // Advances by scaled frame time and clamps the ratio, e.g. a 0.25 s fade at 60 fps
            // takes about 15 steps and the last one cannot overshoot the target.
            while (elapsed < duration && !cancellationToken.IsCancellationRequested)
            {
                elapsed += Time.deltaTime;
                _emergeAudioSource.volume = Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration));

                // Yield throws on cancellation, so a cancelled fade leaves the loop here and the
                // snap below does not run.
                await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
            }

            if (cancellationToken.IsCancellationRequested || _emergeAudioSource == null)
            {
                return;
            }

            // Snaps to the exact target because the last interpolated step may stop short of it.
            _emergeAudioSource.volume = to;

            if (stopAtEnd)
            {
                _emergeAudioSource.Stop();
            }
        }

        private void ScheduleExpand(float telegraphDuration)
        {
            CancelDelayedExpand();

            // Delay is the charge length minus the expand time, e.g. 1.0 − 0.2 = 0.8 s of waiting
            // and then a 0.2 s expand ending at 1.0 s; a charge of 0.1 s gives 0, so the expand
            // starts now and ends 0.1 s after the charge.
            float delay = Mathf.Max(0f, telegraphDuration - _expandDuration);

            if (delay <= 0f)
            {
                AnimateScale(_animatedTransform.localScale, _expandedScale, _expandDuration, _expandEase);
                return;
            }

            _delayedExpandCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            RunDelayedExpandAsync(delay, _delayedExpandCancellationTokenSource.Token).Forget();
        }

        private async UniTaskVoid RunDelayedExpandAsync(float delay, CancellationToken cancellationToken)
        {
            await UniTask.WaitForSeconds(delay, cancellationToken: cancellationToken);
            // Reads the scale when the delay ends, not when it was scheduled, so a change made
            // during the wait is the starting point.
            AnimateScale(_animatedTransform.localScale, _expandedScale, _expandDuration, _expandEase);
        }

        private void AnimateLightIntensity(float from, float to, float duration)
        {
            CancelLightAnimation();

            if (duration <= 0f)
            {
                SetIntensity(to);
                return;
            }

            _lightAnimationCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            AnimateLightIntensityAsync(from, to, duration, _lightAnimationCancellationTokenSource.Token).Forget();
        }

        private async UniTaskVoid AnimateLightIntensityAsync(float from, float to, float duration, CancellationToken cancellationToken)
        {
            float elapsed = 0f;

            while (elapsed < duration && !cancellationToken.IsCancellationRequested)
            {
                elapsed += Time.deltaTime;
                // SetIntensity also toggles the light's enabled flag, so a ramp up from zero turns
                // the light on during its first frames.
                SetIntensity(Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration)));

                await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
            }

            // A cancelled ramp leaves the intensity where it stopped, so the next animation can
            // start from the current value.
            if (!cancellationToken.IsCancellationRequested)
            {
                SetIntensity(to);
            }
        }

        /// <summary>
        /// Callers pass the current scale as from, so an interrupted animation continues from where
        /// it stopped instead of jumping.
        /// </summary>
        private void AnimateScale(Vector3 from, Vector3 to, float duration, LitMotion.Ease ease)
        {
            CancelScaleAnimation();

            if (_animatedTransform == null)
            {
                return;
            }

            if (duration <= 0f)
            {
                _animatedTransform.localScale = to;
                return;
            }

            _scaleAnimationCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            AnimateScaleAsync(from, to, duration, ease, _scaleAnimationCancellationTokenSource.Token).Forget();
        }

        private async UniTaskVoid AnimateScaleAsync(Vector3 from, Vector3 to, float duration, LitMotion.Ease ease, CancellationToken cancellationToken)
        {
            try
            {
                // The LitMotion motion writes localScale every frame; ToUniTask ends it when the
                // token is cancelled, and the catch below discards that cancellation.
                await LMotion.Create(from, to, duration)
                    .WithEase(ease)
                    .BindToLocalScale(_animatedTransform)
                    .ToUniTask(cancellationToken);
            }
            catch (System.OperationCanceledException)
            {
            }
        }

        private void CancelLightAnimation()
        {
            if (_lightAnimationCancellationTokenSource == null)
            {
                return;
            }

            // Cancelled before disposing so the running loop sees the request; clearing the field
            // makes repeat calls no-ops. The other Cancel methods follow the same steps.
            _lightAnimationCancellationTokenSource.Cancel();
            _lightAnimationCancellationTokenSource.Dispose();
            _lightAnimationCancellationTokenSource = null;
        }

        private void CancelDelayedExpand()
        {
            if (_delayedExpandCancellationTokenSource == null)
            {
                return;
            }

            _delayedExpandCancellationTokenSource.Cancel();
            _delayedExpandCancellationTokenSource.Dispose();
            _delayedExpandCancellationTokenSource = null;
        }

        private void CancelScaleAnimation()
        {
            if (_scaleAnimationCancellationTokenSource == null)
            {
                return;
            }

            _scaleAnimationCancellationTokenSource.Cancel();
            _scaleAnimationCancellationTokenSource.Dispose();
            _scaleAnimationCancellationTokenSource = null;
        }

        private void CancelEmergeAudio()
        {
            if (_emergeAudioCancellationTokenSource == null)
            {
                return;
            }

            _emergeAudioCancellationTokenSource.Cancel();
            _emergeAudioCancellationTokenSource.Dispose();
            _emergeAudioCancellationTokenSource = null;
        }

        private void CancelEruptionAudio()
        {
            if (_eruptionAudioCancellationTokenSource == null)
            {
                return;
            }

            _eruptionAudioCancellationTokenSource.Cancel();
            _eruptionAudioCancellationTokenSource.Dispose();
            _eruptionAudioCancellationTokenSource = null;
        }

        private void CancelEmergeAudioFade()
        {
            if (_emergeAudioFadeCancellationTokenSource == null)
            {
                return;
            }

            _emergeAudioFadeCancellationTokenSource.Cancel();
            _emergeAudioFadeCancellationTokenSource.Dispose();
            _emergeAudioFadeCancellationTokenSource = null;
        }

        private void SetIntensity(float intensity)
        {
            if (_light == null)
            {
                return;
            }

            _light.intensity = intensity;
            // The light component is disabled at or below 0.001, so a fade that ends at zero turns
            // it off fully and any positive ramp turns it back on.
            _light.enabled = intensity > 0.001f;
        }

        private void ResetVisualState()
        {
            // Cancels all running work before setting state, so no loop still in progress can
            // write over the reset values.
            CancelLightAnimation();
            CancelDelayedExpand();
            CancelScaleAnimation();
            ResetAudioState();
            SetIntensity(0f);
            ResetScale();
        }

        private void ResetAudioState()
        {
            CancelEmergeAudio();
            CancelEruptionAudio();
            CancelEmergeAudioFade();

            if (_emergeAudioSource != null)
            {
                _emergeAudioSource.Stop();
                _emergeAudioSource.volume = 0f;
            }

            if (_eruptionAudioSource != null)
            {
                _eruptionAudioSource.Stop();
                // The eruption source gets its configured volume back because its playback never
                // sets it; the emerge source stays at zero since its playback starts from silence
                // anyway.
                _eruptionAudioSource.volume = _eruptionAudioVolume;
            }
        }

        private void ResetScale()
        {
            if (_animatedTransform == null)
            {
                return;
            }

            _animatedTransform.localScale = _originalScale;
        }
    }
}
