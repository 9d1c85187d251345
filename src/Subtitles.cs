using System;
using UnityEngine;

namespace Veldalix
{
    /// KSP rendering of the Veldalix subtitle column. The placement and stacking math is
    /// SubtitleLayout's, which is free of Unity types; this part gets the text
    /// laid out by Unity's IMGUI and draws the panels.
    /// CAVEAT: IMGUI layout needs a real Unity runtime.
    public class Subtitles
    {
        /// <summary>
        /// Entries are capped at a fixed count, so every buffer below is allocated once and reused.
        /// </summary>
        private const int Cap = SubtitleLayout.MaxEntries;            // concurrent, bounded
        /// <summary>The log's cap, oldest dropped.</summary>
        public const int LogCap = 32;
        public const float NoteSeconds = 4f;  // how long a note counts as live
        /// <summary>Settings the column reads each frame; null draws the shipped defaults.</summary>
        public Settings settings;     // appearance and the on/off gate

        private GUIStyle textStyle;
        private GUIStyle labelStyle;
        private GUIStyle panelStyle;
        private static Texture2D panelTex;
        /// <summary>
        /// Measure reads this width through a method group, so the width must be set before each
        /// Ellipsize call.
        /// </summary>
        private float probeWidth;             // width the measure probe wraps at; normally the column's
        private readonly Func<string, float> measure;   // bound once: no per-frame closure alloc

        private readonly Entry[] entries = new Entry[Cap];
        private readonly Entry[] visible = new Entry[Cap];
        private readonly float[] heights = new float[Cap];
        private readonly SubRect[] rects = new SubRect[Cap];
        private int styledFont = -1;
        private readonly GUIContent probe = new GUIContent();
        private readonly LogEntry[] log = new LogEntry[LogCap];
        private int logCount;

        /// <summary>
        /// Entries and log slots are allocated up front and reused, so Show and AddToLog allocate
        /// no boxes.
        /// </summary>
        public Subtitles() { for (int i = 0; i < Cap; i++) entries[i] = new Entry(); for (int i = 0; i < LogCap; i++) log[i] = new LogEntry(); measure = Measure; }

        /// <summary>Bumped on every change to the retained lines; cheap staleness check for the log panel.</summary>
        public int LogVersion { get; private set; }

        /// <summary>Count of lines added to the log, merges excluded; never reset.</summary>
        public int LogAdded { get; private set; }

        /// <summary>Shows a line for its speak time plus the configured hold.</summary>
        public void Show(string who, string line, float seconds)
        {
            // With no settings, lines get the default 0.6s hold.
            Show(who, line, seconds, settings != null ? settings.subtitleHold : SubtitleLayout.DefaultHold);
        }

        /// <summary>Shows one line for <paramref name="seconds"/> (its speak time) plus the `hold`
        /// beat, under `who`'s name (null or blank on an unnamed speaker). Beyond the cap the oldest
        /// line on screen is let go early.</summary>
        public void Show(string who, string line, float seconds, float hold)
        {
            Show(who, line, seconds, hold, false);
        }

        /// <summary>... and <paramref name="merge"/> replaces the log's latest line when that is the
        /// same speaker's merge line of the same kind.</summary>
        public void Show(string who, string line, float seconds, float hold, bool merge)
        {
            if (string.IsNullOrEmpty(line)) return;
            // The oldest slot is recycled and rotated to the newest end, so the array stays
            // ordered oldest to newest. A fifth line overwrites the oldest even while it is still
            // on screen.
            Entry e = entries[0];   // reuse the oldest
            for (int i = 0; i < Cap - 1; i++) entries[i] = entries[i + 1];
            entries[Cap - 1] = e;
            e.who = who;
            e.line = line;
            string label = SubtitleLayout.SpeakerLabel(who);
            e.label = label != null ? new GUIContent(label) : null;   // per line, not per frame
            // The colour is always resolved with colours on. Draw picks the plain colour per
            // frame, so the setting can change while a line is up.
            e.color = SubtitleLayout.SpeakerColor(who, true);
            // A -1 forces Draw to measure again, since no real width or font size is negative.
            e.measuredW = -1f;        // re-measure at whatever width the column reads
            e.measuredFont = -1;
            e.start = Time.unscaledTime;
            e.end = e.start + SubtitleLayout.Duration(seconds, hold);
            e.active = true;
            AddToLog(who, line, e.end, merge, false);
        }

