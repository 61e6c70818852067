/*
 * Plays one sound clip whose pitch rises and volume falls with each call made in quick succession,
 * so repeated interactions sound like an escalating streak. Each PlaySound raises the pitch by a
 * fixed step up to a cap, lowers the volume by a step down to a floor, and records the time.
 * Update puts both back to their starting values once no call has arrived within the reset time.
 */
using MoreMountains.Tools;
using JalteRio.Utils;
using JalteRio.Utils.Extensions;
using UnityEngine;
using UnityEngine.Audio;

namespace JalteRio.ChefKnight
{
    public class RisingInteractionSoundController : MonoBehaviour
    {
        [SerializeField]
        private AudioClip _audioClip;
        [SerializeField]
        private AudioMixerGroup _audioGroup;
        [SerializeField]
        private float _minPitch = 1;
        [SerializeField]
        private float _maxPitch = 4;
        [SerializeField]
        private MinMax _randomizePitchRange = new MinMax(0, 0);
        [SerializeField]
        private float _pitchChangeIncrement = 0.01f;
        [SerializeField]
        private float _resetTime = 1.0f;

        [SerializeField]
        private float _maxIntensity = 1;
        [SerializeField]
        private float _minIntensity = 0.5f;
        [SerializeField]
        private float _intensityChangeDecrement = 0.003f;

        private float _currentPitch;
        private float _currentIntensity;

        private float _lastPlayTime;

        protected void Awake()
        {
            _currentPitch = _minPitch;
            _currentIntensity = _maxIntensity;
        }

        private void Update()
        {
            // The Approximately check skips the reset when the pitch is already at its minimum, so
            // the reset only runs after a streak has actually raised it.
            if (Time.time - _lastPlayTime > _resetTime && !Mathf.Approximately(_currentPitch, _minPitch))
            {
                _currentPitch = _minPitch;
                _currentIntensity = _maxIntensity;
            }
        }

        public void PlaySound()
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            // Example with the defaults: the first call plays at pitch 1.01 and volume 0.997.
            // Pitch reaches the cap of 4 after 300 calls, and volume reaches the 0.5 floor after
            // about 167 calls.
            _currentPitch = Mathf.Min(_currentPitch + _pitchChangeIncrement, _maxPitch);
            _currentIntensity = Mathf.Max(_currentIntensity - _intensityChangeDecrement, _minIntensity);

            _lastPlayTime = Time.time;

            MMSoundManagerSoundPlayEvent.Trigger(
                        _audioClip,
                        MMSoundManager.MMSoundManagerTracks.Sfx,
                        position: transform.position,
                        loop: default,
                        volume: _currentIntensity,
                        mmSoundManagerPlayOptions: null,
                        mmTweenType: default,
                        bypassEffects: default,
                        reverbZoneMix: 1,
                        audioSource: default,
                        audioGroup: _audioGroup,
                        pitch: _currentPitch + _randomizePitchRange.Random());
        }
    }
}
