/*
 * Restarts the required LitMotion animation from its beginning every time this component becomes
 * enabled.
 */
using LitMotion.Animation;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    [RequireComponent(typeof(LitMotionAnimation))]
    public class PlayAnimationOnEnable : MonoBehaviour
    {
        [SerializeField] private LitMotionAnimation _animation;
        
        private void OnEnable()
        {
            _animation.Restart();
        }
    }
}
