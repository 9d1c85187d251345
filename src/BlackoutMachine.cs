/*
 * Steps each frame on host.stress.plasma through Clear, Static, Blackout and Recovering,
 * publishing the result as the director's radioSilent, mcBlackout and staticChop flags, which
 * BeepDirector reads to hold its pings. Entering and leaving each need plasma to stay past a
 * threshold for a set time, tracked by enterTimer and exitTimer, and Go zeroes the timers at every
 * transition. Static plays a looping bed and random bursts on the host's blackout channels. In
 * Blackout only Mission Control is cut while the crew talks on, except in probe mode, where all
 * radio but the intercom goes silent and a periodic beep plays.
 */
using System;
using UnityEngine;

namespace Veldalix
{
    // RF-blackout state machine: Clear -> Static -> Blackout -> Recovering -> Clear.
    public class BlackoutMachine
    {
        private readonly VeldalixAddon host;
        private readonly System.Random rng;
        public BlackoutState state = BlackoutState.Clear;
        /// <summary>
        /// Seconds plasma has stayed at or above blackoutEnter while Clear; any frame below resets
        /// it.
        /// </summary>
        private float enterTimer;
        /// <summary>
        /// Seconds plasma has stayed below blackoutExit in Static or Blackout; any frame at or
        /// above resets it.
        /// </summary>
        private float exitTimer;
        /// <summary>
        /// Seconds since the last Go, compared with staticDuration and the Recovering limits.
        /// </summary>
        private float stateTimer;
        /// <summary>
        /// Length of the Static phase, drawn from staticMin to staticMax on entry.
        /// </summary>
        private float staticDuration;
        /// <summary>
        /// Countdown to the next static burst, redrawn from crackleMin to crackleMax after each
        /// one.
        /// </summary>
        private float crackleLeft;
        /// <summary>
        /// Time spent in Blackout; a spell shorter than blackoutMinDuration skips Recovering and
        /// its relief line.
        /// </summary>
        public float blackoutDuration;
        // Probe mode: seconds until the next Mission Control beep during the blackout.
        private float probeBeepIn;
        /// <summary>
        /// Whether EnqueueBlackoutNotice accepted the notice; while false, the Blackout state
        /// retries it every frame.
        /// </summary>
        private bool noticeQueued;

        public BlackoutMachine(VeldalixAddon host, System.Random rng)
        {
            this.host = host;
            this.rng = rng;
        }

        private Tuning Tu { get { return host.settings.tuning; } }

        private float U(float lo, float hi)
        {
            return DcMath.Uniform(rng, lo, hi);
        }

        /// <summary>
        /// Clears every director flag this machine sets, so nothing stays muted; the channel null
        /// checks let it run before the channels exist.
        /// </summary>
        public void Reset()
        {
            if (state != BlackoutState.Clear)
            {
                Log.Info("Blackout state reset to Clear");
            }
            state = BlackoutState.Clear;
            enterTimer = exitTimer = stateTimer = 0f;
            blackoutDuration = 0f;
            probeBeepIn = 0f;
            noticeQueued = false;
            host.director.radioSilent = false;
            host.director.mcBlackout = false;
            host.director.staticChop = false;
            // The channels may still be null this early on.
            if (host.blackoutBedCh != null)
            {
                host.blackoutBedCh.Stop();
            }
            if (host.blackoutBurstCh != null)
            {
                host.blackoutBurstCh.Stop();
            }
        }

        /// <summary>
        /// Cut Mission Control only: its bed and the beeps fade while the crew talks on.
        /// </summary>
        private void FadeOutMissionControl(float seconds)
        {
            host.controlBed.FadeOut(seconds);
            for (int i = 0; i < host.beep.Length; i++)
            {
                host.beep[i].FadeOut(seconds);
            }
        }

        /// <summary>
        /// The crew keeps talking through a blackout, except in probe mode.
        /// </summary>
        private bool CrewTalks { get { return !host.probeMode; } }

