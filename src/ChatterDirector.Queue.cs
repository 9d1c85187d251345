/*
 * Part of ChatterDirector: it schedules and plays radio and intercom audio from a fixed-size ring
 * buffer of reusable Utterance slots. The Enqueue helpers append whole sequences: a
 * mission-control call framed by static, bed and tone items, or a crew turn framed by key clicks.
 * ProcessQueue drains the buffer each call, applying the air rules between intercom chat and radio
 * and the start delays or overlap timing. It then hands the head item to Start, which plays it on
 * a crew, control, key, click or static channel. Shared state includes head/count, the last*
 * clocks and the abortChat flag that Start sets and ProcessQueue consumes. Helpers for pacing
 * (panic and scream cooldowns), stress bands, phase matching and the dominant stress cause support
 * the scene pickers.
 */
using System;
using UnityEngine;

namespace Veldalix
{
    public partial class ChatterDirector
    {
        /// <summary>
        /// Appends by reusing the slot after the tail instead of allocating, and returns that slot
        /// so callers can set entry, rt or contextValid on it. Returns null when the buffer is
        /// full, and callers check for that null before touching the result.
        /// </summary>
        private Utterance Enqueue(UttKind k, string folder, float delay, float overlap, KerbalVoice sp)
        {
            if (count >= Capacity)
            {
                Log.Debug("Utterance queue full, dropping " + k + " " + folder);
                return null;
            }
            // With an empty queue and nothing playing, the new item's startDelay is counted from
            // now rather than from an old end time; otherwise a long idle gap would make it due at
            // once.
            if (count == 0 && PrevDone())
                lastEndClock = clock;
            // The modulo wraps the tail index; for example, head 14, count 3 and Capacity 16 write
            // slot 1.
            Utterance u = queue[(head + count) % Capacity];
            u.Set(k, folder, delay, overlap, sp);
            count++;
            return u;
        }

        private static bool IsChatItem(UttKind k) { return IsIntercomItem(k); }

        private static bool IsRadioItem(UttKind k)
        {
            // Items in this set are dropped by Start when radio is disabled in settings, and
            // ClearRadioQueue removes them under radio silence; intercom chat, cabin beeps, ping
            // patterns, delay hiss and BedStop are not in it.
            return k == UttKind.CrewLine || k == UttKind.ControlLine
                || k == UttKind.ControlFx || k == UttKind.BedStart
                || k == UttKind.StaticBurst || k == UttKind.RadioOpen
                || k == UttKind.RadioClose || k == UttKind.RogerBeep
                || k == UttKind.ProbeBeep || k == UttKind.SubtitleLine;
        }

        private float WarpPitch
        {
            // Playback pitch multiplier while time warp chatter is on; it is 1 otherwise, so
            // voices keep their normal pitch.
            get { return host.warpChatter ? DcMath.WarpFactor(host.warpRate, Tu.warpPitchGain, Tu.warpPitchMax) : 1f; }
        }

        internal static float SubtitleReadSeconds(string text)
        {
            // Subtitle hold time at 0.065 s per character with a 2 s floor; 20 characters give 1.3
            // s, raised to 2 s, while 60 characters give 3.9 s. Null text counts as empty and gets
            // 2 s.
            return Math.Max(2f, 0.065f * (text ?? string.Empty).Length);
        }

        private static bool IsReplyLine(PhraseEntry e)
        {
            return e != null && e.IsReply;
        }

        private bool CanChat(KerbalVoice k)
        {
            // A chat participant must exist, must not be out from G-force, and must still be in
            // the roster group; Start checks this for the speaker and for both chatA and chatB.
            return k != null && !k.outDueToG && host.roster.InGroup(k);
        }