        /// <summary>A text-only note into the log (not shown on screen), skipped when subtitles
        /// are turned off.</summary>
        public void Note(string text, bool merge)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (settings != null && !settings.subtitles) return;
            // A note uses its own text as `who`, so two merge notes only combine when their text
            // matches.
            AddToLog(text, text, Time.unscaledTime + NoteSeconds, merge, true);
        }

        private void AddToLog(string who, string line, float end, bool merge, bool note)
        {
            LogEntry top = logCount > 0 ? log[logCount - 1] : null;
            // A line merges only when this call and the log's last line are both merge lines of
            // the same kind and the same speaker. Otherwise it takes a fresh slot.
            if (!merge || top == null || !top.merge || top.note != note || top.who != who) {
                LogAdded++;
                if (logCount < LogCap) logCount++; else {
                    // full: drop the oldest, shift up, reuse its box (no per-line allocation while talking)
                    LogEntry first = log[0];
                    for (int i = 0; i < LogCap - 1; i++) log[i] = log[i + 1];
                    log[LogCap - 1] = first;
                }
                // When the log is full, logCount stays at LogCap, so this reuses the recycled slot
                // now at the end.
                top = log[logCount - 1];
            }
            top.who = who;
            top.line = line;
            top.end = end;
            top.merge = merge;
            top.note = note;
            LogVersion++;
        }

        /// <summary>Copies the retained lines, newest last, into dst (keeping the newest when dst is
        /// smaller) and returns how many it wrote.</summary>
        public int CopyLog(RpmLine[] dst)
        {
            if (dst == null) return 0;
            float now = Time.unscaledTime;
            int n = Math.Min(logCount, dst.Length);
            // When dst is smaller than the log, the oldest lines are skipped so the newest last
            // ones are kept.
            int first = logCount - n;
            for (int i = 0; i < n; i++) {
                LogEntry l = log[first + i];
                dst[i].who = l.note ? null : l.who;   // notes read flat, no speaker prefix
                dst[i].text = l.line;
                dst[i].live = l.end > now;
                dst[i].note = l.note;
            }
            return n;
        }

        /// <summary>Shows a sample exchange: a crew line, then Mission Control's answer.</summary>
        public void ShowTest(string crewName)
        {
            string crew = string.IsNullOrEmpty(crewName) ? "Jebediah Kerman" : crewName;
            Show(crew, "Houston, this is a test subtitle. Long lines wrap to two rows and then end in dots, so this one keeps going for a while.", 5f);
            Show("MC", "Copy that. Subtitles read fine down here.", 5f);
        }

        /// <summary>Drops everything on screen and the log (new game / scene).</summary>
        public void Clear()
        {
            // Setting end to 0 also makes ActiveCount miss these entries, even before Draw clears
            // them.
            for (int i = 0; i < Cap; i++) { entries[i].active = false; entries[i].end = 0f; }
            logCount = 0; LogVersion++;
        }

        /// <summary>Count of entries still on screen.</summary>
        public int ActiveCount
        {
            get {
                float now = Time.unscaledTime; int n = 0;
                for (int i = 0; i < Cap; i++) if (entries[i].active && entries[i].end > now) n++;
                return n;
            }
        }

