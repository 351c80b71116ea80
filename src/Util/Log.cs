/*
 * Wraps a BepInEx log source; every call does nothing until Init supplies it. Debug messages go
 * out at Info level with a "[Debug]" prefix, and only while the supplied predicate returns true.
 */
using System;
using BepInEx.Logging;

namespace SolvoBex.Util
{
    internal static class Log
    {
        private static ManualLogSource? _source;
        private static Func<bool>? _debugEnabled;

        internal static void Init(ManualLogSource source, Func<bool> debugEnabled)
        {
            _source = source;
            _debugEnabled = debugEnabled;
        }

        /// <summary>
        /// The predicate is called on every check, so a config change applies at once; before Init
        /// this is false.
        /// </summary>
        internal static bool IsDebugEnabled => _debugEnabled != null && _debugEnabled();

        internal static void Info(string message) => _source?.LogInfo(message);

        internal static void Warn(string message) => _source?.LogWarning(message);

        internal static void Error(string message) => _source?.LogError(message);

        internal static void Debug(string message)
        {
            if (IsDebugEnabled)
            {
                _source?.LogInfo("[Debug] " + message);
            }
        }
    }
}
