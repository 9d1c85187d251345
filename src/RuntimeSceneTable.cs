/*
 * Turns a tab-separated dialogue table into clip rows in two passes. Expand reads the first
 * non-comment row as the header and lowers each scene or probe row onto a fixed compiler column
 * layout, filling defaults and sharing state values between related rows. Compile validates that
 * expanded table, drops probe rows, merges condition labels into the English text and writes rows
 * in its own output column order. Tables that DialogueTable.IsUnified accepts skip both passes and
 * go through DialogueTable instead, while IsSceneFile and TemplateRows use the same header and
 * kind test to detect or strip scene and probe rows.
 */
using System;
using System.Collections.Generic;

namespace Veldalix
{
    /// Scene and probe rows of a dialogue table, lowered onto the clip
    /// compiler's column layout. Two extra columns (`conditions`,
    /// `spanish_rt`) carry what the plain row shape cannot express.
    public static class RuntimeSceneTable
    {
        /// <summary>
        /// True for a unified table, or when a data row after the header has kind scene or probe.
        /// False for null input, for a header without a kind column, or when no such row exists.
        /// Blank and #-prefixed lines are skipped, and a row too short to reach the kind column is
        /// passed over.
        /// </summary>
        public static bool IsSceneFile(IList<string> rows)
        {
            if (rows == null)
            {
                return false;
            }
            if (DialogueTable.IsUnified(rows))
            {
                return true;
            }
            int kindColumn = -1;
            foreach (var raw in rows)
            {
                if (string.IsNullOrEmpty(raw) || raw.StartsWith("#"))
                {
                    continue;
                }
                var cells = raw.Split('\t');
                if (kindColumn < 0)
                {
                    kindColumn = Array.IndexOf(cells, "kind");
                    if (kindColumn < 0)
                    {
                        return false;
                    }
                }
                else if (kindColumn < cells.Length
                    && (cells[kindColumn] == "scene" || cells[kindColumn] == "probe"))
                {
                    return true;
                }
            }
            return false;
        }

        /// Rows with scene and probe rows removed; the header is kept. A
        /// unified file is returned whole.
        public static List<string> TemplateRows(IList<string> rows)
        {
            if (DialogueTable.IsUnified(rows))
            {
                return new List<string>(rows);
            }
            var kept = new List<string>();
            int kindColumn = -1;
            foreach (var raw in rows)
            {
                if (string.IsNullOrEmpty(raw) || raw.StartsWith("#"))
                {
                    continue;
                }
                var cells = raw.Split('\t');
                // The first kept row is taken as the header and always kept. If it has no kind
                // column, kindColumn stays -1, so each later row is again treated as a header
                // candidate and kept as well.
                if (kindColumn < 0)
                {
                    kindColumn = Array.IndexOf(cells, "kind");
                    kept.Add(raw);
                    continue;
                }
                if (kindColumn >= cells.Length || (cells[kindColumn] != "scene" && cells[kindColumn] != "probe"))
                {
                    kept.Add(raw);
                }
            }
            return kept;
        }

