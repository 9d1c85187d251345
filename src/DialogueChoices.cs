using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Veldalix
{
    /// <summary>
    /// Named word choices for unified dialogue tables, read from Phrases/choices.tsv (columns
    /// choice, spanish, english; one option per row). A table row whose spanish or english text
    /// holds {name} for a configured choice is written out once per option of that choice, with
    /// the option's Spanish and English put in place of the marker and "_" plus the option's
    /// number (from 1) added to the row id. The copies keep the row's line key, so they become
    /// alternatives of one line.
    /// </summary>
    public static class DialogueChoices
    {
        static readonly Dictionary<string, List<string[]>> choices = new Dictionary<string, List<string[]>>();
        static readonly Regex Name = new Regex("^[a-z][a-z0-9_]*$");
        static readonly Regex Marker = new Regex("\\{([a-z][a-z0-9_]*)\\}");

        /// <summary>
        /// Replaces the configured choices with those of the file's lines; null (no file) leaves
        /// none. Blank and # lines are skipped, the first other line is the header. A bad row is
        /// reported as "choices.tsv:row: message" and skipped.
        /// </summary>
        public static void Configure(string[] linesOrNull, List<string> errors)
        {
            choices.Clear();
            if (linesOrNull == null) return;
            if (errors == null) errors = new List<string>();
            int name = -1, spanish = -1, english = -1, width = 0;
            for (int n = 0; n < linesOrNull.Length; n++)
            {
                string raw = (linesOrNull[n] ?? string.Empty).TrimEnd('\r');
                if (raw.Trim().Length == 0 || raw.TrimStart().StartsWith("#")) continue;
                string[] f = raw.Split('\t');
                for (int i = 0; i < f.Length; i++) f[i] = f[i].Trim();
                string at = "choices.tsv:" + (n + 1);
                if (width == 0)
                {
                    name = Array.IndexOf(f, "choice"); spanish = Array.IndexOf(f, "spanish"); english = Array.IndexOf(f, "english");
                    // Without these columns no row can be read, so nothing is configured.
                    if (name < 0 || spanish < 0 || english < 0) { errors.Add(at + ": header needs the columns choice, spanish, english"); return; }
                    width = f.Length;
                    continue;
                }
                if (f.Length != width) { errors.Add(at + ": wrong column count"); continue; }
                // A choice name must not be a reserved slot, or {name} would mean two things.
                if (!Name.IsMatch(f[name]) || Slots.IsReserved(f[name])) { errors.Add(at + ": invalid choice name " + f[name]); continue; }
                if (f[spanish].Length == 0 || f[english].Length == 0) { errors.Add(at + ": missing spanish or english"); continue; }
                List<string[]> options;
                if (!choices.TryGetValue(f[name], out options)) choices[f[name]] = options = new List<string[]>();
                options.Add(new[] { f[spanish], f[english] });
            }
        }

        /// <summary>
        /// The rows with every row that names a configured choice replaced by its copies, one per
        /// option; several choices in one row give every combination, for example ids x_1_1,
        /// x_1_2, x_2_1 and x_2_2. Other rows, blank and # lines and the header pass unchanged, so
        /// row numbers after an expanded row count the copies.
        /// </summary>
        public static IList<string> ExpandRows(IList<string> rows, string where, List<string> errors)
        {
            if (rows == null || choices.Count == 0) return rows;
            var result = new List<string>();
            int id = -1, spanish = -1, english = -1;
            bool header = false;
            foreach (string raw in rows)
            {
                if (string.IsNullOrWhiteSpace(raw) || raw.TrimStart().StartsWith("#")) { result.Add(raw); continue; }
                string[] f = raw.Split('\t');
                if (!header) { header = true; id = Array.IndexOf(f, "id"); spanish = Array.IndexOf(f, "spanish"); english = Array.IndexOf(f, "english"); result.Add(raw); continue; }
                // A table without these columns, or a row too short to reach them, is left for
                // DialogueTable to report.
                if (id < 0 || spanish < 0 || english < 0 || f.Length <= Math.Max(id, Math.Max(spanish, english))) { result.Add(raw); continue; }
                var used = new List<string>();
                foreach (Match m in Marker.Matches(f[spanish] + " " + f[english]))
                    if (choices.ContainsKey(m.Groups[1].Value) && !used.Contains(m.Groups[1].Value)) used.Add(m.Groups[1].Value);
                var expanded = new List<string[]> { f };
                foreach (string name in used)
                {
                    var next = new List<string[]>();
                    foreach (string[] row in expanded)
                        for (int k = 0; k < choices[name].Count; k++)
                        {
                            string[] copy = (string[])row.Clone();
                            copy[id] = row[id].Trim() + "_" + (k + 1);
                            copy[spanish] = row[spanish].Replace("{" + name + "}", choices[name][k][0]);
                            copy[english] = row[english].Replace("{" + name + "}", choices[name][k][1]);
                            next.Add(copy);
                        }
                    expanded = next;
                }
                foreach (string[] row in expanded) result.Add(string.Join("\t", row));
            }
            return result;
        }
    }
}
