/*
 * Decides when in-game events become radio or intercom scenes and when they must wait. PlayEvent
 * applies the hold rules and either plays a request through TryEvent or parks it in pendingEvents
 * with a reason. UpdateEvents expires stale entries and retries the rest in priority order.
 * airEventPrio, set when an event plays, keeps ordinary events off the air until the radio is
 * quiet again. While the normal gate is closed, UpdateClosedGate takes a pending crew_lost or
 * vessel_lost through the finalStep machine: render, in-beep, MC line, out-beep. The launch
 * one-shots (pad, liftoff, orbit, low fuel, re-entry heat) are armed by callbacks and per-vessel
 * sets, then polled by LaunchTick behind the LaunchAirFree gate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veldalix
{
    public partial class ChatterDirector
    {
        // Play one event scene now or queue it for when the air frees.
        public bool PlayEvent(EventRequest r)
        {
            // A request with no event name is refused here without logging and without touching
            // lastEventResult.
            if (string.IsNullOrEmpty(r.ev))
            {
                return false;
            }

            // The resolved maxAge is stored back on the request, and both pending-expiry checks
            // (UpdateEvents and UpdateClosedGate) compare the entry's age in real seconds against
            // this value.
            r.maxAge = EventWatchers.MaxAgeFor(r.ev, r.maxAge, Tu.eventMaxAge);

            // vessel_lost skips every gate and TryEvent. It returns false only when the event is
            // disabled or AddPending refuses it because the list is full of entries of equal or
            // higher priority.
            if (r.ev == "vessel_lost")
            {
                // Post-mortem: always pends; the closed-gate final call picks it up.
                return EventEnabled(r.ev) && AddPending(r, "the vessel is gone");
            }

            // power_low and power_ok (signal_lost and signal_back) on top of each other: the newer
            // event replaces the one still waiting, and an event that is still pending does not stack.
            RemovePending(OppositeOf(r.ev), "superseded by " + r.ev);
            // Passing a null reason removes any older copy of the same event silently, so the new
            // request starts a fresh wait clock from now with its own maxAge.
            RemovePending(r.ev, null);

            // The DeepFreeze-first rule: while a DeepFreeze scene holds the air, every other
            // event waits behind it. crew_lost still goes through.
            if (host.ModHoldsAir && r.ev != "crew_lost")
            {
                return AddPending(r, "a DeepFreeze line goes first");
            }

            // A dock under way: hold the event and say it later. crew_lost and part_lost
            // still go through.
            if (DockHoldNow && r.ev != "crew_lost" && r.ev != "part_lost")
            {
                return AddPending(r, "a docking is going on");
            }

            // A science talk under way: same hold-and-say-later as a dock.
            if (ScienceHoldNow && r.ev != "crew_lost" && r.ev != "part_lost")
            {
                return AddPending(r, "a science talk is going on");
            }

            // TryEvent either plays the request, drops it for good, or asks it to wait; the reason
            // comes back through why in the drop and wait cases.
            string why;
            EvGo go = TryEvent(r, out why);
            if (go == EvGo.Played)
            {
                return true;
            }

            if (go == EvGo.Drop)
            {
                lastEventResult = r.ev + " dropped: " + why;
                Log.Info("Event " + lastEventResult);
                return false;
            }

            // A Wait result parks the request with TryEvent's reason. Later retries in
            // UpdateEvents overwrite that reason, and the latest one appears in the expiry log.
            return AddPending(r, why);
        }

        // A state event (power, signal) still waiting to be said is removed by its opposite.
        // (The call runs before the new request is pending, so RemovePending(same ev) never
        // matches the event that is asking.)
        private static string OppositeOf(string ev)
        {
            switch (ev)
            {
                case "power_low":
                    return "power_ok";
                case "power_ok":
                    return "power_low";
                case "signal_lost":
                    return "signal_back";
                case "signal_back":
                    return "signal_lost";
            }

            // Any event without a paired opposite yields null, and RemovePending returns at once
            // for null, so such events only replace their own earlier copy.
            return null;
        }

        /// <summary>
        /// since is taken from RealNow, the same clock the expiry checks use. A true return means
        /// queued, not played, and PlayEvent passes it on as its own result.
        /// </summary>
        private bool AddPending(EventRequest r, string why)
        {
            var p = new PendingEvent { r = r, since = RealNow, why = why };
            if (pendingEvents.Count >= PendingCapacity)
            {
                // Displace the lowest priority, oldest pending entry if this one is more important.
                int low = 0;
                // Finds the weakest entry: lowest priority, with the earliest since breaking ties.
                // Example: priorities 3, 1, 1 with since 10, 5, 8 pick index 1 (priority 1, since
                // 5).
                for (int i = 1; i < pendingEvents.Count; i++)
                {
                    if (pendingEvents[i].r.priority < pendingEvents[low].r.priority
                        || (pendingEvents[i].r.priority == pendingEvents[low].r.priority
                            && pendingEvents[i].since < pendingEvents[low].since))
                    {
                        low = i;
                    }
                }

                // The newcomer must be strictly higher. With the weakest at priority 1, a priority
                // 1 request is refused and a priority 2 request displaces it.
                if (r.priority <= pendingEvents[low].r.priority)
                {
                    lastEventResult = r.ev + " refused: pending list full";
                    Log.Info("Event " + lastEventResult);
                    return false;
                }

                Log.Info("Pending event " + pendingEvents[low].r.ev + " dropped for " + r.ev + " (higher priority)");
                pendingEvents.RemoveAt(low);
            }

            // New entries simply go to the end; order does not matter because UpdateEvents sorts
            // the list before each retry pass.
            pendingEvents.Add(p);
            lastEventResult = r.ev + " pending: " + why;
            Log.Info("Event " + lastEventResult + " (up to " + r.maxAge.ToString("0") + " s)");
            return true;
        }

        // Drop a pending entry (every entry of the kind): it is superseded or made moot by
        // what just happened, so playing it later would be wrong.
        private void RemovePending(string ev, string why)
        {
            if (ev == null)
            {
                return;
            }

            // Walking backwards keeps RemoveAt from shifting an unvisited entry into the index
            // just checked.
            for (int i = pendingEvents.Count - 1; i >= 0; i--)
            {
                if (pendingEvents[i].r.ev != ev)
                {
                    continue;
                }

                if (why != null)
                {
                    Log.Info("Pending event " + ev + " dropped: " + why);
                }

                pendingEvents.RemoveAt(i);
            }
        }

        // The focus left the vessel the events were raised for: pending events are dropped,
        // except crew_lost (a post-mortem is still said) and, on an EVA hop, science.
        private void ResetEventsForVessel(bool evaHop = false)
        {
            // Backward walk for the same reason as RemovePending: removals never skip an entry.
            for (int i = pendingEvents.Count - 1; i >= 0; i--)
            {
                string ev = pendingEvents[i].r.ev;
                if (ev == "crew_lost" || (evaHop && ev == "science"))
                {
                    continue;
                }

                Log.Info("Pending event " + ev + " dropped: vessel switch");
                pendingEvents.RemoveAt(i);
            }

            // Clearing the on-air priority means non-preempting events on the new focus no longer
            // see "radio busy" because of a scene raised for the old vessel.
            airEventPrio = 0;
        }

        // Expire stale pending events, then play the first one that fits, highest priority first.
        private void UpdateEvents()
        {
            // An event on the air that never produced real speech does not block forever.
            if (airEventPrio > 0 && !HasRadioItems() && !RadioAudible && !Holding)
            {
                // This is the only place in this code that lowers airEventPrio outside a vessel
                // switch. Until it runs, TryEvent holds every non-preempting event with "radio
                // busy".
                airEventPrio = 0;
            }

            if (pendingEvents.Count == 0)
            {
                return;
            }

            // Expiry is measured on RealNow, while retry pacing below uses clock. Example: since
            // 100 and maxAge 30 keep the entry at 130 (the test is <=) and drop it at 130.1.
            float now = RealNow;
            for (int i = pendingEvents.Count - 1; i >= 0; i--)
            {
                PendingEvent p = pendingEvents[i];
                if (now - p.since <= p.r.maxAge)
                {
                    continue;
                }

                lastEventResult = p.r.ev + " expired after " + p.r.maxAge.ToString("0") + " s (" + p.why + ")";
                Log.Info("Event " + lastEventResult);
                pendingEvents.RemoveAt(i);
            }

            // nextEventTry limits retries to one pass per 0.25 s of clock; expiry above still runs
            // on every call.
            if (pendingEvents.Count == 0 || clock < nextEventTry)
            {
                return;
            }

            nextEventTry = clock + 0.25f;
            // Sorts by priority descending, then oldest first. Example: (2, since 5), (5, since
            // 9), (5, since 7) become (5,7), (5,9), (2,5).
            pendingEvents.Sort(delegate(PendingEvent x, PendingEvent y)
            {
                return x.r.priority != y.r.priority ? y.r.priority.CompareTo(x.r.priority) : x.since.CompareTo(y.since);
            });
            for (int i = 0; i < pendingEvents.Count; i++)
            {
                PendingEvent p = pendingEvents[i];
                string why;
                EvGo go = TryEvent(p.r, out why);
                if (go == EvGo.Wait)
                {
                    p.why = why;
                    continue;                  // a lower-priority event can still fit the current gap
                }

                // A played or dropped entry is removed and the pass ends at once, so at most one
                // pending event leaves the list per retry. A drop also stops lower entries from
                // being tried until the next pass.
                pendingEvents.RemoveAt(i);
                if (go == EvGo.Drop)
                {
                    lastEventResult = p.r.ev + " dropped: " + why;
                    Log.Info("Pending event " + lastEventResult);
                }

                return;
            }
        }

        // Post-mortem: raises a vessel_lost event.
        public void OnVesselLost()
        {
            Log.Info("Event vessel_lost: the probe crashed");
            // Goes through PlayEvent like any other request, which parks vessel_lost directly; the
            // return value is ignored, so a refusal is visible only in the log and
            // lastEventResult.
            PlayEvent(EventWatchers.Make("vessel_lost", "tense", "any", string.Empty, false, ReadyMaxWait, 6));
        }

        // Events the closed-gate final call may carry.
        private static bool FinalEvent(string ev)
        {
            return ev == "crew_lost" || ev == "vessel_lost";
        }

        public bool FinalCallActive
        {
            // True from the moment UpdateClosedGate arms a final call until EndFinalCall or
            // ResetFinalCall sets the step back to None.
            get { return finalStep != FinalStep.None; }
        }

        // While the normal gate is closed, play a pending crew_lost or vessel_lost as a single
        // MC line framed by quindar tones.
        public void UpdateClosedGate(bool allowed)
        {
            // Once a final call is armed, every call only advances it. No new final event is
            // looked at until the current one ends.
            if (finalStep != FinalStep.None)
            {
                StepFinalCall(allowed);
                return;
            }

            if (!allowed || pendingEvents.Count == 0)
            {
                return;
            }

            // Any of these conditions (settings missing, disabled, muted, radio off or phrase
            // table not loaded) leaves the pending list untouched, so the event can still be
            // picked up on a later call.
            Settings settings = host.settings;
            if (settings == null || !settings.enabled || settings.muted || !settings.radioEnabled || !PhraseClips.Loaded)
            {
                return;
            }

            VoiceChannel controlled = host.control;
            if (controlled == null || controlled.Busy)
            {
                return;
            }

            int chosen = -1;
            float now = RealNow;
            // Iterating downwards, each qualifying entry overwrites chosen, so the survivor is the
            // qualifying entry nearest the front of the list. Non-final and disabled events are
            // skipped and not expired here.
            for (int i = pendingEvents.Count - 1; i >= 0; i--)
            {
                PendingEvent p = pendingEvents[i];
                if (!FinalEvent(p.r.ev) || !EventEnabled(p.r.ev))
                {
                    continue;
                }

                if (now - p.since > p.r.maxAge)
                {
                    lastEventResult = p.r.ev + " expired after " + p.r.maxAge.ToString("0") + " s (" + p.why + ")";
                    Log.Info("Event " + lastEventResult);
                    pendingEvents.RemoveAt(i);
                    // A removal below chosen shifts the chosen entry down by one. Example: chosen
                    // 4 and removal at 2 move it to index 3.
                    if (chosen > i) chosen--;
                    continue;
                }

                chosen = i;
            }

            if (chosen < 0)
            {
                return;
            }

            string ev = pendingEvents[chosen].r.ev;
            // The event leaves the list before a scene is found or rendered, so a missing MC line
            // or a failed render loses it for good.
            pendingEvents.RemoveAt(chosen);
            PhraseScene scene = PickFinalScene(ev);
            PhraseEntry entry = scene == null ? null : FirstLine(scene);
            // The final call has room only for the MC voice; a scene whose first line belongs to
            // any other role is refused.
            if (entry == null || entry.Role != "mc")
            {
                lastEventResult = ev + " dropped: no MC-only line for the closed gate";
                Log.Info("Event " + lastEventResult);
                return;
            }

            finalEntry = entry;
            finalEvent = ev;
            finalStep = FinalStep.Preparing;
            finalRequested = RealNow;
            // The callback captures this generation. EndFinalCall and ResetFinalCall both bump
            // finalGeneration, so a clip delivered after the call was ended or replaced fails the
            // check below and is destroyed.
            int generation = ++finalGeneration;
            PhraseClips.Render(entry, false, delegate(AudioClip clip)
            {
                // Stale deliveries are discarded: the generation changed, the step moved on, or
                // more than 8 s passed. The last case mirrors the Preparing timeout in
                // StepFinalCall.
                if (generation != finalGeneration || finalStep != FinalStep.Preparing
                    || RealNow - finalRequested > 8f)
                {
                    if (clip != null)
                    {
                        UnityEngine.Object.Destroy(clip);
                    }

                    return;
                }

                if (clip == null)
                {
                    EndFinalCall("speech failed");
                    return;
                }

                // Settings and the game's time scale are checked again at delivery, because they
                // may have changed while the clip was rendering. A paused game (timeScale at or
                // below zero) cancels the call.
                if (!host.settings.enabled || host.settings.muted || !host.settings.radioEnabled || UnityEngine.Time.timeScale <= 0f)
                {
                    UnityEngine.Object.Destroy(clip);
                    EndFinalCall("speech cancelled");
                    return;
                }

                // The rendered clip is handed to PhraseClips for this entry; PlayFinalLine later
                // fetches the entry's clip through PhraseClips.Clip.
                PhraseClips.SetRuntimeClip(entry, clip);
                // Without an in-beep clip the line starts at once. Otherwise the step becomes
                // QuindarIn, and StepFinalCall plays the line once the beep has stopped keeping
                // the channel busy.
                if (!PlayFinalFx("beeps/quindar_in"))
                {
                    PlayFinalLine();
                }
                else
                {
                    finalStep = FinalStep.QuindarIn;
                }
            });
        }

        // Only single-line MC scenes fit the final call.
        private PhraseScene PickFinalScene(string ev)
        {
            // The final call takes only playable, non-probe scenes with exactly one line, and that
            // line must be MC.
            Predicate<PhraseScene> shape = delegate(PhraseScene x)
            {
                return PhraseClips.Playable(x) && !x.IsProbe && x.Lines.Count == 1 && x.McLines == 1;
            };
            // The tense band is tried first; a null band then widens the search to any band.
            PhraseScene scene = Mem.Take(PhraseClips.table.ScenesFor(ev, "tense", shape), rng, lastSceneId);
            if (scene == null)
            {
                scene = Mem.Take(PhraseClips.table.ScenesFor(ev, null, shape), rng, lastSceneId);
            }

            if (scene != null)
            {
                // lastSceneId is shared with PickEventCore, so the final call and ordinary event
                // picks avoid repeating each other's last scene.
                lastSceneId = scene.Id;
            }

            return scene;
        }

        private void StepFinalCall(bool allowed)
        {
            VoiceChannel controlled = host.control;
            // Losing the gate, the channel or the radio setting ends the call at any step; a line
            // or beep still playing is faded out over 0.2 s.
            if (!allowed || controlled == null || !host.settings.radioEnabled)
            {
                if (controlled != null && controlled.Busy)
                {
                    controlled.FadeOutOnce(0.2f);
                }

                EndFinalCall("stopped: gate " + host.gateReason);
                return;
            }

            // Each step advances only after the channel stops being busy, so the beep, line and
            // beep play strictly one after another.
            if (controlled.Busy)
            {
                return;
            }

            switch (finalStep)
            {
                case FinalStep.Preparing:
                    // If the render has not moved the step on within 8 s, the call ends here; a
                    // later delivery then fails the callback's step and generation check.
                    if (RealNow - finalRequested > 8f)
                    {
                        EndFinalCall("speech timed out");
                    }

                    break;
                case FinalStep.QuindarIn:
                    PlayFinalLine();
                    break;
                case FinalStep.Line:
                    // The out-beep is optional: without a clip the call ends straight after the
                    // line.
                    if (PlayFinalFx("beeps/quindar_out"))
                    {
                        finalStep = FinalStep.QuindarOut;
                    }
                    else
                    {
                        EndFinalCall("done");
                    }

                    break;
                // Reached after the out-beep (QuindarOut) finishes, and for any step not listed
                // above.
                default:
                    EndFinalCall("done");
                    break;
            }
        }

        private bool PlayFinalFx(string folder)
        {
            // Returns false when the folder has no clips, which lets callers skip the beep step
            // instead of waiting on it.
            AudioClip clip = ClipLibrary.CountOf(folder) > 0 ? ClipLibrary.Next(folder, rng) : null;
            if (clip == null)
            {
                return false;
            }

            VoiceChannel controlled = host.control;
            controlled.Play(clip, 0.45f, 1f, false, 0f);
            controlled.baseDistortion = CauseMin;
            controlled.dropout = 0f;
            return true;
        }

        private void PlayFinalLine()
        {
            PhraseEntry entry = finalEntry;
            // A missing entry or clip ends the call without playing anything.
            AudioClip clip = entry == null ? null : PhraseClips.Clip(entry, false);
            if (clip == null)
            {
                EndFinalCall("no clip");
                return;
            }

            VoiceChannel controlled = host.control;
            Tuning tu = Tu;
            RadioProfile profile = Profile;
            controlled.SetBand(profile.HighPassHz, profile.LowPassHz);
            controlled.Play(clip, 0.8f, 1f, false, 0f);
            controlled.SetRadioVoice(RadioVoice.Control, 0f, false);
            controlled.boost = VoiceBoost;
            controlled.compressor = host.settings.voiceCompressor;
            controlled.phraseKey = entry.ClipKey;
            // Distortion takes the larger of the tuning's control distortion and the radio
            // profile's own, so the profile can roughen the voice but never make it cleaner than
            // the tuning floor.
            controlled.baseDistortion = Math.Max(tu.controlDistortion, profile.Distortion);
            controlled.dropout = 0f;
            ShowSubtitle(entry, "MC", controlled.duration);
            try
            {
                // The subtitle window lasts the clip's length plus 5 s. Example: a 4 s line keeps
                // it until 9 s after now in unscaled time.
                finalSubtitleUntil = UnityEngine.Time.unscaledTime + controlled.duration + 5f;
            }
            catch (Exception)
            {
            }

            lastLine = "MC: " + entry.ClipKey + " (final call)";
            Audit.Add(lastLine);
            finalStep = FinalStep.Line;
            // Only a crew loss starts the somber mood; vessel_lost plays its line without it.
            if (finalEvent != "vessel_lost")
            {
                StartSomber("crew lost");
            }

            // A null finalEvent is reported as crew_lost, the same fallback EndFinalCall uses in
            // its log line.
            lastEventResult = (finalEvent ?? "crew_lost") + " played (gate closed)";
        }

        private void EndFinalCall(string why)
        {
            // Ending an idle call is a no-op, so overlapping stop paths log only once.
            if (finalStep == FinalStep.None)
            {
                return;
            }

            finalStep = FinalStep.None;
            // The bump invalidates any render still in flight, as described at the capture in
            // UpdateClosedGate.
            finalGeneration++;
            finalEntry = null;
            Log.Info("Final call (" + (finalEvent ?? "crew_lost") + ") " + why);
            finalEvent = null;
        }

        // Drops the final call without logging; a clip still rendering is discarded.
        private void ResetFinalCall()
        {
            // Unlike EndFinalCall, this runs even when no call is active and leaves finalEvent as
            // it is.
            finalStep = FinalStep.None;
            finalGeneration++;
            finalEntry = null;
        }

        // part_lost and crew_lost take the radio over whatever plays, bar an event of at least
        // their priority.
        private static bool Preempts(string ev)
        {
            return ev == "part_lost" || ev == "crew_lost";
        }

        private EvGo TryEvent(EventRequest r, out string why)
        {
            // The order of checks matters: drops are final, while waits send the request back to
            // the pending list to be retried later.
            why = null;

            bool soiEnter = r.ev == "soi_enter";
            bool probeDirect = soiEnter || r.ev == "science";

            if (!EventEnabled(r.ev))
            {
                why = "disabled";
                return EvGo.Drop;
            }

            if (host.warpChatter)
            {
                why = "time warp";
                return EvGo.Wait;
            }

            // Probe mode has its own event path.
            if (host.probeMode)
            {
                // Probe mode returns whatever TryProbeEvent decides and skips every check below,
                // the radio setting included.
                return TryProbeEvent(r, out why);
            }

            if (!host.settings.radioEnabled)
            {
                why = "radio disabled";
                return EvGo.Drop;
            }

            if (!host.CanStartAudio)
            {
                why = "gate " + host.gateReason;
                return EvGo.Wait;
            }

            if (!PhraseClips.Loaded)
            {
                why = "Veldalix table not loaded";
                return EvGo.Drop;
            }

            // A blackout holds when the radio is silent, or during a blackout phase unless
            // mcBlackout is set.
            bool blackout = radioSilent || (InBlackoutPhase && !mcBlackout);
            if (soiEnter)
            {
                // A soi_enter during panic is dropped rather than held, so it is never said after
                // the panic ends.
                if (r.band == "panic" || KerbalVoice.AnyPanic(host.roster.voices))
                {
                    why = "panic";
                    return EvGo.Drop;
                }
            }

            if (soiEnter && blackout)
            {
                why = "blackout"; return EvGo.Drop;
            }

            // Crew-only requests get past a blackout here; QueueEvent then tries an intercom scene
            // or answers "wait:blackout".
            if (blackout && !r.crewOnly)
            {
                why = "blackout"; return EvGo.Wait;    // an MC call cannot reach anyone right now
            }

            if (probeDirect && FlightPhase.IsSerious(CurrentPhase))
            {
                why = "serious phase"; return EvGo.Wait;
            }

            if (probeDirect && Somber)
            {
                why = "somber"; return EvGo.Wait;      // no callback over a loss scene
            }

            if (calloutPending)
            {
                why = "callout waiting"; return EvGo.Wait;
            }

            // A preempting event only waits for an event of at least its priority; everything
            // else waits for a free radio and a quiet intercom.
            bool preempt = Preempts(r.ev);
            if (preempt)
            {
                // Preempting events wait only for an on-air event of equal or higher priority.
                // Example: a priority 5 request goes ahead over airEventPrio 3 but waits over 5.
                if (airEventPrio >= r.priority)
                {
                    why = "event on the air"; return EvGo.Wait;
                }
            }
            else
            {
                // Ordinary events need an empty radio queue, no hold and no event on the air.
                if (HasRadioItems() || Holding || airEventPrio > 0)
                {
                    why = "radio busy"; return EvGo.Wait;
                }

                if (ChatHoldsAir)
                {
                    why = "intercom chat"; return EvGo.Wait;
                }
            }

            // crew_lost alone may go ahead with nobody conscious, since its scene opens with MC.
            if (!host.roster.AnyoneCanSpeak() && r.ev != "crew_lost")
            {
                why = "no conscious crew"; return EvGo.Wait;
            }

            // The body overrides are visible only while QueueEvent runs; finally restores the
            // previous values even if it throws.
            string prevBody = bodyOverride, prevName = bodyNameOverride;
            bodyOverride = string.IsNullOrEmpty(r.body) ? null : r.body;
            bodyNameOverride = r.bodyName;
            try
            {
                why = QueueEvent(r, blackout, preempt);
            }
            finally
            {
                bodyOverride = prevBody;
                bodyNameOverride = prevName;
            }

            // QueueEvent marks soft failures with a "wait:" prefix, and the 5 characters are cut
            // off. Example: "wait:queue full" becomes a Wait with reason "queue full".
            if (why != null && why.StartsWith("wait:", StringComparison.Ordinal))
            {
                why = why.Substring(5);
                return EvGo.Wait;
            }

            if (why != null)
            {
                return EvGo.Drop;
            }

            // The on-air priority is at least 1 and never lowered here. Example: priority 0 raises
            // 0 to 1, and a priority 2 event leaves an existing 4 unchanged.
            airEventPrio = Math.Max(airEventPrio, Math.Max(1, r.priority));
            if (progress > target * 0.5f)
            {
                // progress is only ever lowered here, never raised.
                progress = target * 0.5f;
            }

            if (r.ev == "crew_lost")
            {
                StartSomber("crew lost");
            }

            lastEventResult = r.ev + " played";
            return EvGo.Played;
        }

        // -------- event scene picking --------

        // Persona- and trait-specific scenes are tried first when their rolls allow; wildcard
        // scenes are the fallback. Topics run from the requested one to "any", bands from the
        // requested one to any band.
        private PhraseScene PickEventScene(EventRequest r, Predicate<PhraseScene> shape)
        {
            // The requested trait is kept only when some crew member has it; otherwise no trait
            // filter applies at all.
            string reqTrait = !IsAnyKey(r.trait) && host.roster.AnyWithTrait(r.trait, null)
                ? r.trait
                : null;

            bool TraitShape(PhraseScene x)
            {
                // Every pick below goes through TraitShape, so even the final "anything that fits"
                // fallback keeps the trait filter when reqTrait is set.
                return shape(x) && (reqTrait == null || PhraseTable.TraitMatches(x.Trait, reqTrait));
            }

            string reqTopic = IsAnyKey(r.topic) ? "any" : r.topic;
            // The chain runs topic-major. Example: topic "fuel" and band "tense" are tried as
            // (fuel, tense), (fuel, any band), (any, tense), (any, any band).
            string[] topics = reqTopic == "any" ? new[] { "any" } : new[] { reqTopic, "any" };
            string[] bands = string.IsNullOrEmpty(r.band) ? new string[] { null } : new[] { r.band, null };
            // Badass preference applies only for the tense band with effects on and a badass crew
            // member present.
            bool preferBadass = r.band == "tense" && Effects
                && host.roster.AnyWithTrait(null, k => k.persona.badass);

            // The persona chance doubles for badass preference, capped at 1. Example:
            // personaPreference 0.3 becomes 0.6, and 0.7 becomes 1.0. Both rolls are made once per
            // call and hold for every step of the chain.
            bool tryPersona = Effects && rng.NextDouble() <
                (preferBadass ? Math.Min(1.0, 2.0 * Tu.personaPreference) : Tu.personaPreference);
            bool tryTrait = rng.NextDouble() < Tu.traitPreference;

            foreach (string topic in topics)
            foreach (string band in bands)
            {
                // rested is built only when a roll passed, and only those branches call it, so the
                // null case is never invoked.
                Predicate<PhraseScene> rested = (tryPersona || tryTrait)
                    ? Rested(EventCoreList(r.ev, band, topic, TraitShape))
                    : null;
                PhraseScene s;
                if (tryPersona)
                {
                    Predicate<PhraseScene> pt = preferBadass
                        ? new Predicate<PhraseScene>(x => x.Persona == "badass")
                        : new Predicate<PhraseScene>(x => !IsAnyKey(x.Persona));
                    s = PickEventCore(r.ev, band, topic,
                        x => pt(x) && TraitShape(x) && rested(x));
                    if (s != null)
                    {
                        return s;
                    }
                }

                if (tryTrait)
                {
                    s = PickEventCore(r.ev, band, topic,
                        x => !IsAnyKey(x.Trait) && TraitShape(x) && rested(x));
                    if (s != null)
                    {
                        return s;
                    }
                }

                // Fallback: wildcard scenes, then anything that fits.
                s = PickEventCore(r.ev, band, topic,
                    x => IsAnyKey(x.Persona) && IsAnyKey(x.Trait) && TraitShape(x));
                if (s != null)
                {
                    return s;
                }

                s = PickEventCore(r.ev, band, topic, TraitShape);
                if (s != null)
                {
                    return s;
                }
            }

            return null;
        }

        // Plain breadth-chain pick (see PickEventScene). Memory and the last-scene guard
        // behave as in PickScene.
        private PhraseScene PickEventCore(string ev, string band, string topic,
            Predicate<PhraseScene> filter)
        {
            // Each successful pick updates lastSceneId, which the next pick of any kind passes to
            // Mem.Take.
            PhraseScene s = Mem.Take(EventCoreList(ev, band, topic, filter), rng, lastSceneId);
            if (s != null)
            {
                lastSceneId = s.Id;
            }

            return s;
        }

        // Every scene the filters admit for one step, in ScenesFor order. Both the pick and
        // its rest check run over this same list, with the same predicates.
        private System.Collections.Generic.List<PhraseScene> EventCoreList(
            string ev, string band, string topic, Predicate<PhraseScene> filter)
        {
            // The phase is read once, so every scene in one list is checked against the same
            // phase.
            string phase = CurrentPhase;
            // Intercom scenes skip the blackout check; all other filters apply to every scene.
            return PhraseClips.table.ScenesFor(ev, band, null, null, null, null, topic, true,
                sc => PhraseClips.Playable(sc) && !sc.IsProbe
                    && RadioPhaseOk(sc, phase) && CrewCanVoice(sc)
                    && PartsOk(sc) && (sc.IsIntercom || BlackoutOk(sc))
                    && (sc.PlaysAt(Body) && filter(sc))
                    && SlotsOk(sc));
        }

        // A single MC line answering a crew-only event scene: the requested band first (panic
        // reads as tense), then tense, then any band.
        private PhraseScene PickEventMcReply(string ev, string band)
        {
            // The same single-line MC shape as the final call, but without the playable and probe
            // tests here, since EventCoreList already applies them.
            Predicate<PhraseScene> shape = x => x.Lines.Count == 1 && x.McLines == 1;
            string reqBand = band == "panic" ? "tense" : band;
            PhraseScene s = null;
            // Example: band "calm" tries calm, then tense, then any band. "panic" tries tense,
            // then any band. An empty band tries tense, then any band.
            if (!string.IsNullOrEmpty(reqBand))
            {
                s = PickEventCore(ev, reqBand, "any", shape);
            }

            if (s == null && reqBand != "tense")
            {
                s = PickEventCore(ev, "tense", "any", shape);
            }

            return s ?? PickEventCore(ev, null, "any", shape);
        }

        private void EnqueueReply(PhraseScene sc, float delay)
        {
            // Only the scene's first line is queued, as an MC line after the given delay.
            PhraseEntry l = FirstLine(sc);
            if (l != null)
            {
                EnqueueMc(l.Folder, delay, l, null);
            }
        }

        // Queue the event scene. Returns the reason when nothing can be said (the caller drops
        // the event), null on success, "wait:..." when nothing fits right now.
        private string QueueEvent(EventRequest r, bool blackout, bool preempt)
        {
            string ev = r.ev;
            float stress = host.stress.stress;
            // A random 0.2 to 0.6 passed as EnqueueRadioScene's third argument, the same slot that
            // later gets a response delay.
            float tag = U(0.2f, 0.6f);
            // Non-preempting events need 16 free slots. Example: count 50 with Capacity 64 gives
            // 66 over 64, so the event waits. Preempting events skip this check.
            if (count + 16 > Capacity && !preempt)
            {
                return "wait:queue full";
            }

            // The intercom is available only with the setting on, at least two crew able to speak,
            // and no EVA.
            bool intercomOn = host.settings.intercomEnabled && host.roster.SpeakableCount() >= 2 && !host.evaMode;
            PhraseScene sc;

            // Crew-only events: an intercom scene between two kerbals when one may start (always
            // in a blackout, else on a roll), otherwise a single crew line on the radio.
            if (r.crewOnly)
            {
                bool intercomStartAllowed = !HasChatItems() && !IntercomAudible && IntercomMayStartNow;
                if (intercomOn && intercomStartAllowed)
                {
                    // In a blackout the intercom is always tried; otherwise on a 40% roll.
                    if (blackout || rng.NextDouble() < 0.4)
                    {
                        sc = PickEventScene(r, x => x.McLines == 0 && x.CrewLines >= 2);
                        if (sc != null)
                        {
                            // Room is reserved at two slots per line plus one; a 3-line scene
                            // needs 7 free slots. A failed FireIntercom is treated as a full
                            // queue.
                            if (count + 2 * sc.Lines.Count + 1 > Capacity
                                || !FireIntercom(false, sc))
                            {
                                return "wait:queue full";
                            }

                            Log.Info("Event " + ev + ": intercom scene " + sc.Id);
                            return null;
                        }
                    }
                }

                // During a blackout a crew line cannot go out on the radio, so the event waits
                // rather than dropping.
                if (blackout)
                {
                    return "wait:blackout";
                }

                sc = PickEventScene(r, x => x.McLines == 0 && x.CrewLines == 1);
                if (sc == null)
                {
                    return "no crew-only scene";
                }

                if (!EnqueueRadioScene(sc, null, tag))
                {
                    return "nobody fits " + sc.Id;
                }

                Log.Info("Event " + ev + ": crew-only scene " + sc.Id);
                return null;
            }

            // crew_lost: an MC-first radio scene, sometimes followed by a crew line.
            if (ev == "crew_lost")
            {
                sc = PickEventScene(r, x => x.StartsWithMc && !x.IsIntercom);
                if (sc == null)
                {
                    return "no MC-first crew_lost scene";
                }

                if (preempt)
                {
                    // Before an MC-first loss scene, running chatter is preempted and any intercom
                    // chat is dropped.
                    PreemptChatter(true);
                    if (HasChatItems())
                    {
                        DropChat("crew lost");
                    }
                }

                if (!EnqueueRadioScene(sc, null, tag))
                {
                    return "scene " + sc.Id + " not queued";
                }

                // A crew follow-up is offered half the time, and only when the MC scene had no
                // crew lines and someone can speak; failing to queue it does not fail the event.
                if (sc.CrewLines == 0 && host.roster.AnyoneCanSpeak() && rng.NextDouble() < 0.5)
                {
                    PhraseScene crewLine = PickEventScene(r, x => x.McLines == 0 && x.CrewLines == 1);
                    if (crewLine != null)
                    {
                        EnqueueRadioScene(crewLine, null, LocalResponseDelay(stress) + U(0.5f, 1.5f));
                    }
                }

                Log.Info("Event crew_lost: scene " + sc.Id);
                return null;
            }

            // Other events: a radio scene (signal_back prefers one the crew opens); a crew-only
            // scene may get an MC reply.
            bool signalBack = ev == "signal_back";
            sc = null;
            if (signalBack)
            {
                // signal_back first looks for a radio scene the crew opens, then falls back to any
                // radio scene.
                sc = PickEventScene(r, x => !x.IsIntercom && !x.StartsWithMc);
            }

            if (sc == null)
            {
                sc = PickEventScene(r, x => !x.IsIntercom);
            }

            if (sc == null)
            {
                return "no scene for " + ev + " band " + r.band + " topic " + r.topic;
            }

            if (preempt)
            {
                PreemptChatter(true);
                if (HasChatItems())
                {
                    DropChat(ev);
                }
            }

            // Preempting events go out after a fixed 0.25 instead of the random tag.
            if (!EnqueueRadioScene(sc, null, preempt ? 0.25f : tag))
            {
                return "scene " + sc.Id + " not queued (scream cooldown or nobody fits)";
            }

            if (sc.McLines == 0)
            {
                // part_lost and signal_back always look for an MC answer to a crew-only scene;
                // other events do so on the McP(0.6) roll. An answer that cannot be found is
                // skipped.
                bool mcMustAnswer = ev == "part_lost" || ev == "signal_back";
                if (mcMustAnswer || rng.NextDouble() < McP(0.6))
                {
                    PhraseScene reply = PickEventMcReply(ev, r.band);
                    if (reply != null)
                    {
                        EnqueueReply(reply, ResponseDelay(stress));
                    }
                }
            }

            Log.Info("Event " + ev + ": scene " + sc.Id + " (" + sc.Band + ", topic " + sc.Topic + ")"
                + (bodyOverride != null ? " body " + bodyOverride : string.Empty));
            return null;
        }

        // -------- launch one-shots --------

        public void OnLiftoff()
        {
            Vessel v = ActiveVessel;
            if (v == null || host.probeMode || v.isEVA)
            {
                return;
            }

            // Checking the vessel first makes liftoffDone and padDone refer to this vessel's
            // memory.
            LaunchVesselCheck(v);
            if (liftoffDone)
            {
                return;
            }

            // Marking the pad line as said stops it from playing after liftoff; LaunchTick then
            // says the liftoff line once liftoffAt passes and the air is free.
            padDone = true;
            padSaid.Add(v.id);
            liftoffAt = clock + U(LiftoffDelayMin, LiftoffDelayMax);
            Log.Info("Liftoff: exchange due in " + (liftoffAt - clock).ToString("0.0") + " s");
        }

        // Once per vessel and body.
        public void OnOrbitReached()
        {
            Vessel v = ActiveVessel;
            if (v == null || host.probeMode || v.isEVA || v.mainBody == null)
            {
                return;
            }

            LaunchVesselCheck(v);
            string key = v.id + ":" + v.mainBody.bodyName;
            // The key combines vessel id and body name, so the same vessel reaching orbit around a
            // second body is announced again; a repeat key is ignored.
            if (!orbitSaid.Add(key))
            {
                return;
            }

            orbitAt = clock + U(OrbitDelayMin, OrbitDelayMax);
            Log.Info("Orbit around " + v.mainBody.bodyName + ": exchange due in " + (orbitAt - clock).ToString("0.0") + " s");
        }

        // A new active vessel resets the launch one-shots from its per-vessel memory.
        private void LaunchVesselCheck(Vessel v)
        {
            // A repeat call for the same vessel changes nothing; only a change of vessel re-arms
            // the timers.
            if (v.id == launchVessel)
            {
                return;
            }

            launchVessel = v.id;
            // Pad and liftoff state come back from the per-vessel sets; heat is always re-armed,
            // and -1 marks no orbit or fuel exchange as due.
            padDone = padSaid.Contains(v.id);
            liftoffDone = liftoffSaid.Contains(v.id);
            heatDone = false;
            padAt = clock + U(PadDelayMin, PadDelayMax);
            liftoffAt = orbitAt = fuelAt = -1f;
            heatTimer = heatQuiet = homeRest = 0f;
        }

        // The gate for a launch exchange: radio on, signal, an empty queue and nothing else
        // on the air.
        private bool LaunchAirFree
        {
            get
            {
                return host.CanStartAudio && host.settings.radioEnabled && !radioSilent
                    && !McUnreachable && !Somber && count == 0 && Idle
                    && !Holding && !calloutPending && !ChatHoldsAir;
            }
        }

        private void LaunchTick(float dt)
        {
            Vessel v = ActiveVessel;
            if (v == null || host.probeMode || v.isEVA)
            {
                return;
            }

            LaunchVesselCheck(v);

            Vessel.Situations sit;
            try
            {
                // If the situation cannot be read, the whole tick is skipped, including the fuel,
                // home and heat checks.
                sit = v.situation;
            }
            catch (Exception)
            {
                return;
            }

            // Pad wait: on the ground, no countdown running, a few seconds of settling first.
            bool onPad = sit == Vessel.Situations.PRELAUNCH;
            if (!padDone && onPad && clock >= padAt)
            {
                // Re-checked every tick until no countdown runs and the air is free.
                if (host.countdown == null || !host.countdown.Running)
                {
                    if (LaunchAirFree)
                    {
                        padDone = true;
                        padSaid.Add(v.id);
                        PlayLaunchScene("launch_pad", U(0f, 0.4f));
                    }
                }
            }

            // Lift-off wait: up to LiftoffMaxWait seconds to get the air.
            if (!liftoffDone && liftoffAt >= 0f && clock >= liftoffAt)
            {
                // Past the wait limit the liftoff line is given up. Example: liftoffAt 100 with a
                // 10 s limit gives up at clock 110.1 if the air never freed.
                if (clock - liftoffAt > LiftoffMaxWait)
                {
                    liftoffDone = true;
                    Log.Info("Liftoff exchange dropped: no free radio");
                }
                else if (LaunchAirFree)
                {
                    liftoffDone = true;
                    PlayLaunchScene("liftoff", 0f);
                }

                // Both a played and a dropped liftoff are recorded for the vessel, so switching
                // back to it never retries.
                if (liftoffDone)
                {
                    liftoffSaid.Add(v.id);
                }
            }

            // Orbit: re-check after the delay (the orbit may have decayed meanwhile), give up
            // after 30 s without a free radio.
            OrbitTick(v, sit);

            FuelTick(v, onPad);

            HomeTick(v, sit, dt);

            // Re-entry heat: one line per atmospheric pass, once the entry interface or the
            // plasma has held for a moment with no blackout on.

            float plasma = host.stress.plasma;
            CelestialBody body = v.mainBody;
            // atmo is true only below the top of an atmosphere; five seconds (HeatResetTime) of
            // being out re-arm the heat line.
            bool atmo = body != null && body.atmosphere && v.altitude < body.atmosphereDepth;

            if (!atmo)
            {
                heatQuiet += dt;
                if (heatQuiet >= HeatResetTime)
                {
                    heatDone = false;   // five seconds out of the atmosphere re-arm the heat line
                }
            }
            else
            {
                heatQuiet = 0f;
            }

            bool entry = false;
            try
            {
                if (atmo)
                {
                    double r = body.Radius + v.altitude;
                    // Circular orbital speed is sqrt(mu / r), with r measured from the body's
                    // centre. Example: gravParameter 4e12 and r 1e6 give 2000 m/s.
                    double orbVel = r > 0 ? Math.Sqrt(body.gravParameter / r) : double.NaN;
                    entry = PacingRules.EntryInterface(v.altitude, body.atmosphereDepth,
                        v.verticalSpeed, v.srfSpeed, orbVel, EntrySpeedShare);
                }
            }
            catch (Exception)
            {
                entry = false;
            }

            // With no blackout model present, the blackout counts as clear.
            bool blackoutClear = host.blackout == null
                || host.blackout.state == BlackoutState.Clear;
            bool plasmaHigh = plasma >= HeatNoticePlasma
                && CurrentPhase == "reentry";
            // The timer grows only while the conditions hold without a break; any interruption
            // resets it to zero.
            if (!heatDone && blackoutClear && (entry || plasmaHigh))
            {
                heatTimer += dt;
            }
            else
            {
                heatTimer = 0f;
            }

            // Once the hold time is reached, the line still waits for free air; the timer keeps
            // counting while the conditions hold.
            if (heatTimer >= HeatNoticeTime && LaunchAirFree)
            {
                heatDone = true;
                heatTimer = 0f;
                PlayLaunchScene("reentry_heat", 0f);
            }
        }

        private void OrbitTick(Vessel v, Vessel.Situations sit)
        {
            if (orbitAt < 0f || clock < orbitAt)
            {
                return;
            }

            // The situation is checked before the timeout, so a decayed orbit drops the line with
            // its own log message.
            if (sit != Vessel.Situations.ORBITING)
            {
                orbitAt = -1f;   // decayed or landed meanwhile: the moment is gone
                Log.Info("Orbit exchange dropped: no longer in orbit");
                return;
            }

            if (clock - orbitAt > OrbitMaxWait)
            {
                orbitAt = -1f;
                Log.Info("Orbit exchange dropped: no stable orbit or no free radio");
                return;
            }

            bool stable;
            try
            {
                // Reading the orbit can throw, so a failed read counts as unstable and the check
                // is retried on the next tick until the wait limit.
                stable = PacingRules.StableOrbit(v.orbit.eccentricity, v.orbit.PeR, v.mainBody.minOrbitalDistance);
            }
            catch (Exception)
            {
                stable = false;
            }

            if (!stable || !LaunchAirFree)
            {
                return;
            }

            orbitAt = -1f;
            PlayLaunchScene("orbit_reached", 0f);
        }

        // One comment at ~10% of the fuel of a burning stage; keyed per stage, and re-armed
        // when the fuel level climbs back (a fresh tank).
        private void FuelTick(Vessel v, bool onPad)
        {
            if (onPad || clock < fuelCheckAt)
            {
                return;
            }

            // The fuel check runs only every FuelCheckEvery seconds of clock, whether it waits,
            // plays or checks.
            fuelCheckAt = clock + FuelCheckEvery;
            string key = v.id + ":" + v.currentStage;
            // While a warning is due, each check only tries to play it or gives up after
            // FuelMaxWait; no new fuel reading is taken.
            if (fuelAt >= 0f)
            {
                if (clock - fuelAt > FuelMaxWait)
                {
                    fuelAt = -1f;
                    Log.Info("Low fuel exchange dropped: no free radio");
                }
                else if (LaunchAirFree)
                {
                    fuelAt = -1f;
                    PlayLaunchScene("fuel_low", 0f);
                }

                return;
            }

            double throttle;
            try
            {
                // A missing control state yields -1, which the throttle test below treats as not
                // burning.
                throttle = v.ctrlState != null ? v.ctrlState.mainThrottle : -1f;
            }
            catch (Exception)
            {
                return;
            }

            if (throttle <= 0.05)
            {
                return;
            }

            // An engine in a later stage still waits to fire: this is not the last burn.
            if (LaterEngineStage(v))
            {
                return;
            }

            // A NaN reading never re-arms the warning; it goes on to PacingRules.FuelLow.
            double fuel = StageFuelPercent(v, false, true);
            if (!double.IsNaN(fuel) && fuel > FuelResetPercent)
            {
                fuelSaid.Remove(key);   // a fresh tank on this stage may warn again
                return;
            }

            // The per-stage key is added only when fuel is low, so a stage warns once until its
            // fuel climbs back above FuelResetPercent.
            if (!PacingRules.FuelLow(fuel, throttle, FuelLowPercent) || !fuelSaid.Add(key))
            {
                return;
            }

            fuelAt = clock;
            Log.Info("Low fuel: " + fuel.ToString("0.0") + "% in the burning stage " + v.currentStage);
        }

        // True if an engine in a later stage has not fired yet.
        private static bool LaterEngineStage(Vessel v)
        {
            try
            {
                foreach (Part p in v.parts)
                {
                    // Parts whose inverseStage is at or above the current stage are skipped; only
                    // parts in stages still to come are looked at.
                    if (p.inverseStage >= v.currentStage)
                    {
                        continue;
                    }

                    foreach (PartModule m in p.Modules)
                    {
                        ModuleEngines en = m as ModuleEngines;
                        // An engine counts as waiting when it is neither ignited nor flamed out.
                        if (en != null && !en.EngineIgnited && !en.flameout)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }
    }
}
