/*
 * Picks the startup locale from the saved settings, so a language the player chose earlier is
 * restored.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace JalteRio.ChefKnight.IO
{
	[Serializable]
	[DisplayName("Settings File Locale Selector")]
	public class LocaleSelector : IStartupLocaleSelector
	{
		[SerializeField] private SettingsDataHandler _settings;

		public Locale GetStartupLocale(ILocalesProvider availableLocales)
		{
			if (_settings)
			{
				if (_settings.data.Locale != default) return availableLocales.GetLocale(_settings.data.Locale);
			}
			// Returns null when no handler is assigned or no locale was stored, which leaves the
			// choice to other startup selectors.
			return null;
		}
	}
}
