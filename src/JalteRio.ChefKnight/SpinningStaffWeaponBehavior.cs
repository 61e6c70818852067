/*
 * Deals the spinning staff's damage and pulls enemies toward the player while this component is
 * enabled, which the cooldown manager switches on and off. Trigger enter and stay contacts look up
 * a damageable for the hit collider and hit each target at most once per damage interval. Those
 * hits are tracked in a timestamp dictionary that Update prunes every half second. Each hit
 * applies damage and knockback, records the damage and, on a kill, asks the manager to grow the
 * staff and extend its duration. FixedUpdate walks the enemy manager's active enemies and pushes
 * those within a radius derived from the collider toward the player, using a distance-shaped force
 * and skipping loot-dropping bosses.
 */
using System.Collections.Generic;
using JalteRio.ChefKnight.Progression;
using static JalteRio.ChefKnight.Progression.Stats;
using JalteRio.Utils.Extensions;
using Unity.Collections;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public partial class SpinningStaffWeaponBehavior : MonoBehaviour
    {
        [SerializeField] private SpinningStaffCooldownManager _manager;
        [SerializeField] private Collider2D _collider;
        
        /// <summary>
        /// Last hit time per target; entries at least one interval old are pruned because they no
        /// longer block a hit.
        /// </summary>
        private readonly Dictionary<IDamageable, float> _enemyDamageTimestamp = new();
        private readonly List<IDamageable> _expiredDamageTargets = new();
        /// <summary>
        /// Caches per enemy whether it lacks a DropLootBoss component, so that component lookup
        /// happens once per enemy instance; entries are never removed here.
        /// </summary>
        private readonly Dictionary<BasicEnemy, bool> _pullableEnemyCache = new();
        
        private float _nextTimestampCleanup;

        public float DamageTicksPerSecond => PlayerStatsManager.Instance.Stats.weapon.staffHitsPerSecond;
        /// <summary>
        /// Recomputed on each read, so changes to the hit-rate stat apply at once. Example: 4 hits
        /// per second give 0.25 s.
        /// </summary>
        private float _damageInterval => (1f / DamageTicksPerSecond);
        
        private void OnEnable()
        {
            // The collider follows this component's enabled state, so turning the weapon off also
            // stops trigger contacts.
            _collider.enabled = true;
        }
        
        private void OnDisable()
        {
            _collider.enabled = false;
        }

        private void OnTriggerEnter2D(Collider2D hitCollider)
        {
            TryHitEnemy(hitCollider);
        }
        
        private void OnTriggerStay2D(Collider2D hitCollider)
        {
            TryHitEnemy(hitCollider);
        }

        private bool TryHitEnemy(Collider2D hitCollider)
        {
            // The isActiveAndEnabled check matters because Unity still sends trigger messages to
            // disabled behaviours.
            if (isActiveAndEnabled && ColliderDamageableLookup.Instance.TryGetValue(hitCollider, out var damageable))
            {
                var now = Time.time;
                // Example: with an interval of 0.25 and a last hit at 10.0, a stay contact at 10.2
                // is skipped and one at 10.25 hits.
                if (!_enemyDamageTimestamp.TryGetValue(damageable, out var lastDamageTime) ||
                    now - lastDamageTime >= _damageInterval)
                {
                    HitTarget(damageable);
                    _enemyDamageTimestamp[damageable] = now;
                    return true;
                }
            }
            return false;
        }
        
        private void FixedUpdate()
        {
            PullEnemiesInRange();
        }

        private void PullEnemiesInRange()
        {
            var stats = PlayerStatsManager.Instance.Stats.weapon;
            if (stats.staffPullStrength <= 0f || !EnemyManager.Instance)
                return;

            var effectiveRadius = GetEffectivePullRadius(stats);
            // Compares squared distances so no square root is needed per enemy.
            var effectiveRadiusSquared = effectiveRadius * effectiveRadius;
            var activeEnemies = EnemyManager.Instance.ActiveEnemies.Span;
            for (var i = 0; i < activeEnemies.Length; i++)
            {
                var enemy = activeEnemies[i];
                if (!IsPullableEnemy(enemy))
                    continue;

                // Range is measured from the staff's position, while the force itself points
                // toward the player.
                if (((Vector2)enemy.transform.position - (Vector2)transform.position).sqrMagnitude > effectiveRadiusSquared)
                    continue;

                TryPullEnemy(enemy, stats, effectiveRadius);
            }
        }

        private bool IsPullableEnemy(BasicEnemy enemy)
        {
            if (enemy == null || !enemy.isActiveAndEnabled)
                return false;

            if (!_pullableEnemyCache.TryGetValue(enemy, out var cachedResult))
            {
                // Enemies carrying DropLootBoss are never pulled.
                cachedResult = !enemy.TryGetComponent(out DropLootBoss _);
                _pullableEnemyCache.Add(enemy, cachedResult);
            }

            return cachedResult;
        }

        private void TryPullEnemy(BasicEnemy enemy, Weapon weaponStats, float effectiveRadius)
        {
            var pullForce = weaponStats.staffPullStrength;
            if (pullForce <= 0f || !enemy.enabled || enemy.CurrentHP <= 0f || !PlayerManager.Instance)
                return;

            var enemyPosition = enemy.Rigidbody.position;
            var toPlayer = (Vector2)PlayerManager.Instance.transform.position - enemyPosition;
            var distanceToPlayer = toPlayer.magnitude;
            var deadZoneRadius = Mathf.Max(0f, weaponStats.staffPullDeadZoneRadius);

            // Enemies already inside the dead zone around the player are left alone.
            if (distanceToPlayer <= deadZoneRadius)
                return;
            
            // When the pull radius does not reach past the dead zone, there is no band in which to
            // apply force.
            if (effectiveRadius <= deadZoneRadius)
                return;

            var forceMultiplier = GetPullDistanceMultiplier(
                distanceToPlayer, deadZoneRadius, effectiveRadius, weaponStats);
            if (forceMultiplier <= 0f)
                return;

            // Unit direction to the player times strength times multiplier, added on every
            // FixedUpdate the enemy stays in range.
            enemy.Rigidbody.AddForce(toPlayer / distanceToPlayer * (pullForce * forceMultiplier));
        }

        private float GetEffectivePullRadius(Weapon weaponStats)
        {
            float colliderRadius;
            if (_collider is CircleCollider2D circleCollider)
                colliderRadius = circleCollider.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.y);
            else
                colliderRadius = Mathf.Max(_collider.bounds.extents.x, _collider.bounds.extents.y);

            // Multipliers below 1 are raised to 1, so the pull range never drops below the
            // collider size. Example: radius 1.5 and multiplier 2 give 3.
            return colliderRadius * Mathf.Max(1f, weaponStats.staffPullRangeMultiplier);
        }

        private static float GetPullDistanceMultiplier(float distance, float deadZoneRadius, float effectiveRadius,
            Weapon weaponStats)
        {
            // Force rises from 0 at the dead zone to 1 at the peak, then falls to the outer-edge
            // value at the radius. Example: dead zone 1, radius 5, peak percent 0.25 put the peak
            // at 2; distance 1.5 gives 0.5, distance 2 gives 1, and with an outer value of 0.2
            // distance 3.5 gives 0.6 and distance 5 gives 0.2.
            var peakDistance = Mathf.Lerp(deadZoneRadius, effectiveRadius,
                Mathf.Clamp01(weaponStats.staffPullPeakDistancePercent));

            // A peak percent of 0 or less would leave no rising band, so the peak moves to the
            // middle of the band instead.
            if (peakDistance <= deadZoneRadius)
                peakDistance = Mathf.Lerp(deadZoneRadius, effectiveRadius, 0.5f);

            if (distance <= peakDistance)
                return Mathf.InverseLerp(deadZoneRadius, peakDistance, distance);

            var outerEdgeMultiplier = Mathf.Clamp01(weaponStats.staffPullOuterEdgeMultiplier);
            return Mathf.Lerp(1f, outerEdgeMultiplier, Mathf.InverseLerp(peakDistance, effectiveRadius, distance));
        }
        
        private void Update()
        {
            if (Time.time < _nextTimestampCleanup)
                return;

            // Pruning is limited to once every half second.
            _nextTimestampCleanup = Time.time + 0.5f;

            RemoveExpiredTimeStamps();
            return;

            void RemoveExpiredTimeStamps()
            {
                // Keys are gathered into a separate list first, because a Dictionary cannot be
                // changed while it is being enumerated.
                _expiredDamageTargets.Clear();
                
                foreach (var kvp in _enemyDamageTimestamp)
                {
                    if (Time.time - kvp.Value >= _damageInterval)
                    {
                        _expiredDamageTargets.Add(kvp.Key);
                    }
                }
                
                foreach (var key in _expiredDamageTargets)
                {
                    _enemyDamageTimestamp.Remove(key);
                }
                
                _expiredDamageTargets.Clear();
            }
        }

        private float GetDamage() => PlayerStatsManager.Instance.Stats.weapon.GetEffectiveDamage(ProjectileType.QuarterSpatula);

        private float GetKnockback() => PlayerStatsManager.Instance.Stats.weapon.GetKnockback(ProjectileType.QuarterSpatula);

        // Each kill grows the staff and keeps it out longer.
        private void OnEnemyKilled()
        {
            var stats = PlayerStatsManager.Instance.Stats.weapon;
            _manager.GrowStaff(stats.staffGrowOnKill);
            _manager.ExtendDuration(stats.staffExtendOnKill);
        }

        private void HitTarget(IDamageable target)
        {
            var previousHp = target.CurrentHP;
            target.TakeDamage(GetDamage(), transform, false);
            WeaponDamageTracker.RegisterAppliedDamage(WeaponDamageSource.QuarterSpatula, previousHp, target);
            // Knockback applies only to enabled BasicEnemy targets and points from the staff out
            // toward the enemy.
            if (target is BasicEnemy enemy && enemy.enabled)
                enemy.TakeKnockback(GetKnockback(), transform.Direction(enemy.transform.position).normalized);
            
            // The kill check reads HP after the damage has been applied.
            if (target.CurrentHP <= 0)
                OnEnemyKilled();
        }
    }
}
