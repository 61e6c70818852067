// Stand-in for MoreMountains.Feedbacks MMCameraShaker (Feel): the base of the game's camera shaker; a shake request moves nothing.
using UnityEngine;

namespace MoreMountains.Feedbacks
{
    public class MMCameraShaker : MonoBehaviour
    {
        public virtual void ShakeCamera(float duration, float amplitude, float frequency, float amplitudeX, float amplitudeY, float amplitudeZ, bool useUnscaledTime) { }
    }
}
