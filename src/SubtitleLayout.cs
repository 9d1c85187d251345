using System;
using System.Collections.Generic;
using System.Globalization;

namespace Veldalix
{
    /// <summary>
    /// Where the subtitle column goes: "above_navball" (the default), "top_left", "bottom_left", or
    /// "custom", which puts it at the normalised (x,y) given by <see cref="Settings"/>. Above the
    /// navball anchors the panel's bottom edge near the horizon line and grows up.
    ///
    /// The column moves off the KSP gauges it would collide with: the staging panel down the left,
    /// the crew portraits at the bottom right, and the time and altimeter readouts along the top.
    ///
    /// Everything here is screen arithmetic, free of KSP and Unity types: the gauge rectangles
    /// mirror KSP's anchors as fractions of the window and the layout hands back plain values.
    /// <see cref="Subtitles"/> turns them into GUI.
    /// </summary>
    public static class SubtitleLayout
    {
        /// <summary>Allowed values of the subtitles position setting, which anchors the column.</summary>
        public const string AboveNavball = "above_navball";
        public const string TopLeft = "top_left";
        public const string BottomLeft = "bottom_left";
        public const string Custom = "custom";
        /// <summary>Default anchor: 78% down the view.</summary>
        public const float AboveNavballY = 0.78f;

        /// <summary>Shown at once.</summary>
        public const int MaxEntries = 4;
        /// <summary>An entry runs over two lines at most, then ends its last line with "...".</summary>
        public const int MaxLines = 2;
        /// <summary>Speech size at "size" 1: what the size slider multiplies.</summary>
        public const float BaseFont = 15f;
        /// <summary>Speaker label size at "size" 1.</summary>
        public const float BaseLabelFont = 11f;
        /// <summary>Gap between the column and the window and gauge edges.</summary>
        public const float Margin = 12f;
        /// <summary>Space between stacked entries.</summary>
        public const float Gap = 4f;
        /// <summary>Panel padding: horizontal and vertical.</summary>
        public const float PadX = 10f;
        public const float PadY = 6f;
        /// <summary>Space between the label and the text under it.</summary>
        public const float LabelGap = 1f;
        /// <summary>Narrowest room the bottom-left column accepts beside the navball.</summary>
        public const float MinWidth = 200f;
        /// <summary>Width slider bounds as multipliers of the anchor's default width.</summary>
        public const float MinWidthScale = 0.5f, MaxWidthScale = 1.6f;
        /// <summary>Entry fade in/out in seconds.</summary>
        public const float FadeIn = 0.15f;
        public const float FadeOut = 0.4f;
        /// <summary>Side of the panel's corner-feathered alpha mask, scaled over the panel rect.</summary>
        public const int PanelTexSize = 16;
        /// <summary>Corner radius in texels of the mask.</summary>
        public const int PanelRadius = 6;

        // The gauge rectangles, as KSP places them: the navball is 200 high and 320 wide at the
        // bottom centre, the crew portraits dock at the bottom right, the time readout at the top
        // left, and the staging panel hangs down the left from 90px, each growing with UI_SCALE.
        public const float NavballH = 200f, NavballHalfW = 160f;
        public const float PortraitW = 400f, PortraitH = 180f;
        /// <summary>Extra offset of the bottom-left column past the staging panel.</summary>
        public const float BottomLeftExtraX = 80f;
        public const float StagingW = 160f, StagingTop = 90f;
        public const float TimeW = 270f, TimeH = 90f;
        public const float AltimeterW = 320f, AltimeterH = 90f;

        /// <summary>Speaker name for telemetry lines.</summary>
        public const string TelemetrySpeaker = "Telemetry";

        /// <summary>Hold over the speak time when no "hold" duration is given.</summary>
        public const float DefaultHold = 0.6f;
        /// <summary>The cap on a line's hold.</summary>
        public const float MaxHold = 10f;

