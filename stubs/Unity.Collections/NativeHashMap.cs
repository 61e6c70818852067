// Stand-in for Unity.Collections.NativeHashMap<TKey,TValue> (Unity.Collections package): a hash map whose copies share one managed dictionary.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    public struct NativeHashMap<TKey, TValue> : IDisposable
    {
        private Dictionary<TKey, TValue> _map;

        public NativeHashMap(int initialCapacity, Allocator allocator) => _map = new Dictionary<TKey, TValue>(initialCapacity);

        public readonly TValue this[TKey key] { get => _map[key]; set => _map[key] = value; }
        public readonly bool TryGetValue(TKey key, out TValue item) => _map.TryGetValue(key, out item);
        public void Dispose() => _map = null;
    }
}
