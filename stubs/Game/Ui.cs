// Stand-in for the game's UI and global services: launcher buttons, screen messages, popups, input
// locks, game settings, time warp, the universe clock, the editor, career, contracts, CommNet,
// localization and the internal (IVA) module base. Plain state; messages and popups go to the log.
using System;
using System.Collections.Generic;
using UnityEngine;

public delegate void Callback();

public class InternalModule : MonoBehaviour
{
    public Part part;
}

public static class GameSettings
{
    public static bool KERBIN_TIME = true;
    public static float MASTER_VOLUME = 1f, VOICE_VOLUME = 1f;
    public static float UI_SCALE = 1f, UI_SCALE_NAVBALL = 1f, UI_SCALE_STAGINGSTACK = 1f, UI_SCALE_TIME = 1f, UI_SCALE_CREW = 1f;
}

public static class TimeWarp
{
    public enum Modes { HIGH }
    public static Modes WarpMode = Modes.HIGH;
    public static float CurrentRate = 1f;
}

public static class Planetarium
{
    public class Instance { public CelestialBody Sun; }
    public static Instance fetch = new Instance();
    /// <summary>The universe clock: game seconds since the start, plus what the host adds.</summary>
    public static double offset = 10000;
    public static double GetUniversalTime() { return offset + Time.time; }
}

public static class PhysicsGlobals
{
    public static double CommNetQTimesVelForBlackoutMin = 100000, CommNetQTimesVelForBlackoutMax = 2000000;
    public static double CommNetTempForBlackout = 1400, CommNetDensityForBlackout = 0.0001;
}

[Flags]
public enum ControlTypes : ulong
{
    None = 0, PAUSE = 1, TIMEWARP = 2, KEYBOARDINPUT = 4, VESSEL_SWITCHING = 8, CAMERACONTROLS = 16, All = ulong.MaxValue
}

public static class InputLockManager
{
    static readonly Dictionary<string, ControlTypes> locks = new Dictionary<string, ControlTypes>();
    public static void SetControlLock(ControlTypes t, string id) { locks[id] = t; }
    public static void RemoveControlLock(string id) { locks.Remove(id); }
    public static bool IsLocked(ControlTypes t) { foreach (ControlTypes l in locks.Values) if ((l & t) != 0) return true; return false; }
}

public static class ScreenMessages
{
    /// <summary>
    /// Writes the text to the log only, whereas the game shows it on screen for the given duration.
    /// </summary>
    public static void PostScreenMessage(string message, float duration) { Debug.Log("[screen " + duration.ToString("0") + " s] " + message); }
}

public class DialogGUIBase { }
public class DialogGUIButton : DialogGUIBase
{
    public string text; public Callback onSelected; public bool dismiss;
    public DialogGUIButton(string text, Callback onSelected, bool dismissOnSelect) { this.text = text; this.onSelected = onSelected; dismiss = dismissOnSelect; }
}
public class MultiOptionDialog
{
    public string name, message, title; public DialogGUIBase[] options;
    public MultiOptionDialog(string name, string msg, string windowTitle, GUISkin skin, params DialogGUIBase[] options) { this.name = name; message = msg; title = windowTitle; this.options = options; }
}
public class PopupDialog : MonoBehaviour
{
    public static PopupDialog SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax, MultiOptionDialog dialog, bool persistAcrossScenes, GUISkin skin, bool isModal, string titleExtras)
    {
        Debug.Log("[popup] " + dialog.title + ": " + dialog.message);
        return new GameObject("PopupDialog").AddComponent<PopupDialog>();
    }
}

