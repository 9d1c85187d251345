using System;
using System.Collections.Generic;

namespace Veldalix
{
    // Pure decision state for the game-poking watchers. No UnityEngine, no access
    // to game objects: the caller reads the world and passes plain values, so every
    // watcher here can be tested against in-test fakes. eq. ScienceWatcher below.

    public class ScienceWatcher
    {
        public const int MaxQueued = 3;
        public const double MaxWait = 120.0;

        // Subject ID and value from the last experiment fired, for the caller.
        public string firedSubject;
        public float firedAmount;

        double lastAny = double.NegativeInfinity;
        readonly Dictionary<string, double> lastTopic = new Dictionary<string, double>();

        struct Queued
        {
            public string topic, body, bodyName, subject;
            public double since, maxAge;
            public float amount;
        }
        readonly List<Queued> queue = new List<Queued>(MaxQueued);

        public int QueuedCount => queue.Count;

        public void Reset()
        {
            lastAny = double.NegativeInfinity;
            lastTopic.Clear();
            queue.Clear();
            firedSubject = null;
            firedAmount = 0f;
        }

        // Decide for a science result. Fires unless still cooling down from an
        // experiment or this topic, in which case it waits in the queue for Tick.
        // amount: value earned, handed back through firedAmount.
        // bodyName: body name carried along with the result.
        public bool OnExperiment(double now, string subjectID, string bodyKey,
                                 double cooldown, double topicCooldown, double maxAge,
                                 out EventRequest r, float amount = 0f,
                                 string bodyName = null)
        {
            r = default(EventRequest);
            string tid = EventWatchers.ExperimentId(subjectID);
            // All unrecognised experiment ids share the "any" topic, so they cool down together as
            // one topic.
            string topic = tid == "other" ? "any" : tid;

            // The topic cooldown rejects outright rather than queueing, so a repeat of the same
            // topic inside topicCooldown is lost.
            if (lastTopic.TryGetValue(topic, out double lt) && now - lt < topicCooldown)
                return false;

            // A fresh result does not jump results already waiting in the queue.
            for (int i = 0; i < queue.Count; i++)
                if (queue[i].topic == topic) return false;

            // Once anything waits, new results queue behind it even after the cooldown has passed,
            // so Tick releases them in arrival order. When the queue already holds MaxQueued
            // entries the result is dropped, not fired.
            if (now - lastAny < cooldown || queue.Count > 0)
            {
                if (queue.Count < MaxQueued)
                    queue.Add(new Queued { topic = topic, body = bodyKey,
                        bodyName = bodyName, since = now, maxAge = maxAge,
                        subject = subjectID, amount = amount });
                return false;
            }

            firedSubject = subjectID;
            firedAmount = amount;
            r = Fire(now, topic, bodyKey, maxAge);
            r.bodyName = bodyName ?? string.Empty;
            return true;
        }

        // Release one queued result once the cooldown has passed, dropping any that waited too long.
        public bool Tick(double now, double cooldown, out EventRequest r)
        {
            r = default(EventRequest);
            // Walk backwards so RemoveAt does not skip the entry that slides into the freed index.
            // MaxWait applies to every entry; its own maxAge only travels into the request.
            for (int i = queue.Count - 1; i >= 0; i--)
                if (now - queue[i].since > MaxWait) queue.RemoveAt(i);

            // At most one result is released per call, so three queued results with a 30 second
            // cooldown go out at 0, 30 and 60 seconds after the cooldown first clears.
            if (queue.Count == 0 || now - lastAny < cooldown) return false;

            Queued q = queue[0];
            queue.RemoveAt(0);
            firedSubject = q.subject;
            firedAmount = q.amount;
            r = Fire(now, q.topic, q.body, q.maxAge);
            r.bodyName = q.bodyName ?? string.Empty;
            return true;
        }

        /// <summary>
        /// Both the global and the per-topic clocks restart here, whether the result fired directly
        /// or came from the queue.
        /// </summary>
        EventRequest Fire(double now, string topic, string bodyKey, double maxAge)
        {
            lastAny = now;
            lastTopic[topic] = now;
            return EventWatchers.Make("science", "calm", topic, bodyKey,
                false, (float)maxAge, 2);
        }
    }

    public class PartLossWatcher
    {
        public const int PanicParts = 3;
        public int pending;
        double windowStart;
        public int lastCount;
        double cooldownUntil = double.NegativeInfinity;

