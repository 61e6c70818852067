/*
 * Fires the hammer on the same fixed-step fire-rate timer as the cursor-aimed variant, but each
 * shot is a targeted launch at the damageable with the highest health within _distanceLimit on the
 * chosen layers.
 */
using JalteRio.ChefKnight.Progression;
using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public partial class TargetWeaponRandom : MonoBehaviour, IAttackTimer
    {
        [Header("References")]
        [SerializeField] private SpawnProjectileOnFire spawnProjectileOnFire;
        [SerializeField] private LayerMask _enemyLayers;

        [SerializeField]
        private float _distanceLimit = 5f;
        
        private float _attackTimer = 0;
        public float TotalTime => FireRate > 0f ? (1f / FireRate) : float.PositiveInfinity;
        public float CurrentTimer => _attackTimer;
        private float FireRate => PlayerStatsManager.Instance.Stats.weapon.hammerFireRate;
        private bool IsUnlocked => PlayerStatsManager.Instance.Stats.weapon.IsHammerUnlocked();

        private void FixedUpdate()
        {
            if (!IsUnlocked || FireRate <= 0f)
            {
                _attackTimer = 0f;
                return;
            }

            _attackTimer += Time.fixedDeltaTime;

            // With no target in range, the timer is not reset and keeps growing past TotalTime, so
            // the first FixedUpdate that finds a target fires at once.
            if (_attackTimer >= TotalTime && TryGetHighestHealthTarget(out var target))
            {
                _attackTimer = 0;
                
                ThrowProjectile(target);
            }
        }

        private void ThrowProjectile(IDamageable target)
        {
            spawnProjectileOnFire.FireProjectileAtTargetExternal(target);
        }

        private bool TryGetHighestHealthTarget(out IDamageable target)
        {
            // The search is centred on this object, with a radius of 5 units unless set otherwise.
            return DamageableTargeting.TryGetHighestHealthTargetInRange(transform.position, _distanceLimit, _enemyLayers, out target);
        }
    }
}
