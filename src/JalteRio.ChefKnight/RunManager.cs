/*
 * Runs one dungeon run from start to finish. InitRound resets per-run state, loads the selected
 * biome's dungeon and spawns the player. Static event handlers then drive the run: enemy kills
 * fill the room's kill-score bar, which opens the exit door or, in the last room, spawns the boss.
 * Door entry moves to the next room, and the hunger timer, player death or the boss's death ends
 * the run. State flags (RoundInProgress, IsTransitioningRoom, IsExitingDungeon, _endRunRequested,
 * bossDeathEndSequenceInProgress) gate every handler so these paths cannot overlap, and
 * RunTime.TimeScale freezes gameplay time during transitions and after the run ends.
 */
using System.Collections.Generic;
using System.Threading;
using AYellowpaper.SerializedCollections;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using JalteRio.ChefKnight.Visuals;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;
using CancellationTokenExtensions = JalteRio.Utils.Extensions.CancellationTokenExtensions;

namespace JalteRio.ChefKnight
{
	public partial class RunManager : MMSingleton<RunManager>
	{
		const string OUTRO_CUTSCENE = "Ending";

		/// <summary>
		/// Holds -1 until the first dungeon is spawned, so the first TryInstantiateDungeonAsync
		/// call never takes the reuse path.
		/// </summary>
		private int _spawnedBiomeIndex = -1;

		private GameObject _dungeonInstance;

		[SerializeField] private GameObject[] _dungeonObjects;
		[SerializeField] private GameObject[] _kitchenObjects;


		[SerializeField] private MMF_Player _MMFEndLevel;
		[SerializeField] private AssetReferenceGameObject _outroCutscene;

		[SerializeField] private PlayerManager _playerPrefab;

		public static event UnityAction<uint> OnKillScoreUpdated;

		public static event UnityAction OnRunStarted;
		public static event UnityAction OnLevelStarted;

		public int CurrentLevelIndex { get; private set; }
		public int SelectedBiomeIndexAtRunStart { get; private set; }
		public RoundStatistics RoundStatistics { get; private set; }
		public int baseTimerSeconds { get; private set; }

		public uint currentKillScore { get; private set; }

		public bool wasFinalBossKilled { get; private set; }

		public bool RoundInProgress { get; private set; }
		public static event UnityAction OnDoorOpened;
		public static event UnityAction OnPlayerEnteredDoor;
		public CancellationToken LevelOverCancellationToken => _levelOverCancellationTokenSource.Token;
		public bool IsExitingDungeon { get; private set; }
		public bool IsTransitioningRoom { get; private set; }

		public static event UnityAction DuringLevelTransition;

		[SerializeField] public ResourceBankViewer _deathScreenResourceBank;
		[SerializeField] private ResourceBankViewer _hudResourceBank;

		/// <summary>
		/// Replaced with a new inventory at each InitRound. The HUD and death-screen viewers are
		/// handed this field with ref.
		/// </summary>
		private Inventory<ItemUnion> resourcesCollectedInRound = new();
		public ref Inventory<ItemUnion> ResourcesCollectedInRound => ref resourcesCollectedInRound;

		[SerializeField] GameObject _deathScreen;
		[SerializeField] GameObject _dungeon;
		[SerializeField] Light2D _globalLight;

		public static event UnityAction OnRunEnded;

		private BiomeConfig _selectedBiomeAtRunStart;
		public float remainingTime;
		uint enemiesKilled;
		BasicEnemy bossSpawned;
		bool levelProgressBarFilled;
		public static event UnityAction BossDeath;
		public static event UnityAction BossAboutToDie;


		private bool bossDeathEndSequenceInProgress;


		/// <summary>
		/// Latch that lets EndRun's body run once per round. It also blocks door entry and the
		/// timer once the end has been requested.
		/// </summary>
		private bool _endRunRequested;

		[Min(0f)]
		[Tooltip("Seconds to wait after the boss death explosion before starting the automatic ingredient collection sequence.")]
		[SerializeField] private float bossDeathRoomClearDelay = 0.6f;

