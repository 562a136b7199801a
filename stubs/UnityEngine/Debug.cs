// Stand-in for the Unity engine's log (Debug) and the player application: the log is written to
// the console.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Write("Info", message);

        public static void LogWarning(object message) => Write("Warning", message);

        public static void LogError(object message) => Write("Error", message);

        public static void LogException(Exception exception) => Write("Error", exception);

        private static void Write(string level, object message) => Console.WriteLine($"[{level,-7}:   Unity Log] {message}");
    }
}
