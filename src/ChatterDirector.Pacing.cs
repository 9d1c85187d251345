using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using Random = System.Random;

namespace Veldalix
{
    /// <summary>
    /// Paces the radio and intercom talk of the crew and Mission Control.
    /// </summary>
    public partial class ChatterDirector
    {
        /// <summary>
        /// Who speaks an action group line: the kerbal the line names if that
        /// kerbal can speak, a pilot on an urgent line, else anyone who can
        /// speak, tourists last.
        /// </summary>
        KerbalVoice ActionSpeaker(ActionVoiceLine l, bool urgent)
        {
            var vs = host.roster.voices;
            // A named kerbal wins only if they are aboard and can speak. Otherwise the choice
            // falls through to the general pick.
            if (l.Speaker == "kerbal")
                for (int i = 0; i < vs.Count; i++)
                    if (vs[i] != null && vs[i].name == l.Kerbal && ActionCanSpeak(vs[i]))
                        return vs[i];
            if (urgent)
                for (int i = 0; i < vs.Count; i++)
                    if (vs[i] != null && vs[i].isPilot && ActionCanSpeak(vs[i]))
                        return vs[i];
            // The last speaker is passed in so the pick can favour someone else. When that finds
            // nobody, a second pass ignores both the last speaker and the tourist rule.
            KerbalVoice s = KerbalVoice.PickWithTrait(vs, null, host.roster.lastSpeaker, rng,
                x => ActionCanSpeak(x) && !x.persona.IsTourist);
            if (s == null)
                s = KerbalVoice.PickWithTrait(vs, null, null, rng, ActionCanSpeak);
            // Only the general picks update lastSpeaker. A named kerbal or the pilot on an urgent
            // line leaves it as it was.
            if (s != null) host.roster.lastSpeaker = s;
            return s;
        }

        /// <summary>One action group line: read with its reply, then spoken.</summary>
        void SpeakActionLine(Vessel v, ActionGroupDef def, ActionVoiceLine line, string what)
        {
            bool mc = line.IsMc;
            bool urgent = def.Urgent;
            // A crew line marked for the intercom is spoken there; every other
            // line goes on the radio. The runtime voice makes the sound.
            bool intercom = !mc && line.Intercom;
            // Mission Control lines have no crew speaker. A crew line with nobody able to speak is
            // given up silently.
            KerbalVoice sp = mc ? null : ActionSpeaker(line, urgent);
            if (!mc && sp == null) return;
            string sub = ActionVoiceDefaults.SpokenFor(line);
            PhraseEntry e = ActionEntry(def, mc, sub, line.Text);
            string kind = RuntimeDelivery.KindFor(mc ? "mc" : KindFor(sp), e.Band, e.Severity, e.Event);
            string who = mc ? "Mission Control" : sp.displayName + (intercom ? ", intercom" : ", radio");
            // A line with no known kind reads as missing, so it is refused the same way as a kind
            // whose voice is absent.
            string missing = kind != null ? RuntimeVoice.Missing(kind) : "no voice for this line";
            if (missing != null)
            {
                lastActionLine = what + ": no runtime voice";
                Log.WarnOnce("action-voice:" + kind,
                    "Action group voicelines need the runtime voice: " + missing);
                return;
            }
            // The time of the request is kept in the closure, so every staleness check measures
            // from the moment of asking.
            float asked = clock;
            actionAsked = clock;
            actionPending++;
            Log.Info("Action group " + what + ": \"" + line.Text + "\" (" + who + ")"
                + (line.Spanish.Length == 0 ? ", put into Spanish as \"" + e.Spanish + "\"" : string.Empty));
            // The answer is asked for at the same moment as the line, so both speech requests run
            // at once. It is null when Mission Control cannot answer.
            ActionReply reply = AskActionReply(def, McCanAnswer() ? ActionVoiceDefaults.Library.ReplyFor(line, rng) : null, what);
            Voice.Request(kind, sub, r =>
            {
                // The count is clamped at zero so a late or doubled callback cannot push it
                // negative.
                actionPending = Math.Max(0, actionPending - 1);
                if (r.clip == null)
                {
                    // A reply asked for alongside the line has to go when the line fails, so
                    // Mission Control never answers a line nobody heard.
                    DropActionReply(reply);
                    runtimeFailed++;
                    lastActionLine = what + ": speech failed";
                    Log.Info("Action group " + what + ": no sound, " + (r.error ?? "Piper gave no clip"));
                    return;
                }
                string drop;
                // Every check runs when the speech comes back, not when it was asked for, because
                // the flight may have moved on in the meantime. The first reason that applies is
                // the one logged.
                if (!host.CanStartAudio) drop = "the gate closed";
                else if (!ReferenceEquals(ActiveVessel, v)) drop = "another vessel is active";
                else if (clock - asked > ActionMaxRender) drop = "the speech took too long";
                else if (!ActionLineValid(line)) drop = "its speaker or the radio is gone";
                else if (sp != null && (!host.roster.voices.Contains(sp) || !ActionCanSpeak(sp)))
                    drop = sp.displayName + " cannot speak";
                else if (count + 8 > Capacity) drop = "the queue is full";
                else drop = null;
                if (drop != null)
                {
                    DropActionReply(reply);
                    // The clip is destroyed here, since no queue entry now holds it.
                    UnityEngine.Object.Destroy(r.clip);
                    lastActionLine = what + ": dropped, " + drop;
                    Log.Info("Action group " + what + ": line dropped, " + drop);
                    return;
                }
                PhraseClips.SetRuntimeClip(e, r.clip);
                runtimeOnly++;
                // The line goes stale after twelve seconds or once another
                // vessel is active.
                Func<bool> stale = () => clock - asked < ActionMaxAge && ReferenceEquals(ActiveVessel, v);
                // An urgent line interrupts the talk at once; a routine one
                // waits its turn.
                if (urgent) PreemptChatter(true);
                int n0 = count;
                float delay = urgent ? 0f : U(CauseMin, 0.25f);
                if (mc)
                    EnqueueMc(e.Folder, delay, e, null);
                else if (intercom)
                    QueueIntercomLine(sp, e, delay);
                else
                    EnqueueCrew(e.Folder, delay, 0f, sp, e, stale);
                // GuardQueued gets the count from before the line was queued, so it can find just
                // the items this call added.
                GuardQueued(n0, stale);
                // Mission Control's answer is queued only once the line is,
                // and only when its speech is ready.
                if (reply != null)
                {
                    // The answer gets three times the line's twelve-second window, because it
                    // plays after the line and may wait behind it.
                    reply.fresh = () => clock - asked < ActionMaxAge * 3f && ReferenceEquals(ActiveVessel, v);
                    reply.lineQueued = true;
                    // The answer is queued here only if its clip is already in hand. The path that
                    // delivers the clip later looks at lineQueued, so the answer can never go out
                    // before its line.
                    if (reply.clip != null) QueueActionReply(reply);
                }
                lastActionLine = what + ": " + who + (reply != null ? ", Mission Control answers" : string.Empty);
                Log.Info("Action group " + what + ": queued " + e.ClipKey + " \"" + r.spoken + "\"," +
                         " ready in " + r.queueToReadyMs.ToString("0") + " ms (Piper " + r.piperMs.ToString("0") + " ms)");
            });
        }