		[Min(0f)]
		[Tooltip("Extra seconds to wait before the first ingredient or gem is collected after the boss explosion delay finishes.")]
		[SerializeField] private float bossDeathIngredientCollectionStartDelay = 0.12f;

		[Min(0f)]
		[Tooltip("Delay between the first few automatic ingredient/gem pickups. This value is reduced after each pickup.")]
		[SerializeField] private float bossDeathIngredientCollectionInitialDelay = 0.12f;

		[Min(0f)]
		[Tooltip("Shortest allowed delay between automatic ingredient/gem pickups near the end of the sequence.")]
		[SerializeField] private float bossDeathIngredientCollectionMinimumDelay = 0.015f;

		[Range(0f, 1f)]
		[Tooltip("Multiplier applied to the pickup delay after each automatic ingredient/gem pickup. Lower values make the collection speed up faster.")]
		[SerializeField] private float bossDeathIngredientCollectionDelayMultiplier = 0.82f;

		private CancellationTokenSource _levelOverCancellationTokenSource;

		public static event UnityAction<Inventory<ItemUnion>> OnGainResource;

		public static int LevelsInCurrentBiome { get; private set; }
		public BiomeConfig SelectedBiomeAtRunStart => _selectedBiomeAtRunStart;
		public BiomeConfig CurrentRunBiome => MMSingleton<GameManager>.Instance.BiomesConfig[SelectedBiomeIndexAtRunStart];
		/// <summary>
		/// Example: with a requirement of 100 and a multiplier of 1.5, 100 / 1.5 = 66.67 rounds up
		/// to 67 kill score. The 0.0001 floor keeps a zero or negative multiplier from dividing by
		/// zero.
		/// </summary>
		public LevelConfig CurrentLevelConfig => ((IReadOnlyList<LevelConfig>)_selectedBiomeAtRunStart)[CurrentLevelIndex];
		// The player's level score progress multiplier makes each room's kill-score requirement smaller.
		public uint killScoreRequirementAfterPlayerBonus =>
			(uint)Mathf.CeilToInt(CurrentLevelConfig.killScoreRequirement / Mathf.Max(_levelScoreProgressMultiplier, 0.0001f));
		private float _levelScoreProgressMultiplier = 1f;

		public async UniTask InitRound()
		{
			// Ignores a second start while a round runs, so the state below is only reset between
			// rounds.
			if (RoundInProgress)
				return;

			var gameManager = MMSingleton<GameManager>.Instance;
			SelectedBiomeIndexAtRunStart = gameManager.BiomeSelection.SelectedBiome;
			_selectedBiomeAtRunStart = gameManager.BiomesConfig[SelectedBiomeIndexAtRunStart];
			LevelsInCurrentBiome = _selectedBiomeAtRunStart.Count;
			CurrentLevelIndex = 0;
			currentKillScore = 0;
			enemiesKilled = 0;
			levelProgressBarFilled = false;
			wasFinalBossKilled = false;
			bossDeathEndSequenceInProgress = false;
			_endRunRequested = false;
			IsExitingDungeon = false;
			IsTransitioningRoom = false;
			bossSpawned = null;
			// Must be replaced before BindHudResourceBank, so the HUD is handed the new inventory
			// rather than the last round's.
			resourcesCollectedInRound = new();

			// The dungeon is loaded and faded in before the player is instantiated, so the player
			// never appears in the kitchen.
			await MoveToDungeonInternal(destroyCancellationToken);

			Instantiate(_playerPrefab);
			BindHudResourceBank();
			// Reads the score multiplier now, because no stats-changed event may fire before the
			// first kill.
			OnStatsChanged();
			baseTimerSeconds = PlayerStatsManager.Instance.Stats.level.levelTimer;
			remainingTime = baseTimerSeconds;
			RunTime.Restart();
			// Created before RoundInProgress turns true, so LevelOverCancellationToken is valid
			// once listeners see the round as running.
			_levelOverCancellationTokenSource = new CancellationTokenSource();
			RoundInProgress = true;

			OnRunStarted?.Invoke();
			OnLevelStarted?.Invoke();
			SaveDataHandler.Instance.data.IncreaseAmountOfAttempts();
		}

