/*
 * A serializable set of spawn settings for hazards: how many to spawn, delays and intervals, where
 * spawns go, how the player is targeted, and how bursts fire. Nested enums and a player-targeting
 * struct group the mode choices. A config can be tested directly as a bool.
 */
using JalteRio.Utils;
using System;
using UnityEngine;

namespace JalteRio.ChefKnight.Environment {
    [Serializable]
    public struct HazardConfig {
        public enum TargetingMode {
            RandomAroundPlayer,
            PredictVelocity,
            Alternate
        }

        public enum BurstMode {
            SimultaneousOnly,
            SequentialOnly,
            Alternate
        }

        public enum SpawnMode {
            SpawnPoints,
            RandomArea,
            PlayerTargeted
        }

        [Serializable]
        public struct PlayerTargetingConfig {
            public TargetingMode targetingMode;
            public Vector2 randomOffsetExtents;
            public float predictionLeadTime;
            public Vector2 predictionJitterExtents;
            public float maxPredictionDistance;
        }

        /// <summary>
        /// Holds the struct's default value.
        /// </summary>
        private static readonly HazardConfig _invalid = new();

        public MinMaxInt spawnCount;
        public MinMax initialSpawnDelay;
        public MinMax spawnInterval;
        public float telegraphInterval;
        public SpawnMode spawnMode;
        public float spawnAvoidanceRadius;
        public float wallAvoidanceRadius;
        public PlayerTargetingConfig playerTargeting;
        public BurstMode burstMode;
        public float sequentialShotDelay;
        public bool onlyShowTelegraphBeforeFirstShot;
        public float enemyDamageOverride;

        /// <summary>
        /// Lets callers write a check such as if (config), with the result coming from comparing
        /// spawnCount with 0.
        /// </summary>
        public static implicit operator bool(in HazardConfig config) => config.spawnCount > 0;
    }
}