        /// <summary>
        /// An action group line to one named kerbal: an intercom click, the
        /// line on the intercom, and a closing click. Any chat already queued
        /// is dropped first.
        /// </summary>
        void QueueIntercomLine(KerbalVoice sp, PhraseEntry e, float delay)
        {
            // Intercom chat shares the queue with this line, so queued chat is dropped first and
            // cannot talk over it.
            if (HasChatItems())
                DropChat("an action group line");
            // The three items are a click, the line and a click. When they do not all fit, none
            // are queued, so a turn is never left half open.
            if (count + 3 > Capacity) return;
            // The speaker is made both sides of a forced one-line chat, so the intercom turn logic
            // treats it as its own conversation.
            chatA = chatB = sp;
            chatForced = true;
            chatStarted = false;
            lastChatClock = clock; // the gap between turns is timed from here
            chatLimit = 1f;
            Enqueue(UttKind.IntercomClick, null, delay, 0f, null);
            // The short delays put the click, the line and the closing click nearly back to back.
            // Enqueue can return null, so the entry is set only on a real item.
            Utterance ln = Enqueue(UttKind.IntercomLine, null, 0.04f, 0f, sp);
            if (ln != null) ln.entry = e;
            Enqueue(UttKind.IntercomClick, null, 0.1f, 0f, null);
        }

