using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace Brateria.Shared
{
    /// <summary>
    /// Small logging helper on top of BepInEx.
    ///
    /// Verbose logging (hundreds of lines per second) is gated on a delegate that
    /// each mod wires to its own config bool, so debug output is off in normal
    /// play but one setting flip turns it on when something needs investigating.
    /// Warnings and errors always log.
    /// </summary>
    static class Log
    {
        static ManualLogSource source;
        /// <summary>
        /// Shared by ErrorOnce and WarnOnce and never cleared, so a key reports once per process. A
        /// key used by both reports only through whichever call comes first.
        /// </summary>
        static readonly HashSet<string> logged = new HashSet<string>();

        /// Set this to a bound ConfigEntry before Init (e.g. `C.Verbose`), or
        /// leave null to keep Verbose permanently off.
        public static Func<bool> IsVerbose = null;

        /// <summary>
        /// Until Init runs, every call below is dropped silently through the null-conditional.
        /// </summary>
        internal static void Init(ManualLogSource logger) => source = logger;

        /// True when debug logging is explicitly enabled in this mod's config.
        /// Use it to skip building expensive log strings on hot paths.
        internal static bool Verbose => IsVerbose?.Invoke() == true;

        internal static void Info(object message) => source?.LogInfo(message);
        internal static void Warn(object message) => source?.LogWarning(message);
        internal static void Error(object message) => source?.LogError(message);

        /// High-volume per-event diagnostics, only emitted when Verbose is on.
        internal static void Debug(object message)
        {
            // False both when IsVerbose is null and when it returns false.
            if (Verbose) { source?.LogInfo(message); }
        }

        // Once-per-key logging, so a hook that fails every frame reports once.
        // Returns true the first time the key is seen, if the caller wants to
        // log extra context then.

        internal static bool ErrorOnce(string key, object message)
        {
            // HashSet.Add returns false for a key already present, so repeats return before
            // logging.
            if (!logged.Add(key)) { return false; }
            source?.LogError(message);
            return true;
        }

        internal static bool WarnOnce(string key, object message)
        {
            if (!logged.Add(key)) { return false; }
            source?.LogWarning(message);
            return true;
        }
    }
}
