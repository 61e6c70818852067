/*
 * Runs the main menu's new game, continue and quit buttons. Continue is shown only while a save
 * exists or can be migrated. New game asks for confirmation through TextBox before it wipes an
 * existing save. Every transition is stored in one preserved UniTask field, and no new one starts
 * while that task is pending, so repeated clicks cannot launch two transitions. A new game fades
 * to black, loads the start cutscene and preloads scene 1 with activation held back, plays the
 * cutscene, then lets the scene activate and fades back in.
 */
using System.Threading;
using AYellowpaper.SerializedCollections;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.SceneManagement;
using Cysharp.Threading.Tasks;
using MoreMountains.Tools;
using LitMotion;
using LitMotion.Extensions;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.Visuals;

namespace JalteRio.ChefKnight.UI
{
    public class MainMenuButtons : MonoBehaviour
    {
        [SerializeField]
        private GameObject _ui;
        [SerializeField]
        private AudioSource _backgroundMusic;

        [SerializeField]
        private GameObject _hideDuringCutscene;
        [SerializeField]
        private GameObject _continue;
        [SerializeField]
        private GameObject newGame;
        [SerializeField]
        private LocalizedString _startGameTitle;
        [SerializeField]
        private LocalizedString _startGameBody;

        [SerializeField]
        private AssetReferenceGameObject _startCutscene;
        /// <summary>
        /// Holds the running new-game or continue task. Preserve lets its Status be read more than
        /// once after it completes. A default UniTask already counts as completed, so the first
        /// click passes the pending checks.
        /// </summary>
        private UniTask _existingTask;

        /// <summary>
        /// Runs on every enable, so the continue button matches the save state each time the menu
        /// becomes active.
        /// </summary>
        private void OnEnable() => RefreshButtonsState();

        private void RefreshButtonsState() => _continue.SetActive(SaveExists());

        public void NewGame()
        {
            // When a save is present, the dialog's accept callback does the reset and start, and
            // it repeats the pending check there.
            if (SaveExists())
            {
                TextBox.Instance.Show(_startGameTitle, _startGameBody,
                        DeleteExistingSaveAndStartNewGame);
                return;
            }

            if (_existingTask.Status == UniTaskStatus.Pending)
                return;

            SaveDataHandler.Instance.Init();
            _existingTask = NewGameAsync(_startCutscene, _ui, _backgroundMusic,
                    _hideDuringCutscene, Application.exitCancellationToken).Preserve();
        }

        public void Continue()
        {
            // The || short-circuits, so TryLoad runs only when no transition is pending. A failed
            // load leaves the menu as it is.
            if (_existingTask.Status == UniTaskStatus.Pending
                || !SaveDataHandler.Instance.TryLoad())
                return;

            _existingTask = ContinueGameAsync(Application.exitCancellationToken).Preserve();
        }

        public void ExitGame() => Application.Quit();

        private static bool SaveExists()
                => SaveDataHandler.Instance.SaveExistsOrCanBeMigrated();

        private void DeleteExistingSaveAndStartNewGame()
        {
            if (_existingTask.Status == UniTaskStatus.Pending)
                return;

            SaveDataHandler.Instance.ResetProgress();
            _existingTask = NewGameAsync(_startCutscene, _ui, _backgroundMusic,
                    _hideDuringCutscene, Application.exitCancellationToken).Preserve();
        }

        private static async UniTask ContinueGameAsync(CancellationToken cancellationToken)
        {
            // Scene index 1 is the same scene that NewGameAsync preloads.
            await ScreenTransition.Instance.MoveScene(1, 1f, cancellationToken);
        }

        private static async UniTask NewGameAsync(AssetReferenceGameObject cutscene,
                GameObject ui, AudioSource backgroundMusic, GameObject hideDuringCutscene,
                CancellationToken cancellationToken)
        {
            // The fade is started here but awaited later, so the cutscene load and the scene
            // preload run while the screen darkens.
            var fade = ScreenTransition.Instance.Fade(0, 1, 1f, cancellationToken);

            var loadCutscene = await cutscene.LoadAssetAsync().ToUniTask(
                cancellationToken: cancellationToken);
            var loadGame = SceneManager.LoadSceneAsync(1);
            // Holding activation keeps the game scene from replacing the menu until the cutscene
            // ends. Unity stops reporting progress at 0.9 while activation is held, which is why
            // the wait further down targets 0.9.
            loadGame.allowSceneActivation = false;

            await fade;
            // The UI is removed only after the screen is fully black, so its removal is never
            // seen.
            if (ui) Destroy(ui);
            // The music fade is fire-and-forget and overlaps the cutscene. The realtime scheduler
            // keeps it running even when timeScale is 0.
            if (backgroundMusic)
                LMotion.Create(backgroundMusic.volume, 0, 1f)
                        .WithScheduler(MotionScheduler.UpdateRealtime)
                        .BindToVolume(backgroundMusic)
                        .ToUniTask(cancellationToken).Forget();

            // The fade overlay is switched off so the cutscene is visible behind it.
            ScreenTransition.Instance.FadeFeature.SetActive(false);
            if (hideDuringCutscene) hideDuringCutscene.SetActive(false);
            await CutscenePlayer.CompleteCutscene(loadCutscene, cancellationToken);
            // The cutscene asset is released once the cutscene completes, before the game scene is
            // activated.
            cutscene.ReleaseAsset();
            await loadGame.WaitForProgress(0.9f, cancellationToken: cancellationToken);
            loadGame.allowSceneActivation = true;
            // After activation, the screen fades from black back to clear over the new scene.
            await ScreenTransition.Instance.Fade(1, 0, 1f, cancellationToken);
        }
    }
}
