namespace Veldalix {
    /// <summary>
    /// The face's tuning numbers and their pure arithmetic, without backend types.
    /// </summary>
    public static class FaceMath {
        /// <summary>The mood bands the face steers between.</summary>
        public const float MoodPanic = -1f, MoodTense = -0.5f, MoodGrin = 0.8f,
            MoodBadass = 0.4f, MoodCalm = 0.2f;

        /// <summary>Speaker-to-listener damping.</summary>
        public const float ListenerScale = 0.5f;

        /// <summary>Glance damping factor.</summary>
        public const float GlanceScale = 0.5f;

        /// <summary>Ceiling that caps every turn angle, in degrees.</summary>
        public const float MaxTurnLimit = 90f;

        /// <summary>Stock mood below which a held line is capped to the stock mood.</summary>
        public const float FearFace = -0.15f;

        /// <summary>Face mood at panic.</summary>
        public const float FaceAtPanic = -0.5f;

        /// <summary>Share of the tense-to-panic span over which the grin fades out.</summary>
        public const float GrinFade = 0.25f;

        /// <summary>Equality tolerance for the settle read and the instant-ramp cutoff.</summary>
        public const float OverrideEps = 0.0001f;

        /// <summary>
        /// Mood for one line: the danger band first, then the easy cases, then the badass ask.
        /// </summary>
        /// <param name="band">Danger band name: calm, tense or panic.</param>
        /// <param name="ev">The trigger's event name.</param>
        /// <param name="phase">The current flight phase.</param>
        /// <param name="intercom">What the speaker's voice line reports.</param>
        /// <param name="badass">Whether the badass ask rode in with this call.</param>
        public static float Mood(string band, string ev, string phase, bool intercom, bool badass) {
            // A null band reads as calm, so a missing danger read never yields a negative mood.
            band = band ?? "calm";
            // Panic and tense win over every easy case; the badass ask only lifts the mood one
            // band, from panic to tense or from tense to badass.
            if (band == "panic") return badass ? MoodTense : MoodPanic;
            if (band == "tense") return badass ? MoodBadass : MoodTense;
            bool easy = intercom || ev == "chatter" || ev == "relief" || IsCalmPhase(phase);
            if (easy) return MoodGrin;
            return badass ? MoodBadass : MoodCalm;
        }

        /// <summary>
        /// Fear ceiling on the face mood: as stress rises past the calm level the
        /// lowest allowed mood drops toward -1.
        /// </summary>
        public static float LimitFear(float mood, float stress) {
            // The floor is minus smoothstep of (stress - 0.2) / 0.1, so it starts dropping at
            // stress 0.2 and reaches -1 at 0.3. Example: stress 0.25 gives a floor of -0.5.
            return Clamp(mood, -Smooth01((stress - MoodCalm) / 0.1f), 1f);
        }

        /// <summary>
        /// The hull stress cap on the face mood: 1 up to tense, fading to 0 over the
        /// first share of the tense-to-panic span, down to -0.5 at panic, then on to
        /// -1 at full stress.
        /// </summary>
        public static float StressCap(float stress, float tenseAt, float panicAt) {
            // Non-finite inputs fall back to stress 0 and limits 0.3 and 0.7, so a bad read gives
            // a full cap of 1 rather than NaN.
            if (float.IsNaN(stress) || float.IsInfinity(stress)) stress = 0f;
            if (float.IsNaN(tenseAt) || float.IsInfinity(tenseAt)) tenseAt = 0.3f;
            if (float.IsNaN(panicAt) || float.IsInfinity(panicAt)) panicAt = 0.7f;
            tenseAt = Clamp(tenseAt, 0f, 0.98f);
            // Panic is kept at least 0.01 above tense so the span below is never zero, and below 1
            // so the last division is never by zero.
            panicAt = Clamp(panicAt, tenseAt + 0.01f, 0.999f);
            if (stress <= tenseAt) return 1f;
            if (stress <= panicAt) {
                float a = (stress - tenseAt) / (panicAt - tenseAt);
                // With the defaults 0.3 and 0.7, the cap falls from 1 to 0 between stress 0.3 and
                // 0.4 (a = 0.25). At stress 0.35, a is 0.125 and the cap is 0.5.
                if (a <= GrinFade) return 1f - a / GrinFade;
                // Past the grin fade the cap goes from 0 down to -0.5 at panic. Example: stress
                // 0.55 gives a = 0.625 and a cap of -0.25.
                return MoodTense * ((a - GrinFade) / (1f - GrinFade));
            }
            // Past panic the cap goes from -0.5 to -1 at stress 1 and is clamped there. Stress
            // 0.85 with panic at 0.7 gives -0.75.
            return Clamp(MoodTense + MoodTense * ((stress - panicAt) / (1f - panicAt)), MoodPanic, 1f);
        }