        /// <summary>
        /// Fades every radio channel except the crew's intercom channels.
        /// </summary>
        private void FadeOutRadioKeepIntercom(float seconds)
        {
            // Crew channels flagged as intercom are skipped, so the crew keeps talking on the
            // intercom.
            for (int i = 0; i < host.crew.Length; i++)
            {
                if (!host.crew[i].intercom)
                {
                    host.crew[i].FadeOut(seconds);
                }
            }
            host.control.FadeOut(seconds);
            host.controlBed.FadeOut(seconds);
            host.crewBed.FadeOut(seconds);
            host.calloutCh.FadeOut(seconds);
            host.keyCh.FadeOut(seconds);
            for (int i = 0; i < host.beep.Length; i++)
            {
                host.beep[i].FadeOut(seconds);
            }
        }

        /// <summary>
        /// Every transition logs plasma, qv and shockTemp and zeroes all three timers, so each
        /// state measures its dwell and its exit or entry hold from zero.
        /// </summary>
        private void Go(BlackoutState next)
        {
            Log.Info("Blackout: " + state + " -> " + next
                + " (p " + host.stress.plasma.ToString("0.00")
                + ", qv " + host.stress.qv.ToString("0")
                + ", shockTemp " + host.sample.shockTemp.ToString("0") + ")");
            state = next;
            stateTimer = 0f;
            enterTimer = 0f;
            exitTimer = 0f;
        }