        /// <summary>True after a long quiet stretch of coasting.</summary>
        public bool QuietCoast { get { return quietTimer > Tu.quietCoastTime; } }
        /// <summary>Remembers what has been said recently.</summary>
        static SceneMemory Mem { get { return VeldalixAddon.LineMemory; } }
        /// <summary>Why the last event was picked.</summary>
        public string DominantCause { get; private set; }
        /// <summary>The controlling phase: a debug override if set, else blackout, else the classifier phase.</summary>
        public string CurrentPhase
        {
            get
            {
                // A debug phase overrides even blackout.
                if (!string.IsNullOrEmpty(forcePhase)) return forcePhase;
                if (host.blackout != null && host.blackout.state == BlackoutState.Blackout) return "blackout";
                return classifier.Current;
            }
        }
        /// <summary>The classifier's phase, ignoring debug overrides (debug readout).</summary>
        public string ClassifiedPhase { get { return classifier.Current; } }
        /// <summary>True while the current phase is blackout.</summary>
        public bool InBlackoutPhase { get { return CurrentPhase == "blackout"; } }
        /// <summary>The stress above which an intercom line in progress is cut off; the blackout phase has its own limit.</summary>
        float IntercomAbortLimit { get { return InBlackoutPhase ? Tu.blackoutIntercomMaxStress : Tu.intercomAbortStress; } }
        /// <summary>The body lines are picked for: the override if set, else the sampled body.</summary>
        string Body
        {
            get
            {
                if (!string.IsNullOrEmpty(bodyOverride)) return bodyOverride;
                // An empty sampled body falls back to the "generic" lines.
                return string.IsNullOrEmpty(host.sample.body) ? "generic" : host.sample.body;
            }
        }
        /// <summary>Slot-filled copy of a scene's lines.</summary>
        List<PhraseEntry> PlayLines(PhraseScene sc) { return PlayLines(sc, null); }
        List<PhraseEntry> PlayLines(PhraseScene sc, Func<int, IDictionary<string, string>> perLine)
        {
            List<PhraseEntry> raw = PlayLinesRaw(sc);
            bool needs = false;
            // The scan stops at the first line that has dialogue or a slot. A scene with none is
            // returned as the shared raw list without being copied.
            for (int i = 0; i < raw.Count && !needs; i++)
                needs = raw[i] != null && (raw[i].Dialogue != null || SubtitleSlots.NeedsFill(raw[i].English));
            if (!needs) return raw;
            List<string> missing = new List<string>();
            bool pickedName;
            var filled = SubtitleSlots.Fill(raw, PhraseClips.pools, SlotFlightValues(), perLine,
                (pool, vals) => Mem.TakeValue(pool, vals, rng), missing, SlotConditions(), RuntimeOn, NamesRecent, out pickedName, rtNames);
            if (pickedName) NameSaid();
            foreach (string m in missing) Log.Warn("Veldalix slot not filled: " + m);
            // Filled lines come back as new objects, so a reference check shows which subtitles
            // changed.
            for (int i = 0; i < filled.Count; i++)
                if (!ReferenceEquals(filled[i], raw[i])) Log.Info("Subtitle " + filled[i].ClipKey + ": " + filled[i].English);
            return filled;
        }
        /// <summary>The conditions a slot may depend on: phase, body, air, vessel and home.</summary>
        List<string> SlotConditions()
        {
            // A debug phase, when set, stands in for the current one.
            string phase = !string.IsNullOrEmpty(debugSlotPhase) ? debugSlotPhase : CurrentPhase;
            List<string> c = SubtitleSlots.ConditionsFor(phase, Body);
            // A body lookup that throws simply leaves out "air".
            try { if (AirAt(LineBody)) c.Add("air"); }
            catch (Exception) { }
            c.AddRange(VesselConditions());
            HomeConditions(c);
            return c;
        }

        /// <summary>Adds "stock" when home is Kerbin, and "kerbin" or "away" for
        /// where the line is said.</summary>
        void HomeConditions(List<string> c)
        {
            try
            {
                CelestialBody home = FlightGlobals.GetHomeBody();
                if (home == null) return;
                string homeName = Names.OfHome();
                if (homeName == "Kerbin") c.Add("stock");
                // A named preview body compares by name, another preview body
                // by key; otherwise the active vessel's body decides.
                bool atHome;
                if (!string.IsNullOrEmpty(bodyOverride) && !string.IsNullOrEmpty(bodyNameOverride))
                    atHome = bodyNameOverride == homeName;
                else if (!string.IsNullOrEmpty(bodyOverride) && bodyOverride != "generic")
                    atHome = bodyOverride == FlightPhase.BodyKey(home.bodyName);
                else
                {
                    Vessel active = ActiveVessel;
                    // With no active body the method returns before "kerbin" or "away" is set, and
                    // only "stock" may have been added.
                    if (active == null || active.mainBody == null) return;
                    atHome = ReferenceEquals(active.mainBody, home);
                }
                // Any "kerbin" or "away" added earlier by ConditionsFor is removed first, so
                // exactly one of them stays.
                c.Remove("kerbin"); c.Remove("away");
                c.Add(atHome ? "kerbin" : "away");
            }
            catch (Exception ex) { Log.Exception("Home conditions", ex); }
        }

