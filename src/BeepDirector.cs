/*
 * Drives the host's beep channels each frame. Update runs a telemetry ping countdown, a one-shot
 * ping after a time warp, and a descent blip loop whose rate, volume and pitch follow an intensity
 * d. While blips run, the ping countdown is frozen. When the DescentSequence accepts a landing,
 * the touchdown sequence silences the blips, plays a landing or splashdown tone on beep[1] and
 * enqueues the touchdown callout with the director. beep[0] carries both pings and blips, and the
 * gate-open methods reseed the timers. Each path that plays sound checks host.CanStartAudio and
 * director.radioSilent first.
 */
using System;
using UnityEngine;

namespace Veldalix
{
    // Descent blips while the craft is unlanded, telemetry pings every ping_* seconds,
    // and the touchdown sequence.
    public class BeepDirector
    {
        private readonly VeldalixAddon host;
        private readonly System.Random rng;
        /// <summary>
        /// Seconds since the last descent blip; compared with DescentInterval(d) and zeroed
        /// whenever blips stop, a gate opens or a touchdown starts.
        /// </summary>
        private float descentTimer;
        public bool descentActive;
        /// <summary>
        /// Last descent intensity used for the blips; reset to zero on every frame the blip loop is
        /// not running.
        /// </summary>
        public float descentD;
        /// <summary>
        /// Fed every Update with the descent request, height, vertical speed and landed flag; its
        /// JustAccepted starts the touchdown sequence and its BlipsActive gates the blips.
        /// </summary>
        public readonly DescentSequence descent = new DescentSequence(6f);

        public BeepDirector(VeldalixAddon host, System.Random rng)
        {
            this.host = host;
            this.rng = rng;
        }

        /// <summary>
        /// Read through host.settings on every use, so a replaced Tuning object is seen on the next
        /// call.
        /// </summary>
        private Tuning Tu { get { return host.settings.tuning; } }

        private float U(float lo, float hi)
        {
            return DcMath.Uniform(rng, lo, hi);
        }

        /// <summary>
        /// Base seconds between pings for a Vessel.Situations value passed as int: orbit and escape
        /// use pingOrbit, flying and suborbital use pingFlying, and every other situation uses
        /// pingLanded. Station mode scales all three, e.g. pingOrbit 60 with stationPingFactor 2
        /// gives 120.
        /// </summary>
        private float PingInterval(int situation)
        {
            Tuning t = Tu;
            float k = host.stationMode ? t.stationPingFactor : 1f;
            switch ((Vessel.Situations)situation)
            {
                case Vessel.Situations.ORBITING:
                case Vessel.Situations.ESCAPING:
                    return t.pingOrbit * k;
                case Vessel.Situations.FLYING:
                case Vessel.Situations.SUB_ORBITAL:
                    return t.pingFlying * k;
                default:
                    return t.pingLanded * k;
            }
        }

        /// <summary>
        /// Countdown to the next scheduled ping; starts at 20 seconds until a gate opening reseeds
        /// it.
        /// </summary>
        private float pingLeft = 20f;
        /// <summary>
        /// Time of the last accepted touchdown; -999 lets the first one pass the debounce check.
        /// </summary>
        private float lastLandingTime = -999f;
        /// <summary>
        /// Countdown to the post-warp ping; -1 means none pending, since Update only counts it down
        /// while it is above zero.
        /// </summary>
        private float warpPingLeft = -1f;
        /// <summary>
        /// Time the last warp ping was scheduled; -999 lets the first one through the cooldown.
        /// </summary>
        private float lastWarpPingTime = -999f;

        public void OnGateOpened(int situation)
        {
            // The first ping comes after 50 to 100 percent of an interval, e.g. 30 to 60 seconds
            // for a 60-second interval.
            pingLeft = PingInterval(situation) * U(0.5f, 1f);
            descentTimer = 0f;
            warpPingLeft = -1f;
        }

