using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veldalix
{
    public sealed partial class ChatterDirector
    {
        /// Tick while the ship is frozen: only the clock, the closed gate, mods and the queue run.
        public void UpdateFrozenShip(float dt)
        {
            clock += dt;
            // Radio audibility still refreshes while frozen, so radio-gap timing does not jump
            // when the ship thaws.
            if (RadioAudible || Holding) lastRadioClock = clock;
            UpdateClosedGate(true);
            ModTick();
            ProcessQueue();
        }

        private bool DockHoldNow
        {
            // Docking holds the air only while stress stays below the intercom ceiling; above it,
            // normal chatter resumes.
            get { return host.DockingHoldsAir && host.stress.stress < Tu.intercomMaxStress; }
        }

        public void Update(float dt)
        {
            clock += dt;
            TickUndock();
            Tuning tu = Tu;
            float s = host.stress.stress;
            float rate = host.settings.rateMultiplier * (host.stationMode ? tu.stationRateFactor : 1f)
                       * (host.evaMode ? tu.evaRateFactor : 1f)
                       * (host.warpChatter ? DcMath.WarpFactor(host.warpRate, tu.warpRateGain, tu.warpRateMax) : 1f);
            // The mean interval between radio calls shrinks as stress rises; rate divides it, and
            // probe mode scales it again.
            currentInterval = DcMath.MeanInterval(s, tu.tQuiet, tu.tManic, rate);
            if (host.probeMode) currentInterval *= tu.probeRateFactor;
            esc.Decay(dt, tu.panicEscTau);
            host.roster.panicOffset = esc.Offset(tu.panicEscStep, tu.panicEscCap);
            // Quiet coast time accumulates only while stress stays under the threshold and resets
            // on any rise.
            if (s < tu.quietCoastStress) quietTimer += dt;
            else quietTimer = 0f;
            if (host.sample.valid)
            {
                // A classifier failure is logged and swallowed so one bad sample cannot stop the
                // whole update.
                try { classifier.Update(host.sample.ToPhaseInput(), PhaseNow()); }
                catch (Exception e) { Log.Exception("FlightPhaseClassifier", e); }
            }
            host.sample.phase = CurrentPhase;
            host.sample.classifiedPhase = classifier.Current;
            DominantCause = ComputeCause();
            if (RadioAudible || Holding) lastRadioClock = clock;
            if (IntercomAudible) lastChatClock = clock;
            UpdatePendingCallout();
            ScienceTick();
            bool airHeld = host.ModHoldsAir || DockHoldNow || ScienceHoldNow;
            // While something else holds the air, events and launch logic pause and the holdoff is
            // kept at least half a second.
            if (airHeld) holdoff = Math.Max(holdoff, 0.5f);
            else
            {
                UpdateEvents();
                RuntimeTick();
                LaunchTick(dt);
            }
            ModTick();
            ProcessQueue();

            bool blackout = InBlackoutPhase;
            UpdateBlackoutIntercom(dt, blackout, s);
            bool probeCrew = ProbeCrewPossible;
            int speakable = host.roster.SpeakableCount();
            intercomEligible = host.settings.intercomEnabled && !blackout && !host.evaMode && !Somber
                && s < tu.intercomMaxStress && (speakable >= 2 || (probeCrew && speakable >= 1));
            float baseInterval = DcMath.IntercomInterval(tu.intercomInterval, host.stationMode, QuietCoast, tu.intercomStationBoost, tu.intercomQuietBoost);
            intercomInterval = DcMath.IntercomIntervalStress(baseInterval, s, tu.intercomStressMin, tu.intercomStressPeak);
            if (intercomEligible && holdoff <= 0f && !Holding)
            {
                // Progress toward the next chat advances by dt over the interval, floored at 1 s
                // to avoid division by tiny values.
                intercomProgress += dt / Math.Max(1f, intercomInterval);
                if (intercomProgress >= intercomTarget)
                {
                    if (intercomWaitStart < 0f) intercomWaitStart = clock;
                    // A chat starts only on an empty, idle queue; otherwise progress is pinned at
                    // the target so it fires as soon as possible.
                    if (count == 0 && Idle && IntercomMayStartNow)
                    {
                        FireChat(probeCrew, speakable);
                        intercomWaitStart = -1f;
                        intercomProgress = 0f;
                        intercomTarget = U(0.6f, 1.4f);
                        // After a chat, radio progress is capped at 80 percent of its target so a
                        // radio call does not follow immediately.
                        if (progress > target * 0.8f) progress = target * 0.8f;
                    }
                    else intercomProgress = intercomTarget;
                }
            }
            else if (!intercomEligible) intercomWaitStart = -1f;

            bool radioOn = host.settings.radioEnabled;
            bool stationCheck = host.probeMode ? ProbeStationChecks
                : host.stationMode && PacingRules.StationChoice(host.settings.stationStyle, s, tu.burstBand) == StationAction.Check;
            // Entering station mode starts a fresh random countdown to the first Mission Control
            // check.
            if (host.stationMode && !wasStation) stationMcLeft = U(tu.stationMcMin, tu.stationMcMax);
            wasStation = host.stationMode;
            if (radioOn && stationCheck && !radioSilent && !McUnreachable && holdoff <= 0f)
            {
                stationMcLeft -= dt;
                if (stationMcLeft <= 0f && !HasRadioItems() && !Holding)
                {
                    if (host.probeMode)
                    {
                        // Probe checks also need a free channel and a token; without them the
                        // countdown stays expired and retries next frame.
                        if (AirFree && !probeContextPending && TakeToken())
                        {
                            if (host.settings.probePetTalk) FireProbe(false);
                            stationMcLeft = U(tu.stationMcMin, tu.stationMcMax);
                        }
                    }
                    else
                    {
                        // The canned Mission Control plus crew fallback is used only when no
                        // phrase table is loaded, never when a scene merely failed.
                        if (!EnqueueRadioScene(PickScene("station_check", null, null), PickRested(), U(0f, DelayHissVolume)) && !PhraseClips.Loaded)
                        {
                            EnqueueMcFor("station_check", U(0f, DelayHissVolume));
                            EnqueueCrew("crew/calm", LocalResponseDelay(s), 0f, null, null, null);
                        }
                        stationMcLeft = U(tu.stationMcMin, tu.stationMcMax);
                        Log.Info("Station call from Mission Control queued, next in about " + stationMcLeft.ToString("0") + " s");
                    }
                }
            }

            if (!radioSilent)
            {
                if (holdoff > 0f) holdoff -= dt;
                else if (!radioOn) progress = 0f;
                else if (!Holding)
                {
                    // CauseMin floors the interval so progress cannot jump past the target in one
                    // frame.
                    progress += dt / Math.Max(CauseMin, currentInterval);
                    if (progress >= target)
                    {
                        if (ChatHoldsAir) progress = target;
                        else if (!HasRadioItems())
                        {
                            // A failed fire sets progress back to 85 percent of the target, giving
                            // a short retry delay instead of retrying every frame.
                            if (Fire(false)) { progress = 0f; target = U(0.6f, 1.4f); }
                            else progress = target * 0.85f;
                        }
                        else if (!host.probeMode && s >= tu.burstBand && count + 10 <= Capacity
                                 && rng.NextDouble() < tu.overlapMax * DcMath.Smooth(s, 0.6, 1.0))
                        {
                            if (Fire(true)) { progress = 0f; target = U(0.6f, 1.4f); }
                            else progress = target * 0.85f;
                        }
                        else progress = target;
                    }
                }
            }
            UpdateProbe(dt);
            UpdateLiveFilters();
        }

        /// Game universal time for the phase classifier; the director clock when it is unavailable.
        private double PhaseNow()
        {
            // Planetarium may be unusable outside a loaded game; the director clock stands in
            // then.
            try { return Planetarium.GetUniversalTime(); }
            catch (Exception) { return clock; }
        }

        private void UpdateBlackoutIntercom(float dt, bool blackoutPhase, float s)
        {
            Tuning tu = Tu;
            if (!blackoutPhase)
            {
                blackoutIntercomLeft = -1f;
                wasBlackoutPhase = false;
                return;
            }
            // On entering blackout the first chat comes after a fixed delay; later chats use
            // randomized gaps.
            if (!wasBlackoutPhase)
            {
                wasBlackoutPhase = true;
                blackoutIntercomLeft = tu.blackoutIntercomFirst;
                Log.Info("Blackout intercom: first chat in " + blackoutIntercomLeft.ToString("0.0") + " s");
            }
            blackoutIntercomLeft -= dt;
            if (blackoutIntercomLeft > 0f) return;
            if (!host.settings.intercomEnabled || host.evaMode || Somber || host.roster.SpeakableCount() < 2)
            {
                blackoutIntercomLeft = NextBlackoutGap();
                return;
            }
            // High stress retries in 2 s instead of waiting a full gap.
            if (s > tu.blackoutIntercomMaxStress)
            {
                blackoutIntercomLeft = 2f;
                return;
            }
            // A busy queue retries next frame by setting the timer to zero.
            if (count > 0 || !Idle || !IntercomMayStartNow)
            {
                blackoutIntercomLeft = 0f;
                return;
            }
            if (FireIntercom(true, null))
            {
                blackoutIntercomLeft = NextBlackoutGap();
                // A blackout chat also resets the regular intercom progress so the two do not run
                // back to back.
                intercomProgress = 0f;
                Log.Info("Blackout intercom chat queued, next in about " + blackoutIntercomLeft.ToString("0") + " s");
            }
            else blackoutIntercomLeft = 2f;
        }

        private float NextBlackoutGap()
        {
            // The gap is the base gap scaled by a random factor, never under 1 s.
            return Math.Max(1f, Tu.blackoutIntercomGap * U(HeatNoticeTime, 1.25f));
        }

        /// Debug support: queue one random scene via Pick like a live event (so repeat memory
        /// applies). Event, phase, cause and topic narrow the pool; empty means any.
        /// evt may be radio or intercom; the latter is played like a real intercom exchange.
        /// Returns a one-line result for the debug button and log.
        /// debugSlotsOnly limits the pool to scenes with slots; a phase that is a slot
        /// condition is forced for the slots while the scene is queued.
        /// Scenes whose cause and topic match exactly (and that have a body line when a body
        /// is given) are preferred, falling back to the whole matching pool when there are none.
        public string DebugPlayRandom(string evt, string phase, string cause, string body, string topic = null)
        {
            // The slot phase is cleared in finally so a failed debug play cannot leave it forced.
            debugSlotPhase = Array.IndexOf(SubtitleSlots.Conditions, phase ?? string.Empty) >= 0 ? phase : null;
            try { return DebugPlayRandomCore(evt, phase, cause, body, topic); }
            finally { debugSlotPhase = null; }
        }

        private string DebugPlayRandomCore(string evt, string phase, string cause, string body, string topic)
        {
            string what = (string.IsNullOrEmpty(evt) ? "any" : evt) + "/" + (string.IsNullOrEmpty(phase) ? "any" : phase)
                        + "/" + (string.IsNullOrEmpty(cause) ? "any" : cause)
                        + "/" + (string.IsNullOrEmpty(body) ? "current" : body) + (string.IsNullOrEmpty(topic) ? string.Empty : "/topic " + topic);
            if (!host.CanStartAudio) return "not played: gate " + host.gateReason;
            if (!PhraseClips.Loaded) return "not played: Veldalix table not loaded (" + PhraseClips.status + ")";
            if (host.probeMode) return DebugPlayProbe(evt, phase, topic);
            // probe crew events have their own debug path.
            if (PhraseTable.IsProbeCrewEvent(evt)) return DebugPlayProbeCrew();
            List<PhraseScene> candidates = new List<PhraseScene>();
            List<PhraseScene> candidatesForced = new List<PhraseScene>();
            foreach (PhraseScene sc in PhraseClips.table.Scenes)
            {
                if (!string.IsNullOrEmpty(evt) && sc.Event != evt) continue;
                if (sc.IsProbe) continue;
                if (debugSlotsOnly && !sc.HasSlots) continue;
                if (!string.IsNullOrEmpty(phase) && !PhraseTable.PhaseMatches(sc.Phase, phase)) continue;
                if (!string.IsNullOrEmpty(cause) && !PhraseTable.CauseMatches(sc.Cause, cause)) continue;
                if (!string.IsNullOrEmpty(topic) && !PhraseTable.TopicMatches(sc.Topic, topic)) continue;
                if (!PhraseClips.Playable(sc)) continue;
                if (!SlotsOk(sc)) continue;
                candidates.Add(sc);
                // The preferred pool needs exact cause and topic equality, stricter than the
                // Matches checks above.
                bool causeOk = string.IsNullOrEmpty(cause) || sc.Cause == cause;
                bool topicOk = string.IsNullOrEmpty(topic) || sc.Topic == topic;
                bool withBody = string.IsNullOrEmpty(body) || sc.HasBody;
                if (causeOk && topicOk && withBody) candidatesForced.Add(sc);
            }
            // Passing the last scene id lets Pick avoid repeating it back to back.
            PhraseScene pick = PhraseTable.Pick(candidatesForced.Count > 0 ? candidatesForced : candidates, rng, lastSceneId);
            if (pick == null) return "no scene matches " + what;
            lastSceneId = pick.Id;
            string bodyKey = string.IsNullOrEmpty(body) ? Body : FlightPhase.BodyKey(body);
            string label = pick.Id + " (" + pick.Event + "/" + pick.Phase + "/" + pick.Cause + "/" + bodyKey
                           + (string.IsNullOrEmpty(pick.Topic) || pick.Topic == "any" ? string.Empty : "/" + pick.Topic) + ")";
            if (pick.IsIntercom)
            {
                if (!host.settings.intercomEnabled) return "not played: intercom disabled, " + label;
                if (host.roster.SpeakableCount() < 2) return "not played: intercom needs 2 conscious crew, " + label;
                // Debug play clears current chatter and any hold so the pick is heard at once.
                PreemptChatter(false);
                holdUntil = -1f;
                string saved = bodyOverride;
                // The body override is restored in finally even if queueing throws.
                bodyOverride = bodyKey;
                bool ok;
                try { ok = FireIntercom(false, pick); }
                finally { bodyOverride = saved; }
                if (!ok) return "not played: queue full, " + label;
            }
            else
            {
                if (!host.settings.radioEnabled) return "not played: radio disabled, " + label;
                if (radioSilent) return "not played: radio blackout, " + label;
                PreemptChatter(false);
                holdUntil = -1f;
                string saved = bodyOverride;
                bodyOverride = bodyKey;
                bool ok;
                try { ok = EnqueueRadioScene(pick, PickRested(), 0.2f); }
                finally { bodyOverride = saved; }
                if (!ok) return "not played: scream cooldown, queue full or nobody with trait " + pick.Trait + " / persona " + pick.Persona + ", " + label;
                // Playing a crew-loss scene starts the somber stretch, just as a real loss would.
                if (pick.Event == "crew_lost") StartSomber("debug " + pick.Id);
            }
            Log.Info("Debug play " + label + " for " + what);
            return "played " + label;
        }

        // stress can change between frames; re-apply damping to the channels that are
        // already playing, or loud warning bursts would sit at peak-stress level.
        public void UpdateLiveFilters()
        {
            Tuning tu = Tu;
            float gs = host.stress.gStrain;
            float extra = staticChop ? tu.staticExtraDistortion : 0f;
            for (int i = 0; i < host.crew.Length; i++)
            {
                VoiceChannel v = host.crew[i];
                if (!v.Busy || v.speaker == null) continue;
                KerbalVoice sp = v.speaker;
                if (v.intercom)
                {
                    if (v.radioFx) RadioFxFilters(v, sp, gs, tu);
                    else v.SetIntercomFilters(sp.timbre, gs, tu);
                    v.tremRate = sp.tremRate;
                }
                else
                {
                    v.SetCrewFilters(sp.sk, sp.timbre, gs, tu);
                    ApplyProfile(v);
                    v.extraDistortion = extra;
                    // Tremolo engages when g-strain outweighs the speaker's stress-scaled
                    // threshold; otherwise a fixed 9 Hz rate is used.
                    bool trem = 0.4f * gs >= 0.1f * DcMath.Smooth(sp.sk, 0.8, 1.0);
                    v.tremRate = trem ? sp.tremRate : 9f;
                }
            }
            if (host.control.Busy)
            {
                host.control.extraDistortion = extra;
                if (host.control.followRadioSignal)
                {
                    host.control.radioWeakness = ReceiverWeakness;
                    host.control.dropout = host.Dropout;
                }
            }
            UpdateCrewBed();
            UpdateProbeRadio();
        }

        private void StartControlBed()
        {
            VoiceChannel ch = host.controlBed;
            // The control bed needs a live, connected, non-silent radio with static enabled, an
            // active carrier and a loop clip.
            if (ch == null || !host.CanStartAudio || !host.settings.radioEnabled
                || !host.signal.connected || mcBlackout || radioSilent || host.settings.radioStatic <= 0f
                || !ControlCarrierActive || ch.Busy || ClipLibrary.CountOf("sfx/loop") == 0) return;
            AudioClip loop = ClipLibrary.Next("sfx/loop", rng);
            if (loop != null) ch.Play(loop, RadioNoise.ControlLevel(Tu.controlBedVolume, host.StaticLevel, host.settings.weakSignalVolume), 1f, true, 0.12f);
        }

        private bool ControlCarrierActive
        {
            get { return (host.control.Busy && host.control.followRadioSignal)
                      || (carrierRunning && host.probeMode && host.beep[1].Busy && host.beep[1].probeBeep); }
        }

        // Fades the delay hiss out once its time is up.
        internal void UpdateDelayHiss()
        {
            // A negative time means no hiss is scheduled.
            if (delayHissUntil < 0f || clock < delayHissUntil) return;
            delayHissUntil = -1f;
            if (host.staticCh != null && host.staticCh.Busy) host.staticCh.FadeOut(0.4f);
        }

        internal void UpdateControlBed()
        {
            VoiceChannel ch = host.controlBed;
            if (ch == null) return;
            if (!ControlCarrierActive || !host.CanStartAudio || !host.settings.radioEnabled
                || !host.signal.connected || mcBlackout || radioSilent || host.settings.radioStatic <= 0f)
                ch.FadeOutOnce(0.2f);
            else if (!ch.Busy) StartControlBed();
            if (ch.Busy) ch.volumeScale = RadioNoise.ControlLevel(Tu.controlBedVolume, host.StaticLevel, host.settings.weakSignalVolume);
        }

        /// Intercom line with radio effects: crew filters plus a distortion floor.
        private void RadioFxFilters(VoiceChannel c, KerbalVoice sp, float gs, Tuning tu)
        {
            c.SetCrewFilters(sp.sk, sp.timbre, gs, tu);
            ApplyProfile(c);
            // The distortion floor is half the profile distortion, so radio-style intercom never
            // sounds cleaner than that.
            c.baseDistortion = Math.Max(c.baseDistortion, 0.5f * Profile.Distortion);
        }

        private void StartCrewBed()
        {
            VoiceChannel ch = host.crewBed;
            float crewStatic = host.settings.radioStatic;
            if (ch == null || crewStatic <= 0f || ch.Busy || ClipLibrary.CountOf("sfx/loop") == 0) return;
            AudioClip loop = ClipLibrary.Next("sfx/loop", rng);
            // The crew bed starts at a fixed volume, about 0.3 times the square root of 2.
            if (loop != null) ch.Play(loop, 0.42426407f, 1f, true, 0.08f);
        }

        private void UpdateCrewBed()
        {
            VoiceChannel ch = host.crewBed;
            if (ch == null) return;
            bool wanted = host.calloutCh != null && host.calloutCh.Busy;
            // The crew bed is wanted while a callout or any radio-style crew line plays; plain
            // intercom does not count.
            for (int i = 0; i < host.crew.Length && !wanted; i++)
                wanted = host.crew[i].Busy && (!host.crew[i].intercom || host.crew[i].radioFx);
            if (!wanted || host.settings.radioStatic <= 0f) ch.FadeOutOnce(0.2f);
            else if (!ch.Busy) StartCrewBed();
        }

        // ---- personality picking ----
        private bool Effects { get { return host.settings.personalityEffects; } }

        private static bool IsAnyKey(string k)
        {
            return string.IsNullOrEmpty(k) || k == "any";
        }

        /// Speaker has the persona the scene asks for; a scene without one fits anyone.
        /// Persona scenes need the personality effects.
        private bool PersonaOk(PhraseScene sc, KerbalVoice k)
        {
            if (IsAnyKey(sc.Persona)) return true;
            // Persona scenes stay silent when personality effects are off, even for a matching
            // speaker.
            return Effects && k != null && k.persona.Matches(sc.Persona);
        }

        /// Badasses don't voice scream lines.
        private bool BadassNoScream(PhraseScene sc, KerbalVoice k)
        {
            return k != null && Effects && k.persona.badass && PacingRules.IsScream(sc.Id);
        }

        /// A scene the speaker can actually voice: one of his job lines AND not one of his
        /// personal no-gos. A null speaker defers to the scene's own trait filter.
        private bool FitsSpeaker(PhraseScene sc, KerbalVoice k)
        {
            if (sc == null) return false;
            if (k == null) return true;
            return k.persona.TraitMatches(sc.Trait) && PersonaOk(sc, k) && !BadassNoScream(sc, k) && TouristOk(sc, k);
        }

        /// Intercom scenes fit anyone; for radio scenes the persona rules decide whether
        /// a tourist (or a non-tourist) may voice them.
        private static bool TouristOk(PhraseScene sc, KerbalVoice k)
        {
            return sc.IsIntercom || Persona.RadioFits(sc.Trait, sc.Event, sc.Band, k.persona.IsTourist, PacingRules.IsScream(sc.Id));
        }

        /// A crewman on the roster could voice this scene's (trait, persona). Generic
        /// scenes always can; persona scenes need the personality effects, and pair
        /// scenes need an intercom scene and a tourist aboard.
        private bool CrewCanVoice(PhraseScene sc)
        {
            if (IsAnyKey(sc.Trait) && IsAnyKey(sc.Persona)) return true;
            if (!IsAnyKey(sc.Persona) && !Effects) return false;
            if (Persona.IsPairTrait(sc.Trait)) return sc.IsIntercom && host.roster.AnyWithTrait("tourist");
            return host.roster.AnyWithTrait(sc.Trait, (KerbalVoice k) => PersonaOk(sc, k));
        }

        /// A voice that fits the scene. When a generic scene's event has a job for a
        /// voice (e.g. a doctor), that voice is usually asked first; it falls back to the
        /// ordinary trait rule when nobody with the job fits.
        private KerbalVoice PickFitting(PhraseScene sc)
        {
            Predicate<KerbalVoice> fit = (KerbalVoice k) => PersonaOk(sc, k) && !BadassNoScream(sc, k) && TouristOk(sc, k);
            string job = IsAnyKey(sc.Trait) ? Persona.JobFor(sc.Event) : null;
            // The job speaker is asked first 80 percent of the time, and only when someone with
            // that job fits.
            if (job != null && rng.NextDouble() < 0.8 && host.roster.AnyWithTrait(job, fit))
                return host.roster.PickWithTrait(job, rng, fit);
            return host.roster.PickWithTrait(sc.Trait, rng, fit);
        }

        /// A voice with a persona flag first tries the lines written for his persona, at the
        /// persona preference rate. A badass in the tense band gets twice that rate and
        /// badass lines only.
        private Predicate<PhraseScene> PersonaTier(KerbalVoice sp, string band)
        {
            if (sp == null || !Effects || !sp.persona.AnyFlag) return null;
            bool badassDetail = sp.persona.badass && band == "tense";
            double rate = badassDetail ? Math.Min(1.0, 2.0 * Tu.personaPreference) : Tu.personaPreference;
            // With no tier chosen, persona lines are not preferred this time and the general rules
            // apply.
            if (rng.NextDouble() >= rate) return null;
            if (badassDetail) return (PhraseScene x) => x.Persona == "badass";
            // any ≠ all: a tagged-only line never matches tagless crew
            return (PhraseScene x) => !IsAnyKey(x.Persona) && sp.persona.Matches(x.Persona);
        }

        /// Limits a pick to the freshest scenes of the list, as the repeat memory ranks them.
        private Predicate<PhraseScene> Rested(IList<PhraseScene> all)
        {
            HashSet<string> ids = new HashSet<string>();
            // Freshness is computed once here, not again for each candidate.
            foreach (PhraseScene fresh in Mem.Freshest(all)) ids.Add(fresh.Id);
            return (PhraseScene x) => ids.Contains(x.Id);
        }

        /// The speaker-aware pick: rested persona lines, then rested trait lines, then
        /// generic lines, then any line the speaker fits.
        private PhraseScene PreferFor(KerbalVoice sp, string band, Func<Predicate<PhraseScene>, PhraseScene> pick,
            Func<Predicate<PhraseScene>, List<PhraseScene>> list, Predicate<PhraseScene> filter)
        {
            Predicate<PhraseScene> fit = (PhraseScene x) => FitsSpeaker(x, sp) && (filter == null || filter(x));
            if (sp == null) return pick(fit);
            Predicate<PhraseScene> tier = PersonaTier(sp, band);
            bool traitTry = sp.persona.trait != "any" && rng.NextDouble() < Tu.traitPreference;
            Predicate<PhraseScene> rested = tier != null || traitTry
                ? Rested(list(fit)) : null;
            PhraseScene sc;
            // Each tier falls through to the next when it yields nothing, ending with any fitting
            // scene.
            if (tier != null && (sc = pick(x => tier(x) && fit(x) && rested(x))) != null) return sc;
            if (traitTry && (sc = pick(x => !IsAnyKey(x.Trait) && fit(x) && rested(x))) != null) return sc;
            if ((sc = pick(x => IsAnyKey(x.Persona) && IsAnyKey(x.Trait) && fit(x))) != null) return sc;
            return pick(fit);
        }

        private PhraseScene PickSceneFor(string ev, string band, KerbalVoice sp, Predicate<PhraseScene> filter)
        {
            return PreferFor(sp, band, (Predicate<PhraseScene> f) => PickScene(ev, band, f),
                (Predicate<PhraseScene> f) => CoreList(ev, band, SceneCause(), false, f), filter);
        }

        private PhraseScene PickIntercomSceneFor(string band, KerbalVoice a, Predicate<PhraseScene> filter)
        {
            return PreferFor(a, band, (Predicate<PhraseScene> f) => PickIntercomScene(band, f),
                (Predicate<PhraseScene> f) => CoreList("chatter", band, DominantCause ?? NoCause, true, f), filter);
        }

        /// Speaker A: with a forced scene only voices that fit it; with personality effects
        /// the roster's intercom pick, else by the forced scene's trait. A forced scene
        /// nobody fits still gets any voice. Speaker B is any other voice.
        private bool PickChatPair(PhraseScene forced, out KerbalVoice a, out KerbalVoice b)
        {
            a = b = null;
            List<KerbalVoice> all = host.roster.voices;
            Predicate<KerbalVoice> speaks = null;
            if (forced != null)
                speaks = (KerbalVoice k) => FitsSpeaker(forced, k);
            if (Effects) a = host.roster.PickIntercomA(rng, null, speaks);
            else a = KerbalVoice.PickWithTrait(all, forced != null ? forced.Trait : null, null, rng, speaks);
            // A forced scene nobody fits still plays with any voice, so debug playback is not
            // blocked.
            if (a == null && forced != null) a = KerbalVoice.Pick(all, null, rng, null);
            if (a == null) return false;
            b = KerbalVoice.Pick(all, null, rng, a);
            return b != null;
        }

        // ---- somber afterword after a crew loss ----

        public bool Somber { get { return clock < somberUntil; } }

        /// Seconds left in the somber stretch.
        public float SomberLeft { get { return somberUntil - clock; } }

        private void StartSomber(string why)
        {
            float t = Tu.somberTime;
            if (t <= 0f) return;
            // A new loss extends the somber stretch but never shortens one already running.
            somberUntil = Math.Max(somberUntil, clock + t);
            // Queued chat is dropped so a cheerful exchange does not follow a loss.
            if (HasChatItems()) DropChat("somber");
            Log.Info("Somber for " + t.ToString("0") + " s (" + why + ")");
        }

        /// An MC joke during a somber stretch would contradict the mood.
        private static bool IsMcJoke(PhraseScene sc)
        {
            // The mj_ prefix on the id or first clip marks a Mission Control joke.
            if (sc.Id.StartsWith("mj_", StringComparison.Ordinal)) return true;
            if (sc.Lines.Count > 0 && sc.Lines[0].ClipKey != null && sc.Lines[0].ClipKey.StartsWith("mj_", StringComparison.Ordinal)) return true;
            // calm chatter in a calm row that opens with Mission Control counts as a joke too.
            return sc.Event == "chatter" && sc.Band == "calm" && sc.StartsWithMc && IsCalmRow(sc.Phase);
        }

        private static bool IsCalmRow(string phase)
        {
            return phase == "idle" || FlightPhase.IsCalm(phase);
        }

        private bool SomberBlocks(PhraseScene sc)
        {
            // Somber blocks only chatter: calm-row chatter and MC jokes. Event calls still play.
            if (!Somber || sc.Event != "chatter") return false;
            return IsCalmRow(sc.Phase) || IsMcJoke(sc);
        }
        // ---- manual event firing: debug buttons and device status events ----

        /// Real time since startup, not scaled by the game.
        private static float RealNow
        {
            // Time access can fail outside the main thread; 0 is returned then.
            get { try { return Time.realtimeSinceStartup; } catch (Exception) { return 0f; } }
        }

        /// How many status events are waiting for a call slot.
        public int PendingEventCount { get { return pendingEvents.Count; } }

        /// One-line readout for the device module and the debug panel: each waiting
        /// event, its age and its window, so "nothing happened" is diagnosable.
        public string EventStatus
        {
            get
            {
                if (pendingEvents.Count == 0)
                    return "none pending" + (lastEventResult.Length > 0 ? ", last: " + lastEventResult : string.Empty);
                float now = RealNow;
                string s = string.Empty;
                for (int i = 0; i < pendingEvents.Count; i++)
                {
                    PendingEvent pe = pendingEvents[i];
                    s += (i > 0 ? " | " : string.Empty) + pe.r.ev + " " + (now - pe.since).ToString("0")
                       + "s/" + pe.r.maxAge.ToString("0") + (string.IsNullOrEmpty(pe.why) ? string.Empty : " (" + pe.why + ")");
                }
                return s;
            }
        }

        private bool EventEnabled(string ev)
        {
            Settings st = host.settings;
            switch (ev)
            {
                case "soi_enter": return st.eventSoi;
                case "science": return st.eventScience;
                case "part_lost": return st.eventPartLoss;
                case "power_low": case "power_ok": return st.eventPower;
                case "signal_lost": case "signal_back": return st.eventSignal;
                case "crew_lost": return st.eventCrewLoss;
                case "vessel_lost": return st.eventVesselLoss;
                // Events without a setting are enabled exactly when the table knows them.
                default: return Array.IndexOf(PhraseTable.Events, ev) >= 0;
            }
        }
    }
}
