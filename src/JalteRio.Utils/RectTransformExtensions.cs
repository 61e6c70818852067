/*
 * Casts a Transform to RectTransform, throwing InvalidCastException for a plain Transform.
 */
using UnityEngine;

namespace JalteRio.Utils
{
    public static class RectTransformExtensions
    {
        public static RectTransform AsRectTransform(this Transform transform) => (RectTransform)transform;
    }
}
