// Stand-in for MoreMountains.Tools MMVectorExtensions (Feel): vector helpers.
using UnityEngine;

namespace MoreMountains.Tools
{
    public static class MMVectorExtensions
    {
        public static Vector3 MMInvert(this Vector3 newValue) => new(1f / newValue.x, 1f / newValue.y, 1f / newValue.z);
    }
}
