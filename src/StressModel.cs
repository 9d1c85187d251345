using System;

namespace Veldalix
{
    public class StressModel
    {
        // Indices are stable: dashboard, logs and reports depend on the order.
        public const int Spin = 0, GForce = 1, Q = 2, Ground = 3, Heat = 4, Plasma = 5, Fuel = 6, Impulse = 7, Rover = 8, Eva = 9, Count = 10;

        public static readonly string[] Names = { "spin", "gforce", "q", "ground", "heat", "plasma", "fuel", "impulse", "rover", "eva" };

        // Loss of control is a fact, reported separately from the strain.
        public const float LossOfControlSpin = 0.9f;
        /// <summary>
        /// Seconds of continuous spin at or above LossOfControlSpin.
        /// </summary>
        public const float LossOfControlTime = 2f;

        public float raw, stress;                       // 0..1
        public float gF, gStrain;                       // smoothed g / crew strain
        public float plasma, plasmaRaw;                 // ionisation facet
        public double qv;                               // dynamic pressure x speed
        public float impulse;                           // 0..1, recently absorbed impact
        public float warmupLeft;                        // cold window after a reset
        float evaSettleLeft;                            // EVA landing persistence
        public float motionQuietLeft;                   // while > 0, impulses and g/spin are ignored
        public float belowTimer;
        public float lossOfControlTime;
        public readonly float[] comp = new float[Count];
        public readonly float[] weight = new float[Count];

        // Fast components drive an explicit fast lane through the attack; the
        // remainder stay on the slow lane.
        readonly float[] fastComp = new float[Count];

        // Ramp bounds that turn Q x speed into a 0..1 ionisation score.
        public double qvMin = 500.0, qvMax = 2500.0;
        public double tempForBlackout = 1100.0;          // shock temperature needed for blackout
        public double densityForBlackout = 5.0e-5;   // kg/m3, atmosphere density needed for blackout

        public Tuning tu;

        public StressModel(Tuning tuning)
        {
            this.tu = tuning ?? new Tuning();
            ResetAll();
        }

        public void ResetAll()
        {
            for (int i = 0; i < Count; i++) comp[i] = 0f;
            // Clears every filter state, then reopens the warm-up window.
            raw = stress = gF = gStrain = plasma = plasmaRaw = impulse = belowTimer = motionQuietLeft = 0f;
            lossOfControlTime = 0f;
            evaSettleLeft = 0f;
            qv = 0;
            warmupLeft = tu.warmup;
        }

        public void StartWarmup()
        {
            warmupLeft = tu.warmup;
            gF = 0f;
        }

        public void QuietMotion(float seconds)
        {
            // Can only extend the quiet window, never shorten it.
            if (seconds > motionQuietLeft) motionQuietLeft = seconds;
        }

        public void EndQuietMotion()
        {
            motionQuietLeft = 0f;
        }

        // Add an impact impulse without bypassing an active quiet-motion guard.
        // Critical callers may override the guard.
        public void AddImpulse(float x, bool critical = false)
        {
            if (x <= 0f || float.IsNaN(x)) return;
            if (motionQuietLeft > 0f && !critical) return;
            // Impulses add up and saturate at 1.
            impulse = DcMath.Clamp01(impulse + x);
        }

        /// <summary>
        /// Facets combine like independent odds: 1 minus the product of (1 - weight x value).
        /// Example: two facets at 0.5 give 0.75.
        /// </summary>
        public static float Combine(float[] c, float[] w)
        {
            double survive = 1.0;
            for (int i = 0; i < c.Length && i < w.Length; i++)
            {
                double contribution = DcMath.Clamp01(w[i]) * DcMath.Clamp01(c[i]);
                survive *= 1.0 - contribution;
            }
            return DcMath.Clamp01((float)(1.0 - survive));
        }

        // Atmospheric entry is ONE envelope with ONE severity: spin, g, Q, heat and plasma
        // are read off the worst of them, everything else keeps the independent product.
        public static float CombineReentry(float[] c, float[] w)
        {
            float env = 0f;
            double prod = 1.0;
            for (int i = 0; i < c.Length && i < w.Length; i++)
            {
                float x = DcMath.Clamp01(w[i]) * DcMath.Clamp01(c[i]);
                if (i == Spin || i == GForce || i == Q || i == Heat || i == Plasma) env = Math.Max(env, x);
                else prod *= 1.0 - x;
            }
            // Entry facets take the worst one instead of compounding. Example: heat 0.6 with
            // plasma 0.6 and fuel 0.5 gives 1 - 0.4 * 0.5 = 0.8.
            return DcMath.Clamp01((float)(1.0 - (1.0 - env) * prod));
        }

