using System;
using Unity.Mathematics;

namespace JalteRio.Utils
{
    /// <summary>A rotation in the plane: reads as its angle in radians, and turns a vector when multiplied with it.</summary>
    [Serializable]
    public struct Rotation2D
    {
        public float radians;

        public Rotation2D(float radians) => this.radians = radians;

        public static implicit operator float(Rotation2D rotation) => rotation.radians;

        public static float2 operator *(Rotation2D rotation, float2 vector)
        {
            float cos = MathF.Cos(rotation.radians);
            float sin = MathF.Sin(rotation.radians);
            return new float2(cos * vector.x - sin * vector.y, sin * vector.x + cos * vector.y);
        }
    }
}
