/*
 * A serializable float range whose Random returns a value from UnityEngine.Random.Range, where
 * both min and max can come up.
 */
using System;

namespace JalteRio.Utils
{
    [Serializable]
    public struct MinMax
    {
        public float min;
        public float max;

        public MinMax(float min, float max)
        {
            this.min = min;
            this.max = max;
        }

        public readonly float Random() => UnityEngine.Random.Range(min, max);
    }
}