        /// <summary>Draws the active subtitles; call from OnGUI.</summary>
        public void Draw() { Draw(settings); }
        public void Draw(Settings s)
        {
            Event ev = Event.current;
            // Work is skipped on Layout and input events, so entries age out and are measured once
            // per frame.
            if (ev == null || ev.type != EventType.Repaint) return;   // only lay out once per frame

            float now = Time.unscaledTime;
            int maxEntries = s != null ? s.subtitleMaxEntries : 2;
            if (maxEntries < 1) maxEntries = 1;
            if (maxEntries > Cap) maxEntries = Cap;
            int vis = 0;                                              // on screen, newest first
            for (int i = Cap - 1; i >= 0; i--) {
                Entry e = entries[i];
                if (!e.active) continue;
                // Entries are walked newest first, so those beyond maxEntries are the oldest ones.
                // They are deactivated, not just hidden, and do not come back if the limit rises.
                if (e.end <= now || vis >= maxEntries) { e.active = false; continue; }   // drop stale + over-cap
                visible[vis++] = e;
            }
            if (vis == 0) return;
            // The list is reversed in place because Stack expects oldest first.
            for (int i = 0, j = vis - 1; i < j; i++, j--) { Entry t = visible[i]; visible[i] = visible[j]; visible[j] = t; }

            // `visible` now runs oldest ... newest
            float size = s != null ? s.subtitleSize : 1f;            // speech point size
            float opacity = s != null ? s.subtitleOpacity : 0.55f;   // panel backing
            bool speaker = s == null || s.subtitleSpeaker;           // labels on
            bool colors = s == null || s.subtitleColors;             // speaker colours on
            // With no settings, the fallback is Custom at x 0.5 and y 0.78, which places the
            // column near the default spot.
            string pos = s != null ? s.subtitlePos : SubtitleLayout.Custom;
            float cx = s != null ? s.subtitleX : 0.5f;
            float cy = s != null ? s.subtitleY : SubtitleLayout.AboveNavballY;

            EnsureStyles(SubtitleLayout.FontSize(size), SubtitleLayout.LabelFontSize(size));
            float sw = s != null ? s.subtitleWidth : 1f;
            SubColumn column = SubtitleLayout.Column(pos, Screen.width, Screen.height, ReadScales(), cx, cy, sw);
            bool stripe = colors && !speaker;   // a bare colour band names the speaker instead of the label
            float bandW = stripe ? 6f : 0f;
            // The text width subtracts both paddings and the band's width, and is floored at 20 so
            // wrapping never gets a zero or negative width.
            float textW = Math.Max(20f, column.w - 2f * SubtitleLayout.PadX - bandW);
            // two lines: twice the font's line height plus one, the fit `Ellipsize` aims at
            float maxH = textStyle.lineHeight * SubtitleLayout.MaxLines + 1f;
            for (int i = 0; i < vis; i++) {
                Entry e = visible[i];
                // An entry is measured again only when the text width or font size changed since
                // it was last measured. A stable layout costs no CalcHeight calls.
                if (e.measuredW != textW || e.measuredFont != styledFont) {
                    probeWidth = textW;
                    e.text.text = SubtitleLayout.Ellipsize(e.line, measure, maxH);
                    e.textH = textStyle.CalcHeight(e.text, textW);
                    e.labelH = e.label != null ? labelStyle.CalcHeight(e.label, textW) : 0f;   // label row is gated on `speaker` below
                    e.measuredW = textW;
                    e.measuredFont = styledFont;
                }
                // The label height is stored even when labels are off, but it only counts toward
                // the panel's height here when `speaker` is on.
                heights[i] = SubtitleLayout.EntryHeight(speaker && e.label != null, e.labelH, e.textH);
            }
            // Entries before `first` did not fit and are neither drawn nor placed.
            int first = SubtitleLayout.Stack(column, heights, vis, rects);

            Color saved = GUI.color;
            float[] tc = SubtitleLayout.TextColor, pc = SubtitleLayout.PanelColor;
            for (int i = first; i < vis; i++) {   // `vis` here is the count on screen, 0..Cap
                Entry e = visible[i];
                float[] ac = colors ? e.color : SubtitleLayout.PlainColor;   // the speaker's colour, or plain
                float a = SubtitleLayout.Alpha(now, e.start, e.end);
                if (a <= 0f) continue;
                SubRect r = rects[i];
                Rect panel = new Rect(r.x, r.y, r.w, r.h);
                if (opacity > 0f) {
                    GUI.color = new Color(pc[0], pc[1], pc[2], opacity * a);
                    // GUI.color tints the white 9-slice texture, so the panel takes PanelColor at
                    // opacity times the fade.
                    panelStyle.Draw(panel, false, false, false, false);
                }
                float tx = r.x + SubtitleLayout.PadX, ty = r.y + SubtitleLayout.PadY;
                if (stripe) {
                    GUI.color = new Color(ac[0], ac[1], ac[2], a);   // a band, not text: full alpha
                    GUI.DrawTexture(new Rect(r.x + 4f, ty, 3f, r.h - 2f * SubtitleLayout.PadY), Texture2D.whiteTexture);
                    // The text moves right by the same 6px that textW already gave up for the
                    // band.
                    tx += 6f;
                }
                if (speaker && e.label != null) {
                    Rect lbl = new Rect(tx, ty, textW, e.labelH);
                    GUI.color = new Color(0f, 0f, 0f, 0.7f * a);   // drop-shadowed label
                    labelStyle.Draw(new Rect(lbl.x + 1f, lbl.y + 1f, lbl.width, lbl.height), e.label, false, false, false, false);
                    GUI.color = new Color(ac[0], ac[1], ac[2], a);
                    labelStyle.Draw(lbl, e.label, false, false, false, false);
                    ty += e.labelH + SubtitleLayout.LabelGap;
                }
                Rect txt = new Rect(tx, ty, textW, e.textH);
                GUI.color = new Color(0f, 0f, 0f, 0.8f * a);
                textStyle.Draw(new Rect(txt.x + 1.5f, txt.y + 1.5f, txt.width, txt.height), e.text, false, false, false, false);
                GUI.color = new Color(tc[0], tc[1], tc[2], a);
                textStyle.Draw(txt, e.text, false, false, false, false);
            }
            // GUI.color is global IMGUI state, so it is restored for the GUI code that draws after
            // this.
            GUI.color = saved;
        }

