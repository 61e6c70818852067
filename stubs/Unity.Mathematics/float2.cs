// Stand-in for Unity.Mathematics.float2, int2 and bool2 (Unity.Mathematics package): small vectors; float2 has the operators and Vector2 conversions the game uses.
using System;

namespace Unity.Mathematics
{
    /// <summary>
    /// Only fields, constructors and a few float2 operators exist here; Unity's float2, int2 and
    /// bool2 also have full component-wise arithmetic, comparisons and swizzles, which these lack.
    /// </summary>
    [Serializable]
    public struct float2
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public static readonly float2 zero;

        public static float2 operator +(float2 a, float2 b) => new(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new(a.x - b.x, a.y - b.y);
        public static float2 operator *(float2 a, float b) => new(a.x * b, a.y * b);
        public static float2 operator *(float a, float2 b) => new(a * b.x, a * b.y);

        public static implicit operator float2(UnityEngine.Vector2 v) => new(v.x, v.y);
        public static implicit operator UnityEngine.Vector2(float2 v) => new(v.x, v.y);
    }

    [Serializable]
    public struct int2
    {
        public int x, y;
        public int2(int x, int y) { this.x = x; this.y = y; }
    }

    public struct bool2
    {
        public bool x, y;
        public bool2(bool x, bool y) { this.x = x; this.y = y; }
    }
}
