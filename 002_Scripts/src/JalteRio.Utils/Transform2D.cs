using System;
using Unity.Mathematics;
using UnityEngine;

namespace JalteRio.Utils
{
    /// <summary>A position and a rotation around z: the pose of a transform in 2D.</summary>
    [Serializable]
    public struct Transform2D
    {
        public float2 position;
        public Rotation2D rotation;

        public Transform2D(float2 position, float rotationRadians)
        {
            this.position = position;
            rotation = new Rotation2D(rotationRadians);
        }

        public readonly float2 TransformPoint(float2 localPoint) => position + rotation * localPoint;

        public static implicit operator Transform2D(Transform transform) =>
            new((Vector2)transform.position, transform.eulerAngles.z * Mathf.Deg2Rad);

        public static implicit operator Vector3(Transform2D pose) => new(pose.position.x, pose.position.y, 0f);

        public static implicit operator Quaternion(Transform2D pose) => Quaternion.Euler(0f, 0f, pose.rotation.radians * Mathf.Rad2Deg);
    }
}
