/*
 * Single scene-wide pool for enemies, with one pool for each prefab, that also tracks the set of
 * active enemies. Callers register and unregister enemies through AddEnemy and RemoveEnemy, and
 * the set can be read as memory or enumerated. On gameplay screen close and during level
 * transitions, every tracked enemy and every active child enemy is released for dungeon cleanup.
 */
using System;
using System.Collections.Generic;
using JalteRio.ChefKnight.Pool;
using JalteRio.Utils.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    /// <summary>
    /// Provides a central manager for handling and spawning of enemies.
    /// </summary>
    [RequireComponent(typeof(RectangleSpawnArea))]
    public class EnemyManager : MultiPool<BasicEnemy>, IEnumerable<BasicEnemy>
    {
        public static EnemyManager Instance { get; private set; }

        [field: SerializeField]
        public RectangleSpawnArea SpawnArea { get; private set; }

        private SetSpan<BasicEnemy> _activeEnemies;

        public ReadOnlyMemory<BasicEnemy> ActiveEnemies => _activeEnemies.AsMemory();

        private const int INITIAL_CAPACITY = 128;

        protected override void Awake()
        {
            // A second manager removes only its own component and keeps the first instance.
            if (Instance)
            {
                Destroy(this);
                return;
            }
            
            Instance = this;
            base.Awake();
            _activeEnemies = new SetSpan<BasicEnemy>(INITIAL_CAPACITY);
            // These subscriptions are made only by the instance that becomes Instance and are
            // removed in OnDestroy.
            GameManager.OnGameplayScreenClosed += ReleaseAllEnemies;
            RunManager.DuringLevelTransition += ReleaseAllEnemies;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            GameManager.OnGameplayScreenClosed -= ReleaseAllEnemies;
            RunManager.DuringLevelTransition -= ReleaseAllEnemies;
        }

        public void ReleaseAllEnemies()
        {
            var enemies = _activeEnemies.AsSpan();

            for (int i = enemies.Length - 1; i >= 0; i--)
            {
                if (enemies[i])
                {
                    enemies[i].ReleaseForDungeonCleanup();
                }
            }

            // A second pass releases any active child BasicEnemy, including ones that were never
            // registered through AddEnemy.
            foreach (var enemy in GetComponentsInChildren<BasicEnemy>(includeInactive: true))
            {
                if (enemy && enemy.gameObject.activeSelf)
                {
                    enemy.ReleaseForDungeonCleanup();
                }
            }
        }

        /// <summary>
        /// Returns false when the enemy is already in the set.
        /// </summary>
        public bool AddEnemy(BasicEnemy enemy)
        {
            return _activeEnemies.TryAdd(enemy, out _);
        }

        public bool RemoveEnemy(BasicEnemy enemy)
        {
            return _activeEnemies.Remove(enemy);
        }

        IEnumerator<BasicEnemy> IEnumerable<BasicEnemy>.GetEnumerator() => _activeEnemies.GetEnumerator();
    }
}
