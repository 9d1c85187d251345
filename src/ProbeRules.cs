using System;
using System.Collections.Generic;

namespace Veldalix
{
    // Line counts of a scene by role.
    public struct ProbeShape
    {
        public int mc;
        public int probe;
        public int crew;

        // True when the scene has MC or probe lines, which need a link.
        public bool NeedsSignal { get { return mc > 0 || probe > 0; } }
    }

    // Pure decision helpers. No clock, no globals.
    public static class ProbeRules
    {
        // ---- events ---------------------------------------------------------
        public const string Touchdown = "touchdown";
        public const string Splashdown = "splashdown";
        public const string Docked = "docked";

        public const string BurnSoon = "burn_soon";

        // The probe's own event channels.
        public const string HailEvent = "probe_hail";
        public const string StressEvent = "probe_stress";
        public const string SayAgainEvent = "probe_say_again";
        public const string MilestoneEvent = "probe_milestone";
        public const string RoverEvent = "probe_rover";

        public const string DataEvent = "probe_data";
        public const string BlackoutEvent = "probe_blackout";
        public const string DataSubtitle = "[beeps a data stream]";

        // The drowsy beep sits under 1 so it reads as slowed down.
        public const float DrowsyPitch = 0.8f;

        // How far full craft stress pitches the beep up from calm.
        public const float PitchPerStress = 0.25f;

        // ---- mood + tone ----------------------------------------------------
        public const string ScaredMood = "scared";
        public const string HappyMood = "happy";

        public const string McName = "MC";

        // Kerbin's day (6 hours) and Earth's day, in seconds.
        public const double KerbinDay = 21600;
        public const double EarthDay = 86400;

        /// <summary>
        /// Playback pitch for one beep: drowsy wins flat, otherwise stress
        /// raises it from 1 toward the pitch cap without crossing it. Stress
        /// is clamped to 0..1 and a cap below 1 (or NaN) becomes 1.
        /// </summary>
        public static float BeepPitch(float stress, bool drowsy, float pitchMax)
        {
            if (drowsy) return DrowsyPitch;
            if (float.IsNaN(stress) || stress < 0f) stress = 0f;
            if (stress > 1f) stress = 1f;
            if (float.IsNaN(pitchMax) || pitchMax < 1f) pitchMax = 1f;
            // With a cap of 1.1 and full stress, 1 + 0.25 gives 1.25, clamped to 1.1.
            return Math.Min(1f + PitchPerStress * stress, pitchMax);
        }

        /// <summary>
        /// The mood that goes on the bubble next to the beep: tense always
        /// reads scared; otherwise the row's own mood, happy if missing or
        /// unknown.
        /// </summary>
        public static string BeepMood(string rowMood, bool tense)
        {
            if (tense) return ScaredMood;
            // Only moods in ProbeCores.Moods pass through, so the bubble never shows a mood
            // without an adverb or art behind it.
            if (string.IsNullOrEmpty(rowMood) || Array.IndexOf(ProbeCores.Moods, rowMood) < 0)
                return HappyMood;
            return rowMood;
        }

        /// <summary>
        /// The one-shot cue's caption, derived from the same mood the bubble
        /// shows, so the visible words and the sound never disagree.
        /// </summary>
        public static string BeepSubtitle(string mood)
        {
            return "[beeps " + MoodAdverb(mood) + "]";
        }

        /// <summary>
        /// The caption adverb for a mood; unknown moods read happily.
        /// </summary>
        public static string MoodAdverb(string mood)
        {
            switch (mood)
            {
                case "offended": return "indignantly";
                case "curious": return "curiously";
                case "scared": return "nervously";
                case "sleepy": return "sleepily";
                case "proud": return "proudly";
                case "bored": return "flatly";
                default: return "happily";
            }
        }

        /// <summary>
        /// Who speaks the part: the core's display name for probe lines,
        /// otherwise "MC".
        /// </summary>
        public static string SpeakerName(string role, string core)
        {
            switch (role)
            {
                case "probe": return ProbeCores.DisplayName(core);
                default: return McName;
            }
        }

        /// <summary>
        /// True when any pip reports state 1 or any core is hibernating.
        /// </summary>
        public static bool ForcedAsleep(IList<int> states, IList<bool> hibernating)
        {
            // Null lists count as no evidence of sleep.
            if (states != null)
                for (int i = 0; i < states.Count; i++)
                    if (states[i] == 1) return true;
            if (hibernating != null)
                for (int i = 0; i < hibernating.Count; i++)
                    if (hibernating[i]) return true;
            return false;
        }

