/*
 * A serializable per-biome settings bundle that also acts as a read-only list of the biome's level
 * configurations. Counting, indexing and enumerating all go straight to the private serialized
 * array. The public fields carry the biome's resource drop, its two hazards and their telegraph
 * effects, the dungeon prefab reference, the localized name, the selection preview, the end boss,
 * and the hunger and lighting tuning.
 */
using System.Collections.Generic;
using JalteRio.ChefKnight.Environment;
using JalteRio.ChefKnight.Visuals;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using JalteRio.ChefKnight.Economy;

namespace JalteRio.ChefKnight
{
    [System.Serializable]
    public struct BiomeConfig: IReadOnlyList<LevelConfig>
    {
        [SerializeField]
        private LevelConfig[] _levelConfigs;
        public Resource spiceDrop;
        public Hazard hazard, secondaryHazard;
        public VFXSprite hazardTelegraph, secondaryHazardTelegraph;
        public AssetReferenceGameObject dungeonPrefab;
        public LocalizedString name;
        public Sprite selectionPreviewImage;
        public EnemyData[] selectionPreviewEnemies;
        public EnemyData endBoss;
        public float endBossHealth;
        public float hungerDrainMultiplier;
        public bool turnOffTheLights;

        public readonly int Count => _levelConfigs.Length;
        /// <summary>
        /// The indexer is implemented only explicitly, so callers must go through an
        /// IReadOnlyList&lt;LevelConfig&gt; view, which boxes a copy of this struct.
        /// </summary>
        readonly LevelConfig IReadOnlyList<LevelConfig>.this[int index] => _levelConfigs[index];
        readonly IEnumerator<LevelConfig> IEnumerable<LevelConfig>.GetEnumerator() => ((IEnumerable<LevelConfig>)_levelConfigs).GetEnumerator();
        /// <summary>
        /// The non-generic enumerator comes from the array directly and yields its elements as
        /// objects.
        /// </summary>
        readonly System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _levelConfigs.GetEnumerator();
    }
}