        /// The table as the compiler should see it: scene and probe rows
        /// lowered onto the compiler's columns, rows with the wrong column
        /// count passed through as they stand.
        public static IList<string> Expand(IList<string> rows)
        {
            // The first five columns, id through english, are copied from the row. Any column from
            // scene onward (index 5 and up) may also be set by a key=value token in the when cell.
            string[] compilerColumns =
            {
                "id", "kind", "when", "spanish", "english", "scene", "seq", "event",
                "role", "severity", "band", "gender", "phase", "cause", "trait",
                "persona", "topic", "core", "beep", "body", "conditions",
            };
            // State values that a later row with the same kind, scene and body copies from the
            // first such row.
            string[] stateColumns =
            {
                "event", "severity", "band", "phase", "cause", "trait", "persona", "topic", "core",
            };
            var output = new List<string> { string.Join("\t", compilerColumns) };
            // Scene rows that share kind, scene and body inherit the state
            // values resolved for the first of them; a row's own values still win.
            var prior = new Dictionary<string, Dictionary<string, string>>();

            // columns maps each trimmed header name to its index. width is the header's cell
            // count, which a data row must match to be lowered.
            Dictionary<string, int> columns = null;
            int width = 0;
            for (int r = 0; r < rows.Count; r++)
            {
                var raw = rows[r];
                if (string.IsNullOrWhiteSpace(raw) || raw.TrimStart().StartsWith("#"))
                {
                    continue;
                }
                var cells = raw.Split('\t');
                if (columns == null)
                {
                    columns = new Dictionary<string, int>();
                    width = cells.Length;
                    for (int c = 0; c < cells.Length; c++)
                    {
                        columns[cells[c].Trim()] = c;
                    }
                    continue;
                }
                // A row with a different cell count is copied raw into the output, where Compile
                // checks its cell count against the expanded header.
                if (cells.Length != width)
                {
                    output.Add(raw);
                    continue;
                }
                Func<string, string> value = key => columns.ContainsKey(key) ? cells[columns[key]].Trim() : string.Empty;
                if (value("kind") != "scene" && value("kind") != "probe")
                {
                    continue;
                }
                var concrete = new Dictionary<string, string>();
                var backgroundTokens = new List<string>();
                var enAlternatives = value("english").Split('|');
                var lineGender = new string[enAlternatives.Length];
                // Each space-separated when token goes one of three ways. A token v<n>=... with n
                // from 1 to the number of English alternatives sets that alternative's gender
                // label, with commas turned into spaces. A key=value token with a key from scene
                // onward becomes a concrete value. Anything else, including a token without '=',
                // stays a background condition. Example: english "Hi|Hello" with when "v2=f,m
                // severity=alarm docked" gives lineGender [null, "f m"], concrete severity=alarm
                // and the background token "docked".
                foreach (var token in value("when").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var equals = token.IndexOf('=');
                    var key = equals > 0 ? token.Substring(0, equals) : string.Empty;
                    if (key.StartsWith("v") && int.TryParse(key.Substring(1), out int alternative)
                        && alternative > 0 && alternative <= lineGender.Length)
                    {
                        lineGender[alternative - 1] = token.Substring(equals + 1).Replace(',', ' ');
                        continue;
                    }
                    if (Array.IndexOf(compilerColumns, key) >= 5)
                    {
                        concrete[key] = token.Substring(equals + 1);
                    }
                    else
                    {
                        backgroundTokens.Add(token);
                    }
                }
                // A non-empty cell in the row itself wins over a when token for the same column,
                // because it is written into concrete afterwards.
                foreach (var key in compilerColumns)
                {
                    if (Array.IndexOf(compilerColumns, key) >= 5 && value(key).Length > 0)
                    {
                        concrete[key] = value(key);
                    }
                }
                var resolved = new Dictionary<string, string>();
                foreach (var key in compilerColumns)
                {
                    resolved[key] = value(key);
                }
                // A row without a scene value falls back to its id, so such rows each form their
                // own scene. The state columns start at chatter, calm, crew, both and any.
                resolved["scene"] = concrete.ContainsKey("scene") ? concrete["scene"] : value("id");
                resolved["seq"] = "1";
                resolved["event"] = "chatter";
                resolved["role"] = "crew";
                resolved["severity"] = "chatter";
                resolved["band"] = "calm";
                resolved["gender"] = "both";
                resolved["beep"] = string.Empty;
                resolved["body"] = concrete.ContainsKey("body") ? concrete["body"] : string.Empty;
                foreach (var key in new[] { "phase", "cause", "trait", "persona", "topic", "core" })
                {
                    resolved[key] = "any";
                }
                // Precedence runs from lowest to highest: defaults, then the values stored for the
                // first row with the same kind:scene:body key, then concrete values. The stored
                // values are that first row's fully resolved ones, so a second row in scene s1
                // with an empty body and no severity of its own takes the first row's severity.
                var shareKey = resolved["kind"] + ":" + resolved["scene"] + ":" + resolved["body"];
                if (prior.TryGetValue(shareKey, out var shared))
                {
                    foreach (var key in stateColumns)
                    {
                        resolved[key] = shared[key];
                    }
                }
                foreach (var entry in concrete)
                {
                    resolved[entry.Key] = entry.Value;
                }
                if (!prior.ContainsKey(shareKey))
                {
                    prior[shareKey] = new Dictionary<string, string>(resolved);
                }
                // The when cell is rebuilt from the background tokens only, passed through
                // RuntimeLines.ConditionTokens with this row's value lookup.
                resolved["when"] = string.Join(" ", RuntimeLines.ConditionTokens(string.Join(" ", backgroundTokens.ToArray()), value).ToArray());
                for (int i = 0; i < lineGender.Length; i++)
                {
                    if (lineGender[i] == null)
                    {
                        lineGender[i] = string.Empty;
                    }
                }
                // Without an explicit conditions value, the gender labels are joined with " | ",
                // one slot per English alternative and empty where no v<n> token was given. The
                // example above gives " | f m".
                resolved["conditions"] = concrete.ContainsKey("conditions")
                    ? concrete["conditions"] : string.Join(" | ", lineGender);
                var cells5 = new List<string>();
                foreach (var key in compilerColumns)
                {
                    cells5.Add(resolved[key]);
                }
                output.Add(string.Join("\t", cells5.ToArray()));
            }
            return output;
        }

