/*
 * Base class for content assets identified by a serialized Hash128. Equality and the implicit
 * conversion both use only that id, so two definitions with the same id compare equal, and any
 * definition can be passed where a Hash128 key is expected, such as a ContentLookup key.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Serialization;

namespace JalteRio.ChefKnight.Economy
{
    public abstract class ContentDefinition : ScriptableObject, IEquatable<ContentDefinition>
    {
        /// <summary>
        /// Hidden from the Inspector, so the id is only what was serialized into the asset.
        /// </summary>
        [SerializeField, HideInInspector] private Hash128 _id;
        [SerializeField, FormerlySerializedAs("<Icon>k__BackingField")] protected Sprite _icon;
        [SerializeField, FormerlySerializedAs("<Biome>k__BackingField")] protected BiomeId _biome;

        public Sprite Icon => _icon;
        public BiomeId Biome => _biome;

        public Hash128 Id
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _id;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(ContentDefinition other) => Id == other.Id;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator Hash128(ContentDefinition content) => content.Id;
    }
}
