// Stand-in for Unity.Mathematics.quaternion (Unity.Mathematics package): identity and the conversion to UnityEngine.Quaternion.
using System;

#pragma warning disable CS8981
namespace Unity.Mathematics
{
    [Serializable]
    public struct quaternion
    {
        /// <summary>
        /// Private in this stub; Unity.Mathematics keeps the components in a public float4 value.
        /// </summary>
        private readonly float x, y, z, w;
        private quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static readonly quaternion identity = new(0f, 0f, 0f, 1f);

        public static implicit operator UnityEngine.Quaternion(quaternion q) => new(q.x, q.y, q.z, q.w);
    }
}
