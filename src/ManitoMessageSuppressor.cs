/*
 * Silences every Messages.Message overload on the current thread while an instance is alive, using
 * a Harmony prefix that is installed on first construction. The prefix returns false, which skips
 * the message, only while the thread-static flag is set. Dispose clears the flag, and that is not
 * counted across nested instances.
 */
using System.Linq;
using HarmonyLib;
using Verse;

namespace Manito
{
    public sealed class ManitoMessageSuppressor : System.IDisposable
    {
        [System.ThreadStatic]
        private static bool _active;
        private static bool _patched;
        private static readonly object _patchLock = new object();

        public ManitoMessageSuppressor()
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

                var harmony = new Harmony("garvilor.manito.messagesuppressor");

                var prefix = new HarmonyMethod(typeof(ManitoMessageSuppressor), nameof(SuppressPrefix));

                // Every declared overload named Message is patched, so a message is hidden
                // whichever overload the caller uses.
                var messageMethods = AccessTools.GetDeclaredMethods(typeof(Messages))
                    .Where(m => m.Name == "Message");

                foreach (var method in messageMethods)
                {
                    harmony.Patch(method, prefix: prefix);
                }

                _patched = true;
            }
        }

        private static bool SuppressPrefix()
        {
            return !_active;
        }
    }
}
