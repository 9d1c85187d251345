using System;
using System.Reflection;
using CommNet;
using UnityEngine;

namespace Veldalix
{
    // Where the "SIGNAL" column comes from: CommNet when it is readable, RemoteTech when
    // installed, otherwise the distance falloff to KSC. RemoteTech is reached through its
    // API by reflection only, so no hard reference to it is needed.
    public class SignalProvider
    {
        // KSC coordinates used for the distance estimate.
        public const double KscLat = -0.0972;
        public const double KscLon = -74.5577;

        // What won and what the column reads.
        public SignalSource source = SignalSource.None;
        /// <summary>
        /// Full and connected until the first poll picks a source.
        /// </summary>
        public float signal = 1f;
        public bool connected = true;          // false -> HUD prints NO COMM / SIGNAL LOST
        public bool occluded;

        // Diagnostics for the BODY panel.
        public double distanceKm;              // the same estimate FromDistance scores

        // The vessel's altitude above the home body's surface.
        public double homeKm;

        // Hysteresis: a source flips to another one after it has stayed chosen for
        // signalHoldTime, so a flaky read cannot oscillate the column.
        SignalSource candidate = SignalSource.None;
        /// <summary>
        /// Keeps running between polls, so the hold is measured in seconds of frame time, not in
        /// polls.
        /// </summary>
        float candidateTime = 0f;
        float pollLeft = 0f;
        bool loggedRaw = false;

        // The EVA relay, shown only by the BODY panel: which control point carried
        // the suit and how far away it was. Null when the relay is off or nothing is in
        // range.
        public string relayName;
        public double relayKm;
        bool relayLogged = false;
        bool lastRelayConnected;
        string lastRelayName;

        public void Reset()
        {
            pollLeft = 0f;
            candidate = SignalSource.None;
            candidateTime = 0f;
            relayLogged = false;
        }

        public void Update(float dt, Vessel v, Settings cfg)
        {
            pollLeft -= dt;
            candidateTime += dt;
            // Polls at most every signalPollSec, with a floor of 0.1 s set below.
            if (pollLeft > 0) return;

            Tuning tu = cfg.tuning;
            pollLeft = Math.Max(0.1f, tu.signalPollSec);

            // Every mode other than "auto" counts as an override, "off" and "fixed" included.
            bool overrideActive = cfg.signalMode != "auto";

            // The home distance is read even while the override is on: it is a diagnostic,
            // not a signal.
            try
            {
                CelestialBody home = FlightGlobals.GetHomeBody();
                if (v != null && home != null)
                    homeKm = Math.Max(0, (v.GetWorldPos3D() - home.position).magnitude - home.Radius) / 1000.0;
            }
            catch (Exception) { homeKm = 0; }

            // The override default is a full, connected link on every leg. It is replaced whenever
            // a real read happens.
            Link own = new Link { cnSignal = 1f, rtSignal = 1f, distSignal = 1f, cnConnected = true, rtConnected = true };
            // Cleared on every poll, so the BODY panel never shows a relay from an earlier poll.
            relayName = null; relayKm = 0;
            if (!overrideActive && v != null)
            {
                own = ReadLink(v, cfg, true);
                bool isEva = false;
                try { isEva = v.isEVA; }
                catch (Exception) { isEva = false; }
                if (isEva && cfg.evaRelay)
                    ApplyRelay(v, cfg, ref own);
            }

            bool cnOn = own.commNetOn;
            bool cnOk = own.commNetOk;
            bool rtOk = own.rtOk;
            bool distOk = own.distOk;
            float cnSig = own.cnSignal, rtSig = own.rtSignal, distSig = own.distSignal;
            bool cnConnected = own.cnConnected, rtConnected = own.rtConnected;

            // Decision lives in the pure table (SignalMath.Choose is the tested core).
            SignalSource pick = SignalMath.Choose(overrideActive, cnOn, cnOk, rtOk, distOk);

            // A change of pick restarts the hold clock, even if it changes back before the hold
            // ends.
            if (pick != candidate)
            {
                candidate = pick;
                candidateTime = 0f;
            }
            // Switch sources only after the new one has held long enough.
            if (pick != source)
            {
                // Leaving None switches at once, so the first real reading shows without waiting
                // out the hold.
                if (source == SignalSource.None || candidateTime >= tu.signalHoldTime)
                {
                    Log.Info("Signal provider: " + source + " -> " + pick);
                    source = pick;
                }
            }

            // Reads from source, not pick. During a hold the previous source is shown, using this
            // poll's values for that source.
            switch (source)
            {
                case SignalSource.Override:
                    // Not a real link: "fixed" forces the configured value, any other
                    // override reads as a full signal.
                    signal = cfg.signalMode == "fixed" ? cfg.signalFixed : 1f;
                    connected = true;
                    break;
                case SignalSource.CommNet:
                    signal = cnSig;
                    connected = cnConnected;
                    break;
                case SignalSource.RemoteTech:
                    signal = rtSig;
                    connected = rtConnected;
                    break;
                case SignalSource.Distance:
                    signal = distSig;
                    connected = true;
                    break;
                default:
                    signal = 1f;
                    connected = true;
                    break;
            }

            // The relay leaves one trace in the log per relay change or link flip, not
            // one per poll.
            if (!overrideActive && v != null && v.isEVA && cfg.evaRelay)
            {
                // Logs on the first relay poll, on a change of relay vessel, and on a
                // connected/not flip.
                if (!relayLogged || lastRelayName != relayName || lastRelayConnected != connected)
                {
                    Log.Info("EVA relay: " + (relayName != null ? relayName + " at " + relayKm.ToString("0.00") + " km" : "no ship in suit range")
                        + ", " + source + ", " + (connected ? "connected" : "no link to KSC"));
                }
                // Updated even when nothing was logged, so the next comparison runs against this
                // poll.
                relayLogged = true;
                lastRelayName = relayName;
                lastRelayConnected = connected;
            }
            else
                relayLogged = false;
        }

