using System;
using Unity.Mathematics;

namespace JalteRio.Utils
{
    public static class MeshGeneration
    {
        // The corners of the line are p1 right, p1 left, p2 right, p2 left, so triangles (0, 1, 3) and (0, 3, 2) cover it.
        public static void CreateLineQuad(float halfThickness, float2 p1, float2 p2, Span<float2> quad)
        {
            float2 direction = p2 - p1;
            float length = MathF.Sqrt(direction.x * direction.x + direction.y * direction.y);
            // The offset is perpendicular to the line and halfThickness long; equal points give a
            // zero-width quad instead of dividing by zero.
            float2 offset = length > 0f ? new float2(direction.y, -direction.x) * (halfThickness / length) : default;

            // quad needs at least four elements.
            quad[0] = p1 + offset;
            quad[1] = p1 - offset;
            quad[2] = p2 + offset;
            quad[3] = p2 - offset;
        }
    }
}
