/*
 * Decides what the probe says on the radio and when. Per-frame UpdateProbe resets probe state on
 * entering probe mode, ticks the context reader and counts down the next hail. FireProbe, the
 * callout, milestone, data, reaction and event entry points each pick a scene with PickProbe under
 * a shape filter and push it through EnqueueProbeScene into the shared ring queue (queue, head,
 * count, Capacity), falling back to ProbeBeep moods. airEventPrio, progress and hailLeft are
 * shared with the rest of the director. A second path runs probe-and-crew cabin chats whose
 * CabinBeep items StartCabinBeep plays on host.beep[1], and runtime MC stress lines are built from
 * telemetry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Veldalix
{
    /// <summary>
    /// Ground Control, the probe's part: pet talk, probe callouts, hails, data beeps and reactions,
    /// probe events, the probe-and-crew cabin chat and the runtime stress lines read from telemetry.
    /// </summary>
    public partial class ChatterDirector
    {
        #region PROBE

        /// <summary>
        /// Every path returns true, including the ones that queue nothing, so the caller always
        /// treats the tick as spent.
        /// </summary>
        private bool FireProbe(bool appendOverlap)
        {
            if (appendOverlap) return true;            // a second line right after one
            Settings s = host.settings;
            // With pet talk switched off or no signal, nothing is queued at all, not even the
            // fallback ping pattern further down.
            if (!s.probePetTalk || !host.signal.connected) return true;

            // --------------------------------------------------- asleep
            // A sleeping probe says MC's lines and nothing crewish.
            Predicate<PhraseScene> fits = x => ProbeRules.SceneFits(ProbeRules.ShapeOf(x), false, true)
                && (!host.stationMode || ProbeTense || (x.Lines.Count > 0 && x.Lines[0].Role == "mc"));
            // The fits filter keeps scenes whose shape passes SceneFits; in station mode it also
            // needs a tense probe or a scene whose first line belongs to the MC.
            if (ProbeAsleep)
            {
                // Only about one sleeping tick in four says anything; the rest pass silently.
                if (rng.NextDouble() < 0.25)
                {
                    // A sleeping probe's scene must carry at least one MC line on top of the usual
                    // fit.
                    Predicate<PhraseScene> asleepAndAwake = x => fits(x) && x.McLines > 0;
                    // A sleepy scene is tried first, then an ordinary chat scene with the same
                    // filter.
                    PhraseScene sleeper = PickProbe("probe_sleepy", asleepAndAwake, null)
                        ?? PickProbe("probe_chat", asleepAndAwake, null);
                    // The true flag is the same one TryProbeEvent passes for a sleeping probe,
                    // where the log marks the scene as MC only.
                    if (EnqueueProbeScene(sleeper, U(0f, DelayHissVolume), true, false))
                        Log.Info("Pet talk to a sleeping probe: " + sleeper.Id);
                }
                return true;
            }
            // --------------------------------------------------- awake
            // A contact callout is on the air together with its accompanying probe lines, so this tick
            // stays out of it.
            if (probeContextPending) return true;
            // Under load the runtime line that reads the telemetry goes first.
            if (ProbeTense && s.probeStressTalk && TryRuntimeProbeStress()) return true;
            // A quiet moment reads what the vessel is doing rather than drawing on the scene table.
            if (!ProbeTense && TryContextProbe(false)) return true;
            // A drowsy probe draws from the sleepy pool; otherwise from ordinary chat.
            string ev = ProbeDrowsy ? "probe_sleepy" : "probe_chat";
            PhraseScene scene = null;
            // The fallback chain runs in order: a stress scene for the dominant cause, then a
            // scared-mood scene from ev, then any fitting ev scene, then, when drowsy, an ordinary
            // chat scene. Each step runs only while nothing has been found yet.
            if (ProbeTense && s.probeStressTalk)
                scene = PickProbeCause("probe_stress", DominantCause, fits);
            if (scene == null && ProbeTense)
                scene = PickProbe(ev, x => fits(x) && HasProbeMood(x, "scared"), null);
            if (scene == null) scene = PickProbe(ev, fits, null);
            if (scene == null && ProbeDrowsy) scene = PickProbe("probe_chat", fits, null);
            if (scene != null && EnqueueProbeScene(scene, U(0f, DelayHissVolume), false, false))
            {
                Log.Info("Pet talk " + scene.Id + " (" + CurrentPhase + ", core " + Core + ")");
                return true;
            }
            // The log covers both cases: no scene was found, or one was found but
            // EnqueueProbeScene refused it.
            Log.Info("Pet talk: no scene for " + ev + " in phase " + CurrentPhase + ", core " + Core
                + (scene != null ? " (" + scene.Id + " not queued)" : string.Empty));
            // When a calm tick finds nothing, half the time a ping pattern fills the gap, provided
            // beeps are enabled.
            if (!ProbeTense && s.beepsEnabled && rng.NextDouble() < 0.5)
                Enqueue(UttKind.PingPattern, null, 0f, 0f, null);
            return true;
        }

        /// <summary>
        /// Runs every frame with the frame's dt. Outside probe mode it only clears the latch, so
        /// the next entry resets probe state again.
        /// </summary>
        private void UpdateProbe(float dt)
        {
            if (!host.probeMode)
            {
                wasProbeMode = false;
                // -1 is not above zero, so UpdateHail skips its countdown on return to probe mode
                // and may hail as soon as the air is free.
                hailLeft = -1f;
                return;
            }
            if (!wasProbeMode)
            {
                wasProbeMode = true;
                // The reset happens once per entry into probe mode, before the first context tick
                // or hail.
                ResetProbe();
                Log.Info("Probe mode: core " + Core);
            }
            // The context tick runs before the hail so a pending context callout can block the
            // hail this frame.
            ProbeContextTick();
            UpdateHail(dt);
        }

        // Nothing queued, nothing playing, no hold and no callout waiting.
        private bool AirFree { get { return count == 0 && Idle && !RadioAudible && !Holding && !calloutPending; } }

        // A cause with no scene of its own falls back to the scenes written for any cause.
        private PhraseScene PickProbeCause(string ev, string cause, Predicate<PhraseScene> fits)
        {
            PhraseScene scene = null;
            // Example: cause "heat" first looks for scenes with Cause "heat"; if none exist,
            // scenes whose Cause is an any-key are used. An any-key or NoCause skips straight to
            // that second search.
            if (!IsAnyKey(cause) && cause != NoCause)
                scene = PickProbe(ev, x => fits(x) && x.Cause == cause, null);
            return scene ?? PickProbe(ev, x => fits(x) && IsAnyKey(x.Cause), null);
        }

        // A probe_beep in the queue or already on the air: a callout must not land on top of one.
        private bool ProbeBeepPending()
        {
            // beep[1] is the channel StartCabinBeep plays probe beeps on, so a busy channel counts
            // as a beep on the air.
            if (host.beep[1].Busy) return true;
            // Walks the ring buffer from head. With head 5 and count 3 it checks slots 5, 6 and 7,
            // wrapping to 0 past Capacity.
            for (int i = 0; i < count; i++)
                if (queue[(head + i) % Capacity].who == UttKind.ProbeBeep) return true;
            return false;
        }

        // The callout's scene, else the situation's beeps; a refusal names the reason.
        public string PlayProbeCallout(string ev, string topic, string what)
        {
            // A null return means something was queued; any string is the refusal reason shown to
            // the caller.
            if (!host.CanStartAudio) return "gate " + host.gateReason;
            if (radioSilent) return "radio blackout";
            if (!host.settings.radioEnabled) return "radio disabled";
            if (!host.settings.probeCallouts) return "probe callouts off";
            if (string.IsNullOrEmpty(ev)) return "no probe callout for " + what;
            // The tourist staging call is tried before the link, sleep and queue checks, so a
            // tourist can call staging even when the probe could not.
            if (ev == "staging" && FireTouristStage()) return null;
            if (!ProbeLink) return "no link";
            if (ProbeAsleep) return "probe asleep";
            if (ProbeBeepPending()) return "probe busy";
            // Keeps 16 slots of headroom, the same margin PlayProbeData and TryProbeEvent use
            // before queuing a scene.
            if (count + 16 > Capacity) return "queue full";
            Tuning tu = Tu;
            PhraseScene scene = PickProbe(ev, x => ProbeRules.StartsWithProbe(x.Lines)
                && ProbeRules.SceneFits(ProbeRules.ShapeOf(x), false, true), topic);
            // Chatter is preempted only when no event holds the air, and this happens before
            // knowing whether a scene or only beeps will follow.
            if (airEventPrio == 0) PreemptChatter(true);
            if (scene != null)
            {
                // The MC joins only if the scene has MC lines and CalloutMcAllowed accepts the
                // random roll, the tuned chance and the time since the last MC callout against the
                // tuned gap. The fourth argument is true exactly when the MC is not to speak.
                bool withMc = scene.McLines > 0 && ProbeRules.CalloutMcAllowed(rng.NextDouble(),
                    tu.probeCalloutMcChance, clock - lastProbeCalloutMc, tu.probeCalloutMcGap);
                if (EnqueueProbeScene(scene, 0f, false, !withMc))
                {
                    // The MC timestamp moves only when an MC-bearing scene was really queued, so
                    // refused attempts do not consume the gap.
                    if (withMc) lastProbeCalloutMc = clock;
                    Log.Info("Probe callout (" + what + "): " + scene.Id + (withMc ? " with MC" : string.Empty));
                    return null;
                }
            }
            // With no scene, or one that failed to queue, the event's fallback mood is beeped
            // instead; events without a mood are refused.
            string mood = ProbeRules.FallbackMood(ev);
            if (mood == null) return "no probe scene";
            Enqueue(UttKind.ProbeBeep, mood, 0f, 0f, null);
            Log.Info("Probe callout (" + what + "): " + mood + " beeps only");
            return null;
        }

        /// <summary>
        /// Returns false without queuing on a closed gate, disabled radio, no link or a sleeping
        /// probe.
        /// </summary>
        public bool EnqueueProbeMilestone(string topic, float delay)
        {
            if (!host.CanStartAudio || !host.settings.radioEnabled || !ProbeLink || ProbeAsleep) return false;
            PhraseScene scene = PickProbe("probe_milestone",
                x => ProbeRules.SceneFits(ProbeRules.ShapeOf(x), false, true), topic);
            // Only a scene whose Topic equals the requested topic exactly is queued; any other
            // result returns false.
            if (scene == null || scene.Topic != topic || !EnqueueProbeScene(scene, delay, false, false)) return false;
            Log.Info("Probe milestone " + topic + ": " + scene.Id);
            return true;
        }

        /// <summary>
        /// The first call of a transmission on a quiet radio may get a full scene; later calls and
        /// busy radios get only the data beep.
        /// </summary>
        public void PlayProbeData(bool first)
        {
            if (!host.CanStartAudio || radioSilent || !host.settings.radioEnabled || !host.settings.probeTransmit) return;
            if (!ProbeLink || ProbeAsleep || ProbeBeepPending() || count + 16 > Capacity) return;
            if (first && !HasRadioItems() && !Holding)
            {
                PhraseScene scene = PickProbe("probe_data", x => ProbeRules.StartsWithProbe(x.Lines)
                    && ProbeRules.SceneFits(ProbeRules.ShapeOf(x), false, true), null);
                if (scene != null)
                {
                    // The ping is queued before the scene is tried, so if the scene does not
                    // queue, the ping stays and the plain data beep follows it.
                    if (host.settings.beepsEnabled)
                        Enqueue(UttKind.ControlFx, "beeps/ping", 0f, 0f, null);
                    if (EnqueueProbeScene(scene, 0.2f, false, false))
                    {
                        Log.Info("Probe data: " + scene.Id);
                        return;
                    }
                }
            }
            // The data beep starts 0.1 after the previous item and needs no scene.
            Enqueue(UttKind.ProbeBeep, "beeps/probe_data", 0.1f, 0f, null);
            Log.Debug("Probe data beep" + (first ? " (send started)" : string.Empty));
        }

        // The hail counts with the game speed and only runs in a gap between lines.
        private void UpdateHail(float dt)
        {
            // Hails never run in station mode or with the setting off.
            if (host.stationMode) return;
            if (!host.settings.probeHail) return;
            // While holdoff is positive the countdown is frozen, not merely delayed.
            if (holdoff > 0f) return;
            if (hailLeft > 0f)
            {
                // The countdown is in radio time. At a RadioRate of 2, a hailLeft of 5 runs out
                // after 2.5 s of dt.
                hailLeft -= dt * RadioRate;
                return;
            }
            // Busy air, or a radio line within the last 2 s of clock, retries after 1 unit instead
            // of a full gap.
            if (!AirFree || clock - lastRadioClock < 2f)
            {
                hailLeft = 1f;
                return;
            }
            // When a hail is not allowed in this phase, state or somber mood, it retries after 5
            // units.
            if (!ProbeRules.HailMayStart(CurrentPhase, ProbeLink, ProbeAsleep, host.stationMode) || Somber)
            {
                hailLeft = 5f;
                return;
            }
            // The next gap is set before the attempt, so StartProbeHail's log can report it, and a
            // failed attempt still waits the full gap.
            hailLeft = NextHailGap();
            StartProbeHail();
        }

        /// <summary>
        /// Repeats the setting and HailMayStart checks so it can be called on its own, not only
        /// from UpdateHail.
        /// </summary>
        private bool StartProbeHail()
        {
            if (!host.settings.probeHail
                || !ProbeRules.HailMayStart(CurrentPhase, ProbeLink, ProbeAsleep, host.stationMode) || Somber)
                return false;
            // A context line read from the vessel takes the hail's place when one is available.
            if (TryContextProbe(true)) return true;
            PhraseScene scene = PickProbe("probe_hail", x => ProbeRules.StartsWithProbe(x.Lines)
                && ProbeRules.SceneFits(ProbeRules.ShapeOf(x), false, true), null);
            if (scene == null || !EnqueueProbeScene(scene, U(0.2f, 0.6f), false, false)) return false;
            // A hail pulls progress back to at most half of target. With target 60 and progress
            // 45, progress becomes 30.
            if (progress > target * 0.5f) progress = target * 0.5f;
            // Dividing by RadioRate turns the radio-time gap back into seconds for the log.
            Log.Info("Probe hail " + scene.Id + " queued, next in about " + (hailLeft / RadioRate).ToString("0") + " s");
            return true;
        }

        /// <summary>
        /// Without preempt, the reaction is skipped whenever radio items are queued or a hold is
        /// on.
        /// </summary>
        public bool EnqueueProbeReaction(string ev, float delay, bool preempt)
        {
            if (!host.CanStartAudio || !host.settings.radioEnabled) return false;
            if (!ProbeLink || ProbeAsleep)
            {
                Log.Debug("Probe reaction " + ev + " skipped: " + (ProbeAsleep ? "asleep" : "no link"));
                return false;
            }
            if (!preempt && (HasRadioItems() || Holding))
            {
                Log.Debug("Probe reaction " + ev + " skipped: radio busy");
                return false;
            }
            PhraseScene scene = PickProbe(ev, x => ProbeRules.SceneFits(ProbeRules.ShapeOf(x), false, true), null);
            // With preempt, chatter is cleared before the scene is known, so even a beep-only
            // fallback interrupts it.
            if (preempt) PreemptChatter(true);
            if (scene != null && EnqueueProbeScene(scene, delay, false, false))
            {
                Log.Info("Probe reaction " + ev + ": scene " + scene.Id + " (core " + scene.Core + ")");
                return true;
            }
            string mood = ProbeRules.FallbackMood(ev);
            // The beep fallback needs only one free slot, unlike the 16-slot margin used for
            // scenes.
            if (mood == null || count + 1 > Capacity) return false;
            Enqueue(UttKind.ProbeBeep, mood, delay, 0f, null);
            Log.Info("Probe reaction " + ev + ": " + mood + " beeps only");
            return true;
        }

        /// <summary>
        /// Wait means try the request again later, Drop discards it, and Played means it was
        /// queued; why carries the reason for the other two.
        /// </summary>
        private EvGo TryProbeEvent(EventRequest r, out string why)
        {
            why = null;
            string ev = r.ev;
            ProbeEventPlan plan = ProbeRules.PlanFor(ev);

            // A closed audio gate is temporary, so the request waits; a missing phrase table drops
            // it.
            if (!host.CanStartAudio) { why = "gate " + host.gateReason; return EvGo.Wait; }
            if (!PhraseClips.Loaded) { why = "Veldalix table not loaded"; return EvGo.Drop; }

            // For events with no probe plan, only final events play, and then only as a single MC
            // line.
            if (plan == ProbeEventPlan.Drop)
            {
                if (ev == "signal_lost") { why = "probe out of contact"; return EvGo.Drop; }
                if (!FinalEvent(ev) || !host.settings.radioEnabled) { why = "not in probe mode"; return EvGo.Drop; }
                // Waits while anything is queued, a hold is on, or an event of equal or higher
                // priority is on the air.
                if (HasRadioItems() || Holding || airEventPrio >= r.priority)
                { why = "radio busy"; return EvGo.Wait; }
                PhraseEntry first = FirstLine(PickFinalScene(ev));
                // If the final scene's first line is not the MC's, the event is dropped rather
                // than played with crew or probe lines.
                if (first == null || first.Role != "mc")
                { why = "no MC-only " + ev + " line"; return EvGo.Drop; }
                PreemptChatter(true);
                EnqueueMc(first.Folder, U(0.2f, 0.6f), first, null);
                // The air priority is raised to at least 1, so even a priority-0 event marks the
                // air as taken. Example: current 0 and priority 0 gives 1.
                airEventPrio = Math.Max(airEventPrio, Math.Max(1, r.priority));
                // Losing the crew also starts the somber mood, which later blocks missionish
                // events and hails.
                if (ev == "crew_lost") StartSomber("crew lost");
                lastEventResult = ev + " played (probe mode, MC only)";
                return EvGo.Played;
            }

            // Sphere-of-influence entries drop outright in a blackout; mission events wait out
            // somber moods and serious phases.
            bool soi = ev == "soi_enter";
            bool missionish = soi || ev == "science" || ev == "probe_milestone" || ev == "probe_rover";
            bool blackedOut = radioSilent || InBlackoutPhase;
            if (soi && blackedOut) { why = "blackout"; return EvGo.Drop; }
            if (missionish && Somber) { why = "somber"; return EvGo.Wait; }
            if (missionish && FlightPhase.IsSerious(CurrentPhase)) { why = "serious phase"; return EvGo.Wait; }
            if (calloutPending) { why = "callout waiting"; return EvGo.Wait; }

            // Preempting events wait only for an equal or higher priority on the air; others wait
            // for any queued item, hold or event on the air.
            bool preempts = Preempts(ev);
            if (preempts)
            {
                if (airEventPrio >= r.priority) { why = "event on the air"; return EvGo.Wait; }
            }
            else if (HasRadioItems() || Holding || airEventPrio > 0)
            { why = "radio busy"; return EvGo.Wait; }
            // The 16-slot headroom applies only to non-preempting events; preempting ones clear
            // chatter first.
            if (count + 16 > Capacity && !preempts) { why = "queue full"; return EvGo.Wait; }

            // Link and sleep are read once so the scene filter and the queue call see the same
            // state.
            bool wired = ProbeLink;
            bool asleep = ProbeAsleep;
            // A lost link makes the event wait, not drop, so it can play once contact returns.
            if (!wired) { why = "no link"; return EvGo.Wait; }

            // A report for another body names that body: the overrides hold it for the selection and
            // are given back in the finally.
            string keepOverride = bodyOverride;
            string keepName = bodyNameOverride;
            // An empty body clears the override to null; the display name is copied as given.
            bodyOverride = string.IsNullOrEmpty(r.body) ? null : r.body;
            bodyNameOverride = r.bodyName;
            try
            {
                PhraseScene sc = PickProbe(ev, x =>
                {
                    ProbeShape shape = ProbeRules.ShapeOf(x);
                    // A sleeping probe takes only scenes with no crew lines and at least one MC
                    // line; an awake one uses SceneFits.
                    return asleep ? shape.crew == 0 && shape.mc > 0 : ProbeRules.SceneFits(shape, false, true);
                }, r.topic);
                if (sc == null)
                {
                    string mood = ProbeRules.FallbackMood(ev);
                    // A sleeping probe gets no beep fallback, so the event is dropped.
                    if (mood == null || asleep)
                    { why = "no probe scene"; return EvGo.Drop; }
                    if (preempts)
                        PreemptChatter(true);
                    // Preempting events start after 0.25; others after a short random gap.
                    Enqueue(UttKind.ProbeBeep, mood, preempts ? 0.25f : U(0.2f, 0.6f), 0f, null);
                    Log.Info("Event " + ev + ": no probe scene, " + mood + " beeps only");
                }
                else
                {
                    if (preempts)
                        PreemptChatter(true);
                    // A refused scene makes the event wait; the finally block still restores both
                    // overrides.
                    if (!EnqueueProbeScene(sc, preempts ? 0.25f : U(0.2f, 0.6f), asleep, false))
                    { why = "wait"; return EvGo.Wait; }
                    Log.Info("Event " + ev + ": probe scene " + sc.Id + " (core " + sc.Core + ", topic " + sc.Topic + ")"
                        + (asleep ? ", MC only (asleep)" : string.Empty));
                }
            }
            finally
            {
                bodyOverride = keepOverride;
                bodyNameOverride = keepName;
            }
            // Raised only on success, so waits and drops leave the air priority as it was.
            airEventPrio = Math.Max(airEventPrio, Math.Max(1, r.priority));
            if (progress > target * 0.5f) progress = target * 0.5f;   // the drift has earned its moment
            lastEventResult = ev + " played (probe)";
            return EvGo.Played;
        }

        // ------------------------------------------------------- debug

        // Plays any probe scene matching the event / phase / topic for the current core,
        // regardless of signal and whether the probe is asleep: silence is reported separately.
        private string DebugPlayProbe(string evt, string phase, string topic)
        {
            // Collects every probe scene, except probe-crew events, that matches the given event,
            // phase, topic and current core and is playable; empty filters match anything.
            var ok = new List<PhraseScene>();
            foreach (PhraseScene s in PhraseClips.table.Scenes)
            {
                if (!s.IsProbe) continue;
                if (PhraseTable.IsProbeCrewEvent(s.Event)) continue;
                // With debugSlotsOnly set, only scenes that have slots are considered.
                if (debugSlotsOnly && !s.HasSlots) continue;
                if (!string.IsNullOrEmpty(evt) && s.Event != evt) continue;
                if (!string.IsNullOrEmpty(phase) && !PhraseTable.PhaseMatches(s.Phase, phase)) continue;
                if (!string.IsNullOrEmpty(topic) && !PhraseTable.TopicMatches(s.Topic, topic)) continue;
                if (!PhraseTable.CoreMatches(s.Core, Core)) continue;
                if (!PhraseClips.Playable(s)) continue;
                ok.Add(s);
            }
            // lastSceneId is passed to the weighted pick and then replaced by the chosen scene.
            PhraseScene pick = ProbeRules.PickWeighted(ok, Core, rng, lastSceneId);
            string want = (string.IsNullOrEmpty(evt) ? "any" : evt) + "/core " + Core;
            if (pick == null) return "no probe scene matches " + want;
            lastSceneId = pick.Id;
            string label = pick.Id + " (" + pick.Event + "/" + pick.Phase + "/core " + pick.Core + ")";
            ProbeShape shape = ProbeRules.ShapeOf(pick);
            // Chatter is preempted and the hold cleared so the debug scene starts without waiting.
            PreemptChatter(false);
            holdUntil = -1f;
            if (!EnqueueProbeScene(pick, 0.2f, false, false))
                return "not played: queue full or nothing playable now, " + label;
            Log.Info("Debug play " + label + " for " + want);
            // The suffixes report cases where the scene was queued but parts of it will be silent.
            return "played " + label
                + (ProbeAsleep && shape.probe > 0 ? " (probe asleep: no beeps)" : string.Empty)
                + (!host.signal.connected && shape.NeedsSignal ? " (no signal: radio lines skipped)" : string.Empty);
        }

        #endregion

        #region CONVERSATION PAIR

        // Probe and crew chat needs the setting, a probe core that is awake and the phrase table;
        // in probe mode only with a tourist cabin.
        private bool ProbeCrewPossible
        {
            get
            {
                return host.settings.probeCrewChats && (!host.probeMode || host.touristCabin)
                    && host.probeCoreKey != null && !ProbeAsleep && PhraseClips.Loaded;
            }
        }

        /// <summary>
        /// With fewer than two speakable crew, the probe chat is tried every time; otherwise only
        /// at the tuned share. If it fails, intercom chat runs only with two speakers, so one
        /// speaker and no probe chat means nothing is said.
        /// </summary>
        private void FireChat(bool probeCrew, int speakable)
        {
            if (probeCrew && (speakable < 2 || rng.NextDouble() < Tu.probeCrewShare))
            {
                if (FireProbeCrew()) return;
            }
            if (speakable >= 2) FireIntercom(false, null);
        }

        /// <summary>
        /// A context line about the vessel takes priority over table scenes.
        /// </summary>
        private bool FireProbeCrew()
        {
            if (TryContextCrewProbe()) return true;
            List<KerbalVoice> voices = host.roster.voices;
            KerbalVoice speaker = Effects ? host.roster.PickIntercomA(rng, null, null) : KerbalVoice.Pick(voices, null, rng, null);
            if (speaker == null) return false;
            // A panicking speaker uses the band name at index 1 instead of its own.
            string band = KerbalVoice.BandNames[speaker.band == Band.Panic ? 1 : (int)speaker.band];
            // Both helpers are built per band name and exclude staging scenes, which only
            // FireTouristStage plays.
            Func<string, Func<Predicate<PhraseScene>, PhraseScene>> pickFor = b => filter =>
                PickProbe("probe_crew", x => x.Band == b && x.Topic != "staging" && filter(x), null);
            Func<string, Func<Predicate<PhraseScene>, List<PhraseScene>>> poolFor = b => filter =>
                PhraseClips.Loaded
                    ? PhraseClips.table.ProbeScenesFor("probe_crew", Core, CurrentPhase, false,
                        x => x.Band == b && x.Topic != "staging" && PhraseClips.Playable(x) && filter(x) && SlotsOk(x))
                    : new List<PhraseScene>();
            PhraseScene scene = PreferFor(speaker, band, pickFor(band), poolFor(band), null);
            // A speaker outside the calm band falls back to calm scenes when its own band has
            // none.
            if (scene == null && band != "calm")
                scene = PreferFor(speaker, "calm", pickFor("calm"), poolFor("calm"), null);
            if (scene == null) return false;
            return QueueProbeCrew(speaker, scene, false);
        }

        // A tourist calls the staging first, now and then, instead of the probe callout.
        private bool FireTouristStage()
        {
            // Gives up if there is no tourist cabin, the intercom is off, a chat is queued, or the
            // random roll is at or above TouristStageChance.
            if (!host.touristCabin || !host.settings.intercomEnabled || HasChatItems() || rng.NextDouble() >= TouristStageChance)
                return false;
            KerbalVoice tourist = host.roster.PickWithTrait("tourist", rng, null);
            if (tourist == null) return false;
            // Only staging scenes that fit this tourist are considered.
            PhraseScene scene = PickProbe("probe_crew", x => x.Topic == "staging" && FitsSpeaker(x, tourist), null);
            if (scene == null || !QueueProbeCrew(tourist, scene, true)) return false;
            Log.Info("Probe callout (staging): " + tourist.displayName + " calls it first, scene " + scene.Id);
            return true;
        }

        /// <summary>
        /// Needs 2 slots per line plus one: each crew line takes a click and the line, and a
        /// trailing click may follow. Three lines need 7 free slots.
        /// </summary>
        private bool QueueProbeCrew(KerbalVoice speaker, PhraseScene sc, bool forced)
        {
            List<PhraseEntry> lines = PlayLines(sc);
            if (lines.Count == 0 || count + 2 * lines.Count + 1 > Capacity) return false;
            // Both chat slots hold the same speaker, since the other party is the probe.
            chatA = speaker;
            chatB = speaker;
            chatForced = forced;
            chatStarted = false;
            lastChatClock = clock;
            // chatLimit is the stress ceiling StartCabinBeep checks for unforced chats.
            chatLimit = IntercomAbortLimit;
            Tuning tu = Tu;
            string lastRole = null;
            for (int i = 0; i < lines.Count; i++)
            {
                PhraseEntry line = lines[i];
                // The first line starts after a short random delay; later lines are spaced by the
                // tuned intercom gaps.
                float gap = i == 0 ? U(0f, DelayHissVolume) : U(tu.intercomGapMin, tu.intercomGapMax);
                Utterance u;
                if (line.Role == "probe")
                {
                    // Probe lines become cabin beeps that StartCabinBeep plays; crew lines are a
                    // click followed 0.04 later by the spoken line.
                    u = Enqueue(UttKind.CabinBeep, null, gap, 0f, null);
                }
                else
                {
                    Enqueue(UttKind.IntercomClick, null, gap, 0f, null);
                    u = Enqueue(UttKind.IntercomLine, null, 0.04f, 0f, speaker);
                }
                // The entry is attached to the item that carries the line, so its subtitle and
                // beep mood travel with it.
                if (u != null) u.entry = line;
                lastRole = line.Role;
            }
            // A closing click follows only when a crew member spoke last.
            if (lastRole == "crew") Enqueue(UttKind.IntercomClick, null, 0.1f, 0f, null);
            // Stamped so the repetition memory can space out this scene, event and cause.
            probeRepeat.Stamp(sc.Id, sc.Event, sc.Cause, clock);
            Log.Debug("Probe and crew chat queued: " + ProbeDisplayNameSafe + " and " + speaker.displayName
                + ", scene " + sc.Id + " (" + sc.Band + ")");
            return true;
        }

        /// <summary>
        /// Each refusal names the first failing check; on success chatter is preempted and the hold
        /// cleared before the chat is queued.
        /// </summary>
        private string DebugPlayProbeCrew()
        {
            if (host.probeCoreKey == null) return "not played: no probe core on this vessel";
            if (!host.settings.intercomEnabled) return "not played: the intercom is off";
            if (ProbeAsleep) return "not played: the probe is asleep (no power)";
            if (host.roster.SpeakableCount() < 1) return "not played: nobody aboard can talk";
            if (HasChatItems() || IntercomAudible) return "not played: a chat is queued or playing, try again after it";
            PreemptChatter(true);
            holdUntil = -1f;
            return FireProbeCrew()
                ? "played a probe and crew chat (see KSP.log for the scene)"
                : "not played: no probe_crew scene fits this phase";
        }

        /// <summary>
        /// If reading the display name throws, the core key is shown instead.
        /// </summary>
        private string ProbeDisplayNameSafe
        {
            get
            {
                try
                {
                    return host.ProbeDisplayName;
                }
                catch (Exception)
                {
                    return Core;
                }
            }
        }

        // The probe's line in a cabin chat: its beeps on the second beep channel with a subtitle,
        // or the subtitle alone when there is no clip.
        private StartResult StartCabinBeep(Utterance u, out VoiceChannel ch)
        {
            ch = null;
            Settings s = host.settings;
            PhraseEntry entry = u.entry;
            // An unforced chat aborts once stress exceeds chatLimit, as it does when the speaker
            // cannot chat, the cabin is not a tourist one in probe mode, or the probe is gone or
            // asleep. abortChat tells the rest of the chat to stop.
            if ((!chatForced && host.stress.stress > chatLimit) || !CanChat(chatA)
                || (host.probeMode && !host.touristCabin) || host.probeCoreKey == null || ProbeAsleep)
            {
                abortChat = true;
                return StartResult.Skip;
            }
            VoiceChannel beep = host.beep[1];
            // A busy beep channel makes this item wait rather than skip.
            if (beep.Busy) return StartResult.Wait;
            // Lines without a beep mood use "curious".
            string mood = entry != null && !string.IsNullOrEmpty(entry.Beep) ? entry.Beep : "curious";
            string subtitle = entry != null ? PhraseClips.Subtitle(entry) : ProbeRules.BeepSubtitle(mood);
            string name = ProbeDisplayNameSafe;
            AudioClip clip = s.beepsEnabled ? VoiceClip(host.probeVoice, mood) : null;
            // With beeps off or no clip for the mood, only the subtitle shows and the item counts
            // as finished at once.
            if (clip == null)
            {
                ShowProbeSubtitle(name, subtitle, BlackoutNoticeDelayMin);
                return StartResult.Instant;
            }
            if (s.intercomRadioFx)
            {
                RadioProfile profile = Profile;
                beep.SetBand(profile.HighPassHz, profile.LowPassHz);
                // Distortion is half the profile's, but never below 0.08. A profile at 0.4 gives
                // 0.2; one at 0.1 gives 0.08.
                beep.baseDistortion = Math.Max(0.08f, 0.5f * profile.Distortion);
            }
            else
            {
                beep.SetBand(CabinBeepHighPass, CabinBeepLowPass);
                beep.baseDistortion = 0f;
            }
            beep.Play(clip, CabinBeepVolume, ProbeDrowsy ? 0.9f : 1f, false, 0f);
            beep.probeBeep = true;
            beep.dropout = 0f;
            // The subtitle stays at least as long as the beep plus one second.
            ShowProbeSubtitle(name, subtitle, Math.Max(BlackoutNoticeDelayMin, beep.duration + 1f));
            // The channel is kept so the cabin beep can be tracked after it starts.
            cabinBeepCh = beep;
            lastLine = "cabin " + name + ": " + mood + " beeps (" + beep.clipName + ")";
            Audit.Add(lastLine);
            Log.Debug("cabin beep " + name + " " + mood + " " + beep.clipName);
            ch = beep;
            return StartResult.Started;
        }

        #endregion

        #region RUNTIME

        // MC's line for a tense probe, built from what the telemetry says just now.
        private bool TryRuntimeProbeStress()
        {
            // Needs the MC runtime voice, a tense probe, the setting, a link and an awake probe.
            if (!RuntimeOn || !ProbeTense || !host.settings.probeStressTalk || !ProbeLink || ProbeAsleep) return false;
            Vessel vessel = ActiveVessel;
            if (vessel == null) return false;
            string cause = ProbeContext.StressCause(DominantCause);
            // Reaching HeatNoticeTime in stress switches the line to the panic level.
            bool panic = host.stress.stress >= HeatNoticeTime;
            string level = panic ? "panic" : "tense";
            Dictionary<string, double> nums = ProbeContext.StressValues(host.sample, host.stress.stress, panic);
            var slots = new Dictionary<string, string[]>();
            // The probe slot holds the respelled name first and the plain display name second.
            slots["probe"] = new string[] { RuntimeSpeech.Respell(host.ProbeDisplayName), host.ProbeDisplayName };
            // The body slot is added only when the active vessel's body is known.
            string[] body = BodyNames(BodyName);
            if (body != null) slots["body"] = body;
            string es, en;
            // Each cause has a Spanish and an English template with {probe} and {x_…}
            // placeholders; unknown causes get a general line.
            switch (cause)
            {
                case "q":
                    es = "{probe}, presión dinámica de {x_q_kpa} kilopascales. Vigilamos las cargas.";
                    en = "{probe}, dynamic pressure {x_q_kpa} kilopascals. Monitoring the loads.";
                    break;
                case "spin":
                    es = "{probe}, giro de {x_spin_rpm} revoluciones por minuto. Vigilamos la actitud.";
                    en = "{probe}, rotation {x_spin_rpm} revolutions per minute. Monitoring attitude.";
                    break;
                case "heat":
                    es = "{probe}, temperatura al {x_heat_pct} por ciento del límite. Vigilamos la estructura.";
                    en = "{probe}, temperature at {x_heat_pct} percent of the limit. Monitoring the structure.";
                    break;
                case "gforce":
                    es = "{probe}, carga de {x_load_g}. Vigilamos las fuerzas.";
                    en = "{probe}, load {x_load_g} g. Monitoring the forces.";
                    break;
                case "fuel":
                    es = "{probe}, combustible al {x_fuel_pct} por ciento. Revisamos las reservas.";
                    en = "{probe}, fuel at {x_fuel_pct} percent. Checking reserves.";
                    break;
                case "ground":
                    es = "{probe}, altura {x_height_m} metros. Descenso {x_descent_ms} metros por segundo.";
                    en = "{probe}, height {x_height_m} meters. Descent {x_descent_ms} meters per second.";
                    break;
                case "plasma":
                    es = "{probe}, el plasma afecta al enlace. Te escuchamos mientras podemos.";
                    en = "{probe}, plasma is affecting the link. Listening while we can.";
                    break;
                case "engine_out":
                    es = "{probe}, detectamos un motor apagado. Revisamos el estado.";
                    en = "{probe}, an engine has flamed out. Checking its status.";
                    break;
                case "impulse":
                    es = "{probe}, hemos visto la sacudida. Comprobamos la telemetría.";
                    en = "{probe}, we saw the jolt. Checking telemetry.";
                    break;
                default:
                    es = "{probe}, estamos atentos a la telemetría. Seguimos contigo.";
                    en = "{probe}, watching telemetry closely. We're still with you.";
                    break;
            }
            // The runtime kind for an MC stress line is warmed before the exchange is requested.
            WarmOnce(RuntimeDelivery.KindFor("mc", level, "chatter", "probe_stress"));
            // The check passed in is re-run later: the line stays valid only while stress talk is
            // on, the probe is tense, the panic level and cause are unchanged, and the readings
            // still count as fresh. A drop below HeatNoticeTime after a panic line was built fails
            // it.
            return ContextExchange("stress-" + cause, es, en, "scared", nums, slots, false, null, null, null,
                () => host.settings.probeStressTalk && ProbeTense
                    && (host.stress.stress >= HeatNoticeTime) == panic
                    && ProbeContext.StressCause(DominantCause) == cause
                    && ProbeContext.StressReadingFresh(nums, ProbeContext.StressValues(host.sample, host.stress.stress, panic), cause),
                null, cause, level);
        }

        /// <summary>
        /// True while fewer than NameGap clock units have passed since a name was last said.
        /// </summary>
        private bool NamesRecent { get { return clock - lastNameClock < NameGap; } }

        private void NameSaid()
        {
            lastNameClock = clock;
        }

        // A version of a runtime template, preferring the ones that name nobody while names were said recently.
        private int PickRuntimeVersion(RuntimeTemplate t, List<int> vs, bool fewNames)
        {
            // Returns -1 when no version is available.
            if (vs == null || vs.Count == 0) return -1;
            if (fewNames)
            {
                // When names were said recently, versions whose English text names nobody are
                // preferred, if any exist. From versions 0, 1 and 2 where 1 names someone, only 0
                // and 2 remain.
                List<int> unnamed = vs.FindAll(i => !SubtitleSlots.NamesSomeone(t.Versions[i][1]));
                if (unnamed.Count > 0) vs = unnamed;
            }
            // Version indices become invariant strings so the memory can take one; without a
            // memory pick, a random version is used.
            List<string> keys = vs.ConvertAll(i => i.ToString(CultureInfo.InvariantCulture));
            string taken = Mem.TakeValue("version:" + t.Id, keys, rng);
            int pick = taken != null ? int.Parse(taken, CultureInfo.InvariantCulture) : vs[rng.Next(vs.Count)];
            // A pick that names someone restarts the name gap.
            if (SubtitleSlots.NamesSomeone(t.Versions[pick][1])) NameSaid();
            return pick;
        }

        /// <summary>
        /// On when Missing("mc") returns null.
        /// </summary>
        private bool RuntimeOn { get { return RuntimeVoice.Missing("mc") == null; } }

        public string RuntimeStats
        {
            get
            {
                // The counters are joined into one readable status line.
                return runtimeAsked + " asked, " + runtimeUsed + " played, " + runtimeLate + " too late, "
                    + runtimeFailed + " failed, " + runtimeOnly + " runtime-only lines";
            }
        }

        private RuntimeVoice Voice
        {
            get
            {
                // The shared runtime voice is stored on the host the first time it is needed.
                if (host.runtimeVoice == null) host.runtimeVoice = RuntimeVoice.Shared;
                return host.runtimeVoice;
            }
        }

        private static string KindFor(KerbalVoice sp)
        {
            // Only a female speaker gets "f"; a null speaker counts as "m".
            return sp != null && sp.isFemale ? "f" : "m";
        }

        private bool RuntimeCanSpeak(PhraseEntry e)
        {
            // Subtitle-only lines and lines without Spanish text are never spoken at runtime.
            if (e == null || e.SubtitleOnly || string.IsNullOrEmpty(e.Spanish) || !RuntimeOn) return false;
            // MC lines need only the MC voice; other roles need either the "m" or the "f" voice.
            return e.Role == "mc" || RuntimeVoice.Missing("m") == null || RuntimeVoice.Missing("f") == null;
        }

        private Vessel ActiveVessel
        {
            get
            {
                // Any exception while reading the active vessel yields null, which callers treat
                // as no vessel.
                try
                {
                    return FlightGlobals.ActiveVessel;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        private string BodyName
        {
            get
            {
                Vessel vessel = ActiveVessel;
                // Null when there is no active vessel.
                return vessel != null ? Names.OfBody(vessel.mainBody) : null;
            }
        }

        private static string[] BodyNames(string bodyName)
        {
            // Returns the spoken form and the English form of the body, or null when no body name
            // is given.
            if (string.IsNullOrEmpty(bodyName)) return null;
            return new string[] { RuntimeLines.BodySpoken(bodyName), RuntimeLines.BodyEnglish(bodyName) };
        }

        #endregion

    }
}