        private void Dequeue()
        {
            if (count == 0)
                return;
            // Clears the slot's references so the reused slot does not keep a kerbal or phrase
            // alive until it is overwritten.
            queue[head].speaker = null;
            queue[head].entry = null;
            head = (head + 1) % Capacity;
            count--;
        }
        /// <summary>
        /// Runs once per update. It may consume several Skip or Instant items in one call but
        /// returns as soon as one item starts on a channel, is not yet due, or must wait.
        /// </summary>
        private void ProcessQueue()
        {
            // Drops queued chat when the intercom is silent and the gap since the last chat item
            // exceeds the pause limit, so a stale exchange is not resumed.
            if (count > 0 && !IntercomAudible && HasChatItems()
                && AirRules.ChatPausedTooLong(clock - lastChatClock))
            {
                // A chat paused too long is no longer one conversation.
                DropChat("paused too long for the radio");
            }
            if (Holding)
                return;
            // Bounds the work per call to eight items, so a long run of skipped or instant items
            // is spread over several updates.
            int guard = 0;
            while (count > 0 && guard++ < 8)
            {
                // These purges run before any head item is chosen, so a silent radio or
                // unreachable control never lets one of their items start.
                if (radioSilent && HasRadioItems())
                {
                    ClearRadioQueue();
                    if (count == 0)
                        return;
                }
                if (McUnreachable && (HasMcItems() || HasControlCalls()))
                {
                    DropMcItems();
                    if (count == 0)
                        return;
                }
                // Chat audible on the shared open channel holds the air as a
                // block; otherwise a chat turn may yield to queued radio.
                bool chatAir = ChatHoldsAir;
                // Stable partitions keep the relative order inside the chat and radio groups and
                // only move one group ahead of the other, so a multi-item turn stays in sequence.
                if (chatAir && !IsChatItem(queue[head].who) && HasChatItems())
                    AirRules.StablePartitionRing(queue, head, count, ChatFirst, scratch);
                else if (!chatAir && AirRules.ChatShouldYield(HeadOpensTurn(), HasRadioItems()))
                {
                    AirRules.StablePartitionRing(queue, head, count, RadioFirst, scratch);
                    Log.Debug("Intercom chat waits for the radio");
                }
                Utterance u = queue[head];
                if (IsChatItem(u.who))
                {
                    // Only the item that opens a chat turn is gated; items in the middle of a turn
                    // follow without re-checking, so a started exchange is not split by radio.
                    if (HeadOpensTurn() && !AirRules.ChatTurnMayStart(
                            chatStarted, RadioAudible, !chatAir && HasRadioItems(),
                            calloutPending, clock - lastRadioClock))
                        return;
                }
                else if (!AirRules.RadioMayStart(IntercomTurnOpen, chatAir))
                    return;
                // A lastEndClock of -1 means something was started and its end time is still
                // unknown; the first call that sees it done stamps the end time here.
                bool prevDone = PrevDone();
                if (prevDone && lastEndClock < 0f)
                    lastEndClock = clock;
                bool due;
                // An overlapping item can start while a crew line still plays, once the fraction
                // overlapAt of that line has elapsed; overlapAt 0.7 with a 3 s line makes it due
                // 2.1 s after the line began. Otherwise the item waits startDelay seconds after
                // the previous audio ended.
                if (u.overlapAt > 0f && !prevDone && lastKind == UttKind.CrewLine)
                    due = (clock - lastStartClock) >= u.overlapAt * lastDuration;
                else
                    due = prevDone && (clock - lastEndClock) >= u.startDelay;
                if (!due)
                    return;
                VoiceChannel chCandidate;
                StartResult result = Start(u, !prevDone, out chCandidate);
                // Wait leaves the item at the head for a later call; Skip, Instant and Started all
                // consume it.
                if (result == StartResult.Wait)
                    return;
                UttKind consumedKind = u.who;
                Dequeue();
                // Start sets abortChat when a chat item cannot go on. Every chat item now at the
                // head is discarded, and the chat state is reset so the next exchange starts
                // fresh.
                if (abortChat)
                {
                    abortChat = false;
                    int dropped = 0;
                    while (count > 0 && IsChatItem(queue[head].who))
                    {
                        Dequeue();
                        dropped++;
                    }
                    ResetChat();
                    Log.Debug("Intercom chat aborted, " + dropped + " item(s) dropped");
                }
                else
                {
                    // Only started items advance the chat or radio clocks, which drive the pause
                    // limit and ChatTurnMayStart.
                    if (result == StartResult.Started)
                    {
                        if (IsChatItem(consumedKind))
                        {
                            if (IsIntercomItem(consumedKind))
                                chatStarted = true;
                            lastChatClock = clock;
                        }
                        else
                            lastRadioClock = clock;
                    }
                    // Remembers the started channel and its duration for the overlap timing above,
                    // and marks the end as unknown; returning here keeps one new audible start per
                    // call.
                    if (result == StartResult.Started && chCandidate != null)
                    {
                        lastChannel = chCandidate;
                        lastKind = consumedKind;
                        lastStartClock = clock;
                        lastDuration = chCandidate.duration;
                        lastEndClock = -1f;
                        return;
                    }
                }
            }
        }

        private int CrewPlaying()
        {
            int n = 0;
            for (int i = 0; i < host.crew.Length; i++)
                if (host.crew[i].Busy)
                    n++;
            return n;
        }

        /// <summary>
        /// The smoothed stress is doubled and floored, so a smoothed value of 0.5 adds one voice
        /// (cap 2) and 1 adds two (cap 3). The result is clamped to maxCrewVoices and never below
        /// 1, even if that setting is 0.
        /// </summary>
        public int CrewCap()
        {
            // How many crew may hold the radio at once.
            int stepUp = (int)Math.Floor(2.0 * DcMath.Smooth(host.stress.stress, 0.6, 1.0));
            int cap = 1 + stepUp;
            return Math.Max(1, Math.Min(host.settings.maxCrewVoices, cap));
        }

        private VoiceChannel FreeCrewChannel()
        {
            // Returns the first idle crew channel in array order, or null when every one is busy;
            // callers treat null as Wait.
            for (int i = 0; i < host.crew.Length; i++)
                if (!host.crew[i].Busy)
                    return host.crew[i];
            return null;
        }

        /// <summary>
        /// Converts the voice boost setting from decibels to a linear gain applied to each started
        /// voice channel.
        /// </summary>
        private float VoiceBoost { get { return MixMath.DbToLin(host.settings.voiceBoostDb); } }

        private float CrewPlaybackPitch(KerbalVoice sp, float basePitch,
            float sk, float gs, bool recordedPanic)
        {
            // Instance overload that passes this director's Tuning to the static version, which
            // can also be called without a director.
            return CrewPlaybackPitch(Tu, sp, basePitch, sk, gs, recordedPanic);
        }

        internal static float CrewPlaybackPitch(Tuning tu, KerbalVoice sp,
            float basePitch, float sk, float gs, bool recordedPanic)
        {
            return DcMath.CrewVoicePitch(basePitch, sp.isFemale, sk, gs,
                tu.crewStressSemitones, tu.crewPitchMax,
                tu.genderPitchFemale, tu.genderPitchMale,
                tu.crewPlaybackSpeed, recordedPanic);
        }

        private float ReceiverWeakness
        {
            get
            {
                // 0 with the signal model off; otherwise the missing signal, so a signal of 0.3
                // gives 0.7, clamped to 0..1. It feeds the control voice's radio shaping.
                return host.settings.signalMode == "off" ? 0f
                    : DcMath.Clamp01(1f - host.signal.signal);
            }
        }