        /// <summary>
        /// How an event surfaces: crew_lost, vessel_lost and signal_lost are
        /// dropped; everything else plays on the radio.
        /// </summary>
        public static ProbeEventPlan PlanFor(string ev)
        {
            if (ev == "crew_lost" || ev == "vessel_lost") return ProbeEventPlan.Drop;
            if (ev == "signal_lost") return ProbeEventPlan.Drop;
            return ProbeEventPlan.Radio;
        }

        /// <summary>
        /// The mood an event carries when its note sets none; null means the
        /// event has no voice.
        /// </summary>
        public static string FallbackMood(string ev)
        {
            switch (ev)
            {
                case "science": return "proud";
                case "power_low": return "sleepy";
                case "power_ok": return HappyMood;
                case "soi_enter": return "curious";
                case "part_lost": return ScaredMood;
                case "signal_back": return HappyMood;
                case Touchdown: return HappyMood;
                case Splashdown: return "curious";
                case Docked: return HappyMood;
                case BurnSoon: return "curious";
                case "dock_approach": return "curious";
                case "undocked": return HappyMood;
                case "dock_close": return "curious";
                case "dock_close_tense": return ScaredMood;
                case "dock_callout_far": return "curious";
                case "dock_callout_near": return "proud";
                case "staging": return HappyMood;
                case "chute_semi":
                case "chute_drogue":
                case "chute_full": return HappyMood;
                case "throttle_full": return "proud";
                case "throttle_cut": return "curious";
                case "plan_node": return "curious";
                case StressEvent: return ScaredMood;
                case MilestoneEvent: return "proud";
                case RoverEvent: return HappyMood;
            }
            // Events not listed here have no voice.
            return null;
        }

        /// <summary>
        /// Counts a scene's lines by role; any role other than mc and probe
        /// counts as crew. Null reads as all zeros and null lines are skipped.
        /// </summary>
        public static ProbeShape ShapeOf(IList<PhraseEntry> lines)
        {
            var s = new ProbeShape();
            if (lines == null) return s;
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                if (line == null) continue;
                switch (line.Role)
                {
                    case "mc": s.mc++; break;
                    case "probe": s.probe++; break;
                    default: s.crew++; break;
                }
            }
            return s;
        }

        /// <summary>
        /// The shape of a scene's lines; all zeros for a null scene.
        /// </summary>
        public static ProbeShape ShapeOf(PhraseScene sc)
        {
            return sc == null ? default(ProbeShape) : ShapeOf(sc.Lines);
        }

        /// <summary>
        /// True when the scene may play: no crew lines, no probe lines while
        /// the core is asleep, and no MC or probe lines without a signal.
        /// </summary>
        public static bool SceneFits(ProbeShape s, bool asleep, bool signal)
        {
            if (s.crew > 0) return false;
            if (asleep && s.probe > 0) return false;
            if (!signal && s.NeedsSignal) return false;
            return true;
        }

        /// <summary>
        /// True when the scene's first line is the probe's.
        /// </summary>
        public static bool StartsWithProbe(IList<PhraseEntry> lines)
        {
            return lines != null && lines.Count > 0 &&
                lines[0] != null && lines[0].Role == "probe";
        }

        /// <summary>
        /// One scene's weight for the pool picker: 2 when its core field
        /// names the firing core, 1 otherwise (empty and "any" included).
        /// </summary>
        public static int CoreWeight(string sceneCore, string core)
        {
            bool generic = string.IsNullOrEmpty(sceneCore) || sceneCore == "any";
            // Only an exact core match earns double weight; the picker gives a core-matched scene
            // twice the odds of a generic one.
            return !generic && sceneCore == core ? 2 : 1;
        }

