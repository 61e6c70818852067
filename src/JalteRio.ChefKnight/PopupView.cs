/*
 * Displays one popup in three modes: a completed task, a newly assigned task and an unlocked
 * recipe. Each Show method waits an optional real-time delay and waits for the pause menu to
 * close. It then fills the shared title, objective and icon widgets, switches the panels for its
 * mode and plays MMF_Player feedbacks. The task modes wait for the OK button, which either runs
 * the stored callback or calls Hide. The recipe mode hides the button and closes itself once its
 * reveal feedback ends. While a task popup is open, it holds one increment of the kitchen UI's
 * input-disabling counter and releases it when the popup closes or is disabled.
 */
using System;
using Cysharp.Threading.Tasks;
using JalteRio.ChefKnight.UI;
using JalteRio.Utils.Extensions;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace JalteRio.ChefKnight
{
    public sealed class PopupView : MonoBehaviour
    {
        private static readonly Vector3 VisibleScale = Vector3.one;
        private static readonly Vector3 HiddenScale = Vector3.zero;

        [SerializeField]
        private GameObject _root;

        [Header("Tasks"), SerializeField]
        private GameObject _taskParent;
        [SerializeField]
        private Image _objectiveIcon;
        [SerializeField]
        private LocalizeStringEvent _titleText;
        [SerializeField]
        private LocalizeStringEvent _objectiveText;

        [Header("New Task Popup"), SerializeField]
        private GameObject _newTaskParent;
        [SerializeField]
        private GameObject _newTaskCurrencyRewardParent;
        [SerializeField]
        private LocalizedString _newTaskString;
        [SerializeField]
        private LocalizedString _acceptString;

        [Header("Task Complete Popup"), SerializeField]
        private GameObject _taskCompleteCurrencyRewardParent;
        [SerializeField]
        private LocalizedString _taskCompleteString;
        [SerializeField]
        private LocalizedString _okText;

        [Header("Recipe Unlocked"), SerializeField]
        private GameObject _recipeUnlockedParent;
        [SerializeField]
        private Transform _recipeIconParent;
        [SerializeField]
        private Transform _recipeTextParent;
        [SerializeField]
        private SpriteRenderer _recipeIcon;
        [SerializeField]
        private LocalizeStringEvent _recipeName;

        [Header("UI"), SerializeField]
        private Button _okButton;
        [SerializeField]
        private LocalizeStringEvent _okButtonText;

        [Header("Feedbacks"), SerializeField]
        private MMF_Player _mmfOnAppear;

        [Header("Feedbacks"), SerializeField]
        private MMF_Player _mmfOnDisappear;

        [Header("Feedbacks"), SerializeField]
        private MMF_Player _mmfOnNewRecipe;

        [Header("Feedbacks"), SerializeField]
        private MMF_Player _mmfOnTaskCompleteJingle;

        [Header("Feedbacks"), SerializeField]
        private MMF_Player _mmfOnNewTaskJingle;

        /// <summary>
        /// Callback for the next OK click; the Show methods set or clear it, and OnOkClicked takes
        /// and clears it before running it, so each stored callback fires at most once.
        /// </summary>
        private Action _onOk;
        /// <summary>
        /// True while this popup holds its single increment of
        /// KitchenUIManager.InputDisablingCounter, so acquire and release never count twice.
        /// </summary>
        private bool _inputLocked;

        /// <summary>
        /// True only when both the root and this object are active in the hierarchy; ShowNewTask
        /// reads it to decide whether to replay the appear feedback.
        /// </summary>
        public bool IsVisible => _root && _root.activeInHierarchy && gameObject.activeInHierarchy;
        public event UnityAction OnTaskPopupClosed;

        private void Awake()
        {
            _okButton.onClick.AddListener(OnOkClicked);
        }

        /// <summary>
        /// Also runs when SetPopupVisible(false) deactivates this object, so every hide path stops
        /// the feedbacks and gives back the input lock.
        /// </summary>
        private void OnDisable()
        {
            StopAnimatedFeedbacks();
            ReleaseInputLock();
        }

        public async UniTaskVoid ShowTaskComplete(TaskInstance taskInstance, Action onOk, float delay = 0f, System.Threading.CancellationToken cancellationToken = default)
        {
            StopAnimatedFeedbacks();
            // Deactivating the object first runs OnDisable, which drops any earlier input lock
            // before this popup takes a new one.
            SetPopupVisible(false);
            if (delay > 0f)
            {
                await UniTask.Delay(TimeSpan.FromSeconds(delay), DelayType.Realtime, cancellationToken: cancellationToken);
            }
            // Nothing is shown until the pause menu reports that it has closed.
            await PauseMenu.Instance.WaitUntillClose(cancellationToken);
            _onOk = onOk;
            SetPopupVisible(true);

            _okButton.gameObject.SetActive(true);
            _okButton.interactable = true;

            ResetAnimatedState();
            _mmfOnAppear.PlayFeedbacks();
            _mmfOnTaskCompleteJingle.PlayFeedbacks();

            if (_titleText)
            {
                SetLocalizedText(_titleText, _taskCompleteString);
            }

            _objectiveText.gameObject.SetActive(true);
            // The objective is plain text, so the localize component is disabled and its update
            // event is fed directly.
            SetDirectText(_objectiveText, taskInstance.GetObjectiveText());

            var icon = taskInstance.GetIcon();
            // A missing icon hides the image instead of showing an empty sprite.
            _objectiveIcon.gameObject.SetActive(icon);
            _objectiveIcon.sprite = icon ? icon : null;

            _newTaskParent.SetActive(false);
            _taskCompleteCurrencyRewardParent.SetActive(true);

            SetLocalizedText(_okButtonText, _okText);

            AcquireInputLock();
        }

        public async UniTaskVoid ShowNewTask(TaskInstance taskInstance, Sprite objectiveIcon, float delay = 0f, System.Threading.CancellationToken cancellationToken = default)
        {
            // If the popup is already showing, as when an OK callback chains to this method, it
            // stays up and only the jingle plays; otherwise it is hidden and later shown again
            // with the appear feedback.
            bool wasVisible = IsVisible;
            if (!wasVisible)
            {
                StopAnimatedFeedbacks();
                SetPopupVisible(false);
            }

            if (delay > 0f)
            {
                await UniTask.Delay(TimeSpan.FromSeconds(delay), DelayType.Realtime, cancellationToken: cancellationToken);
            }
            await PauseMenu.Instance.WaitUntillClose(cancellationToken);
            StopAnimatedFeedbacks();
            if (!wasVisible)
            {
                SetPopupVisible(true);
                ResetAnimatedState();
                _mmfOnAppear.PlayFeedbacks();
            }
            else
            {
                ResetAnimatedState();
            }
            _mmfOnNewTaskJingle.PlayFeedbacks();
            // No callback is stored, so OK on a new task falls through to Hide.
            _onOk = null;

            _okButton.gameObject.SetActive(true);
            _okButton.interactable = true;

            if (_titleText)
            {
                SetLocalizedText(_titleText, _newTaskString);
            }

            _objectiveText.gameObject.SetActive(true);
            SetDirectText(_objectiveText, taskInstance.GetObjectiveText());

            _objectiveIcon.gameObject.SetActive(objectiveIcon);
            _objectiveIcon.sprite = objectiveIcon ? objectiveIcon : null;

            _newTaskParent.SetActive(true);
            // Unlike the completed-task mode, this mode shows the new-task panel with its own
            // reward group and hides the completion reward.
            _newTaskCurrencyRewardParent.SetActive(true);
            _taskCompleteCurrencyRewardParent.SetActive(false);

            SetLocalizedText(_okButtonText, _acceptString);

            AcquireInputLock();
        }

        public async UniTaskVoid ShowRecipeUnlocked(Economy.Recipe recipe, Action onOk = null, float delay = 0f, System.Threading.CancellationToken cancellationToken = default)
        {
            if (!recipe)
            {
                return;
            }

            StopAnimatedFeedbacks();
            SetPopupVisible(false);
            if (delay > 0f)
            {
                await UniTask.Delay(TimeSpan.FromSeconds(delay), DelayType.Realtime, cancellationToken: cancellationToken);
            }
            await PauseMenu.Instance.WaitUntillClose(cancellationToken);
            _onOk = onOk;
            SetPopupVisible(true);
            // Prepares the recipe panel with the icon and text scaled to zero; the interactable
            // flag this call sets is overridden right after, when the button is hidden.
            ResetAnimatedState(prepareRecipeReveal: true);
            _okButton.gameObject.SetActive(false);
            _okButton.interactable = false;

            _mmfOnTaskCompleteJingle.PlayFeedbacks();

            _objectiveText.gameObject.SetActive(recipe.RecipeName != null);
            SetLocalizedText(_objectiveText, recipe.RecipeName);

            _newTaskParent.SetActive(false);
            _taskCompleteCurrencyRewardParent.SetActive(false);

            SetLocalizedText(_recipeName, recipe.RecipeName);
            _recipeIcon.sprite = recipe.Icon;

            // The reveal player is initialized before it plays, and one frame passes after the
            // panel is activated before the feedback runs.
            _mmfOnNewRecipe.Initialization(true);

            await UniTask.NextFrame(cancellationToken);
            await _mmfOnNewRecipe.PlayFeedbacksUniTask();

            // Restores the task panel and the default OK label so that the next task popup starts
            // from its normal state.
            ResetAnimatedState();
            SetLocalizedText(_okButtonText, _okText);
            // The callback is read before CloseImmediately, which clears _onOk, and runs only
            // after the popup has closed.
            var action = _onOk;
            CloseImmediately();
            action?.Invoke();
        }

        public async UniTask Hide()
        {
            // Ignored while the popup is appearing or already disappearing, so repeated calls do
            // not restart the disappear feedback and a hide cannot cut the appear feedback short.
            if (_mmfOnAppear.IsPlaying || _mmfOnDisappear.IsPlaying)
            {
                return;
            }

            await _mmfOnDisappear.PlayFeedbacksUniTask();
            StopAnimatedFeedbacks();
            SetPopupVisible(false);
            _onOk = null;
            ReleaseInputLock();
            OnTaskPopupClosed?.Invoke();
        }

        private void OnOkClicked()
        {
            // Clicks during the appear feedback or the recipe feedback are dropped.
            if (_mmfOnAppear.IsPlaying || _mmfOnNewRecipe.IsPlaying)
            {
                return;
            }
            // Disabling the button and clearing _onOk before the call stops a double click from
            // running the callback twice; the popup stays visible while the callback runs, so a
            // chained ShowNewTask sees it as visible.
            _okButton.interactable = false;
            var action = _onOk;
            _onOk = null;

            if (action != null)
            {
                action();
                return;
            }

            // With no callback, the popup animates out.
            Hide().Forget();
        }

        private void CloseImmediately()
        {
            StopAnimatedFeedbacks();
            SetPopupVisible(false);
            _onOk = null;
            ReleaseInputLock();
            OnTaskPopupClosed?.Invoke();
        }

        private void SetPopupVisible(bool visible)
        {
            if (_root)
            {
                _root.SetActive(visible);
            }

            // Deactivating this object runs OnDisable, which stops the feedbacks and releases the
            // input lock.
            gameObject.SetActive(visible);
            if (visible)
            {
                transform.localScale = VisibleScale;
            }
        }

        private void AcquireInputLock()
        {
            if (_inputLocked)
            {
                return;
            }

            // Without a UI manager no lock is recorded, so a later release does nothing.
            var uiManager = KitchenUIManager.TryGetInstance();
            if (!uiManager)
            {
                return;
            }

            uiManager.InputDisablingCounter++;
            _inputLocked = true;
        }

        private void ReleaseInputLock()
        {
            if (!_inputLocked)
            {
                return;
            }

            var uiManager = KitchenUIManager.TryGetInstance();
            if (uiManager)
            {
                // The counter is never decremented below zero.
                if (uiManager.InputDisablingCounter > 0)
                {
                    uiManager.InputDisablingCounter--;
                }

                // When the upgrade screen is not active, any count left after this popup's own
                // decrement is also set to zero, which drops the increments of other holders.
                if (!uiManager.IsUpgradeScreenActive && uiManager.InputDisablingCounter > 0)
                {
                    uiManager.InputDisablingCounter = 0;
                }
            }

            _inputLocked = false;
        }

        /// <summary>
        /// Switches between the task panel and the recipe panel; for a recipe reveal the icon and
        /// text parents start at zero scale, otherwise at full scale, and the OK button is made
        /// interactable in both cases.
        /// </summary>
        private void ResetAnimatedState(bool prepareRecipeReveal = false)
        {
            transform.localScale = VisibleScale;
            _okButton.interactable = true;
            _taskParent.SetActive(!prepareRecipeReveal);
            _recipeUnlockedParent.SetActive(prepareRecipeReveal);

            if (_recipeIconParent)
            {
                _recipeIconParent.localScale = prepareRecipeReveal ? HiddenScale : VisibleScale;
            }

            if (_recipeTextParent)
            {
                _recipeTextParent.localScale = prepareRecipeReveal ? HiddenScale : VisibleScale;
            }
        }

        private void StopAnimatedFeedbacks()
        {
            StopFeedback(_mmfOnAppear);
            StopFeedback(_mmfOnDisappear);
            StopFeedback(_mmfOnNewRecipe);
        }

        private static void StopFeedback(MMF_Player player)
        {
            // Skips players that are unassigned or destroyed.
            if (!player)
            {
                return;
            }

            player.StopFeedbacks();
        }

        private static void SetLocalizedText(LocalizeStringEvent target, LocalizedString localizedString)
        {
            if (!target)
            {
                return;
            }

            // Re-enables a component that SetDirectText turned off, so the localized string can
            // update it again.
            if (!target.enabled)
            {
                target.enabled = true;
            }

            target.StringReference = localizedString;
            target.RefreshString();
        }

        private static void SetDirectText(LocalizeStringEvent target, string text)
        {
            if (!target)
            {
                return;
            }

            // Disabled so the localized string reference cannot overwrite the raw text later; null
            // is shown as an empty string.
            target.enabled = false;
            target.OnUpdateString.Invoke(text ?? string.Empty);
        }
    }
}