        /// <summary>
        /// Caps the low-pass and picks the radio voice.
        /// </summary>
        private void ApplyProfile(VoiceChannel c)
        {
            RadioProfile profile = Profile;
            // With DSP on the cap is a fixed 3000 Hz; otherwise the radio profile's low-pass
            // frequency is used.
            c.CapLowPass(host.settings.useDsp ? 3000f : profile.LowPassHz);
            // In "auto" mode helmet versus headset follows whether this channel's speaker is on
            // EVA; any other mode takes it from the profile's context.
            bool eva = host.settings.radioProfile == "auto"
                ? (c.speaker != null && c.speaker.onEva)
                : profile.Context == RadioContext.Eva;
            c.SetRadioVoice(eva ? RadioVoice.Helmet : RadioVoice.Headset, 0f, false);
        }

        private bool PanicOk(KerbalVoice sp)
        {
            Tuning tu = Tu;
            // With no speaker only the global gap matters; otherwise the speaker's own panic
            // cooldown must also have expired.
            bool voiceReady = (sp == null)
                || cool.Ready("panic:" + sp.CooldownKey, clock, tu.panicCooldown);
            return PacingRules.PanicAllowed(clock, lastPanic, tu.panicMinGap, voiceReady);
        }

        private void StampLine(KerbalVoice sp, bool panic)
        {
            // Every spoken line stamps the speaker's general cooldown, and panic lines also stamp
            // the global lastPanic and the per-speaker panic key that PanicOk reads.
            if (sp != null)
                cool.Stamp(sp.CooldownKey, clock);
            if (!panic)
                return;
            lastPanic = clock;
            if (sp != null)
                cool.Stamp("panic:" + sp.CooldownKey, clock);
            Tuning tu = Tu;
            // Bumps escalation by panicEscCap / panicEscStep, for example 1 / 0.25 = 4. A
            // non-positive step bumps by 0 and avoids dividing by zero.
            esc.Bump(tu.panicEscStep > 0f ? tu.panicEscCap / tu.panicEscStep : 0f);
        }

        private void NoteRoger()
        {
            if (host.subtitles != null)
                host.subtitles.Note("Roger", true);
        }

        private void ShowSubtitle(PhraseEntry e, string who, float seconds)
        {
            // No subtitle is shown for items without a phrase entry, or when subtitles are off or
            // have no display.
            if (e == null || !host.settings.subtitles || host.subtitles == null)
                return;
            host.subtitles.Show(who, PhraseClips.Subtitle(e), seconds);
        }

