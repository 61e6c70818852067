// Stand-in for MoreMountains.Feedbacks MMCameraShaker (Feel): keeps the last shake request; the camera is not moved.
using UnityEngine;

namespace MoreMountains.Feedbacks
{
    public class MMCameraShaker : MonoBehaviour
    {
        public (float duration, float amplitude, float frequency, float amplitudeX, float amplitudeY, float amplitudeZ, bool useUnscaledTime)? LastShake { get; private set; }

        public virtual void ShakeCamera(float duration, float amplitude, float frequency, float amplitudeX, float amplitudeY, float amplitudeZ, bool useUnscaledTime)
            => LastShake = (duration, amplitude, frequency, amplitudeX, amplitudeY, amplitudeZ, useUnscaledTime);
    }
}
