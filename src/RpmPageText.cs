/*
 * Turns a log of subtitle lines into fixed-width rows: Block converts one line into coloured rows
 * through Clean, Wrap and Escape, and Build stacks blocks newest first under a header, then writes
 * them oldest first. Widths are measured in display cells through RpmUnicodeText, so Fit, Wrap,
 * Dots and Title all truncate by cells. ClampScroll and KeepPlace hold a scroll offset, counted in
 * lines back from the newest.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Veldalix
{
    // A comms page for RasterPropMonitor (Community Resource Pack) SCREEN internal modules.
    // Pure text construction, no Unity.
    public static class RpmPageText
    {
        public const int MaxRowsPerLine = 4;   // A chatty line cannot bury older lines.
        public const string EmptyText = "No comms.";
        public const string OffText = "Subtitles are off in the Veldalix settings.";

        private static readonly float[] OldColor = { 0.55f, 0.58f, 0.64f };
        private static readonly float[] NoteColor = { 0.60f, 0.86f, 0.74f };
        private static readonly float[] FooterColor = { 0.81f, 0.89f, 0.96f };

        // `footer` reserves the bottom row for a hint.
        public static string Build(RpmLine[] lines, int count, int width, int height,
                                   string title, bool showSpeaker, bool colors)
        {
            return Build(lines, count, width, height, title, showSpeaker, colors, null);
        }

        public static string Build(RpmLine[] lines, int count, int width, int height,
                                   string title, bool showSpeaker, bool colors, string footer)
        {
            bool ignored;
            return Build(lines, count, width, height, title, showSpeaker, colors, footer, out ignored);
        }

        // Also reports whether logged lines older than the window still exist to scroll to.
        public static string Build(RpmLine[] lines, int count, int width, int height,
                                   string title, bool showSpeaker, bool colors, string footer,
                                   out bool olderHidden)
        {
            // Pages smaller than 8 columns or 2 rows are laid out at those sizes; a null array
            // counts as empty and count cannot exceed the array.
            if (width < 8) width = 8;
            if (height < 2) height = 2;      // A header and any row below it.
            if (lines == null) count = 0;
            if (count > (lines != null ? lines.Length : 0)) count = lines.Length;

            var rows = new List<string>(height);
            rows.Add(Escape(string.IsNullOrEmpty(title) ? Title("Comms", width) : Fit(title, width)));

            // A footer costs two rows, a blank spacer and the hint, and is dropped below four
            // rows: height 10 with a footer leaves 7 rows for lines.
            var reserveFooter = !string.IsNullOrEmpty(footer) && height >= 4;
            var budget = height - 1 - (reserveFooter ? 2 : 0);
            var blocks = new List<List<string>>();
            var used = 0;
            var first = count;
            // Each block after the first also costs a blank separator. With budget 7, a 3-row
            // newest block uses 3, a 2-row block brings it to 6, and a following 1-row block would
            // need 2 more, so the loop stops; first ends as the oldest line shown.
            for (var i = count - 1; i >= 0 && used < budget; i--)   // Newest first.
            {
                var block = Block(lines[i], width, showSpeaker, colors);
                if (block.Count == 0) continue;                     // Stage directions, "..."
                var cost = block.Count + (blocks.Count > 0 ? 1 : 0);
                if (used + cost > budget)
                {
                    // Only when even the newest block does not fit is it cut to the budget, so a
                    // long newest line still shows its first rows.
                    if (blocks.Count == 0)                          // One enormous line
                    {
                        block.RemoveRange(budget, block.Count - budget);
                        blocks.Add(block);
                        used = budget;
                        first = i;
                    }
                    break;
                }
                blocks.Add(block);
                used += cost;
                first = i;
            }
            olderHidden = false;
            // Lines with blank text are skipped here as in Block, so olderHidden is set only when
            // scrolling would reveal something.
            for (var i = 0; i < first; i++)
                if (Clean(lines[i].text).Length > 0) { olderHidden = true; break; }

            if (blocks.Count == 0)
            {
                rows.Add(string.Empty);
                rows.Add(Tag(OldColor) + " " + Escape(Fit(EmptyText, width - 1)));
            }

            // Oldest at the top of the remaining area, the order a conversation is read in.
            for (var b = blocks.Count - 1; b >= 0; b--)
            {
                // blocks holds newest first, so walking it backwards puts the oldest at the top
                // with a blank row between neighbours.
                rows.AddRange(blocks[b]);
                if (b > 0) rows.Add(string.Empty);
            }
            if (reserveFooter)
            {
                while (rows.Count < height - 1) rows.Add(string.Empty);
                rows.Add(Tag(FooterColor) + Escape(Fit(footer, width)));  // The bottom row.
            }
            return string.Join(Environment.NewLine, rows.ToArray());
        }

        // Keeps the scroll within the logged lines; 0 when there are none.
        public static int ClampScroll(int scroll, int count)
        {
            // Example: with 5 lines a scroll of 9 becomes 4, leaving the oldest line in view;
            // negatives become 0.
            if (count <= 0 || scroll < 0) return 0;
            return scroll > count - 1 ? count - 1 : scroll;
        }

        // A scrolled view stays put while new lines arrive.
        public static int KeepPlace(int scroll, int added, int count)
        {
            // At scroll 0 the view follows new lines; otherwise it moves back by the added count,
            // so scroll 2 with 3 new lines of 32 becomes 5.
            return scroll <= 0 || added <= 0 ? scroll : ClampScroll(scroll + added, count);
        }

        // Moves an existing full-screen page down without changing its generated width.
        public static string Pad(string page, int topRows)
        {
            if (topRows <= 0) return page ?? string.Empty;
            var padding = new StringBuilder();
            for (var i = 0; i < Math.Min(topRows, 10); i++) padding.Append(Environment.NewLine);
            return padding.Append(page).ToString();
        }

        public static string Off(int width, string title)
        {
            if (width < 8) width = 8;
            var rows = new StringBuilder();
            rows.Append(Escape(string.IsNullOrEmpty(title) ? Title("Comms", width) : Fit(title, width)))
                .Append(Environment.NewLine).Append(Environment.NewLine);
            // One column goes to the space after each colour tag, and the notice is kept to four
            // rows.
            var wrapped = Wrap(OffText, width - 1, 4);
            for (var i = 0; i < wrapped.Count; i++)
            {
                if (i > 0) rows.Append(Environment.NewLine);
                // OldColor, not FooterColor: the setting is off, and off is off.
                rows.Append(Tag(OldColor)).Append(' ').Append(Escape(wrapped[i]));
            }
            return rows.ToString();
        }

        /// <summary>
        /// Yields nothing for blank text, up to two starred rows for a note, otherwise an optional
        /// speaker row and up to MaxRowsPerLine speech rows; lines that are not live use dimmer
        /// colours.
        /// </summary>
        public static List<string> Block(RpmLine line, int width, bool showSpeaker, bool colors)
        {
            var rows = new List<string>(1 + MaxRowsPerLine);
            var text = Clean(line.text);
            if (text.Length == 0) return rows;

            if (line.note)
            {
                var tag = Tag(line.live ? NoteColor : OldColor);
                foreach (var row in Wrap("* " + text, width, 2))
                    rows.Add(tag + Escape(row));
                return rows;
            }

            var who = showSpeaker ? SubtitleLayout.SpeakerLabel(Clean(line.who)) : null;
            if (!string.IsNullOrEmpty(who))
            {
                var color = SubtitleLayout.SpeakerColor(line.who, colors);
                rows.Add(Tag(line.live ? color : Dim(color)) + Escape(Fit(who, width)));
            }
            var speech = Tag(line.live ? SubtitleLayout.TextColor : OldColor);
            foreach (var row in Wrap(text, width, MaxRowsPerLine))
                rows.Add(speech + Escape(row));
            return rows;
        }

        // Greedy, word-based, truncated with "..." at the row budget. Words longer than a
        // row are split; blank text yields no rows.
        public static List<string> Wrap(string text, int width, int maxRows)
        {
            var rows = new List<string>();
            if (string.IsNullOrEmpty(text) || width < 1 || maxRows < 1) return rows;

            var row = new StringBuilder();
            var truncated = false;
            foreach (var word0 in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var word = word0;
                while (word.Length > 0)
                {
                    // room leaves one cell for the joining space: a 5-cell row at width 10 admits
                    // a word of at most 4 cells.
                    var room = row.Length == 0 ? width : width - RpmUnicodeText.Cells(row.ToString()) - 1;
                    if (RpmUnicodeText.Cells(word) <= room)
                    {
                        if (row.Length > 0) row.Append(' ');
                        row.Append(word);
                        word = string.Empty;
                    }
                    else if (row.Length > 0)
                    {
                        rows.Add(row.ToString());
                        row.Length = 0;
                    }
                    else
                    {
                        var take = RpmUnicodeText.PrefixLength(word, width);
                        // A lone extended glyph keeps its surrogate pair in one row.
                        if (take == 0) take = RpmUnicodeText.CodeAt(word, 0) > 0xFFFF ? 2 : 1;
                        rows.Add(word.Substring(0, take));
                        word = word.Substring(take);
                    }
                    // Collection stops once one row more than the budget exists, which shows text
                    // was cut.
                    if (rows.Count > maxRows) { truncated = true; break; }
                }
                if (truncated) break;
            }
            if (!truncated && row.Length > 0) rows.Add(row.ToString());
            // Example: "alpha beta gamma" at width 10 and one row yields "alpha beta" and "gamma";
            // the extra row is dropped and Dots turns the kept row into "alpha...".
            if (rows.Count > maxRows)
            {
                rows.RemoveRange(maxRows, rows.Count - maxRows);
                truncated = true;
            }
            if (truncated) rows[maxRows - 1] = Dots(rows[maxRows - 1], width);
            return rows;
        }

        // The "..." marks text cut off by the row budget: replace the end of the row.
        private static string Dots(string row, int width)
        {
            // Keeps what fits in width - 3 cells, backs up to the last space only when it lies
            // beyond 60% of that, and trims trailing spaces and ,;:- before the dots.
            var keep = RpmUnicodeText.PrefixLength(row, Math.Max(0, width - 3));
            var head = row.Substring(0, keep);
            var cut = head.LastIndexOf(' ');
            // Do not cut a long first word back to almost nothing.
            if (cut > (int)(keep * 0.6f)) head = head.Substring(0, cut);
            return head.TrimEnd(new[] { ' ', ',', ';', ':', '-' }) + "...";
        }

        public static string Title(string name, int width)
        {
            var mid = " " + name + " ";
            var midw = RpmUnicodeText.Cells(mid);
            if (midw >= width) return Fit(name, width);
            // The odd dash goes right: "Comms" at width 20 gives 6 dashes, " Comms ", then 7
            // dashes.
            var left = (width - midw) / 2;
            return new string('-', left) + mid + new string('-', width - left - midw);
        }

        public static string Fit(string s, int width)
        {
            if (s == null) return string.Empty;
            if (RpmUnicodeText.Cells(s) <= width) return s;
            // At 3 cells or fewer there is no room for dots, so text is just cut; "Transmission"
            // at width 8 becomes "Trans..." when each character is one cell.
            return width <= 3 ? s.Substring(0, RpmUnicodeText.PrefixLength(s, width))
                              : s.Substring(0, RpmUnicodeText.PrefixLength(s, width - 3)) + "...";
        }

        // Typographic punctuation and breaks, flattened to plain characters.
        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var b = new StringBuilder(s.Length);
            foreach (var ch in s)
            {
                switch (ch)
                {
                    // Line breaks and tabs become spaces so a line wraps as one paragraph.
                    case '\t': case '\n': case '\r': b.Append(' '); break;
                    case '‘': case '’': b.Append('\''); break;
                    case '“': case '”': b.Append('\"'); break;
                    case '–': case '—': b.Append('-'); break;
                    case '…': b.Append("..."); break;
                    case '\u00A0': b.Append(' '); break;
                    default: b.Append(ch); break;
                }
            }
            return b.ToString().Trim();
        }

        // '[' starts RPM's colour tags, so it is escaped; "$&$" is collapsed.
        public static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Each pass shortens every "$&$" by one character, repeating until none remains.
            if (s.IndexOf('[') >= 0) s = s.Replace("[", "[[]");
            while (s.IndexOf("$&$", StringComparison.Ordinal) >= 0)
                s = s.Replace("$&$", "$&");
            return s;
        }

        // An opaque hex RGBA colour tag.
        public static string Tag(float[] rgb)
        {
            // Example: {1, 0.5, 0} gives "[#ff8000ff]", since 127.5 rounds to the even 128.
            return "[#" + Hex(rgb, 0) + Hex(rgb, 1) + Hex(rgb, 2) + "ff]";
        }

        private static string Hex(float[] rgb, int i)
        {
            // Missing components and NaN count as 1; values are clamped to 0..1 before scaling to
            // 0..255.
            var v = rgb != null && rgb.Length > i ? rgb[i] : 1f;
            if (float.IsNaN(v)) v = 1f;
            return ((int)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f)).ToString("x2");
        }

        private static float[] Dim(float[] c)
        {
            // Returns a new array, leaving the shared colour unchanged; c needs at least three
            // entries.
            return new[] { c[0] * 0.6f, c[1] * 0.6f, c[2] * 0.6f };
        }
    }
}