        public PartLossWatcher() { }
        public void Reset()
        {
            pending = 0;
            cooldownUntil = double.NegativeInfinity;
        }

        public void OnPartLost(double now, int count)
        {
            // Losses during the cooldown are ignored entirely, not deferred, so debris from the
            // same breakup cannot trigger a second announcement.
            if (count <= 0 || now < cooldownUntil) return;
            // The window runs from the first loss of a batch; later losses add to the count
            // without extending it.
            if (pending == 0) windowStart = now;
            pending += count;
        }

        public bool Tick(double now, double window, double cooldown, bool crewPanics,
                         out EventRequest r)
        {
            r = default(EventRequest);
            // With window 2, losses at 0 s and 1.5 s are reported together at 2 s, and a total of
            // PanicParts or more turns the tone to panic.
            if (pending <= 0 || now - windowStart < window) return false;
            // Kept after pending is cleared so the caller can read how many parts the announcement
            // covered.
            lastCount = pending;
            bool panic = pending >= PanicParts || crewPanics;
            pending = 0;
            cooldownUntil = now + cooldown;
            r = EventWatchers.Make("part_lost", panic ? "panic" : "tense", "any", string.Empty,
                false, 8f, 5);
            return true;
        }
    }

    public class PowerWatcher
    {
        public bool low;

        public PowerWatcher() { }
        public void Reset() { low = false; }

        // Feed the power level of the controlled vessel each check. Reports once when the
        // level drops below lowFrac, and again once it has recovered past okFrac.
        // eva: the controlled vessel is an EVA kerbal with no electric charge part.
        public bool Update(double ecFrac, double ecMax, bool eva,
                           double lowFrac, double okFrac, double minMax,
                           out EventRequest r)
        {
            r = default(EventRequest);
            // A vessel with too little or no capacity is skipped rather than reported.
            if (eva || !(ecMax >= minMax) || ecMax <= 0.0 || double.IsNaN(ecFrac)) return false;
            // Keeps the recovery threshold at or above the low threshold, so the two form a
            // hysteresis band and a level hovering at one value cannot flip back and forth.
            if (okFrac < lowFrac) okFrac = lowFrac;
            if (!low && ecFrac < lowFrac)
            {
                low = true;
                r = EventWatchers.Make("power_low", "tense", "any", string.Empty,
                    false, 120f, 4);
                return true;
            }
            if (low && ecFrac > okFrac)
            {
                low = false;
                r = EventWatchers.Make("power_ok", "calm", "any", string.Empty,
                    false, 120f, 4);
                return true;
            }
            return false;
        }
    }

    public class SignalWatcher
    {
        public bool hasState;
        public bool connected = true;
        public bool announcedLost;
        bool candidate, hasCandidate;
        double candidateSince;
        double lastLost = double.NegativeInfinity;

        public SignalWatcher() { }
        public void Reset()
        {
            hasState = false;
            connected = true;
            announcedLost = false;
            hasCandidate = false;
        }

        public bool Update(double now, bool isConnected, bool suppress, double hold,
                           double cooldown, out EventRequest r)
        {
            r = default(EventRequest);
            // Take the first check without announcing: a vessel can legitimately
            // load already cut off from the network.
            if (!hasState)
            {
                // While suppressed the first reading is not taken, so the baseline is set from the
                // first unsuppressed check.
                if (suppress) return false;
                hasState = true;
                connected = isConnected;
                return false;
            }
            // A suppressed check or a return to the settled state cancels any change in progress,
            // so the new state must hold for the full hold time afresh.
            if (suppress || isConnected == connected)
            {
                hasCandidate = false;
                return false;
            }
            // A flip to the opposite value restarts the hold timer from this check.
            if (!hasCandidate || candidate != isConnected)
            {
                hasCandidate = true;
                candidate = isConnected;
                candidateSince = now;
            }
            if (now - candidateSince < hold) return false;

            hasCandidate = false;
            // The new state is adopted even when the loss announcement is held back by the
            // cooldown below, and announcedLost then stays false, so the matching regain is silent
            // too.
            connected = isConnected;
            if (!connected)
            {
                // The cooldown applies only to losses; a regain is always announced when its loss
                // was.
                if (now - lastLost < cooldown) return false;
                lastLost = now;
                announcedLost = true;
                r = EventWatchers.Make("signal_lost", "tense", "any", string.Empty,
                    true, 30f, 3);
                return true;
            }
            // Do not announce a regain for a loss that was never reported.
            if (!announcedLost) return false;
            announcedLost = false;
            r = EventWatchers.Make("signal_back", "calm", "any", string.Empty,
                false, 30f, 3);
            return true;
        }
    }

