// Stand-in for UnityEngine.Localization.Settings (Unity Localization package): LocalizationSettings with the available and selected locales, the startup locale selectors and an initialization that is already complete; the locales, string tables and formatters are filled by the host (LocalizationSettings.AddLocale, AddString, AddFormatter).
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Localization.SmartFormat;
using UnityEngine.Localization.SmartFormat.Core.Extensions;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization.Settings
{
    public interface IStartupLocaleSelector
    {
        Locale GetStartupLocale(ILocalesProvider availableLocales);
    }

    public interface ILocalesProvider
    {
        List<Locale> Locales { get; }
        Locale GetLocale(LocaleIdentifier id);
    }

    [Serializable]
    public class LocalesProvider : ILocalesProvider
    {
        public List<Locale> Locales { get; } = new();
        public Locale GetLocale(LocaleIdentifier id) => Locales.Find(l => l.Identifier == id);
        public void AddLocale(Locale locale) { if (!Locales.Contains(locale)) Locales.Add(locale); }
    }

    public sealed class LocalizationSettings
    {
        static readonly LocalizationSettings s_Instance = new();
        static readonly LocalesProvider s_Locales = new();
        // (table, locale code) -> key -> format
        static readonly Dictionary<(string, string), Dictionary<string, string>> s_Tables = new();
        static readonly List<FormatterBase> s_Formatters = new();
        static Locale s_Selected;

        LocalizationSettings() { }

        static LocalizationSettings()
        {
            Host.Resetting += () =>
            {
                s_Locales.Locales.Clear();
                s_Tables.Clear();
                s_Formatters.Clear();
                StartupLocaleSelectors.Clear();
                s_Selected = null;
            };
        }

        public static bool HasSettings => true;
        public static ILocalesProvider AvailableLocales => s_Locales;
        public static List<IStartupLocaleSelector> StartupLocaleSelectors { get; } = new();
        public static event Action<Locale> SelectedLocaleChanged;

        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation
        {
            get { _ = SelectedLocale; return new AsyncOperationHandle<LocalizationSettings>(s_Instance); }
        }

        // Chosen on first use by the startup selectors in order, else the first available locale.
        public static Locale SelectedLocale
        {
            get
            {
                if (s_Selected == null)
                {
                    foreach (var selector in StartupLocaleSelectors)
                        if ((s_Selected = selector.GetStartupLocale(s_Locales)) != null) break;
                    if (s_Selected == null && s_Locales.Locales.Count > 0) s_Selected = s_Locales.Locales[0];
                }
                return s_Selected;
            }
            set
            {
                if (ReferenceEquals(s_Selected, value)) return;
                s_Selected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        // Host-side: makes a locale available (once per code) and returns it.
        public static Locale AddLocale(string code, string localeName = null)
        {
            var locale = s_Locales.GetLocale(new LocaleIdentifier(code));
            if (locale == null) s_Locales.AddLocale(locale = Locale.CreateLocale(code));
            if (localeName != null) locale.LocaleName = localeName;
            return locale;
        }

        // Host-side: one entry of a string table in one locale; the format takes {0}, {0:N0}, {name} and registered formatters ({0:percent}).
        public static void AddString(string table, string key, string localeCode, string format)
        {
            AddLocale(localeCode);
            if (!s_Tables.TryGetValue((table, localeCode), out var entries)) s_Tables[(table, localeCode)] = entries = new();
            entries[key] = format;
        }

        // Host-side: a SmartFormat formatter extension, as listed in the project's localization settings.
        public static void AddFormatter(FormatterBase formatter) => s_Formatters.Add(formatter);

        internal static string Translate(string table, string key, object[] arguments, IReadOnlyDictionary<string, IVariable> variables)
        {
            var locale = SelectedLocale;
            string code = locale != null ? locale.Identifier.Code : null;
            if (code == null || !s_Tables.TryGetValue((table, code), out var entries) || !entries.TryGetValue(key, out var format))
                return $"No translation found for '{key}' in {table}";
            var culture = locale.Identifier.CultureInfo ?? CultureInfo.InvariantCulture;
            return SmartFormatter.Format(format, arguments, variables, s_Formatters, culture);
        }
    }
}
