/*
 * Builds one FlightSample per call from a vessel's motion, height, body, control state, heat,
 * resources, EVA and rover data. Sample reads cheap values on every call and throttles the rest
 * with accumulated dt. Heat is read every 0.25 s. Fuel, charge, part flags and EVA distance are
 * read every 1 s. The cached results are copied into the sample on each call. Cached state belongs
 * to one vessel: a vessel change resets it and runs both throttled reads on that same call. Most
 * reads sit in their own try, so a failure logs and leaves the sample fields it did not reach
 * unchanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veldalix {
    public class FlightSampler {
        /// <summary>
        /// Resource ids, indexed like FuelMath.Names. -1 means the definition was not found, and
        /// SampleFuel then skips that slot, leaving its amount and max at 0.
        /// </summary>
        private readonly int[] resIds = new int[] { -1, -1, -1, -1, -1 };
        /// <summary>
        /// Per-slot scratch arrays filled by SampleFuel and ScanEngines, then passed to
        /// FuelMath.Fraction. fuelUsed marks the slots named by an ignited engine's propellants.
        /// </summary>
        private readonly double[] fuelAmount = new double[5];
        private readonly double[] fuelMax = new double[5];
        private readonly bool[] fuelUsed = new bool[5];

        /// <summary>
        /// Vessel the cached state below belongs to. Sample compares it by reference and calls
        /// Reset when it changes.
        /// </summary>
        private Vessel lastVessel;
        /// <summary>
        /// FlightIntegrator component, looked up once per vessel in SampleHeat and cleared by
        /// Reset.
        /// </summary>
        private FlightIntegrator fi;
        private float heatTimer;
        private float fuelTimer;

        /// <summary>
        /// Set before the lookup, so resource ids are resolved at most once per sampler even if the
        /// lookup fails. Reset does not clear it.
        /// </summary>
        private bool resIdsReady;

        private CelestialBody lastBody;
        /// <summary>
        /// Cached FlightPhase.BodyKey result for lastBody, recomputed only when the main body
        /// reference changes. It is "generic" when there is no body.
        /// </summary>
        private string bodyKey = "generic";

        private double heatRatio;
        private double shockTemp;
        private double extTemp;
        private bool shockValid;
        private bool inPlasma;
        /// <summary>
        /// Counts NullReferenceExceptions from the shock-temperature call so that only the first
        /// one is logged. Nothing resets it.
        /// </summary>
        private int shockNre;
        private double fuelFrac = 1.0;

        private bool engineOut;
        /// <summary>
        /// Seconds that a flamed-out engine with propellant left keeps engineOut raised, counted in
        /// unscaled time from when it was first seen.
        /// </summary>
        public const float EngineOutHold = 20f;
        /// <summary>
        /// Unscaled time at which each engine was first seen flamed out with propellant left. An
        /// entry is removed once its engine no longer qualifies.
        /// </summary>
        private readonly Dictionary<ModuleEngines, float> flameoutSince = new Dictionary<ModuleEngines, float>();
        /// <summary>
        /// Reusable list of keys to remove after a scan, so the dictionary is not changed while it
        /// is being enumerated.
        /// </summary>
        private readonly List<ModuleEngines> flameoutDrop = new List<ModuleEngines>();
        private double evaPropFrac = 1.0;
        private double evaEcFrac = 1.0;
        /// <summary>
        /// Distance to the nearest other crewed vessel on the same body. It is infinity when none
        /// is found or the vessel is not on EVA.
        /// </summary>
        private double crewDist = double.PositiveInfinity;
        private int ecResId = -1;
        private double ecFrac = 1.0;
        private double ecMax;
        private bool hasSolar;
        private bool hasShield;
        private bool chuteStowed;
        private bool chuteOpen;

        /// <summary>
        /// Vertical acceleration samples whose StdDev is reported as rover roughness. Reset
        /// replaces it rather than clearing it.
        /// </summary>
        private RollingStat roverAccel = new RollingStat(1f);
        private double lastVs;
        private bool hasLastVs;
        private float airTime;
        /// <summary>
        /// Up axis in the vessel's local frame, captured while landed and nearly still, used as the
        /// reference for tilt.
        /// </summary>
        private Vector3 restUpLocal;
        private bool hasRestUp;
        /// <summary>
        /// Seconds spent continuously landed below 0.5 m/s. From 2 s on, the rest up axis is
        /// recaptured.
        /// </summary>
        private float stillTime;

        private KerbalEVA evaModule;
        /// <summary>
        /// Seconds on EVA while not landed. The run level is only computed while this is under 1 s.
        /// </summary>
        private float evaAirTime;

        /// <summary>
        /// Returns per-vessel state to defaults. Sample calls this before setting lastVessel, so
        /// the null here does not lose the new vessel. Resource ids, the body cache, shockNre and
        /// evaAirTime are kept.
        /// </summary>
        public void Reset() {
            lastVessel = null;
            fi = null;
            heatTimer = 0f;
            fuelTimer = 0f;
            heatRatio = 0;
            shockTemp = 0;
            extTemp = 0;
            fuelFrac = 1.0;
            shockValid = false;
            inPlasma = false;
            engineOut = false;
            flameoutSince.Clear();
            evaPropFrac = 1.0;
            evaEcFrac = 1.0;
            crewDist = double.PositiveInfinity;
            ecFrac = 1.0;
            ecMax = 0;
            hasSolar = false;
            hasShield = false;
            chuteStowed = false;
            chuteOpen = false;
            roverAccel = new RollingStat(1f);
            hasLastVs = false;
            airTime = 0f;
            hasRestUp = false;
            stillTime = 0f;
            evaModule = null;
        }

        /// <summary>
        /// Resolves the five fuel resource ids and the ElectricCharge id from the part resource
        /// library. Missing definitions stay -1 and are logged.
        /// </summary>
        private void EnsureResourceIds() {
            if (resIdsReady) {
                return;
            }

            resIdsReady = true;

            try {
                PartResourceLibrary rl = PartResourceLibrary.Instance;

                for (int i = 0; i < 5; i++) {
                    PartResourceDefinition rd = rl != null ? rl.GetDefinition(FuelMath.Names[i]) : null;
                    if (rd != null) {
                        resIds[i] = rd.id;
                    } else {
                        Log.Warn("Resource definition not found: " + FuelMath.Names[i]);
                    }
                }

                PartResourceDefinition ec = rl != null ? rl.GetDefinition("ElectricCharge") : null;
                if (ec != null) {
                    ecResId = ec.id;
                } else {
                    Log.Warn("Resource definition not found: ElectricCharge");
                }
            } catch (Exception e) {
                Log.Warn("Resource lookup failed: " + e.Message);
            }
        }

        /// <summary>
        /// Fills s for vessel v, where dt is the seconds since the last call. s.valid stays false
        /// until the end, so a null v returns an invalid sample.
        /// </summary>
        public void Sample(Vessel v, float dt, Tuning tu, ref FlightSample s) {
            s.valid = false;

            if (v == null) {
                return;
            }

            if (!object.ReferenceEquals(v, lastVessel)) {
                Reset();
                lastVessel = v;
                // Both timers are set past their thresholds so that heat, fuel and EVA reads run
                // on the first call for a new vessel, not after 0.25 s and 1 s.
                heatTimer = 999f;
                fuelTimer = 999f;
            }

            try {
                s.omega = DcMath.Finite(v.angularVelocity.magnitude);
                double gf = DcMath.Finite(v.geeForce_immediate);
                // Clamps g-force into [0, tu.gClamp]. For example, with gClamp 20 a reading of 35
                // becomes 20 and -2 becomes 0.
                s.g = gf < 0 ? 0 : (gf > tu.gClamp ? tu.gClamp : gf);
                s.qKPa = DcMath.Finite(v.dynamicPressurekPa);
                s.vs = DcMath.Finite(v.verticalSpeed);
                s.srfSpeed = DcMath.Finite(v.srfSpeed);
                s.atmDensity = DcMath.Finite(v.atmDensity);
                s.mach = DcMath.Finite(v.mach);
            } catch (Exception e) {
                Log.Exception("FlightSampler.motion", e);
            }

            try {
                // Height uses terrain height when it is zero or above, then radar altitude when
                // positive, then altitude above sea level. The result is floored at 0.
                double hTerr = DcMath.Finite((double)v.heightFromTerrain);
                double hRad = DcMath.Finite(v.radarAltitude);
                if (hTerr >= 0) {
                    s.h = hTerr;
                } else if (hRad > 0) {
                    s.h = hRad;
                } else {
                    s.h = DcMath.Finite(v.altitude);
                }
                if (s.h < 0) {
                    s.h = 0;
                }
            } catch (Exception e) {
                Log.Exception("FlightSampler.height", e);
            }

            try {
                s.alt = DcMath.Finite(v.altitude);
                CelestialBody mb = v.mainBody;
                if (!object.ReferenceEquals(mb, lastBody)) {
                    lastBody = mb;
                    bodyKey = mb != null ? FlightPhase.BodyKey(mb.bodyName) : "generic";
                }
                s.body = bodyKey;
                // Atmosphere depth is 0 for bodies without an atmosphere.
                s.atmDepth = (mb != null && mb.atmosphere) ? DcMath.Finite(mb.atmosphereDepth) : 0;
            } catch (Exception e) {
                s.body = "generic";
                s.atmDepth = 0;
                Log.Exception("FlightSampler.body", e);
            }

            try {
                s.situation = (int)v.situation;
                s.landed = v.LandedOrSplashed;
                s.packed = v.packed;
                s.throttle = v.ctrlState != null ? DcMath.Finite(v.ctrlState.mainThrottle) : 0;
            } catch (Exception e) {
                Log.Exception("FlightSampler.state", e);
            }

            // The timer resets to 0 instead of subtracting the threshold, so any time past 0.25 s
            // is dropped.
            heatTimer += dt;
            if (heatTimer >= 0.25f) {
                heatTimer = 0f;
                SampleHeat(v);
            }

            fuelTimer += dt;
            if (fuelTimer >= 1.0f) {
                fuelTimer = 0f;
                SampleFuel(v);
                SampleEva(v);
            }

            // Throttled values are copied on every call, so between refreshes the sample repeats
            // the last cached readings.
            s.heatRatio = heatRatio;
            s.shockTemp = shockTemp;
            s.extTemp = extTemp;
            s.shockTempValid = shockValid;
            s.inPlasmaStock = inPlasma;
            s.fuelFrac = fuelFrac;
            s.engineOut = engineOut;
            s.ecFrac = ecFrac;
            s.hasSolar = hasSolar;
            s.hasShield = hasShield;
            s.chuteStowed = chuteStowed;
            s.chuteOpen = chuteOpen;
            s.ecMax = ecMax;
            s.eva = false;

            try {
                s.eva = v.isEVA;
            } catch (Exception e) {
                Log.Exception("FlightSampler.eva", e);
            }

            // Outside EVA, the EVA fractions read as full and crew distance as 0.
            s.evaPropFrac = s.eva ? evaPropFrac : 1.0;
            s.evaEcFrac = s.eva ? evaEcFrac : 1.0;
            s.crewDist = s.eva ? crewDist : 0;

            s.evaThrusting = false;
            s.evaRagdoll = false;
            s.evaRun = 0f;

            // EVA airtime counts up while on EVA and off the ground. It is zeroed on landing or on
            // leaving EVA.
            if (!s.eva || s.landed) {
                evaAirTime = 0f;
            } else {
                evaAirTime += dt;
            }

            // evaModule is found by SampleFuel, so EVA state is read only after a fuel refresh has
            // run for this vessel. On failure the module is dropped until the next refresh finds
            // it again.
            if (s.eva && evaModule != null) {
                try {
                    s.evaThrusting = evaModule.JetpackIsThrusting;
                    s.evaRagdoll = evaModule.isRagdoll;
                    // Run level is computed only on foot: not ragdolled, not using the jetpack,
                    // and airborne for under one second.
                    if (!s.evaRagdoll && !s.evaThrusting && evaAirTime < 1f) {
                        s.evaRun = DcMath.EvaRunLevel((float)s.srfSpeed, evaModule.walkSpeed, evaModule.runSpeed);
                    }
                } catch (Exception e) {
                    evaModule = null;
                    Log.Exception("FlightSampler.evaState", e);
                }
            }

            SampleRover(v, dt, ref s);

            s.valid = true;
        }

        /// <summary>
        /// Tracks airtime and vertical acceleration for every vessel but reports rover fields only
        /// for rovers, so the history is already built when the type check passes.
        /// </summary>
        private void SampleRover(Vessel v, float dt, ref FlightSample s) {
            s.rover = false;

            try {
                // A zero dt would divide by zero in the acceleration term, so the step is skipped.
                if (dt > 0f) {
                    if (s.landed) {
                        airTime = 0f;
                    } else {
                        airTime += dt;
                    }

                    if (hasLastVs) {
                        // Vertical acceleration is the change in vertical speed over dt. For
                        // example, vs going from 1.0 to 0.4 m/s over 0.02 s adds -30.
                        roverAccel.Add((float)((s.vs - lastVs) / dt), dt);
                    }
                    lastVs = s.vs;
                    hasLastVs = true;
                }

                if (v.vesselType != VesselType.Rover) {
                    return;
                }
                s.rover = true;
                s.roverRough = roverAccel.StdDev;
                s.roverAirTime = airTime;
                s.roverTilt = 0f;

                Transform root = v.transform;
                if (root != null) {
                    Vector3 up = (Vector3)v.upAxis;
                    if (s.landed && s.srfSpeed < 0.5) {
                        stillTime += dt;
                    } else {
                        stillTime = 0f;
                    }
                    // The rest frame is captured on the first still, landed sample. After that it
                    // is refreshed on each call once the rover has been still for 2 s.
                    if (stillTime >= 2f || !hasRestUp) {
                        if (s.landed && s.srfSpeed < 0.5) {
                            restUpLocal = root.InverseTransformDirection(up);
                            hasRestUp = true;
                        }
                    }
                    if (hasRestUp) {
                        // Tilt is the angle in degrees between the current up axis and the
                        // captured rest axis, which turns along with the vessel.
                        s.roverTilt = Vector3.Angle(root.TransformDirection(restUpLocal), up);
                    }
                }
            } catch (Exception e) {
                s.rover = false;
                Log.Exception("FlightSampler.rover", e);
            }
        }

        /// <summary>
        /// Finds the distance from an EVA vessel to the nearest other vessel on the same main body
        /// that has crew.
        /// </summary>
        private void SampleEva(Vessel v) {
            crewDist = double.PositiveInfinity;

            if (!v.isEVA) {
                return;
            }

            try {
                List<Vessel> vessels = FlightGlobals.Vessels;
                if (vessels == null) {
                    return;
                }

                Vector3d epos = v.GetWorldPos3D();
                for (int i = 0; i < vessels.Count; i++) {
                    Vessel o = vessels[i];
                    if (o == null || object.ReferenceEquals(o, v) || o.mainBody != v.mainBody) {
                        continue;
                    }
                    if (o.GetCrewCount() <= 0) {
                        continue;
                    }
                    double d = Vector3d.Distance(epos, o.GetWorldPos3D());
                    if (d < crewDist) {
                        crewDist = d;
                    }
                }
            } catch (Exception e) {
                crewDist = double.PositiveInfinity;
                Log.Exception("FlightSampler.evaDist", e);
            }
        }

        /// <summary>
        /// Refreshes the heat ratio, external temperature, shock temperature and plasma flag.
        /// </summary>
        private void SampleHeat(Vessel v) {
            try {
                double maxRatio = 0;
                List<Part> parts = v.parts;
                if (parts != null) {
                    for (int i = 0; i < parts.Count; i++) {
                        Part p = parts[i];
                        if (p == null) {
                            continue;
                        }

                        // The ratio is the highest temperature-to-limit fraction over the skin and
                        // internal temperatures of all parts, skipping non-positive limits. For
                        // example, a skin at 1200 of 2400 and a core at 900 of 1000 gives 0.9.
                        if (p.skinMaxTemp > 0) {
                            double r = p.skinTemperature / p.skinMaxTemp;
                            if (r > maxRatio) {
                                maxRatio = r;
                            }
                        }

                        if (p.maxTemp > 0) {
                            double r = p.temperature / p.maxTemp;
                            if (r > maxRatio) {
                                maxRatio = r;
                            }
                        }
                    }
                }

                heatRatio = DcMath.Finite(maxRatio);
            } catch (Exception e) {
                Log.Exception("FlightSampler.heat", e);
            }

            try {
                extTemp = DcMath.Finite(v.externalTemperature);
            } catch (Exception e) {
                Log.Exception("FlightSampler.extTemp", e);
            }

            // Cleared before the attempt, so a failed or skipped read falls back to the external
            // temperature below.
            shockValid = false;

            try {
                if (fi == null) {
                    fi = v.GetComponent<FlightIntegrator>();
                }

                // Shock temperature is requested only once the integrator is running past its
                // first frame and the vessel is unpacked and has a main body.
                bool ok = fi != null && fi.isRunning && !fi.firstFrame
                          && fi.Vessel != null && FlightGlobals.ready
                          && !v.packed && v.mainBody != null;
                if (ok) {
                    shockTemp = DcMath.Finite(fi.CalculateShockTemperature());
                    shockValid = true;
                }
            } catch (NullReferenceException) {
                shockNre++;
                if (shockNre == 1) {
                    Log.Debug("shockTemp not available yet (FlightIntegrator initialising), using externalTemperature");
                }
            } catch (Exception e) {
                Log.Exception("FlightSampler.shockTemp", e);
            }

            if (!shockValid) {
                shockTemp = extTemp;
            }

            try {
                inPlasma = v.Connection != null && v.Connection.InPlasma;
            } catch (Exception e) {
                inPlasma = false;
                Log.Exception("FlightSampler.plasma", e);
            }
        }

        /// <summary>
        /// Totals each fuel resource over connected parts, marks the ones ignited engines burn, and
        /// reduces them to fuelFrac. On EVA, the jetpack fraction replaces it.
        /// </summary>
        private void SampleFuel(Vessel v) {
            EnsureResourceIds();

            try {
                for (int i = 0; i < 5; i++) {
                    // Slots are cleared first so that values from the previous refresh do not
                    // carry over.
                    fuelAmount[i] = 0;
                    fuelMax[i] = 0;
                    fuelUsed[i] = false;
                    if (resIds[i] < 0) {
                        continue;
                    }

                    double amt, mx;
                    v.GetConnectedResourceTotals(resIds[i], out amt, out mx, true);
                    fuelAmount[i] = DcMath.Finite(amt);
                    fuelMax[i] = DcMath.Finite(mx);
                }

                // Whether any ignited engine was found is passed on to FuelMath.Fraction.
                bool scanned = ScanEngines(v);
                fuelFrac = FuelMath.Fraction(fuelAmount, fuelMax, fuelUsed, scanned);
                SampleCharge(v);
                if (v.isEVA) {
                    evaModule = v.FindPartModuleImplementing<KerbalEVA>();
                    evaPropFrac = evaModule != null
                        ? FuelMath.EvaFraction(DcMath.Finite(evaModule.Fuel), DcMath.Finite(evaModule.FuelCapacity))
                        : 1.0;
                    // evaEcFrac copies the charge fraction SampleCharge just set, so SampleCharge
                    // must run before this line.
                    fuelFrac = evaPropFrac;
                    evaEcFrac = ecFrac;
                }

            } catch (Exception e) {
                Log.Exception("FlightSampler.fuel", e);
                fuelFrac = 1.0;
            }
        }

        /// <summary>
        /// Scans parts for solar panels, ablators and parachute state, then reads the fraction of
        /// connected electric charge.
        /// </summary>
        private void SampleCharge(Vessel v) {
            hasSolar = false;
            hasShield = false;
            chuteStowed = false;
            chuteOpen = false;

            try {
                List<Part> parts = v.parts;
                for (int i = 0; parts != null && i < parts.Count; i++) {
                    Part p = parts[i];
                    if (p == null) {
                        continue;
                    }

                    if (!hasSolar && p.FindModuleImplementing<ModuleDeployableSolarPanel>() != null) {
                        hasSolar = true;
                    }

                    if (!hasShield && p.FindModuleImplementing<ModuleAblator>() != null) {
                        hasShield = true;
                    }

                    ModuleParachute chute = p.FindModuleImplementing<ModuleParachute>();
                    if (chute == null) {
                        continue;
                    }

                    ModuleParachute.deploymentStates st = chute.deploymentState;
                    // Stowed and armed chutes count as stowed, and partly or fully deployed ones
                    // as open. Other states set neither flag, and with several chutes both can be
                    // true.
                    if (st == ModuleParachute.deploymentStates.STOWED || st == ModuleParachute.deploymentStates.ACTIVE) {
                        chuteStowed = true;
                    } else if (st == ModuleParachute.deploymentStates.SEMIDEPLOYED || st == ModuleParachute.deploymentStates.DEPLOYED) {
                        chuteOpen = true;
                    }
                }
            } catch (Exception e) {
                hasSolar = false;
                hasShield = false;
                chuteStowed = false;
                chuteOpen = false;
                Log.Exception("FlightSampler.parts", e);
            }

            // With no ElectricCharge id, the fraction reads as full and the capacity as 0.
            ecFrac = 1.0;
            ecMax = 0;
            if (ecResId < 0) {
                return;
            }

            try {
                double amt, mx;
                v.GetConnectedResourceTotals(ecResId, out amt, out mx, true);
                ecMax = DcMath.Finite(mx);
                if (ecMax < 0) {
                    ecMax = 0;
                }
                ecFrac = FuelMath.EvaFraction(DcMath.Finite(amt), ecMax);
            } catch (Exception e) {
                ecFrac = 1.0;
                ecMax = 0;
                Log.Exception("FlightSampler.charge", e);
            }
        }

        /// <summary>
        /// Updates engineOut and fuelUsed from the vessel's engines and returns whether any ignited
        /// engine with a propellant list exists. A failed scan returns false and leaves the
        /// flameout timers untouched.
        /// </summary>
        private bool ScanEngines(Vessel v) {
            bool any = false;
            engineOut = false;

            float now = Time.unscaledTime;
            // Every tracked engine starts on the drop list and comes off it only if it still
            // qualifies. Engines that relit, ran dry or left the vessel therefore lose their
            // timers.
            flameoutDrop.Clear();
            foreach (ModuleEngines k in flameoutSince.Keys) {
                flameoutDrop.Add(k);
            }

            try {
                List<Part> parts = v.parts;
                if (parts == null) {
                    return false;
                }

                for (int i = 0; i < parts.Count; i++) {
                    Part p = parts[i];
                    if (p == null || p.Modules == null) {
                        continue;
                    }

                    for (int m = 0; m < p.Modules.Count; m++) {
                        ModuleEngines eng = p.Modules[m] as ModuleEngines;
                        if (eng != null && eng.flameout && HasPropellantLeft(p, eng)) {
                            float since;
                            if (!flameoutSince.TryGetValue(eng, out since)) {
                                since = now;
                                flameoutSince[eng] = now;
                                Log.Info("Engine out with propellant left: " + p.partInfo.title);
                            }
                            flameoutDrop.Remove(eng);
                            // An engine first seen at 100 s raises engineOut until 120 s. After
                            // that it stays tracked but no longer raises the flag.
                            if (now - since < EngineOutHold) {
                                engineOut = true;
                            }
                        }
                        if (eng == null || !eng.EngineIgnited || eng.propellants == null) {
                            continue;
                        }
                        any = true;
                        for (int j = 0; j < eng.propellants.Count; j++) {
                            Propellant pr = eng.propellants[j];
                            if (pr == null) {
                                continue;
                            }

                            for (int k = 0; k < 5; k++) {
                                if (pr.name == FuelMath.Names[k]) {
                                    fuelUsed[k] = true;
                                }
                            }
                        }
                    }
                }
            } catch (Exception e) {
                Log.Exception("FlightSampler.engines", e);
                return false;
            }

            for (int i = 0; i < flameoutDrop.Count; i++) {
                flameoutSince.Remove(flameoutDrop[i]);
            }

            return any;
        }

        /// <summary>
        /// Returns true only if every propellant not ignored for Isp has more than its
        /// minimum-to-leave plus 0.01 available through its flow mode. An engine with no
        /// propellants returns false.
        /// </summary>
        private static bool HasPropellantLeft(Part p, ModuleEngines e) {
            if (e.propellants == null || e.propellants.Count == 0) {
                return false;
            }
            for (int i = 0; i < e.propellants.Count; i++) {
                Propellant pr = e.propellants[i];
                if (pr == null || pr.ignoreForIsp) {
                    continue;
                }
                double amt, max;
                p.GetConnectedResourceTotals(pr.id, pr.GetFlowMode(), out amt, out max, true);
                if (!(DcMath.Finite(amt) > pr.minResToLeave + 0.01)) {
                    return false;
                }
            }
            return true;
        }
    }
}
