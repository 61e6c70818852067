/*
 * Holds a 2D pose, a position plus a rotation about z, taken from a Transform's position and z
 * euler angle. It can be turned back into a Vector3 with z at 0 and a z-axis Quaternion.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace JalteRio.Utils
{
    // The pose of a transform in 2D: a position and a rotation around z.
    [Serializable]
    public struct Transform2D
    {
        public float2 position;
        public Rotation2D rotation;

        public Transform2D(float2 position, float rotationRadians)
        {
            this.position = position;
            rotation = new Rotation2D(math.degrees(rotationRadians));
        }

        /// <summary>
        /// Rotates first, then offsets: at 90 degrees and position (2, 0), local point (1, 0) maps
        /// to (2, 1).
        /// </summary>
        public readonly float2 TransformPoint(float2 localPoint) => position + rotation * localPoint;

        public static implicit operator Transform2D(Transform transform) =>
            new() { position = (Vector2)transform.position, rotation = new Rotation2D(transform.eulerAngles.z) };

        public static implicit operator Vector3(Transform2D pose) => new(pose.position.x, pose.position.y, 0f);

        public static implicit operator Quaternion(Transform2D pose) => Quaternion.Euler(0f, 0f, pose.rotation.degrees);
    }
}
