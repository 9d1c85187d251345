/*
 * Drives three kinds of talk from the director's tick: a welcome-home scene for a vessel that has
 * been to space, events offered by other mods, and short probe exchanges built from context facts.
 * OfferModEvent checks a mod event, filters its values and puts it in modQueue. ModTick takes one
 * event only when the air is idle, and PlayMod voices it as a crew chat or a Mission Control line.
 * ContextExchange picks a template or falls back to given text, then requests one voice clip per
 * spoken line; the exchange is queued only when the last clip arrives and nothing has changed.
 * Facts such as "stressed" are keyed per vessel and kept in the probe history when there is one,
 * or else in a session set.
 */
using System;
using System.Collections.Generic;

namespace Veldalix {
    public partial class ChatterDirector {
        /// <summary>
        /// Plays the welcome-home scene at most once per vessel id, after the vessel has been to
        /// space and then rests long enough at the home body. homeRest is one shared timer that
        /// goes back to zero whenever the rest rule fails.
        /// </summary>
        private void HomeTick(Vessel v, Vessel.Situations sit, float dt) {
            CelestialBody home;
            CelestialBody body = v.mainBody;
            // If the home body lookup throws, the tick is skipped and the rest timer is left as it
            // was.
            try { home = FlightGlobals.GetHomeBody(); } catch (Exception) { return; }
            if (body == null || home == null) return;
            // At home is decided by reference identity with the home body object, not by comparing
            // names.
            bool atHome = object.ReferenceEquals(body, home);
            // Any one of these counts as space: being away from home, orbiting, escaping, or
            // flying above the atmosphere of a body that has one. spaceSeen only grows here, so a
            // later landing stays eligible.
            if (!atHome || sit == Vessel.Situations.ORBITING || sit == Vessel.Situations.ESCAPING
                || (body.atmosphere && v.altitude > body.atmosphereDepth)) spaceSeen.Add(v.id);
            // A vessel that has been welcomed, or whose welcome was dropped, is never looked at
            // again.
            if (homeSaid.Contains(v.id)) return;
            bool touching = sit == Vessel.Situations.LANDED || sit == Vessel.Situations.SPLASHED;
            double srf;
            // Reading the surface speed may throw; NaN is passed on so the rest rule makes the
            // call.
            try { srf = v.srfSpeed; } catch (Exception) { srf = Double.NaN; }
            // A single failing tick restarts the count, so the rest must be continuous for
            // HomeRestTime seconds.
            if (!PacingRules.HomeRest(spaceSeen.Contains(v.id), atHome, touching, srf, HomeRestSpeed)) {
                homeRest = 0f; return;
            }
            homeRest += dt;
            if (homeRest < HomeRestTime) return;
            // After HomeRestTime the scene waits up to HomeMaxWait more seconds for free launch
            // air. With HomeRestTime 5 and HomeMaxWait 20, a radio still busy at 25.1 s marks the
            // vessel as said and drops the welcome, so it never waits forever.
            if (homeRest > HomeRestTime + HomeMaxWait) { homeSaid.Add(v.id); Log.Info("Welcome home dropped: no free radio"); return; }
            if (!LaunchAirFree) return;
            // Marked before playing, so a scene that finds no fit is not retried on later ticks.
            homeSaid.Add(v.id);
            PlayLaunchScene("welcome_home", U(0.5f, 1.5f));
        }
        /// <summary>
        /// Picks a scene for the event with no extra filters and queues it on the radio after the
        /// delay. The log line tells whether a scene was queued.
        /// </summary>
        private void PlayLaunchScene(string ev, float delay) {
            PhraseScene scene = PickScene(ev, null, null);
            bool ok = EnqueueRadioScene(scene, null, delay);
            Log.Info("Exchange " + ev + (ok ? ": " + scene.Id + " queued" : ": no fitting scene"));
        }
        /// <summary>
        /// Keeps only the five newest mod notes, newest first at index 0.
        /// </summary>
        private void NoteMod(string line) {
            modLog.Insert(0, line);
            while (modLog.Count > 5) modLog.RemoveAt(modLog.Count - 1);
        }
        /// <summary>
        /// Logs each id and reason pair only the first time, but always records a note. The reason
        /// is returned so callers can hand it straight back as the refusal text.
        /// </summary>
        private string ModDrop(string id, string why) {
            if (modDropSaid.Add(id + "|" + why)) Log.Info("Mod event " + id + " dropped: " + why);
            NoteMod(id + ": dropped, " + why);
            return why;
        }
        /// <summary>
        /// Entry point for other mods: returns null when the event is accepted, or else the reason
        /// it was dropped. Checks run in this order: id format, the id is not already the topic of
        /// a registered row, not muted, lines loaded, an active vessel exists, and the speaker or
        /// vessel is near. Only after that are the values filtered and the event offered to the
        /// queue.
        /// </summary>
        public string OfferModEvent(string id, Vessel vessel, ProtoCrewMember kerbal,
                                    IDictionary<string, double> numbers, IDictionary<string, string> names) {
            if (!ModEvents.ValidId(id)) return ModDrop(id ?? "(null)", "the id is not mod.event (a-z 0-9 _)");
            RuntimeTemplate by = RuntimeLines.RegisteredTopic(PhraseClips.runtimeTemplates, id);
            // The article is "an" only for the experiment kind, and "a" for every other kind.
            if (by != null) return ModDrop(id, "it is the topic of " + (by.Kind == "experiment" ? "an " : "a ")
                + by.Kind + " row, its lines play on that moment itself");
            if (PhraseClips.MutedEvent(id)) return ModDrop(id, "the player muted the lines of this mod");
            ModEventInfo info = ModEvents.Info(PhraseClips.runtimeTemplates, id);
            if (!info.HasLines) return ModDrop(id, "no lines for it are loaded");
            Vessel active = ActiveVessel;
            if (active == null) return ModDrop(id, "no active vessel");
            ModData d = new ModData();
            // A named kerbal must resolve to a roster voice, and only that voice's name is kept,
            // so PlayMod looks it up again at play time. With no kerbal given, a vessel other than
            // the active one must carry a voice or a radio contact.
            if (kerbal != null) {
                KerbalVoice voice = host.roster.Find(kerbal.name);
                if (voice == null) return ModDrop(id, "the kerbal is not aboard or nearby");
                d.kerbal = voice.name;
            } else if (vessel != null && vessel.id != active.id
                && !host.roster.voices.Exists(k => k.vesselId == vessel.id)
                && !host.roster.radio.Exists(k => k.vesselId == vessel.id))
                return ModDrop(id, "the vessel is not the active one or nearby");
            // Number values whose keys fail the slot check are skipped, each one logged once. NaN
            // and infinite values are skipped silently.
            if (numbers != null) foreach (KeyValuePair<string, double> kv in numbers) {
                if (!Slots.IsModSlot(kv.Key)) { IgnoredValue(id, kv.Key); continue; }
                if (Double.IsNaN(kv.Value) || Double.IsInfinity(kv.Value)) continue;
                d.nums[kv.Key] = kv.Value;
            }
            if (names != null) foreach (KeyValuePair<string, string> kv in names) {
                if (!Slots.IsModSlot(kv.Key)) { IgnoredValue(id, kv.Key); continue; }
                // A value that SplitName cannot split, or whose spoken part VesselSpeakable
                // rejects, is skipped. The stored pair is the respelled spoken form first and the
                // cleaned display form second.
                string[] name = ModEvents.SplitName(kv.Value);
                if (name == null) continue;
                string said = RuntimeLines.VesselSpeakable(name[1]);
                if (said == null) continue;
                d.names[kv.Key] = new string[] { RuntimeSpeech.Respell(said), RuntimeLines.CleanName(name[0]) };
            }
            // The queue weighs priority and cooldown against the clock and returns a refusal
            // string, or null when it takes the event.
            string refusal = modQueue.Offer(id, info.Priority, info.Cooldown, clock, d);
            if (refusal != null) return ModDrop(id, refusal);
            Log.Info("Mod event " + id + " accepted (" + modQueue.Count + " waiting)");
            return null;
        }
        /// <summary>
        /// Logs an ignored value key only once for each event id and key.
        /// </summary>
        private void IgnoredValue(string id, string key) {
            if (modDropSaid.Add(id + "|value " + key))
                Log.Info("Mod event " + id + ": value " + key + " ignored, a mod value starts with x_");
        }
        public bool ModWaiting(string prefix) { return modQueue.Waiting(prefix); }
        /// <summary>
        /// Returns false for a null id or when the queue holds nothing it can cancel under that id.
        /// </summary>
        public bool CancelModEvent(string id) {
            if (id == null || !modQueue.Cancel(id)) return false;
            Log.Info("Mod event " + id + " cancelled by its mod");
            NoteMod(id + ": cancelled");
            return true;
        }
        /// <summary>
        /// Starts at most one mod event per tick. It needs a non-empty queue, audio able to start,
        /// no radio silence, no hold, no pending runtime chat, no radio or chat items waiting, and
        /// an idle director.
        /// </summary>
        private void ModTick() {
            if (modQueue.Count == 0 || !host.CanStartAudio || radioSilent || Holding
                || runtimeChatPending) return;
            if (HasRadioItems() || HasChatItems() || !Idle) return;
            float stress = host.stress.stress; Tuning t = Tu;
            // Stress is mapped to a queue rank: below burstBand gives 0, below 0.85 gives 2, and
            // anything higher gives 3. So stress 0.9 yields rank 3, and rank 1 is never passed
            // from here.
            int rank = stress < t.burstBand ? 0 : (stress < 0.85f ? 2 : 3);
            // LastAny is saved before Take so that Undo can restore the queue's timing if nothing
            // gets played.
            double undone = modQueue.LastAny;
            ModEventQueue.Entry entry = modQueue.Take(clock, rank);
            if (entry == null) return;
            string played = PlayMod(entry.Id, (ModData)entry.Data);
            if (played == null) {
                // Puts the entry back with its earlier timing, so the event can be tried again on
                // a later tick.
                modQueue.Undo(entry, undone);
                ModDrop(entry.Id, "nothing fits now");
                return;
            }
            Log.Info("Mod event " + entry.Id + ": " + played);
            NoteMod(entry.Id + ": " + played);
        }
        /// <summary>
        /// Returns a short text naming what was queued, or null when nothing fits. A named kerbal
        /// who cannot chat is not replaced by anyone. Only events with no named kerbal fall back to
        /// a rested crew member.
        /// </summary>
        private string PlayMod(string id, ModData d) {
            ModEventInfo info = ModEvents.Info(PhraseClips.runtimeTemplates, id);
            KerbalVoice k = d.kerbal != null ? host.roster.Find(d.kerbal) : null;
            bool namedCrew = d.kerbal != null;
            if (k != null && !CanChat(k)) k = null;
            if (k == null && !namedCrew) k = PickRested();
            // The Mission Control route needs Mission Control reachable, a connected signal and
            // the radio enabled.
            bool mcOk = !McUnreachable && host.signal.connected && host.settings.radioEnabled;
            // With the runtime voice off, lines still queue, but only as subtitles.
            bool text = !RuntimeOn;
            bool chatOk = info.HasChat && info.Who != "mc" && k != null;
            bool mcOkNow = info.HasMc && info.Who != "crew" && mcOk;
            // When both routes are open, chat goes first with probability ModChatShare; otherwise
            // Mission Control goes first. For example, with a share of 0.4 and a roll of 0.3, chat
            // is tried first and Mission Control becomes the fallback.
            bool chatFirst = chatOk && (!mcOkNow || rng.NextDouble() < ModChatShare);
            string mark = text ? " (subtitles, the runtime voice is off)" : string.Empty;
            if (chatFirst && ModChat(id, k, d, text)) return "event chat" + mark;
            if (mcOkNow && ModMc(id, k, d, text)) return "Mission Control line" + mark;
            // The chat fallback runs only when chat was not already tried first.
            if (!chatFirst && chatOk && ModChat(id, k, d, text)) return "event chat" + mark;
            return null;
        }
        /// <summary>
        /// Tries a chat with the speaker's partner first. If that fails and a partner existed, it
        /// tries again with the speaker alone.
        /// </summary>
        private bool ModChat(string id, KerbalVoice k, ModData d, bool text) {
            KerbalVoice other = PartnerOf(k);
            return EventChat(id, k, other, d.names, null, d.nums, text)
                || (other != null && EventChat(id, k, null, d.names, null, d.nums, text));
        }
        /// <summary>
        /// Builds the vessel's own values, then lays the mod's values on top, so mod keys win when
        /// names collide. runtimeTopic, runtimeTextOnly and reportKerbal are set only for the
        /// QueueKind call, and the finally block clears them even if it throws.
        /// </summary>
        private bool ModMc(string id, KerbalVoice k, ModData d, bool text) {
            Vessel v = ActiveVessel;
            if (v == null) return false;
            string situation = SituationOf(v) ?? "other";
            Dictionary<string, double> values = new Dictionary<string, double>();
            Dictionary<string, string[]> names = new Dictionary<string, string[]>();
            CollectValues(v, situation, values, names, false);
            foreach (KeyValuePair<string, double> kv in d.nums) values[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, string[]> kv in d.names) names[kv.Key] = kv.Value;
            string[] first = k != null ? FirstNames(k) : null;
            if (first != null) {
                // The "kerbal" name slot is replaced by the speaker's first names, even if the mod
                // supplied one.
                names["kerbal"] = first;
                reportKerbal = k;
            }
            runtimeTopic = id;
            runtimeTextOnly = text;
            try {
                return QueueKind("event", situation, values, names, U(0.2f, 0.5f), false, ModReplyChance);
            } finally {
                runtimeTopic = null;
                runtimeTextOnly = false;
                reportKerbal = null;
            }
        }
        /// <summary>
        /// Queues a radio open, the subtitle line, an optional roger beep and a radio close. It
        /// demands room for all four even when the beep is skipped, and queues nothing at all when
        /// there is no room.
        /// </summary>
        private void QueueSubtitle(KerbalVoice sp, PhraseEntry e, float delay) {
            if (count + 4 > Capacity) return;
            Enqueue(UttKind.RadioOpen, null, delay, 0f, null);
            Utterance u = Enqueue(UttKind.SubtitleLine, null, CauseMin, 0f, sp);
            if (u != null) u.entry = e;
            if (sp != null && host.settings.rogerBeep) Enqueue(UttKind.RogerBeep, null, 0.04f, 0f, null);
            Enqueue(UttKind.RadioClose, null, 0.02f, 0f, null);
        }
        private bool QueueSubtitleChat(KerbalVoice a, KerbalVoice b, List<PhraseEntry> entries, bool radio) {
            // Capacity is checked for the whole chat up front, so a chat is never queued halfway.
            // Speakers alternate a, b, a and so on. The first line waits a random 0.2 to 0.6
            // seconds, and each later line uses the stress-based reply delay.
            if (count + 4 * entries.Count > Capacity) return false;
            for (int i = 0; i < entries.Count; i++)
                QueueSubtitle(i % 2 == 0 ? a : b, entries[i], i == 0 ? U(0.2f, 0.6f)
                    : LocalResponseDelay(host.stress.stress));
            return true;
        }
        /// <summary>
        /// Fills every x_ placeholder in the templates triggered by the id, and in reply rows that
        /// have targets, with dummy values. A key that some check tests gets the number 3, and any
        /// other key gets the name "Test". The first value set for a key wins. The event then plays
        /// directly, without the queue or OfferModEvent's checks.
        /// </summary>
        public string TestModEvent(string id) {
            ModData d = new ModData { kerbal = host.roster.Own != null ? host.roster.Own.name : null };
            foreach (RuntimeTemplate t in PhraseClips.runtimeTemplates) {
                if (!t.On.Contains(id) && !(t.Kind == "reply" && t.To.Count > 0)) continue;
                foreach (string[] v in t.Versions)
                    foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                        v[1], "\\{(x_[a-z0-9_]+)\\}")) {
                        string key = m.Groups[1].Value;
                        if (d.nums.ContainsKey(key) || d.names.ContainsKey(key)) continue;
                        if (t.Checks.Exists(c => c.Key == key)) d.nums[key] = 3;
                        else d.names[key] = new string[] { RuntimeSpeech.Respell("Test"), "Test" };
                    }
            }
            string played = PlayMod(id, d);
            NoteMod(id + ": test, " + (played ?? "nothing fits now"));
            Log.Info("Mod event " + id + " test: " + (played ?? "nothing fits now"));
            return played ?? "nothing fits now";
        }

        /// <summary>
        /// Prefixes the key with the active vessel id, or with NoCause when there is no vessel, so
        /// facts stay separate per vessel.
        /// </summary>
        private string Fact(string key) {
            Vessel v = ActiveVessel;
            return (v != null ? v.id.ToString() : NoCause) + ":" + key;
        }
        /// <summary>
        /// Reads from the current probe history when one exists, and otherwise from the session
        /// set.
        /// </summary>
        private bool Known(string key) {
            return ProbeHistory.Current != null ? ProbeHistory.Current.Has(Fact(key))
                : sessionFacts.Contains(Fact(key));
        }
        private void Remember(string key) {
            if (ProbeHistory.Current != null) ProbeHistory.Current.Remember(Fact(key));
            else sessionFacts.Add(Fact(key));
        }
        /// <summary>
        /// On a vessel change, topic timings are cleared and the context clock restarts. Each tick
        /// then records low power, lost link and tension, clearing the opposite fact each time. It
        /// also tracks when calm began, tries a relief exchange, flushes receipts and plays any
        /// science batch still pending.
        /// </summary>
        private void ProbeContextTick() {
            Vessel v = ActiveVessel;
            if (v == null) return;
            if (contextVessel != v.id) { contextVessel = v.id; probeTopics.Clear(); probeContextAt = clock; }
            double charge = ResourcePercent(v, "ElectricCharge");
            // Charge below 15 percent counts as low power.
            if (charge < 15) { Remember("low-power"); Forget("power-recovered"); }
            if (!ProbeLink) { Remember("out-of-contact"); Forget("contact-returned"); }
            // Tension sets the calm start back to -1. Calm time is stamped only on the first calm
            // tick after that.
            if (ProbeTense) { Remember("stressed"); Forget("relieved"); probeCalmSince = -1f; }
            else if (probeCalmSince < 0f) probeCalmSince = clock;
            TryProbeRelief();
            FlushProbeReceipts();
            // A science batch still unplayed 30 seconds after it arrived is dropped.
            if (pendingProbeScience != null && clock - pendingProbeScienceAt > 30f) pendingProbeScience = null;
            if (pendingProbeScience != null && AirFree && !probeContextPending) {
                SciBatch b = pendingProbeScience; pendingProbeScience = null;
                // sciSentNow is swapped for the batch's amount only during the call, and finally
                // restores it. Only the first subject and amount are passed, along with the whole
                // batch.
                double was = sciSentNow; sciSentNow = b.dataSent;
                try { ProbeScience(b.subjects[0], b.amounts[0], b.body, b); } finally { sciSentNow = was; }
            }
        }
        private void TryProbeRelief() {
            // Relief needs calm for at least ProbeReliefCalm seconds and at most one try every
            // ProbeReliefRetry seconds. It happens once per stressed spell, because it needs
            // "stressed" known and "relieved" not yet known.
            if (probeCalmSince < 0f || clock - probeCalmSince < ProbeReliefCalm || clock - probeReliefTryAt < ProbeReliefRetry) return;
            if (!host.settings.runtimeReports || !host.settings.probeStressTalk
                || !Known("stressed") || Known("relieved")) return;
            if (!AirFree || probeContextPending) return;
            // The try is stamped before the vessel check and the exchange itself, so a failed
            // attempt still waits a full retry gap.
            probeReliefTryAt = clock;
            Vessel v = ActiveVessel; if (v == null) return;
            Dictionary<string, double> nums = new Dictionary<string, double>();
            Dictionary<string, string[]> names = new Dictionary<string, string[]>();
            CollectValues(v, SituationOf(v) ?? "other", nums, names, true);
            names["probe"] = new string[] { RuntimeSpeech.Respell(host.ProbeDisplayName), host.ProbeDisplayName };
            // valid drops the exchange if tension returns before it plays. committed records
            // "relieved" only once the exchange is actually queued.
            if (ContextExchange("relief", "Todo más tranquilo, {probe}. Buen trabajo.",
                "Things have settled down, {probe}. Good work.", ProbeContext.Mood("relief"), nums, names, false, null, null, null,
                () => !ProbeTense, () => Remember("relieved"))) {
                Log.Info("Probe relief exchange queued");
            }
        }
        private void Forget(string key) {
            // Removes the fact from the probe history when there is one, and always from the
            // session set as well.
            if (ProbeHistory.Current != null) ProbeHistory.Current.Forget(Fact(key));
            sessionFacts.Remove(Fact(key));
        }
        private bool TopicReady(string topic) {
            float at;
            // A topic is ready if it has never played, or last played more than ReportMin seconds
            // ago.
            return !probeTopics.TryGetValue(topic, out at) || clock - at > ReportMin;
        }
        private static bool SeriousPhaseTopic(string topic, bool stressTalk) {
            // In a serious flight phase, only stress talk, spin, power, relief and science topics
            // are allowed.
            return stressTalk || topic == "spin" || topic == "power" || topic == "relief" || topic.StartsWith("science", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns true once the voice requests are sent, not once the lines are queued; queuing
        /// happens in the callback after every clip has arrived. es and en are fallback texts that
        /// a chosen template can replace.
        /// </summary>
        private bool ContextExchange(string topic, string es, string en, string mood,
                                     Dictionary<string, double> nums, Dictionary<string, string[]> names,
                                     bool hail, string followEs = null, string followEn = null,
                                     KerbalVoice crew = null, Func<bool> valid = null, Action committed = null,
                                     string stressCause = null, string band = "calm") {
            bool onCrew = crew != null;
            bool stressTalk = stressCause != null;
            // Without crew, a hail is never used in station mode.
            if (!onCrew && hail && host.stationMode) return false;
            string stressId = "probe_stress_" + stressCause;
            // Stress talk is gated by the repeat tracker, and other topics by TopicReady. Either
            // way, the queue must be empty, because count has to be 0.
            if (!RuntimeOn || probeContextPending || (stressTalk
                ? !probeRepeat.Allowed(stressId, "probe_stress", stressCause, clock, Tu.causeRepeatGap, Tu.calmRepeatGap) : !TopicReady(topic)) || Somber || !host.CanStartAudio || ProbeAsleep || (onCrew ? !ProbeCrewPossible : !ProbeLink) || count > 0 || Holding
                || (FlightPhase.IsSerious(CurrentPhase) && !SeriousPhaseTopic(topic, stressTalk))) return false;
            if (!onCrew && !host.settings.radioEnabled) return false;
            RuntimeTemplate generated = null;
            // Marks the current core so templates checking x_core_<Core> can match. This writes
            // into the caller's nums dictionary.
            nums["x_core_" + Core] = 1;
            List<RuntimeTemplate> rows = PhraseClips.runtimeTemplates;
            string kind = "event";
            string situation = (ActiveVessel != null ? SituationOf(ActiveVessel) : null) ?? "other";
            // A template fits when it is triggered by probe.<topic>, with hyphens turned to
            // underscores (so low-power becomes probe.low_power), and when it can be filled. In
            // station mode it must also pass the role rule. Its phase must match, and it must have
            // no line for the other side's role.
            List<RuntimeTemplate> fit = RuntimeLines.Fitting(rows, kind, situation, nums, names).FindAll(t =>
                t.On.Contains("probe." + topic.Replace('-', '_')) && ProbeRuntimeTable.CanFill(t, nums, names)
                && (!host.stationMode || onCrew || stressTalk || t.ProbeLines == null || (t.ProbeLines.Count > 0 && t.ProbeLines[0].Role == "mc"))
                && (t.ProbeLines == null || (FlightPhase.Matches(t.ProbePhase ?? "any", CurrentPhase)
                    && !t.ProbeLines.Exists(line => line.Role == (onCrew ? "mc" : "crew")))));
            if (fit.Count > 0) {
                // Rows owned by a mod are preferred over all others whenever any fit.
                List<RuntimeTemplate> owned = fit.FindAll(t => PhraseClips.ModOf(t.Where) != null);
                if (owned.Count > 0) fit = owned;
                List<RuntimeTemplate> linked = fit.FindAll(t => t.Checks.Exists(c => c.Key == "x_core_" + Core));
                // Rows linked to the current core are always used when owned rows exist, and
                // otherwise half of the time.
                if (linked.Count > 0 && (owned.Count > 0 || rng.NextDouble() < 0.5)) fit = linked;
                // The least recently seen row is chosen, then stamped as seen.
                fit.Sort((a, b) => Mem.LastSeq(a.Id).CompareTo(Mem.LastSeq(b.Id)));
                RuntimeTemplate chosen = fit[0];
                generated = chosen.ProbeLines != null ? chosen : null;
                if (generated != null && generated.ProbeBand != null) band = generated.ProbeBand;
                Mem.Stamp(chosen.Id);
                List<int> rv = RuntimeLines.FillableVersions(chosen, nums, names);
                if (rv.Count > 0) {
                    List<string> keys = new List<string>();
                    foreach (int v in rv) keys.Add(v.ToString());
                    // The version is chosen through Mem.TakeValue keyed by row, from the indices
                    // of versions that can be filled.
                    int pick = int.Parse(Mem.TakeValue("probe:" + chosen.Id, keys, rng));
                    string[] wr = chosen.Versions[pick]; es = wr[0]; en = wr[1];
                }
            }
            string spanish, english;
            // The chosen or fallback text must fill; if it doesn't, the method returns false
            // before anything is requested.
            if (!RuntimeLines.FillText(es, en, nums, names, out spanish, out english)) return false;
            string followSp = null, followEng = null;
            if (followEs != null && !RuntimeLines.FillText(followEs, followEn, nums, names, out followSp, out followEng)) return false;
            // A generated row brings its own line plan. Plain text gets a default plan: with a
            // hail the probe beeps before the speech, otherwise after it.
            List<ProbeRuntimeLine> plan = generated != null ? ProbeRuntimeTable.Fill(generated, nums, names, Mem, rng) : new List<ProbeRuntimeLine>();
            if (plan == null) return false;
            if (generated == null) {
                if (hail) plan.Add(new ProbeRuntimeLine { Role = "probe", Mood = mood, English = ProbeRules.BeepSubtitle(mood) });
                plan.Add(new ProbeRuntimeLine { Role = onCrew ? "crew" : "mc", Spanish = spanish, English = english });
                if (!hail) plan.Add(new ProbeRuntimeLine { Role = "probe", Mood = mood, English = ProbeRules.BeepSubtitle(mood) });
            }
            if (followSp != null) plan.Add(new ProbeRuntimeLine { Role = onCrew ? "crew" : "mc", Spanish = followSp, English = followEng });
            List<ProbeRuntimeLine> voiced = plan.FindAll(line => line.Role != "probe");
            // Queue need is 1, plus 1 per probe beep, 2 per crew line and 7 per Mission Control
            // line. For example, one Mission Control line and one beep need 1 + 7 + 1 = 9 slots.
            int queueNeed = 1; foreach (ProbeRuntimeLine line in plan) queueNeed += line.Role == "probe" ? 1 : (onCrew ? 2 : 7);
            if (voiced.Count == 0 || queueNeed > Capacity) return false;
            Vessel ownVessel = ActiveVessel;
            if (ownVessel == null) return false;
            // Snapshot of vessel, core, display name and voice signature, compared again when the
            // clips arrive.
            Guid id = ownVessel.id; string core = Core; string display = host.ProbeDisplayName;
            ProbeVoiceSpec voice = host.probeVoice; string signature = voice != null ? voice.Signature() : string.Empty;
            // The generation is captured here; if probeContextGeneration changes before the last
            // clip, the callback discards everything.
            float began = clock; int generation = probeContextGeneration;
            // Blocks other context exchanges until the last clip resolves. The flag is cleared
            // only in the final callback, and only if the generation is unchanged.
            probeContextPending = true;
            int remaining = voiced.Count;
            UnityEngine.AudioClip[] clips = new UnityEngine.AudioClip[remaining];
            bool failed = false;
            // Requests one clip per voiced line and stores each clip at its line's index. The last
            // callback to arrive, counted down through remaining, does the rest.
            Action<int, string, string> make = delegate(int index, string spoken, string subtitle) {
            Voice.Request(RuntimeDelivery.KindFor(onCrew ? KindFor(crew) : "mc", band, "chatter", stressTalk ? "probe_stress" : "probe_chat"), spoken,
                r => {
                    clips[index] = r.clip;
                    failed |= r.clip == null;
                    if (--remaining != 0) return;
                    // For a stale generation, clips are destroyed and the pending flag is left for
                    // whoever changed the generation.
                    if (generation != probeContextGeneration) { foreach (UnityEngine.AudioClip c in clips) if (c != null) UnityEngine.Object.Destroy(c); return; }
                    probeContextPending = false;
                    Vessel cur = ActiveVessel;
                    bool sameSituation = cur != null && cur.id == id && Core == core
                        && host.ProbeDisplayName == display
                        && (host.probeVoice != null ? host.probeVoice.Signature() : string.Empty) == signature;
                    // Everything is checked again, because clip generation takes time. A failed
                    // clip, a changed situation, more than 8 seconds since the start, a busy queue
                    // or radio, or a failing valid check drops the whole exchange and destroys its
                    // clips.
                    if (failed || !sameSituation || clock - began > 8f
                        || !RuntimeOn || !host.CanStartAudio
                        || Somber || (!onCrew && hail && host.stationMode)
                        || ProbeAsleep || count > 0 || Holding || RadioAudible || count + queueNeed > Capacity
                        || (onCrew
                            ? (!ProbeCrewPossible || !CanChat(crew))
                            : (!ProbeLink || !host.settings.radioEnabled))
                        || (valid != null && !valid())) {
                        foreach (UnityEngine.AudioClip c in clips) if (c != null) UnityEngine.Object.Destroy(c);
                        return;
                    }
                    // The runtimeAsked counter makes each generated scene id unique.
                    string sceneId = "generated_probe_" + topic + "_" + (++runtimeAsked);
                    List<PhraseEntry> entries = new List<PhraseEntry>();
                    int audible = 0;
                    for (int i = 0; i < plan.Count; i++) {
                        ProbeRuntimeLine line = plan[i];
                        bool probe = line.Role == "probe";
                        PhraseEntry entry = new PhraseEntry {
                            ClipKey = sceneId + "_" + i, Role = probe ? "probe" : (onCrew ? "crew" : "mc"),
                            Event = stressTalk ? "probe_stress" : "probe_chat", Scene = sceneId, Seq = i + 1, Core = core, Band = band,
                            Severity = "chatter", Phase = "any", Beep = line.Mood,
                            Spanish = RuntimeSpeech.Unmarked(line.Spanish), VeldalixText = RuntimeSpeech.Spoken(line.Spanish),
                            English = line.English, Gender = onCrew || probe ? "both" : "m" };
                        entry.Folder = PhraseTable.FolderFor(entry.Role, entry.Severity, entry.Band, entry.Event);
                        // Clips were requested in voiced order, so audible advances only on spoken
                        // lines, which keeps each clip matched to its line.
                        if (!probe) PhraseClips.SetRuntimeClip(entry, clips[audible++]);
                        entries.Add(entry);
                    }
                    // A crew exchange sets the chat state with the same kerbal on both sides.
                    if (onCrew) { chatA = crew; chatB = crew; chatForced = false; chatStarted = false;
                        chatLimit = IntercomAbortLimit; lastChatClock = clock; }
                    foreach (PhraseEntry entry in entries) {
                        if (entry.Role == "mc") EnqueueMc(entry.Folder, ResponseDelay(host.stress.stress), entry, null);
                        else if (entry.Role == "crew") {
                            Enqueue(UttKind.IntercomClick, null, 0.2f, 0f, null);
                            Utterance u = Enqueue(UttKind.IntercomLine, null, 0.04f, 0f, crew); if (u != null) u.entry = entry;
                        } else { Utterance u = Enqueue(onCrew ? UttKind.CabinBeep : UttKind.ProbeBeep,
                                null, hail ? 0.2f : 0.4f, 0f, null); if (u != null) u.entry = entry; }
                    }
                    if (onCrew) Enqueue(UttKind.IntercomClick, null, 0.1f, 0f, null);
                    Log.Info("Runtime probe exchange " + topic + " (" + band + ", core " + core + ") queued");
                    probeTopics[topic] = clock;
                    probeContextAt = clock;
                    if (stressTalk) probeRepeat.Stamp(stressId, "probe_stress", stressCause, clock);
                    if (committed != null) committed();
                    // A radio exchange pulls progress back to at most half of target.
                    if (!onCrew && progress > target * 0.5f) progress = target * 0.5f;
                    // Every item now queued re-checks the snapshot, link or crew setting and valid
                    // before it plays.
                    for (int i = 0; i < count; i++) queue[(head + i) % Capacity].contextValid = () =>
                        ActiveVessel != null && ActiveVessel.id == id && Core == core && host.ProbeDisplayName == display
                        && (host.probeVoice != null ? host.probeVoice.Signature() : string.Empty) == signature
                        && (onCrew || !hail || !host.stationMode)
                        && (onCrew ? host.settings.probeCrewChats : ProbeLink)
                        && (valid == null || valid());
                    // runtimeUsed counts one per clip in the exchange.
                    runtimeUsed += clips.Length;
                }); };
            for (int i = 0; i < voiced.Count; i++) make(i, voiced[i].Spanish, voiced[i].English);
            return true;
        }
        /// <summary>
        /// When tense, only stress talk is tried. Otherwise it needs reports on, pet talk on unless
        /// hailing, 45 seconds since the last context exchange, and a roll at or below 0.65.
        /// </summary>
        private bool TryContextProbe(bool hail) {
            if (ProbeTense) return host.settings.probeStressTalk && TryRuntimeProbeStress();
            if (!host.settings.runtimeReports || ((!host.settings.probePetTalk && !hail)
                || clock - probeContextAt < 45f || rng.NextDouble() > 0.65)) return false;
            return BuildContextProbe(hail, null);
        }
        private bool TryContextCrewProbe() {
            // The crew variant needs reports on, a roll at or below 0.5, and a rested crew member
            // who can chat.
            if (!host.settings.runtimeReports || rng.NextDouble() > 0.5) return false;
            KerbalVoice k = PickRested();
            return k != null && CanChat(k) && BuildContextProbe(true, k);
        }
        public bool TryRuntimeProbeTopic(string topic) {
            // Works only in probe mode, with a topic that is not empty. A generic acknowledgement
            // serves as the fallback text when no template fits.
            if (string.IsNullOrEmpty(topic) || !host.probeMode) return false;
            Vessel v = ActiveVessel; if (v == null) return false;
            Dictionary<string, double> nums = new Dictionary<string, double>();
            Dictionary<string, string[]> names = new Dictionary<string, string[]>();
            CollectValues(v, SituationOf(v) ?? "other", nums, names, true);
            names["probe"] = new string[] { RuntimeSpeech.Respell(host.ProbeDisplayName), host.ProbeDisplayName };
            return ContextExchange(topic, "{probe}, actualización recibida. Todo queda registrado.",
                "{probe}, update received. Everything is logged.", ProbeContext.Mood(topic), nums, names, false);
        }
    }
}
