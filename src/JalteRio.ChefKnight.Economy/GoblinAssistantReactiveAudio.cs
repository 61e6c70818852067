/*
 * Plays randomized goblin voice lines when the player enters its trigger, when work starts or
 * stops, and when throw sounds play. Outside callers drive NotifyWorkStarted, NotifyWorkStopped
 * and NotifyThrowSoundPlayed; these and the trigger share the working flag and timestamps that
 * enforce idle periods, cooldowns and random chances. Every line goes through PlayRandom, which
 * returns the clip and pitch so callers can tell whether anything played and how long it lasts.
 */
using System.Collections;
using UnityEngine;

namespace JalteRio.ChefKnight.Economy
{
    [RequireComponent(typeof(AudioSource))]
    public class GoblinAssistantReactiveAudio : MonoBehaviour
    {
        [SerializeField]
        private AudioSource _audioSource;

        [Header("Timing")]
        [SerializeField, Range(0.0f, 1.0f)]
        private float _proximityChance = 0.3f;
        [SerializeField, Range(0.0f, 1.0f)]
        private float _throwAccentChance = 0.25f;
        [SerializeField, Min(0)]
        private float _idleSecondsBeforeProximity = 1f;
        [SerializeField, Min(0)]
        private float _idleSecondsBeforeWorkStart = 5f;
        [SerializeField, Min(0)]
        private float _finishedWorkDelay = 1f;
        [SerializeField, Min(0)]
        private float _idleChatterCooldown = 3f;
        [SerializeField, Min(0)]
        private float _throwAccentCooldown = 3f;
        [SerializeField]
        private float _workStartDurationOffset = -0.2f;

        [Header("Playback")]
        [SerializeField, Min(0)]
        private float _volume = 1f;
        [SerializeField, Min(0.01f)]
        private float _minPitch = 1f;
        [SerializeField, Min(0.01f)]
        private float _maxPitch = 1f;

        [Header("Clips")]
        [SerializeField] private AudioClip[] _proximityClips;
        [SerializeField] private AudioClip[] _workStartClips;
        [SerializeField] private AudioClip[] _workFinishedClips;
        [SerializeField] private AudioClip[] _throwAccentClips;

        /// <summary>
        /// Result of PlayRandom; a default value has no clip, so Played is false.
        /// </summary>
        private readonly struct SoundPlayback
        {
            public readonly AudioClip Clip;
            public readonly float Pitch;
            public bool Played => Clip;

            public SoundPlayback(AudioClip clip, float pitch)
            {
                Clip = clip;
                Pitch = pitch;
            }
        }

        private bool _isWorking;
        private float _lastProximityTime = float.NegativeInfinity;
        /// <summary>
        /// Set in Awake, so just after startup the work-start line and proximity chatter are held
        /// back as if work had just stopped.
        /// </summary>
        private float _lastStoppedWorkingTime;
        private float _lastThrowAccentTime = float.NegativeInfinity;
        /// <summary>
        /// Throw accents wait until this time so they do not talk over the work-start line.
        /// </summary>
        private float _workStartSoundEndTime = float.NegativeInfinity;
        /// <summary>
        /// Handle to the pending finished-work line, kept so a new start or a disable can stop it.
        /// </summary>
        private Coroutine _finishRoutine;

        private void Awake()
        {
            if (_audioSource is null)
            {
                _audioSource = GetComponent<AudioSource>();
            }

            _lastStoppedWorkingTime = Time.time;
        }

        private void OnValidate()
        {
            if (!_audioSource)
            {
                _audioSource = GetComponent<AudioSource>();
            }

            // Keeps the pitch bounds ordered for Random.Range in PlayRandom.
            if (_maxPitch < _minPitch)
            {
                _maxPitch = _minPitch;
            }
        }

        private void OnDisable()
        {
            // Drops any pending finished-work line and clears the flag so the next
            // NotifyWorkStarted is not ignored after re-enabling.
            CancelFinishRoutine();
            _isWorking = false;
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!IsPlayerCollider(other))
            {
                return;
            }

            TryPlayProximitySound();
        }

