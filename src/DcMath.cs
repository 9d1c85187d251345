using System;

namespace Veldalix
{
    /// <summary>
    /// Pure math helpers for the chatter and voice logic; no engine types.
    /// </summary>
    public static class DcMath
    {
        public const float LightDelayCeiling = 30f;
        public const float CrewPitchMin = 0.92f;
        public const float CrewSpreadMax = 1.12f;
        public const float GenderPitchFemale = 1.06f;
        public const float GenderPitchMale = 0.96f;
        public const float PanicClipGain = 0.8f;
        public const float McVolume = 0.75f;

        public static float Clamp01(float x)
        {
            // NaN must never leak out as a volume or a pitch.
            if (float.IsNaN(x))
            {
                return 0f;
            }

            return x < 0f ? 0f : (x > 1f ? 1f : x);
        }

        public static float Clamp(float x, float lo, float hi)
        {
            if (float.IsNaN(x))
            {
                return lo;
            }

            return x < lo ? lo : (x > hi ? hi : x);
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + ((b - a) * Clamp01(t));
        }

        /// <summary>Linear ramp from lo (0) to hi (1). NaN gives 0.</summary>
        public static float Ramp(double x, double lo, double hi)
        {
            if (double.IsNaN(x))
            {
                return 0f;
            }

            double span = hi - lo;
            // A zero-width range acts as a step at hi, which avoids dividing by zero.
            if (Math.Abs(span) < 1e-12)
            {
                return x >= hi ? 1f : 0f;
            }

            double r = (x - lo) / span;
            return r <= 0 ? 0f : (r >= 1 ? 1f : (float)r);
        }

        /// <summary>Smoothstep ramp.</summary>
        public static float Smooth(double x, double lo, double hi)
        {
            float r = Ramp(x, lo, hi);
            return r * r * (3f - (2f * r));
        }

        /// <summary>Frame-rate-independent exponential easing weight. tau in seconds; a near-zero tau snaps.</summary>
        public static float ExpAlpha(float dt, float tau)
        {
            // A tau at or near zero snaps straight to the target (weight 1). A dt of zero or less
            // leaves the value unchanged.
            if (tau <= 1e-6f)
            {
                return 1f;
            }

            if (dt <= 0f)
            {
                return 0f;
            }

            return 1f - (float)Math.Exp(-dt / tau);
        }

        public static double Finite(double x)
        {
            return double.IsNaN(x) || double.IsInfinity(x) ? 0 : x;
        }

        public static float Finite(float x)
        {
            return float.IsNaN(x) || float.IsInfinity(x) ? 0f : x;
        }

        /// <summary>Non-finite values become the fallback.</summary>
        public static float Finite(float x, float fallback)
        {
            return float.IsNaN(x) || float.IsInfinity(x) ? fallback : x;
        }

        /// <summary>
        /// Radio light delay: D = min(maxDelay, 30 s) * clamp(log10(1 + km/10000) / 4, 0..1).
        /// </summary>
        public static float LightDelay(double km, float maxDelay)
        {
            // The negated comparisons also catch NaN, so NaN, zero or negative distance gives no
            // delay.
            if (!(km > 0) || !(maxDelay > 0f))
            {
                return 0f;
            }

            float cap = Math.Min(maxDelay, LightDelayCeiling);
            // The fraction reaches 1 when 1 + km/10000 = 10^4, so at about 1e8 km. For example,
            // 90,000 km gives log10(10)/4 = 0.25, which is 7.5 s with a 30 s cap.
            double frac = Math.Log10(1.0 + (km / 10000.0)) / 4.0;
            return cap * Clamp01((float)frac);
        }

        /// <summary>
        /// Geometric blend quiet^(1-s) * manic^s, divided by the rate multiplier.
        /// </summary>
        public static float MeanInterval(float stress, float tQuiet, float tManic, float rateMultiplier)
        {
            if (tQuiet < 0.01f)
            {
                tQuiet = 0.01f;
            }

            // Quiet and manic intervals are clamped to at least 0.01 s so the logs stay finite,
            // and the multiplier is floored so the division never blows up.
            if (tManic < 0.01f)
            {
                tManic = 0.01f;
            }

            if (rateMultiplier < 0.01f)
            {
                rateMultiplier = 0.01f;
            }

            // The blend is done in log space, which makes stress move the interval by a constant
            // ratio per step. For example, quiet 60 s, manic 6 s and stress 0.5 give sqrt(60*6) =
            // about 19 s, against 33 s for a linear blend.
            double lnQ = Math.Log(tQuiet);
            double lnM = Math.Log(tManic);
            double s = Clamp01(stress);
            return (float)(Math.Exp(lnQ + ((lnM - lnQ) * s)) / rateMultiplier);
        }

