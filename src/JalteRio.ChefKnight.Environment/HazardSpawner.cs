/*
 * Places and times environmental hazards for each level, taking them from a pool of hazard
 * instances keyed by prefab. When a level starts, each hazard config is passed to the abstract
 * SpawnHazards overload, and subclasses usually answer by calling StartHazardPattern. That method
 * runs an async loop: wait out a delay, resolve the burst mode, generate poses, optionally show
 * telegraph effects, then take instances from the pool. Poses come from shuffled spawn points, a
 * Halton-sampled rectangle, or positions around or ahead of the player. Every candidate pose
 * passes through CanUsePose, which enforces player, pairwise and same-wall spacing. Every step
 * checks CanRunDungeonHazards, so patterns stop once the round ends.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using JalteRio.ChefKnight.Pool;
using JalteRio.ChefKnight.Visuals;
using Cysharp.Threading.Tasks;
using MoreMountains.Tools;
using UnityEngine;
using Unity.Mathematics;
using UnityEngine.Events;
using JalteRio.Utils.Extensions;
using JalteRio.Utils;
using Random = UnityEngine.Random;
using Math = JalteRio.Utils.Math;

namespace JalteRio.ChefKnight.Environment
{
    public abstract partial class HazardSpawner : MultiPool<Hazard>
    {
        /// <summary>
        /// Bases of the two Halton sequences that sample x and y in the random spawn area; two
        /// different bases keep the two coordinates from moving in lockstep.
        /// </summary>
        [HeaderAttribute("Random Area Spawn Config")]
        [SerializeField]
        protected int2 _haltonBases = new(2, 3);
        /// <summary>
        /// Upper bound for the random Halton start index, and the minimum number of sampling
        /// attempts in GenerateRandomAreaSpawnPoses.
        /// </summary>
        [SerializeField]
        [RangeAttribute(1, 2048)]
        protected int _haltonMaxIndex = 1024;

        /// <summary>
        /// Wall spacing used when a config's own wallAvoidanceRadius is zero or negative;
        /// GetWallAvoidanceRadius never lets it drop below the config's spawnAvoidanceRadius.
        /// </summary>
        [HeaderAttribute("Wall Snap Spawn Config")]
        [SerializeField]
        [Min(0f)]
        private float _defaultWallAvoidanceRadius = 2f;
        /// <summary>
        /// Fixed spawn points, used as candidate poses in spawn-point mode. Their rotations are
        /// also the source of wall-aligned rotations in the random-area and player-targeted modes.
        /// </summary>
        [SerializeField]
        protected Transform[] _spawnPoints;
        /// <summary>
        /// Rectangle sampled by RandomArea mode; if it is null, that mode produces no poses.
        /// </summary>
        [SerializeField]
        protected RectangleSpawnArea _randomSpawnArea;
        /// <summary>
        /// Bundles everything one pattern needs to spawn a hazard kind: prefab, telegraph effect,
        /// spawn points, area, telegraph offset in pose-local space, and player avoidance settings.
        /// It is passed by value into each async pattern.
        /// </summary>
        protected readonly struct HazardSpawnSource
        {
            public HazardSpawnSource(Hazard hazardPrefab, VFX telegraph, Transform[] spawnPoints,
                RectangleSpawnArea randomSpawnArea, float2 telegraphOffset, bool avoidPlayerOnSpawn,
                float playerAvoidanceRadius)
            {
                this.hazardPrefab = hazardPrefab;
                this.telegraph = telegraph;
                this.spawnPoints = spawnPoints;
                this.randomSpawnArea = randomSpawnArea;
                this.telegraphOffset = telegraphOffset;
                this.avoidPlayerOnSpawn = avoidPlayerOnSpawn;
                this.playerAvoidanceRadius = playerAvoidanceRadius;
            }

            public readonly Hazard hazardPrefab;
            public readonly VFX telegraph;
            public readonly Transform[] spawnPoints;
            public readonly RectangleSpawnArea randomSpawnArea;
            public readonly float2 telegraphOffset;
            public readonly bool avoidPlayerOnSpawn;
            public readonly float playerAvoidanceRadius;
        }

        /// <summary>
        /// Side of the level border that a wall-snapping hazard lands on; CanUsePose only compares
        /// spacing between poses that land on the same wall.
        /// </summary>
        private enum Wall
        {
            Left,
            Right,
            Bottom,
            Top,
        }

        /// <summary>
        /// Point where a ray from a pose hits the level border, and which side that point lies on.
        /// </summary>
        private readonly struct WallPlacement
        {
            public WallPlacement(float2 position, Wall wall)
            {
                this.position = position;
                this.wall = wall;
            }

            public readonly float2 position;
            public readonly Wall wall;
        }

        /// <summary>
        /// A rotation taken from a spawn point, paired with the wall it faces; GetWallSpawnOptions
        /// keeps at most one of these per wall.
        /// </summary>
        private readonly struct WallSpawnOption
        {
            public WallSpawnOption(Quaternion rotation, Wall wall)
            {
                this.rotation = rotation;
                this.wall = wall;
            }

            public readonly Quaternion rotation;
            public readonly Wall wall;
        }

        /// <summary>
        /// Values computed once per player-targeted burst, so that the many pose attempts don't
        /// rebuild the wall options or recompute squared radii each time.
        /// </summary>
        private readonly struct PlayerTargetingContext
        {
            public PlayerTargetingContext(HazardSpawnSource spawnSource, Hazard hazardPrefab, bool applySpawnRotation,
                List<WallSpawnOption> wallSpawnOptions, float sqrAvoidance, float wallAvoidanceRadius)
            {
                this.spawnSource = spawnSource;
                this.hazardPrefab = hazardPrefab;
                this.applySpawnRotation = applySpawnRotation;
                this.wallSpawnOptions = wallSpawnOptions;
                this.sqrAvoidance = sqrAvoidance;
                this.wallAvoidanceRadius = wallAvoidanceRadius;
            }

            public readonly HazardSpawnSource spawnSource;
            public readonly Hazard hazardPrefab;
            public readonly bool applySpawnRotation;
            public readonly List<WallSpawnOption> wallSpawnOptions;
            public readonly float sqrAvoidance;
            public readonly float wallAvoidanceRadius;
        }

        /// <summary>
        /// Set in Awake; the last spawner to wake becomes the instance.
        /// </summary>
        public static HazardSpawner Instance { get; private set; }
        /// <summary>
        /// Read from the current biome on every access, so it follows biome changes without any
        /// caching.
        /// </summary>
        public VFX Telegraph => MMSingleton<GameManager>.Instance.CurrentBiome.hazardTelegraph;
        protected Hazard HazardPrefab => MMSingleton<GameManager>.Instance.CurrentBiome.hazard;

        /// <summary>
        /// Hooks level start to spawning, and both closing the gameplay screen and level
        /// transitions to releasing every child hazard.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            GameManager.OnGameplayScreenClosed += ReleaseAllChildHazards;
            RunManager.DuringLevelTransition += ReleaseAllChildHazards;
            RunManager.OnLevelStarted += SpawnHazards;

            Instance = this;
        }

        /// <summary>
        /// Unsubscribes from the same static events before base teardown, so a destroyed spawner is
        /// never called back.
        /// </summary>
        protected override void OnDestroy()
        {
            GameManager.OnGameplayScreenClosed -= ReleaseAllChildHazards;
            RunManager.DuringLevelTransition -= ReleaseAllChildHazards;
            RunManager.OnLevelStarted -= SpawnHazards;

            base.OnDestroy();
        }

        /// <summary>
        /// Subclass hook called once per non-null hazard config when a level starts; it decides how
        /// that config is turned into patterns.
        /// </summary>
        protected abstract void SpawnHazards(in HazardConfig config);

        // Starts the hazards of the level that just began.
        private void SpawnHazards()
        {
            // No run manager means there is no level config to read, so nothing is spawned.
            if (!MMSingleton<RunManager>.HasInstance) return;

            foreach (HazardConfig config in MMSingleton<RunManager>.Instance.CurrentLevelConfig.Hazards)
                TrySpawnHazards(in config);
        }

        /// <summary>
        /// Spawns one hazard outside any pattern; a null prefab falls back to the current biome's
        /// main hazard.
        /// </summary>
        public Hazard SpawnHazard(Hazard hazardPrefab, Transform spawnPoint, Vector3 position) =>
            SpawnHazardAt(hazardPrefab ? hazardPrefab : HazardPrefab, spawnPoint, position);

        /// <summary>
        /// Same as SpawnHazard, but the fallback is the biome's secondary hazard.
        /// </summary>
        public Hazard SpawnSecondaryHazard(Hazard hazardPrefab, Transform spawnPoint, Vector3 position) =>
            SpawnHazardAt(hazardPrefab ? hazardPrefab : MMSingleton<GameManager>.Instance.CurrentBiome.secondaryHazard,
                spawnPoint, position);

        /// <summary>
        /// Returns null when there is no prefab or no round in progress. The rotation is taken from
        /// the spawn point when one is given, otherwise it is identity.
        /// </summary>
        private Hazard SpawnHazardAt(Hazard hazardPrefab, Transform spawnPoint, Vector3 position)
        {
            if (!hazardPrefab || !CanRunDungeonHazards()) return null;

            return this[hazardPrefab].Get(position, spawnPoint ? spawnPoint.rotation : Quaternion.identity);
        }

        /// <summary>
        /// Picks up to spawnCount poses from the spawn points in random order, rejecting any that
        /// CanUsePose refuses. It returns fewer poses when too many points are null or too close
        /// together.
        /// </summary>
        protected virtual List<Transform2D> GenerateSpawnPointPoses(in HazardConfig config, in HazardSpawnSource spawnSource)
        {
            List<Transform2D> selectedSpawnsList = new();
            int spawnCount = config.spawnCount.Random();
            if (spawnCount <= 0 || spawnSource.spawnPoints == null) return selectedSpawnsList;

            // The shuffle swaps entries, so it works on a copy and leaves the serialized array's
            // order untouched.
            Transform[] spawnPoints = (Transform[])spawnSource.spawnPoints.Clone();
            float sqrAvoidance = config.spawnAvoidanceRadius * config.spawnAvoidanceRadius;
            float wallAvoidanceRadius = GetWallAvoidanceRadius(config);
            // Incremental Fisher-Yates: step i swaps a random not-yet-visited entry into slot i
            // and tests it. A rejected point therefore doesn't end the search, and the loop stops
            // as soon as enough poses are accepted.
            for (int i = 0; i < spawnPoints.Length && selectedSpawnsList.Count < spawnCount; i++)
            {
                int swapIndex = Random.Range(i, spawnPoints.Length);
                (spawnPoints[i], spawnPoints[swapIndex]) = (spawnPoints[swapIndex], spawnPoints[i]);
                if (!spawnPoints[i]) continue;

                Transform2D candidatePose = spawnPoints[i];
                if (CanUsePose(selectedSpawnsList, candidatePose, sqrAvoidance, wallAvoidanceRadius,
                        spawnSource.hazardPrefab, in spawnSource))
                    selectedSpawnsList.Add(candidatePose);
            }

            return selectedSpawnsList;
        }

        /// <summary>
        /// Keeps a position inside the border rect on both axes; with no border the position is
        /// returned unchanged. Example: border x in [-10, 10] and y in [-5, 5], so (12, 3) becomes
        /// (10, 3).
        /// </summary>
        private static float2 ClampToLevelBorder(float2 position)
        {
            if (!LevelBorder.Instance) return position;

            Rect border = LevelBorder.Instance.Border;
            return new float2(Mathf.Clamp(position.x, border.xMin, border.xMax), Mathf.Clamp(position.y, border.yMin, border.yMax));
        }

        /// <summary>
        /// Builds a source from this spawner's own spawn points and area and from the current
        /// biome's hazard and telegraph.
        /// </summary>
        protected HazardSpawnSource CreatePrimarySpawnSource(float2 telegraphOffset = default,
            bool avoidPlayerOnSpawn = false, float playerAvoidanceRadius = 0f)
        {
            return new HazardSpawnSource(
                HazardPrefab,
                Telegraph,
                _spawnPoints,
                _randomSpawnArea,
                telegraphOffset,
                avoidPlayerOnSpawn,
                playerAvoidanceRadius);
        }

        /// <summary>
        /// Builds a source for any prefab and telegraph, such as a secondary hazard with its own
        /// points; the area defaults to null, which disables RandomArea mode for it.
        /// </summary>
        protected static HazardSpawnSource CreateSpawnSource(
            Hazard hazardPrefab,
            VFX telegraph,
            Transform[] spawnPoints,
            RectangleSpawnArea randomSpawnArea = null,
            float2 telegraphOffset = default,
            bool avoidPlayerOnSpawn = false,
            float playerAvoidanceRadius = 0f)
        {
            return new HazardSpawnSource(
                hazardPrefab,
                telegraph,
                spawnPoints,
                randomSpawnArea,
                telegraphOffset,
                avoidPlayerOnSpawn,
                playerAvoidanceRadius);
        }

        /// <summary>
        /// Passing true includes inactive children, so hazards that are switched off are released
        /// as well.
        /// </summary>
        protected void ReleaseAllChildHazards()
        {
            foreach (Hazard child in GetComponentsInChildren<Hazard>(true)) child.Release();
        }

        /// <summary>
        /// A config that tests false, such as a missing one, is skipped; the result tells whether
        /// the config was present.
        /// </summary>
        private bool TrySpawnHazards(in HazardConfig config)
        {
            if (config) SpawnHazards(config);

            return config;
        }

        /// <summary>
        /// Starts a pattern without awaiting it; it stops when the token is cancelled or the round
        /// ends. With fireImmediateWhenNoInitialDelay, a config without an initial delay fires its
        /// first burst at once instead of waiting one interval.
        /// </summary>
        protected void StartHazardPattern(
            in HazardConfig config,
            HazardSpawnSource spawnSource,
            CancellationToken cancellationToken,
            bool fireImmediateWhenNoInitialDelay = false)
        {
            if (!config || !CanRunDungeonHazards()) return;

            SpawnHazardPatternAsync(
                    config,
                    spawnSource,
                    cancellationToken,
                    fireImmediateWhenNoInitialDelay)
                .Forget();
        }

        /// <summary>
        /// Either bound of the interval being positive makes the pattern repeat; if both are zero
        /// or negative, it fires once.
        /// </summary>
        protected static bool HasSpawnInterval(in HazardConfig config) =>
            config.spawnInterval.min > 0f || config.spawnInterval.max > 0f;

        protected static bool HasConfiguredInitialDelay(in HazardConfig config) =>
            config.initialSpawnDelay.min > 0f || config.initialSpawnDelay.max > 0f;

        /// <summary>
        /// Fixed modes pass straight through. Alternate reads the flag, then flips it, so a caller
        /// that starts with true gets Simultaneous, Sequential, Simultaneous, and so on across
        /// calls.
        /// </summary>
        protected static HazardConfig.BurstMode ResolveBurstMode(
            HazardConfig.BurstMode configuredMode,
            ref bool useSimultaneousBurst)
        {
            if (configuredMode != HazardConfig.BurstMode.Alternate) return configuredMode;

            HazardConfig.BurstMode resolvedMode = useSimultaneousBurst
                ? HazardConfig.BurstMode.SimultaneousOnly
                : HazardConfig.BurstMode.SequentialOnly;
            useSimultaneousBurst = !useSimultaneousBurst;
            return resolvedMode;
        }

        /// <summary>
        /// Spawns at every pose at once with no telegraph or delay, and applies per-spawn setup to
        /// each instance.
        /// </summary>
        protected void SpawnHazardsImmediate(
            ReadOnlyMemory<Transform2D> selectedSpawns,
            HazardSpawnSource spawnSource,
            in HazardConfig config)
        {
            if (!spawnSource.hazardPrefab || !CanRunDungeonHazards()) return;

            Handle hazardPool = this[spawnSource.hazardPrefab];
            foreach (Transform2D spawn in selectedSpawns.Span)
            {
                Hazard spawnedHazard = hazardPool.Get(spawn);
                InitializeSpawnedHazard(spawnedHazard, spawn, spawnSource, in config);
            }
        }

        /// <summary>
        /// Chooses the pose generator from the spawn mode; any mode other than RandomArea and
        /// PlayerTargeted uses the spawn points. timeUntilImpact only matters for player
        /// prediction.
        /// </summary>
        protected List<Transform2D> GenerateSpawnPoses(
            in HazardConfig config,
            in HazardSpawnSource spawnSource,
            float timeUntilImpact = 0f)
        {
            return config.spawnMode switch
            {
                HazardConfig.SpawnMode.RandomArea => GenerateRandomAreaSpawnPoses(in config, in spawnSource),
                HazardConfig.SpawnMode.PlayerTargeted => GeneratePlayerTargetedSpawnPoses(
                    in config,
                    in spawnSource,
                    timeUntilImpact),
                _ => GenerateSpawnPointPoses(in config, in spawnSource)
            };
        }

        /// <summary>
        /// Drives one config's pattern until it ends, is cancelled, or the round stops.
        /// useSimultaneousBurst persists across bursts so that Alternate mode alternates.
        /// </summary>
        private async UniTaskVoid SpawnHazardPatternAsync(
            HazardConfig config,
            HazardSpawnSource spawnSource,
            CancellationToken cancellationToken,
            bool fireImmediateWhenNoInitialDelay)
        {
            bool useSimultaneousBurst = true;
            bool usesSpawnInterval = HasSpawnInterval(config);
            bool hasConfiguredInitialDelay = HasConfiguredInitialDelay(config);

            // Immediate first burst. A one-shot config ends here; a repeating one then waits one
            // interval before the next burst, because it has no configured initial delay.
            if (fireImmediateWhenNoInitialDelay && !hasConfiguredInitialDelay)
            {
                await SpawnConfiguredBurst(
                    config,
                    spawnSource,
                    cancellationToken,
                    ResolveBurstMode(config.burstMode, ref useSimultaneousBurst));

                if (!usesSpawnInterval) return;
            }

            // Delay before the next burst: the configured initial delay if there is one, else one
            // interval for repeating patterns, else zero. Example: initial delay unset and
            // interval [2, 3], so the first wait is a random 2 to 3 seconds.
            float initialDelay = hasConfiguredInitialDelay
                ? config.initialSpawnDelay.Random()
                : usesSpawnInterval
                    ? config.spawnInterval.Random()
                    : 0f;

            if (!usesSpawnInterval)
            {
                if (initialDelay > 0f)
                    await UniTask.WaitForSeconds(initialDelay, cancellationToken: cancellationToken);

                await SpawnConfiguredBurst(
                    config,
                    spawnSource,
                    cancellationToken,
                    ResolveBurstMode(config.burstMode, ref useSimultaneousBurst));
            }
            else
            {
                // The schedule moves forward from the previous target time, not from when the
                // burst finished, so time spent in telegraphs doesn't push later bursts back.
                // Example: at t=10 with delay 1 and interval 2, the targets are 11, 13, 15, and a
                // burst ending at 11.5 is followed by a wait of only 1.5 seconds.
                float nextSpawnTime = Time.time + initialDelay;
                while (!cancellationToken.IsCancellationRequested && CanRunDungeonHazards())
                {
                    float remainingWait = nextSpawnTime - Time.time;
                    // When a burst overran its slot, the wait is skipped and the next burst fires
                    // at once.
                    if (remainingWait > 0f)
                        await UniTask.WaitForSeconds(remainingWait, cancellationToken: cancellationToken);

                    // The next target and the burst mode are advanced before the stop check; the
                    // burst itself only runs if the round is still live.
                    nextSpawnTime += config.spawnInterval.Random();
                    HazardConfig.BurstMode resolvedMode = ResolveBurstMode(config.burstMode, ref useSimultaneousBurst);
                    if (cancellationToken.IsCancellationRequested || !CanRunDungeonHazards()) break;

                    await SpawnConfiguredBurst(
                        config,
                        spawnSource,
                        cancellationToken,
                        resolvedMode);
                }
            }
        }

        /// <summary>
        /// Routes one burst by mode. The sequential player-targeted case is special, because each
        /// shot re-aims at the player at the moment it fires. An empty pose list ends the burst
        /// quietly.
        /// </summary>
        private async UniTask SpawnConfiguredBurst(
            HazardConfig config,
            HazardSpawnSource spawnSource,
            CancellationToken cancellationToken,
            HazardConfig.BurstMode burstMode)
        {
            if (!CanRunDungeonHazards()) return;

            if (burstMode == HazardConfig.BurstMode.SequentialOnly)
            {
                if (config.spawnMode == HazardConfig.SpawnMode.PlayerTargeted)
                {
                    await SpawnSequentialPlayerTargetedBurst(config, spawnSource, cancellationToken);
                }
                else
                {
                    List<Transform2D> posesList = GenerateSpawnPoses(in config, in spawnSource);
                    if (posesList.Count == 0) return;

                    await SpawnSequentialBurst(posesList.AsMemory(), config, spawnSource, cancellationToken);
                }
            }
            else
            {
                // For simultaneous bursts, the prediction lead includes the telegraph wait only
                // when there is one, since every hazard lands after that single wait.
                List<Transform2D> posesList = GenerateSpawnPoses(
                    in config,
                    in spawnSource,
                    GetTimeUntilHazardImpact(config, spawnSource, config.telegraphInterval > 0f));
                if (posesList.Count == 0) return;

                await SpawnSimultaneousBurst(posesList.AsMemory(), config, spawnSource, cancellationToken);
            }
        }

        /// <summary>
        /// Telegraphs all poses together, waits the telegraph interval once, then spawns them all.
        /// The wait happens even without a telegraph prefab, so the interval still acts as a delay.
        /// </summary>
        private async UniTask SpawnSimultaneousBurst(
            ReadOnlyMemory<Transform2D> selectedSpawns,
            HazardConfig config,
            HazardSpawnSource spawnSource,
            CancellationToken cancellationToken)
        {
            if (spawnSource.telegraph)
            {
                MultiPool<VFX>.Handle telegraphPool = VFXPool.Instance[spawnSource.telegraph];
                foreach (Transform2D spot in selectedSpawns.Span)
                {
                    NotifySpawnPointTelegraphStarted(spot, spawnSource, config.telegraphInterval);
                    telegraphPool.Get(spot.TransformPoint(spawnSource.telegraphOffset));
                    // With onlyShowTelegraphBeforeFirstShot, only the first pose gets a telegraph,
                    // but every pose still spawns after the wait.
                    if (config.onlyShowTelegraphBeforeFirstShot) break;
                }
            }

            await UniTask.WaitForSeconds(config.telegraphInterval, cancellationToken: cancellationToken);

            // The round may have ended during the wait, so it is checked again before anything
            // spawns.
            if (cancellationToken.IsCancellationRequested || !CanRunDungeonHazards()) return;

            SpawnHazardsImmediate(selectedSpawns, spawnSource, in config);
        }

        /// <summary>
        /// Fires the poses one at a time, each optionally preceded by its own telegraph wait.
        /// Example: 3 poses, telegraph 1 s, shot delay 0.5 s, all telegraphed, give 1 + 0.5 + 1 +
        /// 0.5 + 1 = 4 s until the last spawn.
        /// </summary>
        private async UniTask SpawnSequentialBurst(
            ReadOnlyMemory<Transform2D> selectedSpawns,
            HazardConfig config,
            HazardSpawnSource spawnSource,
            CancellationToken cancellationToken)
        {
            if (!spawnSource.hazardPrefab) return;

            Handle hazardPool = this[spawnSource.hazardPrefab];
            bool hasTelegraph = spawnSource.telegraph;
            MultiPool<VFX>.Handle telegraphPool = hasTelegraph ? VFXPool.Instance[spawnSource.telegraph] : default;

            for (int i = 0; i < selectedSpawns.Span.Length; i++)
            {
                Transform2D spawnPose = selectedSpawns.Span[i];

                if (hasTelegraph
                    && (!config.onlyShowTelegraphBeforeFirstShot || i == 0))
                {
                    NotifySpawnPointTelegraphStarted(spawnPose, spawnSource, config.telegraphInterval);
                    telegraphPool.Get(spawnPose.TransformPoint(spawnSource.telegraphOffset));

                    await UniTask.WaitForSeconds(config.telegraphInterval, cancellationToken: cancellationToken);

                    if (cancellationToken.IsCancellationRequested || !CanRunDungeonHazards()) return;
                }

                // Checked again even without a telegraph, because the shot delay wait may have
                // outlasted the round.
                if (!CanRunDungeonHazards()) return;

                Hazard spawnedHazard = hazardPool.Get(spawnPose);
                InitializeSpawnedHazard(spawnedHazard, spawnPose, spawnSource, in config);

                // No delay follows the last shot, so the burst completes right after it.
                if (i < selectedSpawns.Span.Length - 1 && config.sequentialShotDelay > 0f)
                    await UniTask.WaitForSeconds(config.sequentialShotDelay, cancellationToken: cancellationToken);
            }
        }

        /// <summary>
        /// Sequential burst that aims each shot separately at the player's current position. Poses
        /// are joined to selectedSpawnsList only as they fire, so later shots keep their distance
        /// from earlier ones.
        /// </summary>
        private async UniTask SpawnSequentialPlayerTargetedBurst(
            HazardConfig config,
            HazardSpawnSource spawnSource,
            CancellationToken cancellationToken)
        {
            if (!spawnSource.hazardPrefab) return;

            int spawnCount = config.spawnCount.Random();
            if (spawnCount <= 0 || !TryCreatePlayerTargetingContext(in config, in spawnSource,
                    out PlayerTargetingContext targetingContext)) return;

            List<Transform2D> selectedSpawnsList = new(spawnCount);
            Handle hazardPool = this[spawnSource.hazardPrefab];
            bool hasTelegraph = spawnSource.telegraph;
            MultiPool<VFX>.Handle telegraphPool = hasTelegraph ? VFXPool.Instance[spawnSource.telegraph] : default;

            for (int i = 0; i < spawnCount; i++)
            {
                // Only a positive interval counts as a wait, and with
                // onlyShowTelegraphBeforeFirstShot only shot 0 waits.
                bool shouldWaitForTelegraph = hasTelegraph
                                              && config.telegraphInterval > 0f
                                              && (!config.onlyShowTelegraphBeforeFirstShot || i == 0);
                // The first aim includes the telegraph wait in its prediction, because the hazard
                // lands after it.
                float timeUntilImpact = GetTimeUntilHazardImpact(
                    config,
                    spawnSource,
                    shouldWaitForTelegraph);

                // If no acceptable pose is found within the attempt limit, this shot is skipped
                // and the loop moves to the next index.
                if (!TryGeneratePlayerTargetedSpawnPose(
                        config,
                        targetingContext,
                        selectedSpawnsList,
                        i,
                        timeUntilImpact,
                        out Transform2D spawnPose))
                    continue;

                if (shouldWaitForTelegraph)
                {
                    NotifySpawnPointTelegraphStarted(spawnPose, spawnSource, config.telegraphInterval);
                    telegraphPool.Get(spawnPose.TransformPoint(spawnSource.telegraphOffset));

                    await UniTask.WaitForSeconds(config.telegraphInterval, cancellationToken: cancellationToken);

                    if (cancellationToken.IsCancellationRequested || !CanRunDungeonHazards()) return;

                    // After the telegraph, the aim is recomputed with no telegraph lead so it
                    // tracks where the player is now. If that fails, the pose shown by the
                    // telegraph is kept.
                    float damageTimeUntilImpact = GetTimeUntilHazardImpact(config, spawnSource, false);
                    if (TryGeneratePlayerTargetedSpawnPose(
                            config,
                            targetingContext,
                            selectedSpawnsList,
                            i,
                            damageTimeUntilImpact,
                            out Transform2D refreshedSpawnPose))
                        spawnPose = refreshedSpawnPose;
                }

                if (!CanRunDungeonHazards()) return;

                selectedSpawnsList.Add(spawnPose);
                Hazard spawnedHazard = hazardPool.Get(spawnPose);
                InitializeSpawnedHazard(spawnedHazard, spawnPose, spawnSource, in config);

                if (i < spawnCount - 1 && config.sequentialShotDelay > 0f)
                    await UniTask.WaitForSeconds(config.sequentialShotDelay, cancellationToken: cancellationToken);
            }
        }

        /// <summary>
        /// Samples candidate positions from a randomly offset Halton sequence over the area rect
        /// and keeps up to spawnCount that pass CanUsePose.
        /// </summary>
        private List<Transform2D> GenerateRandomAreaSpawnPoses(
            in HazardConfig config,
            in HazardSpawnSource spawnSource)
        {
            List<Transform2D> selectedSpawnsList = new();
            int spawnCount = config.spawnCount.Random();
            if (spawnCount <= 0 || spawnSource.randomSpawnArea == null) return selectedSpawnsList;

            bool applySpawnRotation = spawnSource.hazardPrefab && spawnSource.hazardPrefab.ApplySpawnRotation;
            List<WallSpawnOption> wallSpawnOptions = applySpawnRotation
                ? GetWallSpawnOptions(spawnSource.spawnPoints, spawnSource.hazardPrefab)
                : null;
            // Hazards that take spawn rotation need at least one wall-aligned rotation; with none,
            // the area produces no poses.
            if (applySpawnRotation && wallSpawnOptions.Count == 0) return selectedSpawnsList;

            float sqrAvoidance = config.spawnAvoidanceRadius * config.spawnAvoidanceRadius;
            float wallAvoidanceRadius = GetWallAvoidanceRadius(config);

            RectangleSpawnArea.Rectangle spawnRect = spawnSource.randomSpawnArea.SpawnRect;
            // The external rect is used only when both of its sizes are positive; otherwise the
            // internal rect is used.
            Rect areaRect = spawnRect.widthExternal > 0f && spawnRect.heightExternal > 0f
                ? spawnRect.ExternalToRect()
                : spawnRect.InternalToRect();

            // A random start index in [1, _haltonMaxIndex) varies the point set between bursts
            // while keeping the even coverage of one Halton run.
            int haltonOffset = Random.Range(1, _haltonMaxIndex);
            // Caps attempts so that tight spacing can't loop forever. Example: 5 spawns give
            // max(1024, 80) = 1024 attempts, and 100 spawns give 1600.
            int maxAttempts = Mathf.Max(_haltonMaxIndex, spawnCount * 16);

            for (int attempt = 0; attempt < maxAttempts && selectedSpawnsList.Count < spawnCount; attempt++)
            {
                float2 candidatePosition = new(
                    Math.Halton(_haltonBases.x, attempt + haltonOffset),
                    Math.Halton(_haltonBases.y, attempt + haltonOffset));

                // Maps the unit-square sample onto the chosen rect, per axis.
                candidatePosition = Math.ClampedRemap(
                    from: 0f,
                    to: 1f,
                    fromRange: areaRect.min,
                    toRange: areaRect.max,
                    value: candidatePosition);

                // A random wall option is chosen per candidate; its z angle becomes the pose
                // rotation in radians.
                Quaternion rotation = applySpawnRotation
                    ? wallSpawnOptions[Random.Range(0, wallSpawnOptions.Count)].rotation
                    : Quaternion.identity;

                Transform2D candidatePose = new Transform2D(candidatePosition, math.radians(rotation.eulerAngles.z));
                if (!CanUsePose(selectedSpawnsList, candidatePose, sqrAvoidance, wallAvoidanceRadius,
                        spawnSource.hazardPrefab, in spawnSource)) continue;

                selectedSpawnsList.Add(candidatePose);
            }

            return selectedSpawnsList;
        }

        /// <summary>
        /// Collects up to spawnCount player-targeted poses, with a cap on attempts. Example: 3
        /// spawns give max(16, 36) = 36 attempts.
        /// </summary>
        private List<Transform2D> GeneratePlayerTargetedSpawnPoses(
            in HazardConfig config,
            in HazardSpawnSource spawnSource,
            float timeUntilImpact)
        {
            List<Transform2D> selectedSpawnsList = new();
            int spawnCount = config.spawnCount.Random();
            if (spawnCount <= 0
                || !TryCreatePlayerTargetingContext(in config, in spawnSource, out PlayerTargetingContext targetingContext))
                return selectedSpawnsList;

            int maxAttempts = Mathf.Max(16, spawnCount * 12);
            for (int attempt = 0; attempt < maxAttempts && selectedSpawnsList.Count < spawnCount; attempt++)
            {
                // The index passed is the number of poses accepted so far, so Alternate targeting
                // switches only after a pose is accepted.
                if (!TryGeneratePlayerTargetedSpawnPose(
                        config,
                        targetingContext,
                        selectedSpawnsList,
                        selectedSpawnsList.Count,
                        timeUntilImpact,
                        out Transform2D candidatePose)) continue;
                selectedSpawnsList.Add(candidatePose);
            }

            return selectedSpawnsList;
        }

        /// <summary>
        /// Fails when there is no player, or when rotation is required but no spawn point gives a
        /// wall option.
        /// </summary>
        private bool TryCreatePlayerTargetingContext(
            in HazardConfig config,
            in HazardSpawnSource spawnSource,
            out PlayerTargetingContext context)
        {
            context = default;
            if (!MMSingleton<PlayerManager>.Instance) return false;

            bool applySpawnRotation = spawnSource.hazardPrefab && spawnSource.hazardPrefab.ApplySpawnRotation;
            List<WallSpawnOption> wallSpawnOptions = applySpawnRotation
                ? GetWallSpawnOptions(spawnSource.spawnPoints, spawnSource.hazardPrefab)
                : null;
            if (applySpawnRotation && wallSpawnOptions.Count == 0) return false;

            float sqrAvoidance = config.spawnAvoidanceRadius * config.spawnAvoidanceRadius;
            float wallAvoidanceRadius = GetWallAvoidanceRadius(config);
            context = new PlayerTargetingContext(
                spawnSource,
                spawnSource.hazardPrefab,
                applySpawnRotation,
                wallSpawnOptions,
                sqrAvoidance,
                wallAvoidanceRadius);
            return true;
        }

        /// <summary>
        /// Tries up to max(16, (accepted + 1) * 8) candidates, for example 32 when 3 are already
        /// accepted. Each candidate is an aim point plus a random offset, clamped to the border and
        /// pushed out of the player avoidance circle.
        /// </summary>
        private bool TryGeneratePlayerTargetedSpawnPose(
            HazardConfig config,
            PlayerTargetingContext targetingContext,
            List<Transform2D> selectedSpawnsList,
            int spawnIndex,
            float timeUntilImpact,
            out Transform2D spawnPose)
        {
            spawnPose = default;
            if (!MMSingleton<PlayerManager>.Instance) return false;

            float2 playerPosition = (Vector2)MMSingleton<PlayerManager>.Instance.transform.position;
            int maxPoseAttempts = Mathf.Max(16, (selectedSpawnsList.Count + 1) * 8);
            for (int poseAttempt = 0; poseAttempt < maxPoseAttempts; poseAttempt++)
            {
                // The mode depends only on spawnIndex, so it is the same for every attempt of one
                // call.
                HazardConfig.TargetingMode resolvedMode = ResolvePlayerTargetingMode(
                    config.playerTargeting.targetingMode,
                    spawnIndex);

                float2 candidatePosition = resolvedMode == HazardConfig.TargetingMode.PredictVelocity
                    ? GetPredictedPlayerPosition(playerPosition, config.playerTargeting, timeUntilImpact)
                    : playerPosition;

                // Predicted aims use the prediction jitter extents; other aims use the plain
                // random offset extents.
                float2 randomOffset = resolvedMode == HazardConfig.TargetingMode.PredictVelocity
                    ? GetRandomOffset(config.playerTargeting.predictionJitterExtents)
                    : GetRandomOffset(config.playerTargeting.randomOffsetExtents);

                candidatePosition = ClampToLevelBorder(candidatePosition + randomOffset);
                // If border clamping pulls the pushed point back inside the avoidance circle,
                // CanUsePose rejects it and another attempt is made.
                candidatePosition = PushCandidateOutsidePlayerAvoidance(
                    candidatePosition,
                    targetingContext.spawnSource);
                Quaternion rotation = targetingContext.applySpawnRotation
                    ? targetingContext.wallSpawnOptions[Random.Range(0, targetingContext.wallSpawnOptions.Count)].rotation
                    : Quaternion.identity;
                Transform2D candidatePose = new Transform2D(candidatePosition, math.radians(rotation.eulerAngles.z));

                if (!CanUsePose(
                        selectedSpawnsList,
                        candidatePose,
                        targetingContext.sqrAvoidance,
                        targetingContext.wallAvoidanceRadius,
                        targetingContext.hazardPrefab,
                        in targetingContext.spawnSource)) continue;

                spawnPose = candidatePose;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Alternate aims even indices at random points around the player and odd indices at the
        /// predicted position; other modes are returned unchanged.
        /// </summary>
        private static HazardConfig.TargetingMode ResolvePlayerTargetingMode(
            HazardConfig.TargetingMode targetingMode,
            int spawnIndex)
        {
            if (targetingMode != HazardConfig.TargetingMode.Alternate) return targetingMode;

            return spawnIndex % 2 == 0
                ? HazardConfig.TargetingMode.RandomAroundPlayer
                : HazardConfig.TargetingMode.PredictVelocity;
        }

        /// <summary>
        /// Time from this moment until the hazard lands. Example: telegraph 1.5 s and feedback
        /// duration 0.5 s give 2.0 s, or 0.5 s without the telegraph. A negative telegraph interval
        /// counts as zero.
        /// </summary>
        private static float GetTimeUntilHazardImpact(HazardConfig config, HazardSpawnSource spawnSource,
            bool includeTelegraph)
        {
            return (includeTelegraph ? math.max(0f, config.telegraphInterval) : 0f)
                   + GetHazardImpactLeadTime(spawnSource.hazardPrefab);
        }

        /// <summary>
        /// The lead time is the prefab's feedback player total duration; with no prefab or no
        /// feedback player it is zero.
        /// </summary>
        private static float GetHazardImpactLeadTime(Hazard hazardPrefab)
        {
            if (!hazardPrefab) return 0f;

            MoreMountains.Feedbacks.MMF_Player feedback = hazardPrefab.GetComponent<MoreMountains.Feedbacks.MMF_Player>();
            if (!feedback) return 0f;

            return math.max(0f, feedback.TotalDuration);
        }

        /// <summary>
        /// Estimates where the player will be after the configured lead plus the impact time.
        /// Movement prediction is preferred; otherwise the rigidbody velocity is extrapolated
        /// linearly, and with no rigidbody the position stays put.
        /// </summary>
        private static float2 GetPredictedPlayerPosition(
            float2 playerPosition,
            in HazardConfig.PlayerTargetingConfig playerTargeting,
            float timeUntilImpact)
        {
            float predictionLeadTime = math.max(0f, playerTargeting.predictionLeadTime + timeUntilImpact);
            float2 predictedPlayerPosition;

            if (MMSingleton<PlayerManager>.Instance.PlayerMovement)
            {
                predictedPlayerPosition = MMSingleton<PlayerManager>.Instance.PlayerMovement
                    .PredictFuturePosition(predictionLeadTime);
            }
            else
            {
                float2 playerVelocity = MMSingleton<PlayerManager>.Instance.Rigidbody
                    ? (float2)MMSingleton<PlayerManager>.Instance.Rigidbody.linearVelocity
                    : float2.zero;
                predictedPlayerPosition = playerPosition + (playerVelocity * predictionLeadTime);
            }

            // A non-positive maximum means no limit.
            if (playerTargeting.maxPredictionDistance <= 0f) return predictedPlayerPosition;

            float2 delta = predictedPlayerPosition - playerPosition;
            float sqrPredictionDistance = math.lengthsq(delta);
            float maxSqrPredictionDistance = playerTargeting.maxPredictionDistance * playerTargeting.maxPredictionDistance;
            // A prediction that is too long is cut down along its own direction. Example: player
            // at (0, 0), predicted (6, 8) is 10 away, and a maximum of 5 gives (3, 4).
            if (sqrPredictionDistance > maxSqrPredictionDistance)
                predictedPlayerPosition = playerPosition
                                          + (math.normalizesafe(delta) * playerTargeting.maxPredictionDistance);

            return predictedPlayerPosition;
        }

        /// <summary>
        /// A uniform offset within plus or minus the extents on each axis; zero extents give no
        /// offset.
        /// </summary>
        private static float2 GetRandomOffset(Vector2 extents)
        {
            return new float2(Random.Range(-extents.x, extents.x), Random.Range(-extents.y, extents.y));
        }

        /// <summary>
        /// Moves a point that lies inside the avoidance circle onto its edge, along the line from
        /// the player. Example: radius 3, player at (0, 0), candidate (1, 0) gives (3, 0).
        /// </summary>
        private static float2 PushCandidateOutsidePlayerAvoidance(
            float2 candidatePosition,
            in HazardSpawnSource spawnSource)
        {
            if (!ShouldAvoidPlayer(in spawnSource, out float2 playerPosition,
                    out float avoidanceRadius)) return candidatePosition;

            float2 outwardDelta = candidatePosition - playerPosition;
            float sqrDistance = math.lengthsq(outwardDelta);
            float sqrAvoidanceRadius = avoidanceRadius * avoidanceRadius;
            if (sqrDistance >= sqrAvoidanceRadius) return candidatePosition;

            // A point within 0.01 units of the player has no usable direction, so a random one is
            // used.
            float2 direction = sqrDistance > 0.0001f
                ? math.normalize(outwardDelta)
                : GetRandomUnitDirection();

            return ClampToLevelBorder(playerPosition + (direction * avoidanceRadius));
        }

        /// <summary>
        /// Per-instance setup after a spawn. The damage override always applies. Spawn point
        /// effects run only when the pose coincides with one of the source's spawn points.
        /// </summary>
        private void InitializeSpawnedHazard(
            Hazard spawnedHazard,
            Transform2D spawnPose,
            HazardSpawnSource spawnSource,
            in HazardConfig config)
        {
            if (!spawnedHazard) return;

            ApplyEnemyDamageOverride(spawnedHazard, in config);
            if (!TryGetSpawnPointTransform(spawnPose, spawnSource.spawnPoints, out Transform matchingSpawnPoint))
                return;

            matchingSpawnPoint.GetComponentInChildren<SewerLightController>(true)?.OnStreamErupted();
            spawnedHazard.GetComponent<ISpawnPointAwareHazard>()
                ?.InitializeSpawnContext(matchingSpawnPoint);
        }

        /// <summary>
        /// The override is set or cleared on every spawn, including triggers on inactive children,
        /// so whatever a trigger held before is replaced. A negative config value means no
        /// override.
        /// </summary>
        private static void ApplyEnemyDamageOverride(
            Hazard spawnedHazard,
            in HazardConfig config)
        {
            DealDamageOnTrigger[] damageTriggers = spawnedHazard.GetComponentsInChildren<DealDamageOnTrigger>(true);
            foreach (DealDamageOnTrigger damageTrigger in damageTriggers)
            {
                if (config.enemyDamageOverride >= 0f)
                    damageTrigger.SetEnemyDamageOverride(config.enemyDamageOverride);
                else
                    damageTrigger.ClearEnemyDamageOverride();
            }
        }

        /// <summary>
        /// Gives a matching spawn point's light controller the telegraph duration, so its warning
        /// can build up over the same time.
        /// </summary>
        private static void NotifySpawnPointTelegraphStarted(
            Transform2D spawnPose,
            HazardSpawnSource spawnSource,
            float telegraphDuration)
        {
            if (!TryGetSpawnPointTransform(spawnPose, spawnSource.spawnPoints, out Transform matchingSpawnPoint))
                return;

            matchingSpawnPoint.GetComponentInChildren<SewerLightController>(true)
                ?.BeginWarningCharge(telegraphDuration);
        }

        /// <summary>
        /// Finds the first spawn point whose position lies within 0.01 units of the pose and whose
        /// z rotation lies within 0.1 degrees of it, comparing angles by their wrapped difference.
        /// </summary>
        private static bool TryGetSpawnPointTransform(
            Transform2D spawnPose,
            Transform[] spawnPoints,
            out Transform matchingSpawnPoint)
        {
            matchingSpawnPoint = null;
            if (spawnPoints == null) return false;

            const float rotationEpsilon = 0.1f;
            Vector2 spawnPosition = spawnPose.position;
            float spawnRotationDegrees = math.degrees(spawnPose.rotation);

            for (int i = 0; i < spawnPoints.Length; i++)
            {
                Transform spawnPoint = spawnPoints[i];
                if (!spawnPoint) continue;

                if ((((Vector2)spawnPoint.position - spawnPosition).sqrMagnitude > 0.0001f)
                    || Mathf.Abs(Mathf.DeltaAngle(spawnPoint.eulerAngles.z, spawnRotationDegrees)) >
                    rotationEpsilon) continue;

                matchingSpawnPoint = spawnPoint;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds at most one rotation per wall from the spawn points; the first point found facing
        /// a wall supplies that wall's rotation. Points whose rotation maps to no wall fall back to
        /// ray-casting toward the border; points that neither method places are skipped.
        /// </summary>
        private List<WallSpawnOption> GetWallSpawnOptions(Transform[] spawnPoints, Hazard hazardPrefab)
        {
            List<WallSpawnOption> wallSpawnOptions = new();
            if (spawnPoints == null || spawnPoints.Length == 0) return wallSpawnOptions;

            for (int i = 0; i < spawnPoints.Length; i++)
            {
                Transform spawnPoint = spawnPoints[i];
                if (!spawnPoint) continue;

                if (!TryGetConfiguredWall(spawnPoint.rotation, out Wall wall))
                {
                    if (!TryGetWallPlacement((Transform2D)spawnPoint, hazardPrefab, out WallPlacement wallPlacement)) continue;

                    wall = wallPlacement.wall;
                }

                if (!ContainsWallOption(wallSpawnOptions, wall))
                    wallSpawnOptions.Add(new WallSpawnOption(spawnPoint.rotation, wall));
            }

            return wallSpawnOptions;
        }

        /// <summary>
        /// Linear scan; the list holds at most four entries, one per wall.
        /// </summary>
        private static bool ContainsWallOption(List<WallSpawnOption> options, Wall wall)
        {
            for (int i = 0; i < options.Count; i++)
                if (options[i].wall == wall)
                    return true;

            return false;
        }

        /// <summary>
        /// Reads a wall from a rotation, within 1 degree: z near 270 is Top, z and y near 0 is
        /// Left, y near 180 is Right. Anything else, Bottom included, returns false and leaves wall
        /// set to Left.
        /// </summary>
        private static bool TryGetConfiguredWall(Quaternion rotation, out Wall wall)
        {
            const float wallAngleEpsilon = 1f;
            Vector3 euler = rotation.eulerAngles;
            float zAngle = Mathf.Repeat(euler.z, 360f);
            float yAngle = Mathf.Repeat(euler.y, 360f);

            if (Mathf.Abs(Mathf.DeltaAngle(zAngle, 270f)) < wallAngleEpsilon)
            {
                wall = Wall.Top;
                return true;
            }

            if (Mathf.Abs(Mathf.DeltaAngle(zAngle, 0f)) < wallAngleEpsilon
                && Mathf.Abs(Mathf.DeltaAngle(yAngle, 0f)) < wallAngleEpsilon)
            {
                wall = Wall.Left;
                return true;
            }

            if (Mathf.Abs(Mathf.DeltaAngle(yAngle, 180f)) < wallAngleEpsilon)
            {
                wall = Wall.Right;
                return true;
            }

            wall = Wall.Left;
            return false;
        }

        /// <summary>
        /// Examples: spawn 1 and wall 0 give max(1, default 2) = 2; spawn 1 and wall 3 give 3;
        /// spawn 4 and wall 3 give 4.
        /// </summary>
        protected float GetWallAvoidanceRadius(in HazardConfig config) =>
            config.wallAvoidanceRadius > 0f
                ? Mathf.Max(config.spawnAvoidanceRadius, config.wallAvoidanceRadius)
                : Mathf.Max(config.spawnAvoidanceRadius, _defaultWallAvoidanceRadius);

        /// <summary>
        /// Accepts a candidate only if it clears the player circle and is at least the spacing away
        /// from every chosen pose. When both poses hit the same wall, their wall hit points must
        /// also be at least the wall radius apart. Example: wall radius 2 and Top hits at x = 1 and
        /// x = 2.5 give 1.5, so the candidate is rejected.
        /// </summary>
        protected bool CanUsePose(
            List<Transform2D> selectedPoses,
            Transform2D candidatePose,
            float sqrAvoidance,
            float wallAvoidanceRadius,
            Hazard hazardPrefab,
            in HazardSpawnSource spawnSource)
        {
            if (ShouldRejectForPlayerAvoidance(candidatePose.position, in spawnSource)) return false;

            if (sqrAvoidance > 0f)
            {
                for (int i = 0; i < selectedPoses.Count; i++)
                    if (math.lengthsq(selectedPoses[i].position - candidatePose.position) < sqrAvoidance)
                        return false;
            }

            float sqrWallAvoidance = wallAvoidanceRadius * wallAvoidanceRadius;
            // Hazards that don't move to the border, or with no border, skip the wall check.
            if (sqrWallAvoidance <= 0f
                || !TryGetWallPlacement(candidatePose, hazardPrefab, out WallPlacement candidateWall)) return true;

            for (int i = 0; i < selectedPoses.Count; i++)
            {
                // Chosen poses that don't hit a wall, or that hit a different wall, are never
                // compared.
                if (!TryGetWallPlacement(selectedPoses[i], hazardPrefab, out WallPlacement selectedWall)) continue;
                if (selectedWall.wall != candidateWall.wall) continue;
                if (math.lengthsq(selectedWall.position - candidateWall.position) < sqrWallAvoidance)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Points exactly on the circle's edge pass, which matches where
        /// PushCandidateOutsidePlayerAvoidance places them.
        /// </summary>
        private static bool ShouldRejectForPlayerAvoidance(float2 candidatePosition, in HazardSpawnSource spawnSource)
        {
            if (!ShouldAvoidPlayer(in spawnSource, out float2 playerPosition,
                    out float avoidanceRadius)) return false;
            return math.lengthsq(candidatePosition - playerPosition) < (avoidanceRadius * avoidanceRadius);
        }

        /// <summary>
        /// Avoidance applies only when the source enables it, its radius is positive, and a player
        /// exists.
        /// </summary>
        private static bool ShouldAvoidPlayer(in HazardSpawnSource spawnSource, out float2 playerPosition,
            out float avoidanceRadius)
        {
            playerPosition = default;
            avoidanceRadius = 0f;
            if (!spawnSource.avoidPlayerOnSpawn || spawnSource.playerAvoidanceRadius <= 0f
                                                || !MMSingleton<PlayerManager>.Instance) return false;

            playerPosition = (Vector2)MMSingleton<PlayerManager>.Instance.transform.position;
            avoidanceRadius = spawnSource.playerAvoidanceRadius;
            return true;
        }

        private static float2 GetRandomUnitDirection()
        {
            float angle = Random.Range(0f, math.PI * 2f);
            return new float2(math.cos(angle), math.sin(angle));
        }

        /// <summary>
        /// Casts a ray from the pose against the border bounds, in the direction given by the
        /// component-wise product of the pose-derived side vector and the prefab's move-to-border
        /// direction. A zero-length product, or no hit, means no wall.
        /// </summary>
        private bool TryGetWallPlacement(Transform2D pose, Hazard hazardPrefab, out WallPlacement wallPlacement)
        {
            wallPlacement = default;
            MoveToLevelBorder moveToBorder = hazardPrefab
                ? hazardPrefab.GetComponentInChildren<MoveToLevelBorder>(true)
                : null;
            if (!moveToBorder || !LevelBorder.Instance) return false;

            float2 sideDirection = pose.rotation * new float2(1f, 0f);
            float2 moveDirection = (float2)moveToBorder.GetDirection();
            float2 rayDirection = new(sideDirection.x * moveDirection.x, sideDirection.y * moveDirection.y);
            if (math.lengthsq(rayDirection) <= 0f) return false;

            Bounds borderBounds = LevelBorder.Instance.GetBounds();
            if (!borderBounds.IntersectRay(
                    new Ray((Vector2)pose.position, (Vector2)rayDirection),
                    out float distance)) return false;

            float2 wallPosition = pose.position + (rayDirection * distance);
            Rect levelBorder = LevelBorder.Instance.Border;
            wallPlacement = new WallPlacement(wallPosition, GetWall(wallPosition, levelBorder));
            return true;
        }

        /// <summary>
        /// Picks the border side nearest to the point; ties resolve in the order Left, Right,
        /// Bottom, Top. Example: border x in [-10, 10] and y in [-5, 5], so (9.5, 0) is 0.5 from
        /// Right and maps to Right.
        /// </summary>
        private static Wall GetWall(float2 position, Rect border)
        {
            float toLeft = math.abs(position.x - border.xMin);
            float toRight = math.abs(position.x - border.xMax);
            float toBottom = math.abs(position.y - border.yMin);
            float toTop = math.abs(position.y - border.yMax);
            float nearestDistance = math.min(math.min(toLeft, toRight), math.min(toBottom, toTop));

            if (Mathf.Approximately(nearestDistance, toLeft)) return Wall.Left;
            if (Mathf.Approximately(nearestDistance, toRight)) return Wall.Right;
            if (Mathf.Approximately(nearestDistance, toBottom)) return Wall.Bottom;
            return Wall.Top;
        }

        /// <summary>
        /// Hazards may run only while a run manager exists, a round is in progress, and the dungeon
        /// isn't being exited.
        /// </summary>
        protected static bool CanRunDungeonHazards() =>
            MMSingleton<RunManager>.HasInstance && MMSingleton<RunManager>.Instance.RoundInProgress && !MMSingleton<RunManager>.Instance.IsExitingDungeon;
    }
}