        public void NotifyWorkStarted()
        {
            if (_isWorking)
            {
                return;
            }

            // Idle time is measured before _isWorking changes; restarting within
            // _finishedWorkDelay also cancels the pending finished-work line.
            float secondsSinceStopped = Time.time - _lastStoppedWorkingTime;
            _isWorking = true;
            CancelFinishRoutine();

            if (secondsSinceStopped >= _idleSecondsBeforeWorkStart)
            {
                SoundPlayback playback = PlayRandom(_workStartClips);
                if (playback.Played)
                {
                    // Playback lasts clip length divided by pitch, plus the offset. Example: a 2 s
                    // clip at pitch 1.25 lasts 1.6 s, and with the default -0.2 offset throw
                    // accents are allowed 1.4 s after start.
                    _workStartSoundEndTime = Time.time + (playback.Clip.length / playback.Pitch) + _workStartDurationOffset;
                }
            }
        }

        public void NotifyWorkStopped()
        {
            if (!_isWorking)
            {
                return;
            }

            _isWorking = false;
            _lastStoppedWorkingTime = Time.time;
            CancelFinishRoutine();
            // The finished-work line waits _finishedWorkDelay and is dropped if work resumes
            // first.
            _finishRoutine = StartCoroutine(PlayFinishedSoundAfterDelay());
        }

        public void NotifyThrowSoundPlayed()
        {
            if (Time.time < _workStartSoundEndTime)
            {
                return;
            }

            if (Time.time - _lastThrowAccentTime < _throwAccentCooldown)
            {
                return;
            }

            // Passes with probability _throwAccentChance; at 0.25 about one eligible throw in four
            // gets an accent.
            if (Random.value > _throwAccentChance)
            {
                return;
            }

            if (PlayRandom(_throwAccentClips).Played)
            {
                // The cooldown restarts only when a clip actually played, so an empty or missing
                // clip array never blocks later attempts.
                _lastThrowAccentTime = Time.time;
            }
        }

        private void TryPlayProximitySound()
        {
            // Chatter needs the goblin idle, at least _idleSecondsBeforeProximity since work
            // stopped, and _idleChatterCooldown since the last chatter.
            if (_isWorking ||
                Time.time - _lastStoppedWorkingTime < _idleSecondsBeforeProximity ||
                Time.time - _lastProximityTime < _idleChatterCooldown)
            {
                return;
            }

            if (Random.value > _proximityChance)
            {
                return;
            }

            if (PlayRandom(_proximityClips).Played)
            {
                _lastProximityTime = Time.time;
            }
        }

        /// <summary>
        /// Accepts the collider if PlayerManager recognises it, or if it is the Collider2D of the
        /// kitchen controller, found directly or through GameManager.
        /// </summary>
        private static bool IsPlayerCollider(Collider2D other)
        {
            if (!other)
            {
                return false;
            }

            if (PlayerManager.HasInstance && PlayerManager.Instance.IsPlayerCollider(other))
            {
                return true;
            }

            if (PlayerKitchenController.HasInstance &&
                other == PlayerKitchenController.Instance.GetComponent<Collider2D>())
            {
                return true;
            }

            return GameManager.HasInstance &&
                   GameManager.Instance.PlayerKitchenController &&
                   other == GameManager.Instance.PlayerKitchenController.GetComponent<Collider2D>();
        }

        private IEnumerator PlayFinishedSoundAfterDelay()
        {
            yield return new WaitForSeconds(_finishedWorkDelay);
            // Cleared before playing so CancelFinishRoutine does not try to stop a finished
            // coroutine.
            _finishRoutine = null;

            // Rechecked after the delay because work may have restarted meanwhile.
            if (!_isWorking)
            {
                PlayRandom(_workFinishedClips);
            }
        }

        private void CancelFinishRoutine()
        {
            if (_finishRoutine == null)
            {
                return;
            }

            StopCoroutine(_finishRoutine);
            _finishRoutine = null;
        }

        private SoundPlayback PlayRandom(AudioClip[] clips)
        {
            if (!_audioSource || clips == null || clips.Length == 0)
            {
                return default;
            }

            // The int overload of Random.Range excludes the upper bound, so every index in the
            // array can be picked and none past it.
            AudioClip clip = clips[Random.Range(0, clips.Length)];
            if (!clip)
            {
                return default;
            }

            float pitch = Random.Range(_minPitch, _maxPitch);
            // Pitch is set on the shared source before PlayOneShot and returned so callers can
            // compute real playback length.
            _audioSource.pitch = pitch;
            _audioSource.PlayOneShot(clip, _volume);
            return new SoundPlayback(clip, pitch);
        }
    }
}
