/*
 * Writes through the plug-in's log source; silent until the plug-in has started.
 */
using BepInEx.Logging;

namespace PlanetFreeze
{
    public static class Log
    {
        internal static ManualLogSource Source;

        public static void Info(object message) => Source?.LogInfo(message);
        public static void Warn(object message) => Source?.LogWarning(message);
        public static void Error(object message) => Source?.LogError(message);
    }
}
