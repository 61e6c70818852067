/*
 * Keeps unique items packed at the front of an array, with a dictionary that maps each item to its
 * slot. Membership checks and removals therefore need no scan, and the live items can be handed
 * out as a span or memory. The array doubles when full, and a removal moves the last item into the
 * gap.
 */
using System;
using System.Collections.Generic;

namespace JalteRio.Utils.Collections
{
    // A set packed in one array, readable as a span. Removing moves the last item into the freed slot,
    // so indices stay aligned with lists that remove the same way (RemoveAtSwapBack).
    public sealed class SetSpan<T>
    {
        private readonly Dictionary<T, int> _indices;
        private T[] _items;
        private int _count;

        public SetSpan(int capacity)
        {
            _indices = new Dictionary<T, int>(capacity);
            _items = new T[System.Math.Max(capacity, 1)];
        }

        public int Count => _count;

        public Span<T> AsSpan() => new(_items, 0, _count);

        public ReadOnlyMemory<T> AsMemory() => new(_items, 0, _count);

        public IEnumerator<T> GetEnumerator() => new ArraySegment<T>(_items, 0, _count).GetEnumerator();

        public bool TryAdd(T item, out int index)
        {
            if (_indices.TryGetValue(item, out index))
                return false;

            // Capacity is at least 1, so the doubling never multiplies zero.
            if (_count == _items.Length)
                Array.Resize(ref _items, _count * 2);

            index = _count++;
            _items[index] = item;
            _indices.Add(item, index);
            return true;
        }

        public bool Remove(T item) => Remove(item, out _);

        public bool Remove(T item, out int index)
        {
            if (!_indices.Remove(item, out index))
                return false;

            // Example: for items [a, b, c], removing a frees index 0; c moves into slot 0 and its
            // dictionary entry becomes 0.
            int last = --_count;
            if (index != last)
            {
                T moved = _items[last];
                _items[index] = moved;
                _indices[moved] = index;
            }

            // Clears the vacated slot so it no longer holds the removed item.
            _items[last] = default;
            return true;
        }
    }
}
