using System;
using UnityEngine;

namespace Veldalix
{
    // One event request from a watcher to Comm:
    //   ev       event name the reporter speaks
    //   band     priority band the line plans in
    //   topic    topic key fragment
    //   body     body key fragment
    //   maxAge   seconds the line stays worth speaking
    //   priority priority of the request
    public struct EventRequest
    {
        public string ev;
        public string band;
        public string topic;
        public string body;
        /// <summary>
        /// Make leaves bodyName and trait empty. ToString prints trait only when it is set.
        /// </summary>
        public string bodyName;
        public string trait;
        public bool crewOnly;
        public float maxAge;
        public int priority;

        public override string ToString()
        {
            return ev + " band=" + band + " topic=" + topic + " body=" + body
                + (string.IsNullOrEmpty(trait) ? string.Empty : " trait=" + trait)
                + (crewOnly ? " crewOnly" : string.Empty)
                + " maxAge=" + maxAge.ToString("0") + " prio=" + priority;
        }
    }

    // Calm-band event watchers: things that happen without the player - a part gone, the power
    // runs low, the ground lets go. Consequences, not words: the line says what is true.
    public static class EventWatchers
    {
        // topic names
        public const string Any = "any";
        public const string Home = "home";
        public const string Other = "other";

        // event names: the reporter speaks these exact strings
        public const string SoiEnter = "soi_enter";
        public const string Science = "science";
        public const string PartLost = "part_lost";
        public const string PowerLow = "power_low";
        public const string PowerOk = "power_ok";
        public const string SignalLost = "signal_lost";
        public const string SignalBack = "signal_back";
        public const string CrewLost = "crew_lost";
        public const string VesselLost = "vessel_lost";

        // seconds a line of each event stays worth speaking
        public const float PartLostMaxAge = 8f;
        public const float VesselLostMaxAge = 20f;
        public const float PowerMaxAge = 120f;
        public const float SignalMaxAge = 30f;
        public const float ScienceMaxAge = 600f;
        public const float SoiMaxAge = 120f;

        // The caller's own age wins when given, else the event's; science and SoI lines are capped.
        public static float MaxAgeFor(string ev, float requested, float eventMaxAge)
        {
            // A requested age of 0 or less means the event's own age applies. Example: a science
            // request for 900 s is capped to 600 s.
            float age = requested > 0f ? requested : eventMaxAge;
            if (ev == Science) return Math.Min(age, ScienceMaxAge);
            // 2 × 60 = 120 s, the same value as SoiMaxAge.
            if (ev == SoiEnter) return Math.Min(age, 2f * 60f);
            return age;
        }

        // ScienceExperiment ids usable as a route topic; anything else collapses to Other so an
        // unlisted experiment from another mod still speaks.
        public static readonly string[] KnownExperiments = new string[]
        {
            "crewreport", "evareport", "mysterygoo", "surfacesample", "mobilematerialslab",
            "temperaturescan", "barometerscan", "seismicscan", "gravityscan", "atmosphereanalysis",
            "asteroidsample", "cometsample", "infraredtelescope", "magnetometer"
        };

        // experiment key out of the subject id ("crewReport@KerbinFlyingLow" -> "crewreport");
        // science subject ids put the biome after an @ - the key is the part before it.
        public static string ExperimentId(string subjectID)
        {
            if (string.IsNullOrEmpty(subjectID)) return Other;
            int at = subjectID.IndexOf('@');
            // Trimmed and lowercased, so the case of the subject id does not matter.
            string key = (at >= 0 ? subjectID.Substring(0, at) : subjectID).Trim().ToLowerInvariant();
            if (key.Length == 0) return Other;
            // prefixed variants of the same experiment share one key
            if (key.StartsWith("rocscience", StringComparison.Ordinal)) return "roc";
            if (key.StartsWith("cometsample", StringComparison.Ordinal)) return "cometsample";
            for (int i = 0; i < KnownExperiments.Length; i++)
                if (KnownExperiments[i] == key) return key;
            return Other;
        }

        // A request with the topic defaulting to Any, no body name or trait, and a non-negative age.
        public static EventRequest Make(string ev, string band, string topic, string body,
                                        bool crewOnly, float maxAge, int priority)
        {
            EventRequest r;
            r.ev = ev;
            r.band = band;
            r.topic = string.IsNullOrEmpty(topic) ? Any : topic;
            r.body = body ?? string.Empty;
            r.bodyName = string.Empty;
            r.trait = string.Empty;
            r.crewOnly = crewOnly;
            // A negative age is stored as 0.
            r.maxAge = maxAge < 0f ? 0f : maxAge;
            r.priority = priority;
            return r;
        }
    }

    // Sphere of influence enter: a new request per crossing, except for the same body again
    // within the cooldown.
    public class SoiWatcher
    {
        string lastBody;
        /// <summary>
        /// Negative infinity lets the first crossing pass any cooldown.
        /// </summary>
        double lastTime = double.NegativeInfinity;

        public void Reset()
        {
            lastBody = null;
            lastTime = double.NegativeInfinity;
        }

        // bodyName: display name of the body
        // bodyKey: key fragment of the body
        public bool OnSoiChange(double now, string bodyName, string bodyKey, bool isHome,
                                double cooldown, double maxAge, out EventRequest r)
        {
            r = default(EventRequest);
            if (string.IsNullOrEmpty(bodyName)) return false;
            // Another body always passes. The same body within the cooldown is dropped without
            // touching lastTime, so repeated re-entries cannot keep extending the wait.
            if (bodyName == lastBody && now - lastTime < cooldown) return false;

            lastBody = bodyName;
            lastTime = now;
            // calm band, topic home or any
            r = EventWatchers.Make(EventWatchers.SoiEnter, "calm",
                                   isHome ? EventWatchers.Home : EventWatchers.Any,
                                   bodyKey, false, (float)maxAge, 1);
            return true;
        }
    }
}
