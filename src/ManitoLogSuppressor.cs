/*
 * Hides selected Verse.Log errors and warnings by patching Log.Error(string) and
 * Log.Warning(string) with a Harmony prefix the first time an instance is created. Creating an
 * instance turns the filter on for the current thread, and Dispose turns it off, so callers wrap
 * noisy work in a using block. Once the patch exists, one pattern is dropped at all times. The
 * other patterns are dropped only while a suppressor is active on that thread, and non-matching
 * text still reaches the log.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Verse;

namespace Manito
{
    public sealed class ManitoLogSuppressor : IDisposable
    {
        /// <summary>
        /// The flag is per thread, so a suppressor on one thread never hides logs raised on
        /// another. Nesting is not counted, so disposing an inner suppressor also turns the filter
        /// off for an outer one.
        /// </summary>
        [ThreadStatic]
        private static bool _active;
        private static bool _patched;
        private static readonly object _patchLock = new object();

        private static readonly string[] SuppressedPatterns = new[]
        {
            "but is not deep-saved",
            "Could not resolve reference to object",
            "spawned in bugged state",
            "Could not load reference to",
            "had null def after loading",
            "Null key while loading dictionary",
            "Cross-reference"
        };

        private static readonly string[] AlwaysSuppressedPatterns = new[]
        {
            "Drop pod left the map"
        };

        public ManitoLogSuppressor()
        {
            EnsurePatched();
            _active = true;
        }

        public void Dispose()
        {
            _active = false;
        }

        private static void EnsurePatched()
        {
            // This is a double check: the unlocked read skips the lock once patched, and the
            // second check inside the lock stops two threads from both patching.
            if (_patched)
            {
                return;
            }

            lock (_patchLock)
            {
                if (_patched)
                {
                    return;
                }

                Harmony harmony = new Harmony("garvilor.manito.logsuppressor");
                Type logType = typeof(Verse.Log);

                // If an overload is not found, that method stays unpatched, but _patched is still
                // set, so patching is not retried.
                MethodInfo errorMethod = AccessTools.Method(logType, "Error", new[] { typeof(string) });
                MethodInfo warningMethod = AccessTools.Method(logType, "Warning", new[] { typeof(string) });

                HarmonyMethod prefix = new HarmonyMethod(typeof(ManitoLogSuppressor), nameof(SuppressPrefix));

                if (errorMethod != null)
                {
                    harmony.Patch(errorMethod, prefix: prefix);
                }

                if (warningMethod != null)
                {
                    harmony.Patch(warningMethod, prefix: prefix);
                }

                _patched = true;
            }
        }

        /// <summary>
        /// Returning false skips the original log call, and returning true lets it run. Matching is
        /// a case-sensitive substring test, so "Could not resolve reference to object X" is dropped
        /// only while a suppressor is active.
        /// </summary>
        private static bool SuppressPrefix(string text)
        {
            if (text == null)
            {
                return true;
            }

            for (int i = 0; i < AlwaysSuppressedPatterns.Length; i++)
            {
                if (text.Contains(AlwaysSuppressedPatterns[i]))
                {
                    return false;
                }
            }

            if (!_active)
            {
                return true;
            }

            for (int i = 0; i < SuppressedPatterns.Length; i++)
            {
                if (text.Contains(SuppressedPatterns[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
