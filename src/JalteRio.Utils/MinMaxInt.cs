using System;

namespace JalteRio.Utils
{
    [Serializable]
    public struct MinMaxInt
    {
        public int min;
        public int max;

        // Both bounds included.
        public readonly int Random() => UnityEngine.Random.Range(min, max + 1);

        // A range is greater than a value when it can roll above it, and less when it can roll below it.
        public static bool operator >(MinMaxInt range, int value) => range.max > value;
        /// <summary>
        /// These are not opposites: range 1..5 is both &gt; 3 and &lt; 3.
        /// </summary>
        public static bool operator <(MinMaxInt range, int value) => range.min < value;
    }
}
