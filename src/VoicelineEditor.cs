/*
 * Runs in the craft editor, adds a toolbar button, and draws a window for editing the craft's
 * action group voicelines and probe beeps, which are kept as one encoded string inside every
 * command part through ModuleVeldalixVoicelines. Editor events and GUI clicks only set flags or
 * queue one deferred action in pending. Update runs that action and then rereads or resyncs the
 * craft, so the config never changes in the middle of an IMGUI layout and repaint pair. Edits
 * happen on a cloned draft, are copied into config on save, and Commit encodes config into the
 * parts and leaves an undo point. Previews ask for speech asynchronously and play on two private
 * VoiceChannels; a token discards late results, and TickPreview fades the channels and frees
 * finished clips every frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using KSP.UI.Screens;

namespace Veldalix
{
    // Editor window for the action group voicelines: one per editor scene,
    // created when the editor loads and destroyed when it unloads.
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public sealed class VoicelineEditor : MonoBehaviour
    {
        /// <summary>
        /// Fixed id handed to GUILayout.Window, which uses it to keep this window's identity from
        /// one frame to the next.
        /// </summary>
        const int WindowId = 0x44434802;
        /// <summary>
        /// Name of the lock taken while the pointer is over the window; SetLock and ReleaseLocks
        /// remove it by this same name.
        /// </summary>
        const string LockId = "Veldalix_voicelines";
        /// <summary>
        /// A separate name, so the typing lock and the hover lock can be set and removed
        /// independently of each other.
        /// </summary>
        const string TypeLockId = "Veldalix_voicelines_typing";
        /// <summary>
        /// Control names given through GUI.SetNextControlName; UpdateTypingLock compares the
        /// focused control's name with them.
        /// </summary>
        const string TextField = "veldalix_voiceline_text";
        /// <summary>
        /// Shared by the voiceline draft and the beep draft, since only one of the two reply fields
        /// is drawn at a time.
        /// </summary>
        const string ReplyField = "veldalix_voiceline_reply";
        const string BeepField = "veldalix_probe_beep";
        const float WindowWidth = 560f;
        /// <summary>
        /// Control mask applied by SetLock while the pointer is over the window.
        /// </summary>
        const ControlTypes Locks = (ControlTypes)57040923788288UL;
        /// <summary>
        /// Wider mask applied by UpdateTypingLock while one of the draft's text fields has keyboard
        /// focus.
        /// </summary>
        const ControlTypes TypeLocks = (ControlTypes)1152921504606846975UL;

        // The choices in the window. "auto" stays the value behind "Any kerbal".
        static readonly string[] SpeakerOptions = new string[] { "Mission Control", "Any kerbal", "One kerbal" };
        /// <summary>
        /// Index 0 is radio and index 1 is intercom; DrawDraft maps the chosen index straight onto
        /// Intercom.
        /// </summary>
        static readonly string[] ModeOptions = new string[] { "Radio", "Intercom" };
        /// <summary>
        /// Index order is used by both drafts: 0 is "on", 1 is "off" and 2 is "any".
        /// </summary>
        static readonly string[] StateOptions = new string[] { "Switched on", "Switched off", "Both" };
        /// <summary>
        /// Index 1 is the beeps tab; BuildRows and DrawWindow test tab == 1.
        /// </summary>
        static readonly string[] TabOptions = new string[] { "Voicelines", "Probe beeps" };
        // The seven beep moods (shown label, key).
        static readonly string[] MoodLabels = new string[]
            { "Happy", "Curious", "Proud", "Scared", "Bored", "Offended", "Sleepy" };
        /// <summary>
        /// Parallel to MoodLabels: the same index is the same mood. MoodLabel and the mood grid
        /// rely on this order, and MoodKeys[0] is the mood of a new beep.
        /// </summary>
        static readonly string[] MoodKeys = new string[]
            { "happy", "curious", "proud", "scared", "bored", "offended", "sleepy" };

        /// <summary>
        /// A listed voiceline with its position in config.Lines, so Edit can later replace it in
        /// place; detail is the summary text prepared by BuildRows.
        /// </summary>
        sealed class Row { public ActionVoiceLine line; public int index; public string detail; }
        /// <summary>
        /// The same for a probe beep, with index pointing into config.Beeps.
        /// </summary>
        sealed class BeepRow { public ProbeBeepLine beep; public int index; public string detail; }

        /// <summary>
        /// Given the window rectangle on every drawn frame and hidden on frames the window is not
        /// drawn.
        /// </summary>
        readonly UiClickBlocker uiBlocker = new UiClickBlocker("Veldalix_voicelines_blocker");
        Settings settings;
        /// <summary>
        /// Only the position and width are fixed here; GUILayout.Window resizes the height to the
        /// content on the first frame.
        /// </summary>
        Rect rect = new Rect(320, 90, WindowWidth, 10);
        ApplicationLauncherButton button;
        Texture icon;
        /// <summary>
        /// locked and typingLock record which input locks are held, so they are removed only when
        /// set; started stays false until Start completes, which keeps Update and OnGUI idle.
        /// </summary>
        bool visible, locked, typingLock, destroyed, started;

        // The editing state of the craft open in the editor.
        ActionVoiceConfig config = new ActionVoiceConfig();
        /// <summary>
        /// Sync compares what the parts hold with this to notice data that came from somewhere
        /// else.
        /// </summary>
        string stored = string.Empty;             // what the command parts hold right now
        /// <summary>
        /// own is true only when the craft's stored string decoded into a config; unsaved means
        /// changes were written into the parts since the last load or save; needReload starts true
        /// so the first Update reads the craft.
        /// </summary>
        bool own, unsaved, needReload = true;
        /// <summary>
        /// Number of command parts that can store the lines; zero disables every control that would
        /// store something.
        /// </summary>
        int carriers;
        /// <summary>
        /// Index into ActionVoiceGroups.All; Def clamps it before use.
        /// </summary>
        int group;
        /// <summary>
        /// 0 shows the voicelines tab, 1 the probe beeps tab.
        /// </summary>
        int tab;
        bool needSync;
        /// <summary>
        /// Only one action is held: a second click in the same frame replaces the first, and Update
        /// runs it once.
        /// </summary>
        Action pending;
        readonly List<Row> rows = new List<Row>();
        readonly List<BeepRow> beepRows = new List<BeepRow>();
        /// <summary>
        /// Labels of the group grid with their counts; BuildRows keeps the array the same length as
        /// ActionVoiceGroups.All.
        /// </summary>
        string[] groupLabels = new string[0];
        /// <summary>
        /// Set whenever config, tab or group changes; the rows are rebuilt on the next Layout
        /// event.
        /// </summary>
        bool rowsDirty = true;

        // Half-finished voiceline, the preset picker, the crew picker and the preview.
        ActionVoiceLine draft;
        /// <summary>
        /// -1 means the draft is a new line; otherwise it is the index in config.Lines that
        /// SaveDraft replaces.
        /// </summary>
        int draftIndex = -1;
        /// <summary>
        /// Preset lines of the current group, filled when the preset picker opens.
        /// </summary>
        List<ActionVoiceLine> presets = new List<ActionVoiceLine>();
        bool pickingPreset;
        readonly List<string> crewNames = new List<string>();
        string[] crewLabels = new string[0];
        /// <summary>
        /// Preview channels owned by this window, created in Start and destroyed in OnDestroy.
        /// </summary>
        VoiceChannel crewCh, controlCh;
        /// <summary>
        /// Speech clip made for the current preview; this window destroys it when the preview stops
        /// or ends.
        /// </summary>
        AudioClip previewClip;
        /// <summary>
        /// Raised by every Preview and StopPreview; a speech result whose captured token no longer
        /// matches is thrown away.
        /// </summary>
        int previewToken;
        readonly System.Random previewRng = new System.Random();
        string status = string.Empty;
        string previewStatus = string.Empty;
        Vector2 listScroll, pickScroll;
        /// <summary>
        /// 0 draws no reply controls, 1 a note that a built-in line always gets a reply, and 2 the
        /// reply toggle and field; it is only recomputed on Layout so Layout and Repaint draw the
        /// same controls.
        /// </summary>
        int replyShape;

        // The Probe beeps tab and its draft.
        ProbeBeepLine beepDraft;
        /// <summary>
        /// -1 means a new beep; otherwise the index in config.Beeps that SaveBeepDraft replaces.
        /// </summary>
        int beepDraftIndex = -1;
        List<ProbeBeepLine> beepPresets = new List<ProbeBeepLine>();
        readonly System.Random beepRng = new System.Random();
        bool pickingBeepPreset;

        // What the Said line shows (cached: the dictionary is consulted on every repaint).
        string saidHint = string.Empty;
        /// <summary>
        /// Cache key of saidHint: "b" for a stored built-in translation or "t" for a dictionary
        /// one, followed by the text.
        /// </summary>
        string saidFor;

        /// <summary>
        /// Loads the probe line sets and the settings. A settings file reported as migrated is
        /// saved once with the flag cleared, so it is not saved again on the next load.
        /// </summary>
        void Awake()
        {
            // Marks the current thread as the main thread for Log.
            Log.SetMainThread();
            try
            {
                ProbeLinesetNodes.Load();
                settings = Settings.Load();
                if (settings.migrated) { settings.migrated = false; settings.Save(); }
            }
            catch (Exception e)
            {
                Log.Exception("VoicelineEditor.Awake", e);
                // Settings may already be set when the failure came from Save; otherwise plain
                // defaults keep every later read of settings non-null.
                if (settings == null) settings = new Settings();
            }
        }

        /// <summary>
        /// Builds the clip library, creates the two preview channels from the tuning, subscribes to
        /// the editor and launcher events, and adds the button. When anything here throws, started
        /// stays false and the window never draws.
        /// </summary>
        void Start()
        {
            try
            {
                ClipLibrary.Build();
                Tuning t = settings.tuning;
                // The crew channel uses the calm low-pass and no distortion; the control channel
                // below gets its own band and the control distortion.
                crewCh = new VoiceChannel(transform, "previewCrew", ChannelKind.Crew, 64,
                                          t.crewHp, t.crewLpCalm, 0f, true);
                controlCh = new VoiceChannel(transform, "previewControl", ChannelKind.Control, 80,
                                             t.controlHp, t.controlLp, t.controlDistortion, false);

                // The editor handlers below only raise flags; Update does the work on the next
                // frame.
                GameEvents.onGUIApplicationLauncherReady.Add(CreateButton);
                GameEvents.onGUIApplicationLauncherDestroyed.Add(OnLauncherDestroyed);
                GameEvents.onEditorLoad.Add(OnEditorLoad);
                GameEvents.onEditorRestart.Add(OnEditorRestart);
                GameEvents.onEditorUndo.Add(OnEditorUndoRedo);
                GameEvents.onEditorRedo.Add(OnEditorUndoRedo);
                GameEvents.onEditorShipModified.Add(OnShipModified);
                GameEvents.onAboutToSaveShip.Add(OnAboutToSaveShip);
                // Set only after every subscription succeeded.
                started = true;
                // The launcher may already be ready before this subscription; CreateButton returns
                // early when a button exists, so a later ready event adds no second one.
                if (ApplicationLauncher.Ready) CreateButton();
                Log.Info("Action group voicelines: editor window ready");
            }
            catch (Exception e)
            {
                Log.Exception("VoicelineEditor.Start", e);
            }
        }

        /// <summary>
        /// destroyed is set first, so a speech result arriving after this point destroys its clip
        /// and returns. Each teardown step has its own try, so one failure does not skip the rest.
        /// </summary>
        void OnDestroy()
        {
            destroyed = true;
            try
            {
                GameEvents.onGUIApplicationLauncherReady.Remove(CreateButton);
                GameEvents.onGUIApplicationLauncherDestroyed.Remove(OnLauncherDestroyed);
                GameEvents.onEditorLoad.Remove(OnEditorLoad);
                GameEvents.onEditorRestart.Remove(OnEditorRestart);
                GameEvents.onEditorUndo.Remove(OnEditorUndoRedo);
                GameEvents.onEditorRedo.Remove(OnEditorUndoRedo);
                GameEvents.onEditorShipModified.Remove(OnShipModified);
                GameEvents.onAboutToSaveShip.Remove(OnAboutToSaveShip);
            }
            catch (Exception e) { Log.Exception("VoicelineEditor.events", e); }
            try { RemoveButton(); } catch (Exception e) { Log.Exception("VoicelineEditor.button", e); }
            ReleaseLocks();
            uiBlocker.Destroy();
            // Drops the pending speech callbacks of the shared voice; any error here is ignored.
            try { RuntimeVoice.Shared.DropCallbacks(); } catch (Exception) { }
            try
            {
                if (crewCh != null) crewCh.Destroy();
                if (controlCh != null) controlCh.Destroy();
                // Only the speech clip is destroyed; a playing beep clip belongs to the library
                // and is only stopped.
                if (previewClip != null) UnityEngine.Object.Destroy(previewClip);
                previewClip = null;
            }
            catch (Exception e) { Log.Exception("VoicelineEditor.channels", e); }
        }

        // The craft reloaded: the voicelines belong to the craft, so read them again.
        void OnEditorLoad(ShipConstruct ship, CraftBrowserDialog.LoadType type)
        {
            // Reload on the next Update rereads the carriers and the stored string and closes
            // every draft.
            needReload = true;
        }

        // Editor → Start Over: a fresh craft, no voicelines, whatever the window showed.
        void OnEditorRestart()
        {
            // The same full reload: the fresh craft's parts decide what the window shows.
            needReload = true;
        }

        // An undo or a redo put the craft back as it was then, voicelines included.
        void OnEditorUndoRedo(ShipConstruct ship)
        {
            // A full reload here as well, since the restored parts may hold other data than
            // stored.
            needReload = true;
        }

        // The craft changed (a part added or removed): the command parts are checked again.
        void OnShipModified(ShipConstruct ship)
        {
            // Only a sync, which keeps open drafts unless the parts now hold different data.
            needSync = true;
        }

        // The craft is saved: the parts carry the voicelines now, like any other tweakable.
        void OnAboutToSaveShip(ShipConstruct ship)
        {
            // The window's hint then reads that nothing changed since the craft was saved.
            unsaved = false;
        }

        void OnLauncherDestroyed()
        {
            // With the reference dropped, CreateButton can add a new button when the launcher is
            // ready again.
            button = null;
        }

        /// <summary>
        /// Runs the queued GUI action first, then either a reload or a sync, then the preview tick.
        /// pending is cleared before it runs, so an action that queues another leaves it for the
        /// next frame, and one that throws is not retried.
        /// </summary>
        void Update()
        {
            if (!started) return;
            try
            {
                if (pending != null)
                {
                    Action a = pending;
                    pending = null;
                    a();
                }
                // A reload already rereads everything a sync would, so it clears needSync too.
                if (needReload) { needReload = false; needSync = false; Reload(); }
                else if (needSync) { needSync = false; Sync(); }
                TickPreview();
            }
            catch (Exception e)
            {
                Log.Exception("VoicelineEditor.Update", e);
            }
        }

        // ---------------------------------------------------- application launcher button

        void CreateButton()
        {
            // Guards against a second button and against adding one after OnDestroy.
            if (button != null || destroyed) return;
            if (!ApplicationLauncher.Ready || ApplicationLauncher.Instance == null) return;
            // A new button starts switched off, so the window starts hidden.
            visible = false;
            // Switching the button on shows the window and asks for a sync, so carriers and stored
            // are current before the window is drawn; switching it off calls Hide. The button only
            // appears in the VAB and the SPH.
            button = ApplicationLauncher.Instance.AddModApplication(
                new Callback(() => { visible = true; needSync = true; }),
                new Callback(Hide),
                Noop, Noop, Noop, Noop,
                ApplicationLauncher.AppScenes.VAB | ApplicationLauncher.AppScenes.SPH,
                GetIcon());
        }

        void RemoveButton()
        {
            // Without a launcher instance the reference is still dropped.
            if (button == null) return;
            if (ApplicationLauncher.Instance != null) ApplicationLauncher.Instance.RemoveModApplication(button);
            button = null;
        }

        static void Noop() { }

        /// <summary>
        /// Releases the input locks so the editor is not left locked with the window closed, and
        /// stops any preview.
        /// </summary>
        void Hide()
        {
            visible = false;
            ReleaseLocks();
            StopPreview();
        }

        /// <summary>
        /// Loads the button texture once and caches it; when it is missing or loading fails, the
        /// white texture is used so the button always has an icon.
        /// </summary>
        Texture GetIcon()
        {
            if (icon != null) return icon;
            try
            {
                GameDatabase db = GameDatabase.Instance;
                if (db != null && db.ExistsTexture("Veldalix/Icons/button")) icon = db.GetTexture("Veldalix/Icons/button", false);
            }
            catch (Exception e) { Log.Exception("VoicelineEditor.icon", e); }
            return icon ?? (icon = Texture2D.whiteTexture);
        }

        // The craft in the editor; null outside one.
        static List<Part> Parts()
        {
            // Any exception, for example with no EditorLogic yet, gives null like a scene without
            // a craft.
            try
            {
                EditorLogic logic = EditorLogic.fetch;
                return logic != null && logic.ship != null ? logic.ship.parts : null;
            }
            catch (Exception) { return null; }
        }

        // ---------------------------------------------------- reading the craft

        void Reload()
        {
            // Carriers are counted before Adopt, so the window's hints match the parts that were
            // just read.
            List<Part> parts = Parts();
            carriers = ModuleVeldalixVoicelines.Carriers(parts);
            Adopt(ModuleVeldalixVoicelines.Find(parts));
            // A freshly read craft has nothing unwritten, whatever state the window was in before.
            unsaved = false;
            status = string.Empty;
        }

        // A craft's own lines, or none, which is every craft until it is given some.
        void Adopt(string data)
        {
            // A null result from Find counts as an empty string.
            stored = data ?? string.Empty;
            ActionVoiceConfig c = ActionVoiceConfig.Decode(stored);
            // Only a non-empty string that fails to decode is worth a warning; with no string the
            // defaults are simply shown.
            if (c == null && stored.Length > 0)
                Log.Warn("Action group voicelines of this craft could not be read, the built-in lines are shown");
            own = c != null;
            // A craft without its own config shows the default config; own stays false so nothing
            // is written back until the first edit.
            config = c ?? ActionVoiceDefaults.Library.DefaultConfig();
            // A craft without beeps of its own gets the defaults, so a probe of it still talks.
            // From here on the craft owns its beeps even when empty.
            if (!config.HasBeeps)
            {
                config.Beeps.AddRange(ActionVoiceDefaults.Library.DefaultBeeps());
                config.HasBeeps = true;
            }
            // Drafts and pickers hold indexes into the previous config, which are no longer valid.
            CloseDrafts();
            rowsDirty = true;
        }

        // Leave every draft and picker, whatever tab they were opened from.
        void CloseDrafts()
        {
            draft = null;
            pickingPreset = false;
            beepDraft = null;
            pickingBeepPreset = false;
        }

        // Keep up with what the command parts hold: pick up an edit somebody put there, and put
        // the lines this craft owns back into every command part.
        void Sync()
        {
            // A sync refreshes the carrier count each time, since the change that triggered it may
            // have added or removed a command part.
            List<Part> parts = Parts();
            carriers = ModuleVeldalixVoicelines.Carriers(parts);
            string data = ModuleVeldalixVoicelines.Find(parts);
            // Only non-empty data that differs from stored is adopted; when the parts hold
            // nothing, for example after the last carrier was removed, the window keeps its
            // config.
            if (data.Length > 0 && data != stored) Adopt(data);
            // When the craft owns its lines, every command part is rewritten with stored, so a
            // command part added later also carries them.
            if (own) ModuleVeldalixVoicelines.WriteAll(parts, stored);
        }

        // A voiceline changed or was added: write it into every command part of the craft, so
        // the next save saves the lines inside it.
        void Commit(string what)
        {
            // The first edit makes the craft own a full copy of the config, including the default
            // lines it was showing.
            own = true;
            // stored is kept equal to what was written, so the next Sync does not take the parts'
            // copy for an outside edit.
            stored = config.Encode();
            List<Part> parts = Parts();
            carriers = ModuleVeldalixVoicelines.Carriers(parts);
            ModuleVeldalixVoicelines.WriteAll(parts, stored);
            unsaved = true;
            rowsDirty = true;
            status = what;
            // Leave an undo point for the change.
            try
            {
                // An undo point only makes sense when the lines actually went into at least one
                // part; carriers was just refreshed above.
                if (EditorLogic.fetch != null && carriers > 0) EditorLogic.fetch.SetBackup();
            }
            catch (Exception e) { Log.Exception("VoicelineEditor.SetBackup", e); }
            Log.Info("Action group voicelines: " + what + " (" + config.Lines.Count + " lines and "
                + config.Beeps.Count + " probe beeps in " + carriers + " command part(s), "
                + stored.Length + " characters)");
        }

        // Put the craft back on the built-in lines: remove its own from the command parts.
        void ForgetCraft()
        {
            List<Part> parts = Parts();
            // Writes an empty string into every command part, then Adopt of the empty string
            // returns the window to the default config and closes the drafts.
            ModuleVeldalixVoicelines.WriteAll(parts, string.Empty);
            Adopt(string.Empty);
            // Set after Adopt, which does not touch unsaved; the empty parts still have to be
            // saved to stay empty.
            unsaved = true;
            status = "This craft follows the built-in lines again.";
            try
            {
                // Uses the carrier count of the last read or commit, since ForgetCraft does not
                // count again.
                if (EditorLogic.fetch != null && carriers > 0) EditorLogic.fetch.SetBackup();
            }
            catch (Exception e) { Log.Exception("VoicelineEditor.SetBackup", e); }
        }

        /// <summary>
        /// Clamping keeps any group value usable: with 20 groups a value of 25 reads All[19] and -1
        /// reads All[0].
        /// </summary>
        ActionGroupDef Def { get { return ActionVoiceGroups.All[Mathf.Clamp(group, 0, ActionVoiceGroups.All.Length - 1)]; } }

        /// <summary>
        /// Only called on a Layout event, so the rows stay the same for the Repaint that follows.
        /// Group labels count the lines or beeps of the active tab, for example "Gear (3)", and
        /// only the rows of the chosen group are kept, each with its index in the full list.
        /// </summary>
        void BuildRows()
        {
            rowsDirty = false;
            ActionGroupDef[] defs = ActionVoiceGroups.All;
            // The label array is reused while the group count stays the same.
            if (groupLabels.Length != defs.Length) groupLabels = new string[defs.Length];
            for (int i = 0; i < defs.Length; i++)
            {
                int n = tab == 1 ? config.BeepCount(defs[i].Key) : config.Count(defs[i].Key);
                groupLabels[i] = n > 0 ? defs[i].Label + " (" + n + ")" : defs[i].Label;
            }
            rows.Clear();
            ActionGroupDef def = Def;
            for (int i = 0; i < config.Lines.Count; i++)
            {
                ActionVoiceLine l = config.Lines[i];
                if (l.Group != def.Key) continue;
                // A line with speaker "kerbal" shows the localised kerbal name; any other
                // non-Mission-Control line shows "Any kerbal".
                string who = l.IsMc ? "Mission Control" : l.Speaker == "kerbal" ? Names.Localize(l.Kerbal) : "Any kerbal";
                // The state part is only added for groups that can be switched on and off.
                string when = def.OnOff ? (l.State == "on" ? ", when switched on" : l.State == "off" ? ", when switched off" : ", on and off") : string.Empty;
                rows.Add(new Row
                    {
                        line = l, index = i,
                        detail = who + ", " + (l.Intercom ? "intercom" : "radio") + when + (l.BuiltIn ? ", built-in" : ", custom")
                                 + (l.WantsReply ? ", Mission Control replies" : string.Empty),
                    });
            }
            // Beep rows are built on both tabs, so switching tabs only needs rowsDirty for the
            // labels.
            beepRows.Clear();
            for (int i = 0; i < config.Beeps.Count; i++)
            {
                ProbeBeepLine b = config.Beeps[i];
                if (b.Group != def.Key) continue;
                string when = def.OnOff ? (b.State == "on" ? ", when switched on" : b.State == "off"
                    ? ", when switched off" : ", on and off") : string.Empty;
                beepRows.Add(new BeepRow
                {
                    beep = b, index = i,
                    detail = MoodLabel(b.Mood) + " beep" + when + (b.ReplyOn ? ", Mission Control replies" : string.Empty),
                });
            }
        }

        /// <summary>
        /// An unknown or null mood is not found, so the detail reads "No beep".
        /// </summary>
        static string MoodLabel(string mood)
        {
            int i = Array.IndexOf(MoodKeys, mood);
            return i >= 0 ? MoodLabels[i] : "No";
        }

        // ---------------------------------------------------- panel

        void OnGUI()
        {
            // With the window closed, the blocker is hidden and any held lock is released on every
            // GUI call.
            if (!started || !visible)
            {
                uiBlocker.Hide();
                if (locked || typingLock) ReleaseLocks();
                return;
            }
            try
            {
                // GUI.skin is only usable inside OnGUI, so the styles are built here on the first
                // drawn call; headerStyle serves as the flag for all of them.
                if (headerStyle == null)
                {
                    headerStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
                    headerStyle.normal.textColor = new Color(0.95f, 0.78f, 0.35f);
                    hintStyle = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 11 };
                    hintStyle.normal.textColor = new Color(0.68f, 0.72f, 0.78f);
                    hintStyle.margin = new RectOffset(4, 4, 0, 4);
                    lineStyle = new GUIStyle(GUI.skin.label) { wordWrap = true };
                    offStyle = new GUIStyle(lineStyle);
                    offStyle.normal.textColor = new Color(0.55f, 0.55f, 0.55f);
                    warnStyle = new GUIStyle(GUI.skin.label) { wordWrap = true };
                    warnStyle.normal.textColor = new Color(1f, 0.6f, 0.3f);
                    toggleStyle = new GUIStyle(GUI.skin.toggle);
                }

                Event ev = Event.current;
                // A click outside the window ends what was typed, so the field highlight goes
                // away too (a field keeps the keyboard until that happens).
                if (typingLock && ev.type == EventType.MouseDown && !rect.Contains(ev.mousePosition))
                    GUIUtility.keyboardControl = 0;
                // The returned rectangle is clamped so at least 60 by 40 pixels of the window stay
                // reachable: on a 1920 by 1080 screen x is kept between 0 and 1860 and y between 0
                // and 1040.
                Rect drawn = GUILayout.Window(WindowId, rect, DrawWindow, "Veldalix: Action Group Voicelines", GUILayout.Width(WindowWidth));
                drawn.x = Mathf.Clamp(drawn.x, 0f, Math.Max(0f, Screen.width - 60f));
                drawn.y = Mathf.Clamp(drawn.y, 0f, Math.Max(0f, Screen.height - 40f));
                rect = drawn;
                // The blocker and the hover lock follow the window wherever it was dragged this
                // frame.
                uiBlocker.Cover(rect);
                SetLock(rect.Contains(Event.current.mousePosition));
            }
            catch (Exception e)
            {
                Log.Exception("VoicelineEditor.OnGUI", e);
            }
        }

        // Take the editor's mouse controls away while the pointer is over the window.
        void SetLock(bool over)
        {
            // Acts only on a change, so the lock is not set again on every GUI event.
            if (over == locked) return;
            try
            {
                if (over) InputLockManager.SetControlLock(Locks, LockId);
                else InputLockManager.RemoveControlLock(LockId);
                // locked changes only after the lock call succeeded, so a failed call is retried
                // on the next event.
                locked = over;
            }
            catch (Exception e) { Log.Exception("VoicelineEditor.SetLock", e); }
        }

        // While a line is being typed the field owns the keyboard: every game control is
        // locked, so a letter typed in the text can never tap a shortcut behind it.
        void UpdateTypingLock()
        {
            // Called at the end of every DrawWindow, so the lock follows focus within the same
            // event.
            string focus = GUI.GetNameOfFocusedControl();
            // The typing lock is wanted only while the window is visible, a draft is open and
            // focus is on one of that draft's fields; a reply field with no draft open does not
            // count.
            bool want = visible && ((draft != null && (focus == TextField || focus == ReplyField))
                                    || (beepDraft != null && (focus == BeepField || focus == ReplyField)));
            if (want == typingLock) return;
            try
            {
                if (want) InputLockManager.SetControlLock(TypeLocks, TypeLockId);
                else InputLockManager.RemoveControlLock(TypeLockId);
                typingLock = want;
            }
            catch (Exception e) { Log.Exception("VoicelineEditor.TypingLock", e); }
        }

        void ReleaseLocks()
        {
            try
            {
                // Only locks this window holds are removed.
                if (locked) InputLockManager.RemoveControlLock(LockId);
                if (typingLock) InputLockManager.RemoveControlLock(TypeLockId);
            }
            catch (Exception) { }
            // The flags are cleared even when a removal threw, so the next SetLock or
            // UpdateTypingLock starts from released.
            locked = false;
            typingLock = false;
        }

        // The parts of the window, in the order they sit on it.
        GUIStyle headerStyle, hintStyle, lineStyle, offStyle, warnStyle, toggleStyle;

        /// <summary>
        /// Small wrapped grey text used for every note and status line.
        /// </summary>
        void Hint(string text)
        {
            GUILayout.Label(text, hintStyle);
        }

        /// <summary>
        /// Bold gold heading with a small gap above.
        /// </summary>
        void Header(string text)
        {
            GUILayout.Space(6);
            GUILayout.Label(text, headerStyle);
        }

        // A set of flat choices on one line; returns the chosen index (unchanged when none clicked).
        static int Choice(int current, string[] options)
        {
            // Each option is a toggle drawn as a button. Clicking the option already chosen
            // changes nothing; clicking another returns its index, for example 2 when "Both" is
            // clicked while 0 is chosen.
            GUILayout.BeginHorizontal();
            int result = current;
            for (int i = 0; i < options.Length; i++)
            {
                bool pressed = GUILayout.Toggle(current == i, options[i], GUI.skin.button);
                if (pressed && current != i) result = i;
            }
            GUILayout.EndHorizontal();
            return result;
        }

        /// <summary>
        /// Draws the status hint, the tab and group choices, the active tab and the preview bar.
        /// Changes that alter which controls exist go through pending, so IMGUI sees the same
        /// controls in a frame's Layout and Repaint.
        /// </summary>
        void DrawWindow(int id)
        {
            try
            {
                // Rows are rebuilt only on Layout; rebuilding on a Repaint would draw controls
                // that Layout never measured.
                if (rowsDirty && Event.current.type == EventType.Layout) BuildRows();
                bool canStore = carriers > 0;
                // The hints follow this priority: no command part, then built-in lines, then
                // unsaved changes, then saved.
                if (!canStore)
                {
                    GUILayout.Label("This craft has no command pod or probe core yet. The voicelines are stored in those parts, so add one first.", warnStyle);
                }
                else if (!own)
                {
                    Hint("This craft uses the built-in lines. Change anything here and it gets lines of its own.");
                }
                else if (unsaved)
                {
                    GUILayout.Label("Changed. The lines are in the craft now, save the craft to keep them.", warnStyle);
                }
                else
                {
                    Hint("This craft has its own voicelines. Nothing changed since it was loaded or saved.");
                }

                int newTab = Choice(tab, TabOptions);
                if (newTab != tab)
                {
                    int chosen = newTab;
                    // A tab change closes the drafts, clears the status, resets the list scroll
                    // and drops keyboard focus, so no field of the old tab keeps the typing lock.
                    pending = () => { tab = chosen; CloseDrafts(); status = string.Empty; rowsDirty = true; listScroll = Vector2.zero; GUIUtility.keyboardControl = 0; };
                }

                Header("Action group");
                int newGroup = GUILayout.SelectionGrid(group, groupLabels, 6);
                if (newGroup != group)
                {
                    int chosen = newGroup;
                    // A group change closes the drafts as well, since a draft belongs to the group
                    // it was opened in.
                    pending = () => { group = chosen; CloseDrafts(); rowsDirty = true; listScroll = Vector2.zero; };
                }
                // Read after the group choice, but the group only changes when the pending action
                // runs in Update.
                ActionGroupDef def = Def;

                if (tab == 1) DrawBeeps(def, canStore);
                else DrawVoicelines(def, canStore);

                GUILayout.Space(4);
                if (!string.IsNullOrEmpty(status)) Hint(status);
                GUILayout.BeginHorizontal();
                GUILayout.Label(string.IsNullOrEmpty(previewStatus) ? "Preview: nothing playing" : "Preview: " + previewStatus, hintStyle);
                if (GUILayout.Button("Stop preview", GUILayout.Width(100)))
                    pending = StopPreviewQuiet;
                if (GUILayout.Button("Close", GUILayout.Width(70)))
                {
                    // Switching the button off runs its off callback, which is Hide; without a
                    // button Hide is called directly.
                    if (button != null) button.SetFalse(true);
                    else Hide();
                }
                GUILayout.EndHorizontal();
            }
            catch (Exception e)
            {
                Log.Exception("VoicelineEditor.Window", e);
            }
            // Outside the try, so the typing lock and window dragging keep working even when
            // drawing threw.
            UpdateTypingLock();
            GUI.DragWindow();
        }

        // ---------------------------------------------------- voicelines tab

        void DrawVoicelines(ActionGroupDef def, bool canStore)
        {
            // The list is at most 250 pixels high, or 30% of the screen when that is less: 216
            // pixels on a 720-pixel screen.
            Header("Voicelines (one is picked at random)");
            listScroll = GUILayout.BeginScrollView(listScroll, false, true,
                                                   GUILayout.Height(Math.Min(250f, Screen.height * 0.30f)));
            // Below the list, exactly one of the draft editor, the preset picker or the action
            // buttons is drawn, the draft first.
            if (rows.Count == 0) Hint("No voicelines for this group");
            for (int i = 0; i < rows.Count; i++) DrawRow(rows[i], canStore);
            GUILayout.EndScrollView();

            if (draft != null) DrawDraft(def, canStore);
            else if (pickingPreset) DrawPresets(canStore);
            else DrawActions(def, canStore);
        }

        // ---------------------------------------------------- probe beeps tab

        void DrawBeeps(ActionGroupDef def, bool canStore)
        {
            // The scroll position is shared with the voicelines tab and reset on every tab or
            // group change.
            Hint("A probe has no kerbal to say a voiceline. On a craft without crew the probe core gives one of these beeps instead, and Mission Control can reply. A crewed craft uses the voicelines. A group without a beep plays its Mission Control voicelines.");
            Header("Probe beeps (one is picked at random)");
            listScroll = GUILayout.BeginScrollView(listScroll, false, true,
                                                   GUILayout.Height(Math.Min(250f, Screen.height * 0.30f)));
            if (beepRows.Count == 0) Hint("No probe beeps for this group");
            for (int i = 0; i < beepRows.Count; i++) DrawBeepRow(beepRows[i], canStore);
            GUILayout.EndScrollView();

            // Same order as the voicelines tab: beep draft, then preset picker, then buttons.
            if (beepDraft != null) DrawBeepDraft(def, canStore);
            else if (pickingBeepPreset) DrawBeepPresets(canStore);
            else DrawBeepActions(def, canStore);
        }

        void DrawBeepRow(BeepRow row, bool canStore)
        {
            ProbeBeepLine b = row.beep;
            GUILayout.BeginHorizontal();
            GUI.enabled = canStore;
            // The toggle is disabled without a command part to store into.
            bool on = GUILayout.Toggle(b.Enabled, string.Empty, toggleStyle, GUILayout.Width(20));
            GUI.enabled = true;
            // The row holds the beep object of config itself, so the deferred action changes it
            // there and Commit writes the whole config.
            if (on != b.Enabled) pending = () => { b.Enabled = on; Commit(on ? "Beep switched on." : "Beep switched off."); };

            GUILayout.BeginVertical();
            GUILayout.Label(b.Subtitle, b.Enabled ? lineStyle : offStyle);
            GUILayout.Label(row.detail, hintStyle);
            GUILayout.EndVertical();

            if (GUILayout.Button("Preview", GUILayout.Width(64))) pending = () => PreviewBeep(b);
            GUI.enabled = canStore;
            if (GUILayout.Button("Edit", GUILayout.Width(44)))
            {
                int index = row.index;
                // Edit works on a clone, so config stays unchanged until Save beep.
                pending = () => { beepDraft = b.Clone(); beepDraftIndex = index; pickingBeepPreset = false; status = string.Empty; };
            }
            if (GUILayout.Button("Delete", GUILayout.Width(54)))
            {
                // The beep is removed by reference; HasBeeps stays true so an emptied set stays
                // empty instead of being refilled with the defaults.
                pending = () => { config.Beeps.Remove(b); config.HasBeeps = true; beepDraft = null; Commit("Beep deleted."); };
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        void DrawBeepActions(ActionGroupDef def, bool canStore)
        {
            GUILayout.BeginHorizontal();
            GUI.enabled = canStore;
            if (GUILayout.Button("+ Add beep"))
            {
                // The lambda reads Def when it runs, not the def drawn with, so the draft belongs
                // to the group chosen at that moment.
                pending = () =>
                {
                    beepDraft = new ProbeBeepLine { Group = Def.Key, Mood = MoodKeys[0],
                                                    ReplyOn = true, State = Def.OnOff ? "on" : "any" };
                    beepDraftIndex = -1; status = string.Empty;
                };
            }
            if (GUILayout.Button("Choose preset"))
            {
                pending = () =>
                {
                    beepPresets = ActionVoiceDefaults.Library.BeepPresets(Def);
                    pickingBeepPreset = true; pickScroll = Vector2.zero; status = string.Empty;
                };
            }
            if (GUILayout.Button("Restore defaults")) pending = RestoreBeeps;
            // Resetting only makes sense for a craft with lines of its own.
            GUI.enabled = canStore && own;
            if (GUILayout.Button("Reset whole craft")) pending = ForgetCraft;
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            Hint(def.Custom
                ? "Restore defaults empties this group: a custom group has no built-in beeps of its own, only presets."
                : "Restore defaults puts the built-in beeps of " + def.Label + " back. Reset whole craft drops every change of this craft.");
        }

        /// <summary>
        /// Removes every beep of the current group; a built-in group then gets its preset beeps
        /// back, a custom one stays empty.
        /// </summary>
        void RestoreBeeps()
        {
            ActionGroupDef def = Def;
            config.RemoveBeeps(def.Key);
            if (!def.Custom) config.Beeps.AddRange(ActionVoiceDefaults.Library.BeepPresets(def));
            config.HasBeeps = true;
            Commit(def.Custom ? def.Label + " has no beeps again." : "The built-in beeps of " + def.Label + " are back.");
        }

        void DrawBeepPresets(bool canStore)
        {
            Header("Presets");
            pickScroll = GUILayout.BeginScrollView(pickScroll, false, true, GUILayout.Height(130));
            if (beepPresets.Count == 0) Hint("No presets for this group.");
            for (int i = 0; i < beepPresets.Count; i++)
            {
                ProbeBeepLine p = beepPresets[i];
                GUILayout.BeginHorizontal();
                GUILayout.Label(p.Subtitle + "  (" + MoodLabel(p.Mood).ToLowerInvariant() + ")", lineStyle);
                if (GUILayout.Button("Preview", GUILayout.Width(64))) pending = () => PreviewBeep(p);
                GUI.enabled = canStore;
                if (GUILayout.Button("Add", GUILayout.Width(44)))
                {
                    pending = () =>
                    {
                        // A craft holds at most 64 beeps in total, across all groups.
                        if (config.Beeps.Count >= 64)
                        { status = "A craft holds at most " + 64 + " probe beeps."; return; }
                        // The preset is cloned, so the picker's list is left untouched, and the
                        // copy is always switched on.
                        ProbeBeepLine b = p.Clone();
                        b.Enabled = true;
                        config.Beeps.Add(b);
                        config.HasBeeps = true;
                        Commit("Preset added.");
                    };
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            if (GUILayout.Button("Done")) pending = () => { pickingBeepPreset = false; };
        }

        void DrawBeepDraft(ActionGroupDef def, bool canStore)
        {
            // The draft is a clone outside config, so its fields are changed directly here instead
            // of through pending.
            ProbeBeepLine d = beepDraft;
            Header(beepDraftIndex < 0 ? "New probe beep" : "Edit probe beep");

            // The mood is what the probe feels, and what names the sound it plays.
            int mood = Array.IndexOf(MoodKeys, d.Mood);
            int newMood = GUILayout.SelectionGrid(mood, MoodLabels, 7);
            // The index check skips -1, so a grid with no selection never writes a mood.
            if (newMood != mood && newMood >= 0) d.Mood = MoodKeys[newMood];

            GUILayout.BeginHorizontal();
            GUILayout.Label("Subtitle: [beeps", GUILayout.Width(110));
            GUI.SetNextControlName(BeepField);
            // The field takes at most 40 characters and every change goes through
            // ProbeBeepLine.Filter.
            string words = GUILayout.TextField(d.Words ?? string.Empty, 40, GUILayout.Width(200));
            if (words != d.Words) d.Words = ProbeBeepLine.Filter(words);
            GUILayout.Label("]", GUILayout.Width(12));
            GUILayout.EndHorizontal();
            // An empty subtitle shows the mood's default text from ProbeRules.
            Hint("1 to " + 3 + " lowercase words. Empty: " + ProbeRules.BeepSubtitle(d.Mood) + ".");

            if (def.OnOff)
            {
                int sel = d.State == "on" ? 0 : d.State == "off" ? 1 : 2;
                int newSel = Choice(sel, StateOptions);
                if (newSel != sel) d.State = newSel == 0 ? "on" : newSel == 1 ? "off" : "any";
            }
            // Switching the reply off only disables the field below; the typed reply is kept.
            bool reply = GUILayout.Toggle(d.ReplyOn, " Mission Control replies");
            if (reply != d.ReplyOn) d.ReplyOn = reply;
            GUI.enabled = d.ReplyOn;
            GUI.SetNextControlName(ReplyField);
            string rep = GUILayout.TextField(d.Reply ?? string.Empty, 140);
            if (rep != d.Reply) d.Reply = ActionVoiceLine.Filter(rep);
            GUI.enabled = true;
            Hint("The reply, in English. Leave it empty for a standard reply like \"Copy that.\"");

            GUILayout.BeginHorizontal();
            // Previews use the cleaned copy, so they sound the way the saved beep will.
            if (GUILayout.Button("Preview beep")) pending = () => PreviewBeep(BeepCopy(d));
            GUI.enabled = d.ReplyOn;
            if (GUILayout.Button("Preview reply")) pending = () => Preview(ActionVoiceDefaults.Library.ReplyFor(BeepCopy(d), previewRng));
            GUI.enabled = canStore;
            if (GUILayout.Button("Save beep")) pending = SaveBeepDraft;
            GUI.enabled = true;
            if (GUILayout.Button("Cancel")) pending = () => { beepDraft = null; status = string.Empty; };
            GUILayout.EndHorizontal();
        }

        // The draft cleaned the way it will be saved, for the previews (a beep being edited
        // keeps its Spanish reply while its reply is untouched).
        ProbeBeepLine BeepCopy(ProbeBeepLine d)
        {
            // Returns a normalised clone of the draft. The Spanish reply survives only when an
            // existing beep is edited and its reply is unchanged; a new beep, or a changed reply,
            // clears it.
            ProbeBeepLine b = d.Clone();
            ProbeBeepLine orig = beepDraftIndex >= 0 && beepDraftIndex < config.Beeps.Count ? config.Beeps[beepDraftIndex] : null;
            b.Normalise();
            if (orig == null || orig.Reply != b.Reply) b.ReplySpanish = string.Empty;
            return b;
        }

        void SaveBeepDraft()
        {
            // The draft may have been closed after this action was queued.
            if (beepDraft == null) return;
            ProbeBeepLine b = BeepCopy(beepDraft);
            // A beep without a mood cannot be played, so it is not saved.
            if (!b.HasMood) { status = "Pick a mood first."; return; }
            if (beepDraftIndex >= 0 && beepDraftIndex < config.Beeps.Count) config.Beeps[beepDraftIndex] = b;
            else
            {
                // Only a new beep counts against the 64 limit; replacing one in place does not.
                if (config.Beeps.Count >= 64)
                { status = "A craft holds at most " + 64 + " probe beeps."; return; }
                config.Beeps.Add(b);
            }
            config.HasBeeps = true;
            // Focus is dropped first, so the typing lock goes once the draft closes.
            GUIUtility.keyboardControl = 0;
            beepDraft = null;
            // beepDraftIndex still holds the edited index here, so the message tells a change from
            // an addition.
            Commit(beepDraftIndex >= 0 ? "Beep changed." : "Beep added.");
        }

        // The core a craft is built around, for the preview: picked from its command parts
        // without crew, or the generic core.
        static string CraftCore()
        {
            // Collects the names of the craft's command parts that need no crew, that is its probe
            // cores; ProbeCores.Pick chooses among them, and "generic" is used when it picks none.
            var names = new List<string>();
            try
            {
                List<Part> parts = Parts();
                if (parts != null)
                    foreach (Part p in parts)
                    {
                        if (p == null || p.partInfo == null) continue;
                        ModuleCommand mc = p.FindModuleImplementing<ModuleCommand>();
                        if (mc != null && mc.minimumCrew == 0) names.Add(p.partInfo.name);
                    }
            }
            catch (Exception) { }
            return ProbeCores.Pick(names) ?? "generic";
        }

        void PreviewBeep(ProbeBeepLine b)
        {
            // Any running preview is stopped first, so two previews never overlap.
            StopPreview();
            if (b == null || !b.HasMood) { previewStatus = "no beep to play yet"; return; }
            string mood = b.Mood;
            if (!settings.enabled || settings.muted)
            {
                previewStatus = "Veldalix is " + (settings.muted ? "muted" : "disabled") + " in its settings";
                return;
            }
            string core = CraftCore();
            // A random clip from the core's folder for this mood; the clip belongs to the library.
            AudioClip clip = ClipLibrary.Next(ProbeCores.Folder(core, mood), beepRng);
            if (clip == null)
            {
                previewStatus = "no beep sound for " + core + " " + mood;
                return;
            }
            RadioProfile rp = RadioProfiles.Get(RadioContext.Ship);
            VoiceChannel ch = controlCh;
            // A beep plays on the control channel, filtered to the ship's radio band.
            ch.SetBand(rp.HighPassHz, rp.LowPassHz);
            ch.Play(clip, 0.7f, 1f, false, 0f);
            ch.SetRadioVoice(RadioVoice.Control, 0f, false);
            ch.boost = 1f;
            // The distortion is at least 0.08 and otherwise half the profile's: a profile
            // distortion of 0.4 gives 0.2.
            ch.baseDistortion = Math.Max(0.08f, 0.5f * rp.Distortion);
            // Marks that a library clip is playing, so the preview is not destroyed but still
            // counts as running until the channel stops.
            previewShared = true;
            previewStatus = ProbeCores.DisplayName(core) + ", " + b.Subtitle + " (stock sound of the core)";
        }

        void DrawRow(Row row, bool canStore)
        {
            ActionVoiceLine l = row.line;
            GUILayout.BeginHorizontal();
            GUI.enabled = canStore;
            bool on = GUILayout.Toggle(l.Enabled, string.Empty, toggleStyle, GUILayout.Width(20));
            GUI.enabled = true;
            // As with beeps, the row holds the line object of config, which the deferred action
            // changes directly.
            if (on != l.Enabled) pending = () => { l.Enabled = on; Commit(on ? "Line switched on." : "Line switched off."); };

            GUILayout.BeginVertical();
            GUILayout.Label(l.Text, l.Enabled ? lineStyle : offStyle);
            GUILayout.Label(row.detail, hintStyle);
            GUILayout.EndVertical();

            if (GUILayout.Button("Preview", GUILayout.Width(64))) pending = () => Preview(l);
            GUI.enabled = canStore;
            if (GUILayout.Button("Edit", GUILayout.Width(44)))
            {
                int index = row.index;
                // Edit clones the line and builds the crew picker for it; config is untouched
                // until Save line.
                pending = () => { draft = l.Clone(); draftIndex = index; pickingPreset = false; BuildCrew(); status = string.Empty; };
            }
            if (GUILayout.Button("Delete", GUILayout.Width(54)))
            {
                // The line is removed by reference, which keeps the other lines' order.
                pending = () => { config.Lines.Remove(l); draft = null; Commit("Line deleted."); };
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        void DrawActions(ActionGroupDef def, bool canStore)
        {
            GUILayout.BeginHorizontal();
            GUI.enabled = canStore;
            if (GUILayout.Button("+ Add voiceline"))
            {
                pending = () =>
                {
                    // A new line starts as an "any kerbal" line on the radio with replies on, "on"
                    // for an on/off group and "any" otherwise.
                    draft = new ActionVoiceLine { Group = Def.Key, ReplyOn = true, State = Def.OnOff ? "on" : "any" };
                    draftIndex = -1; BuildCrew(); status = string.Empty;
                };
            }
            if (GUILayout.Button("Choose preset"))
            {
                pending = () => { presets = ActionVoiceDefaults.Library.Presets(Def); pickingPreset = true; pickScroll = Vector2.zero; status = string.Empty; };
            }
            if (GUILayout.Button("Restore defaults")) pending = RestoreGroup;
            GUI.enabled = canStore && own;
            if (GUILayout.Button("Reset whole craft")) pending = ForgetCraft;
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            Hint(def.Custom
                ? "Restore defaults empties this group: a custom group has no built-in lines of its own, only presets."
                : "Restore defaults puts the built-in lines of " + def.Label + " back. Reset whole craft drops every change of this craft.");
        }

        /// <summary>
        /// Removes every line of the current group and, for a built-in group, adds its preset lines
        /// back.
        /// </summary>
        void RestoreGroup()
        {
            ActionGroupDef def = Def;
            config.RemoveGroup(def.Key);
            if (!def.Custom) config.Lines.AddRange(ActionVoiceDefaults.Library.Presets(def));
            Commit(def.Custom ? def.Label + " is empty again." : "The built-in lines of " + def.Label + " are back.");
        }

        void DrawPresets(bool canStore)
        {
            Header("Presets");
            pickScroll = GUILayout.BeginScrollView(pickScroll, false, true, GUILayout.Height(130));
            if (presets.Count == 0) Hint("No presets for this group.");
            for (int i = 0; i < presets.Count; i++)
            {
                ActionVoiceLine p = presets[i];
                GUILayout.BeginHorizontal();
                GUILayout.Label(p.Text, lineStyle);
                if (GUILayout.Button("Preview", GUILayout.Width(64))) pending = () => Preview(p);
                GUI.enabled = canStore;
                if (GUILayout.Button("Add", GUILayout.Width(44)))
                {
                    pending = () =>
                    {
                        // A craft holds at most 96 voicelines across all groups.
                        if (config.Lines.Count >= 96)
                        { status = "A craft holds at most " + 96 + " voicelines."; return; }
                        // The clone keeps the picker's list untouched and is always switched on.
                        ActionVoiceLine l = p.Clone();
                        l.Enabled = true;
                        config.Lines.Add(l);
                        Commit("Preset added.");
                    };
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            if (GUILayout.Button("Done")) pending = () => pickingPreset = false;
        }

        void DrawDraft(ActionGroupDef def, bool canStore)
        {
            ActionVoiceLine d = draft;
            // No reply box for Mission Control or intercom lines; a built-in line always gets a
            // reply, a custom one gets the box.
            if (Event.current.type == EventType.Layout) replyShape = d.IsMc || d.Intercom ? 0 : PreviewCopy(d).BuiltIn ? 1 : 2;

            Header(draftIndex < 0 ? "New voiceline" : "Edit voiceline");
            GUI.SetNextControlName(TextField);
            string text = GUILayout.TextField(d.Text ?? string.Empty, 140);
            // Every change goes through ActionVoiceLine.Filter before it is stored in the draft.
            if (text != d.Text) d.Text = ActionVoiceLine.Filter(text);
            Hint("Write what the subtitle shows, in English. " + (d.Text ?? string.Empty).Length + " of " + 140 + " characters.");
            // SaidHint caches its result, so the dictionary is only consulted when the text
            // changes.
            Hint(SaidHint(d));

            int speaker = d.IsMc ? 0 : (d.Speaker == "kerbal" ? 2 : 1);
            int newSpeaker = Choice(speaker, SpeakerOptions);
            // Deferred, since the speaker decides whether the crew picker is drawn. Mission
            // Control also switches the intercom off, and "One kerbal" with no kerbal set takes
            // the first name in the picker.
            if (newSpeaker != speaker)
                pending = () => { d.Speaker = newSpeaker == 0 ? "mc" : (newSpeaker == 2 ? "kerbal" : "auto"); if (newSpeaker == 0) d.Intercom = false; if (newSpeaker == 2 && string.IsNullOrEmpty(d.Kerbal) && crewNames.Count > 0) d.Kerbal = crewNames[0]; };

            if (d.Speaker == "kerbal")
            {
                if (crewLabels.Length == 0)
                {
                    Hint("No kerbals to choose from.");
                }
                else
                {
                    // A kerbal missing from crewNames gives -1, so no name is shown selected.
                    int current = crewNames.IndexOf(d.Kerbal);
                    pickScroll = GUILayout.BeginScrollView(pickScroll, false, true, GUILayout.Height(78));
                    int chosen = GUILayout.SelectionGrid(current, crewLabels, 3);
                    GUILayout.EndScrollView();
                    // crewNames and crewLabels are parallel, so the chosen label's index also
                    // selects the name.
                    if (chosen != current && chosen >= 0) d.Kerbal = crewNames[chosen];
                }
                Hint("A star marks the crew of this craft. When the kerbal is not aboard in flight, another kerbal says the line. Without crew it stays silent, so give a probe a beep in the Probe beeps tab.");
            }

            if (d.IsMc)
            {
                Hint("Mission Control talks on the radio. Its lines also play on a probe, when there is a signal.");
            }
            else
            {
                int mode = d.Intercom ? 1 : 0;
                int newMode = Choice(mode, ModeOptions);
                // Changed directly: the mode choice keeps the same controls on screen.
                if (newMode != mode) d.Intercom = newMode == 1;
            }

            if (def.OnOff)
            {
                int sel = d.State == "on" ? 0 : (d.State == "off" ? 1 : 2);
                int newSel = Choice(sel, StateOptions);
                if (newSel != sel) d.State = newSel == 0 ? "on" : (newSel == 1 ? "off" : "any");
            }

            if (replyShape == 1)
            {
                Hint("Mission Control always replies to a built-in line. Change the text and the line is a custom one, with a reply you set.");
            }
            else if (replyShape == 2)
            {
                bool reply = GUILayout.Toggle(d.ReplyOn, " Mission Control replies");
                if (reply != d.ReplyOn) d.ReplyOn = reply;
                GUI.enabled = d.ReplyOn;
                GUI.SetNextControlName(ReplyField);
                string r = GUILayout.TextField(d.Reply ?? string.Empty, 140);
                if (r != d.Reply) d.Reply = ActionVoiceLine.Filter(r);
                GUI.enabled = true;
                Hint("The reply, in English. Leave it empty for a standard reply like \"Copy that.\"");
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Preview voice")) pending = () => Preview(PreviewCopy(d));
            // Reply preview is possible for a built-in line, or for a custom line with replies on.
            GUI.enabled = replyShape != 0 && (replyShape == 1 || d.ReplyOn);
            // The reply is built from the cleaned copy with the window's random generator, so
            // repeated clicks can give different replies.
            if (GUILayout.Button("Preview reply")) pending = () => Preview(ActionVoiceDefaults.Library.ReplyFor(PreviewCopy(d), previewRng));
            GUI.enabled = canStore;
            if (GUILayout.Button("Save line")) pending = SaveDraft;
            GUI.enabled = true;
            if (GUILayout.Button("Cancel")) pending = () => { draft = null; status = string.Empty; };
            GUILayout.EndHorizontal();
        }

        // What the Said line shows under the text box, refreshed when the text changes.
        string SaidHint(ActionVoiceLine d)
        {
            // The stored translation is used only while editing a built-in line whose cleaned text
            // is unchanged and whose Spanish is not empty; otherwise the text goes through the
            // dictionary and RuntimeSpeech.Unmarked. The result is recomputed only when the cache
            // key changes.
            ActionVoiceLine orig = draftIndex >= 0 && draftIndex < config.Lines.Count ? config.Lines[draftIndex] : null;
            bool trusted = orig != null && orig.BuiltIn && orig.Text == ActionVoiceLine.Clean(d.Text) && orig.Spanish.Length > 0;
            string key = (trusted ? "b" : "t") + d.Text;
            if (key == saidFor) return saidHint;
            saidFor = key;
            string said = trusted ? orig.Spanish : RuntimeSpeech.Unmarked(ActionVoiceDefaults.Dictionary.Translate(ActionVoiceLine.Clean(d.Text)));
            // An empty result gives the general note instead of an empty "says" line.
            saidHint = said.Length == 0
                ? "The voice says it in Spanish, turned into loñapsE."
                : "The voice says, in loñapsE: " + said + (trusted ? string.Empty : " (words Veldalix does not know stay as typed)");
            return saidHint;
        }

        // The draft cleaned the way it will be saved, for the previews (a built-in line being
        // edited keeps its Spanish while its text is untouched).
        ActionVoiceLine PreviewCopy(ActionVoiceLine d)
        {
            // Returns a normalised clone of the draft. A line stays built-in, with its Spanish,
            // only when the original was built-in and its text is unchanged; any edit of the text
            // makes it a custom line, which also moves the reply controls from shape 1 to shape 2.
            ActionVoiceLine c = d.Clone();
            ActionVoiceLine orig = draftIndex >= 0 && draftIndex < config.Lines.Count ? config.Lines[draftIndex] : null;
            c.Normalise();
            if (orig == null || !orig.BuiltIn || orig.Text != c.Text) { c.BuiltIn = false; c.Spanish = string.Empty; }
            return c;
        }

        void SaveDraft()
        {
            // The draft may have been closed after the save was queued.
            if (draft == null) return;
            ActionVoiceLine l = PreviewCopy(draft);
            // Checked on the cleaned copy, so text of only spaces counts as empty if Normalise
            // removes them.
            if (l.Text.Length == 0) { status = "Type a line first."; return; }
            if (draftIndex >= 0 && draftIndex < config.Lines.Count) config.Lines[draftIndex] = l;
            else
            {
                // Only a new line counts against the 96 limit.
                if (config.Lines.Count >= 96)
                { status = "A craft holds at most " + 96 + " voicelines."; return; }
                config.Lines.Add(l);
            }
            GUIUtility.keyboardControl = 0;
            draft = null;
            // draftIndex still holds the edited index, so the message tells a change from an
            // addition.
            Commit(draftIndex >= 0 ? "Line changed." : "Line added.");
        }

        // ---------------------------------------------------- crew picker

        void BuildCrew()
        {
            // Fills crewNames and crewLabels in parallel: the craft's crew first, marked with a
            // star, then the available kerbals of the roster, each name only once. A failure in
            // either source is logged and leaves what was gathered so far.
            crewNames.Clear();
            var labels = new List<string>();
            // The picker shares pickScroll with the preset picker, so it starts at the top.
            pickScroll = Vector2.zero;
            try
            {
                VesselCrewManifest manifest = ShipConstruction.ShipManifest;
                if (manifest != null)
                    foreach (ProtoCrewMember c in manifest.GetAllCrew(false))
                        if (c != null && !crewNames.Contains(c.name)) { crewNames.Add(c.name); labels.Add(Names.Localize(c.name) + " *"); }
            }
            catch (Exception e) { Log.Debug("Voicelines: crew manifest not read (" + e.Message + ")"); }
            try
            {
                foreach (ProtoCrewMember c in HighLogic.CurrentGame.CrewRoster.Crew)
                    if (c != null && c.rosterStatus == ProtoCrewMember.RosterStatus.Available && !crewNames.Contains(c.name))
                        { crewNames.Add(c.name); labels.Add(Names.Localize(c.name)); }
            }
            catch (Exception e) { Log.Debug("Voicelines: roster not read (" + e.Message + ")"); }
            // A line naming a kerbal that is not here any more still shows up, marked, so it is
            // never picked by accident and never hidden from the list.
            if (draft != null && !string.IsNullOrEmpty(draft.Kerbal) && !crewNames.Contains(draft.Kerbal))
                { crewNames.Insert(0, draft.Kerbal); labels.Insert(0, Names.Localize(draft.Kerbal) + " (not available)"); }
            // The draft's own kerbal, when absent from both sources, sits at the start with a
            // mark, so the grid still shows it selected.
            crewLabels = labels.ToArray();
        }

        // ---------------------------------------------------- preview

        static ProtoCrewMember FindCrew(string name)
        {
            // Linear search of the whole roster by name; an empty name, no game, or an exception
            // gives null.
            try
            {
                if (string.IsNullOrEmpty(name) || HighLogic.CurrentGame == null) return null;
                foreach (ProtoCrewMember c in HighLogic.CurrentGame.CrewRoster.Crew)
                    if (c != null && c.name == name) return c;
            }
            catch (Exception) { }
            return null;
        }

        // The kerbal a preview speaks as: a kerbal picked by name, else the first kerbal of the
        // craft or the first available one, otherwise a fixed stand-in voice.
        KerbalVoice PreviewVoice(ActionVoiceLine l, out string note)
        {
            // note tells the preview status who actually speaks.
            note = string.Empty;
            // Only a line with speaker "kerbal" looks for its named kerbal.
            ProtoCrewMember cm = l.Speaker == "kerbal" ? FindCrew(l.Kerbal) : null;
            if (cm == null)
            {
                bool namedMissing = l.Speaker == "kerbal";
                try
                {
                    VesselCrewManifest manifest = ShipConstruction.ShipManifest;
                    // Falls back to the first kerbal of the craft, then to the first available
                    // kerbal of the roster.
                    if (manifest != null)
                        foreach (ProtoCrewMember c in manifest.GetAllCrew(false)) { if (c != null) { cm = c; break; } }
                    if (cm == null)
                        foreach (ProtoCrewMember c in HighLogic.CurrentGame.CrewRoster.Crew)
                            if (c != null && c.rosterStatus == ProtoCrewMember.RosterStatus.Available) { cm = c; break; }
                }
                catch (Exception) { }
                if (cm == null)
                {
                    note = ", a stand-in voice (no kerbals found)";
                    // With no kerbal anywhere, a voice with fixed traits is returned, so the
                    // preview still plays.
                    return KerbalVoice.Create("Jebediah Kerman", 0.5f, 0.5f, false, false, 1.06f, 0.96f);
                }
                // The note says whether the named kerbal was replaced or whether any kerbal was
                // chosen.
                note = namedMissing ? ", " + Names.Localize(l.Kerbal) + " is not available so " + Names.Localize(cm.name) + " says it" : ", said by " + Names.Localize(cm.name);
            }
            // The voice is built from the kerbal's courage, stupidity, badass flag and gender.
            KerbalVoice kv = KerbalVoice.Create(cm.name, cm.courage, cm.stupidity,
                                                cm.isBadass, cm.gender == ProtoCrewMember.Gender.Female,
                                                1.06f, 0.96f);
            kv.displayName = Names.Localize(cm.name);
            return kv;
        }

        /// <summary>
        /// Stops the old preview, checks that there is something to say and that the mod is neither
        /// disabled nor muted, picks a voice kind, then asks the shared runtime voice for speech.
        /// The result arrives later through the callback, which plays it only if this is still the
        /// latest preview.
        /// </summary>
        void Preview(ActionVoiceLine l)
        {
            StopPreview();
            string spoken = l != null ? ActionVoiceDefaults.SpokenFor(l) : string.Empty;
            // A null line also lands here, since it gives an empty text.
            if (spoken.Trim().Length == 0) { previewStatus = "nothing to say yet"; return; }
            if (!settings.enabled || settings.muted)
            {
                previewStatus = "Veldalix is " + (settings.muted ? "muted" : "disabled") + " in its settings";
                return;
            }
            int gi = ActionVoiceGroups.IndexOf(l.Group);
            // A group unknown to ActionVoiceGroups gives -1 and counts as calm.
            bool urgent = gi >= 0 && ActionVoiceGroups.All[gi].Urgent;
            bool mc = l.IsMc;
            // Mission Control never speaks over the intercom.
            bool intercom = !mc && l.Intercom;
            string note = string.Empty;
            // Mission Control has no kerbal voice; for a kerbal PreviewVoice always returns one,
            // so kv is set whenever mc is false.
            KerbalVoice kv = mc ? null : PreviewVoice(l, out note);
            // The delivery kind depends on the speaker (Mission Control, female or male) and on
            // urgency: an urgent group asks for a tense warning, any other for calm chatter.
            string kind = RuntimeDelivery.KindFor(mc ? "mc" : (kv.isFemale ? "f" : "m"), urgent ? "tense" : "calm", urgent ? "warning" : "chatter", "chatter");
            // Missing returns null when the voice kind is usable, otherwise a reason that goes
            // into the status.
            string unavailable = kind != null ? RuntimeVoice.Missing(kind) : "no voice";
            if (unavailable != null) { previewStatus = "no runtime voice (" + unavailable + ")"; return; }
            // Taken after StopPreview's own increment, so this request holds the newest token.
            int token = ++previewToken;
            string who = mc ? "Mission Control" : (intercom ? "intercom" : "radio");
            previewStatus = "generating speech";
            // The callback captures kv, intercom, who and note from this call, so it plays exactly
            // what was asked for.
            RuntimeVoice.Shared.Request(kind, spoken, delegate (RuntimeVoice.Result r)
            {
                // A preview stopped or replaced in the meantime is dropped when it arrives.
                if (destroyed || token != previewToken)
                {
                    if (r.clip != null) UnityEngine.Object.Destroy(r.clip);
                    return;
                }
                // No clip means the speech failed; the error, or "no sound", goes into the status.
                if (r.clip == null) { previewStatus = "speech failed (" + (r.error ?? "no sound") + ")"; return; }
                try
                {
                    PlayPreview(r.clip, kv, intercom);
                    previewStatus = who + note + ", ready in " + r.queueToReadyMs.ToString("0") + " ms";
                    Log.Info("Voiceline preview: \"" + r.spoken + "\" (" + who + note + "), ready in "
                        + r.queueToReadyMs.ToString("0") + " ms (Piper " + r.piperMs.ToString("0") + " ms)");
                }
                catch (Exception e)
                {
                    // After a failed playback the clip is destroyed here and the reference
                    // cleared, so StopPreview does not destroy it a second time.
                    UnityEngine.Object.Destroy(r.clip);
                    previewClip = null;
                    previewStatus = "playback failed (" + e.Message + ")";
                    Log.Exception("VoicelineEditor.PlayPreview", e);
                }
            });
        }

        /// <summary>
        /// Plays a finished speech clip: Mission Control on the control channel with the ship's
        /// radio band and distortion, a kerbal on the crew channel with its pitch, tremolo and
        /// timbre. The clip is kept in previewClip so StopPreview or TickPreview destroy it when
        /// done.
        /// </summary>
        void PlayPreview(AudioClip clip, KerbalVoice kv, bool intercom)
        {
            Tuning t = settings.tuning;
            RadioProfile rp = RadioProfiles.Get(RadioContext.Ship);
            // The voice boost setting is in decibels and turned into a linear gain here.
            float vb = MixMath.DbToLin(settings.voiceBoostDb);
            previewClip = clip;
            if (kv == null)
            {
                VoiceChannel ch = controlCh;
                ch.SetBand(rp.HighPassHz, rp.LowPassHz);
                ch.Play(clip, 0.75f, 1f, false, 0f);
                ch.SetRadioVoice(RadioVoice.Control, 0f, false);
                ch.boost = vb;
                ch.compressor = settings.voiceCompressor;
                // The distortion is the larger of the tuning's control distortion and the radio
                // profile's.
                ch.baseDistortion = Math.Max(t.controlDistortion, rp.Distortion);
            }
            else
            {
                // A kerbal's line plays on the crew channel: over the intercom with its own
                // filters when the intercom has no radio effects, on the headset radio otherwise.
                VoiceChannel ch = crewCh;
                // The playback pitch for the crew channel comes from the tuning and the kerbal's
                // own pitch.
                float cPitch = ChatterDirector.CrewPlaybackPitch(t, kv, kv.Pitch, 0f, 0f, false);
                // The preset chooses intercom or radio, with radio effects on the intercom only
                // when the setting allows them.
                ch.SetPreset(intercom, t, intercom && settings.intercomRadioFx);
                ch.Play(clip, DcMath.CrewVolume(0f), cPitch, false, 0f);
                ch.boost = vb;
                ch.compressor = settings.voiceCompressor;
                ch.tremRate = kv.tremRate;
                if (intercom && !ch.radioFx)
                    ch.SetIntercomFilters(kv.timbre, 0f, t);
                else
                {
                    ch.SetCrewFilters(0f, kv.timbre, 0f, t);
                    // The low-pass is capped at 3000 Hz with DSP on, otherwise at the profile's
                    // low-pass frequency.
                    ch.CapLowPass(settings.useDsp ? 3000f : rp.LowPassHz);
                    ch.SetRadioVoice(RadioVoice.Headset, 0f, false);
                    // With radio effects on, the distortion is raised to at least half the
                    // profile's.
                    if (ch.radioFx) ch.baseDistortion = Math.Max(ch.baseDistortion, 0.5f * rp.Distortion);
                }
            }
        }

        // A beep preview is playing a library clip that is not ours to destroy.
        bool previewShared;

        /// <summary>
        /// Used by the Stop preview button, which also clears the status line.
        /// </summary>
        void StopPreviewQuiet()
        {
            StopPreview();
            previewStatus = string.Empty;
        }

        /// <summary>
        /// Stopping drops any preview still being generated, stops both channels and destroys the
        /// clip this window owns; a library beep clip is only stopped.
        /// </summary>
        void StopPreview()
        {
            ++previewToken; // a preview still being generated is dropped when it arrives
            if (crewCh != null) crewCh.Stop();
            if (controlCh != null) controlCh.Stop();
            if (previewClip != null) UnityEngine.Object.Destroy(previewClip);
            previewClip = null;
            previewShared = false;
        }

        // Runs every frame, even with the window closed, so a preview keeps fading in and out.
        void TickPreview()
        {
            // Returns early when Start failed before both channels existed.
            if (crewCh == null || controlCh == null) return;
            // The frame time is kept between 0 and 0.1 seconds, so a half-second hitch moves the
            // fades by only 0.1 seconds.
            float dt = Math.Min(Math.Max(0f, Time.unscaledDeltaTime), 0.1f);
            float gameVoice = 1f;
            // With the game volume in use, game voice volume 0.8 and master volume 0.5 give 0.4,
            // which then scales the mod's master volume.
            try { if (settings.useGameVolume) gameVoice = DcMath.Clamp01(GameSettings.VOICE_VOLUME * GameSettings.MASTER_VOLUME); }
            catch (Exception) { }
            float vol = settings.masterVolume * gameVoice;
            crewCh.SetDsp(settings.useDsp);
            controlCh.SetDsp(settings.useDsp);
            // The crew channel uses the intercom volume while set to intercom, otherwise the crew
            // volume.
            crewCh.Update(dt, crewCh.intercom ? settings.intercomVolume : settings.crewVolume, vol);
            controlCh.Update(dt, settings.controlVolume, vol);
            // When a preview was running and neither channel is busy any longer, its clip is freed
            // and the status cleared; a shared beep clip is only forgotten.
            if ((previewClip != null || previewShared) && !crewCh.Busy && !controlCh.Busy)
            {
                if (previewClip != null) UnityEngine.Object.Destroy(previewClip);
                previewClip = null;
                previewShared = false;
                previewStatus = string.Empty;
            }
        }
    }
}