        /// <summary>Conditions drawn from the active vessel's parts, cached for
        /// a few seconds per vessel.</summary>
        List<string> VesselConditions()
        {
            Vessel v = null;
            try { v = FlightGlobals.ActiveVessel; } catch (Exception) { }
            // The cache is tied to the vessel id and is good for five seconds. A null vessel
            // always rebuilds and caches an empty list under Guid.Empty.
            if (vesselConds != null && v != null && v.id == vesselCondsId
                && clock - vesselCondsAt < 5f)
                return vesselConds;
            var c = new List<string>();
            try
            {
                if (v != null) foreach (Part p in v.parts)
                {
                    if (p == null) continue;
                    foreach (PartModule m in p.Modules)
                    {
                        string cond = null;
                        if (m is ModuleDeployableSolarPanel) cond = "solar";
                        else if (m is ModuleDataTransmitter)
                        {
                            // Internal antennas are built into command parts, so only external
                            // ones count as "antenna".
                            if (((ModuleDataTransmitter)m).antennaType != AntennaType.INTERNAL) cond = "antenna";
                        }
                        else if (m is ModuleWheelBase)
                        {
                            if (((ModuleWheelBase)m).wheelType == WheelType.LEG) cond = "legs";
                        }
                        else if (m is RetractableLadder) cond = "ladder";
                        else if (m is ModuleDockingNode) cond = "docking";
                        else if (m is ModuleAblator) cond = "heatshield";
                        else if (m is ModuleParachute) cond = "chute";
                        else if (m is ModuleEngines) cond = "engine";
                        else if (m is ModuleRCS) cond = "rcs";
                        else if (m is CompoundParts.CModuleStrut) cond = "strut";
                        else if (m is ModuleCommand)
                        {
                            // A command part that needs no crew marks the vessel as a probe.
                            if (((ModuleCommand)m).minimumCrew == 0) cond = "probe";
                        }
                        else if (m is ModuleScienceExperiment) cond = SubtitleSlots.ExperimentCondition(((ModuleScienceExperiment)m).experimentID);
                        // Each condition appears once, however many parts carry it.
                        if (cond != null && !c.Contains(cond)) c.Add(cond);
                    }
                }
            }
            catch (Exception ex) { Log.Exception("Slot vessel conditions", ex); }
            // The cache is stored even after an exception, so a failed scan is not repeated for
            // five seconds.
            vesselConds = c;
            vesselCondsAt = clock;
            vesselCondsId = v != null ? v.id : Guid.Empty;
            return c;
        }
        static bool AirAt(CelestialBody b) { return b != null && b.atmosphere && !b.isStar; }
        /// <summary>Where the line was said from: the preview body when set, else the active vessel's body.</summary>
        CelestialBody LineBody
        {
            get
            {
                // The preview body is found by key. When no key matches, the active vessel's body
                // is used.
                if (!string.IsNullOrEmpty(bodyOverride) && bodyOverride != "generic")
                    foreach (CelestialBody b in FlightGlobals.Bodies)
                        if (b != null && FlightPhase.BodyKey(b.bodyName) == bodyOverride) return b;
                Vessel v = FlightGlobals.ActiveVessel;
                return v != null ? v.mainBody : null;
            }
        }
        /// <summary>
        /// Whether the scene can be spoken now: the many-crew guards on its
        /// wording for a lone kerbal, its runtime condition, and, when its
        /// subtitles hold {flight values}, that every one of them can be filled.
        /// </summary>
        bool SlotsOk(PhraseScene sc)
        {
            if (sc == null) return false;
            Vessel v = ActiveVessel;
            bool one = false;
            // Only a non-EVA vessel with exactly one crew counts as lone. A crew count that throws
            // counts as not lone.
            try { one = v != null && !v.isEVA && v.GetCrewCount() == 1; } catch (Exception) { }
            if (one) foreach (PhraseEntry e in sc.Lines)
            {
                // With one kerbal aboard, crew wording in the plural and Mission Control
                // addressing several people in Spanish would not fit, so the whole scene is
                // refused.
                if (e.Role == "crew" && Regex.IsMatch(e.English ?? string.Empty,
                    @"\b(we|us|our|ours|they|them|their|theirs|themselves|everyone|both of us|each other|one another)\b",
                    RegexOptions.IgnoreCase)) return false;
                if (e.Role == "crew" && Regex.IsMatch(e.Spanish ?? string.Empty,
                    @"\b(todos|todas|nosotros|nosotras|nos|nuestro|nuestra|nuestros|nuestras|ellos|ellas|ustedes|ambos|ambas|juntos|juntas|estamos|seguimos|tenemos|podemos|vamos|somos|hemos)\b",
                    RegexOptions.IgnoreCase)) return false;
                if (e.Role == "mc" && Regex.IsMatch(e.Spanish ?? string.Empty,
                    // Imperatives of vosotros: "preparad los motores" is right
                    // for a crew to the two of them and wrong for one kerbal.
                    @"\b(os|vosotros|vosotras|vuestro|vuestra|vuestros|vuestras|preparad|seguid|comprobad|apagad|frenad|mantened|mirad|guardad|intentad|revisad|esperad|avisad|bajad|subid|abrid|cerrad|haced|tened|poned|continuad|orientad|activad|soltad|agarrad|respirad|usad|escuchad|vigilad|recordad|pensad)\b",
                    RegexOptions.IgnoreCase)) return false;
            }
            // The first line's runtime condition governs the whole scene. It is checked by running
            // it as a one-row template that must fit the live numbers.
            string endcard = sc.Lines.Count > 0 ? sc.Lines[0].RuntimeWhen : null;
            if (!string.IsNullOrEmpty(endcard))
            {
                Vessel active = ActiveVessel;
                if (active == null) return false;

                Dictionary<string, double> numbers = new Dictionary<string, double>(System.StringComparer.Ordinal);
                Dictionary<string, string[]> names = new Dictionary<string, string[]>(System.StringComparer.Ordinal);
                string situation = SituationOf(active) ?? "other";
                CollectValues(active, situation, numbers, names, true);
                List<RuntimeTemplate> templates;
                List<string> lines = new List<string>();
                lines.Add("id\tkind\twhen\tspanish\tenglish");
                lines.Add("scene_condition\treport\t" + endcard + "\tHola.\tHello.");
                templates = RuntimeLines.Parse(lines, null);
                // No fitting template means the condition fails now.
                if (RuntimeLines.Fitting(templates, "report", situation, numbers, names).Count == 0) return false; }
            if (!sc.HasSlots) return true;
            var intercomNames = new Dictionary<string, string>
            {
                { "self", "a" },
                { "other", "b" }
            };
            Func<int, IDictionary<string, string>> pl = null;
            // Intercom scenes fill speaker slots from these fixed keys, so the check cannot fail
            // on crew names that are picked later.
            if (sc.IsIntercom)
            {
                pl = _ => intercomNames;
            }
            // Values and conditions are built once per clock tick and rebuilt sooner if the debug
            // phase, body or body name changes, because SlotsOk is called for many scenes in a
            // single tick.
            if (slotCacheClock != clock || slotCacheValues == null || slotCacheDebugPhase != debugSlotPhase
                || slotCacheBody != Body || slotCacheBodyName != bodyNameOverride)
            {
                slotCacheBody = Body;
                slotCacheBodyName = bodyNameOverride;
                slotCacheValues = SlotFlightValues();
                slotCacheConds = SlotConditions();
                slotCacheClock = clock;
                slotCacheDebugPhase = debugSlotPhase;
            }
            return SubtitleSlots.CanFill(PhraseClips.LinesFor(sc, Body), PhraseClips.pools,
                slotCacheValues, pl, slotCacheConds);
        }
        /// <summary>
        /// The live {flight values}: the base values, then runtime numbers and
        /// names not already set. Never null.
        /// </summary>
        Dictionary<string, string> SlotFlightValues()
        {
            Dictionary<string, string> vals = BaseFlightValues();
            Dictionary<string, double> numbers = RuntimeNumbers();
            if (numbers != null)
                foreach (KeyValuePair<string, double> number in numbers)
                    if (!vals.ContainsKey(number.Key)) vals[number.Key] = number.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            // Runtime names are added only while runtime numbers exist. The second element of each
            // name array is the one used.
            if (numbers != null && rtNames != null)
                foreach (var names in rtNames)
                    if (!vals.ContainsKey(names.Key) && names.Value != null && names.Value.Length > 1 && !string.IsNullOrEmpty(names.Value[1])) vals[names.Key] = names.Value[1];
            return vals;
        }

