// Stand-in for the Localization package's SmartFormat parts (Unity Localization package): FormatterBase and IFormattingInfo for formatter extensions, the persistent variables (IVariable, Variable<T>, StringVariable), and a plain formatter for {index[:format]} and {variableName[:format]} placeholders, where a format that is a registered formatter's name ({value:percent}) hands the value to that formatter.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine.Localization.SmartFormat.Core.Extensions;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

namespace UnityEngine.Localization.SmartFormat.Core.Extensions
{
    public interface IFormattingInfo
    {
        object CurrentValue { get; }
        void Write(string text);
    }

    [Serializable]
    public abstract class FormatterBase
    {
        public abstract string[] DefaultNames { get; }
        public abstract bool TryEvaluateFormat(IFormattingInfo formattingInfo);
    }
}

namespace UnityEngine.Localization.SmartFormat.PersistentVariables
{
    public interface IVariable
    {
        object GetSourceValue();
    }

    [Serializable]
    public class Variable<T> : IVariable
    {
        [SerializeField] T m_Value;
        /// <summary>
        /// Setting Value raises no change event here, unlike Unity's Variable&lt;T&gt;, which
        /// raises ValueChanged. As a result, a LocalizedString in this stub does not refresh when
        /// one of its variables changes.
        /// </summary>
        public T Value { get => m_Value; set => m_Value = value; }
        public object GetSourceValue() => m_Value;
    }

    [Serializable]
    public class StringVariable : Variable<string> { }
}

namespace UnityEngine.Localization.SmartFormat
{
    internal static class SmartFormatter
    {
        sealed class FormattingInfo : IFormattingInfo
        {
            public readonly StringBuilder Output = new();
            public object CurrentValue { get; set; }
            public void Write(string text) => Output.Append(text);
        }

        // "{{" and "}}" are literal braces; a placeholder that names no argument or variable is kept as written.
        internal static string Format(string format, object[] arguments, IReadOnlyDictionary<string, IVariable> variables, List<FormatterBase> formatters, CultureInfo culture)
        {
            // Only flat placeholders are read. The selector is one argument index or one variable
            // name, and the first "}" closes the placeholder. Unity's SmartFormat also resolves
            // nested selectors such as {a.b}, nested formats and its conditional, plural and list
            // formatters.
            var result = new StringBuilder(format.Length);
            for (int i = 0; i < format.Length; i++)
            {
                char c = format[i];
                if ((c == '{' || c == '}') && i + 1 < format.Length && format[i + 1] == c) { result.Append(c); i++; continue; }
                int close = c == '{' ? format.IndexOf('}', i + 1) : -1;
                if (close < 0) { result.Append(c); continue; }
                string placeholder = format.Substring(i + 1, close - i - 1);
                int colon = placeholder.IndexOf(':');
                string selector = (colon < 0 ? placeholder : placeholder.Substring(0, colon)).Trim();
                string options = colon < 0 ? "" : placeholder.Substring(colon + 1);
                if (TrySelect(selector, arguments, variables, out var value)) result.Append(Apply(value, options, formatters, culture));
                else result.Append(format, i, close - i + 1);
                i = close;
            }
            return result.ToString();
        }

        static bool TrySelect(string selector, object[] arguments, IReadOnlyDictionary<string, IVariable> variables, out object value)
        {
            value = null;
            if (int.TryParse(selector, NumberStyles.None, CultureInfo.InvariantCulture, out int index))
            {
                if (arguments == null || index >= arguments.Length) return false;
                value = arguments[index];
                return true;
            }
            if (variables == null || !variables.TryGetValue(selector, out var variable)) return false;
            value = variable?.GetSourceValue();
            return true;
        }

        static string Apply(object value, string options, List<FormatterBase> formatters, CultureInfo culture)
        {
            foreach (var formatter in formatters)
            {
                if (Array.IndexOf(formatter.DefaultNames, options) < 0) continue;
                var info = new FormattingInfo { CurrentValue = value };
                if (formatter.TryEvaluateFormat(info)) return info.Output.ToString();
            }
            if (value is IFormattable formattable) return formattable.ToString(options.Length > 0 ? options : null, culture);
            return value?.ToString() ?? "";
        }
    }
}
