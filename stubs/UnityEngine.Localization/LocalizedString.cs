// Stand-in for UnityEngine.Localization's LocalizedString, Locale, LocaleIdentifier, DisplayNameAttribute and the table references (Unity Localization package): a table + entry reference with local variables, looked up in the string tables that the host fills and formatted with its arguments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization
{
    /// <summary>
    /// Unity's LocalizedString derives from LocalizedReference and is a full IDictionary of its
    /// variables. This stub has only Add, the indexer and enumeration.
    /// </summary>
    [Serializable]
    public class LocalizedString : IEnumerable<KeyValuePair<string, IVariable>>
    {
        public delegate void ChangeHandler(string value);

        [SerializeField] TableReference m_TableReference;
        [SerializeField] TableEntryReference m_TableEntryReference;
        readonly Dictionary<string, IVariable> m_Variables = new();
        ChangeHandler m_Changed;

        public LocalizedString() { }
        public LocalizedString(TableReference tableReference, TableEntryReference entryReference)
        {
            m_TableReference = tableReference;
            m_TableEntryReference = entryReference;
        }

        public bool IsEmpty => string.IsNullOrEmpty(m_TableReference.TableCollectionName) || string.IsNullOrEmpty(m_TableEntryReference.Key);

        public void Add(string name, IVariable variable) => m_Variables[name] = variable;
        public IVariable this[string name] { get => m_Variables[name]; set => m_Variables[name] = value; }
        public IEnumerator<KeyValuePair<string, IVariable>> GetEnumerator() => m_Variables.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // Subscribing sends the current text at once, and again whenever the selected locale changes or RefreshString is called.
        public event ChangeHandler StringChanged
        {
            add
            {
                if (m_Changed == null) LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
                m_Changed += value;
                if (!IsEmpty) value(GetLocalizedString());
            }
            remove
            {
                m_Changed -= value;
                if (m_Changed == null) LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
            }
        }

        void OnLocaleChanged(Locale locale) => RefreshString();

        public bool RefreshString()
        {
            if (m_Changed == null || IsEmpty) return false;
            m_Changed(GetLocalizedString());
            return true;
        }

        public string GetLocalizedString(params object[] arguments)
        {
            if (IsEmpty) throw new ArgumentException("Empty Table Reference or Table Entry Reference.");
            return LocalizationSettings.Translate(m_TableReference.TableCollectionName, m_TableEntryReference.Key, arguments, m_Variables);
        }

        /// <summary>
        /// Here the handle is complete when it is returned, holding either the text or the thrown
        /// exception. In Unity the operation may finish on a later frame.
        /// </summary>
        public AsyncOperationHandle<string> GetLocalizedStringAsync(params object[] arguments)
        {
            try { return new AsyncOperationHandle<string>(GetLocalizedString(arguments)); }
            catch (Exception e) { return new AsyncOperationHandle<string>(e); }
        }
    }

    public class Locale : ScriptableObject
    {
        [SerializeField] LocaleIdentifier m_Identifier;
        [SerializeField] string m_LocaleName;

        public LocaleIdentifier Identifier { get => m_Identifier; set => m_Identifier = value; }
        public string LocaleName { get => m_LocaleName; set => m_LocaleName = name = value; }

        public static Locale CreateLocale(string code)
        {
            var locale = CreateInstance<Locale>();
            locale.m_Identifier = new LocaleIdentifier(code);
            locale.LocaleName = locale.m_Identifier.CultureInfo?.EnglishName is { Length: > 0 } english ? $"{english} ({code})" : code;
            return locale;
        }
    }

    [Serializable]
    public struct LocaleIdentifier : IEquatable<LocaleIdentifier>
    {
        [SerializeField] string m_Code;

        public LocaleIdentifier(string code) => m_Code = code;

        public string Code => m_Code;

        public CultureInfo CultureInfo
        {
            get
            {
                if (string.IsNullOrEmpty(m_Code)) return null;
                try { return CultureInfo.GetCultureInfo(m_Code); }
                catch (CultureNotFoundException) { return null; }
            }
        }

        // An empty code (the default value, or "" read back from a settings file) is the same identifier.
        public bool Equals(LocaleIdentifier other) => string.IsNullOrEmpty(m_Code) ? string.IsNullOrEmpty(other.m_Code) : m_Code == other.m_Code;
        public override bool Equals(object obj) => obj is LocaleIdentifier other && Equals(other);
        public override int GetHashCode() => string.IsNullOrEmpty(m_Code) ? 0 : m_Code.GetHashCode();
        public static bool operator ==(LocaleIdentifier a, LocaleIdentifier b) => a.Equals(b);
        public static bool operator !=(LocaleIdentifier a, LocaleIdentifier b) => !a.Equals(b);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DisplayNameAttribute : Attribute
    {
        /// <summary>
        /// The name is dropped in this stub, while Unity's attribute keeps it in its Name property.
        /// </summary>
        public DisplayNameAttribute(string name) { }
    }
}

namespace UnityEngine.Localization.Tables
{
    [Serializable]
    public struct TableReference
    {
        [SerializeField] string m_TableCollectionName;
        public string TableCollectionName => m_TableCollectionName;
        /// <summary>
        /// Unity's TableReference can also refer to a table collection by Guid. In this stub it can
        /// only be a collection name.
        /// </summary>
        public static implicit operator TableReference(string tableCollectionName) => new() { m_TableCollectionName = tableCollectionName };
    }

    [Serializable]
    public struct TableEntryReference
    {
        [SerializeField] string m_Key;
        public string Key => m_Key;
        /// <summary>
        /// Unity's TableEntryReference can also be a numeric key id. In this stub it can only be a
        /// key name.
        /// </summary>
        public static implicit operator TableEntryReference(string key) => new() { m_Key = key };
    }
}
