/*
 * Holds every tunable constant as a public float field whose initializer is also its default, and
 * repairs a possibly bad set of values in place through Sanitize. Sanitize first uses reflection
 * to reset any float field that is NaN, infinite, beyond ±1e6, or negative (unless named in
 * SignedFields) to the value a fresh instance holds. It then enforces lo/hi orderings through
 * FixPair and clamps single fields to fixed ranges or to 0/1 flags. The reset pass runs first, so
 * the later pair checks and clamps only see finite numbers.
 */
using System;
using System.Reflection;

namespace Veldalix
{
    /// <summary>Every tunable constant.</summary>
    public class Tuning
    {
        /// <summary>
        /// Sanitize builds a fresh instance with this constructor to read defaults, so the field
        /// initializers are the only source of fallback values; work added here would also run on
        /// every Sanitize call.
        /// </summary>
        public Tuning()
        {
        }

        /// <summary>
        /// Being const, this is static and is never touched by the reflection pass in Sanitize,
        /// which only reads public instance fields.
        /// </summary>
        public const int CurrentVersion = 19;

        // Fields allowed to hold negative values.
        public static readonly string[] SignedFields = { "faceExpressionSign" };

        /// <summary>
        /// Each entry is spelled exactly like a field declared below; as a static readonly array it
        /// is invisible to the instance-field scan in Sanitize.
        /// </summary>
        public static readonly string[] ChangedInV3 = { "stationMcFactor", "intercomInterval", "intercomClickVolume", "descentMaxH", "descentSlow", "descentFast" };

