/*
 * Throws a projectile along an arc to a point while a shadow grows on the ground below it. On
 * landing it damages every enabled target on the chosen layers within hammerAoESize. It may then
 * launch a chained projectile from the same pool, and it fades out before OnFinalCollision.
 * ResetProperties clears the per-flight target sets and restores alpha so a pooled instance can be
 * reused.
 */
using System.Threading;
using JalteRio.ChefKnight.Pool;
using JalteRio.ChefKnight.Visuals;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using MoreMountains.Tools;
using Unity.Mathematics;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class ArcAoEProjectile : Projectile
    {
        [SerializeField, Min(0f)] float _chainDistanceLimit = 5f;
        [SerializeField] LayerMask _layersToHit;

        [Header("Visuals")]
        [SerializeField] VFXParticleSystem _impactVfx;
        [SerializeField] VFXSprite _shadowPrefab;
        [SerializeField] SpriteRenderer _renderer;
        [SerializeField] float _startScale;
        [SerializeField] float _arcDuration = 0.25f;
        [SerializeField] float _riseHeight = 2f;
        [SerializeField] float _rotation = 720f;
        [SerializeField] float _endScale = 3f;
        [SerializeField] float _fadeDuration = 0.4f;
        [SerializeField, Range(0, 1)] float _riseRelative = 0.5f;

        [SerializeField] Ease _scaleEase;
        [SerializeField] Ease _fadeEase;
        [SerializeField] Ease _rotateEase;
        [SerializeField] Ease _riseEase;
        [SerializeField] Ease _fallEase;

        [Header("Shadow")]
        [SerializeField] float _shadowDelay;
        [Header("Shadow")]
        [SerializeField] float _shadowEndScale = 3f;
        [Header("Shadow")]
        [SerializeField] float _shadowEndFade = 0.75f;

        [Header("Shadow")]
        [SerializeField] float _shadowStartScale;

        [SerializeField] Ease _shadowScaleEase;
        [SerializeField] Ease _shadowFadeEase;

        /// <summary>
        /// Holds the targets hit by the latest landing. TryProcHammerChain also uses it to leave
        /// those targets out when it picks a chain target.
        /// </summary>
        readonly System.Collections.Generic.HashSet<IDamageable> _impactedTargets = new();
        /// <summary>
        /// Working list, so that damage is applied only after the scan of the lookup is complete.
        /// </summary>
        readonly System.Collections.Generic.List<IDamageable> _targetsToHit = new();

        MultiPool<VFX>.Handle _shadowVfxPool;
        MultiPool<VFX>.Handle _impactVfxPool;

        protected override void Awake()
        {
            base.Awake();
            _shadowVfxPool = VFXPool.Instance[_shadowPrefab];
            _impactVfxPool = VFXPool.Instance[_impactVfx];
        }

        /// <summary>
        /// Alpha is reset because the fade at the end of each flight leaves the renderer fully
        /// transparent.
        /// </summary>
        protected override void ResetProperties()
        {
            _impactedTargets.Clear();
            _targetsToHit.Clear();

            var color = _renderer.color; color.a = 1;
            _renderer.color = color;
        }

        public override void LaunchToPosition(Vector2 position)
        {
            // The flight runs in the background, so the launch callback fires at once, before the
            // projectile lands.
            LaunchToPositionAsync(position, MMSingleton<GameManager>.Instance.GameplayScreenClosedCancellationToken).Forget();
            InvokeOnLaunchProjectile();
        }

        public override void LaunchAtTarget(IDamageable target)
        {
            LaunchToPosition(target.transform.position);
        }

        protected override void HitTarget(IDamageable target)
        {
            // HP is read before the hit so the tracker records only the damage actually applied.
            var hpBefore = target.CurrentHP;
            target.TakeDamage(this.GetDamage(), transform, isCrit: false);
            WeaponDamageTracker.RegisterAppliedDamage(WeaponDamageSource.Hammer, hpBefore, target);
            // Knockback pushes the enemy along the direction from the projectile to the enemy, and
            // only enabled BasicEnemy instances receive it.
            if (target is BasicEnemy enemy && enemy.enabled)
            {
                enemy.TakeKnockback(this.GetKnockback(), transform.Direction(enemy.transform).normalized);
            }
        }

        public async UniTaskVoid LaunchToPositionAsync(Vector2 position, CancellationToken cancellationToken)
        {
            // Настройка
            var direction = math.sign(position.x - transform.position.x);
            var startScale = new Vector3(_startScale, _startScale, 1f);
            startScale.x *= direction;
            var endScale = new Vector3(_endScale, _endScale, 1f);
            endScale.x *= direction;
            var startRotation = _rotation * direction;

            // The shadow is placed at the landing point and animates at the same time as the arc.
            var shadow = _shadowVfxPool.Get(position);
            shadow.transform.SetPositionAndRotation(position, Quaternion.identity);
            ShadowAnimation(shadow as VFXSprite, cancellationToken).Forget();

            // If the token is cancelled, the await throws, so hits, fade and OnFinalCollision are
            // all skipped.
            await ArcAnimation(position, startScale, endScale, startRotation).ToUniTask(cancellationToken);

            // Damage is dealt first because it fills _impactedTargets, and the chain step needs
            // that set.
            HitTargetsInAoE(position);
            InvokeOnProjectileHitTerrain();
            TryProcHammerChain(position);

            // The impact effect is scaled to match the damage radius.
            _impactVfxPool.Get(position).transform.localScale = Vector3.one * WeaponStats.hammerAoESize;

            await LMotion.Create(1f, 0f, _fadeDuration)
            .WithEase(_fadeEase)
            .BindToAlpha(_renderer)
            .ToUniTask(cancellationToken);

            OnFinalCollision();
        }

        /// <summary>
        /// Spins the sprite child, scales the root and moves it along the arc, all starting
        /// together and lasting _arcDuration.
        /// </summary>
        MotionHandle ArcAnimation(Vector2 position, Vector3 startScale, Vector3 endScale, float rotation)
        {
            var sequence = LSequence.Create()
            .Insert(0, LMotion.Create(transform.rotation.eulerAngles.z, rotation, _arcDuration)
                .WithEase(_rotateEase)
                .BindToEulerAnglesZ(_renderer.transform)
            )
            .Insert(0, LMotion.Create(startScale, endScale, _arcDuration)
                .WithEase(_scaleEase)
                .BindToLocalScale(transform)
            )
            .InsertArc(0, transform, transform.position, position, _arcDuration, _riseRelative, _riseHeight, _riseEase, _fallEase);

            return sequence.Run();
        }

        async UniTaskVoid ShadowAnimation(VFXSprite shadow, CancellationToken cancellationToken)
        {
            // The shadow starts after _shadowDelay but must finish growing with the arc. For
            // example, an arc of 0.25 with a delay of 0.05 gives a 0.2 growth phase. It then fades
            // out over the same _fadeDuration as the projectile.
            var riseDuration = _arcDuration - _shadowDelay;
            await LSequence.Create()
            .Insert(_shadowDelay, LMotion.Create(0f, _shadowEndFade, riseDuration)
                .WithEase(_shadowFadeEase)
                .BindToAlpha(shadow)
            )
            .Insert(_shadowDelay, LMotion.Create(_shadowStartScale, _shadowEndScale, riseDuration)
                .WithEase(_shadowScaleEase)
                .BindToLocalScale(shadow.transform)
            )
            .Insert(_arcDuration, LMotion.Create(_shadowEndFade, 0f, _fadeDuration)
                .WithEase(_shadowFadeEase)
                .BindToAlpha(shadow)
            )
            .Run()
            .ToUniTask(cancellationToken)
            .SuppressCancellationThrow();

            shadow.Release();
        }

        void TryProcHammerChain(Vector2 impactPosition)
        {
            // With a proc chance of 0.3, the chain fires only when the random value is below 0.3.
            var chance = Mathf.Clamp01(WeaponStats.hammerProcChance);
            if (chance <= 0f || UnityEngine.Random.value >= chance) return;

            // Targets not hit by this landing are preferred. If none is in range, the search runs
            // again with no exclusions.
            if (!TryGetChainTarget(impactPosition, _impactedTargets, out var chainTarget) &&
                !TryGetChainTarget(impactPosition, null, out chainTarget))
            {
                return;
            }

            Pool.Get(impactPosition).LaunchToPosition(new Vector2(
                chainTarget.transform.position.x,
                chainTarget.transform.position.y
            ));
        }

        bool TryGetChainTarget(Vector2 impactPosition, System.Collections.Generic.IReadOnlyCollection<IDamageable> excludedTargets, out IDamageable target)
        {
            return DamageableTargeting.TryGetHighestHealthTargetInRangeExcluding(
                impactPosition,
                _chainDistanceLimit,
                _layersToHit,
                out target,
                excludedTargets
            );
        }

        /// <summary>
        /// Scans every registered collider rather than running a physics overlap query.
        /// </summary>
        void HitTargetsInAoE(Vector2 impactPosition)
        {
            var lookup = ColliderDamageableLookup.Instance;
            if (lookup == null) return;

            _impactedTargets.Clear();
            _targetsToHit.Clear();

            float aoESizeSqr = WeaponStats.hammerAoESize * WeaponStats.hammerAoESize;
            foreach (var kvp in lookup)
            {
                var collider = kvp.Key;
                var damageable = kvp.Value;
                if (collider == null || !collider.enabled) continue;
                if (damageable == null || !damageable.enabled) continue;
                // Skips colliders whose layer bit is not set in the mask.
                if ((_layersToHit.value & (1 << collider.gameObject.layer)) == 0) continue;

                // Measuring to the collider's closest point means a large body that only partly
                // overlaps the radius still counts. Squared values are compared, so a size of 2
                // tests against 4.
                Vector2 closestPoint = collider.ClosestPoint(impactPosition);
                if ((closestPoint - impactPosition).sqrMagnitude > aoESizeSqr) continue;
                // A damageable with several colliders is added once, so it takes only one hit.
                if (!_impactedTargets.Add(damageable)) continue;

                _targetsToHit.Add(damageable);
            }

            for (int i = 0; i < _targetsToHit.Count; i++) HitTarget(_targetsToHit[i]);

            _targetsToHit.Clear();
        }
    }
}
