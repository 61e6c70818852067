// Stand-in for Unity.Mathematics.math (Unity.Mathematics package): the scalar and float2 functions the game calls.
using System;

#pragma warning disable CS8981
namespace Unity.Mathematics
{
    /// <summary>
    /// Only the scalar and float2 overloads listed here exist; Unity's math class also has float3,
    /// float4, double and matrix overloads and many more functions, which callers of this stub
    /// cannot use.
    /// </summary>
    public static class math
    {
        public const float PI = 3.14159274f;

        public static int min(int a, int b) => a < b ? a : b;
        public static uint min(uint a, uint b) => a < b ? a : b;
        public static ulong min(ulong a, ulong b) => a < b ? a : b;
        public static float min(float a, float b) => float.IsNaN(b) || a < b ? a : b;
        public static int max(int a, int b) => a > b ? a : b;
        public static float max(float a, float b) => float.IsNaN(b) || a > b ? a : b;
        public static int abs(int a) => a < 0 ? -a : a;
        public static float abs(float a) => Math.Abs(a);
        public static float clamp(float v, float a, float b) => max(a, min(b, v));
        public static float lerp(float a, float b, float t) => a + t * (b - a);
        public static float2 lerp(float2 a, float2 b, float t) => a + t * (b - a);
        public static float unlerp(float a, float b, float value) => (value - a) / (b - a);
        public static float square(float a) => a * a;
        public static float sign(float a) => a > 0f ? 1f : a < 0f ? -1f : 0f;
        public static float round(float a) => MathF.Round(a);
        public static float ceil(float a) => MathF.Ceiling(a);
        public static float sin(float a) => MathF.Sin(a);
        public static float cos(float a) => MathF.Cos(a);
        public static float radians(float deg) => deg * 0.0174532925f;
        public static float degrees(float rad) => rad * 57.295779513f;

        public static int select(int a, int b, bool c) => c ? b : a;
        public static float select(float a, float b, bool c) => c ? b : a;
        public static float2 select(float2 a, float2 b, bool2 c) => new(c.x ? b.x : a.x, c.y ? b.y : a.y);

        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float lengthsq(float2 v) => dot(v, v);
        public static float distancesq(float2 a, float2 b) => lengthsq(b - a);
        public static float2 normalize(float2 v) => v * (1f / MathF.Sqrt(dot(v, v)));
        public static float2 normalizesafe(float2 v) { float l = dot(v, v); return l > 1.17549435e-38f ? v * (1f / MathF.Sqrt(l)) : float2.zero; }
        public static float2 reflect(float2 i, float2 n) => i - 2f * n * dot(i, n);
    }
}