        /// <summary>
        /// Sanitize keeps spinHi above spinLo, and likewise for the gLo/gHi, qLo/qHi,
        /// groundVsLo/groundVsHi and heatLo/heatHi pairs below.
        /// </summary>
        public float spinLo = 1.0f; public float spinHi = 5.0f; public float wSpin = 1.0f;
        public float gLo = 2.5f; public float gHi = 8.0f; public float gTau = 0.15f; public float gClamp = 20f; public float wG = 0.85f;
        public float qLo = 15f; public float qHi = 45f; public float wQ = 0.6f;
        public float groundMaxH = 5000; public float groundVsLo = 6f; public float groundVsHi = 40f; public float groundTti = 25f; public float groundTtiSpan = 22f; public float wGround = 0.9f;
        public float heatLo = 0.55f; public float heatHi = 0.92f; public float wHeat = 0.8f; public float wPlasma = 0.35f;
        public float fuelThrottle = 0.05f; public float fuelLow = 0.1f; public float wFuel = 0.4f;
        public float impulseTau = 4f; public float impulseStage = 0.2f; public float impulseLiftoff = 0.25f; public float impulsePartDie = 0.4f; public float wImpulse = 1.0f;
        public float warmup = 3f; public float attackTau = 3f; public float fastAttackTau = 0.35f; public float decayTau = 9f; public float holdTime = 1.5f;
        public float gStrainLo = 3f; public float gStrainHi = 9f; public float gStrainAttack = 0.2f; public float gStrainDecay = 1.0f;
        public float gateFadeTime = 0.3f;
        /// <summary>
        /// Sanitize keeps reopenDelayMax above reopenDelayMin.
        /// </summary>
        public float reopenDelayMin = 3f; public float reopenDelayMax = 8f;
        public float warpEndPingDelay = 1f; public float warpEndHoldoff = 3f;
        public float warpPingCooldown = 15f;
        /// <summary>
        /// dockApproachDist is paired with dockRearmDist by Sanitize, which keeps the rearm
        /// distance strictly larger (defaults 50 and 100).
        /// </summary>
        public float dockApproachDist = 50; public float dockApproachSpeed = 2; public float dockApproachHold = 1;
        public float dockRearmDist = 100;
        public float dockGuardDist = 3; public float dockQuietTime = 2; public float dockClosingRate = 0.05f; public float dockGuardMax = 5;
        public float dockIntentBase = 0.3f; public float dockIntentAngle = 45;
        public float dockChatHold = 240;
        public float evaRateFactor = 1.6f;
        public float warpRateGain = 0.4f; public float warpRateMax = 2.5f; public float warpPitchGain = 0.04f; public float warpPitchMax = 1.18f;
        public float stationRateFactor = 0.5f;
        public float stationMcFactor = 1f;
        public float stationCalmBias = 0.6f;
        public float stationPingFactor = 2f;
        public float stationMcMin = 60f;
        /// <summary>
        /// Sanitize clamps both station values to 15..180 and then raises the max to at least the
        /// min; e.g. min 200, max 20 become 180 and 180.
        /// </summary>
        public float stationMcMax = 60f;
        /// <summary>
        /// Several fields share one declaration here; the reflection scan still sees each of them
        /// as a separate float field.
        /// </summary>
        public float intercomInterval = 60f, intercomStationBoost = 1f, intercomQuietBoost = 1f;
        public float intercomStressMin = 25f, intercomStressPeak = 0.6f;
        /// <summary>
        /// Sanitize keeps intercomAbortStress strictly above intercomMaxStress (defaults 0.7 and
        /// 0.78).
        /// </summary>
        public float intercomMaxStress = 0.7f, intercomAbortStress = 0.78f;
        public float quietCoastStress = 0.1f; public float quietCoastTime = 60f;
        public float intercomHp = 100f, intercomLp = 8000f;
        public float intercomClickVolume = 0.9f;
        public float intercomGapMin = 0.25f, intercomGapMax = 0.9f;
        public float intercomRoomAtten = 600, intercomReverbAtten = 200, intercomReflAtten = 400, intercomDecay = 0.4f;
        public float intercomMinPitchGap = 0.05f;
        public float plasmaTau = 0.5f;
        public float blackoutEnter = 0.35f, blackoutEnterTime = 1.0f, blackoutDeep = 0.65f;
        public float blackoutExit = 0.2f;
        public float staticExitTime = 1.5f, blackoutExitTime = 2f;
        public float blackoutMinDuration = 3f;
        public float staticMin = 2.5f, staticMax = 4f, staticRampTime = 1.5f, staticFadeOut = 0.6f;
        public float crackleMin = 0.2f, crackleMax = 0.7f;
        public float chopMin = 0.3f, chopMax = 0.8f;
        public float staticExtraDistortion = 0.3f;
        /// <summary>
        /// crewStressSemitones has no initializer, so its default and its fallback value are 0.
        /// </summary>
        public float crewStressSemitones, reliefHoldoff = 8f;
        public float tQuiet = 60f, tManic = 1.0f, quietBand = 0.15f, burstBand = 0.6f;
        public float crewPitchMax = 1.12f;
        public float truncStart = 0.85f;
        public float truncMinFrac = 0.8f;
        public float overlapMax = 0.35f;
        public float crewPlaybackSpeed = 1.0f;
        public float crewGritMix = 1.0f;
        public float crewWobbleMix = 1.0f;
        public float mcTenseLo = 0.2f, mcTenseHi = 0.45f;
        public float crewLpCalm = 4000f, crewLpStress = 3200f, crewLpMin = 1400f;
        public float crewHp = 300f;
        public float controlHp = 350f, controlLp = 2800f, controlDistortion = 0.3f;
        public float controlBedVolume = 0.12f;
        public float pingOrbit = 40f, pingFlying = 25f, pingLanded = 90f;
        public float pingVolume = 0.5f;
        public float mouthOpenDeg = 18f, mouthAxis = 2f;
        public float mouthPortraitAlternate = 1f;
        public float headTurnMaxDeg = 25f;
        public float headTurnAxis = 1f;
        /// <summary>
        /// Like headNodInvert, this starts at 0; Sanitize turns it into a 0/1 flag, treating 0.5 or
        /// more as 1.
        /// </summary>
        public float headTurnInvert;
        public float headTurnSpeed = 4f;
        public float headNodDeg = 4f;
        public float headNodInvert;
        public float mouthLead = 0.06f;
        public float faceWeight = 0.8f;
        /// <summary>
        /// This is the only signed field; Sanitize lets a negative value through the reset pass and
        /// then collapses it to -1 or 1, with 0 becoming 1.
        /// </summary>
        public float faceExpressionSign = 1f;
        public float mouthGain = 6f;
        public float mouthGate = 0.02f, mouthAttack = 0.03f, mouthRelease = 0.1f;
        public float descentMaxH = 500, descentVsMin = 2f, descentVsSpan = 40f;
        /// <summary>
        /// Sanitize floors descentFast at 0.1.
        /// </summary>
        public float descentSlow = 5f, descentFast = 1.5f;
        public float descentVolLo = 0.25f, descentVolHi = 0.5f;
        public float descentPitchHi = 1.15f;
        public float stageCooldown = 0.4f, stageVolume = 0.8f, landingDebounce = 6f;
        public float touchdownDelay = 1.5f;
        /// <summary>
        /// Sanitize keeps dockCloseExit strictly above dockCloseDist (defaults 30 and 40).
        /// </summary>
        public float dockCloseDist = 30f, dockCloseExit = 40f;
        /// <summary>
        /// After the pair check, Sanitize raises dockCloseMin to at least 3.
        /// </summary>
        public float dockCloseMin = 8f, dockCloseMax = 15f, dockTenseClosing = 0.4f;
        public float dockCalloutLen = 1.2f;
        public float calloutCooldown = 1.5f;
        public float chuteGroupCooldown = 5f, chuteFullMinGap = 3f, chutePollInterval = 0.25f;
        public float calloutHoldPad = 0.3f;
        public float throttleFullAt = 0.98f, throttleCutAt = 0.05f;
        public float throttleMinGap = 5f;
        public float genderPitchFemale = 1.06f, genderPitchMale = 0.96f;
        /// <summary>
        /// Sanitize turns launchCap into a 0/1 flag with a 0.5 threshold.
        /// </summary>
        public float launchCap = 1f, launchCapAlt = 10000f;
        public float panicMinGap = 8f, panicCooldown = 45f, screamCooldown = 60f, speakerCooldown = 8f;
        public float talkBurst = 4f, talkPerMinute = 8f;
        public float panicEscTau = 40f, panicEscStep = 0.04f, panicEscCap = 0.16f;
        public float evaSettleTime = 3f;
        public float evaSpinWeight = 0.3f;
        public float wEva = 0.4f;
        public float evaLowProp = 0.15f, evaLowEC = 0.1f, evaFarDist = 200f;
        public float wRover = 0.7f;
        public float roverSpeedLo = 5f, roverSpeedHi = 25f;
        public float roverRoughLo = 0.5f, roverRoughHi = 3f;
        public float roverAirTimeLo = 0.3f, roverAirTimeHi = 1.5f;
        public float roverTiltLo = 25f, roverTiltHi = 45f;
        public float dockSoftSpeed = 0.2f, dockHardSpeed = 0.5f, impulseDockHard = 0.35f;
        public float signalStaticMax = 0.6f;
        public float signalRangeFullKm = 500f, signalRangeZeroKm = 2500f;
        public float signalPollSec = 1f, signalHoldTime = 5f;
        public float planRateSec = 90f, burnWarnSec = 60f;
        public float radioKeyVolume = 0.7f;
        public float lightDelayMax = 10f;
        public float alarmVolume = 0.12f, alarmFadeIn = 2.5f, alarmFadeOut = 3f;
        public float alarmHold = 4f, alarmStress = 0.9f;
        public float causeRepeatGap = 45f, calmRepeatGap = 600f;
        public float blackoutIntercomMaxStress = 0.9f, blackoutIntercomFirst = 4f, blackoutIntercomGap = 30f;
        public float traitPreference = 0.35f;
        public float personaPreference = 0.4f;
        /// <summary>
        /// Sanitize clamps powerLowFrac to 0..0.9 and powerOkFrac to 0..1, then keeps the ok
        /// fraction above the low one.
        /// </summary>
        public float powerLowFrac = 0.1f, powerOkFrac = 0.25f, powerMinMax = 5f;
        public float scienceCooldown = 30f, scienceTopicCooldown = 60f, soiCooldown = 60f;
        public float partLostWindow = 1.5f, partLostCooldown = 20f;
        public float signalHold = 3f, signalCooldown = 45f;
        public float crewLostDelay = 3f, somberTime = 180f;
        public float eventMaxAge = 600f;
        public float hailInterval = 120f;
        public float dataBeepGap = 12f, dataBeepMax = 4f;
        public float portraitRefresh = 1f;
        public float evaExertRise = 20f, evaExertFall = 30f;
        public float evaBreathRate = 1.4f;
        public float evaBreathGain = 1.5f;
        /// <summary>
        /// Sanitize clamps both relay distances and keeps the zero-signal distance above the
        /// full-signal one.
        /// </summary>
        public float evaRelayFullKm = 1f, evaRelayZeroKm = 2.3f; // distance attenuation
        /// <summary>
        /// Sanitize caps probeSleepFrac at probeDrowsyFrac after clamping both.
        /// </summary>
        public float probeCrewShare = 0.35f, probeDrowsyFrac = 0.15f, probeSleepFrac = 0.03f;
        public float probeRateFactor = 1f;
        public float probeBeepPitchMax = 1.35f;
        public float evaFallCooldown = 45f, evaFallSettle = 1.5f, evaFallMaxWait = 12f;
        public float thudMinAir = 0.6f, thudMinSpeed = 1.5f, thudHardSpeed = 8f;
        public float probeCalloutMcChance = 0.35f, probeCalloutMcGap = 20f;
        public float sayAgainSignal = 0.35f, sayAgainChance = 0.35f, sayAgainCooldown = 120f;
        public float stepLengthWalk = 0.35f, stepLengthRun = 0.6f;
        public float stepMinGap = 0.12f, stepMinGapBound = 0.6f;
        public float stepAnimOffset = 0f;
        public float mouthInvert = 0f;
        /// <summary>
        /// Sanitize clamps each rover moment value to its own range, e.g. roverIdleSec to 30..7200.
        /// </summary>
        public float roverFastSpeed = 8f, roverFastSec = 5f, roverAirSec = 0.7f, roverTiltDeg = 30f, roverIdleSec = 600f, roverMomentCooldown = 180f;

