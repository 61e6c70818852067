/*
 * Advances a spring by a frame's delta time in substeps of at most 1/60 s, with a variant for
 * angles in degrees.
 */
using Unity.Mathematics;
using JalteRio.Utils;

namespace JalteRio.ChefKnight
{
    /// <summary>
    /// Spring integration that splits long frames into bounded substeps.
    /// </summary>
    public static class SpringDeterministic
    {
        private const float MAX_SUBSTEP_DURATION = 1f / 60f;

        public static void Apply(
            ref float current,
            ref float velocity,
            float destination,
            in Spring.Parameters parameters,
            float deltaTime)
        {
            var remaining = deltaTime;
            // A delta of 0.04 s runs two 1/60 s steps and one of about 0.0067 s; a zero or
            // negative delta changes nothing.
            while (remaining > 0f)
            {
                var step = UnityEngine.Mathf.Min(remaining, MAX_SUBSTEP_DURATION);
                Spring.Apply(ref current, ref velocity, destination, parameters, step);
                remaining -= step;
            }
        }

        public static void ApplyCircular(
            ref float currentDegrees,
            ref float velocity,
            float destination,
            in Spring.Parameters parameters,
            float deltaTime)
        {
            // Current is first rewritten through Math.GetClosestAngle against the destination, and
            // velocity is clamped to -360..360 before integrating.
            currentDegrees = Math.GetClosestAngle(destination, currentDegrees);
            velocity = math.clamp(velocity, -360f, 360f);
            Apply(ref currentDegrees, ref velocity, destination, parameters, deltaTime);
        }
    }
}