        /// <summary>Whether <paramref name="pos"/> is one of the four built-in anchors. Anything else
        /// behaves as the default, which keeps old saved settings working.</summary>
        public static bool IsPreset(string pos)
        {
            // An IndexOf of -1, whether from a null or an unknown name, makes this false, so such
            // values fall through to the default anchor.
            return Array.IndexOf(Presets, pos) >= 0;
        }

        /// <summary>The preset after <paramref name="pos"/> in <see cref="Presets"/> order, with the
        /// fourth wrapping back to the first. Unknown positions start from the first.</summary>
        public static string NextPreset(string pos)
        {
            // An unknown position gives -1 here, so the +1 lands on index 0 and the rotation
            // starts from the first preset.
            int at = Array.IndexOf(Presets, pos);
            return Presets[(at + 1) % Presets.Length];
        }

        /// <summary>One step along <see cref="Presets"/> in <paramref name="dir"/> (+1 forward,
        /// -1 back), wrapping both ways. Unknown positions start from the first or the last.</summary>
        public static string StepPreset(string pos, int dir)
        {
            int at = Array.IndexOf(Presets, pos);
            if (at < 0) return dir < 0 ? Presets[Presets.Length - 1] : Presets[0];
            int n = Presets.Length;
            // C# % keeps the sign of the left side, so adding n before the second modulo maps -1
            // to n-1. For example, at 0 with dir -1 and n 4 this gives ((-1 % 4) + 4) % 4 = 3.
            return Presets[((at + dir) % n + n) % n];
        }

        /// <summary>Human label for the menu button: "Above navball", "Top left", "Bottom left",
        /// or "Custom".</summary>
        public static string PresetCaption(string pos)
        {
            switch (pos) {
                case TopLeft: return "Top left";
                case BottomLeft: return "Bottom left";
                case Custom: return "Custom";
                default: return "Above navball";
            }
        }

        /// <summary>The navball's rectangle on a W by H view, as KSP anchors and scales it.</summary>
        public static SubRect Navball(float W, float H, HudScales s)
        {
            s = s.Sanitized();
            // The navball's size is the product of the global UI scale and its own scale. At ui
            // 1.2 and navball 1 it is 240 high and 384 wide.
            float uis = s.ui * s.navball, h = NavballH * uis, hw = NavballHalfW * uis;
            return new SubRect(W * 0.5f - hw, H - h, 2f * hw, h);
        }

        /// <summary>The crew portraits' rectangle, right-aligned at the bottom, capped at half
        /// the width.</summary>
        public static SubRect Portraits(float W, float H, HudScales s)
        {
            s = s.Sanitized();
            float uis = s.ui * s.crew;
            // The width is capped at half the view so a large crew scale cannot push the
            // rectangle's x below the view's centre.
            float wid = Math.Min(PortraitW * uis, W * 0.5f), hgt = PortraitH * uis;
            return new SubRect(W - wid, H - hgt, wid, hgt);
        }

        /// <summary>The time-warp readout's rectangle, docked at the top-left corner.</summary>
        public static SubRect TimeWarp(float W, float H, HudScales s)
        {
            s = s.Sanitized();
            float uis = s.ui * s.time;
            return new SubRect(0f, 0f, Math.Min(TimeW * uis, W * 0.5f), TimeH * uis);
        }

        /// <summary>The flight altimeter's rectangle: centered, hugging the top edge.</summary>
        public static SubRect Altimeter(float W, float H, HudScales s)
        {
            s = s.Sanitized();
            float ui = s.ui;
            float wid = AltimeterW * ui, hgt = AltimeterH * ui;
            return new SubRect(W * 0.5f - wid * 0.5f, 0f, wid, hgt);
        }

        /// <summary>The staging panel's rectangle, down the left edge, capped to 30% of the
        /// width.</summary>
        public static SubRect Staging(float W, float H, HudScales s)
        {
            s = s.Sanitized();
            // The panel's top edge scales with the time readout's scale rather than the staging
            // scale, because it hangs below that readout.
            float uis = s.ui * s.staging, uit = s.ui * s.time;
            float wid = Math.Min(StagingW * uis, W * 0.3f);
            // The top is capped at H so the height, H - top, never goes negative on a short view.
            float top = Math.Min(StagingTop * uit, H);
            return new SubRect(0f, top, wid, H - top);
        }

