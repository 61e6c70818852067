/*
 * Drives a slider from RunManager.remainingTime every frame and plays a ticking sound when little
 * time is left. When the round stops while ticking is playing, the ticking stops and a ring sound
 * plays.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalteRio.ChefKnight
{
    public class RunTimer : MonoBehaviour
    {
        [SerializeField] private Slider _slider;
        [SerializeField] private AudioSource _tickingAudio;
        [SerializeField] private AudioSource _ringAudio;
        [SerializeField] private int timeToPlayWarningSound = 3;
        /// <summary>
        /// Kept at 1 or above; the display raises it whenever the remaining time exceeds it.
        /// </summary>
        private float _displayMaxTime = 1f;

        /// <summary>
        /// The base threshold scaled by the biome's hunger drain multiplier; for example, 3 seconds
        /// × 1.5 gives a warning at 4.5 seconds or less.
        /// </summary>
        private float EffectiveTimeToPlayWarningSound => timeToPlayWarningSound * RunManager.Instance.SelectedBiomeAtRunStart.hungerDrainMultiplier;

        private void Awake()
        {
            RunManager.OnRunStarted += SetStartingValues;
            PlayerStatsManager.OnStatsChanged += SetStartingValues;
        }

        private void OnDestroy()
        {
            RunManager.OnRunStarted -= SetStartingValues;
            PlayerStatsManager.OnStatsChanged -= SetStartingValues;
        }

        private void SetStartingValues()
        {
            // The slider's maximum is at least 1 second, even when the base timer is 0 or
            // negative.
            _displayMaxTime = Mathf.Max(1f, RunManager.Instance.baseTimerSeconds);

            _slider.minValue = 0f;
            _slider.maxValue = _displayMaxTime;
            UpdateTimerDisplay(RunManager.Instance.remainingTime);
        }

        void Update()
        {
            UpdateTimerDisplay(RunManager.Instance.remainingTime);

            if (_tickingAudio.isPlaying)
            {
                // The ticking pitch follows Time.timeScale, so slowed time also slows the ticking.
                _tickingAudio.pitch = Time.timeScale;
            }

            if (!RunManager.Instance.RoundInProgress)
            {
                // The ring plays only at the moment ticking stops, not on every frame while no
                // round is running.
                if (_tickingAudio.isPlaying && _tickingAudio.clip)
                {
                    _tickingAudio.Stop();
                    _ringAudio.Play();
                }

                return;
            }

            float remainingTime = Mathf.Max(0f, RunManager.Instance.remainingTime);
            // An infinite remaining time never triggers the warning.
            if (!float.IsInfinity(remainingTime) && remainingTime <= EffectiveTimeToPlayWarningSound && !_tickingAudio.isPlaying)
            {
                if (_tickingAudio.clip)
                    _tickingAudio.Play();
            }
        }

        private void UpdateTimerDisplay(float remainingTime)
        {
            // An infinite time fills the bar completely.
            if (float.IsInfinity(remainingTime))
            {
                _slider.maxValue = Mathf.Max(1f, _displayMaxTime);
                _slider.value = _slider.maxValue;
                return;
            }

            float clampedTime = Mathf.Max(0f, remainingTime);
            // For example, with a maximum of 60 and 75 remaining, the maximum grows to 75 so the
            // bar reads full instead of clipping.
            if (clampedTime > _displayMaxTime)
            {
                _displayMaxTime = clampedTime;
                _slider.maxValue = _displayMaxTime;
            }

            if (_slider.maxValue <= 0f)
            {
                _slider.maxValue = Mathf.Max(1f, _displayMaxTime);
            }

            _slider.value = clampedTime;
        }
    }
}
