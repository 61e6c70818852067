// Stand-in for UnityEngine.Screen / Resolution / RefreshRate / FullScreenMode / QualitySettings / Cursor (Unity engine): display settings kept as plain values.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Display values are fixed or only stored: resolutions is always the same three 60 Hz modes,
    /// and SetResolution just records size and mode, changing currentResolution only for
    /// ExclusiveFullScreen, with no window resized.
    /// </summary>
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0.0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
    }

    public static class Screen
    {
        static readonly RefreshRate s_Rate60 = new() { numerator = 60, denominator = 1 };
        static Resolution s_Desktop = new() { width = 1920, height = 1080, refreshRateRatio = s_Rate60 };

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => s_Desktop;
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRateRatio = s_Rate60 },
            new Resolution { width = 1600, height = 900, refreshRateRatio = s_Rate60 },
            new Resolution { width = 1920, height = 1080, refreshRateRatio = s_Rate60 },
        };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
            if (fullscreenMode == FullScreenMode.ExclusiveFullScreen)
                s_Desktop = new Resolution { width = width, height = height, refreshRateRatio = preferredRefreshRate };
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public enum CursorLockMode { None = 0, Confined = 2 }
    public enum CursorMode { Auto = 0 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }

        // The OS cursor image: nothing is drawn outside Unity.
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }
}
