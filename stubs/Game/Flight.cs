// Stand-in for the game's flight model: vessels, parts and part modules, crew, kerbals on EVA, bodies,
// orbits, science and resources. Plain state the host sets; only what the plug-in reads.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public double magnitude { get { return Math.Sqrt(x * x + y * y + z * z); } }
    public Vector3d normalized { get { double m = magnitude; return m > 1e-12 ? this / m : new Vector3d(); } }
    public static double Dot(Vector3d a, Vector3d b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
    public static double Distance(Vector3d a, Vector3d b) { return (a - b).magnitude; }
    public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3d operator *(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
    public static Vector3d operator /(Vector3d a, double d) { return new Vector3d(a.x / d, a.y / d, a.z / d); }
    public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
    public static explicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
}

public interface ITargetable
{
    Transform GetTransform();
    Vector3 GetObtVelocity();
    Vessel GetVessel();
}

public enum VesselType { Debris, SpaceObject, Unknown, Probe, Relay, Rover, Lander, Ship, Plane, Station, Base, EVA, Flag, DeployedScienceController, DeployedSciencePart }

[Flags]
public enum KSPActionGroup { None = 0, Stage = 1, Gear = 2, Light = 4, RCS = 8, SAS = 16, Brakes = 32, Abort = 64, Custom01 = 128, Custom02 = 256, Custom03 = 512, Custom04 = 1024, Custom05 = 2048, Custom06 = 4096, Custom07 = 8192, Custom08 = 16384, Custom09 = 32768, Custom10 = 65536 }

public class BaseAction
{
    public KSPActionGroup actionGroup;
    public static int GetGroupIndex(KSPActionGroup g)
    {
        for (int i = 0; i < 32; i++) if ((int)g == 1 << i) return i;
        throw new ArgumentException("not one group: " + g);
    }
}
public class BaseActionList : List<BaseAction> { }

public class ActionGroupList
{
    public List<bool> groups = new List<bool>(new bool[17]);
    public bool this[KSPActionGroup g] { get { return groups[BaseAction.GetGroupIndex(g)]; } set { groups[BaseAction.GetGroupIndex(g)] = value; } }
}

public class FlightCtrlState { public float mainThrottle; }

public class ManeuverNode { public double UT; public Vector3d DeltaV; }
public class PatchedConicSolver { public List<ManeuverNode> maneuverNodes = new List<ManeuverNode>(); }

public class Orbit
{
    public enum PatchTransitionType { INITIAL, FINAL, ENCOUNTER, ESCAPE }
    public double ApA, PeA, PeR, eccentricity, inclination, period, timeToAp, timeToPe, EndUT;
    public PatchTransitionType patchEndTransition = PatchTransitionType.FINAL;
    public Orbit nextPatch;
    public CelestialBody referenceBody;
}

public class CelestialBody : MonoBehaviour
{
    public string bodyName = "Kerbin";
    public string bodyDisplayName = "Kerbin^N";
    public double Radius = 600000, gravParameter = 3.5316e12, atmosphereDepth = 70000, minOrbitalDistance = 670000;
    public bool atmosphere = true, isStar, ocean = true;
    public CelestialBody referenceBody;
    public CBAttributeMapSO BiomeMap;
    public Vector3d position;
    /// <summary>
    /// The same fixed terrain height is returned for every latitude and longitude, whereas the
    /// game's body gives the height of its terrain at that point.
    /// </summary>
    public double TerrainAltitude(double lat, double lon, bool allowNegative) { return 70; }
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        double la = lat * Math.PI / 180, lo = lon * Math.PI / 180, r = Radius + alt;
        return position + new Vector3d(r * Math.Cos(la) * Math.Cos(lo), r * Math.Sin(la), r * Math.Cos(la) * Math.Sin(lo));
    }
}
public class CBAttributeMapSO { }

