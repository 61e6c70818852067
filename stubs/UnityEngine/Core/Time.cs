// Stand-in for UnityEngine.Time and UnityEngine.Application (Unity engine): simulated frame time set by the engine loop; application values set by the host.
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Time values here change only when the engine loop sets them; Application.isPlaying is fixed
    /// at true, and Quit only sets quitRequested, sends OnApplicationQuit and cancels the exit
    /// token, with no process ended.
    /// </summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Application
    {
        internal static CancellationTokenSource s_ExitCts = new();
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ChefKnight");
        public static string version { get; set; } = "1.0";
        public static int targetFrameRate { get; set; } = -1;
        public static bool isPlaying => true;
        public static CancellationToken exitCancellationToken => s_ExitCts.Token;
        public static bool quitRequested { get; internal set; }
        public static void Quit()
        {
            quitRequested = true;
            Engine.SendToAll("OnApplicationQuit");
            s_ExitCts.Cancel();
        }
    }
}
