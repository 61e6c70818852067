// Stand-in for LitMotion.Animation's LitMotionAnimation component: its animation data is authored in the editor, so Restart plays nothing.
using UnityEngine;

namespace LitMotion.Animation
{
    public class LitMotionAnimation : MonoBehaviour
    {
        public void Restart() { }
    }
}
