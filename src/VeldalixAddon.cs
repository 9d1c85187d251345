/*
 * Runs the flight-scene audio layer: one MonoBehaviour builds every voice channel, subscribes to
 * the KSP game events and, on each frame, decides whether and how loudly the radio may be heard.
 * FixedUpdate samples the active vessel into the shared sample struct and feeds the stress model.
 * Update reads that sample, re-evaluates the gate, fades gateGain, runs the directors, pollers and
 * sound effect tickers in a fixed order, and ends by pushing gains into every channel through
 * UpdateChannels. Event handlers mostly mark caches dirty (roster, docking geometry, chutes) or
 * fire one-shot sounds, and leave rebuilds to the next Update. When a closed gate's fade reaches
 * zero, HardSilence stops all channels and resets the directors, and the next opening calls the
 * directors' gate-opened hooks. Start must finish first: most entry points check started and do
 * nothing until it is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Veldalix
{
    /// <summary>
    /// The KSP addon singleton. Owns every subsystem, applies the flight gate, hooks the
    /// KSP events, and makes the final gain decision on each frame.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class VeldalixAddon : MonoBehaviour
    {
        /// <summary>Mod version, written to the log.</summary>
        public const string Version = "1.0.1";

        /// <summary>The gate reason that means audio is on the air.</summary>
        public const string GateOpenReason = "open";

        // Gate reasons that CLOSE the gate and force a hard silence. A reason is either one of
        // these or GateOpenReason.
        private const string RDisabled = "disabled";
        /// <summary>
        /// EvaluateGate returns these constant instances themselves, and Update and
        /// FinalCallAllowed compare reasons with ReferenceEquals. A reason string built at runtime
        /// with the same text would therefore not match any of them.
        /// </summary>
        private const string RMuted = "muted";
        private const string RScene = "not flight";
        private const string RNoVessel = "no vessel";
        private const string RNotLoaded = "not loaded";
        private const string REva = "EVA";
        private const string RNoCrew = "no crew";
        private const string RWarp = "warp";
        private const string RPaused = "paused";
        private const string RDestroyed = "vessel destroyed";

        /// <summary>Current settings.</summary>
        public Settings settings;
        /// <summary>The stress model.</summary>
        public StressModel stress;
        /// <summary>The latest flight sample built in FixedUpdate.</summary>
        public FlightSample sample;

        /// <summary>Control net voice channel.</summary>
        public VoiceChannel control;
        /// <summary>Control net carrier bed.</summary>
        public VoiceChannel controlBed;
        /// <summary>Radio static channel.</summary>
        public VoiceChannel staticCh;
        /// <summary>Blackout bed stream.</summary>
        public VoiceChannel blackoutBedCh;
        /// <summary>Blackout burst stream.</summary>
        public VoiceChannel blackoutBurstCh;
        /// <summary>Quiet carrier and crew noise bed.</summary>
        public VoiceChannel crewBed;
        /// <summary>The chatter scheduler.</summary>
        public ChatterDirector director;
        /// <summary>The runtime phrase player.</summary>
        public RuntimeVoice runtimeVoice;
        /// <summary>The beep scheduler.</summary>
        public BeepDirector beeps;
        /// <summary>The blackout effect machine.</summary>
        public BlackoutMachine blackout;

        /// <summary>
        /// Both are created in Start and stay null if Start never reaches them, which is why
        /// Update, OnGUI and OnDestroy test them for null.
        /// </summary>
        SettingsWindow window;
        DebugOverlay overlay;
        /// <summary>The mouth animation driver.</summary>
        public MouthDriver mouth;
        /// <summary>The eye, lid and wink animation driver for portrait mods.</summary>
        public FaceDriver face;
        /// <summary>Portrait refresh component.</summary>
        public PortraitRefresh portraits;
        /// <summary>The game event hub.</summary>
        public GameEventHub events;
        /// <summary>
        /// Created in Start. Its Busy flag drives ModIsHoldsAir through ModHoldsAir, and its
        /// FrozenAboard count lets EvaluateGate keep an uncrewed vessel on the air as a frozen
        /// ship.
        /// </summary>
        DeepFreezeBridge deepFreeze;
        /// <summary>
        /// Latches after the first exception from the event hub's Tick, so TickEvents logs that
        /// failure once instead of every frame; nothing in this class clears it.
        /// </summary>
        bool eventsTickFailed;
        /// <summary>True while the radio is allowed to speak.</summary>
        public bool gateOpen;
        /// <summary>Fade gain the gate is currently applying.</summary>
        public float gateGain;
        /// <summary>True while the game is paused.</summary>
        public bool paused;
        /// <summary>
        /// Set and cleared by the game pause events. IsPaused ORs it with the game's own pause
        /// state, and the field paused holds the combined result so Update can detect a change.
        /// </summary>
        bool pauseEventFlag;
        /// <summary>
        /// Toggled by the hide and show UI events. OnGUI draws nothing while it is set, and Update
        /// releases the window's input lock.
        /// </summary>
        bool uiHidden;

        /// <summary>True while settings changed but are not yet saved.</summary>
        public bool settingsDirty;

        /// <summary>
        /// Update compares the active vessel with this by reference. Any difference, including a
        /// switch to null, counts as a vessel change and resets docking, staging, stress, pacing,
        /// throttle, countdown, plan, signal and alarm state.
        /// </summary>
        Vessel lastVessel;
        /// <summary>
        /// Set when the active vessel is about to be destroyed. As long as that same reference is
        /// active, EvaluateGate keeps returning the destroyed reason.
        /// </summary>
        Vessel destroyedVessel;
        /// <summary>
        /// Seconds. In probe mode, a non-EVA vessel destroyed within this time after one of its
        /// parts died counts as lost by damage. Example: a part dies at 10.0 s and the vessel goes
        /// at 11.5 s, so 1.5 &lt; 2 and director.OnVesselLost runs.
        /// </summary>
        private const float CrashPartWindow = 2f;

        /// <summary>True while the active vessel is a station or a base.</summary>
        public bool stationMode;

        /// <summary>True when time warp is running on rails.</summary>
        public bool railsWarp;
        /// <summary>True when chatter stays on through time warp.</summary>
        public bool warpChatter;
        /// <summary>
        /// Only used to log the moment warpChatter changes.
        /// </summary>
        bool lastWarpChatter;

        /// <summary>Intercom click channel.</summary>
        public VoiceChannel clickCh;
        /// <summary>The callout channel.</summary>
        public VoiceChannel calloutCh;
        /// <summary>Radio key click channel.</summary>
        public VoiceChannel keyCh;
        /// <summary>Footstep channel.</summary>
        public VoiceChannel stepCh;
        /// <summary>Ground thud channel.</summary>
        public VoiceChannel groundCh;
        /// <summary>Jetpack thrust loop channel.</summary>
        public VoiceChannel thrustCh;
        /// <summary>EVA breathing bed channel.</summary>
        public VoiceChannel breathCh;
        /// <summary>IVA cabin loop channel.</summary>
        public VoiceChannel cabinCh;
        /// <summary>IVA cabin power down channel.</summary>
        public VoiceChannel cabinDownCh;
        /// <summary>IVA engine rattle channel.</summary>
        public VoiceChannel cabinRattleCh;
        /// <summary>IVA stage separation channel.</summary>
        public VoiceChannel cabinSeparationCh;
        /// <summary>
        /// Vessel whose engine list is cached in cabinEngines. Together with cabinPartCount it
        /// decides when UpdateCabinRattle must rebuild that list.
        /// </summary>
        Vessel cabinVessel;
        /// <summary>
        /// Smoothed rattle loudness that follows the thrust target. It is applied as the rattle
        /// channel's volumeScale.
        /// </summary>
        float cabinRattleLevel;

        /// <summary>The radio profile for the current mode.</summary>
        public RadioProfile profile;
        /// <summary>The launch countdown player.</summary>
        public CountdownPlayer countdown;
        /// <summary>
        /// Built once in Start from the tuning values of that moment. The floats are copied, so
        /// later tuning edits do not reach it.
        /// </summary>
        ThrottleWatch throttle;
        /// <summary>True while the active vessel is a kerbal on EVA with the radio on.</summary>
        public bool evaMode;
        /// <summary>True from the pad until the launch cap altitude.</summary>
        public bool launchPhase;
        /// <summary>
        /// Last seen subtitles setting. When the setting turns off, Update clears the subtitle bar
        /// once.
        /// </summary>
        bool lastSubtitles;
        /// <summary>True while the probe core speaks.</summary>
        public bool probeMode;
        /// <summary>True while the only crew aboard is frozen.</summary>
        public bool frozenShip;
        /// <summary>True while the cabin holds tourists only.</summary>
        public bool touristCabin;
        /// <summary>The lines key of the current probe core, null without one.</summary>
        public string probeCoreKey;
        /// <summary>The probe's power state.</summary>
        public ProbeSleepState probeSleepState;
        /// <summary>
        /// Seconds until UpdateProbeMoments next polls milestones and data transmission. It is
        /// reset to 0.5 s after each poll.
        /// </summary>
        float probeMomentPoll;
        /// <summary>Mission time of the active vessel.</summary>
        public double missionTime;
        /// <summary>
        /// Static, so the probe voices read from GameData are parsed once per game session and
        /// reused by later flight scenes. RebuildProbeVoices merges them with the player's voices.
        /// </summary>
        static List<ProbeVoiceSpec> configVoices;
        /// <summary>The probe voice in use.</summary>
        public ProbeVoiceSpec probeVoice;
        /// <summary>The part that chose the probe voice.</summary>
        public string probeVoicePart;
        /// <summary>The display name set on the voice module.</summary>
        public string probeModuleName;
        /// <summary>Why the probe voice was chosen.</summary>
        public ProbeVoicePick.Why probeVoiceWhy;
        /// <summary>The voice the probe would have without a player choice.</summary>
        public string probeDefaultVoice;
        /// <summary>Why the default voice was chosen.</summary>
        public ProbeVoicePick.Why probeDefaultWhy;
        /// <summary>
        /// Vessel and part count of the last probe core scan. A change in either sets probeDirty.
        /// </summary>
        Vessel probeScanVessel;
        /// <summary>
        /// Seconds until the next probe sleep poll, which runs every 0.25 s.
        /// </summary>
        float probePollLeft;

        /// <summary>Master alarm channel.</summary>
        public VoiceChannel alarmCh;
        /// <summary>
        /// Metres. Port distance and docking intent are worked out only inside this range. Beyond
        /// it, dockIntent is forced to 0.
        /// </summary>
        private const float DockIntentRange = 600f;
        /// <summary>
        /// Target whose docking log lines were last written. dockEnterLogged stops the within-range
        /// line from repeating until the vessel backs out 10 m beyond the approach distance.
        /// </summary>
        Vessel dockLogTarget;
        bool dockEnterLogged;
        /// <summary>
        /// Intent flags from dockGeo.Intent. DockIntent.Chance turns them into the probability that
        /// a docking call is spoken.
        /// </summary>
        int dockIntent;
        /// <summary>General sound effects channel.</summary>
        public VoiceChannel sfxCh;
        /// <summary>Docking and undocking sound effects channel.</summary>
        public VoiceChannel airlockCh;

        /// <summary>
        /// Seconds the master alarm stays on after stress drops below the alarm threshold. It is
        /// refilled to alarmHold on every frame the stress is high.
        /// </summary>
        float alarmHoldLeft;
        /// <summary>
        /// Seconds until PollChutes next reads the parachutes. The interval has a floor of 0.05 s.
        /// </summary>
        float chutePollTimer;

        /// <summary>True once Start finished without throwing. Other entry points check it and do nothing when false.</summary>
        public bool Started { get { return started; } }
        bool started;
        /// <summary>
        /// Seeded in Start from Environment.TickCount. It is shared by the directors, clip picking
        /// and the docking chance rolls.
        /// </summary>
        System.Random rng;

        /// <summary>
        /// Set in Awake. OnDestroy clears it only while it still points here, so an instance that
        /// has already taken over keeps its reference.
        /// </summary>
        internal static VeldalixAddon Instance;

        /// <summary>
        /// Landing thud state: whether the kerbal was airborne, for how long, the fastest fall
        /// speed seen, and whether the current ragdoll landing has already thudded.
        /// </summary>
        bool thudAirborne;
        float thudAirTime;
        float thudFallSpeed;
        bool thudRagdollSeen;
        /// <summary>
        /// Footstep state kept between frames: previous EVA state, distance walked since the last
        /// step, air time, previous landed flag, whether stepping was active, and the gait name and
        /// half-cycle index last read from the animation.
        /// </summary>
        KFSMState stepPrevState;
        float stepDist;
        float stepAir;
        bool stepPrevLanded;
        bool stepWalking;
        string stepGait;
        int stepGaitIndex;
        /// <summary>
        /// The KerbalEVA that jetpackState refers to. A different kerbal resets the state so that
        /// no switch sound plays for it.
        /// </summary>
        KerbalEVA jetpackEva;
        /// <summary>
        /// EVA fall line state: a ragdoll landing is pending, when it started, and when the kerbal
        /// was last seen ragdolled.
        /// </summary>
        bool evaFallPending;
        float evaFallSince;
        float evaFallLastRagdoll;
        /// <summary>
        /// Situation and vertical speed of the active vessel at its last split, read by
        /// PacingRules.SplitTouchdown to hold back a touchdown call.
        /// </summary>
        bool splitGrounded;
        double splitClimb;
        /// <summary>
        /// Category volume for beeps that are not probe beeps. The Dropout property also uses it as
        /// its signal threshold.
        /// </summary>
        private const float OtherBeepVolume = 0.6f;
        /// <summary>
        /// Key sounds play at half the sound effect volume. Example: sfxVolume 0.8 gives 0.4.
        /// </summary>
        private const float KeySoundScale = 0.5f;
        /// <summary>Smoothed EVA exertion, drives the breathing.</summary>
        public float evaExertion;
        /// <summary>
        /// Metres. A switch between two vessels, at least one of them on EVA, that are closer than
        /// this counts as an EVA hop for ResetPacing.
        /// </summary>
        private const double EvaHopDistance = 2500d;
        /// <summary>
        /// Seconds until the next EVA and radio group scan, which runs once a second.
        /// </summary>
        float evaScanLeft;
        /// <summary>
        /// Metres. Kerbals on EVA within EvaGroupRange join the EVA group. Crewed vessels within
        /// RadioGroupRange join the radio group, capped at RadioGroupMax crew.
        /// </summary>
        private const double EvaGroupRange = 150d;
        private const double RadioGroupRange = 2300d;
        private const int RadioGroupMax = 6;
        /// <summary>
        /// Seconds until ScanStages runs again, once a second. A vessel change sets it to 0 for an
        /// immediate scan.
        /// </summary>
        float stageScanLeft;

        public readonly CrewRoster roster = new CrewRoster();
        readonly FlightSampler sampler = new FlightSampler();
        /// <summary>
        /// Start from empty arrays so loops over channels do nothing before CreateChannels has run.
        /// </summary>
        public VoiceChannel[] crew = new VoiceChannel[0];
        public VoiceChannel[] beep = new VoiceChannel[0];
        public VoiceChannel[] allChannels = new VoiceChannel[0];
        /// <summary>
        /// Starts as the no vessel reason, so the first frame's gate result is logged when it
        /// differs.
        /// </summary>
        public string gateReason = RNoVessel;
        /// <summary>
        /// True while all audio is hard-stopped. It starts true, so the first open gate runs the
        /// directors' gate-opened hooks.
        /// </summary>
        bool silenced = true;
        /// <summary>
        /// Product of the game volume settings, recomputed by ComputeGameGain every unpaused frame.
        /// </summary>
        public float gameGain = 1f;
        /// <summary>
        /// The gate reason that caused, or most recently prolonged, the hard silence. Update checks
        /// it on reopening to choose the after-warp hooks.
        /// </summary>
        string silenceReason = string.Empty;
        /// <summary>
        /// Current time warp rate while on rails, and 1 otherwise or when the rate cannot be read.
        /// </summary>
        public float warpRate = 1f;
        public readonly DockingWatcher docking = new DockingWatcher();
        /// <summary>
        /// AudioListener.volume of the last read. -1 means it has not been read yet, and
        /// ComputeGameGain then assumes 1.
        /// </summary>
        float listenerBase = -1f;
        readonly ProbeSleep probeSleep = new ProbeSleep();
        readonly ProbeMilestones milestones = new ProbeMilestones();
        readonly RoverMoments roverMoments = new RoverMoments();
        readonly DataBeeps dataBeeps = new DataBeeps();
        /// <summary>
        /// Seconds per day, 21600 (6 h) until the first probe poll replaces it with
        /// DayLengthLogged.
        /// </summary>
        public double dayLength = 21600d;
        /// <summary>
        /// Filled together by AddProbeCores with one entry per probe core part. probeStates and
        /// probeHib are refilled on each sleep poll from probeCmds.
        /// </summary>
        readonly List<ModuleCommand> probeCmds = new List<ModuleCommand>();
        readonly List<string> probeNames = new List<string>();
        readonly List<ProbeCorePart> probeCoreParts = new List<ProbeCorePart>();
        public ProbeVoiceRegistry probeVoices = new ProbeVoiceRegistry();
        readonly List<int> probeStates = new List<int>();
        readonly List<bool> probeHib = new List<bool>();
        /// <summary>
        /// Part count at the last probe scan. -1 means no scan has run or the count could not be
        /// read.
        /// </summary>
        int probeScanParts = -1;
        /// <summary>
        /// Starts true so the first Update scans for probe cores. RebuildProbeVoices and
        /// RefreshProbeVoice set it to force a rescan.
        /// </summary>
        bool probeDirty = true;
        readonly StagePoll stagePoll = new StagePoll();
        /// <summary>
        /// Defaults used until Awake calls RefreshKeys with the saved keys.
        /// </summary>
        KeyCode muteKey = KeyCode.Y;
        KeyCode muteModifier = KeyCode.LeftAlt;
        KeyCode countdownKey = KeyCode.C;
        KeyCode countdownModifier = KeyCode.LeftAlt;
        /// <summary>
        /// Far in the past, so the first gap and cooldown checks against these times always pass.
        /// </summary>
        float thudLastLight = -1e9f;
        float lastThudTime = -1e9f;
        float lastStepTime = -1e9f;
        float stepLandedTime = -1e9f;
        /// <summary>
        /// -1 means the jetpack state is not known yet. The first reading is only stored, so
        /// entering EVA plays no switch sound.
        /// </summary>
        int jetpackState = -1;
        float lastEvaFall = -1e9f;
        float splitAt = -1e9f;
        /// <summary>
        /// evaNearby and radioNearby are the groups in use. evaScan and radioScan are the buffers
        /// each scan fills and compares before replacing them.
        /// </summary>
        readonly List<Vessel> evaNearby = new List<Vessel>();
        readonly List<Vessel> radioNearby = new List<Vessel>();
        readonly List<Vessel> evaScan = new List<Vessel>();
        readonly List<Vessel> radioScan = new List<Vessel>();
        /// <summary>
        /// Maps an inverse stage number to a bit mask of what it holds: 1 decoupler or fairing, 2
        /// engine, 4 parachute.
        /// </summary>
        readonly Dictionary<int, int> stageParts = new Dictionary<int, int>();
        /// <summary>
        /// Flight IDs of every part on the active vessel at the last stage scan. It lets
        /// OnPartUndock recognise a part that just left the active vessel.
        /// </summary>
        readonly HashSet<uint> stageVesselParts = new HashSet<uint>();
        /// <summary>
        /// NaN never equals a number, so the first DayLengthLogged call always logs.
        /// </summary>
        static double loggedDay = double.NaN;

        /// <summary>True while the Deep Freeze bridge is busy and the radio should step aside.</summary>
        public bool ModHoldsAir
        {
            // False when the bridge was never created, so a failed Start never holds the air.
            get { return deepFreeze != null && deepFreeze.Busy; }
        }

        // ------- line memory -------
        // Played lines are remembered across sessions in played.txt beside the settings file.

        static SceneMemory lineMemory;

        /// <summary>The remembered lines, loaded once on first use.</summary>
        public static SceneMemory LineMemory
        {
            // Loaded on first access and kept for the rest of the session. SaveLineMemory writes
            // it back.
            get { return lineMemory ?? (lineMemory = LoadLineMemory()); }
        }

        static string LineMemoryPath
        {
            // Sits in the same folder as the settings file, so Settings.FilePath must resolve
            // before this is used.
            get { return Path.Combine(Path.GetDirectoryName(Settings.FilePath), "played.txt"); }
        }

        static SceneMemory LoadLineMemory()
        {
            // A missing file gives an empty memory. A read or parse failure is logged and also
            // gives an empty memory, so the scene continues.
            try
            {
                string f = LineMemoryPath;
                if (File.Exists(f))
                {
                    SceneMemory m = SceneMemory.Parse(File.ReadAllLines(f));
                    Log.Info("Line memory: " + m.Count + " scenes from " + f);
                    return m;
                }
            }
            catch (Exception e)
            {
                Log.Warn("Line memory could not be read, starting fresh: " + e.Message);
            }
            return new SceneMemory();
        }

        /// <summary>Writes the line memory to disk.</summary>
        public static void SaveLineMemory()
        {
            // Returns when the memory was never loaded this session, so the file on disk is left
            // untouched.
            if (lineMemory == null) return;
            try
            {
                string f = LineMemoryPath;
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                // Writes to a temporary file first and only then replaces the old one, so a failed
                // write leaves the previous file intact. The delete is needed because File.Move
                // throws when the destination exists.
                string tmp = f + ".tmp";
                File.WriteAllLines(tmp, lineMemory.Serialize().ToArray());
                if (File.Exists(f)) File.Delete(f);
                File.Move(tmp, f);
            }
            catch (Exception e)
            {
                Log.Warn("Line memory could not be saved: " + e.Message);
            }
        }

        /// <summary>True while the docking watcher holds the chatter back.</summary>
        public bool DockingHoldsAir
        {
            // Null checks let this be read before Start has finished.
            get { return docking != null && settings != null && docking.HoldsChat(settings.tuning); }
        }

        public readonly DockingGeometry dockGeo = new DockingGeometry();
        public readonly CalloutGate callouts = new CalloutGate();
        public readonly ChuteTracker chutes = new ChuteTracker();
        readonly CabinAmbience cabin = new CabinAmbience();
        readonly List<ModuleEngines> cabinEngines = new List<ModuleEngines>();
        /// <summary>
        /// Part count when cabinEngines was last filled. -1 forces a rebuild on the next IVA frame.
        /// </summary>
        int cabinPartCount = -1;

        /// <summary>The intent flags of the current docking target, see DockIntent; 0 when there is no target.</summary>
        public int DockIntentFlags { get { return dockIntent; } }

        /// <summary>The signal provider.</summary>
        public readonly SignalProvider signal = new SignalProvider();
        /// <summary>The manoeuvre plan watcher.</summary>
        public readonly PlanWatcher plan = new PlanWatcher();

        /// <summary>The subtitle bar for crew voice and beeps.</summary>
        public Subtitles subtitles = new Subtitles();
        /// <summary>
        /// UpdateDocking feeds it every frame, with the relative speed while within 200 m of the
        /// target and with 0 otherwise. OnPartCouple reads its Max as the contact speed.
        /// </summary>
        readonly RecentMax closing = new RecentMax(0.5f);

        /// <summary>The speed at the last docking contact, -1 until the first one.</summary>
        public float lastDockSpeed = -1f;

        /// <summary>
        /// Set at coupling when the contact speed reached dockHardSpeed. It is passed to
        /// EnqueueDocked when docking completes, then cleared, and also cleared on a vessel change.
        /// </summary>
        bool hardDockPending;

        /// <summary>Current command round trip light delay in seconds; 0 with lightDelay off.</summary>
        public float LightDelay
        {
            // Scales with the distance home held by the signal provider, up to the tuned maximum.
            get
            {
                if (!settings.lightDelay) return 0f;
                return DcMath.LightDelay(signal.homeKm, settings.tuning.lightDelayMax);
            }
        }
        /// <summary>Current message dropout fraction derived from the signal level.</summary>
        public float Dropout
        {
            // Zero when dropouts are off or the signal mode is "off". Otherwise it is linear below
            // a signal of 0.6. Example: signal 0.3 gives (0.6 - 0.3) / 0.6 = 0.5, and any signal
            // at or above 0.6 gives 0.
            get
            {
                if (!settings.signalDropouts || settings.signalMode == "off") return 0f;
                return DcMath.Clamp01((OtherBeepVolume - signal.signal) / OtherBeepVolume);
            }
        }
        /// <summary>Current static noise level.</summary>
        public float StaticLevel { get { return signal.StaticLevel(settings); } }

        /// <summary>True when a sound may start now.</summary>
        public bool CanStartAudio
        {
            // gateOpen is the value from the latest Update, so a sound asked for inside an event
            // handler sees the gate as of the last frame.
            get { return started && gateOpen && !paused && settings != null; }
        }

        /// <summary>
        /// Awake: loads the settings and the hotkeys.
        /// </summary>
        void Awake()
        {
            // Set before anything that can throw, so Instance is valid even if loading fails.
            Instance = this;

            Log.SetMainThread();
            try
            {
        // Probe lineset nodes load before the settings. Both happen in Awake, so they are ready
        // before any Start runs.
        ProbeLinesetNodes.Load();
        settings = Settings.Load();
                // A settings file upgraded during load is written back once and the flag cleared,
                // so the migration is not repeated on the next load.
                if (settings.migrated)
                {
                    settings.migrated = false;
                    settings.Save();
                }
                Log.verbose = settings.verboseLog;
                RefreshKeys();
            }
            catch (Exception e)
            {
                Log.Exception("Awake", e);
                // Falls back to default settings so Start and the properties never read a null
                // settings object.
                if (settings == null) settings = new Settings();
            }
        }

        /// <summary>
        /// Drains the log first, then clears started and gateOpen so that CanStartAudio is false
        /// for any sound requested during teardown. Each cleanup step has its own try, so one
        /// failure does not skip the rest.
        /// </summary>
        void OnDestroy()
        {
            Log.Flush();
            if (Instance == this) Instance = null;
            started = false;
            gateOpen = false;
            if (countdown != null) countdown.Dispose();
            try
            {
                if (runtimeVoice != null) runtimeVoice.DropCallbacks();
                runtimeVoice = null;
            }
            catch (Exception e) { Log.Exception("OnDestroy.runtimeVoice", e); }
            try
            {
                for (int i = 0; i < allChannels.Length; i++)
                {
                    if (allChannels[i] != null) allChannels[i].Destroy();
                }
            }
            catch (Exception e)
            {
                Log.Exception("OnDestroy.channels", e);
            }
            try { Unsubscribe(); }
            catch (Exception e) { Log.Exception("OnDestroy.events", e); }
            try { events?.Dispose(); }
            catch (Exception e) { Log.Exception("OnDestroy.eventHub", e); }
            try { deepFreeze?.Dispose(); }
            catch (Exception e) { Log.Exception("OnDestroy.deepFreeze", e); }
            try
            {
                if (window != null)
                {
                    window.ReleaseLock();
                    window.RemoveButton();
                }
            }
            catch (Exception e) { Log.Exception("OnDestroy.button", e); }
            // Removes the window's control lock by name, even when the window step above threw, so
            // the lock does not outlive the scene.
            try { InputLockManager.RemoveControlLock("Veldalix_window"); } catch { }
            // Settings changed through the window but never saved are written out here.
            try { if (settingsDirty && settings != null) settings.Save(); }
            catch (Exception e) { Log.Exception("OnDestroy.save", e); }
            try { SaveLineMemory(); }
            catch (Exception e) { Log.Exception("OnDestroy.lineMemory", e); }
        }

        /// <summary>
        /// Start: builds the channels, reads PhysicsGlobals, and subscribes to the KSP events.
        /// Any exception leaves the plugin inert.
        /// </summary>
        void Start()
        {
            // The old folder of this mod must not run beside it.
            if (OldInstallLoaded())
            {
                // Returning here leaves started false, so FixedUpdate, Update and OnGUI stay inert
                // for the whole scene.
                Log.Error("GameData/Quindar (the old name of this mod) is still installed. Delete that folder: Veldalix stays off until then.");
                try { ScreenMessages.PostScreenMessage("Veldalix: delete GameData/Quindar (old version), Veldalix is off until then", 15f); }
                catch (Exception) { }
                return;
            }
            try
            {
                // One random source for this scene, handed to every director below.
                rng = new System.Random(Environment.TickCount);
                Log.Info("Veldalix " + Version + " starting, settings: " + Settings.FilePath);

                // The clip libraries are built before anything that can play a clip. The muted
                // mods list must be set before PhraseClips.Build reads it.
                ClipLibrary.Build();
                PhraseClips.SetMutedMods(settings.mutedMods);
                PhraseClips.Build();
                RebuildProbeVoices();
                // The stress model must exist before ReadPhysicsGlobals writes the blackout
                // thresholds into it.
                stress = new StressModel(settings.tuning);
                ReadPhysicsGlobals();

                // Fills allChannels, which pause handling, UpdateChannels, HardSilence and
                // OnDestroy all walk.
                CreateChannels();
                {
                    var t = settings.tuning;
                    // Copies the tuning values now. Tuning edits made later do not reach this
                    // watcher.
                    throttle = new ThrottleWatch(t.throttleFullAt, t.throttleCutAt,
                        0.5f, 0.3f, t.throttleMinGap, 0.5f);
                }

                roster.genderPitchFemale = 1.06f;
                roster.genderPitchMale = 0.96f;
                roster.personalityEffects = settings.personalityEffects;
                director = new ChatterDirector(this, rng);
                beeps = new BeepDirector(this, rng);
                countdown = new CountdownPlayer(this);
                blackout = new BlackoutMachine(this, rng);
                window = new SettingsWindow(this);
                overlay = new DebugOverlay(this);

                // Added as components on this GameObject, so Unity destroys them together with the
                // addon.
                mouth = gameObject.AddComponent<MouthDriver>();
                mouth.host = this;
                face = gameObject.AddComponent<FaceDriver>();
                face.host = this;
                portraits = gameObject.AddComponent<PortraitRefresh>();

                events = new GameEventHub();
                events.Init(this);
                // Events raised by the hub are played through the chatter director.
                events.play = director.PlayEvent;
                deepFreeze = new DeepFreezeBridge();
                deepFreeze.Init(this);
                LogGainInputs();
                // Subscribes before started is set. Handlers that check started ignore events
                // until the end of Start.
                Subscribe();
                // Creates the toolbar button now if the launcher is ready. Otherwise
                // OnAppLauncherReady creates it later.
                if (KSP.UI.Screens.ApplicationLauncher.Ready)
                    window.CreateButton();
                started = true;
                Log.Info("Started. Mute hotkey: " + HotkeyText);
                LogBuildIdentity();
            }
            catch (Exception e)
            {
                // Any failure leaves started false, so the per-frame methods return at once and
                // nothing plays.
                started = false;
                Log.Error("Start failed, plugin stays silent: " + e);
            }
        }

        static bool buildIdentityLogged;

        /// <summary>
        /// True when an assembly is loaded under the mod's former name. Errors while walking the
        /// list count as not loaded.
        /// </summary>
        static bool OldInstallLoaded()
        {
            try
            {
                foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                {
                    if (a != null && a.name == "Quindar") return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// If the game values cannot be read, the stress model keeps the thresholds it was built
        /// with. The log line shows whichever values ended up in use.
        /// </summary>
        void ReadPhysicsGlobals()
        {
            try
            {
                stress.qvMin = PhysicsGlobals.CommNetQTimesVelForBlackoutMin;
                stress.qvMax = PhysicsGlobals.CommNetQTimesVelForBlackoutMax;
                stress.tempForBlackout = PhysicsGlobals.CommNetTempForBlackout;
                stress.densityForBlackout = PhysicsGlobals.CommNetDensityForBlackout;
            }
            catch (Exception e)
            {
                Log.Warn("PhysicsGlobals blackout thresholds unavailable (" + e.Message + "), using Physics.cfg defaults");
            }
            Log.Info("Blackout thresholds: qv " + stress.qvMin + ".." + stress.qvMax + ", temp " + stress.tempForBlackout
                + " K, density " + stress.densityForBlackout);
        }

        /// <summary>
        /// Logs the assembly's module id and DLL write time once, so a half-updated GameData is
        /// visible in the log.
        /// </summary>
        void LogBuildIdentity()
        {
            // Static, so the build identity is logged once per game session, not once per flight
            // scene.
            if (buildIdentityLogged) return;
            buildIdentityLogged = true;
            try
            {
                System.Reflection.Assembly me = typeof(VeldalixAddon).Assembly;
                string loc = me.Location;
                // Falls back to "unknown" when the assembly has no file location on disk.
                string stamp = string.IsNullOrEmpty(loc) || !File.Exists(loc)
                    ? "unknown" : File.GetLastWriteTimeUtc(loc).ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
                Log.Info("Loaded build " + me.ManifestModule.ModuleVersionId + ", DLL written " + stamp);
            }
            catch (Exception e) { Log.Warn("Could not read build identity: " + e.GetType().Name); }
        }

        /// <summary>
        /// Logs the three volume inputs that ComputeGameGain combines, to help explain a silent or
        /// quiet radio.
        /// </summary>
        void LogGainInputs()
        {
            try
            {
                Log.Info("Gain inputs: AudioListener.volume " + AudioListener.volume.ToString("0.00")
                    + ", MASTER_VOLUME " + GameSettings.MASTER_VOLUME.ToString("0.00")
                    + ", VOICE_VOLUME " + GameSettings.VOICE_VOLUME.ToString("0.00")
                    + ", useGameVolume " + settings.useGameVolume);
            }
            catch (Exception e)
            {
                Log.Exception("LogGainInputs", e);
            }
        }

        /// <summary>Reads the hotkeys from the settings.</summary>
        public void RefreshKeys()
        {
            // Must be called after the key settings change. HandleHotkey reads only these cached
            // fields.
            muteKey = settings.MuteKeyCode;
            muteModifier = settings.MuteModifierCode;
            countdownKey = settings.CountdownKeyCode;
            countdownModifier = settings.CountdownModifierCode;
        }

        /// <summary>The countdown hotkey as text.</summary>
        public string CountdownKeyText
        {
            get
            {
                // A countdown key of None shows as "none". The mute text has no such case and
                // prints the key name as it is.
                return countdownKey == KeyCode.None ? "none"
                    : (countdownModifier == KeyCode.None ? string.Empty : countdownModifier + "+") + countdownKey;
            }
        }

        /// <summary>The mute hotkey as text.</summary>
        public string HotkeyText
        {
            get
            {
                return (muteModifier == KeyCode.None ? string.Empty : muteModifier + "+") + muteKey;
            }
        }

        /// <summary>
        /// onCrewOnEva has three handlers and onCrewBoardVessel two. Every Add here needs the
        /// matching Remove in Unsubscribe, or the game keeps calling into a destroyed addon.
        /// </summary>
        void Subscribe()
        {
            GameEvents.onVesselChange.Add(OnVesselChange);
            GameEvents.onVesselWillDestroy.Add(OnVesselWillDestroy);
            GameEvents.onVesselCrewWasModified.Add(OnVesselCrewWasModified);
            GameEvents.onVesselWasModified.Add(OnVesselWasModified);
            GameEvents.onPartUndock.Add(OnPartUndock);
            GameEvents.onPartDeCouple.Add(OnPartDeCouple);
            GameEvents.onVesselGoOffRails.Add(OnVesselGoOffRails);
            GameEvents.onCrewOnEva.Add(OnCrewMoved);
            GameEvents.onCrewOnEva.Add(OnCrewOnEva);
            GameEvents.onCrewOnEva.Add(OnHatchExit);
            GameEvents.afterFlagPlanted.Add(OnFlagPlanted);
            GameEvents.onCrewBoardVessel.Add(OnCrewMoved);
            GameEvents.onCrewBoardVessel.Add(OnHatchBoard);
            GameEvents.onPartCouple.Add(OnPartCouple);
            GameEvents.onDockingComplete.Add(OnDockingComplete);
            GameEvents.onCrewTransferred.Add(OnCrewTransferred);
            GameEvents.onStageActivate.Add(OnStageActivate);
            GameEvents.onVesselSituationChange.Add(OnSituationChange);
            GameEvents.onPartDie.Add(OnPartDie);
            GameEvents.onGamePause.Add(OnGamePause);
            GameEvents.onGameUnpause.Add(OnGameUnpause);
            GameEvents.onHideUI.Add(OnHideUI);
            GameEvents.onShowUI.Add(OnShowUI);
            GameEvents.onGUIApplicationLauncherReady.Add(OnAppLauncherReady);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(OnAppLauncherDestroyed);
        }

        /// <summary>
        /// Mirrors Subscribe one to one. It is called from OnDestroy.
        /// </summary>
        void Unsubscribe()
        {
            GameEvents.onVesselChange.Remove(OnVesselChange);
            GameEvents.onVesselWillDestroy.Remove(OnVesselWillDestroy);
            GameEvents.onVesselCrewWasModified.Remove(OnVesselCrewWasModified);
            GameEvents.onVesselWasModified.Remove(OnVesselWasModified);
            GameEvents.onPartUndock.Remove(OnPartUndock);
            GameEvents.onPartDeCouple.Remove(OnPartDeCouple);
            GameEvents.onVesselGoOffRails.Remove(OnVesselGoOffRails);
            GameEvents.onCrewOnEva.Remove(OnCrewMoved);
            GameEvents.onCrewOnEva.Remove(OnCrewOnEva);
            GameEvents.onCrewOnEva.Remove(OnHatchExit);
            GameEvents.afterFlagPlanted.Remove(OnFlagPlanted);
            GameEvents.onCrewBoardVessel.Remove(OnCrewMoved);
            GameEvents.onCrewBoardVessel.Remove(OnHatchBoard);
            GameEvents.onPartCouple.Remove(OnPartCouple);
            GameEvents.onDockingComplete.Remove(OnDockingComplete);
            GameEvents.onCrewTransferred.Remove(OnCrewTransferred);
            GameEvents.onStageActivate.Remove(OnStageActivate);
            GameEvents.onVesselSituationChange.Remove(OnSituationChange);
            GameEvents.onPartDie.Remove(OnPartDie);
            GameEvents.onGamePause.Remove(OnGamePause);
            GameEvents.onGameUnpause.Remove(OnGameUnpause);
            GameEvents.onHideUI.Remove(OnHideUI);
            GameEvents.onShowUI.Remove(OnShowUI);
            GameEvents.onGUIApplicationLauncherReady.Remove(OnAppLauncherReady);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(OnAppLauncherDestroyed);
        }

        /// <summary>
        /// Only marks the roster dirty. Update detects the vessel switch itself by comparing
        /// against lastVessel.
        /// </summary>
        void OnVesselChange(Vessel v)
        {
            roster.dirty = true;
        }

        void OnVesselCrewWasModified(Vessel v)
        {
            roster.dirty = true;
        }

        /// <summary>
        /// A modified vessel invalidates the crew roster, the docking port geometry and the
        /// parachute list. Each is rebuilt on its next use.
        /// </summary>
        void OnVesselWasModified(Vessel v)
        {
            roster.dirty = true;
            dockGeo.dirty = true;
            chutes.dirty = true;
        }

        /// <summary>
        /// The part's vessel is read at event time. NoteSplit ignores it unless it is still the
        /// active vessel.
        /// </summary>
        void OnPartDeCouple(Part p)
        {
            try
            {
                NoteSplit(p != null ? p.vessel : null);
            }
            catch (Exception e)
            {
                Log.Exception("OnPartDeCouple", e);
            }
        }

        // Remembers when and how the active vessel last split, so a touchdown right after it is not announced.
        void NoteSplit(Vessel v)
        {
            // Only splits of the active vessel count, and only after Start has finished.
            if (!started || v == null || !ReferenceEquals(v, FlightGlobals.ActiveVessel)) return;
            float now = Time.unscaledTime;
            // Several decouple events from one staging arrive within 0.1 s. Only the first records
            // the state, before the later ones can change it.
            if (now - splitAt < 0.1f) return;
            splitAt = now;
            // Records whether the vessel sat on the ground and how fast it climbed at the split.
            // Later, PacingRules.SplitTouchdown uses these with the time since the split to decide
            // whether a touchdown is only a side effect of the split.
            splitGrounded = v.situation == Vessel.Situations.LANDED || v.situation == Vessel.Situations.SPLASHED
                || v.situation == Vessel.Situations.PRELAUNCH;
            splitClimb = v.verticalSpeed;
        }

        /// <summary>
        /// Records the split first, then invalidates the roster, docking geometry and chutes for
        /// every undock, whoever is involved.
        /// </summary>
        void OnPartUndock(Part p)
        {
            try
            {
                NoteSplit(p != null ? p.vessel : null);
            }
            catch (Exception e)
            {
                Log.Exception("OnPartUndock split", e);
            }
            roster.dirty = true;
            dockGeo.dirty = true;
            chutes.dirty = true;
            try
            {
                if (p != null)
                {
                    // Counts the undock when the part is still on the active vessel, or when its
                    // flight ID was on it at the last stage scan, because the part may already
                    // belong to the separated vessel.
                    if (ReferenceEquals(p.vessel, FlightGlobals.ActiveVessel) || stageVesselParts.Contains(p.flightID))
                    {
                        // Tells the stage poller the part tree changed, so a change in stage order
                        // is not taken for a staging.
                        stagePoll.TopologyChanged(Time.unscaledTime);
                        docking.Reset();
                        Log.Info("Undocked: " + (p.partInfo != null ? p.partInfo.title : p.name));
                        PlaySfx("sfx/airlock_undock");
                        director.NoteUndock();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception("OnPartUndock", e);
            }
        }

        /// <summary>
        /// Bound to both the EVA and the boarding event. Either way the crew of the vessels
        /// involved changed.
        /// </summary>
        void OnCrewMoved(GameEvents.FromToAction<Part, Part> a)
        {
            roster.dirty = true;
        }

        /// <summary>
        /// Hatch sounds play only when either side of the move is the active vessel.
        /// </summary>
        void OnHatchExit(GameEvents.FromToAction<Part, Part> a)
        {
            try
            {
                if (started && InvolvesActive(a))
                    PlaySfx("sfx/hatch_open", settings.hatchSfx, settings.hatchVolume);
            }
            catch (Exception e)
            {
                Log.Exception("OnHatchExit", e);
            }
        }

        void OnHatchBoard(GameEvents.FromToAction<Part, Part> a)
        {
            try
            {
                if (started && InvolvesActive(a))
                    PlaySfx("sfx/hatch_close", settings.hatchSfx, settings.hatchVolume);
            }
            catch (Exception e)
            {
                Log.Exception("OnHatchBoard", e);
            }
        }

        /// <summary>
        /// The crew channels share the tuned crew filter, and the control channel uses the tuned
        /// control filter and distortion. The other channels get fixed filter values.
        /// </summary>
        void CreateChannels()
        {
            var t = settings.tuning;
            Transform loud = transform;
            crew = new VoiceChannel[3];
            for (int i = 0; i < 3; i++)
            {
                crew[i] = new VoiceChannel(loud, "crew" + i, ChannelKind.Crew,
                    64, t.crewHp, t.crewLpCalm, 0f, true);
            }
            control = new VoiceChannel(loud, "control", ChannelKind.Control,
                80, t.controlHp, t.controlLp, t.controlDistortion, false);
            controlBed = new VoiceChannel(loud, "controlBed", ChannelKind.ControlBed, 100, 300f, 3500f, 0.2f, false);
            beep = new VoiceChannel[2];
            for (int i = 0; i < 2; i++)
            {
                beep[i] = new VoiceChannel(loud, "beep" + i, ChannelKind.Beep,
                    100, 250f, 6000f, 0.08f, false);
            }
            staticCh = new VoiceChannel(loud, "static", ChannelKind.Static, 100, 200f, 5000f, 0.4f, false);
            blackoutBedCh = new VoiceChannel(loud, "blackoutBed", ChannelKind.Sfx, 101, 200f, 5000f, 0.4f, false);
            blackoutBurstCh = new VoiceChannel(loud, "blackoutBurst", ChannelKind.Sfx, 101, 200f, 5000f, 0.4f, false);
            crewBed = new VoiceChannel(loud, "crewBed", ChannelKind.Static, 100, 300f, 3500f, 0.2f, false);
            clickCh = new VoiceChannel(loud, "intercomClick", ChannelKind.IntercomClick, 90, 150f, 9000f, 0f, false);
            calloutCh = new VoiceChannel(loud, "callout", ChannelKind.Crew, 40, t.crewHp, t.crewLpCalm, 0f, true);
            keyCh = new VoiceChannel(loud, "radioKey", ChannelKind.Static, 70, 200f, 8000f, 0f, false);
            breathCh = new VoiceChannel(loud, "breath", ChannelKind.Breath, 110, 100f, 4000f, 0f, false);
            stepCh = new VoiceChannel(loud, "footstep", ChannelKind.Sfx, 94, 10f, 22000f, 0f, false);
            groundCh = new VoiceChannel(loud, "groundThud", ChannelKind.Sfx, 96, 10f, 22000f, 0f, false);
            thrustCh = new VoiceChannel(loud, "jetpackThrust", ChannelKind.Sfx, 96, 10f, 22000f, 0f, false);
            alarmCh = new VoiceChannel(loud, "alarm", ChannelKind.Breath, 125, 300f, 3500f, 0f, false);
            sfxCh = new VoiceChannel(loud, "sfx", ChannelKind.Sfx, 95, 10f, 22000f, 0f, false);
            airlockCh = new VoiceChannel(loud, "airlock", ChannelKind.Sfx, 95, 10f, 22000f, 0f, false);
            cabinCh = new VoiceChannel(loud, "cabin", ChannelKind.Sfx, 115, 10f, 22000f, 0f, false);
            cabinDownCh = new VoiceChannel(loud, "cabinPowerDown", ChannelKind.Sfx, 115, 10f, 22000f, 0f, false);
            cabinRattleCh = new VoiceChannel(loud, "cabinRattle", ChannelKind.Sfx, 115, 10f, 22000f, 0f, false);
            cabinSeparationCh = new VoiceChannel(loud, "cabinSeparation", ChannelKind.Sfx, 94, 10f, 22000f, 0f, false);
            // Every channel created above must appear here. Channels missing from this array would
            // not be paused, gain-updated, silenced or destroyed.
            allChannels = new VoiceChannel[]
            {
                crew[0], crew[1], crew[2], control, controlBed, beep[0], beep[1], staticCh, blackoutBedCh, blackoutBurstCh,
                crewBed, clickCh, calloutCh, keyCh, breathCh, alarmCh, sfxCh, airlockCh, thrustCh,
                groundCh, stepCh, cabinCh, cabinDownCh, cabinRattleCh, cabinSeparationCh
            };
        }

        /// <summary>
        /// Maps a volume slider to a channel gain where 0.8 is unity. Example: slider 0.4 gives
        /// 0.5, and 1.0 gives 1.25.
        /// </summary>
        static float SliderGain(float slider) { return slider / 0.8f; }

        /// <summary>
        /// Docking sound effect on the airlock channel, with the docking volume slider.
        /// </summary>
        void PlaySfx(string folder)
        {
            // Docking and undocking sounds use the docking toggle and slider and play on their own
            // airlock channel.
            PlaySfx(folder, settings.dockingSfx, settings.dockingVolume, 1f, airlockCh);
        }

        /// <summary>Sound effect for a change of sphere of influence.</summary>
        public void PlaySoiSfx()
        {
            PlaySfx("sfx/soi_change", settings.soiSfx);
        }

        /// <summary>
        /// A slider of 0.8 gives SliderGain 1, so effects without their own slider play at unity
        /// gain.
        /// </summary>
        void PlaySfx(string folder, bool enabled) { PlaySfx(folder, enabled, 0.8f); }

        void PlaySfx(string folder, bool enabled, float slider)
        {
            PlaySfx(folder, enabled, slider, 1f);
        }

        void PlaySfx(string folder, bool enabled, float slider, float scale)
        {
            PlaySfx(folder, enabled, slider, scale, sfxCh);
        }

        /// <summary>
        /// Does nothing while audio may not start or the effect is disabled. ClipLibrary.Next can
        /// return null for a folder without clips, and then nothing plays.
        /// </summary>
        void PlaySfx(string folder, bool enabled, float slider, float scale, VoiceChannel ch)
        {
            if (!CanStartAudio || !enabled) return;
            AudioClip c = ClipLibrary.Next(folder, rng);
            if (c == null) return;
            // Several effects share sfxCh with different sliders, so the gain is set again on
            // every play and the latest caller's slider applies.
            ch.userGain = SliderGain(slider);
            ch.Play(c, Mathf.Clamp01(scale), 1f, false, 0f);
            Log.Info("Sound effect: " + folder);
        }

        // Notes every kerbal of the new EVA vessel as having gone on EVA.
        void OnCrewOnEva(GameEvents.FromToAction<Part, Part> a)
        {
            try
            {
                // The EVA vessel is the part the kerbal moved to. Each of its crew is noted by
                // name with the director.
                Vessel eva = (a.to != null) ? a.to.vessel : null;
                if (eva == null || director == null) return;
                foreach (ProtoCrewMember c in eva.GetVesselCrew())
                {
                    if (c != null) director.NoteEvaStart(c.name);
                }
            }
            catch (Exception e)
            {
                Log.Exception("OnCrewOnEva", e);
            }
        }

        // The flag sound plays as the EVA state machine enters a planting state.
        Vessel flagEvaVessel;
        KerbalEVA flagEva;
        bool flagPlanting;

        bool flagSfxPlayed;

        /// <summary>
        /// Caches the kerbal's EVA module per vessel. TickFootsteps and TickJetpackSwitch read the
        /// cached flagEva, so this must run before them in Update.
        /// </summary>
        void TickFlagPress(Vessel v)
        {
            try
            {
                // Leaving EVA clears the cache, so the next EVA vessel looks its module up again.
                if (v == null || !v.isEVA)
                {
                    flagEvaVessel = null;
                    flagEva = null;
                    flagPlanting = false;
                    return;
                }
                if (!ReferenceEquals(v, flagEvaVessel))
                {
                    flagEvaVessel = v;
                    flagEva = v.FindPartModuleImplementing<KerbalEVA>();
                }
                KerbalEVA k = flagEva;
                KFSMState s = (k != null && k.fsm != null) ? k.fsm.CurrentState : null;
                // Both the heading step and the planting step count as planting. The sound fires
                // on the frame planting begins, not on every frame it lasts.
                bool planting = s != null && (ReferenceEquals(s, k.st_flagAcquireHeading) || ReferenceEquals(s, k.st_flagPlant));
                if (planting && !flagPlanting)
                {
                    PlaySfx("sfx/flag_plant", settings.flagSfx);
                    // Marks the sound as played, so OnFlagPlanted does not play it a second time
                    // when the plant completes.
                    flagSfxPlayed = true;
                }
                flagPlanting = planting;
            }
            catch (Exception e)
            {
                // Clearing the cached module makes the next frame look it up again after a
                // failure.
                flagEva = null;
                Log.Exception("TickFlagPress", e);
            }
        }

        static bool IsOnLadder(KerbalEVA eva)
        {
            // Any exception while reading the ladder state counts as not on a ladder.
            try { return eva.OnALadder; } catch (Exception) { return false; }
        }

        // Keeps the strongest enabled gait animation above the weight found so far.
        static void PickGait(KerbalAnimationState k, string name, ref string best, ref float bestWeight, ref float cycles)
        {
            // Replaces the current best only when the new weight is strictly greater. On a tie,
            // the gait checked earlier keeps the pick.
            if (k == null) return;
            AnimationState st = k.State;
            if (st == null || !st.enabled || st.weight <= bestWeight) return;
            best = name;
            bestWeight = st.weight;
            cycles = st.normalizedTime;
        }

        // Reads the strongest gait animation of the kerbal and its normalized time. Returns false when
        // none is playing; the caller then falls back to distance stepping.
        static bool ReadGaitAnimation(KerbalEVA eva, out string name, out float cycles)
        {
            name = null;
            cycles = 0f;
            try
            {
                KerbalAnimationManager kam = eva.Animations;
                if (kam == null) return false;
                // Starts the search at weight 0.5, so a gait animation only counts when it is
                // blended in above half weight.
                float bestWeight = 0.5f;
                PickGait(kam.walkFwd, "walkFwd", ref name, ref bestWeight, ref cycles);
                PickGait(kam.run, "run", ref name, ref bestWeight, ref cycles);
                PickGait(kam.walkBack, "walkBack", ref name, ref bestWeight, ref cycles);
                PickGait(kam.strafeLeft, "strafeLeft", ref name, ref bestWeight, ref cycles);
                PickGait(kam.strafeRight, "strafeRight", ref name, ref bestWeight, ref cycles);
                return name != null;
            }
            catch (Exception)
            {
                name = null;
                return false;
            }
        }

        void TickFootsteps(Vessel v, float dt)
        {
            try
            {
                // Footsteps need a valid sample and a known EVA state. They stop while ragdolled
                // or on a ladder.
                KerbalEVA k = flagEva;
                KFSMState s = (k != null && k.fsm != null) ? k.fsm.CurrentState : null;
                if (v == null || !v.isEVA || !evaMode || !sample.valid || s == null
                    || sample.evaRagdoll || IsOnLadder(k))
                {
                    // Resets the step state. The landed flag is copied so the first frame back
                    // does not count as a landing.
                    stepPrevState = null;
                    stepDist = 0f;
                    stepAir = 0f;
                    stepPrevLanded = sample.landed;
                    stepWalking = false;
                    return;
                }
                Tuning t = settings.tuning;
                float now = Time.unscaledTime;
                bool boundState = ReferenceEquals(s, k.st_bound_gr_acd) || ReferenceEquals(s, k.st_bound_gr_fps);
                bool impactState = boundState || ReferenceEquals(s, k.st_bound_fl);
                bool wasImpact = stepPrevState != null && (ReferenceEquals(stepPrevState, k.st_bound_gr_acd)
                    || ReferenceEquals(stepPrevState, k.st_bound_gr_fps) || ReferenceEquals(stepPrevState, k.st_bound_fl));
                // Logs state changes, except those into or out of the bound states, which change
                // too often while hopping.
                if (!ReferenceEquals(s, stepPrevState) && !impactState && !wasImpact)
                {
                    Log.Info("Footstep state: " + (stepPrevState != null ? stepPrevState.name : "-") + " -> " + s.name
                        + " (speed " + sample.srfSpeed.ToString("0.0") + " m/s, landed " + sample.landed + ")");
                }
                bool landed = sample.landed;
                bool step = false;
                bool bound = false;
                float vol = 0.5f;
                // stepLandedTime is refreshed on every grounded frame, and air time builds up
                // while off the ground.
                if (landed) stepLandedTime = now; else stepAir += dt;
                if (landed && !stepPrevLanded)
                {
                    // Touching down after at least 0.15 s in the air is a bound step at volume
                    // 0.8. Shorter hops give no step.
                    if (stepAir >= 0.15f)
                    {
                        step = true;
                        bound = true;
                        vol = 0.8f;
                    }
                    stepAir = 0f;
                }
                stepPrevLanded = landed;

                float spd = (float)sample.srfSpeed;

                bool run = ReferenceEquals(s, k.st_run_acd) || ReferenceEquals(s, k.st_run_fps);
                bool walk = ReferenceEquals(s, k.st_walk_acd) || ReferenceEquals(s, k.st_walk_fps);
                // Stepping needs a walk or run state, ground contact within the last 0.3 s, no
                // jetpack thrust and a surface speed above 0.3 m/s. Brief bumps in the ground do
                // not stop the rhythm.
                bool active = (run || walk) && (now - stepLandedTime < 0.3f) && !sample.evaThrusting && spd > 0.3f;

                if (active)
                {
                    bool gaitRun = run;
                    float vel = gaitRun ? t.stepLengthRun : t.stepLengthWalk;
                    vol = gaitRun ? 0.95f : 0.7f;
                    string gait;
                    float cycles;
                    // With the animation, a step fires each time the half-cycle index grows.
                    // Example: stepAnimOffset 0.1 and normalizedTime 1.3 give floor(2.8) = 2; at
                    // 1.55 the index is floor(3.3) = 3, so a step plays.
                    if (ReadGaitAnimation(k, out gait, out cycles))
                    {
                        // Two steps per animation loop.
                        int gaitIndex = (int)Math.Floor((cycles + t.stepAnimOffset) * 2f);
                        // A new gait only records its name. No step plays on the frame the gait
                        // switches, because its index is not comparable with the old one.
                        if (!string.Equals(gait, stepGait))
                        {
                            Log.Info("Footstep gait: " + gait + (gaitRun ? " (run)" : " (walk)"));
                            stepGait = gait;
                        }
                        else if (gaitIndex > stepGaitIndex)
                        {
                            step = true;
                        }
                        stepGaitIndex = gaitIndex;
                        stepDist = 0f;
                    }
                    else
                    {
                        stepGait = null;
                        float len = Math.Max(0.2f, vel);
                        // Without the animation, the first active frame starts the distance at 0.6
                        // of a step length. Example: walking length 0.8 m starts at 0.48 m, so at
                        // 1.6 m/s the first step comes after 0.32 m, which is 0.2 s.
                        if (!stepWalking) stepDist = len * 0.6f;
                        stepDist += spd * dt;
                        if (stepDist >= len)
                        {
                            // Subtracts one step length instead of resetting, so the remainder
                            // carries over and the rhythm stays even at any frame rate.
                            stepDist -= len;
                            step = true;
                        }
                    }
                }
                else
                {
                    stepDist = 0f;
                    stepGait = null;
                }
                stepWalking = active;

                stepPrevState = s;
                if (!step)
                {
                    return;
                }
                // Gives up the step when it comes too soon after the last one (a separate gap
                // applies to bound steps), or within 0.4 s of a ground thud, so a landing is not
                // heard twice.
                if (now - lastStepTime < (bound ? t.stepMinGapBound : t.stepMinGap) || now - lastThudTime < 0.4f)
                {
                    return;
                }
                lastStepTime = now;
                PlaySfx("sfx/footstep", settings.footstepSfx, settings.footstepVolume, vol, stepCh);
            }
            catch (Exception e)
            {
                stepPrevState = null;
                Log.Exception("TickFootsteps", e);
            }
        }

        // A thud plays when the kerbal lands hard enough after enough air time, and a heavy
        // body thud when the kerbal lands ragdolled.
        void TickGroundThud(Vessel v, float dt)
        {
            try
            {
                // Leaving EVA or losing the sample clears the whole thud state.
                if (v == null || !v.isEVA || !evaMode || !sample.valid)
                {
                    thudAirborne = false;
                    thudAirTime = 0f;
                    thudFallSpeed = 0f;
                    thudRagdollSeen = false;
                    return;
                }
                Tuning t = settings.tuning;
                float now = Time.unscaledTime;
                if (!sample.landed)
                {
                    // While airborne, only air time and the fastest downward speed are kept. The
                    // decision waits for the landing frame.
                    thudAirborne = true;
                    thudAirTime += dt;
                    if (thudRagdollSeen)
                    {
                        // A ragdoll marker is dropped once ragdolling ends or the kerbal has been
                        // airborne for over 0.5 s, so a later ragdoll landing can thud again.
                        if (!sample.evaRagdoll || thudAirTime > 0.5f) thudRagdollSeen = false;
                    }
                    float fall = (float)Math.Max(0d, -sample.vs);
                    if (fall > thudFallSpeed) thudFallSpeed = fall;
                    return;
                }
                // The span has a floor of 0.1 so equal thresholds cannot divide by zero. Example:
                // thresholds 2 and 6 m/s with a fall at 4 m/s give hardness 0.5, so a light thud
                // plays at 0.35 + 0.65 * 0.5 = 0.675.
                float span = Math.Max(0.1f, t.thudHardSpeed - t.thudMinSpeed);
                float hardness = DcMath.Clamp01((thudFallSpeed - t.thudMinSpeed) / span);
                if (sample.evaRagdoll)
                {
                    // The heavy thud plays once per ragdoll landing. Its scale runs from 0.6 up to
                    // 1.0 as the fall speed reaches thudHardSpeed.
                    if (!thudRagdollSeen)
                    {
                        thudRagdollSeen = true;
                        lastThudTime = now;
                        Log.Info("Ground thud (fall): air " + thudAirTime.ToString("0.0") + " s, " + thudFallSpeed.ToString("0.0") + " m/s");
                        PlaySfx("sfx/thud_heavy", settings.thudSfx, settings.thudVolume, 0.6f + 0.4f * DcMath.Clamp01(thudFallSpeed / t.thudHardSpeed), groundCh);
                    }
                }
                else
                {
                    thudRagdollSeen = false;
                    // A light thud needs both enough air time and enough fall speed, and at least
                    // 0.3 s since the previous light thud.
                    bool play = thudAirTime >= t.thudMinAir && thudFallSpeed >= t.thudMinSpeed
                        && now - thudLastLight > 0.3f;
                    if (thudAirborne && thudAirTime >= 0.3f)
                    {
                        Log.Info("Ground thud (landing): air " + thudAirTime.ToString("0.0") + " s, " + thudFallSpeed.ToString("0.0") + " m/s, " + (play ? "played" : "too soft or too short"));
                    }
                    if (thudAirborne && play)
                    {
                        thudLastLight = now;
                        lastThudTime = now;
                        PlaySfx("sfx/thud_light", settings.thudSfx, settings.thudVolume,
                            0.35f + 0.65f * hardness, groundCh);
                    }
                }
                // Cleared on every grounded frame, so each landing is judged on the air time and
                // fall speed of its own jump.
                thudAirborne = false;
                thudAirTime = 0f;
                thudFallSpeed = 0f;
            }
            catch (Exception e)
            {
                thudAirborne = false;
                Log.Exception("TickGroundThud", e);
            }
        }

        void TickJetpackSwitch(Vessel v)
        {
            try
            {
                if (v == null || !v.isEVA || flagEva == null)
                {
                    jetpackState = -1;
                    return;
                }
                // A different kerbal resets the stored state, so switching kerbals plays no switch
                // sound.
                if (!ReferenceEquals(flagEva, jetpackEva))
                {
                    jetpackEva = flagEva;
                    jetpackState = -1;
                }
                int now = flagEva.JetpackDeployed ? 1 : 0;
                // Plays only on a real change after a known state. The first reading, held at -1
                // until now, is only stored.
                if (jetpackState >= 0 && now != jetpackState)
                {
                    PlaySfx(now == 1 ? "sfx/jetpack_on" : "sfx/jetpack_off", settings.jetpackSfx, settings.jetpackVolume);
                }
                jetpackState = now;
            }
            catch (Exception e)
            {
                jetpackState = -1;
                Log.Exception("TickJetpackSwitch", e);
            }
        }

        void OnFlagPlanted(FlagSite f)
        {
            try
            {
                if (!started || f == null) return;
                // Plays the plant sound here only if TickFlagPress missed the planting state, then
                // clears the marker for the next flag.
                if (!flagSfxPlayed) PlaySfx("sfx/flag_plant", settings.flagSfx);
                flagSfxPlayed = false;
                if (director == null) return;
                string site = f.vessel != null ? f.vessel.vesselName : null;
                Log.Info("Flag planted by " + (f.placedBy ?? "?") + ": " + (site ?? "?"));
                director.RuntimeFlag(f.placedBy, site);
            }
            catch (Exception e)
            {
                Log.Exception("OnFlagPlanted", e);
            }
        }

        // True when either side of the event is on the active vessel.
        bool InvolvesActive(GameEvents.FromToAction<Part, Part> a)
        {
            // Compares vessels by reference. Without an active vessel nothing counts as involved.
            Vessel av = FlightGlobals.ActiveVessel;
            if (av == null) return false;
            return (a.from != null && ReferenceEquals(a.from.vessel, av))
                || (a.to != null && ReferenceEquals(a.to.vessel, av));
        }

        void OnPartCouple(GameEvents.FromToAction<Part, Part> a)
        {
            // Caches are invalidated for every coupling, even before Start finishes and for other
            // vessels.
            roster.dirty = true;
            dockGeo.dirty = true;
            try
            {
                if (!started || !InvolvesActive(a)) return;
                stagePoll.TopologyChanged(Time.unscaledTime);
                PlaySfx("sfx/airlock_dock");
                Tuning t = settings.tuning;
                // The contact speed is the largest recent closing speed, because the relative
                // speed at the coupling frame itself may already be small.
                lastDockSpeed = closing.Max;
                float imp = StressModel.DockImpulse(lastDockSpeed, t.dockSoftSpeed, t.dockHardSpeed, t.impulseDockHard);
                // Motion stress is quieted for the docking time, so the jolt of contact does not
                // read as a flight emergency. The separate dock impulse is added only when the
                // contact speed makes it positive.
                stress.QuietMotion(t.dockQuietTime);
                hardDockPending = lastDockSpeed >= t.dockHardSpeed;
                if (imp > 0f)
                {
                    stress.AddImpulse(imp, true);
                    Log.Info("Dock contact at " + lastDockSpeed.ToString("0.00") + " m/s, impulse " + imp.ToString("0.00")
                        + (hardDockPending ? " (hard dock)" : ""));
                }
            }
            catch (Exception e)
            {
                Log.Exception("OnPartCouple", e);
            }
        }

        void OnDockingComplete(GameEvents.FromToAction<Part, Part> a)
        {
            roster.dirty = true;
            dockGeo.dirty = true;
            try
            {
                if (!started || !InvolvesActive(a)) return;
                // Quiets motion stress again and tells the docking watcher the dock is done. The
                // director then learns whether the contact was hard.
                stress.QuietMotion(settings.tuning.dockQuietTime);
                docking.OnDocked();
                Log.Info("Docking complete");
                director.EnqueueDocked(hardDockPending);
                hardDockPending = false;
            }
            catch (Exception e)
            {
                Log.Exception("OnDockingComplete", e);
            }
        }

        void OnCrewTransferred(GameEvents.HostedFromToAction<ProtoCrewMember, Part> a)
        {
            roster.dirty = true;
        }

        /// <summary>
        /// Time the active vessel last lost a part, to tell a crash from other destruction.
        /// </summary>
        float activePartDiedAt = -100f;
        public bool ProbeFirstLanding()
        {
            // Only in probe mode with milestones on. The milestone tracker decides whether this is
            // the first landing for the vessel on its current body.
            if (!probeMode || !settings.probeMilestones) return false;
            try
            {
                Vessel a = FlightGlobals.ActiveVessel;
                return a != null && milestones.TakeLanding(a.id.ToString(), MilestoneBody(a));
            }
            catch (Exception) { return false; }
        }

        /// <summary>Closes the gate when the active vessel is destroyed.</summary>
        void OnVesselWillDestroy(Vessel v)
        {
            try
            {
                if (v != null && ReferenceEquals(v, FlightGlobals.ActiveVessel))
                {
                    // Counts as a loss by damage only for a non-EVA probe that lost a part within
                    // CrashPartWindow seconds before its destruction.
                    bool byDamage = probeMode && !v.isEVA
                        && Time.unscaledTime - activePartDiedAt < CrashPartWindow;
                    destroyedVessel = v;
                    gateOpen = false;
                    gateReason = RDestroyed;
                    // Stops everything at once rather than waiting for the gate fade, because the
                    // vessel is going away.
                    HardSilence(RDestroyed);
                    if (byDamage && director != null) director.OnVesselLost();
                }
            }
            catch (Exception e)
            {
                Log.Exception("OnVesselWillDestroy", e);
            }
        }

        /// <summary>
        /// Restarts the stress warmup when the active vessel goes off rails.
        /// </summary>
        void OnVesselGoOffRails(Vessel v)
        {
            try
            {
                // Only the active vessel restarts the warmup.
                if (stress != null && ReferenceEquals(v, FlightGlobals.ActiveVessel)) stress.StartWarmup();
            }
            catch (Exception e)
            {
                Log.Exception("OnVesselGoOffRails", e);
            }
        }

        /// <summary>
        /// Stock staging event.
        /// </summary>
        void OnStageActivate(int stage)
        {
            try
            {
                if (!started) return;
                // Staging is a split, so the situation at this moment is recorded for the
                // touchdown check.
                NoteSplit(FlightGlobals.ActiveVessel);
                stress.AddImpulse(settings.tuning.impulseStage, false);
                // Tells the stage poller a real staging event arrived. PollStage only announces a
                // staging of its own when it sees a stage change without this event.
                stagePoll.Activated(Time.unscaledTime);
                PlayCabinSeparation(stage);
                beeps.OnStage(stage, null);
            }
            catch (Exception e)
            {
                Log.Exception("OnStageActivate", e);
            }
        }

        /// <summary>
        /// Queues a fall line once a ragdolled kerbal has landed and either settled or stayed
        /// down for the maximum wait, with a cooldown between fall lines.
        /// </summary>
        void PollEvaFall()
        {
            // Clears the pending fall outside EVA or without a valid sample.
            if (!evaMode || !sample.valid)
            {
                evaFallPending = false;
                return;
            }
            float now = Time.unscaledTime;
            Tuning t = settings.tuning;
            if (sample.evaRagdoll)
            {
                // A ragdoll landing starts the pending fall. While the kerbal stays ragdolled, the
                // line waits up to evaFallMaxWait from that moment.
                evaFallLastRagdoll = now;
                if (!evaFallPending && sample.landed)
                {
                    evaFallPending = true;
                    evaFallSince = now;
                }
                if (!evaFallPending || now - evaFallSince < t.evaFallMaxWait) return;
            }
            else if (!evaFallPending || now - evaFallLastRagdoll < t.evaFallSettle || !sample.landed)
            {
                // Once ragdolling has ended, the line goes out when the kerbal has been up for
                // evaFallSettle and is on the ground. Otherwise it still goes out after
                // evaFallMaxWait.
                if (!evaFallPending || now - evaFallSince < t.evaFallMaxWait) return;
            }
            evaFallPending = false;
            // The cooldown is checked after the pending flag is cleared, so a fall inside the
            // cooldown is dropped, not deferred.
            if (now - lastEvaFall < t.evaFallCooldown) return;
            // The cooldown restarts only when the director accepted the line.
            if (director.EnqueueEvaFall()) lastEvaFall = now;
        }

        /// <summary>
        /// Liftoff, orbit and touchdown from situation changes of the active vessel.
        /// </summary>
        void OnSituationChange(GameEvents.HostedFromToAction<Vessel, Vessel.Situations> a)
        {
            try
            {
                if (!started || a.host == null || !ReferenceEquals(a.host, FlightGlobals.ActiveVessel)) return;
                Vessel.Situations from = a.from;
                Vessel.Situations to = a.to;
                // Leaving the pad in any direction starts the launch phase, and coming back to
                // rest ends it. UpdateLaunchCap also ends it at altitude.
                if (from == Vessel.Situations.PRELAUNCH) launchPhase = true;
                if (to == Vessel.Situations.LANDED || to == Vessel.Situations.SPLASHED) launchPhase = false;
                // Any lift from rest into flight adds the liftoff stress impulse. Only a departure
                // from the pad also triggers the liftoff call.
                if (from == Vessel.Situations.PRELAUNCH || from == Vessel.Situations.LANDED
                    || from == Vessel.Situations.SPLASHED)
                {
                    if (to == Vessel.Situations.FLYING && !a.host.isEVA)
                    {
                        stress.AddImpulse(settings.tuning.impulseLiftoff, false);
                        if (from == Vessel.Situations.PRELAUNCH) director.OnLiftoff();
                    }
                }
                // Reaching orbit from atmospheric or suborbital flight triggers the orbit call.
                // EVA kerbals are excluded.
                if (to == Vessel.Situations.ORBITING && !a.host.isEVA
                    && (from == Vessel.Situations.FLYING || from == Vessel.Situations.SUB_ORBITAL))
                {
                    director.OnOrbitReached();
                }

                // A touchdown right after a split is not announced.
                bool split = PacingRules.SplitTouchdown(Time.unscaledTime - splitAt, splitGrounded, splitClimb);
                // Touchdown beeps need a vessel coming down from flight, not an EVA kerbal, and no
                // split just before.
                if (to == Vessel.Situations.LANDED || to == Vessel.Situations.SPLASHED)
                {
                    if (!a.host.isEVA && !split)
                    {
                        if (from == Vessel.Situations.FLYING || from == Vessel.Situations.SUB_ORBITAL)
                        {
                            beeps.OnTouchdown(to == Vessel.Situations.SPLASHED);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception("OnSituationChange", e);
            }
        }

        void OnPartDie(Part p)
        {
            try
            {
                if (!started || p == null) return;
                Vessel v = p.vessel;
                if (v != null && ReferenceEquals(v, FlightGlobals.ActiveVessel))
                {
                    // The time is stored so that OnVesselWillDestroy can tell a crash from other
                    // destruction.
                    activePartDiedAt = Time.unscaledTime;
                    // A part lost while docking motion is quieted or inside the docking guard ends
                    // both. The stress from the loss then counts in full.
                    bool hit = stress.motionQuietLeft > 0f || docking.InGuard(settings.tuning);
                    stress.AddImpulse(settings.tuning.impulsePartDie, true);
                    if (hit)
                    {
                        stress.EndQuietMotion();
                        docking.BreakGuard();
                        Log.Info("Part destroyed during docking, docking guard ended");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception("OnPartDie", e);
            }
        }

        /// <summary>
        /// These four only set flags. Update acts on them on the next frame.
        /// </summary>
        void OnGamePause() { pauseEventFlag = true; }
        void OnGameUnpause() { pauseEventFlag = false; }
        void OnHideUI() { uiHidden = true; }
        void OnShowUI() { uiHidden = false; }

        void OnAppLauncherReady()
        {
            // Called again whenever the launcher becomes ready, including after it was destroyed
            // and rebuilt.
            try { if (window != null) window.CreateButton(); }
            catch (Exception e) { Log.Exception("OnAppLauncherReady", e); }
        }

        void OnAppLauncherDestroyed()
        {
            try { if (window != null) window.RemoveButton(); }
            catch (Exception e) { Log.Exception("OnAppLauncherDestroyed", e); }
        }

        void FixedUpdate()
        {
            if (!started) return;
            try
            {
                Vessel v = FlightGlobals.ActiveVessel;
                // An unloaded or missing vessel marks the sample invalid. Every consumer checks
                // that flag before using the sample.
                if (v == null || !v.loaded)
                {
                    sample.valid = false;
                    return;
                }
                float dt = Time.fixedDeltaTime;
                // Converts game time to real seconds for the stress model. Example: fixedDeltaTime
                // 0.02 at timeScale 0.5 gives 0.04 s. The 0.001 floor avoids dividing by zero at
                // time scale 0.
                float rawDt = dt / Mathf.Max(Time.timeScale, 0.001f);
                sampler.Sample(v, dt, settings.tuning, ref sample);
                // With rover stress off, the rover flag is cleared before the stress model sees
                // the sample.
                if (!settings.roverStress) sample.rover = false;
                // Stress only advances on valid samples.
                if (sample.valid) stress.Tick(ref sample, rawDt);
            }
            catch (Exception e)
            {
                Log.Exception("FixedUpdate", e);
            }
        }

        void Update()
        {
            // The log drains every frame, even when Start failed.
            Log.Flush();
            if (!started) return;
            try
            {
                float unscaled = Math.Max(0f, Time.unscaledDeltaTime);
                // Frame time for the directors is capped at 0.1 s, so a hitch does not push timers
                // through several events at once. The gate fade uses the uncapped unscaled time.
                float dt = Math.Min(unscaled, 0.1f);
                railsWarp = ReadRailsWarp();
                try { warpRate = railsWarp ? TimeWarp.CurrentRate : 1f; }
                catch (Exception) { warpRate = 1f; }

                HandleHotkey();
                // The hotkeys and the runtime phrase player run even while paused, before the
                // pause check.
                if (runtimeVoice != null) runtimeVoice.Tick();

                // Release the input lock when the window is hidden.
                if (window != null && (!window.Visible || uiHidden))
                {
                    window.ReleaseLock();
                }

                Vessel v = FlightGlobals.ActiveVessel;

                bool vesselChanged = false;
                if (!ReferenceEquals(v, lastVessel))
                {
                    vesselChanged = true;
                    // The hop test needs the previous vessel, so it runs before lastVessel is
                    // overwritten.
                    bool evaHop = IsEvaHop(lastVessel, v);
                    lastVessel = v;
                    docking.Reset();
                    dockGeo.dirty = true;
                    chutes.dirty = true;
                    // The stage poller starts from the new vessel's current stage, so the switch
                    // itself is not reported as staging.
                    stagePoll.Reset(SafeStage(v));
                    stageScanLeft = 0f;
                    stageVesselParts.Clear();
                    stress.ResetAll();
                    stress.StartWarmup();
                    roster.dirty = true;
                    director.ResetPacing(evaHop);
                    evaScanLeft = 0f;
                    if (throttle != null) throttle.Reset();
                    if (countdown != null) countdown.Abort("vessel change", false);
                    plan.Reset();
                    signal.Reset();
                    closing.Clear();
                    hardDockPending = false;
                    // A master alarm from the old vessel fades out quickly, and its hold timer is
                    // cleared.
                    alarmCh.FadeOutOnce(0.5f);
                    alarmHoldLeft = 0f;
                    // The launch phase starts with a vessel standing on the pad.
                    try { launchPhase = v != null && v.situation == Vessel.Situations.PRELAUNCH; }
                    catch (Exception) { launchPhase = false; }
                    Log.Info("Active vessel: " + Names.Of(v));
                }

                // The group scan runs before the crew count check below, so new group membership
                // is counted in the same frame.
                ScanEvaGroup(v, dt);

                try
                {
                    // A mismatch between the crew counted now and the roster's group count marks
                    // the roster dirty. Any crew change in the group then triggers a rebuild, and
                    // a failed count does too.
                    if (v != null && v.GetCrewCount() + GroupCrew() != roster.GroupCount) roster.dirty = true;
                }
                catch (Exception) { roster.dirty = true; }

                // Probe sleep, rover and data beep state belong to one vessel and start over after
                // a switch.
                if (vesselChanged) { probeSleep.Reset(); probeSleepState = ProbeSleepState.Awake; roverMoments.Reset(); dataBeeps.Reset(); }
                // The probe scan runs before the gate evaluation, so EvaluateGate sees the current
                // probeCoreKey.
                UpdateProbeScan(v, vesselChanged || roster.dirty, dt);
                if (roster.dirty)
                {
                    // Passes null rather than an empty list when a group is empty. The mouth and
                    // face drivers are only told when the vessel changed or the membership
                    // changed.
                    bool membershipChanged = roster.Rebuild(v, evaNearby.Count > 0 ? evaNearby : null,
                        radioNearby.Count > 0 ? radioNearby : null);
                    if (vesselChanged || membershipChanged)
                    {
                        if (mouth != null) mouth.CrewChanged();
                        if (face != null) face.CrewChanged();
                    }
                }
                if (settings.personalityEffects != roster.personalityEffects)
                {
                    roster.SetPersonalityEffects(settings.personalityEffects);
                }

                // Pause follows the game: FlightDriver.Pause and the pause menu state, plus the pause events.
                bool nowPaused = IsPaused();
                // Pausing pauses every channel and unpausing resumes them. It happens only on a
                // change, not every frame.
                if (nowPaused != paused)
                {
                    paused = nowPaused;
                    for (int i = 0; i < allChannels.Length; i++)
                    {
                        if (paused) allChannels[i].Pause();
                        else allChannels[i].UnPause();
                    }
                    Log.Debug(paused ? "Paused" : "Unpaused");
                }

                // While paused, only the event hub ticks, with zero time, and the overlay updates.
                // Gate, gains and directors keep their state until play resumes.
                if (paused)
                {
                    TickEvents(0f);
                    overlay?.Tick(dt);
                    return;
                }

                ReadListenerBase();
                gameGain = ComputeGameGain();
                UpdateStationMode(v);
                UpdateDocking(v, dt);

                // The EVA tickers run before the gate check and use last frame's evaMode.
                // TickFlagPress must come first, because the others read the EVA module it caches.
                TickFlagPress(v);
                TickJetpackSwitch(v);
                TickGroundThud(v, dt);
                TickFootsteps(v, dt);
                // Evaluating the gate also sets warpChatter, evaMode, probeMode, touristCabin and
                // frozenShip for the rest of this frame.
                string reason = EvaluateGate(v);
                bool open = ReferenceEquals(reason, GateOpenReason);
                // The probe core key and the sleep state are copied into the sample. Consumers
                // that receive only the sample can then see them.
                sample.probeCoreKey = probeMode ? probeCoreKey : null;
                sample.probeAsleep = probeMode && probeSleepState == ProbeSleepState.Asleep;
                // Reasons are the shared constants, so the reference compare finds any change in
                // the reason.
                if (!ReferenceEquals(reason, gateReason))
                {
                    Log.Info(open ? "Gate open" : "Gate closed: " + reason);
                }
                gateReason = reason;

                if (warpChatter != lastWarpChatter)
                {
                    lastWarpChatter = warpChatter;
                    Log.Info(warpChatter ? "Time warp: calm chatter goes on, events wait" : "Time warp chatter ended");
                }

                // Reopening after a hard silence calls the after-warp hooks when warp caused the
                // silence, and the normal gate-opened hooks otherwise. A gate that reopens before
                // its fade has finished never set silenced, so no hook runs.
                if (open && silenced)
                {
                    silenced = false;
                    if (ReferenceEquals(silenceReason, RWarp))
                    {
                        director.OnGateOpenedAfterWarp();
                        beeps.OnGateOpenedAfterWarp(sample.situation);
                    }
                    else
                    {
                        director.OnGateOpened();
                        beeps.OnGateOpened(sample.situation);
                    }
                }

                gateOpen = open;
                // The gain moves linearly over gateFadeTime, with a floor of 0.01 s. Example: a
                // fade time of 0.5 s at 50 fps adds 0.02 / 0.5 = 0.04 per frame, so full gain
                // takes 25 frames.
                float fade = Math.Max(0.01f, settings.tuning.gateFadeTime);
                if (open)
                {
                    gateGain = Math.Min(1f, gateGain + unscaled / fade);
                }
                else
                {
                    gateGain = Math.Max(0f, gateGain - unscaled / fade);
                }

                // The hard silence comes only once a closed gate has faded to zero. Until then,
                // audio already playing fades with gateGain.
                if (!open && gateGain <= 0f && !silenced)
                {
                    HardSilence(reason);
                }
                else if (!open && silenced)
                {
                    // While closed and silent, the reason keeps following the latest gate result,
                    // so a reopening sees what held the gate last.
                    silenceReason = reason;
                }

                // The launch cap is updated before the roster receives the stress, so this frame's
                // band limit applies.
                UpdateLaunchCap();
                roster.UpdateStress(stress.stress);
                profile = RadioProfiles.Select(stationMode, evaMode, settings.radioProfile);

                signal.Update(dt, v, settings);
                TickEvents(dt);
                if (!gateOpen)
                {
                    // With the gate closed, the director may still carry a final call, but only
                    // after a hard silence and only for the reasons that FinalCallAllowed accepts.
                    bool final = silenced && FinalCallAllowed(reason);
                    director.UpdateClosedGate(final);
                }
                if (probeMode) UpdateProbeMoments(v, dt);
                if (settings.subtitles != lastSubtitles)
                {
                    lastSubtitles = settings.subtitles;
                    if (!lastSubtitles) subtitles.Clear();
                }

                // These pollers run with the gate open or closed. Each applies its own conditions
                // before it speaks.
                PollStage(v);
                director.PollActionGroups(v, dt);
                PollChutes(v, dt);
                PollThrottle(v, dt);
                countdown.Update(dt, v);
                PollPlan(v, dt);

                // A ship with only frozen crew gets its own update instead of the normal blackout,
                // chatter, beep and EVA fall handling.
                if (gateOpen && frozenShip)
                {
                    director.UpdateFrozenShip(dt);
                }
                else if (gateOpen)
                {
                    blackout.Update(dt);
                    director.Update(dt);
                    beeps.Update(dt, ref sample);
                    PollEvaFall();
                }

                // The loops and gains are set last, after every director had its chance to start
                // audio this frame.
                UpdateBreath(dt);
                UpdateCabin();
                UpdateJetpackThrust();
                UpdateAlarm(dt);
                EnforceCategoryToggles();
                UpdateChannels(dt);
                overlay?.Tick(dt);
            }
            catch (Exception e)
            {
                Log.Exception("Update", e);
            }
        }

        // Final calls are allowed only when the crew is gone, the vessel was destroyed or no
        // vessel is left.
        static bool FinalCallAllowed(string reason)
        {
            // Reference compares against the shared constants, like the other gate checks.
            return ReferenceEquals(reason, RNoCrew) || ReferenceEquals(reason, RDestroyed)
                || ReferenceEquals(reason, RNoVessel);
        }

        void TickEvents(float dt)
        {
            // The two ticks are guarded separately, so a failure in the bridge does not stop the
            // event hub.
            if (events == null) return;
            try { if (deepFreeze != null) deepFreeze.Tick(dt); }
            catch (Exception e) { Log.Exception("DeepFreezeBridge.Tick", e); }
            try { events.Tick(dt, sample); }
            catch (Exception e)
            {
                if (!eventsTickFailed)
                {
                    eventsTickFailed = true;
                    Log.Exception("GameEventHub.Tick (logged once)", e);
                }
            }
        }

        /// <summary>
        /// Applies the gate, master, game and category gains to every channel each frame.
        /// </summary>
        void UpdateChannels(float dt)
        {
            // The director refreshes its control bed and delay hiss before the gains are applied,
            // so their changes take effect in the same frame.
            if (director != null)
            {
                director.UpdateControlBed();
                director.UpdateDelayHiss();
            }
            // Radio gain is the gate fade times master volume times game gain, scaled by the EVA
            // radio slider in EVA mode. Example: gate 1, master 0.8, game 0.5 and EVA slider 0.5
            // give 0.2.
            float cr = gateGain * settings.masterVolume * gameGain * (evaMode ? settings.evaRadioVolume : 1f);
            float beepGain = gateGain * settings.masterVolume * gameGain;
            // After a hard silence, both radio and effect gains are forced to zero, whatever the
            // gate fade holds.
            if (!gateOpen && silenced) { cr = 0f; beepGain = 0f; }
            // The final call on the control channel is carried at full level whatever the gate fade is.
            bool finalActive = !gateOpen && director != null && director.FinalCallActive;
            for (int i = 0; i < allChannels.Length; i++)
            {
                VoiceChannel ch = allChannels[i];
                ch.SetDsp(settings.useDsp);
                // Crew voices go quiet while the cabin has no power.
                ch.pickupGain = (ch.kind == ChannelKind.Crew && !cabin.Powered) ? 0f : 1f;
                // A probe beep puts any beep volume above 1 into userGain, while its category
                // volume is capped at 1. Example: beepVolume 1.5 gives 1.5 * 1, and 0.7 gives 1 *
                // 0.7.
                if (ch.kind == ChannelKind.Beep) ch.userGain = ch.probeBeep ? Math.Max(1f, settings.beepVolume) : 1f;
                float chv = (finalActive && ReferenceEquals(ch, control)) ? settings.masterVolume * gameGain : cr;
                // Sound effect channels use the gain without the EVA radio slider, so footsteps
                // and thuds are not reduced by it.
                if (ch.kind == ChannelKind.Sfx) chv = beepGain;
                ch.Update(dt, CategoryVolume(ch), chv);
            }
        }

        float CategoryVolume(VoiceChannel c)
        {
            // The order matters: the blackout streams and key sounds are matched before the
            // channel kind, so their own scales win.
            if (ReferenceEquals(c, blackoutBedCh) || ReferenceEquals(c, blackoutBurstCh))
                return settings.sfxVolume * settings.blackoutStaticVolume;
            if (ReferenceEquals(c, keyCh) || c.keySound) return settings.sfxVolume * KeySoundScale;
            switch (c.kind)
            {
                case ChannelKind.Crew: return c.intercom ? settings.intercomVolume : settings.crewVolume;
                case ChannelKind.IntercomClick: return settings.intercomVolume;
                case ChannelKind.Control: return settings.controlVolume;
                // The control bed follows the control volume, shaped by the radio static setting
                // through RadioNoise.Gain.
                case ChannelKind.ControlBed: return settings.controlVolume * RadioNoise.Gain(settings.radioStatic);
                // Beeps that are not probe beeps play at the fixed 0.6.
                case ChannelKind.Beep: return c.probeBeep ? Math.Min(settings.beepVolume, 1f) : OtherBeepVolume;
                // Breath kind channels follow the crew volume. alarmCh is created with this kind,
                // so the master alarm follows it too.
                case ChannelKind.Breath: return settings.crewVolume;
                case ChannelKind.Sfx: return settings.sfxVolume;
                // Static kind channels and any other kind play at half the static gain.
                default: return 0.5f * RadioNoise.Gain(settings.radioStatic);
            }
        }

        // ------- probe voice -------

        void UpdateProbeScan(Vessel v, bool dirty, float dt)
        {
            // A part count that cannot be read is stored as -1, which still counts as a change
            // against a readable count.
            int parts = -1;
            try
            {
                parts = (v != null && v.parts != null) ? v.parts.Count : -1;
            }
            catch (Exception) { }
            // A rescan happens on an explicit request, a dirty roster, a different vessel or a
            // changed part count.
            if (dirty || !ReferenceEquals(v, probeScanVessel) || parts != probeScanParts) probeDirty = true;
            if (probeDirty)
            {
                probeDirty = false;
                probeScanVessel = v;
                probeScanParts = parts;
                string oldKey = probeCoreKey;
                ScanProbeCores(v);
                if (oldKey != probeCoreKey)
                {
                    Log.Info(probeCoreKey == null ? "No probe core"
                        : "Probe core: " + probeCoreKey + " (" + string.Join(", ", probeNames.ToArray()) + ")");
                }
                if (probeVoice != null)
                {
                    Log.Debug("Probe voice " + probeVoice.Name + " from " + probeVoiceWhy + " (" + (probeVoicePart ?? "-") + ")");
                }
                probePollLeft = 0f;
            }
            // The sleep state is polled every 0.25 s, and a rescan forces a poll on the same
            // frame.
            probePollLeft -= dt;
            if (probePollLeft > 0f) return;
            probePollLeft = 0.25f;
            // Day length and mission time are refreshed on every poll, even without a probe core,
            // because the milestone tracker uses them.
            dayLength = DayLengthLogged();
            try { missionTime = v != null ? v.missionTime : 0d; }
            catch (Exception) { missionTime = 0d; }
            // Without a probe core, or with sleep turned off, the probe is held awake.
            if (probeCoreKey == null || !settings.probeSleep)
            {
                probeSleep.Reset();
                probeSleepState = ProbeSleepState.Awake;
                return;
            }
            probeStates.Clear();
            probeHib.Clear();
            // Reads each core's state and hibernation flag. A core that cannot be read is skipped
            // with a one-time warning.
            for (int i = 0; i < probeCmds.Count; i++)
            {
                ModuleCommand cmd = probeCmds[i];
                if (cmd == null) continue;
                try
                {
                    probeStates.Add((int)cmd.ModuleState);
                    probeHib.Add(cmd.IsHibernating);
                }
                catch (Exception e)
                {
                    Log.WarnOnce("probestate", "Probe core state unreadable: " + e.Message);
                }
            }
            // ProbeRules.ForcedAsleep decides from all cores' states and hibernation flags
            // together whether the probe must sleep, whatever its charge.
            bool forced = ProbeRules.ForcedAsleep(probeStates, probeHib);
            // With no valid sample, or no electric charge capacity, the charge counts as full. A
            // vessel without batteries therefore never dozes off for lack of charge.
            double ec = sample.valid ? sample.ecFrac : 1d;
            if (sample.ecMax <= 0d) ec = 1d;
            ProbeSleepState before = probeSleepState;
            Tuning t = settings.tuning;
            probeSleepState = probeSleep.Update(ec, t.probeDrowsyFrac, t.probeSleepFrac, 0.05f, forced);
            if (before != probeSleepState)
            {
                Log.Info("Probe " + probeSleepState.ToString().ToLowerInvariant() + " (EC " + (ec * 100d).ToString("0") + "%"
                    + (forced ? ", no power or hibernating" : string.Empty) + ")");
            }
        }

        void ScanProbeCores(Vessel v)
        {
            // Every output is cleared first, so a vessel without cores leaves probeCoreKey and
            // probeVoice null.
            probeCmds.Clear();
            probeNames.Clear();
            probeCoreParts.Clear();
            probeCoreKey = null;
            probeVoice = null;
            probeVoicePart = null;
            probeModuleName = null;
            probeVoiceWhy = ProbeVoicePick.Why.None;
            if (v == null) return;
            try
            {
                // Walks the part tree breadth first from the root. The seen set stops any part
                // from being visited twice.
                Part root = v.rootPart;
                Queue<Part> queue = new Queue<Part>();
                HashSet<Part> seen = new HashSet<Part>();
                if (root != null)
                {
                    queue.Enqueue(root);
                    seen.Add(root);
                }
                while (queue.Count > 0)
                {
                    Part p = queue.Dequeue();
                    AddProbeCores(p);
                    if (p.children != null)
                    {
                        for (int i = 0; i < p.children.Count; i++)
                        {
                            Part child = p.children[i];
                            if (child != null && seen.Add(child)) queue.Enqueue(child);
                        }
                    }
                }
                // Parts that the tree walk did not reach but that are in the part list are checked
                // afterwards.
                if (v.parts != null)
                {
                    for (int i = 0; i < v.parts.Count; i++)
                    {
                        if (v.parts[i] != null && seen.Add(v.parts[i])) AddProbeCores(v.parts[i]);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception("ScanProbeCores", e);
            }
            int index;
            // Resolves the voice twice: once with the player's per-part choices, and once with
            // none to find the default shown alongside it.
            probeVoice = ProbeVoicePick.Resolve(probeCoreParts, settings.probeParts, probeVoices, out index, out probeVoiceWhy);
            probeVoicePart = index >= 0 && index < probeCoreParts.Count ? probeCoreParts[index].partName : null;
            probeModuleName = ProbeVoicePick.ModuleName(probeCoreParts, index);
            int defaultIndex;
            ProbeVoiceSpec def = ProbeVoicePick.Resolve(probeCoreParts, null, probeVoices, out defaultIndex, out probeDefaultWhy);
            probeDefaultVoice = def != null ? def.Name : null;
            // The lines key comes from the chosen core, the reason it was chosen and the chosen
            // voice.
            probeCoreKey = ProbeVoicePick.LinesFor(probeCoreParts, index, probeVoiceWhy, probeVoice);
        }

        /// <summary>The name the probe goes by on screen.</summary>
        public string ProbeDisplayName
        {
            get
            {
                // Without a voice, the name comes from the core key. A module display name always
                // wins.
                if (probeVoice == null) return ProbeCores.DisplayName(probeCoreKey);
                if (!string.IsNullOrEmpty(probeModuleName)) return probeModuleName;
                // For the stock generic voice, or a voice without a display name, the title of the
                // part that chose it is shown when known.
                bool stockGeneric = probeVoice.Name == "generic" && probeVoices.SourceOf("generic") == ProbeVoiceSource.Stock;
                if (stockGeneric || string.IsNullOrEmpty(probeVoice.DisplayName))
                {
                    if (!string.IsNullOrEmpty(probeVoicePart)) return PartTitle(probeVoicePart);
                }
                return string.IsNullOrEmpty(probeVoice.DisplayName) ? "Probe" : probeVoice.DisplayName;
            }
        }

        /// <summary>The part's title, or its name when it has none.</summary>
        public static string PartTitle(string partName)
        {
            // Falls back to the raw part name when the part is unknown or has no title.
            try
            {
                AvailablePart ap = PartLoader.getPartInfoByName(partName);
                if (ap != null && !string.IsNullOrEmpty(ap.title)) return ap.title;
            }
            catch (Exception) { }
            return partName;
        }

        /// <summary>Reads the probe voices from GameData once and merges them with the player's voices.</summary>
        public void RebuildProbeVoices()
        {
            // GameData is read only while configVoices is null. Later calls only merge again with
            // the player's voices.
            if (configVoices == null)
            {
                configVoices = new List<ProbeVoiceSpec>();
                try
                {
                    if (GameDatabase.Instance != null)
                    {
                        foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("VELDALIX_PROBE_VOICE"))
                        {
                            List<string> warnings = new List<string>();
                            ProbeVoiceSpec spec = ProbeVoiceNodes.FromNode(node, warnings);
                            foreach (string w in warnings) Log.Warn("VELDALIX_PROBE_VOICE: " + w);
                            if (spec != null) configVoices.Add(spec);
                        }
                    }
                    if (configVoices.Count > 0) Log.Info("Probe voices from GameData: " + configVoices.Count);
                }
                catch (Exception e)
                {
                    Log.Exception("VELDALIX_PROBE_VOICE", e);
                }
            }
            // Rebuilding the registry forces a rescan on the next frame, so the probe picks up the
            // new voices.
            probeVoices = ProbeVoiceRegistry.Build(configVoices, settings != null ? settings.probeVoices : null);
            probeDirty = true;
        }

        /// <summary>The probe voices read from GameData.</summary>
        public IList<ProbeVoiceSpec> ConfigVoices
        {
            // Returns a fresh empty list before the first load, so callers never get null.
            get { return configVoices ?? new List<ProbeVoiceSpec>(); }
        }

        /// <summary>Makes the next frame pick the probe voice again.</summary>
        public void RefreshProbeVoice()
        {
            probeDirty = true;
        }

        void AddProbeCores(Part p)
        {
            // A command module with no minimum crew counts as a probe core. Only the first such
            // module on a part is taken, so a part gives at most one core.
            if (p == null || p.Modules == null) return;
            for (int i = 0; i < p.Modules.Count; i++)
            {
                ModuleCommand cmd = p.Modules[i] as ModuleCommand;
                if (cmd == null || cmd.minimumCrew != 0) continue;
                probeCmds.Add(cmd);
                // Prefers the part definition's name over the part instance name.
                string name = p.partInfo != null && !string.IsNullOrEmpty(p.partInfo.name) ? p.partInfo.name : p.name;
                probeNames.Add(name);
                string voice = null;
                string display = null;
                string lines = null;
                int priority = 0;
                for (int j = 0; j < p.Modules.Count; j++)
                {
                    ModuleVeldalix m = p.Modules[j] as ModuleVeldalix;
                    if (m == null) continue;
                    voice = m.voice;
                    priority = m.priority;
                    display = m.displayName;
                    lines = m.lines;
                    // A display name starting with "#" is treated as a localization tag and
                    // formatted. If formatting fails, the tag is kept.
                    if (!string.IsNullOrEmpty(display) && display.Trim().StartsWith("#", StringComparison.Ordinal))
                    {
                        try { display = KSP.Localization.Localizer.Format(display.Trim()); }
                        catch (Exception) { }
                    }
                    // The first ModuleVeldalix on the part supplies voice, priority, name and
                    // lines. Any later ones are ignored.
                    break;
                }
                probeCoreParts.Add(new ProbeCorePart(name, voice, priority, display, lines));
                return;
            }
        }

        string MilestoneBody(Vessel v)
        {
            // When the sample body is "generic", the vessel's main body name is used, so
            // milestones are kept per real body.
            return sample.body == "generic" && v.mainBody != null ? v.mainBody.bodyName : sample.body;
        }

        void UpdateProbeMoments(Vessel v, float dt)
        {
            if (v == null) return;
            // The remember callbacks are set on every call, so they always use the current probe
            // history.
            milestones.WasRemembered = key => ProbeHistory.Current != null && ProbeHistory.Current.Has(key);
            milestones.Remember = key =>
            {
                if (ProbeHistory.Current != null) ProbeHistory.Current.Remember(key);
            };
            Tuning t = settings.tuning;
            try
            {
                // Rover moments run every frame, but only with the gate open, outside warp
                // chatter, and with rover lines enabled.
                if (gateOpen && !warpChatter && settings.probeRover)
                {
                    bool rover = v.vesselType == VesselType.Rover;
                    string moment = roverMoments.Update(dt, rover, sample.landed, (float)sample.srfSpeed,
                        sample.roverAirTime, sample.roverTilt, t);
                    if (moment != null)
                    {
                        Log.Info("Probe rover moment: " + moment);
                        EventRequest req = EventWatchers.Make("probe_rover", "calm", moment, sample.body, false, 10f, 1);
                        req.bodyName = Names.OfBody(v.mainBody);
                        director.PlayEvent(req);
                    }
                }
                // Milestones and data beeps are polled every 0.5 s.
                probeMomentPoll -= dt;
                if (probeMomentPoll > 0f) return;
                probeMomentPoll = 0.5f;
                // Milestones are tracked per vessel ID, using mission time, day length, orbit and
                // landed state on the current body.
                if (settings.probeMilestones)
                {
                    bool orbiting = v.situation == Vessel.Situations.ORBITING;
                    string milestone = milestones.Update(v.id.ToString(), missionTime, dayLength, orbiting,
                        v.LandedOrSplashed, MilestoneBody(v));
                    if (milestone != null)
                    {
                        Log.Info("Probe milestone: " + milestone + " (" + sample.body + ")");
                        EventRequest req = EventWatchers.Make("probe_milestone", "calm", milestone, sample.body, false, 120f, 2);
                        req.bodyName = Names.OfBody(v.mainBody);
                        director.PlayEvent(req);
                    }
                }
                // The probe counts as sending while any of its science transmitters is busy.
                if (gateOpen && settings.probeTransmit)
                {
                    bool sending = false;
                    foreach (IScienceDataTransmitter tx in v.FindPartModulesImplementing<IScienceDataTransmitter>())
                    {
                        if (tx != null && tx.IsBusy())
                        {
                            sending = true;
                            break;
                        }
                    }
                    bool longBeep;
                    // Passes the 0.5 s poll interval as the elapsed time. When the data beep
                    // tracker signals a beep, the director plays a short or long one.
                    if (dataBeeps.Update(0.5f, sending, t.dataBeepGap, (int)t.dataBeepMax, out longBeep))
                    {
                        director.PlayProbeData(longBeep);
                    }
                }
            }
            catch (Exception e)
            {
                Log.WarnOnce("probe:moments", "Probe moments failed: " + e.Message);
            }
        }

        // ------- gate -------

        string EvaluateGate(Vessel v)
        {
            // The mode flags are cleared first, so every early return leaves them all false for
            // this frame.
            warpChatter = false;
            evaMode = false;
            probeMode = false;
            touristCabin = false;
            frozenShip = false;
            // Checks run from settings, to scene, to vessel, to crew, to warp. The first failing
            // check names the reason.
            if (!settings.enabled) return RDisabled;
            if (settings.muted) return RMuted;
            if (!HighLogic.LoadedSceneIsFlight) return RScene;
            if (v == null) return RNoVessel;
            // The destroyed vessel keeps the gate shut for as long as it is still the active
            // reference.
            if (ReferenceEquals(v, destroyedVessel)) return RDestroyed;
            if (!v.loaded) return RNotLoaded;
            bool eva = v.isEVA;
            if (eva)
            {
                // EVA radio needs the setting on and exactly one kerbal in the EVA vessel.
                if (!settings.evaRadio || v.GetCrewCount() != 1)
                {
                    evaMode = false;
                    return REva;
                }
            }
            // An uncrewed vessel stays on the air as a speaking probe when probe mode has a core,
            // otherwise as a frozen ship when frozen crew are aboard. Failing both, it closes for
            // lack of crew.
            if (v.GetCrewCount() <= 0)
            {
                if (settings.probeMode && probeCoreKey != null)
                {
                    probeMode = true;
                }
                else if (deepFreeze != null && deepFreeze.FrozenAboard > 0)
                {
                    frozenShip = true;
                }
                else
                {
                    return RNoCrew;
                }
            }
            else if (!eva && settings.probeMode && probeCoreKey != null && OnlyTourists(v))
            {
                // A crewed cabin holding only tourists lets the probe core speak instead, when
                // probe mode and a core are present.
                probeMode = true;
                touristCabin = true;
            }
            // Warp closes the gate unless warp chatter is allowed. When it is allowed, warpChatter
            // marks the open gate as running under warp.
            if (railsWarp && !settings.warpChatter) return RWarp;
            warpChatter = railsWarp;
            evaMode = eva;
            return GateOpenReason;
        }

        /// <summary>Length of a day in seconds.</summary>
        public static double DayLength()
        {
            string from;
            return DayLength(out from);
        }

        /// <summary>Length of a day in seconds, with where it came from.</summary>
        public static double DayLength(out string from)
        {
            // Prefers the game clock's day length, passed through ProbeRules.SaneDay.
            try
            {
                IDateTimeFormatter f = KSPUtil.dateTimeFormatter;
                if (f != null && f.Day > 0)
                {
                    from = "game clock " + f.GetType().Name;
                    return ProbeRules.SaneDay(f.Day);
                }
            }
            catch (Exception) { }
            // Falls back to the game setting: 21600 s (6 h) with Kerbin time, otherwise 86400 s
            // (24 h). 21600 s is also used if the setting cannot be read.
            from = "game setting";
            try
            {
                return GameSettings.KERBIN_TIME ? 21600d : 86400d;
            }
            catch (Exception)
            {
                return 21600d;
            }
        }

        static double DayLengthLogged()
        {
            string from;
            double day = DayLength(out from);
            // Logs only when the day length changes, so the 0.25 s polls do not flood the log.
            if (day != loggedDay)
            {
                loggedDay = day;
                Log.Info("Day length: " + (day / 3600d).ToString("0.00", CultureInfo.InvariantCulture) + " h (from the " + from + ")");
            }
            return day;
        }

        static bool OnlyTourists(Vessel v)
        {
            try
            {
                List<ProtoCrewMember> crewList = v.GetVesselCrew();
                // An empty or unreadable crew list is not a tourist cabin. Any non-tourist, or a
                // null entry, also rules it out.
                if (crewList == null || crewList.Count == 0) return false;
                foreach (ProtoCrewMember c in crewList)
                {
                    if (c == null || Persona.TraitKey(c.trait) != "tourist") return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        static bool ReadRailsWarp()
        {
            try
            {
                // DcMath.IsRailsWarp decides from the warp mode and rate. A failed read counts as
                // no warp.
                return DcMath.IsRailsWarp(TimeWarp.WarpMode == TimeWarp.Modes.HIGH, TimeWarp.CurrentRate);
            }
            catch (Exception)
            {
                return false;
            }
        }

        bool IsPaused()
        {
            // Paused when any source says so: the pause event flag, the flight driver or an open
            // pause menu. A source that throws is skipped.
            bool p = pauseEventFlag;
            try { p |= FlightDriver.Pause; } catch (Exception) { }
            try { p |= PauseMenu.exists && PauseMenu.isOpen; } catch (Exception) { }
            return p;
        }

        float ComputeGameGain()
        {
            // A listener volume near 1 means the game leaves it alone, so the master volume
            // setting applies. A lower listener volume stands in for the master volume. Example:
            // listener 1, master 0.8 and voice 0.5 give 0.4, while listener 0.3 with voice 0.5
            // gives 0.15.
            float listener = listenerBase >= 0f ? listenerBase : 1f;
            try
            {
                float master = listener > 0.99f ? GameSettings.MASTER_VOLUME : listener;
                // Without game volume, only a lowered listener volume reduces the gain.
                if (!settings.useGameVolume) return DcMath.Clamp01(listener > 0.99f ? 1f : listener);
                return DcMath.Clamp01(GameSettings.VOICE_VOLUME * master);
            }
            catch (Exception)
            {
                return 1f;
            }
        }

        void ReadListenerBase()
        {
            // Keeps the previous value when the read fails.
            try { listenerBase = AudioListener.volume; }
            catch (Exception) { }
        }

        void UpdateLaunchCap()
        {
            Tuning t = settings.tuning;
            // The launch phase ends once the sampled altitude reaches the cap altitude.
            if (launchPhase && sample.valid && sample.h >= t.launchCapAlt) launchPhase = false;
            bool realFailure = StressModel.RealFailure(sample.heatRatio, t.heatHi, sample.engineOut, stress.lossOfControlTime);
            // During launch, the voice band is capped by KerbalVoice.LaunchMaxBand unless a real
            // failure lifts it. Outside launch the cap is Band.Panic.
            roster.maxBand = launchPhase
                ? KerbalVoice.LaunchMaxBand(t.launchCap >= 0.5f, sample.h, t.launchCapAlt, realFailure)
                : Band.Panic;
        }

        void PollThrottle(Vessel v, float dt)
        {
            // The watcher is reset without a vessel or on EVA, so throttle movements from before
            // do not fire later.
            if (throttle == null || v == null || v.isEVA)
            {
                if (throttle != null) throttle.Reset();
                return;
            }
            float level;
            Vessel.Situations sit;
            try
            {
                level = v.ctrlState.mainThrottle;
                sit = v.situation;
            }
            catch (Exception)
            {
                return;
            }
            // Only landed or splashed counts as on the ground. The pad's pre-launch situation
            // counts as airborne.
            bool airborne = sit != Vessel.Situations.LANDED && sit != Vessel.Situations.SPLASHED;
            string change = throttle.Update(dt, level, airborne);
            // The watcher is updated even with callouts off, so its state keeps up with the
            // throttle.
            if (change == null || !settings.throttleCallouts) return;
            // Skips are checked in order: countdown running, someone talking, then the shared
            // callout cooldown.
            if (countdown != null && countdown.Running)
            {
                Log.Info("Throttle callout skipped: countdown running");
                return;
            }
            string scene = change == "full" ? "throttle_full" : "throttle_cut";
            if (director.AirBusy)
            {
                Log.Info("Throttle callout skipped (" + scene + "): somebody is talking");
                return;
            }
            if (!callouts.TryShared(Time.unscaledTime, settings.tuning.calloutCooldown))
            {
                Log.Info("Throttle callout skipped (" + scene + "): cooldown");
                return;
            }
            string why = director.PlayCallout(scene, null, 0f, scene);
            if (why != null) Log.Info("Throttle callout not spoken (" + scene + "): " + why);
        }

        void PollPlan(Vessel v, float dt)
        {
            // Plan tracking needs a non-EVA vessel, an open gate, the radio on and the director
            // not silent.
            if (v == null || v.isEVA) return;
            if (!CanStartAudio || !settings.radioEnabled || director.radioSilent) return;
            plan.Update(dt, v, settings.tuning);
            // With plan chatter off, due flags are cleared instead of queued, so they do not fire
            // once it is turned back on.
            if (!settings.planChatter)
            {
                plan.planDue = plan.burnDue = false;
                return;
            }
            if (countdown.Running) return;
            // A due flag is cleared only when the director accepted the line. Otherwise it is
            // tried again next frame.
            if (plan.burnDue && director.EnqueueBurnSoon()) plan.burnDue = false;
            if (plan.planDue && director.EnqueuePlan()) plan.planDue = false;
        }

        void UpdateAlarm(float dt)
        {
            Tuning t = settings.tuning;
            // The alarm fires on high stress with the gate open. EVA and warp chatter suppress it.
            bool high = gateOpen && settings.masterAlarm && !evaMode && !warpChatter && stress != null
                && stress.stress >= t.alarmStress;
            if (high) alarmHoldLeft = t.alarmHold;
            else alarmHoldLeft -= dt;
            bool want = settings.masterAlarm && gateOpen && (high || alarmHoldLeft > 0f)
                && ClipLibrary.CountOf("beeps/master_alarm") > 0;
            // Starts, or restarts, the looping alarm when it is wanted and the channel is idle or
            // fading out.
            if (want && (!alarmCh.Busy || alarmCh.FadingOut))
            {
                AudioClip c = ClipLibrary.Next("beeps/master_alarm", rng);
                if (c != null)
                {
                    alarmCh.Play(c, t.alarmVolume, 1f, true, t.alarmFadeIn);
                    Log.Info("Master alarm on");
                }
            }
            else if (!want && alarmCh.Busy && !alarmCh.FadingOut)
            {
                // Fades the alarm out once it is no longer wanted, unless it is already fading.
                alarmCh.FadeOut(t.alarmFadeOut);
                Log.Info("Master alarm off");
            }
            // Applies the tuned volume every frame while the alarm plays, so tuning edits are
            // heard at once.
            if (alarmCh.Busy) alarmCh.volumeScale = t.alarmVolume;
        }

        void UpdateJetpackThrust()
        {
            // The thrust loop needs EVA mode, jetpack thrust in the sample and loop clips to play.
            bool want = CanStartAudio && settings.jetpackLoopSfx && evaMode && sample.valid && sample.evaThrusting
                && ClipLibrary.CountOf("sfx/jetpack_loop") > 0;
            thrustCh.userGain = SliderGain(settings.jetpackVolume);
            if (want)
            {
                // A loop already playing is left running. Only an idle or fading channel starts a
                // new clip.
                if (!thrustCh.Busy || thrustCh.FadingOut)
                {
                    AudioClip c = ClipLibrary.Next("sfx/jetpack_loop", rng);
                    if (c != null) thrustCh.Play(c, 1f, 1f, true, 0.08f);
                }
            }
            else
            {
                thrustCh.FadeOutOnce(0.15f);
            }
        }

        void UpdateBreath(float dt)
        {
            RadioProfile p = profile;
            Tuning t = settings.tuning;
            // Exertion follows the EVA run amount through DcMath.Exertion, with separate rise and
            // fall rates. Outside EVA the run input is 0.
            float run = evaMode && sample.valid ? sample.evaRun : 0f;
            evaExertion = DcMath.Exertion(evaExertion, run, dt, t.evaExertRise, t.evaExertFall);
            bool want = gateOpen && settings.radioEnabled && settings.evaBreathing && p != null && p.BedClip != null
                && ClipLibrary.CountOf(p.BedClip) > 0;
            // Rate and gain scale linearly with exertion. Example: evaBreathRate 1.5 at exertion
            // 0.4 gives pitch 1 + 0.5 * 0.4 = 1.2.
            float rate = 1f + (t.evaBreathRate - 1f) * evaExertion;
            breathCh.userGain = SliderGain(settings.breathVolume);
            // The base gain comes from the radio profile's bed gain.
            float gain = p != null ? p.BedGain * (1f + (t.evaBreathGain - 1f) * evaExertion) : 0f;
            // The bed plays whenever the gate is open, the radio and breathing are on, and the
            // current profile has a bed clip with clips loaded.
            if (want && !breathCh.Busy)
            {
                AudioClip c = ClipLibrary.Next(p.BedClip, rng);
                if (c != null) breathCh.Play(c, gain, rate, true, 1.5f);
            }
            else if (!want)
            {
                breathCh.FadeOutOnce(0.8f);
            }
            else if (breathCh.src != null)
            {
                // While the bed plays, pitch and volume follow the exertion live instead of
                // restarting the clip.
                breathCh.src.pitch = rate;
                breathCh.volumeScale = gain;
            }
        }

        static bool InIva()
        {
            try
            {
                CameraManager cm = CameraManager.Instance;
                if (cm == null) return false;
                // Both the IVA and the internal camera modes count as inside the cabin.
                return cm.currentCameraMode == CameraManager.CameraMode.IVA
                    || cm.currentCameraMode == CameraManager.CameraMode.Internal;
            }
            catch (Exception)
            {
                return false;
            }
        }

        void UpdateCabin()
        {
            // Cabin sounds need audio allowed, the cabin setting on, no EVA, and the camera
            // inside.
            bool inCabin = CanStartAudio && settings.cabinSfx && !evaMode && InIva();
            UpdateCabinRattle(inCabin);
            cabinSeparationCh.userGain = SliderGain(settings.cabinSeparationVolume);
            // A separation sound still playing is cut quickly when the camera leaves the cabin.
            if (!inCabin) cabinSeparationCh.FadeOutOnce(0.1f);
            bool wasPowered = cabin.Powered;
            // The cabin model steps on every frame, inside or not, with the charge data. It
            // decides power loss, the power-down cue and the loop.
            cabin.Step(inCabin, sample.valid, sample.ecFrac, sample.ecMax, settings.tuning.powerMinMax);
            if (wasPowered != cabin.Powered && inCabin)
            {
                Log.Info("Cabin power " + (cabin.Powered ? "back" : "lost"));
            }
            float gain = SliderGain(settings.cabinVolume);
            cabinCh.userGain = gain;
            cabinDownCh.userGain = gain;
            // On the power-down cue, the loop fades out and the power-down clip plays once.
            if (cabin.PowerDownNow)
            {
                cabinCh.FadeOutOnce(0.15f);
                AudioClip c = ClipLibrary.Next("sfx/cabin_power_down", rng);
                if (c != null)
                {
                    cabinDownCh.Play(c, 1f, 1f, false, 0f);
                    Log.Info("Sound effect: sfx/cabin_power_down");
                }
            }
            else if (cabin.LoopWanted && !cabinCh.Busy)
            {
                // The loop starts only when the cabin wants it and the channel is idle. It fades
                // in over the time the cabin model gives.
                AudioClip c = ClipLibrary.Next("sfx/cabin_loop", rng);
                if (c != null) cabinCh.Play(c, 1f, 1f, true, cabin.FadeIn);
            }
            else if (!cabin.LoopWanted)
            {
                cabinCh.FadeOutOnce(0.8f);
            }
            // A power-down sound still playing fades when the camera leaves the cabin.
            if (!inCabin) cabinDownCh.FadeOutOnce(0.5f);
        }

        void PlayCabinSeparation(int stage)
        {
            // Only a stage holding separation parts, by StageContents, plays the separation sound,
            // and only while inside the cabin.
            if (!CanStartAudio || !settings.cabinSfx || evaMode || !InIva() || StageContents(stage) != StageKind.Separation) return;
            PlaySfx("sfx/cabin_separation", true, settings.cabinSeparationVolume, 1f, cabinSeparationCh);
        }

        void UpdateCabinRattle(bool inCabin)
        {
            Vessel v = FlightGlobals.ActiveVessel;
            double thrust = 0d;
            double maxThrust = 0d;
            // Outside the cabin the engine cache is dropped, so re-entering rebuilds it.
            if (!inCabin || v == null)
            {
                cabinVessel = null;
                cabinPartCount = -1;
                cabinEngines.Clear();
            }
            if (inCabin && v != null)
            {
                // The engine list is rebuilt on a new vessel or a changed part count, not on every
                // frame.
                if (v != cabinVessel || v.parts.Count != cabinPartCount)
                {
                    cabinVessel = v;
                    cabinPartCount = v.parts.Count;
                    cabinEngines.Clear();
                    foreach (Part p in v.parts)
                    {
                        foreach (PartModule m in p.Modules)
                        {
                            ModuleEngines eng = m as ModuleEngines;
                            if (eng != null) cabinEngines.Add(eng);
                        }
                    }
                    Log.Info("Cabin rattle: " + cabinEngines.Count + " engine module(s) in IVA");
                }
                // Sums the thrust of ignited engines producing thrust. The maximum uses the larger
                // of rated and current thrust, so the ratio cannot exceed 1 from an engine over
                // its rating.
                foreach (ModuleEngines eng in cabinEngines)
                {
                    if (eng != null && eng.EngineIgnited && eng.finalThrust > 0f)
                    {
                        thrust += eng.finalThrust;
                        maxThrust += Math.Max(eng.maxThrust, eng.finalThrust);
                    }
                }
            }
            float target = CabinAmbience.RattleLevel(inCabin, thrust, maxThrust);
            // Moves the level toward the target at rate 6 on unscaled time, so the rattle swells
            // and fades instead of jumping.
            cabinRattleLevel = FaceMath.Follow(cabinRattleLevel, target, Time.unscaledDeltaTime, 6f);
            cabinRattleCh.userGain = SliderGain(settings.cabinThrustVolume);
            cabinRattleCh.volumeScale = cabinRattleLevel;
            // A positive target starts a new loop when the channel is idle or fading out. A
            // missing clip is warned about once.
            if (target > 0f && (!cabinRattleCh.Busy || cabinRattleCh.FadingOut))
            {
                AudioClip c = ClipLibrary.Next("sfx/cabin_rattle", rng);
                if (c != null)
                {
                    cabinRattleCh.Play(c, cabinRattleLevel, 1f, true, 0.15f);
                    Log.Info("Cabin rattle started: thrust " + thrust.ToString("0.0") + "/" + maxThrust.ToString("0.0")
                        + " kN, target " + target.ToString("0.00") + ", clip " + c.name);
                }
                else
                {
                    Log.WarnOnce("cabin-rattle-missing", "Cabin rattle cannot play: no sfx/cabin_rattle clip loaded");
                }
            }
            else if (target <= 0f)
            {
                if (cabinRattleCh.Busy && !cabinRattleCh.FadingOut)
                {
                    Log.Info("Cabin rattle stopped: " + (inCabin ? "no engine thrust" : "outside IVA or cabin sound disabled"));
                }
                // The rattle fades faster when leaving the cabin (0.15 s) than when the thrust
                // ends (0.4 s).
                cabinRattleCh.FadeOutOnce(inCabin ? 0.4f : 0.15f);
            }
        }

        /// <summary>Stops every channel at once and resets the directors.</summary>
        public void HardSilence(string why)
        {
            // Each channel stops in its own try, so one failure does not leave others playing.
            for (int i = 0; i < allChannels.Length; i++)
            {
                try { allChannels[i].Stop(); }
                catch (Exception e) { Log.Exception("HardSilence", e); }
            }
            gateGain = 0f;
            // Directors and the blackout machine are reset too, so nothing queued plays on
            // reopening.
            if (director != null) director.HardReset();
            if (blackout != null) blackout.Reset();
            // Logs only on the transition into silence. A repeat call only updates the reason.
            if (!silenced) Log.Info("All audio stopped (" + why + ")");
            silenced = true;
            silenceReason = why;
        }

        void UpdateStationMode(Vessel v)
        {
            bool station = false;
            try
            {
                // Station and base vessel types switch the radio profile. A failed read counts as
                // neither.
                station = v != null && (v.vesselType == VesselType.Station || v.vesselType == VesselType.Base);
            }
            catch (Exception)
            {
                station = false;
            }
            if (station != stationMode)
            {
                stationMode = station;
                Log.Info(station ? "Station/base mode on" : "Station/base mode off");
            }
        }

        // ------- docking -------

        void UpdateDocking(Vessel v, float dt)
        {
            bool have = false;
            Vessel target = null;
            float dist = -1f;
            float rel = 0f;
            float portDist = -1f;
            try
            {
                // The target comes from the flight target, else from the vessel's own target. A
                // target whose Unity object was destroyed is discarded at each step.
                ITargetable t = (v != null && FlightGlobals.fetch != null) ? FlightGlobals.fetch.VesselTarget : null;
                if (IsDestroyed(t)) t = null;
                if (t == null && v != null) t = v.targetObject;
                if (IsDestroyed(t)) t = null;
                target = t != null ? t.GetVessel() : null;
                // Distance and relative speed are measured only for a different, loaded target
                // while the own vessel is loaded too.
                if (target != null && !ReferenceEquals(target, v) && target.loaded && v.loaded)
                {
                    Transform own = v.GetTransform();
                    Transform other = t.GetTransform();
                    if (own != null && other != null)
                    {
                        dist = (own.position - other.position).magnitude;
                        rel = (float)(v.GetObtVelocity() - t.GetObtVelocity()).magnitude;
                        have = !float.IsNaN(dist) && !float.IsNaN(rel);
                        // Port distance and intent are refreshed only within DockIntentRange, and
                        // only when both values are numbers.
                        if (have && dist < DockIntentRange)
                        {
                            portDist = dockGeo.PortDistance(v, target, t);
                            dockIntent = dockGeo.Intent(t, settings.tuning.dockIntentAngle);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                have = false;
                Log.Exception("UpdateDocking", e);
            }
            // Out of range or without a target, the intent flags drop to 0.
            if (!have || dist >= DockIntentRange) dockIntent = 0;
            // The closing tracker gets 0 outside 200 m, so its recent maximum reflects the final
            // approach.
            if (have && dist < 200f) closing.Add(rel, dt);
            else closing.Add(0f, dt);

            // When the watcher signals an approach, a chance roll from the intent decides whether
            // it is called. A skipped approach is reported back to the watcher.
            if (docking.Update(have, target, dist, portDist, rel, dt, settings.tuning))
            {
                float chance = DockIntent.Chance(dockIntent, settings.tuning.dockIntentBase);
                bool speak = rng.NextDouble() < chance;
                Log.Info("Docking approach: " + dist.ToString("0.0") + " m at " + rel.ToString("0.00") + " m/s ("
                    + DockIntent.Describe(dockIntent) + ", chance " + chance.ToString("0.00") + (speak ? string.Empty : ", skipped") + ")");
                if (speak) director.EnqueueDockingApproach();
                else docking.SkipApproach();
            }

            Tuning tu = settings.tuning;
            float intentChance = DockIntent.Chance(dockIntent, tu.dockIntentBase);
            // The remaining lines here only log. They say once per target, and once per entry
            // within the approach distance, why a call may or may not come.
            if (!have)
            {
                dockLogTarget = null;
                dockEnterLogged = false;
            }
            else
            {
                if (!ReferenceEquals(target, dockLogTarget))
                {
                    dockLogTarget = target;
                    dockEnterLogged = false;
                    Log.Info("Docking target: " + Names.Of(target) + " at " + dist.ToString("0") + " m, "
                        + (docking.seenFar ? "seen far away, the approach call can come"
                            : "closer than " + tu.dockApproachDist.ToString("0") + " m already: no approach call until it has been beyond that"));
                }
                if (dist < tu.dockApproachDist && !dockEnterLogged)
                {
                    dockEnterLogged = true;
                    Log.Info("Docking: within " + tu.dockApproachDist.ToString("0") + " m, seenFar " + docking.seenFar
                        + ", armed " + docking.armed + ", fired " + docking.fired + ", rel " + rel.ToString("0.00")
                        + " m/s (call under " + tu.dockApproachSpeed.ToString("0.0") + "), range rate "
                        + docking.rangeRate.ToString("0.00") + " (call below -" + tu.dockClosingRate.ToString("0.00") + "), "
                        + DockIntent.Describe(dockIntent));
                }
                // The within-range log may repeat only after the vessel has backed out 10 m beyond
                // the approach distance.
                if (dist > tu.dockApproachDist + 10f) dockEnterLogged = false;
            }
            if (docking.closePhaseJustStarted)
            {
                docking.closePhaseJustStarted = false;
                Log.Info("Docking close approach started: " + dist.ToString("0.0") + " m, closing at "
                    + docking.ClosingSpeed.ToString("0.00") + " m/s");
            }
            // Far and near callouts are read and cleared separately. Both go through the same
            // chance roll in DockCallout.
            if (docking.farCalloutDue > 0f)
            {
                float th = docking.farCalloutDue;
                docking.farCalloutDue = -1f;
                DockCallout(th, intentChance, tu);
            }
            if (docking.calloutDue > 0f)
            {
                float th = docking.calloutDue;
                docking.calloutDue = -1f;
                DockCallout(th, intentChance, tu);
            }
            // The close exchange uses the same intent chance. Its tense variant is chosen when the
            // closing speed reaches dockTenseClosing.
            if (docking.closeExchangeDue)
            {
                docking.closeExchangeDue = false;
                if (rng.NextDouble() >= intentChance)
                {
                    Log.Info("Docking close exchange skipped by chance " + intentChance.ToString("0.00"));
                }
                else
                {
                    director.EnqueueDockingClose(docking.ClosingSpeed >= tu.dockTenseClosing);
                }
            }
            // While the docking guard holds, motion stress is quieted on every frame.
            if (docking.InGuard(settings.tuning)) stress.QuietMotion(settings.tuning.dockQuietTime);
        }

        void DockCallout(float th, float intentChance, Tuning tu)
        {
            // The callout is skipped by chance, using the probability from the target's intent.
            if (rng.NextDouble() >= intentChance)
            {
                Log.Info("Docking callout at " + th.ToString("0") + " m skipped by chance " + intentChance.ToString("0.00")
                    + " (" + DockIntent.Describe(dockIntent) + ")");
                return;
            }
            // The runtime phrase player is tried first. Otherwise the director plays a recorded
            // callout with the tuned length.
            if (director.RuntimeDockCallout(th)) return;
            string why = director.PlayCallout(null, "crew/calm", tu.dockCalloutLen, "docking " + th.ToString("0") + " m");
            if (why != null) Log.Info("Docking callout at " + th.ToString("0") + " m not spoken: " + why);
        }

        static bool IsDestroyed(ITargetable t)
        {
            // Unity's overloaded == returns true for a destroyed object. A target that is not a
            // Unity object counts as not destroyed.
            UnityEngine.Object o = t as UnityEngine.Object;
            if (ReferenceEquals(o, null)) return false;
            return o == null;
        }

        // ------- EVA and radio group -------

        static bool IsEvaHop(Vessel from, Vessel to)
        {
            try
            {
                // Only a switch with an EVA kerbal on one side counts as a hop. A failed position
                // read counts as no hop.
                if (from == null || to == null || (!from.isEVA && !to.isEVA)) return false;
                return Vector3d.Distance(from.GetWorldPos3D(), to.GetWorldPos3D()) < EvaHopDistance;
            }
            catch (Exception)
            {
                return false;
            }
        }

        int GroupCrew()
        {
            // Counts the crew of every vessel in both groups, for the roster check in Update.
            int n = 0;
            try
            {
                foreach (Vessel v in evaNearby)
                {
                    if (v != null) n += v.GetCrewCount();
                }
                foreach (Vessel v in radioNearby)
                {
                    if (v != null) n += v.GetCrewCount();
                }
            }
            catch (Exception) { }
            return n;
        }

        void ScanEvaGroup(Vessel v, float dt)
        {
            // The probeMode read here is the one from last frame's gate. While it is on, or the
            // group setting is off, both groups are emptied once.
            bool wanted = v != null && settings.evaGroup && !probeMode;
            if (!wanted)
            {
                if (evaNearby.Count > 0 || radioNearby.Count > 0)
                {
                    evaNearby.Clear();
                    radioNearby.Clear();
                    roster.dirty = true;
                }
                return;
            }
            // Scans once a second.
            evaScanLeft -= dt;
            if (evaScanLeft > 0f) return;
            evaScanLeft = 1f;
            evaScan.Clear();
            radioScan.Clear();
            try
            {
                bool onEva = v.isEVA;
                Vector3d here = v.GetWorldPos3D();
                Dictionary<Vessel, double> dist = new Dictionary<Vessel, double>();
                List<Vessel> loaded = FlightGlobals.VesselsLoaded;
                for (int i = 0; i < loaded.Count; i++)
                {
                    Vessel o = loaded[i];
                    // Only other loaded vessels with crew within the radio range are considered.
                    if (o == null || ReferenceEquals(o, v) || o.GetCrewCount() <= 0) continue;
                    double d = Vector3d.Distance(o.GetWorldPos3D(), here);
                    if (d > RadioGroupRange) continue;
                    // While on EVA, a single kerbal on EVA within EvaGroupRange joins the EVA
                    // group. Every other candidate goes to the radio group with its distance.
                    if (onEva && o.isEVA && o.GetCrewCount() == 1 && d <= EvaGroupRange)
                    {
                        evaScan.Add(o);
                    }
                    else
                    {
                        radioScan.Add(o);
                        dist[o] = d;
                    }
                }
                // Nearest first, so the crew cap below keeps the closest vessels.
                radioScan.Sort((x, y) => dist[x].CompareTo(dist[y]));
                int crewSum = 0;
                // Cuts the list at the first vessel that takes the crew total over RadioGroupMax.
                // Example: crews 2, 3 and 2 give totals 2, 5 and 7, so the third vessel is
                // dropped; a first vessel with 7 crew leaves the list empty.
                for (int i = 0; i < radioScan.Count; i++)
                {
                    crewSum += radioScan[i].GetCrewCount();
                    if (crewSum > RadioGroupMax)
                    {
                        radioScan.RemoveRange(i, radioScan.Count - i);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.WarnOnce("evagroup", "EVA group scan failed: " + e.Message);
                evaScan.Clear();
                radioScan.Clear();
            }
            // The groups, the roster dirty flag and the logs change only when the membership
            // differs. Order does not count.
            if (SameSet(evaScan, evaNearby) && SameSet(radioScan, radioNearby)) return;
            bool evaSame = SameSet(evaScan, evaNearby);
            evaNearby.Clear();
            evaNearby.AddRange(evaScan);
            radioNearby.Clear();
            radioNearby.AddRange(radioScan);
            roster.dirty = true;
            if (!evaSame || evaNearby.Count > 0)
            {
                Log.Info("EVA group: " + evaNearby.Count + " other kerbal(s) on EVA within " + EvaGroupRange.ToString("0") + " m");
            }
            Log.Info("Radio group: " + radioNearby.Count + " other vessel(s) with crew within " + RadioGroupRange.ToString("0") + " m");
        }

        static bool SameSet(List<Vessel> a, List<Vessel> b)
        {
            // The same count and every member of a found in b count as the same set. Order is
            // ignored.
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (!b.Contains(a[i])) return false;
            }
            return true;
        }

        // ------- staging -------

        static int SafeStage(Vessel v)
        {
            try
            {
                // int.MinValue marks a missing vessel or an unreadable stage. PollStage skips on
                // it.
                return v != null ? v.currentStage : int.MinValue;
            }
            catch (Exception)
            {
                return int.MinValue;
            }
        }

        static int IgnitedEngines(Vessel v)
        {
            // Counts ignited engine modules on all parts. Null parts are skipped.
            int n = 0;
            for (int i = 0; i < v.parts.Count; i++)
            {
                Part p = v.parts[i];
                if (p == null) continue;
                for (int j = 0; j < p.Modules.Count; j++)
                {
                    ModuleEngines e = p.Modules[j] as ModuleEngines;
                    if (e != null && e.EngineIgnited) n++;
                }
            }
            return n;
        }

        void ScanStages(Vessel v)
        {
            // The cache is rebuilt from scratch on each scan.
            stageParts.Clear();
            stageVesselParts.Clear();
            if (v == null || v.parts == null) return;
            // The stage poller gets a fresh part and engine count, except while a stage change is
            // pending, so its baseline stays put.
            if (!stagePoll.Pending) stagePoll.Scan(v.parts.Count, IgnitedEngines(v));
            for (int i = 0; i < v.parts.Count; i++)
            {
                Part p = v.parts[i];
                if (p == null) continue;
                // Every part's flight ID is kept, so OnPartUndock can recognise parts that just
                // left.
                stageVesselParts.Add(p.flightID);
                int bits = 0;
                for (int j = 0; j < p.Modules.Count; j++)
                {
                    PartModule m = p.Modules[j];
                    // A module counts once per part, in order: decoupler or fairing, otherwise
                    // engine, otherwise parachute.
                    if (m is ModuleDecouplerBase || m is ModuleProceduralFairing) bits |= 1;
                    else if (m is ModuleEngines) bits |= 2;
                    else if (m is ModuleParachute) bits |= 4;
                }
                if (bits == 0) continue;
                // Bits are merged per inverse stage, so a stage holds every kind found on any of
                // its parts.
                int stage = p.inverseStage;
                int old;
                stageParts.TryGetValue(stage, out old);
                stageParts[stage] = old | bits;
            }
        }

        /// <summary>What a stage holds: decouplers, engines or both.</summary>
        public StageKind StageContents(int stage)
        {
            // Only the decoupler and engine bits decide the stage kind.
            int bits = StageBits(stage);
            return PacingRules.ClassifyStage((bits & 1) != 0, (bits & 2) != 0);
        }

        /// <summary>True when a stage holds parachutes only.</summary>
        public bool StageOnlyChutes(int stage)
        {
            // PacingRules.ChutesOnlyStage decides from all three bits.
            int bits = StageBits(stage);
            return PacingRules.ChutesOnlyStage((bits & 1) != 0, (bits & 2) != 0, (bits & 4) != 0);
        }

        int StageBits(int stage)
        {
            // Starts from the cached scan and adds the live parts of that stage. Parts already
            // gone at staging still count through the cache.
            int bits;
            stageParts.TryGetValue(stage, out bits);
            try
            {
                Vessel v = FlightGlobals.ActiveVessel;
                if (v != null)
                {
                    for (int i = 0; i < v.parts.Count; i++)
                    {
                        Part p = v.parts[i];
                        if (p == null || p.inverseStage != stage) continue;
                        for (int j = 0; j < p.Modules.Count; j++)
                        {
                            PartModule m = p.Modules[j];
                            if (m is ModuleDecouplerBase || m is ModuleProceduralFairing) bits |= 1;
                            else if (m is ModuleEngines) bits |= 2;
                            else if (m is ModuleParachute) bits |= 4;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WarnOnce("stagecontents", "Stage scan failed: " + e.Message);
            }
            return bits;
        }

        void PollStage(Vessel v)
        {
            // The stage cache is rescanned once a second, on unscaled time.
            stageScanLeft -= Time.unscaledDeltaTime;
            if (stageScanLeft <= 0f)
            {
                stageScanLeft = 1f;
                try { ScanStages(v); }
                catch (Exception e) { Log.WarnOnce("stagescan", "Stage scan failed: " + e.Message); }
            }
            int stage = SafeStage(v);
            if (v == null || stage == int.MinValue) return;
            float now = Time.unscaledTime;
            // Engines are counted only when the poller needs proof of a staging or is settling, so
            // the parts are not walked on every frame.
            int engines = (stagePoll.NeedsProof(stage) || stagePoll.Settling(now)) ? IgnitedEngines(v) : 0;
            // Fired means a stage change seen without the staging event, and it plays the same
            // reactions. Reordered means the order changed without anything firing, and it is only
            // logged.
            StagePollResult result = stagePoll.Poll(now, stage, v.parts.Count, engines);
            if (result == StagePollResult.Fired)
            {
                Log.Info("Staging detected by currentStage poll (" + stagePoll.From + " -> " + stagePoll.To + "), no onStageActivate seen");
                stress.AddImpulse(settings.tuning.impulseStage, false);
                PlayCabinSeparation(stagePoll.To);
                beeps.OnStage(stagePoll.To, "poll");
            }
            else if (result == StagePollResult.Reordered)
            {
                Log.Info("Stage order changed (" + stagePoll.From + " -> " + stagePoll.To + "), nothing fired: no staging callout");
            }
        }

        void PollChutes(Vessel v, float dt)
        {
            // Polled at the tuned interval, with a floor of 0.05 s.
            chutePollTimer -= dt;
            if (chutePollTimer > 0f) return;
            Tuning t = settings.tuning;
            chutePollTimer = Math.Max(0.05f, t.chutePollInterval);
            int semi, full, drogue;
            try
            {
                chutes.Poll(v, out semi, out full, out drogue);
            }
            catch (Exception e)
            {
                Log.Exception("PollChutes", e);
                return;
            }
            // No new chute state, no callout.
            if (semi == 0 && full == 0 && drogue == 0) return;
            // Semi-deployed and drogue chutes are counted together for grouping. Drogue beats
            // semi, and semi beats full, for both the scene and the label.
            ChuteCallout kind = callouts.OnChutes(Time.unscaledTime, semi + drogue, full, t.chuteGroupCooldown,
                t.chuteFullMinGap, t.calloutCooldown);
            string label = drogue > 0 ? "drogue deployed x" + drogue
                : semi > 0 ? "parachute semi-deployed x" + semi
                : "parachute deployed x" + full;
            if (kind == ChuteCallout.None)
            {
                Log.Info("Parachute callout skipped (" + label + "): grouped or cooldown");
                return;
            }
            string why = director.PlayCallout(drogue > 0 ? "chute_drogue" : semi > 0 ? "chute_semi" : "chute_full", null, 0f, label);
            if (why != null) Log.Info("Parachute callout not spoken (" + label + "): " + why);
        }

        void EnforceCategoryToggles()
        {
            // Radio off fades the radio channels, the breathing bed and the crew channels not on
            // intercom. Intercom voices stay.
            if (!settings.radioEnabled)
            {
                control.FadeOutOnce(0.3f);
                controlBed.FadeOutOnce(0.3f);
                staticCh.FadeOutOnce(0.3f);
                crewBed.FadeOutOnce(0.3f);
                calloutCh.FadeOutOnce(0.3f);
                keyCh.FadeOutOnce(0.1f);
                breathCh.FadeOutOnce(0.3f);
                for (int i = 0; i < crew.Length; i++)
                {
                    if (!crew[i].intercom) crew[i].FadeOutOnce(0.3f);
                }
            }
            // Intercom off fades the intercom click and the crew channels on intercom.
            if (!settings.intercomEnabled)
            {
                clickCh.FadeOutOnce(0.1f);
                for (int i = 0; i < crew.Length; i++)
                {
                    if (crew[i].intercom) crew[i].FadeOutOnce(0.3f);
                }
            }
            // Beeps off fades both beep channels.
            if (!settings.beepsEnabled)
            {
                for (int i = 0; i < beep.Length; i++) beep[i].FadeOutOnce(0.2f);
            }
        }

        /// <summary>Fades out every radio channel over the given time.</summary>
        public void FadeOutRadio(float seconds)
        {
            // Covers crew, control, beds, callout, key and beeps. The static, breathing and effect
            // channels are not faded.
            for (int i = 0; i < crew.Length; i++) crew[i].FadeOut(seconds);
            control.FadeOut(seconds);
            controlBed.FadeOut(seconds);
            crewBed.FadeOut(seconds);
            calloutCh.FadeOut(seconds);
            keyCh.FadeOut(seconds);
            for (int i = 0; i < beep.Length; i++) beep[i].FadeOut(seconds);
        }

        // ------- hotkeys and settings -------

        void HandleHotkey()
        {
            // No hotkeys while the settings window is capturing a new key binding.
            if (window != null && window.CapturingKey) return;
            bool mute = muteKey != KeyCode.None && Input.GetKeyDown(muteKey);
            bool count = countdownKey != KeyCode.None && Input.GetKeyDown(countdownKey);
            if (!mute && !count) return;
            try
            {
                // Keyboard input locked by the game blocks both hotkeys. A failed lock check is
                // ignored.
                if (InputLockManager.IsLocked(ControlTypes.KEYBOARDINPUT)) return;
            }
            catch (Exception) { }
            if (mute)
            {
                // A key with no modifier fires on its own. Otherwise the modifier, or its paired
                // key, must be held.
                if (muteModifier == KeyCode.None || ModifierHeld(muteModifier)) ToggleMute();
            }
            if (count)
            {
                if (countdownModifier == KeyCode.None || ModifierHeld(countdownModifier)) ToggleCountdown();
            }
        }

        /// <summary>Starts or stops the launch countdown.</summary>
        public void ToggleCountdown()
        {
            // The same key starts and stops the countdown, which starts on the active vessel.
            if (countdown == null) return;
            if (countdown.Running) countdown.Stop();
            else countdown.Start(FlightGlobals.ActiveVessel);
        }

        static bool ModifierHeld(KeyCode m)
        {
            // Either side of Alt, Control or Shift counts. LeftAlt also accepts AltGr, but
            // RightAlt does not.
            if (Input.GetKey(m)) return true;
            switch (m)
            {
                case KeyCode.LeftAlt: return Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr);
                case KeyCode.RightAlt: return Input.GetKey(KeyCode.LeftAlt);
                case KeyCode.LeftControl: return Input.GetKey(KeyCode.RightControl);
                case KeyCode.RightControl: return Input.GetKey(KeyCode.LeftControl);
                case KeyCode.LeftShift: return Input.GetKey(KeyCode.RightShift);
                case KeyCode.RightShift: return Input.GetKey(KeyCode.LeftShift);
                default: return false;
            }
        }

        /// <summary>Mutes or unmutes the radio and saves the setting.</summary>
        public void ToggleMute()
        {
            // The mute is saved at once. The gate reads it on the next frame and closes for the
            // muted reason.
            settings.muted = !settings.muted;
            SaveSettings();
            try
            {
                ScreenMessages.PostScreenMessage(settings.muted ? "Veldalix: muted" : "Veldalix: unmuted", 2f);
            }
            catch (Exception e)
            {
                Log.Exception("ToggleMute", e);
            }
            Log.Info(settings.muted ? "Muted by hotkey" : "Unmuted by hotkey");
        }

        /// <summary>Clamps and saves the settings, then the line memory.</summary>
        public void SaveSettings()
        {
            // Clamps before saving, so out-of-range values never reach the file. The dirty flag
            // clears only when the save succeeds.
            settings.Clamp();
            Log.verbose = settings.verboseLog;
            if (settings.Save()) settingsDirty = false;
            // The line memory is saved as well, whatever the settings save returned.
            SaveLineMemory();
        }

        /// <summary>Puts the tuning back to its defaults.</summary>
        public void ResetTuning()
        {
            // The stress model gets the new tuning object, because it holds its own reference.
            settings.tuning = new Tuning();
            stress.tu = settings.tuning;
            SaveSettings();
            Log.Info("Tuning reset to defaults");
        }

        /// <summary>Plays a test exchange when the gate is open.</summary>
        public void TestExchange()
        {
            // Refused with an on-screen message when audio may not start. The gate reason is
            // shown.
            if (!CanStartAudio)
            {
                Log.Info("Test exchange ignored, gate is " + gateReason);
                try { ScreenMessages.PostScreenMessage("Veldalix: no test, gate is " + gateReason, 2f); }
                catch (Exception) { }
                return;
            }
            director.TriggerTestExchange();
        }

        void OnGUI()
        {
            // Nothing draws before Start finishes or while the UI is hidden.
            if (!started || uiHidden) return;
            try
            {
                if (settings.subtitles)
                {
                    // Subtitles keep drawing after the gate closes until the director's final
                    // subtitle time has passed.
                    if (gateOpen || (director != null && Time.unscaledTime < director.finalSubtitleUntil))
                        subtitles.Draw();
                }
                if (window != null) window.Draw();
                if (overlay != null && settings.showDebug) overlay.Draw();
            }
            catch (Exception e)
            {
                Log.Exception("OnGUI", e);
            }
        }
    }
}
