/*
 * Tracks an enemy's health, damage, knockback and death, and moves it in and out of a MultiPool.
 * It pools in one of two ways. Hard pooling switches the whole GameObject on and off. Soft pooling
 * keeps the GameObject active and instead switches renderers, colliders, behaviours and rigidbody
 * simulation, restoring the enabled states cached earlier. Damage flows from TakeDamage to Kill
 * and Die. DieAsync then waits, raises the death events and calls Release, unless the death token
 * source is cancelled first by a despawn, reset, cleanup or destroy. Registration with
 * EnemyManager and ColliderDamageableLookup is tracked by flags, so every add and remove pairs up.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using JalteRio.ChefKnight.Pool;
using JalteRio.Utils;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using ZLinq;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    public sealed class BasicEnemy : MonoBehaviour, IDamageable, IMonoBehaviour, IKillable, IKnockbackAble, ILockOnAble, IPoolable<BasicEnemy>
    {
        /// <summary>
        /// When true, IsActive toggles components instead of the GameObject. ResetProperties can
        /// also switch it on at runtime when the data asks for it, and nothing here switches it
        /// back off.
        /// </summary>
        [SerializeField, Tooltip("Keeps the enemy GameObject active when returned to the pool, avoiding full hierarchy and SpriteSkin activation churn. Leave off until a prefab has been validated.")]
        private bool _useSoftPooling;

        [field: SerializeField] public EnemyData Data { get; private set; }
        [field: SerializeField] public Collider2D Collider { get; private set; }
        [Header("References")]
        [SerializeField] private Rigidbody2D _rb;

        /// <summary>
        /// Delay between Die and OnDeath/Release, counted in scaled game time because
        /// WaitForSeconds is called with ignoreTimeScale false; 0.3 means the death events fire
        /// about 0.3 scaled seconds after hp reaches zero.
        /// </summary>
        [SerializeField] private float _timeToWaitBeforeDeathEventIsCalled = 0.3f;

        private float _hp;
        private CancellationTokenSource _deathCancellationTokenSource;
        /// <summary>
        /// True while parked in the pool under soft pooling; it blocks registration and makes
        /// IsActive report false.
        /// </summary>
        private bool _isSoftPooledInactive;
        /// <summary>
        /// These record whether the add or register call succeeded, so unregistering removes only
        /// what was added and registering never adds twice.
        /// </summary>
        private bool _registeredWithEnemyManager;
        private bool _registeredWithColliderLookup;
        private bool _softPoolStateCached;
        /// <summary>
        /// Parallel arrays: entry i holds whether component i was enabled when the cache was built,
        /// which is the state a spawn restores.
        /// </summary>
        private Renderer[] _softPoolRenderers;
        private bool[] _softPoolRendererStates;
        private Collider2D[] _softPoolColliders;
        private bool[] _softPoolColliderStates;
        private Behaviour[] _softPoolBehaviours;
        private bool[] _softPoolBehaviourStates;
        private bool _initialRigidbodySimulated = true;

        public float LastLockOnTime { get; set; }
        public float LastDamageTime { get; private set; }

        public event UnityAction<float, float> HealthChanged;
        public event UnityAction<DamageTakenEvent> DamageTaken;
        public event UnityAction AboutToDie;
        public event UnityAction<IKillable> OnDeath;
        public event UnityAction OnSpawn;
        public event UnityAction PoolSpawned;
        public event UnityAction PoolDespawned;

        public float CurrentHP => _hp;

        public float MaxHealth { get; private set; }

        public Transform Transform => transform;

        public Rigidbody2D Rigidbody => _rb;

        public Collider2D MainCollider => Collider;

        /// <summary>
        /// Returned by ref so the pool can write the handle straight into the backing field.
        /// </summary>
        public ref MultiPool<BasicEnemy>.Handle Pool => ref _pool;
        private MultiPool<BasicEnemy>.Handle _pool;

        public bool IsActive
        {
            get => _useSoftPooling ? !_isSoftPooledInactive : gameObject.activeSelf;
            set
            {
                // Hard pooling: activating the GameObject runs OnEnable/OnDisable, which handle
                // registration.
                if (!_useSoftPooling)
                {
                    gameObject.SetActive(value);
                    return;
                }

                if (value)
                {
                    PrepareSoftPoolSpawn();
                }
                else
                {
                    OnPoolDespawned();
                }
            }
        }

        private void Awake()
        {
            if (_useSoftPooling)
            {
                CacheSoftPoolState();
            }

            // MaxHealth is usually still 0 at Awake, so hp is floored at 1 to keep a fresh enemy
            // from counting as dead; with MaxHealth 0, hp becomes 1.
            _hp = Mathf.Max(1, MaxHealth);
            HealthChanged?.Invoke(_hp, MaxHealth);
        }

        private void OnEnable()
        {
            // Created only once here; ResetProperties replaces it on every reuse.
            if (_deathCancellationTokenSource == null)
            {
                _deathCancellationTokenSource = new CancellationTokenSource();
            }

            // An enabled but soft-pooled enemy must not join the manager or collider lookup.
            if (!_isSoftPooledInactive)
            {
                RegisterActiveEnemy();
            }
        }

        private void OnDisable()
        {
            UnregisterActiveEnemy();
        }

        private void OnDestroy()
        {
            // Cancel any pending death wait before disposing the source.
            _deathCancellationTokenSource.TryCancel();
            _deathCancellationTokenSource?.Dispose();
        }

        public void TakeDamage(float amount, Transform damageSource, bool isCritical = false)
        {
            // Already dead, so further hits are ignored.
            if (_hp <= 0) return;
            if (ShouldIgnoreHazardDamage(damageSource))
            {
                return;
            }

            var hpBefore = _hp;
            // Negative damage counts as 0, and hp never drops below 0; with hp 5 and 8 damage, hp
            // becomes 0.
            _hp = Mathf.Max(0, _hp - Mathf.Max(0, amount));

            // Zero damage raises no events and leaves LastDamageTime as it was, but Kill still
            // runs below.
            if (!Mathf.Approximately(hpBefore, _hp))
            {
                DamageTaken?.Invoke(new(hpBefore, _hp, MaxHealth, amount, isCritical));
                HealthChanged?.Invoke(_hp, MaxHealth);
                LastDamageTime = Time.time;
            }
            Kill();
        }

        private bool ShouldIgnoreHazardDamage(Transform damageSource)
        {
            if (!damageSource)
            {
                return false;
            }

            // Damage is ignored only when this enemy sits under a BossChestDropFeedback and the
            // source belongs to an Environment.Hazard.
            return GetComponentInParent<BossChestDropFeedback>() != null
                && damageSource.GetComponentInParent<Environment.Hazard>() != null;
        }

        public void TakeKnockback(float amount, Vector2 direction)
        {
            // A zero or negative coefficient disables knockback. The direction is normalized, so
            // only the amount sets the strength; a zero direction gives no force.
            amount *= Data.knockbackCoefficient;
            if (amount <= 0) return;

            Rigidbody.AddForce(amount * direction.normalized, ForceMode2D.Impulse);
        }

        public void Kill()
        {
            // enabled doubles as a "not already dying" guard, because Die clears it; further Kill
            // calls during the death delay do nothing.
            if (_hp <= 0 && enabled)
            {
                Die();
            }
        }

        public void ResetProperties(EnemyData defaultData, float maxHealth)
        {
            if (defaultData && defaultData.UseSoftPooling)
            {
                EnableSoftPooling();
            }

            // A DieAsync left over from the previous life must not release this reused enemy.
            _deathCancellationTokenSource.TryCancel();
            _deathCancellationTokenSource?.Dispose();
            _deathCancellationTokenSource = new CancellationTokenSource();

            Data = defaultData;
            MaxHealth = maxHealth;
            // Floored at 1 so a max health of 0 or less still spawns alive.
            _hp = Mathf.Max(1, MaxHealth);
            enabled = true;
            HealthChanged?.Invoke(_hp, MaxHealth);
            LastLockOnTime = 0;
            LastDamageTime = 0;

            if (_rb)
            {
                _rb.linearVelocity = Vector2.zero;
                _rb.angularVelocity = 0;
            }

            // OnPoolSpawned registers the enemy under soft pooling and raises PoolSpawned.
            OnSpawn?.Invoke();
            OnPoolSpawned();
        }

        public void ReleaseForDungeonCleanup()
        {
            // Cancelling first stops a pending DieAsync from also calling Release.
            _deathCancellationTokenSource.TryCancel();
            ResetVisualsForDungeonCleanup();
            this.Release();
        }

        public void ResetVisualsForDungeonCleanup()
        {
            // The true argument includes inactive children.
            var feedbacks = GetComponentsInChildren<BindDamageableFeedbacks>(true);
            for (int i = 0; i < feedbacks.Length; i++)
            {
                feedbacks[i].ResetVisualStateForDungeonCleanup();
            }
        }

        private void Die()
        {
            // Disabled before anything else so Kill cannot re-enter; AboutToDie fires right away,
            // while OnDeath waits for the delay.
            enabled = false;
            AboutToDie?.Invoke();
            DieAsync(destroyCancellationToken).Forget();
        }

        private async UniTaskVoid DieAsync(CancellationToken cancellationToken = default)
        {
            // The linked token cancels on either object destruction or the death source. If the
            // source is null, the given token is used on both sides.
            var cancellation = _deathCancellationTokenSource?.Token ?? cancellationToken;
            using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancellation);

            // SuppressCancellationThrow returns on cancel instead of throwing, so the flag is
            // checked next.
            await UniTask.WaitForSeconds(_timeToWaitBeforeDeathEventIsCalled, false, PlayerLoopTiming.Update, linkedCancellation.Token)
                .SuppressCancellationThrow();
            
            if (linkedCancellation.IsCancellationRequested)
            {
                return;
            }
            
            // The instance event fires first, then the static one, and the enemy is released
            // afterwards.
            OnDeath?.Invoke(this);
            IKillable.OnDeathStatic?.Invoke(this);

            this.Release();
        }

        public void OnPoolSpawned()
        {
            // Under hard pooling, registration already happened in OnEnable when the GameObject
            // was activated.
            if (_useSoftPooling)
            {
                RegisterActiveEnemy();
            }

            PoolSpawned?.Invoke();
        }

        public void OnPoolDespawned()
        {
            if (!_useSoftPooling)
            {
                return;
            }

            // A repeated despawn still resets the state, but PoolDespawned fires only on the first
            // one.
            var wasSoftPooledInactive = _isSoftPooledInactive;
            _isSoftPooledInactive = true;
            _deathCancellationTokenSource.TryCancel();
            UnregisterActiveEnemy();
            ResetPhysicsState();
            SetSoftPoolRuntimeState(false);
            // Keeps Kill from starting a death while the enemy is pooled.
            enabled = false;
            if (wasSoftPooledInactive)
            {
                return;
            }

            PoolDespawned?.Invoke();
        }

        private void PrepareSoftPoolSpawn()
        {
            if (!gameObject.activeSelf)
            {
                // SetActive runs OnEnable while _isSoftPooledInactive is still true, so OnEnable
                // does not register the enemy.
                gameObject.SetActive(true);
            }

            _isSoftPooledInactive = false;
            SetSoftPoolRuntimeState(true);
        }

        private void EnableSoftPooling()
        {
            if (_useSoftPooling)
            {
                return;
            }

            _useSoftPooling = true;
            // The enabled states at this moment become the baseline that every soft-pool spawn
            // restores.
            CacheSoftPoolState();
        }

        private void RegisterActiveEnemy()
        {
            if (_isSoftPooledInactive)
            {
                return;
            }

            var enemyManager = EnemyManager.Instance;
            if (enemyManager && !_registeredWithEnemyManager)
            {
                // Storing the result lets a failed add be retried on the next call.
                _registeredWithEnemyManager = enemyManager.AddEnemy(this);
            }

            var colliderLookup = ColliderDamageableLookup.Instance;
            if (colliderLookup && Collider && !_registeredWithColliderLookup)
            {
                _registeredWithColliderLookup = colliderLookup.TryRegisterCollider(Collider, this);
            }
        }

        private void UnregisterActiveEnemy()
        {
            var enemyManager = EnemyManager.Instance;
            if (enemyManager && _registeredWithEnemyManager)
            {
                enemyManager.RemoveEnemy(this);
            }
            // Cleared even when the manager is missing, so a later Register adds the enemy afresh.
            _registeredWithEnemyManager = false;

            var colliderLookup = ColliderDamageableLookup.Instance;
            if (colliderLookup && Collider && _registeredWithColliderLookup)
            {
                colliderLookup.UnregisterCollider(Collider);
            }
            _registeredWithColliderLookup = false;
        }

        private void ResetPhysicsState()
        {
            if (!_rb)
            {
                return;
            }

            _rb.linearVelocity = Vector2.zero;
            _rb.angularVelocity = 0;
        }

        private void CacheSoftPoolState()
        {
            // States are captured once; enabling or disabling a component after this is not
            // reflected when it is restored.
            _softPoolRenderers = GetComponentsInChildren<Renderer>(true);
            _softPoolRendererStates = new bool[_softPoolRenderers.Length];
            for (int i = 0; i < _softPoolRenderers.Length; i++)
            {
                _softPoolRendererStates[i] = _softPoolRenderers[i] && _softPoolRenderers[i].enabled;
            }

            _softPoolColliders = GetComponentsInChildren<Collider2D>(true);
            _softPoolColliderStates = new bool[_softPoolColliders.Length];
            for (int i = 0; i < _softPoolColliders.Length; i++)
            {
                _softPoolColliderStates[i] = _softPoolColliders[i] && _softPoolColliders[i].enabled;
            }

            // Two passes, one to count and one to fill, so the arrays come out exactly sized.
            var behaviours = GetComponentsInChildren<Behaviour>(true);
            int managedBehaviourCount = 0;
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (ShouldManageSoftPoolBehaviour(behaviours[i]))
                {
                    managedBehaviourCount++;
                }
            }

            _softPoolBehaviours = new Behaviour[managedBehaviourCount];
            _softPoolBehaviourStates = new bool[managedBehaviourCount];
            int managedIndex = 0;
            for (int i = 0; i < behaviours.Length; i++)
            {
                var behaviour = behaviours[i];
                if (!ShouldManageSoftPoolBehaviour(behaviour))
                {
                    continue;
                }

                _softPoolBehaviours[managedIndex] = behaviour;
                _softPoolBehaviourStates[managedIndex] = behaviour.enabled;
                managedIndex++;
            }

            _initialRigidbodySimulated = !_rb || _rb.simulated;
            _softPoolStateCached = true;
        }

        private bool ShouldManageSoftPoolBehaviour(Behaviour behaviour)
        {
            // This component is left out, since its own enabled flag serves as the death guard and
            // is set by other code here.
            if (!behaviour || behaviour == this)
            {
                return false;
            }

            var typeName = behaviour.GetType().FullName;
            // The three sprite animation components are matched by full type name and left running
            // while pooled.
            return typeName != "UnityEngine.U2D.Animation.SpriteSkin"
                && typeName != "UnityEngine.U2D.Animation.SpriteResolver"
                && typeName != "UnityEngine.U2D.Animation.SpriteLibrary";
        }

        private void SetSoftPoolRuntimeState(bool active)
        {
            // Lazily builds the cache if soft pooling is used before anything has cached it.
            if (!_softPoolStateCached)
            {
                CacheSoftPoolState();
            }

            for (int i = 0; i < _softPoolRenderers.Length; i++)
            {
                var renderer = _softPoolRenderers[i];
                if (renderer)
                {
                    // On spawn, only components enabled at cache time come back on; those disabled
                    // at cache time stay disabled.
                    renderer.enabled = active && _softPoolRendererStates[i];
                }
            }

            for (int i = 0; i < _softPoolColliders.Length; i++)
            {
                var collider = _softPoolColliders[i];
                if (collider)
                {
                    collider.enabled = active && _softPoolColliderStates[i];
                }
            }

            for (int i = 0; i < _softPoolBehaviours.Length; i++)
            {
                var behaviour = _softPoolBehaviours[i];
                if (behaviour)
                {
                    behaviour.enabled = active && _softPoolBehaviourStates[i];
                }
            }

            if (_rb)
            {
                // Simulation is off while pooled and goes back to its cached initial value on
                // spawn.
                _rb.simulated = active && _initialRigidbodySimulated;
            }
        }
    }
}