        /// <summary>Where the column goes on a W by H view:
        /// <paramref name="pos"/> is <see cref="AboveNavball"/>, <see cref="TopLeft"/>,
        /// <see cref="BottomLeft"/> or <see cref="Custom"/> (which pins the column to the
        /// <paramref name="customX"/>/<paramref name="customY"/> fractions); anything else is
        /// treated as above the navball. <paramref name="s"/> are KSP's HUD scale settings.</summary>
        public static SubColumn Column(string pos, float W, float H, HudScales s, float customX, float customY)
        {
            return Column(pos, W, H, s, customX, customY, 1f);
        }

        /// <summary>As <see cref="Column(string,float,float,HudScales,float,float)"/>, with the width
        /// multiplied by <paramref name="widthScale"/> (1 is the anchor's default,
        /// clamped to <see cref="MinWidthScale"/>..<see cref="MaxWidthScale"/>).</summary>
        public static SubColumn Column(string pos, float W, float H, HudScales s, float customX, float customY, float widthScale)
        {
            // A NaN or infinite slider value reads as 1. Anything else is held to 0.5..1.6 before
            // it multiplies any of the default widths.
            float wideBoost = float.IsNaN(widthScale) || float.IsInfinity(widthScale) ? 1f
                : Math.Max(MinWidthScale, Math.Min(MaxWidthScale, widthScale));
            s = s.Sanitized();
            // A zero, negative or NaN view size is raised to 1 so the width and height fractions
            // below stay finite and positive.
            if (float.IsNaN(W) || W < 1f) W = 1f;
            if (float.IsNaN(H) || H < 1f) H = 1f;
            SubRect nav = Navball(W, H, s), pp = Portraits(W, H, s),
                stg = Staging(W, H, s), twk = TimeWarp(W, H, s), alt = Altimeter(W, H, s);
            // This is the highest point the column may reach: a margin below whichever top
            // readout, time or altimeter, reaches lower.
            float corner = Math.Max(twk.Bottom, alt.Bottom) + Margin;
            SubColumn col = new SubColumn();
            switch (pos) {
            case TopLeft: {
                // right of the staging panel, from the top readouts down
                col.x = stg.Right + Margin;
                // The width is the smaller of 520 and 34% of the view, times the slider, but never
                // past the right margin.
                col.w = Math.Min(Math.Min(520f, W * 0.34f) * wideBoost, W - col.x - Margin);
                col.growUp = false;
                col.anchorY = corner; col.minY = corner;
                // down to the nearest gauge below it
                float bottom = nav.y - Margin;
                // The portraits only limit the bottom when they overlap the column horizontally.
                if (pp.x < col.x + col.w) bottom = Math.Min(bottom, pp.y - Margin);
                // The result is at least `corner`, so on a cramped view maxY can never sit above
                // minY.
                col.maxY = Math.Max(corner, bottom);
                break; }
            case BottomLeft: {
                // past the staging panel, up from the view's bottom; when the gap short of the
                // navball is too narrow, above the navball's top edge, short of the portraits.
                col.growUp = true;
                col.x = stg.Right + Margin + BottomLeftExtraX * s.ui;
                float tip = nav.x - Margin;    // room past the staging panel, short of the navball
                // The column goes beside the navball only when that gap is at least MinWidth (200)
                // wide. Otherwise it moves above the navball.
                bool right = tip - col.x >= MinWidth;
                col.w = Math.Min(560f * wideBoost, tip - col.x);
                col.anchorY = H - Margin;
                if (!right) {
                    col.anchorY = nav.y - Margin;
                    tip = W - Margin;
                    // The portraits only narrow the column when their top rises above the new
                    // anchor.
                    if (pp.y < col.anchorY) tip = Math.Min(tip, pp.x - Margin);
                    // The width stays at least 1 even when the portraits start left of col.x.
                    col.w = Math.Max(1f, Math.Min(560f * wideBoost, tip - col.x));
                }
                col.minY = corner; col.maxY = col.anchorY;
                break; }
            case Custom: {
                // at the saved fractions of the view, kept clear of the window edges
                col.w = Math.Min(Math.Min(640f, W * 0.42f) * wideBoost, W - 24f);
                float cx = Clamp01(customX), cy = Clamp01(customY);
                // The saved fraction marks the column's centre, not its left edge, so half the
                // width is subtracted.
                col.x = W * cx - col.w * 0.5f;
                if (col.x > W - Margin - col.w) col.x = W - Margin - col.w;
                // The left-margin check runs last, so on a view narrower than the column plus
                // margins the left edge wins.
                if (col.x < Margin) col.x = Margin;
                col.growUp = true;
                // The anchor stays at least 52px from the top, leaving room for at least one
                // entry, and a margin above the bottom.
                col.anchorY = Math.Min(Math.Max(H * cy, 52f), H - Margin);
                // On a grow-up column minY is the ceiling. Taking the min keeps it from passing
                // below the anchor.
                col.minY = Math.Min(Margin, col.anchorY);
                col.maxY = col.anchorY;
                break; }
            default: {
                // over the navball, centred, growing up from the horizon's line; the staging panel
                // narrows the half-width so the column stays centred.
                float wid = Math.Min(Math.Min(640f, W * 0.42f) * wideBoost, W - 24f) * 0.5f, mid = W * 0.5f;
                col.anchorY = Math.Min(H * AboveNavballY, nav.y - Margin);
                // The anchor stays at least 52px down, unless the navball itself sits higher than
                // that.
                col.anchorY = Math.Max(col.anchorY, Math.Min(52f, nav.y - Margin));
                col.growUp = true;
                col.minY = Math.Min(corner, col.anchorY);   // the top gauges shorten it
                col.maxY = col.anchorY;
                // The staging panel only narrows the half-width when it reaches below the anchor.
                // Narrowing keeps the column centred instead of shifting it.
                if (stg.y < col.anchorY) wid = Math.Min(wid, mid - stg.Right - Margin);
                // portraits reaching up past the anchor either narrow the column or lift it above them
                if (pp.y < col.anchorY && pp.x - Margin - mid < wid) {
                    // The column narrows when that leaves a half-width of at least 100. Otherwise
                    // it keeps its width and rises above the portraits.
                    if (pp.x - Margin - mid >= 100f) wid = pp.x - Margin - mid;
                    else { col.anchorY = pp.y - Margin; col.minY = Math.Min(col.minY, col.anchorY); col.maxY = col.anchorY; }
                }
                if (wid < 1f) wid = 1f;
                col.x = mid - wid;
                col.w = 2f * wid;
                break; }
            }
            // This is the final floor on the width, for whichever branch produced it.
            if (col.w < 1f) col.w = 1f;
            return col;
        }

