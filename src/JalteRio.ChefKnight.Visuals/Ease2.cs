/*
 * A serializable pair of LitMotion eases for x and y. A single Ease converts implicitly into a
 * pair that uses it on both axes.
 */
using LitMotion;
using System;
using System.Runtime.CompilerServices;

namespace JalteRio.ChefKnight.Visuals
{
    [Serializable]
    public struct Ease2 : IEquatable<Ease2>
    {
        public Ease x;

        public Ease y;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Ease2(Ease ease) => x = y = ease;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly bool Equals(Ease2 other) => x == other.x && y == other.y;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator Ease2(Ease ease) => new(ease);
    }
}