        /// <summary>
        /// Returns Started when audio is playing on ch, Instant when the item is done with nothing
        /// to wait for, Wait to retry later and Skip to discard it. The checks shared by all kinds
        /// come first: context, station-mode probe hails, audio availability, settings toggles and
        /// warp expiry.
        /// </summary>
        private ChatterDirector.StartResult Start(Utterance u, bool overlapping, out VoiceChannel ch)
        {
            ch = null;
            if (u.contextValid != null && !u.contextValid.Invoke())
                return StartResult.Skip;
            if (host.stationMode && u.entry != null && u.entry.Event == "probe_hail")
                return StartResult.Skip;
            // Audio that cannot start yet is held as Wait rather than dropped, so the queue
            // resumes intact.
            if (!host.CanStartAudio)
                return StartResult.Wait;
            float s = host.stress.stress;
            Tuning tuning = Tu;
            Settings settings = host.settings;
            if (IsRadioItem(u.who) && !settings.radioEnabled)
                return StartResult.Skip;
            if (u.who == UttKind.PingPattern && !settings.beepsEnabled)
                return StartResult.Skip;
            if (IsIntercomItem(u.who) && !settings.intercomEnabled)
            {
                // Turning the intercom off also discards the rest of the queued chat through
                // abortChat in ProcessQueue.
                abortChat = true;
                return StartResult.Skip;
            }
            if (WarpOver(u.entry))
            {
                Log.Info("Runtime voice: " + u.entry.ClipKey + " skipped, the time warp ended");
                if (IsIntercomItem(u.who))
                    abortChat = true;
                return StartResult.Skip;
            }
            switch (u.who)
            {
                case UttKind.CrewLine:
                {
                    bool replyLine = IsReplyLine(u.entry);
                    if (!host.roster.AnyoneCanSpeak())
                    {
                        if (replyLine)
                            Log.Info("Runtime voice: " + u.entry.ClipKey + " skipped, nobody can speak");
                        return StartResult.Skip;
                    }
                    // Both the stress-based voice cap and a free channel are required, and both
                    // failures wait instead of skipping.
                    if (CrewPlaying() >= CrewCap())
                        return StartResult.Wait;
                    VoiceChannel crewCh = FreeCrewChannel();
                    if (crewCh == null)
                        return StartResult.Wait;
                    KerbalVoice sp = u.speaker;
                    if (sp != null && !host.roster.InGroup(sp))
                    {
                        Log.Info("Runtime voice: " + (u.entry != null ? u.entry.ClipKey : "crew line") + " skipped, " + sp.displayName + " is no longer nearby");
                        return StartResult.Skip;
                    }
                    // A speaker on the radio who went out since selection is
                    // not replaced.
                    if (sp != null && sp.outDueToG && host.roster.radio.Contains(sp))
                        return StartResult.Skip;
                    // The replacement comes from the roster; if it is a tourist standing in for a
                    // non-tourist or for no named speaker, the line is dropped.
                    if (sp == null || sp.outDueToG)
                    {
                        KerbalVoice prev = sp;
                        sp = host.roster.PickSpeaker(rng);
                        // Never substitute a tourist for a non-tourist voice.
                        if (sp != null && sp.persona.IsTourist
                            && (prev == null || !prev.persona.IsTourist))
                            return StartResult.Skip;
                    }
                    if (sp == null)
                        return StartResult.Skip;
                    AudioClip runtimeClip;
                    PhraseEntry effectiveEntry;
                    // RuntimeTurn may supply a runtime clip and replacement entry, or report that
                    // the turn must wait or be skipped.
                    int turn = RuntimeTurn(u, sp, out runtimeClip, out effectiveEntry);
                    if (turn == TurnWait) return StartResult.Wait;
                    if (turn == TurnSkip)
                    {
                        if (replyLine)
                            Log.Info("Runtime voice: " + u.entry.ClipKey + " skipped at its turn");
                        return StartResult.Skip;
                    }
                    NoteCrewSpeaker(sp);
                    PhraseEntry logged = effectiveEntry ?? u.entry;
                    AudioClip clip;
                    string clipLog;
                    bool panic;
                    if (u.entry != null)
                    {
                        // A phrase entry plays the runtime clip when present, else the recorded
                        // clip for the speaker's gender, and its panic status comes from the
                        // entry's band.
                        clip = runtimeClip ?? PhraseClips.Clip(u.entry, sp.isFemale);
                        clipLog = logged.ClipKey;
                        panic = u.entry.Band == "panic";
                    }
                    else
                    {
                        string folder = u.folder ?? CrewFolder(sp, s);
                        // A folder-based panic line that fails the panic pacing is downgraded to
                        // the tense folder and counted, so it does not play as panic.
                        if (folder == "crew/panic" && !PanicOk(sp))
                        {
                            folder = "crew/tense";
                            panicDowngrades++;
                        }
                        clip = ClipLibrary.NextFor(folder, sp.isFemale, sp.rng);
                        clipLog = folder;
                        panic = folder == "crew/panic";
                    }
                    if (clip == null)
                    {
                        if (replyLine)
                            Log.Info("Runtime voice: " + u.entry.ClipKey + " skipped, its clip is gone");
                        return StartResult.Skip;
                    }
                    if (replyLine)
                        Log.Info("Runtime voice: " + u.entry.ClipKey + " plays (" + sp.displayName + ")");
                    float strain = sp.sk;
                    float gStrain = host.stress.gStrain;
                    // A recorded panic line is played without the runtime
                    // stress shaping and at reduced volume.
                    bool plainPanic = panic && runtimeClip == null;
                    float pitch = this.CrewPlaybackPitch(sp, sp.Pitch, strain, gStrain, plainPanic)
                        * WarpPitch;
                    // Recorded panic plays at 80% of the strain-based volume.
                    float volume = DcMath.CrewVolume(strain) * (plainPanic ? 0.8f : 1f);
                    crewCh.SetPreset(false, tuning, false);
                    crewCh.Play(clip, volume, pitch, false, 0f);
                    crewCh.recordedPanic = plainPanic;
                    crewCh.speaker = sp;
                    crewCh.boost = VoiceBoost;
                    crewCh.compressor = settings.voiceCompressor;
                    crewCh.phraseKey = u.entry != null ? u.entry.ClipKey : null;
                    crewCh.tremRate = sp.tremRate;
                    crewCh.SetCrewFilters(strain, sp.timbre, gStrain, tuning);
                    ApplyProfile(crewCh);
                    StartCrewBed();
                    // Panic lines are never cut by strain; other lines keep a strain-based
                    // fraction, so a 4 s clip at 0.6 stops at 2.4 s.
                    float frac = panic ? 1f : DcMath.TruncFraction(strain, tuning.truncStart, tuning.truncMinFrac);
                    if (frac < 1f)
                        crewCh.TruncateAt(clip.length * frac);
                    // With static chop active, non-panic lines also get a random cut between
                    // chopMin and chopMax, scaled by pitch.
                    if (staticChop && !panic)
                        crewCh.TruncateAt(U(tuning.chopMin, tuning.chopMax) * pitch);
                    // Cooldowns are stamped only after playback has started, so skipped or waiting
                    // lines leave pacing untouched.
                    StampLine(sp, panic);
                    ShowSubtitle(logged, sp.displayName, crewCh.duration);
                    lastLine = sp.displayName + ": " + clipLog + " (" + sp.BandName + ")";
                    Audit.Add("crew " + lastLine + " s " + s.ToString("0.00"));
                    Log.Debug("crew " + sp.displayName + " " + clipLog + " " + crewCh.clipName + " pitch " + pitch.ToString("0.00") + " vol " + volume.ToString("0.00") + (overlapping ? " overlap" : string.Empty));
                    ch = crewCh;
                    return StartResult.Started;
                }
                case UttKind.IntercomLine:
                {
                    KerbalVoice sp = u.speaker;
                    // Stress above the chat limit (unless chat is forced) or any participant
                    // unable to chat ends the whole exchange, not just this line.
                    if ((!chatForced && s > chatLimit)
                        || !CanChat(sp) || !CanChat(chatA) || !CanChat(chatB))
                    {
                        abortChat = true;
                        return StartResult.Skip;
                    }
                    if (CrewPlaying() >= CrewCap())
                        return StartResult.Wait;
                    VoiceChannel crewCh = FreeCrewChannel();
                    if (crewCh == null)
                        return StartResult.Wait;
                    AudioClip intercomRt;
                    PhraseEntry intercomEntry;
                    int ic = RuntimeTurn(u, sp, out intercomRt, out intercomEntry);
                    if (ic == TurnWait) return StartResult.Wait;
                    if (ic == TurnSkip) return StartResult.Skip;
                    PhraseEntry logged = intercomEntry ?? u.entry;
                    // The folder is resolved only for lines without a phrase entry; it is also
                    // used below to detect a panic folder.
                    string folder = u.entry == null ? (u.folder ?? CrewFolder(sp, s)) : null;
                    AudioClip clip = intercomRt
                        ?? (u.entry != null
                            ? PhraseClips.Clip(u.entry, sp.isFemale)
                            : ClipLibrary.NextFor(folder, sp.isFemale, sp.rng));
                    if (clip == null)
                        return StartResult.Skip;
                    float strain = sp.sk;
                    float gStrain = host.stress.gStrain;
                    bool panicLine = intercomRt == null
                        && (u.entry != null ? u.entry.Band == "panic" : folder == "crew/panic");
                    // Intercom lines apply the utterance's own pitch multiplier on top of the
                    // speaker's base pitch.
                    float pitch = this.CrewPlaybackPitch(sp, sp.Pitch * u.pitchMul, strain, gStrain, panicLine) * WarpPitch;
                    float volume = DcMath.CrewVolume(strain) * (panicLine ? 0.8f : 1f);
                    // The preset decides whether the channel carries radio effects; radio-style
                    // intercom gets radio filters and the crew bed, plain intercom gets intercom
                    // filters.
                    crewCh.SetPreset(true, tuning, settings.intercomRadioFx);
                    crewCh.Play(clip, volume, pitch, false, 0f);
                    crewCh.recordedPanic = panicLine;
                    crewCh.speaker = sp;
                    crewCh.boost = VoiceBoost;
                    crewCh.compressor = settings.voiceCompressor;
                    crewCh.phraseKey = u.entry != null ? u.entry.ClipKey : null;
                    crewCh.tremRate = sp.tremRate;
                    if (crewCh.radioFx)
                    {
                        RadioFxFilters(crewCh, sp, gStrain, tuning);
                        StartCrewBed();
                    }
                    else
                        crewCh.SetIntercomFilters(sp.timbre, gStrain, tuning);
                    // Intercom lines never stamp panic cooldowns, even when the recorded line is a
                    // panic one.
                    StampLine(sp, false);
                    ShowSubtitle(logged, sp.displayName, crewCh.duration);
                    lastLine = "intercom " + sp.displayName + ": " + (logged != null ? logged.ClipKey : crewCh.clipName);
                    Audit.Add(lastLine);
                    Log.Debug("intercom " + sp.displayName + " " + crewCh.clipName + " pitch " + pitch.ToString("0.00"));
                    ch = crewCh;
                    return StartResult.Started;
                }
                case UttKind.IntercomClick:
                {
                    // Same abort rule as an intercom line, without a speaker of its own.
                    if ((!chatForced && s > chatLimit)
                        || !CanChat(chatA) || !CanChat(chatB))
                    {
                        abortChat = true;
                        return StartResult.Skip;
                    }
                    AudioClip click = ClipLibrary.Click;
                    float gain = tuning.intercomClickVolume;
                    bool radioFx = false;
                    if (settings.intercomRadioFx)
                    {
                        RadioProfile profile = Profile;
                        // The turn-opening click of a broadcast is a channel
                        // key; the handover/dismissal click rogers when on.
                        string clickFolder = !chatStarted
                            ? profile.OpenClip
                            : (settings.rogerBeep ? "beeps/roger" : profile.CloseClip);
                        // When the chosen folder has no clips, the plain intercom click at its own
                        // volume is kept.
                        AudioClip fx = ClipLibrary.CountOf(clickFolder) > 0
                            ? ClipLibrary.Next(clickFolder, rng) : null;
                        if (fx != null && clickFolder == "beeps/roger")
                            NoteRoger();
                        if (fx != null)
                        {
                            click = fx;
                            radioFx = true;
                            // The roger beep plays at three quarters of the key volume, matching
                            // the RogerBeep case.
                            gain = clickFolder == "beeps/roger"
                                ? tuning.radioKeyVolume * 0.75f : tuning.radioKeyVolume;
                        }
                    }
                    if (click == null)
                        return StartResult.Skip;
                    VoiceChannel clickCh = host.clickCh;
                    // A new click cuts off any click still sounding on the shared click channel.
                    if (clickCh.Busy)
                        clickCh.Stop();
                    clickCh.Play(click, gain, 1f, false, 0f);
                    clickCh.keySound = radioFx;
                    ch = clickCh;
                    return StartResult.Started;
                }
                case UttKind.SubtitleLine:
                {
                    if (u.entry == null) return StartResult.Skip;
                    if (u.speaker != null)
                    {
                        // A crew subtitle needs its speaker still present and conscious; an MC
                        // subtitle needs control to be reachable.
                        if (!host.roster.InGroup(u.speaker) || u.speaker.outDueToG)
                            return StartResult.Skip;
                    }
                    else if (McUnreachable) return StartResult.Skip;
                    float hold = SubtitleReadSeconds(u.entry.English);
                    ShowSubtitle(u.entry, u.speaker != null ? u.speaker.displayName : "MC", hold);
                    // Holding until clock + hold and resetting lastEndClock to -1 makes the next
                    // item's delay count from the point PrevDone next reports done.
                    subtitleHoldUntil = clock + hold;
                    lastEndClock = -1f;
                    return StartResult.Instant;
                }
                case UttKind.RadioOpen:
                case UttKind.RadioClose:
                {
                    RadioProfile profile = Profile;
                    string keyFolder = u.who == UttKind.RadioOpen
                        ? profile.OpenClip : profile.CloseClip;
                    AudioClip key = ClipLibrary.CountOf(keyFolder) > 0
                        ? ClipLibrary.Next(keyFolder, rng) : null;
                    // A missing key sound is not an error; the turn goes on silently.
                    if (key == null)
                        return StartResult.Instant;
                    VoiceChannel keyCh = host.keyCh;
                    if (keyCh.Busy)
                        keyCh.Stop();
                    // Each key sound gets a random pitch between 0.97 and 1.03.
                    keyCh.Play(key, tuning.radioKeyVolume, U(0.97f, 1.03f), false, 0f);
                    ch = keyCh;
                    return StartResult.Started;
                }
                case UttKind.RogerBeep:
                {
                    if (!settings.rogerBeep || ClipLibrary.CountOf("beeps/roger") == 0)
                        return StartResult.Instant;
                    AudioClip beep = ClipLibrary.Next("beeps/roger", rng);
                    if (beep == null)
                        return StartResult.Instant;
                    VoiceChannel keyCh = host.keyCh;
                    if (keyCh.Busy)
                        keyCh.Stop();
                    keyCh.Play(beep, tuning.radioKeyVolume * 0.75f, 1f, false, 0f);
                    NoteRoger();
                    ch = keyCh;
                    return StartResult.Started;
                }
                case UttKind.ControlLine:
                {
                    VoiceChannel c = host.control;
                    // Control lines share one channel, so a busy channel makes the line wait.
                    if (c.Busy)
                        return StartResult.Wait;
                    if (!host.signal.connected)
                    {
                        Log.Debug("control line skipped: no signal");
                        return StartResult.Skip;
                    }
                    AudioClip mcRt;
                    PhraseEntry mcEntry;
                    int mc = RuntimeTurn(u, null, out mcRt, out mcEntry);
                    if (mc == TurnWait) return StartResult.Wait;
                    if (mc == TurnSkip) return StartResult.Skip;
                    PhraseEntry logged = mcEntry ?? u.entry;
                    // Without a runtime clip or phrase entry, the line falls back to the item's
                    // folder, or to "control/calm" if it has none.
                    AudioClip clip = mcRt ?? (u.entry != null
                        ? PhraseClips.Clip(u.entry, false) : ClipLibrary.Next(u.folder ?? "control/calm", rng));
                    if (clip == null)
                        return StartResult.Skip;
                    float pitch = WarpPitch;
                    float volume = 0.75f;
                    RadioProfile profile = Profile;
                    c.SetBand(profile.HighPassHz, profile.LowPassHz);
                    c.Play(clip, volume, pitch, false, 0f);
                    c.SetRadioVoice(RadioVoice.Control, ReceiverWeakness, true);
                    c.boost = VoiceBoost;
                    c.compressor = settings.voiceCompressor;
                    c.phraseKey = u.entry != null ? u.entry.ClipKey : null;
                    // The stronger of tuning and profile distortion, plus static; with 0.2 base,
                    // static level 0.5 and weak signal volume 1 it is 0.2 + 0.15 = 0.35.
                    c.baseDistortion = Math.Max(tuning.controlDistortion, profile.Distortion)
                        + 0.3f * host.StaticLevel * host.settings.weakSignalVolume;
                    c.dropout = host.Dropout;
                    if (staticChop)
                        c.TruncateAt(U(tuning.chopMin, tuning.chopMax) * pitch);
                    ShowSubtitle(logged, "MC", c.duration);
                    lastLine = "MC: " + (logged != null ? logged.ClipKey : u.folder);
                    Audit.Add(lastLine + " s " + s.ToString("0.00"));
                    Log.Debug("control " + (u.entry != null ? u.entry.ClipKey : u.folder) + " " + c.clipName + " pitch " + pitch.ToString("0.00") + " vol " + volume.ToString("0.00"));
                    ch = c;
                    return StartResult.Started;
                }
                case UttKind.ControlFx:
                {
                    VoiceChannel c = host.control;
                    if (c.Busy)
                        return StartResult.Wait;
                    if (!host.signal.connected)
                        return StartResult.Skip;
                    AudioClip clip = ClipLibrary.Next(u.folder, rng);
                    if (clip == null)
                        return StartResult.Skip;
                    // Tone folders under "beeps/" play quieter, at 0.45, with CauseMin as
                    // distortion; other effects such as squelch use 0.7 and the control
                    // distortion.
                    bool mcFx = u.folder != null && u.folder.StartsWith("beeps/", StringComparison.Ordinal);
                    c.Play(clip, mcFx ? 0.45f : 0.7f, 1f, false, 0f);
                    c.keySound = true;
                    c.baseDistortion = mcFx ? CauseMin : tuning.controlDistortion;
                    ch = c;
                    return StartResult.Started;
                }
                case UttKind.BedStart:
                    StartControlBed();
                    return StartResult.Instant;
                case UttKind.BedStop:
                    host.controlBed.FadeOut(0.25f);
                    return StartResult.Instant;
                case UttKind.DelayHiss:
                {
                    VoiceChannel c = host.staticCh;
                    // The hiss is optional: disabled static, a busy static channel or no loop
                    // clips complete the item instantly.
                    if (settings.radioStatic <= 0f || c.Busy || ClipLibrary.CountOf("sfx/loop") == 0)
                        return StartResult.Instant;
                    AudioClip loop = ClipLibrary.Next("sfx/loop", rng);
                    if (loop == null) return StartResult.Instant;
                    c.Play(loop, DelayHissVolume * host.settings.weakSignalVolume, 1f, true, 0.8f);
                    // The hiss window lasts the light delay plus one second, and the next static
                    // burst clears it.
                    delayHissUntil = clock + host.LightDelay + 1f;
                    return StartResult.Instant;
                }
                case UttKind.StaticBurst:
                    // The burst ends the delay hiss window and cuts whatever plays on the static
                    // channel.
                    delayHissUntil = -1f;
                    if (settings.radioStatic <= 0f)
                        return StartResult.Instant;
                    AudioClip burst = ClipLibrary.Next("sfx/burst", rng);
                    // A missing burst clip skips the item, whereas a disabled static setting
                    // completes it instantly.
                    if (burst == null)
                        return StartResult.Skip;
                    VoiceChannel sc = host.staticCh;
                    if (sc.Busy)
                        sc.Stop();
                    sc.Play(burst, 0.8f * host.settings.weakSignalVolume, 1f, false, 0f);
                    ch = sc;
                    return StartResult.Started;
                case UttKind.ProbeBeep:
                    return StartProbe(u, out ch);
                case UttKind.CabinBeep:
                    return StartCabinBeep(u, out ch);
                case UttKind.PingPattern:
                {
                    VoiceChannel beepCh = host.beeps.PlayPing(true);
                    if (beepCh == null)
                        return StartResult.Skip;
                    ch = beepCh;
                    return StartResult.Started;
                }
                // Any kind with no case here is discarded.
                default:
                    return StartResult.Skip;
            }
        }

