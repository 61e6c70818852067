/*
 * Shows the TaskManager's active task in the HUD: objective text, progress text, icon, progress
 * bar and reward markers. Setting View binds a manager and refreshes the view, and OnEnable
 * refreshes as well. The view hides itself when there is no manager or no active task. It plays
 * its appear feedback each time it goes from hidden to shown.
 */
using JalteRio.Utils;
using LitMotion.Extensions;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI
{
    public sealed class TaskHUDView : MonoBehaviour, IViewAble<TaskManager>
    {
        [SerializeField] private LocalizeStringEvent _descriptionText;
        [SerializeField] private TMP_Text _progressText;
        [SerializeField] private Image _icon;
        [SerializeField] private Sprite _defaultIcon;
        [SerializeField] private Slider _slider;
        [SerializeField] private GameObject _rewardIcon;
        [SerializeField] private GameObject _rewardText;
        [SerializeField] private MMF_Player _appearFeedback;

        private TaskManager _manager;
        private TaskInstance CurrentTask => _manager.ActiveTask;

        private void OnEnable()
        {
            Refresh();
        }

        public TaskManager View
        {
            set
            {
                Bind(value);
                Refresh();
            }
        }

        public void Bind(TaskManager manager)
        {
            _manager = manager;
        }

        public void Refresh()
        {
            if (_manager == null || !CurrentTask)
            {
                // Hiding here means a later Refresh is the only path back to visible.
                gameObject.SetActive(false);
                return;
            }

            if (!gameObject.activeSelf)
            {
                // Activating the object triggers OnEnable, which runs Refresh again before this
                // call continues. The feedback is played only by this outer call.
                gameObject.SetActive(true);
                _appearFeedback.PlayFeedbacks();
            }

            ulong progress = _manager.GetProgress();
            ulong target = CurrentTask.GetTarget();
            Sprite icon = CurrentTask.GetIcon();

            // The LocalizeStringEvent is disabled so it does not overwrite the text pushed through
            // its OnUpdateString event, which adds a trailing period.
            _descriptionText.enabled = false;
            _descriptionText.OnUpdateString?.Invoke(CurrentTask.GetObjectiveText() + ".");

            _progressText.text = TaskObjectiveText.BuildProgressText(progress, target);

            // The icon object is hidden when the task has no sprite. The default sprite is still
            // assigned in that case, so the Image is never left empty.
            _icon.gameObject.SetActive(icon);
            if (icon is null)
            {
                icon = _defaultIcon;
            }

            _icon.sprite = icon;
            // Progress 3 of target 4 gives 0.75. Progress past the target clamps to 1, and a zero
            // target gives 0. Dividing as double keeps large ulong values precise.
            _slider.value = target > 0 ? Mathf.Clamp01((float)((double)progress / target)) : 0f;
            
            // Show reward icon and text.
            _rewardIcon.SetActive(true);
            _rewardText.SetActive(true);
        }
    }
}