        /// <summary>
        /// Weighted pick over a scene pool for a firing core, skipping the
        /// scene the caller just played. A single-scene pool returns that
        /// scene, and a pool of only the avoided scene returns the first one.
        /// </summary>
        public static PhraseScene PickWeighted(IList<PhraseScene> list, string core,
            Random rng, string avoidId)
        {
            if (list == null || list.Count == 0) return null;
            // A single scene is returned even when it is the one to avoid.
            if (list.Count == 1) return list[0];
            int total = 0;
            // Scenes matching avoidId add no weight, so they can never be rolled.
            for (int i = 0; i < list.Count; i++)
                if (list[i].Id != avoidId) total += CoreWeight(list[i].Core, core);
            // Nothing but the scene just played.
            if (total == 0) return list[0];
            // rng.Next(total) yields 0..total-1; with weights 2,1,1 and roll 2, subtracting 2
            // leaves 0, then 1 leaves -1, picking the second scene.
            int roll = rng.Next(total);
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Id == avoidId) continue;
                roll -= CoreWeight(list[i].Core, core);
                if (roll < 0) return list[i];
            }
            // Unreachable while weights sum to total; it only guards the loop's end.
            return list[list.Count - 1];
        }

        /// <summary>
        /// The MC callout gate: enough quiet since the last MC line and a
        /// roll under the chance (0 = never).
        /// </summary>
        public static bool CalloutMcAllowed(double roll, float chance,
            float sinceLastMc, float gap)
        {
            // A chance of 0 never passes, since roll is never below 0.
            return sinceLastMc >= gap && roll < chance;
        }

        /// <summary>
        /// Breaking-up voice: due while connected, with link quality
        /// `signal` below the threshold, the cooldown clear and the roll
        /// under the chance.
        /// </summary>
        public static bool SayAgainDue(float signal, bool connected,
            float threshold, double roll, float chance,
            float sinceLast, float cooldown)
        {
            // NaN signal counts as no breaking-up, since comparisons with NaN fail.
            if (!connected || float.IsNaN(signal) || signal >= threshold) return false;
            return sinceLast >= cooldown && roll < chance;
        }

        /// <summary>
        /// Mood on a quick repeat of the same event: pride and boredom turn
        /// offended, a missing mood reads happy, others stay.
        /// </summary>
        public static string RepeatMood(string mood)
        {
            if (mood == "proud" || mood == "bored") return "offended";
            return string.IsNullOrEmpty(mood) ? HappyMood : mood;
        }

        /// <summary>
        /// A usable day length: NaN, infinite or under a minute falls back
        /// to Kerbin's day.
        /// </summary>
        public static double SaneDay(double dayLength)
        {
            if (double.IsNaN(dayLength) || double.IsInfinity(dayLength))
                return KerbinDay;
            // Under a minute falls back to Kerbin's day; an unusable length would make nearly
            // every moment a new mission day.
            if (dayLength < 60) return KerbinDay;
            return dayLength;
        }

        // ---- timing ---------------------------------------------------------
        /// <summary>
        /// The 1-based mission day at `missionTime`, using the sanitized day
        /// length. NaN or non-positive time is day 1, and huge time clamps to
        /// int.MaxValue.
        /// </summary>
        public static int MissionDay(double missionTime, double dayLength)
        {
            if (double.IsNaN(missionTime) || missionTime <= 0) return 1;
            double d = Math.Floor(missionTime / SaneDay(dayLength));
            // The bound keeps the +1 from overflowing int.
            if (d > int.MaxValue - 1) return int.MaxValue;
            return (int)d + 1;
        }

        /// <summary>
        /// Ambient hail may start away from a station, with a link, while
        /// awake and outside a serious flight phase.
        /// </summary>
        public static bool HailMayStart(string phase, bool link, bool asleep,
            bool station = false)
        {
            return !station && link && !asleep && !FlightPhase.IsSerious(phase);
        }

        /// <summary>
        /// True at a station below the tense level when the pacing style
        /// chooses a check.
        /// </summary>
        public static bool StationChecks(bool station, string style,
            float stress, float tenseAt, float burstAt)
        {
            return station && stress < tenseAt &&
                PacingRules.StationChoice(style, stress, burstAt) == StationAction.Check;
        }
    }

    // Remembers when scheduled probe scenes, and their specific causes, last
    // played, so neither repeats inside its gap.
    public sealed class ProbeRepeatCooldown
    {
        readonly Dictionary<string, float> scenes = new Dictionary<string, float>();
        readonly Dictionary<string, float> causes = new Dictionary<string, float>();

        static bool Scheduled(string ev)
        {
            return ev == "probe_stress" || ev == "probe_hail" ||
                ev == "probe_chat" || ev == "probe_sleepy" || ev == "probe_crew";
        }

        static bool Specific(string cause)
        {
            return !string.IsNullOrEmpty(cause) &&
                cause != "any" && cause != "none";
        }

        public bool Allowed(string id, string ev, string cause, float now,
            float causeGap, float calmGap)
        {
            if (!Scheduled(ev)) return true;
            float last;
            // A stress scene with a specific cause needs only causeGap; every other scheduled
            // scene waits the longer of the two gaps.
            float sceneGap = ev == "probe_stress" && Specific(cause) ?
                causeGap : Math.Max(causeGap, calmGap);
            if (scenes.TryGetValue(id, out last) && now - last < sceneGap) return false;
            // A specific cause also blocks any scene sharing it until causeGap passes, even a
            // scene with a different id.
            return !Specific(cause) || !causes.TryGetValue(cause, out last) ||
                now - last >= causeGap;
        }

        public void Stamp(string id, string ev, string cause, float now)
        {
            // Unscheduled events are never stamped, matching Allowed, which never blocks them.
            if (!Scheduled(ev)) return;
            scenes[id] = now;
            if (Specific(cause)) causes[cause] = now;
        }

        public void Clear() { scenes.Clear(); causes.Clear(); }
    }

    // One line of a contextual probe scene.
    public sealed class ProbeRuntimeLine
    {
        public string Role;
        public string Mood;
        public string Spanish;
        public string English;
        public RuntimeTemplate Speech;
    }

    public sealed class ProbeRuntimeTable
    {
        public readonly List<string> SceneRows = new List<string>();
        public readonly List<RuntimeTemplate> Templates = new List<RuntimeTemplate>();

        public static bool CanFill(RuntimeTemplate template,
            Dictionary<string, double> nums, Dictionary<string, string[]> names)
        {
            // A template with no probe lines needs nothing filled.
            if (template.ProbeLines == null) return true;
            foreach (var line in template.ProbeLines)
            {
                // Lines with dialogue must have a fillable version; a probe line without dialogue
                // plays as a beep and needs no text, while any other line needs fillable speech.
                if (line.Speech != null && line.Speech.Dialogue != null
                    ? RuntimeLines.FillableVersions(line.Speech, nums, names).Count == 0
                : line.Role != "probe" && (line.Speech == null || RuntimeLines.FillableVersions(
                    line.Speech, nums, names).Count == 0))
                    return false;
            }
            return true;
        }

        public static List<ProbeRuntimeLine> Fill(RuntimeTemplate template,
            Dictionary<string, double> nums, Dictionary<string, string[]> names,
            SceneMemory memory, Random rng)
        {
            // CanFill is checked up front, so a null result from a fill further down comes only
            // from a text substitution failing.
            if (template.ProbeLines == null || !CanFill(template, nums, names)) return null;
            var filled = new List<ProbeRuntimeLine>();
            for (int i = 0; i < template.ProbeLines.Count; i++)
            {
                var line = template.ProbeLines[i];
                // A probe beep line with no dialogue keeps its English caption and an empty
                // Spanish text.
                string spanish = string.Empty, english = line.English;
                if (line.Role != "probe" || line.Speech != null && line.Speech.Dialogue != null)
            {
                var options = new List<string>();
                    foreach (int version in RuntimeLines.FillableVersions(
                        line.Speech, nums, names))
                        options.Add(version.ToString());
                    // Versions go into scene memory as strings keyed by template and line index,
                    // so the same line avoids repeating a version recently chosen.
                    int choice = int.Parse(memory.TakeValue(
                        "probe:" + template.Id + ":" + i, options, rng));
                    if (line.Role == "probe")
                    {
                        // choice is a version number from FillableVersions, used directly as an
                        // index into the alternatives.
                        var alternative = line.Speech.Dialogue.Alternatives[choice];
                        if (!RuntimeLines.FillText(alternative.Spanish, alternative.English,
                            nums, names, out spanish, out english)) return null;
                    }
                    else if (!RuntimeLines.Fill(line.Speech, choice, nums, names,
                        out spanish, out english)) return null;
            }
                filled.Add(new ProbeRuntimeLine { Role = line.Role, Mood = line.Mood,
                    Spanish = spanish, English = english });
            }
            return filled;
        }

        public static ProbeRuntimeTable Parse(IList<string> rows, string where,
            List<string> errors)
        {
            var table = new ProbeRuntimeTable();
            // A null error list is replaced locally, so errors are still gathered but the caller
            // never sees them.
            if (errors == null) errors = new List<string>();
            if (rows == null || rows.Count == 0) return table;
            // A unified dialogue table carries its own probe scenes.
            if (DialogueTable.IsUnified(rows))
                return DialogueTable.Parse(rows, where, errors).ProbeScenes();
            // A scene file is expanded, and its probe rows are rewritten into
            // the runtime header's columns, so the parser below reads both.
            if (RuntimeSceneTable.IsSceneFile(rows))
            {
                rows = RuntimeSceneTable.Expand(rows);
                var headerColumns = new Dictionary<string, int>();
                // The header is read after expansion, so columns refer to the expanded rows.
                string[] sceneHeader = rows[0].Split(new char[] { '\t' });
                for (int i = 0; i < sceneHeader.Length; i++)
                    headerColumns[sceneHeader[i]] = i;
                // This header must list every column the parser reads below; the scene file's id
                // maps to clip_key and its when column is split into runtime_topic and when.
                var normalized = new List<string> {
                    "clip_key\tevent\tseverity\tband\trole\tscene\tseq\tgender"
                    + "\tphase\tcause\ttrait\tpersona\ttopic\tcore\tbeep"
                    + "\tspanish\tenglish\truntime_topic\twhen" };
                for (int r = 1; r < rows.Count; r++)
                {
                    if (string.IsNullOrEmpty(rows[r]) || rows[r].StartsWith("#")) continue;
                    string[] f = rows[r].Split(new char[] { '\t' });
                    // This error carries no row number, and the row is skipped rather than
                    // aborting the parse.
                    if (f.Length != sceneHeader.Length)
                        errors.Add(where + ": wrong column count");
                    else
                    {
                        Func<string, string> get = delegate(string key) {
                            return headerColumns.ContainsKey(key) ? f[headerColumns[key]] : string.Empty;
                        };
                        // Only probe rows survive; other kinds in the scene file are dropped.
                        if (get("kind") != "probe") continue;
                        // Split the on= topics out of the when column.
                        var keys = new List<string>();
                        var whenParts = new List<string>();
                        foreach (string part in get("when").Split(
                            new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // "on=science" becomes topic "science"; every other token stays a
                            // condition.
                            if (part.StartsWith("on=")) keys.Add(part.Substring(3));
                            else whenParts.Add(part);
                        }
                        // Build by the normalized header order.
                        var fields = new List<string>();
                        foreach (string key in normalized[0].Split(new char[] { '\t' }))
                        {
                            fields.Add(key == "clip_key" ? get("id") :
                                key == "runtime_topic" ? string.Join(" ", keys.ToArray()) :
                                key == "when" ? string.Join(" ", whenParts.ToArray()) :
                                get(key));
                        }
                        normalized.Add(string.Join("\t", fields.ToArray()));
                    }
                }
                // Only the header remains, meaning the file had no probe rows.
                if (normalized.Count == 1) return table;
                rows = normalized;
            }
            string[] header = rows[0].Split(new char[] { '\t' });
            var columns = new Dictionary<string, int>();
            for (int i = 0; i < header.Length; i++) columns[header[i]] = i;
            foreach (string key in new string[] { "clip_key", "scene", "seq", "event",
                "role", "spanish", "english" })
                if (!columns.ContainsKey(key))
                {
                    errors.Add(where + ": missing " + key);
                    return table;
                }
            var scenes = new Dictionary<string, List<string[]>>();
            for (int r = 1; r < rows.Count; r++)
            {
                if (string.IsNullOrEmpty(rows[r]) || rows[r].StartsWith("#")) continue;
                string[] f = rows[r].Split(new char[] { '\t' });
                if (f.Length != header.Length)
                {
                    // The reported number is 1-based, matching the row's position in the file.
                    errors.Add(where + ":" + (r + 1) + ": wrong column count");
                    return table;
                }
                string id = f[columns["scene"]];
                List<string[]> list;
                // Rows are grouped by scene id regardless of file order; seq orders them
                // afterwards.
                if (!scenes.TryGetValue(id, out list)) scenes[id] = list = new List<string[]>();
                list.Add(f);
            }
            foreach (var pair in scenes)
            {
                Func<string[], string, string> get = delegate(string[] f, string key) {
                    return columns.ContainsKey(key) ? f[columns[key]] : string.Empty;
                };
                var group = pair.Value;
                bool valid = true;
                foreach (var step in group)
                {
                    int s;
                    // Every step needs a positive integer seq, since the sort parses it with
                    // int.Parse.
                    if (!int.TryParse(get(step, "seq"), out s) || s < 1) valid = false;
                }
                if (!valid)
                {
                    errors.Add(where + ": " + pair.Key + ": invalid sequence");
                    continue;
                }
                group.Sort(delegate(string[] a, string[] b) {
                    return int.Parse(get(a, "seq")).CompareTo(int.Parse(get(b, "seq")));
                });
                string topics = get(group[0], "runtime_topic");
                // Scenes without runtime topics pass through as raw rows, with the header first so
                // each block can be read alone.
                if (string.IsNullOrEmpty(topics))
                {
                    table.SceneRows.Add(rows[0]);
                    foreach (var step in group) table.SceneRows.Add(string.Join("\t", step));
                    continue;
                }
                var filled = new List<ProbeRuntimeLine>();
                string when = get(group[0], "when");
                string band = get(group[0], "band");
                string phase = FlightPhase.Normalize(get(group[0], "phase"));
                // An empty band counts as calm before validation.
                if (string.IsNullOrEmpty(band)) band = "calm";
                if (Array.IndexOf(PhraseTable.Bands, band) < 0) valid = false;
                if (!string.IsNullOrEmpty(phase) && phase != "any" &&
                    phase != "serious" && phase != "idle" && Array.IndexOf(FlightPhase.All, phase) < 0) valid = false;
                if (topics.StartsWith("probe.stress_", StringComparison.Ordinal))
                    when += " x_panic=" + (band == "panic" ? "1" : "0");
                string sceneCore = get(group[0], "core");
                if (!string.IsNullOrEmpty(sceneCore) && sceneCore != "any")
                    when += " x_core_" + sceneCore + "=1";
                foreach (string topic in topics.Split(new char[] { ' ' },
                    StringSplitOptions.RemoveEmptyEntries))
                    when += " on=" + topic;
                string firstSpanish = null, firstEnglish = null;
                for (int i = 0; i < group.Count; i++)
                {
                    string[] step = group[i];
                    string role = get(step, "role");
                    // seq must run 1,2,3 with no gaps or duplicates; "01" also fails, since the
                    // text is compared, not the number.
                    if (get(step, "seq") != (i + 1).ToString() ||
                        (role != "mc" && role != "crew" && role != "probe")) valid = false;
                    // Core, band and phase must match the first step, since the scene is played as
                    // one template under the first row's conditions.
                    if (get(step, "core") != sceneCore ||
                        get(step, "band") != get(group[0], "band") ||
                        FlightPhase.Normalize(get(step, "phase")) != phase) valid = false;
                    string mood = get(step, "beep");
                    if (role == "probe" && Array.IndexOf(ProbeCores.Moods, mood) < 0) valid = false;
                    // Topics and conditions belong on the first step only; setting them later
                    // would be silently ignored.
                    if (i > 0 && (get(step, "runtime_topic").Length > 0 ||
                        get(step, "when").Length > 0)) valid = false;
                    RuntimeTemplate speech = null;
                    if (role != "probe")
                    {
                        // Each non-probe line is parsed as a one-row table with the scene's full
                        // when, so its placeholders are checked under the same conditions.
                        var transient = new List<string> {
                            "id\tkind\twhen\tspanish\tenglish", get(step, "clip_key") +
                            "\tevent\t" + when.Trim() + "\t" + get(step, "spanish") +
                            "\t" + get(step, "english") };
                        var parsed = RuntimeLines.Parse(transient, errors);
                        if (parsed.Count != 1) valid = false;
                        else speech = parsed[0];
                    }
                    filled.Add(new ProbeRuntimeLine { Role = role, Mood = mood,
                        Spanish = get(step, "spanish"), English = get(step, "english"),
                        Speech = speech });
                    // The first spoken line becomes the template's own text; a scene of only probe
                    // beeps has none and is rejected.
                    if (role != "probe" && firstSpanish == null)
                    {
                        firstSpanish = get(step, "spanish");
                        firstEnglish = get(step, "english");
                    }
                }
                if (!valid || firstSpanish == null)
                {
                    errors.Add(where + ": " + pair.Key + ": invalid contextual scene");
                    continue;
                }
                var transientRows = new List<string> {
                    "id\tkind\twhen\tspanish\tenglish",
                    pair.Key + "\tevent\t" + when.Trim() + "\t" + firstSpanish + "\t" + firstEnglish };
                var parsedRows = RuntimeLines.Parse(transientRows, errors);
                // A parse failure here has already added its error through the shared list.
                if (parsedRows.Count != 1) continue;
                parsedRows[0].Where = where + ":" + pair.Key;
                parsedRows[0].ProbeLines = filled;
                parsedRows[0].ProbeBand = band;
                parsedRows[0].ProbePhase = phase;
                table.Templates.Add(parsedRows[0]);
            }
            return table;
        }
    }
}
