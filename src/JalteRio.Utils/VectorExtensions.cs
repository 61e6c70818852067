/*
 * Copies a Vector3 with just x or y replaced; as Vector3 is a struct, the caller's vector stays
 * unchanged.
 */
using UnityEngine;

namespace JalteRio.Utils
{
    public static class VectorExtensions
    {
        public static Vector3 WithX(this Vector3 vector, float x) => new(x, vector.y, vector.z);
        public static Vector3 WithY(this Vector3 vector, float y) => new(vector.x, y, vector.z);
    }
}
