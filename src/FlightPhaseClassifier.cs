namespace Veldalix {
    /// <summary>
    /// Flight phase state machine. A new phase must hold for HoldSeconds before it
    /// is taken, except the liftoff edge, which switches to launch at once.
    /// </summary>
    public sealed class FlightPhaseClassifier {
        /// <summary>How long a new candidate must hold before it becomes the phase.</summary>
        public const double HoldSeconds = 5.0;

        /// <summary>
        /// Vertical speed above this reads as climbing.
        /// </summary>
        public const double ClimbVs = 2.0;

        /// <summary>
        /// Vertical speed below this reads as descending; between the two the vessel counts as
        /// level.
        /// </summary>
        public const double DescendVs = -2.0;

        /// <summary>
        /// Longest time after liftoff that a powered climb still reads as launch,
        /// measured from the liftoff moment the classifier stamps.
        /// </summary>
        public const double LaunchMaxTime = 90.0;

        /// <summary>Time after liftoff within which a powered climb always reads as launch.</summary>
        public const double LaunchShortTime = 20.0;

        /// <summary>
        /// Height above terrain below which a powered climb still reads as launch
        /// after the short window.
        /// </summary>
        public const double LaunchMaxHeight = 1500.0;

        /// <summary>
        /// Descending at or above this mach inside the atmosphere enters reentry.
        /// </summary>
        public const double ReentryMach = 3.0;

        /// <summary>Keep reentry while mach stays this high.</summary>
        public const double ReentryKeepMach = 1.5;

        /// <summary>Airless body: a descent below this height reads as descent.</summary>
        public const double AirlessDescentHeight = 5000.0;

        /// <summary>Airless body: powered descent or climb below this height reads as descent or ascent.</summary>
        public const double AirlessPoweredHeight = 20000.0;

        public FlightPhaseClassifier() { }

        public string Current;

        private string pending;

        private double pendingSince;

        private bool wasOnGround;

        private bool haveGround;

        /// <summary>
        /// NaN means no liftoff is stamped; it stays NaN while on the ground and until the next
        /// ground-to-air edge.
        /// </summary>
        private double liftoffTime = double.NaN;

        /// <summary>Clears filters for a new vessel or scene; phase back to unset.</summary>
        public void Reset() {
            Current = null;
            pending = null;
            pendingSince = 0d;
            wasOnGround = false;
            haveGround = false;
            liftoffTime = double.NaN;
        }

        /// <summary>True while the vehicle sits on the surface.</summary>
        public static bool OnGround(PhaseSituation s) {
            return s == PhaseSituation.PRELAUNCH || s == PhaseSituation.LANDED || s == PhaseSituation.SPLASHED;
        }

        /// <summary>True for flying or sub-orbital flight, not orbit states.</summary>
        public static bool Airborne(PhaseSituation s) {
            return s == PhaseSituation.FLYING || s == PhaseSituation.SUB_ORBITAL;
        }

        /// <summary>One classifier tick; returns the updated Current.</summary>
        public string Update(PhaseInput i, double now) {
            bool onGround = OnGround(i.situation);
            // Stamp liftoff on the ground-to-air edge.
            bool leftGround = haveGround && wasOnGround && !onGround;
            if (onGround) {
                // Any touchdown clears the stamp, so a hop restarts the launch window at the next
                // liftoff.
                liftoffTime = double.NaN;
            } else if (leftGround) {
                liftoffTime = now;
            }
            wasOnGround = onGround;
            haveGround = true;

            // Candidate reads Current and liftoffTime, so it must run after the stamp above.
            string cand = Candidate(i, now);
            // Leaving the pad reads as launch at once, ahead of the hold filter.
            if (Current == FlightPhase.Prelaunch && !onGround && !i.isEva) cand = FlightPhase.Launch;
            // The first reading after a reset is taken with no hold.
            if (Current == null) {
                Current = cand;
                pending = null;
                return Current;
            }
            if (cand == Current) {
                pending = null;
                return Current;
            }
            // Liftoff into launch is taken without waiting for the hold.
            bool instant = (Current == FlightPhase.Prelaunch && cand == FlightPhase.Launch) ||
                           (leftGround && cand == FlightPhase.Launch);
            if (instant) {
                Current = cand;
                pending = null;
                return Current;
            }
            // A clock that runs backwards restarts the hold instead of leaving it stuck or
            // satisfied early.
            if (cand != pending || now < pendingSince) {
                pending = cand;
                pendingSince = now;
            }
            // The hold is timed from the first tick of this candidate; any other candidate in
            // between restarts it.
            if (now - pendingSince >= HoldSeconds) {
                Current = cand;
                pending = null;
            }
            return Current;
        }

        /// <summary>Raw candidate before the hold filter.</summary>
        public string Candidate(PhaseInput i, double now) {
            double vs = Finite(i.verticalSpeed);
            double alt = Finite(i.altitude);
            double h = Finite(i.height);
            double depth = Finite(i.atmosphereDepth);
            double mach = Finite(i.mach);
            // Only a throttle above 0 counts as powered; a NaN throttle reads as unpowered.
            bool powered = Finite(i.throttle) > 0d;
            bool climbing = vs > ClimbVs;
            bool descending = vs < DescendVs;

            switch (i.situation) {
            case PhaseSituation.PRELAUNCH:
                return i.isEva ? FlightPhase.Landed : FlightPhase.Prelaunch;
            case PhaseSituation.LANDED:
            case PhaseSituation.SPLASHED:
                return FlightPhase.Landed;
            case PhaseSituation.ORBITING:
            case PhaseSituation.DOCKED:
                return FlightPhase.Orbit;
            case PhaseSituation.ESCAPING:
                return FlightPhase.Coast;
            case PhaseSituation.FLYING:
            case PhaseSituation.SUB_ORBITAL:
                break;
            default:
                return FlightPhase.Coast;
            }

            // A powered climb soon after liftoff reads as launch: always within the
            // short window, and up to the long window while still low.
            if (!i.isEva && climbing && powered && !double.IsNaN(liftoffTime)) {
                double dt = now - liftoffTime;
                // A negative dt, when the clock has run behind the stamp, never reads as launch.
                // Example: at 40 s a launch needs a height below 1500 m; from 90 s on it never
                // reads as launch.
                if (dt >= 0d && dt < LaunchMaxTime && (dt < LaunchShortTime || h < LaunchMaxHeight)) {
                    return FlightPhase.Launch;
                }
            }

            // Inside the atmosphere a fast descent reads as reentry and keeps it
            // until mach drops below the keep threshold.
            bool hasAtm = depth > 0.0;
            // Inside the atmosphere means altitude below the atmosphere depth.
            bool enteringTop = hasAtm && alt < depth;

            if (enteringTop) {
                if (climbing) {
                    return FlightPhase.Ascent;
                }
                if (descending) {
                    if (mach >= ReentryMach) {
                        return FlightPhase.Reentry;
                    }
                    // Between mach 1.5 and 3, only an existing reentry is kept. This gap stops the
                    // phase flickering around a single threshold.
                    if (Current == FlightPhase.Reentry && mach >= ReentryKeepMach) {
                        return FlightPhase.Reentry;
                    }
                    return FlightPhase.Descent;
                }
                // Level flight in the atmosphere right after launch continues as ascent.
                if (Current == FlightPhase.Launch) {
                    return FlightPhase.Ascent;
                }
                // Level flight keeps the current climb or descent phase rather than switching.
                if (Current == FlightPhase.Ascent || Current == FlightPhase.Reentry || Current == FlightPhase.Descent) {
                    return Current;
                }
                return powered ? FlightPhase.Ascent : FlightPhase.Descent;
            }

            // Above the atmosphere of a body that has one, only a powered continuation of a launch
            // or ascent stays ascent.
            if (hasAtm) {
                if (powered) {
                    if (Current == FlightPhase.Launch || Current == FlightPhase.Ascent) {
                        return FlightPhase.Ascent;
                    }
                }
                return FlightPhase.Coast;
            }

            // Airless bodies use height bands. Unpowered descent counts below 5 km, and powered
            // descent counts below 20 km.
            if (descending && (h < AirlessDescentHeight || (powered && h < AirlessPoweredHeight))) {
                return FlightPhase.Descent;
            }
            if (climbing && powered && h < AirlessPoweredHeight) {
                return FlightPhase.Ascent;
            }
            return FlightPhase.Coast;
        }

        private static double Finite(double x) {
            // Non-finite readings become 0, which reads as level, unpowered and at sea level.
            return double.IsNaN(x) || double.IsInfinity(x) ? 0d : x;
        }
    }
}
