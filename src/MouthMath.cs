using System;
using System.Collections.Generic;

namespace Veldalix
{
    /// <summary>Mouth animation math: audio level measurement, envelope following and the
    /// opening curve</summary>
    public static class MouthMath
    {
        /// <summary>RMS measurement window, seconds</summary>
        public const float EnvelopeFrame = 0.01f;

        /// <summary>Root mean square of a buffer</summary>
        public static float Rms(float[] buf)
        {
            // A null buffer measures as silence rather than throwing.
            return buf == null ? 0f : Rms(buf, buf.Length);
        }

        public static float Rms(float[] buf, int n)
        {
            if (buf == null || n <= 0) return 0f;
            // A count past the buffer is clamped, so callers may pass a nominal frame size.
            if (n > buf.Length) n = buf.Length;

            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                float v = buf[i];
                // Non-finite samples are skipped but still counted in n, so a bad sample reads as
                // silence and lowers the level instead of poisoning it.
                if (float.IsNaN(v) || float.IsInfinity(v)) continue;
                sum += (double)v * v;
            }
            // Summed in double so long buffers of small samples keep precision before the root.
            return (float)Math.Sqrt(sum / n);
        }

        /// <summary>Largest magnitude in a buffer</summary>
        public static float Peak(float[] buf, int n)
        {
            if (buf == null || n <= 0) return 0f;
            if (n > buf.Length) n = buf.Length;

            float peak = 0f;
            for (int i = 0; i < n; i++)
            {
                float a = Math.Abs(buf[i]);
                // The IsNaN test must follow the comparison order shown; a NaN magnitude fails a >
                // peak anyway, and infinities are rejected so one bad sample cannot pin the peak.
                if (a > peak && !float.IsNaN(a) && !float.IsInfinity(a)) peak = a;
            }
            return peak;
        }

        /// <summary>One step of the asymmetric follower: attack time constant while rising,
        /// release while falling. dt is seconds since the last step. An instant attack
        /// (<= 0.0001) returns x, and a zero dt returns env unchanged</summary>
        public static float Follow(float env, float x, float dt, float attack, float release)
        {
            // Non-finite state or input restarts from zero so one bad frame cannot stick in the
            // envelope forever.
            if (float.IsNaN(env) || float.IsInfinity(env)) env = 0f;
            if (float.IsNaN(x) || float.IsInfinity(x)) x = 0f;
            if (dt <= 0f || float.IsNaN(dt)) return env;
            // Equal values take the release constant, which is harmless since the step is then
            // zero.
            float tau = x > env ? attack : release;
            if (tau <= 0.0001f) return x;
            // Exact exponential step, so the result does not depend on frame rate: with dt 0.01
            // and tau 0.05, a is about 0.18.
            float a = 1f - (float)Math.Exp(-dt / tau);
            return env + (x - env) * a;
        }

        /// <summary>The bite curve: zero through the gate, then linear by gain, clamped to one</summary>
        public static float Open(float env, float gate, float gain)
        {
            // The gate is exclusive: env equal to gate stays shut.
            if (float.IsNaN(env) || env <= gate) return 0f;
            float v = (env - gate) * gain;
            if (float.IsNaN(v)) return 0f;
            return v < 0f ? 0f : v > 1f ? 1f : v;
        }

        /// <summary>Has the reference filled enough of its history for a spread to mean anything.
        /// Both gates must hold</summary>
        public static bool RefWarm(int frames, float age, int minFrames, float minAge)
        {
            if (float.IsNaN(age)) return false;
            return frames >= minFrames && age >= minAge;
        }

        /// <summary>The fraction of the way toward the target for one exponential step of time
        /// constant tau, clamped to [0,1]</summary>
        public static float DecayAlpha(float dt, float tau)
        {
            // Zero or negative dt means no progress, so the caller keeps its old value.
            if (float.IsNaN(dt) || dt <= 0f) return 0f;
            if (float.IsNaN(tau) || tau <= 0.0001f) return 1f;
            float a = 1f - (float)Math.Exp(-dt / tau);
            return a < 0f ? 0f : a > 1f ? 1f : a;
        }

