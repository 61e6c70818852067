/*
 * Keeps the kitchen's upgrade screen and level-select panel in step with player input. Each toggle
 * shows or hides a panel and adjusts a shared counter; while the counter is above zero,
 * InputListener is disabled. Start and the gameplay-screen-closed event reset the kitchen: both
 * panels are hidden, the counter goes to zero, and OnUpgradeScreenClosed fires. Pressing E closes
 * whichever panel is open, but only if it was not toggled within the last 0.05 seconds. A run
 * start hides both panels without touching the counter.
 */
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace JalteRio.ChefKnight
{
    public class KitchenUIManager : MMSingleton<KitchenUIManager>
    {
        [SerializeField] private RectTransform _upgradeScreen;
        [SerializeField] private RectTransform _levelSelectionPanel;
        public bool IsUpgradeScreenActive => _upgradeScreen.gameObject.activeSelf;
        public bool IsLevelSelectPanelActive => _levelSelectionPanel.gameObject.activeSelf;

        public static event UnityAction OnUpgradeScreenClosed;

        private float lastUpgradeScreenToggleTime;
        private float lastLevelSelectToggleTime;
        /// <summary>
        /// Counts how many panels are currently blocking input; the setter is the only place
        /// InputListener is turned on or off.
        /// </summary>
        private uint _inputDisablingCounter = 0;
        public uint InputDisablingCounter
        {
            get => _inputDisablingCounter;
            set
            {
                // In C#'s default unchecked arithmetic, a decrement from 0 wraps to uint.MaxValue;
                // that value is caught here and stored as 0 instead.
                if (value == uint.MaxValue) value = 0;
                _inputDisablingCounter = value;
                InputListener.Instance.enabled = _inputDisablingCounter == 0;
            }
        }


        void Start()
        {
            // Resets to the closed state before subscribing, so the kitchen starts with no panel
            // open and input enabled.
            ReturnToTheKitchen();
            GameManager.OnGameplayScreenClosed += ReturnToTheKitchen;
            RunManager.OnRunStarted += OnRunStarted;
        }

        private void OnDestroy()
        {
            GameManager.OnGameplayScreenClosed -= ReturnToTheKitchen;
            RunManager.OnRunStarted -= OnRunStarted;
        }

        void ReturnToTheKitchen()
        {
            _upgradeScreen.gameObject.SetActive(false);
            _levelSelectionPanel.gameObject.SetActive(false);
            // Assigns rather than decrements, so input comes back even if the toggles and the
            // counter have drifted apart.
            InputDisablingCounter = 0;
            OnUpgradeScreenClosed?.Invoke();
        }

        /// <summary>
        /// Relevant input event must invoke this function
        /// This should be called when the player is in the kitchen
        /// </summary>
        public void ToggleUpgradesPanel()
        {
            // While the pause menu or a task panel is open, toggling is ignored and the counter
            // stays unchanged.
            if (PauseMenu.Instance.IsOpen || TaskFlowController.Instance.IsTaskPanelOpen) return;

            _upgradeScreen.gameObject.SetActive(!_upgradeScreen.gameObject.activeSelf);
            // Opening adds one to the counter and closing removes one, so with both panels open it
            // reads 2 and input returns only after both close.
            if (_upgradeScreen.gameObject.activeSelf) InputDisablingCounter++;
            else InputDisablingCounter--;

            if (!(_upgradeScreen.gameObject.activeSelf))
                OnUpgradeScreenClosed?.Invoke();
            // TryClosingUpgradePanel compares against this time, so the same press that opened the
            // panel cannot also close it.
            lastUpgradeScreenToggleTime = Time.time;
        }

        /// <summary>
        /// Relevant input event must invoke this function
        /// This should be called when the player is in the kitchen
        /// </summary>
        public void ToggleLevelSelectPanel()
        {
            if (PauseMenu.Instance.IsOpen || TaskFlowController.Instance.IsTaskPanelOpen) return;
            _levelSelectionPanel.gameObject.SetActive(!_levelSelectionPanel.gameObject.activeSelf);
            if (_levelSelectionPanel.gameObject.activeSelf) InputDisablingCounter++;
            else InputDisablingCounter--;
            lastLevelSelectToggleTime = Time.time;
        }

        private void Update()
        {
            if (Keyboard.current != null && Keyboard.current.eKey.wasPressedThisFrame)
            {
                TryClosingUpgradePanel();
                TryClosingLevelSelectPanel();
            }
        }

        public void TryClosingUpgradePanel()
        {
            // The panel closes only when it is open and more than 0.05 seconds have passed since
            // its last toggle; it goes through the toggle so the counter and event stay
            // consistent.
            if (_upgradeScreen.gameObject.activeSelf && Time.time - lastUpgradeScreenToggleTime > 0.05f)
            {
                ToggleUpgradesPanel();
            }
        }

        public void TryClosingLevelSelectPanel()
        {
            if (_levelSelectionPanel.gameObject.activeSelf && Time.time - lastLevelSelectToggleTime > 0.05f)
            {
                ToggleLevelSelectPanel();
            }
        }

        private void OnRunStarted()
        {
            // Hides the panels directly, so InputDisablingCounter and OnUpgradeScreenClosed are
            // left as they were.
            _upgradeScreen.gameObject.SetActive(false);
            _levelSelectionPanel.gameObject.SetActive(false);
        }
    }
}