        /// <summary>Keeps every field finite and within sane bounds: no NaN/infinity, no negative rate or volume (signed offsets excepted), no inverted pair left with lo above hi.</summary>
        public void Sanitize()
        {
            // Fresh instance whose field initializers supply the per-field fallback values for the
            // reset pass below.
            Tuning defaults = new Tuning();
            // Public | Instance picks up the float fields but not the const or the static arrays,
            // so those are never reset.
            FieldInfo[] fields = typeof(Tuning).GetFields(BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < fields.Length; i++)
            {
                // A non-float field is skipped here, so it gets no reset to its default.
                if (fields[i].FieldType != typeof(float)) continue;
                float v = (float)fields[i].GetValue(this);
                // Linear search by name; the list is one entry long, so the cost per field is
                // small.
                bool signed = System.Array.IndexOf(SignedFields, fields[i].Name) >= 0;
                // A bad value is replaced by the same field read from the defaults instance, not
                // by a clamped value. For example, NaN or -2 in spinHi becomes 5, and 2e6 in
                // intercomLp becomes 8000. The ±1e6 bound also rejects huge positive values for
                // every field.
                if (float.IsNaN(v) || float.IsInfinity(v) || (!signed && v < 0) || v > 1e6f || v < -1e6f) fields[i].SetValue(this, fields[i].GetValue(defaults));
            }
            // The pair checks run after the reset pass so they never compare NaN. FixPair only
            // moves the high value; for example, spinLo 5 and spinHi 3 end as 5 and 5.001.
            FixPair(ref spinLo, ref spinHi);
            FixPair(ref gLo, ref gHi);
            FixPair(ref qLo, ref qHi);
            FixPair(ref groundVsLo, ref groundVsHi);
            FixPair(ref heatLo, ref heatHi);
            FixPair(ref gStrainLo, ref gStrainHi);
            FixPair(ref staticMin, ref staticMax);
            FixPair(ref crackleMin, ref crackleMax);
            FixPair(ref chopMin, ref chopMax);
            FixPair(ref reopenDelayMin, ref reopenDelayMax);
            FixPair(ref mcTenseLo, ref mcTenseHi);
            FixPair(ref intercomGapMin, ref intercomGapMax);
            FixPair(ref intercomMaxStress, ref intercomAbortStress);
            // These two differently named distances are ordered as a pair, so the rearm distance
            // always ends above the approach distance.
            FixPair(ref dockApproachDist, ref dockRearmDist);
            FixPair(ref dockCloseMin, ref dockCloseMax);
            FixPair(ref dockCloseDist, ref dockCloseExit);
            FixPair(ref descentVolLo, ref descentVolHi);
            // The min is clamped first so that the max clamp on the next line can use it as its
            // floor.
            stationMcMin = DcMath.Clamp(stationMcMin, 15f, 180f);
            stationMcMax = Math.Max(stationMcMin, DcMath.Clamp(stationMcMax, 15f, 180f));
            // This floor runs after the dockCloseMin/dockCloseMax pair check, so that check does
            // not see the raised value.
            if (dockCloseMin < 3f) dockCloseMin = 3f;
            crewStressSemitones = DcMath.Clamp(DcMath.Finite(crewStressSemitones), 0f, 12f);
            // The lower bound equals the field's default, so a value below 1.12 is raised to 1.12.
            crewPitchMax = DcMath.Clamp(DcMath.Finite(crewPitchMax), 1.12f, 2f);
            crewPlaybackSpeed = DcMath.Clamp(DcMath.Finite(crewPlaybackSpeed), 0.75f, 1.25f);
            crewGritMix = DcMath.Clamp(DcMath.Finite(crewGritMix), 0f, 2f);
            crewWobbleMix = DcMath.Clamp(DcMath.Finite(crewWobbleMix), 0f, 2f);
            crewLpCalm = DcMath.Clamp(DcMath.Finite(crewLpCalm), 1800f, 8000f);
            truncStart = DcMath.Clamp01(truncStart);
            // The truncation fraction keeps a floor of 0.2, whereas truncStart may go down to 0.
            truncMinFrac = DcMath.Clamp(truncMinFrac, 0.2f, 1f);
            overlapMax = DcMath.Clamp01(overlapMax);
            stationMcFactor = DcMath.Clamp01(stationMcFactor);
            intercomInterval = DcMath.Clamp(intercomInterval, 10f, 3600f);
            if (intercomRoomAtten > 10000f) intercomRoomAtten = 10000f;
            if (intercomReverbAtten > 10000f) intercomReverbAtten = 10000f;
            if (intercomReflAtten > 10000f) intercomReflAtten = 10000f;
            intercomDecay = DcMath.Clamp(intercomDecay, 0.1f, 20f);
            intercomMinPitchGap = DcMath.Clamp(intercomMinPitchGap, 0f, 0.3f);
            intercomStressMin = DcMath.Clamp(intercomStressMin, 5f, 3600f);
            intercomStressPeak = DcMath.Clamp(intercomStressPeak, 0.05f, 1f);
            if (stationRateFactor < 0.05f) stationRateFactor = 0.05f;
            evaRateFactor = DcMath.Clamp(evaRateFactor, 0.25f, 4f);
            warpRateGain = DcMath.Clamp(warpRateGain, 0f, 2f);
            warpRateMax = DcMath.Clamp(warpRateMax, 1f, 5f);
            warpPitchGain = DcMath.Clamp(warpPitchGain, 0f, 0.2f);
            warpPitchMax = DcMath.Clamp(warpPitchMax, 1f, 1.5f);
            if (stationPingFactor < 0.1f) stationPingFactor = 0.1f;
            if (intercomStationBoost < 0.1f) intercomStationBoost = 0.1f;
            if (intercomQuietBoost < 0.1f) intercomQuietBoost = 0.1f;
            stationCalmBias = DcMath.Clamp01(stationCalmBias);
            stationMcFactor = DcMath.Clamp01(stationMcFactor);
            tQuiet = DcMath.Clamp(tQuiet, 5f, 1800f);
            if (tManic < 0.2f) tManic = 0.2f;
            if (gateFadeTime > 0.45f) gateFadeTime = 0.45f;
            if (crackleMin < 0.05f) crackleMin = 0.05f;
            if (descentFast < 0.1f) descentFast = 0.1f;
            calloutHoldPad = DcMath.Clamp(calloutHoldPad, 0f, 2f);
            genderPitchFemale = DcMath.Clamp(DcMath.Finite(genderPitchFemale, 1.06f), 0.8f, 1.3f);
            genderPitchMale = DcMath.Clamp(DcMath.Finite(genderPitchMale, 0.96f), 0.8f, 1.3f);
            // Collapses launchCap to a flag: 0.7 becomes 1 and 0.3 becomes 0.
            launchCap = launchCap >= 0.5f ? 1f : 0f;
            // Panic and escalation bounds.
            panicMinGap = DcMath.Clamp(panicMinGap, 2f, 60f);
            panicCooldown = DcMath.Clamp(panicCooldown, 5f, 300f);
            screamCooldown = DcMath.Clamp(screamCooldown, 10f, 600f);
            speakerCooldown = DcMath.Clamp(speakerCooldown, 1f, 60f);
            talkBurst = DcMath.Clamp(talkBurst, 1f, 10f);
            talkPerMinute = DcMath.Clamp(talkPerMinute, 1f, 30f);
            panicEscTau = DcMath.Clamp(panicEscTau, 5f, 300f);
            planRateSec = DcMath.Clamp(planRateSec, 20f, 600f);
            burnWarnSec = DcMath.Clamp(burnWarnSec, 10f, 600f);
            alarmVolume = DcMath.Clamp(alarmVolume, 0f, 0.5f);
            lightDelayMax = DcMath.Clamp(lightDelayMax, 0f, 30f);
            alarmFadeIn = DcMath.Clamp(alarmFadeIn, 0.1f, 10f);
            alarmFadeOut = DcMath.Clamp(alarmFadeOut, 0.1f, 10f);
            alarmHold = DcMath.Clamp(alarmHold, 0f, 30f);
            alarmStress = DcMath.Clamp(alarmStress, 0f, 1f);
            causeRepeatGap = DcMath.Clamp(causeRepeatGap, 0f, 600f);
            calmRepeatGap = DcMath.Clamp(calmRepeatGap, 0f, 3600f);
            evaSettleTime = DcMath.Clamp(evaSettleTime, 0f, 30f);
            FixPair(ref dockSoftSpeed, ref dockHardSpeed);
            FixPair(ref roverSpeedLo, ref roverSpeedHi);
            FixPair(ref roverRoughLo, ref roverRoughHi);
            FixPair(ref roverAirTimeLo, ref roverAirTimeHi);
            FixPair(ref roverTiltLo, ref roverTiltHi);
            FixPair(ref signalRangeFullKm, ref signalRangeZeroKm);
            mouthOpenDeg = DcMath.Clamp(mouthOpenDeg, 0f, 45f);
            // Rounds mouthAxis to a whole index 0..2 with Math.Round's default to-even rule, so
            // 1.5 gives 2 and 0.5 gives 0.
            mouthAxis = DcMath.Clamp((float)Math.Round(mouthAxis), 0f, 2f);
            mouthInvert = mouthInvert >= 0.5f ? 1f : 0f;
            mouthPortraitAlternate = mouthPortraitAlternate >= 0.5f ? 1f : 0f;
            portraitRefresh = portraitRefresh >= 0.5f ? 1f : 0f;
            mouthGain = DcMath.Clamp(mouthGain, 0f, 50f);
            mouthGate = DcMath.Clamp(mouthGate, 0f, 0.5f);
            mouthAttack = DcMath.Clamp(mouthAttack, 0.005f, 1f);
            mouthRelease = DcMath.Clamp(mouthRelease, 0.005f, 2f);
            blackoutIntercomMaxStress = DcMath.Clamp01(blackoutIntercomMaxStress);
            blackoutIntercomFirst = DcMath.Clamp(blackoutIntercomFirst, 0f, 120f);
            blackoutIntercomGap = DcMath.Clamp(blackoutIntercomGap, 5f, 600f);
            traitPreference = DcMath.Clamp01(traitPreference);
            personaPreference = DcMath.Clamp01(personaPreference);
            powerLowFrac = DcMath.Clamp(powerLowFrac, 0f, 0.9f);
            powerOkFrac = DcMath.Clamp(powerOkFrac, 0f, 1f);
            // Runs after the clamps, so with powerLowFrac at most 0.9 the ok fraction ends no
            // higher than 1, or just above 0.9 when it has to be lifted.
            FixPair(ref powerLowFrac, ref powerOkFrac);
            powerMinMax = DcMath.Clamp(powerMinMax, 0f, 100000f);
            scienceCooldown = DcMath.Clamp(scienceCooldown, 0f, 3600f);
            scienceTopicCooldown = DcMath.Clamp(scienceTopicCooldown, 0f, 36000f);
            soiCooldown = DcMath.Clamp(soiCooldown, 0f, 3600f);
            partLostWindow = DcMath.Clamp(partLostWindow, 0.1f, 10f);
            partLostCooldown = DcMath.Clamp(partLostCooldown, 0f, 600f);
            signalHold = DcMath.Clamp(signalHold, 0f, 60f);
            signalCooldown = DcMath.Clamp(signalCooldown, 0f, 3600f);
            crewLostDelay = DcMath.Clamp(crewLostDelay, 0f, 60f);
            somberTime = DcMath.Clamp(somberTime, 0f, 3600f);
            eventMaxAge = DcMath.Clamp(eventMaxAge, 1f, 3600f);
            headTurnMaxDeg = DcMath.Clamp(headTurnMaxDeg, 0f, 60f);
            headTurnAxis = DcMath.Clamp((float)Math.Round(headTurnAxis), 0f, 2f);
            headTurnInvert = headTurnInvert >= 0.5f ? 1f : 0f;
            headTurnSpeed = DcMath.Clamp(headTurnSpeed, 0.1f, 30f);
            headNodDeg = DcMath.Clamp(headNodDeg, 0f, 15f);
            headNodInvert = headNodInvert >= 0.5f ? 1f : 0f;
            mouthLead = DcMath.Clamp(mouthLead, 0f, 0.3f);
            faceWeight = DcMath.Clamp01(faceWeight);
            // Any negative value becomes -1 and everything else, including 0, becomes 1.
            faceExpressionSign = faceExpressionSign < 0f ? -1f : 1f;
            hailInterval = DcMath.Clamp(hailInterval, 60f, 600f);
            evaRelayFullKm = DcMath.Clamp(evaRelayFullKm, 0.01f, 100f);
            evaBreathRate = DcMath.Clamp(evaBreathRate, 1f, 2f);
            evaBreathGain = DcMath.Clamp(evaBreathGain, 1f, 3f);
            evaRelayZeroKm = DcMath.Clamp(evaRelayZeroKm, 0.02f, 100f);
            // The pair check comes after the clamps, so it can lift evaRelayZeroKm past its 100
            // cap; e.g. full 100 and zero 50 end as 100 and 100.001.
            FixPair(ref evaRelayFullKm, ref evaRelayZeroKm);
            probeCalloutMcChance = DcMath.Clamp01(probeCalloutMcChance);
            probeCalloutMcGap = DcMath.Clamp(probeCalloutMcGap, 0f, 600f);
            sayAgainSignal = DcMath.Clamp01(sayAgainSignal);
            sayAgainChance = DcMath.Clamp01(sayAgainChance);
            sayAgainCooldown = DcMath.Clamp(sayAgainCooldown, 0f, 3600f);
            roverFastSpeed = DcMath.Clamp(roverFastSpeed, 1f, 100f);
            roverFastSec = DcMath.Clamp(roverFastSec, 0f, 60f);
            roverAirSec = DcMath.Clamp(roverAirSec, 0.1f, 10f);
            roverTiltDeg = DcMath.Clamp(roverTiltDeg, 5f, 90f);
            roverIdleSec = DcMath.Clamp(roverIdleSec, 30f, 7200f);
            roverMomentCooldown = DcMath.Clamp(roverMomentCooldown, 10f, 3600f);
            dataBeepGap = DcMath.Clamp(dataBeepGap, 2f, 120f);
            // Rounds to a whole count before clamping, so 0.4 becomes 0 and is then raised to 1.
            dataBeepMax = DcMath.Clamp((float)Math.Round(dataBeepMax), 1f, 20f);
            probeRateFactor = DcMath.Clamp(probeRateFactor, 0.5f, 4f);
            probeCrewShare = DcMath.Clamp01(probeCrewShare);
            probeDrowsyFrac = DcMath.Clamp(probeDrowsyFrac, 0f, 0.5f);
            probeSleepFrac = DcMath.Clamp(probeSleepFrac, 0f, 0.2f);
            // Equal values are allowed; only a sleep fraction above the drowsy one is lowered to
            // match it.
            if (probeSleepFrac > probeDrowsyFrac) probeSleepFrac = probeDrowsyFrac;
            probeBeepPitchMax = DcMath.Clamp(probeBeepPitchMax, 1f, 2f);
        }

        /// <summary>
        /// Treats equal values as inverted too and fixes them by lifting hi to lo plus 0.001; lo is
        /// never changed, so any clamp on hi has to run before this call to keep the gap.
        /// </summary>
        static void FixPair(ref float lo, ref float hi) { if (hi <= lo) hi = lo + 0.001f; }
    }
}
