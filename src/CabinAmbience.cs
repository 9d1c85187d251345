using System;
using UnityEngine;

namespace Veldalix
{
    /// <summary>
    /// Powered cabin ambience, all pure so the states are testable without Unity.
    /// Decides whether the cabin loop should play, based on being in the cabin and
    /// on the vessel having electric power.
    /// </summary>
    public class CabinAmbience
    {
        public const float FadeInIva = 1.5f;
        public const float FadeInPowerBack = 3f;
        // Power hysteresis: a powered craft turns off below OffFrac, an unpowered one
        // turns back on above OnFrac.
        public const double OffFrac = 0.001;
        public const double OnFrac = 0.01;

        private bool quietInIva;

        public CabinAmbience()
        {
            // The first verdict is powered, so the loop can start before any valid sample arrives.
            Powered = true;
            FadeIn = FadeInIva;
        }

        /// <summary>Latched power verdict.</summary>
        public bool Powered { get; private set; }

        /// <summary>Desired loop state this frame (the owner plays or stops to match).</summary>
        public bool LoopWanted { get; private set; }

        /// <summary>One frame, once: the loop just lost power, so it fades fast.</summary>
        public bool PowerDownNow { get; private set; }

        /// <summary>Play-command fade for the moment the loop starts this frame.</summary>
        public float FadeIn { get; private set; }

        /// <summary>
        /// Engine rattle loudness: sqrt of thrust over max thrust, zero without thrust,
        /// clamped to 1.
        /// </summary>
        public static float RattleLevel(bool inCabin, double thrust, double maxThrust)
        {
            if (!inCabin || double.IsNaN(thrust) || double.IsInfinity(thrust) || thrust <= 0d
                || double.IsNaN(maxThrust) || double.IsInfinity(maxThrust) || maxThrust <= 0d)
            {
                return 0f;
            }
            // The square root lifts low thrust, e.g. a quarter of max thrust gives 0.5; thrust
            // over max is capped at 1.
            return (float)Math.Sqrt(Math.Min(1d, thrust / maxThrust));
        }

        /// <summary>
        /// The power predicate: unknown (invalid sample) holds the previous verdict; a
        /// craft with less electric capacity than minMax reads powered; otherwise the
        /// hysteresis thresholds apply.
        /// </summary>
        public static bool NextPowered(bool was, bool valid, double ecFrac, double ecMax,
            double minMax)
        {
            if (!valid || double.IsNaN(ecFrac) || double.IsNaN(ecMax))
            {
                return was;
            }
            // Craft with little or no capacity always read powered, so they never go quiet.
            if (ecMax < minMax || ecMax <= 0d)
            {
                return true;
            }
            // Example: a powered craft stays on at 0.005, while an unpowered one at 0.005 stays
            // off until it passes 0.01.
            return was ? ecFrac > OffFrac : ecFrac > OnFrac;
        }

        /// <summary>One frame of the owner's selector; reads sample-derived facts only.</summary>
        public void Step(bool inCabin, bool valid, double ecFrac, double ecMax, double minMax)
        {
            PowerDownNow = false;
            // The verdict updates outside the cabin too, so it is current on entry.
            Powered = NextPowered(Powered, valid, ecFrac, ecMax, minMax);
            if (!inCabin)
            {
                LoopWanted = false;
                quietInIva = false;
                FadeIn = FadeInIva;
                return;
            }
            if (Powered)
            {
                if (!LoopWanted)
                {
                    // A loop that went quiet in the cabin for lack of power returns with the
                    // longer 3 s fade; entering the cabin uses 1.5 s.
                    FadeIn = quietInIva ? FadeInPowerBack : FadeInIva;
                }
                LoopWanted = true;
                quietInIva = false;
                return;
            }
            if (LoopWanted)
            {
                // Set only on the frame the loop stops for power, not when the cabin is left.
                PowerDownNow = true;
            }
            LoopWanted = false;
            quietInIva = true;
        }
    }
}