public class ShipConstruct { public List<Part> parts = new List<Part>(); }
public class VesselCrewManifest
{
    public List<ProtoCrewMember> crew = new List<ProtoCrewMember>();
    /// <summary>
    /// Ignores includeNulls and returns only the listed kerbals, whereas the game's manifest also
    /// gives an entry for each empty seat when asked for nulls.
    /// </summary>
    public List<ProtoCrewMember> GetAllCrew(bool includeNulls) { return new List<ProtoCrewMember>(crew); }
}
public static class ShipConstruction { public static VesselCrewManifest ShipManifest = new VesselCrewManifest(); }
public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch;
    public ShipConstruct ship = new ShipConstruct();
    public int backups;
    /// <summary>
    /// Only counts calls, whereas the game's editor stores an undo state of the ship here.
    /// </summary>
    public void SetBackup() { backups++; }
}

public static class FlightDriver { public static bool Pause; }
public static class PauseMenu { public static bool exists, isOpen; }
public class CameraManager
{
    public enum CameraMode { Flight, Map, External, IVA, Internal }
    public static CameraManager Instance = new CameraManager();
    public CameraMode currentCameraMode = CameraMode.Flight;
}

public class Funding { public static Funding Instance = new Funding(); public double Funds = 100000; }
public class Reputation { public static Reputation Instance = new Reputation(); public static float CurrentRep = 0f; }

namespace KSP.UI.Screens.Flight.Dialogs
{
    public class ExperimentsResultDialog { public static ExperimentsResultDialog Instance; }
}

namespace Contracts
{
    public class Contract
    {
        public enum State { Generated, Offered, Active }
        public State ContractState = State.Active;
        public double FundsCompletion = 10000, FundsFailure = 5000, ScienceCompletion = 5;
        public float ReputationCompletion = 3, ReputationFailure = 2;
    }
    public class ContractSystem
    {
        public static ContractSystem Instance = new ContractSystem();
        public List<Contract> Contracts = new List<Contract>();
    }
}

namespace KSP.Localization
{
    public static class Localizer
    {
        public static string CurrentLanguage = "en-us";
        /// <summary>No string tables here: a tag comes back as itself, and a "^N"-style grammar suffix is dropped.</summary>
        public static string Format(string tag, params object[] args)
        {
            if (tag == null) return null;
            int c = tag.IndexOf('^');
            return c > 0 ? tag.Substring(0, c) : tag;
        }
    }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton
    {
        internal Callback onTrue, onFalse;
        public bool on;
        public Texture texture;
        public void SetTrue(bool makeCall = true) { on = true; if (makeCall && onTrue != null) onTrue(); }
        public void SetFalse(bool makeCall = true) { on = false; if (makeCall && onFalse != null) onFalse(); }
        /// <summary>A player's click on the button: it toggles.</summary>
        public void Click() { if (on) SetFalse(); else SetTrue(); }
    }

    public class ApplicationLauncher : MonoBehaviour
    {
        [Flags] public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32, ALWAYS = 63 }
        public static ApplicationLauncher Instance;
        public static bool Ready { get { return Instance != null; } }
        public readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();
        /// <summary>
        /// Keeps only onTrue, onFalse and the texture. The hover, enable and disable callbacks and
        /// the scenes are ignored, whereas the game's launcher calls them and shows the button only
        /// in the named scenes.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes scenes, Texture texture)
        {
            var b = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, texture = texture };
            buttons.Add(b);
            return b;
        }
        public void RemoveModApplication(ApplicationLauncherButton b) { buttons.Remove(b); }
    }

    public class CraftBrowserDialog { public enum LoadType { Normal } }

    public static class StageManager
    {
        /// <summary>Fires the active vessel's next stage.</summary>
        public static void ActivateNextStage()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null) return;
            // Only engines whose inverseStage matches the new stage react here, whereas staging in
            // the game activates every part of that stage, such as decouplers and parachutes.
            v.currentStage = Math.Max(0, v.currentStage - 1);
            // The stage's engines ignite.
            foreach (Part p in v.parts)
                if (p.inverseStage == v.currentStage)
                    foreach (PartModule m in p.Modules) if (m is ModuleEngines e) e.EngineIgnited = true;
            GameEvents.onStageActivate.Fire(v.currentStage);
        }
    }
}

namespace UniLinq { public static class Enumerable { } }
namespace CompoundParts { public class CModuleStrut : PartModule { } }
