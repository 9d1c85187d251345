/*
 * Picks scripted radio and intercom scenes and queues their lines for the crew and mission
 * control. Selection runs PickScene or PickIntercomScene, then PickCore, then CoreList: candidates
 * are filtered by flight phase, crew, light delay and recent-use timestamps. Those timestamps are
 * kept in stressSaid, calmSaid and causeSaid against the shared clock. EnqueueRadioScene turns a
 * chosen scene into queued lines, charging queue slots against Capacity. Fire is the periodic
 * entry; it spends a rate-limit token and then branches on mode and stress. The public Enqueue
 * methods react to flight events and fall back to plain folder clips only when phrase clips are
 * not loaded. Callouts play on their own channel: while an intercom turn is open, one callout
 * waits in the pc fields until UpdatePendingCallout plays or drops it, and rendered clips come
 * back into PlayCalloutNow through a callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veldalix
{
    public partial class ChatterDirector
    {
        /// <summary>
        /// Draws one scene from CoreList's candidates through Mem.Take, which also gets the
        /// previous scene id. It then stamps the pick so the repeat filters see it on later calls.
        /// Returns null when phrase clips are not loaded or nothing is drawn.
        /// </summary>
        private PhraseScene PickCore(string ev, string band, string cause, bool intercom, Predicate<PhraseScene> filter)
        {
            List<PhraseScene> candidates = CoreList(ev, band, cause, intercom, filter);
            if (candidates == null)
                return null;

            // This stressed test must match the one in CoreList, so the stamp written here is the
            // one the matching filter reads. Intercom picks never count as stressed.
            bool stressed = !intercom && (band == "tense" || band == "panic");
            PhraseScene scene = Mem.Take(candidates, rng, lastSceneId);
            if (scene != null)
            {
                lastSceneId = scene.Id;
                // Only chatter scenes of two or more lines get a calm stamp, because
                // CalmRepeatFilter ignores single-line scenes.
                if (stressed)
                    stressSaid[scene.Id] = clock;
                else if (ev == "chatter" && scene.Lines.Count >= 2)
                    calmSaid[scene.Id] = clock;
            }
            return scene;
        }

        /// <summary>
        /// Builds the candidate list, or returns null before phrase clips are loaded. Intercom
        /// scenes are checked against the intercom phase rules, and radio scenes against the radio
        /// rules plus the blackout check. The optional filter runs after all built-in checks.
        /// </summary>
        private List<PhraseScene> CoreList(string ev, string band, string cause, bool intercom, Predicate<PhraseScene> filter)
        {
            if (!PhraseClips.Loaded)
                return null;

            string phase = CurrentPhase;
            List<PhraseScene> scenes = PhraseClips.table.ScenesFor(ev, band, null, cause, sc =>
                PhraseClips.Playable(sc)
                && (intercom ? IntercomPhaseOk(sc, phase) : RadioPhaseOk(sc, phase))
                && !sc.IsProbe
                && CrewCanVoice(sc)
                && !SomberBlocks(sc)
                && PartsOk(sc)
                && (intercom || BlackoutOk(sc))
                && sc.PlaysAt(Body)
                && (filter == null || filter(sc))
                && SlotsOk(sc));

            // Early flight prefers lines written for the exact phase when there are any.
            if (!intercom && ev == "chatter" && (phase == "prelaunch" || phase == "launch"))
            {
                // The list is narrowed only when at least one exact-phase scene survives, so this
                // step never empties the list.
                List<PhraseScene> phased = scenes.FindAll(sc => sc.Phase == phase);
                if (phased.Count > 0)
                    scenes = phased;
            }

            // With a noticeable light delay, prefer scenes that need at most one delayed turn.
            if (!intercom && host.LightDelay >= 3f)
            {
                // With LightDelay at 3 or more, a scene whose roles give two delayed turns is
                // dropped in favour of any scene with zero or one. If none qualify, the list stays
                // as it was.
                List<PhraseScene> shortTurns = scenes.FindAll(sc => PacingRules.DelayedTurns(sc.Lines.ConvertAll(l => l.Role)) <= 1);
                if (shortTurns.Count > 0)
                    scenes = shortTurns;
            }

            // The repeat filters run last and, unlike the two preferences above, can leave the
            // list empty.
            bool stressed = !intercom && (band == "tense" || band == "panic");
            if (stressed)
                scenes = StressRepeatFilter(scenes);
            else if (ev == "chatter")
                scenes = CalmRepeatFilter(scenes);
            return scenes;
        }

        /// <summary>
        /// Removes calm multi-line scenes said too recently; this changes the passed list in place.
        /// Example: with calmRepeatGap 120, a scene stamped at clock 100 is removed at clock 180
        /// (80 &lt; 120) and kept again from clock 220.
        /// </summary>
        private List<PhraseScene> CalmRepeatFilter(List<PhraseScene> list)
        {
            if (list == null || list.Count == 0 || calmSaid.Count == 0)
                return list;

            float gap = Tu.calmRepeatGap;
            list.RemoveAll(x =>
            {
                float saidAt;
                return x.Lines.Count >= 2 && calmSaid.TryGetValue(x.Id, out saidAt) && clock - saidAt < gap;
            });
            return list;
        }

        /// <summary>
        /// Returns a new list of the scenes whose stress stamp is missing or old enough; the input
        /// list is left untouched.
        /// </summary>
        private List<PhraseScene> StressRepeatFilter(List<PhraseScene> list)
        {
            if (list == null || list.Count == 0)
                return list;

            float causeGap = Tu.causeRepeatGap;
            // Generic "any" scenes wait for the larger of the two gaps. Example: causeRepeatGap 60
            // and calmRepeatGap 90 give anyGap 90, so a scene stamped 70 s ago is kept if its
            // cause is specific and dropped if it is "any".
            float anyGap = Math.Max(causeGap, Tu.calmRepeatGap);
            var kept = new List<PhraseScene>(list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                float saidAt;
                float gap = list[i].Cause == "any" ? anyGap : causeGap;
                if (!stressSaid.TryGetValue(list[i].Id, out saidAt) || clock - saidAt >= gap)
                    kept.Add(list[i]);
            }
            return kept;
        }

        /// <summary>
        /// Finds a mission-control acknowledgement for a crew scene. It first tries the same
        /// specific cause, stepping panic down to tense, and then any acknowledgement through
        /// PickScene, with the same panic-to-tense fallback. The cause-matched path calls PickCore
        /// directly, so it does not stamp causeSaid.
        /// </summary>
        private PhraseScene PickMcAck(string band, string cause)
        {
            if (!string.IsNullOrEmpty(cause) && cause != "any")
            {
                Predicate<PhraseScene> sameCause = x => x.Cause == cause && IsMcAck(x);
                PhraseScene matched = PickCore("chatter", band, cause, false, sameCause);
                if (matched == null && band == "panic")
                    matched = PickCore("chatter", "tense", cause, false, sameCause);
                if (matched != null)
                    return matched;
            }

            PhraseScene ack = PickScene("chatter", band, IsMcAck);
            if (ack == null)
                ack = PickScene("chatter", band == "panic" ? "tense" : band, IsMcAck);
            return ack;
        }

        /// <summary>
        /// In tense or panic bands with a fresh dominant cause, scenes tagged with that exact cause
        /// are tried first. Otherwise, or when none fit, the general pick runs with the same cause.
        /// The returned scene's cause is stamped either way.
        /// </summary>
        private PhraseScene PickScene(string ev, string band, Predicate<PhraseScene> filter)
        {
            string cause = SceneCause();
            if (band == "tense" || band == "panic")
            {
                if (cause != NoCause)
                {
                    PhraseScene matched = PickCore(ev, band, cause, false, x => x.Cause == cause && (filter == null || filter(x)));
                    if (matched != null)
                    {
                        NoteCause(matched);
                        return matched;
                    }
                }
            }

            PhraseScene scene = PickCore(ev, band, cause, false, filter);
            NoteCause(scene);
            return scene;
        }

        /// <summary>
        /// Uses the dominant cause unless it was stamped within causeRepeatGap, in which case it
        /// falls back to NoCause.
        /// </summary>
        private string SceneCause()
        {
            string cause = DominantCause ?? NoCause;
            if (cause != NoCause && !CauseFresh(cause))
                cause = NoCause;
            return cause;
        }

        private bool CauseFresh(string cause)
        {
            float saidAt;
            // A cause never stamped counts as fresh. Example: with gap 60, a cause stamped at
            // clock 40 is fresh again from clock 100.
            return !causeSaid.TryGetValue(cause, out saidAt) || clock - saidAt >= Tu.causeRepeatGap;
        }

        private void NoteCause(PhraseScene sc)
        {
            // Empty and "any" causes are never stamped, so they never become stale in SceneCause.
            if (sc != null && !string.IsNullOrEmpty(sc.Cause) && sc.Cause != "any")
                causeSaid[sc.Cause] = clock;
        }

        private PhraseScene PickIntercomScene(string band, Predicate<PhraseScene> filter)
        {
            // Intercom picks pass the dominant cause without the freshness check and never call
            // NoteCause, so they neither read nor update causeSaid.
            return PickCore("chatter", band, DominantCause ?? NoCause, true, filter);
        }

        /// <summary>
        /// Returns the first entry of PlayLines for the scene, or null for a null scene or an empty
        /// line list.
        /// </summary>
        private PhraseEntry FirstLine(PhraseScene sc)
        {
            if (sc == null)
                return null;
            List<PhraseEntry> lines = PlayLines(sc);
            return lines.Count > 0 ? lines[0] : null;
        }

        /// <summary>
        /// Queues every line of a scene, or none of them: each rejection returns false before
        /// anything is enqueued. Checks run in this order: line list, queue room, speaker fit,
        /// scream rule.
        /// </summary>
        private bool EnqueueRadioScene(PhraseScene sc, KerbalVoice sp, float delay)
        {
            if (sc == null)
                return false;

            List<PhraseEntry> lines = PlayLines(sc);
            if (lines.Count == 0)
                return false;

            // Mission-control lines take more queue room than crew lines.
            int slots = 0;
            // Example: a crew, mc, crew scene costs 4 + 7 + 4 = 15 slots, so with count 90 and
            // Capacity 100 it is refused.
            for (int i = 0; i < lines.Count; i++)
                slots += lines[i].Role == "mc" ? 7 : 4;
            if (count + slots > Capacity)
                return false;

            // A scene with crew lines needs a speaker who fits its trait and persona. A mismatched
            // or missing speaker is replaced through PickFitting, and the scene is skipped if
            // nobody fits. Scenes without crew lines keep the given speaker or draw any speaker
            // from the roster.
            if (sc.CrewLines > 0 && (sp == null || !FitsSpeaker(sc, sp)))
            {
                sp = PickFitting(sc);
                if (sp == null)
                {
                    Log.Debug("Scene " + sc.Id + " skipped: nobody aboard fits trait " + sc.Trait + " / persona " + sc.Persona);
                    return false;
                }
            }
            else if (sp == null)
            {
                sp = host.roster.PickSpeaker(rng);
            }

            if (PacingRules.IsScream(sc.Id) && !ScreamOk(sc, sp))
                return false;
            // Stamped after the scream check passes, so the stamp exists only for scenes that are
            // actually queued.
            StampScream(sc, sp);

            float stress = host.stress.stress;
            for (int i = 0; i < lines.Count; i++)
            {
                PhraseEntry line = lines[i];
                // The first line waits the caller's delay. Later lines wait a response delay from
                // the current stress: a mission-control delay for mc lines and a local delay for
                // crew lines.
                float wait = i == 0 ? delay : line.Role == "mc" ? ResponseDelay(stress) : LocalResponseDelay(stress);
                if (line.Role == "mc")
                    EnqueueMc(line.Folder, wait, line, sc.CrewLines > 0 ? sp : null);
                else
                    EnqueueCrew(line.Folder, wait, 0f, sp, line, null);
            }

            // The last queued line is recorded as the scene's reply.
            RecordedReply(sc, lines[lines.Count - 1], sc.CrewLines > 0 ? sp : null);
            Log.Debug("Scene " + sc.Id + " (" + sc.Event + ", " + sc.Band + ") queued" + (sp != null ? " for " + sp.displayName : string.Empty));
            return true;
        }

        /// <summary>
        /// Tries up to four roster draws for a speaker whose cooldown has run out. If none is
        /// rested it returns the first one drawn, so the result is null only when the roster itself
        /// returns null.
        /// </summary>
        private KerbalVoice PickRested()
        {
            float rest = Tu.speakerCooldown;
            KerbalVoice first = null;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                KerbalVoice candidate = host.roster.PickSpeaker(rng);
                if (candidate == null)
                    return null;
                if (first == null)
                    first = candidate;
                if (cool.Ready(candidate.CooldownKey, clock, rest))
                    return candidate;
            }
            return first;
        }

        private bool TakeToken()
        {
            Tuning tu = Tu;
            // A tuning change to burst or rate replaces the bucket and discards its saved tokens;
            // setting bucket to null forces the same rebuild.
            if (bucket == null || bucketBurst != tu.talkBurst || bucketRate != tu.talkPerMinute)
            {
                bucket = new TokenBucket(tu.talkBurst, tu.talkPerMinute);
                bucketBurst = tu.talkBurst;
                bucketRate = tu.talkPerMinute;
            }
            if (bucket.TryTake(clock))
                return true;
            // Refusals are only counted here; the caller decides what a false means.
            bucketDenied++;
            return false;
        }

        /// <summary>
        /// Runs one chatter tick. True means the tick was handled, including the ticks that
        /// deliberately play nothing or only a beep. False means no token was available or a chosen
        /// phrase scene could not be queued. Steps run in this order: station probe check, token,
        /// warp line, probe mode, EVA, station check, overlap, quiet chat, beeps, main exchange.
        /// </summary>
        private bool Fire(bool appendOverlap)
        {
            if (ProbeStationChecks)
                return true;
            if (!TakeToken())
                return false;
            if (!appendOverlap && host.warpChatter && rng.NextDouble() < WarpLineChance && QueueWarpLine())
                return true;
            if (host.probeMode)
                return FireProbe(appendOverlap);

            float stress = host.stress.stress;
            Tuning tu = Tu;

            if (host.evaMode)
            {
                if (stress < tu.quietBand)
                {
                    // One roll splits the quiet EVA tick. With mission control unreachable, there
                    // is a 60% chance to try crew chat. Otherwise, below 0.15 is a beep; below
                    // 0.45 tries chat; below 0.7 tries an EVA line; the rest tries an eva_check
                    // scene. Example: roll 0.3 with failed chat falls on to the EVA line since 0.3
                    // < 0.7. EVA at or above quietBand falls through to the general paths.
                    double roll = rng.NextDouble();
                    if (McUnreachable)
                    {
                        if (roll < 0.6)
                            TryEvaChat();
                        return true;
                    }
                    if (roll < 0.15)
                    {
                        if (host.settings.beepsEnabled)
                            Enqueue(UttKind.PingPattern, null, 0f, 0f, null);
                    }
                    else if (!(roll < 0.45 && TryEvaChat()) && !(roll < 0.7 && QueueEvaLine()))
                    {
                        if (!EnqueueRadioScene(PickScene("eva_check", null, EvaSceneOk), null, U(0f, 0.3f)) && !PhraseClips.Loaded)
                            EnqueueMcFor("eva_check", U(0f, 0.3f));
                    }
                    return true;
                }
            }
            else if (host.stationMode && PacingRules.StationChoice(host.settings.stationStyle, stress, tu.burstBand) == StationAction.Check)
            {
                // A station check tick beeps half the time and otherwise stays silent, returning
                // true in both cases.
                if (host.settings.beepsEnabled && rng.NextDouble() < 0.5)
                    Enqueue(UttKind.PingPattern, null, 0f, 0f, null);
                return true;
            }

            // Overlap ticks add a second voice only when more than one crew member can speak. With
            // phrase clips, the extra line must come from a single-line, single-crew scene fitting
            // that voice, and the tick ends quietly if none exists.
            if (appendOverlap && host.roster.SpeakableCount() > 1)
            {
                KerbalVoice extra = PickRested();
                PhraseScene scene = null;
                PhraseEntry line = null;
                if (PhraseClips.Loaded)
                {
                    if (extra == null)
                        return true;
                    scene = PickSceneFor("chatter", BandOf(extra, stress), extra,
                        sc => sc.Lines.Count == 1 && sc.CrewLines == 1 && sc.GenderOk(extra.isFemale) && ScreamOk(sc, extra));
                    line = FirstLine(scene);
                    if (line == null)
                        return true;
                }

                // The gap before the line is interpolated from the stress level. An extra overlap
                // offset is applied with a chance scaled by overlapMax and a smoothstep of stress
                // between 0.6 and 1. Without phrase clips, the utterance gets no entry and extra
                // may be null.
                Utterance utt = Enqueue(UttKind.CrewLine, null, DcMath.Lerp(0.6f, 0.05f, stress),
                    rng.NextDouble() < tu.overlapMax * DcMath.Smooth(stress, 0.6, 1d) ? U(0.5f, 0.8f) : 0f, extra);
                if (utt != null && line != null)
                {
                    utt.entry = line;
                    StampScream(scene, extra);
                }
                return true;
            }

            if (stress < tu.quietBand && HasRadioPartners)
            {
                // Quiet ticks with radio partners first try crew-to-crew chat: 50% of the time
                // when mission control is unreachable, 30% otherwise.
                if (rng.NextDouble() < (McUnreachable ? 0.5 : 0.3) && TryEvaChat())
                    return true;
            }

            // Another 30% of quiet ticks end in a beep, and still return true when beeps are
            // disabled, so the tick passes silently.
            if (stress < tu.quietBand && rng.NextDouble() < 0.3)
            {
                if (host.settings.beepsEnabled)
                    Enqueue(UttKind.PingPattern, null, 0f, 0f, null);
                return true;
            }

            KerbalVoice sp = PickRested();
            // With no speaker available, the tick falls back to a mission-control line only.
            if (sp == null)
            {
                EnqueueMcFor("chatter", U(0f, 0.3f));
                return true;
            }

            if (PhraseClips.Loaded)
            {
                string band = BandOf(sp, stress);
                // The random draw sits inside the filter, so each candidate with mc lines is
                // accepted or rejected on its own roll. The second attempt drops this roll and the
                // gender check.
                double mcOdds = McP(1d);
                PhraseScene scene = PickSceneFor("chatter", band, sp,
                    x => !x.IsIntercom && x.GenderOk(sp.isFemale) && ScreamOk(x, sp) && (x.McLines == 0 || rng.NextDouble() < mcOdds));
                if (scene == null)
                    scene = PickSceneFor("chatter", band, sp, x => !x.IsIntercom && ScreamOk(x, sp));

                if (EnqueueRadioScene(scene, sp, U(0f, 0.3f)))
                {
                    // A crew-only scene may get a separate mission-control acknowledgement, found
                    // by the scene's cause, after a stress-based response delay.
                    if (scene.McLines == 0 && rng.NextDouble() < McP(0.5))
                    {
                        PhraseEntry ack = FirstLine(PickMcAck(band, scene.Cause));
                        if (ack != null)
                            EnqueueMc(ack.Folder, ResponseDelay(stress), ack, sp);
                    }
                    return true;
                }
                // A null or unqueueable scene makes the tick report failure.
                return false;
            }

            FireFolders(stress, sp);
            return true;
        }

        /// <summary>
        /// Folder-clip exchange used when phrase clips are not loaded, with three stress bands.
        /// Quiet: crew first unless the roll falls below McP(0.5), each side answered at some odds.
        /// Middle: crew or mission control opens and the other replies. Burst: one or two crew
        /// lines and an optional mission-control reply after extra delay.
        /// </summary>
        private void FireFolders(float s, KerbalVoice sp)
        {
            Tuning tu = Tu;
            if (s < tu.quietBand)
            {
                if (rng.NextDouble() >= McP(0.5))
                {
                    EnqueueCrew("crew/calm", U(0f, 0.3f), 0f, sp, null, null);
                    if (rng.NextDouble() < McP(0.85))
                        EnqueueMc("control/calm", ResponseDelay(s), null, null);
                }
                else
                {
                    EnqueueMc("control/calm", U(0f, 0.3f), null, null);
                    // The crew reply to a mission-control opener uses a flat 0.85 chance, not McP.
                    if (rng.NextDouble() < 0.85)
                        EnqueueCrew("crew/calm", LocalResponseDelay(s), 0f, sp, null, null);
                }
            }
            else if (s < tu.burstBand)
            {
                if (rng.NextDouble() >= McP(0.25))
                {
                    // The crew line is passed a null folder here, whereas the calm band names
                    // crew/calm.
                    EnqueueCrew(null, U(0f, 0.3f), 0f, sp, null, null);
                    if (rng.NextDouble() < McP(0.8))
                        EnqueueMc(McFolder(s), ResponseDelay(s), null, null);
                }
                else
                {
                    EnqueueMc(McFolder(s), U(0f, 0.3f), null, null);
                    EnqueueCrew(null, LocalResponseDelay(s), 0f, sp, null, null);
                }
            }
            else
            {
                // Either one or two crew lines, with even odds; the second waits a
                // stress-interpolated gap.
                int lines = 1 + (rng.NextDouble() < 0.5 ? 1 : 0);
                for (int i = 0; i < lines; i++)
                    EnqueueCrew(null, i == 0 ? U(0f, 0.2f) : DcMath.Lerp(0.6f, 0.05f, s), 0f, sp, null, null);
                if (rng.NextDouble() < McP(DcMath.Lerp(0.75f, 0.45f, s)))
                    EnqueueMc("control/calm", ResponseDelay(s) + U(0.4f, 1.2f), null, null);
            }
        }

        /// <summary>
        /// Forces one exchange for testing. It needs open audio, no blackout and ten free slots.
        /// Clearing holdoff and the bucket lets Fire get a fresh token. Afterwards progress is
        /// reset and a new target drawn.
        /// </summary>
        public void TriggerTestExchange()
        {
            if (!host.CanStartAudio || radioSilent)
                return;
            if (count + 10 > Capacity)
                return;

            holdoff = 0f;
            bucket = null;
            Fire(false);
            progress = 0f;
            target = U(0.6f, 1.4f);
            Log.Info("Test exchange queued at stress " + host.stress.stress.ToString("0.00"));
        }

        public void EnqueueRelief()
        {
            if (host.probeMode)
            {
                // The reply is remembered only when the probe reaction was actually queued.
                if (EnqueueProbeReaction("signal_back", 0.4f, true))
                    Remember("contact-returned");
                else
                    Log.Info("Probe blackout relief not played");
                return;
            }

            // The radio queue is cleared and a static burst queued first, so the relief exchange
            // follows the burst.
            ClearRadioQueue();
            Enqueue(UttKind.StaticBurst, null, 0f, 0f, null);

            PhraseScene scene = PickScene("relief", null, null);
            // A relief scene without mission-control lines gets a mission-control opener at 0.4 s,
            // and the scene is queued after it. If the scene is then refused, the opener stays
            // queued on its own.
            if (scene != null && scene.McLines == 0)
            {
                EnqueueMcFor("relief", 0.4f);
                EnqueueRadioScene(scene, null, U(0.3f, 0.6f));
                return;
            }
            if (EnqueueRadioScene(scene, null, 0.4f))
                return;
            // With phrase clips loaded, an unplayable relief scene means silence rather than
            // folder clips.
            if (PhraseClips.Loaded)
                return;

            EnqueueMcFor("relief", 0.4f);
            // Fallback plays two or three crew relief voices. Voices after the first may overlap
            // at even odds, and mission-control lines come before and after.
            int voices = 2 + (rng.NextDouble() < 0.5 ? 1 : 0);
            for (int i = 0; i < voices; i++)
                EnqueueCrew("crew/relief", U(0.1f, 0.4f), i > 0 && rng.NextDouble() < 0.5 ? U(0.5f, 0.8f) : 0f, null, null, null);
            EnqueueMcFor("relief", ResponseDelay(0.2f));
        }

        public void EnqueueTouchdown(float delay, bool splash)
        {
            if (host.probeMode)
            {
                // A probe's first landing plays the landing milestone; if that fails, it falls
                // back to the ordinary touchdown or splashdown reaction.
                if (host.ProbeFirstLanding() && EnqueueProbeMilestone("landing", delay))
                    return;
                EnqueueProbeReaction(splash ? "splashdown" : "touchdown", delay, false);
                return;
            }

            // Needs seven free slots even before a scene is chosen.
            if (count + 7 > Capacity)
                return;
            if (EnqueueRadioScene(PickScene(splash ? "splashdown" : "touchdown", null, null), null, delay))
                return;
            if (PhraseClips.Loaded)
                return;

            // Uses crew/relief 60% of the time when that folder has clips, otherwise crew/calm.
            string folder = rng.NextDouble() < 0.6 && ClipLibrary.CountOf("crew/relief") > 0 ? "crew/relief" : "crew/calm";
            EnqueueCrew(folder, delay, 0f, null, null, null);
            EnqueueMcFor("touchdown", ResponseDelay(0.2f));
        }

        /// <summary>
        /// Returns true only when an eva_fall scene was queued for the EVA crew member's own voice.
        /// Any radio activity, hold, air event priority or a nearly full queue refuses it. The
        /// scene id can be logged safely because EnqueueRadioScene returns false for a null scene.
        /// </summary>
        public bool EnqueueEvaFall()
        {
            if (!host.evaMode || !host.CanStartAudio || radioSilent || !host.settings.radioEnabled)
                return false;
            if (HasRadioItems() || Holding || airEventPrio > 0 || count + 10 > Capacity)
                return false;

            PhraseScene scene = PickScene("eva_fall", null, null);
            if (!EnqueueRadioScene(scene, host.roster.Own, U(0.4f, 0.9f)))
                return false;
            Log.Info("EVA fall: " + scene.Id);
            return true;
        }

        public void EnqueueDockingApproach()
        {
            if (host.probeMode)
            {
                // PlayProbeCallout returns null on success and a reason string otherwise.
                string why = PlayProbeCallout("dock_approach", null, "docking approach");
                if (why != null)
                    Log.Info("Probe docking approach not played: " + why);
                else
                    RuntimeDock();
                return;
            }

            if (!host.CanStartAudio || radioSilent || count + 10 > Capacity)
                return;

            // The folder fallback runs only without phrase clips. RuntimeDock runs after both
            // paths once the gates pass, whether or not anything was queued.
            if (!EnqueueRadioScene(PickScene("dock_approach", null, null), null, U(0f, 0.4f)) && !PhraseClips.Loaded)
            {
                EnqueueCrew("crew/tense", U(0f, 0.4f), 0f, null, null, null);
                EnqueueMcFor("dock_approach", ResponseDelay(0.3f));
            }
            Log.Debug("Docking approach exchange queued");
            RuntimeDock();
        }

        public void EnqueueDockingClose(bool tense)
        {
            if (host.probeMode)
            {
                string why = PlayProbeCallout(tense ? "dock_close_tense" : "dock_close", null, "docking close approach");
                if (why != null)
                    Log.Info("Probe docking close exchange not played: " + why);
                else
                    ProbeDockMc("dock_close", true);
                return;
            }

            if (!host.CanStartAudio || radioSilent || !host.settings.radioEnabled || HasRadioItems())
                return;
            // Tense approaches use a dock_close scene, and calm ones use RuntimeDockClose. Either
            // falls to folder clips only when phrase clips are not loaded.
            if (tense && EnqueueRadioScene(PickScene("dock_close", null, null), null, U(0f, 0.3f)))
                return;
            if (!tense && RuntimeDockClose())
                return;
            if (PhraseClips.Loaded)
                return;

            EnqueueCrew(tense ? "crew/tense" : "crew/calm", U(0f, 0.3f), 0f, null, null, null);
            EnqueueMcFor("dock_approach", ResponseDelay(0.2f));
        }

        public void EnqueueDocked(bool hard)
        {
            if (host.probeMode)
            {
                // A soft probe dock first tries a runtime report topic; a hard dock, or a failed
                // report, plays the docked reaction with an earlier delay when hard.
                if (!hard && RuntimeOn && host.settings.runtimeReports && TryRuntimeProbeTopic("docking"))
                    return;
                EnqueueProbeReaction("docked", hard ? 0.4f : 0.8f, hard);
                return;
            }

            if (!host.CanStartAudio || radioSilent)
                return;

            if (hard)
            {
                // A hard dock cuts current chatter and tries dock_hard. If no such scene queues,
                // it continues into the normal docked exchange below.
                PreemptChatter(true);
                if (EnqueueRadioScene(PickScene("dock_hard", null, null), null, 0.4f))
                {
                    Log.Info("Hard dock exchange queued");
                    return;
                }
            }

            if (count + 10 > Capacity)
                return;

            if (!EnqueueRadioScene(PickScene("docked", null, null), null, 0.8f) && !PhraseClips.Loaded)
            {
                EnqueueCrew(ClipLibrary.CountOf("crew/relief") > 0 ? "crew/relief" : "crew/calm", 0.8f, 0f, null, null, null);
                EnqueueMcFor("docked", ResponseDelay(0.2f));
            }
            Log.Debug("Docked exchange queued");
        }

        public bool EnqueuePlan()
        {
            if (host.probeMode)
            {
                // True here covers the cases where probe plan talk is off, the link is down or the
                // probe sleeps, so nothing is expected to play.
                if (!host.settings.probePlanTalk || !ProbeLink || ProbeAsleep)
                    return true;
                if (!host.CanStartAudio || radioSilent || !host.settings.radioEnabled || HasRadioItems() || Holding)
                    return false;
                EnqueueProbeReaction("plan_node", U(0.3f, 1f), false);
                return true;
            }

            if (!host.CanStartAudio || radioSilent || !host.settings.radioEnabled || HasRadioItems() || Holding)
                return false;

            PhraseScene scene = PickScene("plan_node", null, null);
            // With phrase clips loaded, a missing plan_node scene still counts as handled. Without
            // them, a mission-control opener and a calm crew reply are queued.
            if (scene == null)
            {
                if (PhraseClips.Loaded)
                    return true;
                EnqueueMcFor("plan_node", U(0.3f, 1f));
                EnqueueCrew("crew/calm", LocalResponseDelay(0.2f), 0f, null, null, null);
                return true;
            }

            if (!EnqueueRadioScene(scene, null, U(0.3f, 1f)))
                return false;
            Log.Info("Pre-planning exchange queued");
            return true;
        }

        public bool EnqueueBurnSoon()
        {
            if (host.probeMode)
            {
                if (host.settings.probePlanTalk)
                    EnqueueProbeReaction("burn_soon", 0.3f, true);
                return true;
            }

            if (!host.CanStartAudio || radioSilent || !host.settings.radioEnabled)
                return false;

            // Burn warnings return true with nothing queued when phrase clips are loaded but no
            // scene fits.
            PhraseScene scene = PickScene("burn_soon", null, null);
            if (scene == null && PhraseClips.Loaded)
                return true;

            if (scene == null)
            {
                if (count + 10 > Capacity)
                    return false;
                PreemptChatter(true);
                EnqueueCrew("crew/tense", 0.3f, 0f, null, null, null);
                EnqueueMc("control/tense", ResponseDelay(0.4f), null, null);
                return true;
            }

            // Chatter is cut before the scene is queued, so it is gone even when EnqueueRadioScene
            // then refuses the scene.
            PreemptChatter(true);
            if (!EnqueueRadioScene(scene, null, 0.3f))
                return false;
            Log.Info("Burn warning queued");
            return true;
        }

        /// <summary>
        /// Fades radio crew channels, the control channel (unless a countdown phrase is playing),
        /// the control bed and the key channel. keepChat selects ClearRadioQueue instead of
        /// ClearQueue, and every call in this code passes true.
        /// </summary>
        private void PreemptChatter(bool keepChat = true)
        {
            for (int i = 0; i < host.crew.Length; i++)
            {
                if (!host.crew[i].intercom)
                    host.crew[i].FadeOutOnce(0.15f);
            }

            // A running countdown is left to finish.
            string key = host.control.phraseKey;
            if (key == null || !key.StartsWith("countdown", StringComparison.Ordinal))
                host.control.FadeOutOnce(0.15f);

            host.controlBed.FadeOutOnce(0.2f);
            host.keyCh.FadeOutOnce(0.1f);

            if (keepChat)
                ClearRadioQueue();
            else
                ClearQueue();

            // The last channel is kept only while it is still busy on the intercom or the click
            // channel; otherwise it is forgotten.
            bool keepLast = lastChannel != null && lastChannel.Busy && (lastChannel.intercom || ReferenceEquals(lastChannel, host.clickCh));
            if (!keepLast)
                lastChannel = null;
        }

        /// <summary>
        /// Same as the full overload with no drop callback.
        /// </summary>
        public string PlayCallout(string ev, string fallbackFolder, float maxLen, string what, params Predicate<PhraseScene>[] prefer)
        {
            return PlayCallout(ev, fallbackFolder, maxLen, what, null, prefer);
        }

        /// <summary>
        /// Returns null when the callout was played, requested for rendering or deferred, and a
        /// reason string when refused. Only one callout can wait. A newer one replaces it only when
        /// AirRules allows, and the replaced one's onDrop receives the reason.
        /// </summary>
        public string PlayCallout(string ev, string fallbackFolder, float maxLen, string what, Action<string> onDrop, params Predicate<PhraseScene>[] prefer)
        {
            if (host.probeMode)
                return PlayProbeCallout(ev, null, what);
            if (!host.CanStartAudio)
                return "gate " + host.gateReason;
            if (radioSilent)
                return "radio blackout";
            if (!host.settings.radioEnabled)
                return "radio disabled";

            if (IntercomTurnOpen)
            {
                if (calloutPending)
                {
                    if (!AirRules.CalloutReplacesPending(pcEv, ev))
                        return "waiting slot taken by (" + pcWhat + ")";
                    DropPendingCallout("replaced by (" + what + ")");
                }

                calloutPending = true;
                pcEv = ev;
                pcFallback = fallbackFolder;
                pcMaxLen = maxLen;
                pcWhat = what;
                pcPrefer = prefer;
                pcSince = clock;
                pcOnDrop = onDrop;
                Log.Info("Callout (" + what + ") waits for the intercom line to end");
                return null;
            }

            return PlayCalloutNow(ev, fallbackFolder, maxLen, what, prefer);
        }

        /// <summary>
        /// Retries the waiting callout. It is dropped with a reason when audio, radio or settings
        /// block it, or once it has waited longer than the event's maximum defer. It keeps waiting
        /// while the intercom turn is open. Otherwise it plays, and a null result clears the slot,
        /// which includes the case where only a render was requested.
        /// </summary>
        private void UpdatePendingCallout()
        {
            if (!calloutPending)
                return;

            string why;
            if (!host.CanStartAudio)
            {
                why = "gate " + host.gateReason;
            }
            else if (radioSilent)
            {
                why = "radio blackout";
            }
            else if (!host.settings.radioEnabled)
            {
                why = "radio disabled";
            }
            else if (clock - pcSince > AirRules.CalloutMaxDeferFor(pcEv))
            {
                why = "waited too long for the intercom";
            }
            else
            {
                if (IntercomTurnOpen)
                    return;
                why = PlayCalloutNow(pcEv, pcFallback, pcMaxLen, pcWhat, pcPrefer);
                if (why == null)
                {
                    calloutPending = false;
                    pcPrefer = null;
                    pcOnDrop = null;
                    return;
                }
            }
            DropPendingCallout(why);
        }

        /// <summary>
        /// Clears the pending state before calling onDrop, so the callback can start a new callout
        /// without it being wiped. Exceptions from the callback are logged and not rethrown.
        /// </summary>
        private void DropPendingCallout(string why)
        {
            if (!calloutPending)
                return;

            Action<string> onDrop = pcOnDrop;
            string what = pcWhat;
            calloutPending = false;
            pcPrefer = null;
            pcOnDrop = null;
            Log.Info("Deferred callout (" + what + ") not spoken: " + why);

            if (onDrop != null)
            {
                try
                {
                    onDrop(why);
                }
                catch (Exception ex)
                {
                    Log.Exception("ChatterDirector.DropPendingCallout", ex);
                }
            }
        }

        /// <summary>
        /// Works in two passes. The first call picks a speaker and a crew-led scene, starts
        /// rendering the first line and returns null. The render callback then calls again with the
        /// clip, scene, speaker and lines, so selection is not repeated.
        /// </summary>
        private string PlayCalloutNow(string ev, string fallbackFolder, float maxLen, string what, Predicate<PhraseScene>[] prefer,
            AudioClip rendered = null, PhraseScene renderedScene = null, KerbalVoice renderedSpeaker = null, List<PhraseEntry> renderedLines = null)
        {
            KerbalVoice sp = renderedSpeaker ?? KerbalVoice.PickCallout(host.roster.voices, rng);
            if (sp == null)
                return "no conscious crew";

            PhraseScene sc = renderedScene;
            if (sc == null && ev != null && prefer != null)
            {
                // Preference predicates are tried in order, and the first that yields a scene
                // wins; after them, any crew-led scene fitting the speaker is accepted.
                for (int i = 0; i < prefer.Length && sc == null; i++)
                {
                    Predicate<PhraseScene> preferred = prefer[i];
                    sc = PickScene(ev, null, x => x.Lines.Count > 0 && x.Lines[0].Role == "crew" && FitsSpeaker(x, sp) && preferred(x));
                }
            }
            if (sc == null && ev != null)
                sc = PickScene(ev, null, x => x.Lines.Count > 0 && x.Lines[0].Role == "crew" && FitsSpeaker(x, sp));

            string fallbackKey = null;
            List<PhraseEntry> scLines = renderedLines ?? (sc != null ? PlayLines(sc) : null);
            AudioClip clip = rendered;

            if (clip == null)
            {
                if (scLines == null || scLines.Count == 0)
                    return "no fitting runtime callout";

                // Render the first line, then come back here once the clip is ready, unless the
                // flight moved on in the meantime.
                Vessel vessel = ActiveVessel;
                // The vessel id and request time are captured so the callback can tell whether the
                // flight moved on while the clip was rendering.
                Guid vesselId = vessel != null ? vessel.id : Guid.Empty;
                float requested = clock;
                PhraseClips.Render(scLines[0], sp.isFemale, prepared =>
                {
                    if (prepared == null)
                        return;
                    // The rendered clip is destroyed instead of played if audio or radio closed,
                    // the vessel changed, more than 3 s of clock passed, the speaker can no longer
                    // talk, or the callout channel is busy.
                    if (!host.CanStartAudio || !host.settings.radioEnabled || ActiveVessel == null || ActiveVessel.id != vesselId
                        || clock - requested > 3f || !CanChat(sp) || host.calloutCh.Busy)
                    {
                        UnityEngine.Object.Destroy(prepared);
                        return;
                    }
                    PlayCalloutNow(ev, fallbackFolder, maxLen, what, prefer, prepared, sc, sp, scLines);
                });
                return null;
            }

            // The second pass starts here: the rendered clip is attached to the first line before
            // playback.
            PhraseClips.SetRuntimeClip(scLines[0], clip);

            VoiceChannel ch = host.calloutCh;
            Tuning tu = Tu;
            float skill = sp.sk;
            float strain = host.stress.gStrain;
            float pitch = this.CrewPlaybackPitch(sp, sp.Pitch, skill, strain, false);
            float volume = DcMath.CalloutVolume(skill);

            // Chatter is cut and the callout channel configured before play, with its speaker,
            // volume, compressor, tremolo and crew filters taken from the speaker's skill and the
            // current g-strain.
            PreemptChatter(true);
            ch.SetPreset(false, tu, false);
            ch.Play(clip, volume, pitch, false, 0f);
            ch.speaker = sp;
            ch.boost = VoiceBoost * host.settings.calloutVolume;
            ch.compressor = host.settings.voiceCompressor;
            ch.phraseKey = sc != null ? scLines[0].ClipKey : null;
            ch.tremRate = sp.tremRate;
            ch.SetCrewFilters(skill, sp.timbre, strain, tu);
            ApplyProfile(ch);
            StartCrewBed();

            // clip.length / pitch is the heard length, and the limit is passed scaled by pitch.
            // Example: a 4 s clip at pitch 1.25 lasts 3.2 s, so with maxLen 2.5 it is cut at
            // 3.125.
            if (maxLen > 0f && clip.length / pitch > maxLen)
                ch.TruncateAt(maxLen * pitch);
            // With static chop active, the callout is cut again at a random point between chopMin
            // and chopMax, scaled the same way.
            if (staticChop)
                ch.TruncateAt(U(tu.chopMin, tu.chopMax) * pitch);

            AudioClip openClick = ClipLibrary.CountOf(Profile.OpenClip) > 0 ? ClipLibrary.Next(Profile.OpenClip, rng) : null;
            if (openClick != null)
                host.keyCh.Play(openClick, tu.radioKeyVolume, 1f, false, 0f);

            // Further speech is held until the callout ends, plus calloutHoldPad.
            holdUntil = clock + ch.duration + tu.calloutHoldPad;
            StampLine(sp, false);

            if (sc != null)
            {
                ShowSubtitle(scLines[0], sp.displayName, ch.duration);
                // The scene's remaining lines are queued behind the callout with response delays
                // computed for a fixed stress of 0.3.
                for (int i = 1; i < scLines.Count; i++)
                {
                    PhraseEntry line = scLines[i];
                    if (line.Role == "mc")
                        EnqueueMc(line.Folder, ResponseDelay(0.3f), line, sp);
                    else
                        EnqueueCrew(line.Folder, LocalResponseDelay(0.3f), 0f, sp, line, null);
                }
            }

            lastLine = "callout " + sp.displayName + ": " + (sc != null ? scLines[0].ClipKey : fallbackKey);
            Audit.Add(lastLine + " (" + what + ")");
            Log.Info("Callout (" + what + "): " + sp.displayName + (sp.isPilot ? " [pilot]" : string.Empty) + " " + (sc != null ? sc.Id : fallbackKey) + " " + ch.clipName);
            return null;
        }
    }
}
