/*
 * Singleton that toggles the pause menu from the Pause input action or the back button. Each
 * toggle first yields to an open task panel or system prompt. Otherwise it closes one other open
 * panel per press: upgrade screen, level select, recipe selector, then tutorial popup. Only when
 * none of these is open does it flip the menu, set timeScale to 0 or 1, toggle the outline feature
 * and disable or enable the Player input map. It then raises the open or close event. The
 * extension method lets callers await the menu's closing.
 */
using System.Threading;
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using MoreMountains.Tools;
using JalteRio.ChefKnight.IO;
using JalteRio.Utils.Outline;
using Cysharp.Threading.Tasks;

namespace JalteRio.ChefKnight.UI
{
    /// <summary>
    /// Controls pausing & closing all other panels.
    /// </summary>
    public class PauseMenu : MonoBehaviour
    {
        public static PauseMenu Instance { get; private set; }
        public bool IsOpen => _pauseMenu.activeSelf;
        public event Action OnOpenMenu;
        public event Action OnCloseMenu;
        [SerializeField]
        private GameObject _pauseMenu;
        [SerializeField]
        private Button _endLevelButton;
        [SerializeField]
        private JumpFloodOutlineFeature _outlineFeature;

        private InputListener _input;

        private void Awake()
        {
            _input = InputListener.Instance;
            if (!TryRegisterSingleton())
                return;

            // Only the registered instance subscribes, which matches the Instance check before
            // unsubscribing in OnDestroy.
            _input.Pause.performed += OnPauseInput;
        }

        private void OnDestroy()
        {
            if (Instance != this)
                return;

            Instance = null;
            // Unity's null check covers an InputListener that has already been destroyed during
            // teardown.
            if (_input)
                _input.Pause.performed -= OnPauseInput;
            // If the menu is destroyed while open, Player input is re-enabled so the player is not
            // left without controls.
            if (_input && _pauseMenu && _pauseMenu.activeSelf)
                _input.Player.Enable();
        }

        private void OnOpen()
        {
            _input.Player.Disable();
            OnOpenMenu?.Invoke();
        }

        private void OnClose()
        {
            _input.Player.Enable();
            if (TooltipController.Instance) TooltipController.Instance.Hide();
            OnCloseMenu?.Invoke();
        }

        public void BackButtonCallback()
        {
            TogglePause();
        }

        public void EndLevelButtonCallback()
        {
            // Ending a run is ignored unless a round is in progress. Otherwise the run ends and
            // the following toggle closes the menu.
            if (!MMSingleton<RunManager>.Instance.RoundInProgress) return;

            MMSingleton<RunManager>.Instance.EndRunExternal();
            TogglePause();
        }

        private void TogglePause()
        {
            // Input still arrives while this object is inactive, so it is dropped here.
            if (!gameObject.activeSelf)
                return;
            var taskFlow = MMSingleton<TaskFlowController>.TryGetInstance();
            if (taskFlow && taskFlow.IsTaskPanelOpen)
                return;
            if (SystemPrompt.IsOpen)
                return;

            // Closing another panel uses up the press. For example, with the recipe selector open
            // and the menu closed, the first press closes the selector and a second press opens
            // the pause menu.
            if (TryClosingCurrentlyActivePanel()) return;

            var enable = !_pauseMenu.activeSelf;
            _pauseMenu.SetActive(enable);
            // The end-level button's visibility is refreshed from the round state on every toggle.
            _endLevelButton.gameObject.SetActive(MMSingleton<RunManager>.Instance.RoundInProgress);
            Time.timeScale = enable ? 0 : 1;
            _outlineFeature.SetActive(!enable);
            if (enable) OnOpen();
            else OnClose();
        }

        /// <summary>
        /// Checks the panels in a fixed priority order and closes at most one. Returns true only if
        /// it closed one.
        /// </summary>
        public bool TryClosingCurrentlyActivePanel()
        {
            var kitchenUIManager = MMSingleton<KitchenUIManager>.TryGetInstance();
            if (kitchenUIManager && kitchenUIManager.IsUpgradeScreenActive)
            {
                kitchenUIManager.TryClosingUpgradePanel();
                return true;
            }

            if (kitchenUIManager && kitchenUIManager.IsLevelSelectPanelActive)
            {
                kitchenUIManager.TryClosingLevelSelectPanel();
                return true;
            }

            var recipeSelector = MMSingleton<RecipeSelector>.TryGetInstance();
            if (recipeSelector && recipeSelector.IsOpen)
            {
                recipeSelector.ForceClosePanel();
                return true;
            }

            var popupManager = PopupManager.Instance;
            if (popupManager && popupManager.Active)
            {
                popupManager.Active.CloseTutorial();
                return true;
            }

            return false;
        }

        private void OnPauseInput(InputAction.CallbackContext _)
            => TogglePause();

        private bool TryRegisterSingleton()
        {
            var success = Instance == null;
            if (success)
            {
                Instance = this;
                return success;
            }

            // A duplicate removes only this component, not its GameObject, and returns false so
            // Awake skips subscribing.
            Destroy(this);
            return success;
        }
    }

    public static class PauseMenuExtensions
    {
        /// <summary>
        /// Completes when the menu is closed or the PauseMenu has been destroyed.
        /// </summary>
        public static UniTask WaitUntillClose(this PauseMenu pauseMenu,
                CancellationToken cancellationToken = default)
            => UniTask.WaitUntil(pauseMenu, pm => !pm || !pm.IsOpen,
                    cancellationToken: cancellationToken);
    }
}
