// Stand-in for Unity.Collections.NativeList<T> (Unity.Collections package): a growable list whose copies share one managed store, like the native handle.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    public struct NativeList<T> : IDisposable where T : unmanaged
    {
        private List<T> _items;

        public NativeList(int initialCapacity, Allocator allocator) => _items = new List<T>(initialCapacity);

        public readonly int Length => _items.Count;
        public readonly T this[int index] => _items[index];
        public readonly void Add(in T value) => _items.Add(value);
        public readonly void Clear() => _items.Clear();
        public void Dispose() => _items = null;
    }
}
