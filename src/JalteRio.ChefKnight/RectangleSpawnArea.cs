/*
 * Supplies spawn positions in the band between an inner and an outer rectangle centred on the
 * origin. The config divides the perimeter parameter into Count equal steps, and each step gives
 * matching points on the inner and outer rectangles. The cache picks a random point on each of
 * these segments and stores them in a persistent native list. That list is rebuilt on the first
 * request of a frame and reused for the rest of that frame. Awake must run before any request, and
 * OnDestroy frees the memory.
 */
using System.Collections.Generic;
using JalteRio.Utils.Extensions;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using static Unity.Mathematics.math;
using Random = UnityEngine.Random;

namespace JalteRio.ChefKnight
{
    public sealed class RectangleSpawnArea : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Rectangle spawn area configuration.")]
        private RectangleSpawnAreaConfig _spawnArea;

        /// <summary>
        /// Kept in a field and mutated in place through it; a copied-out value would lose the frame
        /// stamp and rebuild on every call.
        /// </summary>
        private ValidSpawnPositionsCache _validSpawnPositionsCache;

        public Rectangle SpawnRect => _spawnArea.spawnRect;

        private void Awake()
        {
            // The initial capacity equals the number of points one rebuild adds.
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
                // The list is known to be non-empty here, so one of this frame's cached points is
                // picked.
                spawnPoint = (Vector2)validSpawnPositions.GetRandom();
                return true;
            }