        Dictionary<string, string> BaseFlightValues()
        {
            string body = null, ship = null;
            double alt = double.NaN;
            try
            {
                Vessel v = FlightGlobals.ActiveVessel;
                if (v != null)
                {
                    double dEVA;
                    // On EVA the ship named is the nearby vessel, not the kerbal.
                    Vessel owner = v.isEVA ? ShipNear(v, out dEVA) : v;
                    ship = owner != null ? Names.Of(owner) : null;
                    alt = v.altitude;
                    body = Names.OfBody(v.mainBody);
                }
            }
            catch (Exception) { }
            // A preview body name wins. Otherwise the preview key is capitalised, so "duna"
            // becomes "Duna".
            if (!string.IsNullOrEmpty(bodyOverride) && !string.IsNullOrEmpty(bodyNameOverride)) body = bodyNameOverride;
            else if (!string.IsNullOrEmpty(bodyOverride) && bodyOverride != "generic")
                body = char.ToUpperInvariant(bodyOverride[0]) + bodyOverride.Substring(1);
            // This body is said with its article.
            if (body == "Mun") body = "the Mun";
            // In probe mode the probe's display name is passed along.
            string probe = null;
            try { if (host.probeMode) probe = host.ProbeDisplayName; } catch (Exception) { }
            var vals = SubtitleSlots.FlightValues(host.missionTime, VeldalixAddon.DayLength(), body, ship, alt, probe);
            // The body is set explicitly after FlightValues so the override and article always
            // win.
            if (!string.IsNullOrEmpty(body)) vals["body"] = body;
            string home = Names.OfHome();
            if (!string.IsNullOrEmpty(home)) vals["home"] = home;
            return vals;
        }

