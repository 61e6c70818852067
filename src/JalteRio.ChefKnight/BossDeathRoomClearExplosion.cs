/*
 * When the boss this sits on is about to die, plays an explosion effect and sound, then knocks
 * back and damages the other active enemies in range on the chosen layers. Targets are first
 * copied from the enemy manager's active list into a reusable list. Each is then checked again,
 * pushed away from the boss with force falling off by distance, and dealt damage equal to its
 * remaining HP. A flag limits this to once per enable.
 */
using UnityEngine;
using UnityEngine.Audio;
using MoreMountains.Tools;

namespace JalteRio.ChefKnight
{
    [RequireComponent(typeof(BasicEnemy))]
    public sealed class BossDeathRoomClearExplosion : MonoBehaviour
    {
        [Header("Explosion")]
        [SerializeField] private float explosionRadius = 50f;
        [SerializeField] private float explosionKnockback = 20f;
        /// <summary>
        /// Share of full knockback a target receives at the edge of the radius; full force applies
        /// at the centre.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float minimumKnockbackMultiplier = 0.25f;
        /// <summary>
        /// All layers by default, since ~0 sets every bit.
        /// </summary>
        [SerializeField] private LayerMask affectedLayers = ~0;

        [SerializeField] private BasicEnemy _enemy;

        [Header("Feedback")]
        [SerializeField] private ParticleSystem explosionParticles;
        [SerializeField] private AudioClip explosionSound;
        [SerializeField] private AudioMixerGroup explosionAudioGroup;

        /// <summary>
        /// Reused across explosions so no new list is allocated each time.
        /// </summary>
        private readonly System.Collections.Generic.List<BasicEnemy> _targets = new System.Collections.Generic.List<BasicEnemy>();

        private bool _hasExploded;

        private void Awake()
        {
            if (_enemy is null)
            {
                _enemy = GetComponent<BasicEnemy>();
            }
        }

        private void OnEnable()
        {
            if (!_enemy)
            {
                _enemy = GetComponent<BasicEnemy>();
            }

            // Reset on each enable, so the boss can explode again after being re-enabled.
            _hasExploded = false;
            _enemy.AboutToDie += Explode;
        }

        private void OnDisable()
        {
            if (_enemy)
            {
                _enemy.AboutToDie -= Explode;
            }
        }

        private void Explode()
        {
            if (_hasExploded)
            {
                return;
            }

            _hasExploded = true;

            Vector2 origin = transform.position;

            PlayExplosionParticles();
            PlayExplosionSound(origin);

            CollectTargets();
            ApplyExplosion(origin);
        }

        private void CollectTargets()
        {
            _targets.Clear();

            if (!EnemyManager.Instance)
            {
                return;
            }

            // Targets are copied out of the manager's span, so the damage loop runs over a
            // separate list rather than the live collection.
            System.ReadOnlySpan<BasicEnemy> activeEnemies = EnemyManager.Instance.ActiveEnemies.Span;
            for (int i = 0; i < activeEnemies.Length; i++)
            {
                BasicEnemy enemy = activeEnemies[i];
                if (!IsValidTarget(enemy))
                {
                    continue;
                }

                _targets.Add(enemy);
            }
        }

        private bool IsValidTarget(BasicEnemy target)
        {
            // Excludes the boss itself and enemies that are destroyed, disabled or already at zero
            // HP.
            if (!target || target == _enemy || !target.enabled || target.CurrentHP <= 0f)
            {
                return false;
            }

            GameObject targetObject = target.Collider
                ? target.Collider.gameObject
                : target.gameObject;

            // Mask test where bit n stands for layer n; the collider's object is used when there
            // is a collider, since it may sit on a different layer from the enemy.
            return (affectedLayers.value & (1 << targetObject.layer)) != 0;
        }

        private void ApplyExplosion(Vector2 origin)
        {
            float safeRadius = Mathf.Max(0f, explosionRadius);
            float sqrRadius = safeRadius * safeRadius;

            for (int i = 0; i < _targets.Count; i++)
            {
                BasicEnemy target = _targets[i];
                // Checked again because the targets were gathered before this loop dealt any
                // damage.
                if (!IsValidTarget(target))
                {
                    continue;
                }

                float distanceSqr = GetTargetDistanceSqr(target, origin);
                if (distanceSqr > sqrRadius)
                {
                    continue;
                }

                // Example: radius 50, a target 25 away and a minimum of 0.25 give a normalized
                // distance of 0.5, a multiplier of 0.625 and knockback of 20 × 0.625 = 12.5. A
                // zero radius reaches only targets at distance zero, which get full force.
                float normalizedDistance = safeRadius > 0f
                    ? Mathf.Clamp01(Mathf.Sqrt(distanceSqr) / safeRadius)
                    : 0f;

                float knockbackMultiplier = Mathf.Lerp(1f, minimumKnockbackMultiplier, normalizedDistance);

                Vector2 knockbackDirection = (Vector2)target.transform.position - origin;
                if (knockbackDirection.sqrMagnitude <= Mathf.Epsilon)
                {
                    // A target exactly at the origin has no direction, so it is pushed upward
                    // instead.
                    knockbackDirection = Vector2.up;
                }

                target.TakeKnockback(explosionKnockback * knockbackMultiplier, knockbackDirection);
                // The damage passed is the target's whole current HP.
                target.TakeDamage(target.CurrentHP, transform, false);
            }
        }

        /// <summary>
        /// Measures to the nearest point of an enabled collider, so large enemies count when their
        /// edge is in range; otherwise the transform position is used.
        /// </summary>
        private static float GetTargetDistanceSqr(BasicEnemy target, Vector2 origin)
        {
            if (!target.Collider || !target.Collider.enabled)
            {
                return ((Vector2)target.transform.position - origin).sqrMagnitude;
            }

            Vector2 closestPoint = target.Collider.ClosestPoint(origin);
            return (closestPoint - origin).sqrMagnitude;
        }

        private void PlayExplosionParticles()
        {
            if (!explosionParticles)
            {
                return;
            }

            // Stopping and clearing first restarts the effect from its beginning if it was already
            // playing.
            explosionParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            explosionParticles.Play(true);
        }

        private void PlayExplosionSound(Vector2 origin)
        {
            if (!explosionSound)
            {
                return;
            }

            // Plays once at the explosion origin on the sound manager's effects track, routed
            // through the configured mixer group.
            MMSoundManagerSoundPlayEvent.Trigger(
                explosionSound,
                MMSoundManager.MMSoundManagerTracks.Sfx,
                origin,
                false,
                1f,
                0,
                false,
                0f,
                1f,
                null,
                false,
                null,
                explosionAudioGroup);
        }
    }
}
