/*
 * Fills a text field with either the current floor as "<n>F" or the localized name of the biome
 * chosen at run start. It refreshes on enable, on run start, during level transitions, and when
 * the locale changes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace JalteRio.ChefKnight
{
    public class LevelNumberText : MonoBehaviour
    {
        [SerializeField] private LocalizedString _localizedFloorString;
        [SerializeField] private TMP_Text _text;
        [SerializeField] private bool showFloorOnly;

        // Start is called once before the first execution of Update after the MonoBehaviour is created
        void Start()
        {
            RunManager.OnRunStarted += UpdateText;
            RunManager.DuringLevelTransition += UpdateText;
            LocalizationSettings.SelectedLocaleChanged += UpdateText;
        }

        private void OnEnable()
        {
            UpdateText();
        }

        private void OnDestroy()
        {
            RunManager.OnRunStarted -= UpdateText;
            RunManager.DuringLevelTransition -= UpdateText;
            LocalizationSettings.SelectedLocaleChanged -= UpdateText;
        }

        /// <summary>
        /// This overload only matches the signature of the locale-change event and hands off to the
        /// parameterless refresh.
        /// </summary>
        private void UpdateText(Locale locale)
        {
            UpdateText();
        }

        private void UpdateText()
        {
            // When showFloorOnly is set, a 1-based level index of 3 shows as "3F". Otherwise the
            // biome name is shown, and a null localization result becomes an empty string.
            _text.text = showFloorOnly
                ? $"{RunManager.Instance.GetCurrentLevelIndexBaseOf1()}F"
                : RunManager.Instance.SelectedBiomeAtRunStart.name.GetLocalizedString() ?? "";
        }
    }
}
