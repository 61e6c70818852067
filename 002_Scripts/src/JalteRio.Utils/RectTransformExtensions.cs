using UnityEngine;

namespace JalteRio.Utils
{
    public static class RectTransformExtensions
    {
        /// <summary>The transform as the RectTransform that every UI element has.</summary>
        public static RectTransform AsRectTransform(this Transform transform) => (RectTransform)transform;
    }
}
