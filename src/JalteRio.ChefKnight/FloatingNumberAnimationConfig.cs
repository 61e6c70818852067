/*
 * Asset holding the floating-number animation settings, read by FloatingNumber through an implicit
 * conversion to the inner struct.
 */
using LitMotion;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    [CreateAssetMenu(menuName = "ScriptableObject/UI/FloatingNumberAnimation", order = 0, fileName = "NewFloatingNumberAnimation")]
    public class FloatingNumberAnimationConfig : ScriptableObject
    {
        [SerializeField] private Animation _animation;

        /// <summary>
        /// Animation is a struct, so each conversion hands out a copy of the settings.
        /// </summary>
        public static implicit operator Animation(FloatingNumberAnimationConfig config) => config._animation;
        
        [System.Serializable]
        public struct Animation
        {
            /// <summary>
            /// Sampled once per animation and added to the spawn position as the drift target.
            /// </summary>
            public Utils.MinMax2 movement;
            public float maximumScale;
            /// <summary>
            /// Full animation length; FloatingNumber splits it into two equal halves.
            /// </summary>
            public float duration;
            public Ease movementEase;
            public Ease scaleUpEase;
            public Ease scaleDownEase;
            public Ease fadeEase;
        }
    }
}