        /// <summary>The flap's rate for a seed, in Hz. Six to eight cycles a second</summary>
        public static float FlapHz(uint seed)
        {
            // Only the seed's low three decimal digits pick the rate; seed 1234 gives 6 + 2 *
            // 0.234 = 6.468 Hz.
            double frac = (seed % 1000u) / 1000.0;
            return (float)(6.0 + 2.0 * frac);
        }

        /// <summary>The wing beat: a squared sine at the seed's rate times a slow tremolo, with
        /// the phase taken from the seed, clamped to [0,1]</summary>
        public static float Flap(float t, uint seed)
        {
            if (float.IsNaN(t) || float.IsInfinity(t)) return 0f;
            double hz = FlapHz(seed);
            // Bits above the tenth choose a phase in hundredths of a radian over 0 to 6.27, about
            // one full turn, so seeds sharing a rate still beat out of step.
            double phase = ((seed >> 10) % 628u) / 100.0;
            double beat = 0.5 + 0.5 * Math.Sin(2.0 * Math.PI * hz * t + phase);
            double tremolo = 0.65 + 0.35 * Math.Sin(2.0 * Math.PI * 0.9 * t + 1.7 * phase);
            // Squaring the beat sharpens it toward short flaps with long rests; the tremolo keeps
            // it between 0.65 and 1 of full height.
            double v = beat * beat * tremolo;
            return v < 0.0 ? 0f : v > 1.0 ? 1f : (float)v;
        }

        /// <summary>
        /// Signed rotation in degrees about one axis of a quaternion given as x, y, z, w; axis 0 is
        /// x, 1 is y, anything else z.
        /// </summary>
        public static float HingeAngleDeg(float x, float y, float z, float w, int axis)
        {
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsNaN(w))
                return 0f;

            float c = axis == 0 ? x : axis == 1 ? y : z;
            // q and -q are the same rotation; forcing w non-negative picks the short way, keeping
            // the angle within -180 to 180.
            if (w < 0f) { c = -c; w = -w; }
            // A degenerate, all-zero quaternion reads as no rotation.
            if (Math.Abs(c) < 1e-9f && w < 1e-9f) return 0f;

