using System;
using System.Collections.Generic;

namespace Veldalix
{
    /// <summary>
    /// Lines that arrived while the radio was busy, with their cooldown bookkeeping. Pure: no Unity, no audio, no file access.
    /// </summary>
    /// <remarks>
    /// Higher priority plays first; equals keep their arrival order; stale events expire.
    /// </remarks>
    public sealed class ModEventQueue
    {
        public sealed class Entry
        {
            public string Id;
            public int Priority;
            public double Cooldown;
            public double At;
            public object Data;
        }

        private readonly List<Entry> pending = new List<Entry>();
        private readonly Dictionary<string, double> lastPlayed = new Dictionary<string, double>();
        private double lastAny = double.NegativeInfinity;

        public int Count { get { return pending.Count; } }

        /// <summary>Returns null when accepted, else the reason. Equal ids do not queue twice; recently played ids are declined by cooldown.</summary>
        public string Offer(string id, int priority, double cooldown, double now, object data)
        {
            // Expiring first lets stale entries free their slots before the full-queue check.
            Expire(now);
            double played;
            // Cooldown is checked before the queue is, so a recently played id is declined even
            // when the queue has room.
            if (lastPlayed.TryGetValue(id, out played) && now - played < cooldown) { return "cooldown"; }
            if (pending.Exists(e => e.Id == id)) { return "already waiting"; }
            if (pending.Count >= ModEvents.MaxPending) { return "queue full"; }
            pending.Add(new Entry { Id = id, Priority = priority, Cooldown = cooldown, At = now, Data = data });
            return null;
        }

        /// <summary>True if an event whose id starts with prefix is already waiting in the queue.</summary>
        public bool Waiting(string prefix)
        {
            foreach (Entry e in pending) { if (e.Id.StartsWith(prefix, StringComparison.Ordinal)) { return true; } }
            return false;
        }

        /// <summary>
        /// Take the event that should play now: highest priority, oldest first among equals, past the global gap unless high.
        /// </summary>
        /// <remarks>
        /// Events below minPriority are skipped. Expired events leave first.
        /// </remarks>
        public Entry Take(double now, int minPriority)
        {
            Expire(now);
            Entry best = null;
            foreach (Entry e in pending)
            {
                if (e.Priority < minPriority) { continue; }
                // High priority, 2, is the only level that can jump the 30 second gap after any
                // take.
                if (e.Priority < 2 && now - lastAny < ModEvents.GlobalGap) { continue; }
                // The comparison is strict, so among equal At times the earlier list entry wins
                // and arrival order holds.
                if (best == null || e.Priority > best.Priority || (e.Priority == best.Priority && e.At < best.At)) { best = e; }
            }
            if (best == null) { return null; }
            pending.Remove(best);
            // Both stamps are set on take rather than on play, so a take that does not play must
            // be reverted with Undo.
            lastPlayed[best.Id] = now;     // the cooldown runs from the take
            lastAny = now;
            return best;
        }

        /// <summary>Withdraw a take whose line did not play: the cooldown is undone and the global gap restored.</summary>
        public void Undo(Entry e, double previousAny)
        {
            if (e == null) { return; }
            lastPlayed.Remove(e.Id);
            // The caller must pass LastAny as it was before the Take, or else the gap is restored
            // to the wrong time.
            lastAny = previousAny;
        }

        /// <summary>When any queued event was last taken.</summary>
        public double LastAny { get { return lastAny; } }

        /// <summary>Remove a waiting event. True when one was removed.</summary>
        public bool Cancel(string id)
        {
            // This removes every entry with the id, though Offer lets at most one wait at a time.
            return pending.RemoveAll(e => e.Id == id) > 0;
        }

        private void Expire(double now)
        {
            // Entries older than 90 seconds are dropped once the age strictly exceeds the limit.
            pending.RemoveAll(e => now - e.At > ModEvents.MaxAge);
        }

        /// <summary>Drop every waiting event; cooldowns are kept.</summary>
        public void Clear()
        {
            pending.Clear();
        }
    }
}
