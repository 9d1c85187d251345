// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, Event) and Input. Nothing is drawn:
// each frame every window's text and control values are recorded so the host can print them, and the
// host's queued clicks (by control text), typed text, slider values and key presses are delivered.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        AltGr = 313, Mouse0 = 323, Mouse1 = 324
    }
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4 }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum TextClipping { Overflow, Clip }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; } = new Vector2(-1f, -1f);
        public EventModifiers modifiers { get; set; }
        public bool shift { get { return (modifiers & EventModifiers.Shift) != 0; } }
        public bool control { get { return (modifiers & EventModifiers.Control) != 0; } }
        public bool alt { get { return (modifiers & EventModifiers.Alt) != 0; } }
        public void Use() { type = EventType.Used; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode k) { return held.Contains(k); }
        public static bool GetKeyDown(KeyCode k) { return down.Contains(k); }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int vertical { get { return top + bottom; } }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;
    }

    public class GUIContent
    {
        public static GUIContent none { get { return new GUIContent(""); } }
        public string text;
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public static GUIStyle none { get { return new GUIStyle(); } }
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; richText = other.richText;
            alignment = other.alignment; clipping = other.clipping; margin = other.margin; padding = other.padding; border = other.border;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
        /// <summary>
        /// The line height here is a fixed estimate: 1.2 times the font size, or 15.6 when the size
        /// is unset. Unity measures it from the style's font instead.
        /// </summary>
        public float lineHeight { get { return (fontSize > 0 ? fontSize : 13) * 1.2f; } }
        /// <summary>
        /// The text width is estimated at 0.55 × font size per character instead of being measured
        /// from glyphs as in Unity. At the default size, 100 characters wrapped at width 200 take
        /// ceil(100 × 7.15 / 200) = 4 lines, which gives 4 × 15.6 = 62.4 plus vertical padding.
        /// </summary>
        public float CalcHeight(GUIContent c, float width)
        {
            float cw = (fontSize > 0 ? fontSize : 13) * 0.55f;
            int lines = 1;
            if (wordWrap && width > cw) lines = Math.Max(1, (int)Math.Ceiling((c.text ?? "").Length * cw / width));
            return lines * lineHeight + padding.vertical;
        }
        /// <summary>
        /// This draws nothing, unlike Unity, which paints the style's background for the given
        /// state.
        /// </summary>
        public void Draw(Rect r, bool hover, bool on, bool active, bool focus) { }
        public void Draw(Rect r, GUIContent c, bool hover, bool on, bool active, bool focus) { GUI.Record("text", c.text); }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle(), toggle = new GUIStyle(),
            verticalScrollbar = new GUIStyle();
    }

    public sealed class GUILayoutOption { internal GUILayoutOption() { } }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// This always gives a 100 × 20 rect at the origin and ignores content, style and options,
        /// whereas Unity reserves a rect from the layout.
        /// </summary>
        public static Rect GetRect(GUIContent c, GUIStyle s, params GUILayoutOption[] o) { return new Rect(0f, 0f, 100f, 20f); }
    }

    public static class GUIUtility
    {
        static int keyboard;
        /// <summary>Setting 0 drops the keyboard focus, as in the engine.</summary>
        public static int keyboardControl { get { return keyboard; } set { keyboard = value; if (value == 0) GUI.FocusControl(null); } }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; set; } = new GUISkin();
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;

        // What the host asked for, delivered in the next frame's input pass.
        static readonly Queue<string> clicks = new Queue<string>();
        static readonly Queue<string> typed = new Queue<string>();
        static readonly Queue<KeyValuePair<int, float>> slides = new Queue<KeyValuePair<int, float>>();
        static readonly Queue<KeyValuePair<KeyCode, EventModifiers>> keys = new Queue<KeyValuePair<KeyCode, EventModifiers>>();
        static string click, typing;
        static int slideIndex = -1, slideCount;
        static float slideValue;
        static string nextName, focused = "";
        static StringBuilder frame = new StringBuilder();
        static bool recording;

        /// <summary>The text every window drew in the last frame.</summary>
        public static string LastFrame { get; private set; } = "";
        /// <summary>True once a queued click found its control.</summary>
        public static bool ClickHit { get; private set; }

        public static void QueueClick(string text) { clicks.Enqueue(text); }
        public static void QueueType(string text) { typed.Enqueue(text); }
        public static void QueueSlider(int index, float value) { slides.Enqueue(new KeyValuePair<int, float>(index, value)); }
        /// <summary>A key press: held for one frame by Input, and a KeyDown event for OnGUI.</summary>
        public static void QueueKey(KeyCode k, EventModifiers m) { keys.Enqueue(new KeyValuePair<KeyCode, EventModifiers>(k, m)); }

        internal static void Record(string kind, string text)
        {
            if (recording && !string.IsNullOrEmpty(text)) frame.Append(kind).Append(": ").Append(text.Replace("\n", " / ")).Append('\n');
        }

        static List<Event> passes = new List<Event>();
        static int pass;

        static KeyValuePair<KeyCode, EventModifiers>? key;

        /// <summary>Frame start, before Update: the queued key is down for this frame.</summary>
        internal static void BeginInput()
        {
            Input.held.Clear(); Input.down.Clear();
            key = null;
            if (keys.Count > 0)
            {
                var k = keys.Dequeue();
                key = k;
                Input.held.Add(k.Key); Input.down.Add(k.Key);
                if ((k.Value & EventModifiers.Alt) != 0) { Input.held.Add(KeyCode.LeftAlt); }
                if ((k.Value & EventModifiers.Control) != 0) { Input.held.Add(KeyCode.LeftControl); }
                if ((k.Value & EventModifiers.Shift) != 0) { Input.held.Add(KeyCode.LeftShift); }
            }
        }

        internal static void BeginFrame()
        {
            passes.Clear();
            passes.Add(new Event { type = EventType.Layout });
            click = clicks.Count > 0 ? clicks.Dequeue() : null;
            typing = typed.Count > 0 ? typed.Dequeue() : null;
            slideIndex = -1;
            if (slides.Count > 0) { var s = slides.Dequeue(); slideIndex = s.Key; slideValue = s.Value; }
            if (key != null) passes.Add(new Event { type = EventType.KeyDown, keyCode = key.Value.Key, modifiers = key.Value.Value });
            if (click != null || typing != null || slideIndex >= 0) passes.Add(new Event { type = EventType.MouseUp });
            passes.Add(new Event { type = EventType.Repaint });
            ClickHit = false;
            frame.Clear();
        }

        /// <summary>Runs one behaviour's OnGUI once per event of this frame.</summary>
        internal static void RunPasses(Action onGui)
        {
            // The passes hold a single Layout event ahead of any KeyDown or MouseUp and the
            // closing Repaint, while Unity sends a Layout event before each other event. Only the
            // Repaint pass is recorded.
            foreach (Event e in passes)
            {
                Event.current = new Event { type = e.type, keyCode = e.keyCode, modifiers = e.modifiers };
                recording = e.type == EventType.Repaint;
                pass = (int)e.type;
                slideCount = 0;
                enabled = true; color = Color.white;
                onGui();
            }
            Event.current = null;
        }

        internal static void EndFrame() { LastFrame = frame.ToString(); recording = false; }

        static bool Input_(string text)
        {
            // Unity hit-tests the mouse against the control's rect. Here a control is hit when its
            // trimmed text equals the queued click during the MouseUp pass while GUI.enabled is
            // set. The click is then cleared, so only the first matching control in a frame
            // responds.
            if (pass != (int)EventType.MouseUp || click == null || !enabled || text == null) return false;
            if (text.Trim() != click) return false;
            click = null; ClickHit = true;
            return true;
        }

        public static void Label(Rect r, string text, GUIStyle s) { Record("label", text); }
        public static void Box(Rect r, GUIContent c) { Record("box", c.text); }
        public static bool Button(Rect r, string text) { Record("button", text); return Input_(text); }
        public static void DrawTexture(Rect r, Texture t) { }
        /// <summary>
        /// This does nothing here, while in Unity it makes the window draggable.
        /// </summary>
        public static void DragWindow() { }
        public static void SetNextControlName(string name) { nextName = name; }
        public static string GetNameOfFocusedControl() { return focused; }
        public static void FocusControl(string name) { focused = name ?? ""; }

        /// <summary>A click on a field (by its text, or "(name)" when empty) focuses it; typing goes to the
        /// focused field, or to the first enabled one when none is focused.</summary>
        internal static string TextField(string text)
        {
            string name = nextName ?? ""; nextName = null;
            string shown = string.IsNullOrEmpty(text) ? "(" + (name.Length > 0 ? name : "field") + ")" : text;
            Record("field", shown);
            if (pass != (int)EventType.MouseUp || !enabled) return text;
            if (click != null && (shown.Trim() == click || name == click)) { click = null; ClickHit = true; focused = name; return text; }
            // Typed text replaces the field's whole value instead of being inserted at a caret as
            // in Unity.
            if (typing != null && (focused.Length == 0 || name == focused))
            {
                string t = typing; typing = null; focused = name;
                return t;
            }
            return text;
        }
        internal static float Slider(float v, float min, float max)
        {
            Record("slider", v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            if (pass == (int)EventType.MouseUp && slideIndex == slideCount++ && enabled) { slideIndex = -1; return Mathf.Clamp(slideValue, min, max); }
            return v;
        }
        internal static bool Toggle(bool v, string text)
        {
            Record(v ? "[x]" : "[ ]", string.IsNullOrEmpty(text) ? "(toggle)" : text);
            return Input_(string.IsNullOrEmpty(text) ? "(toggle)" : text) ? !v : v;
        }
        internal static int Grid(int selected, string[] texts)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < texts.Length; i++) sb.Append(i == selected ? "<" + texts[i] + ">" : texts[i]).Append(" | ");
            Record("grid", sb.ToString());
            // This picks the first cell whose text matches the queued click, while Unity picks by
            // mouse position, so duplicate texts always resolve to the lowest index.
            for (int i = 0; i < texts.Length; i++) if (Input_(texts[i])) return i;
            return selected;
        }
        internal static void Window(string title, WindowFunction f, int id)
        {
            Record("window", title);
            f(id);
            Record("end", title);
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float h) { return new GUILayoutOption(); }
        /// <summary>
        /// The window function is called once and the rect is returned unchanged, whereas Unity
        /// returns it resized to the laid-out content.
        /// </summary>
        public static Rect Window(int id, Rect r, GUI.WindowFunction f, string title, params GUILayoutOption[] o) { GUI.Window(title, f, id); return r; }
        public static void Label(string text, params GUILayoutOption[] o) { GUI.Record("label", text); }
        public static void Label(string text, GUIStyle s, params GUILayoutOption[] o) { GUI.Record("label", text); }
        public static bool Button(string text, params GUILayoutOption[] o) { return GUI.Button(new Rect(), text); }
        public static bool Toggle(bool v, string text, params GUILayoutOption[] o) { return GUI.Toggle(v, text); }
        public static bool Toggle(bool v, string text, GUIStyle s, params GUILayoutOption[] o) { return GUI.Toggle(v, text); }
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] o) { return GUI.Grid(selected, texts); }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] o)
        {
            string t = GUI.TextField(text);
            return t != null && t.Length > maxLength ? t.Substring(0, maxLength) : t;
        }
        public static float HorizontalSlider(float v, float min, float max, params GUILayoutOption[] o) { return GUI.Slider(v, min, max); }
        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] o) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] o) { }
        public static void EndVertical() { }
        /// <summary>
        /// The scroll position is returned unchanged here, while Unity returns it updated by scroll
        /// input.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 pos, bool h, bool v, params GUILayoutOption[] o) { return pos; }
        public static Vector2 BeginScrollView(Vector2 pos, bool h, bool v, GUIStyle hs, GUIStyle vs, params GUILayoutOption[] o) { return pos; }
        public static void EndScrollView() { }
    }
}
