/*
 * Supplies spawn positions in a ring between an inner and an outer radius around the origin. The
 * config splits a full turn into Count equal angles and yields, for each one, the points at both
 * radii along that direction. The cache places one random point on each of these radial segments
 * and keeps them in a persistent native list. That list is rebuilt on the first request of each
 * frame and then reused. Awake must run before any request, and OnDestroy frees the memory.
 */
using System;
using System.Collections.Generic;
using JalteRio.Utils.Extensions;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using static Unity.Mathematics.math;
using Random = UnityEngine.Random;

namespace JalteRio.ChefKnight
{
    public class SpawnArea : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Radial spawn areas.")]
        private SpawnAreaConfig _spawnArea;

        /// <summary>
        /// Mutated in place through this field; copying it into a local would lose the frame stamp.
        /// </summary>
        private ValidSpawnPositionsCache _validSpawnPositionsCache;

        private void Awake()
        {
            _validSpawnPositionsCache = new(_spawnArea.Count);
        }

        private void OnDestroy()
        {
            _validSpawnPositionsCache.Dispose();
        }
        
        public bool TryGetRandomSpawnPoint(out Vector2 spawnPoint)
        {
            if (TryGetUpdatedValidSpawnPositions(out var validSpawnPositions))
            {
                spawnPoint = (Vector2)validSpawnPositions.GetRandom();
                return true;
            }

            Debug.LogWarning("No suitable spawn position found within distance.");
            spawnPoint = Vector2.zero;
            return false;
        }

        public IEnumerable<Vector2> GetUniformSpawnPoints(uint count) 
        {
            // This is a lazy iterator. Points come in angle order and cycle when count exceeds the
            // cache, e.g. count 5 over 4 points gives indices 0, 1, 2, 3, 0; with no points it
            // yields nothing.
            if (TryGetUpdatedValidSpawnPositions(out var spawnPositions))
                for (var i = 0; i < count; i++)
                    yield return (Vector2)spawnPositions[i % spawnPositions.Length];
        }

        private bool TryGetUpdatedValidSpawnPositions(out NativeList<float2> validSpawnPositions)
        {
            // A zero centre keeps positions relative to the origin rather than to this object's
            // transform.
            return _validSpawnPositionsCache.TryGetUpdatedValidSpawnPositions(out validSpawnPositions, in _spawnArea,
                Vector2.zero);
        }

        [Serializable]
        private struct SpawnAreaConfig: IReadOnlyList<(float2, float2)>, IEquatable<SpawnAreaConfig>
        {
            public Ring spawnRing;

            [SerializeField]
            [Tooltip("Number of spawn points.")]
            [Range(4, 64)]
            private int _count;
            
            public readonly int Count => _count;
            /// <summary>
            /// Maps an index to a fraction of a full turn, e.g. index 2 of 8 gives t 0.25, which is
            /// an angle of π/2.
            /// </summary>
            public readonly (float2, float2) this[int index] => spawnRing.LerpPerimeter((float)index / Count);

            public readonly Enumerator GetEnumerator() => new(this);
            readonly IEnumerator<(float2, float2)> IEnumerable<(float2, float2)>.GetEnumerator() => GetEnumerator();
            readonly System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

            public readonly bool Equals(SpawnAreaConfig other) => spawnRing.Equals(other.spawnRing) && Count == other.Count;
            
            public struct Enumerator: IEnumerator<(float2, float2)>
            {
                private readonly SpawnAreaConfig _config;
                private readonly float _angleDelta;
                private float _currentAngle;
                
                /// <summary>
                /// The angle in radians is turned into a direction by DirectionFromRad from the
                /// utility extensions.
                /// </summary>
                public readonly (float2, float2) Current => _config.spawnRing.GetEdges(_currentAngle);
                readonly object System.Collections.IEnumerator.Current => Current;

                public Enumerator(in SpawnAreaConfig config)
                {
                    _config = config;
                    // The step between spawn directions, e.g. a Count of 8 gives π/4.
                    _angleDelta = 2f * PI / config.Count;
                    // Starting one step below zero makes the first MoveNext land on angle 0.
                    _currentAngle = -_angleDelta;
                }

                public readonly void Dispose() {}

                public bool MoveNext()
                {
                    _currentAngle += _angleDelta;
                    // Stops half a step short of a full turn, so drift in the summed angle cannot
                    // add a point at 2π that repeats angle 0; e.g. Count 4 yields 0, π/2, π and
                    // 3π/2, and 2π then exceeds the 1.75π limit.
                    return _currentAngle < 2f * PI - 0.5f * _angleDelta;
                }

                public void Reset()
                {
                    _currentAngle = -_angleDelta;
                }
            }
        }

        [System.Serializable]
        public struct Ring: IEquatable<Ring>
        {
            public float radiusInternal;
            public float radiusExternal;

            public readonly bool Equals(Ring other) => 
                Mathf.Approximately(radiusInternal, other.radiusInternal) && 
                Mathf.Approximately(radiusExternal, other.radiusExternal);

            /// <summary>
            /// Both points lie at their stated radii only if the direction has unit length.
            /// </summary>
            public readonly (float2, float2) GetEdges(float2 direction) => 
                (radiusInternal * direction, radiusExternal * direction);
            
            public readonly (float2, float2) GetEdges(float rad) => GetEdges(rad.DirectionFromRad());

            /// <summary>
            /// A t from 0 to 1 covers one full turn.
            /// </summary>
            public readonly (float2, float2) LerpPerimeter(float t) => GetEdges(2f * PI * t);
        }
        
        private struct ValidSpawnPositionsCache : System.IDisposable
        {
            public NativeList<float2> positions;
            public int lastUpdatedFrame;

            /// <summary>
            /// The -1 from the constructor never matches a frame count, so the first request always
            /// rebuilds.
            /// </summary>
            public readonly bool UpdatedNeeded => lastUpdatedFrame != Time.frameCount;

            public ValidSpawnPositionsCache(int count)
            {
                positions = new(count, Allocator.Persistent);
                lastUpdatedFrame = -1;
            }

            public void Dispose() => positions.Dispose(); 

            public bool TryGetUpdatedValidSpawnPositions(out NativeList<float2> validSpawnPositions, in SpawnAreaConfig spawnArea, float2 center)
            {
                if (UpdatedNeeded)
                {
                    ClearAndReset();
                    CacheValidSpawnPoints(in spawnArea, center);
                }
                // The out list shares the cache's native storage and changes when the next frame
                // rebuilds it.
                return (validSpawnPositions = positions).Length > 0;
            }

            /// <summary>
            /// Declared readonly yet still appends, because Add writes through the NativeList
            /// handle to its storage rather than to this struct's field.
            /// </summary>
            private readonly void CacheValidSpawnPoints(in SpawnAreaConfig spawnArea, float2 center)
            {
                using var enumerator = spawnArea.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var (inner, outer) = enumerator.Current;
                    // A random fraction along the radial segment, e.g. radii 2 and 4 with fraction
                    // 0.5 put the point at distance 3.
                    var spawnPoint = center + lerp(inner, outer, Random.Range(0f, 1f));
                    positions.Add(spawnPoint);
                }
            }

            private void ClearAndReset()
            {
                positions.Clear();
                // Stamping the current frame makes further calls this frame reuse the cached
                // points.
                lastUpdatedFrame = Time.frameCount;
            }
        }
    }
}
