// Stand-in for UnityEngine.Debug, routed through a BepInEx log source as the game's log is.
using BepInEx.Logging;

namespace UnityEngine
{
    public static class Debug
    {
        private static readonly ManualLogSource Source = new ManualLogSource("Unity Log");

        public static void Log(object message) => Source.Log(LogLevel.Info, message);
        public static void LogWarning(object message) => Source.Log(LogLevel.Warning, message);
        public static void LogError(object message) => Source.Log(LogLevel.Error, message);
    }
}
