using Unity.Mathematics;
using UnityEngine;

namespace JalteRio.Utils
{
    public static class Math
    {
        // The index-th element of the Halton low-discrepancy sequence in the given base, in [0, 1).
        public static float Halton(int @base, int index)
        {
            float result = 0f;
            float fraction = 1f;
            // base must be at least 2, or index never shrinks. In base 2, index 1 gives 0.5, 2
            // gives 0.25 and 3 gives 0.75.
            while (index > 0)
            {
                fraction /= @base;
                result += fraction * (index % @base);
                index /= @base;
            }

            return result;
        }

        /// <summary>
        /// Lerp and InverseLerp both clamp, so values outside from..to give the range's ends; from
        /// equal to to gives fromRange.
        /// </summary>
        public static float ClampedRemap(float from, float to, float fromRange, float toRange, float value) =>
            Mathf.Lerp(fromRange, toRange, Mathf.InverseLerp(from, to, value));

        public static float2 ClampedRemap(float from, float to, float2 fromRange, float2 toRange, float2 value) =>
            new(ClampedRemap(from, to, fromRange.x, toRange.x, value.x), ClampedRemap(from, to, fromRange.y, toRange.y, value.y));

        // The angle, moved by whole turns, that lies within 180 degrees of reference.
        public static float GetClosestAngle(float reference, float angle) => reference + Mathf.DeltaAngle(reference, angle);

        /// <summary>
        /// Stays in [0, length) for negative values too, e.g. Repeat(-1, 4) is 3; length must be
        /// positive.
        /// </summary>
        public static int Repeat(int value, int length) => (value % length + length) % length;
    }
}
