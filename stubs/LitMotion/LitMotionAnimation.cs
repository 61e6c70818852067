// Stand-in for LitMotion.Animation's LitMotionAnimation component: its animation data is authored in the editor, so Restart only marks it playing.
using UnityEngine;

namespace LitMotion.Animation
{
    public class LitMotionAnimation : MonoBehaviour
    {
        public bool IsPlaying { get; private set; }

        public void Restart() => IsPlaying = true;
    }
}
