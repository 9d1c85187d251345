using System;
using System.Collections.Generic;
using System.Globalization;

namespace Veldalix
{
    /// <summary>Pure-value pacing and situation predicates: staging, a stable orbit, fuel crossing
    /// into low, an entry interface and plan signatures. All are state in value out; nothing reads
    /// Unity state</summary>
    public static class PacingRules
    {
        public const float SplitWindow = 1f;

        public const double SplitClimb = 0.2;

        public const float LongLightDelay = 3f;

        public static bool SplitTouchdown(float sinceSplit, bool groundedAtSplit,
                                          double climbAtSplit)
        {
            // Counts only within the first SplitWindow second after a split, and only if the craft
            // was grounded or climbing faster than SplitClimb then.
            return sinceSplit >= 0f && sinceSplit < SplitWindow
                && (groundedAtSplit || climbAtSplit > SplitClimb);
        }

        /// <summary>How many MC turns directly follow a non-MC line, counted transition by
        /// transition on the role sequence, so a run of MC lines counts once</summary>
        public static int DelayedTurns(IList<string> roles)
        {
            int count = 0;
            if (roles == null) return count;
            // Starts at one because the first line has no predecessor; roles mc, mc, pilot, mc
            // gives 1.
            for (int i = 1; i < roles.Count; i++)
                if (roles[i] == "mc" && roles[i - 1] != "mc") count++;
            return count;
        }

        /// <summary>A stage that only opens chutes: no decoupler and no engine</summary>
        public static bool ChutesOnlyStage(bool hasDecoupler, bool hasEngine, bool hasChute)
        {
            return hasChute && !hasDecoupler && !hasEngine;
        }

        public static bool StableOrbit(double eccentricity, double peRadius, double minOrbitRadius)
        {
            if (double.IsNaN(eccentricity) || double.IsNaN(peRadius) || double.IsNaN(minOrbitRadius))
                return false;
            // Bound orbits only, with periapsis strictly above the minimum radius; NaN inputs are
            // never stable.
            return eccentricity < 1.0 && peRadius > minOrbitRadius;
        }

        /// <summary>Fuel above half a percent but at or below the low mark, while throttled up</summary>
        public static bool FuelLow(double percent, double throttle, double lowPercent)
        {
            if (double.IsNaN(percent) || double.IsNaN(throttle)) return false;
            // Under half a percent counts as empty, not low, and near-idle throttle is ignored.
            return percent > 0.5 && percent <= lowPercent && throttle > 0.05;
        }

        /// <summary>Descending through the upper half of the atmosphere at more than 20 m/s, at
        /// a speed of at least minShare of the circular speed</summary>
        public static bool EntryInterface(double altitude, double atmosphereDepth, double verticalSpeed,
                                          double speed, double circularSpeed, double minShare)
        {
            if (double.IsNaN(altitude) || double.IsNaN(verticalSpeed) || double.IsNaN(speed)
                || double.IsNaN(circularSpeed))
                return false;
            // Written as a negated comparison so a NaN depth is rejected too.
            if (!(atmosphereDepth > 0.0)) return false;
            // With a 70000 m atmosphere, the band is 35000 to 70000 m, both ends excluded.
            return altitude < atmosphereDepth && altitude > atmosphereDepth * 0.5
                && verticalSpeed < -20.0 && speed >= minShare * circularSpeed;
        }

        /// <summary>
        /// Fires only after a trip away ends at rest at home, and a NaN speed never counts as rest.
        /// </summary>
        public static bool HomeRest(bool wasAway, bool atHome, bool down, double speed, double restSpeed)
        {
            return wasAway && atHome && down && !double.IsNaN(speed) && speed < restSpeed;
        }

        public static StageKind ClassifyStage(bool hasDecoupler, bool hasEngine)
        {
            // A decoupler outranks an engine in the same stage.
            if (hasDecoupler) return StageKind.Separation;
            if (hasEngine) return StageKind.Ignition;
            return StageKind.Any;
        }

        public static StageKind StagingSceneKind(string sceneId)
        {
            if (sceneId == null) return StageKind.Any;
            if (sceneId.StartsWith("staging_ign", StringComparison.Ordinal)) return StageKind.Ignition;
            if (sceneId.StartsWith("staging_any", StringComparison.Ordinal)) return StageKind.Any;
            // Any id not prefixed for ignition or any, null aside, counts as a separation scene.
            return StageKind.Separation;
        }

        public static bool IsScream(string sceneId)
        {
            return sceneId != null && sceneId.StartsWith("scream", StringComparison.Ordinal);
        }

        public static StationAction StationChoice(string style, float stress, float burstBand)
        {
            if (style == "check") return StationAction.Check;
            if (style == "exchange") return StationAction.Exchange;
            // With no fixed style, low stress checks and stress at or above burstBand exchanges.
            return stress < burstBand ? StationAction.Check : StationAction.Exchange;
        }

        /// <summary>A signature of a maneuver plan: node count, the sum of node times rounded to
        /// half seconds, and the summed delta-v rounded to one decimal</summary>
        public static string PlanSignature(int count, double[] uts, double[] dvs)
        {
            double utSum = 0;
            double dvSum = 0;
            if (uts != null)
                for (int i = 0; i < uts.Length; i++) utSum += Math.Round(uts[i] * 2.0) / 2.0;
            if (dvs != null)
                for (int i = 0; i < dvs.Length; i++) dvSum += dvs[i];
            // Invariant culture keeps the decimal point fixed whatever the player's locale, so
            // signatures compare equal across machines.
            return count + "|" + utSum.ToString("0.0", CultureInfo.InvariantCulture) + "|"
                + Math.Round(dvSum, 1).ToString("0.0", CultureInfo.InvariantCulture);
        }

        public static bool PanicAllowed(float now, float lastPanic, float minGap, bool speakerReady)
        {
            // A panic needs a ready speaker and at least minGap seconds since the last one.
            return speakerReady && now - lastPanic >= minGap;
        }
    }
}
