/*
 * Runs a chain lightning attack that damages a starting target and then hops target to target, one
 * hop per delay, until the hop budget, the candidate set or the cancellation token ends it.
 * ChainTargets packs the settings into a handle struct and passes it by `in` to the helpers,
 * changing only its startTarget field as each hop lands. GetBestTarget scores every remaining
 * candidate with GetHitScore, which blends how well the offset to the candidate lines up with the
 * previous hop's direction and how well its distance fits the short and wide bands. ApplyDamage
 * removes each hit target from the shared set, so no target is picked twice in one chain. The
 * chosen offset becomes the direction for the next hop's scoring.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using JalteRio.ChefKnight.Pool;
using JalteRio.ChefKnight.Visuals;
using JalteRio.Utils;
using JalteRio.Utils.Extensions;
using JalteRio.Utils.Outline;
using Cysharp.Threading.Tasks;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using Random = UnityEngine.Random;

namespace JalteRio.ChefKnight
{
    public static class ChainLightning
    {
    #region Nested types
        /// <summary>
        /// Per-chain settings that the helpers share; startTarget is the origin of the next hop and
        /// moves to each newly hit target.
        /// </summary>
        private struct ChainLightningHandle
        {
            public float damage;
            public Transform damageSource;
            public MultiPool<VFX>.Handle vfxHit;
            public HashSet<IDamageable> allTargets;
            public IDamageable startTarget;
            public float directionWeight;
            public float distanceWeight;
            public MinMax hitRangeShort;
            public MinMax hitRangeWide;
        }

        /// <summary>
        /// Holds the previous hop's direction for scoring, kept apart from the handle because it
        /// changes each hop.
        /// </summary>
        private struct ProcessNextTargetData
        {
            public Vector2 currentDirection;
        }
    #endregion

    #region Methods: Public
        /// <summary>
        /// targetsToHit counts hops after the first target, so 3 damages the start target plus up
        /// to 3 more. The caller's set is changed, because every damaged target is removed from it.
        /// </summary>
        public static async UniTask ChainTargets( Transform                                           damageSource,
                                                  IDamageable                                         startTarget,
                                                  HashSet<IDamageable>                                allTargets,
                                                  int                                                 targetsToHit,
                                                  float                                               damage,
                                                  Vector2                                             direction,
                                                  float                                               hitDelay,
                                                  float                                               directionWeight,
                                                  float                                               distanceWeight,
                                                  MinMax                                              hitRangeShort,
                                                  MinMax                                              hitRangeWide,
                                                  MultiPool<VFX>.Handle                               vfxHit,
                                                  MultiPool<VFX>.Handle                               vfxChain,
                                                  Material                                            chainMaterial,
                                                  CancellationToken                                   cancellationToken = default )
        {
            ChainLightningHandle handle = new ChainLightningHandle()
                                          {
                                              damage          = damage,
                                              damageSource    = damageSource,
                                              vfxHit          = vfxHit,
                                              allTargets      = allTargets,
                                              startTarget     = startTarget,
                                              directionWeight = directionWeight,
                                              distanceWeight  = distanceWeight,
                                              hitRangeShort   = hitRangeShort,
                                              hitRangeWide    = hitRangeWide
                                          };
            
            // Zero returns before any damage; a negative count still damages the start target, and
            // then the loop exits on its first check.
            if ( targetsToHit == 0 )
            {
                return;
            }

            // This also removes the start target from the set, so it cannot be chosen as the first
            // hop.
            ApplyDamage( target: handle.startTarget, in handle );
            
            while ( !cancellationToken.IsCancellationRequested )
            {
                // The chain stops once the hop budget runs out or every candidate has been hit.
                if ( targetsToHit <= 0 || handle.allTargets.Count <= 0 )
                {
                    return;
                }

                // direction goes in as the previous hop's heading and comes back as the offset to
                // the chosen target, so successive hops favour going on in a line.
                IDamageable target = GetBestTarget( handle.allTargets,
                                                    currentDirection: direction,
                                                    out direction,
                                                    in handle );

                // With candidates left, any finite score beats negative infinity, so null only
                // comes back if no candidate produced a score above it.
                if ( target == null )
                {
                    return;
                }
                
                // The arc is drawn from the previous target to the new one, so it must run before
                // startTarget is moved on.
                SpawnVFX( vfxChain, source: handle.startTarget.transform, destinaiton: target.transform, chainMaterial );
                ApplyDamage( target, in handle );
                targetsToHit--;

                // The next hop starts from the target just hit.
                handle.startTarget = target;

                // The loop condition checks cancellation only between hops; passing the token here
                // also breaks off the wait itself.
                await UniTask.WaitForSeconds( hitDelay, cancellationToken: cancellationToken );
            }
        }
    #endregion

    #region Methods: Private
        /// <summary>
        /// The pooled object is cast to ChainAnimation, so this handle must pool that type for Play
        /// to be reached.
        /// </summary>
        [ MethodImpl( MethodImplOptions.AggressiveInlining ) ]
        private static void SpawnVFX( MultiPool<VFX>.Handle vfx, Transform source, Transform destinaiton, Material chainMaterial )
        {
            ( vfx.Get() as ChainAnimation ).Play( source.position, destinaiton.position, chainMaterial );
        }

        /// <summary>
        /// Takes a pooled hit effect at the target's position and plays its particle system; the
        /// pool must hold VFXParticleSystem objects.
        /// </summary>
        [ MethodImpl( MethodImplOptions.AggressiveInlining ) ]
        private static void SpawnVFX( MultiPool<VFX>.Handle vfx, Transform source )
        {
            ( vfx.Get( source.position ) as VFXParticleSystem ).ParticleSystem.Play();
        }
        
        /// <summary>
        /// Rounds damage up before applying it, so 7.2 deals 8. It reports the hit to the damage
        /// tracker, plays the hit effect and removes the target from the candidate set.
        /// </summary>
        private static void ApplyDamage( IDamageable target, in ChainLightningHandle handle )
        {
            // Read before TakeDamage so that the tracker gets the target's HP from before the hit.
            float hpBefore = target.CurrentHP;
            
            target.TakeDamage( damage: Mathf.CeilToInt( handle.damage ), damageSource: handle.damageSource, false );
            
            WeaponDamageTracker.RegisterAppliedDamage(
                WeaponDamageSource.Lightning,
                hpBefore,
                target);
            
            SpawnVFX( handle.vfxHit, target.transform );
            
            handle.allTargets.Remove( target );
        }

        /// <summary>
        /// A linear scan in which the strict comparison keeps the first of equal scores in set
        /// enumeration order. nextDirection is set only when a candidate wins, and SkipInit lets
        /// the method compile otherwise; the caller ignores it when null comes back.
        /// </summary>
        [ MethodImpl( MethodImplOptions.AggressiveInlining ) ]
        private static IDamageable GetBestTarget( HashSet<IDamageable>    allTargets,
                                                  Vector2                 currentDirection,
                                                  out Vector2             nextDirection,
                                                  in  ChainLightningHandle handle )
        {
            ProcessNextTargetData data = new ProcessNextTargetData() { currentDirection = currentDirection };
            
            IDamageable bestTarget     = null;
            float       bestScore      = float.NegativeInfinity;

            Unsafe.SkipInit( out nextDirection );
            
            foreach ( IDamageable candidate in allTargets )
            {
                float score = GetHitScore( handle.startTarget, candidate, out Vector2 nextDir, in handle, in data );
                
                if ( score > bestScore )
                {
                    bestTarget    = candidate;
                    bestScore     = score;
                    nextDirection = nextDir;
                }
            }

            return bestTarget;
        }

        /// <summary>
        /// Score is directionScore × directionWeight + distanceScore × distanceWeight. With the
        /// asset defaults of 1 and 0, distance plays no part in the choice.
        /// </summary>
        [ MethodImpl( MethodImplOptions.AggressiveInlining ) ]
        private static float GetHitScore( IDamageable startTarget, IDamageable target, out Vector2 dir, in ChainLightningHandle handle, in ProcessNextTargetData data )
        {
            // The same vector feeds the direction score, gives the distance through its magnitude,
            // and is handed back as the next hop's direction.
            dir = startTarget.transform.Direction( target.transform );
            return GetDirectionScore( dir, in data ) * handle.directionWeight + GetDistanceScore( dir, handle ) * handle.distanceWeight;
        }

        [ MethodImpl( MethodImplOptions.AggressiveInlining ) ]
        private static float GetDirectionScore( Vector2 dir, in ProcessNextTargetData data )
        {
            // Maps the cosine from the range −1..1 to 0..1: same heading gives 1, perpendicular
            // gives 0.5 and opposite gives 0. A zero previous direction normalizes to zero, so
            // every candidate scores 0.5.
            return math.unlerp( -1f, 1f, Vector2.Dot( data.currentDirection.normalized, dir.normalized ) );
        }

        [ MethodImpl( MethodImplOptions.AggressiveInlining ) ]
        private static float GetDistanceScore( Vector2 dir, in ChainLightningHandle handle )
        {
            float distance = dir.magnitude;
            
            // Full score if distance is within the short range
            if ( MinMaxExtensions.Between( distance, in handle.hitRangeShort ) )
            {
                return 1f;
            }

            // Zero score if distance is outside the wide range
            if ( !MinMaxExtensions.Between( distance, in handle.hitRangeWide ) )
            {
                return 0f;
            }

            // Interpolate between wideMin to shortMin or shortMax to wideMax
            if ( distance < handle.hitRangeShort.min )
            {
                // Closer than shortMin but within the wideMin range
                return Mathf.Clamp01( math.unlerp( a: handle.hitRangeWide.min, b: handle.hitRangeShort.min, value: distance ) );
            }
            else
            {
                // Farther than shortMax but within the wideMax range
                return Mathf.Clamp01( math.unlerp( a: handle.hitRangeWide.max, b: handle.hitRangeShort.max, value: distance ) );
            }
        }
    #endregion
    }
}
