using System;
using System.Buffers;

namespace JalteRio.Utils.Collections
{
    // An array from the shared array pool, at least the asked length long; Dispose hands it back.
    public struct PooledArrayHandle<T> : IDisposable
    {
        private T[] _array;

        /// <summary>
        /// The rented array may be longer than length, so keep the wanted length apart.
        /// </summary>
        public static PooledArrayHandle<T> Rent(int length) => new() { _array = ArrayPool<T>.Shared.Rent(length) };

        public static implicit operator T[](PooledArrayHandle<T> handle) => handle._array;

        public void Dispose()
        {
            if (_array == null)
                return;

            ArrayPool<T>.Shared.Return(_array);
            // Cleared so a second Dispose of this handle returns nothing; copies of the handle
            // still hold the array.
            _array = null;
        }
    }
}
