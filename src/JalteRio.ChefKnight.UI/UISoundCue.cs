/*
 * Plays an optional UI sound effect through MMSoundManager on the Sfx track. The cue is routed to
 * the configured mixer group, and each play gets a random pitch.
 */
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Audio;

namespace JalteRio.ChefKnight.UI
{
    [System.Serializable]
    public class UISoundCue
    {
        [SerializeField] private AudioClip _clip;
        [SerializeField] private AudioMixerGroup _group;
        [SerializeField] private float _minPitch = 1f;
        [SerializeField] private float _maxPitch = 1f;

        public void Play(Vector3 position)
        {
            // With no clip assigned the cue stays silent and nothing is triggered.
            if (!_clip) {
                return;
            }

            MMSoundManagerSoundPlayEvent.Trigger(
                _clip, MMSoundManager.MMSoundManagerTracks.Sfx, position, 
                false, 
                1f, 
                0, 
                false, 
                0f, 
                1f, 
                null, 
                false, 
                null, 
                _group,
                Random.Range(_minPitch, _maxPitch));
        }
    }
}
