// Stand-in for UnityEngine.Debug (Unity engine): log calls written to the console, with the context object's name when given.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        // A development build, as in the editor; the host may turn it off.
        public static bool isDebugBuild { get; set; } = true;
        public static void Log(object message, Object context = null) => Write(Console.Out, "", message, context);
        public static void LogWarning(object message, Object context = null) => Write(Console.Out, "Warning: ", message, context);
        public static void LogError(object message, Object context = null) => Write(Console.Error, "Error: ", message, context);
        public static void LogException(Exception exception, Object context = null) => Write(Console.Error, "Exception: ", exception, context);

        static void Write(System.IO.TextWriter w, string prefix, object message, Object context) =>
            w.WriteLine(context is null ? prefix + message : $"{prefix}{message} ({context.name})");
    }
}

namespace UnityEngine.Assertions
{
    // Named only by `using UnityEngine.Assertions;` in game files; nothing of it is called.
    public static class Assert { }
}