        /// <summary>Ray vs sphere shadow test. Sun direction need not be unit.</summary>
        public static bool InShadow(double px, double py, double pz,
                                    double sx, double sy, double sz, double r)
        {
            // A zero-length sun direction or a non-positive radius can never cast a shadow.
            double len = Math.Sqrt((sx * sx) + (sy * sy) + (sz * sz));
            if (len <= 0d || r <= 0d)
            {
                return false;
            }

            // The dot product is the projection of the position onto the unit sun direction. A
            // value of zero or more means the point lies on the sunlit side of the centre plane.
            double dot = ((px * sx) + (py * sy) + (pz * sz)) / len;
            if (dot >= 0d)
            {
                return false;
            }

            // This is the squared perpendicular distance from the sphere centre to the ray. The
            // point is in shadow when that distance falls inside the radius.
            double dist2 = (px * px) + (py * py) + (pz * pz) - (dot * dot);
            return dist2 < (r * r);
        }

        /// <summary>True only in high warp mode above 1x.</summary>
        public static bool IsRailsWarp(bool modeIsHigh, float rate)
        {
            // The 1.0001 threshold keeps float noise at exactly 1x from counting as rails warp.
            return modeIsHigh && rate > 1.0001f;
        }

        /// <summary>Stress multiplier during real rails legs: 1 + g*log10(w), clamped to [1, max].</summary>
        public static float WarpFactor(float warpRate, float gain, float max)
        {
            if (!(warpRate > 1f) || gain <= 0f)
            {
                return 1f;
            }

            // For example, warp 1000 with gain 0.2 gives 1 + 0.2*3 = 1.6. The upper bound is never
            // allowed below 1.
            return Clamp(1f + (gain * (float)Math.Log10(warpRate)), 1f, Math.Max(1f, max));
        }

        /// <summary>Intercom mean interval, shortened in station mode and during quiet coasts.</summary>
        public static float IntercomInterval(float baseInterval, bool station, bool quietCoast,
                                             float stationBoost, float quietBoost)
        {
            float mul = 1f;
            if (station)
            {
                // Each boost is floored at 0.1, so the interval can shrink by at most 10x per
                // flag.
                mul *= Math.Max(0.1f, stationBoost);
            }

            if (quietCoast)
            {
                mul *= Math.Max(0.1f, quietBoost);
            }

            return Math.Max(1f, baseInterval) / mul;
        }

        /// <summary>
        /// Intercom mean interval by stress: geometric blend from the low-stress interval toward the
        /// minimum interval as stress approaches peakStress.
        /// </summary>
        public static float IntercomIntervalStress(float lowStressInterval, float stress, float minInterval, float peakStress)
        {
            float loI = Math.Max(1f, lowStressInterval);
            float hiI = Math.Max(1f, minInterval);
            // If the minimum interval is not below the low-stress one, stress has no effect.
            if (hiI >= loI)
            {
                return loI;
            }

            // Stress at or above peakStress gives the full minimum interval. The blend is
            // geometric, like MeanInterval.
            float k = Ramp(stress, 0d, Math.Max(0.01f, peakStress));
            return (float)Math.Exp(Math.Log(loI) + ((Math.Log(hiI) - Math.Log(loI)) * k));
        }

        /// <summary>
        /// pitch = base * 2^(sk * stressSemitones / 12), lowered up to 6% under g strain,
        /// clamped to [0.92, max(0.93, maxPitch)].
        /// </summary>
        public static float CrewPitch(float basePitch, float sk, float gStrain, float stressSemitones, float maxPitch)
        {
            // stressSemitones is in semitones. For example, sk 1 with 2 semitones gives 2^(2/12),
            // which is about 1.122.
            float ratio = (float)Math.Pow(2.0, Clamp01(sk) * stressSemitones / 12.0);
            float pitch = basePitch * ratio * (1f - (0.06f * Clamp01(gStrain)));
            // The upper bound never drops below 0.93, so the range can never collapse below
            // CrewPitchMin.
            return Clamp(pitch, CrewPitchMin, Math.Max(0.93f, maxPitch));
        }

        /// <summary>CrewPitch + the gender multiplier + voice speed.</summary>
        public static float CrewVoicePitch(float basePitch, bool female, float sk, float gStrain,
                                           float stressSemitones, float maxPitch,
                                           float genderFemale, float genderMale, float speed,
                                           bool recordedPanic)
        {
            // Dividing by the default constants makes the default gender settings give exactly 1.
            float g = female ? (genderFemale / GenderPitchFemale) : (genderMale / GenderPitchMale);
            if (float.IsNaN(g) || float.IsInfinity(g) || g <= 0f)
            {
                g = 1f;          // disabled gender scaling must be exact identity
            }

            if (float.IsNaN(speed) || float.IsInfinity(speed) || speed <= 0f)
            {
                speed = 1f;
            }

            if (float.IsNaN(basePitch) || float.IsInfinity(basePitch) || basePitch <= 0f)
            {
                basePitch = 1f;
            }

            sk = Finite(sk);
            gStrain = Finite(gStrain);
            // Inputs are sanitized here so the NaN-sensitive Pow and Clamp in CrewPitch always get
            // finite values.
            stressSemitones = Clamp(Finite(stressSemitones), 0f, 12f);
            // The pitch ceiling is pinned to the range [CrewSpreadMax, 2]. A non-finite value
            // falls back to CrewSpreadMax.
            maxPitch = Clamp(Finite(maxPitch, CrewSpreadMax), CrewSpreadMax, 2f);
            return (CrewPitch(basePitch, sk, gStrain, stressSemitones, maxPitch, recordedPanic) * g) * speed;
        }