        /// <summary>CalcHeight of the body style at the current probeWidth.</summary>
        private float Measure(string s) { probe.text = s; return textStyle.CalcHeight(probe, probeWidth); }

        /// <summary>The HUD scales from KSP's GameSettings, or defaults when they can't be read.</summary>
        private static HudScales ReadScales()
        {
            // If any GameSettings read throws, the layout falls back to unit scales.
            try { return new HudScales(GameSettings.UI_SCALE, GameSettings.UI_SCALE_NAVBALL,
                GameSettings.UI_SCALE_STAGINGSTACK, GameSettings.UI_SCALE_TIME, GameSettings.UI_SCALE_CREW); }
            catch (Exception) { return HudScales.One; }
        }

        /// <summary>Builds the panel texture once and the text styles whenever the font size changes.</summary>
        private void EnsureStyles(int font, int labelFont)
        {
            // The texture is static, so it is shared by every instance and built on first draw.
            // HideAndDontSave keeps it across scene loads.
            if (panelTex == null) {   // built once: a white square with rounded, feathered corners
                int n = SubtitleLayout.PanelTexSize;
                panelTex = new Texture2D(n, n, TextureFormat.ARGB32, false);
                panelTex.hideFlags = HideFlags.HideAndDontSave;
                panelTex.wrapMode = TextureWrapMode.Clamp;
                panelTex.filterMode = FilterMode.Bilinear;
                for (int py = 0; py < n; py++)
                    for (int px = 0; px < n; px++)
                        panelTex.SetPixel(px, py, new Color(1f, 1f, 1f, SubtitleLayout.RoundedAlpha(px, py, n, SubtitleLayout.PanelRadius)));
                panelTex.Apply();
                panelStyle = null;    // rebuild against the new texture
            }
            // The style is rebuilt if the texture was recreated, for example after a scene unload
            // destroyed it.
            if (panelStyle == null || panelStyle.normal.background != panelTex) {
                panelStyle = new GUIStyle();
                panelStyle.normal.background = panelTex;
                int b = SubtitleLayout.PanelRadius;
                panelStyle.border = new RectOffset(b, b, b, b);   // 9-slice: the texture carries the corners
            }
            // The label style is derived from textStyle, so both are rebuilt together whenever the
            // speech font size changes.
            if (textStyle == null || styledFont != font) {
                textStyle = new GUIStyle(GUI.skin.label) {
                    alignment = TextAnchor.UpperLeft,
                    fontSize = font,
                    wordWrap = true,
                    richText = false,
                    padding = new RectOffset(0, 0, 0, 0),   // the panel's padding carries the spacing
                    margin = new RectOffset(0, 0, 0, 0),
                };
                textStyle.normal.textColor = Color.white;
                labelStyle = new GUIStyle(textStyle) {
                    fontSize = labelFont,
                    fontStyle = FontStyle.Bold,
                    wordWrap = false,
                    clipping = TextClipping.Clip,
                };
                styledFont = font;
            }
        }


        private sealed class Entry
        {
            public GUIContent text = new GUIContent();
            public GUIContent label;      // null on unnamed speakers
            public string who, line;
            public float[] color;         // the speaker's, resolved once at Show
            public float start, end;
            public float measuredW = -1f; // width and font the entry was measured at
            public int measuredFont = -1;
            public float textH, labelH;
            public bool active;
        }

        /// <summary>One retained log line.</summary>
        private sealed class LogEntry { public string who, line; public float end; public bool merge;
            public bool note; }             // text-only note, shown without a speaker
    }
}