        private string CrewFolder(KerbalVoice sp, float s)
        {
            Band b = sp.band;
            // In station mode at low stress, a random roll with the stationCalmBias chance moves
            // the speaker one band calmer.
            if (host.stationMode && s < Tu.burstBand && rng.NextDouble() < Tu.stationCalmBias)
                b = KerbalVoice.Calmer(b);
            return KerbalVoice.FolderFor(b);
        }

        private string BandOf(KerbalVoice sp, float s)
        {
            // Same as CrewFolder, but a null speaker counts as Calm, and a panic band that fails
            // panic pacing becomes Tense and is counted.
            Band b = sp != null ? sp.band : Band.Calm;
            if (host.stationMode && s < Tu.burstBand && rng.NextDouble() < Tu.stationCalmBias)
                b = KerbalVoice.Calmer(b);
            if (b == Band.Panic && !PanicOk(sp))
            {
                b = Band.Tense;
                panicDowngrades++;
            }
            return KerbalVoice.BandNames[(int)b];
        }

        /// <summary>
        /// Scales a mission-control probability by stationMcFactor in station mode only.
        /// </summary>
        private double McP(double p) { return host.stationMode ? p * Tu.stationMcFactor : p; }

        private string McFolder(float s)
        {
            // Tense only for stress in [mcTenseLo, mcTenseHi); stress at or above mcTenseHi
            // returns calm as well.
            return (s >= Tu.mcTenseLo && s < Tu.mcTenseHi)
                ? "control/tense"
                : "control/calm";
        }

