/*
 * Shows one ingredient slot's count, colors it against a cooker recipe's quota, plays add or take
 * feedbacks, and can briefly overlay a missing-requirement look with a horizontal shake. Binding
 * goes through BindInventorySlot or BindCookerSlot, both of which assign View, whose setter runs
 * UpdateCount and then the added feedback. Default count and outline colors are captured once,
 * lazily, so later resets can restore them. The temporary overlay and the shake each keep a
 * version counter, so a stale delayed clear or shake loop sees a newer version and stops;
 * OnDisable bumps both.
 */
using System;
using Cysharp.Threading.Tasks;
using TMPro;
using MoreMountains.Feedbacks;
using JalteRio.ChefKnight.Economy;
using JalteRio.Utils;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI
{
    /// <summary>
    /// Viewer for an item slot in a cooker recipe window.
    /// </summary>
    public class CookerInventorySlotViewer : InventorySlotViewer, IViewAble<(Cooker cooker, InventorySlotHandle slot)>
    {
        /// <summary>
        /// In the shown code this flag only deactivates the slot, in Awake and ClearViewDisplay;
        /// ShowTemporaryMissingRequirement is where ToggleActiveness(true) is called.
        /// </summary>
        [Header("Display")]
        [SerializeField]
        [Tooltip("Whether to disable/deactivate the slot while its item stack count is zero.")]
        bool _disableWhenEmpty = true;
        [SerializeField]
        bool _colorText = true;
        
        [Header("References")]
        [SerializeField] Image _adjacentPlusIcon;
        [SerializeField] Slider _loadingBar;
        [SerializeField]
        MMF_Player _itemAddedFeedback,
            _itemTakenFeedback;
        [SerializeField] bool _showEmptyBlocksInstead;

        [Header("Cooker Quota Visuals")]
        [SerializeField] Color _goodColor;
        [Header("Cooker Quota Visuals")]
        [SerializeField] Color _badColor;
        [SerializeField] Image _outline;
        [SerializeField] bool _useOutline;
        /// <summary>
        /// Overwritten in Awake from _backgroundImage when one is set, and restored when the
        /// temporary overlay clears.
        /// </summary>
        [SerializeField]
        Color _defaultBackgroundColor = Color.white;
        [SerializeField]
        Color _missingRequirementBackgroundColor = Color.red;
        /// <summary>
        /// A distance or duration of zero or less skips the shake. Duration runs on unscaled time.
        /// Oscillations counts half-periods of the sine, so 3 gives one and a half full swings.
        /// </summary>
        [SerializeField]
        float _missingRequirementShakeDistance = 10f;
        [SerializeField]
        float _missingRequirementShakeDuration = 0.2f;
        [SerializeField]
        int _missingRequirementShakeOscillations = 3;

        /// <summary>
        /// When set, the count text is replaced by the needed amount instead of the held count.
        /// </summary>
        [SerializeField] bool _onlyDisplayRequiredAmount;
        /// <summary>
        /// When set, the quota is checked against the player's inventory rather than the cooker's.
        /// </summary>
        [SerializeField] bool _checkPlayerInventory;

        [Header("Missing Requirement Feedback")]
        [SerializeField]
        Image _backgroundImage;
        [SerializeField]
        RectTransform _missingRequirementShakeTarget;
        
        /// <summary>
        /// Previous count, compared in UpdateCount to pick the feedback: going from 2 to 5 plays
        /// the added feedback, from 5 to 1 the taken one. It is not reset on rebind.
        /// </summary>
        ulong _lastCount;
        Cooker _cooker;
        bool _showingTemporaryRequirement;
        /// <summary>
        /// Bumped on each show and each clear; a delayed clear acts only if the version it captured
        /// is still current, so showing again within the duration voids the earlier timer.
        /// </summary>
        int _temporaryRequirementVersion;
        int _missingRequirementShakeVersion;
        Action _refreshTemporaryRequirementState;
        Vector2 _missingRequirementShakeBasePosition;
        Color _defaultCountColor;
        Color _defaultOutlineColor;
        bool _defaultOutlineActive;
        bool _defaultVisualStateCaptured;

        public bool IsShowingTemporaryRequirement => _showingTemporaryRequirement;

        /// <summary>
        /// Reads the item's count from the bound inventory, runs UpdateCount, then forces the added
        /// feedback.
        /// </summary>
        public override InventorySlotHandle View
        {
            set
            {
                base.View = value;
                UpdateCount(value.item, value.Inventory[value.item]);
                TriggerFeedbacksOnInventoryChange(isAdded: true);
            }
        }

        (Cooker cooker, InventorySlotHandle slot) IViewAble<(Cooker cooker, InventorySlotHandle slot)>.View
        {
            set => BindCookerSlot(value.cooker, value.slot);
        }

        /// <summary>
        /// The background color and shake base position are read before anything here changes them,
        /// so they serve as the restore values.
        /// </summary>
        protected override void Awake()
        {
            if (_backgroundImage)
            {
                _defaultBackgroundColor = _backgroundImage.color;
            }

            if (!_missingRequirementShakeTarget)
            {
                _missingRequirementShakeTarget = transform as RectTransform;
            }

            if (_missingRequirementShakeTarget)
            {
                _missingRequirementShakeBasePosition = _missingRequirementShakeTarget.anchoredPosition;
            }

            EnsureDefaultVisualStateCaptured();

            if (_disableWhenEmpty) ToggleActiveness(false);
        }

        /// <summary>
        /// The cooker is cleared before View is assigned so UpdateCount skips quota coloring for a
        /// plain inventory slot.
        /// </summary>
        public void BindInventorySlot(ref Inventory<ItemUnion> bank, ItemUnion item)
        {
            EnsureDefaultVisualStateCaptured();
            _cooker = null;
            ResetCookerQuotaVisuals();
            View = new InventorySlotHandle(ref bank, item);
        }

        /// <summary>
        /// The cooker must be set before View, since the View setter's UpdateCount reads it.
        /// </summary>
        public void BindCookerSlot(Cooker cooker, InventorySlotHandle slot)
        {
            EnsureDefaultVisualStateCaptured();
            _cooker = cooker;
            View = slot;
        }

        public override void ClearViewDisplay()
        {
            EnsureDefaultVisualStateCaptured();
            _cooker = null;
            ResetCookerQuotaVisuals();
            UpdateProgress(0f);
            base.ClearViewDisplay();
            if (_disableWhenEmpty) ToggleActiveness(false);
        }
        
        protected override void UpdateCount(ItemUnion item, ulong count)
        {
            base.UpdateCount(item, count);
            // Quota visuals and change feedbacks apply only with a bound cooker, to a displayed
            // resource item.
            if (!_cooker || !DisplaysItem(item) || !item.IsResource)
                return;

            bool enough = _checkPlayerInventory
                ? PlayerHasEnoughOfIngredient(_cooker, item, out ulong neededStacks)
                : _cooker.HasEnoughOfIngredient(item, out neededStacks);
            UpdateVisualsByIsMeetingRecipeQuota(enough, neededStacks);

            // Equal counts play nothing.
            if (count != _lastCount)
                TriggerFeedbacksOnInventoryChange(isAdded: count > _lastCount);
            _lastCount = count;
        }

        /// <summary>
        /// Ignored while the temporary overlay shows, so its icon is not replaced.
        /// </summary>
        public void SetSprite(Sprite sprite)
        {
            if (_showingTemporaryRequirement)
            {
                return;
            }

            _icon.sprite = sprite;
        }

        void ToggleActiveness(bool active)
        {
            gameObject.SetActive(active);
            if (_adjacentPlusIcon) _adjacentPlusIcon.gameObject.SetActive(active);
        }

        /// <summary>
        /// Does nothing while the slot itself is inactive. Unless only the required amount is
        /// shown, a short count gets a slash and the needed amount appended to its current text.
        /// </summary>
        public void UpdateVisualsByIsMeetingRecipeQuota(bool enough, ulong neededStacks)
        {
            EnsureDefaultVisualStateCaptured();
            if (!gameObject.activeSelf)
                return;

            if (_colorText)
                _count.color = enough ? _goodColor : _badColor;

            if (_useOutline)
            {
                _outline.gameObject.SetActive(!enough);
                _outline.color = enough ? _goodColor : _badColor;
            }

            if (_onlyDisplayRequiredAmount)
            {
                _count.text = FormatCount(neededStacks);
                return;
            }

            if (!enough)
            {
                _count.text += "/" + FormatCount(neededStacks);
            }
        }

        /// <summary>
        /// Touches only colors and outline, not the text; enough restores the captured defaults,
        /// and the call is ignored during the temporary overlay.
        /// </summary>
        public void UpdateRequirementAvailabilityVisual(bool enough)
        {
            EnsureDefaultVisualStateCaptured();
            if (_showingTemporaryRequirement)
            {
                return;
            }

            if (enough)
            {
                ResetCookerQuotaVisuals();
                return;
            }

            if (_count && _colorText)
            {
                _count.color = _badColor;
            }

            if (_outline && _useOutline)
            {
                _outline.gameObject.SetActive(true);
                _outline.color = _badColor;
            }
        }

        void ResetCookerQuotaVisuals()
        {
            EnsureDefaultVisualStateCaptured();

            if (_count && _colorText)
            {
                _count.color = _defaultCountColor;
            }

            if (_outline && _useOutline)
            {
                _outline.color = _defaultOutlineColor;
                _outline.gameObject.SetActive(_defaultOutlineActive);
            }
        }

        /// <summary>
        /// Runs once; called from Awake and the public entry points so defaults exist even if those
        /// run first. Values are whatever the components hold at that first call.
        /// </summary>
        void EnsureDefaultVisualStateCaptured()
        {
            if (_defaultVisualStateCaptured)
            {
                return;
            }

            _defaultVisualStateCaptured = true;

            if (_count)
            {
                _defaultCountColor = _count.color;
            }

            if (_outline)
            {
                _defaultOutlineColor = _outline.color;
                _defaultOutlineActive = _outline.gameObject.activeSelf;
            }
        }

        /// <summary>
        /// Blocked during the overlay, which holds the bar at 1.
        /// </summary>
        public void UpdateProgress(float percentage)
        {
            if (_showingTemporaryRequirement)
            {
                return;
            }

            if (_loadingBar) _loadingBar.value = percentage;
        }

        /// <summary>
        /// Stores the refresh callback, bumps the version, shows the slot with the given icon, red
        /// background and full bar, then starts the shake and a delayed clear tied to this version.
        /// </summary>
        public void ShowTemporaryMissingRequirement(Sprite sprite, float duration, Action refreshState)
        {
            _refreshTemporaryRequirementState = refreshState;
            _showingTemporaryRequirement = true;
            _temporaryRequirementVersion++;

            ToggleActiveness(true);
            if (_icon)
            {
                _icon.sprite = sprite;
            }

            if (_backgroundImage)
            {
                _backgroundImage.color = _missingRequirementBackgroundColor;
            }

            if (_loadingBar)
            {
                _loadingBar.value = 1f;
            }

            PlayMissingRequirementShake().Forget();
            ClearTemporaryRequirementAfterDelay(_temporaryRequirementVersion, duration).Forget();
        }

        /// <summary>
        /// Skipped when inactive in the hierarchy. Each feedback restarts from its initial values,
        /// but an added feedback does not start while the taken one plays, and vice versa.
        /// </summary>
        public void TriggerFeedbacksOnInventoryChange(bool isAdded = false)
        {
            if (!gameObject.activeInHierarchy)
                return;

            if (isAdded)
            {
                if (_itemAddedFeedback && !(_itemTakenFeedback && _itemTakenFeedback.IsPlaying))
                {
                    _itemAddedFeedback.StopFeedbacks();
                    _itemAddedFeedback.RestoreInitialValues();
                    _itemAddedFeedback.PlayFeedbacks();
                }
                return;
            }

            // && binds tighter than ||: return when there is no taken feedback, or when the added
            // one exists and is playing.
            if (!_itemTakenFeedback || _itemAddedFeedback && _itemAddedFeedback.IsPlaying)
                return;

            _itemTakenFeedback.StopFeedbacks();
            _itemTakenFeedback.RestoreInitialValues();
            _itemTakenFeedback.PlayFeedbacks();
        }

        /// <summary>
        /// Compares the cooker's current recipe needs for this ingredient against the player's
        /// inventory.
        /// </summary>
        public bool PlayerHasEnoughOfIngredient(Cooker cooker, Resource ingredient, out ulong neededStacks)
        {
            return RecipeExtensions.HasEnoughOfIngredientForRecipe(cooker.CurrentRecipe, ingredient, PlayerInventory.Instance, out neededStacks);
        }

        /// <summary>
        /// Clears without the refresh callback, and the version bumps stop any pending clear or
        /// running shake.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            ClearTemporaryRequirement(refreshState: false);
            ResetMissingRequirementShake();
        }

        async UniTaskVoid ClearTemporaryRequirementAfterDelay(int version, float duration)
        {
            // True when the object is destroyed during the wait.
            bool cancelled = await UniTask.Delay(
                    TimeSpan.FromSeconds(duration),
                    cancellationToken: destroyCancellationToken)
                .SuppressCancellationThrow();
            if (cancelled || version != _temporaryRequirementVersion)
            {
                return;
            }

            ClearTemporaryRequirement(refreshState: true);
        }

        void ClearTemporaryRequirement(bool refreshState)
        {
            // Bumped even when nothing is showing, so any pending timer is voided.
            _temporaryRequirementVersion++;
            if (!_showingTemporaryRequirement)
            {
                return;
            }

            _showingTemporaryRequirement = false;
            if (_backgroundImage)
            {
                _backgroundImage.color = _defaultBackgroundColor;
            }

            if (refreshState)
            {
                _refreshTemporaryRequirementState?.Invoke();
            }
        }

        async UniTaskVoid PlayMissingRequirementShake()
        {
            if (!_missingRequirementShakeTarget ||
                _missingRequirementShakeDistance <= 0f ||
                _missingRequirementShakeDuration <= 0f)
            {
                return;
            }

            // Claiming a new version makes an earlier loop exit on its next pass.
            int version = ++_missingRequirementShakeVersion;
            _missingRequirementShakeTarget.anchoredPosition = _missingRequirementShakeBasePosition;

            float elapsed = 0f;
            while (elapsed < _missingRequirementShakeDuration)
            {
                if (version != _missingRequirementShakeVersion)
                {
                    return;
                }

                elapsed += Time.unscaledDeltaTime;
                // With duration 0.2, 3 oscillations and distance 10, at elapsed 0.0333 t is 1/6,
                // the sine is 1 and the envelope 5/6, giving an offset of about 8.33; at t = 1 the
                // envelope reaches 0.
                var t = Mathf.Clamp01(elapsed / _missingRequirementShakeDuration);
                var oscillation = Mathf.Sin(t * Mathf.PI * _missingRequirementShakeOscillations);
                var envelope = 1f - t;
                _missingRequirementShakeTarget.anchoredPosition =
                    _missingRequirementShakeBasePosition +
                    new Vector2(oscillation * _missingRequirementShakeDistance * envelope, 0f);

                await UniTask.Yield(PlayerLoopTiming.Update, destroyCancellationToken);
            }

            // Only the loop still owning the shake resets the position, so a newer shake is left
            // alone.
            if (version == _missingRequirementShakeVersion)
            {
                ResetMissingRequirementShake();
            }
        }

        /// <summary>
        /// Bumping the version stops any running shake loop before snapping back to the base
        /// position.
        /// </summary>
        void ResetMissingRequirementShake()
        {
            _missingRequirementShakeVersion++;
            if (_missingRequirementShakeTarget)
            {
                _missingRequirementShakeTarget.anchoredPosition = _missingRequirementShakeBasePosition;
            }
        }
    }
}
