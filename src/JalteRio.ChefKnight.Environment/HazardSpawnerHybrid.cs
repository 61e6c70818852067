/*
 * Starts two hazard patterns with the same config and the same level-end cancellation token. The
 * second source takes its hazard and telegraph from the current biome, uses _secondarySpawnPoints,
 * and can optionally keep spawns away from the player by _playerAvoidanceRadius.
 */
using System;
using JalteRio.ChefKnight.Visuals;
using JalteRio.Utils;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using MoreMountains.Tools;
using Unity.Mathematics;
using UnityEngine;
using JalteRio.Utils.Extensions;
using JalteRio.Utils.Outline;
using Random = UnityEngine.Random;

namespace JalteRio.ChefKnight.Environment
{
    public class HazardSpawnerHybrid : HazardSpawner
    {
        /// <summary>
        /// Both properties read GameManager's current biome on every access, so they reflect the
        /// biome at the moment SpawnHazards runs.
        /// </summary>
        public VFX SecondaryTelegraph => MMSingleton<GameManager>.Instance.CurrentBiome.secondaryHazardTelegraph;
        protected Hazard SecondaryHazardPrefab => MMSingleton<GameManager>.Instance.CurrentBiome.secondaryHazard;

        [SerializeField]
        private bool _avoidPlayerOnSpawn;

        [SerializeField, Min(0)]
        private float _playerAvoidanceRadius = 2f; //has to match HazardConfig spawn avoidance to look logical

        [SerializeField]
        protected Transform[] _secondarySpawnPoints;

        // Runs the pattern twice: the biome's hazard at the spawn points, and its secondary hazard at the secondary ones.
        protected override void SpawnHazards(in HazardConfig config)
        {
            var cancellationToken = MMSingleton<RunManager>.Instance.LevelOverCancellationToken;
            StartHazardPattern(in config, CreatePrimarySpawnSource(), cancellationToken);
            StartHazardPattern(in config, CreateSpawnSource(SecondaryHazardPrefab, SecondaryTelegraph, _secondarySpawnPoints,
                _randomSpawnArea, default, _avoidPlayerOnSpawn, _playerAvoidanceRadius), cancellationToken);
        }
    }
}