        private float LocalResponseDelay(float s)
        {
            // The base reply delay shrinks from 1.2 s toward 0.35 s as stress rises, then gets a
            // random factor from 0.8 to 1.2.
            return DcMath.Lerp(1.2f, 0.35f, s) * U(0.8f, 1.2f);
        }

        private float ResponseDelay(float s)
        {
            // Adds the light delay, so distant craft hear replies later.
            return LocalResponseDelay(s) + host.LightDelay;
        }

        private void EnqueueMc(string folder, float delay, PhraseEntry e = null,
            KerbalVoice to = null)
        {
            // Reserves room for all eight items this method can queue, so a call is either queued
            // whole or not at all.
            if (count + 8 > Capacity) return;
            // The burst chance is the larger of the current static level and the setting-scaled
            // base chance, with the setting capped at 1.
            double p = Math.Max(host.StaticLevel, RadioStaticBurstChance * Math.Min(host.settings.radioStatic, 1f));
            // Long delays get a hiss that starts DelayHissStart seconds after the previous audio,
            // filling the wait before the reply.
            if (host.settings.radioStatic > 0f && host.LightDelay >= DelayHissMin && delay >= DelayHissMin)
                Enqueue(UttKind.DelayHiss, null, DelayHissStart, 0f, null);
            bool burstQueued = false;
            if (host.settings.radioStatic > 0f)
            {
                // A light delay above 0.5 s always queues a burst when static is on.
                if (rng.NextDouble() < p || host.LightDelay > 0.5f)
                    burstQueued = Enqueue(UttKind.StaticBurst, null, delay, 0f, null) != null;
            }
            // The call's delay is spent once: on the burst when one was queued, otherwise on the
            // bed start.
            Enqueue(UttKind.BedStart, null, burstQueued ? 0f : delay, 0f, null);
            Enqueue(UttKind.ControlFx, "beeps/quindar_in", 0f, 0f, null);
            Utterance u = Enqueue(UttKind.ControlLine, folder, 0.05f, 0f, null);
            if (u != null)
            {
                u.entry = e;
                // The runtime plan is attached only when the control line slot was obtained.
                u.rt = PlanMc(e, to);
            }
            Enqueue(UttKind.ControlFx, "beeps/quindar_out", 0.03f, 0f, null);
            Enqueue(UttKind.BedStop, null, 0f, 0f, null);
            Enqueue(UttKind.ControlFx, "sfx/squelch", 0.02f, 0f, null);
        }

