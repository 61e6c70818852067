using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JalteRio.Utils;
using JalteRio.Utils.Collections;
using Unity.Collections;
using UnityEngine;

namespace JalteRio.ChefKnight.Pool
{
    public abstract partial class MultiPool<T> : MonoBehaviour, IReadOnlyList<MultiPool<T>.Handle>
        where T : Component, IPoolable<T>
    {
        /// <summary>
        /// Maps a prefab's EntityId to its index in _pools. Pools are only appended, so an index
        /// and any Handle holding it stay valid.
        /// </summary>
        private NativeHashMap<EntityId, int> _prefabToPool;
        private InlineList<InlinePool> _pools;

        private const int INITIAL_CAPACITY = 4;

        protected virtual void Awake()
        {
            // Persistent native memory is freed only in OnDestroy. Subclasses overriding Awake or
            // OnDestroy must call base.
            _prefabToPool = new(INITIAL_CAPACITY, Allocator.Persistent);
            _pools = new(INITIAL_CAPACITY);
        }

        protected virtual void OnDestroy()
        {
            _prefabToPool.Dispose();
        }

        /// <summary>
        /// The first lookup of a prefab creates its pool, and later lookups reuse it.
        /// </summary>
        public Handle this[T prefab]
        {
            get
            {
                PrefabLookup lookup = default;
                lookup.owner = this;
                lookup.prefab = prefab;
                lookup.entityId = lookup.prefab.GetEntityId();
                if (!_prefabToPool.TryGetValue(lookup.entityId, out var result))
                {
                    result = AddPool(ref lookup);
                }

                // A Handle keeps the index, not the InlinePool struct, so each access reaches the
                // pool stored in the list rather than a copy.
                return new Handle(this, result);
            }
        }

        public int Count
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _pools.Count;
        }

        /// <summary>
        /// No bounds check here. A bad index fails only when the handle reaches its pool.
        /// </summary>
        public Handle this[int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new(this, index);
        }

        public Enumerator GetEnumerator() => new(this);

        System.Collections.Generic.IEnumerator<Handle> System.Collections.Generic
            .IEnumerable<Handle>.GetEnumerator() =>
                new Enumerator(this);

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => new Enumerator(this);

        /// <summary>
        /// A struct enumerator lets foreach avoid allocating. The interface overloads box it.
        /// </summary>
        public struct Enumerator :
            System.Collections.Generic.IEnumerator<Handle>,
            System.Collections.IEnumerator
        {
            private readonly MultiPool<T> _poolPool;
            private int _index;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public Enumerator(MultiPool<T> poolPool)
            {
                _poolPool = poolPool;
                _index = -1;
            }

            /// <summary>
            /// Before the first MoveNext this yields a handle with index -1.
            /// </summary>
            public readonly Handle Current
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get => new(_poolPool, _index);
            }

            readonly object System.Collections.IEnumerator.Current => Current;


            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public bool MoveNext()
            {
                _index++;
                return _index < _poolPool.Count;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void Reset() => _index = -1;


            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public readonly void Dispose()
            {
            }
        }

        public readonly partial struct Handle
        {
            public readonly MultiPool<T> pool;
            private readonly int _index;

            /// <summary>
            /// Unity's object bool: false for a default handle and for a destroyed pool.
            /// </summary>
            public bool IsValid
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get => pool;
            }

            public T Prefab
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get => Pool.prefab;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public Handle(MultiPool<T> pool, int index)
            {
                this.pool = pool;
                _index = index;
            }

            private ref InlinePool Pool
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get => ref pool._pools[_index];
            }

            public T Get(Vector3 position, Quaternion rotation) => Pool.Get(this, position, rotation);

            public void Release(T element) => Pool.Release(element);

            public void Clear() => Pool.Clear();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int AddPool(ref PrefabLookup lookup)
        {
            int count = _pools.Count;
            // The index is recorded before Add and equals the old count, which is the new pool's
            // slot.
            _prefabToPool[lookup.entityId] = count;
            _pools.Add(new InlinePool(lookup.prefab));
            return count;
        }

        private readonly partial struct InlinePool
        {
            public readonly T prefab;
            /// <summary>
            /// A HashSet stores an element released twice only once.
            /// </summary>
            private readonly System.Collections.Generic.HashSet<T> _pool;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public InlinePool(T prefab)
            {
                this.prefab = prefab;
                _pool = new System.Collections.Generic.HashSet<T>();
            }

            public void Clear()
            {
                foreach (var component in _pool)
                {
                    // Elements destroyed while pooled are skipped.
                    if (component)
                    {
                        Object.Destroy(component.gameObject);
                    }
                }

                _pool.Clear();
            }

            public T Get(Handle handle, Vector3 position, Quaternion rotation)
            {
                var popOrCreateElement = PopOrCreateElement(handle, position, rotation);

                popOrCreateElement.IsActive = true;

                return popOrCreateElement;
            }

            public void Release(T element)
            {
                if (!element)
                {
                    return;
                }

                // The element is not moved or reparented, only marked inactive.
                _pool.Add(element);
                element.IsActive = false;
            }

            private T PopOrCreateElement(Handle handle, Vector3 position, Quaternion rotation)
            {
                // Takes any element from the set. Destroyed ones are removed and skipped until a
                // live one is found or the set is empty.
                while (_pool.Count > 0)
                {
                    T pooled = null;
                    foreach (var component in _pool)
                    {
                        pooled = component;
                        break;
                    }

                    _pool.Remove(pooled);
                    if (pooled)
                    {
                        pooled.transform.SetPositionAndRotation(position, rotation);
                        return pooled;
                    }
                }

                // New instances are parented under the pool and get the handle, so Release routes
                // them back. They enter the set only when released.
                var created = Object.Instantiate(prefab, position, rotation, handle.pool.transform);
                created.Pool = handle;
                return created;
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct PrefabLookup
        {
            public MultiPool<T> owner;
            public EntityId entityId;
            public T prefab;
        }
    }

    public static class MultiPoolHandleExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T Get<T>(this MultiPool<T>.Handle handle)
            where T : Component, IPoolable<T> =>
            handle.Get(Vector3.zero, Quaternion.identity);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T Get<T>(this MultiPool<T>.Handle handle, Vector3 position)
            where T : Component, IPoolable<T> =>
            handle.Get(position, Quaternion.identity);

        /// <summary>
        /// Vector2 converts to Vector3 with z = 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T Get<T>(this MultiPool<T>.Handle handle, Vector2 position)
            where T : Component, IPoolable<T> =>
            handle.Get(position, Quaternion.identity);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T Get<T>(this MultiPool<T>.Handle handle, Transform other)
            where T : Component, IPoolable<T> =>
            handle.Get(other.position, other.rotation);

        /// <summary>
        /// Transform2D is passed for both arguments, so its implicit conversions supply the
        /// position and the rotation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T Get<T>(this MultiPool<T>.Handle handle, Transform2D other)
            where T : Component, IPoolable<T> =>
            handle.Get(other, other);
    }

    public static class PoolableExtensions
    {
        public static void Release<T>(this T poolable)
            where T : Component, IPoolable<T>
        {
            // Null or destroyed objects are ignored. So is an invalid handle, in which case the
            // object stays as it is.
            if (!poolable)
            {
                return;
            }

            ref var handle = ref poolable.Pool;
            if (!handle.IsValid)
            {
                return;
            }

            handle.Release(poolable);
        }
    }
}