        /// <summary>Height of an entry panel: padding, an optional label row (plus one
        /// <see cref="LabelGap"/>), and the text.</summary>
        public static float EntryHeight(bool hasLabel, float labelH, float textH)
        {
            return PadY + (hasLabel ? labelH + LabelGap : 0f) + textH + PadY;
        }

        /// <summary>Stacks entries (<paramref name="heights"/>[0] oldest) within the column, keeping
        /// the newest that fit (the first always shows). A grow-up column stacks up from
        /// <see cref="SubColumn.anchorY"/> within <see cref="SubColumn.minY"/>; a grow-down column
        /// runs down from <see cref="SubColumn.anchorY"/> within <see cref="SubColumn.maxY"/>.
        /// Returns the index of the first entry placed.</summary>
        public static int Stack(SubColumn c, float[] heights, int count, SubRect[] rects)
        {
            if (count <= 0) return 0;
            // Count is clipped to both arrays, so a short buffer places fewer entries and never
            // throws.
            if (count > heights.Length) count = heights.Length;
            if (count > rects.Length) count = rects.Length;
            // The available room is measured from the anchor toward the limit the column grows to.
            float room = c.growUp ? c.anchorY - c.minY : c.maxY - c.anchorY, used = 0f;
            int first = count;
            for (int i = count - 1; i >= 0; i--) {
                // A gap is only added once an entry is already kept, since `first < count` means
                // one has been taken.
                float need = used + heights[i] + (first < count ? Gap : 0f);
                // The newest entry, count-1, is always taken even when it alone overflows the
                // room.
                if (first < count && need > room) break;
                used = need; first = i;
            }
            if (c.growUp) {
                float bottom = c.anchorY;
                // The loop goes newest first, so the newest entry sits at the anchor and older
                // ones stack away from it.
                for (int i = count - 1; i >= first; i--) {
                    bottom -= heights[i];
                    rects[i] = new SubRect(c.x, bottom, c.w, heights[i]);
                    bottom -= Gap;
                }
            } else {
                float y = c.anchorY;
                for (int i = first; i < count; i++) {
                    rects[i] = new SubRect(c.x, y, c.w, heights[i]);
                    y += heights[i] + Gap;
                }
            }
            // Entries before `first` get no rect, so callers must start drawing from this index.
            return first;
        }