        /// <summary>
        /// After a time warp ends, schedules a delayed telemetry ping unless one was
        /// played too recently; otherwise the regular ping schedule restarts.
        /// </summary>
        public void OnGateOpenedAfterWarp(int situation)
        {
            descentTimer = 0f;
            float now = UnityEngine.Time.unscaledTime;
            // Inside the cooldown no warp ping is scheduled, and the schedule restarts as after a
            // normal gate opening.
            if (!DcMath.WarpPingAllowed(now, lastWarpPingTime, Tu.warpPingCooldown))
            {
                warpPingLeft = -1f;
                pingLeft = PingInterval(situation) * U(0.5f, 1f);
                return;
            }
            lastWarpPingTime = now;
            // At least 0.05 seconds, so the value stays above zero and Update treats it as pending
            // even when warpEndPingDelay is zero or negative.
            warpPingLeft = Math.Max(0.05f, Tu.warpEndPingDelay);
            // Pushes the regular ping past the warp ping: with a 1.5-second delay and a 60-second
            // interval, it lands 49.5 to 73.5 seconds out.
            pingLeft = warpPingLeft + PingInterval(situation) * U(0.8f, 1.2f);
        }

        public void Update(float dt, ref FlightSample s)
        {
            if (!host.CanStartAudio)
            {
                return;
            }
            if (host.director.radioSilent)
            {
                return;
            }
            // pingLeft later drops by dt, e.g. to 0.98 at dt 0.02, and is lifted back to 1 on the
            // next frame, so it never reaches zero while the blackout lasts.
            if (host.director.mcBlackout && pingLeft <= 1f)
            {
                // Mission Control is dark: hold the next telemetry ping until it is back.
                pingLeft = Math.Max(pingLeft, 1f);
            }
            // Turning beeps off also drops a pending warp ping and clears descentActive, so that
            // flag does not stay set.
            if (!host.settings.beepsEnabled) { descentActive = false; warpPingLeft = -1f; return; }
            Tuning t = Tu;

            if (warpPingLeft > 0f)
            {
                warpPingLeft -= dt;
                if (warpPingLeft <= 0f)
                {
                    if (host.director.TelemetryMayStart)
                    {
                        warpPingLeft = -1f;
                        PlayPing(false);
                    }
                    else
                    {
                        // Telemetry may not start yet, so the warp ping is retried after 0.05
                        // seconds instead of being dropped.
                        warpPingLeft = 0.05f;
                    }
                }
            }

            // A descent needs a valid sample outside EVA, not landed, sinking faster than
            // descentVsMin (vs is negative going down) and below descentMaxH.
            bool signalReady = s.valid && !host.evaMode;
            bool wantDescent = signalReady && !s.landed
                && s.vs < -t.descentVsMin && s.h < t.descentMaxH;
            // Updated every frame even when no descent is wanted; the landed flag only counts for
            // a valid sample.
            descent.Update(dt, wantDescent, (float)s.h, (float)s.vs, s.valid && s.landed);
            // Announce at acceptance of the landing, not at contact.
            if (descent.JustAccepted && !host.evaMode)
            {
                TouchdownSequence(s.situation == (int)Vessel.Situations.SPLASHED);
            }
            // Blips need both the local descent condition and the sequence's own BlipsActive.
            descentActive = wantDescent && descent.BlipsActive;
            if (descentActive)
            {
                // Intensity is a height factor over descentMaxH - h times a speed factor over -vs
                // within descentVsSpan, or host.stress.comp[3] when that is larger.
                float d = Math.Max(
                    DcMath.Ramp(t.descentMaxH - s.h, 0, t.descentMaxH)
                    * DcMath.Ramp(-s.vs, 0, t.descentVsSpan),
                    host.stress.comp[3]);
                descentD = d;
                float iv = DescentInterval(d, t);
                descentTimer += dt;
                if (descentTimer >= iv)
                {
                    descentTimer = 0f;
                    AudioClip c = ClipLibrary.Next("beeps/descent", rng);
                    if (c != null)
                    {
                        // Volume runs from descentVolLo to descentVolHi, and pitch from 1 to
                        // descentPitchHi, as d goes from 0 to 1.
                        host.beep[0].Play(c,
                            DcMath.Lerp(t.descentVolLo, t.descentVolHi, d),
                            DcMath.Lerp(1f, t.descentPitchHi, d), false);
                    }
                }
                // Returning here keeps the telemetry countdown frozen while blips play.
                return;
            }

            // Outside a descent the blip state is zeroed, so the next descent starts its timer
            // from zero.
            descentD = 0f;
            descentTimer = 0f;
            pingLeft -= dt;
            if (pingLeft <= 0f)
            {
                if (!host.director.TelemetryMayStart)
                {
                    // Telemetry is not permitted: retry in 2 seconds without drawing a new
                    // interval.
                    pingLeft = 2f;
                    return;
                }
                PlayPing(false);
                // The next interval is jittered to 80 to 120 percent, e.g. 48 to 72 seconds for
                // 60.
                pingLeft = PingInterval(s.situation) * U(0.8f, 1.2f);
            }
        }

