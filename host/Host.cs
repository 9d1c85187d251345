// The host: plays the game's part for the plug-in outside the game. It reads commands (standard input,
// or a file named on the command line), drives the stand-in's scene loader and frame loop, builds a
// small ship in flight, fires the game's events, and prints what the plug-in did.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using CommNet;
using KSP.UI.Screens;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Host
{
    /// <summary>
    /// Set only by BuildFlight, so they point at the current flight scene's two vessels, bodies and
    /// network; target, dock, eva and board use ship and station even when another vessel is
    /// active, and NewVessel needs kerbin and net, so vessels can only be made after a flight scene
    /// has loaded.
    /// </summary>
    static Vessel ship, station;
    static CelestialBody kerbin, mun, sun;
    static CommNetwork net;
    /// <summary>
    /// Holds the subtitle lines drawn in the previous frame, so PrintNewText prints a line once
    /// when it appears and not again on each frame it stays up.
    /// </summary>
    static readonly HashSet<string> shownText = new HashSet<string>();
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Runs before Main, so the plug-in's assembly is already in the loaded-assembly list and the
    /// sound and subtitle printers are hooked before the first command runs.
    /// </summary>
    static Host()
    {
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(Veldalix.VeldalixAddon).Assembly));
        // Prints each clip as it starts, its length with two decimals in invariant form, e.g. a
        // 1.5 s clip prints "(1.50 s)".
        AudioMixer.OnStart = (s, c) => Console.WriteLine("[sound] " + s.gameObject.name + ": " + c.name + " (" + c.length.ToString("0.00", Inv) + " s)");
        EngineLoop.AfterFrame += PrintNewText;
    }

    public static void Main(string[] args)
    {
        // Each line read is one command, run in order until the input ends.
        TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
        string line;
        while ((line = input.ReadLine()) != null) Exec(line);
    }

    /// <summary>Runs one command line and prints what the plug-in did.</summary>
    public static void Exec(string line)
    {
        // Blank lines and lines starting with # are skipped without being echoed, so a command
        // file can carry its own notes.
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        Console.WriteLine("> " + line);
        // The untouched line is passed along as well, so commands such as click, type and cat can
        // take text that holds spaces.
        try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), line); }
        catch (Exception e)
        {
            // Methods reached by reflection (call, rpm, some setters) throw wrapped in
            // TargetInvocationException; unwrapping prints the plug-in's own exception. Setting
            // HOST_TRACE to any value prints the full exception with its stack instead of only the
            // message.
            Exception x = e is TargetInvocationException t ? t.InnerException : e;
            Console.WriteLine("! " + (Environment.GetEnvironmentVariable("HOST_TRACE") != null ? x.ToString() : x.Message));
        }
    }

    // New subtitle text drawn this frame.
    static void PrintNewText()
    {
        // Keeps the drawn lines that start with "text: " and strips those six characters. A line
        // that vanishes for a frame and then comes back is printed again, because the set is
        // replaced every frame.
        var now = new HashSet<string>();
        foreach (string l in GUI.LastFrame.Split('\n'))
            if (l.StartsWith("text: ")) now.Add(l.Substring(6));
        foreach (string l in now) if (!shownText.Contains(l)) Console.WriteLine("[subtitle] " + l);
        shownText.Clear(); shownText.UnionWith(now);
    }

    /// <summary>
    /// A count of zero or less runs no frame.
    /// </summary>
    static void Frames(int n) { for (int i = 0; i < n; i++) EngineLoop.Frame(); }

    static void Run(string[] a, string line)
    {
        // Everything after the first space, with its inner spacing kept, e.g. "click Open  log"
        // gives "Open  log".
        string rest = line.Contains(' ') ? line.Substring(line.IndexOf(' ') + 1) : "";
        // The trimmed line is not empty, so a[0] always exists; a missing later argument throws,
        // and Exec prints the error.
        switch (a[0])
        {
            case "scene": Scene(a[1]); break;
            case "frames": Frames(int.Parse(a[1])); break;
            // Seconds become whole frames, truncated: if a frame were 0.02 s, "seconds 1" would
            // run 50 frames and "seconds 0.03" only 1.
            case "seconds": Frames((int)(double.Parse(a[1], Inv) / Time.frameLength)); break;
            // Same frame count as seconds, but each frame waits its real length first, so code
            // that reads the wall clock sees the time pass.
            case "wait": for (int i = 0; i < (int)(double.Parse(a[1], Inv) / Time.frameLength); i++) { System.Threading.Thread.Sleep((int)(Time.frameLength * 1000)); EngineLoop.Frame(); } break;
            case "set": Set(a[1], a[2]); break;
            // The value is a fraction of each matching tank's capacity: "res LiquidFuel 0.5"
            // leaves the 360-unit tank at 180.
            case "res": foreach (Part p in Active().parts) foreach (PartResource r in p.Resources) if (r.resourceName == a[1]) r.amount = double.Parse(a[2], Inv) * r.maxAmount; break;
            case "fire": Fire(a); break;
            case "key": Key(a[1]); break;
            // The click is queued and consumed by the GUI during the next frame; if no control
            // carried that text, ClickHit stays false.
            case "click": GUI.QueueClick(rest); Frames(1); if (!GUI.ClickHit) Console.WriteLine("! no control \"" + rest + "\""); break;
            case "type": GUI.QueueType(rest); Frames(1); break;
            case "slide": GUI.QueueSlider(int.Parse(a[1]), float.Parse(a[2], Inv)); Frames(1); break;
            case "gui": Frames(1); Console.Write(GUI.LastFrame); break;
            // With no index given the first launcher button is clicked.
            case "launcher": ApplicationLauncher.Instance.buttons[a.Length > 1 ? int.Parse(a[1]) : 0].Click(); Frames(1); break;
            case "eva": Eva(a[1]); break;
            case "board": Board(); break;
            case "probe": Probe(); break;
            // The state name is matched without regard to case, through Parse's enum branch.
            case "chute": foreach (ModuleParachute c in Active().FindPartModulesImplementing<ModuleParachute>()) c.deploymentState = (ModuleParachute.deploymentStates)Parse(typeof(ModuleParachute.deploymentStates), a[1]); break;
            // The node lies the given seconds ahead of now, with the whole delta-v on the third
            // axis.
            case "node": Active().patchedConicSolver.maneuverNodes.Add(new ManeuverNode { UT = Planetarium.GetUniversalTime() + double.Parse(a[1], Inv), DeltaV = new Vector3d(0, 0, double.Parse(a[2], Inv)) }); break;
            // Puts the station the given metres along +z from the ship; the optional speed is
            // taken off the ship's z velocity, so the gap changes at that rate (0 when not given).
            case "target": ship.targetObject = station; station.transform.position = ship.transform.position + new Vector3(0, 0, float.Parse(a[1], Inv)); station.obt_velocity = ship.obt_velocity - new Vector3d(0, 0, a.Length > 2 ? double.Parse(a[2], Inv) : 0); break;
            case "mod": LoadMod(a[1]); break;
            case "call": Console.WriteLine("= " + Call(a[1], a[2], a.Skip(3).ToArray())); break;
            case "api": Api(a); break;
            case "rpm": Rpm(a); break;
            case "record": AudioMixer.recording = new List<float>(); break;
            // Without a prior record command an empty file is written; recording stops either way.
            case "wav": AudioMixer.WriteWav(a[1], AudioMixer.recording ?? new List<float>()); AudioMixer.recording = null; Console.WriteLine("wrote " + a[1]); break;
            case "cat": Console.WriteLine(File.ReadAllText(Path.Combine(KSPUtil.ApplicationRootPath, rest))); break;
            case "save": GameLoader.SaveScenarios(); Console.Write(HighLogic.CurrentGame.scenarios.ToString()); break;
            case "craft": Craft(); break;
            case "restart": GameLoader.Restart(); break;
            default: Console.WriteLine("! unknown command " + a[0]); break;
        }
    }

    static Vessel Active() { return FlightGlobals.ActiveVessel; }

    static void Scene(string name)
    {
        // Only these four names are scenes; any other throws before anything is unloaded.
        GameScenes s = name == "mainmenu" ? GameScenes.MAINMENU : name == "spacecentre" ? GameScenes.SPACECENTER
            : name == "editor" ? GameScenes.EDITOR : name == "flight" ? GameScenes.FLIGHT : throw new ArgumentException("no scene " + name);
        // The prefabs are built once, on the first main-menu load; later loads find the list
        // filled and skip this.
        if (s == GameScenes.MAINMENU && PartLoader.LoadedPartsList.Count == 0) LoadParts();
        GameLoader.LoadScene(s, () =>
        {
            // The callback empties the previous scene's vessels and bodies first, so nothing from
            // an earlier flight lingers into the new scene.
            FlightGlobals.Vessels.Clear(); FlightGlobals.ActiveVessel = null; FlightGlobals.Bodies.Clear();
            if (s != GameScenes.MAINMENU) ApplicationLauncher.Instance = new GameObject("ApplicationLauncher").AddComponent<ApplicationLauncher>();
            if (s == GameScenes.EDITOR) BuildEditor();
            if (s == GameScenes.FLIGHT) BuildFlight();
        });
        // One frame lets the plug-in start up in the new scene before the next command.
        Frames(1);
    }

    // The part prefabs the game loads at start: a command pod, a probe core and a fuel tank.
    static void LoadParts()
    {
        // DontDestroyOnLoad keeps the prefabs through every scene change; the pod gets a command
        // module needing one crew, the probe core one needing none, the tank no module. partPrefab
        // points back at the part, so BuildEditor and AddPart can copy its modules.
        foreach (string n in new[] { "mk1pod", "probeCoreOcto", "fuelTank" })
        {
            var go = new GameObject(n + "_prefab");
            Object.DontDestroyOnLoad(go);
            Part p = go.AddComponent<Part>();
            if (n != "fuelTank") { var m = go.AddComponent<ModuleCommand>(); m.part = p; m.minimumCrew = n == "mk1pod" ? 1 : 0; p.Modules.Add(m); }
            p.partInfo = new AvailablePart { name = n, title = n, partPrefab = p };
            PartLoader.LoadedPartsList.Add(p.partInfo);
        }
    }

    static void BuildEditor()
    {
        EditorLogic.fetch = new GameObject("EditorLogic").AddComponent<EditorLogic>();
        // The craft: a part made from each prefab, as the editor instantiates them (the modules with their fields).
        foreach (AvailablePart ap in PartLoader.LoadedPartsList)
        {
            Part p = new GameObject(ap.name).AddComponent<Part>();
            p.partInfo = ap;
            foreach (PartModule pm in ap.partPrefab.Modules)
            {
                var m = (PartModule)p.gameObject.AddComponent(pm.GetType());
                // Only public instance fields declared on PartModule subclasses are copied; fields
                // declared on PartModule itself are left alone, and part is then set by hand.
                foreach (FieldInfo f in pm.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) if (f.DeclaringType.IsSubclassOf(typeof(PartModule))) f.SetValue(m, f.GetValue(pm));
                m.part = p; p.Modules.Add(m);
            }
            EditorLogic.fetch.ship.parts.Add(p);
        }
        // Roster returns people already in the roster, so reloading the editor adds no duplicates;
        // the manifest takes the first two members of the roster's crew list.
        foreach (string k in new[] { "Jebediah Kerman", "Bill Kerman", "Bob Kerman" }) Roster(k);
        ShipConstruction.ShipManifest.crew = HighLogic.CurrentGame.CrewRoster.Crew.Take(2).ToList();
    }

    // Saves the craft in the editor as the game writes it: every part's persistent module fields.
    static void Craft()
    {
        // The save event fires first, so anything the plug-in writes into its fields then is what
        // gets printed.
        GameEvents.onAboutToSaveShip.Fire(EditorLogic.fetch.ship);
        foreach (Part p in EditorLogic.fetch.ship.parts)
            foreach (PartModule m in p.Modules)
                foreach (FieldInfo f in m.GetType().GetFields())
                    if (((KSPField)Attribute.GetCustomAttribute(f, typeof(KSPField)))?.isPersistant == true)
                        Console.WriteLine(p.partInfo.name + " " + m.moduleName + " " + f.Name + " = " + f.GetValue(m));
    }

    static ProtoCrewMember Roster(string name)
    {
        // An existing member of that name is returned as it is, so the traits below are set only
        // once.
        ProtoCrewMember c = HighLogic.CurrentGame.CrewRoster[name];
        if (c != null) return c;
        c = new ProtoCrewMember(name)
        {
            trait = name.StartsWith("Bob") ? "Scientist" : name.StartsWith("Bill") ? "Engineer" : name.StartsWith("Wernher") ? "Tourist" : "Pilot",
            gender = name.StartsWith("Valentina") ? ProtoCrewMember.Gender.Female : ProtoCrewMember.Gender.Male,
            courage = name.StartsWith("Bob") ? 0.3f : 0.6f, stupidity = name.StartsWith("Bill") ? 0.8f : 0.3f, isBadass = name.StartsWith("Jeb"),
        };
        if (c.trait == "Tourist") c.type = ProtoCrewMember.KerbalType.Tourist;
        HighLogic.CurrentGame.CrewRoster.Crew.Add(c);
        return c;
    }

    static CelestialBody Body(string name, double radius, CelestialBody parent, Vector3d pos)
    {
        var b = new GameObject(name).AddComponent<CelestialBody>();
        // The display name gets a suffix that the plain bodyName lacks, so code showing bodies can
        // be checked for which of the two it uses.
        b.bodyName = name; b.bodyDisplayName = name + "^N"; b.Radius = radius; b.referenceBody = parent; b.position = pos;
        FlightGlobals.Bodies.Add(b);
        return b;
    }

    static void BuildFlight()
    {
        // The ship stands on the launch pad, at the space centre.
        kerbin = Body("Kerbin", 600000, null, new Vector3d());
        // Kerbin is moved by minus the site's surface position, worked out while Kerbin sat at the
        // origin, so the pad site and the ship at world zero coincide.
        kerbin.position = new Vector3d() - kerbin.GetWorldSurfacePosition(-0.0972, -74.5577, 70);
        mun = Body("Mun", 200000, kerbin, new Vector3d(0, 12000000, 0)); mun.atmosphere = false; mun.ocean = false;
        // Kerbin was made with no parent because the Sun did not exist yet; it is set here.
        sun = Body("Sun", 261600000, null, new Vector3d(13599840256, 0, 0)); sun.isStar = true; kerbin.referenceBody = sun;
        Planetarium.fetch.Sun = sun;
        net = new CommNetwork();
        // The home station transmits at 2e9, far above the 500000 each vessel gets in NewVessel.
        var ksc = new CommNode { isHome = true, antennaTransmit = new CommNodeAntenna { power = 2e9 }, precisePosition = kerbin.GetWorldSurfacePosition(-0.0972, -74.5577, 70) };
        net.Add(ksc);
        // HOST_CREW is a comma-separated list of names; empty entries are skipped, so an empty
        // variable gives an uncrewed pod.
        string[] crew = Environment.GetEnvironmentVariable("HOST_CREW")?.Split(',') ?? new[] { "Jebediah Kerman", "Valentina Kerman", "Bob Kerman" };
        ship = NewVessel("Veldalix Test");
        // Modules passed to AddPart come first, so Modules[0] is the command module here and the
        // casts below find it.
        Part pod = AddPart(ship, "mk1pod", typeof(ModuleCommand));
        ((ModuleCommand)pod.Modules[0]).minimumCrew = 1;
        foreach (string name in crew.Where(n => n.Length > 0)) Seat(pod, Roster(name.Trim()));
        AddPart(ship, "probeCoreOcto", typeof(ModuleCommand));
        Part tank = AddPart(ship, "fuelTank");
        tank.Resources.Add(new PartResource { resourceName = "LiquidFuel", amount = 360, maxAmount = 360 });
        tank.Resources.Add(new PartResource { resourceName = "Oxidizer", amount = 440, maxAmount = 440 });
        Part engine = AddPart(ship, "liquidEngine", typeof(ModuleEngines));
        ((ModuleEngines)engine.Modules[0]).propellants.AddRange(new[] { new Propellant { name = "LiquidFuel" }, new Propellant { name = "Oxidizer" } });
        // Engine and decoupler are in stage 1, the chute in stage 0, and the ship starts at stage
        // 2.
        engine.inverseStage = 1;
        // The engine draws from the tank: its crossfeed set, as the game builds it.
        engine.crossfeedPartSet = new PartSet(new List<Part> { tank, engine });
        // The player's action groups: the engine on Custom01, the chute on Abort.
        engine.Modules[0].Actions.Add(new BaseAction { actionGroup = KSPActionGroup.Custom01 });
        AddPart(ship, "decoupler", typeof(ModuleDecouplerBase)).inverseStage = 1;
        Part chute = AddPart(ship, "parachuteSingle", typeof(ModuleParachute));
        chute.inverseStage = 0;
        chute.Modules[0].Actions.Add(new BaseAction { actionGroup = KSPActionGroup.Abort });
        Part port = AddPart(ship, "dockingPort2", typeof(ModuleDockingNode));
        ((ModuleDockingNode)port.Modules[0]).nodeTransform = port.transform;
        AddPart(ship, "longAntenna", typeof(ModuleDataTransmitter));
        AddPart(ship, "batteryPack").Resources.Add(new PartResource { resourceName = "ElectricCharge", amount = 200, maxAmount = 200 });
        AddPart(ship, "sensorThermometer", typeof(ModuleScienceExperiment));
        // Registers the experiment that the science event builds its subject ids from.
        ResearchAndDevelopment.experiments["temperatureScan"] = new ScienceExperiment { id = "temperatureScan", experimentTitle = "Temperature Scan" };
        ship.currentStage = 2;
        station = NewVessel("Kerbin Station");
        station.vesselType = VesselType.Station; station.situation = Vessel.Situations.ORBITING;
        Part sport = AddPart(station, "dockingPort2", typeof(ModuleDockingNode));
        ((ModuleDockingNode)sport.Modules[0]).nodeTransform = sport.transform;
        // The station lies ahead of the ship (+z), its port turned back to face the ship's.
        sport.transform.rotation = Quaternion.Euler(0, 180, 0);
        // 2000 m ahead on +z; the target command moves it.
        station.transform.position = new Vector3(0, 0, 2000);
        FlightGlobals.ActiveVessel = ship;
    }

    static Vessel NewVessel(string name)
    {
        // Needs kerbin and net from BuildFlight; each vessel gets its own comm node at its
        // transform and joins the network and the vessel list.
        var v = new GameObject(name).AddComponent<Vessel>();
        v.vesselName = name; v.mainBody = kerbin; v.orbit.referenceBody = kerbin;
        // The same ship keeps its id from one flight scene to the next, as it does in the save.
        v.id = new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(name)));
        v.Connection = new CommNetVessel { Comm = new CommNode(v.transform) { antennaTransmit = new CommNodeAntenna { power = 500000 } } };
        // The game's flight integrator, which works out the shock temperature from the mach number.
        v.gameObject.AddComponent<FlightIntegrator>().Vessel = v;
        net.Add(v.Connection.Comm);
        FlightGlobals.Vessels.Add(v);
        return v;
    }

    static Part AddPart(Vessel v, string name, params Type[] modules)
    {
        var go = new GameObject(name);
        go.transform.SetParent(v.transform);
        Part p = go.AddComponent<Part>();
        // The id counts the vessel list, which already holds v: the ship's first part gets 0 + 1 +
        // 100 = 101, and the station's first part 0 + 1 + 200 = 201.
        p.vessel = v; p.flightID = (uint)(v.parts.Count + 1 + FlightGlobals.Vessels.Count * 100);
        // A name with no loaded prefab gets a bare part info with no prefab.
        p.partInfo = PartLoader.getPartInfoByName(name) ?? new AvailablePart { name = name, title = name };
        foreach (Type t in modules) { var m = (PartModule)go.AddComponent(t); m.part = p; p.Modules.Add(m); }
        // The other modules of the part's prefab (the voicelines module on command parts), with the fields of
        // the craft last built in the editor, as the game launches it, else with the prefab's.
        Part from = EditorLogic.fetch?.ship.parts.FirstOrDefault(x => x.partInfo.name == name) ?? p.partInfo.partPrefab;
        if (from is not null)
            foreach (PartModule pm in from.Modules.Where(x => !modules.Contains(x.GetType())))
            {
                var m = (PartModule)go.AddComponent(pm.GetType());
                foreach (FieldInfo f in pm.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) if (f.DeclaringType.IsSubclassOf(typeof(PartModule))) f.SetValue(m, f.GetValue(pm));
                m.part = p; p.Modules.Add(m);
            }
        // The first part becomes root and every later part a direct child of it, giving a flat
        // tree.
        if (v.rootPart == null) v.rootPart = p; else { p.parent = v.rootPart; v.rootPart.children.Add(p); }
        v.parts.Add(p);
        return p;
    }

    // A kerbal's body: head and jaw bones, an expression system, a portrait camera.
    static GameObject Body(ProtoCrewMember c, Transform parent)
    {
        // The head is the root's only direct child and the jaw sits under it; Seat reads the head
        // as child 0.
        var root = new GameObject("kerbal_" + c.name);
        root.transform.SetParent(parent);
        var head = new GameObject("bn_headPivot_b01"); head.transform.SetParent(root.transform);
        var jaw = new GameObject("bn_lowerJaw01"); jaw.transform.SetParent(head.transform);
        var kes = root.AddComponent<kerbalExpressionSystem>();
        kes.animator = root.AddComponent<Animator>();
        kes.animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "kerbalIVA" };
        // The animator has just one parameter, a float named Expression.
        kes.animator.parameters = new[] { new AnimatorControllerParameter { name = "Expression", type = AnimatorControllerParameterType.Float } };
        return root;
    }

    static void Seat(Part pod, ProtoCrewMember c)
    {
        c.rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
        // The seat index is the crew count before adding, so seats 0, 1, 2 sit at x = -0.7, 0 and
        // 0.7.
        c.seatIdx = pod.protoModuleCrew.Count;
        pod.protoModuleCrew.Add(c);
        GameObject b = Body(c, pod.transform);
        // The seats sit side by side, 0.7 m apart.
        b.transform.localPosition = new Vector3(0.7f * c.seatIdx - 0.7f, 0, 0);
        Kerbal k = b.AddComponent<Kerbal>();
        k.crewMemberName = c.name; k.protoCrewMember = c; k.InPart = pod; k.headTransform = b.transform.GetChild(0);
        k.kerbalCam = new GameObject("cam_" + c.name).AddComponent<Camera>();
        // Each kerbal's portrait camera renders into its own 128 by 128 texture.
        k.avatarTexture = new RenderTexture(128, 128, 24);
        k.kerbalCam.targetTexture = k.avatarTexture;
        c.KerbalRef = k;
        c.seat = new InternalSeat { portraitCamera = k.kerbalCam, kerbalRef = k };
    }

    /// <summary>
    /// Works on the ship's pod whatever vessel is active, and picks the first crew member whose
    /// name starts with the given text.
    /// </summary>
    static void Eva(string first)
    {
        Part pod = ship.rootPart;
        ProtoCrewMember c = pod.protoModuleCrew.FirstOrDefault(k => k.name.StartsWith(first)) ?? throw new ArgumentException("no " + first + " aboard");
        pod.protoModuleCrew.Remove(c);
        Object.Destroy(c.KerbalRef.gameObject); c.KerbalRef = null;
        // The EVA vessel is named after the kerbal, so it gets that kerbal's fixed id.
        Vessel eva = NewVessel(c.name);
        eva.isEVA = true; eva.vesselType = VesselType.EVA; eva.situation = ship.situation; eva.Landed = ship.Landed; eva.altitude = ship.altitude;
        // KerbalEVA is Modules[0] of the EVA part, which Parse and Target rely on for eva and
        // state names.
        Part p = AddPart(eva, "kerbalEVA", typeof(KerbalEVA));
        p.protoModuleCrew.Add(c);
        Body(c, p.transform);
        p.gameObject.AddComponent<kerbalExpressionSystem>();
        // The EVA event fires before the EVA vessel becomes active, and the vessel-change event
        // last.
        GameEvents.onCrewOnEva.Fire(new GameEvents.FromToAction<Part, Part>(pod, p));
        FlightGlobals.ActiveVessel = eva;
        GameEvents.onVesselChange.Fire(eva);
    }

    static void Board()
    {
        Vessel eva = Active();
        // Assumes the active vessel is an EVA vessel with one crew member.
        ProtoCrewMember c = eva.GetVesselCrew()[0];
        // The board event fires while the EVA vessel still exists, so handlers can read it.
        GameEvents.onCrewBoardVessel.Fire(new GameEvents.FromToAction<Part, Part>(eva.rootPart, ship.rootPart));
        FlightGlobals.Vessels.Remove(eva); Object.Destroy(eva.gameObject);
        // The seat index comes from the current count, so a kerbal who leaves a full three-seat
        // pod returns to seat 2 whatever seat they had.
        Seat(ship.rootPart, c);
        FlightGlobals.ActiveVessel = ship;
        GameEvents.onVesselChange.Fire(ship);
    }

    static void Probe()
    {
        // A separate uncrewed vessel that becomes active, for code that needs a probe without
        // crew.
        Vessel v = NewVessel("Probe One");
        v.vesselType = VesselType.Probe; v.situation = ship.situation;
        AddPart(v, "probeCoreOcto", typeof(ModuleCommand));
        AddPart(v, "longAntenna", typeof(ModuleDataTransmitter));
        AddPart(v, "batteryPack").Resources.Add(new PartResource { resourceName = "ElectricCharge", amount = 100, maxAmount = 100 });
        AddPart(v, "sensorThermometer", typeof(ModuleScienceExperiment));
        // A light, on the Light group as the game binds lights.
        AddPart(v, "spotLight1").Actions.Add(new BaseAction { actionGroup = KSPActionGroup.Light });
        FlightGlobals.ActiveVessel = v;
        GameEvents.onVesselChange.Fire(v);
    }

    static object Parse(Type t, string s)
    {
        // "null" gives null only for reference types; for a value type it falls through and fails
        // to convert.
        if (s == "null" && !t.IsValueType) return null;
        if (t.IsEnum) return Enum.Parse(t, s, true);
        // An EVA state by the module's field name, e.g. st_walk_acd.
        if (t == typeof(KFSMState)) return typeof(KerbalEVA).GetField(s).GetValue(Active().rootPart.Modules[0]);
        // Three comma-separated invariant numbers, e.g. "0,0,12.5".
        if (t == typeof(Vector3d)) { double[] x = s.Split(',').Select(z => double.Parse(z, Inv)).ToArray(); return new Vector3d(x[0], x[1], x[2]); }
        // Invariant culture, so "0.5" parses the same whatever the machine's locale.
        return Convert.ChangeType(s, t, Inv);
    }

    // set <vessel field> <value>, or set <Type>.<static field> <value>; a longer path walks fields
    // (Connection.InPlasma, eva.fsm.CurrentState, CameraManager.Instance.currentCameraMode)
    static void Set(string name, string value)
    {
        object target = Active();
        if (name.Contains('.'))
        {
            // Splits at the last dot: "Connection.InPlasma" reads the vessel's Connection field
            // and sets InPlasma on it; "CameraManager.Instance.currentCameraMode" reads the
            // Instance member of that type.
            string tn = name.Substring(0, name.LastIndexOf('.'));
            name = name.Substring(tn.Length + 1);
            target = Target(tn);
        }
        Type type = target as Type ?? target.GetType();
        // A Type target means a static member, so the instance is null.
        object inst = target is Type ? null : target;
        // A field of that name is preferred; a property is tried only when there is none.
        FieldInfo f = type.GetField(name);
        if (f != null) { f.SetValue(inst, Parse(f.FieldType, value)); return; }
        PropertyInfo p = type.GetProperty(name) ?? throw new ArgumentException("no field " + name);
        p.SetValue(inst, Parse(p.PropertyType, value));
    }

    // The object a dotted name stands for: eva (the EVA module), a field of the active vessel, a type,
    // or a field or property of one of these.
    static object Target(string tn)
    {
        // Tried in order: eva, a field of the active vessel, a type name, then the prefix resolved
        // by recursion with its last member read.
        if (tn == "eva") return Active().rootPart.Modules[0];
        FieldInfo vf = typeof(Vessel).GetField(tn);
        if (vf != null) return vf.GetValue(Active());
        int dot = tn.LastIndexOf('.');
        // For a name with no dot the type lookup's exception passes up; with a dot it is swallowed
        // and the name is split. E.g. "eva.fsm" is no type, so "eva" gives the EVA module and fsm
        // is read from it.
        try { return FindType(tn); }
        catch (ArgumentException) when (dot > 0) { }
        object o = Target(tn.Substring(0, dot));
        Type t = o as Type ?? o.GetType();
        object inst = o is Type ? null : o;
        string m = tn.Substring(dot + 1);
        // A field wins over a property of the same name; static members are read with a null
        // instance.
        return t.GetField(m) != null ? t.GetField(m).GetValue(inst) : (t.GetProperty(m) ?? throw new ArgumentException("no field " + m)).GetValue(inst);
    }

    static Type FindType(string name)
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Each assembly is tried first by the exact name, then inside the plug-in's namespace;
            // the first match in assembly order wins.
            Type t = asm.GetType(name) ?? asm.GetType("Veldalix." + name);
            if (t != null) return t;
        }
        throw new ArgumentException("no type " + name);
    }

    static object Call(string type, string method, string[] args)
    {
        Type t = FindType(type);
        object inst = null;
        // Picks the first public method with that name and argument count, so overloads with the
        // same count cannot be chosen between.
        MethodInfo m = t.GetMethods().FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
        if (m == null) throw new ArgumentException("no method " + method);
        // An instance method runs on the type's static Instance property or field; with neither it
        // gets a null instance.
        if (!m.IsStatic) inst = t.GetProperty("Instance")?.GetValue(null) ?? t.GetField("Instance")?.GetValue(null);
        ParameterInfo[] ps = m.GetParameters();
        // Each text argument is converted by Parse to its parameter's type, so enums, null,
        // vectors and EVA states all work here.
        return m.Invoke(inst, ps.Select((p, i) => Parse(p.ParameterType, args[i])).ToArray());
    }

    static void LoadMod(string name)
    {
        // One name gets an empty in-memory assembly, present only by name; any other is loaded
        // from a DLL beside the host.
        Assembly asm = name == "Quindar"
            ? AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Quindar"), AssemblyBuilderAccess.Run)
            : Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, name + ".dll"));
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(asm));
        // RemoteTech replaces CommNet: with it installed the game runs with CommNet off.
        if (name == "RemoteTech") HighLogic.CurrentGame.Parameters.Difficulty.EnableCommNet = false;
        Console.WriteLine("loaded " + asm.GetName().Name);
    }

    static void Key(string spec)
    {
        EventModifiers mods = EventModifiers.None;
        KeyCode key = KeyCode.None;
        // "LeftShift+F5" gives the Shift modifier with F5; key names are case-sensitive, the last
        // non-modifier wins, and with only modifiers the key stays None.
        foreach (string k in spec.Split('+'))
        {
            if (k == "LeftAlt" || k == "Alt") mods |= EventModifiers.Alt;
            else if (k == "LeftControl" || k == "Ctrl") mods |= EventModifiers.Control;
            else if (k == "LeftShift" || k == "Shift") mods |= EventModifiers.Shift;
            else key = (KeyCode)Enum.Parse(typeof(KeyCode), k);
        }
        GUI.QueueKey(key, mods);
        Frames(1);
    }

    static Part FindPart(string name)
    {
        // Matches either the GameObject name or the part info name.
        return Active().parts.FirstOrDefault(p => p.name == name || p.partInfo.name == name) ?? throw new ArgumentException("no part " + name);
    }

    static void Fire(string[] a)
    {
        Vessel v = Active();
        // Every event ends with one frame, so the plug-in's reaction shows in the output of the
        // same command.
        switch (a[1])
        {
            case "stage": StageManager.ActivateNextStage(); break;
            case "situation":
                var from = v.situation;
                v.situation = (Vessel.Situations)Enum.Parse(typeof(Vessel.Situations), a[2], true);
                // Landed is true for LANDED and PRELAUNCH and Splashed only for SPLASHED, so the
                // flags never disagree with the situation.
                v.Landed = v.situation == Vessel.Situations.LANDED || v.situation == Vessel.Situations.PRELAUNCH;
                v.Splashed = v.situation == Vessel.Situations.SPLASHED;
                GameEvents.onVesselSituationChange.Fire(new GameEvents.HostedFromToAction<Vessel, Vessel.Situations>(v, from, v.situation));
                break;
            case "soi":
                // First throws when no body has that name; the error goes to Exec.
                CelestialBody to = FlightGlobals.Bodies.First(b => b.bodyName == a[2]), old = v.mainBody;
                v.mainBody = to; v.orbit.referenceBody = to;
                GameEvents.onVesselSOIChanged.Fire(new GameEvents.HostedFromToAction<Vessel, CelestialBody>(v, old, to));
                break;
            case "partdie":
                Part p = FindPart(a[2]);
                // The event fires before the part is removed and destroyed, so handlers still see
                // it on the vessel.
                GameEvents.onPartDie.Fire(p);
                v.parts.Remove(p); Object.Destroy(p.gameObject);
                break;
            case "decouple": GameEvents.onPartDeCouple.Fire(FindPart(a[2])); break;
            case "science":
                // The subject id joins the experiment, the body name and the situation; it is
                // registered once and reused after that.
                string subject = "temperatureScan@" + v.mainBody.bodyName + ScienceUtil.GetExperimentSituation(v);
                if (ResearchAndDevelopment.GetSubjectByID(subject) == null) ResearchAndDevelopment.subjects[subject] = new ScienceSubject(subject, "Temperature Scan");
                var data = new ScienceData(a.Length > 2 ? float.Parse(a[2], Inv) : 8f, subject);
                var exp = v.FindPartModuleImplementing<ModuleScienceExperiment>();
                // The data goes to the first experiment module, if there is one; the event fires
                // either way, with 8 as the default amount.
                if (exp != null) exp.data.Add(data);
                GameEvents.OnExperimentDeployed.Fire(data);
                break;
            case "transmit":
                // The antennas are busy while the data goes out (2 s, or the seconds given); then it has arrived.
                var tx = v.FindPartModulesImplementing<ModuleDataTransmitter>();
                tx.ForEach(t => t.busy = true);
                // Busy for the given seconds, or 2 by default, converted to frames as the seconds
                // command does.
                Frames((int)((a.Length > 2 ? double.Parse(a[2], Inv) : 2) / Time.frameLength));
                tx.ForEach(t => t.busy = false);
                GameEvents.OnTriggeredDataTransmission.Fire(new ScienceData(8f, "temperatureScan@KerbinSrfLanded"), v, false);
                break;
            case "ground":
                var gp = AddPart(v, "groundExperiment", typeof(ModuleGroundExperiment));
                GameEvents.onGroundSciencePartDeployed.Fire((ModuleGroundSciencePart)gp.Modules[0]);
                break;
            case "contract":
                var c = new Contracts.Contract();
                // Only "complete" counts as completed; any other word fires the failed event.
                if (a[2] == "complete") GameEvents.Contract.onCompleted.Fire(c); else GameEvents.Contract.onFailed.Fire(c);
                break;
            case "killed":
                ProtoCrewMember k = HighLogic.CurrentGame.CrewRoster.Crew.First(x => x.name.StartsWith(a[2]));
                // The kerbal is looked up in the whole roster by name prefix and taken off every
                // part of the active vessel.
                foreach (Part pp in v.parts) pp.protoModuleCrew.Remove(k);
                // The old status is kept so the status-change event can report both values; the
                // three events fire as killed, status change, crew modified.
                var before = k.rosterStatus; k.rosterStatus = ProtoCrewMember.RosterStatus.Dead;
                GameEvents.onCrewKilled.Fire(new EventReport(k.name, v.rootPart));
                GameEvents.onKerbalStatusChange.Fire(k, before, k.rosterStatus);
                GameEvents.onVesselCrewWasModified.Fire(v);
                break;
            case "destroyed": GameEvents.onVesselWillDestroy.Fire(v); break;
            case "dock":
                // My port is the first part whose first module is a docking node; the station's
                // port is its first part.
                Part mine = v.parts.First(x => x.Modules.Count > 0 && x.Modules[0] is ModuleDockingNode), theirs = station.parts[0];
                GameEvents.onPartCouple.Fire(new GameEvents.FromToAction<Part, Part>(mine, theirs));
                GameEvents.onDockingComplete.Fire(new GameEvents.FromToAction<Part, Part>(mine, theirs));
                // Docked, the two move as one.
                station.obt_velocity = v.obt_velocity;
                break;
            case "undock": GameEvents.onPartUndock.Fire(v.parts.First(x => x.Modules.Count > 0 && x.Modules[0] is ModuleDockingNode)); break;
            case "flag":
                var flag = new GameObject("Flag").AddComponent<FlagSite>();
                flag.placedBy = v.vesselName; flag.vessel = v;
                GameEvents.afterFlagPlanted.Fire(flag);
                break;
            case "ag":
                var g = (KSPActionGroup)Enum.Parse(typeof(KSPActionGroup), a[2]);
                // Toggles the group, so giving the same group twice returns it to its first state.
                v.ActionGroups[g] = !v.ActionGroups[g];
                break;
            case "pause": GameEvents.onGamePause.Fire(); break;
            case "unpause": GameEvents.onGameUnpause.Fire(); break;
            default: throw new ArgumentException("no event " + a[1]);
        }
        Frames(1);
    }

    // api trigger <event> [slot=value ...]: a number goes to numbers, anything else to names; a word
    // with no = goes on with the value before it.
    static void Api(string[] a)
    {
        var names = new Dictionary<string, string>();
        var numbers = new Dictionary<string, double>();
        string slot = null;
        foreach (string w in a.Skip(3))
        {
            int eq = w.IndexOf('=');
            // E.g. "body=Mun reason=low fuel dv=120" gives body "Mun", reason "low fuel" and dv
            // 120 as a number. Words before the first slot are dropped, and "=x" starts no slot.
            if (eq > 0) names[slot = w.Substring(0, eq)] = w.Substring(eq + 1);
            else if (slot != null) names[slot] += " " + w;
        }
        foreach (var kv in names.ToList())
            if (double.TryParse(kv.Value, NumberStyles.Float, Inv, out double n)) { numbers[kv.Key] = n; names.Remove(kv.Key); }
        object r = a[1] == "trigger" ? Veldalix.VeldalixApi.Trigger(a[2], Active(), null, numbers, names)
            : a[1] == "cancel" ? Veldalix.VeldalixApi.Cancel(a[2])
            : a[1] == "has" ? (object)Veldalix.VeldalixApi.HasLines(a[2]) : throw new ArgumentException("api trigger|cancel|has <event>");
        Console.WriteLine("= " + r);
    }

    /// <summary>
    /// Made on the first rpm command and kept for all later ones, across scenes too.
    /// </summary>
    static InternalModule page, overlay;
    static ConfigNode rpmPage;
    static int rpmWidth, rpmHeight;

    // What RasterPropMonitor does with the prop config's page: creates the handlers it names, loads
    // their fields from it, and calls the methods it names: references, activation, text, buttons.
    static void Rpm(string[] a)
    {
        if (page == null)
        {
            // Takes the first prop module with that name whose page handler is the comms page; if
            // there is none, First throws.
            ConfigNode rpm = GameDatabase.Instance.GetConfigNodes("PROP").SelectMany(p => p.GetNodes("MODULE"))
                .First(m => m.GetValue("name") == "RasterPropMonitor" && m.GetNode("PAGE")?.GetNode("PAGEHANDLER")?.GetValue("name") == "RpmCommsPage");
            rpmPage = rpm.GetNode("PAGE");
            rpmWidth = int.Parse(rpm.GetValue("screenWidth")); rpmHeight = int.Parse(rpm.GetValue("screenHeight"));
            var prop = new GameObject("RPM_prop");
            page = Handler(prop, "PAGEHANDLER");
            overlay = Handler(prop, "BACKGROUNDHANDLER");
            // The page receives both handlers, then is made active on screen 0, in that order,
            // before any draw or button.
            Invoke(page, "PAGEHANDLER", "getHandlerReferencesMethod", page, overlay);
            Invoke(page, "PAGEHANDLER", "pageActiveMethod", true, 0);
        }
        // show prints the page text for the configured screen size; button passes the index and
        // runs a frame; unicode draws the background into a 640 by 640 texture.
        if (a[1] == "show") Console.WriteLine(Invoke(page, "PAGEHANDLER", "method", rpmWidth, rpmHeight));
        else if (a[1] == "button") { Invoke(page, "PAGEHANDLER", "buttonClickMethod", int.Parse(a[2])); Frames(1); }
        else if (a[1] == "unicode") Console.WriteLine("= " + Invoke(overlay, "BACKGROUNDHANDLER", "method", new RenderTexture(640, 640, 24), 1f));
    }

    static InternalModule Handler(GameObject prop, string node)
    {
        ConfigNode cfg = rpmPage.GetNode(node);
        // The config node names the handler type; FindType also finds it inside the plug-in's
        // namespace.
        var m = (InternalModule)prop.AddComponent(FindType(cfg.GetValue("name")));
        // The handler's part is the ship's root when a flight has been built, else null.
        m.part = ship != null ? ship.rootPart : null;
        foreach (FieldInfo f in m.GetType().GetFields())
            if (f.IsDefined(typeof(KSPField), false) && cfg.HasValue(f.Name)) f.SetValue(m, Parse(f.FieldType, cfg.GetValue(f.Name)));
        return m;
    }

    static object Invoke(InternalModule m, string node, string key, params object[] args)
    {
        // The config gives the method name under the key; it is looked up by name alone, and the
        // arguments are passed without conversion.
        return m.GetType().GetMethod(rpmPage.GetNode(node).GetValue(key)).Invoke(m, args);
    }
}
