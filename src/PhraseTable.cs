/*
 * Reads a tab-separated table of voiced and captioned lines into validated rows, groups them into
 * scenes and answers queries that pick scenes for a game moment. Parse finds a header, maps column
 * names to positions and checks each row against the fixed word lists and cross-field rules
 * declared at the top. Rejected rows go to the caller's error list; accepted rows go to entries
 * and byKey in file order. Scenes groups those rows lazily on first read and caches the result.
 * The ScenesFor and ProbeScenesFor overloads filter that cache with the wildcard matchers, and
 * Pick draws one scene at random while steering away from a given id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Veldalix
{
    public sealed class PhraseTable
    {
        /// <summary>
        /// Parse rejects mc rows for this event, and TopicsFor gives it ProbeCrewTopics.
        /// </summary>
        public const string ProbeCrewEvent = "probe_crew";

        /// <summary>
        /// Every row's event must be one of these names, or Parse rejects the row.
        /// </summary>
        public static readonly string[] Events =
        {
            "chatter", "staging",
            "chute_semi", "chute_drogue", "chute_full", "blackout_enter",
            "throttle_full", "throttle_cut",
            "dock_approach", "dock_close", "dock_hard", "docked",
            "touchdown", "splashdown", "relief", "plan_node",
            "burn_soon", "station_check", "eva_check", "eva_fall",
            "countdown", "launch_pad", "liftoff", "orbit_reached", "fuel_low",
            "reentry_heat", "welcome_home",
            "soi_enter", "science", "part_lost", "power_low", "power_ok",
            "signal_lost", "signal_back", "crew_lost", "vessel_lost",
            "probe_chat", "probe_sleepy", "probe_hail", "probe_stress", "probe_say_again",
            "probe_milestone", "probe_rover", "probe_data", "probe_blackout", "probe_crew"
        };

        /// <summary>
        /// Events that only probes have: Parse rejects crew rows on them, while core values and the
        /// probe role are allowed.
        /// </summary>
        public static readonly string[] ProbeEvents =
        {
            "probe_chat", "probe_sleepy", "probe_hail", "probe_stress", "probe_say_again",
            "probe_milestone", "probe_rover", "probe_data", "probe_blackout"
        };

        //   Normal lines with a probe variant.
        public static readonly string[] ProbeVariantEvents =
        {
            "science", "power_low", "power_ok", "soi_enter", "part_lost",
            "signal_lost", "signal_back", "touchdown", "splashdown", "docked",
            "burn_soon", "staging", "chute_semi", "chute_full",
            "throttle_full", "throttle_cut", "plan_node"
        };

        /// <summary>
        /// A crew row with severity "callout" goes to crew/callout in FolderFor, whatever its band.
        /// </summary>
        public static readonly string[] Severities = { "chatter", "callout", "warning" };
        /// <summary>
        /// "none" is a valid band; FolderFor sends a crew row with it to crew/calm and an mc row to
        /// control/calm.
        /// </summary>
        public static readonly string[] Bands = { "calm", "tense", "panic", "none" };
        public static readonly string[] Roles = { "crew", "mc", "probe" };
        public const string RoleProbe = "probe";
        public const string RoleCrew = "crew";
        public const string GenericBody = "generic";
        public const string HomeBody = "kerbin";

        //   Roles that only have captions, no voice clip and no folder.
        public static readonly string[] SubtitleOnlyRoles = { RoleProbe };
        public static readonly string[] ProbeRoles = { RoleProbe };
        /// <summary>
        /// Wildcard value; the matchers treat it the same as an empty string on either side.
        /// </summary>
        public const string Any = "any";

        /// <summary>
        /// The whole text must be "[beeps" plus one to three space-led runs of lowercase ASCII
        /// letters and "]": "[beeps excitedly]" passes, "[beeps]" and "[Beeps loud]" fail.
        /// </summary>
        private static readonly Regex ProbeSubtitleRe = new Regex(
            @"^\[beeps( [a-z]+){1,3}\]$", RegexOptions.CultureInvariant);

        /// <summary>
        /// "any" followed by every stock core key; Parse also accepts linesets that
        /// ProbeCores.IsLineset recognises.
        /// </summary>
        public static readonly string[] Cores = BuildCores();
        /// <summary>
        /// Parse requires a probe row's beep cell to be one of these moods.
        /// </summary>
        public static string[] Moods { get { return ProbeCores.Moods; } }

        /// <summary>
        /// Index 0 holds Any and the keys are copied after it in order, so three keys give an array
        /// of four.
        /// </summary>
        static string[] BuildCores()
        {
            var list = new string[ProbeCores.Keys.Length + 1];
            list[0] = Any;
            Array.Copy(ProbeCores.Keys, 0, list, 1, ProbeCores.Keys.Length);
            return list;
        }

        /// <summary>
        /// Captures the text inside one pair of braces with no brace within: "{name:2}" yields
        /// "name:2" and "{}" yields an empty string.
        /// </summary>
        static readonly Regex PlaceholderRe = new Regex(@"\{([^{}]*)\}", RegexOptions.CultureInvariant);
        /// <summary>
        /// "both" lets HasGender match a row for either voice.
        /// </summary>
        public static readonly string[] Genders = { "m", "f", "both" };
        /// <summary>
        /// Values are compared after FlightPhase.Normalize; "serious" and "idle" are group words
        /// that PhaseMatches expands.
        /// </summary>
        public static readonly string[] Phases =
            { "any", "prelaunch", "launch", "ascent", "orbit", "coast",
              "reentry", "descent", "landed", "blackout", "serious", "idle" };

        /// <summary>
        /// Phases that a row phase of "serious" covers in PhaseMatches.
        /// </summary>
        public static readonly string[] SeriousPhases = { "launch", "ascent", "reentry", "descent" };
        /// <summary>
        /// Phases that a row phase of "idle" covers; GoofyPhases refers to this same array.
        /// </summary>
        public static readonly string[] CalmPhases = { "prelaunch", "orbit", "coast", "landed" };
        public static readonly string[] Causes =
            { "any", "spin", "gforce", "q", "ground", "heat", "plasma", "fuel", "impulse", "engine_out" };
        public static readonly string[] Traits =
            { "any", "pilot", "engineer", "scientist", "tourist", "to_tourist", "tourist_pair" };
        public static readonly string[] Personas =
            { "any", "badass", "brave", "nervous", "dim", "veteran" };

        /// <summary>
        /// Topics allowed on science rows, as returned by TopicsFor.
        /// </summary>
        public static readonly string[] ScienceTopics =
        {
            Any, "crewreport", "evareport", "mysterygoo", "surfacesample", "mobilematerialslab",
            "temperaturescan", "barometerscan", "seismicscan", "gravityscan", "atmosphereanalysis",
            "asteroidsample", "cometsample", "infraredtelescope", "magnetometer", "roc"
        };
        public static readonly string[] SoiTopics = { Any, "home" };
        public static readonly string[] StagingTopics = { Any, "separation", "ignition" };
        public static readonly string[] MilestoneTopics = { Any, "day1", "day10", "day100", "day365", "orbit", "landing" };
        public static readonly string[] RoverTopics = { Any, "fast", "air", "tilt", "idle" };
        public static readonly string[] ProbeCrewTopics = { Any, "staging" };

        /// <summary>
        /// TopicsFor compares the event against this value, so rows with the staging event get
        /// StagingTopics.
        /// </summary>
        public const string StagingJokeTopic = "staging";
        public const string SolarTopic = "solar";
        public const string PreChuteTopic = "prechute";
        public const string ChuteOpenTopic = "chuteopen";
        public const string HeatShieldTopic = "heatshield";
        public static readonly string[] SolarTopics = { Any, SolarTopic };
        /// <summary>
        /// Chatter topics tied to vessel parts; PartTopicOk decides when each of the part topics
        /// may play.
        /// </summary>
        public static readonly string[] ChatterTopics =
            { Any, SolarTopic, PreChuteTopic, ChuteOpenTopic, HeatShieldTopic };
        /// <summary>
        /// The only event whose Spanish or English text may contain an explosion word.
        /// </summary>
        public const string ExplosionEvent = "part_lost";
        /// <summary>
        /// Null or empty text never counts as holding an explosion word.
        /// </summary>
        public static bool HasExplosionWord(string text)
        {
            return !string.IsNullOrEmpty(text) && ExplosionRe.IsMatch(text);
        }
        /// <summary>
        /// Required header cells; ReadHeader fails if any is absent.
        /// </summary>
        public static readonly string[] Columns =
        {
            "clip_key", "event", "severity", "band", "role", "scene",
            "seq", "gender", "spanish"
        };

        public const string PhaseColumn = "phase";
        public const string CauseColumn = "cause";
        public const string VeldalixColumn = "veldalix_text";
        public const string FolderColumn = "folder";
        public const string BodyColumn = "body";
        public const string EnglishColumn = "english";
        public const string TraitColumn = "trait";
        public const string PersonaColumn = "persona";
        public const string TopicColumn = "topic";
        public const string CoreColumn = "core";
        public const string BeepColumn = "beep";
        public const string SpanishRtColumn = "spanish_rt";

        /// <summary>
        /// Recognised but not required columns; header cells in neither list are ignored, though
        /// they still count toward the row width.
        /// </summary>
        public static readonly string[] Optional =
        {
            "phase", "cause", "veldalix_text", "folder", "body", "english",
            "trait", "persona", "topic", "core", "beep", "spanish_rt", "runtime", "when",
            "dialogue"
        };

        /// <summary>
        /// Case-insensitive and anchored at a word boundary: "explode" matches but "explore" does
        /// not, "blast" matches unless "off" follows (so "blast-off" passes), "blew" only with up,
        /// apart, out or off, and words starting with explot or estall also match.
        /// </summary>
        private static readonly Regex ExplosionRe = new Regex(
            @"\b(?:" +
            @"explo(?!r)|boom|blew\s+(?:up|apart|out|off)\b|blast(?!\s*-?\s*off)|explot|estall)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Cache filled by the first read of Scenes and never rebuilt.
        /// </summary>
        private List<PhraseScene> scenes;
        /// <summary>
        /// Accepted rows in file order.
        /// </summary>
        private readonly List<PhraseEntry> entries = new List<PhraseEntry>();
        /// <summary>
        /// Each accepted clip_key maps to its row; Parse checks duplicates against this map.
        /// </summary>
        private readonly Dictionary<string, PhraseEntry> byKey = new Dictionary<string, PhraseEntry>();

        /// <summary>
        /// Subtitle-only roles get no folder, mc rows split by band, and other rows try severity
        /// first, then event, then band. Example: crew, callout, panic gives crew/callout, while
        /// crew, warning, panic, staging gives crew/panic.
        /// </summary>
        public static string FolderFor(string role, string severity, string band, string ev)
        {
            if (IsSubtitleOnlyRole(role))
                return string.Empty;
            if (role == "mc")
                return (band == "tense" || band == "panic") ? "control/tense" : "control/calm";
            if (severity == "callout") return "crew/callout";
            if (ev == "relief") return "crew/relief";
            if (band == "calm" || band == "tense" || band == "panic")
                return "crew/" + band;
            return "crew/calm";
        }

        /// <summary>
        /// Returns the live list, so changes made through it affect the table.
        /// </summary>
        public IList<PhraseEntry> Entries { get { return entries; } }
        public int Count { get { return entries.Count; } }

        /// <summary>
        /// A null key returns null instead of reaching the dictionary, which throws on null keys.
        /// </summary>
        public PhraseEntry Get(string clipKey)
        {
            PhraseEntry e;
            return clipKey != null && byKey.TryGetValue(clipKey, out e) ? e : null;
        }

        /// <summary>
        /// Exact string match on all three fields with no wildcards, in file order.
        /// </summary>
        public List<PhraseEntry> Find(string ev, string band, string role)
        {
            var res = new List<PhraseEntry>();
            foreach (PhraseEntry e in entries)
                if (e.Event == ev && e.Band == band && e.Role == role)
                    res.Add(e);
            return res;
        }

        //   File-order scenes, built from flat lines. Rows of one scene, same
        // order.
        public List<PhraseScene> Scenes
        {
            get
            {
                // Later reads return the same cached list.
                if (scenes != null) return scenes;
                scenes = new List<PhraseScene>();
                // Local map from scene id to its group; it is separate from the byKey field.
                var byKey = new Dictionary<string, PhraseScene>();
                foreach (PhraseEntry e in entries)
                {
                    PhraseScene sc;
                    if (!byKey.TryGetValue(e.Scene, out sc))
                    {
                        // A scene takes its event, band and other context from its first row;
                        // Parse has already rejected rows whose context differs from that first
                        // row.
                        sc = new PhraseScene(e.Scene, e.Event, e.Band,
                            e.Severity, e.Phase, e.Cause, e.Trait, e.Persona, e.Topic, e.Core);
                        byKey[e.Scene] = sc;
                        scenes.Add(sc);
                    }
                    sc.AllLines.Add(e);
                }
                // Seal runs only after every row has been added to its scene.
                foreach (PhraseScene sc in scenes) sc.Seal();
                return scenes;
            }
        }

        // Probe only scenes for this event and context.
        public List<PhraseScene> ProbeScenesFor(string evt, string core, string phase, bool coreExact,
            Predicate<PhraseScene> filter)
        {
            var res = new List<PhraseScene>();
            foreach (PhraseScene sc in Scenes)
            {
                // Only probe scenes of the asked event are kept.
                if (sc.Event != evt || !sc.IsProbe) continue;
                if (!PhaseMatches(sc.Phase, phase)) continue;
                // With coreExact, empty and "any" count as equal, but a row core of "any" no
                // longer matches a named core.
                bool cOk = coreExact ? CoreMatchesExact(sc.Core, core) : CoreMatches(sc.Core, core);
                if (!cOk) continue;
                if (filter != null && !filter(sc)) continue;
                res.Add(sc);
            }
            return res;
        }

        /// <summary>
        /// A row core of "any" or empty matches every current core.
        /// </summary>
        public static bool CoreMatches(string rowCore, string current) { return AnyOrEqual(rowCore, current); }
        /// <summary>
        /// Example: row "" and current "any" match; row "any" and current "x" do not.
        /// </summary>
        public static bool CoreMatchesExact(string rowCore, string current)
        {
            string a = string.IsNullOrEmpty(rowCore) ? Any : rowCore;
            string b = string.IsNullOrEmpty(current) ? Any : current;
            return a == b;
        }

        /// <summary>
        /// Checks the runtime Spanish column against the English versions split by "|" and stores
        /// the split list on the row. Each non-empty Spanish version may use only slots that its
        /// English body uses. Empty Spanish versions are allowed only where the English body has no
        /// runtime number.
        /// </summary>
        static void CheckSpanishRt(PhraseEntry e, string rt, List<string> bad)
        {
            List<string> enVers = SubtitleSlots.Versions(e.English);
            // With no spanish_rt, the first English version that holds a runtime number causes an
            // error.
            if (string.IsNullOrEmpty(rt))
            {
                foreach (string v in enVers)
                {
                    if (!SubtitleSlots.HasRuntimeNumber(v)) continue;
                    bad.Add("a version with a runtime number needs spanish_rt: '" + v + "'");
                    return;
                }
                return;
            }
            if (e.SubtitleOnly)
            {
                bad.Add("spanish_rt on a subtitle-only row");
                return;
            }
            List<string> esVers = SubtitleSlots.Versions(rt);
            // Versions pair by position, so the counts must match: two English versions need two
            // Spanish ones.
            if (esVers.Count != enVers.Count)
            {
                bad.Add("spanish_rt has " + esVers.Count + " versions for " + enVers.Count +
                    " english, split both by | in the same order");
                return;
            }
            bool real = false;
            for (int i = 0; i < esVers.Count; i++)
            {
                string body;
                // The null list means only the condition-free body is wanted here.
                SubtitleSlots.SplitConditions(enVers[i], null, out body);
                if (esVers[i].Length == 0)
                {
                    if (SubtitleSlots.HasRuntimeNumber(body))
                    {
                        bad.Add("version " + (i + 1) + " has a runtime number and needs its spanish_rt");
                        return;
                    }
                    continue;
                }
                real = true;
                // A version starting with '[' is taken as carrying conditions, which belong only
                // on the English side.
                if (esVers[i].IndexOf('[') == 0)
                {
                    bad.Add("spanish_rt version " + (i + 1) + ": leave out the [conditions]");
                    return;
                }
                // {body} is not a slot name, so it is allowed only when the English body uses it.
                List<string> allowed = SubtitleSlots.Names(body);
                if (body.Contains("{body}")) allowed.Add("body");
                // The slot name is read from group 2 of EsSlotRe.
                foreach (Match m in SubtitleSlots.EsSlotRe.Matches(esVers[i]))
                    if (!allowed.Contains(m.Groups[2].Value))
                    {
                        bad.Add("spanish_rt version " + (i + 1) + " uses {" + m.Groups[2].Value +
                            "}, its english does not");
                        return;
                    }
                // Once the recognised slots are removed, any brace left over marks a malformed
                // slot.
                string clean = SubtitleSlots.EsSlotRe.Replace(esVers[i], string.Empty);
                if (clean.IndexOf('{') >= 0 || clean.IndexOf('}') >= 0)
                {
                    bad.Add("spanish_rt version " + (i + 1) + " has a bad slot");
                    return;
                }
            }
            // When every Spanish version is empty, SpanishRt is not set at all.
            if (real) e.SpanishRt = esVers;
        }

        //   The placeholder rules of one row.
        static void CheckPlaceholders(PhraseEntry e, List<string> bad)
        {
            // Spanish text may use only {body}; English may use {body} or slot names. The method
            // stops at the first problem group it finds.
            List<string> esPh = Placeholders(e.Spanish);
            List<string> enPh = Placeholders(e.English);
            var unknown = new List<string>();
            foreach (string p in esPh)
                if (p != BodyColumn && !unknown.Contains(p))
                    unknown.Add(p);
            if (unknown.Count > 0)
            {
                bad.Add("spanish placeholder(s) {" + string.Join("}, {", unknown.ToArray()) + "}, only {body} exists there");
                return;
            }
            // Example: "{name:2}" passes through IsSlot, while "{Name}" or "{name:0}" are
            // reported.
            foreach (string p in enPh)
                if (p != BodyColumn && !IsSlot(p) && !unknown.Contains(p))
                    unknown.Add(p);
            if (unknown.Count > 0)
            {
                bad.Add("bad placeholder(s) {" + string.Join("}, {", unknown.ToArray()) +
                    "}, use {body} or a slot like {name} or {name:2}");
                return;
            }
            // With "|" versions, each version must be non-empty and have a non-empty body after
            // its conditions. At least one version must have no conditions, and {body} is not
            // allowed.
            if (e.English != null && e.English.IndexOf('|') >= 0)
            {
                bool plain = false;
                foreach (string v in SubtitleSlots.Versions(e.English))
                {
                    if (v.Length == 0)
                    {
                        bad.Add("english has an empty version between |");
                        return;
                    }
                    var order = new List<string>();
                    string body;
                    if (!SubtitleSlots.SplitConditions(v, order, out body) || body.Length == 0)
                    {
                        bad.Add("bad version '" + v + "': use [condition] text, conditions are " +
                            string.Join(" ", SubtitleSlots.Conditions));
                        return;
                    }
                    if (order.Count == 0) plain = true;
                }
                if (!plain)
                {
                    bad.Add("english versions need at least one version without [ ]");
                    return;
                }
                if (enPh.Contains(BodyColumn))
                {
                    bad.Add("english versions (|) cannot use {body}");
                    return;
                }
            }
            // Counts every occurrence, so "{body} y {body}" gives 2.
            int esBody = esPh.FindAll(delegate(string p) { return p == "body"; }).Count;
            int enBody = enPh.FindAll(delegate(string p) { return p == "body"; }).Count;
            // Subtitle-only rows skip the both-or-neither rule but still face the at-most-once
            // rule in the else branch.
            if (!e.SubtitleOnly && (esBody > 0) != (enBody > 0))
                bad.Add("{body} must be in both spanish and english, or in neither");
            else if (esBody > 1 || enBody > 1)
                bad.Add("{body} at most once per text");
        }

        /// <summary>
        /// Accepts "name" or "name:" followed by one digit from 1 to 9 for a known slot name;
        /// "name:10", "name:0", "name:" and "body" are rejected.
        /// </summary>
        static bool IsSlot(string p)
        {
            string name = SlotName(p);
            if (name == "body" || !SubtitleSlots.IsSlotName(name)) return false;
            if (name.Length == p.Length) return true;
            return p.Length == name.Length + 2 && p[name.Length] == ':' &&
                p[name.Length + 1] >= '1' && p[name.Length + 1] <= '9';
        }

        /// <summary>
        /// Text before the first colon, or the whole string when there is none.
        /// </summary>
        static string SlotName(string p)
        {
            int c = p.IndexOf(':');
            return c < 0 ? p : p.Substring(0, c);
        }

        /// <summary>
        /// Keeps duplicates in order of appearance; null or empty text gives an empty list.
        /// </summary>
        static List<string> Placeholders(string text)
        {
            var res = new List<string>();
            if (string.IsNullOrEmpty(text)) return res;
            foreach (Match m in PlaceholderRe.Matches(text))
                res.Add(m.Groups[1].Value);
            return res;
        }

        /// <summary>
        /// Topics that are not tied to parts are always allowed; prechute needs a stowed chute that
        /// is not open.
        /// </summary>
        public static bool PartTopicOk(string topic,
            bool hasSolar, bool hasShield, bool chuteStowed, bool chuteOpen)
        {
            if (topic == SolarTopic) return hasSolar;
            if (topic == HeatShieldTopic) return hasShield;
            if (topic == PreChuteTopic) return chuteStowed && !chuteOpen;
            if (topic == ChuteOpenTopic) return chuteOpen;
            return true;
        }

        /// <summary>
        /// Starts with an empty string, then adds each distinct topic from the five lists in order,
        /// leaving out "any"; chatter, solar and probe crew topics are not in these five lists.
        /// </summary>
        public static string[] TopicCycle()
        {
            var list = new List<string> { string.Empty };
            foreach (var set in new[] { ScienceTopics, SoiTopics, StagingTopics,
                                        MilestoneTopics, RoverTopics })
                foreach (string t in set)
                    if (t != Any && !list.Contains(t)) list.Add(t);
            return list.ToArray();
        }

        /// <summary>
        /// Events not listed here allow only "any" as topic.
        /// </summary>
        public static string[] TopicsFor(string ev)
        {
            if (ev == "science") return ScienceTopics;
            if (ev == "soi_enter") return SoiTopics;
            if (ev == StagingJokeTopic) return StagingTopics;
            if (ev == "probe_milestone") return MilestoneTopics;
            if (ev == "probe_rover") return RoverTopics;
            if (ev == ProbeCrewEvent) return ProbeCrewTopics;
            if (ev == "chatter") return ChatterTopics;
            if (ev == "power_low" || ev == "power_ok") return SolarTopics;
            return new[] { Any };
        }

        /// <summary>
        /// A new table has no entries; Parse is what fills one.
        /// </summary>
        public PhraseTable()
        {
        }

        public static bool IsSubtitleOnlyRole(string role) { return Array.IndexOf(SubtitleOnlyRoles, role) >= 0; }
        public static bool IsProbeRole(string role) { return Array.IndexOf(ProbeRoles, role) >= 0; }
        public static bool IsProbeEvent(string ev) { return Array.IndexOf(ProbeEvents, ev) >= 0; }
        public static bool IsProbeVariantEvent(string ev) { return Array.IndexOf(ProbeVariantEvents, ev) >= 0; }
        public static bool IsProbeCrewEvent(string ev) { return ev == ProbeCrewEvent; }
        public static bool ProbeSubtitleOk(string english) { return english != null && ProbeSubtitleRe.IsMatch(english); }

        /// <summary>
        /// mc rows always use the male voice; other roles return null.
        /// </summary>
        public static string FixedGender(string role)
        {
            return role == "mc" ? "m" : null;
        }

        public static bool IsProbeScene(PhraseScene sc) { return sc != null && sc.IsProbe; }

        /// <summary>
        /// Always returns a table, possibly partial. A bad row is logged and skipped, but a bad
        /// header stops parsing. If errors is null, a fresh list is used and the caller cannot see
        /// the messages.
        /// </summary>
        public static PhraseTable Parse(IList<string> lines, List<string> errors)
        {
            if (errors == null) errors = new List<string>();
            var table = new PhraseTable();
            if (lines == null) { errors.Add("no input"); return table; }
            // Stays null until a header line is read.
            Dictionary<string, int> cols = null;
            int width = 0;
            // Maps each scene id to its first accepted row, for the scene consistency check.
            var seenKey = new Dictionary<string, PhraseEntry>();
            // Holds "scene#seq#body" strings, to catch repeated positions within a scene.
            var seenScene = new HashSet<string>();

            for (int n = 0; n < lines.Count; n++)
            {
                string raw = lines[n];
                // Null, blank and '#' lines are skipped but still counted, so reported line
                // numbers match the file.
                if (raw == null) continue;
                string line = raw.TrimEnd('\r');
                if (line.Trim().Length == 0) continue;
                if (line.TrimStart().StartsWith("#")) continue;
                int lineNo = n + 1;

                // Split on tabs and trim every field, so padding around values is ignored.
                string[] f = line.Split('\t');
                for (int i = 0; i < f.Length; i++) f[i] = f[i].Trim();

                // The first real line is always read as a header. A later line with clip_key,
                // scene and spanish cells replaces the column map and width for the rows that
                // follow it.
                if (cols == null || IsHeaderLine(f))
                {
                    string why;
                    cols = ReadHeader(f, out why);
                    if (cols == null)
                    {
                        errors.Add("line " + lineNo + ": header must hold the columns " +
                            string.Join("\\t", Columns) + " (optional: " + string.Join(", ", Optional) +
                            ")" + why);
                        return table;
                    }
                    // Width counts every header cell, including ignored ones.
                    width = f.Length;
                    continue;
                }

                //    A row that lacks only its last field, spanish_rt, gets it
                // as empty.
                if (f.Length == width - 1 && cols.ContainsKey(SpanishRtColumn) &&
                    cols[SpanishRtColumn] == width - 1)
                {
                    // Example: a 16-cell header with spanish_rt last accepts a 15-field row and
                    // gives it an empty 16th field.
                    var padded = new string[width];
                    f.CopyTo(padded, 0);
                    padded[width - 1] = string.Empty;
                    f = padded;
                }
                // Rows with any other field count are reported and skipped.
                if (f.Length != width)
                {
                    errors.Add("line " + lineNo + ": expected " + width + " columns, got " + f.Length);
                    continue;
                }
                var e = new PhraseEntry();
                e.ClipKey = f[cols["clip_key"]];
                // DialogueRole is only read when the dialogue lookup finds something.
                if (cols.ContainsKey("dialogue"))
                {
                    e.Dialogue = DialogueTable.Find(f[cols["dialogue"]]);
                    e.DialogueRole = e.Dialogue != null ? e.Dialogue.Get("role") : null;
                }
                e.Event = f[cols["event"]];
                e.Severity = f[cols["severity"]];
                e.Band = f[cols["band"]];
                e.Role = f[cols["role"]];
                e.Scene = f[cols["scene"]];
                e.Gender = f[cols["gender"]];
                e.Spanish = f[cols["spanish"]];
                string seqRaw = f[cols["seq"]];
                bool hasEnglish = cols.ContainsKey(EnglishColumn);
                if (hasEnglish) e.English = f[cols[EnglishColumn]];
                // Phase is normalised before it is checked against Phases.
                if (cols.ContainsKey(PhaseColumn)) e.Phase = FlightPhase.Normalize(f[cols[PhaseColumn]]);
                if (cols.ContainsKey(CauseColumn)) e.Cause = f[cols[CauseColumn]];
                if (cols.ContainsKey(BodyColumn)) e.Body = f[cols[BodyColumn]];
                // Trait, persona, topic and core are only overwritten by non-empty cells, so blank
                // cells keep the row's default values.
                if (cols.ContainsKey(TraitColumn) && f[cols[TraitColumn]].Length > 0)
                    e.Trait = f[cols[TraitColumn]];
                if (cols.ContainsKey(PersonaColumn) && f[cols[PersonaColumn]].Length > 0)
                    e.Persona = f[cols[PersonaColumn]];
                if (cols.ContainsKey(TopicColumn) && f[cols[TopicColumn]].Length > 0)
                    e.Topic = f[cols[TopicColumn]];
                if (cols.ContainsKey(CoreColumn) && f[cols[CoreColumn]].Length > 0)
                    e.Core = f[cols[CoreColumn]];
                if (cols.ContainsKey(BeepColumn)) e.Beep = f[cols[BeepColumn]];
                // Without the column the text is empty, which CheckSpanishRt treats as absent.
                string esRt = cols.ContainsKey(SpanishRtColumn) ? f[cols[SpanishRtColumn]] : string.Empty;

                // Collects every problem in the row so that one error line lists them all.
                var bad = new List<string>();
                if (!IsKey(e.ClipKey)) bad.Add("clip_key '" + e.ClipKey + "' must match [a-z0-9_]+");
                if (Array.IndexOf(Events, e.Event) < 0) bad.Add("unknown event '" + e.Event + "'");
                if (Array.IndexOf(Severities, e.Severity) < 0) bad.Add("unknown severity '" + e.Severity + "'");
                if (Array.IndexOf(Bands, e.Band) < 0) bad.Add("unknown band '" + e.Band + "'");
                if (Array.IndexOf(Roles, e.Role) < 0) bad.Add("unknown role '" + e.Role + "'");
                if (Array.IndexOf(Phases, e.Phase) < 0) bad.Add("unknown phase '" + e.Phase + "'");
                if (Array.IndexOf(Causes, e.Cause) < 0) bad.Add("unknown cause '" + e.Cause + "'");
                if (Array.IndexOf(Traits, e.Trait) < 0) bad.Add("unknown trait '" + e.Trait + "'");
                if (Array.IndexOf(Personas, e.Persona) < 0) bad.Add("unknown persona '" + e.Persona + "'");
                // The allowed topics depend on the event, e.g. "home" is valid only for soi_enter.
                if (Array.IndexOf(TopicsFor(e.Event), e.Topic) < 0)
                    bad.Add("topic '" + e.Topic + "' not allowed for event '" + e.Event + "'");
                if (e.Event != ExplosionEvent &&
                    (HasExplosionWord(e.Spanish) || HasExplosionWord(e.English)))
                    bad.Add("explosion word outside event " + ExplosionEvent);
                if (e.Body.Length > 0 && !IsKey(e.Body)) bad.Add("body '" + e.Body + "' must match [a-z0-9_]+");
                if (!IsKey(e.Scene)) bad.Add("scene '" + e.Scene + "' must match [a-z0-9_]+");
                int seqValue;
                // NumberStyles.None accepts digits only, so "+1", "1.0" and "-2" fail and "0"
                // fails the >= 1 test.
                if (!int.TryParse(seqRaw, NumberStyles.None, CultureInfo.InvariantCulture, out seqValue) || seqValue < 1)
                    bad.Add("seq '" + seqRaw + "' must be an integer >= 1");
                if (Array.IndexOf(Genders, e.Gender) < 0) bad.Add("unknown gender '" + e.Gender + "'");
                if (e.Role == "mc" && e.Gender == "f")
                    bad.Add("role mc uses the male voice only (gender m or both)");
                // Subtitle-only rows carry English captions and no Spanish; other rows need
                // Spanish, and need English only when the column exists.
                bool subtitleOnly = IsSubtitleOnlyRole(e.Role);
                if (subtitleOnly)
                {
                    if (e.Spanish.Length > 0) bad.Add("role " + e.Role + " is subtitle only, spanish must be empty");
                    if (e.English.Length == 0) bad.Add("role " + e.Role + " is subtitle only and needs english");
                }
                else
                {
                    if (e.Spanish.Length == 0) bad.Add("spanish is empty");
                    if (hasEnglish && e.English.Length == 0) bad.Add("english is empty");
                }
                // Core must be a stock core, "any" included, or a lineset that ProbeCores
                // recognises.
                if (Array.IndexOf(Cores, e.Core) < 0 && !ProbeCores.IsLineset(e.Core))
                    bad.Add("unknown core '" + e.Core + "' (a stock core, or a lineset from a " +
                        "VELDALIX_PROBE_LINES node)");
                // Probe rows need a mood in the beep column, and other rows must leave it empty.
                if (e.Role == RoleProbe)
                {
                    if (Array.IndexOf(Moods, e.Beep) < 0)
                        bad.Add("probe row needs a beep mood (" + string.Join(" ", Moods) +
                            "), got '" + e.Beep + "'");
                }
                else if (e.Beep.Length > 0)
                {
                    bad.Add("beep is only allowed on probe rows");
                }
                // Example: "science" with role probe passes, "chute_drogue" with role probe fails,
                // and "probe_chat" with a crew row fails while an mc row passes these checks.
                bool probeOnly = IsProbeEvent(e.Event);
                bool probeVariant = probeOnly || IsProbeVariantEvent(e.Event) || IsProbeCrewEvent(e.Event);
                if (IsProbeCrewEvent(e.Event) && e.Role == "mc")
                    bad.Add(ProbeCrewEvent + " is in the cabin, it cannot have mc rows");
                if (e.Core != Any && !probeVariant)
                    bad.Add("core '" + e.Core + "' outside a probe event");
                if (IsProbeRole(e.Role) && !probeVariant)
                    bad.Add("role " + e.Role + " outside a probe event");
                if (probeOnly && e.Role == RoleCrew)
                    bad.Add("probe event '" + e.Event + "' cannot have crew rows");
                if (e.Role == RoleProbe && !ProbeSubtitleOk(e.English))
                    bad.Add("probe subtitle must look like [beeps excitedly] (beeps and 1 to 3" +
                        " lowercase words), got '" + e.English + "'");
                // When a runtime column exists, placeholder checks are skipped.
                if (!cols.ContainsKey("runtime"))
                    CheckPlaceholders(e, bad);
                if (cols.ContainsKey("when"))
                    e.RuntimeWhen = f[cols["when"]];
                // Runs only on rows that are otherwise clean, because it may set SpanishRt.
                if (bad.Count == 0) CheckSpanishRt(e, esRt, bad);
                e.Seq = seqValue;
                if (cols.ContainsKey(VeldalixColumn))
                {
                    e.VeldalixText = f[cols[VeldalixColumn]];
                    // Subtitle-only rows may leave veldalix_text empty, since they have no Spanish
                    // text.
                    if (e.VeldalixText.Length == 0 && !subtitleOnly)
                        bad.Add("veldalix_text is empty");
                }
                else if (e.Spanish.Length > 0)
                {
                    // With no veldalix_text column, the text is made from the Spanish text; rows
                    // with empty Spanish keep VeldalixText unset.
                    e.VeldalixText = VeldalixText.ReverseText(e.Spanish);
                }
                // The folder is always derived. A folder cell must equal that value, so a crew
                // callout row must say crew/callout and a probe row must leave it empty.
                e.Folder = FolderFor(e.Role, e.Severity, e.Band, e.Event);
                if (cols.ContainsKey(FolderColumn) && f[cols[FolderColumn]] != e.Folder)
                    bad.Add("folder '" + f[cols[FolderColumn]] + "' does not match the folder rule (" + e.Folder + ")");

                // Only accepted rows count, so a rejected row's key does not block a later row.
                if (table.byKey.ContainsKey(e.ClipKey)) bad.Add("duplicate clip_key '" + e.ClipKey + "'");
                // Same scene and seq is allowed for different bodies. The combination is recorded
                // even if the row is later rejected, so a later row that reuses it is reported as
                // a duplicate.
                if (seqValue >= 1 && !string.IsNullOrEmpty(e.Scene) &&
                    !seenScene.Add(e.Scene + "#" + seqValue + "#" + e.Body))
                    bad.Add("duplicate scene/seq " + e.Scene + "/" + seqValue +
                        (e.HasBody ? " for body " + e.Body : string.Empty));
                PhraseEntry first;
                // Every row of a scene must share its first accepted row's context, so that Scenes
                // can copy it from that first row.
                if (bad.Count == 0 && seenKey.TryGetValue(e.Scene, out first) &&
                    (first.Event != e.Event || first.Band != e.Band || first.Severity != e.Severity ||
                     first.Phase != e.Phase || first.Cause != e.Cause || first.Trait != e.Trait ||
                     first.Persona != e.Persona || first.Topic != e.Topic || first.Core != e.Core))
                    bad.Add("scene '" + e.Scene + "' mixes event, band, severity, phase, cause, trait," +
                        " persona, topic or core with its first row");

                if (bad.Count > 0)
                {
                    errors.Add("line " + lineNo + " (" + e.ClipKey + "): " + string.Join("; ", bad.ToArray()));
                    continue;
                }
                // Only the first accepted row of a scene is kept for comparison.
                if (!seenKey.ContainsKey(e.Scene)) seenKey[e.Scene] = e;
                table.entries.Add(e);
                table.byKey[e.ClipKey] = e;
            }
            // Only comment or blank lines were found.
            if (cols == null) errors.Add("no header line found");
            return table;
        }

        /// <summary>
        /// The three required names may appear in any position.
        /// </summary>
        static bool IsHeaderLine(string[] f)
        {
            return Array.IndexOf(f, "clip_key") >= 0 &&
                Array.IndexOf(f, "scene") >= 0 &&
                Array.IndexOf(f, "spanish") >= 0;
        }

        /// <summary>
        /// Builds a map from column name to index; a repeated known name or any missing required
        /// column gives null plus a reason for the error text.
        /// </summary>
        static Dictionary<string, int> ReadHeader(string[] f, out string why)
        {
            why = string.Empty;
            var map = new Dictionary<string, int>();
            for (int i = 0; i < f.Length; i++)
            {
                bool known = Array.IndexOf(Columns, f[i]) >= 0 || Array.IndexOf(Optional, f[i]) >= 0;
                if (!known) continue;
                if (map.ContainsKey(f[i]))
                {
                    why = ", '" + f[i] + "' is there twice";
                    return null;
                }
                map[f[i]] = i;
            }
            var missing = new List<string>();
            foreach (string col in Columns)
                if (!map.ContainsKey(col)) missing.Add(col);
            if (missing.Count > 0)
            {
                why = ", missing " + string.Join(" ", missing.ToArray());
                return null;
            }
            return map;
        }

        /// <summary>
        /// Only lowercase ASCII letters, digits and underscore; null or empty fails.
        /// </summary>
        public static bool IsKey(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s)
            {
                bool ok = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>
        /// "serious" itself counts as serious; the value is not normalised here.
        /// </summary>
        public static bool IsSeriousPhase(string p) { return p == "serious" || Array.IndexOf(SeriousPhases, p) >= 0; }
        public static bool IsGoofyPhase(string p) { return IsCalmPhase(p); }

        public static readonly string[] GoofyPhases = CalmPhases;
        /// <summary>
        /// The "idle" test uses the normalised value, but the calm list is checked against the raw
        /// value.
        /// </summary>
        public static bool IsIdlePhase(string p) { return FlightPhase.Normalize(p) == "idle" || Array.IndexOf(CalmPhases, p) >= 0; }

        public static bool IsCalmPhase(string p) { return IsIdlePhase(p); }

        //   'serious' in a row covers launch, ascent, reentry and descent,
        // 'idle' covers prelaunch, orbit, coast and landed
        public static bool PhaseMatches(string rowPhase, string current)
        {
            // Both sides are normalised; empty or "any" on either side matches, and a group word
            // may be on either side. Example: row "serious" with current "ascent" matches, row
            // "orbit" with current "idle" matches, and row "launch" with current "ascent" does
            // not.
            rowPhase = FlightPhase.Normalize(rowPhase);
            current = FlightPhase.Normalize(current);
            if (string.IsNullOrEmpty(rowPhase) || rowPhase == Any) return true;
            if (string.IsNullOrEmpty(current) || current == Any) return true;
            if (rowPhase == current) return true;
            if (rowPhase == "serious") return IsSeriousPhase(current);
            if (rowPhase == "idle") return IsIdlePhase(current);
            if (current == "serious") return IsSeriousPhase(rowPhase);
            if (current == "idle") return IsIdlePhase(rowPhase);
            return false;
        }
        /// <summary>
        /// Same result as AnyOrEqual.
        /// </summary>
        public static bool CauseMatches(string rowCause, string current)
        {
            if (string.IsNullOrEmpty(rowCause) || rowCause == Any) return true;
            if (string.IsNullOrEmpty(current) || current == Any) return true;
            return rowCause == current;
        }

        public static bool TraitMatches(string rowTrait, string current) { return AnyOrEqual(rowTrait, current); }
        public static bool PersonaMatches(string rowPersona, string current) { return AnyOrEqual(rowPersona, current); }
        public static bool TopicMatches(string rowTopic, string current) { return AnyOrEqual(rowTopic, current); }

        /// <summary>
        /// Empty and "any" are equal, but "any" no longer matches a named topic.
        /// </summary>
        public static bool TopicMatchesExact(string rowTopic, string current)
        {
            string a = string.IsNullOrEmpty(rowTopic) ? Any : rowTopic;
            string b = string.IsNullOrEmpty(current) ? Any : current;
            return a == b;
        }

        /// <summary>
        /// Example: row "pilot" with current "" matches, row "any" with current "engineer" matches,
        /// and row "pilot" with current "engineer" does not.
        /// </summary>
        static bool AnyOrEqual(string row, string current)
        {
            if (string.IsNullOrEmpty(row) || row == Any) return true;
            if (string.IsNullOrEmpty(current) || current == Any) return true;
            return row == current;
        }

        /// <summary>
        /// Trait and persona always use wildcard matching; only the topic test can be made exact.
        /// </summary>
        public static bool SceneMatches(PhraseScene sc, string trait, string persona, string topic, bool topicExact)
        {
            if (sc == null) return false;
            if (!TraitMatches(sc.Trait, trait)) return false;
            if (!PersonaMatches(sc.Persona, persona)) return false;
            return topicExact ? TopicMatchesExact(sc.Topic, topic) : TopicMatches(sc.Topic, topic);
        }

        /// <summary>
        /// A row of gender "m" does not match "f", while "both" matches any value.
        /// </summary>
        public static bool HasGender(PhraseEntry e, string g)
        {
            if (e == null) return false;
            return e.Gender == "both" || e.Gender == g;
        }

        /// <summary>
        /// Null phase and cause act as wildcards, so only event, band and filter narrow the result.
        /// </summary>
        public List<PhraseScene> ScenesFor(string ev, string band, Predicate<PhraseScene> filter)
        {
            return ScenesFor(ev, band, null, null, filter);
        }

        public IList<PhraseScene> ScenesFor(string evt, string band, string phase, string cause)
        {
            return ScenesFor(evt, band, phase, cause, null);
        }

        /// <summary>
        /// Band must match exactly unless null, while phase and cause use the wildcard rules;
        /// results keep file order.
        /// </summary>
        public List<PhraseScene> ScenesFor(string evt, string band, string phase, string cause,
            Predicate<PhraseScene> filter)
        {
            var res = new List<PhraseScene>();
            foreach (PhraseScene sc in Scenes)
            {
                if (sc.Event != evt) continue;
                if (band != null && sc.Band != band) continue;
                if (!PhaseMatches(sc.Phase, phase)) continue;
                if (!CauseMatches(sc.Cause, cause)) continue;
                if (filter != null && !filter(sc)) continue;
                res.Add(sc);
            }
            return res;
        }

        /// <summary>
        /// The base filter runs first, then scenes failing trait, persona or topic are removed.
        /// </summary>
        public List<PhraseScene> ScenesFor(string evt, string band, string phase, string cause,
            string trait, string persona, string topic, bool topicExact, Predicate<PhraseScene> filter)
        {
            List<PhraseScene> res = ScenesFor(evt, band, phase, cause, filter);
            res.RemoveAll(delegate(PhraseScene sc)
            {
                return !SceneMatches(sc, trait, persona, topic, topicExact);
            });
            return res;
        }

        /// <summary>
        /// Returns null for a null or empty list. When the first draw hits avoidId, it moves 1 to
        /// n-1 places along, so it can never land on that index again. Example: n=4 and idx 2
        /// avoided gives 3, 0 or 1. Only the first drawn index is checked.
        /// </summary>
        public static PhraseScene Pick(IList<PhraseScene> list, Random rng, string avoidId)
        {
            if (list == null || list.Count == 0) return null;
            if (list.Count == 1) return list[0];
            int n = list.Count;
            int idx = rng.Next(n);
            if (avoidId != null && list[idx].Id == avoidId)
                idx = (idx + 1 + rng.Next(n - 1)) % n;
            return list[idx];
        }

    }
}
