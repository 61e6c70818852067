/*
 * Shows one inventory slot: its item icon, a count kept in step with the inventory, and
 * short-lived "-amount" popups when some of that item is spent. Assigning View or enabling the
 * component refreshes the display and subscribes UpdateCount to the slot's inventory. Disabling,
 * reassigning or clearing unsubscribes first, so only one inventory feeds this viewer at a time.
 * Each ShowSpendFeedback call clones the _spendFeedback text template and adds the clone to a list
 * that RefreshSpendFeedbackStack lays out upward, and a coroutine holds, fades and then removes
 * it. HideSpendFeedback destroys every clone at once on disable or clear.
 */
using System.Collections;
using System.Collections.Generic;
namespace JalteRio.ChefKnight.UI
{
    using JalteRio.ChefKnight.Economy;
    using JalteRio.Utils;
    using TMPro;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    public partial class InventorySlotViewer : UIBehaviour, IViewAble<InventorySlotHandle>
    {
        /// <summary>
        /// Total seconds, in unscaled time, that each spend popup stays; the fade below is taken
        /// out of this time, not added to it.
        /// </summary>
        [SerializeField]
        private float _spendFeedbackDuration = 1f;

        [SerializeField]
        private float _spendFeedbackFadeDuration = 0.35f;

        /// <summary>
        /// Vertical gap between stacked popups: the oldest live popup sits at the template's
        /// position and the next one 32 units above it with the default.
        /// </summary>
        [SerializeField]
        private float _spendFeedbackStackSpacing = 32f;

        /// <summary>
        /// Live popup clones in creation order; a clone's index in this list sets its stack height.
        /// </summary>
        private readonly List<TextMeshProUGUI> _spendFeedbackInstances = new();

        [SerializeField]
        protected TextMeshProUGUI _count;

        [SerializeField]
        protected Image _icon;

        [SerializeField]
        private TextMeshProUGUI _spendFeedback;

        [SerializeField]
        private bool _hideWhenEmpty;

        /// <summary>
        /// When set, counts go through CurrencyDisplayFormatter instead of plain grouped digits.
        /// </summary>
        [SerializeField]
        private bool _useCompactCurrencyFormatting;

        protected InventorySlotHandle _view;

        public Sprite IconSprite => _icon.sprite;
        public virtual InventorySlotHandle View
        {
            get => _view;
            set
            {
                // Unsubscribe from the previous slot's inventory before replacing it, or that
                // inventory would keep calling UpdateCount.
                UnsubscribeFromInventory();
                _view = value;

                // An inactive viewer only stores the slot; OnEnable does the refresh and the
                // subscription later.
                if (!_view || !isActiveAndEnabled)
                {
                    return;
                }

                RefreshFromView();
                SubscribeToInventory();
            }
        }

        protected override void OnEnable()
        {
            if (!_view)
            {
                return;
            }

            RefreshFromView();
            SubscribeToInventory();
        }

        /// <summary>
        /// Resets to an empty slot. With _hideWhenEmpty the object is deactivated too, which runs
        /// OnDisable again, where the null view makes unsubscribing a no-op.
        /// </summary>
        public virtual void ClearViewDisplay()
        {
            UnsubscribeFromInventory();
            _view = default;

            if (_count)
            {
                _count.text = string.Empty;
            }

            if (_icon)
            {
                _icon.sprite = null;
            }

            HideSpendFeedback();

            if (_hideWhenEmpty)
            {
                gameObject.SetActive(false);
            }
        }

        protected override void OnDisable()
        {
            UnsubscribeFromInventory();
            HideSpendFeedback();
        }

        public void ShowSpendFeedback(in ItemUnion item, ulong amount)
        {
            // Ignore zero amounts, a missing template and items this slot does not show.
            if (!_spendFeedback || amount == 0 || !DisplaysItem(item))
            {
                return;
            }

            // The clone goes under the template's parent so it shares its anchoring; this code
            // never activates the template itself.
            TextMeshProUGUI feedback = Instantiate(_spendFeedback, _spendFeedback.transform.parent);
            feedback.name = _spendFeedback.name;
            // With plain formatting, spending 1234 shows "-1,234".
            feedback.text = $"-{FormatCount(item, amount)}";
            feedback.gameObject.SetActive(true);
            SetSpendFeedbackAlpha(feedback, 1f);
            _spendFeedbackInstances.Add(feedback);
            RefreshSpendFeedbackStack();
            StartCoroutine(SpendFeedbackRoutine(feedback));
        }

        public bool DisplaysItem(in ItemUnion item) => _view && _view.item == item;

        protected virtual void UpdateCount(ItemUnion item, ulong count)
        {
            // The inventory event reports changes to any item, so only the item this slot displays
            // updates the text.
            if (!DisplaysItem(item) || !_count)
            {
                return;
            }

            _count.text = FormatCount(item, count);
        }

        private void RefreshFromView()
        {
            if (_icon)
            {
                _icon.sprite = _view.item.Icon;
            }

            UpdateCount(_view.item, _view.Inventory[_view.item]);
        }

        private void SubscribeToInventory()
        {
            if (!_view)
            {
                return;
            }

            // Removing first means repeated calls leave exactly one subscription; removing a
            // handler that is not attached does nothing.
            UnsubscribeFromInventory();
            _view.Inventory.InventoryChanged += UpdateCount;
        }

        private void UnsubscribeFromInventory()
        {
            if (!_view)
            {
                return;
            }

            _view.Inventory.InventoryChanged -= UpdateCount;
        }

        private string FormatCount(in ItemUnion item, ulong count)
        {
            if (!_useCompactCurrencyFormatting)
            {
                return FormatCount(count);
            }

            return CurrencyDisplayFormatter.FormatAmount(item, count);
        }

        protected static string FormatCount(ulong count)
        {
            // N0 with the invariant culture gives comma-grouped whole numbers in any locale, e.g.
            // 1234567 becomes "1,234,567".
            return count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        }

        private IEnumerator SpendFeedbackRoutine(TextMeshProUGUI feedback)
        {
            // Negative settings are clamped. With the defaults 1 and 0.35, the popup holds fully
            // opaque for 0.65 s and then fades over 0.35 s; a fade longer than the total is cut to
            // the total, which leaves no hold.
            float totalDuration = Mathf.Max(0f, _spendFeedbackDuration);
            float fadeDuration = Mathf.Clamp(_spendFeedbackFadeDuration, 0f, totalDuration);
            float holdDuration = totalDuration - fadeDuration;

            if (holdDuration > 0f)
            {
                yield return new WaitForSecondsRealtime(holdDuration);
            }

            if (fadeDuration > 0f)
            {
                float elapsed = 0f;

                // Alpha falls linearly from 1 to 0 using unscaled delta time, so setting timeScale
                // to zero does not freeze it.
                while (elapsed < fadeDuration)
                {
                    elapsed += Time.unscaledDeltaTime;
                    SetSpendFeedbackAlpha(feedback, 1f - Mathf.Clamp01(elapsed / fadeDuration));
                    yield return null;
                }
            }

            // If HideSpendFeedback already destroyed this clone, RemoveSpendFeedback returns
            // early.
            RemoveSpendFeedback(feedback);
        }

        private void HideSpendFeedback()
        {
            foreach (TextMeshProUGUI feedback in _spendFeedbackInstances)
            {
                if (feedback)
                {
                    Destroy(feedback.gameObject);
                }
            }

            _spendFeedbackInstances.Clear();

            if (!_spendFeedback)
            {
                return;
            }

            _spendFeedback.text = string.Empty;
            SetSpendFeedbackAlpha(_spendFeedback, 0f);
            _spendFeedback.gameObject.SetActive(false);
        }

        private void RemoveSpendFeedback(TextMeshProUGUI feedback)
        {
            if (!feedback)
            {
                return;
            }

            _spendFeedbackInstances.Remove(feedback);
            Destroy(feedback.gameObject);
            // Re-stack the survivors so the remaining popups close the gap this one leaves.
            RefreshSpendFeedbackStack();
        }

        private void RefreshSpendFeedbackStack()
        {
            if (!_spendFeedback)
            {
                return;
            }

            Vector2 baseAnchoredPosition = _spendFeedback.transform.AsRectTransform().anchoredPosition;
            int stackIndex = 0;

            for (int i = 0; i < _spendFeedbackInstances.Count; i++)
            {
                TextMeshProUGUI feedback = _spendFeedbackInstances[i];
                // Destroyed entries are skipped without taking a stack slot.
                if (!feedback)
                {
                    continue;
                }

                feedback.transform.AsRectTransform().anchoredPosition =
                    baseAnchoredPosition + Vector2.up * (_spendFeedbackStackSpacing * stackIndex);
                stackIndex++;
            }
        }

        private static void SetSpendFeedbackAlpha(TextMeshProUGUI feedback, float alpha)
        {
            if (!feedback)
            {
                return;
            }

            Color color = feedback.color;
            color.a = alpha;
            feedback.color = color;
        }
    }
}