        // Ground approach: descent speed, scaled by how soon touchdown comes at that speed.
        public static float GroundComponent(bool landed, double vs, double h, Tuning tu)
        {
            // Climbing, being landed, or being at or above groundMaxH all score 0.
            if (landed || vs >= 0.0 || h >= tu.groundMaxH) return 0f;
            // The 0.1 m/s floor keeps the time to touchdown finite.
            double ttTouch = h / Math.Max(-vs, 0.1);
            return DcMath.Ramp(-vs, tu.groundVsLo, tu.groundVsHi)
                 * (float)Math.Sqrt((double)DcMath.Ramp(tu.groundTti - ttTouch, 0.0, tu.groundTtiSpan));
        }

        // Ground vehicle stress: speed on rough ground, time in the air, or tilt,
        // whichever is worst.
        public static float RoverComponent(float speed, float roughness,
            float airTime, float tiltDeg, Tuning tu)
        {
            float s = DcMath.Ramp(speed, tu.roverSpeedLo, tu.roverSpeedHi)
                    * DcMath.Ramp(roughness, tu.roverRoughLo, tu.roverRoughHi);
            float af = DcMath.Ramp(airTime, tu.roverAirTimeLo, tu.roverAirTimeHi);
            float t = DcMath.Ramp(tiltDeg, tu.roverTiltLo, tu.roverTiltHi);
            return DcMath.Clamp01(Math.Max(s, Math.Max(af, t)));
        }

        // Docking contact impulse, ramped on relative speed between soft and hard.
        public static float DockImpulse(float relSpeed, float soft, float hard, float impulseMax)
        {
            // Reversed bounds are swapped, so the ramp always rises with speed.
            if (hard < soft) { float t = soft; soft = hard; hard = t; }
            return Math.Max(0f, impulseMax) * DcMath.Ramp(relSpeed, soft, hard);
        }

        // EVA facet: low propellant while thrusting, or low EC far from the crew vessel.
        public static float EvaComponent(double propFrac, bool thrusting,
            double ecFrac, double crewDist, float lowProp, float lowEC, float farDist)
        {
            float p = thrusting ? DcMath.Ramp(lowProp - propFrac, 0.0, lowProp) : 0f;
            // The EC facet needs both low charge and distance from the crew vessel beyond farDist.
            float e = ecFrac < lowEC && crewDist > farDist
                ? DcMath.Ramp(lowEC - ecFrac, 0.0, lowEC) : 0f;
            return DcMath.Clamp01(Math.Max(p, e));
        }

        public static bool RealFailure(double heatRatio, float heatHi, bool engineOut, float lossOfControlTime)
        {
            // Named facets that can end a scenario on their own.
            return heatRatio >= heatHi || engineOut || lossOfControlTime >= LossOfControlTime;
        }

