using System;
using Unity.Mathematics;

namespace JalteRio.Utils
{
    // A rotation around z, kept in degrees as transforms give it; reads as its angle in radians.
    [Serializable]
    public struct Rotation2D
    {
        public float degrees;

        public Rotation2D(float degrees) => this.degrees = degrees;

        /// <summary>
        /// Converts on every read, e.g. 90 degrees reads as about 1.571.
        /// </summary>
        public static implicit operator float(Rotation2D rotation) => math.radians(rotation.degrees);

        public static float2 operator *(Rotation2D rotation, float2 vector)
        {
            float radians = rotation;
            float cos = MathF.Cos(radians);
            float sin = MathF.Sin(radians);
            // Counter-clockwise for positive degrees, e.g. 90 turns (1, 0) into (0, 1).
            return new float2(cos * vector.x - sin * vector.y, sin * vector.x + cos * vector.y);
        }
    }
}
