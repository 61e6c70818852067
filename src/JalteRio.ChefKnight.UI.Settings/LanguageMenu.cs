/*
 * Fills a TMP dropdown with the available localization locales and keeps it in step with the
 * selected locale. Locales are only known after localization initialization finishes. A coroutine
 * therefore waits for that first, and the dropdown stays non-interactable until then. The
 * coroutine also caches the locale list, whose order matches the dropdown options, and subscribes
 * to locale changes. SetLanguage uses that list to turn a dropdown index into a locale and records
 * its identifier in SettingsData. OnDisable stops any pending initialization and drops the cache
 * and subscription.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JalteRio.ChefKnight.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace JalteRio.ChefKnight.UI.Settings
{
	public class LanguageMenu : MonoBehaviour
	{
		[SerializeField] private TMP_Dropdown _dropdown;
		/// <summary>
		/// Same order as the dropdown options. It stays null until initialization succeeds and is
		/// cleared again on disable.
		/// </summary>
		private List<Locale> _locales;
		private Coroutine _initialize;

		private void OnValidate()
		{
			// Runs in the editor, so the dropdown can show locale names without entering play
			// mode.
			if (_dropdown && LocalizationSettings.HasSettings)
			{
				_dropdown.options = LocalizationSettings.AvailableLocales.Locales
				                                        .Select(l => new TMP_Dropdown.OptionData(l.LocaleName)).ToList();
			}
		}

		private void OnEnable()
		{
			_dropdown.interactable = false;
			_initialize = StartCoroutine(InitializeOptions());
		}

		private IEnumerator InitializeOptions()
		{
			var initialization = LocalizationSettings.InitializationOperation;
			yield return initialization;
			// If initialization failed, the method returns with `_locales` still null and the
			// dropdown left non-interactable.
			if (initialization.Status != UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded) yield break;
			_locales = LocalizationSettings.AvailableLocales.Locales.ToList();
			_dropdown.options = _locales.Select(l => new TMP_Dropdown.OptionData(l.LocaleName)).ToList();
			LocalizationSettings.SelectedLocaleChanged += UpdateSelection;
			// The current locale is pushed once by hand, because the event only reports later
			// changes.
			UpdateSelection(LocalizationSettings.SelectedLocale);
			_dropdown.interactable = _locales.Count > 0;
		}

		private void OnDisable()
		{
			if (_initialize != null)
				StopCoroutine(_initialize);
			_initialize = null;
			_locales = null;
			LocalizationSettings.SelectedLocaleChanged -= UpdateSelection;
		}

		private void UpdateSelection(Locale locale)
		{
			int index = _locales.IndexOf(locale);
			if (index >= 0)
			{
				// Set without notifying, so showing the current locale does not raise the
				// dropdown's change event. A locale not in the list leaves the selection
				// unchanged.
				_dropdown.SetValueWithoutNotify(index);
			}

			_dropdown.RefreshShownValue();
		}

		public void SetLanguage(int index)
		{
			// The unsigned cast also rejects negative indices. For example, -1 becomes
			// uint.MaxValue. The null check covers calls made before initialization finished.
			if (_locales == null || (uint)index >= _locales.Count)
				return;
			Locale selected = _locales[index];
			LocalizationSettings.SelectedLocale = selected;
			// Stores the identifier so the choice is saved with the other settings.
			SettingsData.Instance.Locale = selected.Identifier;
		}
	}
}
