using UnityEngine;

namespace JalteRio.Utils.Extensions
{
    public static class TransformExtensions
    {
        // Not normalized: its length is the distance.
        public static Vector2 Direction(this Transform from, Vector3 to) => (Vector2)(to - from.position);

        public static Vector2 Direction(this Transform from, Transform to) => from.Direction(to.position);

        /// <summary>
        /// Points +x at the target; z positions are ignored and any x or y rotation is dropped.
        /// </summary>
        public static void LookAt2D(this Transform transform, Transform target) =>
            transform.rotation = Quaternion.Euler(0f, 0f, transform.Direction(target).DegFromDirection());

        // Halfway between the points, the x axis along them and the x scale their distance.
        public static void StretchBetween(this Transform transform, Vector2 from, Vector2 to)
        {
            Vector2 delta = to - from;
            Vector2 middle = (from + to) * 0.5f;
            // Keeps the transform's own z position.
            transform.SetPositionAndRotation(new Vector3(middle.x, middle.y, transform.position.z), Quaternion.Euler(0f, 0f, delta.DegFromDirection()));
            Vector3 scale = transform.localScale;
            // Only the x scale changes, so a shape one unit long along x spans exactly from one
            // point to the other.
            scale.x = delta.magnitude;
            transform.localScale = scale;
        }
    }
}
