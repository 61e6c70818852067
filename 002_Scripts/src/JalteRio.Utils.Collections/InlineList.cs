using System;

namespace JalteRio.Utils.Collections
{
    /// <summary>A growable list kept as a struct (an array and a count), whose items are reached by reference.</summary>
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

        public readonly ref T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)_count)
                    throw new ArgumentOutOfRangeException(nameof(index));
                return ref _items[index];
            }
        }

        public void Add(T item)
        {
            if (_items == null || _count == _items.Length)
                Array.Resize(ref _items, System.Math.Max(4, _count * 2));
            _items[_count++] = item;
        }
    }
}
