using System;
using System.Collections.Generic;

namespace Veldalix
{
    /// Named pools of alternative lines, parsed from TSV text with pool, english and an optional spanish
    /// column. Values keep file order; a Spanish cell may carry a gender mark ("m:", "f:", "mp:", "fp:")
    /// and is stored against the English line with its leading conditions stripped.
    /// SubtitleSlots holds the name and value checks.
    public sealed class SlotPools
    {
        private readonly Dictionary<string, List<string>> pools = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, KeyValuePair<string, string>> spanish = new Dictionary<string, KeyValuePair<string, string>>();

        public int Count { get { return pools.Count; } }
        public int SpanishCount { get { return spanish.Count; } }
        public bool Has(string pool)
        {
            return pool != null && pools.ContainsKey(pool);
        }

        /// A pool's values in file order; null for an unknown pool.
        public IList<string> Values(string pool)
        {
            List<string> vs;
            return pool != null && pools.TryGetValue(pool, out vs) ? vs : null;
        }

        /// The gender marks a Spanish cell may start with: masculine, feminine, and their plurals.
        public static readonly string[] Genders = { "m", "f", "mp", "fp" };

        /// The Spanish caption for an English line a pool serves, with its gender mark (null when none);
        /// false when no caption was given.
        public bool Spanish(string pool, string english, out string gender, out string es)
        {
            gender = null;
            es = null;
            KeyValuePair<string, string> entry;
            // The key joins the pool and the English line with a tab. Tab-split lines cannot hold
            // a tab, so keys never collide.
            if (!spanish.TryGetValue(pool + "\t" + english, out entry)) return false;
            gender = entry.Key;
            es = entry.Value;
            return true;
        }

        /// Splits a leading gender mark ("m:", "f:", "mp:", "fp:") off a Spanish cell and returns the
        /// trimmed rest; gender is null when there is no mark.
        public static string SplitGender(string es, out string gender)
        {
            gender = null;
            es = (es ?? string.Empty).Trim();
            int colon = es.IndexOf(':');
            // Only a prefix of one or two characters is tested, so a longer word followed by a
            // colon stays part of the caption.
            if (colon > 0 && colon <= 2 && Array.IndexOf(Genders, es.Substring(0, colon)) >= 0)
            {
                gender = es.Substring(0, colon);
                es = es.Substring(colon + 1).Trim();
            }
            return es;
        }

        /// Parses pool TSV text. Pure: returns the pools and, appended to errors, the problems found (a bad
        /// line is skipped). A line one cell short of the header counts as having an empty last column when
        /// that column is the Spanish one.
        public static SlotPools Parse(IList<string> lines, List<string> errors)
        {
            SlotPools pools = new SlotPools();
            if (lines == null) return pools;
            int c_name = -1, c_eng = -1, c_es = -1, cells = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = (lines[i] ?? string.Empty).TrimEnd('\r');
                // Blank and # lines are skipped before the header, so the first remaining line is
                // taken as the header.
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                string[] a = line.Split('\t');
                if (c_name < 0)
                {
                    // The header's column order is free, but names match exactly and are
                    // case-sensitive.
                    c_name = Array.IndexOf(a, "pool");
                    c_eng = Array.IndexOf(a, "english");
                    c_es = Array.IndexOf(a, "spanish");
                    cells = a.Length;
                    // Without these columns, no line can be read, so parsing stops with the pools
                    // empty.
                    if (c_name < 0 || c_eng < 0)
                    {
                        if (errors != null) errors.Add("pools: header needs pool and english");
                        return pools;
                    }
                    continue;
                }
                // One cell is padded only when spanish is the last column. A short line with any
                // other layout is reported.
                if (a.Length == cells - 1 && c_es == cells - 1)
                {
                    string[] extended = new string[cells];   // trailing Spanish cell left off
                    a.CopyTo(extended, 0);
                    extended[cells - 1] = string.Empty;
                    a = extended;
                }
                if (a.Length != cells) { if (errors != null) errors.Add("pools line " + (i + 1) + ": expected " + cells + " columns"); continue; }
                string name = a[c_name].Trim();
                string eng = a[c_eng].Trim();
                if (!SubtitleSlots.IsSlotName(name)) { if (errors != null) errors.Add("pools line " + (i + 1) + ": pool '" + name + "' must match [a-z_]+"); continue; }
                string problem = SubtitleSlots.ValueProblem(eng);
                if (problem != null) { if (errors != null) errors.Add("pools line " + (i + 1) + ": " + problem); continue; }
                if (SubtitleSlots.IsReserved(name)) { if (errors != null) errors.Add("pools line " + (i + 1) + ": '" + name + "' is a reserved slot name"); continue; }
                List<string> values;
                if (!pools.pools.TryGetValue(name, out values)) pools.pools[name] = values = new List<string>();
                // Repeated English lines keep their first position but can still update the
                // caption below.
                if (!values.Contains(eng)) values.Add(eng);
                if (c_es >= 0 && a[c_es].Trim().Length > 0)
                {
                    string gender, key;
                    // The caption is stored under the English line with its conditions stripped,
                    // so lookups must use that stripped form.
                    SubtitleSlots.SplitConditions(eng, null, out key);
                    string sp = SplitGender(a[c_es], out gender);
                    // The English value was already added to the pool when the caption is
                    // rejected, so the value stays and has no caption.
                    if (sp.Length == 0) { if (errors != null) errors.Add("pools line " + (i + 1) + ": empty spanish after the gender"); continue; }
                    // A later line with the same pool and key overwrites an earlier caption.
                    pools.spanish[name + "\t" + key] = new KeyValuePair<string, string>(gender, sp);
                }
            }
            return pools;
        }
    }
}
