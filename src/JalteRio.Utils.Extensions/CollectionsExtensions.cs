/*
 * Collection helpers. They give span and memory views over a List's backing array or over a single
 * struct value, and loops over arrays that pass state or switch GameObjects and Behaviours on and
 * off.
 */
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

        // The list's items in place, valid until the list grows.
        public static Span<T> AsSpan<T>(this List<T> list) => new(Unsafe.As<ListLayout<T>>(list).items, 0, list.Count);

        /// <summary>
        /// Reads the same backing array as AsSpan, but as memory that can be stored in fields or
        /// kept across awaits.
        /// </summary>
        public static ReadOnlyMemory<T> AsMemory<T>(this List<T> list) => new(Unsafe.As<ListLayout<T>>(list).items, 0, list.Count);

        /// <summary>
        /// The span aliases the value itself, so writes through the span change the value.
        /// </summary>
        public static Span<T> AsSpan<T>(ref this T value, int length = 1) where T : struct => MemoryMarshal.CreateSpan(ref value, length);

        /// <summary>
        /// Passing state separately lets callers use a static lambda and avoid allocating a
        /// closure.
        /// </summary>
        public static void ForEach<TSource, TState>(this TSource[] source, TState state, Action<TState, TSource> action)
        {
            foreach (TSource item in source)
                action(state, item);
        }

        public static void SetActive(this GameObject[] gameObjects, bool active)
        {
            foreach (GameObject gameObject in gameObjects)
                gameObject.SetActive(active);
        }

        public static void SetEnabled(this Behaviour[] behaviours, bool enabled)
        {
            foreach (Behaviour behaviour in behaviours)
                behaviour.enabled = enabled;
        }

        // Laid out as List<T> begins: its item array comes first.
        private class ListLayout<T>
        {
            public T[] items;
        }
    }
}
