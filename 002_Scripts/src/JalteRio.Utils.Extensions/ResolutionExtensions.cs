using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JalteRio.Utils.Extensions
{
    public static class ResolutionExtensions
    {
        /// <summary>
        /// The resolutions to offer in the mode: in exclusive fullscreen those at the refresh rate,
        /// otherwise each size once (the refresh rate is the display's).
        /// </summary>
        public static IEnumerable<Resolution> GetResolutions(this FullScreenMode mode, RefreshRate refreshRate)
        {
            Resolution[] resolutions = Screen.resolutions;
            return mode == FullScreenMode.ExclusiveFullScreen
                ? resolutions.Where(resolution => RoundedHz(resolution) == System.Math.Round(refreshRate.value))
                : resolutions.GroupBy(resolution => (resolution.width, resolution.height)).Select(sizes => sizes.Last());
        }

        /// <summary>"1920 x 1080 @ 60Hz", with the refresh rate rounded to whole hertz.</summary>
        public static string ToStringRounded(this Resolution resolution) =>
            $"{resolution.width} x {resolution.height} @ {RoundedHz(resolution)}Hz";

        /// <summary>The index of the screen's current size in the list, else the largest listed; null for an empty list.</summary>
        public static int? FindResolutionIndexOrDefault(this List<Resolution> resolutions)
        {
            if (resolutions.Count == 0)
                return null;

            int index = resolutions.FindIndex(resolution => resolution.width == Screen.width && resolution.height == Screen.height);
            return index >= 0 ? index : resolutions.Count - 1;
        }

        private static double RoundedHz(Resolution resolution) => System.Math.Round(resolution.refreshRateRatio.value);
    }
}