        /// <summary>
        /// The listener's mood: the speaker's mood damped; a negative read is held no
        /// lower than the stress cap's negative side.
        /// </summary>
        public static float ListenerMood(float speakerMood, float stress, float tenseAt, float panicAt) {
            if (float.IsNaN(speakerMood) || float.IsInfinity(speakerMood)) speakerMood = 0f;
            float m = speakerMood * ListenerScale;
            // A positive or zero damped mood is never stress-capped.
            if (m >= 0f) return Clamp(m, -1f, 1f);
            // Only the cap's negative side counts, so a cap above 0 never lifts a sad listener
            // toward a smile.
            float cap = System.Math.Min(0f, StressCap(stress, tenseAt, panicAt));
            // Max keeps the listener no sadder than the cap allows. Example: speaker -1 damps to
            // -0.5; with a cap of -0.25 the listener reads -0.25.
            return Clamp(System.Math.Max(m, cap), -1f, 1f);
        }

        /// <summary>
        /// The held-line mood: the line's own read, capped to the stock mood when that
        /// is below FearFace, capped by the stress ceiling, then fear-limited.
        /// </summary>
        public static float HeldMood(float lineMood, float stockMood, float stress, float tenseAt, float panicAt) {
            if (float.IsNaN(lineMood)) lineMood = 0f;
            if (float.IsNaN(stockMood)) stockMood = 0f;
            float m = lineMood;
            // A stock read below FearFace pulls the line mood down to it, so a cheerful line
            // cannot override a clearly scared idle face.
            if (stockMood < FearFace && m > stockMood) m = stockMood;
            float cap = StressCap(stress, tenseAt, panicAt);
            if (m > cap) m = cap;
            // The fear floor is applied last so it holds even after both caps.
            return LimitFear(m, stress);
        }

        /// <summary>
        /// The idle mood: the stock read capped by the stress ceiling, then fear-limited.
        /// </summary>
        public static float IdleMood(float stockMood, float stress, float tenseAt, float panicAt) {
            if (float.IsNaN(stockMood) || float.IsInfinity(stockMood)) stockMood = 0f;
            return LimitFear(System.Math.Min(stockMood, StressCap(stress, tenseAt, panicAt)), stress);
        }

        /// <summary>
        /// The face mood: the idle mood blended toward the held-line mood by the line's weight.
        /// </summary>
        public static float FaceMood(float lineMood, float lineWeight, float stockMood, float stress, float tenseAt, float panicAt) {
            float stock = IdleMood(stockMood, stress, tenseAt, panicAt);
            float held = HeldMood(lineMood, stockMood, stress, tenseAt, panicAt);
            // A line weight of 0 gives the idle mood, 1 the held mood, and 0.5 the midpoint.
            return Clamp(stock + (held - stock) * Clamp01(lineWeight), -1f, 1f);
        }

        /// <summary>Legacy name for IsCalmPhase.</summary>
        public static bool IsGoofyPhase(string p) { return IsCalmPhase(p); }

        /// <summary>True for the idle spellings and the prelaunch, orbit, coast and landed phases.</summary>
        public static bool IsCalmPhase(string p) {
            return p == "idle" || p == "goofy" || p == "calm" || p == "prelaunch" || p == "orbit" ||
                   p == "coast" || p == "landed";
        }

        /// <summary>Band index to its name.</summary>
        public static string BandName(int band) { return band >= 2 ? "panic" : (band == 1 ? "tense" : "calm"); }

        /// <summary>The larger-magnitude read of a pair (NaN-free inputs expected).</summary>
        public static float Stronger(float a, float b) { return System.Math.Abs(b) > System.Math.Abs(a) ? b : a; }

        /// <summary>Stock target blended toward the mood read: weight 0 stock, 1 the mood; a negative sign flips the mood.</summary>
        public static float Blend(float stock, float mood, float weight, float sign) {
            if (float.IsNaN(stock) || float.IsInfinity(stock)) stock = 0f;
            if (float.IsNaN(mood) || float.IsInfinity(mood)) mood = 0f;
            float t = Clamp01(weight);
            // Any negative sign mirrors the mood before the blend; a sign of 0 counts as positive.
            float m = Clamp(sign < 0 ? -mood : mood, -1f, 1f);
            return Clamp(stock + (m - stock) * t, -1f, 1f);
        }