        /// <summary>True when <paramref name="who"/> is Mission Control's name:
        /// "MC", "CAPCOM", or "Mission Control" in any case.</summary>
        public static bool IsMc(string who)
        {
            if (string.IsNullOrEmpty(who)) return false;
            string s = who.Trim();
            return string.Equals(s, "MC", StringComparison.OrdinalIgnoreCase)
                || string.Equals(s, "Mission Control", StringComparison.OrdinalIgnoreCase)
                || string.Equals(s, "CAPCOM", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The speaker label: the trimmed name, "Mission Control" for MC. Null on an
        /// empty name.</summary>
        public static string SpeakerLabel(string who)
        {
            if (string.IsNullOrEmpty(who)) return null;
            return IsMc(who) ? "Mission Control" : who.Trim();
        }

        /// <summary>The name's palette slot: FNV-1a over the trimmed, lower-cased name, modulo the
        /// palette length, so a name's colour stays the same between lines.</summary>
        public static int ColorIndex(string who)
        {
            string name = (who ?? string.Empty).Trim().ToLowerInvariant();
            // The hash is unsigned, so the modulo is taken on uint before the cast and the slot is
            // never negative. Lower-casing and trimming give "Bob " and "bob" the same colour.
            return unchecked((int)(StableHash.Fnv1a(name) % (uint)Palette.Length));
        }

        /// <summary>The speaker's colour as 0-1 rgb: the palette slot by <see cref="ColorIndex"/>, or
        /// the mission-control amber for MC; the plain colour when <paramref name="colors"/> is off.</summary>
        public static float[] SpeakerColor(string who, bool colors)
        {
            if (!colors) return PlainColor;
            // IsMc is checked first, so "MC", "CAPCOM" and "Mission Control" all get the amber
            // instead of a hashed slot.
            return IsMc(who) ? McColor : Palette[ColorIndex(who)];
        }

        /// <summary>One of the telemetry line shapes for <paramref name="variant"/> (cycled
        /// modulo the shape count), with a link percentage formatted in from 0-1 <paramref name="signal"/>
        /// when the vehicle has a link (clamped to 0..1; a NaN or infinite signal reads as 0).</summary>
        public static string TelemetryLine(int variant, float signal, bool hasLink)
        {
            string[] shapes = hasLink ? TelemetryWithLink : TelemetryNoLink;
            // The double modulo keeps a negative variant in range. For example, -1 with 4 shapes
            // gives 3.
            int i = ((variant % shapes.Length) + shapes.Length) % shapes.Length;
            if (!hasLink) return shapes[i];
            if (float.IsNaN(signal) || float.IsInfinity(signal)) signal = 0f;
            // A signal of 0.456 gives Math.Round(45.6), which is 46.
            int pct = (int)Math.Round((double)(Math.Max(0f, Math.Min(1f, signal)) * 100f));
            // Formatting with the invariant culture keeps the number's digits the same under any
            // system locale.
            return string.Format(CultureInfo.InvariantCulture, shapes[i], pct);
        }

        /// <summary>How long a line shows: its seconds plus the <see cref="DefaultHold"/> beat.</summary>
        public static float Duration(float seconds)
        {
            return Duration(seconds, DefaultHold);
        }

        /// <summary>The same with the line's declared <paramref name="hold"/> beat: clamped to
        /// 0..<see cref="MaxHold"/>, NaN reads as the default, and the line
        /// stays readable for at least 1.2s however short it was spoken.</summary>
        public static float Duration(float seconds, float hold)
        {
            if (float.IsNaN(seconds) || float.IsInfinity(seconds)) seconds = 0f;
            if (float.IsNaN(hold) || float.IsInfinity(hold)) hold = DefaultHold;
            hold = Math.Max(0f, Math.Min(MaxHold, hold));
            // A 0.3s line with the default 0.6 hold gives 0.9, which is raised to the 1.2 floor.
            return Math.Max(1.2f, seconds + hold);
        }

        /// <summary>Fade factor at `now` for an entry shown over [start, end): a
        /// <see cref="FadeIn"/> s ramp in, a <see cref="FadeOut"/> s ramp out,
        /// 0 outside the window.</summary>
        public static float Alpha(float now, float start, float end)
        {
            // The window is half-open: at exactly `end` the entry is already gone.
            if (float.IsNaN(now) || float.IsNaN(start) || float.IsNaN(end) || now >= end || now < start) return 0f;
            // The result is the smaller of the in and out ramps. For example, 0.075s after start
            // it is 0.5, and 0.2s before end it is 0.5.
            float v = Math.Min((now - start) / FadeIn, (end - now) / FadeOut);
            return v > 1f ? 1f : (v < 0f ? 0f : v);
        }

        /// <summary>`size` clamped the way the font does: NaN or infinite reads as the default 1,
        /// and the result sits between 0.7 (the slider's floor) and 1.6 (its ceiling).</summary>
        public static float ClampSize(float size)
        {
            if (float.IsNaN(size) || float.IsInfinity(size)) return 1f;
            return size < 0.7f ? 0.7f : (size > 1.6f ? 1.6f : size);
        }

        /// <summary>Speech point size at `size`, rounded to the nearest point of
        /// <see cref="BaseFont"/>*`size`.</summary>
        public static int FontSize(float size)
        {
            // The font size runs from 0.7 * 15 = 10.5, rounded to 10 under banker's rounding, up
            // to 1.6 * 15 = 24.
            return (int)Math.Round(BaseFont * ClampSize(size));
        }

        /// <summary>Speaker label point size at `size`: <see cref="BaseLabelFont"/>*`size` rounded,
        /// 9 at the floor.</summary>
        public static int LabelFontSize(float size)
        {
            // At the 0.7 floor, 11 * 0.7 = 7.7 rounds to 8, so the 9-point minimum applies.
            return Math.Max(9, (int)Math.Round(BaseLabelFont * ClampSize(size)));
        }

        /// <summary>`text` cut at the last point where `height` is still within `maxHeight`, ended
        /// with "...", backing up to a word boundary when one is near. Text that fits comes back
        /// as-is, as does any text when `height` is null.</summary>
        public static string Ellipsize(string text, Func<string, float> height, float maxHeight)
        {
            if (string.IsNullOrEmpty(text) || height == null) return text ?? string.Empty;
            if (height(text) <= maxHeight) return text;
            Func<int, string> cut = n => text.Substring(0, n).TrimEnd() + "...";
            // The binary search finds the longest prefix whose cut-and-dotted form still fits. It
            // stops at Length-1, since the whole text is already known not to fit.
            int lo = 0, hi = text.Length - 1;
            while (lo < hi) {
                // The +1 rounds mid up, so `lo = mid` always makes progress and the loop ends.
                int mid = (lo + hi + 1) / 2;
                if (height(cut(mid)) <= maxHeight) lo = mid; else hi = mid - 1;
            }
            int at = lo;
            int space = at > 0 ? text.LastIndexOf(' ', at - 1) : -1;
            // The cut backs up to the last space only when that space lies past 60% of the cut.
            // DefaultHold (0.6) is the fraction used here. A lone long word stays cut mid-word.
            if (at < text.Length && text[at] != ' ' && space > at * DefaultHold) at = space;
            // Trailing punctuation is trimmed so the result never reads ",..." or "-...".
            return text.Substring(0, at).TrimEnd(' ', ',', ';', ':', '-') + "...";
        }

        /// <summary>Alpha of texel (px, py) in a size-by-size square whose corners are rounded at
        /// <paramref name="radius"/>: 1 inside, 0 outside, feathered over one texel at the edge.</summary>
        public static float RoundedAlpha(int px, int py, int size, float radius)
        {
            float x = px + 0.5f, y = py + 0.5f;
            // The texel's centre is clamped into the inner square, inset by the radius. The
            // distance from there is nonzero only in the corners.
            float nx = x < radius ? radius : (x > size - radius ? size - radius : x);
            float ny = y < radius ? radius : (y > size - radius ? size - radius : y);
            float dx = x - nx, dy = y - ny;
            float dist = (float)Math.Sqrt(dx * dx + dy * dy);
            // The +0.5 centres a one-texel feather on the arc. A distance of radius gives 0.5.
            float v = radius - dist + 0.5f;
            return v > 1f ? 1f : (v < 0f ? 0f : v);
        }

        private static float Clamp01(float v)
        {
            // NaN reads as the centre of the view.
            if (float.IsNaN(v)) return 0.5f;
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        /// <summary>The anchors the toggle rotates through, in order; <see cref="Column"/> treats
        /// anything not listed as the default above-navball spot.</summary>
        public static readonly string[] Presets = { AboveNavball, Custom, TopLeft, BottomLeft };
        /// <summary>The speaker palette, fixed order: a name hashes to a slot and never reshuffles,
        /// so a speaker keeps its colour between lines.</summary>
        public static readonly float[][] Palette =
        {
            new[] { 0.55f, 0.8f, 1f },
            new[] { 0.55f, 0.95f, 0.68f },
            new[] { 1f, 0.62f, 0.78f },
            new[] { 0.78f, 0.68f, 1f },
            new[] { 0.45f, 0.92f, 0.92f },
            new[] { 0.8f, 0.95f, 0.45f },
            new[] { 1f, 0.58f, 0.5f },
            new[] { 0.86f, 0.89f, 0.95f },
        };
        /// <summary>Mission control's amber.</summary>
        public static readonly float[] McColor = new[] { 1f, 0.74f, 0.25f };
        public static readonly float[] PlainColor = { 0.8f, 0.84f, 0.9f };
        public static readonly float[] TextColor = { 0.94f, 0.96f, 1f };
        public static readonly float[] PanelColor = { 0.03f, 0.05f, 0.08f };
        /// <summary>The telemetry line shapes, link percentage last, cycled by variant.</summary>
        private static readonly string[] TelemetryWithLink =
        {
            "Downlink ping. Link at {0}%.",
            "Data packet sent. Signal {0}%.",
            "Telemetry burst away. Link {0}%.",
            "Housekeeping data sent. Signal {0}%.",
        };
        private static readonly string[] TelemetryNoLink =
        {
            "Downlink ping.",
            "Data packet sent.",
            "Telemetry burst away.",
            "Housekeeping data sent.",
        };
    }
}
