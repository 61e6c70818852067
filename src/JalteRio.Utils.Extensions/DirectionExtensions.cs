/*
 * Converts between plane angles and unit vectors and rotates vectors; the degree helpers convert
 * to radians first.
 */
using UnityEngine;

namespace JalteRio.Utils.Extensions
{
    // Angles in the plane, counter-clockwise from +x, and their unit directions.
    public static class DirectionExtensions
    {
        /// <summary>
        /// Atan2 gives -180 to 180; for example, (0, 1) gives 90 and (-1, 0) gives 180.
        /// </summary>
        public static float DegFromDirection(this Vector2 direction) => Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;

        public static Vector2 DirectionFromDeg(this float degrees) => DirectionFromRad(degrees * Mathf.Deg2Rad);

        public static Vector2 DirectionFromRad(this float radians) => new(Mathf.Cos(radians), Mathf.Sin(radians));

        public static Vector2 Rotate2DDeg(this Vector2 vector, float degrees)
        {
            float radians = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(radians);
            float sin = Mathf.Sin(radians);
            // The 2D rotation matrix; rotating (1, 0) by 90 gives about (0, 1).
            return new Vector2(cos * vector.x - sin * vector.y, sin * vector.x + cos * vector.y);
        }
    }
}