        /// <summary>
        /// The given entry as it will actually be spoken, with its {slots}
        /// filled the same way PlayLines fills them. Null unless exactly one
        /// line comes back.
        /// </summary>
        public PhraseEntry ResolveSpeechLine(PhraseEntry entry)
        {
            List<PhraseEntry> l = new List<PhraseEntry> { entry };
            bool pickedName;
            List<PhraseEntry> f = SubtitleSlots.Fill(l, PhraseClips.pools, SlotFlightValues(), null,
                (pool, options) => Mem.TakeValue(pool, options, rng), null, SlotConditions(), true, NamesRecent, out pickedName, rtNames);
            if (pickedName) NameSaid();
            return f.Count == 1 ? f[0] : null;
        }
        /// <summary>Lines of a scene before any slot filling.</summary>
        List<PhraseEntry> PlayLinesRaw(PhraseScene sc)
        {
            return PhraseClips.LinesFor(sc, Body);
        }

        float U(float lo, float hi) { return DcMath.Uniform(rng, lo, hi); }
        Tuning Tu { get { return host.settings.tuning; } }
        RadioProfile Profile { get { return host.profile ?? RadioProfiles.Get(RadioContext.Ship); } }

        // ==================================================================
        // Pacing - the radio
        // ==================================================================

        /// <summary>Items waiting or playing in the radio queue.</summary>
        public int QueueCount { get { return count; } }
        /// <summary>True during the hold-off.</summary>
        public bool Holding { get { return clock < holdUntil; } }

        /// <summary>
        /// Rolls a new wait before the next station check from Mission Control.
        /// </summary>
        public void ResetStationCheckTimer()
        {
            stationMcLeft = U(Tu.stationMcMin, Tu.stationMcMax);
        }
        /// <summary>
        /// Nothing queued and no voice playing: no crew, no callout, no
        /// Mission Control.
        /// </summary>
        public bool Idle
        {
            get
            {
                if (count > 0) return false;
                for (int i = 0; i < host.crew.Length; i++) if (host.crew[i].Busy) return false;
                if (host.calloutCh != null && host.calloutCh.Busy) return false;
                return !host.control.Busy;
            }
        }

        /// <summary>
        /// Any voice playing right now - not the bed, not static, not a key.
        /// </summary>
        public bool VoiceActive
        {
            get
            {
                for (int i = 0; i < host.crew.Length; i++) if (host.crew[i].Busy) return true;
                if (host.calloutCh != null && host.calloutCh.Busy) return true;
                return host.control.Busy;
            }
        }

        /// <summary>
        /// True when no voice is playing, the intercom is quiet and no
        /// countdown is running.
        /// </summary>
        public bool TelemetryMayStart
        {
            get { return !VoiceActive && !IntercomAudible && (host.countdown == null || !host.countdown.Running); }
        }
        /// <summary>Something is on the radio: a voice, a key, a probe beep, or
        /// static outside a blackout.</summary>
        public bool RadioAudible
        {
            get
            {
                for (int i = 0; i < host.crew.Length; i++) if (host.crew[i].Busy && !host.crew[i].intercom) return true;
                if (host.calloutCh != null && host.calloutCh.Busy) return true;
                if (host.control.Busy) return true;
                if (host.keyCh != null && host.keyCh.Busy) return true;
                if (host.probeMode && host.beep.Length > 1 && host.beep[1].Busy) return true;
                BlackoutState bs = host.blackout != null ? host.blackout.state : BlackoutState.Clear;
                return host.staticCh != null && host.staticCh.Busy && bs != BlackoutState.Static && bs != BlackoutState.Blackout;
            }
        }
        /// <summary>
        /// An intercom click, a crew intercom voice or a cabin beep is playing.
        /// </summary>
        public bool IntercomAudible
        {
            get
            {
                if (host.clickCh != null && host.clickCh.Busy) return true;
                for (int i = 0; i < host.crew.Length; i++) if (host.crew[i].Busy && host.crew[i].intercom) return true;
                // Once the cabin beep finishes, its channel is forgotten so later calls skip it.
                if (cabinBeepCh != null)
                {
                    if (cabinBeepCh.Busy) return true;
                    cabinBeepCh = null;
                }
                return false;
            }
        }

