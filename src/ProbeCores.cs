using System.Collections.Generic;

namespace Veldalix
{
    /// <summary>Probe cores and linesets, and the Kerbalism probe wake hysteresis. File mapping only; no voice playback.</summary>
    public static class ProbeCores
    {
        public const string Stayputnik = "stayputnik";
        public const string Okto = "okto";
        public const string Hecs = "hecs";
        public const string RoveMate = "rovemate";
        public const string Snob = "snob";
        public const string Generic = "generic";
        public const string Qbe = "qbe";
        public const string Mk2Drone = "mk2drone";
        public const string Mpo = "mpo";
        public const string Mtm = "mtm";

        /// <summary>
        /// Keys and DisplayNames are parallel arrays and must stay in the same order and length.
        /// </summary>
        public static readonly string[] Keys = new[] {
            Stayputnik, Okto, Hecs, RoveMate, Snob, Qbe, Mk2Drone, Mpo, Mtm, Generic
        };
        public static readonly string[] DisplayNames = new[] {
            "Stayputnik", "OKTO", "HECS", "RoveMate", "Probe", "QBE", "Drone Core", "MPO", "MTM", "Probe"
        };

        /// <summary>Moods authored for every core.</summary>
        public static readonly string[] Moods = new[] {
            "happy", "offended", "curious", "scared", "sleepy", "proud", "bored"
        };

        /// <summary>How far above the drowsy level EC must climb before a probe wakes again.</summary>
        public const float WakeMargin = 0.05f;

        static readonly Dictionary<string, string> Map = new Dictionary<string, string> {
            { "probecoresphere", Stayputnik },    { "probecoresphere_v2", Stayputnik },
            { "probecorecube", Qbe },
            { "probecoreocto", Okto },    { "probecoreocto_v2", Okto },
            { "probecoreocto2", Okto },   { "probecoreocto2_v2", Okto },
            { "probecorehex", Hecs },     { "probecorehex_v2", Hecs },  { "hecs2_probecore", Hecs },
            { "roverbody", RoveMate },    { "roverbody_v2", RoveMate },
            { "probestacksmall", Snob },  { "probestacklarge", Snob },
            { "mk2dronecore", Mk2Drone },
            { "mpoprobe", Mpo },
            { "mtmstage", Mtm }
        };

        /// <summary>Lineset ids, lowercase, each 1 to 32 characters.</summary>
        public const int MaxLinesetIdLength = 32;
        static readonly Dictionary<string, string> linesets = new Dictionary<string, string>();

        public static string Normalise(string partName)
        {
            if (partName == null) return string.Empty;
            // Dots become underscores, so "probeCoreOcto.v2" normalizes to "probecoreocto_v2".
            return partName.Trim().ToLowerInvariant().Replace('.', '_');
        }

        /// <summary>Exact core by part name, or generic.</summary>
        public static string KeyFor(string partName)
        {
            string key;
            return Map.TryGetValue(Normalise(partName), out key) ? key : Generic;
        }

        public static bool IsKnown(string partName)
        {
            return Map.ContainsKey(Normalise(partName));
        }

        /// <summary>First known core among the part names, generic when none is known, or
        /// null for no names.</summary>
        public static string Pick(IList<string> names)
        {
            if (names == null || names.Count == 0) return null;
            for (int i = 0; i < names.Count; i++)
                if (IsKnown(names[i])) return KeyFor(names[i]);
            return Generic;
        }

        public static string DisplayName(string key)
        {
            int i = System.Array.IndexOf(Keys, key);
            if (i >= 0) return DisplayNames[i];
            string name;
            // Falls back to the lineset's display name, then to "Probe".
            return key != null && linesets.TryGetValue(key, out name) ? name : "Probe";
        }

        /// <summary>True for an id of a to z, 0 to 9 and _, within the length limit, that is
        /// neither "any" nor a stock core key.</summary>
        public static bool ValidLinesetId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > MaxLinesetIdLength || id == "any"
                || System.Array.IndexOf(Keys, id) >= 0) return false;
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                // A character passes only if it is a lowercase letter, a digit or an underscore.
                if (c < 'a' || c > 'z') if (c < '0' || c > '9') if (c != '_') return false;
            }
            return true;
        }

        /// <summary>Registers a lineset from a parsed block. False with a reason pushed
        /// into errors when the id is invalid or already registered.</summary>
        public static bool RegisterLineset(IDictionary<string, string> values,
                                           List<string> errors)
        {
            string id;
            // The name is trimmed and lowercased before checking, so "Rover " registers as
            // "rover".
            if (values == null || !values.TryGetValue("name", out id) || string.IsNullOrEmpty(id = id.Trim().ToLowerInvariant()))
            { if (errors != null) errors.Add("lineset without a name"); return false; }
            if (!ValidLinesetId(id))
            { if (errors != null) errors.Add("lineset '" + id + "': the name must be a to z, 0 to 9 and _, at most " + MaxLinesetIdLength + " characters, and not 'any' or a stock core"); return false; }
            // Duplicates are rejected, so the first registration keeps its display name.
            if (linesets.ContainsKey(id)) { if (errors != null) errors.Add("lineset '" + id + "' is registered twice, the first one stays"); return false; }
            string dn;
            linesets[id] = values.TryGetValue("displayName", out dn) && !string.IsNullOrEmpty(dn.Trim()) ? dn.Trim() : "Probe";
            return true;
        }

        public static bool IsLineset(string id)
        {
            return id != null && linesets.ContainsKey(id);
        }

        /// <summary>True when a clip key is a probe key that can have lines.</summary>
        public static bool IsLinesKey(string key)
        {
            return key != null && (System.Array.IndexOf(Keys, key) >= 0 || linesets.ContainsKey(key));
        }

        /// <summary>Every cue-file key, builtins in order and lineset ids alphabetically.</summary>
        public static string[] LinesKeys()
        {
            List<string> mine = new List<string>(linesets.Keys);
            mine.Sort(System.StringComparer.Ordinal);
            string[] all = new string[Keys.Length + mine.Count];
            System.Array.Copy(Keys, all, Keys.Length);
            mine.CopyTo(all, Keys.Length);
            return all;
        }

        public static void ClearLinesets()
        {
            // Linesets are static and persist until this is called.
            linesets.Clear();
        }

        /// <summary>Keys whose lines come from the generic core. Empty: every key uses its own.</summary>
        public static readonly string[] BorrowGenericLines = new string[0];

        public static string DefaultLines(string key)
        {
            return System.Array.IndexOf(BorrowGenericLines, key) >= 0 ? Generic : key;
        }

        /// <summary>Folder of the probe data files.</summary>
        public const string DataFolder = "beeps/probe_data";

        public static string Folder(string core, string mood)
        {
            return "beeps/probe_" + core + "_" + mood;
        }

        /// <summary>Every probe mood folder, one for each core and mood.</summary>
        public static string[] Folders()
        {
            // Covers only the stock keys, not registered linesets: 10 keys times 7 moods gives 70
            // folders.
            string[] list = new string[Keys.Length * Moods.Length];
            int i = 0;
            for (int k = 0; k < Keys.Length; k++)
                for (int m = 0; m < Moods.Length; m++)
                    list[i++] = Folder(Keys[k], Moods[m]);
            return list;
        }
    }
}