    public class CrewLossWatcher
    {
        readonly HashSet<string> known = new HashSet<string>();
        readonly HashSet<string> reported = new HashSet<string>();
        // Deaths seen but not yet spoken, held back so a wave lands together.
        public readonly List<string> pending = new List<string>();
        // Names read out since the last take, for the caller to display.
        public readonly List<string> lastNames = new List<string>();
        double firstAt;

        public int KnownCount => known.Count;

        public void Reset()
        {
            known.Clear();
            reported.Clear();
            pending.Clear();
            lastNames.Clear();
        }

        // Remember who the roster held, so a later plain disappearance can
        // only be a death and never a transfer to another vessel and back.
        public void Know(string name)
        {
            if (!string.IsNullOrEmpty(name)) known.Add(name);
        }

        public bool IsKnown(string name)
        {
            return !string.IsNullOrEmpty(name) && known.Contains(name);
        }

        // A known kerbal vanished from the roster. Returns true
        // when this is a fresh, worth-reporting death.
        public bool OnLost(double now, string name)
        {
            // Each name is reported at most once until Tick forgets it as a transfer or Reset
            // clears it.
            if (!IsKnown(name) || reported.Contains(name)) return false;
            reported.Add(name);
            // The delay counts from the first death of a wave, so later deaths join it without
            // pushing the announcement back.
            if (pending.Count == 0) firstAt = now;
            pending.Add(name);
            return true;
        }

        // Once the wave has had time to arrive, build the event. Nothing is
        // pending again after this, so each wave is spoken once and no more.
        public bool Tick(double now, double delay, double maxAge, out EventRequest r)
        {
            return Tick(now, delay, maxAge, null, out r);
        }

        // stillLost filters the settled wave: anyone it rejects was a transfer,
        // not a death, and is left out of lastNames. Rejected names are forgotten
        // so they can be reported again later.
        public bool Tick(double now, double delay, double maxAge, Predicate<string> stillLost,
                         out EventRequest r)
        {
            r = default(EventRequest);
            // With delay 5, deaths at 10 s and 13 s are both spoken at 15 s.
            if (pending.Count == 0 || now - firstAt < delay) return false;
            lastNames.Clear();
            foreach (string name in pending)
            {
                if (stillLost == null || stillLost(name)) lastNames.Add(name);
                else reported.Remove(name);
            }
            pending.Clear();
            // A wave made only of transfers is consumed without an event.
            if (lastNames.Count == 0) return false;
            r = EventWatchers.Make("crew_lost", "tense", "any", string.Empty,
                false, (float)maxAge, 6);
            return true;
        }
    }

    // Turns one kerbal name per event into announcement ids, waiting a beat so
    // a wave lands as one line and falling back to a group after MaxAge.
    public class NameBatch
    {
        public const double Quiet = 9.0;
        public const double Grace = 3.0;
        public const double MaxAge = 60.0;
        public readonly List<string> names = new List<string>();
        double first, last;

        public int Count => names.Count;

        public void Add(double now, string name)
        {
            // Duplicate names within a pending group are dropped, so a repeated event does not
            // inflate the count.
            if (string.IsNullOrEmpty(name) || names.Contains(name)) return;
            if (names.Count == 0) first = now;
            last = now;
            names.Add(name);
        }

        // The names to announce now, or null while the group is still settling.
        public List<string> Take(double now)
        {
            return Take(now, false, Quiet);
        }

        // busy is whether the game is holding its spoken line; wait a touch
        // longer then, as long as MaxAge has not run out.
        public List<string> Take(double now, bool busy, double wait)
        {
            if (names.Count == 0) return null;
            // After MaxAge since the first name the group is released even while busy or still
            // receiving names. Before that it waits for wait seconds without a new name.
            if (now - first < MaxAge && (busy || now - last < wait)) return null;
            // Returns a copy so the caller keeps the names after the batch is cleared for the next
            // group.
            var got = new List<string>(names);
            names.Clear();
            return got;
        }

        public static string IdFor(string id, int n)
        {
            // A count of zero or less yields the single id, 2 yields the "_two" id and 3 or more
            // the "_group" id.
            return n <= 1 ? id : n == 2 ? id + "_two" : id + "_group";
        }

        public void Remove(string name) { names.Remove(name); }
        public void Clear() { names.Clear(); }
    }
}
