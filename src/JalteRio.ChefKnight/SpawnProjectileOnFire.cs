/*
 * Takes a projectile from a pool keyed by the configured prefab, places it at the spawn point and
 * launches it in one of three ways: along a direction, toward a world position, or at a damageable
 * target, with an optional forced critical hit. Each launch raises the about-to-fire callback
 * before the pool fetch, and afterwards raises the fired callback with the launched projectile.
 * The public External methods are entry points for other components, which forward to the
 * protected virtual methods that a subclass can override.
 */
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    using Pool;
    
    public class SpawnProjectileOnFire : MonoBehaviour
    {
        [SerializeField] private Projectile _projectilePrefab;
        [SerializeField] private bool affectedByExtraProjectiles = true;
        [SerializeField] private bool isSpreadRandom;
        [SerializeField] private Transform _projectileSpawnPoint;

        private MultiPool<Projectile>.Handle _projectilePool;

        // Events
        public UnityAction OnProjectileAboutToFire;
        public UnityAction<Projectile> onProjectileFired;

        protected void Awake()
        {
            // Falls back to this object's own transform when no spawn point is assigned.
            if (!_projectileSpawnPoint)
                _projectileSpawnPoint = this.transform;
            
            // The pool handle is looked up once here; the prefab field is then replaced with the
            // handle's prefab so the two refer to the same asset.
            _projectilePool = ProjectileSpawner.Instance[_projectilePrefab];
            _projectilePrefab = _projectilePool.Prefab;
        }

        public void FireProjectileExternal(Vector2 fireDirection)
        {
            FireProjectile(fireDirection);
        }

        public void FireProjectilePositionExternal(Vector2 position)
        {
            FireProjectilePosition(position);
        }

        public void FireProjectileAtTargetExternal(IDamageable target)
        {
            FireTargetedProjectile(target);
        }

        public void FireCriticalProjectileAtTargetExternal(IDamageable target)
        {
            FireTargetedProjectile(target, forceCritical: true);
        }

        protected virtual void FireProjectile(Vector2 direction)
        {
            OnProjectileAboutToFire?.Invoke();
            var projectile = _projectilePool.Get(_projectileSpawnPoint.position);
            projectile.Launch(direction);
            onProjectileFired?.Invoke(projectile);
        }

        protected virtual void FireProjectilePosition(Vector2 position)
        {
            OnProjectileAboutToFire?.Invoke();
            var projectile = _projectilePool.Get(_projectileSpawnPoint.position);
            projectile.LaunchToPosition(position);
            onProjectileFired?.Invoke(projectile);
        }

        protected virtual void FireTargetedProjectile(IDamageable target, bool forceCritical = false)
        {
            OnProjectileAboutToFire?.Invoke();
            var projectile = _projectilePool.Get(_projectileSpawnPoint.position);
            // Assigned on every targeted launch, false included, so a value left on a reused
            // pooled projectile does not carry over into this shot.
            projectile.ForceCriticalHit = forceCritical;
            projectile.LaunchAtTarget(target);
            onProjectileFired?.Invoke(projectile);
        }
    }
}
