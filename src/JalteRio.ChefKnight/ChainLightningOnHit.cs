/*
 * Starts chain lightning when the projectile on the same object hits something. Awake resolves
 * pooled effect handles from a parameters asset, and OnEnable and OnDisable attach the handler to
 * the projectile's hit event. On each hit, the handler checks configuration and unlocks, advances
 * a proc accumulator shared by all instances, and rolls a crit tier once for the whole chain. It
 * then gathers the other non-player targets into a reused set and starts
 * ChainLightning.ChainTargets without awaiting it. Chain count, damage, hit effect and chain
 * material all depend on the tier, and missing crit visuals fall back to the normal ones.
 */
using System.Collections.Generic;
using JalteRio.ChefKnight.Pool;
using JalteRio.ChefKnight.Progression;
using JalteRio.ChefKnight.Visuals;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using UnityEngine;
using static JalteRio.ChefKnight.Progression.Stats;
using static UnityEngine.Object;

namespace JalteRio.ChefKnight
{
    [ RequireComponent( typeof(Projectile) ) ]
    public partial class ChainLightningOnHit : MonoBehaviour
    {
    #region Fields: Static
        /// <summary>
        /// Shared by every instance and kept across projectiles; −1 marks it as unseeded, so the
        /// first Awake starts it at a random point between 0 and 1 and the first proc comes at a
        /// varying hit.
        /// </summary>
        private static float _lightningProcProgress = -1f;
    #endregion

    #region Fields
        /// <summary>
        /// Refilled on each proc and handed to the chain, which removes targets as it damages them.
        /// </summary>
        private readonly HashSet<IDamageable> _chainTargets = new HashSet<IDamageable>();

        [ SerializeField ]
        private Projectile _projectile;
        [ SerializeField ]
        private ChainLightningParams _params;

        /// <summary>
        /// Filled in Awake only when the matching asset is set; GetHitVFXPool checks the same asset
        /// fields before using the crit handles.
        /// </summary>
        private MultiPool<VFX>.Handle _normalHitVFXPool;
        private MultiPool<VFX>.Handle _critHitVFXPool;
        private MultiPool<VFX>.Handle _megaCritHitVFXPool;
        private MultiPool<VFX>.Handle _chainVFXPool;
        private bool _isConfigured;
    #endregion

    #region Messages
        protected virtual void Awake()
        {
            if ( _lightningProcProgress < 0f )
            {
                _lightningProcProgress = Random.value;
            }

            // Only the chain effect and the normal hit effect are required; crit and mega-crit
            // visuals are optional.
            _isConfigured = _params
                         && _params.chainVFX
                         && _params.normal.hitVFX;
            if ( !_isConfigured )
            {
                return;
            }

            _normalHitVFXPool = VFXPool.Instance[ _params.normal.hitVFX ];

            if ( _params.crit.hitVFX )
            {
                _critHitVFXPool = VFXPool.Instance[ _params.crit.hitVFX ];
            }

            if ( _params.megaCrit.hitVFX )
            {
                _megaCritHitVFXPool = VFXPool.Instance[ _params.megaCrit.hitVFX ];
            }

            _chainVFXPool = VFXPool.Instance[ _params.chainVFX ];
        }

        private void OnEnable()
        {
            _projectile.OnProjectileHit += OnProjectileHit;
        }

        private void OnDisable()
        {
            _projectile.OnProjectileHit -= OnProjectileHit;
        }
    #endregion

    #region Methods
        // On a proc, chains lightning from the hit target through the other live non-player targets.
        private void OnProjectileHit( IDamageable target )
        {
            // An unconfigured component stays subscribed but ignores every hit.
            if ( !_isConfigured || target == null || !PlayerStatsManager.Instance )
            {
                return;
            }

            Weapon weaponStats = PlayerStatsManager.Instance.Stats.weapon;
            // The proc roll comes after the unlock check, so hits made while lightning is locked
            // do not advance the shared accumulator.
            if ( !weaponStats.IsLightningUnlocked() || !TryRollLightningProc( weaponStats.lightningProcChance ) )
            {
                return;
            }

            // One tier is rolled per proc and applies to every hop of that chain.
            ChainLightningTier critTier = RollCritTier( in weaponStats );
            // The hit target is left out because ChainTargets damages it directly as the start
            // target.
            DamageableTargeting.CollectNonPlayerTargetsNonAlloc( _chainTargets, exclude: target );

            // Not awaited; destroyCancellationToken ends the chain if this component is destroyed
            // mid-chain.
            ChainLightning.ChainTargets( transform,
                                         target,
                                         _chainTargets,
                                         GetLightningChainCount( in weaponStats, critTier ),
                                         GetLightningDamage( in weaponStats, critTier ),
                                         _projectile.Direction,
                                         _params.hitDelay,
                                         _params.directionWeight,
                                         _params.distanceWeight,
                                         _params.chainRangeShort,
                                         _params.chainRangeWide,
                                         GetHitVFXPool( critTier ),
                                         _chainVFXPool,
                                         GetChainMaterial( critTier ),
                                         destroyCancellationToken ).Forget();

            if ( _params.lightningSound )
            {
                MMSoundManagerSoundPlayEvent.Trigger( _params.lightningSound,
                                                      MMSoundManager.MMSoundManagerTracks.Sfx,
                                                      target.transform.position,
                                                      audioGroup: _params.audioGroupHit,
                                                      pitch: _params.lightningPitch.Random() );
            }
        }

