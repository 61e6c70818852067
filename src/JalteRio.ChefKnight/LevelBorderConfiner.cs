/*
 * Clamps the world positions of registered components to the LevelBorder rectangle each frame in a
 * Burst-compiled parallel transform job, and records which side each one was pushed back from. The
 * job is scheduled in Update and completed in LateUpdate. Add and Remove complete it first,
 * because they resize arrays the job uses. The component set, its transforms and the collision
 * normals stay index-aligned.
 */
using System;
using JalteRio.Utils;
using JalteRio.Utils.Collections;
using JalteRio.Utils.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Jobs;

namespace JalteRio.ChefKnight
{
    [RequireComponent(typeof(LevelBorder)), DefaultExecutionOrder(-1000)]
    public partial class LevelBorderConfiner : MonoBehaviour
    {
        public static LevelBorderConfiner Instance { get; private set; }

        [SerializeField] private LevelBorder _levelBorder;
        
        /// <summary>
        /// Starting capacity of the three collections.
        /// </summary>
        [SerializeField] private int _capacity = 64;

        private SetSpan<Component> _toConfine;
        private TransformAccessArray _transforms;

        private JobHandle _jobHandle;
        private UnsafeList<float2> _collisionNormals;

        /// <summary>
        /// Returned by reference so callers can complete or chain onto the scheduled job in place.
        /// </summary>
        public ref JobHandle JobHandle => ref _jobHandle;
        public ReadOnlySpan<Component> Confined => _toConfine.AsSpan();
        /// <summary>
        /// Read after the job completes; index i belongs to Confined[i].
        /// </summary>
        public ReadOnlySpan<float2> CollisionNormals => _collisionNormals.AsSpan();

        public void Awake()
        {
            Instance = this;

            _toConfine = new(_capacity);
            _transforms = new(_capacity);
            // Persistent allocation, released in OnDestroy together with the transform array.
            _collisionNormals = new(_capacity, Allocator.Persistent);
        }

        private void OnDestroy()
        {
            _collisionNormals.Dispose();
            _transforms.Dispose();
        }

        public void Add(Component target)
        {
            _jobHandle.Complete();
            // Transforms and normals are appended only when the set accepts the component, so all
            // three stay the same length. A new entry starts with a zero normal.
            if (target && _toConfine.TryAdd(target, out _))
            {
                _transforms.Add(target.transform);
                _collisionNormals.Add(float2.zero);
            }
        }

        public void Remove(Component target)
        {
            _jobHandle.Complete();
            if (_transforms.isCreated && _toConfine.Remove(target, out int index))
            {
                // These swap-back removals must mirror how _toConfine reorders its entries, so
                // index i names the same component in all three collections.
                _transforms.RemoveAtSwapBack(index);
                _collisionNormals.RemoveAtSwapBack(index);
            }
        }

        void Update()
        {
            if (_toConfine.Count == 0)
                return;

            var confineToBorderJob = new ConfineToBorderJob(_levelBorder.Border, _collisionNormals);

            // Positions change only when this job runs, and LateUpdate completes it before the
            // frame renders.
            _jobHandle = confineToBorderJob.ScheduleByRef(_transforms, default);
        }

        void LateUpdate()
        {
            _jobHandle.Complete();
        }

        [BurstCompile]
        private partial struct ConfineToBorderJob : IJobParallelForTransform
        {
            public MinMax2 borders;

            [WriteOnly]
            public UnsafeList<float2> normals;

            public ConfineToBorderJob(Rect borders, UnsafeList<float2> normals)
            {
                this.borders = borders;
                this.normals = normals;
            }

            public void Execute(int index, TransformAccess transform)
            {
                Vector3 position = transform.position;
                // Example with borders x from -5 to 5: an x of 7 clamps to 5 and the normal's x is
                // sign(5 - 7) = -1, while a y already inside gives 0.
                float x = math.clamp(position.x, borders.min.x, borders.max.x);
                float y = math.clamp(position.y, borders.min.y, borders.max.y);
                // Points away from the wall that was hit, zero when inside.
                normals[index] = new float2(math.sign(x - position.x), math.sign(y - position.y));
                transform.position = new Vector3(x, y, position.z);
            }
        }
    }
}
