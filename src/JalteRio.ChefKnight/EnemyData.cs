/*
 * Asset that describes one enemy type: its display name, prefab, movement tuning, drops, pooling
 * mode, knockback response and kill score.
 */
using System;
using JalteRio.ChefKnight.Economy;
using static JalteRio.ChefKnight.Economy.DropLoot;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Serialization;

namespace JalteRio.ChefKnight
{
    [CreateAssetMenu(fileName = "EnemyData", menuName = "Game/Enemy Data")]
    public class EnemyData : ContentDefinition
    {
        [SerializeField] public LocalizedString DisplayName;

        [Tooltip("The enemy prefab to spawn")]
        public BasicEnemy EnemyPrefab;

        public EnemyMovementData MovementData;

        [Header("Drops")]
        [SerializeField] private DropProfile[] _drops;

        /// <summary>
        /// Exposes the serialized array as a read-only span.
        /// </summary>
        public ReadOnlySpan<DropProfile> Drops => _drops;

        [field: SerializeField]
        [field: Tooltip(
            "Use BasicEnemy soft pooling for this enemy to avoid full GameObject/SpriteSkin activation churn when recycled.")]
        public bool UseSoftPooling { get; private set; }

        /// <summary>
        /// Lets an EnemyData stand in for its prefab, which is how SpawnEnemy picks the pool for
        /// this enemy.
        /// </summary>
        public static implicit operator BasicEnemy(EnemyData enemyData) => enemyData.EnemyPrefab;

        /// <summary>
        /// Scales knockback, from 1 for full knockback down to 0 for none.
        /// </summary>
        [Tooltip("Knockback resistance (1 = normal, 0 = no knockback")] [Range(0, 1)]
        public float knockbackCoefficient = 1;

        public uint killScoreValue = 1;
    }
}
