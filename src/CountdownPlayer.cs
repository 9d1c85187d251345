using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veldalix
{
    /// <summary>
    /// A pad countdown as spoken lines from the phrase table rather than as
    /// sound-design beats. LaunchCountdown owns the pacing, this class owns the
    /// voice.
    ///
    /// The lead-in lands on the hold rather than sitting under it. The click is
    /// already the signal, so pausing on top of that only makes someone press
    /// twice.
    /// </summary>
    public class CountdownPlayer : IDisposable
    {
        /// <summary>
        /// Gives access to the director, channels and settings used for the count.
        /// </summary>
        private readonly VeldalixAddon host;
        private readonly LaunchCountdown count = new LaunchCountdown(0.6f, 1f);
        /// <summary>
        /// A negative value means no closing chime is pending.
        /// </summary>
        private float quindarOutLeft = -1f;
        private Guid preparedVessel;
        private bool disposed;
        private readonly Dictionary<string, AudioClip> speech = new Dictionary<string, AudioClip>();
        private readonly Dictionary<string, PhraseEntry> preparedLines = new Dictionary<string, PhraseEntry>();
        private int preparedGeneration = -1;
        private string preparationError;
        // band for the countdown voice
        public const float CleanHighPassHz = 300f;
        public const float CleanLowPassHz = 3600f;
        // the MC is clean talk, not a marginal radio signal
        public const float CleanDistortion = 0.05f;

        public CountdownPlayer(VeldalixAddon host)
        {
            this.host = host;
        }

        /// Load the countdown lines and recordings once the phrase table is
        /// loaded, again for each scene generation and vessel.
        private void Prepare()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (disposed || !PhraseClips.Loaded || v == null || host.director == null)
            {
                return;
            }
            if (preparedGeneration != PhraseClips.SceneGeneration || preparedVessel != v.id)
            {
                if (Running)
                {
                    // never change the line set under a running count
                    return;
                }
                speech.Clear();
                preparedLines.Clear();
                preparationError = null;
                preparedGeneration = PhraseClips.SceneGeneration;
                preparedVessel = v.id;
            }
            // Once lines are loaded or an error is recorded, nothing is retried until the scene
            // generation or the vessel changes.
            if (speech.Count > 0 || preparationError != null)
            {
                return;
            }
            // Keys 1 to 11 are the numbers and liftoff, and 12 is the abort line. WhyNot expects
            // exactly these 12 entries.
            for (int n = 1; n <= 12; n++)
            {
                string k = n <= LaunchCountdown.Liftoff ? LaunchCountdown.ClipKey(n) : LaunchCountdown.AbortKey;
                PhraseEntry en = PhraseClips.table.Get(k);
                if (en == null)
                {
                    // The loop continues after an error, so the other keys still load and the last
                    // error recorded is the one reported.
                    preparationError = "no countdown dialogue for " + k;
                    continue;
                }
                PhraseEntry chosen = host.director.ResolveSpeechLine(en);
                if (chosen == null)
                {
                    preparationError = "no matching countdown speech";
                    continue;
                }
                AudioClip line = GameDatabase.Instance.GetAudioClip(LaunchCountdown.AudioUrl(k));
                if (line == null)
                {
                    preparationError = "missing countdown recording " + k;
                    continue;
                }
                preparedLines[k] = chosen;
                speech[k] = line;
            }
        }

        public void Dispose()
        {
            disposed = true;
            speech.Clear();
            preparedLines.Clear();
        }

        public bool Running
        {
            get { return count.Running; }
        }

        public int Said
        {
            get { return count.Said; }
        }

        /// why a countdown cannot start, null when nothing is in the way.
        /// this is the one place the rules live
        public string WhyNot(Vessel v)
        {
            // Rules are checked from cheapest to costliest; Prepare only runs once the gate, radio
            // and pad checks pass.
            if (!host.CanStartAudio)
            {
                return "gate " + host.gateReason;
            }
            if (!host.settings.radioEnabled)
            {
                return "radio disabled";
            }
            if (v == null || v.situation != Vessel.Situations.PRELAUNCH)
            {
                return "not on the launch pad";
            }
            if (!PhraseClips.Loaded || PhraseClips.table.Get(LaunchCountdown.ClipKey(1)) == null)
            {
                return "no countdown clips";
            }
            Prepare();
            if (preparationError != null)
            {
                return preparationError;
            }
            // A partial set is refused, even with no recorded error, so no step can fall silent
            // mid-count.
            if (speech.Count != 12)
            {
                return "countdown recordings are not loaded";
            }
            return null;
        }

        public void Start(Vessel v)
        {
            string why = WhyNot(v);
            if (why != null)
            {
                Log.Info("Countdown not started: " + why);
                try
                {
                    ScreenMessages.PostScreenMessage("Veldalix: no countdown, " + why, 2f);
                }
                catch (Exception)
                {
                }
                return;
            }
            // take the floor before the first number, so
            // a queued phrase does not speak over it and the lead-in beat holds
            // the whole time
            host.director.ClearQueue();
            // The floor is cleared before count.Start, so the first number cannot land on top of
            // an old phrase.
            host.control.Stop();
            foreach (VoiceChannel ch in host.crew)
            {
                if (ch != null && ch.Busy)
                {
                    ch.FadeOutOnce(0.25f);
                }
            }
            if (host.clickCh != null && host.clickCh.Busy)
            {
                host.clickCh.FadeOutOnce(0.1f);
            }
            count.Start();
            quindarOutLeft = -1f;
            // Hold is set before the chime, so the director stays quiet through the lead-in.
            Hold();
            // opening chime before the first number
            AudioClip chime = ClipLibrary.Next("beeps/quindar_in", new System.Random());
            if (chime != null)
            {
                host.control.Play(chime, 0.45f, 1f, false, 0f);
            }
            Log.Info("Countdown started" + (host.settings.countdownAutoStage ? " (auto stage on liftoff)" : string.Empty));
        }

        /// stop the count. scream plays the abort line when the radio allows
        /// it, otherwise the control channel fades out
        public void Abort(string why, bool scream = false)
        {
            if (!count.Running)
            {
                return;
            }
            count.Abort();
            quindarOutLeft = -1f;
            Log.Info("Countdown stopped at " + count.Said + ": " + why);
            // When the abort line cannot be played (gate, radio or missing line), the channel
            // fades out instead.
            if (scream && host.CanStartAudio && host.settings.radioEnabled && Play("countdown_abort", 1f))
            {
                // Keeps the director quiet until the abort line ends, plus half a second, and
                // queues the closing chime just after it.
                host.director.holdUntil = host.director.clock + host.control.duration + 0.5f;
                quindarOutLeft = host.control.duration + 0.2f;
            }
            else
            {
                host.control.FadeOutOnce(0.15f);
            }
        }

        /// the player asking, with the abort call
        public void Stop()
        {
            Abort("stopped by the player", true);
        }

        /// speak one step on the mission-control channel; a missing countdown
        /// recording plays nothing.
        private bool Play(string key, float vol)
        {
            PhraseEntry entry;
            if (!preparedLines.TryGetValue(key, out entry))
            {
                return false;
            }
            AudioClip line;
            if (!speech.TryGetValue(key, out line))
            {
                return false;
            }
            if (line == null)
            {
                return false;
            }
            VoiceChannel v = host.control;
            // The band is set before Play and the voice settings after it; this order is kept
            // throughout.
            v.SetBand(CleanHighPassHz, CleanLowPassHz);
            v.Play(line, vol, 1f, false, 0f);
            // the control radio voice, kept clean
            v.SetRadioVoice(RadioVoice.Control, 0f, false);
            v.boost = MixMath.DbToLin(host.settings.voiceBoostDb) * host.settings.calloutVolume;
            v.compressor = host.settings.voiceCompressor;
            v.phraseKey = entry.ClipKey;
            v.baseDistortion = CleanDistortion;
            v.extraDistortion = 0f;
            v.dropout = 0f;
            if (host.settings.subtitles && host.subtitles != null)
            {
                // The subtitle lasts at most 0.95 s, so it clears before the next one-second step.
                host.subtitles.Show("MC", PhraseClips.Subtitle(entry), Math.Min(v.duration, 0.95f), 0.6f, true);
            }
            return true;
        }

        private void Hold()
        {
            // the floor for the whole count
            host.director.holdUntil = Math.Max(host.director.holdUntil, host.director.clock + 1.5f);
        }

        public void Update(float dt, Vessel v)
        {
            if (Running)
            {
                // a countdown for a craft that is no longer there is worse than
                // a quiet one
                if (v == null || v.id != preparedVessel)
                {
                    Abort("vessel changed", false);
                }
            }
            // prepare while on the pad, not only at start
            if (v != null && v.situation == Vessel.Situations.PRELAUNCH)
            {
                Prepare();
            }
            if (quindarOutLeft > 0f)
            {
                quindarOutLeft -= dt;
                // The chime comes when the timer runs out or as soon as the control channel goes
                // quiet, whichever comes first.
                if (quindarOutLeft <= 0f || !host.control.Busy)
                {
                    quindarOutLeft = -1f;
                    if (host.CanStartAudio)
                    {
                        AudioClip chime = ClipLibrary.Next("beeps/quindar_out", new System.Random());
                        // The chime is dropped rather than played over speech that started
                        // meanwhile.
                        if (chime != null && !host.control.Busy)
                        {
                            host.control.Play(chime, 0.45f, 1f, false, 0f);
                        }
                    }
                }
            }
            if (!count.Running)
            {
                return;
            }
            if (!host.CanStartAudio)
            {
                Abort("gate " + host.gateReason, false);
                return;
            }
            if (!host.settings.radioEnabled)
            {
                Abort("radio disabled", false);
                return;
            }
            bool grounded;
            try
            {
                // Guarded so an exception while reading the situation counts as having left the
                // pad.
                grounded = v != null && v.situation == Vessel.Situations.PRELAUNCH;
            }
            catch (Exception)
            {
                grounded = false;
            }
            if (!grounded)
            {
                // left the pad on the last number: give the liftoff call and a
                // closing chime
                if (count.Said >= LaunchCountdown.Numbers)
                {
                    count.Abort();
                    Play(LaunchCountdown.ClipKey(LaunchCountdown.Liftoff), 0.85f);
                    quindarOutLeft = 2.5f;
                    host.director.holdUntil = host.director.clock + 3f;
                    Log.Info("Countdown: staged on the last number, liftoff call");
                }
                else
                {
                    Abort("vessel left the pad before liftoff", true);
                }
                return;
            }
            // Renewed every frame, so the director stays held for 1.5 s past the latest frame of
            // the count.
            Hold();
            int s = count.Update(dt);
            if (s == 0)
            {
                return;
            }
            // Liftoff (11) maps to the same key in either direction.
            Play(LaunchCountdown.ClipKey(s, host.settings.countdownDown), 0.85f);
            if (s == LaunchCountdown.Liftoff)
            {
                // Gives 2.5 s before the closing chime and 3 s of hold after liftoff.
                quindarOutLeft = 2.5f;
                host.director.holdUntil = host.director.clock + 3f;
                if (host.settings.countdownAutoStage)
                {
                    try
                    {
                        // Runs only when the count reaches liftoff on the pad, never on the
                        // early-staging path above.
                        KSP.UI.Screens.StageManager.ActivateNextStage();
                        Log.Info("Countdown: liftoff, next stage activated");
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Countdown: auto stage failed: " + ex.Message);
                    }
                }
                else
                {
                    Log.Info("Countdown: liftoff call");
                }
            }
        }
    }
}
