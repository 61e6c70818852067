// Stand-in for UnityEngine.Jobs.TransformAccessArray / TransformAccess / IJobParallelForTransform (Unity jobs system):
// a list of transforms, and a job that runs Execute for each of them on the calling thread when scheduled.
using System;
using System.Collections.Generic;
using Unity.Jobs;

namespace UnityEngine.Jobs
{
    public struct TransformAccessArray : IDisposable
    {
        private List<Transform> _transforms;

        public TransformAccessArray(int capacity, int desiredJobCount = -1) => _transforms = new List<Transform>(capacity);

        public readonly bool isCreated => _transforms != null;
        public readonly int length => _transforms.Count;
        public readonly void Add(Transform transform) => _transforms.Add(transform);
        public readonly void RemoveAtSwapBack(int index)
        {
            int last = _transforms.Count - 1;
            _transforms[index] = _transforms[last];
            _transforms.RemoveAt(last);
        }
        public void Dispose() => _transforms = null;
        internal readonly Transform Get(int index) => _transforms[index];
    }

    public struct TransformAccess
    {
        private readonly Transform _transform;
        internal TransformAccess(Transform transform) => _transform = transform;
        public Vector3 position { readonly get => _transform.position; set => _transform.position = value; }
    }

    public interface IJobParallelForTransform
    {
        void Execute(int index, TransformAccess transform);
    }

    public static class IJobParallelForTransformExtensions
    {
        public static JobHandle ScheduleByRef<T>(ref this T jobData, TransformAccessArray transforms, JobHandle dependsOn = default)
            where T : struct, IJobParallelForTransform
        {
            // The dependency is waited on and every Execute runs before a default handle is
            // returned; Unity schedules the job after the dependency and returns a handle to it.
            dependsOn.Complete();
            for (int i = 0; i < transforms.length; i++)
                jobData.Execute(i, new TransformAccess(transforms.Get(i)));
            return default;
        }
    }
}
