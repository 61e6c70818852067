/*
 * Wraps a list from Unity's ListPool so it can sit in a using block and go back to the pool on
 * Dispose.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Pool;

namespace JalteRio.Utils.Collections
{
    // A list from the shared list pool; Dispose hands it back.
    public struct PooledListHandle<T> : IDisposable
    {
        private List<T> _list;

        public static PooledListHandle<T> Rent() => new() { _list = ListPool<T>.Get() };

        public readonly int Count => _list.Count;

        public readonly T this[int index] => _list[index];

        public readonly List<T>.Enumerator GetEnumerator() => _list.GetEnumerator();

        public static implicit operator List<T>(PooledListHandle<T> handle) => handle._list;

        public void Dispose()
        {
            // A second Dispose, or a Dispose on a default handle, does nothing; Count, the indexer
            // and enumeration fail once the list is gone.
            if (_list == null)
                return;

            ListPool<T>.Release(_list);
            _list = null;
        }
    }
}
