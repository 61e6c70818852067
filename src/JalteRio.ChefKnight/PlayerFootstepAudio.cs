/*
 * Plays a footstep sound with a random pitch when PlayFootstep is called from outside, through an
 * MMSoundManager play event on the Sfx track. CanPlayFootstep rejects the call when the component
 * is inactive, no clip is set, the last step was too recent, or the assigned Rigidbody2D is moving
 * slower than a threshold. The sound is positioned at this transform and uses the configured
 * volume, mixer group and spatial blend. OnValidate keeps the pitch range ordered, so the random
 * pick always has min ≤ max.
 */
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Audio;

namespace JalteRio.ChefKnight
{
    /// <summary>
    /// Plays footsteps through the same MMSoundManager path used by attacks.
    /// </summary>
    public class PlayerFootstepAudio : MonoBehaviour
    {
        [SerializeField] private Rigidbody2D _playerRigidbody;

        [Header("Sound")]
            [SerializeField] private AudioClip _footstepClip;
            [SerializeField] private AudioMixerGroup _audioGroup;

            [SerializeField, Range(0f, 2f)] private float _volume = 1f;

            [SerializeField, Range(0f, 1f)] private float _spatialBlend;

            [SerializeField]
            private Vector2 _pitchRange = new Vector2(0.96f, 1.04f);

        [Header("Playback Guards")]
            [SerializeField, Min(0f)] private float _minimumMovementSpeed = 0.1f;

            [SerializeField, Min(0f)] private float _minimumIntervalBetweenSteps = 0.05f;

        /// <summary>
        /// Starting at negative infinity means the first step always passes the interval check.
        /// </summary>
        private float _lastFootstepTime = float.NegativeInfinity;

        public void PlayFootstep()
        {
            if (!CanPlayFootstep())
                return;

            // With the default range, the pitch falls between 0.96 and 1.04, so repeated steps do
            // not sound identical.
            var pitch = Random.Range(_pitchRange.x, _pitchRange.y);

            // Only clip, position, volume, mixer group, pitch and spatial blend come from this
            // component; every other argument is a fixed constant.
            MMSoundManagerSoundPlayEvent.Trigger(
                _footstepClip,
                MMSoundManager.MMSoundManagerTracks.Sfx,
                transform.position,
                false,
                _volume,
                0,
                false,
                0f,
                1f,
                null,
                false,
                null,
                _audioGroup,
                pitch,
                0f,
                _spatialBlend,
                false,
                false,
                false,
                false,
                false,
                false,
                128,
                1f,
                1f,
                0,
                AudioRolloffMode.Logarithmic,
                1f,
                500f,
                null
            );

            // The timestamp is set only after a sound was actually triggered, so rejected calls do
            // not push the next step back.
            _lastFootstepTime = Time.time;
        }

        private bool CanPlayFootstep()
        {
            if (!isActiveAndEnabled || !_footstepClip)
                return false;

            if (Time.time - _lastFootstepTime < _minimumIntervalBetweenSteps)
                return false;

            // Without a rigidbody, the speed check is skipped and only the interval limits steps.
            if (_playerRigidbody)
            {
                // Squared values avoid a square root; a 0.1 minimum speed is compared as 0.01.
                if (_playerRigidbody.linearVelocity.sqrMagnitude < _minimumMovementSpeed * _minimumMovementSpeed)
                    return false;
            }

            return true;
        }

        private void OnValidate()
        {
            // Swaps the ends if the designer enters them reversed, for example (1.04, 0.96)
            // becomes (0.96, 1.04).
            if (_pitchRange.x > _pitchRange.y)
                _pitchRange = new Vector2(_pitchRange.y, _pitchRange.x);
        }
    }
}