        private void EnqueueMcFor(string ev, float delay)
        {
            if (PhraseClips.Loaded)
            {
                // Only scenes made of a single MC line fit; the event's scenes are tried first,
                // then calm chatter.
                Predicate<PhraseScene> singleMc = x => x.Lines.Count == 1 && x.McLines == 1;
                PhraseScene scene = PickScene(ev, null, singleMc) ?? PickScene("chatter", "calm", singleMc);
                PhraseEntry e = FirstLine(scene);
                // With phrase clips loaded but no fitting scene, nothing is queued; the generic
                // calm folder is used only when phrase clips are not loaded.
                if (e != null)
                {
                    EnqueueMc(e.Folder, delay, e);
                    return;
                }
                return;
            }
            EnqueueMc("control/calm", delay);
        }

        private void EnqueueCrew(string folder, float delay, float overlap,
            KerbalVoice sp = null, PhraseEntry e = null, Func<bool> contextValid = null)
        {
            // Reserves room for the up to four items of a broadcast turn.
            if (count + 4 > Capacity) return;
            // A positive overlap queues the crew line alone, without key clicks, so ProcessQueue
            // can start it over the previous crew line.
            bool broadcastTurn = overlap <= 0f;
            if (broadcastTurn)
            {
                Utterance open = Enqueue(UttKind.RadioOpen, null, delay, 0f, null);
                if (open != null) open.contextValid = contextValid;
            }
            // In a broadcast turn the caller's delay sits on the opening click and the line
            // follows 0.02 s later.
            Utterance line = Enqueue(UttKind.CrewLine, folder, broadcastTurn ? 0.02f : delay,
                overlap, sp);
            if (line != null)
            {
                line.entry = e;
                line.rt = PlanLine(e, sp);
                // The context check is copied onto every item of the turn, so each piece is
                // skipped on its own once the context no longer holds.
                line.contextValid = contextValid;
            }
            if (broadcastTurn && host.settings.rogerBeep)
            {
                Utterance roger = Enqueue(UttKind.RogerBeep, null, 0.04f, 0f, null);
                if (roger != null) roger.contextValid = contextValid;
            }
            if (broadcastTurn)
            {
                Utterance close = Enqueue(UttKind.RadioClose, null, 0.02f, 0f, null);
                if (close != null) close.contextValid = contextValid;
            }
        }