        /// <summary>
        /// Each problem adds a "where:row: message" string to errors and skips that row, and a
        /// missing required header column ends the pass with only the output header. Row numbers
        /// count rows of the expanded table, with its header as row 1, not rows of the input.
        /// </summary>
        public static List<string> Compile(IList<string> rows, string where, List<string> errors)
        {
            if (DialogueTable.IsUnified(rows))
            {
                return DialogueTable.Parse(rows, where, errors).SceneRows();
            }
            rows = Expand(rows);
            var outputColumns = new[]
            {
                "clip_key", "event", "severity", "band", "role", "scene", "seq", "gender",
                "phase", "cause", "trait", "persona", "topic", "core", "beep",
                "spanish", "english", "spanish_rt", "body", "runtime", "when",
            };
            var output = new List<string> { string.Join("\t", outputColumns) };

            Dictionary<string, int> columns = null;
            for (int r = 0; r < rows.Count; r++)
            {
                if (string.IsNullOrEmpty(rows[r]) || rows[r].StartsWith("#"))
                {
                    continue;
                }
                var cells = rows[r].Split('\t');
                if (columns == null)
                {
                    columns = new Dictionary<string, int>();
                    for (int c = 0; c < cells.Length; c++)
                    {
                        columns[cells[c]] = c;
                    }
                    foreach (var required in new[] { "id", "kind", "when", "spanish", "english", "scene", "seq", "event", "role" })
                    {
                        if (!columns.ContainsKey(required))
                        {
                            errors.Add(where + ": missing " + required);
                            return output;
                        }
                    }
                    continue;
                }
                // Rows that Expand passed through unchanged are reported here when their cell
                // count differs from the header's.
                if (cells.Length != columns.Count)
                {
                    errors.Add(where + ":" + (r + 1) + ": wrong column count");
                    continue;
                }
                Func<string, string> value = key => columns.ContainsKey(key) ? cells[columns[key]].Trim() : string.Empty;
                // Probe rows are dropped, so only kind scene rows produce output.
                if (value("kind") == "probe")
                {
                    continue;
                }
                if (value("kind") != "scene")
                {
                    errors.Add(where + ":" + (r + 1) + ": expected kind=scene or probe");
                    continue;
                }
                var runtime = new List<string>();
                // The when cell is checked by wrapping it in a one-row table with a fixed id, kind
                // and text and parsing that through RuntimeLines.Parse. Any message the parse adds
                // turns the row into an error.
                RuntimeLines.Parse(new List<string>
                {
                    "id\tkind\twhen\tspanish\tenglish",
                    "condition_check\treport\t" + value("when") + "\tHola.\tHello.",
                }, runtime);
                if (runtime.Count > 0)
                {
                    errors.Add(where + ":" + (r + 1) + ": " + string.Join("; ", runtime.ToArray()));
                    continue;
                }

                var spanish = value("spanish").Split('|');
                var english = value("english").Split('|');
                var conditions = value("conditions").Split('|');
                // A row whose role is probe skips the Spanish/English pairing check and gets empty
                // spanish and spanish_rt cells. A non-empty conditions value must have as many
                // alternatives as english.
                bool probe = value("role") == "probe";
                if ((!probe && spanish.Length != english.Length)
                    || (value("conditions").Length > 0 && conditions.Length != english.Length))
                {
                    errors.Add(where + ":" + (r + 1) + ": Spanish, English and conditions must have paired alternatives");
                    continue;
                }
                // Each non-blank condition label is prefixed to its English alternative. With
                // conditions " | f m" and english "Hi|Hello", the result is "Hi | [f m] Hello".
                for (int i = 0; i < english.Length; i++)
                {
                    if (i < conditions.Length && conditions[i].Trim().Length > 0)
                    {
                        english[i] = "[" + conditions[i].Trim() + "] " + english[i].Trim();
                    }
                }

                // Cells are first looked up by output column name, which leaves clip_key,
                // spanish_rt and runtime empty. Fixed indexes then fill clip_key (0) from id,
                // runtime (19) with 1, and spanish (15), english (16) and spanish_rt (17).
                var output5 = new string[outputColumns.Length];
                for (int i = 0; i < outputColumns.Length; i++)
                {
                    output5[i] = value(outputColumns[i]);
                }
                output5[0] = value("id");
                output5[19] = "1";
                // The spanish cell holds only the first alternative, with each {placeholder} other
                // than {body} replaced by valor, so "Hola {name}, {body}" becomes "Hola valor,
                // {body}". spanish_rt keeps the full text with all alternatives.
                output5[15] = probe ? string.Empty : System.Text.RegularExpressions.Regex.Replace(spanish[0].Trim(), @"\{(?!body\})[^}]+\}", "valor");
                output5[16] = string.Join(" | ", english);
                output5[17] = probe ? string.Empty : value("spanish");
                output.Add(string.Join("\t", output5));
            }
            return output;
        }
    }
}
