/*
 * Smart Format extension, picked by the formatter name "percentage" or "percent". It writes a
 * number times 100 with at most two decimals and a percent sign, so 0.125f becomes "12.5%" and int
 * 3 becomes "300%". Any other value type returns false and is left to other formatters.
 */
using UnityEngine.Localization;
using UnityEngine.Localization.SmartFormat.Core.Extensions;

namespace JalteRio.ChefKnight.UI
{
    [System.Serializable]
    [DisplayName("Number as Percentage Formatter")]
    public class PercentageFormatter : FormatterBase
    {
        public override string[] DefaultNames => new[] { "percentage", "percent" };
    
        public override bool TryEvaluateFormat(IFormattingInfo formattingInfo)
        {
            switch (formattingInfo.CurrentValue)
            {
                case float f:
                    // The "0.##" format drops trailing zeros, so 0.5f gives "50%" and not
                    // "50.00%". The decimal separator follows the current culture.
                    formattingInfo.Write((f * 100f).ToString("0.##") + "%");
                    return true;
                case double d:
                    formattingInfo.Write((d * 100d).ToString("0.##") + "%");
                    return true;
                case int i:
                    // int and uint values are scaled as float, so 1 is written as "100%".
                    formattingInfo.Write((i * 100f).ToString("0.##") + "%");
                    return true;
                case uint u:
                    formattingInfo.Write((u * 100f).ToString("0.##") + "%");
                    return true;
                default:
                    return false;
            }
        }
    }
}
