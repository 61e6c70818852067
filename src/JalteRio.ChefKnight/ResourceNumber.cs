/*
 * A floating number that shows a gained resource amount in the resource's colour, with its icon.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace JalteRio.ChefKnight
{
    public class ResourceNumber : FloatingNumber
    {
        [SerializeField] protected Image _image;

        public void SetProperties(ulong resourceCount, Sprite resourceIcon, Color resourceColor)
        {
            _text.text = FormatResourceCount(resourceCount);
            _text.color = resourceColor;
            _image.sprite = resourceIcon;
        }

        /// <summary>
        /// Below 1000, only the grouped count is shown: 999 becomes "+999". From 1000 up, the
        /// invariant "N0" count is followed by a compact form in parentheses, for example "+12,345
        /// (…)".
        /// </summary>
        private static string FormatResourceCount(ulong resourceCount)
        {
            string totalCount = resourceCount.ToString("N0", CultureInfo.InvariantCulture);
            if (resourceCount < 1000UL)
            {
                return $"+{totalCount}";
            }

            return $"+{totalCount} ({FormatCompact(resourceCount)})";
        }

        private static string FormatCompact(ulong resourceCount)
        {
            return CompactNumberFormatter.FormatCompact(resourceCount, 1, 0);
        }

        /// <summary>
        /// Hands itself back to the spawner singleton, which must exist when this is called.
        /// </summary>
        public override void ReleaseNumber()
        {
            ResourceNumbersSpawner.Instance.ReleaseNumber(this);
        }
    }
}