        public void Update(float dt)
        {
            if (!host.CanStartAudio)
            {
                return;
            }
            // Radio toggled off mid-blackout: reset and fade the static quickly.
            if (!host.settings.radioEnabled)
            {
                // Only a machine outside Clear is reset; the static channels are also faded over
                // 0.3 seconds.
                if (state != BlackoutState.Clear)
                {
                    Reset();
                    host.blackoutBedCh.FadeOutOnce(0.3f);
                    host.blackoutBurstCh.FadeOutOnce(0.3f);
                }
                return;
            }
            Tuning t = Tu;
            float p = host.stress.plasma;
            stateTimer += dt;
            switch (state)
            {
                case BlackoutState.Clear:
                    // Flags are rewritten on every frame in each state, so they keep matching the
                    // state even if set elsewhere in between.
                    host.director.radioSilent = false;
                    host.director.mcBlackout = false;
                    host.director.staticChop = false;
                    if (p >= t.blackoutEnter)
                    {
                        enterTimer += dt;
                    }
                    else
                    {
                        enterTimer = 0f;
                    }
                    // Entry needs plasma held continuously: with blackoutEnterTime 1.5 and dt
                    // 0.02, that is 75 frames in a row, and one frame below starts over.
                    if (enterTimer >= t.blackoutEnterTime)
                    {
                        Go(BlackoutState.Static);
                        staticDuration = U(t.staticMin, t.staticMax);
                        crackleLeft = U(t.crackleMin, t.crackleMax);
                        host.director.staticChop = true;
                        // A looping static bed with a first burst over it.
                        AudioClip bed = ClipLibrary.Next("sfx/loop", rng);
                        if (bed != null)
                        {
                            host.blackoutBedCh.Play(bed, 1f, 1f, true, 0.15f);
                        }
                        AudioClip burst = ClipLibrary.Next("sfx/burst", rng);
                        if (burst != null)
                        {
                            host.blackoutBurstCh.Play(burst, 1f, 1f, false);
                        }
                    }
                    break;
                case BlackoutState.Static:
                    host.director.staticChop = true;
                    crackleLeft -= dt;
                    if (crackleLeft <= 0f)
                    {
                        crackleLeft = U(t.crackleMin, t.crackleMax);
                        AudioClip c = ClipLibrary.Next("sfx/burst", rng);
                        if (c != null)
                        {
                            host.blackoutBurstCh.Play(c, U(0.5f, 1f), 1f, false);
                        }
                    }
                    // Exit uses its own threshold, blackoutExit, and its own hold time,
                    // staticExitTime.
                    if (p < t.blackoutExit)
                    {
                        exitTimer += dt;
                    }
                    else
                    {
                        exitTimer = 0f;
                    }
                    bool recovered = exitTimer >= t.staticExitTime;
                    // Recovery is tested before escalation, so a frame that meets both returns to
                    // Clear.
                    if (recovered)
                    {
                        // Plasma dipped back: the static just dies out.
                        Go(BlackoutState.Clear);
                        host.director.staticChop = false;
                        host.blackoutBedCh.FadeOut(t.staticFadeOut);
                        host.blackoutBurstCh.FadeOut(t.staticFadeOut);
                    }
                    else if (stateTimer >= staticDuration || p >= t.blackoutDeep)
                    {
                        // Escalates once Static has run its drawn duration, or at once when plasma
                        // reaches blackoutDeep.
                        Go(BlackoutState.Blackout);
                        blackoutDuration = 0f;
                        host.director.staticChop = false;
                        if (CrewTalks)
                        {
                            host.director.mcBlackout = true; // mute and drop the MC queue
                            host.director.DropMcItems();
                            FadeOutMissionControl(0.3f);
                            // The notice may be refused; noticeQueued then stays false and the
                            // Blackout state retries.
                            noticeQueued = host.director.EnqueueBlackoutNotice();
                        }
                        else
                        {
                            // Probe mode: the whole radio goes silent except the
                            // intercom, and a beep is scheduled after a few seconds.
                            host.director.radioSilent = true;
                            host.director.ClearRadioQueue();
                            FadeOutRadioKeepIntercom(0.3f);
                            // The first probe beep comes 2 to 4 seconds into the blackout.
                            probeBeepIn = U(2f, 4f);
                        }
                    }
                    break;
                case BlackoutState.Blackout:
                    // Reasserted each frame: probe mode silences the whole radio, crew mode only
                    // Mission Control.
                    host.director.radioSilent = !CrewTalks;
                    host.director.mcBlackout = CrewTalks;
                    if (CrewTalks && !noticeQueued)
                    {
                        noticeQueued = host.director.EnqueueBlackoutNotice();
                    }
                    if (!CrewTalks)
                    {
                        // Periodic Mission Control beep; retry soon when it could not play.
                        probeBeepIn -= dt;
                        if (probeBeepIn <= 0f)
                        {
                            // A played beep schedules the next one 8 to 15 seconds out; a refused
                            // one retries after 1 second.
                            probeBeepIn = host.director.PlayProbeBlackoutBeep()
                                ? U(8f, 15f) : 1f;
                        }
                    }
                    // Counted before the exit check, so the time spent waiting out
                    // blackoutExitTime is included.
                    blackoutDuration += dt;
                    if (p < t.blackoutExit)
                    {
                        exitTimer += dt;
                    }
                    else
                    {
                        exitTimer = 0f;
                    }
                    if (exitTimer >= t.blackoutExitTime)
                    {
                        host.director.radioSilent = false;
                        host.director.mcBlackout = false;
                        host.blackoutBedCh.FadeOut(t.staticFadeOut);
                        host.blackoutBurstCh.FadeOut(t.staticFadeOut);
                        // With blackoutMinDuration 20, a 12-second blackout goes straight to Clear
                        // with no relief, while a 40-second one enters Recovering and enqueues the
                        // relief line.
                        if (blackoutDuration >= t.blackoutMinDuration)
                        {
                            Go(BlackoutState.Recovering);
                            host.director.EnqueueRelief();
                        }
                        else
                        {
                            Go(BlackoutState.Clear);
                        }
                    }
                    break;
                case BlackoutState.Recovering:
                    host.director.radioSilent = false;
                    host.director.mcBlackout = false;
                    // && binds tighter than ||: leave after 0.5 seconds once the director is idle,
                    // or after 30 seconds regardless.
                    if (stateTimer > 0.5f && host.director.Idle || stateTimer > 30f)
                    {
                        Go(BlackoutState.Clear);
                        // Holdoff is only ever raised here, to at least reliefHoldoff.
                        host.director.holdoff = Math.Max(host.director.holdoff,
                            t.reliefHoldoff);
                    }
                    break;
            }
        }
    }
}