        // One vessel's own link budget. active marks the vessel being flown: only it logs
        // the raw signal value and feeds the distance diagnostics. relay marks a control
        // point read on an EVA's behalf, whose CommNet path home is searched directly.
        struct Link
        {
            public bool commNetOn, commNetOk;
            public bool cnConnected;
            public bool rtOk, rtConnected;
            public bool distOk;
            public float cnSignal, rtSignal, distSignal;
        }

        /// <summary>
        /// loggedRaw is never cleared, not even by Reset, so the raw CommNet value is logged once
        /// per provider.
        /// </summary>
        Link ReadLink(Vessel v, Settings cfg, bool active, bool relay = false)
        {
            Link l = new Link { cnSignal = 1f, rtSignal = 1f, distSignal = 1f, cnConnected = true, rtConnected = true };

            try
            {
                l.commNetOn = HighLogic.CurrentGame != null
                    && HighLogic.CurrentGame.Parameters.Difficulty.EnableCommNet;
                if (l.commNetOn && v.Connection != null)
                {
                    // SignalStrength 0 is a real dead link, not an absent value.
                    double ss;
                    CommNetVessel cn = v.Connection;
                    if (relay && cn.Comm != null && cn.Comm.Net != null)
                    {
                        // Search the relay's path home directly; failing that, fall back
                        // to the radio link reader.
                        CommPath path = new CommPath();
                        // FindHome fills path. Its signalStrength is read only when a path home
                        // was found.
                        l.cnConnected = cn.Comm.Net.FindHome(cn.Comm, path);
                        ss = l.cnConnected ? path.signalStrength : 0.0;
                        if (!l.cnConnected && EvaRadioLink.TryRead(v, out ss))
                            l.cnConnected = true;
                    }
                    else
                    {
                        l.cnConnected = cn.IsConnected;
                        ss = cn.SignalStrength;
                    }
                    if (active && !loggedRaw)
                    {
                        loggedRaw = true;
                        Log.Info("CommNet SignalStrength raw value " + ss.ToString("0.000"));
                    }
                    // A disconnected CommNet link scores 0, whatever the reported strength.
                    l.cnSignal = l.cnConnected ? DcMath.Clamp01((float)ss) : 0f;
                    // Only NaN marks CommNet unreadable. A strength of 0 stays a valid, dead
                    // reading.
                    l.commNetOk = !double.IsNaN(ss);
                }
            }
            catch (Exception e)
            {
                l.commNetOk = false;
                Log.WarnOnce("signal:commnet", "CommNet signal not readable: " + e.Message);
            }

            // RemoteTech reports only connected or not, so its signal is always 1 or 0.
            l.rtOk = ReadRemoteTech(v, out l.rtConnected);
            l.rtSignal = l.rtConnected ? 1f : 0f;

            try { l.distOk = ReadDistance(v, cfg, active, out l.distSignal); }
            catch (Exception e) { l.distOk = false; Log.WarnOnce("signal:distance", "Distance signal failed: " + e.Message); }

            return l;
        }