        /// <summary>
        /// The weight raised toward 1 as stress moves from tense to panic. Only ever
        /// raises a weight, so a line at weight 1 reads unchanged.
        /// </summary>
        public static float StressWeight(float weight, float stress, float tenseAt, float panicAt) {
            weight = Clamp01(weight);
            // Bad limits return the weight unchanged instead of dividing by zero or a negative
            // span.
            if (float.IsNaN(stress) || float.IsNaN(tenseAt) || float.IsNaN(panicAt) || panicAt <= tenseAt) return weight;
            float t = Smooth01((stress - tenseAt) / (panicAt - tenseAt));
            // With tense 0.3 and panic 0.7, weight 0.4 at stress 0.5 gives t = 0.5 and a result of
            // 0.7.
            return weight + (1f - weight) * t;
        }

        /// <summary>
        /// Per-channel weight ramp: rises over the rise time while on and falls over the
        /// fall time while off, clamped to 0..1; a near-zero time steps at once.
        /// </summary>
        public static float Ramp(float w, bool on, float dt, float rise, float fall) {
            if (float.IsNaN(w) || float.IsInfinity(w)) w = 0f;
            if (float.IsNaN(dt) || dt < 0f) dt = 0f;
            float time = on ? rise : fall;
            // A time at or below OverrideEps takes a full step, jumping straight to 0 or 1 and
            // avoiding division by zero.
            float step = time <= OverrideEps ? 1f : dt / time;
            w = on ? w + step : w - step;
            return Clamp01(w);
        }

