/*
 * Editor-created asset holding one serialized set of tuning values for an item's flight animation.
 * The values cover flight timing, rise, easing and rotation, end-position jitter, sorting layers,
 * a stretch on landing, and landing audio with a pitch range. Code reads the set through the
 * Animation property. Because AnimationParameters is a struct, each read returns a copy, so
 * changing it does not alter the asset.
 */
using System.Runtime.InteropServices;
using JalteRio.Utils;
using LitMotion;
using UnityEngine;
using UnityEngine.Audio;

namespace JalteRio.ChefKnight.Visuals
{
    [CreateAssetMenu(menuName = "Dish Flying Animation", fileName = "NewDishFlyingAnimation", order = 10)]
    public class ItemFlyingAnimation : ScriptableObject
    {
        #region Constants
        #endregion

        #region Types
        /// <summary>
        /// Serializable so Unity shows and saves it inside the asset. Auto layout lets the runtime
        /// order the fields in memory.
        /// </summary>
        [System.Serializable]
        [StructLayout(LayoutKind.Auto)]
        public record struct AnimationParameters
        {
            [Header("Flying")]
            public MinMax duration;

            public MinMax riseRelative;
            public MinMax riseHeight;
            public Ease easeRise;
            public Ease easeFall;

            public MinMax statRotation;
            public MinMax endRotation;
            public Ease rotationEase;

            public MinMax2 endPositionRandomize;

            [Header("Sorting")]
            public int startLayer;
            public int endLayer;

            /// <summary>
            /// Landing settings hold a target stretch scale plus separate durations and easings for
            /// the expand and contract phases.
            /// </summary>
            [Header("Landing")]
            public Vector2 strechToScale;
            public float durationExpand;
            public float durationContract;
            public Ease easeExpand;
            public Ease easeContract;

            /// <summary>
            /// Pitch limits pair with the clip list so landing sounds can vary per landing.
            /// </summary>
            [Header("Landing Sound")]
            public AudioClip[] landingSounds;
            public AudioMixerGroup landingAudioGroup;
            public float landingMinPitch;
            public float landingMaxPitch;
        }

        #endregion

        #region Fields
        [SerializeField]
        private AnimationParameters _animation;
        #endregion

        #region Properties
        public AnimationParameters Animation => _animation;
        #endregion

        #region Method
        #endregion

        #region Event Method
        #endregion
    }
}
