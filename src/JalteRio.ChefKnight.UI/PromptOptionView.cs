/*
 * Serializable view for one prompt option's label and visibility, plus value types for a label
 * (localized or raw text) and for an action that pairs an input, a label and an optional callback.
 * Apply writes the label only when the option is visible and both label components are assigned,
 * then sets the root active or inactive.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;

namespace JalteRio.ChefKnight.UI
{
    [System.Serializable]
    public class PromptOptionView
    {
        [SerializeField]
        private GameObject _root;
        [SerializeField]
        private LocalizeStringEvent _labelLocalized;
        [SerializeField]
        private TMP_Text _labelText;

        public void Apply(in PromptText label, bool visible)
        {
            if (!_root)
                return;

            // A hidden option keeps its old label text.
            if (visible && _labelLocalized && _labelText)
            {
                if (label.UseLocalized)
                {
                    // The localized path re-enables the event and refreshes the text right away.
                    _labelLocalized.enabled = true;
                    _labelLocalized.StringReference = label.Localized;
                    _labelLocalized.RefreshString();
                }
                else
                {
                    // The raw path disables the localize event so it cannot overwrite the raw text
                    // later. A null Raw is written as empty text.
                    _labelLocalized.enabled = false;
                    _labelText.text = label.Raw ?? string.Empty;
                }
            }

            _root.SetActive(visible);
        }
    }

    public readonly struct PromptText
    {
        public readonly LocalizedString Localized;
        public readonly string Raw;
        public readonly bool UseLocalized;

        private PromptText(LocalizedString localized, string raw, bool useLocalized)
        {
            Localized = localized;
            Raw = raw;
            UseLocalized = useLocalized;
        }

        /// <summary>
        /// The constructor is private, so this conversion is the only way to build a non-default
        /// PromptText. A default PromptText has UseLocalized false and Raw null, so it shows empty
        /// text.
        /// </summary>
        public static implicit operator PromptText(LocalizedString localized)
            => new PromptText(localized, null, useLocalized: true);
    }

    public readonly struct PromptAction
    {
        public readonly PromptInput Input;
        public readonly PromptText Label;
        public readonly System.Action Callback;

        /// <summary>
        /// The callback is optional and defaults to null.
        /// </summary>
        public PromptAction(PromptInput input, PromptText label, System.Action callback = null)
        {
            Input = input;
            Label = label;
            Callback = callback;
        }
    }
}