        /// <summary>floor = min(stressHz, calmHz),
        /// cutoff = lerp(calm, floor, sk) * timbre * lerp(1, 0.25, strain), at least minHz.</summary>
        public static float CrewLowPass(float calmHz, float stressHz, float sk, float timbre, float gStrain, float minHz)
        {
            // Taking the minimum makes stress only ever lower the cutoff, even when stressHz is
            // set above calmHz.
            float floor = Math.Min(stressHz, calmHz);
            float cutoff = Lerp(calmHz, floor, Clamp01(sk)) * timbre * Lerp(1f, 0.25f, Clamp01(gStrain));
            if (float.IsNaN(cutoff))
            {
                cutoff = calmHz;   // a NaN would pass through max() - keep the calm baseline
            }

            return Math.Max(cutoff, minHz);
        }

        /// <summary>Recorded panic clips keep the calm pitch.</summary>
        public static float CrewPitch(float basePitch, float sk, float gStrain, float stressSemitones, float maxPitch, bool recordedPanic)
        {
            return CrewPitch(basePitch, recordedPanic ? 0f : sk, gStrain, stressSemitones, maxPitch);
        }

        /// <summary>Perceptual static level curve: sqrt(amount).</summary>
        public static float StaticCurve(float amount)
        {
            return (float)Math.Sqrt(Clamp01(amount));
        }

        /// <summary>EVA exertion intensity: 0 at walk speed, 1 at run speed.</summary>
        public static float EvaRunLevel(float speed, float walkSpeed, float runSpeed)
        {
            if (float.IsNaN(speed))
            {
                return 0f;
            }

            // Invalid or inverted speed bounds fall back to defaults of 1 and 2.5, so the division
            // below stays positive.
            if (!(walkSpeed > 0f) || !(runSpeed > walkSpeed))
            {
                walkSpeed = 1f;
                runSpeed = 2.5f;
            }

            float k = (speed - walkSpeed) / (runSpeed - walkSpeed);
            return Clamp01(k);
        }

        /// <summary>Exponential easing with separate rise and fall time constants.</summary>
        public static float Exertion(float cur, float target, float dt, float riseTau, float fallTau)
        {
            if (float.IsNaN(cur))
            {
                cur = 0f;
            }

            target = Clamp01(target);
            // Different time constants apply to rising and falling; for example, a fast rise with
            // a slow fall.
            float tau = target > cur ? riseTau : fallTau;
            if (!(dt > 0f))
            {
                return Clamp01(cur);
            }

            // A tau at or below 1 ms snaps to the target instead of dividing by a tiny number.
            float alpha = tau > 0.001f ? 1f - (float)Math.Exp(-dt / tau) : 1f;
            return Clamp01(cur + ((target - cur) * alpha));
        }

        /// <summary>Descent beep interval: eases from slow to fast as d runs from 0 to 1.</summary>
        public static float DescentInterval(float d, float slow, float fast)
        {
            // An exponent of 0.7 front-loads the speedup. For example, d = 0.5 gives t of about
            // 0.62.
            float t = (float)Math.Pow(Clamp01(d), 0.7);
            return Math.Max(fast, Lerp(slow, fast, t));
        }

        /// <summary>Fraction of a clip to play: full up to truncStart, falling to minFrac at sk = 1.</summary>
        public static float TruncFraction(float sk, float truncStart, float minFrac)
        {
            // Stress at or below truncStart always plays the full clip. Above it, the fraction
            // falls linearly to minFrac at sk = 1.
            if (sk <= truncStart)
            {
                return 1f;
            }

            return Lerp(1f, minFrac, Ramp(sk, truncStart, 1d));
        }

        /// <summary>Recorded panic clips are never truncated.</summary>
        public static float TruncFraction(float sk, float truncStart, float minFrac, bool recordedPanic)
        {
            return recordedPanic ? 1f : TruncFraction(sk, truncStart, minFrac);
        }

        public static float CrewVolume(float sk)
        {
            return Lerp(0.7f, 0.9f, Clamp01(sk));
        }