        /// <summary>
        /// Static, needing only d and a Tuning; it passes descentSlow and descentFast on to
        /// DcMath.DescentInterval.
        /// </summary>
        public static float DescentInterval(float d, Tuning tu)
        {
            return DcMath.DescentInterval(d, tu.descentSlow, tu.descentFast);
        }

        /// <summary>
        /// Shows a telemetry subtitle line, degraded by the current signal when a
        /// signal source is available.
        /// </summary>
        private void ShowPingSubtitle()
        {
            if (!host.settings.subtitles || host.subtitles == null)
            {
                return;
            }
            SignalProvider signal = host.signal;
            // Without a signal source, the line is built at full strength 1 with drawn false.
            bool drawn = signal != null && signal.source != SignalSource.None;
            string text = SubtitleLayout.TelemetryLine(
                rng.Next(), drawn ? signal.signal : 1f, drawn);
            host.subtitles.Show("Telemetry", text, 0.6f, host.settings.subtitleHold, true);
        }

        /// <summary>
        /// One telemetry ping. Queued, it waits whenever a voice is active or the
        /// intercom turn is open; scheduled, it waits until telemetry may start.
        /// Returns the channel it plays on, or null when nothing played.
        /// </summary>
        public VoiceChannel PlayPing(bool queued = false)
        {
            if (!host.CanStartAudio || host.director.radioSilent || host.director.mcBlackout
                || !host.settings.beepsEnabled)
            {
                return null;
            }
            // Queued pings defer to any active voice or open intercom turn; scheduled ones depend
            // on TelemetryMayStart instead.
            if (queued ? host.director.VoiceActive || host.director.IntercomTurnOpen
                : !host.director.TelemetryMayStart)
            {
                return null;
            }
            // beep[0] also carries the descent blips, so a busy channel skips the ping rather than
            // calling Play over it.
            VoiceChannel ch = host.beep[0];
            if (ch.Busy)
            {
                return null;
            }
            AudioClip clip = ClipLibrary.Next("beeps/ping", rng);
            if (clip == null)
            {
                return null;
            }
            // Subtitle exactly when the ping clip is going to play.
            ShowPingSubtitle();
            ch.Play(clip, Tu.pingVolume, 1f, false);
            return ch;
        }

        private void ResetBeep1()
        {
            // Sets a fixed band, distortion and no dropout on beep[1] before each stage or landing
            // tone, so every tone starts from the same filter settings.
            host.beep[1].SetBand(250f, 6000f);
            host.beep[1].baseDistortion = 0.08f;
            host.beep[1].dropout = 0f;
        }

        private void PlayStageTone(string tag)
        {
            if (!host.settings.beepsEnabled)
            {
                Log.Info("Stage tone skipped, " + tag + ": beeps disabled");
                return;
            }
            AudioClip c = ClipLibrary.Next("beeps/stage", rng);
            if (c == null)
            {
                Log.Info("Stage tone skipped, " + tag + ": no beeps/stage clip");
                return;
            }
            ResetBeep1();
            host.beep[1].Play(c, host.settings.tuning.stageVolume, 1f, false);
            Log.Info("Stage tone, " + tag + ": " + host.beep[1].clipName);
        }