        /// <summary>
        /// Deterministic accumulator: with chance 0.3 and progress 0.5, hits go 0.8 (no), 1.1
        /// (proc, leaves 0.1), 0.4, 0.7, 1.0 (proc). At most one proc comes per hit, so with a
        /// chance above 1 the surplus keeps building.
        /// </summary>
        private static bool TryRollLightningProc( float procChance )
        {
            _lightningProcProgress += procChance;

            if ( _lightningProcProgress < 1 )
            {
                return false;
            }

            _lightningProcProgress -= 1;
            return true;
        }

        /// <summary>
        /// Mega-crit is rolled only after the crit roll succeeds, so it is a tier above crit and
        /// not a separate outcome.
        /// </summary>
        private ChainLightningTier RollCritTier( in Weapon weaponStats )
        {
            if ( !weaponStats.lightningCritChance.TryRoll() )
            {
                return ChainLightningTier.Normal;
            }

            if ( !weaponStats.lightningMegaCritChance.TryRoll() )
            {
                return ChainLightningTier.Crit;
            }

            return ChainLightningTier.MegaCrit;
        }

        /// <summary>
        /// The float stats are cut to whole numbers, so 3.9 chains becomes 3, and only the current
        /// tier's bonus is added.
        /// </summary>
        private static int GetLightningChainCount( in Weapon weaponStats, ChainLightningTier critTier )
        {
            int chainCount = (int)weaponStats.lightningChains;
            return critTier switch
                   {
                       ChainLightningTier.Crit     => chainCount + (int)weaponStats.lightningCritBonusChains,
                       ChainLightningTier.MegaCrit => chainCount + (int)weaponStats.lightningMegaCritBonusChains,
                       _                           => chainCount
                   };
        }

        /// <summary>
        /// Base damage × lightning multiplier × tier multiplier; for example, 10 × 0.5 × 2 = 10 on
        /// a crit.
        /// </summary>
        private static float GetLightningDamage( in Weapon weaponStats, ChainLightningTier critTier )
        {
            float damage = weaponStats.baseDamage * weaponStats.lightningDamageMultiplier;
            return critTier switch
                   {
                       ChainLightningTier.Crit     => damage * weaponStats.lightningCritDamageMultiplier,
                       ChainLightningTier.MegaCrit => damage * weaponStats.lightningMegaCritDamageMultiplier,
                       _                           => damage
                   };
        }

        /// <summary>
        /// A tier without its own material uses the normal tier's material.
        /// </summary>
        private Material GetChainMaterial( ChainLightningTier critTier )
        {
            return critTier switch
                   {
                       ChainLightningTier.Crit => _params.crit.chainMaterial
                                               ? _params.crit.chainMaterial
                                               : _params.normal.chainMaterial,
                       ChainLightningTier.MegaCrit => _params.megaCrit.chainMaterial
                                                    ? _params.megaCrit.chainMaterial
                                                    : _params.normal.chainMaterial,
                       _ => _params.normal.chainMaterial
                   };
        }

        /// <summary>
        /// The asset field is checked instead of the handle, which matches Awake resolving crit
        /// handles only when their asset is set.
        /// </summary>
        private MultiPool<VFX>.Handle GetHitVFXPool( ChainLightningTier critTier )
        {
            return critTier switch
                   {
                       ChainLightningTier.Crit     => _params.crit.hitVFX ? _critHitVFXPool : _normalHitVFXPool,
                       ChainLightningTier.MegaCrit => _params.megaCrit.hitVFX ? _megaCritHitVFXPool : _normalHitVFXPool,
                       _                           => _normalHitVFXPool
                   };
        }
    #endregion
    }
}
