/*
 * Random helpers built on Unity's global Random: chance rolls, picking an element, flipping a sign
 * and a direction at a random angle.
 */
using Unity.Collections;
using UnityEngine;

namespace JalteRio.Utils.Extensions
{
    public static class RandomExtensions
    {
        /// <summary>
        /// A chance of 0.25 passes about a quarter of the time; a chance of 0 never passes.
        /// </summary>
        public static bool TryRoll(this float chance) => Random.value < chance;

        public static T GetRandom<T>(this T[] array) => array[Random.Range(0, array.Length)];

        public static T GetRandom<T>(this NativeList<T> list) where T : unmanaged => list[Random.Range(0, list.Length)];

        public static float GetRandomPolarity(this float value) => Random.value < 0.5f ? -value : value;

        public static Vector2 GetRandomDirection2DRad(float maxRadians)
        {
            // The angle runs from 0 to maxRadians, so 2π covers the full circle.
            float angle = Random.Range(0f, maxRadians);
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }
    }
}
