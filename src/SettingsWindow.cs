/*
 * Draws and runs the mod's settings window, which is shown while its application launcher button
 * is on in flight or map view. Draw is called each GUI pass and hands the body to DrawWindow,
 * which lays out one of eight tab panels that read and write the host's Settings and Tuning
 * objects in place. Slider changes only set host.settingsDirty, while toggles and probe voice
 * edits also set pendingSave, which Draw turns into one host.SaveSettings call after the window
 * has been drawn. Changes that alter the window's controls, such as a tab switch, are parked in
 * pending fields and applied at the next Layout event. Two input locks, one while the mouse is
 * over the window and one while a text field has focus, are set and released here and freed again
 * whenever the window closes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using KSP.UI.Screens;

namespace Veldalix
{
    // Launcher window for the mod: toggle, volumes, chatter rules.
    // Opens from the stock application launcher button.
    public class SettingsWindow
    {
        /// <summary>
        /// Identifier passed to GUILayout.Window; it must not clash with another window drawn in
        /// the same GUI pass.
        /// </summary>
        private const int WindowId = 1145260033;
        /// <summary>
        /// Name of the control lock set while the mouse is over the window, so RemoveControlLock
        /// can remove exactly this lock.
        /// </summary>
        private const string LockId = "Veldalix_window";
        // Keyboard, vessel switching, the pause menu, time warp and the camera
        // keys, locked while the mouse is over the window.
        private const ControlTypes LockMask =
            ControlTypes.KEYBOARDINPUT | ControlTypes.VESSEL_SWITCHING |
            ControlTypes.PAUSE | ControlTypes.TIMEWARP | ControlTypes.CAMERACONTROLS;
        /// <summary>
        /// Mirrors whether the LockMask lock is currently set. SetLock changes it only after the
        /// lock call returns without an exception.
        /// </summary>
        private bool locked;
        // Clicks on the window would otherwise also reach the UGUI elements
        // behind it; the blocker stops them.
        private readonly UiClickBlocker uiBlocker = new UiClickBlocker("Veldalix_window_blocker");

        /// <summary>
        /// Owner of the settings, the subtitles, the director and the probe voice state. Almost
        /// every panel reads through it.
        /// </summary>
        private readonly VeldalixAddon host;
        /// <summary>
        /// Null until CreateButton manages to add the button, and again after RemoveButton.
        /// </summary>
        private ApplicationLauncherButton button;
        /// <summary>
        /// Set and cleared by the launcher callbacks. While false, Draw draws nothing and releases
        /// the typing lock.
        /// </summary>
        private bool visible;
        /// <summary>
        /// Window position and size. The height starts at 10 because GUILayout.Window grows it to
        /// fit the content.
        /// </summary>
        private Rect rect;
        private Texture2D icon;
        private GUIStyle okStyle;
        private GUIStyle lowStyle;
        /// <summary>
        /// Parallel to ClipLibrary.Folders: a "name: have / target" text for each folder, and
        /// whether that folder is below its target. Both are built once in the constructor.
        /// </summary>
        private string[] folderLines;
        private bool[] folderLow;
        /// <summary>
        /// Built once in the constructor from the host's hotkey text.
        /// </summary>
        private string muteLabel;
        /// <summary>
        /// True while the Change button waits for a key. Draw then passes each event to CaptureKey.
        /// </summary>
        private bool capturing;
        /// <summary>
        /// Fixed window width, also passed as GUILayout.Width so the content cannot widen the
        /// window.
        /// </summary>
        private const float WindowWidth = 480f;
        /// <summary>
        /// Caption column width for Row and the Position row, which keeps the sliders of all rows
        /// aligned.
        /// </summary>
        private const float NameWidth = 190f;
        /// <summary>
        /// Width of the value column in Row and of the Rhythm caption.
        /// </summary>
        private const float ValueWidth = 52f;
        // Cached value label texts, formatted again only when the value changes.
        private readonly Dictionary<string, CachedLabel> labels =
            new Dictionary<string, CachedLabel>();
        // Changing a panel resizes the window, so the change waits until the
        // next Layout event.
        private int pendingTab = -1;
        // Mod event ids of the loaded templates, refreshed on layout.
        private string[] modEventIds;
        // Result of the runtime voice test, shown on the Debug panel.
        private string runtimeTestStatus;
        // Whether a text field of this window holds the typing lock.
        private bool typingLock;
        public SettingsWindow(VeldalixAddon host)
        {
            // Stored first, because the rest of the constructor reads settings through it.
            this.host = host;
            // Starts the window at the position saved in the settings. Draw writes the position
            // back after each move.
            rect = new Rect(host.settings.windowX, host.settings.windowY, WindowWidth, 10f);
            // Counts the clips once. The Debug panel shows these counts until the window is built
            // again.
            BuildFolderLines();
            muteLabel = "Muted (" + host.HotkeyText + ")";
            // The subtitles read the same settings object the window edits.
            if (host.subtitles != null)
            {
                // Points the subtitles at the settings object this window edits, so a preview
                // shows the values on the sliders.
                host.subtitles.settings = host.settings;
            }
        }

        // True while the window waits for a new countdown hotkey: the main
        // class must then read no action keys.
        public bool CapturingKey
        {
            // Read by the main class so that a key pressed to bind the countdown does not also
            // trigger an action.
            get { return capturing; }
        }

        private void BuildFolderLines()
        {
            // Example: with a folder holding 12 clips and a minimum of 20, the line reads "name:
            // 12 / 20" and the folder is flagged low, so the Debug panel shows it in lowStyle.
            int n = ClipLibrary.Folders.Length;
            folderLines = new string[n];
            folderLow = new bool[n];
            for (int i = 0; i < n; i++)
            {
                int have = ClipLibrary.CountOf(ClipLibrary.Folders[i]);
                folderLines[i] = ClipLibrary.Folders[i] + ": " +
                                 have + " / " + ClipLibrary.MinimumOf(i);
                folderLow[i] = have < ClipLibrary.MinimumOf(i);
            }
        }

        /// <summary>
        /// Adds the launcher button once. When the launcher is not ready yet it returns without a
        /// button, and a later call can try again.
        /// </summary>
        public void CreateButton()
        {
            if (button != null)
            {
                // Guards against adding a second button for the same window.
                return;
            }
            if (!ApplicationLauncher.Ready || ApplicationLauncher.Instance == null)
            {
                return;
            }
            // A new launcher button starts in the off state, so the window is hidden and any lock
            // left from earlier is dropped to match.
            visible = false;
            ReleaseLock();
            // OnTrue and OnFalse are the on and off callbacks. The four Noop handlers fill the
            // hover, unhover, enable and disable slots.
            button = ApplicationLauncher.Instance.AddModApplication(
                OnTrue,
                OnFalse,
                Noop,
                Noop,
                Noop,
                Noop,
                // Flight and map view.
                ApplicationLauncher.AppScenes.FLIGHT |
                    ApplicationLauncher.AppScenes.MAPVIEW,
                GetIcon());
            // Logs only on the path where the button was actually added.
            Log.Debug("AppLauncher button added");
        }

        /// <summary>
        /// Removes the launcher button and frees every lock and the click blocker. It does nothing
        /// when no button exists.
        /// </summary>
        public void RemoveButton()
        {
            if (button == null)
            {
                return;
            }
            // A failure to remove is logged and not rethrown, so the fields below are still reset.
            try
            {
                if (ApplicationLauncher.Instance != null)
                {
                    ApplicationLauncher.Instance.RemoveModApplication(button);
                }
            }
            catch (Exception e)
            {
                Log.Exception("RemoveButton", e);
            }
            // Cleared even when the removal threw, so a later CreateButton adds a fresh button.
            button = null;
            visible = false;
            ReleaseLock();
            // Destroy rather than Hide: the button is gone, so the blocker is not reused.
            uiBlocker.Destroy();
        }

        public bool Visible
        {
            get { return visible; }
        }

        /// <summary>
        /// Sets or removes the LockMask control lock when the mouse moves onto or off the window.
        /// It returns at once when the state is unchanged, so the lock manager is called only on a
        /// change.
        /// </summary>
        private void SetLock(bool over)
        {
            if (over == locked)
            {
                return;
            }
            try
            {
                if (over)
                {
                    // Locks the keyboard, vessel switching, pause, time warp and camera controls
                    // under LockId.
                    InputLockManager.SetControlLock(LockMask, LockId);
                }
                else
                {
                    InputLockManager.RemoveControlLock(LockId);
                }
                // Updated only after the lock call succeeds, so a failed call is retried on the
                // next frame.
                locked = over;
            }
            catch (Exception e)
            {
                // Logged and swallowed so a lock failure cannot break the GUI pass.
                Log.Exception("SettingsWindow.SetLock", e);
            }
        }

        // Called when the window closes or the mod shuts down mid edit.
        public void ReleaseLock()
        {
            // Hides the blocker first, so UGUI clicks reach the game again even when a lock call
            // below throws.
            uiBlocker.Hide();
            if (locked)
            {
                SetLock(false);
            }
            // The typing lock uses its own id, so it is removed separately from the hover lock.
            if (typingLock)
            {
                try
                {
                    // An exception here is ignored, and typingLock is still cleared, so the next
                    // focus change can set the lock again.
                    InputLockManager.RemoveControlLock(TypeLockId);
                }
                catch (Exception)
                {
                }
                typingLock = false;
            }
        }

        /// <summary>
        /// Stands in for the launcher callbacks this window does not use.
        /// </summary>
        private static void Noop()
        {
        }

        private void OnTrue()
        {
            // Only marks the window shown. Styles and layout are created on the next Draw.
            visible = true;
        }

        /// <summary>
        /// Off callback of the launcher button, also used by Close when no button exists.
        /// </summary>
        private void OnFalse()
        {
            visible = false;
            // Frees both locks, because a closed window no longer gets the mouse-off or focus-loss
            // events that would free them.
            ReleaseLock();
            // Every close writes the settings to disk, including slider changes that were only
            // marked dirty.
            host.SaveSettings();
        }

        // Loads Veldalix/Icons/button from the game database; falls back to a
        // generated orbit icon when the texture is missing.
        private Texture GetIcon()
        {
            // The icon is built or loaded once and then reused on every call.
            if (icon != null)
            {
                return icon;
            }
            try
            {
                GameDatabase db = GameDatabase.Instance;
                // Checks that the texture exists before asking for it, and also checks the
                // returned texture for null.
                if (db != null && db.ExistsTexture("Veldalix/Icons/button"))
                {
                    Texture2D file = db.GetTexture("Veldalix/Icons/button", false);
                    if (file != null)
                    {
                        icon = file;
                        return icon;
                    }
                }
            }
            catch (Exception e)
            {
                // A load failure is logged and falls through to the generated icon.
                Log.Exception("GetIcon", e);
            }
            // 38x38 white orbit on transparent (the launcher display size).
            const int N = 38;
            // No mipmaps, since the texture is shown at a single size.
            Texture2D tex = new Texture2D(N, N, TextureFormat.ARGB32, false);
            Color clear = new Color(0f, 0f, 0f, 0f);
            Color white = new Color(0.85f, 0.95f, 1f, 1f);
            // The centre is (19, 22) in texture coordinates, which start at the bottom left, so
            // the hub sits a little above the middle.
            float cx = N / 2f;
            float cy = 22f;
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    float dx = x - cx;
                    float dy = y - cy;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Rings are drawn only where dy > 2, so the circles of radius 8 and 14 show as
                    // arcs in the upper part of the image.
                    bool lower = dy > 2f;
                    bool ring = lower && (Mathf.Abs(r - 8f) < 1.3f ||
                                          Mathf.Abs(r - 14f) < 1.3f);
                    // The mast covers x from 18 to 20 (|dx| < 1.3) and rows 4 to 22 (N - 16).
                    bool mast = Mathf.Abs(dx) < 1.3f && y >= 4 && y <= N - 16;
                    bool hub = r < 2.6f;
                    // The pad spans rows 4 to 6 and x from 13 to 25 (|dx| < 7).
                    bool pad = y >= 4 && y <= 6 && Mathf.Abs(dx) < 7f;
                    tex.SetPixel(x, y, (ring || mast || hub || pad) ? white : clear);
                }
            }
            // Apply uploads the SetPixel changes. Without it the texture would show none of them.
            tex.Apply();
            icon = tex;
            return icon;
        }

        /// <summary>
        /// Called in every GUI pass. It draws the window when it is visible, saves the settings
        /// when a toggle asked for it, keeps the window on screen, stores a moved position in the
        /// settings, and updates the click blocker and the hover lock.
        /// </summary>
        public void Draw()
        {
            // The settings object can be replaced; the subtitles must use the
            // same one as the sliders.
            if (host.subtitles != null &&
                !ReferenceEquals(host.subtitles.settings, host.settings))
            {
                // Checked on every pass, because the host can swap the settings object after the
                // constructor has run.
                host.subtitles.settings = host.settings;
            }

            if (!visible)
            {
                // Closing the window also cancels a pending hotkey capture, so the main class
                // reads action keys again.
                capturing = false;
                if (typingLock)
                {
                    ReleaseLock();
                }
                return;
            }
            if (capturing)
            {
                // Runs before the window draws, so the key event is used up before a control in
                // the window can react to it.
                CaptureKey();
            }
            // GUI.skin is read during a GUI pass, so the styles are built lazily here. okStyle
            // stands guard for all five styles built in this block.
            if (okStyle == null)
            {
                okStyle = new GUIStyle(GUI.skin.label);
                headerStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
                headerStyle.normal.textColor = new Color(0.95f, 0.78f, 0.35f);
                valueStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight };
                hintStyle = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 11 };
                hintStyle.normal.textColor = new Color(0.68f, 0.72f, 0.78f);
                hintStyle.margin = new RectOffset(4, 4, 0, 4);
                lowStyle = new GUIStyle(GUI.skin.label);
                lowStyle.normal.textColor = new Color(1f, 0.35f, 0.3f);
            }
            // GUILayout.Window runs DrawWindow and returns the rect after any drag and after
            // layout sizing.
            Rect newRect = GUILayout.Window(WindowId, rect, DrawWindow, "Veldalix",
                GUILayout.Width(WindowWidth));
            // Consumed after DrawWindow, so several toggle changes in one pass lead to a single
            // save.
            if (pendingSave)
            {
                pendingSave = false;
                host.SaveSettings();
            }
            // Keeps the window reachable: x is held between 0 and Screen.width - 60, and y between
            // 0 and Screen.height - 40. Example: on a 1920 wide screen x is at most 1860. Math.Max
            // keeps the upper bound at 0 or above on tiny screens.
            newRect.x = Mathf.Clamp(newRect.x, 0f, Math.Max(0f, Screen.width - 60f));
            newRect.y = Mathf.Clamp(newRect.y, 0f, Math.Max(0f, Screen.height - 40f));
            // The position is marked dirty only when it changed, so a still window does not cause
            // saves.
            if (newRect.x != rect.x || newRect.y != rect.y)
            {
                host.settings.windowX = newRect.x;
                host.settings.windowY = newRect.y;
                host.settingsDirty = true;
            }
            rect = newRect;
            // Moves the click blocker to the window's current rect, so UGUI elements behind the
            // window do not get its clicks.
            uiBlocker.Cover(rect);
            // The hover lock follows the mouse: it is set while the pointer is inside rect and
            // removed once it leaves.
            SetLock(visible && rect.Contains(Event.current.mousePosition));
        }

        /// <summary>
        /// Binds the countdown hotkey from the first non-modifier KeyDown. Escape cancels and keeps
        /// the old key. Backspace or Delete clear the binding to "None". Any other key is stored
        /// with at most one modifier.
        /// </summary>
        private void CaptureKey()
        {
            Event ev = Event.current;
            // Other event types and key events without a key code leave the capture running.
            if (ev == null || ev.type != EventType.KeyDown || ev.keyCode == KeyCode.None)
            {
                return;
            }
            KeyCode k = ev.keyCode;
            if (k == KeyCode.LeftShift || k == KeyCode.RightShift ||
                k == KeyCode.LeftControl || k == KeyCode.RightControl ||
                k == KeyCode.LeftAlt || k == KeyCode.RightAlt ||
                k == KeyCode.AltGr)
            {
                return; // modifiers alone are not bindable
            }
            Settings s = host.settings;
            if (k == KeyCode.Escape)
            {
                capturing = false;
                // Using the event stops Escape from also reaching the game or another control.
                ev.Use();
                return;
            }
            if (k == KeyCode.Backspace || k == KeyCode.Delete)
            {
                // Clears both the key and the modifier, so no half binding is left.
                s.countdownKey = "None";
                s.countdownModifier = "None";
            }
            else
            {
                s.countdownKey = k.ToString();
                // Only one modifier is stored, picked in the order alt, control, shift, and always
                // saved as the left key. Example: Ctrl+Shift+K is stored as key "K" with modifier
                // "LeftControl".
                s.countdownModifier = ev.alt ? "LeftAlt" : ev.control ? "LeftControl" :
                                      ev.shift ? "LeftShift" : "None";
            }
            capturing = false;
            ev.Use();
            // The host reads the new binding again, and the settings are saved at once instead of
            // waiting for the window to close.
            host.RefreshKeys();
            host.SaveSettings();
            Log.Info("Countdown hotkey set to " + host.CountdownKeyText);
        }

        // Formatting every frame allocates; the text is cached per label.
        private string Label(string name, float v, string fmt)
        {
            // Entries are keyed by caption, so two rows with the same caption share one cache
            // entry.
            CachedLabel c;
            if (!labels.TryGetValue(name, out c))
            {
                c = new CachedLabel();
                labels[name] = c;
            }
            // A fresh entry has text null and value NaN, so its first call always formats. After
            // that, ToString runs again only when the value changes.
            if (c.text == null || v != c.value)
            {
                c.value = v;
                c.text = v.ToString(fmt);
            }
            return c.text;
        }

        /// <summary>
        /// Small grey wrapped explanation text under a control.
        /// </summary>
        private void Hint(string text)
        {
            GUILayout.Label(text, hintStyle);
        }

        private void Header(string text)
        {
            // The space puts a gap between a section header and the controls above it.
            GUILayout.Space(8f);
            GUILayout.Label(text, headerStyle);
        }

        // Caption, slider and value in one row; marks the settings dirty when
        // the slider moves.
        private float Row(string name, float v, float min, float max, float shown, string fmt)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, GUILayout.Width(NameWidth));
            GUILayout.BeginVertical();
            // The space lowers the slider so it lines up with the labels in the same row.
            GUILayout.Space(8f);
            float next = GUILayout.HorizontalSlider(v, min, max);
            GUILayout.EndVertical();
            // The caption also serves as the key of the value text cache.
            GUILayout.Label(Label(name, shown, fmt), valueStyle,
                GUILayout.Width(ValueWidth));
            GUILayout.EndHorizontal();
            // The tolerance keeps float noise from the slider from marking the settings dirty when
            // nothing moved.
            if (Math.Abs(next - v) > 0.00001f)
            {
                host.settingsDirty = true;
            }
            return next;
        }

        // Master and blackout static run 0..100%; the others can be boosted up
        // to 200% (a max of 2).
        private float Volume(string name, float v, float max = 2.0f)
        {
            return Row(name, v, 0f, max, Mathf.Round(v / max * 100f), "0'%'");
        }

        // Caption with its value above a full width slider.
        private float Slider(string name, float v, float min, float max, string fmt)
        {
            GUILayout.Label(name + ": " + Label(name, v, fmt));
            float next = GUILayout.HorizontalSlider(v, min, max);
            if (Math.Abs(next - v) > 0.00001f)
            {
                host.settingsDirty = true;
            }
            return next;
        }

        /// <summary>
        /// Built on first use from the skin toggle, with word wrap so long captions break within
        /// the window width.
        /// </summary>
        private GUIStyle toggleStyle;

        /// <summary>
        /// Draws a wrapped toggle. A change marks the settings dirty and also asks Draw to save
        /// them after this pass.
        /// </summary>
        private bool Toggle(bool v, string text)
        {
            if (toggleStyle == null)
            {
                toggleStyle = new GUIStyle(GUI.skin.toggle) { wordWrap = true };
            }
            bool next = GUILayout.Toggle(v, text, toggleStyle);
            if (next != v)
            {
                host.settingsDirty = true;
                pendingSave = true;
            }
            return next;
        }

        // A row of radio buttons, one per option; returns the picked index.
        private static int Choice(int current, string[] options)
        {
            GUILayout.BeginHorizontal();
            int next = current;
            for (int i = 0; i < options.Length; i++)
            {
                bool on = GUILayout.Toggle(current == i, options[i], GUI.skin.button);
                if (on && current != i)
                {
                    next = i;
                }
            }
            GUILayout.EndHorizontal();
            return next;
        }

        // A button that reports a direction: a left click steps forward (1),
        // a right click steps back (-1), otherwise 0.
        private static int StepButton(string text, params GUILayoutOption[] options)
        {
            // Reserves the layout rect by hand, because the right-click test needs the rect before
            // the button is drawn.
            Rect box = GUILayoutUtility.GetRect(new GUIContent(text), GUI.skin.button, options);
            Event e = Event.current;
            if (e.button == 1 && box.Contains(e.mousePosition))
            {
                if (e.type == EventType.MouseDown)
                {
                    e.Use();
                    // Steps back on the right-button MouseDown, so the step happens on press
                    // rather than on release.
                    return -1;
                }
                if (e.type == EventType.MouseUp)
                {
                    // The matching MouseUp is used up too, so it does not act on a control.
                    e.Use();
                }
            }
            return GUI.Button(box, text) ? 1 : 0;
        }

        // The list value after stepping dir places; for an unknown value the
        // first step already lands on a known entry.
        private static string Step(string[] list, string cur, int dir)
        {
            int i = Array.IndexOf(list, cur);
            if (i < 0)
            {
                // Also catches null and values missing from the list, such as an empty string in a
                // list that does not hold one.
                return dir < 0 ? list[list.Length - 1] : list[0];
            }
            return list[((i + dir) % list.Length + list.Length) % list.Length];
        }

        // A caption and a step button cycling through the list: left click
        // next, right click previous.
        private static string Cycle(string caption, string value, string[] list)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(caption, GUILayout.Width(60f));
            // An empty value is shown as "any", which matches the empty first entry of most of the
            // test lists.
            string shown = string.IsNullOrEmpty(value) ? "any" : value;
            int dir = StepButton(shown);
            // An empty list leaves the value unchanged instead of indexing into it.
            if (dir != 0 && list.Length > 0)
            {
                value = Step(list, value, dir);
            }
            GUILayout.EndHorizontal();
            return value;
        }

        // The window body: tab buttons, the scrolling panel of the current tab
        // and the Close button. Changes that resize the window are applied on
        // the Layout event.
        private void DrawWindow(int id)
        {
            // Everything inside is guarded, so an exception in one panel is logged while
            // UpdateTypingLock and DragWindow still run.
            try
            {
                Settings s = host.settings;
                // IMGUI expects the same controls in the Layout pass and the Repaint pass of a
                // frame. Switching tabs or showing and hiding controls only here keeps both passes
                // identical.
                if (Event.current.type == EventType.Layout)
                {
                    if (pendingTab >= 0)
                    {
                        tab = pendingTab;
                        pendingTab = -1;
                        // Clears keyboard focus, so a text field on the old tab does not keep the
                        // typing lock.
                        GUI.FocusControl(null);
                    }
                    if (pendingModTools >= 0)
                    {
                        // 1 shows the modder tools and 0 hides them. The Mods panel sets the
                        // value, and it is applied here to avoid changing the controls mid-frame.
                        s.modTools = (pendingModTools == 1);
                        pendingModTools = -1;
                        host.settingsDirty = true;
                        pendingSave = true;
                    }
                    if (pendingPos != null)
                    {
                        // The subtitle position preset chosen on the Subtitles tab. Applying it
                        // can show or hide the custom X and Y rows.
                        s.subtitlePos = pendingPos;
                        pendingPos = null;
                        host.settingsDirty = true;
                        pendingSave = true;
                    }
                    if (pendingSignalMode != null)
                    {
                        // The signal mode chosen on the Advanced tab. Applying it can show or hide
                        // the fixed signal slider.
                        s.signalMode = pendingSignalMode;
                        pendingSignalMode = null;
                        host.settingsDirty = true;
                        pendingSave = true;
                    }
                }
                // Keeps tab a valid index into AllTabs and scrolls.
                if (tab >= AllTabs.Length)
                {
                    tab = 0;
                }
                // Four columns lay the eight tabs out in two rows. A new pick is stored in
                // pendingTab and applied at the next Layout event.
                int picked = GUILayout.SelectionGrid(tab, AllTabs, 4);
                if (picked != tab)
                {
                    pendingTab = picked;
                }
                GUILayout.Space(4f);
                // Each tab keeps its own scroll position. The height is at most 460 and otherwise
                // 60% of the screen: on a 720 pixel screen the panel is 432 high.
                scrolls[tab] = GUILayout.BeginScrollView(scrolls[tab], false, false,
                    GUIStyle.none, GUI.skin.verticalScrollbar,
                    GUILayout.Height(Math.Min(460f, Screen.height * 0.6f)));
                GUILayout.BeginVertical();
                switch (tab)
                {
                    case TabGeneral: DrawGeneral(s); break;
                    case TabSound: DrawSound(s); break;
                    case TabCrew: DrawCrew(s); break;
                    case TabProbes: DrawProbes(s); break;
                    case TabSubtitles: DrawSubtitles(s); break;
                    case TabMods: DrawMods(s); break;
                    case TabAdvanced: DrawAdvanced(s); break;
                    // Tab 7 and any other index draw the Debug panel.
                    default: DrawDebug(s); break;
                }
                GUILayout.EndVertical();
                GUILayout.EndScrollView();
                if (GUILayout.Button("Close"))
                {
                    if (button != null)
                    {
                        // Sets the launcher button to off. Passing true makes the launcher call
                        // its off callback, which is OnFalse, so the close path is the same as
                        // clicking the button.
                        button.SetFalse(true);
                    }
                    else
                    {
                        // Without a button, OnFalse is called directly to hide the window, free
                        // the locks and save.
                        OnFalse();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception("SettingsWindow", e);
            }
            UpdateTypingLock();
            // Called last so the controls above get their clicks before the rest of the window
            // becomes a drag handle.
            GUI.DragWindow();
        }

        // Locks the game's input while a text field of this window has the
        // keyboard focus.
        private void UpdateTypingLock()
        {
            string focused = GUI.GetNameOfFocusedControl();
            // The lock is wanted only while the window is visible and one of its two named fields
            // has focus.
            bool typing = visible && (focused == NameField || focused == NewNameField);
            if (typing == typingLock)
            {
                return;
            }
            try
            {
                if (typing)
                {
                    // Locks every control type while the player types, so letters do not also act
                    // as game keys.
                    InputLockManager.SetControlLock(ControlTypes.All, TypeLockId);
                }
                else
                {
                    InputLockManager.RemoveControlLock(TypeLockId);
                }
                // Updated only after the lock call succeeds, so a failure is retried on the next
                // pass.
                typingLock = typing;
            }
            catch (Exception e)
            {
                Log.Exception("SettingsWindow.TypingLock", e);
            }
        }

        void DrawGeneral(Settings s)
        {
            // The mute caption includes the hotkey text built in the constructor.
            s.enabled = Toggle(s.enabled, "Enabled");
            s.muted = Toggle(s.muted, muteLabel);

            Header("Chatter");
            s.radioEnabled = Toggle(s.radioEnabled, "Radio with Mission Control");
            s.intercomEnabled = Toggle(s.intercomEnabled, "Intercom between kerbals");
            s.beepsEnabled = Toggle(s.beepsEnabled, "Telemetry beeps");
            s.warpChatter = Toggle(s.warpChatter,
                "Chatter during time warp");
            Hint("Calm talk goes on in time warp. Events wait until the warp ends. " +
                "With the runtime voice Mission Control also talks about the warp.");
            // The warp sliders are drawn only while warp chatter is on. The values stay in the
            // settings when the sliders are hidden.
            if (s.warpChatter)
            {
                // Rounded to steps of 0.05: a slider value of 1.23 gives round(24.6) = 25, which
                // is stored as 1.25.
                s.tuning.warpRateGain = Mathf.Round(Slider("Warp: more talk per 10x",
                    s.tuning.warpRateGain, 0f, 2f, "0.00") * 20f) / 20f;
                // Rounded to steps of 0.01 within 0 to 0.2.
                s.tuning.warpPitchGain = Mathf.Round(Slider("Warp: faster voices per 10x",
                    s.tuning.warpPitchGain, 0f, 0.2f, "0.00") * 100f) / 100f;
                Hint("The faster the warp, the more the crew talks and the " +
                    "faster they sound. 0 turns it off.");
            }
            s.evaGroup = Toggle(s.evaGroup,
                "Nearby kerbals join the radio (EVA, other ships)");
            Hint("On EVA, other kerbals on EVA within 150 m talk with Mission Control too. " +
                "Kerbals in other vessels within 2.3 km (a kerbal outside, a lander) " +
                "talk with the crew over the radio, also without a link to Mission Control.");
            // Radio amount runs from 0.25x to 4x in steps of 0.05. The printed value is the value
            // before rounding.
            s.rateMultiplier = Mathf.Round(Row("Radio amount", s.rateMultiplier,
                0.25f, 4f, s.rateMultiplier, "0.0#'x'") * 20f) / 20f;
            Hint("How often the crew and Mission Control talk. 2x is twice as often.");
            Tuning tn = s.tuning;
            // One slider sets both ends of the check-in wait.
            float mcGap = Mathf.Round(Row("MC check-in gap", tn.stationMcMin,
                15f, 180f, tn.stationMcMin, "0' s'"));
            // Also true when min and max differ from each other, as when a config sets them apart.
            // In that case both are set to the same value.
            if (mcGap != tn.stationMcMin || mcGap != tn.stationMcMax)
            {
                tn.stationMcMin = tn.stationMcMax = mcGap;
                host.settingsDirty = true;
                if (host.director != null)
                {
                    // Restart the running wait so the new gap takes effect now.
                    host.director.ResetStationCheckTimer();
                }
            }
            Hint("Time between Mission Control check-ins at stations and bases. " +
                "The new wait starts when you change this.");
            float gap = Row("Intercom gap", tn.intercomInterval,
                30f, 900f, tn.intercomInterval / 60f, "0.#' min'");
            // Rounded to 10 seconds. Example: a slider value of 347 s is stored as 350 s, while
            // the label prints 347 / 60 as "5.8 min".
            tn.intercomInterval = Mathf.Round(gap / 10f) * 10f;
            Hint("Average time between two crew chats on a calm flight. Stress makes it shorter.");

            Header("Launch countdown");
            // Start/Stop, the hotkey and its Change button in one row.
            GUILayout.BeginHorizontal();
            // A countdown can start only while the active vessel is prelaunch. Stop stays
            // clickable whenever a countdown runs.
            bool grounded = FlightGlobals.ActiveVessel != null &&
                            FlightGlobals.ActiveVessel.situation == Vessel.Situations.PRELAUNCH;
            bool running = host.countdown != null && host.countdown.Running;
            GUI.enabled = host.countdown != null && (running || grounded);
            if (GUILayout.Button(running ? "Stop" : "Start", GUILayout.Width(70f)))
            {
                if (running)
                {
                    host.countdown.Stop();
                }
                else
                {
                    host.countdown.Start(FlightGlobals.ActiveVessel);
                }
            }
            // Turns GUI.enabled back on, so the controls that follow are not greyed out.
            GUI.enabled = true;
            GUILayout.Label(capturing ? "Press a key" : "Key: " + host.CountdownKeyText);
            if (GUILayout.Button(capturing ? "Cancel" : "Change", GUILayout.Width(70f)))
            {
                // The same button starts and cancels the capture. CaptureKey clears capturing once
                // a key is bound.
                capturing = !capturing;
            }
            GUILayout.EndHorizontal();
            // The counting direction in its own row.
            GUILayout.BeginHorizontal();
            GUILayout.Label("Count", GUILayout.Width(60f));
            // Index 1 stands for counting down, to match the order of CountDirections.
            int pickedDir = Choice(s.countdownDown ? 1 : 0, CountDirections);
            GUILayout.EndHorizontal();
            // Compared as booleans, so a click on the option already picked changes nothing.
            if ((pickedDir == 1) != s.countdownDown)
            {
                s.countdownDown = pickedDir == 1;
                host.settingsDirty = true;
                pendingSave = true;
            }
            Hint("Up: 1 to 10, the Veldalix way. Down: from 10 to 1, like a real launch. Both end with liftoff.");
            s.countdownAutoStage = Toggle(s.countdownAutoStage, "Stage on liftoff");
        }

        void DrawSound(Settings s)
        {
            // Master and blackout static pass max 1, so they run from 0 to 100%. The other volumes
            // use the default max of 2.
            s.masterVolume = Volume("Master", s.masterVolume, 1f);
            s.controlVolume = Volume("Mission Control", s.controlVolume);
            s.crewVolume = Volume("Crew", s.crewVolume);
            s.intercomVolume = Volume("Intercom", s.intercomVolume);
            s.calloutVolume = Volume("Callouts", s.calloutVolume);
            s.beepVolume = Volume("Probe beeps", s.beepVolume);
            s.sfxVolume = Volume("Sound effects", s.sfxVolume);
            s.blackoutStaticVolume = Volume("Blackout static",
                s.blackoutStaticVolume, 1f);
            s.evaRadioVolume = Volume("EVA radio", s.evaRadioVolume);
            Hint("Master and blackout static run from silent to 100%. Other " +
                "volume sliders can boost above their old maximum.");

            Header("Crew voice mixer");
            Tuning vt = s.tuning;
            // The gender pitches run from 0.8x to 1.3x, rounded to 0.01.
            vt.genderPitchMale = Mathf.Round(Row("Male pitch", vt.genderPitchMale,
                0.8f, 1.3f, vt.genderPitchMale, "0.00'x'") * 100f) / 100f;
            vt.genderPitchFemale = Mathf.Round(Row("Female pitch", vt.genderPitchFemale,
                0.8f, 1.3f, vt.genderPitchFemale, "0.00'x'") * 100f) / 100f;
            Hint("Each Kerbal keeps their own voice. Male and female pitches " +
                "have separate starting points.");
            vt.crewPlaybackSpeed = Mathf.Round(Row("Playback speed", vt.crewPlaybackSpeed,
                0.75f, 1.25f, vt.crewPlaybackSpeed, "0.00'x'") * 100f) / 100f;
            Hint("Changes speaking speed and pitch together. Use the pitch sliders " +
                "to balance the result.");
            vt.crewStressSemitones = Mathf.Round(Row("Stress pitch", vt.crewStressSemitones,
                0f, 6f, vt.crewStressSemitones, "0.0' st'") * 10f) / 10f;
            vt.crewPitchMax = Mathf.Round(Row("Pitch ceiling", vt.crewPitchMax,
                1.12f, 1.6f, vt.crewPitchMax, "0.00'x'") * 100f) / 100f;
            Hint("Stress pitch raises a voice under stress, up to the pitch ceiling. " +
                "The gender sliders and the speed come on top.");
            // Rounded to 100 Hz. Example: 4567 Hz gives round(45.67) = 46, which is stored as 4600
            // Hz.
            vt.crewLpCalm = Mathf.Round(Row("Radio brightness", vt.crewLpCalm,
                1800f, 8000f, vt.crewLpCalm, "0' Hz'") / 100f) * 100f;
            // The slider runs from 0 to 2 and prints the value times 100, so 1.5 shows as 150%.
            // The stored value is rounded to 0.05.
            vt.crewGritMix = Mathf.Round(Row("Stress grit", vt.crewGritMix,
                0f, 2f, vt.crewGritMix * 100f, "0'%'") * 20f) / 20f;
            vt.crewWobbleMix = Mathf.Round(Row("Voice wobble", vt.crewWobbleMix,
                0f, 2f, vt.crewWobbleMix * 100f, "0'%'") * 20f) / 20f;
            s.voiceCompressor = Toggle(s.voiceCompressor, "Voice compression");
            // Rounded to whole decibels from 0 to 12.
            s.voiceBoostDb = Mathf.Round(Row("Voice boost", s.voiceBoostDb,
                0f, 12f, s.voiceBoostDb, "0' dB'"));
            Hint("Grit and wobble follow stress and G forces. Compression evens out loud and quiet speech.");

            Header("Effects");
            // Radio static uses the Volume scale with max 2, so the label prints half the value as
            // a percentage.
            s.radioStatic = Volume("Radio static", s.radioStatic);
            Hint("Volume of all radio hiss, bursts and crackle, for the crew and " +
                "Mission Control. 0% silences it.");
            s.intercomRadioFx = Toggle(s.intercomRadioFx,
                "Radio sound effects on the intercom");
            Hint("Crew-to-crew chats sound like the radio instead of a voice in the cabin.");
            s.rogerBeep = Toggle(s.rogerBeep, "Roger beep");
            s.masterAlarm = Toggle(s.masterAlarm, "Master alarm at very high stress");
            s.dockingSfx = Toggle(s.dockingSfx, "Airlock sounds on dock and undock");
            s.soiSfx = Toggle(s.soiSfx, "Ping when entering a new sphere of influence");
            s.hatchSfx = Toggle(s.hatchSfx, "Hatch sounds on EVA exit and boarding");
            s.flagSfx = Toggle(s.flagSfx, "Sound when a flag is planted");
            s.jetpackSfx = Toggle(s.jetpackSfx, "Sound when the EVA jetpack is switched on or off");
            s.thudSfx = Toggle(s.thudSfx, "Thud when a kerbal lands hard or falls on EVA");
            s.footstepSfx = Toggle(s.footstepSfx, "Footsteps on EVA");
            s.jetpackLoopSfx = Toggle(s.jetpackLoopSfx, "Thruster hiss while the EVA jetpack is firing");
            s.evaBreathing = Toggle(s.evaBreathing, "Helmet breathing on EVA");
            s.cabinSfx = Toggle(s.cabinSfx, "Cabin sound in IVA");
            Hint("Fans and hum in IVA, with a cabin rattle while the engines thrust. " +
                "When the batteries run flat the fans power down.");
            Header("Sound effect volumes");
            s.hatchVolume = Volume("Hatch", s.hatchVolume);
            s.dockingVolume = Volume("Airlock (dock and undock)", s.dockingVolume);
            s.jetpackVolume = Volume("Jetpack (switch and thrusters)", s.jetpackVolume);
            s.breathVolume = Volume("Helmet breathing", s.breathVolume);
            s.cabinVolume = Volume("Cabin fan noise (IVA)", s.cabinVolume);
            s.cabinThrustVolume = Volume("Cabin thrust noise (IVA)", s.cabinThrustVolume);
            s.cabinSeparationVolume = Volume("Cabin separation noise (IVA)", s.cabinSeparationVolume);
            s.thudVolume = Volume("Ground thud (EVA)", s.thudVolume);
            s.footstepVolume = Volume("Footsteps (EVA)", s.footstepVolume);
            Hint("80% is the normal loudness. Above 80% the effect is boosted, and " +
                "loud hits can distort a little.");
        }

        void DrawCrew(Settings s)
        {
            Header("Radio");
            s.throttleCallouts = Toggle(s.throttleCallouts, "Throttle callouts");
            s.planChatter = Toggle(s.planChatter, "Maneuver node talk");
            s.lightDelay = Toggle(s.lightDelay, "Light delay");
            // The delay slider shows only while light delay is on, and it stores the value without
            // rounding.
            if (s.lightDelay)
            {
                Tuning ld = s.tuning;
                ld.lightDelayMax = Row("Longest light delay", ld.lightDelayMax,
                    1f, 30f, ld.lightDelayMax, "0' s'");
                Hint("Far from Kerbin, Mission Control answers later. The longest wait is near the outer planets, " +
                    "Duna gets about 80% of it and the Mun under 10%. You hear a faint hiss while the call travels, " +
                    "and far out the talk keeps to shorter exchanges.");
            }
            else
            {
                Hint("Off: Mission Control answers right away, wherever you are.");
            }

            Header("Runtime voice");
            // Set on every pass that draws this panel.
            s.runtimeVoice = true;
            // A null result means nothing is missing. Otherwise the returned text is shown as the
            // reason.
            string why = RuntimeVoice.Missing("mc");
            Hint(why == null
                ? "All dialogue is spoken at runtime. Piper and the bundled " +
                  "voices are required (Windows or Linux)."
                : "Not available: " + why);
            s.runtimeReports = Toggle(s.runtimeReports, "Mission Control reports with numbers");
            Hint("Now and then: orbit, altitude, speed, fuel or the mission day, read out with the real values.");
            s.runtimeScience = Toggle(s.runtimeScience,
                "Science points and contract funds");
            Hint("After a science reaction or a finished contract, Mission Control says the numbers.");

            Header("Action group voicelines");
            s.actionVoicelines = Toggle(s.actionVoicelines,
                "A voiceline when an action group fires");
            Hint("Abort, Gear, Lights, Brakes, RCS, SAS and Custom 1 to 10. Set the lines of a " +
                "craft up in the VAB or SPH, with the Veldalix button there.");
            s.actionVoiceDefaults = Toggle(s.actionVoiceDefaults,
                "Built-in lines on craft without their own");
            Hint("A craft you never set up calls out Abort, Gear and Lights with the built-in lines.");
            // Stored without rounding, from 1 to 30 seconds.
            s.actionVoiceCooldown = Row("Quiet time per action group", s.actionVoiceCooldown,
                1f, 30f, s.actionVoiceCooldown, "0.0' s'");

            Header("Mission Control reacts to");
            s.eventSoi = Toggle(s.eventSoi, "A new sphere of influence");
            s.eventScience = Toggle(s.eventScience, "Science");
            s.eventPartLoss = Toggle(s.eventPartLoss, "Lost parts");
            s.eventPower = Toggle(s.eventPower, "Low power");
            s.eventSignal = Toggle(s.eventSignal, "Lost and regained signal");
            s.eventCrewLoss = Toggle(s.eventCrewLoss, "A lost kerbal");
            s.eventVesselLoss = Toggle(s.eventVesselLoss, "A crashed probe");

            Header("Kerbals");
            s.personalityEffects = Toggle(s.personalityEffects, "Personality");
            s.faceExpressions = Toggle(s.faceExpressions, "Facial expressions");
            s.headTurn = Toggle(s.headTurn, "Turn to the speaker");

            Header("EVA");
            s.evaRadio = Toggle(s.evaRadio, "Suit radio");
            s.evaRelay = Toggle(s.evaRelay, "Relay through a nearby ship");
        }

        void DrawProbes(Settings s)
        {
            Tuning tn = s.tuning;
            s.probeMode = Toggle(s.probeMode, "Probe mode");
            s.probePetTalk = Toggle(s.probePetTalk, "Mission Control talks to the probe");
            s.probeHail = Toggle(s.probeHail, "Probe calls Mission Control");
            s.probeSleep = Toggle(s.probeSleep, "Sleepy on low power");
            // Slider in seconds from 60 to 600, printed in minutes and stored rounded to 10
            // seconds, as for the intercom gap.
            float hailGap = Row("Call gap", tn.hailInterval, 60f, 600f,
                tn.hailInterval / 60f, "0.#' min'");
            tn.hailInterval = Mathf.Round(hailGap / 10f) * 10f;
            Hint("Average time between two calls from the probe to Mission Control.");

            Header("Reactions");
            s.probeCallouts = Toggle(s.probeCallouts, "Staging, chutes and throttle");
            s.probePlanTalk = Toggle(s.probePlanTalk, "Maneuver nodes");
            s.probeStressTalk = Toggle(s.probeStressTalk, "Stress");
            s.probeMilestones = Toggle(s.probeMilestones, "Milestones");
            s.probeRover = Toggle(s.probeRover, "Rover driving");
            s.probeTransmit = Toggle(s.probeTransmit, "Sending science");
            s.probeSayAgain = Toggle(s.probeSayAgain, "\"Say again?\" on a weak signal");

            Header("With crew aboard");
            s.probeCrewChats = Toggle(s.probeCrewChats, "Probe talks with the crew");
            Hint("A crewed vessel with a probe core: the probe beeps in the " +
                "cabin and the crew answers. Uses the intercom, so the " +
                "intercom must be on.");

            // The voice editor sits at the end of the Probes panel.
            DrawProbeVoice(s);
        }

        // The voice of the probe core part of the active vessel: pick, name,
        // sound shape, preview, a copy for this part only, and reset.
        private void DrawProbeVoice(Settings s)
        {
            Header("Voice");
            // has requires both a voice and a part name. Every edit below also checks has, because
            // a disabled control can still return a value.
            ProbeVoiceSpec voice = host.probeVoice;
            string part = host.probeVoicePart;
            bool has = voice != null && !string.IsNullOrEmpty(part);
            ProbeVoiceRegistry voices = host.probeVoices;
            string info = has
                ? PartTitle(part) + ": voice " + voice.Name + " (" +
                  WhyText(host.probeVoiceWhy, voices.SourceOf(voice.Name)) + ")"
                : "No probe core on this vessel.";
            // When the player picked the voice, the voice the part would have had by default is
            // shown as well.
            if (has && host.probeVoiceWhy == ProbeVoicePick.Why.Player &&
                host.probeDefaultVoice != null)
            {
                info += ". Default: " + host.probeDefaultVoice + " (" +
                    WhyText(host.probeDefaultWhy, voices.SourceOf(host.probeDefaultVoice)) + ")";
            }
            GUILayout.Label(info);
            GUI.enabled = has;
            GUILayout.BeginHorizontal();
            GUILayout.Label("Voice", GUILayout.Width(60f));
            // The arrows move through the registry's voices relative to the current one and give
            // the part the result.
            if (GUILayout.Button("<", GUILayout.Width(26f)) && has)
            {
                AssignVoice(s, part, voices.Cycle(voice.Name, -1));
            }
            GUILayout.Label(has ? voice.Name : "-", valueStyle);
            if (GUILayout.Button(">", GUILayout.Width(26f)) && has)
            {
                AssignVoice(s, part, voices.Cycle(voice.Name, 1));
            }
            // True only when the player set an entry for this part, stored under its normalised
            // name. Only then is Default enabled.
            bool picked = has && s.probeParts.ContainsKey(ProbeCores.Normalise(part));
            GUI.enabled = picked;
            if (GUILayout.Button("Default", GUILayout.Width(64f)) && picked)
            {
                AssignVoice(s, part, null);
            }
            // Re-enables the controls that follow for any vessel with a probe core.
            GUI.enabled = has;
            GUILayout.EndHorizontal();
            Hint("The voice for every probe core of this part. Default: the voice the part or its mod gives it.");

            GUILayout.BeginHorizontal();
            GUILayout.Label("Name", GUILayout.Width(60f));
            // The name set here is one of the two that UpdateTypingLock checks for.
            GUI.SetNextControlName(NameField);
            bool partNamed = has && !string.IsNullOrEmpty(host.probeModuleName);
            string shownName;
            if (!has)
            {
                shownName = string.Empty;
            }
            else if (partNamed || host.probeVoiceWhy == ProbeVoicePick.Why.Generic)
            {
                shownName = host.ProbeDisplayName;
            }
            else
            {
                shownName = voice.DisplayName ?? string.Empty;
            }
            // Read-only when the part sets its own name. The text field is limited to 32
            // characters.
            GUI.enabled = has && !partNamed;
            string typedName = GUILayout.TextField(shownName, 32);
            GUI.enabled = has;
            GUILayout.EndHorizontal();
            // A change goes through EditVoice, so typing into a shared voice first makes an
            // editable copy in the settings.
            if (has && !partNamed && typedName != shownName)
            {
                EditVoice(s).DisplayName = typedName;
            }
            Hint(partNamed
                ? "The name in the subtitles. This part sets its own name."
                : "The name in the subtitles. Empty: the name of the part.");

            // 940 Hz is shown only when there is no voice. It is never stored, because the edit
            // below needs has.
            float hz = has ? (float)voice.BaseHz : 940f;
            float nextHz = Row("Pitch", hz, 200f, 3000f, Mathf.Round(hz), "0' Hz'");
            // Written only when the slider moved, so merely showing a voice never copies it. Pitch
            // is rounded to 10 Hz.
            if (has && nextHz != hz)
            {
                EditVoice(s).BaseHz = Mathf.Round(nextHz / 10f) * 10f;
            }
            float glide = has ? (float)voice.Glide : 0f;
            // Glide, vibrato and grit show the 0 to 1 value as a percentage and are stored in
            // steps of 0.05.
            float nextGlide = Row("Glide", glide, 0f, 1f, Mathf.Round(glide * 100f), "0'%'");
            if (has && nextGlide != glide)
            {
                EditVoice(s).Glide = Mathf.Round(nextGlide * 20f) / 20f;
            }
            float speed = has ? (float)voice.Speed : 1f;
            // Speed and note jumps print a multiplier and are stored rounded to 0.05: a value of
            // 1.37 becomes 1.35.
            float nextSpeed = Row("Speed", speed, 0.5f, 2f, speed, "0.0#'x'");
            if (has && nextSpeed != speed)
            {
                EditVoice(s).Speed = Mathf.Round(nextSpeed * 20f) / 20f;
            }
            float spread = has ? (float)voice.Spread : 1f;
            float nextSpread = Row("Note jumps", spread, 0.25f, 2f, spread, "0.0#'x'");
            if (has && nextSpread != spread)
            {
                EditVoice(s).Spread = Mathf.Round(nextSpread * 20f) / 20f;
            }
            float vibrato = has ? (float)voice.Vibrato : 0f;
            float nextVibrato = Row("Vibrato", vibrato, 0f, 1f, Mathf.Round(vibrato * 100f), "0'%'");
            if (has && nextVibrato != vibrato)
            {
                EditVoice(s).Vibrato = Mathf.Round(nextVibrato * 20f) / 20f;
            }
            float buzz = has ? (float)voice.Buzz : 0f;
            float nextBuzz = Row("Grit", buzz, 0f, 1f, Mathf.Round(buzz * 100f), "0'%'");
            if (has && nextBuzz != buzz)
            {
                EditVoice(s).Buzz = Mathf.Round(nextBuzz * 20f) / 20f;
            }
            Hint("Speed: how fast the notes go. Note jumps: how far the pitch jumps between notes. " +
                "Vibrato: a wobble on every note. Grit: a rough, buzzing edge.");

            GUILayout.BeginHorizontal();
            GUILayout.Label("Wave", GUILayout.Width(60f));
            // Wave and Rhythm cycle through the ProbeVoiceSpec lists with left and right clicks.
            int waveDir = StepButton(has ? voice.Wave : "-");
            if (waveDir != 0 && has)
            {
                EditVoice(s).Wave = Step(ProbeVoiceSpec.Waves, voice.Wave, waveDir);
            }
            GUILayout.Label("Rhythm", GUILayout.Width(ValueWidth));
            int rhythmDir = StepButton(has ? voice.Rhythm : "-");
            if (rhythmDir != 0 && has)
            {
                EditVoice(s).Rhythm = Step(ProbeVoiceSpec.Rhythms, voice.Rhythm, rhythmDir);
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Lines of", GUILayout.Width(60f));
            // The button shows the display name and the key of the phrase table source, and steps
            // through ProbeCores.LinesKeys.
            int linesDir = StepButton(has
                ? ProbeCores.DisplayName(voice.Lines) + " (" + voice.Lines + ")"
                : "-");
            if (linesDir != 0 && has)
            {
                EditVoice(s).Lines = Step(ProbeCores.LinesKeys(), voice.Lines, linesDir);
            }
            GUILayout.EndHorizontal();
            Hint("Wave and rhythm shape the sound, glide slides from note to note. " +
                "Lines of: whose phrase table lines the probe gets.");
            // Moods from a config are listed by key. Without them the stock mood patterns are
            // used.
            GUILayout.Label(has && voice.Moods.Count > 0
                ? "Own moods (from a config): " +
                  string.Join(", ", new List<string>(voice.Moods.Keys).ToArray())
                : "Moods: stock patterns");

            GUILayout.BeginHorizontal();
            int moodCount = ProbeCores.Moods.Length;
            // previewMood is kept within 0 and moodCount - 1 by the double modulo. The modulo when
            // reading adds a second guard on the index.
            int moodDir = StepButton(ProbeCores.Moods[previewMood % moodCount]);
            if (moodDir != 0)
            {
                previewMood = ((previewMood + moodDir) % moodCount + moodCount) % moodCount;
            }
            // The preview needs a voice and a director. Its result or error text goes to the
            // status line.
            if (GUILayout.Button("Play", GUILayout.Width(60f)) && has && host.director != null)
            {
                try
                {
                    voiceStatus = host.director.PreviewProbeVoice(voice,
                        ProbeCores.Moods[previewMood % moodCount]);
                }
                catch (Exception e)
                {
                    voiceStatus = "error: " + e.Message;
                    Log.Exception("PreviewProbeVoice", e);
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUI.SetNextControlName(NewNameField);
            // The name set here is the second one UpdateTypingLock checks. A null name is shown as
            // empty.
            newVoiceName = GUILayout.TextField(newVoiceName ?? string.Empty, 32);
            if (GUILayout.Button("New voice", GUILayout.Width(80f)) && has)
            {
                // The key comes from the typed name, or from the part title when the typed name
                // gives an empty key. When it is still empty or already taken, FreeName picks an
                // unused name from "custom" or the key plus "_".
                string key = VoiceKey(newVoiceName);
                if (key.Length == 0)
                {
                    key = VoiceKey(PartTitle(part));
                }
                if (key.Length == 0 || voices.Get(key) != null)
                {
                    key = voices.FreeName(key.Length == 0 ? "custom" : key + "_");
                }
                // The copy takes the current voice's sound settings under the new key.
                ProbeVoiceSpec copy = voice.Clone(key);
                string typed = (newVoiceName ?? string.Empty).Trim();
                copy.DisplayName = typed.Length > 0 ? typed : PartTitle(part);
                // Added to the settings list and then loaded into the registry, before the part is
                // pointed at it.
                s.probeVoices.Add(copy);
                host.RebuildProbeVoices();
                AssignVoice(s, part, copy.Name);
                voiceStatus = "Made " + copy.Name + " (\"" + copy.DisplayName + "\") for this part";
                // Clears the field and its focus, so the typing lock is released after the voice
                // is made.
                newVoiceName = string.Empty;
                GUI.FocusControl(null);
            }
            GUILayout.EndHorizontal();
            Hint("Type a name and press New voice for a copy of this voice that only this part uses. " +
                "Without a name it is named after the part.");

            GUILayout.BeginHorizontal();
            // True only when the settings hold their own copy of this voice. Only then can it be
            // reset.
            bool changed = has && s.SettingsVoice(voice.Name) != null;
            GUI.enabled = changed;
            // A voice that is not stock and not from a config exists only in the settings.
            // Removing it deletes the voice, so the button is labelled Delete.
            bool deletable = changed && !voices.IsStockName(voice.Name) && !ConfigHas(voice.Name);
            if (GUILayout.Button(deletable ? "Delete voice" : "Reset voice") && changed)
            {
                ResetVoice(s, voice.Name);
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Label(string.IsNullOrEmpty(voiceStatus) ? " " : voiceStatus);
            Hint("A change to a stock or mod voice is saved in your settings and changes every probe " +
                "with that voice. New voice makes a copy for this part only. Reset voice brings back the original.");
        }

        private static string PartTitle(string partName)
        {
            return VeldalixAddon.PartTitle(partName);
        }

        // A voice name from typed text: lower case letters and digits, with
        // spaces, dashes and underscores as one underscore, at most 24 characters.
        private static string VoiceKey(string typed)
        {
            StringBuilder key = new StringBuilder();
            string text = (typed ?? string.Empty).Trim().ToLowerInvariant();
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
                {
                    key.Append(ch);
                }
                else if (ch == ' ' || ch == '_' || ch == '-')
                {
                    if (key.Length > 0 && key[key.Length - 1] != '_')
                    {
                        key.Append('_');
                    }
                }
                // Checked after each character, so the key never has more than 24 characters
                // before the final trim.
                if (key.Length >= 24)
                {
                    break;
                }
            }
            return key.ToString().Trim('_');
        }

        // Why a part has its voice, and where that voice comes from.
        private static string WhyText(ProbeVoicePick.Why why, ProbeVoiceSource src)
        {
            string text;
            switch (why)
            {
                case ProbeVoicePick.Why.Player: text = "your pick"; break;
                case ProbeVoicePick.Why.Module: text = "from the part"; break;
                case ProbeVoicePick.Why.StockPart: text = "stock"; break;
                // Generic and any other pick reason fall back to this text.
                default: text = "unknown core, generic"; break;
            }
            // The source adds a suffix: ", changed" for a settings copy, ", mod voice" for one
            // from a config, and nothing otherwise.
            if (src == ProbeVoiceSource.Settings)
            {
                text += ", changed";
            }
            else if (src == ProbeVoiceSource.Config)
            {
                text += ", mod voice";
            }
            return text;
        }

        /// <summary>
        /// Linear search of the host's config voices for an exact name match.
        /// </summary>
        private bool ConfigHas(string name)
        {
            foreach (ProbeVoiceSpec v in host.ConfigVoices)
            {
                if (v.Name == name)
                {
                    return true;
                }
            }
            return false;
        }

        // Gives the part a voice; null brings back its default.
        private void AssignVoice(Settings s, string part, string voice)
        {
            // Keys are normalised, so the same part reached under a different raw name maps to the
            // same entry.
            string key = ProbeCores.Normalise(part);
            if (voice == null)
            {
                s.probeParts.Remove(key);
            }
            else
            {
                s.probeParts[key] = voice;
            }
            // The host picks the voice for the active part again, so the panel shows the change on
            // the next pass.
            host.RefreshProbeVoice();
            host.settingsDirty = true;
            pendingSave = true;
            voiceStatus = voice == null ? "Default voice for this part" : "Voice " + voice + " for this part";
        }

        // The voice to change: a generic core first gets its own copy named
        // after the part; a stock or mod voice gets an overriding copy in the
        // settings.
        private ProbeVoiceSpec EditVoice(Settings s)
        {
            ProbeVoiceSpec voice = host.probeVoice;
            // A generic core's voice is shared, so the first edit clones it under a key from the
            // part title and points the part at that copy. The Why is then set to Player, so the
            // next edit takes the branch below and finds the copy in the settings.
            if (host.probeVoiceWhy == ProbeVoicePick.Why.Generic &&
                !string.IsNullOrEmpty(host.probeVoicePart))
            {
                string title = PartTitle(host.probeVoicePart);
                string key = VoiceKey(title);
                // Same naming rule as New voice: when the title gives no key or the key is taken,
                // FreeName makes a unique one.
                if (key.Length == 0 || host.probeVoices.Get(key) != null)
                {
                    key = host.probeVoices.FreeName(key.Length == 0 ? "custom" : key + "_");
                }
                ProbeVoiceSpec copy = voice.Clone(key);
                copy.DisplayName = title;
                s.probeVoices.Add(copy);
                host.RebuildProbeVoices();
                AssignVoice(s, host.probeVoicePart, key);
                host.probeVoice = copy;
                host.probeVoiceWhy = ProbeVoicePick.Why.Player;
                voiceStatus = "Made " + key + " for this part";
                return copy;
            }
            // Looks for a copy of this voice already in the settings. When none exists, a clone
            // with the same name is added and the registry is rebuilt.
            ProbeVoiceSpec own = s.SettingsVoice(voice.Name);
            if (own == null)
            {
                own = voice.Clone(voice.Name);
                s.probeVoices.Add(own);
                host.RebuildProbeVoices();
                host.probeVoice = own;
            }
            // Every call marks the settings dirty and asks for a save, even when the caller then
            // writes an unchanged value.
            host.settingsDirty = true;
            pendingSave = true;
            return own;
        }

        // Drops the settings copy of a voice. A voice that no longer exists
        // afterwards is deleted, and the parts that used it go back to default.
        private void ResetVoice(Settings s, string name)
        {
            // Removes every settings entry with this name.
            s.probeVoices.RemoveAll(x => x.Name == name);
            host.RebuildProbeVoices();
            // After the rebuild, a name that resolves to nothing existed only in the settings, so
            // it has been deleted.
            if (host.probeVoices.Get(name) == null)
            {
                // The keys are collected first, because a Dictionary cannot be changed while it is
                // being enumerated.
                List<string> parts = new List<string>();
                foreach (KeyValuePair<string, string> p in s.probeParts)
                {
                    if (p.Value == name)
                    {
                        parts.Add(p.Key);
                    }
                }
                foreach (string p in parts)
                {
                    s.probeParts.Remove(p);
                }
                voiceStatus = "Deleted " + name;
            }
            else
            {
                voiceStatus = "Reset " + name;
            }
            host.RefreshProbeVoice();
            host.settingsDirty = true;
            pendingSave = true;
        }

        /// <summary>
        /// Set by toggles and voice edits, and turned into a save by Draw after the window function
        /// returns.
        /// </summary>
        private bool pendingSave;
        private GUIStyle headerStyle;
        private GUIStyle valueStyle;
        private GUIStyle hintStyle;
        /// <summary>
        /// These indices follow the order of AllTabs and choose the panel in DrawWindow's switch.
        /// </summary>
        private const int TabGeneral = 0;
        private const int TabSound = 1;
        private const int TabCrew = 2;
        private const int TabProbes = 3;
        private const int TabSubtitles = 4;
        private const int TabMods = 5;
        private const int TabAdvanced = 6;
        private const int TabDebug = 7;
        private int tab;

        void DrawSubtitles(Settings s)
        {
            s.subtitles = Toggle(s.subtitles, "Show subtitles");
            // Greys out the rest of the panel while subtitles are off. It is set back to true at
            // the end.
            GUI.enabled = s.subtitles;
            s.subtitleSpeaker = Toggle(s.subtitleSpeaker, "Speaker name");
            s.subtitleColors = Toggle(s.subtitleColors, "Colour per speaker");
            // The picked position preset is applied on the next Layout event.
            GUILayout.BeginHorizontal();
            GUILayout.Label("Position", GUILayout.Width(NameWidth));
            // Shows the pending preset when there is one, so several clicks within a frame keep
            // stepping from the latest choice.
            int dir = StepButton(
                SubtitleLayout.PresetCaption(pendingPos ?? s.subtitlePos));
            if (dir != 0)
            {
                pendingPos = SubtitleLayout.StepPreset(pendingPos ?? s.subtitlePos, dir);
            }
            GUILayout.EndHorizontal();
            // The X and Y sliders follow the applied position and change only at the Layout event,
            // which keeps the rows stable within a frame.
            if (s.subtitlePos == "custom")
            {
                s.subtitleX = Mathf.Round(Row("Horizontal", s.subtitleX, 0f, 1f,
                    Mathf.Round(s.subtitleX * 100f), "0'%'") * 100f) / 100f;
                s.subtitleY = Mathf.Round(Row("Vertical", s.subtitleY, 0f, 1f,
                    Mathf.Round(s.subtitleY * 100f), "0'%'") * 100f) / 100f;
            }
            // Size and width are stored in steps of 0.05 and printed as percentages: 1.23 becomes
            // 1.25, shown as 125%.
            s.subtitleSize = Mathf.Round(Row("Text size", s.subtitleSize, 0.7f, 1.6f,
                Mathf.Round(s.subtitleSize * 100f), "0'%'") * 20f) / 20f;
            s.subtitleWidth = Mathf.Round(Row("Width", s.subtitleWidth, 0.5f, 1.6f,
                Mathf.Round(s.subtitleWidth * 100f), "0'%'") * 20f) / 20f;
            Hint("Width of the subtitle box. It never covers the navball, the portraits or the staging list, " +
                "so it can stop growing.");
            s.subtitleOpacity = Mathf.Round(Row("Background", s.subtitleOpacity, 0f, 1f,
                Mathf.Round(s.subtitleOpacity * 100f), "0'%'") * 20f) / 20f;
            // Math.Round rounds halves to the even number, so 2.5 gives 2. The clamp keeps the
            // count between 1 and 4.
            int entries = (int)Math.Round(Row("Lines", s.subtitleMaxEntries,
                1f, 4f, Mathf.Round(s.subtitleMaxEntries), "0"));
            if (entries < 1) entries = 1;
            if (entries > 4) entries = 4;
            s.subtitleMaxEntries = entries;
            // Rounded to tenths of a second from 0 to 10.
            s.subtitleHold = Mathf.Round(Row("Stay on screen", s.subtitleHold,
                0f, 10f, s.subtitleHold, "0.0' s'") * 10f) / 10f;
            Hint("Background: how dark the box behind the text is. Lines: how many " +
                "subtitles show at once. Stay on screen: how long a subtitle " +
                "stays after its line is spoken.");
            GUILayout.Space(6f);
            if (GUILayout.Button("Preview"))
            {
                if (host.subtitles != null)
                {
                    // Points the subtitles at these settings before the test line, so the preview
                    // uses the current values.
                    host.subtitles.settings = s;
                    host.subtitles.ShowTest(FirstCrewName());
                }
            }
            GUI.enabled = true;
        }

        void DrawAdvanced(Settings s)
        {
            Tuning tn = s.tuning;
            ChatterDirector d = host.director;
            Header("Sound");
            s.landingTones = Toggle(s.landingTones, "Landing and splashdown tones");
            s.stageTone = Toggle(s.stageTone, "Stage tone");
            // Uses the Volume scale with max 2.
            s.weakSignalVolume = Volume("Weak signal noise", s.weakSignalVolume);
            Hint("Extra static, crackle and grit on Mission Control when " +
                "the signal gets weak. 0% keeps a weak signal clean.");
            s.signalDropouts = Toggle(s.signalDropouts, "Dropouts on a weak signal");
            Hint("Mission Control lines cut out for a moment when the signal is weak.");

            Header("Signal");
            GUILayout.BeginHorizontal();
            string[] modes = { "auto", "off", "fixed" };
            // A pending choice is shown as picked right away, while the applied mode changes at
            // the next Layout event.
            string chosen = pendingSignalMode ?? s.signalMode;
            for (int i = 0; i < modes.Length; i++)
            {
                bool on = GUILayout.Toggle(chosen == modes[i], modes[i], GUI.skin.button);
                if (on && chosen != modes[i])
                {
                    pendingSignalMode = modes[i];
                }
            }
            GUILayout.EndHorizontal();
            // The fixed level uses the Volume scale with max 1 and is shown only while the applied
            // mode is fixed.
            if (s.signalMode == "fixed")
            {
                s.signalFixed = Volume("Fixed signal", s.signalFixed, 1f);
            }
            Hint("auto: the signal comes from CommNet or RemoteTech. off: always a perfect signal. " +
                "fixed: the signal stays at the level you set.");

            Header("Timing");
            float q = Row("Calm radio gap", tn.tQuiet, 20f, 600f,
                Mathf.Round(tn.tQuiet), "0' s'");
            // Stored in steps of 5 seconds: 123 s becomes 125 s.
            tn.tQuiet = Mathf.Round(q / 5f) * 5f;
            Hint("Average time between radio transmissions on a calm flight, before " +
                "Radio amount. Stress makes it shorter.");
            tn.probeRateFactor = Mathf.Round(Row("Probe talk gap", tn.probeRateFactor,
                0.5f, 4f, tn.probeRateFactor, "0.0#'x'") * 20f) / 20f;
            // A share from 0 to 1, shown as a percentage and stored in steps of 0.05.
            tn.probeCrewShare = Mathf.Round(Volume("Probe and crew chats",
                tn.probeCrewShare, 1f) * 20f) / 20f;
            Hint("With 2 or more crew and a probe core: the share of intercom chats where the probe joins in.");
            Hint("The radio gap is this many times longer on a probe. " +
                "2x means half as much talk.");

            // Live view of the pacing.
            GUILayout.Label(d != null ?
                "Radio gap now: " + Label("radio now", Mathf.Round(d.currentInterval), "0' s'") :
                "Radio gap now: -");
            if (d != null)
            {
                float t = d.IntercomTimeToNext;
                // A negative time means no intercom chat is scheduled.
                GUILayout.Label(t < 0f ? "Next intercom: not now" :
                    "Next intercom in " + Label("intercom next", Mathf.Round(t), "0' s'"));
            }
            else
            {
                GUILayout.Label("Next intercom: -");
            }

            Header("Line choice");
            // Both preferences are chances from 0 to 1, stored in steps of 0.05.
            tn.traitPreference = Mathf.Round(Row("Fit the job", tn.traitPreference, 0f, 1f,
                Mathf.Round(tn.traitPreference * 100f), "0'%'") * 20f) / 20f;
            tn.personaPreference = Mathf.Round(Row("Fit the character", tn.personaPreference, 0f, 1f,
                Mathf.Round(tn.personaPreference * 100f), "0'%'") * 20f) / 20f;
            Hint("Fit the job: chance that a kerbal says a line for their job (pilot, engineer, scientist). " +
                "Fit the character: chance of a line for their personality (brave, dim, badass). " +
                "Higher values make lines repeat sooner.");

            Header("Probe");
            tn.probeDrowsyFrac = Mathf.Round(Row("Drowsy below", tn.probeDrowsyFrac, 0f, 0.5f,
                Mathf.Round(tn.probeDrowsyFrac * 100f), "0'%'") * 100f) / 100f;
            tn.probeSleepFrac = Mathf.Round(Row("Asleep below", tn.probeSleepFrac, 0f, 0.2f,
                Mathf.Round(tn.probeSleepFrac * 100f), "0'%'") * 100f) / 100f;
            // Keeps the sleep level at or below the drowsy level. Example: drowsy at 0.10 and
            // sleep at 0.15 leaves sleep at 0.10.
            if (tn.probeSleepFrac > tn.probeDrowsyFrac)
            {
                tn.probeSleepFrac = tn.probeDrowsyFrac;
            }
            Hint("Electric charge left (of the full battery) where the probe gets drowsy and then falls asleep. " +
                "Needs \"Sleepy on low power\".");
            // The slider shows at most 1.25. A stored value above that is kept until the slider is
            // moved.
            float maxPitch = Math.Min(tn.probeBeepPitchMax, 1.25f);
            float nextPitch = Mathf.Round(Row("Max beep pitch", maxPitch, 1f, 1.25f,
                maxPitch, "0.0#'x'") * 20f) / 20f;
            if (nextPitch != maxPitch)
            {
                tn.probeBeepPitchMax = nextPitch;
            }
            Hint("Stressed probes beep higher. This is the highest pitch they reach.");

            GUILayout.Space(8f);
            if (GUILayout.Button("Reset timing to defaults"))
            {
                // Resetting is left to the host, and the sliders show the new values on the next
                // pass.
                host.ResetTuning();
            }
        }

        /// <summary>
        /// Name of the first crew member of the active vessel, or null when there is no vessel, no
        /// crew or an exception.
        /// </summary>
        private static string FirstCrewName()
        {
            try
            {
                Vessel v = FlightGlobals.ActiveVessel;
                if (v == null)
                {
                    return null;
                }
                List<ProtoCrewMember> crew = v.GetVesselCrew();
                return crew != null && crew.Count > 0 && crew[0] != null ? crew[0].name : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Subtitle preset and signal mode chosen in the panels, applied at the next Layout event
        /// and then cleared back to null.
        /// </summary>
        private string pendingPos;
        private string pendingSignalMode;

        // Mods that ship lines, the tools for mod authors (docs/API.md), and
        // what the last mod events did.
        private void DrawMods(Settings s)
        {
            ChatterDirector d = host.director;
            Header("Mods with lines for Veldalix");
            if (PhraseClips.modTemplateCounts.Count == 0)
            {
                Hint("No other mod ships lines for Veldalix. A mod puts them in GameData/<Mod>/Veldalix/*.tsv (docs/API.md).");
            }
            else
            {
                bool changed = false;
                // The All on and All off buttons appear only when more than five mods ship lines.
                if (PhraseClips.modTemplateCounts.Count > 5)
                {
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("All on"))
                    {
                        PhraseClips.mutedMods.Clear();
                        changed = true;
                    }
                    if (GUILayout.Button("All off"))
                    {
                        foreach (KeyValuePair<string, int> m in PhraseClips.modTemplateCounts)
                        {
                            PhraseClips.mutedMods.Add(m.Key);
                        }
                        changed = true;
                    }
                    GUILayout.EndHorizontal();
                }
                // Each toggle flips one mod in or out of the muted set. The set of mod counts is
                // only read, so changing the muted set during the loop is allowed.
                foreach (KeyValuePair<string, int> m in PhraseClips.modTemplateCounts)
                {
                    bool on = !PhraseClips.mutedMods.Contains(m.Key);
                    bool now = Toggle(on, m.Key + " (" + m.Value + " lines" +
                        (PhraseClips.compatMods.Contains(m.Key) ? ", by Veldalix" : string.Empty) + ")");
                    if (now == on)
                    {
                        continue;
                    }
                    if (now)
                    {
                        PhraseClips.mutedMods.Remove(m.Key);
                    }
                    else
                    {
                        PhraseClips.mutedMods.Add(m.Key);
                    }
                    changed = true;
                }
                // One apply and one settings string per pass, however many toggles changed.
                if (changed)
                {
                    PhraseClips.ApplyModMutes();
                    s.mutedMods = PhraseClips.MutedModsValue();
                    host.settingsDirty = true;
                    pendingSave = true;
                }
                Hint("Off: Veldalix never plays the lines that mod ships, and ignores its events.");
            }

            Header("For modders");
            if (GUILayout.Button(s.modTools ? "Hide the tools for modders" :
                "Show the tools for modders"))
            {
                // Parked until the next Layout event, because the tools below appear or disappear
                // with this setting.
                pendingModTools = s.modTools ? 0 : 1;
            }
            if (!s.modTools)
            {
                // Without the tools, the panel ends after the button.
                return;
            }
            if (GUILayout.Button("Reload lines (Veldalix and mods)"))
            {
                try
                {
                    modTestStatus = PhraseClips.ReloadRuntimeTemplates();
                }
                catch (Exception e)
                {
                    modTestStatus = "reload error: " + e.Message;
                    Log.Exception("ReloadRuntimeTemplates", e);
                }
            }
            Hint("Reads every line file again, so an edited file works without a restart. Bad rows go to KSP.log.");
            // The event ids are refreshed only at Layout or when none exist yet, so the Layout and
            // Repaint passes see the same list.
            if (modEventIds == null || Event.current.type == EventType.Layout)
            {
                modEventIds = ModEvents.Ids(PhraseClips.runtimeTemplates).ToArray();
            }
            if (modEventIds.Length > 0)
            {
                // Keeps the chosen event one that is loaded, for example after a reload removed
                // it.
                if (modTestEvent == null || Array.IndexOf(modEventIds, modTestEvent) < 0)
                {
                    modTestEvent = modEventIds[0];
                }
                modTestEvent = Cycle("Event", modTestEvent, modEventIds);
            }
            else
            {
                GUILayout.Label("No mod events loaded.");
            }
            // The test runs only with a director and at least one event.
            if (GUILayout.Button("Test mod event") && d != null && modEventIds.Length > 0)
            {
                try
                {
                    modTestStatus = d.TestModEvent(modTestEvent);
                }
                catch (Exception e)
                {
                    modTestStatus = "error: " + e.Message;
                    Log.Exception("TestModEvent", e);
                }
            }
            GUILayout.Label(string.IsNullOrEmpty(modTestStatus) ? " " : modTestStatus);

            Header("Last mod events");
            // The director's log of recent mod events, one per line.
            GUILayout.Label(d != null && d.modLog.Count > 0 ? string.Join("\n", d.modLog.ToArray()) : "No mod events yet.");
        }

        void DrawDebug(Settings s)
        {
            Tuning tn = s.tuning;
            ChatterDirector d = host.director;
            // The overlay flag is stored like any other toggle.
            s.showDebug = Toggle(s.showDebug, "Debug overlay");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Test exchange"))
            {
                host.TestExchange();
            }
            // Shows the dump result on screen for six seconds. A failure to post the message is
            // ignored.
            if (GUILayout.Button("Dump kerbal bones"))
            {
                string dump = KerbalDump.Run();
                try
                {
                    ScreenMessages.PostScreenMessage("Veldalix: " + dump, 6f);
                }
                catch (Exception)
                {
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("Veldalix: " + PhraseClips.status);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Line memory: " + VeldalixAddon.LineMemory.Count + " scenes heard");
            if (GUILayout.Button("Forget", GUILayout.Width(70f)))
            {
                // Clears the memory of heard scenes and writes the empty memory at once.
                VeldalixAddon.LineMemory.Clear();
                VeldalixAddon.SaveLineMemory();
            }
            GUILayout.EndHorizontal();

            Header("Mouth");
            // When the toggle changes, the mouth driver's cached state is invalidated.
            bool nextMouth = Toggle(s.mouthAnimation, "Mouth animation");
            if (nextMouth != s.mouthAnimation)
            {
                s.mouthAnimation = nextMouth;
                if (host.mouth != null)
                {
                    host.mouth.Invalidate();
                }
            }
            s.mouthDebug = Toggle(s.mouthDebug, "Mouth debug");
            GUILayout.Label("Status: " + (host.mouth != null ? host.mouth.Status ?? string.Empty : "no mouth driver"));
            if (host.mouth != null)
            {
                GUILayout.Label(host.mouth.PortraitStatus ?? string.Empty);
            }
            // Tuning stores these switches as floats: 0.5 and above counts as on, and the toggle
            // writes back 1 or 0.
            bool nextRender = Toggle(tn.portraitRefresh >= 0.5f,
                "Portraits: render again after the pose (end of frame)");
            tn.portraitRefresh = nextRender ? 1f : 0f;
            if (host.portraits != null)
            {
                GUILayout.Label(host.portraits.Status);
            }
            bool nextAlt = Toggle(tn.mouthPortraitAlternate >= 0.5f,
                "Portraits: wide/closed per portrait frame");
            tn.mouthPortraitAlternate = nextAlt ? 1f : 0f;
            if (GUILayout.Button("Test mouth (3 s)") && host.mouth != null)
            {
                host.mouth.TestMouth(3.0f);
            }
            GUILayout.Label("Hinge axis:");
            // The axis is stored as a float index. Rounding it picks the X, Y or Z button, so 1.4
            // selects Y.
            int pickedAxis = Choice((int)Math.Round(tn.mouthAxis), AxisNames);
            if (pickedAxis != (int)Math.Round(tn.mouthAxis))
            {
                tn.mouthAxis = pickedAxis;
                pendingSave = true;
            }
            bool nextInvert = Toggle(tn.mouthInvert >= 0.5f, "Invert jaw direction");
            tn.mouthInvert = nextInvert ? 1f : 0f;
            // Rounded to half degrees from 0 to 45.
            tn.mouthOpenDeg = Mathf.Round(
                Slider("Mouth open degrees", tn.mouthOpenDeg, 0f, 45f, "0") * 2f) / 2f;
            // Rounded to hundredths of a second from 0 to 0.3.
            tn.mouthLead = Mathf.Round(
                Slider("Mouth lead seconds", tn.mouthLead, 0f, 0.3f, "0.00") * 100f) / 100f;

            Header("Faces and head turn");
            if (GUILayout.Button("Test face (3 s)") && host.face != null)
            {
                host.face.TestFace(3.0f);
            }
            GUILayout.Label("Head turn axis:");
            int pickedTurn = Choice((int)Math.Round(tn.headTurnAxis), AxisNames);
            if (pickedTurn != (int)Math.Round(tn.headTurnAxis))
            {
                tn.headTurnAxis = pickedTurn;
                host.settingsDirty = true;
                pendingSave = true;
            }
            bool nextTurnInvert = Toggle(tn.headTurnInvert >= 0.5f, "Invert head turn direction");
            tn.headTurnInvert = nextTurnInvert ? 1f : 0f;
            // Head turn degrees are whole numbers, speed is in tenths, and nod is in half degrees.
            tn.headTurnMaxDeg = Mathf.Round(Slider("Head turn max degrees",
                tn.headTurnMaxDeg, 0f, 60f, "0"));
            tn.headTurnSpeed = Mathf.Round(Slider("Head turn speed",
                tn.headTurnSpeed, 0.1f, 30f, "0.0") * 10f) / 10f;
            tn.headNodDeg = Mathf.Round(
                Slider("Head nod degrees", tn.headNodDeg, 0f, 15f, "0.0") * 2f) / 2f;
            bool nextNodInvert = Toggle(tn.headNodInvert >= 0.5f, "Invert head nod direction");
            tn.headNodInvert = nextNodInvert ? 1f : 0f;
            tn.faceWeight = Mathf.Round(
                Slider("Face expression weight", tn.faceWeight, 0f, 1f, "0.00") * 20f) / 20f;
            // Flipping stores -1, otherwise 1. The toggle is on whenever the stored sign is
            // negative.
            bool nextSign = Toggle(tn.faceExpressionSign < 0f, "Flip expression sign (grin vs fear)");
            tn.faceExpressionSign = nextSign ? -1f : 1f;

            Header("Phrase test");
            // Each filter starts empty, which Cycle shows as "any", and steps through its test
            // list.
            testEvent = Cycle("Event", testEvent, TestEvents);
            testPhase = Cycle("Phase", testPhase, TestPhases);
            testCause = Cycle("Cause", testCause, TestCauses);
            testBody = Cycle("Body", testBody, TestBodies);
            testTopic = Cycle("Topic", testTopic, TestTopics);
            // The toggle reads the director's flag and writes it back on each pass. Without a
            // director it shows off.
            bool onlyBatches = GUILayout.Toggle(d != null && d.debugSlotsOnly,
                "Only scenes with slots (experimental)");
            if (d != null)
            {
                d.debugSlotsOnly = onlyBatches;
            }
            if (GUILayout.Button("Play random line"))
            {
                if (d == null)
                {
                    testStatus = "no director";
                }
                else
                {
                    try
                    {
                        // A null result is shown as an empty status line.
                        testStatus = d.DebugPlayRandom(testEvent,
                            testPhase, testCause, testBody, testTopic) ?? string.Empty;
                    }
                    catch (Exception e)
                    {
                        testStatus = "error: " + e.Message;
                        Log.Exception("DebugPlayRandom", e);
                    }
                }
            }
            GUILayout.Label(string.IsNullOrEmpty(testStatus) ? " " : testStatus);
            GUILayout.Label("Runtime lines: " + (d != null ? d.RuntimeStats : "-"));

            if (GUILayout.Button("Test MC report"))
            {
                try { runtimeTestStatus = d != null ? d.DebugRuntimeReport() : "no director"; }
                catch (Exception e) { runtimeTestStatus = "error: " + e.Message; Log.Exception("DebugRuntimeReport", e); }
            }
            GUILayout.BeginHorizontal();
            // Each button runs its test through RuntimeTest, which turns a missing director or an
            // exception into status text.
            if (GUILayout.Button("Test chat")) RuntimeTest(d, x => x.DebugRuntimeChat(), "DebugRuntimeChat");
            if (GUILayout.Button("Test reply")) RuntimeTest(d, x => x.DebugRuntimeReply(), "DebugRuntimeReply");
            if (GUILayout.Button("Test warp line")) RuntimeTest(d, x => x.DebugWarpLine(), "DebugWarpLine");
            if (GUILayout.Button("Test sunrise")) RuntimeTest(d, x => x.DebugSunrise(), "DebugSunrise");
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Test science talk"))
                RuntimeTest(d, x => x.DebugScienceTalk(testTopic), "DebugScienceTalk");
            bool onlySpecial = GUILayout.Toggle(d != null && d.debugTalkSpecial,
                "Only talks that fit now");
            if (d != null) d.debugTalkSpecial = onlySpecial;
            GUILayout.EndHorizontal();
            if (GUILayout.Button("Test science batch (3 experiments at once)"))
                RuntimeTest(d, x => x.DebugScienceBatch(), "DebugScienceBatch");
            GUILayout.Label(string.IsNullOrEmpty(runtimeTestStatus) ? " " : runtimeTestStatus);
            GUILayout.Label("Current phase: " + (d != null ? d.CurrentPhase ?? "-" : "-"));
            if (d != null)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Force phase", GUILayout.Width(80f));
                // An unknown or null forced phase is treated as index 0, which is auto. Example:
                // from auto a right click gives ((0 - 1) % 10 + 10) % 10 = 9, which is "blackout".
                int picked = StepButton(d.forcePhase ?? "auto");
                if (picked != 0)
                {
                    int i = Array.IndexOf(ForcePhases, d.forcePhase);
                    if (i < 0) i = 0;
                    d.forcePhase = ForcePhases[((i + picked) % ForcePhases.Length +
                        ForcePhases.Length) % ForcePhases.Length];
                }
                GUILayout.EndHorizontal();
            }

            Header("Clips per folder (have / target)");
            // Lines below their target use the red lowStyle, the others the plain okStyle.
            for (int i = 0; i < folderLines.Length; i++)
            {
                GUILayout.Label(folderLines[i], folderLow[i] ? lowStyle : okStyle);
            }
        }

        // Runs a director test for the Debug panel: the status text, or the
        // reason it could not run, so a button never gives no feedback.
        private void RuntimeTest(ChatterDirector d, Func<ChatterDirector, string> test,
                                 string what)
        {
            try
            {
                // The lambda gets the director only when there is one, so the tests themselves
                // need no null checks.
                runtimeTestStatus = d != null ? test(d) : "no director";
            }
            catch (Exception e)
            {
                runtimeTestStatus = "error: " + e.Message;
                // The caller's name for the test is used as the log context.
                Log.Exception(what, e);
            }
        }

        /// <summary>
        /// Captions of the tab buttons. Their order must match the Tab constants, and the length
        /// sets the size of scrolls.
        /// </summary>
        private static readonly string[] AllTabs = { "General", "Sound", "Crew", "Probes",
                                                     "Subtitles", "Mods", "Advanced", "Debug" };
        /// <summary>
        /// Event keys offered by the phrase test. The empty first entry, shown as "any", means no
        /// filter.
        /// </summary>
        private static readonly string[] TestEvents = { "", "chatter", "relief", "staging",
                        "countdown", "touchdown", "splashdown",
                        "throttle_full", "throttle_cut", "plan_node", "burn_soon",
                        "eva_check", "eva_fall", "station_check", "dock_approach",
                        "dock_close", "dock_hard", "docked",
                        "chute_semi", "chute_drogue", "chute_full",
                        "blackout_enter", "launch_pad", "liftoff", "orbit_reached",
                        "fuel_low", "reentry_heat", "welcome_home",
                        "soi_enter", "science", "part_lost", "power_low", "power_ok",
                        "signal_lost", "signal_back", "crew_lost", "vessel_lost",
                        "probe_crew", "probe_chat", "probe_sleepy", "probe_hail",
                        "probe_stress", "probe_say_again", "probe_milestone",
                        "probe_rover", "probe_data", "probe_blackout" };
        private static readonly string[] TestTopics = PhraseTable.TopicCycle();

        private static readonly string[] TestPhases = { "", "prelaunch", "launch", "ascent", "orbit",
                        "coast", "reentry", "descent", "landed", "blackout", "serious",
                        "calm" };
        /// <summary>
        /// The null first entry stands for automatic phase detection and is shown as "auto".
        /// </summary>
        private static readonly string[] ForcePhases = { null, "prelaunch", "launch", "ascent",
                        "orbit", "coast", "reentry", "descent", "landed", "blackout" };
        private static readonly string[] TestCauses = { "", "spin", "gforce", "q", "ground",
                        "heat", "plasma", "fuel", "impulse", "engine_out" };
        private static readonly string[] TestBodies = { "", "sun", "moho", "eve", "gilly", "kerbin",
                        "mun", "minmus", "duna", "ike", "dres", "jool", "laythe",
                        "vall", "tylo", "bop", "pol", "eeloo", "generic" };
        /// <summary>
        /// Button captions for the axis indices 0, 1 and 2.
        /// </summary>
        private static readonly string[] AxisNames = { "X", "Y", "Z" };

        /// <summary>
        /// Index 0 counts up and index 1 counts down, as checked in DrawGeneral.
        /// </summary>
        private static readonly string[] CountDirections = { "Up (1 to 10)", "Down (10 to 1)" };
        private string testEvent = "";
        private string testPhase = "";
        private string testCause = "";
        private string testBody = "";
        private string testTopic = "";
        private string testStatus = "";
        // Result of the last probe voice action, and the name typed for a new voice.
        private string voiceStatus = "";
        private string newVoiceName = "";
        // Mood played by the probe voice preview.
        private int previewMood;
        /// <summary>
        /// Control names given to the two text fields, so UpdateTypingLock can tell when one of
        /// them has focus.
        /// </summary>
        private const string NameField = "veldalix_voice_name";
        private const string NewNameField = "veldalix_new_voice";
        // While one of this window's text fields has focus, the game must not
        // read the keyboard either. Freed when the window closes.
        private const string TypeLockId = "Veldalix_typing";

        // Show (1) or hide (0) the modder tools at the next Layout event.
        private int pendingModTools = -1;
        private string modTestEvent;
        private string modTestStatus;
        /// <summary>
        /// One scroll position for each tab, so switching tabs keeps where each panel was scrolled.
        /// </summary>
        private readonly Vector2[] scrolls = new Vector2[AllTabs.Length];

        private sealed class CachedLabel
        {
            public string text;
            /// <summary>
            /// NaN is unequal to every float, so a new entry always formats on its first use.
            /// </summary>
            public float value = float.NaN;
        }
    }
}
