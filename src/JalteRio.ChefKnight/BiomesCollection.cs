/*
 * Asset that holds the ordered biome configs. The indexer and Count forward straight to the
 * serialized array, so biome index i is array entry i.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

namespace JalteRio.ChefKnight
{
    [CreateAssetMenu(fileName = "BiomesCollection", menuName = "Game/BiomesCollection")]
    public class BiomesCollection : ScriptableObject, IReadOnlyList<BiomeConfig>
    {
        [SerializeField] private BiomeConfig[] _biomeConfigs;
        BiomeConfig IReadOnlyList<BiomeConfig>.this[int index] => _biomeConfigs[index];
        public BiomeConfig this[int index] => _biomeConfigs[index];
        public int Count => _biomeConfigs.Length;

        /// <summary>
        /// The public span enumerator lets foreach over the collection run without allocating; the
        /// interface versions serve other callers.
        /// </summary>
        public ReadOnlySpan<BiomeConfig>.Enumerator GetEnumerator() => new ReadOnlySpan<BiomeConfig>(_biomeConfigs).GetEnumerator();

        IEnumerator<BiomeConfig> IEnumerable<BiomeConfig>.GetEnumerator() => ((IEnumerable<BiomeConfig>)_biomeConfigs).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _biomeConfigs.GetEnumerator();
    }
}