        // An EVA's link through the best loaded vessel with a control point in suit range:
        // that vessel's own link, weakened by its distance to the kerbal.
        void ApplyRelay(Vessel eva, Settings cfg, ref Link own)
        {
            Tuning tu = cfg.tuning;
            Vessel best = null;
            // A starting best of -1 lets any in-range vessel win, even one with strength 0.
            Link bestLink = default(Link);
            double bestKm = 0;
            double bestStrength = -1;

            try
            {
                Vector3d evaPos = eva.GetWorldPos3D();
                foreach (Vessel s in FlightGlobals.VesselsLoaded)
                {
                    // Skips the kerbal itself, other kerbals and unloaded vessels.
                    if (s == null || ReferenceEquals(s, eva) || s.isEVA || !s.loaded) continue;
                    if (s.vesselType == VesselType.SpaceObject || s.vesselType == VesselType.Debris || s.vesselType == VesselType.Flag) continue;
                    if (!HasControlPoint(s)) continue;

                    double km = (s.GetWorldPos3D() - evaPos).magnitude / 1000.0;
                    double range = SignalMath.FromDistance(km, tu.evaRelayFullKm, tu.evaRelayZeroKm);
                    // Vessels beyond suit range are dropped before the costlier link read.
                    if (range <= 0) continue;

                    Link l = ReadLink(s, cfg, false, true);
                    // Same leg order as Choose, minus the override. A vessel with no readable leg
                    // counts as full signal 1.
                    double best_res = l.commNetOn && l.commNetOk ? l.cnSignal
                        : l.rtOk ? l.rtSignal
                        : l.distOk ? l.distSignal : 1f;
                    double strength = best_res * range;
                    if (strength > bestStrength)
                    {
                        bestStrength = strength;
                        best = s;
                        bestLink = l;
                        bestKm = km;
                    }
                }
            }
            catch (Exception e) { Log.WarnOnce("signal:relay", "EVA relay search failed: " + e.Message); return; }

            // With no relay in range the suit's own link is left untouched.
            if (best == null) return;
            relayName = best.vesselName;
            relayKm = bestKm;

            double full = tu.evaRelayFullKm, zero = tu.evaRelayZeroKm;
            if (bestLink.commNetOn && bestLink.commNetOk)
            {
                bool ownConnected = own.commNetOk && own.cnConnected;
                // The suit's own CommNet strength counts only if it was readable.
                own.cnSignal = (float)SignalMath.RelaySignal(own.commNetOk ? own.cnSignal : 0f, bestLink.cnSignal,
                    bestKm, full, zero);
                own.cnConnected = SignalMath.RelayConnected(ownConnected, bestLink.cnConnected, bestKm, full, zero);
                // The relay makes the CommNet leg readable even when the suit's own read failed.
                own.commNetOn = true;
                own.commNetOk = true;
            }
            if (bestLink.rtOk)
            {
                bool ownConnected = own.rtOk && own.rtConnected;
                own.rtConnected = SignalMath.RelayConnected(ownConnected, bestLink.rtConnected, bestKm, full, zero);
                // Both inputs are 1 or 0 here, so the result is the relay's distance score or 1.
                own.rtSignal = (float)SignalMath.RelaySignal(ownConnected ? 1f : 0f,
                    bestLink.rtConnected ? 1f : 0f, bestKm, full, zero);
                own.rtOk = true;
            }
            // Only when both distance legs were readable. The suit's own distance score is dropped
            // (passed as 0) in favour of the relay's.
            if (bestLink.distOk && own.distOk)
            {
                // The suit's distance leg is the relay's, budgeted by how close the relay
                // is to it.
                own.distSignal = (float)SignalMath.RelaySignal(0, bestLink.distSignal,
                    bestKm, full, zero);
            }
        }

