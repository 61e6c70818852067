/*
 * Spawns gem chests, and when due a recipe scroll, at the start of each room. It places them at
 * scattered points in a rectangle from a randomly offset 2D Halton sequence, re-rolling any point
 * within _playerAvoidance of the player. Chests are parented to this transform, so clearing just
 * destroys its children. Clearing happens when a room starts, when the player enters the exit door
 * and when the gameplay screen closes. The chest count comes from player stats per level, and the
 * scroll appears only in the room mapped to the next locked recipe.
 */
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.Progression;
using JalteRio.Utils;
using JalteRio.Utils.Extensions;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Serialization;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace JalteRio.ChefKnight
{
    public partial class GemChestSpawner : MonoBehaviour
    {
        [Header("Halton Config")]
        [SerializeField] private int2 _haltonBases = new(2, 3);
        /// <summary>
        /// Exclusive upper bound of the random starting index used by GetHaltonPoints.
        /// </summary>
        [SerializeField, Range(1, 2048)] private int _haltonMaxIndex = 1024;
        [SerializeField, Tooltip("Chest will re-roll its position if it spawns closer than this.")]
        private float _playerAvoidance = 3f;

        [SerializeField] private GameObject _gemChestPrefab;
        [FormerlySerializedAs("_recipeChestPrefab"), SerializeField] private GameObject _recipeScrollPrefab;
        [SerializeField] private RectangleSpawnArea _spawnArea;

        void Awake()
        {
            GameManager.OnGameplayScreenClosed += ReleaseAllChests;
            RunManager.OnRunStarted += OnRoomStart;
            RunManager.OnPlayerEnteredDoor += OnRoomEnd;
            RunManager.DuringLevelTransition += OnRoomStart;
        }


        void OnDestroy()
        {
            GameManager.OnGameplayScreenClosed -= ReleaseAllChests;
            RunManager.OnRunStarted -= OnRoomStart;
            RunManager.OnPlayerEnteredDoor -= OnRoomEnd;
            RunManager.DuringLevelTransition -= OnRoomStart;
        }

        private void OnRoomStart()
        {
            // Clears the previous room's leftovers before spawning, so chests never pile up across
            // rooms.
            ReleaseAllChests();
            SpawnRoomStartChests();
        }

        private void OnRoomEnd()
        {
            ReleaseAllChests();
        }

        private void ReleaseAllChests()
        {
            // Every spawned chest is a child of this transform, so destroying the children removes
            // all of them.
            for(int i = transform.childCount - 1; i >= 0; i--)
                Destroy(transform.GetChild(i).gameObject);
        }

        private void SpawnRoomStartChests()
        {
            if(_gemChestPrefab == null || _spawnArea == null)
                return;

            int chestCountToSpawn = GetChestCountToSpawn();
            bool shouldSpawnRecipeScroll = ShouldSpawnRecipeScroll();
            int totalPositionsToSpawn = chestCountToSpawn + (shouldSpawnRecipeScroll ? 1 : 0);
            if(totalPositionsToSpawn <= 0)
                return;

            float2 playerPosition = GetPlayerPosition();
            // One point per item, drawn as a single Halton run so the items spread apart from each
            // other. The chests take the first points and the scroll takes the last.
            System.Span<float2> spawnPoints = stackalloc float2[totalPositionsToSpawn];
            GetHaltonPoints(spawnPoints);

            int iSpawnPoint = 0;
            for(int i = 0; i < chestCountToSpawn; i++)
            {
                float2 spawnPoint = spawnPoints[iSpawnPoint];
                if(distancesq(playerPosition, spawnPoint) < square(_playerAvoidance)) // Spawned too close to player, re-roll
                    spawnPoint = GetSingleHaltonPoint();

                SpawnChest(_gemChestPrefab, spawnPoint);
                iSpawnPoint++;
            }

            if(!shouldSpawnRecipeScroll)
                return;

            // iSpawnPoint now equals chestCountToSpawn, the slot reserved for the scroll.
            float2 recipeScrollSpawnPoint = spawnPoints[iSpawnPoint];
            if(distancesq(playerPosition, recipeScrollSpawnPoint) < square(_playerAvoidance))
                recipeScrollSpawnPoint = GetSingleHaltonPoint();

            SpawnChest(_recipeScrollPrefab, recipeScrollSpawnPoint);
        }

        // The room's guaranteed extra chests, plus one more on a roll of the chest spawn chance, once gem chests are unlocked.
        private static int GetChestCountToSpawn()
        {
            if(!PlayerStatsManager.Instance || !MMSingleton<RunManager>.HasInstance)
                return 0;

            var stats = PlayerStatsManager.Instance.Stats;
            if(!stats.player.IsGemChestUnlocked())
                return 0;

            // Rooms past the fourth all use the fifth room's guarantee. Example: in level index 1,
            // with guaranteedExtraRoom2 at 1 and spawnChancePercent at 30, a roll below 30 gives 2
            // chests and otherwise 1.
            int count = MMSingleton<RunManager>.Instance.CurrentLevelIndex switch
            {
                0 => stats.chests.guaranteedExtraRoom1,
                1 => stats.chests.guaranteedExtraRoom2,
                2 => stats.chests.guaranteedExtraRoom3,
                3 => stats.chests.guaranteedExtraRoom4,
                _ => stats.chests.guaranteedExtraRoom5
            };
            if(UnityEngine.Random.Range(0f, 100f) < stats.chests.spawnChancePercent)
                count++;

            // A negative configured count becomes zero.
            return Mathf.Max(0, count);
        }

        /// <summary>
        /// True only when the current biome and room, both counted from 1, equal the room
        /// TryGetNextRecipeUnlockRoom assigns to the next recipe.
        /// </summary>
        private bool ShouldSpawnRecipeScroll()
        {
            if(_recipeScrollPrefab == null || !MMSingleton<RunManager>.HasInstance || !MMSingleton<GameManager>.HasInstance || !SaveDataHandler.Instance || !MMSingleton<KitchenManager>.HasInstance)
                return false;

            if(!TryGetNextRecipeUnlockRoom(out int nextRecipeBiomeIndexBase1, out int nextRecipeRoomIndexBase1))
                return false;

            int currentBiomeIndexBase1 = MMSingleton<GameManager>.Instance.BiomeSelection.SelectedBiome + 1;
            int currentRoomIndexBase1 = MMSingleton<RunManager>.Instance.GetCurrentLevelIndexBaseOf1();
            return currentBiomeIndexBase1 == nextRecipeBiomeIndexBase1 && currentRoomIndexBase1 == nextRecipeRoomIndexBase1;
        }

        /// <summary>
        /// Maps the next locked recipe to a room by counting rooms across all biomes in order,
        /// skipping the first room of the first biome. Returns false when there are fewer than two
        /// recipes or every recipe is already unlocked.
        /// </summary>
        private static bool TryGetNextRecipeUnlockRoom(out int biomeIndexBase1, out int roomIndexBase1)
        {
            biomeIndexBase1 = 0;
            roomIndexBase1 = 0;

            int totalRecipeCount = MMSingleton<KitchenManager>.Instance.Recipes.Length;
            if(totalRecipeCount <= 1)
                return false;

            int latestUnlockedRecipeIndex = SaveDataHandler.Instance.data.latestUnlockedRecipeIndex;
            if(latestUnlockedRecipeIndex >= totalRecipeCount - 1)
                return false;

            // Since latestUnlockedRecipeIndex is below totalRecipeCount - 1 here, this equals it
            // when it is 0 or more and is 0 otherwise. Flat 0 is room 2 of biome 1; a latest index
            // of 2 gives flat 2, the fourth room of the first biome if it has that many.
            int nextRecipeTargetRoomFlatIndex = Mathf.Clamp(latestUnlockedRecipeIndex + 2, 2, totalRecipeCount) - 2;

            int flatLevelIndex = 0;
            for(int biomeIndex = 0; biomeIndex < MMSingleton<GameManager>.Instance.BiomesConfig.Count; biomeIndex++)
            {
                BiomeConfig biomeConfig = MMSingleton<GameManager>.Instance.BiomesConfig[biomeIndex];
                for(int levelIndex = 0; levelIndex < biomeConfig.Count; levelIndex++)
                {
                    if(biomeIndex == 0 && levelIndex == 0)
                        continue;

                    if(flatLevelIndex == nextRecipeTargetRoomFlatIndex)
                    {
                        biomeIndexBase1 = biomeIndex + 1;
                        roomIndexBase1 = levelIndex + 1;
                        return true;
                    }

                    flatLevelIndex++;
                }
            }

            // Reached when the target lies beyond every configured room.
            return false;
        }

        private void SpawnChest(GameObject chestPrefab, float2 spawnPoint)
        {
            if(chestPrefab == null)
                return;

            var chest = Instantiate(chestPrefab, new Vector3(spawnPoint.x, spawnPoint.y, 0), Quaternion.identity, transform);
            // Sets chest health from the current level's config when the prefab has a
            // DamageableMono; a prefab without one keeps its own.
            if(chest.TryGetComponent<DamageableMono>(out var damageable))
                damageable.SetMaxHealth(MMSingleton<RunManager>.Instance.CurrentLevelConfig.chestHealth);
        }

        /// <summary>
        /// Each call draws a new random offset, so the replacement usually differs from the
        /// rejected point.
        /// </summary>
        private float2 GetSingleHaltonPoint()
        {
            System.Span<float2> spawnPoints = stackalloc float2[1];
            GetHaltonPoints(spawnPoints);
            return spawnPoints[0];
        }

        private void GetHaltonPoints(System.Span<float2> spawnPoints)
        {
            var spawnArea = _spawnArea.SpawnRect.ExternalToRect();
            // The int overload of Random.Range excludes its max, so the offset runs from 1 to
            // _haltonMaxIndex - 1 and index 0 is never used.
            int haltonOffset = UnityEngine.Random.Range(1, _haltonMaxIndex);
            for(int i = 0; i < spawnPoints.Length; i++)
            {
                // Offset sample indices so spawn sets vary between runs; 'halton' sequences will cluster if all spawn attempts begin at same sample index
                var spawnPoint = new float2(Math.Halton(_haltonBases.x, i + haltonOffset), Math.Halton(_haltonBases.y, i + haltonOffset));
                // Maps each unit-square sample linearly onto the spawn rectangle, clamped to its
                // bounds.
                spawnPoint = Math.ClampedRemap(0f, 1f, spawnArea.min, spawnArea.max, spawnPoint);
                spawnPoints[i] = spawnPoint;
            }
        }

        /// <summary>
        /// Returns the origin when no player exists, so avoidance then measures from (0,0).
        /// </summary>
        private static float2 GetPlayerPosition()
        {
            if(!MMSingleton<PlayerManager>.Instance)
                return float2.zero;

            return (Vector2)MMSingleton<PlayerManager>.Instance.transform.position;
        }
    }
}
