using System;

namespace JalteRio.Utils.Collections
{
    // A growable list kept as a struct, whose items are reached by reference.
    public struct InlineList<T>
    {
        private T[] _items;
        private int _count;

        public InlineList(int capacity)
        {
            _items = new T[capacity];
            _count = 0;
        }

        public readonly int Count => _count;

        /// <summary>
        /// Refers into the current array; after an Add grows the list, older references point at
        /// the old array.
        /// </summary>
        public readonly ref T this[int index] => ref _items[index];

        public void Add(T item)
        {
            // A default instance has no array yet, so its first Add makes four slots; after that
            // capacity doubles.
            if (_items == null || _count == _items.Length)
                Array.Resize(ref _items, System.Math.Max(4, _count * 2));
            _items[_count++] = item;
        }
    }
}
