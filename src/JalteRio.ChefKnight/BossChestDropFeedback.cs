/*
 * Drops this object from above its placed position, then plays landing feedback and knocks nearby
 * enemies away. On enable it lifts the object by dropHeight and eases it back down with a
 * quadratic curve. On landing it plays particles and a sound, starts a scale effect and sends out
 * a shockwave. The drop and the shockwave run as async UniTask loops that share one cancellation
 * source linked to the destroy token, so disabling or destroying the component stops both. Update
 * drives the scale effect once _pulseActive is set, mixing a sine pulse with a short decaying
 * bump. Shockwave targets are collected once at landing, sorted by distance and hit in order as
 * the wave's progress reaches each one.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public sealed class BossChestDropFeedback : MonoBehaviour
    {
        [SerializeField] private ParticleSystem landingParticles;
        [SerializeField] private AudioClip landingSound;
        [SerializeField] private UnityEngine.Audio.AudioMixerGroup landingAudioGroup;

        [Header("Drop")]
        [SerializeField] private float dropHeight = 8f;
        [SerializeField] private float dropDuration = 0.45f;

        [Header("Scale")]
        [SerializeField]
        private Transform visualRoot;
        [SerializeField] private Transform scaleTarget;
        [SerializeField] private float bumpScaleMultiplier = 1.25f;
        [SerializeField] private float bumpDuration = 0.12f;
        /// <summary>
        /// Peak pulse scale per axis; the default keeps z at 1, so only x and y grow.
        /// </summary>
        [SerializeField] private Vector3 pulseMaxScaleMultiplier = new Vector3(1.08f, 1.08f, 1f);
        [SerializeField] private float pulseCyclesPerSecond = 0.9f;

        [Header("Shockwave")]
        [SerializeField] private bool shockwaveEnabled = true;
        [SerializeField] private float shockwaveRadius = 4.5f;
        [SerializeField] private float shockwaveKnockback = 20f;
        /// <summary>
        /// Share of shockwaveKnockback that a target at the very edge of the radius gets; a target
        /// at the centre gets the full value.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float shockwaveMinimumKnockbackMultiplier = 0.25f;
        [SerializeField] private float shockwaveTravelDuration = 0.25f;
        /// <summary>
        /// Seconds between shockwave checks; ApplyShockwaveAsync raises anything below 0.01 to
        /// 0.01.
        /// </summary>
        [SerializeField] private float shockwaveStepInterval = 0.03f;
        [SerializeField] private LayerMask shockwaveLayers = ~0;

        /// <summary>
        /// Kept so the shockwave never knocks this object back.
        /// </summary>
        private BasicEnemy _selfEnemy;
        /// <summary>
        /// Read from transform.position in OnEnable, so the object lands where it stood when it was
        /// enabled.
        /// </summary>
        private Vector3 _landingPosition;
        private Vector3 _baseScale;
        private bool _pulseActive;
        private float _bumpStartTime;
        /// <summary>
        /// Linked to destroyCancellationToken and shared by the drop and shockwave loops;
        /// CancelFeedback sets it to null.
        /// </summary>
        private CancellationTokenSource _feedbackCancellationTokenSource;

        private void Awake()
        {
            if (scaleTarget == null)
                scaleTarget = transform;

            _selfEnemy = GetComponent<BasicEnemy>();
            _baseScale = scaleTarget.localScale;
        }

        private void OnEnable()
        {
            if (scaleTarget == null)
                scaleTarget = transform;

            _pulseActive = false;
            // OnDisable has already put the scale back to the base, so reading it here does not
            // capture a mid-pulse size.
            _baseScale = scaleTarget.localScale;
            _landingPosition = transform.position;
            RestoreVisualRoot();
            SnapVisualsToRoot();
            // Cancels any sequence still in flight before making a new source, so two drops never
            // overlap.
            CancelFeedback();

            _feedbackCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            DropSequenceAsync(_feedbackCancellationTokenSource.Token).Forget();
        }

        private void Update()
        {
            if (!_pulseActive || !scaleTarget)
                return;

            // Maps the sine wave into 0..1; at 0.9 cycles per second one full pulse takes about
            // 1.11 s.
            float pulseT = (Mathf.Sin(Time.time * pulseCyclesPerSecond * Mathf.PI * 2f) + 1f) * 0.5f;
            Vector3 pulseMultiplier = Vector3.LerpUnclamped(Vector3.one, pulseMaxScaleMultiplier, pulseT);
            // The bump factor decays to 1 after bumpDuration, which leaves only the pulse.
            pulseMultiplier = Vector3.Scale(pulseMultiplier, GetBumpMultiplier());
            scaleTarget.localScale = Vector3.Scale(_baseScale, pulseMultiplier);
        }

        private void OnDisable()
        {
            CancelFeedback();
            // Stops the pulse and resets the scale so the next OnEnable starts from the unpulsed
            // size.
            RestoreBaseScale();
        }

        private void OnDestroy()
        {
            CancelFeedback();
        }

        private async UniTaskVoid DropSequenceAsync(CancellationToken cancellationToken)
        {
            try
            {
                Vector3 startPosition = _landingPosition + Vector3.up * dropHeight;
                transform.position = startPosition;

                float duration = Mathf.Max(0f, dropDuration);
                float elapsed = 0f;
                while (elapsed < duration && !cancellationToken.IsCancellationRequested)
                {
                    // Keeps the visual child centred on the moving root every frame.
                    SnapVisualsToRoot();

                    float normalized = duration <= 0f ? 1f : Mathf.Clamp01(elapsed / duration);
                    // Quadratic ease-in: halfway through the time, eased is 0.25, so with
                    // dropHeight 8 the object has fallen 2 units.
                    float eased = normalized * normalized;
                    transform.position = Vector3.LerpUnclamped(startPosition, _landingPosition, eased);

                    // Cancellation throws OperationCanceledException here, and the catch below
                    // skips every landing step.
                    await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
                    elapsed += Time.deltaTime;
                }

                // Snaps exactly onto the landing point, because the last loop step can stop short
                // of eased = 1.
                transform.position = _landingPosition;
                SnapVisualsToRoot();
                PlayLandingParticles();
                PlayLandingSound();
                StartScaleFeedback();
                // Passes the same token on, so disabling the component also halts a wave that is
                // still travelling.
                StartShockwave(cancellationToken);
            }
            catch (System.OperationCanceledException)
            {
            }
        }

        private void StartScaleFeedback()
        {
            if (!scaleTarget)
                return;

            // Captured at landing so the pulse scales whatever size the object had at that moment.
            _baseScale = scaleTarget.localScale;
            _bumpStartTime = Time.time;
            _pulseActive = true;
            // Applied at once so the bump shows on the landing frame, before Update runs.
            scaleTarget.localScale = Vector3.Scale(_baseScale, GetBumpMultiplier());
        }

        private Vector3 GetBumpMultiplier()
        {
            if (bumpDuration <= 0f)
                return Vector3.one;

            // Example: with multiplier 1.25 and duration 0.12, the factor is 1.125 after 0.06 s
            // and stays at 1 from 0.12 s on.
            float normalized = Mathf.Clamp01((Time.time - _bumpStartTime) / bumpDuration);
            float multiplier = Mathf.Lerp(bumpScaleMultiplier, 1f, normalized);
            return new Vector3(multiplier, multiplier, 1f);
        }

        private void StartShockwave(CancellationToken cancellationToken)
        {
            if (!shockwaveEnabled || shockwaveRadius <= 0f)
                return;

            List<ShockwaveTarget> targets = CollectShockwaveTargets();
            if (targets.Count <= 0)
                return;

            ApplyShockwaveAsync(targets, cancellationToken).Forget();
        }

        private List<ShockwaveTarget> CollectShockwaveTargets()
        {
            List<ShockwaveTarget> targets = new List<ShockwaveTarget>();
            // With no lookup instance the list stays empty and StartShockwave sends no wave.
            ColliderDamageableLookup lookup = ColliderDamageableLookup.Instance;
            if (lookup == null)
                return targets;

            Vector2 origin = transform.position;
            float radiusSquared = shockwaveRadius * shockwaveRadius;

            foreach (KeyValuePair<Collider2D, IDamageable> pair in lookup)
            {
                Collider2D collider = pair.Key;
                if (collider == null || !collider.enabled)
                    continue;

                // Skips colliders whose layer bit is not set in shockwaveLayers.
                if ((shockwaveLayers.value & (1 << collider.gameObject.layer)) == 0)
                    continue;

                if (pair.Value is not BasicEnemy enemy)
                    continue;

                if (!enemy.enabled || enemy.CurrentHP <= 0f || enemy == _selfEnemy)
                    continue;

                // Measures to the collider's nearest point, so a large enemy is reached by its
                // edge and not by its centre.
                Vector2 closestPoint = collider.ClosestPoint(origin);
                Vector2 offset = closestPoint - origin;
                float distanceSquared = offset.sqrMagnitude;
                if (distanceSquared > radiusSquared)
                    continue;

                float distance = Mathf.Sqrt(distanceSquared);
                float distancePercent = shockwaveRadius > 0f
                    ? Mathf.Clamp01(distance / shockwaveRadius)
                    : 0f;
                // Example: radius 4.5 and distance 2.25 give percent 0.5, a multiplier of 0.625
                // and a knockback of 12.5 out of 20.
                float knockbackMultiplier = Mathf.Lerp(1f, shockwaveMinimumKnockbackMultiplier, distancePercent);

                targets.Add(new ShockwaveTarget(enemy, collider, distancePercent, knockbackMultiplier));
            }

            // Ascending order lets ApplyShockwaveAsync walk the list with a single index.
            targets.Sort((lhs, rhs) => lhs.DistancePercent.CompareTo(rhs.DistancePercent));
            return targets;
        }

        private async UniTaskVoid ApplyShockwaveAsync(List<ShockwaveTarget> targets, CancellationToken cancellationToken)
        {
            try
            {
                float duration = Mathf.Max(0f, shockwaveTravelDuration);
                float step = Mathf.Max(0.01f, shockwaveStepInterval);
                int nextTargetIndex = 0;
                float startTime = Time.time;

                while (nextTargetIndex < targets.Count && !cancellationToken.IsCancellationRequested)
                {
                    float elapsed = Time.time - startTime;
                    // Wave progress as a share of the radius; with a duration of 0 every target is
                    // hit on the first pass.
                    float normalized = duration <= 0f ? 1f : Mathf.Clamp01(elapsed / duration);

                    // Example: with a duration of 0.25 s, a target at 0.5 is hit at the first
                    // check at or after 0.125 s.
                    while (nextTargetIndex < targets.Count && targets[nextTargetIndex].DistancePercent <= normalized)
                    {
                        ApplyShockwaveHit(targets[nextTargetIndex]);
                        nextTargetIndex++;
                    }

                    if (nextTargetIndex >= targets.Count)
                        break;

                    // Uses scaled time, the same as Time.time above, so the wave pauses while
                    // timeScale is 0.
                    await UniTask.WaitForSeconds(step, ignoreTimeScale: false, PlayerLoopTiming.Update, cancellationToken);
                }
            }
            catch (System.OperationCanceledException)
            {
            }
        }

        private void ApplyShockwaveHit(ShockwaveTarget target)
        {
            BasicEnemy enemy = target.Enemy;
            Collider2D collider = target.Collider;

            // Checks the target again, since it may have died or been disabled after it was
            // collected.
            if (!enemy || !enemy.enabled || enemy.CurrentHP <= 0f)
                return;

            if (!collider || !collider.enabled)
                return;

            // Pushes away from this object's centre; an enemy at the exact same spot is pushed
            // straight up.
            Vector2 direction = (Vector2)enemy.transform.position - (Vector2)transform.position;
            if (direction.sqrMagnitude <= Mathf.Epsilon)
                direction = Vector2.up;

            enemy.TakeKnockback(shockwaveKnockback * target.KnockbackMultiplier, direction);
        }

        private void CancelFeedback()
        {
            if (_feedbackCancellationTokenSource == null)
                return;

            _feedbackCancellationTokenSource.Cancel();
            // Disposed and cleared so later calls return early and do nothing.
            _feedbackCancellationTokenSource.Dispose();
            _feedbackCancellationTokenSource = null;
        }

        private void RestoreBaseScale()
        {
            _pulseActive = false;
            if (scaleTarget)
                scaleTarget.localScale = _baseScale;
        }

        private void SnapVisualsToRoot()
        {
            if (visualRoot)
                visualRoot.localPosition = Vector3.zero;
        }

        private void RestoreVisualRoot()
        {
            // Turns the visual child back on if it was left inactive before this enable.
            if (visualRoot && !visualRoot.gameObject.activeSelf)
                visualRoot.gameObject.SetActive(true);
        }

        private void PlayLandingParticles()
        {
            if (!landingParticles)
                return;

            // Stops and clears first, so the effect restarts cleanly and does not stack onto a run
            // still playing.
            landingParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            landingParticles.Play(true);
        }

        private void PlayLandingSound()
        {
            if (!landingSound)
                return;

            // Plays on MMSoundManager's Sfx track at the landing point, using the assigned mixer
            // group.
            MMSoundManagerSoundPlayEvent.Trigger(
                landingSound,
                MMSoundManager.MMSoundManagerTracks.Sfx,
                transform.position,
                loop: false,
                audioGroup: landingAudioGroup);
        }

        /// <summary>
        /// Snapshot of one enemy in range, with its normalized distance and the knockback scale
        /// worked out at collection.
        /// </summary>
        private readonly struct ShockwaveTarget
        {
            public readonly BasicEnemy Enemy;
            public readonly Collider2D Collider;
            public readonly float DistancePercent;
            public readonly float KnockbackMultiplier;

            public ShockwaveTarget(BasicEnemy enemy, Collider2D collider, float distancePercent, float knockbackMultiplier)
            {
                Enemy = enemy;
                Collider = collider;
                DistancePercent = distancePercent;
                KnockbackMultiplier = knockbackMultiplier;
            }
        }
    }
}
