/*
 * LevelConfig holds a level's serialized enemy spawns, hazards, kill-score requirement and health
 * values, exposing the arrays only as read-only spans.
 */
using System;
using JalteRio.ChefKnight.Environment;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    [System.Serializable]
    public struct LevelConfig
    {
        [SerializeField] private EnemySpawnEntry[] _enemies;
        [SerializeField] private HazardConfig[] _hazards;
        public int killScoreRequirement;
        public int chestHealth;
        public int carnivorousPlantHealth;

        /// <summary>
        /// The spans wrap the serialized arrays, so callers can read entries but cannot swap or
        /// resize them.
        /// </summary>
        public readonly ReadOnlySpan<EnemySpawnEntry> Enemies => _enemies;
        public readonly ReadOnlySpan<HazardConfig> Hazards => _hazards;

    }
}