		/// <summary>
		/// Keeps the previous multiplier when no PlayerStatsManager exists, instead of resetting
		/// it.
		/// </summary>
		private void OnStatsChanged()
		{
			if (PlayerStatsManager.Instance)
				_levelScoreProgressMultiplier = PlayerStatsManager.Instance.Stats.level.levelScoreProgressMultiplier;
		}

		protected override void Awake()
		{
			base.Awake();
			// These events are static and outlive this object, so each subscription is undone in
			// OnDestroy.
			IKillable.OnDeathStatic += OnEnemyDeath;
			PlayerHealthManager.OnPlayerDeath += OnPlayerDeath;
			ExitDoorManager.OnPlayerEnterDoor += OnPlayerEnterDoor;
			GameManager.OnGameplayScreenClosed += TurnOnTheLights;
			PlayerStatsManager.OnStatsChanged += OnStatsChanged;
		}

		private void OnDestroy()
		{
			IKillable.OnDeathStatic -= OnEnemyDeath;
			PlayerHealthManager.OnPlayerDeath -= OnPlayerDeath;
			ExitDoorManager.OnPlayerEnterDoor -= OnPlayerEnterDoor;
			GameManager.OnGameplayScreenClosed -= TurnOnTheLights;
			PlayerStatsManager.OnStatsChanged -= OnStatsChanged;
		}

		private async UniTask MoveToNextLevelInternal(CancellationToken cancellationToken)
		{
			// Only runs when OnPlayerEnterDoor has just set IsTransitioningRoom and the run has
			// not begun ending.
			if (!RoundInProgress
				|| IsExitingDungeon
				|| !IsTransitioningRoom)
				return;

			// Freezes RunTime so the hunger timer and run clock stop while the screen fades. The
			// index moves forward before the fade, so DuringLevelTransition listeners already see
			// the new level.
			RunTime.TimeScale = 0f;
			CurrentLevelIndex++;
			await ScreenTransition.Instance.Fade(0, 1, 0.3f, cancellationToken);

			// Level Initialization
			{
				// Rechecked after each await and event, because EndRun can fire meanwhile. A
				// failed check abandons the transition and clears IsTransitioningRoom.
				if (!CanContinueRoomTransition())
					return;

				DuringLevelTransition?.Invoke();

				if (!CanContinueRoomTransition())
					return;

				await ScreenTransition.Instance.Fade(1, 0, 0.3f, cancellationToken);
				if (!CanContinueRoomTransition())
					return;

			}

			RunTime.TimeScale = 1f;
			currentKillScore = 0;
			levelProgressBarFilled = false;

			// Passes 0 as the score gained, so kill-score listeners can refresh after the per-room
			// reset.
			OnKillScoreUpdated?.Invoke(0);

			// A new token source for the new room, because the previous one was cancelled on door
			// entry.
			_levelOverCancellationTokenSource = new CancellationTokenSource();
			IsTransitioningRoom = false;

			OnLevelStarted?.Invoke();
		}

		private async UniTask MoveToKitchenInternal(CancellationToken cancellationToken)
		{
			IsExitingDungeon = false;
			IsTransitioningRoom = false;
			ScreenTransition.SetInput(false);

			await ScreenTransition.Instance.Fade(0, 1, 0.5f, cancellationToken); // Fades in
			if (MMSingleton<GameplayUIManager>.HasInstance)
				MMSingleton<GameplayUIManager>.Current.MoveToUpgradeScreen();

			_dungeonObjects.SetActive(false);
			TurnOnTheLights();
			// The outro plays only once: the final boss was killed, the run was in the last biome,
			// and the cutscene has not been recorded as seen.
			if (wasFinalBossKilled
				&& CompletedLastBiome()
				&& !SaveDataHandler.Instance.data.GetSeenTutorial(OUTRO_CUTSCENE))
			{
				await PlayOutroCutscene(cancellationToken);
				SaveDataHandler.Instance.data.SetSeenTutorial(OUTRO_CUTSCENE);
			}

			_kitchenObjects.SetActive(true);
			ScreenTransition.SetInput(true);

			await ScreenTransition.Instance.Fade(1, 0, 0.5f, cancellationToken);
		}