        /// <summary>
        /// Smoothstep S-curve over 0..1, clamped at both ends.
        /// </summary>
        public static float Smooth01(float t) {
            if (float.IsNaN(t) || t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Exponential approach of cur toward target, frame-rate independent
        /// (1 - e^(-rate*dt)); a bad target, step or rate holds the value.
        /// </summary>
        public static float Follow(float cur, float target, float dt, float rate) {
            if (float.IsNaN(cur) || float.IsInfinity(cur)) cur = 0f;
            if (float.IsNaN(target) || float.IsInfinity(target)) return cur;
            if (float.IsNaN(dt) || dt <= 0f || float.IsNaN(rate) || rate <= 0f) return cur;
            // k depends only on rate*dt, so two half frames reach the same point as one full
            // frame. Rate 12 over 0.1 s gives k of about 0.70.
            float k = 1f - (float)System.Math.Exp(-rate * dt);
            return cur + (target - cur) * k;
        }

        /// <summary>
        /// The point-emphasis accent from the throttle's motion: a fast and a slow
        /// smoothing of the opening; a rising opening reads positive, a steady or
        /// closing one reads zero. Clamped to 0..1.
        /// </summary>
        /// <param name="fast">The fast smoothing, updated in place.</param>
        /// <param name="slow">The slow smoothing, updated in place.</param>
        /// <param name="open">The settled throttle opening this frame.</param>
        /// <param name="dt">The frame's delta time.</param>
        public static float Accent(ref float fast, ref float slow, float open, float dt) {
            if (float.IsNaN(open)) open = 0f;
            fast = Follow(fast, open, dt, 12f);
            slow = Follow(slow, open, dt, 1.6f);
            // The fast track leads the slow one only while the opening rises. A gap of 0.4 or more
            // saturates to 1.
            float a = (fast - slow) * 2.5f;
            return a < 0f ? 0f : (a > 1f ? 1f : a);
        }

        /// <summary>
        /// The listener nod over its period: a single sine hump, zero at both ends,
        /// never negative, and zero outside the period.
        /// </summary>
        public static float ListenerNod(float t, float dur) {
            // A bad duration or a time outside 0..dur returns 0, so the hump never repeats or goes
            // negative.
            if (float.IsNaN(t) || t < 0f || dur <= 0f || t > dur) return 0f;
            return (float)System.Math.Sin(System.Math.PI * t / dur);
        }

        /// <summary>Wraps an angle into -180..180 degrees, no revolutions.</summary>
        public static float WrapDeg(float a) {
            if (float.IsNaN(a) || float.IsInfinity(a)) return 0f;
            // The C# remainder keeps the sign of the dividend, so the result lies in -360..360
            // before folding. For example 190 becomes -170 and -540 becomes -180.
            a %= 360f;
            if (a > 180f) a -= 360f;
            else if (a < -180f) a += 360f;
            return a;
        }

        /// <summary>
        /// Clamps an angle to +-max after wrapping it into -180..180. A bad or negative
        /// limit holds a straight glance, and the limit never exceeds MaxTurnLimit.
        /// </summary>
        public static float ClampAngle(float a, float max) {
            // A negative or NaN limit becomes 0, which pins the angle to 0.
            if (float.IsNaN(max) || max < 0f) max = 0f;
            if (max > MaxTurnLimit) max = MaxTurnLimit;
            return Clamp(WrapDeg(a), -max, max);
        }

        /// <summary>
        /// The signed angle, -180..180 degrees with no clamp, from (fx,fy,fz) to (tx,ty,tz)
        /// around the axis (kx,ky,kz), per the right-hand rule, measured in the plane
        /// perpendicular to the axis; zero when the axis or either projected vector
        /// is degenerate.
        /// </summary>
        public static float SignedAngleAround(float kx, float ky, float kz, float fx, float fy, float fz, float tx, float ty, float tz) {
            float kl = (float)System.Math.Sqrt((double)(kx * kx + ky * ky + kz * kz));
            // The negated test also rejects a NaN length.
            if (!(kl > 1e-6f)) return 0f;
            kx /= kl;
            ky /= kl;
            kz /= kl;
            // Removing each vector's component along the unit axis leaves only the part that turns
            // around it.
            float fd = fx * kx + fy * ky + fz * kz;
            fx -= fd * kx;
            fy -= fd * ky;
            fz -= fd * kz;
            float td = tx * kx + ty * ky + tz * kz;
            tx -= td * kx;
            ty -= td * ky;
            tz -= td * kz;
            float fl = (float)System.Math.Sqrt((double)(fx * fx + fy * fy + fz * fz));
            float tl = (float)System.Math.Sqrt((double)(tx * tx + ty * ty + tz * tz));
            // A vector lying along the axis has no direction in the plane, so 0 is returned.
            if (!(fl > 1e-5f) || !(tl > 1e-5f)) return 0f;
            float cx = fy * tz - fz * ty;
            float cy = fz * tx - fx * tz;
            float cz = fx * ty - fy * tx;
            // The cross product's component along the axis gives the sine's sign by the right-hand
            // rule. Atan2 of sine and cosine then covers the full -180..180 without normalizing.
            float sn = cx * kx + cy * ky + cz * kz;
            float cs = fx * tx + fy * ty + fz * tz;
            return (float)(System.Math.Atan2(sn, cs) * 180.0 / System.Math.PI);
        }

        /// <summary>
        /// A turn's effective target: the angle clamped to the limit first, then
        /// scaled by the 0..1 scale.
        /// </summary>
        public static float TurnTarget(float angleDeg, float maxDeg, float scale) {
            // Clamping before scaling means a scale of 0.5 with a limit of 60 never exceeds 30.
            return ClampAngle(angleDeg, maxDeg) * Clamp01(scale);
        }

        /// <summary>One rounded axis to the integer pose index, kept in 0..2.</summary>
        public static int AxisIndex(float axis) {
            if (float.IsNaN(axis)) return 1;
            // Math.Round on a double rounds to even, so 0.5 gives 0 and 1.5 gives 2. NaN maps to
            // the middle index 1.
            int r = (int)System.Math.Round(axis);
            return r < 0 ? 0 : (r > 2 ? 2 : r);
        }

        /// <summary>The tester's Mood slider: a sine through -1..1 over a four-second loop.</summary>
        public static float TestMood(float t) {
            if (float.IsNaN(t)) return 0f;
            return (float)System.Math.Sin(t * 2.0 * System.Math.PI / 4.0);
        }

        /// <summary>The tester's Yaw slider: a sine to max over a three-second loop, capped at the limit.</summary>
        public static float TestYaw(float t, float max) {
            if (float.IsNaN(t)) return 0f;
            return ClampAngle((float)System.Math.Sin(t * 2.0 * System.Math.PI / 3.0) * max, max);
        }

        /// <summary>True when the read value is within a small tolerance of the written one.</summary>
        public static bool OverrideHeld(float read, float written) {
            if (float.IsNaN(read) || float.IsNaN(written)) return false;
            return System.Math.Abs(read - written) <= OverrideEps;
        }

        /// <summary>Clamps to 0..1, NaN to 0.</summary>
        public static float Clamp01(float v) {
            if (float.IsNaN(v)) return 0f;
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        /// <summary>Clamps into lo..hi; NaN goes to the value nearest 0 inside the range.</summary>
        public static float Clamp(float v, float lo, float hi) {
            // A NaN value lands on 0 when the range contains 0, otherwise on the range end nearest
            // 0.
            if (float.IsNaN(v)) return lo > 0f ? lo : (hi < 0 ? hi : 0f);
            return v < lo ? lo : (v > hi ? hi : v);
        }
    }
}
