/*
 * Each physics step, this collects the damageable targets whose colliders lie inside a cone in
 * front of the muzzle. On every attack tick it throws one projectile at each target, spaced out in
 * time. ScanEnemies fills _targeted from a circle overlap filtered by the cone test. FixedUpdate
 * advances the tick timer and calls Attack, which starts an async loop over a sorted copy of that
 * list. Range, angle and fire rate are read from player stats and adrenaline multipliers on every
 * access. ThrowProjectilesInCircle is a separate all-around burst that reuses the same lists and
 * fires at every target at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using JalteRio.ChefKnight;
using JalteRio.Utils;
using JalteRio.Utils.Collections;
using JalteRio.Utils.Extensions;
using LitMotion;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;
using Vector2 = UnityEngine.Vector2;


namespace JalteRio.ChefKnight
    {
    /// <summary>
    /// Simple cone melee using Physics2DExtensions.OverlapCircle and a circle-in-cone test.
    /// Distance + cone angle are checked in world space (diegetic muzzle).
    /// </summary>
    public partial class MeleeConeWeapon : MonoBehaviour
    {
        /// <summary>
        /// Controls the order in which targets are scanned and thrown
        /// </summary>
        private enum OrderingType
        {
            /// <summary>
            /// Order targets by distance to muzzle
            /// </summary>
            CloseToFar,
        
            /// <summary>
            /// Order targets by position relative to muzzle
            /// </summary>
            LeftToRight
        }
        
        public event UnityAction OnAttackStarted;
        public event UnityAction OnSingleThrow;
        [SerializeField] private Transform muzzle;

        /// <summary>
        /// Scales both range and angle, so a base range of 3 becomes 3.09 and a 90° cone becomes
        /// 92.7°.
        /// </summary>
        [field: SerializeField,Tooltip("Multiplies the cone size stats by this amount, so enemies slightly outside the visual cone will still be hit")]
        public float _phantomRangeMultiplier { get; private set; } = 1.03f;
        /// <summary>
        /// Supplies targetAbleLayers for the contact filter that every overlap query uses.
        /// </summary>
        [SerializeField] private MainWeaponHardConfig stats;
        [SerializeField] private SpawnProjectileOnFire spawnProjectileOnFire;
        /// <summary>
        /// Delay between staggered throws, used as is unless the throws would overrun
        /// MaxAttackTime.
        /// </summary>
        [SerializeField] private float _baseKnifeDelay=.1f;
        /// <summary>
        /// Fraction of one tick interval that a volley of staggered throws may take up.
        /// </summary>
        [SerializeField] private float _maxPercentOfAnimation = .8f;
        [SerializeField] private OrderingType _orderingType;
        
        /// <summary>
        /// Example: meleeRange 3 with an adrenaline multiplier of 1.2 gives 3.6, and EffectiveRange
        /// is then 3.6 × 1.03 ≈ 3.71.
        /// </summary>
        public float BaseRange => PlayerStatsManager.Instance.Stats.weapon.meleeRange * GetAdrenalineBaseAttackRangeMultiplier();
        public float BaseAngle => PlayerStatsManager.Instance.Stats.weapon.meleeAngle;
        float FireRate => PlayerStatsManager.Instance.Stats.weapon.meleeAttackSpeed * GetAdrenalineAttackSpeedMultiplier();
        public float EffectiveRange => BaseRange * _phantomRangeMultiplier;
        public float EffectiveAngle => BaseAngle * _phantomRangeMultiplier;


        float TickInterval {
            get
            {
                float fireRate = FireRate;
                // Returning infinity means the timer in FixedUpdate never reaches the interval, so
                // no attack fires and the charge percent stays at 0.
                if (!IsFinite(fireRate) || fireRate <= 0f) return float.PositiveInfinity; // no ticks
                return 1f / fireRate;
            }
        }

        /// <summary>
        /// Example: a fire rate of 2 per second gives an interval of 0.5 s, and with 0.8 the volley
        /// must fit in 0.4 s.
        /// </summary>
        float MaxAttackTime => TickInterval * _maxPercentOfAnimation;

        /// <summary>
        /// Falls back to 1 when there is no player manager or it has no boost manager.
        /// </summary>
        static float GetAdrenalineBaseAttackRangeMultiplier() {
            if (!PlayerManager.HasInstance) return 1f;
            if (!PlayerManager.Instance.AdrenalineBoostManager) return 1f;
            return PlayerManager.Instance.AdrenalineBoostManager.BaseAttackRangeMultiplier;
        }

        static float GetAdrenalineAttackSpeedMultiplier() {
            if (!PlayerManager.HasInstance) return 1f;
            if (!PlayerManager.Instance.AdrenalineBoostManager) return 1f;
            return PlayerManager.Instance.AdrenalineBoostManager.AttackSpeedMultiplier;
        }


        float _attackTimer; // time since last tick

        ContactFilter2D _contactFilter2D;
        /// <summary>
        /// Rebuilt by ScanEnemies on every physics step and also overwritten by
        /// ThrowProjectilesInCircle.
        /// </summary>
        List<IDamageable> _targeted;
        /// <summary>
        /// Copy of the targets that the staggered loop iterates, so ScanEnemies clearing _targeted
        /// during the loop's awaits does not change the list in use.
        /// </summary>
        List<IDamageable> _orderedTargets;
        /// <summary>
        /// Keeps a damageable that owns several colliders in the target list only once.
        /// </summary>
        readonly HashSet<IDamageable> _uniqueTargets = new HashSet<IDamageable>();

        bool _contactFilterInitialized;
        /// <summary>
        /// Written by SortTargets just before sorting, because the comparison methods read them as
        /// instance state.
        /// </summary>
        Vector2 _sortOrigin;
        Vector2 _sortLeft;

        public float CurrentAttackChargePercent
        {
            get
            {
                float interval = TickInterval;
                if (!IsFinite(interval) || interval <= 0f) return 0f;
                // Example: a timer of 0.25 with an interval of 0.5 reports 0.5.
                return Mathf.Clamp01(_attackTimer / interval);
            }
        }

        static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        void Awake()
        {
            _targeted = new List<IDamageable>();
            _orderedTargets = new List<IDamageable>();
        }

        void Start()
        {
            InitializeContactFilter();
        }

        void FixedUpdate()
        {
            // Scanning before the tick check means Attack always works on targets from this same
            // step.
            _attackTimer += Time.fixedDeltaTime;

            ScanEnemies();

            // Attack at each tick
            if (_attackTimer >= TickInterval)
            {
                // Resetting to zero drops any overshoot past the interval instead of carrying it
                // into the next tick.
                _attackTimer = 0;
                Attack();
            }
        }

        private void ScanEnemies()
        {
            // Guarded so it only builds the filter once; calling it here makes the filter ready
            // whichever entry point runs first.
            InitializeContactFilter();

            _targeted.Clear();
            _uniqueTargets.Clear();
            using PooledListHandle<Collider2D> hits = Physics2DExtensions.OverlapCircle((Vector2)muzzle.position, EffectiveRange, _contactFilter2D);

            if (hits.Count == 0) return;

            foreach (var hit in hits)
            {
                // The lookup runs first to get the damageable, and the set insertion runs last, so
                // only targets that pass every check are recorded.
                if (ColliderDamageableLookup.Instance.TryGetValue(hit, out var damageable)
                    && IsCircleIntersectingCone(hit, 1f)
                    && damageable.enabled
                    && _uniqueTargets.Add(damageable))
                {
                    _targeted.Add(damageable);
                    // Refreshes lock-on on every step that the target stays inside the cone.
                    if (damageable is ILockOnAble lockRefresh) lockRefresh.RefreshLockOn();
                }
            }
        }

        private void Attack()
        {
            // Raised on every tick, even when no target was found.
            OnAttackStarted?.Invoke();
            if (_targeted.Count>0)
            {
                ThrowProjectilesStaggered().Forget();
            }
        }

        /// <summary>
        /// Finds every living damageable within range around the player, or around the muzzle if
        /// there is no player, and fires at all of them immediately, optionally as critical hits. A
        /// range of zero or less, or a missing lookup, does nothing.
        /// </summary>
        public void ThrowProjectilesInCircle(float range, bool forceCritical = false)
        {
            if (range <= 0f) return;

            InitializeContactFilter();

            _targeted.Clear();
            _uniqueTargets.Clear();

            var lookup = ColliderDamageableLookup.Instance;
            if (lookup == null) return;

            Vector2 center = PlayerManager.HasInstance ? (Vector2)PlayerManager.Instance.transform.position : (Vector2)muzzle.position;
            using PooledListHandle<Collider2D> hits = Physics2DExtensions.OverlapCircle(center, range, _contactFilter2D);

            foreach (var hit in hits)
            {
                if (!lookup.TryGetValue(hit, out IDamageable dmg)) continue;
                if (!dmg.enabled) continue;
                // Unlike the cone scan, this skips targets that are already at zero HP.
                if (dmg.CurrentHP <= 0f) continue;
                if (!_uniqueTargets.Add(dmg)) continue;

                _targeted.Add(dmg);
                if (dmg is ILockOnAble lockRefresh) lockRefresh.RefreshLockOn();
            }

            SortTargets(_targeted);

            // Fires with no stagger, in the configured sort order.
            foreach (var target in _targeted) ThrowProjectile(target, forceCritical);
        }

        private void InitializeContactFilter()
        {
            if (_contactFilterInitialized) return;

            _contactFilter2D = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = stats.targetAbleLayers,
                useTriggers = true
            };

            _contactFilterInitialized = true;
        }
        
        /// <summary>
        /// A CircleCollider2D uses its true world circle; any other shape is approximated by the
        /// circle around its bounding box, which can accept targets slightly outside the cone.
        /// </summary>
        bool IsCircleIntersectingCone(Collider2D col, float rangeMultiplier=1f)
        {
            if (!col) return false;

            // If it's a CircleCollider2D, use its real circle:
            if (col is CircleCollider2D cc)
            {
                GetWorldCircle(cc, out var center, out var radius);
                return CircleConeTest(center, radius, rangeMultiplier);
            }

            // Fallback: use collider AABB and convert to its circumscribed circle (less accurate, but safe)
            var bounds = col.bounds; // world AABB
            var boundsCenter = (Vector2)bounds.center;
            // Example: extents of (1, 0.5) give a radius of √1.25 ≈ 1.118.
            var boundsRadius = Mathf.Sqrt(bounds.extents.x * bounds.extents.x + bounds.extents.y * bounds.extents.y); // circumscribed circle of AABB
            return CircleConeTest(boundsCenter, boundsRadius, 1f);
        }

        /// <summary>
        /// Treats the target as a circle and accepts it when that circle reaches within range and
        /// its angular span overlaps the cone around the muzzle's right axis.
        /// </summary>
        bool CircleConeTest(Vector2 circleCenter, float radiusWorld, float rangeMultiplier=1f)
        {
            // radiusWorld already includes shape radius; no need to shrink.
            Vector2 origin = muzzle.position;
            Vector2 dir = muzzle.right.normalized;

            // Quick distance rejection: center distance beyond (range + radius) can’t hit
            Vector2 toCenter = circleCenter - origin;
            float dist = toCenter.magnitude;
            if (dist > EffectiveRange*rangeMultiplier + radiusWorld) return false;

            // If cone is effectively 360°, no angle test needed
            if (EffectiveAngle >= 360f) return true;

            // Also avoids dividing by a near-zero distance below.
            if (dist <= 0.0001f) return true; // inside the tip -> treat as hit

            // Angular padding: the circle adds an angular radius of asin(r/dist).
            // So the cone must include both the half-angle and that extra.
            float cosAngle = Vector2.Dot(dir, toCenter / dist); // cos of angle between dir and center
            float halfAngleRad = 0.5f * EffectiveAngle * Mathf.Deg2Rad;
            // Example: a 90° cone, radius 0.5 and distance 2 give asin(0.25) ≈ 14.5°, so the
            // threshold is cos(59.5°) ≈ 0.508.
            float angularPad = Mathf.Asin(Mathf.Clamp(radiusWorld / Mathf.Max(dist, 1e-5f), -1f, 1f));

            // Accept if the angle to the center is within the half-angle plus the angular pad.
            float threshold = Mathf.Cos(Mathf.Clamp(halfAngleRad + angularPad, 0f, Mathf.PI));
            return cosAngle >= threshold;
        }

        static void GetWorldCircle(CircleCollider2D cc, out Vector2 worldCenter, out float worldRadius)
        {
            worldCenter = cc.transform.TransformPoint(cc.offset);
            // Handle non-uniform scale by using the max axis so we don't hit walls unexpectedly
            var s = cc.transform.lossyScale;
            // Example: a lossyScale of (2, -3) gives a factor of 3, so a radius of 0.5 becomes
            // 1.5.
            float scaleFactor = Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y));
            worldRadius = cc.radius * scaleFactor;
        }

        void SortTargets(List<IDamageable> targets)
        {
            _sortOrigin = muzzle.position;
            Vector2 forward = muzzle.right.normalized;
            // The forward vector turned 90° counter-clockwise, so forward (1,0) gives a left
            // vector of (0,1).
            _sortLeft = new Vector2(-forward.y, forward.x);

            switch (_orderingType)
            {
                case OrderingType.CloseToFar:
                    targets.Sort(CompareCloseToFar);
                    break;
                case OrderingType.LeftToRight:
                    targets.Sort(CompareLeftToRight);
                    break;
                default:
                    // Only reached for a value that is not in the enum.
                    throw new ArgumentOutOfRangeException();
            }
        }

        int CompareCloseToFar(IDamageable a, IDamageable b)
        {
            // Squared distances sort in the same order as real distances without a square root.
            float distA = ((Vector2)a.transform.position - _sortOrigin).sqrMagnitude;
            float distB = ((Vector2)b.transform.position - _sortOrigin).sqrMagnitude;

            return distA.CompareTo(distB);
        }

        /// <summary>
        /// Sorts by ascending projection onto the left vector, so targets on the muzzle's right
        /// come first. With forward (1,0), a target at (0,-1) scores -1 and comes before one at
        /// (0,1), which scores 1.
        /// </summary>
        int CompareLeftToRight(IDamageable a, IDamageable b)
        {
            float leftShiftA = Vector2.Dot(_sortLeft, (Vector2)a.transform.position - _sortOrigin);
            float leftShiftB = Vector2.Dot(_sortLeft, (Vector2)b.transform.position - _sortOrigin);
            
            return leftShiftA.CompareTo(leftShiftB);
        }

        async UniTaskVoid ThrowProjectilesStaggered()
        {
            // Example: with a 0.4 s MaxAttackTime, 3 targets × 0.1 = 0.3 keeps 0.1 s, while 6
            // targets × 0.1 = 0.6 shrinks the delay to 0.4 / 6 ≈ 0.067 s.
            var finalDelay = _targeted.Count*_baseKnifeDelay >MaxAttackTime ? MaxAttackTime/_targeted.Count : _baseKnifeDelay;

            _orderedTargets.Clear();
            _orderedTargets.AddRange(_targeted);
            SortTargets(_orderedTargets);

            for (int i = 0; i < _orderedTargets.Count; i++)
            {
                ThrowProjectile(_orderedTargets[i]);
                // Also waits after the last throw, which only ends the loop later.
                await UniTask.WaitForSeconds(finalDelay);
            }
        }

        /// <summary>
        /// Chooses the critical or normal firing path and raises OnSingleThrow once per target.
        /// </summary>
        private void ThrowProjectile(IDamageable target, bool forceCritical = false)
        {
            if (forceCritical)
            {
                spawnProjectileOnFire.FireCriticalProjectileAtTargetExternal(target);
            }
            else
            {
                spawnProjectileOnFire.FireProjectileAtTargetExternal(target);
            }

            OnSingleThrow?.Invoke();
        }
    }
}
