/*
 * Fills subtitle lines that hold {name} holes and "|"-separated versions, turning a list of phrase
 * entries into copies whose English, and optionally spoken Spanish, has every hole replaced. Fill
 * walks the lines in order with one FillState shared by the whole set, so a pool value drawn for
 * {pool} in one line is reused for the same hole in later lines, while {pool:2} draws a different
 * value. For each ordinary line it picks a version whose holes can all be filled and whose
 * "[conditions]" hold, expands the English from per-line values, flight values or pool draws, then
 * builds the Spanish from those same draws. Dialogue records are resolved through DialogueTable
 * instead, and any of them failing empties the whole result. CanFill, ValueProblem and
 * SplitConditions let callers check lines and pool values before they play.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Veldalix
{
    /// <summary>
    /// How a subtitle string's holes get filled.
    ///
    ///   {pool}      one phrase from the named pool, drawn without repeats
    ///   {pool:2}    a second, different phrase from the same pool
    ///   {el bio}    Spanish article chosen by the pool's gender (el/la,
    ///               un/una, del/de la, al/a la)
    ///   value|...   several versions of the whole line, one picked per play
    ///
    /// Pools nest, so a pool value can itself use holes.
    /// </summary>
    public static class SubtitleSlots
    {
        /// <summary>
        /// The two person hole names; SpokenValue reads both as names.
        /// </summary>
        public const string Other = "other";
        public const string Self = "self";
        /// <summary>
        /// How deep pool values may nest inside each other; Usable and Resolve stop drawing at this
        /// depth, so a hole past it counts as unfillable.
        /// </summary>
        public const int MaxDepth = 6;
        public const char VersionSep = '|';

        // The flight values live in Slots.
        public static readonly string[] FlightSlots = Slots.Flight;
        public static readonly string[] PersonSlots = { Other, Self };

        /// <summary>
        /// Matches {name} or {name:N}, where N is a single digit from 1 to 9; group 1 is the name
        /// and group 2 the optional index. "{crew:10}" and "{Crew}" do not match, so they stay as
        /// literal text.
        /// </summary>
        static readonly Regex SlotRe = new Regex(@"\{([a-z_]+)(?::([1-9]))?\}",
            RegexOptions.CultureInvariant);

        /// <summary>A Spanish hole, optionally led by an article (el, un, del,
        /// al) that agrees with the gender of the pool value it names.</summary>
        public static readonly Regex EsSlotRe = new Regex(
            @"\{(?:(el|un|del|al) )?([a-z_]+)(?::([1-9]))?\}",
            RegexOptions.CultureInvariant);

        /// <summary>Every hole names a pool or a flight value, so the names
        /// are lowercase words with underscores and nothing else.</summary>
        public static bool IsSlotName(string s)
        {
            // Uses the same alphabet as SlotRe's name group: "crew_a" passes, while "Crew",
            // "crew2" and the empty string fail.
            if (string.IsNullOrEmpty(s)) { return false; }
            foreach (char c in s)
            {
                if (!(c >= 'a' && c <= 'z') && c != '_') { return false; }
            }
            return true;
        }

        public static bool IsReserved(string name) { return Slots.IsReserved(name); }

        /// <summary>
        /// Only well-formed holes count, so a line whose only braces are "{Crew}" has none.
        /// </summary>
        public static bool HasSlots(string text)
        {
            return !string.IsNullOrEmpty(text) && SlotRe.IsMatch(text);
        }

        /// <summary>The pool names a line mentions, in order, so a caller can
        /// show what is missing.</summary>
        public static List<string> Names(string text)
        {
            List<string> names = new List<string>();
            if (string.IsNullOrEmpty(text)) { return names; }
            // {body} is left out of the list, and a name met twice, even as {crew} and {crew:2},
            // is listed once.
            foreach (Match n in SlotRe.Matches(text))
            {
                string name = n.Groups[1].Value;
                if (name != "body" && !names.Contains(name)) { names.Add(name); }
            }
            return names;
        }

        /// <summary>Null when a value is acceptable, otherwise why not. A
        /// value may carry a conditions prefix and pool references. It cannot
        /// hold "|" because that splits versions, and cannot hold "{body}".</summary>
        public static string ValueProblem(string raw)
        {
            // Whitespace-only input also counts as empty.
            if (string.IsNullOrEmpty(raw) || raw.Trim().Length == 0) { return "value is empty"; }
            string text;
            // Passing null for the list only checks the prefix; a missing "]" or any unknown word
            // fails here, and the message lists the accepted words.
            if (!SplitConditions(raw, null, out text))
            {
                return "bad [conditions], they are " + string.Join(" ", Conditions);
            }
            // A value that is only a prefix, such as "[orbit]", leaves nothing to show.
            if (text.Length == 0) { return "value is empty"; }
            if (text.IndexOf('|') >= 0) { return "a value cannot hold |, give each version its own row"; }
            // Removing every well-formed hole leaves any stray brace behind, so "{crew:10}" or
            // "{Name}" survives the replace and is reported as a bad slot.
            string left = SlotRe.Replace(text, string.Empty);
            if (left.IndexOf('{') >= 0 || left.IndexOf('}') >= 0)
            {
                return "value has a bad slot, use {name} or {name:2}";
            }
            foreach (Match n in SlotRe.Matches(text))
            {
                if (n.Groups[1].Value == "body")
                {
                    return "{body} cannot be used in a pool value";
                }
            }
            return null;
        }

        /// <summary>The words a version may name inside its "[conditions]"
        /// prefix.</summary>
        public static readonly string[] Conditions =
        {
            "prelaunch", "launch", "ascent", "orbit", "coast", "reentry",
            "descent", "landed", "blackout", "kerbin", "away", "air",
            "solar", "antenna", "legs", "ladder", "docking", "heatshield", "chute", "engine", "strut", "probe", "rcs",
            // Science instruments, written for example "[goo] Pressure".
            "goo", "sciencejr", "thermometer", "barometer", "seismic", "gravity", "magnetometer", "stock"
        };

        /// <summary>An experiment's instrument, as a version condition.</summary>
        public static string ExperimentCondition(string experimentId)
        {
            // Maps experiment ids to instrument words from Conditions; an id not listed gives
            // null, so no instrument condition is added for it.
            switch (experimentId)
            {
                case "mysteryGoo": return "goo";
                case "mobileMaterialsLab": return "sciencejr";
                case "temperatureScan": return "thermometer";
                case "barometerScan": return "barometer";
                case "seismicScan": return "seismic";
                case "gravityScan": return "gravity";
                case "magnetometer": return "magnetometer";
                default: return null;
            }
        }

        /// <summary>Strips a version's "[conditions]" prefix into its words.
        /// True when every word is known, so a typo is caught rather than
        /// read as a version that silently never plays.</summary>
        public static bool SplitConditions(string version, List<string> conds, out string text)
        {
            // Null reads as empty, and text with no leading "[" is a version without conditions,
            // which is acceptable.
            text = version == null ? string.Empty : version.Trim();
            if (text.Length == 0 || text[0] != '[') { return true; }
            int close = text.IndexOf(']');
            // An opening bracket with no closing one cannot be split.
            if (close < 0) { return false; }
            bool known = true;
            int n = 0;
            // Example: "[orbit kerbin] Hello {crew}" adds orbit and kerbin to conds and leaves
            // "Hello {crew}" as the text. Unknown words are still added to conds.
            foreach (string word in text.Substring(1, close - 1).Split(
                new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Array.IndexOf<string>(Conditions, word) < 0) { known = false; }
                if (conds != null) { conds.Add(word); }
                n++;
            }
            text = text.Substring(close + 1).Trim();
            // An empty "[]" also fails, because no word was counted.
            return known && n > 0;
        }

        /// <summary>The condition words a flight state names, in order: the
        /// phase when it is a known condition, then "kerbin" or "away" for
        /// the body.</summary>
        public static List<string> ConditionsFor(string phase, string bodyKey)
        {
            // Example: ("orbit", "mun") gives orbit then away; an unknown phase is dropped, and a
            // null or empty body adds nothing.
            List<string> conds = new List<string>();
            if (!string.IsNullOrEmpty(phase) && Array.IndexOf<string>(Conditions, phase) >= 0) { conds.Add(phase); }
            if (!string.IsNullOrEmpty(bodyKey)) { conds.Add(bodyKey == "kerbin" ? "kerbin" : "away"); }
            return conds;
        }

        public static bool NeedsFill(string text)
        {
            // A line needs work when it has versions to choose between or at least one well-formed
            // hole.
            return !string.IsNullOrEmpty(text) && (text.IndexOf('|') >= 0 || SlotRe.IsMatch(text));
        }

        public static List<string> Versions(string text)
        {
            List<string> parts = new List<string>();
            // Null gives no versions, while an empty string gives one empty version; each part is
            // trimmed, so "Hi | Hello" yields "Hi" and "Hello".
            if (text == null) { return parts; }
            foreach (string s in text.Split('|')) { parts.Add(s.Trim()); }
            return parts;
        }

        // No conditions given.
        public static List<PhraseEntry> Fill(IList<PhraseEntry> lines,
            SlotPools pools, IDictionary<string, string> values,
            Func<int, IDictionary<string, string>> lineValues,
            Func<string, IList<string>, string> pick, List<string> unresolved)
        {
            // With no conditions, Holds fails every conditioned version and pool value, so only
            // entries without a "[...]" prefix can play.
            return Fill(lines, pools, values, lineValues, pick, unresolved, null);
        }

        /// <summary>Also decides which version of each line plays: a version
        /// written with "[conditions]" plays only when all of them hold.</summary>
        public static List<PhraseEntry> Fill(IList<PhraseEntry> lines,
            SlotPools pools, IDictionary<string, string> values,
            Func<int, IDictionary<string, string>> lineValues,
            Func<string, IList<string>, string> pick, List<string> unresolved,
            ICollection<string> conditions)
        {
            return Fill(lines, pools, values, lineValues, pick, unresolved,
                conditions, false);
        }

        /// <summary>With [spoken] set, a filled line also carries the Spanish
        /// it speaks, when its version has one that fills.</summary>
        public static List<PhraseEntry> Fill(IList<PhraseEntry> lines,
            SlotPools pools, IDictionary<string, string> values,
            Func<int, IDictionary<string, string>> lineValues,
            Func<string, IList<string>, string> pick, List<string> unresolved,
            ICollection<string> conditions, bool spoken)
        {
            // The naming result is discarded, and fewNames starts off, so versions that name
            // someone are not avoided.
            bool unused;
            return Fill(lines, pools, values, lineValues, pick, unresolved,
                conditions, spoken, false, out unused);
        }

        /// <summary>
        /// Full fill. Entries are handled in order, and the result matches the input one for one,
        /// with null entries passed through. If a dialogue record has no playable alternative, or
        /// its text fails to fill, an empty list is returned for the whole set. Once a line names a
        /// person or the vessel, named is set and later lines prefer versions that name no one.
        /// lineValues is called with the line index for ordinary lines, but with 0 or 1 by role for
        /// dialogue records.
        /// </summary>
        public static List<PhraseEntry> Fill(IList<PhraseEntry> lines,
            SlotPools pools, IDictionary<string, string> values,
            Func<int, IDictionary<string, string>> lineValues,
            Func<string, IList<string>, string> pick, List<string> unresolved,
            ICollection<string> conditions, bool spoken, bool fewNames,
            out bool named,
            IDictionary<string, string[]> speechNames = null)
        {
            named = false;
            var filled = new List<PhraseEntry>();
            // A null list gives an empty result with named false.
            if (lines == null) { return filled; }
            // One state serves the whole set: draws, used values and the usable-pool cache carry
            // across lines, which is what keeps pool values from repeating between lines.
            FillState st = new FillState();
            st.pools = pools;
            st.values = values;
            st.pick = pick;
            st.unresolved = unresolved;
            st.conditions = conditions;
            st.spoken = spoken;
            st.fewNames = fewNames;
            st.speechNames = speechNames;
            for (int i = 0; i < lines.Count; i++)
            {
                PhraseEntry e = lines[i];
                if (e == null) { filled.Add(e); continue; }
                if (e.Dialogue != null)
                {
                    Dictionary<string, double> dNums;
                    Dictionary<string, string[]> dNames;
                    // Returns the indices of the alternatives that the given values, speech names
                    // and conditions allow, plus the numbers and names that fill them. A partner
                    // role reads lineValues(1); any other role reads lineValues(0).
                    List<int> dvs = DialogueTable.Resolve(e.Dialogue, values,
                        lineValues != null
                            ? lineValues(e.Dialogue.Get("role") == "partner" ? 1 : 0)
                            : null,
                        speechNames, conditions, out dNums, out dNames);
                    if (fewNames)
                    {
                        // Once naming is in effect, alternatives that name someone are dropped,
                        // but the full list is kept if every alternative names someone.
                        List<int> fewer = dvs.FindAll(delegate(int v)
                        {
                            return !NamesSomeone(e.Dialogue.Alternatives[v].English);
                        });
                        if (fewer.Count > 0) { dvs = fewer; }
                    }
                    // A record with no playable alternative makes the whole set unplayable, not
                    // just this line.
                    if (dvs.Count == 0)
                    {
                        return new List<PhraseEntry>();
                    }
                    else
                    {
                        List<string> dIds = new List<string>();
                        foreach (int v in dvs)
                        {
                            dIds.Add(v.ToString(CultureInfo.InvariantCulture));
                        }
                        // Alternative indices go to pick as strings under "version:" plus the clip
                        // key, the same key PickVersion uses; without pick, the first allowed
                        // index is taken.
                        int chosen = int.Parse(
                            pick != null
                                ? pick("version:" + e.ClipKey, dIds)
                                : dIds[0],
                            CultureInfo.InvariantCulture);
                        DialogueAlternative alternative = e.Dialogue.Alternatives[chosen];
                        string eng, sp;
                        // Fills both languages of the chosen alternative from the numbers and
                        // names Resolve returned; a failure here also empties the whole result.
                        if (!RuntimeLines.FillText(alternative.Spanish, alternative.English,
                            dNums, dNames, out sp, out eng))
                        {
                            return new List<PhraseEntry>();
                        }
                        // Sets the local flag that later dialogue records read; ordinary lines
                        // read st.fewNames, which this branch does not change.
                        if (NamesSomeone(alternative.English))
                        {
                            named = true;
                            fewNames = true;
                        }
                        filled.Add(CopyWithEnglish(e, eng, sp));
                    }
                    continue;
                }
                // A line with no holes and no versions is kept as it is. When spoken Spanish is
                // asked for and the entry has runtime Spanish, a copy carries its first Spanish
                // version, unfilled.
                if (!NeedsFill(e.English))
                {
                    filled.Add(st.spoken && e.SpanishRt != null
                        ? CopyWithEnglish(e, e.English, e.SpanishRtVersion(0))
                        : e);
                    continue;
                }
                // Per-line values are looked up by the line's position and take priority over
                // flight values in Resolve.
                st.per = lineValues != null ? lineValues(i) : null;
                // The clip key and position, added to each unresolved message.
                st.where = e.ClipKey + " (line " + i + ")";
                int version;
                // The version is -1 when no version fills; the first version is then expanded
                // anyway, its gaps shown as "..." and listed in unresolved, and no Spanish is
                // built.
                string text = PickVersion(e, st, out version);
                if (NamesSomeone(text))
                {
                    named = true;
                    // Sets the flag PickVersion reads for the ordinary lines that follow.
                    st.fewNames = true;
                }
                // Plural agreement is applied to the text while its holes are still in place, and
                // only then are the holes expanded; atStart lets a hole at the very start be
                // capitalised.
                text = Expand(Plurals(text, st, false), true, 0, st);
                // Built after Expand, because the Spanish reuses the pool values the English drew,
                // found through chosenRaw.
                string spanishText = SpanishFor(e, version, st);
                filled.Add(CopyWithEnglish(e, text, spanishText));
            }
            return filled;
        }

        /// <summary>Whether every line in a set would fill. A dialogue record
        /// fills while one of its alternatives does; any other line while one
        /// of its versions does. Makes no picks.</summary>
        public static bool CanFill(IList<PhraseEntry> lines, SlotPools pools,
            IDictionary<string, string> values,
            Func<int, IDictionary<string, string>> lineValues,
            ICollection<string> conditions)
        {
            // An absent list counts as fillable, and null entries are skipped.
            if (lines == null) { return true; }
            // A fresh state without pick: chosen stays empty and nothing is marked used, so each
            // line is judged only on its pools and values.
            FillState st = new FillState();
            st.pools = pools;
            st.values = values;
            st.conditions = conditions;
            for (int i = 0; i < lines.Count; i++)
            {
                PhraseEntry e = lines[i];
                if (e == null) { continue; }
                if (e.Dialogue != null)
                {
                    Dictionary<string, double> nums;
                    Dictionary<string, string[]> names;
                    IDictionary<string, string> flight = lineValues != null
                        ? lineValues(e.Dialogue.Get("role") == "partner" ? 1 : 0) : null;
                    // No speech names are passed here.
                    if (DialogueTable.Resolve(e.Dialogue, values, flight, null, conditions,
                        out nums, out names).Count == 0)
                    {
                        return false;
                    }
                    continue;
                }
                if (!NeedsFill(e.English)) { continue; }
                st.per = lineValues != null ? lineValues(i) : null;
                // Any ordinary line with no fillable version fails the whole set.
                if (FillableVersions(e, st).Count == 0) { return false; }
            }
            return true;
        }

        /// <summary>Whether every condition holds in the moment [now]. A null
        /// [now] holds none.</summary>
        static bool Holds(List<string> conds, ICollection<string> now)
        {
            // An empty condition list always holds, which keeps unconditioned pool values usable.
            foreach (string word in conds)
            {
                if (now == null || !now.Contains(word)) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Returns the pool's values whose conditions hold and whose own holes can be filled,
        /// cached per pool in st.usable. The cache entry is set to null before the pool is walked,
        /// so a pool that reaches itself through nested values sees itself as empty instead of
        /// recursing. Each pool is computed once per state, at whatever depth first asks for it.
        /// </summary>
        static List<string> Usable(string pool, int depth, FillState st)
        {
            List<string> ready;
            // A null entry is the in-progress marker and reads as no values.
            if (st.usable.TryGetValue(pool, out ready)) { return ready ?? new List<string>(); }
            st.usable[pool] = null;   // a cycle reads as empty
            ready = new List<string>();
            IList<string> values = st.pools != null ? st.pools.Values(pool) : null;
            // At or past MaxDepth, the pool yields nothing.
            if (values != null && depth < MaxDepth)
            {
                foreach (string raw in values)
                {
                    List<string> conds = new List<string>();
                    string text;
                    // The list keeps each value raw, with its prefix; Resolve strips the prefix
                    // again when the value is drawn.
                    SplitConditions(raw, conds, out text);
                    if (Holds(conds, st.conditions) && TextFillable(text, depth + 1, st))
                    {
                        ready.Add(raw);
                    }
                }
            }
            st.usable[pool] = ready;
            return ready;
        }

        /// <summary>
        /// True when every hole has a source: a non-empty per-line value, a non-empty flight value,
        /// an earlier draw for the same name and index, or enough usable pool values. {body} is
        /// always accepted, because Resolve leaves it in place when no body value exists.
        /// </summary>
        static bool TextFillable(string text, int depth, FillState st)
        {
            foreach (Match m in SlotRe.Matches(text))
            {
                string name = m.Groups[1].Value;
                // The index is the single digit SlotRe allows, so "{crew:2}" gives 2 and "{crew}"
                // gives 1.
                int index = m.Groups[2].Success ? m.Groups[2].Value[0] - '0' : 1;
                if (name == "body") { continue; }
                string v;
                if (st.per != null && st.per.TryGetValue(name, out v) && !string.IsNullOrEmpty(v)) { continue; }
                if (st.values != null && st.values.TryGetValue(name, out v) && !string.IsNullOrEmpty(v)) { continue; }
                if (st.chosen.ContainsKey(name + ":" + index)) { continue; }
                // A pool needs at least as many usable values as the index, so {crew:2} fails when
                // crew offers only one.
                if (Usable(name, depth, st).Count < index) { return false; }
            }
            return true;
        }

        /// <summary>The versions of a line whose words the pools carry and
        /// that the moment allows, in written order. Versions whose
        /// conditions hold rank above versions without any.</summary>
        static List<KeyValuePair<int, string>> FillableVersions(PhraseEntry e, FillState st)
        {
            List<string> versions = Versions(e.English);
            List<KeyValuePair<int, string>> matched = new List<KeyValuePair<int, string>>();
            List<KeyValuePair<int, string>> plain = new List<KeyValuePair<int, string>>();
            for (int v = 0; v < versions.Count; v++)
            {
                List<string> conds = new List<string>();
                string text;
                SplitConditions(versions[v], conds, out text);
                // Versions whose holes cannot all be filled are dropped first.
                if (!TextFillable(text, 0, st)) { continue; }
                // A version with a runtime number needs its own Spanish.
                if (HasRuntimeNumber(text)
                    && string.IsNullOrEmpty(e.SpanishRtVersion(v))) { continue; }
                // Conditioned versions that hold win outright. Example: with "[orbit] Nice
                // view|Hello", a moment that includes orbit offers only "Nice view", and any other
                // moment offers only "Hello".
                if (conds.Count == 0)
                {
                    plain.Add(new KeyValuePair<int, string>(v, text));
                }
                else if (Holds(conds, st.conditions))
                {
                    matched.Add(new KeyValuePair<int, string>(v, text));
                }
            }
            return matched.Count > 0 ? matched : plain;
        }

        /// <summary>Whether a line names a person or the vessel.</summary>
        public static bool NamesSomeone(string text)
        {
            // Returns at once for text with no brace.
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) { return false; }
            foreach (Match m in SlotRe.Matches(text))
            {
                string name = m.Groups[1].Value;
                // The vessel counts alongside person names.
                if (Slots.IsPerson(name) || name == "vessel") { return true; }
            }
            return false;
        }

        /// <summary>Whether a text holds a runtime number slot.</summary>
        public static bool HasRuntimeNumber(string text)
        {
            if (string.IsNullOrEmpty(text)) { return false; }
            foreach (Match m in SlotRe.Matches(text))
            {
                if (Slots.IsRuntimeNumber(m.Groups[1].Value)) { return true; }
            }
            return false;
        }

        /// <summary>The flight values that are numbers, parsed.</summary>
        static Dictionary<string, double> Numbers(FillState st)
        {
            // Only values whose name is a number slot and that parse with the invariant culture
            // are kept; others are left out.
            Dictionary<string, double> m = new Dictionary<string, double>();
            if (st.values == null) { return m; }
            foreach (KeyValuePair<string, string> kv in st.values)
            {
                double v;
                if (Slots.IsNumber(kv.Key) && double.TryParse(kv.Value,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    m[kv.Key] = v;
                }
            }
            return m;
        }

        /// <summary>Agrees the text's nouns with the flight's numbers. Text
        /// with no hole is returned unchanged.</summary>
        static string Plurals(string text, FillState st, bool spanish)
        {
            return text.IndexOf('{') < 0 ? text
                : RuntimeLines.Singular(text, Numbers(st), spanish);
        }

        /// <summary>The version a line plays, with its index. When no version
        /// fills, the first version's text stands and the index is -1.</summary>
        static string PickVersion(PhraseEntry e, FillState st, out int index)
        {
            index = -1;
            List<KeyValuePair<int, string>> versions = FillableVersions(e, st);
            if (versions.Count == 0)
            {
                string first;
                // With nothing fillable, the first version's text, with its prefix removed, is
                // returned so the line still shows something.
                SplitConditions(Versions(e.English)[0], null, out first);
                return first;
            }
            // Once naming is in effect, versions that name no one are preferred, but only if at
            // least one exists; a lone version is never filtered.
            if (st.fewNames && versions.Count > 1)
            {
                List<KeyValuePair<int, string>> fewer = versions.FindAll(
                    delegate(KeyValuePair<int, string> kv)
                    {
                        return !NamesSomeone(kv.Value);
                    });
                if (fewer.Count > 0) { versions = fewer; }
            }
            index = versions[0].Key;
            // Without pick, or with only one candidate, the first in written order plays.
            if (versions.Count == 1 || st.pick == null) { return versions[0].Value; }
            List<string> ids = new List<string>();
            foreach (KeyValuePair<int, string> kv in versions)
            {
                ids.Add(kv.Key.ToString(CultureInfo.InvariantCulture));
            }
            // Candidates are offered by version index; a reply that matches none of them falls
            // back to the first candidate.
            string picked = st.pick("version:" + e.ClipKey, ids);
            foreach (KeyValuePair<int, string> kv in versions)
            {
                if (kv.Key.ToString(CultureInfo.InvariantCulture) == picked)
                {
                    index = kv.Key;
                    return kv.Value;
                }
            }
            return versions[0].Value;
        }

        /// <summary>One line's text with its holes filled. A hole with no
        /// candidate marks the unresolved list and shows as "...".</summary>
        static string Expand(string src, bool atStart, int depth, FillState st)
        {
            // Text between holes is copied unchanged, and holes are resolved in reading order,
            // which decides which value a repeated pool name receives first.
            StringBuilder sb = new StringBuilder(src.Length + 16);
            int at = 0;
            foreach (Match m in SlotRe.Matches(src))
            {
                sb.Append(src, at, m.Index - at);
                string v = Resolve(m, depth, st);
                // A value is capitalised when it starts the text (if atStart) or follows ".", "!"
                // or "?"; nested values pass false for atStart, so only punctuation inside them
                // triggers capitals.
                sb.Append(AtSentenceStart(src, m.Index, atStart) ? CapFirst(v) : v);
                at = m.Index + m.Length;
            }
            sb.Append(src, at, src.Length - at);
            return sb.ToString();
        }

        /// <summary>
        /// Resolution order: per-line value, flight value, an earlier draw for the same name and
        /// index, then a fresh draw from the usable pool values.
        /// </summary>
        static string Resolve(Match m, int depth, FillState st)
        {
            string name = m.Groups[1].Value;
            int index = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 1;
            // Without a body value, "{body}" is left as written.
            if (name == "body" && (st.values == null || !st.values.ContainsKey("body")))
            {
                return m.Value;
            }
            string v;
            // Per-line values are returned exactly as given; flight values go through ShownValue,
            // so numbers are formatted.
            if (st.per != null && st.per.TryGetValue(name, out v) && !string.IsNullOrEmpty(v)) { return v; }
            if (st.values != null && st.values.TryGetValue(name, out v) && !string.IsNullOrEmpty(v)) { return ShownValue(name, v); }
            string key = name + ":" + index;
            // A repeat of the same name and index, in this line or a later one in the set, returns
            // the earlier value, because chosen lives in the shared state.
            if (st.chosen.TryGetValue(key, out v)) { return v; }
            List<string> values = depth < MaxDepth ? Usable(name, depth, st) : new List<string>();
            if (values.Count == 0)
            {
                if (st.unresolved != null) { st.unresolved.Add(name + " in " + st.where); }
                return "...";
            }
            List<string> seen;
            if (!st.used.TryGetValue(name, out seen)) { st.used[name] = seen = new List<string>(); }
            List<string> unseen = new List<string>();
            // Values not yet drawn for this name are offered first; once all have been drawn,
            // every value is a candidate again and repeats are allowed.
            foreach (string u in values) { if (!seen.Contains(u)) { unseen.Add(u); } }
            IList<string> candidates = unseen.Count > 0 ? unseen : values;
            string value = st.pick != null ? st.pick(name, candidates) : candidates[0];
            // A pick that returns nothing, or a value outside the pool, falls back to the first
            // candidate.
            if (string.IsNullOrEmpty(value) || !values.Contains(value)) { value = candidates[0]; }
            seen.Add(value);
            string text;
            SplitConditions(value, null, out text);
            // The raw value is kept so its Spanish can be found later.
            st.chosenRaw[key] = text;
            // Nested holes expand one level deeper, without start-of-text capitalisation.
            v = HasSlots(text) ? Expand(text, false, depth + 1, st) : text;
            st.chosen[key] = v;
            return v;
        }

        /// <summary>The Spanish sentence a voiced line speaks, or null when
        /// any of its holes has no Spanish.</summary>
        static string SpanishFor(PhraseEntry e, int version, FillState st)
        {
            // No Spanish is built unless it was asked for, or when no version filled.
            if (!st.spoken || version < 0) { return null; }
            string es = e.SpanishRtVersion(version);
            if (string.IsNullOrEmpty(es)) { return null; }
            bool ok = true;
            // Follows the same steps as the English, plural agreement and then hole expansion; any
            // hole without Spanish clears ok and drops the whole sentence.
            string eng = ExpandEs(Plurals(es, st, true), true, 0, st, ref ok);
            if (!ok || string.IsNullOrEmpty(eng)) { return null; }
            return eng;
        }

        static string ExpandEs(string src, bool atStart, int depth, FillState st,
            ref bool ok)
        {
            StringBuilder sb = new StringBuilder(src.Length + 16);
            int at = 0;
            foreach (Match m in EsSlotRe.Matches(src))
            {
                sb.Append(src, at, m.Index - at);
                string v = ResolveEs(m, depth, st, ref ok);
                // The first hole without Spanish stops the expansion and returns null.
                if (!ok) { return null; }
                sb.Append(AtSentenceStart(src, m.Index, atStart) ? CapFirst(v) : v);
                at = m.Index + m.Length;
            }
            sb.Append(src, at, src.Length - at);
            return sb.ToString();
        }

        /// <summary>A hole's Spanish form: a flight value spoken as marked
        /// text, or the Spanish of the pool value chosen for the same index,
        /// with its article agreed. Clears [ok] when there is none.</summary>
        static string ResolveEs(Match m, int depth, FillState st, ref bool ok)
        {
            string article = m.Groups[1].Success ? m.Groups[1].Value : null;
            string name = m.Groups[2].Value;
            // The index stays a string, because it is only used to build the chosenRaw key.
            string index = m.Groups[3].Success ? m.Groups[3].Value : "1";
            if (name == "body" && (st.values == null || !st.values.ContainsKey("body")))
            {
                return m.Value;
            }
            string v;
            // The two tests combine as per-line value or flight value, so an empty per-line value
            // falls through to the flight value.
            if (st.per != null && st.per.TryGetValue(name, out v) && !string.IsNullOrEmpty(v)
                || st.values != null && st.values.TryGetValue(name, out v) && !string.IsNullOrEmpty(v))
            {
                string[] voice;
                // A speech name is used only when there is no article and the value still equals
                // the text recorded in voice[1]. A flight value written with an article has no
                // Spanish form and fails the sentence.
                string ms = article == null
                    && st.speechNames != null
                    && st.speechNames.TryGetValue(name, out voice)
                    && voice != null && voice.Length > 1 && voice[1] == v
                    && !string.IsNullOrEmpty(voice[0])
                        ? RuntimeSpeech.MarkRaw(voice[0])
                    : article == null
                        ? SpokenValue(name, v) : null;
                if (ms == null) { ok = false; }
                return ms ?? string.Empty;
            }
            // A pool value's Spanish is that of the entry chosen for this index.
            string raw;
            string spanish, gender;
            // The depth cap here is 6, the same value as MaxDepth. The lookup fails when the
            // English never drew this name and index, or when the pool has no Spanish for the
            // drawn value.
            if (depth >= 6
                || !st.chosenRaw.TryGetValue(name + ":" + index, out raw)
                || st.pools == null
                || !st.pools.Spanish(name, raw, out gender, out spanish))
            {
                ok = false;
                return string.Empty;
            }
            // A pool value's Spanish may hold holes of its own, which are expanded one level
            // deeper.
            string es = EsSlotRe.IsMatch(spanish)
                ? ExpandEs(spanish, false, depth + 1, st, ref ok) : spanish;
            if (!ok) { return string.Empty; }
            if (article == null) { return es; }
            // Example: for "{del bio}", when the drawn value's gender is the second entry of
            // SlotPools.Genders, this gives "de la" followed by the Spanish.
            string art = Article(article, gender);
            if (art == null) { ok = false; return string.Empty; }
            return art + " " + es;
        }

        /// <summary>The spoken wording of a flight value: a name, a body, or
        /// a number spelled out. Null for any other value kind.</summary>
        static string SpokenValue(string name, string v)
        {
            switch (name)
            {
                case Other:
                case Self:
                case "probe":
                    // Person holes are cleaned and marked as names.
                    return RuntimeSpeech.MarkName(RuntimeLines.CleanName(v));
                case "vessel":
                    // A vessel name starting with "#" is withheld.
                    if (v.StartsWith("#", System.StringComparison.Ordinal)) { return null; }
                    // A vessel name that cannot be spoken gives null, which drops the Spanish
                    // sentence.
                    string sv = RuntimeLines.VesselSpeakable(v);
                    return sv == null ? null : RuntimeSpeech.MarkName(sv);
                case "body":
                case "here":
                case "home":
                    // A leading "the ", in any case, is removed before the body's spoken form is
                    // looked up, so "the Mun" becomes "Mun".
                    string bv = v.StartsWith("the ", System.StringComparison.OrdinalIgnoreCase)
                        ? v.Substring(4) : v;
                    return RuntimeSpeech.MarkRaw(RuntimeLines.BodySpoken(bv));
                default:
                    if (Slots.IsName(name) || Slots.IsPerson(name))
                    {
                        return RuntimeSpeech.MarkName(RuntimeLines.CleanName(v));
                    }
                    // Number slots are parsed with the invariant culture and spelled out; any
                    // other name, or text that does not parse, has no spoken form.
                    if (!Slots.IsNumber(name)) { return null; }
                    double n;
                    if (!double.TryParse(v, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out n)) { return null; }
                    return RuntimeLines.Words(name, n);
            }
        }

        /// <summary>A number value's subtitle form; any other value as
        /// given.</summary>
        static string ShownValue(string name, string v)
        {
            double n;
            // A number slot whose text does not parse is shown as given.
            if (Slots.IsNumber(name) && double.TryParse(v, NumberStyles.Float,
                CultureInfo.InvariantCulture, out n))
            {
                return RuntimeLines.Digits(name, n);
            }
            return v;
        }

        /// <summary>Spanish article agreed with the noun's gender, in the
        /// order of SlotPools.Genders. Null for an unknown gender or
        /// article.</summary>
        public static string Article(string art, string gender)
        {
            // Each article's four forms follow the order of Genders, and the gender's position in
            // that list selects one; an unlisted gender gives null.
            int g = Array.IndexOf(SlotPools.Genders, gender ?? string.Empty);
            if (g < 0) { return null; }
            switch (art)
            {
                case "el": return new[] { "el", "la", "los", "las" }[g];
                case "un": return new[] { "un", "una", "unos", "unas" }[g];
                case "del": return new[] { "del", "de la", "de los", "de las" }[g];
                case "al": return new[] { "al", "a la", "a los", "a las" }[g];
                default: return null;
            }
        }

        /// <summary>
        /// Treats the start of the text as a sentence start.
        /// </summary>
        public static bool AtSentenceStart(string s, int i)
        {
            return AtSentenceStart(s, i, true);
        }

        /// <summary>Start of a sentence: with [textStarts] the very beginning
        /// of the text counts too.</summary>
        public static bool AtSentenceStart(string s, int i, bool textStarts)
        {
            // Scans back over whitespace and quotes, and the first other character decides.
            // Example: in 'Done. "{x}' the hole follows "." and counts as a sentence start, while
            // in "a {x}" it does not.
            for (int j = i - 1; j >= 0; j--)
            {
                char c = s[j];
                if (char.IsWhiteSpace(c) || c == '"' || c == '\'') { continue; }
                return c == '.' || c == '!' || c == '?';
            }
            return textStarts;
        }

        public static string CapFirst(string v)
        {
            // Only the first character is uppercased, using the invariant culture; null and empty
            // are returned unchanged.
            return string.IsNullOrEmpty(v)
                ? v : char.ToUpperInvariant(v[0]) + v.Substring(1);
        }

        /// <summary>The flight's live values by name: day, here, vessel and
        /// alt_km.</summary>
        public static Dictionary<string, string> FlightValues(double missionTime,
            double dayLength, string here, string vessel, double altM)
        {
            return FlightValues(missionTime, dayLength, here, vessel, altM, null);
        }

        /// <summary>Also {probe}: the flight's probe core by name.</summary>
        public static Dictionary<string, string> FlightValues(double missionTime,
            double dayLength, string here, string vessel, double altM,
            string probe)
        {
            Dictionary<string, string> v = new Dictionary<string, string>();
            // The day is always present; here, vessel and probe are set only when non-empty.
            v["day"] = ProbeRules.MissionDay(missionTime, dayLength)
                .ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(here)) { v["here"] = here; }
            if (!string.IsNullOrEmpty(vessel)) { v["vessel"] = vessel; }
            if (!string.IsNullOrEmpty(probe)) { v["probe"] = probe; }
            // A non-finite altitude leaves alt_km out, and a negative one reads as 0. Below 10 km
            // one decimal is kept when it is non-zero, so 2300 m gives "2.3" and 2000 m gives "2";
            // from 10 km on, whole kilometres are used, so 15400 m gives "15".
            if (!double.IsNaN(altM) && !double.IsInfinity(altM))
            {
                double km = Math.Max(0, altM) / 1000d;
                v["alt_km"] = km.ToString(km < 10 ? "0.#" : "0",
                    CultureInfo.InvariantCulture);
            }
            return v;
        }

        /// <summary>The first word of a name: "Val Kerman" reads as Val.</summary>
        public static string FirstName(string full)
        {
            if (string.IsNullOrEmpty(full)) { return full; }
            // Leading and trailing spaces are trimmed first, and a name with no space is returned
            // whole.
            string s = full.Trim();
            int space = s.IndexOf(' ');
            return space > 0 ? s.Substring(0, space) : s;
        }

        /// <summary>
        /// Builds a new entry with the listed fields copied from e, English replaced and
        /// RuntimeSpanish set; e itself is left unchanged.
        /// </summary>
        static PhraseEntry CopyWithEnglish(PhraseEntry e, string text, string spanish)
        {
            return new PhraseEntry
            {
                ClipKey = e.ClipKey, DialogueRole = e.DialogueRole,
                PreparedSpeech = e.PreparedSpeech,
                IsReply = e.IsReply, Event = e.Event,
                Severity = e.Severity, Band = e.Band,
                Role = e.Role, Scene = e.Scene, Seq = e.Seq,
                Gender = e.Gender, Phase = e.Phase, Cause = e.Cause,
                Trait = e.Trait, Persona = e.Persona, Topic = e.Topic,
                Core = e.Core, Beep = e.Beep, Body = e.Body,
                Spanish = e.Spanish,
                VeldalixText = e.VeldalixText,
                English = text,
                Folder = e.Folder, RuntimeSpanish = spanish, SpanishRt = e.SpanishRt
            };
        }

        /// <summary>
        /// State for one Fill or CanFill call, shared by every line and every nesting level in it.
        /// </summary>
        sealed class FillState
        {
            public SlotPools pools;
            public IDictionary<string, string> values;
            /// <summary>
            /// The current line's own values, replaced for each line.
            /// </summary>
            public IDictionary<string, string> per;
            public IDictionary<string, string[]> speechNames;
            public Func<string, IList<string>, string> pick;
            public List<string> unresolved;
            public ICollection<string> conditions;
            public string where;
            public bool spoken;
            public bool fewNames;
            /// <summary>
            /// Maps name:index to the drawn pool value, without its prefix, for the Spanish lookup.
            /// </summary>
            public readonly Dictionary<string, string> chosenRaw = new Dictionary<string, string>();
            /// <summary>
            /// Maps name:index to the fully expanded value, so repeats of a hole reuse it.
            /// </summary>
            public readonly Dictionary<string, string> chosen = new Dictionary<string, string>();
            /// <summary>
            /// Per pool name, the raw values drawn so far, used to avoid repeats.
            /// </summary>
            public readonly Dictionary<string, List<string>> used = new Dictionary<string, List<string>>();
            /// <summary>
            /// Per pool name, the cached usable values; null while that pool is still being
            /// computed.
            /// </summary>
            public readonly Dictionary<string, List<string>> usable = new Dictionary<string, List<string>>();
        }
    }
}