            Debug.LogWarning("No suitable spawn position found within rectangle.");
            spawnPoint = Vector2.zero;
            return false;
        }

        public IEnumerable<Vector2> GetUniformSpawnPoints(uint count)
        {
            // This is a lazy iterator, so nothing runs until it is enumerated. Points come in
            // perimeter order and wrap when count exceeds the cache, e.g. count 10 over 8 cached
            // points gives indices 0..7 then 0, 1; with no points it yields nothing.
            if (TryGetUpdatedValidSpawnPositions(out var spawnPositions))
                for (var i = 0; i < count; i++)
                    yield return (Vector2)spawnPositions[i % spawnPositions.Length];
        }

        private bool TryGetUpdatedValidSpawnPositions(out NativeList<float2> validSpawnPositions)
        {
            // The centre is passed as zero, so positions are relative to the origin and are not
            // offset by this object's transform.
            return _validSpawnPositionsCache.TryGetUpdatedValidSpawnPositions(out validSpawnPositions, in _spawnArea,
                Vector2.zero);
        }

        [System.Serializable]
        private struct RectangleSpawnAreaConfig: IReadOnlyList<(float2, float2)>, System.IEquatable<RectangleSpawnAreaConfig>
        {
            public Rectangle spawnRect;

            [SerializeField]
            [Tooltip("Number of spawn points.")]
            [Range(4, 64)]
            private int _count;
            
            public readonly int Count => _count;
            /// <summary>
            /// Maps an index to a fraction of the perimeter, e.g. index 3 of 8 gives t 0.375 and
            /// edgeT 1.5, which is the middle of the right edge.
            /// </summary>
            public readonly (float2, float2) this[int index] => spawnRect.GetEdgeSegment((float)index / Count);

            public readonly Enumerator GetEnumerator() => new(this);
            readonly IEnumerator<(float2, float2)> IEnumerable<(float2, float2)>.GetEnumerator() => GetEnumerator();
            readonly System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

            /// <summary>
            /// The rectangle is compared within float tolerance and the count exactly.
            /// </summary>
            public readonly bool Equals(RectangleSpawnAreaConfig other) => spawnRect.Equals(other.spawnRect) && Count == other.Count;

            public struct Enumerator: IEnumerator<(float2, float2)>
            {
                private readonly RectangleSpawnAreaConfig _config;
                private int _index;

                /// <summary>
                /// The segment is recomputed from the index on each access rather than stored.
                /// </summary>
                public readonly (float2, float2) Current => _config.spawnRect.GetEdgeSegment((float)_index / _config.Count);
                readonly object System.Collections.IEnumerator.Current => Current;

                public Enumerator(in RectangleSpawnAreaConfig config)
                {
                    _config = config;
                    // Starts before the first element so that the first MoveNext lands on index 0.
                    _index = -1;
                }

                public readonly void Dispose() {}

                public bool MoveNext()
                {
                    _index++;
                    // Yields indices 0..Count-1, so t stays below 1 and the starting corner is not
                    // repeated at the end.
                    return _index < _config.Count;
                }

                public void Reset()
                {
                    _index = -1;
                }
            }
        }

        [System.Serializable]
        public struct Rectangle: System.IEquatable<Rectangle>
        {
            /// <summary>
            /// All four values are half extents from the centre; the RectangleExtensions methods
            /// double them into full sizes.
            /// </summary>
            [Tooltip("Half width and height of the inner rectangle.")]
            public float widthInternal;
            [Tooltip("Half width and height of the inner rectangle.")]
            public float heightInternal;
            
            [Tooltip("Half width and height of the outer rectangle.")]
            public float widthExternal;
            [Tooltip("Half width and height of the outer rectangle.")]
            public float heightExternal;

            public readonly bool Equals(Rectangle other) => 
                Mathf.Approximately(widthInternal, other.widthInternal) &&
                Mathf.Approximately(heightInternal, other.heightInternal) &&
                Mathf.Approximately(widthExternal, other.widthExternal) &&
                Mathf.Approximately(heightExternal, other.heightExternal);

            /// <summary>
            /// Both points use the same perimeter parameter, so the segment between them crosses
            /// the band at a matching spot on each rectangle.
            /// </summary>
            public readonly (float2, float2) GetEdgeSegment(float t)
            {
                var inner = GetPointOnRectangle(widthInternal, heightInternal, t);
                var outer = GetPointOnRectangle(widthExternal, heightExternal, t);
                return (inner, outer);
            }

            private static float2 GetPointOnRectangle(float halfWidth, float halfHeight, float t)
            {
                // A t of exactly 1 wraps to 0, the top-left corner.
                t %= 1f; // Wrap around [0,1]

                // Each edge gets a quarter of the parameter range whatever its length, so shorter
                // edges get denser points; e.g. t 0.6 gives edgeT 2.4, which is the bottom edge at
                // fraction 0.4, x = 0.2 × halfWidth.
                var edgeT = t * 4f;
                // This is the fraction along the current edge, from 0 to 1.
                var edgeIndex = edgeT % 1f;

                if (edgeT < 1f)
                {
                    // Top edge: left to right
                    return new (lerp(-halfWidth, halfWidth, edgeIndex), halfHeight);
                }
                else if (edgeT < 2f)
                {
                    // Right edge: top to bottom
                    return new (halfWidth, lerp(halfHeight, -halfHeight, edgeIndex));
                }
                else if (edgeT < 3f)
                {
                    // Bottom edge: right to left
                    return new (lerp(halfWidth, -halfWidth, edgeIndex), -halfHeight);
                }
                else
                {
                    // Left edge: bottom to top
                    return new (-halfWidth, lerp(-halfHeight, halfHeight, edgeIndex));
                }
            }
        }

        private struct ValidSpawnPositionsCache : System.IDisposable
        {
            public NativeList<float2> positions;
            public int lastUpdatedFrame;

            /// <summary>
            /// The -1 set in the constructor never equals a frame count, so the first request
            /// always rebuilds.
            /// </summary>
            public readonly bool UpdateNeeded => lastUpdatedFrame != Time.frameCount;

            public ValidSpawnPositionsCache(int count)
            {
                positions = new(count, Allocator.Persistent);
                lastUpdatedFrame = -1;
            }

            public void Dispose() => positions.Dispose(); 

            public bool TryGetUpdatedValidSpawnPositions(out NativeList<float2> validSpawnPositions, in RectangleSpawnAreaConfig spawnArea, float2 center)
            {
                if (UpdateNeeded)
                {
                    ClearAndReset();
                    CacheValidSpawnPoints(in spawnArea, center);
                }
                // Sets the out value and tests for emptiness in one expression; the out list
                // shares the cache's native storage, so its contents change at the next rebuild.
                return (validSpawnPositions = positions).Length > 0;
            }

            /// <summary>
            /// Declared readonly yet still appends, because NativeList is a handle and Add changes
            /// the storage it points to, not this struct's field.
            /// </summary>
            private readonly void CacheValidSpawnPoints(in RectangleSpawnAreaConfig spawnArea, float2 center)
            {
                using var enumerator = spawnArea.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var (inner, outer) = enumerator.Current;
                    // Picks a random fraction along the inner-to-outer segment, e.g. inner (0,2),
                    // outer (0,4) and fraction 0.25 give (0,2.5).
                    var spawnPoint = center + lerp(inner, outer, Random.Range(0f, 1f));
                    positions.Add(spawnPoint);
                }
            }

            private void ClearAndReset()
            {
                positions.Clear();
                // Stamping the current frame makes later calls in the same frame reuse these
                // points.
                lastUpdatedFrame = Time.frameCount;
            }
        }
    }

    public static class RectangleExtensions
    {
        /// <summary>
        /// Turns half extents into an origin-centred Rect, e.g. half width 2 and half height 1 give
        /// x -2, y -1, width 4, height 2.
        /// </summary>
        public static Rect InternalToRect(this RectangleSpawnArea.Rectangle rect) => new(
            x: -rect.widthInternal, 
            y: -rect.heightInternal, 
            width: rect.widthInternal * 2, 
            height: rect.heightInternal * 2);
        
        public static Rect ExternalToRect(this RectangleSpawnArea.Rectangle rect) => new(
            x: -rect.widthExternal, 
            y: -rect.heightExternal, 
            width: rect.widthExternal * 2, 
            height: rect.heightExternal * 2);
    }
}
