/*
 * Turns amounts into display strings. Resource amounts other than tickets use a compact suffix
 * form once they reach 1,000, and everything else is shown whole with group separators.
 * CompactNumberFormatter picks the largest suffix whose scale the magnitude reaches and rounds the
 * mantissa away from zero. If rounding reaches 1000 it moves up one suffix. Combat numbers reuse
 * it with no decimals.
 */
using System;
using System.Globalization;
using ZLinq;
using JalteRio.ChefKnight.Economy;

namespace JalteRio.ChefKnight
{
    /// <summary>
    /// Formats resource amounts compactly. Other items keep the whole,
    /// grouped presentation.
    /// </summary>
    public static class CurrencyDisplayFormatter
    {
        /// <summary>
        /// The invariant culture gives the same separators on every machine, while skill tree
        /// prices use the current culture.
        /// </summary>
        static readonly CultureInfo FullValueCulture = CultureInfo.InvariantCulture;

        static CultureInfo SkillTreeDisplayCulture => CultureInfo.CurrentCulture;

        public static string FormatAmount(ulong amount)
        {
            // Example: 999 gives "999"; 1234 gives 1.234, rounded to 1.23 and shown as "1.23K";
            // 1500 gives "1.5K" because trailing zeros are dropped.
            return amount >= 1000
                ? CompactNumberFormatter.FormatCompact(amount, 2)
                : amount.ToString("N0", FullValueCulture);
        }

        /// <summary>
        /// Shows the grouped value in full. Values of 1,000,000 or more gain a
        /// compact suffix in parentheses, such as 1,234,567 (1.23M).
        /// </summary>
        public static string FormatSkillTreeNodePrice(ulong amount)
        {
            var fullValue = amount.ToString("N0", SkillTreeDisplayCulture);
            if (amount < 1000000)
                return fullValue;

            // Minimum 0 and maximum 2 decimals, so 2,000,000 shows as "2,000,000 (2M)" with comma
            // grouping.
            var compactValue = CompactNumberFormatter.FormatCompact(
                amount, 2, 0, SkillTreeDisplayCulture);
            return fullValue + " (" + compactValue + ")";
        }

        public static string FormatAmount(in ItemUnion item, ulong amount)
        {
            return UsesCompactFormatting(item)
                ? FormatAmount(amount)
                : amount.ToString("N0", FullValueCulture);
        }

        public static bool UsesCompactFormatting(Resource resource)
        {
            // Only resources that evaluate true and are not tickets are compacted.
            return resource && resource.Type != ResourceType.Tickets;
        }

        public static bool UsesCompactFormatting(in ItemUnion item)
        {
            return item.IsResource && UsesCompactFormatting(item.resource);
        }
    }

    public static class CompactNumberFormatter
    {
        /// <summary>
        /// Ordered from the largest scale down, so the first entry the magnitude reaches is the
        /// right bucket, and the next larger bucket is always at index i - 1.
        /// </summary>
        static readonly (decimal Scale, string Suffix)[] CompactSuffixes =
        {
            (1e27m, "Oc"),
            (1e24m, "Sp"),
            (1e21m, "Sx"),
            (1e18m, "Qi"),
            (1e15m, "Qa"),
            (1e12m, "T"),
            (1e9m, "B"),
            (1e6m, "M"),
            (1e3m, "K")
        };

        public static string FormatCompact(ulong value, int maxDecimalPlaces = 1,
            int minDecimalPlaces = 0, CultureInfo culture = null)
        {
            return FormatCompactInternal(value, maxDecimalPlaces, minDecimalPlaces, culture);
        }

        public static string FormatCompact(long value, int maxDecimalPlaces = 1,
            int minDecimalPlaces = 0, CultureInfo culture = null)
        {
            return FormatCompactInternal(value, maxDecimalPlaces, minDecimalPlaces, culture);
        }

        private static string FormatCompactInternal(decimal value, int maxDecimalPlaces,
            int minDecimalPlaces, CultureInfo culture)
        {
            culture ??= CultureInfo.InvariantCulture;
            // The bucket is chosen by magnitude while the mantissa keeps its sign, so -1500
            // formats as "-1.5K".
            var absolute = Math.Abs(value);

            // Below one thousand every digit matters, so there is no rounding
            // or suffixing to apply.
            if (absolute < 1000)
                return value.ToString(culture);

            for (var i = 0; i < CompactSuffixes.Length; i++)
            {
                var (scale, suffix) = CompactSuffixes[i];
                if (absolute < scale) continue;

                // maxDecimalPlaces must lie between 0 and 28, the range decimal.Round accepts.
                var mantissa = decimal.Round(value / scale, maxDecimalPlaces,
                    MidpointRounding.AwayFromZero);

                // Rounding can cross a threshold; display it in the larger
                // bucket above instead, rather than showing 1000K.
                while (Math.Abs(mantissa) >= 1000 && i > 0)
                {
                    i--;
                    (scale, suffix) = CompactSuffixes[i];
                    mantissa = decimal.Round(value / scale, maxDecimalPlaces,
                        MidpointRounding.AwayFromZero);
                }

                string format;
                if (maxDecimalPlaces <= 0)
                {
                    format = "0";
                }
                else
                {
                    // Places up to the minimum are always shown and the rest only when nonzero.
                    // Min 1 and max 2 give "0.0#", so 1.5 shows as "1.5" and 1.25 as "1.25". Equal
                    // bounds give fixed places, such as "0.00".
                    minDecimalPlaces = Math.Clamp(minDecimalPlaces, 0, maxDecimalPlaces);
                    format = minDecimalPlaces < maxDecimalPlaces
                        ? "0." + new string('0', minDecimalPlaces) +
                          new string('#', maxDecimalPlaces - minDecimalPlaces)
                        : "0." + new string('0', maxDecimalPlaces);
                }

                return mantissa.ToString(format, culture) + suffix;
            }

            return value.ToString(culture);
        }
    }

    public static class CombatNumberFormatter
    {
        public static string FormatRounded(float value)
        {
            // Midpoints round away from zero: 2.5 becomes 3 and -2.5 becomes -3.
            return FormatWhole((long)Math.Round(value, MidpointRounding.AwayFromZero));
        }

        public static string FormatWhole(long value)
        {
            // No decimals, so 1499 shows as "1K" and 1500 as "2K"; values below 1000 show in full.
            return CompactNumberFormatter.FormatCompact(value, 0);
        }
    }
}