        // A control point: any part carrying a ModuleCommand.
        static bool HasControlPoint(Vessel s)
        {
            // A vessel with no parts list has no control point.
            if (s.parts == null) return false;
            for (int i = 0; i < s.parts.Count; i++)
            {
                Part p = s.parts[i];
                if (p == null) continue;
                if (p.FindModuleImplementing<ModuleCommand>() != null) return true;
            }
            return false;
        }

        // Static noise level: highest at zero signal, none when the signal mode is off.
        public float StaticLevel(Settings cfg)
        {
            // "off" silences the static even though it is an override that reads as a full signal.
            if (cfg.signalMode == "off") return 0f;
            return (float)SignalMath.StaticLevel(signal, cfg.tuning.signalStaticMax);
        }

        bool ReadDistance(Vessel v, Settings cfg, bool active, out float sig)
        {
            sig = 1f;
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home == null || v.mainBody == null) return false;

            Tuning tu = cfg.tuning;
            // The KSC target sits on the terrain height at those coordinates.
            Vector3d ksc = home.GetWorldSurfacePosition(KscLat, KscLon, home.TerrainAltitude(KscLat, KscLon, false));
            Vector3d pos = v.GetWorldPos3D();
            double km = (pos - ksc).magnitude / 1000.0;

            bool occ = false;
            // Occlusion is tested only while orbiting the home body. Elsewhere only distance
            // counts.
            if (cfg.signalOcclusion && ReferenceEquals(v.mainBody, home))
            {
                Vector3d bodyPos = home.position;
                Vector3d rV = pos - bodyPos, rK = ksc - bodyPos;
                // A tiny margin lifts the ground target off the surface, so a vessel sitting ON
                // the pad never grazes the body.
                rK = rK + rK.normalized * 50.0;
                occ = SignalMath.Occluded(new[] { rV.x, rV.y, rV.z }, new[] { rK.x, rK.y, rK.z }, home.Radius);
            }

            // Relay reads pass active = false, so they never overwrite the flown vessel's
            // diagnostics.
            if (active) { distanceKm = km; occluded = occ; }

            sig = occ ? 0f : (float)SignalMath.FromDistance(km, tu.signalRangeFullKm, tu.signalRangeZeroKm);
            return true;
        }

        // ---------- RemoteTech ----------

        MethodInfo rtHasKsc;
        bool rtProbed;

        bool ReadRemoteTech(Vessel v, out bool connectedToKsc)
        {
            connectedToKsc = true;
            // The probe runs once per provider. A miss or a failure is cached and never retried.
            if (!rtProbed)
            {
                rtProbed = true;
                try
                {
                    foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                    {
                        // The first assembly named RemoteTech decides the outcome. The loop stops
                        // there even if the API type is absent.
                        if (a == null || a.name != "RemoteTech") continue;
                        Type api = a.assembly.GetType("RemoteTech.API.API");
                        if (api != null)
                            rtHasKsc = api.GetMethod("HasConnectionToKSC",
                                BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Guid) }, null);
                        break;
                    }
                    Log.Info(rtHasKsc != null ? "RemoteTech found, signal via RemoteTech.API.HasConnectionToKSC" : "RemoteTech not installed");
                }
                catch (Exception e) { rtHasKsc = null; Log.Info("RemoteTech probe failed: " + e.Message); }
            }

            if (rtHasKsc == null) return false;
            try
            {
                object ok = rtHasKsc.Invoke(null, new object[] { v.id });
                // A non-bool result counts as RemoteTech unavailable; connectedToKsc keeps its
                // default of true.
                if (!(ok is bool)) return false;
                connectedToKsc = (bool)ok;
                return true;
            }
            catch (Exception e) { Log.WarnOnce("signal:rt", "RemoteTech call failed: " + e.Message); return false; }
        }
    }
}