		private async UniTask MoveToDungeonInternal(CancellationToken cancellationToken)
		{
			ScreenTransition.SetInput(false);
			await ScreenTransition.Instance.Fade(0, 1, 0.5f, cancellationToken);
			// Fades to black before the possibly slow Addressables load, so the swap from kitchen
			// to dungeon objects is hidden.
			await TryInstantiateDungeonAsync(cancellationToken);

			_kitchenObjects.SetActive(false);
			ApplyRunGlobalLightState();

			_dungeonObjects.SetActive(true);
			ScreenTransition.SetInput(true);
			await ScreenTransition.Instance.Fade(1, 0, 0.5f, cancellationToken);
			_MMFEndLevel.PlayFeedbacks();
		}

		private bool CanContinueRoomTransition()
		{
			if (RoundInProgress
				&& !IsExitingDungeon
				&& IsTransitioningRoom)
				return true;

			IsTransitioningRoom = false;
			return false;
		}


		/// <summary>
		/// Example: with four biomes configured, only index 3 counts as the last.
		/// </summary>
		bool CompletedLastBiome()
		{
			return SelectedBiomeIndexAtRunStart == MMSingleton<GameManager>.Instance.BiomesConfig.Count - 1;
		}

		void ApplyRunGlobalLightState()
		{
			if (_globalLight)
				_globalLight.gameObject.SetActive(!SelectedBiomeAtRunStart.turnOffTheLights);
		}


		private async UniTask<GameObject> TryInstantiateDungeonAsync(CancellationToken cancellationToken = default)
		{
			var biomeIndex = MMSingleton<GameManager>.Instance.BiomeSelection.SelectedBiome;

			// Reuses the live dungeon when the same biome is selected again. Otherwise the old
			// Addressables instance is released before a new one is made under _dungeon.
			if (_spawnedBiomeIndex == biomeIndex && _dungeonInstance)
				return _dungeonInstance;

			var biomesConfig = MMSingleton<GameManager>.Instance.BiomesConfig;
			if (_dungeonInstance)
				Addressables.ReleaseInstance(_dungeonInstance);
			_spawnedBiomeIndex = biomeIndex;

			return _dungeonInstance = await biomesConfig[biomeIndex].dungeonPrefab
				.InstantiateAsync(_dungeon.transform).ToUniTask(cancellationToken: cancellationToken);
		}

		private async UniTask PlayOutroCutscene(CancellationToken cancellationToken)
		{
			if (MMSingleton<BackgroundMusicController>.HasInstance)
				MMSingleton<BackgroundMusicController>.Current.StopAll();

			PauseMenu.Instance.gameObject.SetActive(false);

			// The fade feature is turned off so the cutscene is visible. The 1-second fade
			// afterward leaves the screen black for MoveToKitchenInternal's final fade-in.
			var cutscene = await _outroCutscene.LoadAssetAsync().ToUniTask(cancellationToken: cancellationToken);
			ScreenTransition.SetInput(true);
			ScreenTransition.Instance.FadeFeature.SetActive(false);
			await CutscenePlayer.CompleteCutscene(cutscene, cancellationToken);
			_outroCutscene.ReleaseAsset();
			await ScreenTransition.Instance.Fade(0, 1, 1, cancellationToken);

			PauseMenu.Instance.gameObject.SetActive(true);
			if (MMSingleton<BackgroundMusicController>.HasInstance)
				MMSingleton<BackgroundMusicController>.Current.FadeInKitchenMusic();
		}

