/*
 * Bounds-checked span lookup for Unity objects: an index past the end yields null and false, and a
 * destroyed or null element also returns false.
 */
using System;
using UnityEngine;

namespace JalteRio.ChefKnight.UI.SkillTree
{
    public static class SpanExtensions
    {
        public static bool TryGetElement<T>(this ReadOnlySpan<T> span, int index, out T element)
            where T : UnityEngine.Object
        {
            if (index >= span.Length)
            {
                element = null;
                return false;
            }

            element = span[index];
            return element;
        }
    }
}
