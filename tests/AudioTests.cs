/*
 * Drives the mod through Run.Lines command scripts and checks the printed sound, subtitle and
 * state lines for beeps, plasma blackout, jaw motion and EVA and IVA effects. One test wraps
 * AudioMixer.OnStart to find where a voice line starts in a recorded WAV. It then compares that
 * stretch's 5–9 kHz share with the dry clip's through HighShare. Another test drives a
 * VoiceChannel frame by frame and reads its output peaks. Tests that swap shared state, the
 * OnStart hook and the camera mode, put it back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace Veldalix.Tests
{
    public class AudioTests
    {
        [Fact]
        public void BeepChannelsPlayClicksStageDescentLandingAndQuindarTones()
        {
            Run.Fresh();
            // The Advanced clicks turn on the landing and stage tones that the later stage and
            // LANDED events sound. Sinking at 8 m/s from 800 m and then touching down gives the
            // descent and then the landing beeps.
            string o = Run.Lines("scene mainmenu", "scene flight", "launcher", "click Advanced", "click Landing and splashdown tones",
                "click Stage tone", "click Debug", "click Test chat", "wait 4", "fire stage", "fire situation FLYING",
                "set altitude 800", "set verticalSpeed -8", "wait 5", "set altitude 0", "set verticalSpeed 0", "fire situation LANDED");
            Assert.Contains("[sound] Veldalix_intercomClick: ", o);
            Assert.Contains("[sound] Veldalix_beep1: Veldalix/Sounds/beeps/stage/", o);
            Assert.Contains("[sound] Veldalix_beep0: Veldalix/Sounds/beeps/descent/", o);
            Assert.Contains("[sound] Veldalix_control: Veldalix/Sounds/beeps/quindar_in/", o);
            Assert.Contains("[sound] Veldalix_beep1: Veldalix/Sounds/beeps/landing/", o);
        }

        [Fact]
        public void PlasmaBringsStaticThenBlackoutThenRelief()
        {
            Run.Fresh();
            string o = Run.Lines("scene mainmenu", "scene flight", "fire situation FLYING", "set mach 8", "set srfSpeed 2500",
                "set dynamicPressurekPa 400", "seconds 9", "set mach 1", "set dynamicPressurekPa 1", "wait 6");
            // The blackoutBed sound must be the very next output line after the Clear to Static
            // transition.
            Assert.Matches("Blackout: Clear -> Static[^\\n]*\\n\\[sound\\] Veldalix_blackoutBed: ", o);
            Assert.Contains("[sound] Veldalix_blackoutBurst: ", o);
            // The three matches must appear in this order: full blackout, then recovery, then a
            // relief voice line.
            Assert.Matches("Blackout: Static -> Blackout(.|\\n)*Blackout: Blackout -> Recovering(.|\\n)*Runtime voice: relief_", o);
        }

        [Fact]
        public void StockPlasmaFlagBlacksOutACoolCraft()
        {
            Run.Fresh();
            string o = Run.Lines("scene mainmenu", "scene flight", "fire situation FLYING", "set Connection.InPlasma true", "seconds 2");
            // Full ionisation goes past the static straight into the blackout.
            Assert.Matches("Blackout: Clear -> Static \\(p 0\\.\\d+, qv 0, shockTemp 290\\)\\n(.|\\n)*Blackout: Static -> Blackout", o);
        }

        [Fact]
        public void HeadsetVoicingBandLimitsTheMixedLine()
        {
            Run.Fresh();
            Run.Lines("scene mainmenu");
            string wav = Path.Combine(Path.GetTempPath(), "veldalix_headset.wav");
            AudioClip dry = null;
            int start = 0;
            // Keeps the previous handler so the wrapper still prints each sound and the finally
            // block can put it back.
            Action<AudioSource, AudioClip> print = AudioMixer.OnStart;
            AudioMixer.OnStart = (s, c) =>
            {
                print(s, c);
                // Halving the recorded sample count gives the frame where the callout starts. This
                // matches the two-sample stereo frames read from the file below.
                if (s.gameObject.name == "Veldalix_callout" && AudioMixer.recording != null) { dry = c; start = AudioMixer.recording.Count / 2; }
            };
            try { Run.Lines("scene flight", "record", "fire stage", "wait 6", "wav " + wav); }
            finally { AudioMixer.OnStart = print; }
            Assert.NotNull(dry);
            var clip = new float[dry.samples * dry.channels];
            dry.GetData(clip, 0);
            // The left channel of the mix while the line plays.
            byte[] b = File.ReadAllBytes(wav);
            // One mixed frame is read per sample of the clip's duration at 48 kHz; a 2.5 s line
            // gives 120000 frames.
            var mix = new float[(int)(dry.length * 48000)];
            // Skips the 44-byte WAV header. Each frame is 4 bytes, two 16-bit samples with the
            // left first, and dividing by 32768 scales a sample to -1..1.
            for (int i = 0; i < mix.Length; i++) mix[i] = BitConverter.ToInt16(b, 44 + (start + i) * 4) / 32768f;
            double voiced = HighShare(mix, 48000), plain = HighShare(clip, dry.frequency);
            Assert.True(plain > 0.001, "dry " + plain);
            // Voicing must cut the high-band share to under a tenth of the dry clip's, so the test
            // checks that the line is band-limited rather than only quieter.
            Assert.True(voiced < plain / 10, "mix " + voiced + " dry " + plain);
        }

        // Power at 5..9 kHz over power at 0.5..3 kHz, from Goertzel bins on 20 ms Hann windows.
        static double HighShare(float[] x, int rate)
        {
            double lo = 0, hi = 0;
            // One window is a fiftieth of a second: 960 samples at 48 kHz. Windows do not overlap,
            // and samples after the last whole window are ignored.
            int n = rate / 50;
            for (int w = 0; w + n <= x.Length; w += n)
                for (int f = 500; f <= 9000; f += 500)
                {
                    // The Goertzel recurrence coefficient for bin frequency f; it is recomputed
                    // for each window and bin.
                    double k = 2 * Math.Cos(2 * Math.PI * f / rate), s1 = 0, s2 = 0;
                    // Weights each sample by 1 - cos, a Hann window at twice the usual height.
                    // Both bands scale alike, so the ratio is unchanged.
                    for (int i = 0; i < n; i++) { double s = x[w + i] * (1 - Math.Cos(2 * Math.PI * i / n)) + k * s1 - s2; s2 = s1; s1 = s; }
                    double p = s1 * s1 + s2 * s2 - k * s1 * s2;
                    // Six bins (0.5–3 kHz) go to lo and nine (5–9 kHz) go to hi; 3.5–4.5 kHz
                    // counts in neither.
                    if (f <= 3000) lo += p; else if (f >= 5000) hi += p;
                }
            // With fewer than n samples no window runs, and the result is 0/0, which is NaN and
            // fails both asserts above.
            return hi / lo;
        }

        [Fact]
        public void DropoutsCutALineToAFaintResidueNotToSilence()
        {
            Run.Lines("scene mainmenu");
            var ch = new VoiceChannel(new GameObject("test").transform, "test", ChannelKind.Control, 50, 300f, 3000f, 0f, false);
            AudioClip tone = AudioClip.Create("tone", 48000 * 4, 1, 48000, false);
            var x = new float[tone.samples];
            // A 1 kHz sine at 0.3 amplitude, 4 s long, outlasts the 3 s (150 × 20 ms) that the
            // loop below runs.
            for (int i = 0; i < x.Length; i++) x[i] = 0.3f * (float)Math.Sin(2 * Math.PI * 1000 * i / 48000);
            tone.SetData(x, 0);
            ch.Play(tone, 1f, 1f, false);
            ch.dropout = 1f;
            // 960 samples is one 20 ms update at 48 kHz; it is read back in four 5 ms windows of
            // 240.
            var block = new float[960];
            double lo = 1, hi = 0;
            for (int f = 0; f < 150; f++)
            {
                ch.Update(0.02f, 1f, 1f);
                Run.Lines("frames 1");
                ch.src.GetOutputData(block, 0);
                // The peak of each 5 ms of the channel's output.
                for (int w = 0; w < block.Length; w += 240)
                {
                    float p = 0;
                    for (int i = w; i < w + 240; i++) p = Math.Max(p, Math.Abs(block[i]));
                    // Frame 0 is left out, so only blocks after the first update set the quietest
                    // and loudest peaks.
                    if (f > 0) { lo = Math.Min(lo, p); hi = Math.Max(hi, p); }
                }
            }
            ch.Destroy();
            // The quietest peak must be 1–10% of the loudest. With a loudest peak of 0.3, lo must
            // fall between 0.003 and 0.03, so the dropout cuts the line without silencing it.
            Assert.InRange(lo / hi, 0.01, 0.1);
        }

        [Fact]
        public void JawMovesWhileTheKerbalSpeaks()
        {
            Run.Fresh();
            string o = Run.Lines("scene mainmenu", "scene flight", "fire stage");
            var poses = new Dictionary<Transform, HashSet<(float, float, float, float)>>();
            // Polls in 0.02 s steps, up to 6 s in all, until the callout sound has been printed.
            for (int i = 0; i < 300 && !o.Contains("[sound] Veldalix_callout: "); i++) o += Run.Lines("wait 0.02");
            for (int i = 0; i < 40; i++)
            {
                o += Run.Lines("frames 1");
                foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
                {
                    if (t.name != "bn_lowerJaw01") continue;
                    if (!poses.ContainsKey(t)) poses[t] = new HashSet<(float, float, float, float)>();
                    Quaternion q = t.localRotation;
                    poses[t].Add((q.x, q.y, q.z, q.w));
                }
            }
            Assert.Contains("[sound] Veldalix_callout: ", o);
            // At least one lower-jaw bone must take more than five distinct rotations over the 40
            // frames.
            Assert.Contains(poses.Values, p => p.Count > 5);
            // The portrait update the plug-in finds on the kerbal by reflection.
            Assert.Matches("portrait refresh: \\d+ renders/s", Run.Lines("launcher", "click Debug", "gui"));
        }

        [Fact]
        public void EvaAndIvaSoundEffectsPlayOnTheSfxChannels()
        {
            Run.Fresh();
            string o;
            // The camera mode is put back to Flight even if a command throws, so later tests do
            // not start in IVA.
            try
            {
                o = Run.Lines("scene mainmenu", "scene flight", "fire situation LANDED", "set CameraManager.Instance.currentCameraMode IVA",
                    "frames 5", "fire stage", "set ctrlState.mainThrottle 1", "frames 10", "set ctrlState.mainThrottle 0",
                    "set CameraManager.Instance.currentCameraMode Flight", "eva Bob", "frames 5", "set srfSpeed 1.5",
                    "set eva.fsm.CurrentState st_walk_acd", "seconds 1", "fire flag");
            }
            finally { CameraManager.Instance.currentCameraMode = CameraManager.CameraMode.Flight; }
            foreach (string s in new[] { "cabin: Veldalix/Sounds/sfx/cabin_loop/", "cabinSeparation: ", "cabinRattle: ", "sfx: Veldalix/Sounds/sfx/hatch_open/",
                "breath: ", "footstep: ", "sfx: Veldalix/Sounds/sfx/flag_plant/" })
                Assert.Contains("[sound] Veldalix_" + s, o);
        }
    }
}
