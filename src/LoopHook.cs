using System;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace Veldalix
{
    /// <summary>
    /// Inserts one named system into the Unity player loop, ahead of an existing child of a parent system.
    /// </summary>
    internal static class LoopHook
    {
        /// <summary>
        /// Insert fn into the loop immediately before the system of type before. Replaces any earlier insertion of the
        /// same marker type, then publishes the new loop.
        /// </summary>
        public static bool Insert(Type marker, Type before, PlayerLoopSystem.UpdateFunction fn)
        {
            PlayerLoopSystem sys = PlayerLoop.GetCurrentPlayerLoop();
            // Stripping first makes a repeated Insert with the same marker replace the old entry
            // instead of stacking a second one.
            Strip(ref sys, marker);

            PlayerLoopSystem add = new PlayerLoopSystem();
            add.type = marker;
            add.updateDelegate = fn;

            // When the target type is absent nowhere in the tree, the stripped loop is never
            // published, so an earlier insertion stays live.
            if (!InsertBefore(ref sys, before, add)) { return false; }
            PlayerLoop.SetPlayerLoop(sys);
            return true;
        }

        /// <summary>Remove the system of type marker if present.</summary>
        public static void Remove(Type marker)
        {
            PlayerLoopSystem sys = PlayerLoop.GetCurrentPlayerLoop();
            // The loop is only republished when a marker was actually found.
            if (Strip(ref sys, marker)) { PlayerLoop.SetPlayerLoop(sys); }
        }

        private static bool InsertBefore(ref PlayerLoopSystem sys, Type before, PlayerLoopSystem add)
        {
            PlayerLoopSystem[] subs = sys.subSystemList;
            if (subs == null) { return false; }
            for (int i = 0; i < subs.Length; i++)
            {
                if (subs[i].type == before)
                {
                    // The loop arrays are copied rather than edited in place, since the change
                    // only takes effect through SetPlayerLoop.
                    PlayerLoopSystem[] next = new PlayerLoopSystem[subs.Length + 1];
                    Array.Copy(subs, 0, next, 0, i);
                    next[i] = add;
                    Array.Copy(subs, i, next, i + 1, subs.Length - i);
                    sys.subSystemList = next;
                    return true;
                }
                // The search is depth first: the first match in tree order wins, and insertion
                // happens at most once.
                if (InsertBefore(ref subs[i], before, add)) { return true; }
            }
            return false;
        }

        private static bool Strip(ref PlayerLoopSystem sys, Type marker)
        {
            PlayerLoopSystem[] subs = sys.subSystemList;
            if (subs == null) { return false; }
            bool changed = false;
            int n = 0;
            for (int i = 0; i < subs.Length; i++)
            {
                if (subs[i].type == marker) { changed = true; continue; }
                if (Strip(ref subs[i], marker)) { changed = true; }
                // Entries are compacted in place; kept systems move down over removed ones while
                // their order is preserved.
                subs[n++] = subs[i];
            }
            // A new array is only allocated when something at this level was removed; changes
            // deeper down were already written through ref.
            if (n != subs.Length)
            {
                PlayerLoopSystem[] next = new PlayerLoopSystem[n];
                Array.Copy(subs, next, n);
                sys.subSystemList = next;
            }
            return changed;
        }
    }
}
