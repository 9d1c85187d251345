// Stand-in for the game's event system (EventVoid, EventData<...>, GameEvents): Add, Remove and Fire for real.
using System;
using System.Collections.Generic;

/// <summary>
/// Handlers run in the order they were added, over a copy of the list, so a handler that adds or
/// removes handlers during Fire changes only later firings. The same delegate can be added twice
/// and then runs twice, and Remove takes out its first match.
/// </summary>
public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public string name;
    public EventVoid(string name) { this.name = name; }
    public void Add(OnEvent e) { handlers.Add(e); }
    public void Remove(OnEvent e) { handlers.Remove(e); }
    public void Fire() { foreach (OnEvent e in handlers.ToArray()) e(); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public string name;
    public EventData(string name) { this.name = name; }
    public void Add(OnEvent e) { handlers.Add(e); }
    public void Remove(OnEvent e) { handlers.Remove(e); }
    public void Fire(T data) { foreach (OnEvent e in handlers.ToArray()) e(data); }
}

public class EventData<T, U>
{
    public delegate void OnEvent(T data0, U data1);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public string name;
    public EventData(string name) { this.name = name; }
    public void Add(OnEvent e) { handlers.Add(e); }
    public void Remove(OnEvent e) { handlers.Remove(e); }
    public void Fire(T data0, U data1) { foreach (OnEvent e in handlers.ToArray()) e(data0, data1); }
}

public class EventData<T, U, V>
{
    public delegate void OnEvent(T data0, U data1, V data2);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public string name;
    public EventData(string name) { this.name = name; }
    public void Add(OnEvent e) { handlers.Add(e); }
    public void Remove(OnEvent e) { handlers.Remove(e); }
    public void Fire(T data0, U data1, V data2) { foreach (OnEvent e in handlers.ToArray()) e(data0, data1, data2); }
}

public static class GameEvents
{
    public struct FromToAction<A, B>
    {
        public A from;
        public B to;
        public FromToAction(A from, B to) { this.from = from; this.to = to; }
    }

    public struct HostedFromToAction<H, T>
    {
        public H host;
        public T from, to;
        public HostedFromToAction(H host, T from, T to) { this.host = host; this.from = from; this.to = to; }
    }

    public static class Contract
    {
        public static EventData<Contracts.Contract> onCompleted = new EventData<Contracts.Contract>("onCompleted");
        public static EventData<Contracts.Contract> onFailed = new EventData<Contracts.Contract>("onFailed");
    }

    public static EventData<HostedFromToAction<Vessel, CelestialBody>> onVesselSOIChanged = new EventData<HostedFromToAction<Vessel, CelestialBody>>("onVesselSOIChanged");
    public static EventData<ScienceData> OnExperimentDeployed = new EventData<ScienceData>("OnExperimentDeployed");
    public static EventData<ScienceData, Vessel, bool> OnTriggeredDataTransmission = new EventData<ScienceData, Vessel, bool>("OnTriggeredDataTransmission");
    public static EventData<ModuleGroundSciencePart> onGroundSciencePartDeployed = new EventData<ModuleGroundSciencePart>("onGroundSciencePartDeployed");
    public static EventData<Part> onPartDie = new EventData<Part>("onPartDie");
    public static EventData<ProtoCrewMember, ProtoCrewMember.RosterStatus, ProtoCrewMember.RosterStatus> onKerbalStatusChange = new EventData<ProtoCrewMember, ProtoCrewMember.RosterStatus, ProtoCrewMember.RosterStatus>("onKerbalStatusChange");
    public static EventData<EventReport> onCrewKilled = new EventData<EventReport>("onCrewKilled");
    public static EventData<Vessel> onVesselChange = new EventData<Vessel>("onVesselChange");
    public static EventData<Vessel> onVesselWillDestroy = new EventData<Vessel>("onVesselWillDestroy");
    public static EventData<Vessel> onVesselCrewWasModified = new EventData<Vessel>("onVesselCrewWasModified");
    public static EventData<Vessel> onVesselWasModified = new EventData<Vessel>("onVesselWasModified");
    public static EventData<Vessel> onVesselGoOffRails = new EventData<Vessel>("onVesselGoOffRails");
    public static EventData<Part> onPartUndock = new EventData<Part>("onPartUndock");
    public static EventData<Part> onPartDeCouple = new EventData<Part>("onPartDeCouple");
    public static EventData<FromToAction<Part, Part>> onCrewOnEva = new EventData<FromToAction<Part, Part>>("onCrewOnEva");
    public static EventData<FromToAction<Part, Part>> onCrewBoardVessel = new EventData<FromToAction<Part, Part>>("onCrewBoardVessel");
    public static EventData<FromToAction<Part, Part>> onPartCouple = new EventData<FromToAction<Part, Part>>("onPartCouple");
    public static EventData<FromToAction<Part, Part>> onDockingComplete = new EventData<FromToAction<Part, Part>>("onDockingComplete");
    public static EventData<HostedFromToAction<ProtoCrewMember, Part>> onCrewTransferred = new EventData<HostedFromToAction<ProtoCrewMember, Part>>("onCrewTransferred");
    public static EventData<HostedFromToAction<Vessel, Vessel.Situations>> onVesselSituationChange = new EventData<HostedFromToAction<Vessel, Vessel.Situations>>("onVesselSituationChange");
    public static EventData<FlagSite> afterFlagPlanted = new EventData<FlagSite>("afterFlagPlanted");
    public static EventData<int> onStageActivate = new EventData<int>("onStageActivate");
    public static EventVoid onGamePause = new EventVoid("onGamePause");
    public static EventVoid onGameUnpause = new EventVoid("onGameUnpause");
    public static EventVoid onHideUI = new EventVoid("onHideUI");
    public static EventVoid onShowUI = new EventVoid("onShowUI");
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid("onGUIApplicationLauncherReady");
    public static EventVoid onGUIApplicationLauncherDestroyed = new EventVoid("onGUIApplicationLauncherDestroyed");
    public static EventData<ShipConstruct, KSP.UI.Screens.CraftBrowserDialog.LoadType> onEditorLoad = new EventData<ShipConstruct, KSP.UI.Screens.CraftBrowserDialog.LoadType>("onEditorLoad");
    public static EventVoid onEditorRestart = new EventVoid("onEditorRestart");
    public static EventData<ShipConstruct> onEditorUndo = new EventData<ShipConstruct>("onEditorUndo");
    public static EventData<ShipConstruct> onEditorRedo = new EventData<ShipConstruct>("onEditorRedo");
    public static EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>("onEditorShipModified");
    public static EventData<ShipConstruct> onAboutToSaveShip = new EventData<ShipConstruct>("onAboutToSaveShip");
}