        public void Tick(ref FlightSample s, float dt)
        {
            if (dt <= 0 || float.IsNaN(dt)) return;
            // Clamping dt to 0.5 s stops one long frame from charging the filters at once.
            if (dt > 0.5f) dt = 0.5f;   // a single huge frame must not fake a spike

            // A ragdoll refreshes the settle timer every frame, so grounding outlasts the ragdoll
            // by evaSettleTime.
            if (s.eva && s.evaRagdoll) evaSettleLeft = tu.evaSettleTime;
            else if (evaSettleLeft > 0f) evaSettleLeft -= dt;
            // Held through ragdoll, grounding and a short landing window.
            bool evaOnGround = s.eva && (s.evaRagdoll || s.landed || evaSettleLeft > 0f);
            // On EVA the spin and g weights are 0 while grounded and scaled by evaSpinWeight
            // otherwise. Vessels keep full weights.
            float ragdoll = s.eva ? (evaOnGround ? 0f : tu.evaSpinWeight) : 1f;
            weight[Spin] = s.eva ? tu.wSpin * ragdoll : tu.wSpin;
            weight[GForce] = tu.wG * ragdoll;
            weight[Q] = tu.wQ;
            weight[Ground] = tu.wGround;
            weight[Heat] = tu.wHeat;
            weight[Plasma] = tu.wPlasma;
            weight[Fuel] = tu.wFuel;
            weight[Impulse] = tu.wImpulse;
            weight[Rover] = tu.wRover;
            weight[Eva] = tu.wEva;

            if (warmupLeft > 0f) warmupLeft -= dt;
            if (motionQuietLeft > 0f) motionQuietLeft -= dt;
            // Packed vessels, warm-up and quiet motion blank the motion facets and the g filter.
            bool skip = s.packed || warmupLeft > 0f || motionQuietLeft > 0f;
            if (skip) gF = 0f;
            else gF += ((float)s.g - gF) * DcMath.ExpAlpha(dt, tu.gTau);
            gF = DcMath.Finite(gF);

            comp[Spin]   = skip ? 0f : DcMath.Smooth(s.omega, tu.spinLo, tu.spinHi);
            comp[GForce] = skip ? 0f : DcMath.Ramp(gF, tu.gLo, tu.gHi);
            // Q, ground, heat and fuel are not gated by skip.
            comp[Q]      = DcMath.Ramp(s.qKPa, tu.qLo, tu.qHi);
            comp[Ground] = GroundComponent(s.landed, s.vs, s.h, tu);
            comp[Heat]   = DcMath.Ramp(s.heatRatio, tu.heatLo, tu.heatHi);
            comp[Fuel]   = !s.eva && s.throttle > tu.fuelThrottle && !s.landed
                ? DcMath.Ramp(tu.fuelLow - s.fuelFrac, 0.0, tu.fuelLow) : 0f;
            comp[Rover] = s.rover && !skip ? RoverComponent(
                (float)s.srfSpeed, s.roverRough, s.roverAirTime, s.roverTilt, tu) : 0f;
            comp[Eva] = s.eva && !s.packed ? EvaComponent(
                s.evaPropFrac, s.evaThrusting, s.evaEcFrac, s.crewDist,
                tu.evaLowProp, tu.evaLowEC, tu.evaFarDist) : 0f;
            // Any frame below LossOfControlSpin resets the timer, so the time must be continuous.
            lossOfControlTime = (comp[Spin] >= LossOfControlSpin) ? lossOfControlTime + dt : 0f;

            // Q x speed drives the ionisation score, only once shock temperature and air
            // density are both high enough.
            qv = DcMath.Finite(s.qKPa * s.srfSpeed);
            float plasmaRaw = s.shockTemp >= tempForBlackout && s.atmDensity >= densityForBlackout
                ? DcMath.Ramp(qv, qvMin, qvMax) : 0f;
            // The game's own plasma flag forces full ionisation, whatever the thresholds say.
            if (s.inPlasmaStock) plasmaRaw = 1f;
            this.plasmaRaw = plasmaRaw;
            plasma += (plasmaRaw - plasma) * DcMath.ExpAlpha(dt, tu.plasmaTau);
            comp[Plasma] = DcMath.Clamp01(plasma);

            impulse *= (float)Math.Exp(-dt / Math.Max(tu.impulseTau, 0.01f));
            // Quiet motion is not part of this gate: AddImpulse already refuses impulses during
            // it.
            bool skipI = s.packed || warmupLeft > 0f;
            // The impulse facet is vehicle-grade: an EVA kerbal does not score it.
            comp[Impulse] = skipI || s.eva ? 0f : impulse;

            // Exact, case-sensitive comparison with the phase name.
            raw = s.classifiedPhase == "reentry" ? CombineReentry(comp, weight) : Combine(comp, weight);

            // Impacts and ground approach ride the fast lane.
            for (int i = 0; i < fastComp.Length; i++)
                fastComp[i] = i == Impulse || i == Ground ? comp[i] : 0f;
            // Only impulse and ground enter the fast lane; every other facet is zeroed there.
            float fast = Combine(fastComp, weight);

            // Attack at once; decay only after raw has stayed below for the hold time.
            if (raw > stress)
            {
                belowTimer = 0f;
                stress += (raw - stress) * DcMath.ExpAlpha(dt, tu.attackTau);
                // The fast lane can only push stress further up, never pull it down.
                if (fast > stress)
                    stress += (fast - stress) * DcMath.ExpAlpha(dt, tu.fastAttackTau);
            }
            else
            {
                belowTimer += dt;
                // Decay starts only after raw has stayed at or below stress for holdTime. Any rise
                // resets the timer.
                if (belowTimer >= tu.holdTime)
                    stress += (raw - stress) * DcMath.ExpAlpha(dt, tu.decayTau);
            }
            stress = DcMath.Clamp01(stress);

            // Crew strain from sustained g. Asymmetric: load arrives faster than it leaves.
            float gRaw = skip ? 0f : DcMath.Ramp(gF, tu.gStrainLo, tu.gStrainHi);
            // Separate attack and decay constants let load arrive and fade at different rates.
            float tau = gRaw > gStrain ? tu.gStrainAttack : tu.gStrainDecay;
            gStrain = DcMath.Clamp01(gStrain + (gRaw - gStrain) * DcMath.ExpAlpha(dt, tau));
        }
    }
}