        /// <summary>True while anything is queued, playing, held or pending, or
        /// an intercom turn holds the air.</summary>
        public bool AirBusy { get { return !Idle || Holding || calloutPending || IntercomTurnOpen || ChatHoldsAir; } }
        /// <summary>An intercom turn is playing, or a started turn is still at the head of the queue.</summary>
        public bool IntercomTurnOpen { get { return IntercomAudible || (chatStarted && HeadInOpenTurn()); } }
        /// <summary>A crew intercom line or cabin beep is queued behind the head.</summary>
        bool LineFollowsHead()
        {
            for (int k = 1; k < count; k++)
            {
                // The queue is a ring buffer, so item k after the head sits at (head + k) modulo
                // Capacity.
                UttKind kind = queue[(head + k) % Capacity].who;
                if (kind == UttKind.IntercomLine || kind == UttKind.CabinBeep) return true;
            }
            return false;
        }
        /// <summary>The head opens a turn that still has a line or a beep behind it.</summary>
        bool HeadOpensTurn() { return count > 0 && queue[head].who == UttKind.IntercomClick && LineFollowsHead(); }
        /// <summary>The head is inside an open turn: a beep, the line itself, or a closing click.</summary>
        bool HeadInOpenTurn()
        {
            if (count == 0) return false;
            UttKind k = queue[head].who;
            // A click with no line or beep behind it is the closing click, so the turn is still
            // open.
            return k == UttKind.IntercomLine || k == UttKind.CabinBeep || (k == UttKind.IntercomClick && !LineFollowsHead());
        }
        bool IntercomMayStartNow
        {
            get
            {
                // A silent or disabled radio reports -1, meaning no radio event is coming.
                float until = radioSilent || !host.settings.radioEnabled ? -1f : TimeToNext;
                // A negative start means the intercom is not waiting, so its wait counts as zero.
                float wait = intercomWaitStart < 0f ? 0f : clock - intercomWaitStart;
                return AirRules.IntercomMayStart(RadioAudible, HasRadioItems(), Holding || calloutPending,
                    clock - lastRadioClock, until, wait);
            }
        }
        /// <summary>An intercom conversation is queued or playing.</summary>
        public bool ChatHoldsAir { get { return AirRules.ChatHoldsAir(chatStarted, HasChatItems(), IntercomAudible); } }
        /// <summary>Seconds until the next radio event could roll, or -1 if it never will.</summary>
        public float TimeToNext
        {
            get
            {
                if (radioSilent) return -1f;
                // The remaining progress times the interval gives seconds. With target 1.2,
                // progress 0.7 and interval 20 that is 10 s, plus any hold-off.
                float wait = Math.Max(0f, target - progress) * currentInterval;
                return wait + Math.Max(0f, holdoff);
            }
        }
        /// <summary>
        /// Seconds until the next intercom chat might open, or -1 if it never
        /// will.
        /// </summary>
        public float IntercomTimeToNext
        {
            get
            {
                return intercomEligible
                    ? Math.Max(0f, intercomTarget - intercomProgress) * intercomInterval + Math.Max(0f, holdoff)
                    : -1f;
            }
        }

        /// <summary>Back to a silent radio: no queue, no carrier, nobody talking.</summary>
        public void HardReset()
        {
            // Raising the generation makes any pending probe context callback see that it is
            // stale.
            probeContextGeneration++;
            probeContextPending = false;
            carrierRunning = false;
            head = 0; count = 0;
            chatA = chatB = null; abortChat = false;
            // The next target is rolled between 0.6 and 1.4 so events do not fall on a fixed beat.
            progress = 0; target = U(0.6f, 1.4f);
            lastChannel = null; lastEndClock = -1f;
            radioSilent = false; mcBlackout = false; staticChop = false; intercomProgress = 0f; intercomWaitStart = -1f; intercomTarget = U(0.6f, 1.4f);
            holdUntil = -1f; chatStarted = false; DropPendingCallout("reset");
            // The last-activity clocks are set far in the past, so any gap check passes at once.
            lastRadioClock = lastChatClock = -1e9f;
            ResetFinalCall();
        }

        /// <summary>
        /// Fresh pacing and talk state for a new vessel; what described the
        /// previous flight is dropped. An EVA hop keeps the science batch.
        /// </summary>
        public void ResetPacing(bool evaHop = false)
        {
            probeContextGeneration++;
            probeContextPending = false;
            pendingProbeScience = null;
            receivedSubjects.Clear(); receivedPoints.Clear(); probeMeasurements.Clear();
            // Escalation is decayed fully instead of being left to carry into the new vessel.
            cool.Clear(); bucket = null; lastPanic = -1e9f; esc.Decay(1f, 0f);
            lastSceneId = null; probeRepeat.Clear(); causeSaid.Clear(); stressSaid.Clear(); calmSaid.Clear();
            classifier.Reset(); ResetEventsForVessel(evaHop);
            if (!evaHop) sciBatch = null;
            wasProbeMode = false; // the next probe declaration is a transition of its own
        }

        /// <summary>Called by the host when the gate reopens.</summary>
        public void OnGateOpened()
        {
            HardReset();
            wasStation = false;
            holdoff = U(Tu.reopenDelayMin, Tu.reopenDelayMax);
        }
        /// <summary>Called by the host when the gate reopens after a warp.</summary>
        public void OnGateOpenedAfterWarp()
        {
            HardReset();
            holdoff = Tu.warpEndHoldoff;
        }

        /// <summary>Drops all radio traffic. Crew speech is left alone.</summary>
        public void ClearQueue()
        {
            head = 0; count = 0;
            chatA = chatB = null; abortChat = false;
            chatForced = false; chatStarted = false;
            if (host.controlBed != null) host.controlBed.FadeOutOnce(0.25f);
            if (host.crewBed != null) host.crewBed.FadeOutOnce(0.25f);
            DropPendingCallout("queue cleared");
        }