		void BindHudResourceBank()
		{
			// Falls back to searching all viewers, inactive ones included, for one named "HUD
			// Resource Bank", and caches the first match.
			if (!_hudResourceBank)
				foreach (var resourceBankViewer in FindObjectsByType<ResourceBankViewer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
					if (resourceBankViewer.name == "HUD Resource Bank")
					{
						_hudResourceBank = resourceBankViewer;
						break;
					}

			if (_hudResourceBank)
				_hudResourceBank.View = new UnsafeResourceBankRef(ref resourcesCollectedInRound);
		}


		public void AddResource(Resource resource, ulong amount)
		{
			// Credits the player's inventory and the round tally. OnGainResource receives the
			// round tally, not the single amount.
			PlayerInventory.TryAddAndReveal(resource, amount);
			resourcesCollectedInRound[resource] += amount;
			OnGainResource?.Invoke(resourcesCollectedInRound);
		}


		private void OnEnemyDeath(IKillable killable)
		{
			// Only BasicEnemy deaths count toward the kill score and the kill total.
			if (killable is not BasicEnemy enemy)
				return;

			enemiesKilled++;

			MMSingleton<GameManager>.Instance.GameplayStatistics.RegisterEnemyKilled(enemy.Data);

			currentKillScore += enemy.Data.killScoreValue;

			OnKillScoreUpdated?.Invoke(enemy.Data.killScoreValue);
			// levelProgressBarFilled latches, so the door opens or the boss spawns once per room.
			// Example: with a requirement of 67 and kills worth 30, the third kill (90) fills the
			// bar.
			if (!levelProgressBarFilled
				&& currentKillScore >= killScoreRequirementAfterPlayerBonus)
			{
				levelProgressBarFilled = true;
				if (CurrentLevelIndex == LevelsInCurrentBiome - 1)
					SpawnBoss();
				else
					OnDoorOpened?.Invoke();
			}
		}

		void SpawnBoss()
		{
			// The boss appears at the active exit door, or at the world origin when no door
			// position is available.
			Vector2 bossSpawnPosition = ExitDoorManager.TryGetActiveDoorPosition(out Vector2 doorPosition)
				? doorPosition
				: Vector2.zero;

			bossSpawned = EnemyManager.Instance.SpawnEnemy(bossSpawnPosition, CurrentRunBiome.endBoss, CurrentRunBiome.endBossHealth);
			bossSpawned.AboutToDie += OnBossAboutToDie;
			bossSpawned.OnDeath += OnBossDeath;
		}

		private void OnBossAboutToDie()
		{
			if (bossSpawned)
				bossSpawned.AboutToDie -= OnBossAboutToDie;

			// Set before the death finishes, so Update stops the timer and EndRun ignores player
			// death or timeout for the rest of the boss sequence.
			wasFinalBossKilled = true;
			bossDeathEndSequenceInProgress = true;
			BossAboutToDie?.Invoke();
		}

		private void OnBossDeath(IKillable boss)
		{
			// Unsubscribes through the dying object itself, so the handlers are removed even if
			// bossSpawned no longer refers to it.
			boss.AboutToDie -= OnBossAboutToDie;
			boss.OnDeath -= OnBossDeath;
			bossDeathEndSequenceInProgress = true;

			BossDeath?.Invoke();
			EndRunAfterBossDeathDelay().Forget();
		}

		private async UniTaskVoid EndRunAfterBossDeathDelay()
		{
			float roomClearDelay = Mathf.Max(0f, bossDeathRoomClearDelay);
			if (roomClearDelay > 0f)
			{
				// Cancellations are suppressed, so EndRun is still reached with
				// completeBossDeathSequence set. That is the only call allowed past EndRun's
				// boss-sequence guard.
				await UniTask
					.WaitForSeconds(roomClearDelay, cancellationToken: destroyCancellationToken)
					.SuppressCancellationThrow();
			}

			await CollectBossDeathIngredients(destroyCancellationToken)
				.SuppressCancellationThrow();

			EndRun(completeBossDeathSequence: true).Forget();
		}

		private void OnPlayerEnterDoor()
		{
			// IsTransitioningRoom is set here and required by MoveToNextLevelInternal. It also
			// keeps repeated door triggers from starting a second transition.
			if (!RoundInProgress
				|| IsExitingDungeon
				|| IsTransitioningRoom
				|| _endRunRequested)
				return;

			IsTransitioningRoom = true;

			CancellationTokenExtensions.TryCancel(_levelOverCancellationTokenSource);
			OnPlayerEnteredDoor?.Invoke();
			MoveToNextLevel();
		}

		private void OnPlayerDeath()
		{
			EndRun().Forget();
		}

		void Update()
		{
			if (!RoundInProgress
				|| IsExitingDungeon
				|| IsTransitioningRoom
				|| _endRunRequested
				|| bossDeathEndSequenceInProgress)
				return;

			// Drains in scaled RunTime, so it stops while TimeScale is 0. Example: a 60-second
			// timer with a hunger multiplier of 1.5 lasts 40 seconds of run time.
			remainingTime -= RunTime.DeltaTime * SelectedBiomeAtRunStart.hungerDrainMultiplier;
			if (remainingTime < 0)
				EndRun().Forget();
		}


		/// <summary>
		/// Each pass rescans the pickups, starts collecting one random eligible drop without
		/// waiting for it, then waits. The wait shrinks by the multiplier down to the minimum, and
		/// all pickup tasks are awaited at the end. With the default values the wait goes 0.12,
		/// 0.0984, 0.0807 seconds and so on, and reaches the 0.015 floor after the eleventh pickup.
		/// </summary>
		private async UniTask CollectBossDeathIngredients(CancellationToken cancellationToken)
		{
			if (bossDeathIngredientCollectionStartDelay > 0f)
			{
				await UniTask.WaitForSeconds(
					bossDeathIngredientCollectionStartDelay,
					cancellationToken: cancellationToken);
			}

			float pickupDelay = Mathf.Max(0f, bossDeathIngredientCollectionInitialDelay);
			float minimumDelay = Mathf.Max(0f, bossDeathIngredientCollectionMinimumDelay);
			float delayMultiplier = Mathf.Clamp01(bossDeathIngredientCollectionDelayMultiplier);
			List<ResourceDrop> ingredientDrops = new();
			List<UniTask> pickupTasks = new();

			while (!cancellationToken.IsCancellationRequested
				&& TryGetRandomIngredientDrop(ingredientDrops, out var selectedDrop, out var hasRemainingDrops))
			{
				pickupTasks.Add(CollectBossDeathIngredient(selectedDrop, cancellationToken));

				// When the chosen drop was the only eligible one, the loop ends without waiting
				// again.
				if (!hasRemainingDrops)
					break;

				if (pickupDelay > 0f)
					await UniTask.WaitForSeconds(pickupDelay, cancellationToken: cancellationToken);

				pickupDelay = Mathf.Max(minimumDelay, pickupDelay * delayMultiplier);
			}

			if (pickupTasks.Count > 0)
				await UniTask.WhenAll(pickupTasks);
		}

		private static async UniTask CollectBossDeathIngredient(ResourceDrop selectedDrop, CancellationToken cancellationToken)
		{
			// Drops can be grabbed or deactivated between selection and this check, and a drop
			// that is still pending may be picked again. This guard skips those cases.
			if (!selectedDrop
				|| !selectedDrop.gameObject.activeSelf
				|| selectedDrop.Grabbed)
				return;

			var playerPickupManager = MMSingleton<PlayerManager>.HasInstance
				? MMSingleton<PlayerManager>.Instance.GetComponentInChildren<Progression.PlayerPickupManager>()
				: null;

			// Without a PlayerPickupManager, the drop is flagged as grabbed and picked up at once,
			// without the pan animation.
			if (playerPickupManager)
				await playerPickupManager.PickupWorldWithPanAsync(selectedDrop, cancellationToken);
			else
			{
				selectedDrop.Grabbed = true;
				selectedDrop.Pickup();
			}
		}

		private static bool TryGetRandomIngredientDrop(List<ResourceDrop> ingredientDrops, out ResourceDrop selectedDrop, out bool hasRemainingDrops)
		{
			ingredientDrops.Clear();
			selectedDrop = null;
			hasRemainingDrops = false;

			if (!PickupsManager.Instance)
				return false;

			foreach (var value in PickupsManager.Instance.Values)
				if (value is ResourceDrop resourceDrop
					&& resourceDrop.gameObject.activeSelf
					&& !resourceDrop.Grabbed
					&& resourceDrop.Resource
					&& ShouldCollectOnBossDeath(resourceDrop.Resource.Type))
					ingredientDrops.Add(resourceDrop);

			if (ingredientDrops.Count <= 0)
				return false;

			var selectedIndex = UnityEngine.Random.Range(0, ingredientDrops.Count);
			selectedDrop = ingredientDrops[selectedIndex];
			// True only when other eligible drops exist besides the one selected.
			hasRemainingDrops = ingredientDrops.Count > 1;
			return true;
		}

		private static bool ShouldCollectOnBossDeath(ResourceType resourceType)
		{
			return resourceType == ResourceType.Ingredient
				|| resourceType == ResourceType.SecondaryCurrency;
		}


		public int GetCurrentLevelIndexBaseOf1()
		{
			return CurrentLevelIndex + 1;
		}

		void MoveToNextLevel()
		{
			// Does nothing in the last room, where the boss appears instead of a further level.
			if (CurrentLevelIndex < LevelsInCurrentBiome - 1)
				MoveToNextLevelInternal(destroyCancellationToken).Forget();
		}

		public void ReturnToKitchen()
		{
			MoveToKitchenInternal(destroyCancellationToken).Forget();
		}

		public void EndRunExternal()
		{
			EndRun().Forget();
		}


		/// <summary>
		/// Runs once per round. Calls from player death, the timer or outside are ignored while the
		/// boss death sequence is in progress, until that sequence calls with
		/// completeBossDeathSequence.
		/// </summary>
		private async UniTaskVoid EndRun(bool completeBossDeathSequence = false)
		{
			if (!RoundInProgress
				|| _endRunRequested)
				return;

			if (bossDeathEndSequenceInProgress && !completeBossDeathSequence)
				return;

			_endRunRequested = true;

			IsExitingDungeon = true;
			IsTransitioningRoom = false;
			if (bossSpawned)
			{
				bossSpawned.AboutToDie -= OnBossAboutToDie;
				bossSpawned.OnDeath -= OnBossDeath;
			}


			RoundInProgress = false;
			bossDeathEndSequenceInProgress = false;
			CancellationTokenExtensions.TryCancel(_levelOverCancellationTokenSource);
			OnRunEnded?.Invoke();
			RunTime.TimeScale = 0;
			// The delay runs on UniTask's Unity clock, not RunTime, so zeroing RunTime.TimeScale
			// does not stall it.
			await UniTask.Delay(1_000, cancellationToken: destroyCancellationToken);

			// Dies a bit later so it is hidden
			_deathScreenResourceBank.View = new UnsafeResourceBankRef(ref resourcesCollectedInRound);
			// RunTime.Time excludes the time spent while TimeScale was 0, such as room
			// transitions.
			RoundStatistics = new RoundStatistics(resourcesCollectedInRound, enemiesKilled, RunTime.Time,
				MMSingleton<WeaponDamageTracker>.HasInstance
					? MMSingleton<WeaponDamageTracker>.Instance.LastCompletedRunBreakdown
					: default);

			MMSingleton<GameplayUIManager>.Instance.ShowDeathScreen();

			// Killing the final boss unlocks the biome after the one this run started in.
			if (wasFinalBossKilled)
				MMSingleton<GameManager>.Instance.UnlockNextBiome(SelectedBiomeIndexAtRunStart);
		}

		void TurnOnTheLights()
		{
			// Don't turn on the lights while the dungeon is active
			if (_dungeonInstance && _dungeonInstance.activeInHierarchy)
				return;

			_globalLight.gameObject.SetActive(true);
		}
	}
}
