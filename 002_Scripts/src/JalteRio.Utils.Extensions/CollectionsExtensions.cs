using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace JalteRio.Utils.Extensions
{
    public static class CollectionsExtensions
    {
        public static bool NullOrEmpty<T>(this IReadOnlyCollection<T> collection) => collection == null || collection.Count == 0;

        /// <summary>The list's items in place, valid until the list grows.</summary>
        public static Span<T> AsSpan<T>(this List<T> list) => CollectionsMarshal.AsSpan(list);

        /// <summary>The list's items in place, valid until the list grows.</summary>
        public static ReadOnlyMemory<T> AsMemory<T>(this List<T> list) =>
            list == null ? default : new ReadOnlyMemory<T>(ListItems<T>.Get(list), 0, list.Count);

        /// <summary>A span over length values starting at value, without copying them.</summary>
        public static Span<T> AsSpan<T>(ref this T value, int length = 1) where T : struct => MemoryMarshal.CreateSpan(ref value, length);

        public static void ForEach<TSource, TState>(this TSource[] source, TState state, Action<TState, TSource> action)
        {
            foreach (TSource item in source)
                action(state, item);
        }

        public static void SetActive(this GameObject[] gameObjects, bool active)
        {
            foreach (GameObject gameObject in gameObjects)
                if (gameObject) gameObject.SetActive(active);
        }

        public static void SetEnabled(this Behaviour[] behaviours, bool enabled)
        {
            foreach (Behaviour behaviour in behaviours)
                if (behaviour) behaviour.enabled = enabled;
        }

        private static class ListItems<T>
        {
            [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "_items")]
            public static extern ref T[] Get(List<T> list);
        }
    }
}
