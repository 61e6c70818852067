// Stand-in for UnityEngine.Pool.ObjectPool<T> and ListPool<T> (Unity engine): a stack of released objects handed out again by Get.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    /// <summary>
    /// Unlike Unity's ObjectPool, this stub has no CountAll, CountActive, CountInactive, Clear or
    /// Dispose. Get, Release and the constructor's checks do as Unity's do.
    /// </summary>
    public class ObjectPool<T> where T : class
    {
        readonly Stack<T> _stack;
        readonly Func<T> _create;
        readonly Action<T> _onGet, _onRelease, _onDestroy;
        readonly bool _collectionCheck;
        readonly int _maxSize;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null, Action<T> actionOnDestroy = null,
            bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            if (maxSize <= 0) throw new ArgumentException("Max Size must be greater than 0", nameof(maxSize));
            _create = createFunc ?? throw new ArgumentNullException(nameof(createFunc));
            _stack = new Stack<T>(defaultCapacity);
            _onGet = actionOnGet; _onRelease = actionOnRelease; _onDestroy = actionOnDestroy;
            _collectionCheck = collectionCheck; _maxSize = maxSize;
        }

        public T Get()
        {
            T item = _stack.Count > 0 ? _stack.Pop() : _create();
            _onGet?.Invoke(item);
            return item;
        }

        public void Release(T element)
        {
            if (_collectionCheck && _stack.Contains(element))
                throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            _onRelease?.Invoke(element);
            if (_stack.Count < _maxSize) _stack.Push(element);
            else _onDestroy?.Invoke(element);
        }
    }

    public static class ListPool<T>
    {
        static readonly ObjectPool<List<T>> s_Pool = new(() => new List<T>(), actionOnRelease: list => list.Clear());
        public static List<T> Get() => s_Pool.Get();
        public static void Release(List<T> toRelease) => s_Pool.Release(toRelease);
    }
}