public class Vessel : MonoBehaviour, ITargetable
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }

    public Guid id = Guid.NewGuid();
    public string vesselName = "Vessel";
    public VesselType vesselType = VesselType.Ship;
    public Situations situation = Situations.PRELAUNCH;
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public bool isEVA, loaded = true, packed, Landed, Splashed;
    public double altitude, radarAltitude, heightFromTerrain, verticalSpeed, srfSpeed, obt_speed, latitude = -0.0972, longitude = -74.5577,
        geeForce_immediate = 1, mach, atmDensity = 1.2, dynamicPressurekPa, staticPressurekPa = 101.3, externalTemperature = 290, missionTime;
    public Vector3d obt_velocity, CoMD, upAxis = new Vector3d(0, 1, 0);
    public Vector3 angularVelocity;
    public int currentStage;
    public CelestialBody mainBody;
    public Orbit orbit = new Orbit();
    public FlightCtrlState ctrlState = new FlightCtrlState();
    public PatchedConicSolver patchedConicSolver = new PatchedConicSolver();
    public ActionGroupList ActionGroups = new ActionGroupList();
    public CommNet.CommNetVessel Connection;
    public ITargetable targetObject;

    public bool LandedOrSplashed { get { return Landed || Splashed; } }
    public List<ProtoCrewMember> GetVesselCrew()
    {
        var r = new List<ProtoCrewMember>();
        foreach (Part p in parts) r.AddRange(p.protoModuleCrew);
        return r;
    }
    public int GetCrewCount() { return GetVesselCrew().Count; }
    public Vector3d GetWorldPos3D() { return transform.position; }
    public Transform GetTransform() { return transform; }
    public Vector3 GetObtVelocity() { return (Vector3)obt_velocity; }
    public Vessel GetVessel() { return this; }
    // The game's physics: the active vessel stays at the origin, any other loaded vessel moves by
    // its velocity relative to it (a target closing in).
    void FixedUpdate()
    {
        Vessel a = FlightGlobals.ActiveVessel;
        if (a != null && a != this && loaded) transform.position += (Vector3)((obt_velocity - a.obt_velocity) * Time.fixedDeltaTime);
    }
    public Part GetReferenceTransformPart() { return rootPart; }
    public T FindPartModuleImplementing<T>() where T : class
    {
        foreach (Part p in parts) { T m = p.FindModuleImplementing<T>(); if (m != null) return m; }
        return null;
    }
    public List<T> FindPartModulesImplementing<T>() where T : class
    {
        var r = new List<T>();
        foreach (Part p in parts) r.AddRange(p.FindModulesImplementing<T>());
        return r;
    }
    public void GetConnectedResourceTotals(int id, out double amount, out double max, bool pulling)
    {
        amount = 0; max = 0;
        foreach (Part p in parts) foreach (PartResource r in p.Resources) if (r.info.id == id) { amount += r.amount; max += r.maxAmount; }
    }
}

public class PartModuleList : List<PartModule> { }

public class PartResourceDefinition { public string name; public int id; }
public class PartResourceLibrary
{
    public static PartResourceLibrary Instance = new PartResourceLibrary();
    /// <summary>A resource's id is a non-negative hash of its name (the plug-in takes a negative id as unset).</summary>
    public PartResourceDefinition GetDefinition(string name) { return new PartResourceDefinition { name = name, id = name.GetHashCode() & int.MaxValue }; }
}
public class PartResource
{
    public string resourceName;
    public double amount, maxAmount;
    public PartResourceDefinition info { get { return PartResourceLibrary.Instance.GetDefinition(resourceName); } }
}
public class PartResourceList : List<PartResource> { }

public enum ResourceFlowMode { NO_FLOW, ALL_VESSEL, STAGE_PRIORITY_FLOW }
public class Propellant
{
    public string name;
    public bool ignoreForIsp;
    public double minResToLeave;
    public int id { get { return name.GetHashCode() & int.MaxValue; } }
    /// <summary>
    /// Every propellant reports stage-priority flow here; in the game the mode comes from the
    /// resource's definition, so some resources flow vessel-wide or not at all.
    /// </summary>
    public ResourceFlowMode GetFlowMode() { return ResourceFlowMode.STAGE_PRIORITY_FLOW; }
}

