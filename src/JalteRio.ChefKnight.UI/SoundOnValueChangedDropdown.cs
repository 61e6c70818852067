/*
 * Plays a one-shot sound effect through the MoreMountains sound manager each time the dropdown's
 * value changes. Awake subscribes OnValueChanged to the dropdown's onValueChanged event and
 * OnDestroy removes it, so the handler is attached for the component's lifetime. Each play picks a
 * random pitch between the two pitch fields and sends the clip to the Sfx track at this object's
 * position, routed through the chosen mixer group.
 */
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.Pool;

namespace JalteRio.ChefKnight.UI
{
    [RequireComponent(typeof(TMP_Dropdown))]
    public class SoundOnValueChangedDropdown : MonoBehaviour
    {
        /// <summary>
        /// Awake dereferences this field directly, so it must be assigned in the inspector.
        /// </summary>
        [SerializeField] private TMP_Dropdown _dropdown;

        [SerializeField] private AudioClip _audioClip;
        [SerializeField] private AudioMixerGroup _audioGroup;
        [SerializeField] private float _minPitch = 1;
        [SerializeField] private float _maxPitch = 1;

        public void Awake() => _dropdown.onValueChanged.AddListener(OnValueChanged);
        public void OnDestroy() => _dropdown.onValueChanged.RemoveListener(OnValueChanged);

        /// <summary>
        /// The new index is not used; every change plays the same clip.
        /// </summary>
        private void OnValueChanged(int newValue)
        {
            // Float Random.Range can return either end of the range, so the default 1 and 1 always
            // gives pitch 1, while 0.9 and 1.1 gives any value between them.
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
