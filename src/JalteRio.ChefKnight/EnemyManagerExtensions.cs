/*
 * Spawn helpers that take an enemy from a pool at a position and reset it with the given data and
 * HP override.
 */
using JalteRio.ChefKnight.Pool;
using JalteRio.Utils;
using JalteRio.Utils.Extensions;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public static class EnemyManagerExtensions
    {
        public static BasicEnemy SpawnEnemy(this MultiPool<BasicEnemy>.Handle pool, Vector2 spawnPosition,
            EnemyData enemyData, float hpOverride)
        {
            var enemy = pool.Get(spawnPosition);
            enemy.ResetProperties(enemyData, hpOverride);
            return enemy;
        }

        /// <summary>
        /// Indexes the manager by the prefab, using the implicit conversion from EnemyData, to
        /// choose the pool.
        /// </summary>
        public static BasicEnemy SpawnEnemy(this EnemyManager enemyManager, Vector2 spawnPosition,
            EnemyData enemyData, float hpOverride) =>
            enemyManager[(BasicEnemy)enemyData].SpawnEnemy(spawnPosition, enemyData, hpOverride);
    }
}
