/*
 * Defines the key under which a stat is stored: a stat kind plus, depending on the kind, a content
 * definition or a biome. Equality and hashing read only the field that the kind uses, with the
 * definition taking precedence over the biome, so unset fields never affect a comparison.
 * Extension methods classify kinds by enum range and map and check biome values.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    /// <summary>
    /// Explicit offsets place the definition reference at 0, the kind at 8 and the biome at 12; the
    /// constructors leave the unused fields uninitialized through Unsafe.SkipInit.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public readonly struct StatKey : IEquatable<StatKey>
    {
        [FieldOffset(8)]
        public readonly StatKind kind;
        [FieldOffset(0)]
        public readonly Economy.ContentDefinition id;
        [FieldOffset(12)]
        public readonly BiomeId biome;
        public bool HasId => kind.IDDependant();
        public bool HasBiome => kind.BiomeDependant();

        public StatKey(StatKind kind)
        {
            this.kind = kind;
            Unsafe.SkipInit(out this.id);
            Unsafe.SkipInit(out this.biome);
        }

        public StatKey(StatKind kind, BiomeId biome)
        {
            this.kind = kind;
            Unsafe.SkipInit(out this.id);
            this.biome = biome;
        }

        public StatKey(StatKind kind, Economy.ContentDefinition id)
        {
            this.kind = kind;
            this.id = id;
            Unsafe.SkipInit(out this.biome);
        }

        /// <summary>
        /// Kinds are compared first; then ID kinds compare definitions, biome kinds compare biomes,
        /// and any other kind is equal on the kind alone.
        /// </summary>
        public bool Equals(StatKey other)
        {
            if (kind != other.kind)
            {
                return false;
            }

            if (HasId)
            {
                return id == other.id;
            }

            if (HasBiome)
            {
                return biome == other.biome;
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            return obj is StatKey other && Equals(other);
        }

        /// <summary>
        /// Follows the same branches as Equals, so equal keys hash equally.
        /// </summary>
        public override int GetHashCode()
        {
            if (HasId)
            {
                return HashCode.Combine(kind, id);
            }

            if (HasBiome)
            {
                return HashCode.Combine(kind, biome);
            }

            return HashCode.Combine(kind);
        }
    }

    public static class StatKindExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IDDependant(this StatKind kind)
        {
            // Relies on enum order: every kind from EnemyKilledById through ResourceGatheredById
            // carries an ID.
            return kind >= StatKind.EnemyKilledById && kind <= StatKind.ResourceGatheredById;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool BiomeDependant(this StatKind kind)
        {
            // Every kind from EnemiesKilledInBiome onward counts as biome-bound; because StatKey
            // and BuildKey test IDDependant first, an ID kind in this range is still keyed by its
            // ID.
            return kind >= StatKind.EnemiesKilledInBiome;
        }
    }

    public static class BiomeIdExtensions
    {
        public static bool IsGameplayBiome(this BiomeId biome)
        {
            return biome is >= BiomeId.Meadow and <= BiomeId.Frost;
        }

        public static int ToIndex(this BiomeId biome)
        {
            // Gameplay biomes map to their value minus one; any other biome gives -1.
            return biome.IsGameplayBiome() ? (int)biome - 1 : -1;
        }

        public static BiomeId Sanitize(int serializedValue)
        {
            var biome = (BiomeId)serializedValue;
            // Turns a stored integer back into a biome and replaces any value outside Meadow to
            // Frost with None.
            return biome.IsGameplayBiome() ? biome : BiomeId.None;
        }
    }
}
