using Unity.Mathematics;
using UnityEngine;

namespace JalteRio.Utils
{
    public static class Math
    {
        /// <summary>The index-th element of the Halton low-discrepancy sequence in the given base, in [0, 1).</summary>
        public static float Halton(int @base, int index)
        {
            float result = 0f;
            float fraction = 1f;
            while (index > 0)
            {
                fraction /= @base;
                result += fraction * (index % @base);
                index /= @base;
            }

            return result;
        }

        /// <summary>Maps value from [from, to] onto [fromRange, toRange], clamped to the target range.</summary>
        public static float ClampedRemap(float from, float to, float fromRange, float toRange, float value) =>
            Mathf.Lerp(fromRange, toRange, Mathf.InverseLerp(from, to, value));

        public static float2 ClampedRemap(float from, float to, float2 fromRange, float2 toRange, float2 value) =>
            new(ClampedRemap(from, to, fromRange.x, toRange.x, value.x), ClampedRemap(from, to, fromRange.y, toRange.y, value.y));

        /// <summary>The angle, moved by whole turns, that lies within 180 degrees of reference.</summary>
        public static float GetClosestAngle(float reference, float angle) => reference + Mathf.DeltaAngle(reference, angle);

        /// <summary>value wrapped into [0, length), also for negative values.</summary>
        public static int Repeat(int value, int length) => (value % length + length) % length;
    }
}
