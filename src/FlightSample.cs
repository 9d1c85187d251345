namespace Veldalix {
    /// <summary>
    /// One frame of flight data from the backend sampler. Validity travels in the
    /// struct so a stale reading reads as invalid rather than as zeros. Pure data:
    /// no Unity or backend types.
    /// </summary>
    public struct FlightSample {
        /// <summary>False when no controlled vessel reading was made this frame.</summary>
        public bool valid;

        /// <summary>Body angular speed in radians per second.</summary>
        public double omega;

        /// <summary>Current acceleration magnitude in standard-gravity units.</summary>
        public double g;

        /// <summary>Dynamic pressure in kilopascals.</summary>
        public double qKPa;

        /// <summary>Vertical speed.</summary>
        public double vs;

        /// <summary>Height above terrain.</summary>
        public double h;

        /// <summary>Surface-relative speed.</summary>
        public double srfSpeed;

        /// <summary>Ambient atmosphere density at the current position.</summary>
        public double atmDensity;

        /// <summary>Mach number.</summary>
        public double mach;

        /// <summary>Flight situation as its numeric enum value.</summary>
        public int situation;

        /// <summary>True when the hull is landed.</summary>
        public bool landed;

        /// <summary>True while the vessel is packed.</summary>
        public bool packed;

        /// <summary>Main throttle setting.</summary>
        public double throttle;

        /// <summary>Heat ratio for this frame.</summary>
        public double heatRatio;

        /// <summary>Shock temperature.</summary>
        public double shockTemp;

        /// <summary>External temperature.</summary>
        public double extTemp;

        /// <summary>Whether shockTemp is available and currently read.</summary>
        public bool shockTempValid;

        /// <summary>True while stock plasma conditions are active.</summary>
        public bool inPlasmaStock;

        /// <summary>Fraction of propellant left across the engine-used resource groups.</summary>
        public double fuelFrac;

        /// <summary>Some engine has run out of fuel.</summary>
        public bool engineOut;

        /// <summary>Electric charge as a fraction of capacity.</summary>
        public double ecFrac;

        /// <summary>The vessel carries solar panels.</summary>
        public bool hasSolar;

        /// <summary>A heat shield exists on the vessel.</summary>
        public bool hasShield;

        /// <summary>Parachute stowed.</summary>
        public bool chuteStowed;

        /// <summary>Parachute open or semi-deployed.</summary>
        public bool chuteOpen;

        /// <summary>Maximum electric charge.</summary>
        public double ecMax;

        /// <summary>The carried vessel is an EVA kerbal.</summary>
        public bool eva;

        /// <summary>The kerbal's propellant fill, 0..1.</summary>
        public double evaPropFrac;

        /// <summary>The kerbal's charge fill, 0..1.</summary>
        public double evaEcFrac;

        /// <summary>EVA: metres from the nearest other vessel; NaN when none is in scene.</summary>
        public double crewDist;

        /// <summary>The kerbal's own EVA propulsion is actively firing.</summary>
        public bool evaThrusting;

        /// <summary>The kerbal's ragdoll is active this frame.</summary>
        public bool evaRagdoll;

        /// <summary>The kerbal's run input.</summary>
        public float evaRun;

        /// <summary>The vessel is a rover.</summary>
        public bool rover;

        /// <summary>Surface roughness around the vessel's wheels.</summary>
        public float roverRough;

        /// <summary>The vessel's airborne fraction over recent frames.</summary>
        public float roverAirTime;

        /// <summary>Angle in degrees between the vessel's up and the terrain normal.</summary>
        public float roverTilt;

        /// <summary>The host body's name when a body is loaded.</summary>
        public string body;

        /// <summary>The selected vessel's probe core key.</summary>
        public string probeCoreKey;

        /// <summary>True once the selected vessel's probe core reports asleep.</summary>
        public bool probeAsleep;

        /// <summary>Altitude above sea level in metres.</summary>
        public double alt;

        /// <summary>The host body's atmosphere depth in metres, 0 when airless.</summary>
        public double atmDepth;

        /// <summary>The phase read this frame.</summary>
        public string phase;

        /// <summary>The raw candidate before the hold filter.</summary>
        public string classifiedPhase;

        /// <summary>The phase classifier's inputs mapped from this sample's fields.</summary>
        public PhaseInput ToPhaseInput() {
            // PhaseInput is a struct, and every field must be assigned before it is returned.
            PhaseInput p;
            // The int maps directly to PhaseSituation, so its numeric values must match the enum.
            p.situation = (PhaseSituation)situation;
            p.verticalSpeed = vs;
            p.altitude = alt;
            p.height = h;
            p.atmosphereDepth = atmDepth;
            p.atmDensity = atmDensity;
            p.mach = mach;
            p.throttle = throttle;
            p.isEva = eva;
            p.srfSpeed = srfSpeed;
            return p;
        }
    }
}