        /// <summary>
        /// Staging callout, or the staging tone when the callout is not spoken.
        /// Parachute-only stages leave the speaking to the parachute callout.
        /// </summary>
        public void OnStage(int stage, string source)
        {
            // Log tag, e.g. "stage 3 (src)", or "stage 3" when source is null; the stage kind is
            // appended once known.
            string tag = "stage " + stage + (source != null ? " (" + source + ")" : "");
            if (!host.CanStartAudio)
            {
                Log.Info("Stage callout skipped, " + tag + ": gate "
                    + (host.paused ? "paused" : host.gateReason));
                return;
            }
            if (host.director.radioSilent)
            {
                Log.Info("Stage callout skipped, " + tag + ": radio blackout");
                return;
            }
            // Parachute-only stages get at most the tone, and only when stageTone is on.
            if (host.StageOnlyChutes(stage))
            {
                Log.Info("Stage callout skipped, " + tag + ": parachutes only, the parachute callout speaks");
                if (host.settings.stageTone)
                {
                    PlayStageTone(tag);
                }
                return;
            }
            float now = UnityEngine.Time.unscaledTime;
            // A passing TryShared records now as the last callout, so this stage holds off other
            // callouts for calloutCooldown even if no line ends up spoken.
            if (!host.callouts.TryShared(now, host.settings.tuning.calloutCooldown))
            {
                Log.Info("Stage callout skipped, " + tag + ": cooldown");
                return;
            }
            StageKind kind = host.StageContents(stage);
            tag += ", " + kind;
            // Without the stage tone setting, a deferred callout that is dropped falls
            // back to the stage tone.
            Action<string> onDropped = host.settings.stageTone ? null : new Action<string>(s =>
            {
                // The gates are checked again because the deferred callout is dropped later, when
                // the gate or radio state may have changed.
                if (!host.CanStartAudio)
                {
                    Log.Info("Stage tone skipped, " + tag + ": gate "
                        + (host.paused ? "paused" : host.gateReason));
                    return;
                }
                if (host.director.radioSilent)
                {
                    Log.Info("Stage tone skipped, " + tag + ": radio blackout");
                    return;
                }
                Log.Info("Deferred stage callout dropped, " + tag + ": " + s
                    + ", using the stage tone");
                PlayStageTone(tag);
            });
            // An exact scene match for the stage kind is preferred over a generic one.
            string played = host.probeMode
                ? host.director.PlayProbeCallout("staging",
                    kind == StageKind.Ignition ? "ignition"
                    : kind == StageKind.Separation ? "separation" : null, tag)
                : host.director.PlayCallout("staging", null, 0f, tag, onDropped,
                x => PacingRules.StagingSceneKind(x.Id) == kind,
                x => PacingRules.StagingSceneKind(x.Id) == StageKind.Any);
            // A null result means the callout was spoken; otherwise it is the reason text for why
            // it was not.
            bool voicePlayed = played == null;
            if (!voicePlayed)
            {
                Log.Info("Stage callout not spoken, " + tag + ": " + played
                    + (host.settings.stageTone ? "" : ", using the stage tone"));
            }
            // With stageTone on, the tone plays even alongside a spoken callout; that is also why
            // onDropped is null in that case.
            if (!voicePlayed || host.settings.stageTone)
            {
                PlayStageTone(tag);
            }
        }

        /// <summary>
        /// Same gate as in TouchdownSequence, which Update calls directly on landing acceptance.
        /// </summary>
        public void OnTouchdown(bool splash)
        {
            if (!host.CanStartAudio || host.director.radioSilent)
            {
                return;
            }
            TouchdownSequence(splash);
        }

        private void TouchdownSequence(bool splash)
        {
            if (!host.CanStartAudio || host.director.radioSilent)
            {
                return;
            }
            // Stop the descent loop cleanly so it never plays over the touchdown.
            descentActive = false;
            descentTimer = 0f;
            host.beep[0].FadeOutOnce(0.08f);
            // A bounce inside the debounce window must not fire a second touchdown.
            float now = UnityEngine.Time.unscaledTime;
            // With landingDebounce 3, a touchdown at 100 s and a bounce at 101.2 s return here,
            // while one at 103.5 s fires again. The blips are stopped before this check, so even a
            // suppressed bounce silences them.
            if (now - lastLandingTime < Tu.landingDebounce)
            {
                return;
            }
            lastLandingTime = now;
            // The tone needs both landingTones and beepsEnabled; the touchdown callout below is
            // enqueued regardless of either.
            if (host.settings.landingTones && host.settings.beepsEnabled)
            {
                AudioClip c = ClipLibrary.Next(splash ? "beeps/splashdown" : "beeps/landing", rng);
                if (c != null)
                {
                    ResetBeep1();
                    host.beep[1].Play(c, 0.8f, 1f, false);
                }
            }
            // The touchdown callout follows after a short delay.
            host.director.EnqueueTouchdown(Tu.touchdownDelay, splash);
            Log.Info(splash ? "Splashdown" : "Touchdown");
        }
    }
}