        public bool EnqueueBlackoutNotice()
        {
            // Returns false, queuing nothing, when room is short, nobody can speak, no callout
            // voice is found or no fitting scene has lines.
            if (count + 4 > Capacity || !host.roster.AnyoneCanSpeak()) return false;
            KerbalVoice sp = KerbalVoice.PickCallout(host.roster.voices, rng);
            if (sp == null) return false;
            // The scene must open with a crew line that suits the chosen speaker; only that first
            // line is queued.
            PhraseScene scene = PickScene("blackout_enter", null, x =>
                x.Lines.Count > 0 && x.Lines[0].Role == "crew" && FitsSpeaker(x, sp));
            var lines = scene != null ? PlayLines(scene) : null;
            if (lines == null || lines.Count == 0) return false;
            EnqueueCrew(lines[0].Folder, U(BlackoutNoticeDelayMin, BlackoutNoticeDelayMax), 0f, sp, lines[0],
                () => host.blackout != null && host.blackout.state == BlackoutState.Blackout);
            Log.Info("Blackout announcement queued after current speech");
            return true;
        }

        // Scream cooldown is per kerbal.
        private bool ScreamOk(PhraseScene x, KerbalVoice k)
        {
            // Non-scream scenes pass; screams need a speaker, no refusal for a badass kerbal, and
            // an expired scream cooldown.
            if (!PacingRules.IsScream(x.Id)) return true;
            if (BadassNoScream(x, k)) return false;
            return k != null && cool.Ready("scream:" + k.CooldownKey, clock, Tu.screamCooldown);
        }

        private void StampScream(PhraseScene x, KerbalVoice k)
        {
            // Only screams by a known speaker are stamped.
            if (x == null || k == null || !PacingRules.IsScream(x.Id)) return;
            cool.Stamp("scream:" + k.CooldownKey, clock);
            Log.Info("Scream from " + k.displayName);
        }

        private static bool RadioPhaseOk(PhraseScene sc, string phase)
        {
            return FlightPhase.Matches(sc.Phase, phase);
        }

        private static bool IntercomPhaseOk(PhraseScene sc, string phase)
        {
            string sp = sc.Phase;
            // Scenes without a phase or tagged any or idle fit every phase; blackout scenes fit
            // only the blackout phase.
            if (string.IsNullOrEmpty(sp) || sp == "any" || sp == "idle")
                return true;
            if (sp == "blackout")
                return phase == "blackout";
            // Any other scene phase must be an idle phase equal to the current one; a phase
            // FlightPhase.IsIdle rejects never matches.
            return FlightPhase.IsIdle(sp) && sp == phase;
        }

        private string ComputeCause()
        {
            // An engine-out flag takes priority over the weighted stress components.
            if (host.sample.engineOut) return "engine_out";
            StressModel sm = host.stress;
            int worst = -1;
            float wv = ChatterDirector.CauseMin;
            // Picks the component with the largest weighted value above CauseMin; the strict
            // comparison keeps the lower index on a tie.
            for (int i = 0; i < 10; i++)
            {
                float v = sm.comp[i] * sm.weight[i];
                if (v > wv)
                {
                    wv = v;
                    worst = i;
                }
            }
            // No component above CauseMin, or a winner at index 8 or 9, yields NoCause instead of
            // a name.
            if (worst < 0 || worst == 8 || worst == 9) return ChatterDirector.NoCause;
            return StressModel.Names[worst];
        }

        private bool PartsOk(PhraseScene sc)
        {
            FlightSample s = host.sample;
            // Scene topics about parts are checked against the craft's solar, shield and parachute
            // flags.
            return PhraseTable.PartTopicOk(sc.Topic, s.hasSolar, s.hasShield,
                s.chuteStowed, s.chuteOpen);
        }
    }
}
