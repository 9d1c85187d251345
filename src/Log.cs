/*
 * Writes prefixed messages to the Unity log, with once-per-key variants and a ten-second throttle
 * per site for exceptions. Once SetMainThread has recorded the main thread, calls from other
 * threads are queued as closures. They are written only when Flush runs on the main thread, which
 * replays each one through the same method. Before SetMainThread, every call writes directly from
 * whatever thread makes it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Veldalix
{
    public static class Log
    {
        public const string Prefix = "[Veldalix] ";

        // Debug chatter, off by default.
        public static bool verbose;

        /// <summary>
        /// Once the main thread is set, these collections are changed only on it, because each
        /// method defers before touching them.
        /// </summary>
        private static readonly Dictionary<string, float> lastBySite = new Dictionary<string, float>();
        private static readonly Dictionary<string, int> suppressedBySite = new Dictionary<string, int>();
        private static readonly HashSet<string> onceKeys = new HashSet<string>();

        // Messages from other threads are queued and written by Flush on the main thread.
        private static int mainThread;
        private static readonly Queue<Action> fromOtherThreads = new Queue<Action>();
        private const int MaxWaiting = 500;

        public static void SetMainThread()
        {
            mainThread = Thread.CurrentThread.ManagedThreadId;
        }

        private static bool Defer(Action a)
        {
            if (mainThread == 0 || Thread.CurrentThread.ManagedThreadId == mainThread) return false;
            // While 500 messages are waiting, further ones are dropped but still reported as
            // handled, so the caller does not write them directly.
            lock (fromOtherThreads) if (fromOtherThreads.Count < MaxWaiting) fromOtherThreads.Enqueue(a);
            return true;
        }

        public static void Flush()
        {
            while (true)
            {
                Action a;
                lock (fromOtherThreads)
                {
                    if (fromOtherThreads.Count == 0) break;
                    a = fromOtherThreads.Dequeue();
                }
                // Each action runs outside the lock so other threads can keep queueing meanwhile;
                // its exceptions are swallowed so the rest still get written.
                try { a(); } catch { }
            }
        }

        public static void Info(string msg) { if (!Defer(() => Info(msg))) UnityEngine.Debug.Log(Prefix + msg); }
        public static void Warn(string msg) { if (!Defer(() => Warn(msg))) UnityEngine.Debug.LogWarning(Prefix + msg); }
        public static void Error(string msg) { if (!Defer(() => Error(msg))) UnityEngine.Debug.LogError(Prefix + msg); }
        public static void Debug(string msg) { if (verbose && !Defer(() => Debug(msg))) UnityEngine.Debug.Log(Prefix + "[debug] " + msg); }

        /// <summary>
        /// Defer is checked before the key is added, so onceKeys changes only on the main thread,
        /// and the key is used up when the message is written.
        /// </summary>
        public static void InfoOnce(string key, string msg) { if (!Defer(() => InfoOnce(key, msg)) && onceKeys.Add(key)) Info(msg); }
        public static void WarnOnce(string key, string msg) { if (!Defer(() => WarnOnce(key, msg)) && onceKeys.Add(key)) Warn(msg); }

        public static void Exception(string site, Exception e)
        {
            if (Defer(() => Exception(site, e))) return;
            float now = Time.realtimeSinceStartup;
            float last;
            // Example: a site logs at 0 s, is suppressed at 3 s and 7 s, then logs at 12 s with
            // "(2 similar suppressed)" and resets its count.
            if (lastBySite.TryGetValue(site, out last) && now - last < 10f)
            {
                int n; suppressedBySite.TryGetValue(site, out n);
                suppressedBySite[site] = n + 1;
                return;
            }
            int skipped; suppressedBySite.TryGetValue(site, out skipped);
            suppressedBySite[site] = 0;
            lastBySite[site] = now;
            string extra = skipped > 0 ? " (" + skipped + " similar suppressed)" : string.Empty;
            string text;
            // ToString() can throw; fall back to the type name, then to a fixed text.
            try { text = e == null ? "null" : e.ToString(); }
            catch { try { text = e.GetType().Name; } catch { text = "unprintable exception"; } }
            try { UnityEngine.Debug.LogError(Prefix + "Exception in " + site + extra + ": " + text); } catch { }
        }
    }
}
