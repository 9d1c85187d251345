/*
 * Turns phrase-table lines into runtime voice requests and gathers the live flight values that
 * runtime templates speak about. PlanLine fills a line's {body} and name slots, sends the text to
 * Voice.Request and returns a RuntimeLine that the asynchronous callback later completes with a
 * clip or a failure flag. RuntimeTurn polls that RuntimeLine on each turn to decide whether to
 * wait, play or skip. RuntimeTick warms the voice kinds in use and schedules routine reports;
 * QueueReport and QueueKind collect the values with CollectValues and pick a fitting template. The
 * class shares state across these steps: the last crew speaker, the warmed-kind set, the cached
 * number and name dictionaries, and counters for asked, used, late and failed runtime lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Contracts;
using UniLinq;
using UnityEngine;
using KSP.UI;
using KSP.UI.Screens;
using UnityEngine.UI;
using KSP.Localization;

namespace Veldalix
{
    public partial class ChatterDirector
    {
        /// <summary>
        /// Speakable and subtitle name pair for the active vessel, or null when it has none.
        /// </summary>
        private string[] VesselNames()
        {
            return NamesOfVessel(ActiveVessel);
        }

        /// <summary>
        /// Same pair for the ship nearest the active vessel; the distance is discarded.
        /// </summary>
        private string[] ShipNames()
        {
            double d;
            return NamesOfVessel(ShipNear(ActiveVessel, out d));
        }

        // Spoken form first, subtitle form second. Localisation keys (#...) are not names.
        private static string[] NamesOfVessel(Vessel v)
        {
            // A null vessel gives a null raw name, so the whole call returns null.
            string raw = v != null ? Names.Of(v) : null;
            string say = raw != null && !raw.StartsWith("#", StringComparison.Ordinal) ? RuntimeLines.VesselSpeakable(raw) : null;
            // VesselSpeakable may also yield null, and a name with no spoken form is not used at
            // all.
            if (say == null) return null;
            // Element 0 is respelled for the synthesizer, element 1 is the cleaned text shown in
            // subtitles; every caller reads the pair in this order.
            return new[] { RuntimeSpeech.Respell(say), RuntimeLines.CleanName(raw) };
        }

        // A table line without a clip of its own becomes a runtime voice request. Returns null
        // when the line is not runtime material (subtitle only, prepared clip present, no voice).
        private RuntimeLine PlanLine(PhraseEntry e, KerbalVoice speaker, string[] name = null, KerbalVoice partner = null)
        {
            // Subtitle-only lines, lines without Spanish text, and any line while runtime voice is
            // off never become requests.
            if (e == null || e.SubtitleOnly || string.IsNullOrEmpty(e.Spanish) || !RuntimeOn) return null;
            // A prepared line whose table clip exists for the speaker's gender plays that clip
            // instead; with no speaker the male clip is checked.
            if (e.PreparedSpeech && PhraseClips.Clip(e, speaker != null && speaker.isFemale) != null) return null;
            bool mc = e.Role == "mc";
            // Mission Control lines need no crew speaker, but any other role does.
            if (!mc && speaker == null) return null;
            // The voice kind combines the speaker's base kind (or "mc") with the line's band,
            // severity and event, and is null when no delivery fits.
            string kind = RuntimeDelivery.KindFor(mc ? "mc" : KindFor(speaker), e.Band, e.Severity, e.Event);
            if (kind == null || RuntimeVoice.Missing(kind) != null) return null;

            // Text preference: the dedicated runtime Spanish, then the first runtime version, then
            // the table Spanish.
            string spanish = e.RuntimeSpanish ?? e.SpanishRtVersion(0) ?? e.Spanish;
            string english = e.English ?? "";
            // A {body} placeholder in either language is filled in both, falling back to a generic
            // planet word when the current body has no speakable name.
            if (spanish.IndexOf("{body}", StringComparison.Ordinal) >= 0 || english.IndexOf("{body}", StringComparison.Ordinal) >= 0)
            {
                string[] body = BodyNames(BodyName) ?? new[] { "el planeta", "the planet" };
                spanish = spanish.Replace("{body}", RuntimeSpeech.MarkRaw(body[0]));
                english = english.Replace("{body}", body[1]);
            }
            else if (e.Body == "generic" && Body == "generic")
            {
                // A generic line spoken at a generic body may already mention a body; SwapBody
                // replaces it in both texts, and on false both texts stay as they were.
                string[] body = BodyNames(BodyName);
                string swappedSpanish, swappedEnglish;
                if (body != null && RuntimeSpeech.SwapBody(spanish, english, RuntimeSpeech.MarkRaw(body[0]), body[1], out swappedSpanish, out swappedEnglish))
                {
                    spanish = swappedSpanish;
                    english = swappedEnglish;
                }
            }

            // A name the subtitle already says is spoken too, and then no other name is added.
            string[] subtitleName = e.RuntimeSpanish == null ? SubtitleName(english, spanish, partner) : null;
            // Dedicated runtime Spanish is final text, so no name is inserted into it.
            if (e.RuntimeSpanish != null) name = null;
            if (subtitleName != null)
            {
                // Only the Spanish gains the name here, since the English already contains it; a
                // null from AddName leaves the Spanish as is and the requested name still applies
                // below.
                string named = RuntimeSpeech.AddName(spanish, RuntimeSpeech.MarkRaw(subtitleName[0]));
                if (named != null)
                {
                    spanish = named;
                    name = null;
                }
            }
            if (name != null)
            {
                string namedSpanish = RuntimeSpeech.AddName(spanish, RuntimeSpeech.MarkRaw(name[0]));
                string namedEnglish = RuntimeSpeech.AddName(english, name[1]);
                // The name is added to both texts or to neither, so the subtitle never shows a
                // name the voice does not say.
                if (namedSpanish != null && namedEnglish != null)
                {
                    spanish = namedSpanish;
                    english = namedEnglish;
                }
            }

            // The counter makes every request key unique, for example a ClipKey "abc" becomes
            // "abc_speech3" on the third request, so a runtime clip never replaces a table clip.
            PhraseEntry line = CopyEntry(e, e.ClipKey + "_speech" + (++runtimeAsked));
            // The subtitle gets the text without the MarkRaw markers, while the request below
            // still receives the marked text.
            line.Spanish = RuntimeSpeech.Unmarked(spanish);
            line.VeldalixText = RuntimeSpeech.Spoken(spanish);
            line.English = english;
            // PlanLine always marks its lines required, so RuntimeTurn skips them instead of
            // falling back to the table line when the clip never arrives.
            var rt = new RuntimeLine { entry = line, kind = kind, required = true };
            // The request completes later; until the callback runs, rt has neither a clip nor a
            // failed flag, and RuntimeTurn keeps waiting.
            Voice.Request(kind, spanish, r =>
            {
                // A null clip marks the line failed, so the next RuntimeTurn call drops it at once
                // without waiting out the timeout.
                if (r.clip == null)
                {
                    rt.failed = true;
                    runtimeFailed++;
                    return;
                }
                // The clip is registered under the copy's unique key and kept on rt for
                // RuntimeTurn.
                PhraseClips.SetRuntimeClip(line, r.clip);
                rt.clip = r.clip;
                Log.Info("Runtime voice: " + line.ClipKey + " \"" + r.spoken + "\" ready in " + r.queueToReadyMs.ToString("0") + " ms (Piper " + r.piperMs.ToString("0") + " ms)");
            });
            return rt;
        }

        /// <summary>
        /// Builds the per-request entry: metadata and texts are copied under the new key, and
        /// members not named here, such as the runtime text and the prepared or subtitle-only
        /// flags, are not carried over.
        /// </summary>
        private static PhraseEntry CopyEntry(PhraseEntry e, string key)
        {
            return new PhraseEntry
            {
                ClipKey = key,
                DialogueRole = e.DialogueRole,
                IsReply = e.IsReply,
                Event = e.Event,
                Severity = e.Severity,
                Band = e.Band,
                Role = e.Role,
                Scene = e.Scene,
                Seq = e.Seq,
                Gender = e.Gender,
                Phase = e.Phase,
                Cause = e.Cause,
                Trait = e.Trait,
                Persona = e.Persona,
                Topic = e.Topic,
                Core = e.Core,
                Beep = e.Beep,
                Body = e.Body,
                Spanish = e.Spanish,
                VeldalixText = e.VeldalixText,
                English = e.English,
                Folder = e.Folder
            };
        }

        // A vessel or partner name that the English subtitle says but the Spanish text lacks.
        private string[] SubtitleName(string english, string spanish, KerbalVoice partner)
        {
            // Without English text there is nothing to match, so no name is returned.
            if (string.IsNullOrEmpty(english)) return null;
            var candidates = new List<string[]>();
            // Candidates are tried in order: the vessel's cleaned name, the vessel's raw name when
            // it is spelled differently, then the partner's first name; the first match wins.
            string[] vessel = VesselNames();
            if (vessel != null)
            {
                Vessel v = ActiveVessel;
                string raw = v != null ? Names.Of(v) : null;
                candidates.Add(vessel);
                // The raw spelling keeps the cleaned pair's spoken form, so a subtitle quoting
                // either spelling is spoken the same way.
                if (!string.IsNullOrEmpty(raw) && raw != vessel[1]) candidates.Add(new[] { vessel[0], raw });
            }
            string[] first = FirstNames(partner);
            if (first != null) candidates.Add(first);
            // A candidate counts only when the English has it as a whole word and the Spanish
            // (empty when null) does not.
            foreach (string[] c in candidates)
                if (RuntimeLines.HasWord(english, c[1]) && !RuntimeLines.HasWord(spanish ?? "", c[1]))
                    return c;
            return null;
        }

        // Mission Control sometimes addresses someone: the kerbal it answers, the last one
        // who spoke, the vessel, or the whole team.
        private RuntimeLine PlanMc(PhraseEntry e, KerbalVoice to = null)
        {
            if (e == null || !RuntimeOn) return null;
            string[] name = null;
            // Names are skipped while one was said recently, and otherwise used only with
            // probability RuntimeNameChance.
            if (!NamesRecent && rng.NextDouble() < RuntimeNameChance)
            {
                var voices = host.roster.voices;
                int crew = voices.Count;
                // Addressee priority: the explicit recipient if still aboard, then the last crew
                // speaker within RuntimeAnswerWindow, then the only crew member when there is
                // exactly one, else nobody.
                KerbalVoice addressee = to != null && voices.Contains(to) ? to
                    : lastCrewVoice != null && clock - lastCrewVoiceClock < RuntimeAnswerWindow && voices.Contains(lastCrewVoice) ? lastCrewVoice
                    : crew == 1 ? voices[0] : null;
                bool eva = ActiveVessel != null && ActiveVessel.isEVA;
                // With no crew the vessel name is always tried; otherwise, outside EVA, it is
                // tried with probability RuntimeVesselShare. A null result falls through to the
                // next choice.
                if (crew == 0 || !eva && rng.NextDouble() < RuntimeVesselShare) name = VesselNames();
                if (name == null && addressee != null)
                {
                    // The addressee is called by first name, respelled for speech and cleaned for
                    // the subtitle.
                    string first = RuntimeLines.CleanName(SubtitleSlots.FirstName(addressee.displayName));
                    if (!string.IsNullOrEmpty(first)) name = new[] { RuntimeSpeech.Respell(first), first };
                }
                // With several crew and no usable name yet, a vessel in a cockpit is named half
                // the time and the team otherwise; on EVA it is always the team.
                if (name == null && crew > 1) name = !eva && rng.NextDouble() < 0.5 ? VesselNames() : TeamNames();
            }
            // PlanLine is called without a speaker, so only entries whose Role is "mc" produce a
            // line here.
            RuntimeLine line = PlanLine(e, null, name, null);
            // The recent-name timer starts only when a name was chosen and a request was actually
            // made.
            if (name != null && line != null) NameSaid();
            return line;
        }

        private static string[] TeamNames()
        {
            // The spoken element is produced by VeldalixText.ReverseText from the Spanish word,
            // while the subtitle element is the plain English word.
            return new[] { VeldalixText.ReverseText("equipo"), "team" };
        }

        // The reply in a crew exchange may name the partner it answers, never anyone else.
        private RuntimeLine PlanIntercom(PhraseEntry e, KerbalVoice speaker, KerbalVoice partner)
        {
            if (e == null || !RuntimeOn) return null;
            string[] name = null;
            // A name needs a partner, no recent name, and the RuntimeIntercomNameChance roll;
            // nobody but the partner is ever named.
            if (partner != null && !NamesRecent && rng.NextDouble() < RuntimeIntercomNameChance)
            {
                string first = RuntimeLines.CleanName(SubtitleSlots.FirstName(partner.displayName));
                if (!string.IsNullOrEmpty(first)) name = new[] { RuntimeSpeech.Respell(first), first };
            }
            // Passing the partner also lets SubtitleName pick up a partner name that the English
            // already contains.
            RuntimeLine line = PlanLine(e, speaker, name, partner);
            if (name != null && line != null) NameSaid();
            return line;
        }

        // 0: keep waiting for the clip, 1: play (the runtime clip if there is one), 2: skip the line.
        private int RuntimeTurn(Utterance u, KerbalVoice speaker, out AudioClip clip, out PhraseEntry shown)
        {
            // Both outputs start empty; in the TurnGo cases that bypass a runtime clip they stay
            // null, and the caller plays the table line.
            clip = null;
            shown = null;
            RuntimeLine rt = u.rt;
            if (rt == null)
            {
                // No entry, a subtitle-only line, or an existing table clip for this gender means
                // there is nothing to synthesize, so the turn goes ahead.
                if (u.entry == null || u.entry.SubtitleOnly || PhraseClips.Clip(u.entry, speaker != null && speaker.isFemale) != null)
                    return TurnGo;
                // Planning is done lazily on the first turn; a line that cannot be voiced at
                // runtime has no clip at all and is skipped.
                u.rt = rt = PlanLine(u.entry, speaker, null, null);
                if (rt == null) return TurnSkip;
            }
            // The speaker changed since the line was planned: plan it again in the new voice.
            if (speaker != null && RuntimeDelivery.BaseKind(rt.kind) != KindFor(speaker))
            {
                // The old request is abandoned; returning wait makes the next call poll the new
                // request, or the line is skipped when it cannot be replanned.
                u.rt = PlanLine(u.entry, speaker, null, null);
                return u.rt != null ? TurnWait : TurnSkip;
            }
            if (rt.clip != null)
            {
                // The runtime clip plays with the copy entry, whose subtitle matches the inserted
                // names.
                clip = rt.clip;
                shown = rt.entry;
                // Counts runtime clips actually played.
                runtimeUsed++;
                return TurnGo;
            }
            if (!rt.failed)
            {
                // A negative waitFrom means polling has not started yet. Example: first poll at
                // clock 12 with a limit of 4 keeps returning wait until clock 16.
                if (rt.waitFrom < 0f) rt.waitFrom = clock;
                if (clock - rt.waitFrom < (rt.required ? RuntimeMaxWaitRequired : RuntimeMaxWait)) return TurnWait;
                runtimeLate++;
                Log.Info("Runtime voice: " + rt.entry.ClipKey + " too late" + (rt.required ? ", skipped (no clip)" : ", the table line plays"));
            }
            // Late or failed lines are cleared from the utterance; required lines are skipped and
            // the others fall back to the table line.
            u.rt = null;
            return rt.required ? TurnSkip : TurnGo;
        }

        /// <summary>
        /// Records the crew member who just spoke and when; PlanMc and QueueReport use it to pick
        /// whom to address within RuntimeAnswerWindow.
        /// </summary>
        private void NoteCrewSpeaker(KerbalVoice sp)
        {
            lastCrewVoice = sp;
            lastCrewVoiceClock = clock;
        }

        private void RuntimeTick()
        {
            // Publishes whether runtime speech is possible on every tick, even while runtime voice
            // is off.
            PhraseClips.runtimeCanSpeak = RuntimeCanSpeak;
            if (!RuntimeOn) return;
            // The Mission Control kind is always warmed; its tense and panic variants only once
            // there is crew.
            WarmOnce("mc");
            var voices = host.roster.voices;
            if (voices.Count > 0)
            {
                WarmOnce("mc.tense");
                WarmOnce("mc.mc_panic");
            }
            // Every current crew voice gets its base kind and tense variant warmed; WarmOnce makes
            // repeat ticks only a set lookup.
            for (int i = 0; i < voices.Count; i++)
            {
                if (voices[i] != null)
                {
                    WarmOnce(KindFor(voices[i]));
                    WarmOnce(KindFor(voices[i]) + ".tense");
                }
            }
            // With runtime reports disabled, the tick stops after warming.
            if (!host.settings.runtimeReports) return;
            RuntimeLandCheck();
            SunriseTick();
            // In probe mode the landing and sunrise checks still run, but no routine reports are
            // queued.
            if (host.probeMode) return;
            // A negative nextReport means no report is scheduled yet; the first one comes a random
            // ReportFirstMin to ReportFirstMax after now.
            if (nextReport < 0f) nextReport = clock + U(ReportFirstMin, ReportFirstMax);
            if (clock < nextReport || reportPending) return;
            // Busy, stressed or out of contact: try again shortly.
            if (count > 0 || host.stress.stress > ReportMaxStress || !host.signal.connected || radioSilent || mcBlackout || !host.settings.radioEnabled)
            {
                // The report is deferred by 20 clock units rather than a full report interval.
                nextReport = clock + 20f;
                return;
            }
            // The next time is set before queueing, so a report that finds no fitting template
            // does not retry on every tick.
            nextReport = clock + U(ReportMin, ReportMax);
            QueueReport();
        }

        // Keys already fetched this session are not warmed again.
        private void WarmOnce(string kind)
        {
            // A kind without a voice is not recorded, so it is checked again on later calls.
            if (warmed.Contains(kind) || RuntimeVoice.Missing(kind) != null) return;
            warmed.Add(kind);
            Voice.Warm(kind);
        }

        // Some templates are purely orbital and some purely surface, so the crew chatter
        // stays where the vessel is.
        private static string SituationOf(Vessel v)
        {
            // Maps the vessel situation to a template situation key; LANDED and SPLASHED share
            // "landed" and are told apart by the "splashed" value.
            switch (v.situation)
            {
                case Vessel.Situations.ORBITING:
                    return "orbit";
                case Vessel.Situations.FLYING:
                    return "flight";
                case Vessel.Situations.SUB_ORBITAL:
                    return "suborbital";
                case Vessel.Situations.LANDED:
                case Vessel.Situations.SPLASHED:
                    return "landed";
                case Vessel.Situations.ESCAPING:
                    return "escape";
                case Vessel.Situations.PRELAUNCH:
                    // On the pad there is no situation: QueueReport then stays silent and
                    // RuntimeNumbers uses "other".
                    return null;
                default:
                    return "other";
            }
        }

        /*** The numbers the sentences talk about. Each value can be a missing instrument, a resource
             this vessel does not have, or arithmetic nobody should read aloud, so every one is checked
             and every absent value stays absent so its clause needs another variant. ***/
        private void CollectValues(Vessel v, string sit, Dictionary<string, double> nums, Dictionary<string, string[]> names, bool log = true)
        {
            // Subtitle tag conditions: all off, then the active ones and the situation on.
            foreach (string c in SubtitleSlots.Conditions)
                nums["tag_" + c] = 0;
            // Active conditions are set to 1 after all were reset to 0, so every known condition
            // key is present with a definite value.
            foreach (string k in SlotConditions())
                nums["tag_" + k] = 1;
            nums["tag_" + sit] = 1;
            nums["splashed"] = v.situation == Vessel.Situations.SPLASHED ? 1 : 0;

            // A kerbal counts as grounded only when landed, not splashed, off the ladder
            // and not thrusting with the jetpack.
            nums["eva_thrusting"] = 0;
            nums["eva_grounded"] = 0;
            // Both EVA flags stay 0 unless the root part carries a KerbalEVA component.
            if (v.isEVA && v.rootPart != null)
            {
                KerbalEVA eva = v.rootPart.GetComponent<KerbalEVA>();
                if (eva != null)
                {
                    nums["eva_thrusting"] = eva.JetpackIsThrusting ? 1 : 0;
                    nums["eva_grounded"] = v.Landed && nums["splashed"] == 0
                        && !eva.OnALadder && !eva.JetpackIsThrusting ? 1 : 0;
                }
            }

            // Metres to kilometres, for example 75,000 m gives 75.
            nums["alt_km"] = v.altitude / 1000.0;
            nums["climb_ms"] = v.verticalSpeed;
            // Orbital speed is used in orbit and on escape, surface speed everywhere else.
            nums["speed"] = (sit == "orbit" || sit == "escape") ? v.obt_speed : v.srfSpeed;
            Orbit o = v.orbit;
            if (o != null)
            {
                // Orbital elements are only given for orbit, suborbital and escape situations,
                // never for flight or surface.
                if (sit == "orbit" || sit == "suborbital" || sit == "escape")
                {
                    nums["pe_km"] = o.PeA / 1000.0;
                    // Escape trajectories have a negative ApA; it is left out.
                    if (o.ApA > 0) nums["ap_km"] = o.ApA / 1000.0;
                    nums["inc_deg"] = o.inclination;
                    // Period and time to periapsis are only meaningful for a closed orbit, so only
                    // "orbit" gets them.
                    if (sit == "orbit")
                    {
                        nums["period_min"] = o.period / 60.0;
                        nums["t_pe_min"] = o.timeToPe / 60.0;
                    }
                    // Time to apoapsis needs both a positive apoapsis and a positive time, in
                    // minutes.
                    if (o.ApA > 0 && o.timeToAp > 0) nums["t_ap_min"] = o.timeToAp / 60.0;
                }
            }

            // No stage fuel figure while sitting on the pad.
            bool landed = false;
            // Despite its name, this flag is true only at PRELAUNCH, and it only suppresses the
            // stage fuel figure.
            try { landed = v.situation == Vessel.Situations.PRELAUNCH; }
            catch (Exception) { }

            // The ship's tanks and systems are not reported by a kerbal on EVA; the
            // jetpack has its own figure.
            bool onEva = v.isEVA;
            if (!onEva)
            {
                // Put drops NaN results, so a vessel without the resource simply lacks the key and
                // a template needing it does not fit.
                if (!landed) Put(nums, "fuel", StageFuelPercent(v, log));
                Put(nums, "ec", ResourcePercent(v, "ElectricCharge"));
                Put(nums, "mono", ResourcePercent(v, "MonoPropellant"));
                try
                {
                    // If reading these fails, both keys stay absent.
                    nums["parts"] = v.parts.Count;
                    nums["crew"] = v.GetCrewCount();
                }
                catch (Exception) { }
                bool live = false;
                // Equipment flags and the scanner reading are gathered only for the vessel the
                // game is flying.
                try { live = v == FlightGlobals.ActiveVessel; }
                catch (Exception) { }
                if (live)
                {
                    List<string> items = VesselConditions();
                    nums["has_solar"] = items.Contains("solar") ? 1 : 0;
                    nums["has_rcs"] = items.Contains("rcs") ? 1 : 0;
                    nums["has_legs"] = items.Contains("legs") ? 1 : 0;
                    SurfaceScannerValues(v, nums, names);
                }
            }
            else
            {
                // The EVA propellant is tried first, with MonoPropellant as fallback; when both
                // are NaN, "jet" is absent.
                double jet = ResourcePercent(v, "EVA Propellant");
                if (double.IsNaN(jet)) jet = ResourcePercent(v, "MonoPropellant");
                Put(nums, "jet", jet);
                double d;
                Vessel ship = ShipNear(v, out d);
                // Distance to the nearby ship in whole metres, present only when a ship is found.
                if (ship != null) nums["ship_m"] = Math.Round(d);
                double air = EvaSeconds();
                // An infinite value means no EVA limit and leaves "eva_mins" absent; otherwise 150
                // s gives 2.
                if (!double.IsInfinity(air))
                    nums["eva_mins"] = Math.Floor(air / 60.0);
                nums["on_eva"] = 1;
            }

            // The next maneuver node: time to it and its delta-V.
            try
            {
                // Only the first maneuver node counts, and a node already in the past adds
                // nothing. Example: 5400 s ahead gives node_min 90 and node_h 1.5.
                if (v.patchedConicSolver != null && v.patchedConicSolver.maneuverNodes.Count > 0)
                {
                    ManeuverNode node = v.patchedConicSolver.maneuverNodes[0];
                    double left = node.UT - Planetarium.GetUniversalTime();
                    if (left > 0)
                    {
                        nums["node_min"] = left / 60.0;
                        nums["node_h"] = left / 3600.0;
                        nums["node_dv"] = node.DeltaV.magnitude;
                    }
                }
            }
            catch (Exception) { }

            // Career totals: funds, science, reputation and active contracts.
            try { if (Funding.Instance != null) nums["funds_total"] = Funding.Instance.Funds; }
            catch (Exception) { }
            // Each career figure has its own try, so one unavailable system does not drop the
            // others.
            try { if (ResearchAndDevelopment.Instance != null) nums["sci_total"] = ResearchAndDevelopment.Instance.Science; }
            catch (Exception) { }
            try { if (Reputation.Instance != null) nums["rep"] = Reputation.CurrentRep; }
            catch (Exception) { }
            try
            {
                if (ContractSystem.Instance != null)
                {
                    // Only contracts in the Active state are counted.
                    int left = 0;
                    foreach (Contract c in ContractSystem.Instance.Contracts)
                        if (c != null && c.ContractState == Contract.State.Active) left++;
                    nums["contracts"] = left;
                }
            }
            catch (Exception) { }

            string flightDay;
            double dayValue;
            // The flight day is parsed with the invariant culture; text that does not parse leaves
            // "day" absent.
            if (BaseFlightValues().TryGetValue("day", out flightDay)
                && double.TryParse(flightDay, NumberStyles.Any,
                    CultureInfo.InvariantCulture, out dayValue))
                nums["day"] = dayValue;

            // The body under the vessel and the home world, by their spoken names.
            string[] bodyNames = BodyNames(Names.OfBody(v.mainBody));
            // "body" and "here" share one pair, so templates may use either key.
            if (bodyNames != null) { names["body"] = bodyNames; names["here"] = bodyNames; }
            string[] homeNames = BodyNames(Names.OfHome());
            if (homeNames != null) names["home"] = homeNames;

            // On EVA there is no vessel's name in the hand, so the nearby ship is what
            // the sentence means by it; in a cockpit it is the vessel itself.
            string[] vesselNames = onEva ? ShipNames() : VesselNames();
            if (vesselNames != null) names["vessel"] = vesselNames;

            // While controlling a probe, its name is speakable too.
            try
            {
                // The probe name is taken only in probe mode; an empty cleaned name adds nothing.
                string probeName = host.probeMode ? RuntimeLines.CleanName(host.ProbeDisplayName) : null;
                if (!string.IsNullOrEmpty(probeName))
                    names["probe"] = new[] { RuntimeSpeech.Respell(probeName), probeName };
            }
            catch (Exception) { }

            try
            {
                // 1 when the vessel is at the home body, 0 otherwise, absent when there is no main
                // body.
                if (v.mainBody != null)
                    nums["at_home"] = v.mainBody == FlightGlobals.GetHomeBody() ? 1 : 0;
            }
            catch (Exception) { }
            try
            {
                CelestialBody here = v.mainBody;
                // No biome is given on escape trajectories or on bodies without a biome map.
                if (here != null && here.BiomeMap != null && sit != "escape")
                {
                    string biome = ScienceUtil.GetExperimentBiomeLocalized(here, v.latitude, v.longitude);
                    // Open water has no useful speakable form; omit the clause rather
                    // than reading an English "Water" inside finished Spanish.
                    string say = biome != "Water" ? RuntimeLines.BiomeSpeakable(biome) : null;
                    // The biome pair follows the same spoken-first, subtitle-second order as other
                    // names.
                    if (say != null) names["biome"] = new[] { RuntimeSpeech.Respell(say), RuntimeLines.CleanName(biome) };
                }
            }
            catch (Exception) { }

            // Sunrises count only for the vessel they were seen from.
            if (sunrises > 0 && v.id == sunVessel) nums["sunrises"] = sunrises;

            // The warp flag is only set when true; otherwise the key is absent rather than 0.
            if (host.warpChatter) nums["in_warp"] = 1;
            // 1 when Mission Control is reachable, else 0.
            nums["link"] = McUnreachable ? 0 : 1;

            // Orbit.EndUT is the solver's own SOI-change time, and nextPatch names the
            // body on the other side of an encounter.
            try
            {
                if (o != null)
                {
                    if (o.patchEndTransition == Orbit.PatchTransitionType.ENCOUNTER
                        || o.patchEndTransition == Orbit.PatchTransitionType.ESCAPE)
                    {
                        // Hours to the sphere-of-influence change, for example 7200 s gives 2; the
                        // next body is named only when that time is still ahead.
                        double soiIn = o.EndUT - Planetarium.GetUniversalTime();
                        CelestialBody enters = o.nextPatch != null ? o.nextPatch.referenceBody : null;
                        if (soiIn > 0) nums["soi_h"] = soiIn / 3600.0;
                        string[] soon = enters != null ? BodyNames(Names.OfBody(enters)) : null;
                        if (soiIn > 0 && soon != null) names["next"] = soon;
                    }
                }
            }
            catch (Exception) { }
        }

        // The surface scanner's 0..1 abundance reading as a percentage, with the name of
        // the resource it ranks.
        private static void SurfaceScannerValues(Vessel v, Dictionary<string, double> nums, Dictionary<string, string[]> names)
        {
            // Only on the ground, and only with electric charge aboard.
            if (v == null || !v.LandedOrSplashed) return;
            // Relies on "ec" having been collected first; with no charge, or charge at 0, there is
            // no reading.
            double ec;
            if (!nums.TryGetValue("ec", out ec) || ec <= 0) return;
            try
            {
                foreach (Part p in v.parts)
                    foreach (PartModule pm in p.Modules)
                    {
                        ModuleResourceScanner s = pm as ModuleResourceScanner;
                        // Only enabled scanners of type 0 in a valid situation and within their
                        // maximum altitude above terrain give a reading.
                        if (s == null || !s.isEnabled || s.ScannerType != 0
                            || !s.IsSituationValid() || v.heightFromTerrain > s.MaxAbundanceAltitude) continue;
                        double abundance = s.abundance;
                        // Readings outside 0..1, or NaN, are ignored.
                        if (double.IsNaN(abundance) || abundance < 0 || abundance > 1) continue;
                        // Localised display name, else the machine one.
                        string res = RuntimeLines.CleanName(s.ResourceDisplayName);
                        if (string.IsNullOrEmpty(res)) res = s.ResourceName;
                        if (string.IsNullOrEmpty(res)) continue;
                        // Abundance 0.035 becomes 3.5 percent.
                        nums["resource_pct"] = 100 * abundance;
                        names["resource"] = new[] { RuntimeSpeech.Respell(res), res };
                        // The first qualifying scanner wins; later ones are not read.
                        return;
                    }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// NaN is the shared marker for "no value": such results never enter the dictionary.
        /// </summary>
        private static void Put(Dictionary<string, double> d, string k, double v)
        {
            if (!double.IsNaN(v)) d[k] = v;
        }

        // The live values for the active vessel, rebuilt at most every two seconds.
        private Dictionary<string, double> RuntimeNumbers()
        {
            // Null when runtime voice is off or no vessel is active.
            if (!RuntimeOn) return null;
            Vessel v = ActiveVessel;
            if (v == null) return null;
            // The cache is reused for the same vessel within RuntimeNumbersEvery; switching
            // vessels rebuilds it immediately.
            if (rtNumbers != null && v.id == rtNumbersId && clock - rtNumbersAt < RuntimeNumbersEvery) return rtNumbers;
            var nums = new Dictionary<string, double>();
            var names = new Dictionary<string, string[]>();
            // Logging is off here because this rebuild repeats often; an exception leaves partly
            // filled dictionaries, which are still cached.
            try { CollectValues(v, SituationOf(v) ?? "other", nums, names, false); }
            catch (Exception e) { Log.Debug("Runtime voice numbers: " + e.Message); }
            rtNumbers = nums;
            // Names are cached alongside the numbers, though only the numbers are returned.
            rtNames = names;
            rtNumbersAt = clock;
            rtNumbersId = v.id;
            return nums;
        }

        // The kerbal speaking, as conditions: personality and career history.
        private void CrewValues(KerbalVoice k, Vessel v, Dictionary<string, double> nums)
        {
            // Needs both a kerbal and a vessel; otherwise nothing is added.
            if (k == null || v == null) return;
            nums["is_tourist"] = k.persona.IsTourist ? 1 : 0;
            RuntimeLines.ActorConditions(nums, k.persona.ChatKeys, null);

            // The roster's flight log and experience level; empty for a fresh roster.
            try
            {
                // The roster entry is looked up by the kerbal's name; without a game or roster,
                // nothing is added.
                ProtoCrewMember roster = HighLogic.CurrentGame != null && HighLogic.CurrentGame.CrewRoster != null
                    ? HighLogic.CurrentGame.CrewRoster[k.name] : null;
                if (roster == null) return;
                var log = new List<string[]>();
                // Each log entry becomes flight number (invariant culture), type and target.
                if (roster.careerLog != null)
                    foreach (FlightLog.Entry e in roster.careerLog.Entries)
                        log.Add(new[] { e.flight.ToString(CultureInfo.InvariantCulture), e.type, e.target });
                // The current body's name and the experience level let the history decide what is
                // new or repeated here.
                RuntimeLines.CrewHistory(log,
                    v.mainBody != null ? v.mainBody.bodyName : null,
                    roster.experienceLevel, nums);
            }
            catch (Exception e) { Log.Debug("Runtime voice crew history: " + e.Message); }
        }

        // Liquid fuel of the burning stage - or, with nothing burning, of the next stage -
        // over the tanks that feed it, as a percentage.
        private static double StageFuelPercent(Vessel v, bool log)
        {
            // Falls back to the next stage when nothing is burning.
            return StageFuelPercent(v, log, false);
        }

        private static double StageFuelPercent(Vessel v, bool log, bool burningOnly)
        {
            var burning = new List<Part>();
            var tanks = new List<Part>();
            try
            {
                // Only liquid-fuel engines that have not flamed out count: ignited ones form the
                // burning stage, and unlit ones with a lower inverseStage than the current stage
                // wait for later stages.
                foreach (Part p in v.parts)
                    foreach (PartModule m in p.Modules)
                    {
                        ModuleEngines e = m as ModuleEngines;
                        if (e == null || e.flameout) continue;
                        bool liquid = false;
                        foreach (Propellant pr in e.propellants)
                            if (pr.name == "LiquidFuel") liquid = true;
                        if (!liquid) continue;
                        if (e.EngineIgnited) burning.Add(p);
                        else if (p.inverseStage < v.currentStage) tanks.Add(p);
                    }
            }
            catch (Exception) { burning.Clear(); tanks.Clear(); }
            // With burningOnly, nothing alight means no value.
            if (burningOnly && burning.Count == 0) return double.NaN;
            string where = "the burning stage";
            List<Part> stage = burning;
            if (stage.Count == 0 && tanks.Count > 0)
            {
                // The highest inverseStage among the waiting engines fires next. Example: current
                // stage 3 with waiting engines at 2 and 0 picks stage 2.
                int next = int.MinValue;
                foreach (Part t in tanks) if (t.inverseStage > next) next = t.inverseStage;
                stage = tanks.FindAll(p => p.inverseStage == next);
                where = "the next stage (stage " + next + ", no engine running)";
            }
            var counted = new HashSet<Part>();
            try
            {
                // Each engine's crossfeed set adds every part that feeds it; the HashSet counts a
                // tank shared by several engines only once.
                foreach (Part p in stage)
                    if (p.crossfeedPartSet != null)
                    {
                        foreach (Part q in p.crossfeedPartSet.GetParts()) counted.Add(q);
                    }
                    else counted.Add(p);
            }
            catch (Exception) { counted.Clear(); }
            double amount = 0, max = 0;
            foreach (Part p in counted)
                foreach (PartResource r in p.Resources)
                    if (r.resourceName == "LiquidFuel") { amount += r.amount; max += r.maxAmount; }
            // Tiny capacities give no value, avoiding a division by near zero; 180 of 360 units
            // gives 50.
            if (max > 0.01)
            {
                if (log) Log.Info("Runtime voice: fuel " + amount.ToString("0") + " / " + max.ToString("0") + " in " + where + " (" + counted.Count + " parts)");
                return 100 * amount / max;
            }
            if (log) Log.Info("Runtime voice: no fuel value (no liquid engine with tanks)");
            return double.NaN;
        }

        /// <summary>
        /// Sums the named resource over every part of the vessel as a percentage; no capacity or an
        /// error gives NaN.
        /// </summary>
        private static double ResourcePercent(Vessel v, string resource)
        {
            double amount = 0, max = 0;
            try
            {
                foreach (Part p in v.parts)
                    foreach (PartResource r in p.Resources)
                        if (r.resourceName == resource) { amount += r.amount; max += r.maxAmount; }
            }
            catch (Exception) { return double.NaN; }
            return max > 0.01 ? 100 * amount / max : double.NaN;
        }

        /*** Speak one named kind: pick a template that fits the current values and queue it.
             Returns false when nothing fits. ***/
        private bool QueueKind(string kind, string sit, Dictionary<string, double> nums,
                               Dictionary<string, string[]> names, float delay, bool report, double replyChance = 0.45)
        {
            // Fitting filters the loaded templates by kind, situation and the values and names
            // present.
            List<RuntimeTemplate> fit = RuntimeLines.Fitting(PhraseClips.runtimeTemplates, kind, sit, nums, names);
            if (kind == "science" || kind == "science_pts")
            {
                // Science templates with topic tags must fit the current topic or its general
                // group; untagged ones are dropped when that group is "deploy". With 70 percent
                // chance the choice narrows to templates tagged with this exact topic.
                string topic = runtimeTopic;
                string gen = RuntimeLines.GeneralOf(PhraseClips.runtimeTemplates, topic);
                fit.RemoveAll(t => t.On.Count > 0 ? !RuntimeLines.OnFits(t, topic, gen) : gen == "deploy");
                var mine = fit.FindAll(t => t.On.Contains(topic ?? ""));
                if (mine.Count > 0 && rng.NextDouble() < 0.7) fit = mine;
            }
            if (kind == "contract_funds" || kind == "contract_done" || kind == "contract_failed")
            {
                string topic = runtimeTopic;
                // Tagged contract templates need a matching topic, while untagged ones always
                // stay; exact matches are preferred 70 percent of the time.
                fit.RemoveAll(t => t.On.Count > 0 && (topic == null || !t.On.Contains(topic)));
                var mine = fit.FindAll(t => topic != null && t.On.Contains(topic));
                if (mine.Count > 0 && rng.NextDouble() < 0.7) fit = mine;
            }
            // Each live event keeps its own lines.
            if (kind == "event")
            {
                string topic = runtimeTopic;
                // Event templates must fit the current topic through OnFits.
                fit.RemoveAll(t => !RuntimeLines.OnFits(t, topic));
            }
            // Prefer lines not said recently.
            var fresh = fit.FindAll(t => !recentRuntime.Contains(t.Id));
            if (fresh.Count > 0) fit = fresh;
            // Routine speech stays quiet rather than repeat itself.
            else if (kind == "report" || kind == "warp" || kind == "eva") return false;
            if (fit.Count == 0) return false;
            // On EVA, lines written for splashing down or for thrusting in orbit are
            // preferred when they fit.
            if (kind == "eva")
            {
                double splashed;
                double thrusting;
                // Splashing down takes priority; thrusting in orbit comes second; otherwise there
                // is no preferred check.
                string need = nums.TryGetValue("splashed", out splashed) && splashed == 1 ? "splashed"
                    : sit == "orbit" && nums.TryGetValue("eva_thrusting", out thrusting) && thrusting == 1
                        ? "eva_thrusting" : null;
                var match = fit.FindAll(t => t.Checks.Exists(c => c.Key == need));
                // Matching templates are preferred 75 percent of the time.
                if (match.Count > 0 && rng.NextDouble() < 0.75) fit = match;
            }
            // A uniform random pick among the remaining candidates.
            RuntimeTemplate pick = fit[rng.Next(fit.Count)];
            QueueRuntimeOnly(pick, nums, names, delay, report, replyChance);
            return true;
        }

        /*** Routine report: a crew member (the last one who spoke, else a random one) says
             something about the current situation; on EVA it is an EVA line. ***/
        private bool QueueReport()
        {
            // On EVA the report is an "eva" kind, otherwise a plain "report", both with
            // ReplyChance.
            Vessel v = ActiveVessel;
            return QueueReport(v != null && v.isEVA ? "eva" : "report", ReplyChance);
        }

        private bool QueueReport(string kind, double replyChance = 0.45)
        {
            Vessel v = ActiveVessel;
            if (v == null) return false;
            string sit = SituationOf(v);
            // No report on the pad, where SituationOf gives null.
            if (sit == null) return false;
            var nums = new Dictionary<string, double>();
            var names = new Dictionary<string, string[]>();
            // This call logs its fuel figure, unlike the cached rebuild.
            CollectValues(v, sit, nums, names, true);
            var voices = host.roster.voices;
            if (voices.Count > 0)
            {
                // Same choice as Mission Control addressing: the recent speaker if still aboard,
                // else a random crew member.
                KerbalVoice k = lastCrewVoice != null && clock - lastCrewVoiceClock < RuntimeAnswerWindow && voices.Contains(lastCrewVoice)
                    ? lastCrewVoice : voices[rng.Next(voices.Count)];
                string[] first = FirstNames(k);
                if (first != null)
                {
                    // The kerbal name and crew conditions are added only when the kerbal has a
                    // usable first name.
                    names["kerbal"] = first;
                    CrewValues(k, v, nums);
                    reportKerbal = k;
                }
            }
            // reportKerbal is set only while the report is queued; finally clears it even when
            // QueueKind returns false or throws.
            try { return QueueKind(kind, sit, nums, names, 0.3f, true, replyChance); }
            finally { reportKerbal = null; }
        }

        /// <summary>
        /// Records the universal time at which the named kerbal started an EVA; a later start
        /// overwrites the earlier one, and an empty name is ignored.
        /// </summary>
        public void NoteEvaStart(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            try { evaStartUT[name] = Planetarium.GetUniversalTime(); }
            catch (Exception) { }
        }
    }
}
