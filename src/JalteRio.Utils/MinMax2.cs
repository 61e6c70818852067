/*
 * A serializable 2D box that can be made from a Rect's corners. It draws points with x and y
 * rolled separately, and gives its vertical span as a MinMax.
 */
using System;
using UnityEngine;

namespace JalteRio.Utils
{
    [Serializable]
    public struct MinMax2
    {
        public Vector2 min;
        public Vector2 max;

        public MinMax2(Vector2 min, Vector2 max)
        {
            this.min = min;
            this.max = max;
        }

        public readonly MinMax Y => new(min.y, max.y);

        public readonly Vector2 Random() => new(UnityEngine.Random.Range(min.x, max.x), UnityEngine.Random.Range(min.y, max.y));

        public static implicit operator MinMax2(Rect rect) => new(rect.min, rect.max);
    }
}
