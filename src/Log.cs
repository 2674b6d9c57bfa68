/*
 * Sends the add-on's messages to the BepInEx log source given to Init, and adds a debug level that
 * a delegate switches on or off. It also wraps host callbacks so that an exception is caught and
 * logged once for each site name. Until Init runs, every write goes nowhere, because each call
 * uses the null-conditional operator on the unset source.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace ManaShield
{
    internal static class Log
    {
        private static ManualLogSource _source;

        // Debug output is on when this returns true (the plugin wires it to its DebugLogging config).
        public static Func<bool> DebugEnabled { get; set; } = () => false;

        public static void Init(ManualLogSource source)
        {
            _source = source;
        }

        public static void Info(string message) => _source?.LogInfo(message);
        public static void Warning(string message) => _source?.LogWarning(message);
        public static void Error(string message) => _source?.LogError(message);

        public static void Debug(string message)
        {
            // The null check covers a caller that sets DebugEnabled to null; debug output then
            // stays off.
            if (DebugEnabled != null && DebugEnabled())
            {
                _source?.LogInfo("[debug] " + message);
            }
        }

        // Framework hooks (Harmony patches, OnDestroy, ...) must never throw into the host:
        // run them through this.
        public static void Guard(string site, Action body)
        {
            try
            {
                body();
            }
            catch (Exception e)
            {
                // The exception is swallowed after it is logged, so the caller goes on as if body
                // had returned normally.
                Once(site, e);
            }
        }

        // Logs only the first failure per site instead of one per frame.
        private static readonly HashSet<string> Reported = new HashSet<string>();

        public static void Once(string site, Exception e)
        {
            // HashSet.Add returns false for a site already seen, so a hook that fails every frame
            // writes a single error; the set is never cleared.
            if (Reported.Add(site))
            {
                Error($"{site} failed (further errors here are not logged): {e}");
            }
        }
    }
}
