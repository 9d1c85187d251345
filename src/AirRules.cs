using System;

namespace Veldalix
{
    /// <summary>Pure air-arbitration predicates and gates: the thresholds, windows and ring
    /// discipline that decide what may start on the single crew channel. None of these read
    /// Unity state</summary>
    public static class AirRules
    {
        /// <summary>Minimum silence before a turn that has not begun, or an opener, may start</summary>
        public const float IntercomStartGap = 2f;

        /// <summary>Minimum silence before a turn that has begun may resume, shorter than
        /// IntercomStartGap</summary>
        public const float ChatResumeGap = 1.5f;

        /// <summary>Longest a turn may stay paused</summary>
        public const float ChatMaxPause = 20f;

        /// <summary>Most a callout may wait before speaking anyway</summary>
        public const float CalloutMaxDefer = 4f;

        /// <summary>The shorter wait bound for a callout</summary>
        public const float DockCalloutMaxDefer = 2f;

        /// <summary>How long before a due radio callout an opener yields</summary>
        public const float IntercomRadioLead = 15f;

        /// <summary>How long an opener may wait for that lead before it starts anyway</summary>
        public const float IntercomLeadMaxWait = 45f;

        /// <summary>Rank of a callout event: blackout entry highest, staging and chute events
        /// next, everything else lowest</summary>
        public static int CalloutRank(string ev)
        {
            if (ev == "blackout_enter") return 3;
            // Each tier lists exact event names; any other name, null included, ranks 1.
            if (ev == "staging" || ev == "chute_semi" || ev == "chute_drogue"
                || ev == "chute_full") return 2;
            return 1;
        }

        /// <summary>Whether a new callout may replace the one it would otherwise wait behind: it
        /// must rank at least as high</summary>
        public static bool CalloutReplacesPending(string pendingEv, string newEv)
        {
            // Equal rank replaces, so the newer of two like callouts wins.
            return CalloutRank(newEv) >= CalloutRank(pendingEv);
        }

        /// <summary>
        /// A callout with no event name gets the shorter bound.
        /// </summary>
        public static float CalloutMaxDeferFor(string ev)
        {
            return ev == null ? DockCalloutMaxDefer : CalloutMaxDefer;
        }

        /// <summary>Whether a turn may start now, given whether it has begun. Nothing may start
        /// while radio is audible, queued or pending; a turn that has begun needs ChatResumeGap of
        /// quiet, one that has not needs IntercomStartGap</summary>
        public static bool ChatTurnMayStart(bool started, bool radioAudible, bool radioQueued,
                                            bool radioPending, float sinceRadio)
        {
            // Any radio activity blocks chat regardless of how long it has been quiet.
            if (radioAudible || radioQueued || radioPending) return false;
            float required = started ? ChatResumeGap : IntercomStartGap;
            return sinceRadio >= required;
        }

        /// <summary>An opener may start after the same silence as a turn that has not begun</summary>
        public static bool IntercomMayStart(bool radioAudible, bool radioQueued, bool radioPending,
                                            float sinceRadio)
        {
            return ChatTurnMayStart(false, radioAudible, radioQueued, radioPending, sinceRadio);
        }

        /// <summary>The lead gate, layered over the plain one: an opener yields while a radio
        /// callout is within IntercomRadioLead of coming due (radioDueIn negative when none is),
        /// until it has waited IntercomLeadMaxWait</summary>
        public static bool IntercomMayStart(bool radioAudible, bool radioQueued, bool radioPending,
                                            float sinceRadio, float radioDueIn, float waitedFor)
        {
            if (!IntercomMayStart(radioAudible, radioQueued, radioPending, sinceRadio)) return false;
            // A negative due time means nothing is due, so the lead never blocks; past
            // IntercomLeadMaxWait the opener goes anyway.
            return !(radioDueIn >= 0f && radioDueIn < IntercomRadioLead
                && waitedFor < IntercomLeadMaxWait);
        }

        /// <summary>Whether chat holds the air: an intercom line is audible, or a begun turn has a
        /// line queued</summary>
        public static bool ChatHoldsAir(bool started, bool chatQueued, bool intercomAudible)
        {
            // An unstarted turn's queued line does not hold the air, letting radio go ahead of a
            // turn that has not begun.
            return intercomAudible || (started && chatQueued);
        }

        /// <summary>Radio may start only while no intercom turn is open</summary>
        public static bool RadioMayStart(bool intercomTurnOpen)
        {
            return !intercomTurnOpen;
        }

        /// <summary>Radio may start only while no intercom turn is open and chat does not hold the
        /// air</summary>
        public static bool RadioMayStart(bool intercomTurnOpen, bool chatHoldsAir)
        {
            return !intercomTurnOpen && !chatHoldsAir;
        }

        /// <summary>
        /// A chat head that would open a turn gives way only when radio is queued behind it.
        /// </summary>
        public static bool ChatShouldYield(bool headOpensTurn, bool radioQueuedBehind)
        {
            return headOpensTurn && radioQueuedBehind;
        }

        /// <summary>
        /// Strictly more than ChatMaxPause; exactly 20 s is still allowed.
        /// </summary>
        public static bool ChatPausedTooLong(float pausedFor)
        {
            return pausedFor > ChatMaxPause;
        }

        /// <summary>Move every item admitted by first to the front of the ring, keeping each
        /// group's relative order. The ring is rearranged in place; scratch is a caller-owned temp
        /// at least count items wide, cleared after use. The split point is returned: the first
        /// split items from head are the first group, the rest follow</summary>
        public static int StablePartitionRing<T>(T[] ring, int head, int count,
                                                 Predicate<T> first, T[] scratch)
        {
            // Two passes over the live span: first the admitted items, then the rest, so each
            // group keeps its order.
            int n = ring.Length;
            int split = 0;
            for (int i = 0; i < count; i++)
            {
                T item = ring[(head + i) % n];
                // The predicate runs twice per item, so it must give the same answer both times.
                if (first(item)) scratch[split++] = item;
            }
            int tail = split;
            for (int i = 0; i < count; i++)
            {
                T item = ring[(head + i) % n];
                if (!first(item)) scratch[tail++] = item;
            }
            for (int i = 0; i < count; i++)
            {
                ring[(head + i) % n] = scratch[i];
                // Scratch slots are reset so the temp holds no references after the call.
                scratch[i] = default(T);
            }
            return split;
        }
    }
}