public class PartSet
{
    readonly List<Part> parts;
    public PartSet(List<Part> parts) { this.parts = parts; }
    public List<Part> GetParts() { return parts; }
}

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public AvailablePart partInfo;
    public uint flightID;
    public int inverseStage;
    public double temperature = 290, maxTemp = 2000, skinTemperature = 290, skinMaxTemp = 2400;
    public PartModuleList Modules = new PartModuleList();
    public PartResourceList Resources = new PartResourceList();
    public BaseActionList Actions = new BaseActionList();
    public List<Part> children = new List<Part>();
    public Part parent;
    public PartSet crossfeedPartSet;
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule m in Modules) if (m is T t) return t;
        return null;
    }
    public List<T> FindModulesImplementing<T>() where T : class
    {
        var r = new List<T>();
        foreach (PartModule m in Modules) if (m is T t) r.Add(t);
        return r;
    }
    public PartModule AddModule(string className, bool forceAwake)
    {
        Type t = null;
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) { foreach (Type x in a.GetTypes()) if (x.Name == className && typeof(PartModule).IsAssignableFrom(x)) t = x; if (t != null) break; }
        if (t == null) return null;
        var m = (PartModule)gameObject.AddComponent(t);
        m.part = this;
        Modules.Add(m);
        return m;
    }
    public void GetConnectedResourceTotals(int id, ResourceFlowMode mode, out double amount, out double max, bool pulling)
    {
        // The flow mode is ignored and the whole vessel's totals come back, where the game counts
        // only the parts the resource can flow from under that mode.
        if (vessel != null) { vessel.GetConnectedResourceTotals(id, out amount, out max, pulling); return; }
        amount = 0; max = 0;
    }
}

public class PartModule : MonoBehaviour
{
    public Part part;
    public Vessel vessel { get { return part != null ? part.vessel : null; } }
    public BaseActionList Actions = new BaseActionList();
    public string moduleName { get { return GetType().Name; } }
    public virtual string GetInfo() { return ""; }
    public virtual string GetModuleDisplayName() { return ""; }
}

public class ModuleCommand : PartModule
{
    public enum ModuleControlState { NotEnoughCrew, NotEnoughResources, PartialManned, PartialProbe, TouchDown, Nominal }
    public int minimumCrew;
    public bool IsHibernating;
    public ModuleControlState ModuleState = ModuleControlState.Nominal;
}
public class ModuleEngines : PartModule
{
    public bool EngineIgnited, flameout;
    public float finalThrust, maxThrust = 200f;
    public List<Propellant> propellants = new List<Propellant>();
    /// <summary>A lit engine gives the throttle's share of its full thrust.</summary>
    void FixedUpdate() { finalThrust = EngineIgnited && !flameout && vessel != null ? maxThrust * vessel.ctrlState.mainThrottle : 0f; }
}
public class ModuleParachute : PartModule
{
    public enum deploymentStates { STOWED, ACTIVE, SEMIDEPLOYED, DEPLOYED, CUT }
    public deploymentStates deploymentState = deploymentStates.STOWED;
}
public class ModuleDockingNode : PartModule
{
    public string state = "Ready";
    public string nodeType = "size1";
    public Transform nodeTransform;
}
public enum AntennaType { INTERNAL, DIRECT }
public class ModuleDataTransmitter : PartModule, IScienceDataTransmitter { public AntennaType antennaType = AntennaType.DIRECT; public bool busy; public bool IsBusy() { return busy; } }
public enum WheelType { FREE, MOTORIZED, LEG }
public class ModuleWheelBase : PartModule { public WheelType wheelType; }
public class ModuleRCS : PartModule { }
public class RetractableLadder : PartModule { }
public class ModuleDecouplerBase : PartModule { }
public class ModuleProceduralFairing : PartModule { }
public class ModuleAblator : PartModule { }
public class ModuleDeployableSolarPanel : PartModule { }
public class ModuleScienceExperiment : PartModule, IScienceDataContainer
{
    public string experimentID = "temperatureScan";
    public List<ScienceData> data = new List<ScienceData>();
    public ScienceData[] GetData() { return data.ToArray(); }
}
public class ModuleResourceScanner : PartModule
{
    public float MaxAbundanceAltitude = 500f, abundance;
    public bool isEnabled = true;
    public int ScannerType;
    public string ResourceName = "Ore", ResourceDisplayName = "Ore";
    /// <summary>
    /// Always valid here, while the game's scanner answers by the vessel's current situation.
    /// </summary>
    public bool IsSituationValid() { return true; }
}
public class ModuleGroundSciencePart : PartModule { public float PowerUnitsProduced; }
public class ModuleGroundExpControl : ModuleGroundSciencePart { }
public class ModuleGroundCommsPart : ModuleGroundSciencePart { }
public class ModuleGroundExperiment : ModuleGroundSciencePart { }

public interface IScienceDataTransmitter { bool IsBusy(); }
public interface IScienceDataContainer { ScienceData[] GetData(); }