        public static float CrewDistortion(float sk, float gStrain, bool recordedPanic)
        {
            float strain = 0.1f * Clamp01(gStrain);
            // Recorded panic clips carry their own distortion, so only the g-strain part is added.
            return recordedPanic ? strain : ((0.3f * Smooth(sk, 0.5, 1.0)) + strain);
        }

        public static float CalloutVolume(float sk)
        {
            return Lerp(0.75f, 0.95f, Clamp01(sk));
        }

        /// <summary>
        /// Cockpit-spread constraint pass: no two crew pitches within minGap, and the whole group
        /// scaled so its span stays inside [lo, hi] without moving the mean. Returns per-voice
        /// multipliers; voices are sorted by pitch internally and returned in input order.
        /// </summary>
        public static float[] SpreadPitches(float[] pitch, float minGap, float lo, float hi)
        {
            int n = pitch == null ? 0 : pitch.Length;
            float[] result = new float[n];
            for (int i = 0; i < n; i++)
            {
                result[i] = 1f;
            }

            if (n < 2)
            {
                return result;
            }

            // The gap is shrunk so that n voices spaced minGap apart can still fit inside [lo,
            // hi].
            if (hi > lo)
            {
                minGap = Math.Min(minGap, (hi - lo) / (n - 1));
            }

            int[] order = new int[n];
            for (int i = 0; i < n; i++)
            {
                order[i] = i;
            }

            // Ties are broken by index, so the order is deterministic for equal pitches.
            Array.Sort(order, (a, b) => pitch[a] != pitch[b] ? pitch[a].CompareTo(pitch[b]) : a.CompareTo(b));

            float[] p = new float[n];
            float sumIn = 0f;
            float sumOut = 0f;
            for (int r = 0; r < n; r++)
            {
                p[r] = pitch[order[r]];
                // One forward pass pushes each voice up to at least minGap above its predecessor.
                // Pitches only ever move upward here.
                if (r > 0 && p[r] < p[r - 1] + minGap)
                {
                    p[r] = p[r - 1] + minGap;
                }

                sumIn += pitch[order[r]];
                sumOut += p[r];
            }

            float span = p[n - 1] - p[0];
            // If the pushed group is wider than the allowed range, it is compressed about its
            // lowest voice.
            if (hi > lo && span > hi - lo)
            {
                float scale = (hi - lo) / span;
                sumOut = 0f;
                for (int r = 0; r < n; r++)
                {
                    p[r] = p[0] + ((p[r] - p[0]) * scale);
                    sumOut += p[r];
                }
            }

            // The shift restores the original mean, then is adjusted to keep the group inside [lo,
            // hi]. The low bound takes priority.
            float shift = (sumIn - sumOut) / n;
            float newLo = p[0] + shift;
            float newHi = p[n - 1] + shift;
            if (newLo < lo)
            {
                shift += lo - newLo;
            }
            else if (newHi > hi)
            {
                shift -= Math.Min(newHi - hi, newLo - lo);
            }

            for (int r = 0; r < n; r++)
            {
                int src = order[r];
                // The result is returned as a ratio to the input pitch. Near-zero input pitches
                // get 1 to avoid dividing by them.
                result[src] = pitch[src] > 0.01f ? ((p[r] + shift) / pitch[src]) : 1f;
            }

            return result;
        }

        public static float PairPitchNudge(float pitchA, float pitchB, float minGap)
        {
            return PairPitchNudge(pitchA, pitchB, minGap, 0f, float.MaxValue);
        }

        /// <summary>Multiplier that pushes pitchB at least minGap away from pitchA, staying inside [lo, hi] where possible.</summary>
        public static float PairPitchNudge(float pitchA, float pitchB, float minGap, float lo, float hi)
        {
            // Near-zero pitchB returns 1, since the ratio would explode.
            if (pitchB <= 0.01f)
            {
                return 1f;
            }

            float delta = pitchB - pitchA;
            if (Math.Abs(delta) >= minGap)
            {
                return 1f;
            }

            float target = pitchA + minGap;
            float altTarget = pitchA - minGap;
            // The default direction follows the existing sign of the difference. It flips only
            // when the preferred side leaves [lo, hi] and the other side stays inside.
            bool up = delta >= 0f;
            if (up && target > hi && altTarget >= lo)
            {
                up = false;
            }
            else if (!up && altTarget < lo && target <= hi)
            {
                up = true;
            }

            float chosen = up ? target : altTarget;
            return chosen / pitchB;
        }

        public static bool WarpPingAllowed(float now, float lastPing, float cooldown)
        {
            return (now - lastPing) >= cooldown;
        }

        /// <summary>Uniform random in [lo, hi).</summary>
        public static float Uniform(Random rng, float lo, float hi)
        {
            return lo + ((hi - lo) * (float)rng.NextDouble());
        }
    }
}
