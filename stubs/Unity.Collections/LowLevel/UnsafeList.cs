// Stand-in for Unity.Collections.LowLevel.Unsafe.UnsafeList<T> (Unity.Collections package): a list over a buffer that copies of the struct
// share, as they share the native pointer.
using System;

namespace Unity.Collections.LowLevel.Unsafe
{
    public struct UnsafeList<T> : IDisposable where T : unmanaged
    {
        private T[] _buffer;
        private int _length;

        /// <summary>
        /// The allocator goes unused and the buffer is a managed array, where Unity allocates
        /// native memory with that allocator.
        /// </summary>
        public UnsafeList(int initialCapacity, Allocator allocator) { _buffer = new T[Math.Max(initialCapacity, 1)]; _length = 0; }

        public readonly Span<T> AsSpan() => new(_buffer, 0, _length);

        public T this[int index]
        {
            readonly get => (uint)index < (uint)_length ? _buffer[index] : throw new IndexOutOfRangeException();
            set { if ((uint)index >= (uint)_length) throw new IndexOutOfRangeException(); _buffer[index] = value; }
        }

        public void Add(in T value)
        {
            if (_length == _buffer.Length) Array.Resize(ref _buffer, _length * 2);
            _buffer[_length++] = value;
        }

        public void RemoveAtSwapBack(int index)
        {
            if ((uint)index >= (uint)_length) throw new IndexOutOfRangeException();
            _buffer[index] = _buffer[--_length];
        }

        public void Dispose() { _buffer = null; _length = 0; }
    }
}
