/*
 * A pooled 2D projectile whose speed, damage and knockback come from the player's weapon stats for
 * its ProjectileType. It moves by Rigidbody2D velocity. When it touches a registered damageable,
 * it applies a damage roll and knockback and raises hit and kill events. Launch records the time,
 * runs the InitProjectileStats hook, sets the velocity and raises the launch event. On disable, it
 * restores scale, velocity and the critical flag before releasing its pool handle, so a reused
 * instance starts fresh. Audio and feedback components react through the public events.
 */
using JalteRio.ChefKnight.Pool;
using JalteRio.ChefKnight.Progression;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using Random = UnityEngine.Random;

namespace JalteRio.ChefKnight
{
    public partial class Projectile : MonoBehaviour, IPoolable<Projectile>
    {
        public event UnityAction OnLaunchProjectile;

        public event UnityAction<IDamageable> OnProjectileHit;

        public event UnityAction OnProjectileHitTerrain;
        public event UnityAction OnFinalCollisionEvent;

        public event UnityAction OnEnemyKilledByThisProjectile;

        [field: SerializeField] public ProjectileType ProjectileType { get; private set; }
        public Vector2 Direction
        {
            get => transform.right;
            // Setting this rotates the transform so that its right axis points along the given
            // vector.
            protected set => transform.right = value;
        }

        [SerializeField] protected Rigidbody2D _rb;
        [SerializeField] protected bool damagePlayer;
        [SerializeField] protected bool damageEnemies = true;
        private MultiPool<Projectile>.Handle _poolHandle;


        private Vector3 _originalSize;
        protected float _launchTime;

        /// <summary>
        /// Returns the field by reference, so callers can assign or use the stored handle in place.
        /// </summary>
        public ref MultiPool<Projectile>.Handle Pool => ref _poolHandle;
        public bool IsActive
        {
            get => gameObject.activeSelf;
            set => gameObject.SetActive(value);
        }

        /// <summary>
        /// Cleared by ResetProperties, so a pooled instance does not carry a forced critical into
        /// its next use.
        /// </summary>
        public bool ForceCriticalHit { get; set; }

        protected Stats.Weapon WeaponStats => PlayerStatsManager.Instance.Stats.weapon;
        protected float _maxTravelTime => WeaponStats.knifeTravelTime;
        protected float _maxRange => WeaponStats.meleeRange;

        public float GetSpeed() => WeaponStats.GetSpeed(ProjectileType);
        public float GetDamage() => WeaponStats.GetEffectiveDamage(ProjectileType);
        public float GetKnockback() => WeaponStats.GetKnockback(ProjectileType);

        protected virtual void Awake()
        {
            _originalSize = transform.localScale;
        }

        protected virtual void OnDisable()
        {
            ResetProperties();

            Pool.Release(this);
        }

        protected virtual void OnDestroy()
        {
            OnProjectileHit = null;
        }

        public virtual void Launch(Vector2 direction)
        {
            _launchTime = Time.time;

            InitProjectileStats();
            LaunchInDirection(direction);

            InvokeOnLaunchProjectile();
        }

        /// <summary>
        /// Records the launch time, initializes stats and raises the launch event, but sets no
        /// velocity itself.
        /// </summary>
        public virtual void LaunchAtTarget(IDamageable target)
        {
            _launchTime = Time.time;

            InitProjectileStats();

            InvokeOnLaunchProjectile();
        }

        public virtual void InitProjectileStats()
        {
            // Overriden by child classes
        }

        public virtual void LaunchInDirection(Vector2 direction)
        {
            direction = direction.normalized;
            Direction = direction;
            // Normalizing first makes the speed independent of the input's length;
            // LaunchToPosition relies on this when it passes a raw offset.
            _rb.linearVelocity = direction * this.GetSpeed();
        }

        public virtual void LaunchToPosition(Vector2 position)
        {
            var relativePosition = position - (Vector2)transform.position;
            LaunchInDirection(relativePosition);
        }

        protected virtual void ResetProperties()
        {
            transform.localScale = _originalSize;
            _rb.linearVelocity = Vector2.zero;
            ForceCriticalHit = false;
        }

        protected virtual void OnTriggerEnter2D(Collider2D hitCollider)
        {
            // Ignores hits while inactive, when enemy damage is off, or when the collider is not
            // registered as a damageable.
            if (!(IsActive &&
                  damageEnemies &&
                  ColliderDamageableLookup.Instance.TryGetValue(hitCollider, out var target))) return;

            HitTarget(target);

            // Hammers keep flying after a hit; every other type ends at its first target.
            if (ProjectileType != ProjectileType.Hammer)
            {
                OnFinalCollision();
            }
        }

        // Deals the rolled (or forced critical) damage, knocks the target back and raises the hit/kill events.
        protected virtual void HitTarget(IDamageable target)
        {
            var roll = ForceCriticalHit ? WeaponStats.RollCriticalDamage(ProjectileType) : WeaponStats.RollDamage(ProjectileType);
            // HP is captured before damage so a kill counts only on the change from above zero to
            // zero or below, not when hitting a target that was already dead.
            var hpBefore = target.CurrentHP;
            target.TakeDamage(roll.damage, transform, roll.isCritical);
            WeaponDamageTracker.RegisterAppliedDamage(this.GetDamageSource(), hpBefore, target);
            // Knockback is applied only if the target is still enabled after the damage, pushing
            // it along the direction from the projectile to the target.
            if (target is IKnockbackAble knockbackAble && target.enabled)
                knockbackAble.TakeKnockback(GetKnockback(), transform.Direction(target.transform).normalized);

            InvokeOnProjectileHit(target);
            if (hpBefore > 0f && target.CurrentHP <= 0f)
                OnEnemyKilled();
        }

        public virtual void OnFinalCollision()
        {
            OnFinalCollisionEvent?.Invoke();

            Pool.Release(this);
        }

        protected virtual void InvokeOnLaunchProjectile()
        {
            OnLaunchProjectile?.Invoke();
        }

        protected virtual void InvokeOnProjectileHitTerrain()
        {
            OnProjectileHitTerrain?.Invoke();
        }

        protected virtual void InvokeOnProjectileHit(IDamageable target)
        {
            OnProjectileHit?.Invoke(target);
        }

        protected virtual void OnEnemyKilled()
        {
            OnEnemyKilledByThisProjectile?.Invoke();
        }
    }
}
