using System;
using System.Collections.Generic;

namespace Veldalix
{
    /// <summary>
    /// Decides when a probe has earned a milestone line (mission day, orbit,
    /// landing), so each one is spoken at most once per vessel.
    /// </summary>
    public class ProbeMilestones
    {
        /// <summary>
        /// Milestone day counts, ascending, so a later index is always the stronger milestone;
        /// DayTopics must stay index-aligned with it.
        /// </summary>
        public static readonly int[] Days = { 1, 10, 100, 365 };

        // Topic ids, one per Days index, in step with it.
        public static readonly string[] DayTopics = {
            "day1", "day10", "day100", "day365"
        };

        // One entry per vessel id: every milestone that vessel has already
        // earned, so switching vessels back and forth re-speaks nothing.
        readonly Dictionary<string, HashSet<string>> done
            = new Dictionary<string, HashSet<string>>();

        // Optional outside memory of facts already spoken.
        public Func<string, bool> WasRemembered;
        public Action<string> Remember;

        /// <summary>Mission days elapsed, the count of completed days.</summary>
        public static int FullDays(double missionTime, double dayLength)
        {
            // MissionDay is 1-based, so subtracting one gives completed days: at 2.5 day-lengths
            // in, MissionDay is 3 and this returns 2.
            return ProbeRules.MissionDay(missionTime, dayLength) - 1;
        }

        /// <summary>
        /// True when the key is not yet in outside memory, and records it there as a side effect;
        /// with no hooks set every key counts as new.
        /// </summary>
        bool NewFact(string key)
        {
            if (WasRemembered != null && WasRemembered(key)) return false;
            if (Remember != null) Remember(key);
            return true;
        }

        public const string Orbit = "orbit";

        static string BodyKey(string kind, string body)
        {
            // A null body shares the key of an empty body name, so the two never earn separate
            // orbit or landing lines.
            return kind + ":" + (body ?? string.Empty);
        }

        public const string Landing = "landing";

        // The first call for a vessel seeds its set with everything the clock
        // and its state already show, so none of it is spoken; `fresh` tells
        // the caller this happened.
        HashSet<string> For(string vesselId, double missionTime, double dayLength,
            bool orbiting, bool landed, string body, out bool fresh)
        {
            HashSet<string> set;
            // fresh is true only on a vessel's first sighting; the seeded set is stored so later
            // calls see it as known.
            fresh = !done.TryGetValue(vesselId, out set);
            if (!fresh) return set;
            set = new HashSet<string>();
            // Any day already reached counts as spoken, so loading a vessel on day 120 marks day1,
            // day10 and day100 without announcing them.
            int days = FullDays(missionTime, dayLength);
            for (int i = 0; i < Days.Length; i++)
                if (days >= Days[i]) set.Add(DayTopics[i]);
            if (orbiting) set.Add(BodyKey(Orbit, body));
            if (landed) set.Add(BodyKey(Landing, body));
            done[vesselId] = set;
            return set;
        }

        /// <summary>
        /// The day milestone (or the orbit) this vessel has newly earned, or
        /// null. The first call for a vessel only records its state. When
        /// several days are earned at once, all are marked and the strongest
        /// is returned.
        /// </summary>
        public string Update(string vesselId, double missionTime, double dayLength,
            bool orbiting, bool landed, string body)
        {
            if (string.IsNullOrEmpty(vesselId)) return null;
            bool fresh;
            var set = For(vesselId, missionTime, dayLength, orbiting, landed, body, out fresh);
            // The seeding call never announces anything, even if a milestone was just crossed.
            if (fresh) return null;
            int days = FullDays(missionTime, dayLength);
            // The strongest unsent day milestone the clock has earned.
            string day = null;
            for (int i = 0; i < Days.Length; i++)
                if (days >= Days[i] && set.Add(DayTopics[i])) day = DayTopics[i];
            // When outside memory already holds the day, the lower days stay marked too, and the
            // method falls through to check the orbit.
            if (day != null && NewFact(vesselId + ":milestone:" + day)) return day;
            // The orbit line is spoken once per vessel and body.
            if (orbiting && set.Add(BodyKey(Orbit, body)) &&
                NewFact(vesselId + ":milestone:" + BodyKey(Orbit, body)))
                return Orbit;
            // Landing is not returned here; it goes through TakeLanding alone.
            return null;
        }

        /// <summary>
        /// True the first time a landing on `body` is taken for this vessel
        /// and not already remembered.
        /// </summary>
        public bool TakeLanding(string vesselId, string body)
        {
            if (string.IsNullOrEmpty(vesselId)) return false;
            HashSet<string> set;
            // Unlike Update, a first call here does not seed from state, so the very first landing
            // on a body can be taken.
            if (!done.TryGetValue(vesselId, out set)) done[vesselId] = set = new HashSet<string>();
            // The local set is marked before outside memory is asked, so a remembered landing
            // still blocks later calls locally.
            return set.Add(BodyKey(Landing, body)) && NewFact(vesselId + ":milestone:" + BodyKey(Landing, body));
        }
    }
}