        /// <summary>A single Mission Control line that is not a question.</summary>
        internal static bool IsMcAck(PhraseScene x)
        {
            if (x.Lines.Count != 1 || x.McLines != 1) return false;
            string s = x.Lines[0].English ?? string.Empty;
            return !s.TrimEnd().EndsWith("?");
        }
        /// <summary>Keeps the items that pass, in order. Returns how many were kept.</summary>
        int KeepOnly(Predicate<Utterance> keep)
        {
            // A stable partition keeps the order of the kept items. The dropped ones are moved
            // behind them in the ring.
            int keptCount = AirRules.StablePartitionRing(queue, head, count, keep, scratch);
            for (int i = keptCount; i < count; i++)
            {
                Utterance dropped = queue[(head + i) % Capacity];
                if (IsReplyLine(dropped.entry))
                    Log.Info("Runtime voice: " + dropped.entry.ClipKey + " dropped with the radio queue");
                // Dropped slots stay in the array, so their references are cleared.
                dropped.speaker = null;
                dropped.entry = null; // never pin the scene tree
            }
            count = keptCount;
            return keptCount;
        }
        /// <summary>Forgets the current intercom chat.</summary>
        void ResetChat()
        {
            chatA = chatB = null; abortChat = false; chatForced = false; chatStarted = false;
        }
        /// <summary>Clears the radio queue; when nothing is kept, the chat resets too.</summary>
        public void ClearRadioQueue() { if (KeepOnly(ChatFirst) == 0) ResetChat(); }
        void DropChat(string why)
        {
            int n = count;
            // Only radio items stay, so every chat item goes.
            KeepOnly(RadioFirst);
            ResetChat();
            Log.Debug("Intercom chat dropped (" + why + "), " + (n - count) + " item(s)");
        }
        bool HasRadioItems()
        {
            for (int i = 0; i < count; i++)
                if (!IsChatItem(queue[(head + i) % Capacity].who)) return true;
            return false;
        }
        static bool IsMcItem(UttKind k)
        {
            return k == UttKind.ControlLine || k == UttKind.ControlFx || k == UttKind.BedStart || k == UttKind.StaticBurst;
        }
        bool HasMcItems()
        {
            for (int i = 0; i < count; i++)
                if (IsMcItem(queue[(head + i) % Capacity].who)) return true;
            return false;
        }
        /// <summary>A queued line that addresses Mission Control.</summary>
        bool HasControlCalls()
        {
            for (int i = 0; i < count; i++)
                if (queue[(head + i) % Capacity].who == UttKind.CrewLine && AddressesControl(queue[(head + i) % Capacity].entry)) return true;
            return false;
        }
        /// <summary>Drop everything queued for the radio that came from Mission
        /// Control, or that addresses it, while the link is gone.</summary>
        public void DropMcItems()
        {
            int n = count;
            KeepOnly(x => !IsMcItem(x.who) && !(x.who == UttKind.CrewLine && AddressesControl(x.entry)));
            if (n != count) Log.Debug("Blackout: " + (n - count) + " Mission Control item(s) dropped");
        }
        bool McUnreachable
        {
            get
            {
                // In probe mode the link does not hang on the signal.
                return mcBlackout || (!host.probeMode && !host.signal.connected);
            }
        }
        bool BlackoutOk(PhraseScene sc)
        {
            if (!McUnreachable) return true;
            // Without Mission Control, a scene with no lines or any Mission Control line cannot
            // play.
            if (sc.Lines.Count == 0 || sc.McLines > 0) return false;
            for (int i = 0; i < sc.Lines.Count; i++)
                if (AddressesControl(sc.Lines[i])) return false;
            return true;
        }
        internal static bool AddressesControl(PhraseEntry e)
        {
            // Only the whole word "Control", matching case, counts as addressing Mission Control.
            return e != null && e.English != null && Regex.IsMatch(e.English, @"\bControl\b");
        }
        /// <summary>An intercom chat item is queued.</summary>
        bool HasChatItems()
        {
            for (int i = 0; i < count; i++)
                if (IsChatItem(queue[(head + i) % Capacity].who)) return true;
            return false;
        }

        /// <summary>
        /// True when the subtitle hold is over and the previous line has
        /// ended or run past its length.
        /// </summary>
        bool PrevDone()
        {
            // A subtitle hold blocks the next line even after the audio has ended.
            if (clock < subtitleHoldUntil) return false;
            if (lastChannel == null) return true;
            if (!lastChannel.Busy) return true;
            // A channel that stays busy over half a second past the line's length is taken as
            // done, so a stuck channel cannot stall the queue.
            return clock - lastStartClock > lastDuration + 0.5f;
        }
    }
}