public class ScienceData
{
    public string subjectID;
    public float dataAmount;
    public ScienceData(float amount, string subjectID) { dataAmount = amount; this.subjectID = subjectID; }
}
public class ScienceSubject
{
    public string id, title;
    public float science, scienceCap = 10f, subjectValue = 1f, dataScale = 1f;
    public ScienceSubject(string id, string title) { this.id = id; this.title = title; }
}
public class ScienceExperiment
{
    public string id, experimentTitle;
    public float baseValue = 5f, scienceCap = 10f, dataScale = 1f;
    public uint biomeMask;
    public bool BiomeIsRelevantWhile(ExperimentSituations s) { return ((uint)s & biomeMask) != 0; }
}
[Flags] public enum ExperimentSituations { SrfLanded = 1, SrfSplashed = 2, FlyingLow = 4, FlyingHigh = 8, InSpaceLow = 16, InSpaceHigh = 32 }

public class ProtoCrewMember
{
    public enum Gender { Male, Female }
    public enum KerbalType { Crew, Applicant, Unowned, Tourist }
    public enum RosterStatus { Available, Assigned, Dead, Missing }
    public string name;
    public Gender gender;
    public KerbalType type = KerbalType.Crew;
    public RosterStatus rosterStatus = RosterStatus.Assigned;
    public string trait = "Pilot";
    public float courage = 0.5f, stupidity = 0.5f;
    public bool isBadass, veteran, outDueToG;
    public int experienceLevel, seatIdx;
    public Kerbal KerbalRef;
    public InternalSeat seat;
    public FlightLog careerLog = new FlightLog();
    public ProtoCrewMember(string name) { this.name = name; }
}

public class FlightLog
{
    public class Entry { public string type, target; public int flight; }
    public List<Entry> Entries = new List<Entry>();
}

public class InternalSeat { public Camera portraitCamera; public Kerbal kerbalRef; }

public class Kerbal : MonoBehaviour
{
    public string crewMemberName;
    public Part InPart;
    public Transform headTransform;
    public ProtoCrewMember protoCrewMember;
    public Camera kerbalCam;
    public RenderTexture avatarTexture;
    /// <summary>The game's portrait update: renders the kerbal's portrait camera (here its pre-cull only).</summary>
    void kerbalSeatCamUpdate(Camera cam) { if (Camera.onPreCull != null) Camera.onPreCull(cam); }
    void kerbalAvatarUpdate() { kerbalSeatCamUpdate(kerbalCam); }
}

public class KFSMState { public string name; public KFSMState(string name) { this.name = name; } }
public class KerbalFSM { public KFSMState CurrentState; }
public class KerbalAnimationState { public AnimationState State; }
public class KerbalAnimationManager { public KerbalAnimationState walkFwd, run, walkBack, strafeLeft, strafeRight; }

public class KerbalEVA : PartModule
{
    public KerbalFSM fsm = new KerbalFSM();
    public KerbalAnimationManager Animations = new KerbalAnimationManager();
    public double Fuel = 5, FuelCapacity = 5;
    public bool JetpackDeployed, JetpackIsThrusting, OnALadder, isRagdoll;
    public float walkSpeed = 0.8f, runSpeed = 2.2f;
    public KFSMState st_bound_fl = new KFSMState("Bound (Fall)"), st_bound_gr_acd = new KFSMState("Bound (Ground, ACD)"), st_bound_gr_fps = new KFSMState("Bound (Ground, FPS)"),
        st_flagAcquireHeading = new KFSMState("Flag Acquire Heading"), st_flagPlant = new KFSMState("Flag Plant"),
        st_run_acd = new KFSMState("Run (ACD)"), st_run_fps = new KFSMState("Run (FPS)"),
        st_walk_acd = new KFSMState("Walk (ACD)"), st_walk_fps = new KFSMState("Walk (FPS)");
}

public class kerbalExpressionSystem : MonoBehaviour
{
    public Animator animator;
    public float expression, fearFactor, panicLevel, wheeLevel;
    public bool isIVAController;
    public string expressionParameterName = "Expression", varianceParameterName = "Variance", secondaryVarianceParameterName = "SecondaryVariance",
        hasHelmetName = "hasHelmet", idleBoolName = "Idle", idleFloatName = "IdleFloat";
}

public class FlagSite : MonoBehaviour { public string placedBy; public Vessel vessel; }

