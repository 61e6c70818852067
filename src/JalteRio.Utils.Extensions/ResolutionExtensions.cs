using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JalteRio.Utils.Extensions
{
    public static class ResolutionExtensions
    {
        // In exclusive fullscreen the resolutions at the refresh rate, otherwise each size once (the refresh rate is the display's).
        public static IEnumerable<Resolution> GetResolutions(this FullScreenMode mode, RefreshRate refreshRate)
        {
            Resolution[] resolutions = Screen.resolutions;
            // Rates are compared after rounding, so 59.94 Hz matches 60; otherwise each size keeps
            // only the last entry listed for it.
            return mode == FullScreenMode.ExclusiveFullScreen
                ? resolutions.Where(resolution => RoundedHz(resolution) == System.Math.Round(refreshRate.value))
                : resolutions.GroupBy(resolution => (resolution.width, resolution.height)).Select(sizes => sizes.Last());
        }

        // "1920 x 1080 @ 60Hz"
        public static string ToStringRounded(this Resolution resolution) =>
            $"{resolution.width} x {resolution.height} @ {RoundedHz(resolution)}Hz";

        // The screen's current size, else the largest listed; null for an empty list.
        public static int? FindResolutionIndexOrDefault(this List<Resolution> resolutions)
        {
            if (resolutions.Count == 0)
                return null;

            // Matches size only, so an entry of the current size at any refresh rate counts.
            int index = resolutions.FindIndex(resolution => resolution.width == Screen.width && resolution.height == Screen.height);
            return index >= 0 ? index : resolutions.Count - 1;
        }

        /// <summary>
        /// refreshRateRatio is a fraction, e.g. 60000/1001, about 59.94, rounds to 60.
        /// </summary>
        private static double RoundedHz(Resolution resolution) => System.Math.Round(resolution.refreshRateRatio.value);
    }
}
