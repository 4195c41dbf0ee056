/*
 * Times named phases through a profiler found at run time by reflection, with no compile-time link
 * to it. Begin caches the profiler's static BeginScope and EndScope as delegates and returns a
 * token. A token of 0 means no profiler or a failed call, and End ignores it, so callers can
 * always pair the two calls.
 */
using System;
using System.Reflection;

namespace Talsavel.Performance
{
    // Optional, reflection-only bridge to the central microfreeze profiler.
    internal static class ProfileClient
    {
        private delegate long BeginDelegate(string owner, string phase);
        private delegate void EndDelegate(long token);

        private static BeginDelegate sBegin;
        private static EndDelegate sEnd;
        /// <summary>
        /// Earliest tick for the next search; it starts at 0, so the first Begin searches at once.
        /// </summary>
        private static long sNextProbe;

        internal static long Begin(string owner, string phase)
        {
            try
            {
                if (sBegin == null)
                {
                    long now = DateTime.UtcNow.Ticks;
                    // Ticks are 100 ns, so 200000000 is 20 s. A wait longer than that, as after
                    // the clock moves back, is ignored and the search runs.
                    if (now < sNextProbe && sNextProbe - now < 200000000L) return 0L;
                    sNextProbe = now + 100000000L; // reflection scan recurs at most once every 10 s until found
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type type = assembly.GetType("Talsavel.LagGuardian.MicrofreezeProfiler", false);
                        if (type == null) continue;
                        MethodInfo begin = type.GetMethod("BeginScope", BindingFlags.Public | BindingFlags.Static);
                        MethodInfo end = type.GetMethod("EndScope", BindingFlags.Public | BindingFlags.Static);
                        if (begin == null || end == null) continue;
                        // sEnd is set before sBegin, so End already has a delegate once Begin can
                        // hand out tokens.
                        sEnd = (EndDelegate)Delegate.CreateDelegate(typeof(EndDelegate), end);
                        sBegin = (BeginDelegate)Delegate.CreateDelegate(typeof(BeginDelegate), begin);
                        break;
                    }
                }
                return sBegin == null ? 0L : sBegin(owner, phase);
            }
            catch
            {
                return 0L;
            }
        }

        internal static void End(long token)
        {
            if (token == 0L) return;
            try
            {
                EndDelegate end = sEnd;
                if (end != null) end(token);
            }
            catch
            {
            }
        }
    }
}