            double deg = 2.0 * Math.Atan2(c, w) * (180.0 / Math.PI);
            if (deg > 180.0) deg -= 360.0;
            else if (deg < -180.0) deg += 360.0;
            return (float)deg;
        }

        /// <summary>Stepwise fade of a weight in [0,1]: talking raises the weight by dt/fade,
        /// silence lowers it. A zero fade snaps straight to the target the next step</summary>
        public static float RampWeight(float w, bool talking, float dt, float fade)
        {
            if (float.IsNaN(w) || float.IsInfinity(w)) w = 0f;
            if (float.IsNaN(dt) || dt < 0f) dt = 0f;
            // A fade at or below 0.0001 is treated as zero, giving a full step that lands on the
            // target.
            float step = fade <= 0.0001f ? 1f : dt / fade;
            w = talking ? w + step : w - step;
            return w < 0f ? 0f : w > 1f ? 1f : w;
        }

        /// <summary>0 at or below zero, 1 at or above one, and the cubic ease between,
        /// 3t^2 - 2t^3, which has zero slope at both ends</summary>
        public static float Smooth01(float t)
        {
            if (float.IsNaN(t) || t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            return t * t * (3f - 2f * t);
        }

        /// <summary>The portrait mouth: silence holds it shut, an open phase opens at least to
        /// openFloor, and a closed phase settles at closedValue. Clamped to [0,1]</summary>
        public static float PortraitOpen(bool openPhase, bool voiced, float open,
                                         float openFloor, float closedValue)
        {
            // Silence wins over both phases, so a closed-phase value never shows while nothing is
            // voiced.
            if (!voiced) return 0f;
            if (float.IsNaN(open)) open = 0f;
            float v = openPhase
                ? Math.Max(open, openFloor)
                : closedValue;
            return v < 0f ? 0f : v > 1f ? 1f : v;
        }

        /// <summary>Per-frame RMS of a clip, with its channels averaged. The scale is a ceiling
        /// after noise gating, the 95th percentile of the frames that clear 5% of the loudest;
        /// values above the ceiling are clamped to one</summary>
        public static float[] Envelope(float[] data, int channels, int frequency, float frame)
        {
            if (data == null || channels < 1 || frequency < 1 || frame <= 0f) return null;
            // Samples per frame, at least one; 44100 Hz with a 0.01 s frame gives 441.
            int n = Math.Max(1, (int)Math.Round(frequency * frame));
            // Trailing samples that do not make a full multi-channel frame are dropped.
            int frames = data.Length / channels;
            // Ceiling division, so a final partial frame still gets a level.
            int levels = (frames + n - 1) / n;
            if (levels == 0) return null;

            float[] rms = new float[levels];
            for (int i = 0; i < levels; i++)
            {
                double sum = 0;
                int start = i * n;
                int end = Math.Min(frames, start + n);
                int m = 0;
                for (int k = start; k < end; k++)
                {
                    double v = 0;
                    for (int ch = 0; ch < channels; ch++)
                    {
                        float x = data[k * channels + ch];
                        // NaN samples count as zero but the division still uses the full channel
                        // count.
                        if (!float.IsNaN(x)) v += x;
                    }
                    v /= channels;
                    sum += v * v;
                    m++;
                }
                rms[i] = m > 0 ? (float)Math.Sqrt(sum / m) : 0f;
            }

            float peak = 0f;
            for (int i = 0; i < levels; i++) if (rms[i] > peak) peak = rms[i];
            // A clip with no audible frame comes back all zero, avoiding a divide by a near-zero
            // ceiling.
            if (peak < 1e-5f)
            {
                for (int i = 0; i < levels; i++) rms[i] = 0f;
                return rms;
            }

            List<float> above = new List<float>();
            for (int i = 0; i < levels; i++)
                if (rms[i] > 0.05f * peak) above.Add(rms[i]);
            above.Sort();
            // With 20 frames above the gate, index 19 is taken; with 100, index 95, the 96th
            // smallest. Normalising by this rather than the peak lets a few loud spikes clip
            // instead of shrinking every other frame.
            float ceiling = above.Count > 0 ? above[Math.Min(above.Count - 1, (int)(above.Count * 0.95))] : peak;
            if (ceiling < 1e-5f) ceiling = peak;

            for (int i = 0; i < levels; i++)
            {
                float v = rms[i] / ceiling;
                rms[i] = v > 1f ? 1f : v;
            }
            return rms;
        }

        /// <summary>Interpolated sample of an envelope at t seconds, zero past its end</summary>
        public static float EnvelopeAt(float[] env, float frame, float t)
        {
            if (env == null || env.Length == 0 || frame <= 0f || float.IsNaN(t) || t < 0f)
                return 0f;
            // Fractional frame position; with frame 0.01 and t 0.035, pos 3.5 blends frames 3 and
            // 4 equally.
            float pos = t / frame;
            int k = (int)pos;
            if (k >= env.Length) return 0f;
            float a = env[k];
            // The last frame fades toward zero instead of holding.
            float b = k + 1 < env.Length ? env[k + 1] : 0f;
            return a + (b - a) * (pos - k);
        }

        /// <summary>Envelope mapping: zero through a noise floor, then linear to one at full
        /// scale</summary>
        public static float EnvelopeOpen(float v)
        {
            if (float.IsNaN(v) || v <= 0.12f) return 0f;
            // 0.12 maps to 0 and 0.80 to 1; values above 0.80 clamp.
            float open = (v - 0.12f) / 0.68f;
            return open > 1f ? 1f : open;
        }

        /// <summary>
        /// Rounds a float setting to an axis index for HingeAngleDeg; NaN and anything but 0 or 1
        /// mean the third axis.
        /// </summary>
        public static int AxisIndex(float axis)
        {
            if (float.IsNaN(axis)) return 2;
            int i = (int)Math.Round(axis);
            return i == 0 || i == 1 ? i : 2;
        }
    }
}
