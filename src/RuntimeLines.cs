/*
 * Validates tab-separated rows of Spanish and English dialogue into RuntimeTemplate objects, then
 * picks and fills the rows that fit at play time. ParseAll sends each file through ParseFile,
 * which reads a header and checks every row, then drops duplicate registrations, science or
 * contract lines on unowned mod topics, and broken chat or science talk groups. Play-time callers
 * hand the parsed list to Fitting, Replies, ChatFits or TalkFits, which test rows with Holds and
 * FillableVersions. Filling rounds numbers with Rounded and speaks them with Words in Spanish and
 * Digits in English; the other helpers turn body, vessel, biome, experiment and part names into
 * speakable words.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Veldalix
{
    /// <summary>
    /// Opt-in extra dialogue lines, read from spanish/runtime.tsv and english/runtime.tsv
    /// when the user enables overrides. A row is data, not code: what to say, when it is
    /// true, at what priority, at most how often. The game decides what line fits right
    /// now. A malformed row is skipped and logged, the rest still play.
    /// </summary>
    public static class RuntimeLines
    {
        /// <summary>
        /// ParseFile reports any row whose kind is missing from this list; the lookup is
        /// Array.IndexOf, so the order of the entries has no effect.
        /// </summary>
        public static readonly string[] Kinds = { "report", "dock", "land", "science", "science_pts", "contract_funds", "contract_done", "contract_failed",
                                                  "chat", "warp", "reply", "sunrise", "eva", "flag", "event", "meta", "experiment", "device", "contract",
                                                  "undock", "dock_close", "dock_callout", "science_talk" };
        /// <summary>Kinds a mod event row uses on=mod.event; the rest are game events only.</summary>
        public static readonly string[] ModKinds = { "event", "meta", "experiment", "device", "contract" };
        /// <summary>The rows kinds experiment, device and contract, each registers an id with on=.</summary>
        public static readonly string[] RegKinds = { "experiment", "device", "contract" };
        /// <summary>
        /// A bare token in the when column equal to one of these words becomes a situation
        /// condition; SituationValues also sets tag_&lt;word&gt; to 1 for the current situation and
        /// 0 for the other five.
        /// </summary>
        public static readonly string[] Situations = { "orbit", "flight", "suborbital", "landed", "escape", "other" };
        /// <summary>
        /// A numeric check such as x&gt;=3 is accepted only when x is here or a mod slot, and every
        /// {slot} in text must be one of these, a name slot or a mod slot.
        /// </summary>
        public static readonly string[] NumberSlots = Slots.Numbers;
        /// <summary>Slots filled with names.</summary>
        public static readonly string[] NameSlots = Concat(Slots.Names, Slots.Persons);
        /// <summary>
        /// Required header columns; a header missing any of them stops the file. Optional columns
        /// such as role, scene, seq, on, to, who, cooldown and priority are read by name only when
        /// present.
        /// </summary>
        public static readonly string[] Columns = { "id", "kind", "when", "spanish", "english" };
        /// <summary>
        /// Career entry types that count as a visit in CrewHistory when the entry's target is the
        /// body asked about.
        /// </summary>
        static readonly string[] VisitTypes = { "Flyby", "Orbit", "Suborbit", "Land", "Flight", "Escape" };
        /// <summary>
        /// The lazy name group stops at the last underscore followed only by digits, so
        /// chat_moon_talk_2 gives group chat_moon_talk and seq 2, and chat_a_1_2 gives chat_a_1 and
        /// 2.
        /// </summary>
        static readonly Regex ChatId = new Regex("^((?:rt_)?chat_[a-z0-9_]+?)_([0-9]+)$");
        /// <summary>
        /// Same shape as ChatId for science talk ids, with st_ in place of chat_.
        /// </summary>
        static readonly Regex TalkId = new Regex("^((?:rt_)?st_[a-z0-9_]+?)_([0-9]+)$");
        /// <summary>
        /// A numeric check token: slot name, operator and signed decimal, e.g. speed&gt;=2.5 gives
        /// speed, &gt;= and 2.5; a value such as 1e3 or .5 does not match.
        /// </summary>
        static readonly Regex Check = new Regex("^([a-z][a-z0-9_]*)(<=|>=|<|>|=)(-?[0-9]+(?:\\.[0-9]+)?)$");
        /// <summary>
        /// A job or persona demand for side a or b, e.g. a=pilot; each match appends one word to
        /// TraitA or TraitB.
        /// </summary>
        static readonly Regex TraitCheck = new Regex("^(a|b)=([a-z]+)$");
        /// <summary>
        /// Shape of ids and scene names: lowercase letters, digits and underscores, at least one
        /// character.
        /// </summary>
        static readonly Regex IdRe = new Regex("^[a-z0-9_]+$");
        /// <summary>
        /// A reply's to= may be an exact id, an id followed by * for a prefix, or a lone * that
        /// Answers matches against any line.
        /// </summary>
        static readonly Regex ToRe = new Regex("^to=([a-z0-9_]+\\*?|\\*)$");
        /// <summary>
        /// An on= value is a plain event word or a mod event with exactly one dot such as
        /// mymod.launch; IsModEvent later tells them apart by the dot.
        /// </summary>
        static readonly Regex OnRe = new Regex("^on=([a-z0-9_]+(?:\\.[a-z0-9_]+)?)$");
        /// <summary>
        /// The value charset here is loose; ParseFile checks each key's allowed values itself.
        /// </summary>
        static readonly Regex MetaRe = new Regex("^(cooldown|priority|who)=([a-z0-9.]+)$");
        /// <summary>
        /// Unlike other tokens, id= allows capitals, dots and hyphens; Registered later compares it
        /// with experiment ids, part names and contract types with case ignored.
        /// </summary>
        static readonly Regex RegIdRe = new Regex("^id=([A-Za-z0-9_.\\-]+)$");
        /// <summary>
        /// Stock event words an on= token may use without a dot; any other dotless event is
        /// reported as unknown.
        /// </summary>
        public static readonly string[] Events =
        {
            "flag", "undock", "dockclose", "dockcallout", "deploy", "science", "evareport", "surfacesample", "roc",
            "crewreport", "mysterygoo", "mobilematerialslab", "temperaturescan", "barometerscan", "seismicscan",
            "gravityscan", "atmosphereanalysis", "asteroidsample", "cometsample", "infraredtelescope", "magnetometer", "other"
        };
        /// <summary>
        /// The line kind that a reply with no to= answers besides report, warp, sunrise and eva
        /// (see Answers).
        /// </summary>
        public const string RecordedKind = "recorded";
        // Stock experiment ids and their words.
        static readonly Dictionary<string, string[]> Experiments = new Dictionary<string, string[]>
        {
            { "crewReport", new[] { "informe de tripulación", "crew report" } },
            { "evaReport", new[] { "paseo espacial", "EVA report" } },
            { "surfaceSample", new[] { "muestra de suelo", "surface sample" } },
            { "mysteryGoo", new[] { "moco misterioso", "Mystery Goo" } },
            { "mobileMaterialsLab", new[] { "materiales", "materials" } },
            { "temperatureScan", new[] { "temperatura", "temperature" } },
            { "barometerScan", new[] { "presión", "pressure" } },
            { "seismicScan", new[] { "sismos", "seismic" } },
            { "gravityScan", new[] { "gravedad", "gravity" } },
            { "atmosphereAnalysis", new[] { "atmósfera", "atmosphere" } },
            { "asteroidSample", new[] { "asteroide", "asteroid sample" } },
            { "infraredTelescope", new[] { "telescopio", "telescope" } },
            { "magnetometer", new[] { "campo magnético", "magnetometer" } }
        };
        // Stock Breaking Ground part names and their words.
        static readonly Dictionary<string, string[]> Devices = new Dictionary<string, string[]>
        {
            { "DeployedCentralStation", new[] { "la estación central", "the central station" } },
            { "DeployedSeismicSensor", new[] { "el sismógrafo", "the seismometer" } },
            { "DeployedWeatherStn", new[] { "la estación del tiempo", "the weather station" } },
            { "DeployedIONExp", new[] { "el colector de iones", "the ion collector" } },
            { "DeployedGoExOb", new[] { "el observatorio de moco", "the goo observatory" } },
            { "DeployedSolarPanel", new[] { "el panel solar", "the solar panel" } },
            { "DeployedRTG", new[] { "el generador", "the generator" } },
            { "DeployedSatDish", new[] { "la antena", "the antenna" } }
        };

        /// <summary>The six stock situation suffixes inside a subject id.</summary>
        static readonly string[] SituationWords = { "SrfLanded", "SrfSplashed", "FlyingLow", "FlyingHigh", "InSpaceLow", "InSpaceHigh" };

        /// <summary>An id without its rt_ prefix, resolved to its dialogue id.</summary>
        public static string CanonicalId(string id)
        {
            // Strips one leading rt_ so rt_x and x compare equal, then maps the result through
            // DialogueIds.Resolve; ParseFile's duplicate check, GroupId and Answers all compare
            // ids in this form.
            return DialogueIds.Resolve(id != null && id.StartsWith("rt_", StringComparison.Ordinal) ? id.Substring(3) : id);
        }

        /// <summary>
        /// The condition tokens of a row: the when column split on spaces, where a filled
        /// on, to, who, cooldown or priority column replaces the same key in when.
        /// </summary>
        public static List<string> ConditionTokens(string when, Func<string, string> get)
        {
            // A null when column counts as empty, and runs of spaces yield no empty tokens.
            var tokens = new List<string>((when ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            // Each of these keys may also have its own column; a non-blank column overrides every
            // same-key token in when.
            foreach (var key in new[] { "on", "to", "who", "cooldown", "priority" })
            {
                string column = get(key);
                if (string.IsNullOrWhiteSpace(column)) continue;
                // Every key= token is removed before the column values are added, e.g. when
                // "on=a.b orbit" with an on column "c.d e.f" gives orbit, on=c.d, on=e.f.
                tokens.RemoveAll(token => token.StartsWith(key + "=", StringComparison.Ordinal));
                // A column may hold several space-separated values, each turned into its own
                // key=value token.
                foreach (var part in column.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) tokens.Add(key + "=" + part);
            }
            return tokens;
        }

        /// <summary>
        /// Experiment, device and contract rows: each names an outside id with id= and owns one mod
        /// topic with on=.
        /// </summary>
        public static bool IsRegKind(string kind) => Array.IndexOf(RegKinds, kind) >= 0;

        /// <summary>
        /// Contract lines, as opposed to the contract registration kind; ParseAll lets them speak
        /// on a mod topic only when a contract registration owns it.
        /// </summary>
        static bool IsContractKind(string kind) => kind == "contract_funds" || kind == "contract_done" || kind == "contract_failed";

        /// <summary>
        /// Joins two arrays into a new one with a first; used to build NameSlots during type
        /// initialization.
        /// </summary>
        static string[] Concat(string[] a, string[] b)
        {
            var all = new string[a.Length + b.Length];
            a.CopyTo(all, 0);
            b.CopyTo(all, a.Length);
            return all;
        }

        /// <summary>
        /// A kerbal's career numbers: recovered missions, the next flight number, flights
        /// that visited or landed on the body, and stars. Training entries do not count.
        /// </summary>
        public static void CrewHistory(IEnumerable<string[]> career, string body, int stars, Dictionary<string, double> nums)
        {
            // Without a target dictionary there is nowhere to write, so the call does nothing.
            if (nums == null) return;
            // Sets of flight ids, so several entries of one flight count once; Flyby and Land on
            // the same body in one flight add one visit and one landing.
            var missions = new HashSet<string>();
            var visits = new HashSet<string>();
            var landings = new HashSet<string>();
            if (career != null)
                foreach (var entry in career)
                {
                    // Entries are read as flight, type, target; null or shorter entries are
                    // skipped.
                    if (entry == null || entry.Length < 3) continue;
                    string flight = entry[0] ?? string.Empty, type = entry[1] ?? string.Empty, target = entry[2] ?? string.Empty;
                    // Training entries never count toward missions, visits or landings.
                    if (type.StartsWith("Training", StringComparison.Ordinal)) continue;
                    if (type == "Recover") missions.Add(flight);
                    // The body match ignores case; with no body nothing is here, leaving visits
                    // and landings at zero.
                    bool here = !string.IsNullOrEmpty(body) && string.Equals(target, body, StringComparison.OrdinalIgnoreCase);
                    if (here && Array.IndexOf(VisitTypes, type) >= 0) visits.Add(flight);
                    if (here && type == "Land") landings.Add(flight);
                }
            // Values overwrite earlier ones in nums; two recovered flights give missions 2 and
            // flight_no 3.
            nums["missions"] = missions.Count;
            nums["flight_no"] = missions.Count + 1;
            nums["visits"] = visits.Count;
            nums["landings"] = landings.Count;
            // A negative star count is clamped to zero.
            nums["stars"] = Math.Max(0, stars);
        }

        /// <summary>
        /// Kinds that form multi-line groups keyed by a scene column or by an id with a
        /// _&lt;seq&gt; suffix.
        /// </summary>
        static bool IsGroupKind(string kind) => kind == "chat" || kind == "science_talk";

        /// <summary>
        /// Science talks use the st_ pattern and every other kind the chat_ pattern.
        /// </summary>
        static Match GroupMatch(RuntimeTemplate t) => (t.Kind == "science_talk" ? TalkId : ChatId).Match(t.Id);

        static string GroupId(RuntimeTemplate t)
        {
            // An explicit scene wins over the id suffix and goes through CanonicalId just like the
            // id-derived name.
            if (!string.IsNullOrEmpty(t.Scene)) return CanonicalId(t.Scene);
            Match m = GroupMatch(t);
            // Null means neither a scene nor a recognizable group id; ParseAll reports such a row
            // and Groups skips it.
            return m.Success ? CanonicalId(m.Groups[1].Value) : null;
        }

        /// <summary>The registration row of a kind for an id (case ignored), or null.</summary>
        public static RuntimeTemplate Registered(IList<RuntimeTemplate> all, string kind, string id)
        {
            // A linear scan in list order, so the first matching row wins; ParseAll already drops
            // a second registration of the same kind and id.
            if (all == null || string.IsNullOrEmpty(id)) return null;
            foreach (var t in all)
                if (t.Kind == kind && string.Equals(t.RegId, id, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        /// <summary>The registration row that speaks on a topic, or null.</summary>
        public static RuntimeTemplate RegisteredTopic(IList<RuntimeTemplate> all, string topic)
        {
            // Returns the first registration of any of the three kinds whose on= list contains the
            // topic; a null list or topic gives null.
            if (all == null || topic == null) return null;
            foreach (var t in all)
                if (IsRegKind(t.Kind) && t.On.Contains(topic)) return t;
            return null;
        }

        /// <summary>The experiment id of a subject id: the part before '@'.</summary>
        public static string ExperimentId(string subjectId)
        {
            // Null or empty input gives an empty string, not null.
            if (string.IsNullOrEmpty(subjectId)) return string.Empty;
            int at = subjectId.IndexOf('@');
            // Only an '@' past the first character splits, e.g. crewReport@KerbinSrfLanded gives
            // crewReport; an id without '@' or starting with it comes back whole.
            return at > 0 ? subjectId.Substring(0, at) : subjectId;
        }

        /// <summary>The 1-based index of the stock situation suffix after '@' in a subject id, else 0.</summary>
        public static int ScienceSituation(string subjectId)
        {
            // 0 means no known situation; a found suffix maps to 1 through 6 in SituationWords
            // order.
            if (string.IsNullOrEmpty(subjectId)) return 0;
            int at = subjectId.IndexOf('@');
            if (at < 0) return 0;
            // The suffix may sit anywhere after '@', e.g. crewReport@KerbinFlyingLowShores gives 3
            // for FlyingLow.
            string rest = subjectId.Substring(at + 1);
            for (int i = 0; i < SituationWords.Length; i++)
                if (rest.IndexOf(SituationWords[i], StringComparison.Ordinal) >= 0) return i + 1;
            return 0;
        }

        /// <summary>The words of the mod experiment talking about one experiment id, or null.</summary>
        public static RuntimeTemplate ModExperiment(IList<RuntimeTemplate> all, string experimentId)
            => Registered(all, "experiment", experimentId);

        /// <summary>The science event a mod experiment speaks on, else the stock topic itself.</summary>
        public static string ScienceTopic(IList<RuntimeTemplate> all, string subjectId)
        {
            // A registration is looked up by the part before '@'; without one the topic comes from
            // EventWatchers.ExperimentId on the full subject id.
            string exp = ExperimentId(subjectId);
            var mine = ModExperiment(all, exp);
            // On[0] is the registration's only topic, since ParseFile keeps a registration row
            // only with exactly one on=.
            return mine != null ? mine.On[0] : EventWatchers.ExperimentId(subjectId);
        }

        /// <summary>The event a mod device speaks on for a deployed part, else deploy.</summary>
        public static string DeviceTopic(IList<RuntimeTemplate> all, string partName)
        {
            var mine = Registered(all, "device", partName);
            // Without a device registration for the part name, the stock deploy topic is used.
            return mine != null ? mine.On[0] : "deploy";
        }

        /// <summary>The event a mod contract speaks on for a contract type, or null before it does.</summary>
        public static string ContractTopic(IList<RuntimeTemplate> all, string contractType)
        {
            var mine = Registered(all, "contract", contractType);
            // Null, not a default topic, tells the caller that no contract registration exists for
            // this type.
            return mine != null ? mine.On[0] : null;
        }

        /// <summary>
        /// The topic a mod line on a general name (science, contract_done, deploy...) wants, so
        /// a mod line on its own topic is tried before the general one is played.
        /// </summary>
        public static string GeneralOf(IList<RuntimeTemplate> all, string topic)
        {
            // These topics never fall back to a general line.
            if (topic == null || topic == "flag" || topic == "undock" || topic == "dockclose" || topic == "dockcallout") return null;
            // deploy is its own general topic.
            if (topic == "deploy") return "deploy";
            // Every other dotless topic, such as crewreport or other, falls back to science.
            if (!IsModEvent(topic)) return "science";
            // For a mod topic the owning registration decides: experiment gives science, device
            // gives deploy, a contract or no owner gives null; with a null list every mod topic
            // gives null.
            var mine = RegisteredTopic(all, topic);
            return mine == null ? null : mine.Kind == "experiment" ? "science" : mine.Kind == "device" ? "deploy" : null;
        }

        /// <summary>
        /// A mod event has a dot after at least one character: mymod.go qualifies, .go and go do
        /// not.
        /// </summary>
        public static bool IsModEvent(string ev) => ev != null && ev.IndexOf('.') > 0;

        /// <summary>
        /// Passes no templates to GeneralOf, so a mod event gets no general fallback here while
        /// stock topics still map to science or deploy.
        /// </summary>
        public static bool OnFits(RuntimeTemplate t, string ev) => OnFits(t, ev, GeneralOf(null, ev));

        public static bool OnFits(RuntimeTemplate t, string ev, string general)
        {
            // A null row or event never fits.
            if (t == null || ev == null) return false;
            // A row fits when any on= topic equals the event or its general topic; a row with no
            // on= never fits.
            foreach (var one in t.On)
                if (one == ev || (general != null && one == general)) return true;
            return false;
        }

        /// <summary>
        /// Parses the runtime file. Returns templates and fills errors; an empty errors
        /// list with zero lines is normal (feature off, or nothing enabled yet).
        /// </summary>
        public static List<RuntimeTemplate> Parse(IList<string> lines, List<string> errors)
        {
            // One source named runtime, so every error location reads runtime:<n>.
            return ParseAll(new[] { new KeyValuePair<string, IList<string>>("runtime", lines) }, errors);
        }

        /// <summary>
        /// Parses the runtime rows of each language file (filename is used in error
        /// messages). Duplicate ids across the given files are rejected, so a Spanish
        /// row and its English twin must share one id and may appear in either order.
        /// </summary>
        public static List<RuntimeTemplate> ParseAll(IEnumerable<KeyValuePair<string, IList<string>>> files, List<string> errors)
        {
            // result collects rows of every file in order; seen holds canonical ids across all
            // files, so a repeat in a later file is a duplicate.
            var result = new List<RuntimeTemplate>();
            var seen = new HashSet<string>();
            foreach (var file in files)
            {
                if (DialogueTable.IsUnified(file.Value))
                {
                    // The unified file of the given language: its rt_ rows join this file's pass,
                    // then their translations and their text conditions attach and validate.
                    var table = DialogueTable.Parse(file.Value, file.Key, errors);
                    // Recording the count before ParseFile lets Attach work only on the rows this
                    // table adds, not on rows of earlier files.
                    int joinedAt = result.Count;
                    ParseFile(file.Key, table.TemplateRows(), errors, seen, result);
                    table.Attach(result, joinedAt);
                }
                else
                {
                    // Any other file passes its raw lines straight to the row parser.
                    ParseFile(file.Key, file.Value, errors, seen, result);
                }
            }
            // Registrations first, across all files: a topic has one owner and an id is unique
            // per kind; then science and contract lines on a mod topic need a registration owning it.
            var owner = new Dictionary<string, string>();
            // Keys are kind|id with case ignored, so an experiment and a device may share an id
            // while two experiments may not.
            var regIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Rows to drop once both checks are done; removal waits so the loops never change the
            // list they walk.
            var dropReg = new HashSet<RuntimeTemplate>();
            foreach (var t in result)
            {
                if (!IsRegKind(t.Kind)) continue;
                // The first registration in file order keeps a topic and an id; a later one is
                // reported, dropped and never claims its topic.
                if (owner.ContainsKey(t.On[0]) || !regIds.Add(t.Kind + "|" + t.RegId))
                {
                    if (errors != null) errors.Add(t.Where + " (" + t.Id + "): the topic " + t.On[0] + " or the id " + t.RegId + " is already registered");
                    dropReg.Add(t);
                    continue;
                }
                // Maps each claimed topic to the kind that claimed it, e.g. mymod.scan to
                // experiment.
                owner[t.On[0]] = t.Kind;
            }
            foreach (var t in result)
            {
                // science_talk counts as a science line, so a talk on a mod topic also needs an
                // experiment or device owner.
                bool sciLine = t.Kind == "science" || t.Kind == "science_pts" || t.Kind == "science_talk", conLine = IsContractKind(t.Kind);
                if (!sciLine && !conLine) continue;
                foreach (var ev in t.On)
                {
                    string owned;
                    // Stock topics need no owner; a contract line passes only when a contract
                    // registration owns the topic, a science line only when an experiment or
                    // device does.
                    if (!IsModEvent(ev) || (owner.TryGetValue(ev, out owned) && (conLine ? owned == "contract" : owned != "contract"))) continue;
                    if (errors != null) errors.Add(t.Where + " (" + t.Id + "): " + (conLine
                        ? "a contract line with on=" + ev + " needs a contract row with on=" + ev + " id=<contract type>"
                        : "a science line only plays after an experiment or a deployed part. on=" + ev + " needs an experiment or device row with on=" + ev + " id=<id>, or use kind event for a mod event"));
                    dropReg.Add(t);
                    // One report per row: the first unowned topic drops it.
                    break;
                }
            }
            // Removing here keeps the dropped lines out of the group check below.
            result.RemoveAll(t => dropReg.Contains(t));
            // Chats and science talks: grouped by id, sorted by seq, then checked as a whole.
            var groups = new Dictionary<string, List<RuntimeTemplate>>();
            // A group failure drops every line of the group, not just the faulty one.
            var drop = new HashSet<RuntimeTemplate>();
            foreach (var t in result)
            {
                if (!IsGroupKind(t.Kind)) continue;
                string id = GroupId(t);
                if (id == null)
                {
                    if (errors != null) errors.Add(t.Where + " (" + t.Id + "): supply scene/seq columns or use chat_<name>_<seq> / st_<name>_<seq>");
                    drop.Add(t);
                    continue;
                }
                List<RuntimeTemplate> group;
                // Keys join kind and group id, so a chat and a science talk with the same name
                // stay separate.
                if (!groups.TryGetValue(t.Kind + ":" + id, out group)) groups[t.Kind + ":" + id] = group = new List<RuntimeTemplate>();
                group.Add(t);
            }
            foreach (var g in groups)
            {
                g.Value.Sort((x, y) => ChatSeq(x).CompareTo(ChatSeq(y)));
                string why = null;
                bool talk = g.Value[0].Kind == "science_talk";
                // The first failing rule is the only reason reported; a lone chat line with on=
                // passes this step, one without on= fails.
                if (talk && g.Value.Count < 2) why = "a science talk needs at least 2 lines (the kerbal and Mission Control)";
                else if (talk && g.Value[0].On.Count == 0) why = "line 1 of a science talk needs on= (the experiment, or on=science)";
                else if (g.Value.Count < 2 && g.Value[0].On.Count == 0) why = "a chat needs at least 2 lines (an event chat with on= may have 1)";
                string file0 = FileOf(g.Value[0].Where);
                for (int i = 0; i < g.Value.Count && why == null; i++)
                {
                    // With seqs 1, 2, 4 the third line sits at index 2 and expects 3, so the gap
                    // is found; a repeated seq fails the same way.
                    if (ChatSeq(g.Value[i]) != i + 1) why = "seq must go 1, 2, 3 without gaps";
                    else if (FileOf(g.Value[i].Where) != file0) why = "all lines of a chat go in one file";
                    else if (i > 0 && (g.Value[i].Checks.Count > 0 || g.Value[i].Situations.Count > 0 || g.Value[i].On.Count > 0 || g.Value[i].TraitA != null || g.Value[i].TraitB != null || g.Value[i].Who != null))
                        why = "only line 1 has a when";
                }
                // A failing group is reported once under its kind:id key.
                if (why != null)
                {
                    if (errors != null) errors.Add((talk ? "runtime science talk " : "runtime chat ") + g.Key + ": " + why);
                    foreach (var t in g.Value) drop.Add(t);
                }
            }
            // Survivors keep file order; Chats and Talks rebuild the groups at play time.
            result.RemoveAll(t => drop.Contains(t));
            return result;
        }

        /// <summary>
        /// Cuts at the last ':', so runtime:12 gives runtime; a location without ':' past its first
        /// character comes back whole and null becomes empty.
        /// </summary>
        static string FileOf(string where)
        {
            int i = (where ?? string.Empty).LastIndexOf(':');
            return (i > 0 ? where.Substring(0, i) : where) ?? string.Empty;
        }

        /// <summary>
        /// Blank lines and lines starting with # are skipped, the first other line is the header
        /// and every later one a row. Each row gathers all its problems, then is either appended to
        /// result or reported as one joined error and skipped; seen is shared across files for the
        /// duplicate-id check.
        /// </summary>
        static void ParseFile(string name, IList<string> lines, List<string> errors, HashSet<string> seen, List<RuntimeTemplate> result)
        {
            // Header name to column position; stays null until the header line is read.
            Dictionary<string, int> col = null;
            int columnCount = 0;
            if (lines == null) return;
            for (int number = 0; number < lines.Count; number++)
            {
                // A trailing carriage return is removed so CRLF and LF files split alike.
                string raw = (lines[number] ?? string.Empty).TrimEnd('\r');
                if (raw.Trim().Length == 0 || raw.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                // Fields split on tabs only and are trimmed, so spaces inside a field remain.
                string[] f = raw.Split('\t');
                for (int i = 0; i < f.Length; i++) f[i] = f[i].Trim();
                // The location counts raw lines from 1, blank and comment lines included, e.g.
                // runtime:7.
                string where = name + ":" + (number + 1);

                if (col == null)
                {
                    col = new Dictionary<string, int>();
                    // A repeated header name keeps its first position.
                    for (int i = 0; i < f.Length; i++) if (!col.ContainsKey(f[i])) col[f[i]] = i;
                    var missing = new List<string>();
                    foreach (var c in Columns) if (!col.ContainsKey(c)) missing.Add(c);
                    if (missing.Count > 0)
                    {
                        if (errors != null) errors.Add(where + ": header needs the columns " + string.Join(", ", Columns) + " (missing " + string.Join(" ", missing.ToArray()) + ")");
                        // A bad header returns at once, so no row of the file is read.
                        return;
                    }
                    // The header's width is the most fields a row may have.
                    columnCount = f.Length;
                    continue;
                }

                // needed is one past the furthest required column, e.g. required columns at 0 to 4
                // plus a role at 5 give needed 5 and columnCount 6.
                int needed = 0;
                foreach (var c in Columns) needed = Math.Max(needed, col[c] + 1);
                // A row wider than the header, or too short to reach every required column, is
                // reported and skipped.
                if (f.Length > columnCount || f.Length < needed)
                {
                    if (errors != null) errors.Add(where + ": expected " + columnCount + " columns, got " + f.Length);
                    continue;
                }
                // A row that reaches every required column but stops before optional ones is
                // padded with empty fields, so indexing by col stays inside the array.
                if (f.Length < columnCount)
                {
                    var padded = new string[columnCount];
                    f.CopyTo(padded, 0);
                    for (int i = f.Length; i < columnCount; i++) padded[i] = string.Empty;
                    f = padded;
                }

                var problems = new List<string>();
                var t = new RuntimeTemplate(f[col["id"]], f[col["kind"]], f[col["spanish"]], f[col["english"]]);
                t.Where = where;
                if (col.ContainsKey("role")) t.Role = f[col["role"]];
                // Scene and seq are read only for chat and science talk rows; other kinds ignore
                // those columns.
                if (IsGroupKind(t.Kind))
                {
                    string sceneN = col.ContainsKey("scene") ? f[col["scene"]] : string.Empty, seqN = col.ContainsKey("seq") ? f[col["seq"]] : string.Empty;
                    // Giving either column means both must be valid, scene shaped like an id and
                    // seq an integer of 1 or more, or the row is rejected; with neither, GroupId
                    // falls back to the id.
                    if (sceneN.Length > 0 || seqN.Length > 0)
                    {
                        int n;
                        if (!IdRe.IsMatch(sceneN) || !int.TryParse(seqN, out n) || n < 1) problems.Add("scene and seq must name a valid group and a positive line number");
                        else { t.Scene = sceneN; t.Sequence = n; }
                    }
                }
                // The duplicate check uses the canonical id, so rt_x and x collide; an invalid id
                // is not checked for duplicates.
                if (!IdRe.IsMatch(t.Id)) problems.Add("id '" + t.Id + "' must match [a-z0-9_]+");
                else if (!seen.Add(CanonicalId(t.Id))) problems.Add("duplicate id " + t.Id);
                if (Array.IndexOf(Kinds, t.Kind) < 0) problems.Add("unknown kind '" + t.Kind + "'");

                // Column values replace when tokens of the same key; a key without a column reads
                // as empty and leaves when alone.
                foreach (var token in ConditionTokens(f[col["when"]], key => col.ContainsKey(key) ? f[col[key]] : string.Empty))
                {
                    // any adds no condition.
                    if (token == "any") continue;
                    // Several situation words mean any of them, as Holds checks membership.
                    if (Array.IndexOf(Situations, token) >= 0) { t.Situations.Add(token); continue; }
                    var onMatch = OnRe.Match(token);
                    if (onMatch.Success)
                    {
                        var ev = onMatch.Groups[1].Value;
                        bool mod = IsModEvent(ev);
                        // on= is accepted only by the kinds named in the message; elsewhere the
                        // token is reported.
                        if (t.Kind != "chat" && t.Kind != "science" && t.Kind != "science_pts" && t.Kind != "science_talk" && t.Kind != "event" && t.Kind != "meta" && !IsRegKind(t.Kind) && !IsContractKind(t.Kind))
                            problems.Add("'" + token + "' only works in a chat, a science talk, a science or contract line, an event, a meta, an experiment, a device or a contract row");
                        else {
                            // Event, meta, registration and contract rows must name a mod event;
                            // the other kinds may also use a stock event from Events.
                            if ((t.Kind == "event" || t.Kind == "meta" || IsRegKind(t.Kind) || IsContractKind(t.Kind)) && !mod)
                                problems.Add("an event, meta, experiment, device, contract row or contract line needs a mod event mod.event, not '" + ev + "'");
                            else if (!mod && Array.IndexOf(Events, ev) < 0)
                                problems.Add("unknown event '" + ev + "' (" + string.Join(" ", Events) + ", or a mod event mod.event)");
                            else t.On.Add(ev);
                        }
                        // Each token is handled by one branch; continue skips the later patterns.
                        continue;
                    }
                    var regIdMatch = RegIdRe.Match(token);
                    // id= is taken only in registration rows; in other kinds the token falls
                    // through to the later patterns.
                    if (regIdMatch.Success && IsRegKind(t.Kind))
                    {
                        var regId = regIdMatch.Groups[1].Value;
                        // A second id= is refused, as is an id found in Experiments, in
                        // EventWatchers.KnownExperiments when lowercased, or in Devices.
                        if (t.RegId != null) problems.Add("a " + t.Kind + " row has one id=");
                        else if (t.Kind == "experiment" && (Experiments.ContainsKey(regId) || Array.IndexOf(EventWatchers.KnownExperiments, regId.ToLowerInvariant()) >= 0))
                            problems.Add("id=" + regId + " is a stock experiment, Veldalix has its own words for it");
                        else if (t.Kind == "device" && Devices.ContainsKey(regId))
                            problems.Add("id=" + regId + " is a stock Breaking Ground part, Veldalix has its own words for it");
                        else t.RegId = regId;
                        continue;
                    }
                    var metaMatch = MetaRe.Match(token);
                    // cooldown, priority and who configure meta rows; elsewhere, apart from who in
                    // a science talk, the token falls through to the later patterns.
                    if (metaMatch.Success && t.Kind == "meta")
                    {
                        var key = metaMatch.Groups[1].Value;
                        var value = metaMatch.Groups[2].Value;
                        double seconds;
                        // The invariant culture reads 2.5 as two and a half seconds under any
                        // locale; negative cooldowns are refused.
                        if (key == "cooldown" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds >= 0) t.Cooldown = seconds;
                        else if (key == "priority" && (value == "low" || value == "normal" || value == "high")) t.Priority = value;
                        else if (key == "who" && (value == "crew" || value == "mc" || value == "any")) t.Who = value;
                        else problems.Add("bad meta value '" + token + "' (cooldown=<seconds>, priority=low|normal|high, who=crew|mc|any)");
                        continue;
                    }
                    // A science talk takes only who=, limited to mc or crew; any is not allowed
                    // here.
                    if (metaMatch.Success && t.Kind == "science_talk" && metaMatch.Groups[1].Value == "who")
                    {
                        var who = metaMatch.Groups[2].Value;
                        if (who == "mc" || who == "crew") t.Who = who;
                        else problems.Add("bad '" + token + "' (who=crew or who=mc in a science talk)");
                        continue;
                    }
                    var toMatch = ToRe.Match(token);
                    if (toMatch.Success)
                    {
                        // A reply may list several to= tokens, and Answers accepts a line when any
                        // of them matches.
                        if (t.Kind != "reply") problems.Add("'" + token + "' only works in a reply");
                        else t.To.Add(toMatch.Groups[1].Value);
                        continue;
                    }
                    var traitMatch = TraitCheck.Match(token);
                    if (traitMatch.Success)
                    {
                        var traitName = traitMatch.Groups[2].Value;
                        // Chats take both sides; a science talk takes only side a.
                        if (t.Kind != "chat" && !(t.Kind == "science_talk" && traitMatch.Groups[1].Value == "a"))
                            problems.Add("'" + token + "' only works in a chat" + (t.Kind == "science_talk" ? " (a science talk has a=, the kerbal who did the experiment)" : string.Empty));
                        else if (Array.IndexOf(Persona.TraitKeys, traitName) < 0 && Array.IndexOf(Persona.PersonaKeys, traitName) < 0)
                            problems.Add("unknown job or persona '" + traitName + "' (pilot engineer scientist tourist, badass brave nervous dim veteran)");
                        else if (traitMatch.Groups[1].Value == "a") t.TraitA = t.TraitA == null ? traitName : t.TraitA + " " + traitName;
                        else t.TraitB = t.TraitB == null ? traitName : t.TraitB + " " + traitName;
                        continue;
                    }
                    // What is left must be a numeric check on a number slot or mod slot, e.g.
                    // x<1000 stored as x with (<, 1000); anything else is a bad condition.
                    var match = Check.Match(token);
                    double value2;
                    if (match.Success && (Array.IndexOf(NumberSlots, match.Groups[1].Value) >= 0 || Slots.IsModSlot(match.Groups[1].Value)) &&
                        double.TryParse(match.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value2))
                        t.Checks.Add(new KeyValuePair<string, KeyValuePair<string, double>>(match.Groups[1].Value, new KeyValuePair<string, double>(match.Groups[2].Value, value2)));
                    else problems.Add("bad condition '" + token + "'");
                }

                // Meta rows carry no words: their versions are cleared and the text checks are
                // skipped, so empty spanish and english columns pass.
                if (t.Kind == "meta")
                {
                    if (t.On.Count != 1) problems.Add("a meta row needs exactly one on=mod.event");
                    t.Versions.Clear();
                    if (problems.Count > 0)
                    {
                        if (errors != null) errors.Add(where + " (" + t.Id + "): " + string.Join("; ", problems.ToArray()));
                        continue;
                    }
                    result.Add(t);
                    continue;
                }
                // An event line needs at least one mod event to be triggered by.
                if (t.Kind == "event" && t.On.Count == 0) problems.Add("an event line needs on=mod.event");
                if (IsRegKind(t.Kind))
                {
                    // The slot name used in the message: experiment words fill {exp}, device and
                    // contract words {device} and {contract}.
                    string slotName = t.Kind == "experiment" ? "{exp}" : "{" + t.Kind + "}";
                    // ExperimentWords, DeviceWords and ContractWords read Versions[0] as plain
                    // words, hence one topic, one id and one slot-free version.
                    if (t.On.Count != 1 || t.RegId == null) problems.Add("a " + t.Kind + " row needs one on=mod.topic and one id=<id>");
                    if (t.Versions.Count != 1) problems.Add("a " + t.Kind + " row has one version: the words for " + slotName + ", no |");
                    else if (Slot.IsMatch(t.Versions[0][0]) || Slot.IsMatch(t.Versions[0][1])) problems.Add("the words of a " + t.Kind + " row have no slots");
                }
                // Version counts come from the raw columns split on |, e.g. a|b against c gives 2
                // Spanish for 1 English and rejects the row.
                int esN = f[col["spanish"]].Split('|').Length, enN = f[col["english"]].Split('|').Length;
                if (esN != enN) problems.Add(esN + " spanish versions for " + enN + " english, split both by | in the same order");
                // Version checks run only while no problem is known, so the first bad version
                // hides the rest.
                for (int v = 0; v < t.Versions.Count && problems.Count == 0; v++)
                {
                    string es = t.Versions[v][0], en = t.Versions[v][1];
                    // The version label appears only when the row has more than one version.
                    string vWhere = t.Versions.Count > 1 ? " (version " + (v + 1) + ")" : string.Empty;
                    if (es.Length == 0 || en.Length == 0) problems.Add("spanish and english must not be empty" + vWhere);
                    else
                    {
                        // Every {slot} in either language must be a number slot, a name slot or a
                        // mod slot.
                        foreach (var text in new[] { es, en })
                            foreach (Match slot in Slot.Matches(text))
                                if (Array.IndexOf(NumberSlots, slot.Groups[1].Value) < 0 && Array.IndexOf(NameSlots, slot.Groups[1].Value) < 0 && !Slots.IsModSlot(slot.Groups[1].Value))
                                    problems.Add("unknown slot {" + slot.Groups[1].Value + "}" + vWhere);
                        // SlotSet ignores order and repeats, so the languages may order or repeat
                        // slots differently but must use the same names.
                        if (SlotSet(es) != SlotSet(en)) problems.Add("spanish and english must use the same slots" + vWhere);
                    }
                }

                if (problems.Count > 0)
                {
                    if (errors != null) errors.Add(where + " (" + t.Id + "): " + string.Join("; ", problems.ToArray()));
                    continue;
                }
                result.Add(t);
            }
            // A file with only blank and comment lines gets one no-header error; a null errors
            // list only silences messages.
            if (col == null && errors != null) errors.Add(name + ": no header");
        }

        static int ChatSeq(RuntimeTemplate t)
        {
            // An explicit seq wins; otherwise the digits after the id's last underscore, or 0 when
            // the id does not match.
            if (t.Sequence > 0) return t.Sequence;
            Match m = GroupMatch(t);
            return m.Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>
        /// The rt_ dialogue chats, grouped as the game wants: one requires line, then its
        /// replies in seq order. A line never follows one of a different chat. Chats without
        /// two lines were already dropped by the parser.
        /// </summary>
        public static List<List<RuntimeTemplate>> Chats(IList<RuntimeTemplate> all) => Groups(all, "chat");

        /// <summary>A science talk group: line 1 is the kerbal, the last line is Mission Control.</summary>
        public static List<List<RuntimeTemplate>> Talks(IList<RuntimeTemplate> all) => Groups(all, "science_talk");

        /// <summary>Whether a science talk belongs in the catalog-add batches (its line 1 carries exp_count).</summary>
        public static bool ForBatch(List<RuntimeTemplate> talk)
        {
            // A null or empty talk is never a batch talk.
            if (talk == null || talk.Count == 0) return false;
            foreach (var check in talk[0].Checks)
                if (check.Key == "exp_count") return true;
            return false;
        }

        /// <summary>Whether a talk line demands key=value.</summary>
        public static bool Requires(RuntimeTemplate t, string key, double value)
        {
            // Only an exact = check counts; exp_count>=2 does not demand exp_count=2.
            if (t != null)
                foreach (var check in t.Checks)
                    if (check.Key == key && check.Value.Key == "=" && check.Value.Value == value) return true;
            return false;
        }

        /// <summary>Conditions a science talk may carry beyond exp_count and data_sent.</summary>
        public static int SpecialChecks(RuntimeTemplate t)
        {
            // Counts every check not on exp_count or data_sent; a null row gives 0.
            int n = 0;
            if (t != null)
                foreach (var check in t.Checks)
                    if (check.Key != "exp_count" && check.Key != "data_sent") n++;
            return n;
        }

        /// <summary>
        /// The list words for an aggregation: "a, b, c y más" past max, else the plain list
        /// ("a, b, and c" in English, "a, b y c" in Spanish with "e" before an i sound).
        /// </summary>
        public static string[] ListWords(IList<string> es, IList<string> en, int max)
        {
            // Only pairs present in both lists are used, e.g. 3 Spanish and 2 English words give 2
            // items.
            int n = Math.Min(es.Count, en.Count);
            // No items give two empty strings.
            if (n == 0) return new[] { string.Empty, string.Empty };
            bool over = n > max;
            // Past max only the first max items are listed, without a conjunction, e.g. max 2 over
            // a, b, c gives "a, b y más" and "a, b and more".
            if (over) n = max;
            var esv = new List<string>();
            var env = new List<string>();
            for (int i = 0; i < n; i++) { esv.Add(es[i]); env.Add(en[i]); }
            if (over) return new[] { string.Join(", ", esv.ToArray()) + " y más", string.Join(", ", env.ToArray()) + " and more" };
            if (n == 1) return new[] { esv[0], env[0] };
            // Spanish uses e before a last word starting with i or hi, ignoring case, e.g. ciencia
            // e historia; English adds the serial comma only from three items.
            string lastEs = esv[n - 1], conj = lastEs.StartsWith("i", StringComparison.OrdinalIgnoreCase) || lastEs.StartsWith("hi", StringComparison.OrdinalIgnoreCase) ? " e " : " y ";
            return new[] { string.Join(", ", esv.GetRange(0, n - 1).ToArray()) + conj + lastEs,
                           string.Join(", ", env.GetRange(0, n - 1).ToArray()) + (n > 2 ? ", and " : " and ") + env[n - 1] };
        }

        /// <summary>
        /// Unlike ParseAll, groups here are keyed by group id alone within one kind and returned in
        /// order of first appearance.
        /// </summary>
        static List<List<RuntimeTemplate>> Groups(IList<RuntimeTemplate> all, string kind)
        {
            var seen = new Dictionary<string, List<RuntimeTemplate>>();
            var order = new List<string>();
            if (all != null)
                foreach (var t in all)
                {
                    if (t.Kind != kind) continue;
                    string id = GroupId(t);
                    if (id == null) continue;
                    List<RuntimeTemplate> group;
                    // order records first appearance so the result does not depend on dictionary
                    // enumeration order.
                    if (!seen.TryGetValue(id, out group)) { seen[id] = group = new List<RuntimeTemplate>(); order.Add(id); }
                    group.Add(t);
                }
            var result = new List<List<RuntimeTemplate>>();
            foreach (var id in order)
            {
                // Each group is sorted by ChatSeq, so the file order of its lines does not matter.
                seen[id].Sort((x, y) => ChatSeq(x).CompareTo(ChatSeq(y)));
                result.Add(seen[id]);
            }
            return result;
        }

        /// <summary>
        /// Sets job_a_<tag> and job_b_<tag> to 1 or 0 for each job and persona tag of a
        /// side; a null side removes its values.
        /// </summary>
        public static void ActorConditions(Dictionary<string, double> nums, string jobA, string jobB)
        {
            // Writes into the dictionary given; ChatFits and TalkFits pass their merged copy, so
            // the caller's numbers stay untouched there.
            if (nums == null) return;
            // Nine tags, each becoming job_a_<tag> and job_b_<tag>.
            string[] personality = { "pilot", "engineer", "scientist", "tourist", "badass", "brave", "nervous", "dim", "veteran" };
            foreach (var define in personality)
            {
                if (jobA == null) nums.Remove("job_a_" + define);
                else nums["job_a_" + define] = Array.IndexOf(jobA.Split(' '), define) >= 0 ? 1 : 0;
                if (jobB == null) nums.Remove("job_b_" + define);
                else nums["job_b_" + define] = Array.IndexOf(jobB.Split(' '), define) >= 0 ? 1 : 0;
            }
        }

        static Dictionary<string, double> SituationValues(Dictionary<string, double> nums, string situation)
        {
            // Copies nums, or starts empty when it is null, so the tags never reach the caller's
            // dictionary.
            var merged = new Dictionary<string, double>(nums ?? new Dictionary<string, double>());
            // Situation orbit sets tag_orbit to 1 and the other five to 0; an unknown situation
            // sets all six to 0.
            foreach (var tag in Situations) merged["tag_" + tag] = tag == situation ? 1 : 0;
            return merged;
        }

        /// <summary>
        /// Whether a chat can run now: the requires line and every reply have a fitting
        /// version with every name present, so the MC opener and each kerbal reply picks
        /// can all be spoken and the continuation never has to be skipped altogether.
        /// </summary>
        public static bool ChatFits(List<RuntimeTemplate> chat, string situation, Dictionary<string, double> nums,
                                    Dictionary<string, string[]> namesA, Dictionary<string, string[]> namesB,
                                    string jobA = null, string jobB = null)
        {
            if (chat == null || chat.Count == 0) return false;
            // A copy of nums with situation tags and job flags lets line conditions test them.
            nums = SituationValues(nums, situation);
            ActorConditions(nums, jobA, jobB);
            if (!JobOk(chat[0].TraitA, jobA) || !JobOk(chat[0].TraitB, jobB)) return false;
            if (!Persona.ChatSideFits(chat[0].TraitA, jobA) || !Persona.ChatSideFits(chat[0].TraitB, jobB)) return false;
            if (!Holds(chat[0], situation, nums) || FillableVersions(chat[0], nums, chat[0].Role == "partner" ? namesB : namesA).Count == 0) return false;
            for (int i = 1; i < chat.Count; i++)
            {
                var role = chat[i].Role;
                // Without a role, lines alternate from index 1: odd indexes take side b names,
                // even ones side a.
                bool partnerLine = role == "partner" || (string.IsNullOrEmpty(role) && i % 2 != 0);
                // Later lines need only one version whose slots all fill.
                if (FillableVersions(chat[i], nums, partnerLine ? namesB : namesA).Count == 0) return false;
            }
            return true;
        }

        /// <summary>Whether a science talk can run now: when line 1 fits and every line has a fitting version with every name.</summary>
        public static bool TalkFits(List<RuntimeTemplate> talk, string situation, Dictionary<string, double> nums,
                                    Dictionary<string, string[]> namesCrew, Dictionary<string, string[]> namesMc, string job = null)
        {
            if (talk == null || talk.Count == 0) return false;
            // Only side a gets job flags; the null side b removes any job_b_ values from the copy.
            nums = SituationValues(nums, situation);
            ActorConditions(nums, job, null);
            // The kerbal's a= tags and persona must fit the single job given.
            if (!JobOk(talk[0].TraitA, job) || !Persona.ChatSideFits(talk[0].TraitA, job)) return false;
            if (!Holds(talk[0], situation, nums)) return false;
            for (int i = 0; i < talk.Count; i++)
                if (FillableVersions(talk[i], nums, TalkCrewLine(talk, i) ? namesCrew : namesMc).Count == 0) return false;
            return true;
        }

        /// <summary>Whether a science talk line is the kerbal's (role decides, else alternating from line 1; McFirst flips the alternation).</summary>
        public static bool TalkCrewLine(List<RuntimeTemplate> talk, int i)
        {
            // An explicit role decides: mc is Mission Control, any other role the kerbal.
            if (talk != null && i < talk.Count && !string.IsNullOrEmpty(talk[i].Role)) return talk[i].Role != "mc";
            bool first = talk != null && talk.Count > 0 && talk[0].McFirst;
            return (i % 2 == 0) == !first;
        }

        /// <summary>Whether text says a name as its own word (letters and digits count as part of a word).</summary>
        public static bool HasWord(string text, string name)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(name)) return false;
            // Every occurrence is tried, ignoring case, one character further each time, e.g. Bob
            // in "Bobby and Bob" fails at 0 and succeeds at 10.
            for (int at = text.IndexOf(name, StringComparison.OrdinalIgnoreCase); at >= 0;
                 at = text.IndexOf(name, at + 1, StringComparison.OrdinalIgnoreCase))
            {
                bool left = at == 0 || !char.IsLetterOrDigit(text[at - 1]);
                int end = at + name.Length;
                bool right = end >= text.Length || !char.IsLetterOrDigit(text[end]);
                if (left && right) return true;
            }
            return false;
        }

        public static bool JobOk(string want, string have)
        {
            // No demand, or no known job, always fits.
            if (want == null || have == null) return true;
            string[] have_ = have.Split(' ');
            // Every wanted tag must be among the held ones and empty pieces are ignored, e.g. want
            // "pilot brave" against "pilot" fails.
            foreach (var d in want.Split(' '))
                if (d.Length > 0 && Array.IndexOf(have_, d) < 0) return false;
            return true;
        }

        /// <summary>
        /// Distinct slot names sorted ordinally and joined by commas, e.g. "{b} then {a} and {b}"
        /// gives "a,b".
        /// </summary>
        static string SlotSet(string text)
        {
            var names = new List<string>();
            foreach (Match m in Slot.Matches(text ?? string.Empty))
                if (!names.Contains(m.Groups[1].Value)) names.Add(m.Groups[1].Value);
            names.Sort(StringComparer.Ordinal);
            return string.Join(",", names.ToArray());
        }

        /// <summary>Rows of one kind whose conditions hold and that can say a version right now.</summary>
        public static List<RuntimeTemplate> Fitting(IList<RuntimeTemplate> all, string kind, string situation,
                                                    Dictionary<string, double> nums, Dictionary<string, string[]> names)
        {
            var result = new List<RuntimeTemplate>();
            if (all == null) return result;
            // Situation tags are added to one copy before the loop.
            nums = SituationValues(nums, situation);
            foreach (var t in all)
                if (t.Kind == kind && Holds(t, situation, nums) && FillableVersions(t, nums, names).Count > 0) result.Add(t);
            return result;
        }

        /// <summary>Whether a reply follows a said line: to= names the line (or topic*), empty means any event line, report, warp, sunrise, eva or recorded.</summary>
        public static bool Answers(RuntimeTemplate reply, string lineId, string lineKind)
        {
            // Non-reply rows and empty line ids never answer.
            if (reply == null || reply.Kind != "reply" || string.IsNullOrEmpty(lineId)) return false;
            // With no to=, only report, warp, sunrise, eva and recorded lines are answered,
            // whatever their id.
            if (reply.To.Count == 0) return lineKind == "report" || lineKind == "warp" || lineKind == "sunrise" || lineKind == "eva" || lineKind == RecordedKind;
            lineId = CanonicalId(lineId);
            foreach (var to in reply.To)
            {
                string target = CanonicalId(to);
                // After canonical mapping, a target ending in * matches any id starting with the
                // text before it; any other target must be equal.
                if (target.EndsWith("*", StringComparison.Ordinal) ? lineId.StartsWith(target.Substring(0, target.Length - 1), StringComparison.Ordinal) : lineId == target) return true;
            }
            return false;
        }

        /// <summary>The reply rows that answer a said line, conditions holding, in file order.</summary>
        public static List<RuntimeTemplate> Replies(IList<RuntimeTemplate> all, RuntimeTemplate line, string situation,
                                                    Dictionary<string, double> nums, Dictionary<string, string[]> names)
        {
            // Fitting runs first to check conditions and fillable versions; the to= filter then
            // keeps file order.
            var result = Fitting(all, "reply", situation, nums, names);
            // A null line gets an empty list.
            if (line == null) { result.Clear(); return result; }
            result.RemoveAll(t => !Answers(t, line.Id, line.Kind));
            return result;
        }

        public static bool ForTourist(RuntimeTemplate t)
        {
            // Only an exact is_tourist=1 check marks a row for tourists.
            foreach (var check in t.Checks)
                if (check.Key == "is_tourist" && check.Value.Key == "=" && check.Value.Value == 1) return true;
            return false;
        }

        /// <summary>Whether a row's conditions hold (every check compared on the rounded value, a missing value never passes).</summary>
        internal static bool Holds(RuntimeTemplate t, string situation, Dictionary<string, double> nums)
        {
            // Rows from a unified table first test their shared condition tokens with
            // DialogueTable.Holds; situation words are left to the Situations check below.
            if (t.Dialogue != null)
                foreach (var token in t.Dialogue.Common)
                    if (Array.IndexOf(SubtitleSlots.Conditions, token) >= 0 && Array.IndexOf(Situations, token) < 0 && !DialogueTable.Holds(token, nums)) return false;
            if (t.Situations.Count > 0)
            {
                // With situation words the current situation must be one of them; a null situation
                // matches none.
                if (!t.Situations.Contains(situation ?? string.Empty)) return false;
            }
            foreach (var check in t.Checks)
            {
                double v;
                // A check whose number is missing or NaN fails, so a row never fires on unknown
                // data.
                if (nums == null || !nums.TryGetValue(check.Key, out v) || double.IsNaN(v)) return false;
                // The value is rounded as it is spoken before comparing, e.g. 12,400 becomes
                // 12,000, so x<12100 passes.
                double fact = Rounded(check.Key, v), limit = check.Value.Value;
                bool ok;
                switch (check.Value.Key)
                {
                    case "<": ok = fact < limit; break;
                    case "<=": ok = fact <= limit; break;
                    case ">": ok = fact > limit; break;
                    case ">=": ok = fact >= limit; break;
                    // = falls here and compares for equality.
                    default: ok = fact == limit; break;
                }
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>The version indexes a row can say right now (conditions hold, every slot has a value), file order.</summary>
        public static List<int> FillableVersions(RuntimeTemplate t, Dictionary<string, double> nums, Dictionary<string, string[]> names)
        {
            var result = new List<int>();
            if (t == null) return result;
            // Unified-table rows choose versions through the table's Matching; other rows try each
            // version with Fill.
            if (t.Dialogue != null) return t.Dialogue.Matching(nums, names);
            for (int i = 0; i < t.Versions.Count; i++)
            {
                string es, en;
                // A version counts only when every slot fills; the filled text is discarded.
                if (Fill(t, i, nums, names, out es, out en)) result.Add(i);
            }
            return result;
        }

        /// <summary>
        /// The words for a device: the stock part name first, then the kind, then
        /// anything unknown ("el aparato", "the gadget").
        /// </summary>
        public static string[] DeviceWords(string partName, string kind)
        {
            string[] words;
            // A known part name wins over the kind.
            if (partName != null && Devices.TryGetValue(partName, out words)) return words;
            switch (kind)
            {
                case "station": return new[] { "la estación central", "the central station" };
                case "comms": return new[] { "la antena", "the antenna" };
                case "experiment": return new[] { "el experimento", "the experiment" };
                case "power": return new[] { "el generador", "the generator" };
                default: return new[] { "el aparato", "the gadget" };
            }
        }

        /// <summary>{exp} words for the experiment a science result was about: mod id=, then stock, then the result's title, then the generic words.</summary>
        public static string[] ExperimentWords(IList<RuntimeTemplate> all, string experimentId, string displayName = null)
        {
            var mine = ModExperiment(all, experimentId);
            // A mod registration's single version serves as the words.
            if (mine != null && mine.Versions.Count > 0) return new[] { mine.Versions[0][0], mine.Versions[0][1] };
            // Known stock ids and any id starting with cometSample take the stock words.
            if (!string.IsNullOrEmpty(experimentId) && (Experiments.ContainsKey(experimentId) || experimentId.StartsWith("cometSample", StringComparison.Ordinal)))
                return ExperimentWords(experimentId);
            // Otherwise the title without its ^ suffix is used, respelled for Spanish and
            // unchanged for English; a title starting with # falls through to the generic words.
            displayName = CleanName(displayName);
            if (!string.IsNullOrEmpty(displayName) && !displayName.StartsWith("#")) return new[] { RuntimeSpeech.Respell(displayName), displayName };
            return ExperimentWords(experimentId);
        }

        /// <summary>{part} words for a deployed part: the played mod device registration, else the stock words.</summary>
        public static string[] DeviceWords(IList<RuntimeTemplate> all, string partName, string kind)
        {
            var mine = Registered(all, "device", partName);
            // A device registration overrides even a stock part name.
            if (mine != null && mine.Versions.Count > 0) return new[] { mine.Versions[0][0], mine.Versions[0][1] };
            return DeviceWords(partName, kind);
        }

        /// <summary>The spoken words of a registered contract type, or null before a mod contract row says them.</summary>
        public static string[] ContractWords(IList<RuntimeTemplate> all, string contractType)
        {
            var mine = Registered(all, "contract", contractType);
            // Null, not generic words, when no registration has words for the type.
            return mine != null && mine.Versions.Count > 0 ? new[] { mine.Versions[0][0], mine.Versions[0][1] } : null;
        }

        public static string[] ExperimentWords(string experimentId)
        {
            string[] words;
            if (!string.IsNullOrEmpty(experimentId))
            {
                // The lookup is case-sensitive, so crewreport misses and ends with the generic
                // words.
                if (Experiments.TryGetValue(experimentId, out words)) return words;
                if (experimentId.StartsWith("cometSample", StringComparison.Ordinal)) return new[] { "cometa", "comet sample" };
            }
            return new[] { "experimento", "experiment" };
        }

        // ----- numbers the way a kerbal says them -----

        static readonly string[] Units =
            { "cero", "uno", "dos", "tres", "cuatro", "cinco", "seis", "siete", "ocho", "nueve",
              "diez", "once", "doce", "trece", "catorce", "quince", "dieciséis", "diecisiete", "dieciocho", "diecinueve",
              "veinte", "veintiuno", "veintidós", "veintitrés", "veinticuatro", "veinticinco", "veintiséis", "veintisiete", "veintiocho", "veintinueve" };
        /// <summary>
        /// Indexed by the tens digit for 30 to 99; the lower entries stay unused because Units
        /// spells 0 to 29 whole.
        /// </summary>
        static readonly string[] Tens = { "", "", "", "treinta", "cuarenta", "cincuenta", "sesenta", "setenta", "ochenta", "noventa" };
        /// <summary>
        /// Indexed by the hundreds digit; exactly 100 is said as cien in Below1000.
        /// </summary>
        static readonly string[] Hundreds = { "", "ciento", "doscientos", "trescientos", "cuatrocientos", "quinientos", "seiscientos", "setecientos", "ochocientos", "novecientos" };

        // Spanish spellings of the stock bodies.
        static readonly Dictionary<string, string> StockSpoken = new Dictionary<string, string>
        {
            { "kerbol", "Kérbol" }, { "moho", "Moho" }, { "eve", "Iv" }, { "gilly", "Guili" }, { "kerbin", "Kérbin" },
            { "mun", "la Mun" }, { "minmus", "Mínmus" }, { "duna", "Duna" }, { "ike", "Aik" }, { "dres", "Dres" },
            { "jool", "Yul" }, { "laythe", "Léiz" }, { "vall", "Val" }, { "tylo", "Tailo" }, { "bop", "Bop" },
            { "pol", "Pol" }, { "eeloo", "Ilu" }
        };

        /// <summary>Number words up to 999,999,999; apocope says "un" and "veintiún" instead of "uno" and "veintiuno" before a noun.</summary>
        public static string Number(long n, bool apocope)
        {
            // Negatives are menos plus the words of the positive value.
            if (n < 0) return "menos " + Number(-n, apocope);
            if (n == 0) return Units[0];
            // Values above 999,999,999 are capped and said as that number.
            if (n > 999999999L) n = 999999999L;
            var parts = new List<string>();
            // E.g. 21,501,031 splits into 21, 501 and 31 and is said as veintiún millones
            // quinientos un mil treinta y uno.
            long millions = n / 1000000, thousands = n / 1000 % 1000, hundreds = n % 1000;
            // Millions and thousands always shorten, standing before millones or mil; exactly one
            // gives un millón and mil.
            if (millions > 0) parts.Add(millions == 1 ? "un millón" : Below1000(millions, true) + " millones");
            if (thousands > 0) parts.Add(thousands == 1 ? "mil" : Below1000(thousands, true) + " mil");
            // Only the last group follows the caller's apocope choice.
            if (hundreds > 0) parts.Add(Below1000(hundreds, apocope));
            return string.Join(" ", parts.ToArray());
        }

        static string Below1000(long n, bool apocope)
        {
            // Exactly 100 is cien; 101 to 199 use ciento.
            if (n == 100) return "cien";
            var w = new StringBuilder();
            long h = n / 100, rest = n % 100;
            if (h > 0) w.Append(Hundreds[h]);
            if (rest > 0)
            {
                if (w.Length > 0) w.Append(' ');
                // Below 30 one word from Units, above it tens plus y plus unit, e.g. 45 gives
                // cuarenta y cinco.
                string one = rest < 30 ? Units[rest] : Tens[rest / 10] + (rest % 10 > 0 ? " y " + Units[rest % 10] : string.Empty);
                if (apocope)
                {
                    // Apocope shortens a final uno: 1 to un, 21 to veintiún, 31 to treinta y un.
                    if (one == "uno") one = "un";
                    else if (one == "veintiuno") one = "veintiún";
                    else if (one.EndsWith(" y uno", StringComparison.Ordinal)) one = one.Substring(0, one.Length - 3) + "un";
                }
                w.Append(one);
            }
            return w.ToString();
        }

        /// <summary>The value rounded the way it is spoken: tenths of a million or billion, whole thousands past ten thousand, else whole or one decimal.</summary>
        public static double Rounded(string key, double v)
        {
            // NaN and infinities come back unchanged.
            if (double.IsNaN(v) || double.IsInfinity(v)) return v;
            double mag = Math.Abs(v), sign = v < 0 ? -1 : 1;
            // The billion band starts at 999,500,000 so a value that would round to a thousand
            // million is said as a billion, e.g. 999,600,000 gives 1,000,000,000.
            if (mag >= 999500000d)
            {
                double x = mag / 1e9;
                // Under 9.95 one decimal is kept, from there whole units, e.g. 2.34 gives 2.3 and
                // 12.6 gives 13.
                x = x < 9.95 ? Math.Round(x, 1, MidpointRounding.AwayFromZero) : Math.Round(x, 0, MidpointRounding.AwayFromZero);
                return sign * x * 1e9;
            }
            // Likewise the million band starts at 999,500, e.g. 1,234,567 gives 1,200,000 and
            // 15,400,000 gives 15,000,000.
            if (mag >= 999500d)
            {
                double x = mag / 1e6;
                x = x < 9.95 ? Math.Round(x, 1, MidpointRounding.AwayFromZero) : Math.Round(x, 0, MidpointRounding.AwayFromZero);
                return sign * x * 1e6;
            }
            // From ten thousand whole thousands, midpoints away from zero, e.g. 12,499 gives
            // 12,000 and 12,500 gives 13,000.
            if (mag >= 10000d) return sign * Math.Round(mag / 1000d, 0, MidpointRounding.AwayFromZero) * 1000d;
            // Below ten, keys that Slots.HasDecimals marks keep one decimal and all others round
            // to whole, e.g. 3.46 gives 3.5 or 3.
            if (HasDecimals(key) && mag < 10) return Math.Round(v, 1, MidpointRounding.AwayFromZero);
            return Math.Round(v, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// True when the spoken value reaches a million; Singular then puts de before a Spanish
        /// noun.
        /// </summary>
        public static bool InMillions(string key, double v) => !double.IsNaN(v) && Math.Abs(Rounded(key, v)) >= 1000000;

        static bool HasDecimals(string key) => Slots.HasDecimals(key);

        /// <summary>The English number: rounded, in million or billion past a million.</summary>
        public static string Digits(string key, double v)
        {
            // Uses the same rounding as Words, so both languages state one value.
            double r = Rounded(key, v);
            // E.g. 2,340,000,000 prints 2.3 billion; #,0.# adds thousands separators for huge
            // counts.
            if (Math.Abs(r) >= 1e9) return (r / 1e9).ToString("#,0.#", CultureInfo.InvariantCulture) + " billion";
            // E.g. 1,234,567 rounds to 1,200,000 and prints 1.2 million.
            if (Math.Abs(r) >= 1000000) return (r / 1e6).ToString("0.#", CultureInfo.InvariantCulture) + " million";
            // Whole values get thousands separators, e.g. 12,000; others print one decimal, e.g.
            // 3.5.
            return r == Math.Floor(r) ? r.ToString("#,0", CultureInfo.InvariantCulture) : r.ToString("0.0", CultureInfo.InvariantCulture);
        }

        public static string Words(string key, double v)
        {
            // The Spanish counterpart of Digits, built from the same rounded value.
            double r = Rounded(key, v);
            string words;
            if (Math.Abs(r) >= 1e9)
            {
                double abs = Math.Abs(r) / 1e9;
                // Whole units plus one tenth digit, e.g. 2.3 billion gives dos coma tres mil
                // millones and exactly one billion gives mil millones.
                long whole = (long)Math.Floor(abs);
                int tenth = (int)Math.Round((abs - whole) * 10);
                words = (whole == 1 && tenth == 0 ? string.Empty : Number(whole, true) + (tenth > 0 ? " coma " + Units[tenth] : string.Empty) + " ") + "mil millones";
            }
            else if (Math.Abs(r) >= 1000000)
            {
                double abs = Math.Abs(r) / 1e6;
                long whole = (long)Math.Floor(abs);
                int tenth = (int)Math.Round((abs - whole) * 10);
                // Apocope only without a tenth: 21 million is veintiún millones, 21.5 million is
                // veintiuno coma cinco millones.
                words = whole == 1 && tenth == 0 ? "un millón" : Number(whole, tenth == 0) + (tenth > 0 ? " coma " + Units[tenth] : string.Empty) + " millones";
            }
            else
            {
                // The day slot never shortens, so day 21 stays veintiuno; a value with a tenth
                // also keeps the full form, e.g. uno coma cinco.
                bool apocope = key != "day";
                long whole = (long)Math.Floor(Math.Abs(r));
                int tenth = (int)Math.Round((Math.Abs(r) - whole) * 10);
                words = Number(whole, apocope && tenth == 0);
                if (tenth > 0) words += " coma " + Units[tenth];
            }
            // The sign is added once here; Number only ever receives positive parts.
            return r < 0 ? "menos " + words : words;
        }

        // ----- bodies and vessels by their game name -----

        /// <summary>The spoken form of a body name: a Spanish respelling for the stock bodies, RuntimeSpeech.Respell for the rest.</summary>
        public static string BodySpoken(string bodyName)
        {
            // Null or empty names give empty text.
            if (string.IsNullOrEmpty(bodyName)) return string.Empty;
            // The ^ suffix and a leading "the " go before the lowercase lookup, so "The Mun" and
            // "Mun^N" both give la Mun.
            string spoken, name = NoArticle(CleanName(bodyName));
            if (StockSpoken.TryGetValue(name.ToLowerInvariant(), out spoken)) return spoken;
            return RuntimeSpeech.Respell(name);
        }

        /// <summary>
        /// The name to show a kerbal: the game's own word for the body when the game plays
        /// in English or the body is a planet pack, else the body's own name. displayName
        /// arrives with its "the " and "^nickname" dressing; a missing or "#" title keeps the own name.
        /// </summary>
        public static string BodyTitle(string bodyName, string displayName, bool englishGame, bool stockStar)
        {
            string own = CleanName(bodyName), title = NoArticle(CleanName(displayName));
            // Sun becomes Kerbol only when the caller says the star is stock.
            if (own == "Sun" && stockStar) return "Kerbol";
            // A missing title or one starting with # keeps the body's own name.
            if (string.IsNullOrEmpty(title) || title.StartsWith("#", StringComparison.Ordinal)) return own;
            // A body whose FlightPhase.BodyKey is not generic keeps its own name unless the game
            // runs in English; every other body takes the title.
            bool stockBody = FlightPhase.BodyKey(own) != "generic";
            return stockBody && !englishGame ? own : title;
        }

        /// <summary>The English body name.</summary>
        public static string BodyEnglish(string bodyName)
        {
            string own = CleanName(bodyName);
            // Only Mun gets an English article.
            return own == "Mun" ? "the Mun" : own;
        }

        /// <summary>
        /// A vessel's name as speech text, or null when the name cannot be said as words alone (a numbering hash, a table name, "Unidentified").
        /// </summary>
        public static string VesselSpeakable(string vesselName)
        {
            // Vessel names have no length limit, unlike biome names.
            return SpeakableName(vesselName, false);
        }

        static string SpeakableName(string name, bool limitLength)
        {
            string n = CleanName(name);
            // Null when the respelled name holds a surrogate or any letter past U+024F, as
            // LatinOnly checks.
            if (string.IsNullOrEmpty(n) || !LatinOnly(RuntimeSpeech.Respell(n))) return null;
            // Bracketed parts are cut, e.g. "Probe (Debris)" gives Probe and "Lander [2]" gives
            // Lander.
            n = Regex.Replace(n, "\\s*[\\(\\[].*?[\\)\\]]\\s*", " ").Trim();
            // A trailing " Debris" is dropped, ignoring case.
            if (n.EndsWith(" Debris", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 7).Trim();
            string[] words = n.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // For biomes, more than four words or 28 characters gives null.
            if (words.Length == 0 || (limitLength && (words.Length > 4 || n.Length > 28))) return null;
            // From the second word on, Roman numerals matching Roman become digits, e.g. "Relay
            // IV" gives Relay 4; the first word is never converted.
            for (int i = 1; i < words.Length; i++)
                if (Roman.IsMatch(words[i])) words[i] = (Array.IndexOf(RomanValues, words[i]) + 1).ToString(CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            foreach (var w in words)
            {
                // Each word keeps letters, decimal digits, U+3007, surrogates, hyphens and
                // apostrophes; a word left empty is dropped, e.g. "Alpha & Beta" gives Alpha Beta.
                string token = Regex.Replace(w, "[^\\p{L}\\p{Nd}\\u3007\\uD800-\\uDFFF\\-']", string.Empty);
                if (token.Length == 0) continue;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(token);
            }
            // Null when nothing speakable is left.
            return sb.Length > 0 ? sb.ToString() : null;
        }

        public static string BiomeSpeakable(string biomeName)
        {
            string n = CleanName(biomeName);
            // Biome names starting with # are never spoken.
            if (string.IsNullOrEmpty(n) || n.StartsWith("#", StringComparison.Ordinal)) return null;
            return SpeakableName(n, true);
        }

        /// <summary>
        /// Only II to IX without V match; a lone I, V or X stays a word.
        /// </summary>
        static readonly Regex Roman = new Regex("^(II|III|IV|VI|VII|VIII|IX)$");
        /// <summary>
        /// Index plus one is the value, so IV at index 3 becomes 4.
        /// </summary>
        static readonly string[] RomanValues = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };

        public static bool LatinOnly(string text)
        {
            foreach (char c in text ?? string.Empty)
                if (char.IsSurrogate(c) || (char.IsLetter(c) && c > 0x24F)) return false;
            return true;
        }

        /// <summary>A game name minus its ^nickname suffix, as the game displays it.</summary>
        public static string CleanName(string name)
        {
            // Null and empty come back unchanged.
            if (string.IsNullOrEmpty(name)) return name;
            string n = name.Trim();
            int caret = n.IndexOf('^');
            // Only a ^ past the first character cuts, e.g. "Jeb^N" gives Jeb; a leading ^ keeps
            // the whole trimmed name.
            return caret > 0 ? n.Substring(0, caret).Trim() : n;
        }

        static string NoArticle(string name)
        {
            // Removes one leading "the " in any case, only when text follows it.
            return name != null && name.Length > 4 && name.StartsWith("the ", StringComparison.OrdinalIgnoreCase) ? name.Substring(4) : name;
        }

        /// <summary>
        /// Fills a template's first version: numbers as words in Spanish and as digits in
        /// English, names from the given pair. Plurals adjust to the value. Returns false
        /// if any slot has no value.
        /// </summary>
        public static bool Fill(RuntimeTemplate t, Dictionary<string, double> nums, Dictionary<string, string[]> names, out string spanish, out string english)
        {
            // Version 0 is the only one a registration row has.
            return Fill(t, 0, nums, names, out spanish, out english);
        }

        /// <summary>Fills the version by index; false when the index is out of range or a slot has no value.</summary>
        public static bool Fill(RuntimeTemplate t, int version, Dictionary<string, double> nums, Dictionary<string, string[]> names, out string spanish, out string english)
        {
            spanish = null;
            english = null;
            // An out-of-range index leaves both outputs null.
            if (t == null || version < 0 || version >= t.Versions.Count) return false;
            return FillText(t.Versions[version][0], t.Versions[version][1], nums, names, out spanish, out english);
        }

        /// <summary>Fills a Spanish and English text pair with the same slots and plurals as template text.</summary>
        public static bool FillText(string es, string en, Dictionary<string, double> nums, Dictionary<string, string[]> names, out string spanish, out string english)
        {
            spanish = null;
            english = null;
            bool ok = true;
            // Plural nouns are fixed first, while slots are still in braces, then each slot is
            // replaced.
            spanish = Slot.Replace(Singular(es ?? string.Empty, nums, SpanishPlurals), m =>
            {
                string key = m.Groups[1].Value;
                double v;
                // A number wins over a name with the same key and is said in Spanish words, e.g.
                // 21 as veintiún.
                if (nums != null && nums.TryGetValue(key, out v) && !double.IsNaN(v) && !double.IsInfinity(v)) return Words(key, v);
                string[] n;
                // Spanish takes index 0 of a name pair, marked with RuntimeSpeech.MarkRaw.
                if (names != null && names.TryGetValue(key, out n) && n != null && !string.IsNullOrEmpty(n[0])) return RuntimeSpeech.MarkRaw(n[0]);
                // A missing value fails the fill, but replacement continues over the remaining
                // slots.
                ok = false;
                return m.Value;
            });
            english = Slot.Replace(Singular(en ?? string.Empty, nums, EnglishPlurals), m =>
            {
                string key = m.Groups[1].Value;
                double v;
                // English prints digits, e.g. 1,234,567 as 1.2 million.
                if (nums != null && nums.TryGetValue(key, out v) && !double.IsNaN(v) && !double.IsInfinity(v)) return Digits(key, v);
                string[] n;
                // English takes index 1, so a one-element name array fails in English only.
                if (names != null && names.TryGetValue(key, out n) && n != null && n.Length > 1 && !string.IsNullOrEmpty(n[1])) return n[1];
                ok = false;
                return m.Value;
            });
            // On failure both outputs are reset to null, never left half filled.
            if (!ok) { spanish = null; english = null; }
            return ok;
        }

        /// <summary>
        /// A slot is {name}: a lowercase letter, then lowercase letters, digits or underscores.
        /// </summary>
        static readonly Regex Slot = new Regex("\\{([a-z][a-z0-9_]*)\\}");
        /// <summary>
        /// Plural to singular nouns swapped when a slot's spoken value is one.
        /// </summary>
        static readonly Dictionary<string, string> SpanishPlurals = new Dictionary<string, string>
        {
            { "kilómetros", "kilómetro" }, { "metros", "metro" }, { "minutos", "minuto" }, { "grados", "grado" },
            { "puntos", "punto" }, { "fondos", "fondo" }, { "piezas", "pieza" }, { "contratos", "contrato" },
            { "kerbals", "kerbal" }, { "vuelos", "vuelo" }, { "viajes", "viaje" }, { "aterrizajes", "aterrizaje" }
        };
        static readonly Dictionary<string, string> EnglishPlurals = new Dictionary<string, string>
        {
            { "meters", "meter" }, { "minutes", "minute" }, { "degrees", "degree" }, { "points", "point" },
            { "funds", "fund" }, { "parts", "part" }, { "contracts", "contract" }, { "kerbals", "kerbal" },
            { "flights", "flight" }, { "trips", "trip" }, { "landings", "landing" }
        };
        /// <summary>
        /// A slot, one space and a word; the word is the noun Singular may change.
        /// </summary>
        static readonly Regex SlotNoun = new Regex("\\{([a-z][a-z0-9_]*)\\} (\\p{L}+)");

        /// <summary>
        /// Swaps the plural word after a slot to the singular when its value is one:
        /// "1 minutos" -> "1 minuto". Spanish puts "de" before the noun past a million.
        /// </summary>
        public static string Singular(string template, Dictionary<string, double> nums, bool spanish)
        {
            return Singular(template, nums, spanish ? SpanishPlurals : EnglishPlurals);
        }

        static string Singular(string template, Dictionary<string, double> nums, Dictionary<string, string> plurals)
        {
            // Without numbers or text the template comes back as given.
            if (nums == null || string.IsNullOrEmpty(template)) return template;
            // Reference equality tells the Spanish table from the English one, which enables the
            // de rule.
            bool spanish = (object)plurals == (object)SpanishPlurals;
            return SlotNoun.Replace(template, m =>
            {
                double v;
                string slot = m.Groups[1].Value, noun = m.Groups[2].Value;
                // A slot without a usable number keeps its noun.
                if (!nums.TryGetValue(slot, out v) || double.IsNaN(v)) return m.Value;
                string singular;
                // The rounded value decides, so a value rounding to 1 or -1 turns "{x} minutos"
                // into "{x} minuto".
                if (Math.Abs(Rounded(slot, v)) == 1 && plurals.TryGetValue(noun, out singular)) return "{" + slot + "} " + singular;
                // Spanish says "millones de puntos", never "millones puntos".
                if (spanish && InMillions(slot, v) && noun != "de" && noun != "por") return "{" + slot + "} de " + noun;
                return m.Value;
            });
        }
    }
}
