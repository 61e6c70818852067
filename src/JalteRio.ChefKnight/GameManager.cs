/*
 * GameManager ties the kitchen and combat screens together: biome selection, starting a round,
 * returning to the kitchen and saving. StartRound replaces a cancellation source whose token is
 * cancelled when the gameplay screen closes, the component is disabled, or the next round starts.
 * ReturnToKitchen tears down the player and cancels that token, then raises OnGameplayScreenClosed
 * before claiming tasks and saving. Save data is written on quit, when returning to the kitchen,
 * and whenever SavePendingIfDue decides in Update.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using JalteRio.ChefKnight.Environment;
using JalteRio.ChefKnight.IO;
using JalteRio.Utils.Extensions;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    public class GameManager : MMSingleton<GameManager>
    {
        [field: SerializeField] public BiomeSelection BiomeSelection { get; private set; }
        [field: SerializeField] public BiomesCollection BiomesConfig { get; private set; }
        /// <summary>
        /// Looks up the config by the selected biome index, so the selection must stay within
        /// BiomesConfig's range.
        /// </summary>
        public BiomeConfig CurrentBiome => BiomesConfig[BiomeSelection.SelectedBiome];
        [Obsolete("Use InputListener.Instance instead.")]
        public IO.InputListener InputListener => IO.InputListener.Instance;
        [field: SerializeField] public PlayerKitchenController PlayerKitchenController { get; private set; }
        public static event UnityAction OnGameplayScreenClosed;
        
        private CancellationTokenSource _gameplayScreenClosedCancellationTokenSource;
        
        /// <summary>
        /// The source is only created in StartRound, so this token must not be read before the
        /// first round has started.
        /// </summary>
        public CancellationToken GameplayScreenClosedCancellationToken => _gameplayScreenClosedCancellationTokenSource.Token;
        
        /// <summary>
        /// Returned by reference, so callers change the save data in place rather than a copy.
        /// </summary>
        public ref GameplayStatistics GameplayStatistics => ref SaveDataHandler.Instance.data.gameplayStatistics;
        
        protected override void Awake()
        {
            BiomeSelection.UpdateButtons();
        }

        private void OnDisable()
        {
            _gameplayScreenClosedCancellationTokenSource.TryCancel();
        }

        private void Update()
        {
            SaveDataHandler.Instance.SavePendingIfDue();
        }

        /// <summary>
        /// The previous round's token is cancelled before its source is disposed, so anything
        /// waiting on it stops before the fresh source replaces it. InitRound runs without being
        /// awaited.
        /// </summary>
        public void StartRound()
        {
            _gameplayScreenClosedCancellationTokenSource.TryCancel();
            _gameplayScreenClosedCancellationTokenSource?.Dispose();
            _gameplayScreenClosedCancellationTokenSource = new();
            RunManager.Instance.InitRound().Forget();
        }

        public void ReturnToKitchen()
        {
            var backgroundMusicController = BackgroundMusicController.TryGetInstance();
            if (backgroundMusicController) backgroundMusicController.SwitchToKitchenMusic();

            // The player object is destroyed before the token is cancelled and the closed event is
            // raised, so listeners see the round already torn down.
            Destroy(PlayerManager.Instance.gameObject);
            _gameplayScreenClosedCancellationTokenSource.TryCancel();
            OnGameplayScreenClosed?.Invoke();
            
            TaskFlowController.Instance.TryClaimTask();
            TaskFlowController.Instance.TryShowPendingRecipeUnlockPopup();
            // Saving comes last so that the claimed task and any popup state are part of what gets
            // written.
            SaveDataHandler.Instance.Save();
        }

        private void OnApplicationQuit()
        {
            SaveDataHandler.Instance.Save();
        }
    }

    public static class GameManagerExtensions
    {
        public static void UnlockNextBiome(this GameManager gameManager, int biomeIndex)
        {
            // The last biome has no successor: with Count 5, index 4 returns here. An already
            // unlocked successor is left alone and the buttons are not refreshed.
            if (biomeIndex == gameManager.BiomesConfig.Count - 1) return;
            if (SaveDataHandler.Instance.data.GetBiomeUnlocked(biomeIndex + 1)) return;
            SaveDataHandler.Instance.data.SetBiomeUnlocked(biomeIndex + 1);
            gameManager.BiomeSelection.UpdateButtons();
        }
        public static void UnlockAllBiomes(this GameManager gameManager)
        {
            SaveDataHandler.Instance.data.SetBiomeUnlocked(4);
            // Refreshes the biome buttons so the selection UI reflects the new unlocked state.
            gameManager.BiomeSelection.UpdateButtons();
        }
    }
}
