/*
 * Asset that holds chain lightning tuning: chain and per-tier visuals, hit sound and pitch range,
 * the short and wide distance bands, the scoring weights and the delay between hops. OnValidate
 * widens the wide band so that it contains the short band, which the distance score's
 * interpolation relies on.
 */
using JalteRio.Utils;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Audio;

namespace JalteRio.ChefKnight
{
    [ CreateAssetMenu( fileName = "ChainLightningParameters", menuName = "Game/ChainLightningParameters" ) ]
    public class ChainLightningParams : ScriptableObject
    {
    #region Fields
        public ChainAnimation         chainVFX;
        public ChainLightningTierVisuals normal;
        public ChainLightningTierVisuals crit;
        public ChainLightningTierVisuals megaCrit;
        public AudioClip              lightningSound;
        public AudioMixerGroup        audioGroupHit;
        public MinMax                 lightningPitch;
        public MinMax                 chainRangeShort = new MinMax( 2f, 15f );
        public MinMax                 chainRangeWide  = new MinMax( min: 0f, max: 30f );
        [ Range( 0f, 1f ) ]
        public float                  directionWeight = 1.0f;
        [ Range( 0f, 1f ) ]
        public float                  distanceWeight;
        /// <summary>
        /// Seconds waited between hops.
        /// </summary>
        [ Range( 0f, 1f ) ]
        public float                  hitDelay          = 0.05f;
    #endregion

    #region Messages
        private void OnValidate()
        {
            // For example, short 2..15 with wide 5..10 becomes wide 2..15.
            chainRangeWide.min = math.min( chainRangeWide.min, chainRangeShort.min );
            chainRangeWide.max = math.max( chainRangeWide.max, chainRangeShort.max );
        }
    #endregion
    }
}