public class FlightIntegrator : MonoBehaviour
{
    public bool isRunning = true, firstFrame;
    public Vessel Vessel;
    public double CalculateShockTemperature() { return Vessel != null ? 290 + Vessel.mach * Vessel.mach * 300 : 290; }
}

public class EventReport { public string sender; public Part origin; public EventReport(string sender, Part origin) { this.sender = sender; this.origin = origin; } }

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
    public static List<Vessel> Vessels = new List<Vessel>();
    public static List<Vessel> VesselsLoaded { get { return Vessels.FindAll(v => v != null && v.loaded); } }
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static bool ready = true;
    public static FlightGlobalsInstance fetch = new FlightGlobalsInstance();
    /// <summary>
    /// The first body in the list is returned, while the game returns the body marked as home,
    /// which in its own list is not the first entry.
    /// </summary>
    public static CelestialBody GetHomeBody() { return Bodies.Count > 0 ? Bodies[0] : null; }
    public class FlightGlobalsInstance { public ITargetable VesselTarget { get { return ActiveVessel != null ? ActiveVessel.targetObject : null; } } }
}

public class ResearchAndDevelopment
{
    public static ResearchAndDevelopment Instance = new ResearchAndDevelopment();
    public float Science;
    public static readonly Dictionary<string, ScienceExperiment> experiments = new Dictionary<string, ScienceExperiment>();
    public static readonly Dictionary<string, ScienceSubject> subjects = new Dictionary<string, ScienceSubject>();
    public static ScienceExperiment GetExperiment(string id) { ScienceExperiment e; return experiments.TryGetValue(id, out e) ? e : null; }
    public static List<string> GetExperimentIDs() { return new List<string>(experiments.Keys); }
    public static ScienceSubject GetSubjectByID(string id) { ScienceSubject s; return subjects.TryGetValue(id, out s) ? s : null; }
    public static List<ScienceSubject> GetSubjects() { return new List<ScienceSubject>(subjects.Values); }
    /// <summary>
    /// The xmitScalar argument is ignored, so transmitted and recovered data score alike here,
    /// while the game scales the value by it.
    /// </summary>
    public static float GetScienceValue(float dataAmount, ScienceSubject s, float xmitScalar = 1f) { return s == null ? 0f : Math.Max(0f, Math.Min(s.scienceCap - s.science, dataAmount / Math.Max(0.001f, s.dataScale) * s.subjectValue)); }
    public static ScienceSubject GetExperimentSubject(ScienceExperiment e, ExperimentSituations sit, CelestialBody body, string biome, string biomeDisplay)
    {
        string id = e.id + "@" + body.bodyName + sit + biome;
        ScienceSubject s;
        if (!subjects.TryGetValue(id, out s)) s = subjects[id] = new ScienceSubject(id, e.experimentTitle) { scienceCap = e.scienceCap };
        return s;
    }
}

public static class ScienceUtil
{
    /// <summary>
    /// A body with a biome map gives one fixed biome for every latitude and longitude, and a body
    /// without one gives an empty string, whereas the game looks the biome up on the body's map at
    /// that point.
    /// </summary>
    public static string GetExperimentBiome(CelestialBody b, double lat, double lon) { return b != null && b.BiomeMap != null ? "Shores" : ""; }
    public static string GetExperimentBiomeLocalized(CelestialBody b, double lat, double lon) { return GetExperimentBiome(b, lat, lon); }
    /// <summary>
    /// The biome's id comes back unchanged as its display name, where the game gives a localized
    /// name.
    /// </summary>
    public static string GetBiomedisplayName(CelestialBody b, string biome) { return biome; }
    public static ExperimentSituations GetExperimentSituation(Vessel v)
    {
        switch (v.situation)
        {
            case Vessel.Situations.LANDED: case Vessel.Situations.PRELAUNCH: return ExperimentSituations.SrfLanded;
            case Vessel.Situations.SPLASHED: return ExperimentSituations.SrfSplashed;
            // The same 18000 and 250000 altitude limits hold for every body here, where the game
            // takes the low and high boundaries from each body's own science thresholds.
            case Vessel.Situations.FLYING: return v.altitude < 18000 ? ExperimentSituations.FlyingLow : ExperimentSituations.FlyingHigh;
            default: return v.altitude < 250000 ? ExperimentSituations.InSpaceLow : ExperimentSituations.InSpaceHigh;
        }
    }
}
