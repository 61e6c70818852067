/*
 * Plays a one-shot sound effect through the MoreMountains sound manager when the slider's value
 * changes, but only for sliders set to whole numbers. Awake subscribes to onValueChanged and
 * OnDestroy unsubscribes. Each sound gets a random pitch between the two pitch fields and goes to
 * the Sfx track at this object's position through the chosen mixer group.
 */
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.Pool;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI
{
    [RequireComponent(typeof(Slider))]
    public class SoundOnValueChangedSlider : MonoBehaviour
    {
        [SerializeField] private Slider _slider;

        [SerializeField] private AudioClip _audioClip;
        [SerializeField] private AudioMixerGroup _audioGroup;
        [SerializeField] private float _minPitch = 1;
        [SerializeField] private float _maxPitch = 1;

        public void Awake() => _slider.onValueChanged.AddListener(OnValueChanged);
        public void OnDestroy() => _slider.onValueChanged.RemoveListener(OnValueChanged);

        private void OnValueChanged(float newValue)
        {
            // A continuous slider changes value on almost every drag frame, so it gets no sound at
            // all. A whole-number slider dragged from 0 to 3 in one direction changes value three
            // times and plays three sounds.
            if (!_slider.wholeNumbers)
            {
                return;
            }

            float pitch = Random.Range(_minPitch, _maxPitch);

            MMSoundManagerSoundPlayEvent.Trigger(
                audioClip: _audioClip,
                track: MMSoundManager.MMSoundManagerTracks.Sfx,
                location: transform.position,
                loop: false,
                volume: 1f,
                ID: 0, // Associates the sound with an ID.
                fade: false,
                fadeInitialVolume: 0f,
                fadeDuration: 1f,
                fadeTween: null,
                persistent: false,
                recycleAudioSource: null,
                audioGroup: _audioGroup,
                pitch: pitch
            );
        }
    }
}
