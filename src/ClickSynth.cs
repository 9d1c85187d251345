/*
 * Produces one short mono click as float samples. A first pass filters seeded noise, shapes it
 * with an attack-then-decay envelope, adds a decaying low sine and records the peak. A second pass
 * normalizes and fades the end, so the same rate, seed and length always give the same samples.
 */
using System;

namespace Veldalix
{
    /// <summary>
    /// Synthesized mission-clock click: noise through a 700 Hz one-pole highpass and a 5 kHz one-pole
    /// lowpass, with a 1 ms attack and exponential decay, mixed with a 180 Hz sine (0.35 x e^(-t/4 ms)),
    /// peak-normalized to 0.8 with a 2 ms release. Deterministic per seed.
    /// </summary>
    public static class ClickSynth
    {
        public static float[] Generate(int rate, int seed, float lengthSec = 0.025f)
        {
            // Rates below 8000 are replaced by 44100 rather than rejected, so zero or negative
            // rates still yield a buffer.
            if (rate < 8000)
            {
                rate = 44100;
            }

            // The buffer is at least 16 samples; at 44100 Hz with the default 0.025 s this gives
            // 1102.
            int n = Math.Max(16, (int)(rate * lengthSec));
            float[] output = new float[n];
            System.Random rng = new System.Random(seed);

            double dt = 1.0 / rate;
            double hpCoef = Math.Exp(-2.0 * Math.PI * 700.0 * dt);
            double lpCoef = Math.Exp(-2.0 * Math.PI * 5000.0 * dt);

            double prevNoise = 0, hp = 0, lp = 0;
            // The release length is 2 ms capped at n, which is 88 samples at 44100 Hz.
            int tail = Math.Min(n, (int)(rate * 0.002));
            double decayTail = lengthSec / 4.0;
            double attack = 0.001;
            float peak = 0f;
            for (int i = 0; i < n; i++)
            {
                double t = i * dt;
                double noise = (rng.NextDouble() * 2.0) - 1.0;

                // This is the highpass step y = a(y_prev + x - x_prev), so prevNoise must be
                // updated only after it.
                double newHp = hpCoef * (hp + noise - prevNoise);
                prevNoise = noise;
                hp = newHp;
                lp = (lp * lpCoef) + (hp * (1.0 - lpCoef));

                double ramp = t < attack ? t / attack : 1.0;
                double noiseEnv = ramp * Math.Exp(-Math.Max(0d, t - attack) / decayTail);
                double sine = 0.35 * Math.Sin((2.0 * Math.PI * 180.0) * t) * Math.Exp(-t / 0.004);
                float v = (float)((noiseEnv * lp * 3.0) + (sine * ramp));
                output[i] = v;
                float a = Math.Abs(v);
                if (a > peak)
                {
                    peak = a;
                }
            }

            // A near-silent buffer gets scale 0 instead of a huge gain.
            float scale = peak > 1e-6f ? 0.8f / peak : 0f;
            for (int i = 0; i < n; i++)
            {
                // Over the last tail samples the gain falls linearly and reaches exactly 0 on the
                // final sample.
                float release = i >= (n - tail) ? (float)(n - 1 - i) / Math.Max(1, tail) : 1f;
                output[i] *= scale * release;
            }

            return output;
        }
    }
}
