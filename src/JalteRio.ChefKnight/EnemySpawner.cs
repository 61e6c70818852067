/*
 * Spawns enemies for each level of a run, driven by RunManager events. StartLevel builds weighted
 * spawn candidates from the level config, spawns the room-entry group at once, and then, if wave
 * spawning is unlocked, runs repeating waves; each enemy death can add one more spawn. Wave and
 * death spawns first pass through WaitForThrottledSpawnSlot, which takes them one at a time behind
 * a semaphore and a shared next-spawn time. Every spawn ends in SpawnEnemySingle, which rechecks
 * the room flag, the dungeon state and the active-enemy cap. Positions come from Halton points
 * over the spawn rectangle, and enemy types are picked by a credit scheme that follows the
 * configured weights over successive picks.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using JalteRio.ChefKnight.Pool;
using JalteRio.ChefKnight.Progression;
using JalteRio.Utils;
using JalteRio.Utils.Collections;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using MoreMountains.Tools;
using Unity.Mathematics;
using UnityEngine;
using Random = UnityEngine.Random;

namespace JalteRio.ChefKnight
{
    public partial class EnemySpawner : MonoBehaviour
    {
        /// <summary>
        /// Pairs a spawn entry with the pool handle resolved for its enemy, so the lookup is done
        /// once per level rather than on every spawn.
        /// </summary>
        private readonly struct SpawnCandidate
        {
            public readonly EnemySpawnEntry Entry;
            public readonly MultiPool<BasicEnemy>.Handle Pool;

            public SpawnCandidate(in EnemySpawnEntry entry, in MultiPool<BasicEnemy>.Handle pool)
            {
                Entry = entry;
                Pool = pool;
            }
        }

        /// <summary>
        /// Cap on enemies counted in EnemyManager.ActiveEnemies; room-entry, wave and death spawns
        /// all stop once it is reached.
        /// </summary>
        [SerializeField, Min(0)] private int _maxActiveEnemies = 120;
        /// <summary>
        /// First delay between enemies within a wave; each later delay is multiplied by
        /// _spawnIntervalDecay.
        /// </summary>
        [SerializeField] private float _spawnInterval = 0.5f;
        [SerializeField, Min(0f)]
        [Tooltip("Minimum time between non-room-entry enemy activations. Room-entry enemies intentionally bypass this so they can appear together.")]
        private float _throttledSpawnInterval = 0.05f;
        /// <summary>
        /// With the defaults, the in-wave delays run 0.5, about 0.358, then about 0.257 seconds,
        /// and so on.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float _spawnIntervalDecay = 0.7169f;
        [Header("Halton Config")]
        [SerializeField] private int2 _haltonBases = new int2(2, 3);
        /// <summary>
        /// Halton runs start at a random index from 1 to _haltonMaxIndex - 1, because Random.Range
        /// with ints excludes the upper bound.
        /// </summary>
        [SerializeField, Range(1, 2048)] private int _haltonMaxIndex = 1024;
        [SerializeField, Tooltip("Enemy will re-roll its position if it spawns closer than this.")]
        private float _playerAvoidance = 3f;
        /// <summary>
        /// Credits closer together than this count as equal, and the pick among them is random.
        /// </summary>
        private const float SpawnSelectionTieEpsilon = 0.0001f;

        /// <summary>
        /// Uses the biome fixed at run start when a RunManager exists; otherwise it uses the biome
        /// currently selected on the GameManager.
        /// </summary>
        private static int CurrentRunBiomeIndex =>
            MMSingleton<RunManager>.Instance
                ? MMSingleton<RunManager>.Instance.SelectedBiomeIndexAtRunStart
                : MMSingleton<GameManager>.Instance.BiomeSelection.SelectedBiome;

        /// <summary>
        /// Rebuilt by StartLevel and emptied by EndLevel; while it is empty, every spawn attempt
        /// fails and logs one warning.
        /// </summary>
        private SpawnCandidate[] _spawnCandidates = System.Array.Empty<SpawnCandidate>();
        /// <summary>
        /// Running credit per candidate, matched to _spawnCandidates by index; see
        /// RollEnemyToSpawn.
        /// </summary>
        private float[] _spawnCandidateCredits = System.Array.Empty<float>();
        /// <summary>
        /// Limits the no-valid-entries warning to once per level.
        /// </summary>
        private bool _warnedAboutMissingSpawnEntries;
        /// <summary>
        /// Gate read by every spawn path; StartLevel sets it, and StopRoomSpawning and EndLevel
        /// clear it.
        /// </summary>
        private bool _roomSpawningEnabled;
        /// <summary>
        /// A single permit, so throttled spawn requests reserve their time slots one after another.
        /// </summary>
        private readonly SemaphoreSlim _spawnThrottleSemaphore = new(1, 1);
        /// <summary>
        /// Cancels the current level's room-entry and wave tasks.
        /// </summary>
        private ChildCancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Time.time before which no throttled spawn may happen; it is zeroed at level start so the
        /// first throttled spawn is not delayed.
        /// </summary>
        private float _nextThrottledSpawnTime;

        /// <summary>
        /// Run start and level transition both run StartLevel. A door opening or the boss about to
        /// die only stops spawning, while entering a door or ending the run also clears the level's
        /// candidates.
        /// </summary>
        private void Awake()
        {
            RunManager.OnRunStarted += StartLevel;
            RunManager.OnDoorOpened += StopRoomSpawning;
            RunManager.BossAboutToDie += StopRoomSpawning;
            RunManager.OnPlayerEnteredDoor += EndLevel;
            RunManager.DuringLevelTransition += StartLevel;
            RunManager.OnRunEnded += EndLevel;
            // The handler ignores its argument, so any death raised through
            // IKillable.OnDeathStatic gets a chance to trigger a spawn.
            IKillable.OnDeathStatic += SpawnEnemySingleOnEnemyDeath;
        }

        private void OnDestroy()
        {
            RunManager.OnRunStarted -= StartLevel;
            RunManager.OnDoorOpened -= StopRoomSpawning;
            RunManager.BossAboutToDie -= StopRoomSpawning;
            RunManager.OnPlayerEnteredDoor -= EndLevel;
            RunManager.DuringLevelTransition -= StartLevel;
            RunManager.OnRunEnded -= EndLevel;
            IKillable.OnDeathStatic -= SpawnEnemySingleOnEnemyDeath;
            _cancellationTokenSource.TryCancel();
            _spawnThrottleSemaphore.Dispose();
        }

        private void StopRoomSpawning()
        {
            _roomSpawningEnabled = false;
            _cancellationTokenSource.TryCancel();
        }

        private void EndLevel()
        {
            _roomSpawningEnabled = false;
            _cancellationTokenSource.TryCancel();
            _spawnCandidates = System.Array.Empty<SpawnCandidate>();
            _spawnCandidateCredits = System.Array.Empty<float>();
            _warnedAboutMissingSpawnEntries = false;
        }

        /// <summary>
        /// Uses the destroy token, not the level token, and relies on the _roomSpawningEnabled
        /// checks after the throttle wait to drop the spawn once spawning has stopped.
        /// </summary>
        public void SpawnEnemySingleOnEnemyDeath(IKillable killable) =>
            SpawnEnemySingleOnEnemyDeathAsync(this.GetCancellationTokenOnDestroy()).Forget();

        private void StartLevel()
        {
            // Cancelling first makes the previous level's wave loop end at its next await instead
            // of running alongside the new one.
            _cancellationTokenSource.TryCancel();
            CancellationToken cancellationToken = this.GetCancellationTokenSource(ref _cancellationTokenSource);
            EnemyManager enemyManager = EnemyManager.Instance;
            if (!enemyManager || !MMSingleton<RunManager>.HasInstance)
                return;

            _spawnCandidates = BuildSpawnCandidates(enemyManager, MMSingleton<RunManager>.Instance.CurrentLevelConfig.Enemies);
            // New zeroed credits, so weighted selection starts over each level.
            _spawnCandidateCredits = new float[_spawnCandidates.Length];
            _warnedAboutMissingSpawnEntries = false;
            _nextThrottledSpawnTime = 0f;
            _roomSpawningEnabled = true;

            SpawnLevelAsync(enemyManager, PlayerStatsManager.Instance.Stats.level, cancellationToken).Forget();
        }

        // Waits a frame so the room is set up (previous enemies released, player placed), then spawns its enemies.
        private async UniTaskVoid SpawnLevelAsync(EnemyManager enemyManager, Progression.Stats.Level levelStats,
            CancellationToken cancellationToken)
        {
            // SuppressCancellationThrow yields true on cancellation, so a level that ends within
            // this frame spawns nothing.
            if (await UniTask.Yield(cancellationToken).SuppressCancellationThrow())
                return;

            SpawnRoomEntryWave(enemyManager, levelStats.GetRoomEntryEnemiesForBiome(CurrentRunBiomeIndex));
            if (levelStats.IsEnemyWaveSpawningUnlocked())
                await SpawnWavesAsync(enemyManager, levelStats, cancellationToken);
        }

        // Room-entry enemies appear together, spread over the spawn area.
        private void SpawnRoomEntryWave(EnemyManager enemyManager, int count)
        {
            // Clamping to free slots also bounds the stackalloc below by _maxActiveEnemies.
            count = Mathf.Min(count, GetAvailableRegularEnemySlots(enemyManager));
            if (count <= 0)
                return;

            System.Span<float2> points = stackalloc float2[count];
            // Consecutive Halton indices spread the group over the area instead of clumping it.
            GetSpawnPoints(enemyManager, points);
            // The player position is sampled once for the whole group.
            float2 playerPosition = GetPlayerPosition();
            foreach (float2 point in points)
                SpawnEnemySingle(enemyManager, point, playerPosition);
        }

        private async UniTask SpawnWavesAsync(EnemyManager enemyManager, Progression.Stats.Level levelStats,
            CancellationToken cancellationToken)
        {
            // Read once, so the count per wave stays fixed for the level.
            uint enemiesPerWave = levelStats.GetEnemiesPerWaveForBiome(CurrentRunBiomeIndex);
            // Each pass waits waveSpawnInterval first, so the first wave arrives that long after
            // room entry.
            while (_roomSpawningEnabled && !cancellationToken.IsCancellationRequested)
            {
                if (await UniTask.WaitForSeconds(levelStats.waveSpawnInterval, cancellationToken: cancellationToken).SuppressCancellationThrow())
                    return;

                // Enemies of a wave come one after the other, faster and faster.
                float interval = _spawnInterval;
                // A wave also ends early once the cap is hit; the next wave restarts at the full
                // _spawnInterval.
                for (uint i = 0; i < enemiesPerWave && HasAvailableRegularEnemySlot(enemyManager); i++)
                {
                    // False means cancellation or stopped spawning, which ends the whole loop, not
                    // just this wave.
                    if (!await WaitForThrottledSpawnSlot(cancellationToken))
                        return;

                    SpawnEnemySingle(enemyManager, GetSpawnPoint(enemyManager), GetPlayerPosition());
                    if (await UniTask.WaitForSeconds(interval, cancellationToken: cancellationToken).SuppressCancellationThrow())
                        return;
                    interval *= _spawnIntervalDecay;
                }
            }
        }

        private async UniTaskVoid SpawnEnemySingleOnEnemyDeathAsync(CancellationToken cancellationToken)
        {
            EnemyManager enemyManager = EnemyManager.Instance;
            // The chance roll and early checks happen before queueing on the semaphore. State and
            // cap are checked again after the wait, because they can change while waiting.
            if (!_roomSpawningEnabled || !enemyManager || !HasAvailableRegularEnemySlot(enemyManager)
                || !RollFloatSpawnChance(PlayerStatsManager.Instance.Stats.level.chanceToSpawnEnemyOnEnemyDeath))
                return;

            if (await WaitForThrottledSpawnSlot(cancellationToken))
                SpawnEnemySingle(enemyManager, GetSpawnPoint(enemyManager), GetPlayerPosition());
        }

        private async UniTask<bool> WaitForThrottledSpawnSlot(CancellationToken cancellationToken)
        {
            // Cancellation here means no permit was taken, so the method returns outside the try
            // whose finally releases it; releasing an unheld permit would exceed the semaphore's
            // maximum of one and throw.
            try
            {
                await _spawnThrottleSemaphore.WaitAsync(cancellationToken);
            }
            catch (System.OperationCanceledException)
            {
                return false;
            }

            try
            {
                // Example with a 0.05 interval: two requests arrive at Time.time 10. The first
                // finds wait ≤ 0 and sets the next time to 10.05; the second gets the permit next
                // and waits 0.05 s.
                float wait = _nextThrottledSpawnTime - Time.time;
                if (wait > 0)
                {
                    await UniTask.WaitForSeconds(wait, cancellationToken: cancellationToken);
                }

                // Recheck after waiting, since the level may have ended while this request slept.
                if (cancellationToken.IsCancellationRequested || !_roomSpawningEnabled || !CanSpawnInCurrentDungeonState())
                    return false;

                // The next slot is reserved only on success, so a refused request does not delay
                // later ones.
                _nextThrottledSpawnTime = Time.time + Mathf.Max(0f, _throttledSpawnInterval);
                return true;
            }
            catch (System.OperationCanceledException)
            {
                return false;
            }
            finally
            {
                _spawnThrottleSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns the spawned enemy, or null when spawning is off, the cap is full or no candidate
        /// can be rolled. Room-entry enemies pass through these checks too.
        /// </summary>
        private BasicEnemy SpawnEnemySingle(EnemyManager enemyManager, float2 spawnPoint, float2 playerPosition)
        {
            if (!_roomSpawningEnabled || !CanSpawnInCurrentDungeonState())
                return null;

            if (!HasAvailableRegularEnemySlot(enemyManager))
                return null;

            // Squared distances avoid a square root; with the default of 3, points within 3 units
            // of the player are re-rolled.
            if (math.distancesq(playerPosition, spawnPoint) < math.square(_playerAvoidance))
            {
                // Only one random re-roll is made, through a span over spawnPoint, and the new
                // point is not checked against the player again.
                GetRandomPoints(enemyManager, spawnPoint.AsSpan());
            }

            if (!RollEnemyToSpawn(out var spawnCandidate))
            {
                if (!_warnedAboutMissingSpawnEntries)
                {
                    Debug.LogWarning(
                        $"Enemy wave on level {MMSingleton<RunManager>.Instance.CurrentLevelIndex + 1} has no valid enemy spawn entries.",
                        this);
                    _warnedAboutMissingSpawnEntries = true;
                }

                return null;
            }

            return spawnCandidate.Pool
                .SpawnEnemy(spawnPoint, spawnCandidate.Entry.enemy, spawnCandidate.Entry.health);
        }

        /// <summary>
        /// Requires a RunManager with a round in progress that is not exiting the dungeon.
        /// </summary>
        private static bool CanSpawnInCurrentDungeonState() =>
            MMSingleton<RunManager>.HasInstance &&
            MMSingleton<RunManager>.Instance.RoundInProgress &&
            !MMSingleton<RunManager>.Instance.IsExitingDungeon;

        private int GetAvailableRegularEnemySlots(EnemyManager enemyManager)
        {
            if (!enemyManager)
                return 0;

            // Max keeps the result at zero when more enemies are active than the cap allows: 125
            // active with a cap of 120 gives 0, not -5.
            return Mathf.Max(0, _maxActiveEnemies - enemyManager.ActiveEnemies.Length);
        }

        private bool HasAvailableRegularEnemySlot(EnemyManager enemyManager) =>
            GetAvailableRegularEnemySlots(enemyManager) > 0;

        private void GetSpawnPoints(EnemyManager enemyManager, System.Span<float2> spawnPoints)
        {
            GetHaltonPoints(enemyManager, spawnPoints);
        }

        /// <summary>
        /// Even a single point uses a fresh random Halton start index.
        /// </summary>
        private float2 GetSpawnPoint(EnemyManager enemyManager)
        {
            System.Span<float2> points = stackalloc float2[1];
            GetSpawnPoints(enemyManager, points);
            return points[0];
        }

        /// <summary>
        /// If the area returns no point for an index, that span element keeps the value it already
        /// held.
        /// </summary>
        private void GetRandomPoints(EnemyManager enemyManager, System.Span<float2> spawnPoints)
        {
            RectangleSpawnArea area = enemyManager.SpawnArea;
            for (int i = 0; i < spawnPoints.Length; i++)
            {
                if (area.TryGetRandomSpawnPoint(out var point))
                {
                    spawnPoints[i] = point;
                }
            }
        }

        private void GetUniformPoints(EnemyManager enemyManager, System.Span<float2> spawnPoints)
        {
            RectangleSpawnArea area = enemyManager.SpawnArea;
            var points = area.GetUniformSpawnPoints((uint)spawnPoints.Length);
            int index = 0;
            foreach (var point in points)
            {
                spawnPoints[index] = point;
                index++;
            }
        }

        private void GetHaltonPoints(EnemyManager enemyManager, System.Span<float2> spawnPoints)
        {
            // The spawn area's rectangle, converted to a Rect, bounds every point.
            var rect = enemyManager.SpawnArea.SpawnRect.ExternalToRect();
            // A random start index varies the pattern between calls, while consecutive indices
            // within one call keep the points well spread.
            int baseIndex = Random.Range(1, _haltonMaxIndex);
            for (int i = 0; i < spawnPoints.Length; i++)
            {
                var point = new float2(
                    Math.Halton(_haltonBases.x, i + baseIndex),
                    Math.Halton(_haltonBases.y, i + baseIndex)
                );
                // Maps the unit-square Halton values onto the spawn rectangle; clamping keeps
                // every point inside it.
                point = Math.ClampedRemap(0f,
                    1f,
                    rect.min, rect.max, point);
                spawnPoints[i] = point;
            }
        }

        private static float2 GetPlayerPosition() =>
            (Vector2)MMSingleton<PlayerManager>.Instance.transform.position;

        /// <summary>
        /// Invalid entries are dropped; an empty or all-invalid list gives an empty array, which
        /// makes RollEnemyToSpawn fail.
        /// </summary>
        private SpawnCandidate[] BuildSpawnCandidates(EnemyManager enemyManager, System.ReadOnlySpan<EnemySpawnEntry> entries)
        {
            if (entries.Length == 0)
                return System.Array.Empty<SpawnCandidate>();

            List<SpawnCandidate> candidates = new List<SpawnCandidate>(entries.Length);
            foreach (var entry in entries)
            {
                if (!entry.IsValid)
                    continue;

                candidates.Add(new SpawnCandidate(entry, enemyManager[entry.enemy]));
            }

            return candidates.Count > 0 ? candidates.ToArray() : System.Array.Empty<SpawnCandidate>();
        }

        /// <summary>
        /// Each call adds every candidate's share of the total weight to its credit, picks the
        /// highest credit and subtracts 1 from it, so the credit sum is unchanged per call and
        /// picks follow the weights. Example with weights 3 and 1 (shares 0.75 and 0.25): credits
        /// 0.75/0.25 pick A, then 0.5/0.5 is a tie, and after four calls A has been picked three
        /// times, B once, and the credits are back to 0/0.
        /// </summary>
        private bool RollEnemyToSpawn(out SpawnCandidate candidate)
        {
            if (_spawnCandidates.Length == 0)
            {
                candidate = default;
                return false;
            }

            // A single candidate needs no credits, so its credit is left untouched.
            if (_spawnCandidates.Length == 1)
            {
                candidate = _spawnCandidates[0];
                return true;
            }

            float totalSpawnWeight = 0f;
            foreach (var spawnCandidate in _spawnCandidates)
            {
                totalSpawnWeight += spawnCandidate.Entry.spawnWeight;
            }

            // A zero total would divide by zero below, so the roll fails instead.
            if (totalSpawnWeight <= 0f)
            {
                candidate = default;
                return false;
            }

            // Keeps the credits array the same length as the candidates.
            if (_spawnCandidateCredits.Length != _spawnCandidates.Length)
            {
                _spawnCandidateCredits = new float[_spawnCandidates.Length];
            }

            int selectedIndex = -1;
            int tieCount = 0;
            float highestCredit = float.NegativeInfinity;
            for (int i = 0; i < _spawnCandidates.Length; i++)
            {
                _spawnCandidateCredits[i] += _spawnCandidates[i].Entry.spawnWeight / totalSpawnWeight;

                float credit = _spawnCandidateCredits[i];
                // A credit more than the epsilon above the leader becomes the new leader; one
                // within the epsilon counts as a tie.
                if (credit > highestCredit + SpawnSelectionTieEpsilon)
                {
                    highestCredit = credit;
                    selectedIndex = i;
                    tieCount = 1;
                }
                else if (Mathf.Abs(credit - highestCredit) <= SpawnSelectionTieEpsilon)
                {
                    tieCount++;
                    // The k-th tied candidate replaces the pick with chance 1/k, so each tied
                    // candidate ends up chosen with equal chance.
                    if (Random.Range(0, tieCount) == 0)
                    {
                        selectedIndex = i;
                    }
                }
            }

            if (selectedIndex < 0)
            {
                candidate = default;
                return false;
            }

            // Paying one unit for the pick keeps the same candidate from winning again until the
            // others catch up.
            _spawnCandidateCredits[selectedIndex]--;
            candidate = _spawnCandidates[selectedIndex];
            return true;
        }

        /// <summary>
        /// Treats the chance as an expected count: the integer part always counts, and the fraction
        /// adds one more with that probability. For example, 0.3 returns true 30% of the time, 1.4
        /// always returns true, and negative values become 0 and return false.
        /// </summary>
        internal static bool RollFloatSpawnChance(float normalizedChance)
        {
            normalizedChance = Mathf.Max(0f, normalizedChance);
            int guaranteed = Mathf.FloorToInt(normalizedChance);
            float fractional = normalizedChance - guaranteed;

            int count = guaranteed;
            if (Random.value < fractional)
                count++;

            return count >= 1;
        }

    }
}
