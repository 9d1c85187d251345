using System;

namespace Veldalix
{
    /// <summary>
    /// Pure math for the audio path, kept free of Unity and AudioSource.
    /// </summary>
    public static class MixMath
    {
        /// <summary>Floor of a dB readout.</summary>
        public const float MinDb = -120f;

        /// <summary>Top of the volume slider: twice unity.</summary>
        public const float MaxVolume = 2f;

        /// <summary>Makes a volume usable: finite, on [0, 2].</summary>
        public static float ClampVolume(float value)
        {
            return DcMath.Clamp(DcMath.Finite(value), 0f, MaxVolume);
        }

        /// <summary>
        /// Split a level and a user gain (0..4) between a source volume and a filter gain.
        /// </summary>
        /// <remarks>
        /// source = min(level * min(userGain, 1), 1) and filter = max(userGain, 1) * max(level * min(userGain, 1), 1):
        /// their product is level * userGain.
        /// </remarks>
        public static void SplitChannelGain(float level, float userGain, out float source, out float filter)
        {
            level = Math.Max(0f, DcMath.Finite(level));
            // User gain is held to 0..4 and a non-finite value is made finite first, so the
            // product cannot become NaN.
            userGain = DcMath.Clamp(DcMath.Finite(userGain), 0f, 4f);
            // Example: level 3, gain 0.5 gives produced 1.5, source 1, filter 1 times 1.5, and 1
            // times 1.5 equals 3 times 0.5.
            float produced = level * Math.Min(userGain, 1f);
            // The source volume is capped at 1, so any amount beyond unity is carried by the
            // filter gain.
            source = Math.Min(produced, 1f);
            filter = Math.Max(userGain, 1f) * Math.Max(produced, 1f);
        }

        /// <summary>dB to linear gain.</summary>
        public static float DbToLin(float db) { return (float)Math.Pow(10.0, db / 20.0); }

        /// <summary>Linear gain to dB, floored at <see cref="MinDb"/>.</summary>
        public static float LinToDb(float lin) { return lin <= 0f ? MinDb : 20f * (float)Math.Log10(lin); }

        /// <summary>One frame of the one-pole duck envelope: attack time while the gain falls, release while it rises, constant across frame rates.</summary>
        public static float DuckStep(float cur, float target, float dt, float attack, float release)
        {
            if (dt <= 0f) { return cur; }
            float tau = target < cur ? attack : release;
            // A zero or negative time constant means an instant jump to the target.
            if (tau <= 0f) { return target; }
            // The exponential step makes the move depend only on elapsed time: two 10 ms frames
            // land where one 20 ms frame would.
            float k = 1f - (float)Math.Exp(-dt / tau);
            return cur + (target - cur) * k;
        }

        /// <summary>
        /// Compressor, static curve, in dB: how much gain to ADD at inDb so the output sits on the compressed line.
        /// Above the threshold the overshoot shrinks by ratio; at and below, zero. Ratio 1 (or less) is no compression.
        /// </summary>
        public static float CompressorGainDb(float inDb, float thresholdDb, float ratio)
        {
            if (ratio <= 1f || inDb <= thresholdDb) { return 0f; }
            // Example: input -6 dB, threshold -18, ratio 4: output -15, so -9 dB is added.
            float outDb = thresholdDb + (inDb - thresholdDb) / ratio;
            return outDb - inDb;
        }

        /// <summary>
        /// Audio EQ Cookbook peaking band, normalized: {b0,b1,b2,a1,a2} with a0 divided out.
        /// </summary>
        public static double[] PeakingBiquad(double f0, double gainDb, double q, double sr)
        {
            // The exponent divides by 40, not 20, because a peaking band splits its gain between
            // numerator and denominator.
            double A = Math.Pow(10.0, gainDb / 40.0);
            double w0 = 2.0 * Math.PI * f0 / sr;
            double cos = Math.Cos(w0);
            double alpha = Math.Sin(w0) / (2.0 * q);

            double a0 = 1.0 + alpha / A;
            double a1 = -2.0 * cos;
            double a2 = 1.0 - alpha / A;
            double b0 = 1.0 + alpha * A;
            double b1 = -2.0 * cos;
            double b2 = 1.0 - alpha * A;

            // The result is ordered {b0,b1,b2,a1,a2}; a caller that expects a different order
            // would silently run a wrong filter.
            return new double[] { b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0 };
        }
    }
}
