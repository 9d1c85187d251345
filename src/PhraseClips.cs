/*
 * Loads Veldalix's phrase data from GameData and serves it to playback as scene tables, runtime
 * voice templates and audio clips. Build runs LoadSceneTables once. That method reads choices and
 * pools, compiles Crew scene files, and appends Extra and Probe rows into one PhraseTable. It then
 * calls LoadRuntimeTemplates, which merges Crew templates, Compat lines, each mod's own lines and
 * Probe templates into allRuntimeTemplates. ModOf reads a template's owning mod from its Where
 * path, and muting only filters allRuntimeTemplates into runtimeTemplates, so unmuting reads no
 * files. Clips made at runtime sit in a URL-keyed cache capped by a queue of 64; Clip, Playable
 * and LinesFor check that cache and the runtimeCanSpeak hook to decide what can be voiced.
 */
using System;

namespace Veldalix
{
    public static class PhraseClips
    {
        /// <summary>
        /// Null until a scene load succeeds, and set back to null when reading throws; Loaded is
        /// false in both cases and also when the parsed table has no entries.
        /// </summary>
        public static PhraseTable table;
        public const string ProbeRuntimeRel = "GameData/Veldalix/Phrases/Probe";
        public const string ExtraRel = "GameData/Veldalix/Phrases/Extra";
        /// <summary>
        /// Counts the Extra files appended plus every Probe file found, from Veldalix's folder or
        /// another mod's; reset on each scene load.
        /// </summary>
        public static int extraFiles;
        /// <summary>
        /// Starts empty and is replaced by whatever SlotPools.Parse returns on each scene load.
        /// </summary>
        public static SlotPools pools = new SlotPools();
        public const string RuntimeRel = "GameData/Veldalix/Phrases/Crew";
        public const string CompatRel = "GameData/Veldalix/Compat";
        /// <summary>
        /// The active templates, which are allRuntimeTemplates minus those of muted mods.
        /// ApplyModMutes rebuilds this as a new list, so anyone holding an older reference keeps
        /// the old contents.
        /// </summary>
        public static System.Collections.Generic.List<RuntimeTemplate> runtimeTemplates = new System.Collections.Generic.List<RuntimeTemplate>();
        /// <summary>
        /// Every loaded template, muted or not; muting never removes from it, which is what lets a
        /// mod be switched back on without a reload.
        /// </summary>
        public static System.Collections.Generic.List<RuntimeTemplate> allRuntimeTemplates = new System.Collections.Generic.List<RuntimeTemplate>();
        /// <summary>
        /// Mod names are compared ordinally and case-sensitively, matching the prefix ModOf cuts
        /// from a Where path.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<string> mutedMods =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Optional hook asked whether an entry with no cached clip can still be spoken; when it is
        /// null, only cached clips count as voiced.
        /// </summary>
        public static Func<PhraseEntry, bool> runtimeCanSpeak;
        /// <summary>
        /// Rises by one only after a table parse that did not throw; the failure path leaves it
        /// unchanged.
        /// </summary>
        public static int SceneGeneration { get; private set; }
        /// <summary>
        /// Set before the first load, so Build reads files at most once even if that load fails;
        /// ReloadRuntimeTemplates goes around this flag.
        /// </summary>
        static bool built;
        /// <summary>
        /// Error count from the last LoadRuntimeTemplates that got past parsing;
        /// ReloadRuntimeTemplates reports it.
        /// </summary>
        static int lastRuntimeErrors;
        /// <summary>
        /// Clips keyed by ClipUrl; SetRuntimeClip adds to it, and entries leave when the runtime
        /// queue trims them.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.AudioClip> clips =
            new System.Collections.Generic.Dictionary<string, UnityEngine.AudioClip>();
        public static int clipCount;
        /// <summary>
        /// Readable summary of the last scene load, or the message of the exception that stopped
        /// it.
        /// </summary>
        public static string status = "not loaded";
        public static int sceneCount;
        public static int subtitleOnlyCount;
        public static int probeSceneCount;
        /// <summary>
        /// Per-mod template counts, rebuilt after each template load; the ordinal sort gives the
        /// log and the sums a stable mod order.
        /// </summary>
        public static readonly System.Collections.Generic.SortedDictionary<string, int> modTemplateCounts =
            new System.Collections.Generic.SortedDictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Holds Compat folders whose assembly was loaded and that held at least one .tsv file on
        /// the last load.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<string> compatMods =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        public static bool Loaded { get { return table != null && table.Count > 0; } }

        /// <summary>
        /// Loads once per process, and later calls return at once; ReloadRuntimeTemplates is the
        /// way to read the files again.
        /// </summary>
        public static void Build()
        {
            if (built)
                return;
            built = true;
            LoadSceneTables();
        }

        static void LoadSceneTables()
        {
            // Counters are reset before the try, so after a failed read they stay at zero while
            // status reports the error.
            DialogueTable.Clear();
            clipCount = 0;
            sceneCount = 0;
            subtitleOnlyCount = 0;
            probeSceneCount = 0;
            // Collects parse problems from every reader below instead of throwing; only the first
            // ten are logged.
            var errors = new System.Collections.Generic.List<string>();
            try
            {
                string choicesFile = System.IO.Path.Combine(KSPUtil.ApplicationRootPath,
                    "GameData/Veldalix/Phrases/choices.tsv");
                // Configure is called on every load, with null when choices.tsv is absent;
                // pools.tsv below is handled the same way.
                DialogueChoices.Configure(System.IO.File.Exists(choicesFile)
                    ? System.IO.File.ReadAllLines(choicesFile,
                        System.Text.Encoding.UTF8) : null, errors);
                string poolsFile = System.IO.Path.Combine(KSPUtil.ApplicationRootPath,
                    "GameData/Veldalix/Phrases/pools.tsv");
                pools = SlotPools.Parse(System.IO.File.Exists(poolsFile)
                    ? System.IO.File.ReadAllLines(poolsFile,
                        System.Text.Encoding.UTF8) : null, errors);
                var rows = new System.Collections.Generic.List<string>();
                string runtimeDir = System.IO.Path.Combine(
                    KSPUtil.ApplicationRootPath, RuntimeRel);
                string[] files = System.IO.Directory.Exists(runtimeDir)
                    ? System.IO.Directory.GetFiles(runtimeDir, "*.tsv")
                    : new string[0];
                // The ordinal sort fixes the order in which rows are appended, whatever order the
                // file system lists them in.
                System.Array.Sort(files, System.StringComparer.Ordinal);
                foreach (string f in files)
                {
                    var cells = System.IO.File.ReadAllLines(f, System.Text.Encoding.UTF8);
                    // Crew files that are not scene files are skipped here; LoadRuntimeTemplates
                    // reads the same folder again for templates.
                    if (!RuntimeSceneTable.IsSceneFile(cells))
                        continue;
                    rows.AddRange(RuntimeSceneTable.Compile(cells, f, errors));
                }
                extraFiles = 0;
                string extraDir = System.IO.Path.Combine(
                    KSPUtil.ApplicationRootPath, ExtraRel);
                if (System.IO.Directory.Exists(extraDir))
                {
                    string[] extras = System.IO.Directory.GetFiles(extraDir, "*.tsv");
                    System.Array.Sort(extras, System.StringComparer.Ordinal);
                    foreach (string f in extras)
                    {
                        if (System.IO.Path.GetFileName(f) == "probe_runtime.tsv"
                            && System.IO.File.Exists(System.IO.Path.Combine(
                                KSPUtil.ApplicationRootPath,
                                "GameData/Veldalix/Phrases/Probe/personalities.tsv")))
                            continue;
                        rows.AddRange(System.IO.File.ReadAllLines(f,
                            System.Text.Encoding.UTF8));
                        extraFiles++;
                    }
                }
                // Each probe file adds compiled scene rows when it is a scene file, plus the scene
                // rows ProbeRuntimeTable finds in it, and counts as one extra table.
                foreach (var probeFile in ProbeRuntimeFiles())
                {
                    if (RuntimeSceneTable.IsSceneFile(probeFile.Value))
                        rows.AddRange(RuntimeSceneTable.Compile(
                            probeFile.Value, probeFile.Key, errors));
                    var probe = ProbeRuntimeTable.Parse(
                        probeFile.Value, probeFile.Key, errors);
                    rows.AddRange(probe.SceneRows);
                    extraFiles++;
                }
                // Rows from Crew, Extra and Probe are parsed together into one table, in the order
                // they were appended.
                table = PhraseTable.Parse(rows, errors);
                SceneGeneration++;
            }
            catch (Exception ex)
            {
                // On any exception the table is dropped and the method returns before
                // LoadRuntimeTemplates, so the template lists keep whatever the previous load
                // left.
                status = "read failed: " + ex.Message;
                Log.Warn("Veldalix: " + status);
                table = null;
                return;
            }
            // Example: 14 errors log the first ten, then one line saying "4 more error(s)".
            for (int i = 0; i < errors.Count && i < 10; i++)
                Log.Warn("Veldalix table: " + errors[i]);
            if (errors.Count > 10)
                Log.Warn("Veldalix table: " + (errors.Count - 10) + " more error(s)");
            // Template loading has its own try block and error list, so its failures do not change
            // the status set here.
            LoadRuntimeTemplates();
            foreach (PhraseEntry e in table.Entries)
                if (e.SubtitleOnly)
                    subtitleOnlyCount++;
            foreach (PhraseScene sc in table.Scenes)
            {
                sceneCount++;
                if (sc.IsProbe)
                    probeSceneCount++;
            }
            // With 12 scenes (3 of them probe), 5 subtitle-only rows and 2 extra files, this reads
            // "runtime speech, 12 scenes (3 probe), 5 subtitle-only rows, 2 extra table(s) for the
            // runtime voice"; with no extra files the last clause is left off.
            status = "runtime speech, " + sceneCount + " scenes (" + probeSceneCount
                + " probe), " + subtitleOnlyCount + " subtitle-only rows"
                + (extraFiles > 0 ? ", " + extraFiles + " extra table(s) for the runtime voice" : "");
            Log.Info("Veldalix: " + status);
        }

        // Reads every template table again and reports how many lines there are
        // now, without restarting KSP.
        public static string ReloadRuntimeTemplates()
        {
            // Calls the scene load directly, bypassing the once-only flag in Build; that load ends
            // by reloading templates and rebuilding modTemplateCounts unless the scene read
            // throws.
            LoadSceneTables();
            // Example: 120 templates with 30 counted under mods report "Reloaded: 90 Veldalix and
            // 30 mod templates".
            int fromMods = 0;
            foreach (var kv in modTemplateCounts)
                fromMods += kv.Value;
            // Veldalix's own count is the total minus every mod's count; compat lines count as mods
            // since their Where carries the mod name.
            return "Reloaded: " + (allRuntimeTemplates.Count - fromMods) + " Veldalix and "
                + fromMods + " mod templates, " + lastRuntimeErrors
                + " bad row(s) (see KSP.log)";
        }

        // Switches one mod off or on without a restart or a reload: its lines
        // stay loaded, so switching it back on does not read them again.
        public static void ApplyModMutes()
        {
            // Filters into a fresh list rather than editing in place, so allRuntimeTemplates never
            // shrinks and holders of the previous runtimeTemplates list keep it unchanged.
            var kept = new System.Collections.Generic.List<RuntimeTemplate>(
                allRuntimeTemplates.Count);
            foreach (RuntimeTemplate t in allRuntimeTemplates)
            {
                string mod = ModOf(t.Where);
                // A template whose Where names no mod is Veldalix's own and is always kept.
                if (mod == null || !mutedMods.Contains(mod))
                    kept.Add(t);
            }
            runtimeTemplates = kept;
        }

        /// <summary>
        /// Replaces the whole muted set from a comma list, trimming names, dropping blanks and
        /// collapsing repeats, so " A, ,B,A" gives {A, B}; null or empty clears all mutes. The
        /// active list is refiltered at once.
        /// </summary>
        public static void SetMutedMods(string csv)
        {
            mutedMods.Clear();
            if (!string.IsNullOrEmpty(csv))
                foreach (string mod in csv.Split(','))
                    if (mod.Trim().Length > 0)
                        mutedMods.Add(mod.Trim());
            ApplyModMutes();
        }

        // The record and the field share one representation, sorted, so they
        // never disagree about what is muted.
        public static string MutedModsValue()
        {
            // Example: muted {Zeta, Alpha} gives "Alpha,Zeta"; no mutes gives an empty string,
            // which SetMutedMods turns back into no mutes.
            var list = new System.Collections.Generic.List<string>(mutedMods);
            list.Sort(StringComparer.Ordinal);
            return string.Join(",", list.ToArray());
        }

        // True only when the event belongs to at least one mod and every mod
        // that says it has been muted; an unmodded line is never muted.
        public static bool MutedEvent(string id)
        {
            // With nothing muted, no event can be muted, so the scan is skipped.
            if (mutedMods.Count == 0 || id == null)
                return false;
            bool owned = false;
            // Scans allRuntimeTemplates, not the filtered list, since templates of muted mods are
            // exactly the ones missing from runtimeTemplates.
            foreach (RuntimeTemplate t in allRuntimeTemplates)
            {
                if (!t.On.Contains(id))
                    continue;
                string mod = ModOf(t.Where);
                // Example: for an event named by a muted mod's template and by a Veldalix
                // template, the Veldalix one returns false here; an id that no template names
                // returns false at the end.
                if (mod == null || !mutedMods.Contains(mod))
                    return false;
                owned = true;
            }
            return owned;
        }

        static void LoadRuntimeTemplates()
        {
            // Both fields start as the same empty list, so a failure before ParseAll leaves them
            // consistent.
            runtimeTemplates = new System.Collections.Generic.List<RuntimeTemplate>();
            allRuntimeTemplates = runtimeTemplates;
            lastRuntimeErrors = 0;
            try
            {
                string dir = System.IO.Path.Combine(KSPUtil.ApplicationRootPath, RuntimeRel);
                string[] files = System.IO.Directory.Exists(dir)
                    ? System.IO.Directory.GetFiles(dir, "*.tsv")
                    : new string[0];
                System.Array.Sort(files, System.StringComparer.Ordinal);
                var rows = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IList<string>>>();
                foreach (string f in files)
                {
                    string file = System.IO.Path.GetFileName(f);
                    // Two Crew files are skipped when the Probe folder holds a matching file:
                    // probe_context.tsv when Probe/reports.tsv exists, and probe_stress.tsv when
                    // Probe/stress.tsv exists.
                    if (file == "probe_context.tsv" && System.IO.File.Exists(System.IO.Path.Combine(
                            KSPUtil.ApplicationRootPath, "GameData/Veldalix/Phrases/Probe/reports.tsv")))
                        continue;
                    if (file == "probe_stress.tsv" && System.IO.File.Exists(System.IO.Path.Combine(
                            KSPUtil.ApplicationRootPath, "GameData/Veldalix/Phrases/Probe/stress.tsv")))
                        continue;
                    string[] cells = System.IO.File.ReadAllLines(f, System.Text.Encoding.UTF8);
                    // Crew rows are keyed by bare file name, which has no "/Veldalix/" segment, so
                    // ModOf counts them as Veldalix's own.
                    rows.Add(new System.Collections.Generic.KeyValuePair<string,
                        System.Collections.Generic.IList<string>>(file,
                        RuntimeSceneTable.TemplateRows(cells)));
                }
                // Number of Crew files read, taken before compat and mod files are added; it is
                // used only in the log.
                int fromGeneral = rows.Count;
                // The compat list also gathers every mod's own lines, so compat.Count in the log
                // below counts both kinds of file.
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IList<string>>> compat = CompatLineFiles();
                compat.AddRange(ModLineFiles());
                rows.AddRange(compat);
                var errors = new System.Collections.Generic.List<string>();
                // ParseAll replaces the list made at the top, so runtimeTemplates still points at
                // that empty list until ApplyModMutes runs.
                allRuntimeTemplates = RuntimeLines.ParseAll(rows, errors);
                foreach (var probeFile in ProbeRuntimeFiles())
                {
                    var probe = ProbeRuntimeTable.Parse(
                        probeFile.Value, probeFile.Key, errors);
                    foreach (RuntimeTemplate template in probe.Templates)
                    {
                        // A probe template replaces any earlier template with the same canonical
                        // id, except that a mod's template is not displaced by one from Veldalix's
                        // own Probe folder; the mod's line wins.
                        RuntimeTemplate old = allRuntimeTemplates.Find(t =>
                            RuntimeLines.CanonicalId(t.Id)
                            == RuntimeLines.CanonicalId(template.Id));
                        // Veldalix's own probe files come first, so a mod probe template with the
                        // same canonical id replaces Veldalix's, while a Veldalix probe template
                        // never displaces one loaded from a compat, mod or mod probe file. Only
                        // the first template matching the id is found and removed.
                        if (old != null && ModOf(old.Where) != null
                            && ModOf(template.Where) == null)
                            continue;
                        if (old != null)
                            allRuntimeTemplates.Remove(old);
                        // The replacing template is appended at the end rather than put in the old
                        // one's position.
                        allRuntimeTemplates.Add(template);
                    }
                }
                lastRuntimeErrors = errors.Count;
                // Filtering runs after the probe merge, so probe templates from muted mods are
                // held back too.
                ApplyModMutes();
                for (int i = 0; i < errors.Count && i < 10; i++)
                    Log.Warn("Veldalix runtime: " + errors[i]);
                if (errors.Count > 10)
                    Log.Warn("Veldalix runtime: " + (errors.Count - 10) + " more error(s)");
                // Counts are rebuilt from the merged list, so mod probe templates count under
                // their mod.
                modTemplateCounts.Clear();
                foreach (RuntimeTemplate t in allRuntimeTemplates)
                {
                    string mod = ModOf(t.Where);
                    if (mod == null)
                        continue;
                    int have;
                    modTemplateCounts.TryGetValue(mod, out have);
                    modTemplateCounts[mod] = have + 1;
                }
                int fromMods = 0;
                var parts = new System.Collections.Generic.List<string>();
                foreach (var kv in modTemplateCounts)
                {
                    fromMods += kv.Value;
                    parts.Add(kv.Key + " (" + kv.Value + ")");
                }
                // Example: 150 templates with 40 under mods log "110 runtime voice templates".
                Log.Info("Veldalix: " + (allRuntimeTemplates.Count - fromMods)
                    + " runtime voice templates from " + fromGeneral
                    + " general file(s) and Phrases/Probe");
                // This summary is logged only when compat or mod files were found; muted names
                // appear in the set's own order, not sorted as in MutedModsValue.
                if (compat.Count > 0)
                    Log.Info("Veldalix: " + fromMods + " mod templates from " + compat.Count + " file(s): "
                        + string.Join(", ", parts.ToArray())
                        + (mutedMods.Count > 0
                            ? ", muted by the player: "
                                + string.Join(", ", new System.Collections.Generic.List<string>(mutedMods).ToArray())
                            : string.Empty));
            }
            catch (Exception ex)
            {
                // On failure both lists fall back to one shared empty list; modTemplateCounts and
                // lastRuntimeErrors keep whatever they held when the exception hit.
                Log.Warn("Veldalix Phrases/Crew: read failed: " + ex.Message);
                runtimeTemplates = new System.Collections.Generic.List<RuntimeTemplate>();
                allRuntimeTemplates = runtimeTemplates;
            }
        }

        // The mod a Where path came from, by its GameData folder name.
        public static string ModOf(string where)
        {
            // A null or empty Where counts as Veldalix's own.
            if (string.IsNullOrEmpty(where))
                return null;
            // Only a match past position zero counts: "Mod/Veldalix/x.tsv" gives "Mod", while a
            // path starting with "/Veldalix/" or holding no such segment gives null and is treated
            // as Veldalix's own.
            int anchor = where.IndexOf("/Veldalix/", StringComparison.Ordinal);
            // The first "/Veldalix/" decides, so "A/Veldalix/Probe/x.tsv" gives "A" and a probe
            // key like "Probe/x.tsv" gives null.
            return anchor > 0 ? where.Substring(0, anchor) : null;
        }

        // Veldalix's lines about other mods, kept in Compat and used only while
        // the mod they name is installed.
        static System.Collections.Generic.List<
            System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IList<string>>>
            CompatLineFiles()
        {
            var results = new System.Collections.Generic.List<
                System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IList<string>>>();
            // Cleared up front so that mods no longer installed drop out, even when the Compat
            // folder itself is missing.
            compatMods.Clear();
            string compatDir = System.IO.Path.Combine(KSPUtil.ApplicationRootPath, CompatRel);
            if (!System.IO.Directory.Exists(compatDir))
                return results;
            // One folder per mod, named by the assembly it needs.
            string[] modDirs = System.IO.Directory.GetDirectories(compatDir);
            System.Array.Sort(modDirs, System.StringComparer.Ordinal);
            foreach (string modDir in modDirs)
            {
                string mod = System.IO.Path.GetFileName(modDir);
                try
                {
                    // The folder name must equal a loaded assembly's simple name exactly, case
                    // included; otherwise its lines are not read at all.
                    if (!AssemblyLoaded(mod))
                        continue;
                    string[] files = System.IO.Directory.GetFiles(modDir, "*.tsv");
                    System.Array.Sort(files, System.StringComparer.Ordinal);
                    // Keys are built as mod/Veldalix/file, so ModOf credits compat lines to the
                    // mod they name and muting that mod hides them.
                    foreach (string f in files)
                        results.Add(new System.Collections.Generic.KeyValuePair<string,
                            System.Collections.Generic.IList<string>>(mod + "/Veldalix/"
                                + System.IO.Path.GetFileName(f),
                            System.IO.File.ReadAllLines(f, System.Text.Encoding.UTF8)));
                    // A folder with no .tsv files loads nothing and is not listed as a compat mod.
                    if (files.Length > 0)
                    {
                        compatMods.Add(mod);
                        Log.Info("Veldalix: " + mod + " is installed, its lines from Veldalix load");
                    }
                }
                catch (Exception ex)
                {
                    // A failure skips only the rest of this folder; files already added from it
                    // stay in the results.
                    Log.Warn("Veldalix: lines for " + mod + " not read: " + ex.Message);
                }
            }
            return results;
        }

        // True when a loaded assembly has that name.
        public static bool AssemblyLoaded(string name)
        {
            // Linear scan over the loaded assemblies, skipping null entries; the name compare is
            // ordinal and case-sensitive.
            foreach (AssemblyLoader.LoadedAssembly la in AssemblyLoader.loadedAssemblies)
                if (la != null && la.assembly != null
                    && la.assembly.GetName().Name == name)
                    return true;
            return false;
        }

        /// <summary>
        /// Collects probe tables as key and lines pairs; each of the two loads calls it, so the
        /// files are read twice per full load.
        /// </summary>
        static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IList<string>>>
            ProbeRuntimeFiles()
        {
            var results = new System.Collections.Generic.List<
                System.Collections.Generic.KeyValuePair<string,
                    System.Collections.Generic.IList<string>>>();
            string gameData = System.IO.Path.Combine(
                KSPUtil.ApplicationRootPath, "GameData");
            if (!System.IO.Directory.Exists(gameData))
                return results;
            var roots = new System.Collections.Generic.List<string>();
            // Veldalix's own folder is read first, then other mods in ordinal order, so mod probe
            // files come later and can replace its templates.
            roots.Add(System.IO.Path.Combine(gameData, "Veldalix"));
            string[] allRoots = System.IO.Directory.GetDirectories(gameData);
            System.Array.Sort(allRoots, System.StringComparer.Ordinal);
            foreach (string root in allRoots)
                if (System.IO.Path.GetFileName(root) != "Veldalix")
                    roots.Add(root);
            foreach (string root in roots)
            {
                bool own = System.IO.Path.GetFileName(root) == "Veldalix";
                string dir = own
                    ? System.IO.Path.Combine(root, "Phrases/Probe")
                    : System.IO.Path.Combine(root, "Veldalix/Probe");
                // Roots without a probe folder are skipped, including a missing Veldalix folder.
                if (!System.IO.Directory.Exists(dir))
                    continue;
                string[] files = System.IO.Directory.GetFiles(dir, "*.tsv");
                System.Array.Sort(files, System.StringComparer.Ordinal);
                foreach (string file in files)
                    results.Add(new System.Collections.Generic.KeyValuePair<string,
                        System.Collections.Generic.IList<string>>(
                            own ? "Probe/" + System.IO.Path.GetFileName(file)
                                : System.IO.Path.GetFileName(root) + "/Veldalix/Probe/"
                                    + System.IO.Path.GetFileName(file),
                            System.IO.File.ReadAllLines(file, System.Text.Encoding.UTF8)));
            }
            return results;
        }

        // The lines of every installed mod except Veldalix, read from <Mod>/Veldalix.
        static System.Collections.Generic.List<
            System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IList<string>>>
            ModLineFiles()
        {
            var results = new System.Collections.Generic.List<
                System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IList<string>>>();
            string gameData = System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
            if (!System.IO.Directory.Exists(gameData))
                return results;
            string[] mods = System.IO.Directory.GetDirectories(gameData);
            System.Array.Sort(mods, System.StringComparer.Ordinal);
            foreach (string modDir in mods)
            {
                string mod = System.IO.Path.GetFileName(modDir);
                // Veldalix's own folder is skipped because its lines come from Phrases/Crew.
                if (mod == "Veldalix")
                    continue;
                try
                {
                    // Any mod folder with a Veldalix subfolder contributes every .tsv in it, with
                    // no assembly check, unlike Compat.
                    string dir = System.IO.Path.Combine(modDir, "Veldalix");
                    if (!System.IO.Directory.Exists(dir))
                        continue;
                    string[] files = System.IO.Directory.GetFiles(dir, "*.tsv");
                    System.Array.Sort(files, System.StringComparer.Ordinal);
                    foreach (string f in files)
                        results.Add(new System.Collections.Generic.KeyValuePair<string,
                            System.Collections.Generic.IList<string>>(mod + "/Veldalix/"
                                + System.IO.Path.GetFileName(f),
                            System.IO.File.ReadAllLines(f, System.Text.Encoding.UTF8)));
                }
                catch (Exception ex)
                {
                    // A failure in one mod's folder is logged and the remaining mods are still
                    // read.
                    Log.Warn("Veldalix: lines of " + mod + " not read: " + ex.Message);
                }
            }
            return results;
        }

        // Stores a clip made while the game runs under the stable URL.
        public static void SetRuntimeClip(PhraseEntry e, UnityEngine.AudioClip clip)
        {
            // A null entry or clip is ignored.
            if (e == null || clip == null)
                return;
            // Entries with no fixed gender are stored under the "m" URL, which Clip tries first
            // when female is false.
            string url = e.ClipUrl(PhraseTable.FixedGender(e.Role) ?? "m");
            e.PreparedSpeech = true;
            // Overwriting a URL does not destroy the earlier clip here; that clip stays in the
            // queue and is destroyed when trimmed.
            clips[url] = clip;
            runtimeUrls.Enqueue(new System.Collections.Generic.KeyValuePair<string,
                UnityEngine.AudioClip>(url, clip));
            // Keeps at most RuntimeKeep clips: adding the 65th dequeues the oldest and destroys
            // it. The cache entry is removed only if it still holds that same clip, so a newer
            // clip under the same URL survives.
            while (runtimeUrls.Count > RuntimeKeep)
            {
                var old = runtimeUrls.Dequeue();
                UnityEngine.AudioClip current;
                if (clips.TryGetValue(old.Key, out current) && current == old.Value)
                    clips.Remove(old.Key);
                if (old.Value != null)
                    UnityEngine.Object.Destroy(old.Value);
            }
        }

        const int RuntimeKeep = 64;
        /// <summary>
        /// Records every stored clip in insertion order, repeats of a URL included, so each one is
        /// destroyed once it ages out.
        /// </summary>
        static readonly System.Collections.Generic.Queue<
            System.Collections.Generic.KeyValuePair<string, UnityEngine.AudioClip>> runtimeUrls =
            new System.Collections.Generic.Queue<
                System.Collections.Generic.KeyValuePair<string, UnityEngine.AudioClip>>();

        /// <summary>
        /// Reports through ready rather than a return value. Null entries, subtitle-only entries,
        /// entries with no delivery kind and kinds RuntimeVoice reports as missing all get null at
        /// once.
        /// </summary>
        public static void Render(PhraseEntry e, bool female, System.Action<UnityEngine.AudioClip> ready)
        {
            if (e == null || e.SubtitleOnly)
            {
                ready(null);
                return;
            }
            // The mc role keeps its own voice whatever female says.
            string gender = e.Role == "mc" ? "mc" : (female ? "f" : "m");
            string kind = RuntimeDelivery.KindFor(
                gender, e.Band, e.Severity, e.Event);
            if (kind == null || RuntimeVoice.Missing(kind) != null)
            {
                ready(null);
                return;
            }
            // The text falls back from RuntimeSpanish to the first SpanishRt version and then to
            // Spanish.
            string spanish = e.RuntimeSpanish ?? e.SpanishRtVersion(0) ?? e.Spanish;
            // Only the clip of the result is passed on; Render does not put it in the clip cache.
            RuntimeVoice.Shared.Request(kind, spanish, result => ready(result.clip));
        }

        public static UnityEngine.AudioClip Clip(PhraseEntry e, bool female)
        {
            if (e == null || e.SubtitleOnly)
                return null;
            UnityEngine.AudioClip c;
            // A fixed gender from the role overrides the female flag.
            string g = PhraseTable.FixedGender(e.Role) ?? (female ? "f" : "m");
            if (clips.TryGetValue(e.ClipUrl(g), out c) && c != null)
                return c;
            // The second try is the other gender, and anything but "m" falls back to "m": "f"
            // tries _f then _m, and a fixed gender other than "m" or "f" also ends at _m.
            string other = g == "m" ? "f" : "m";
            if (clips.TryGetValue(e.ClipUrl(other), out c) && c != null)
                return c;
            return null;
        }

        /// <summary>
        /// A scene is playable only when it has lines and each line is subtitle-only, has a cached
        /// clip in either gender, or is accepted by runtimeCanSpeak.
        /// </summary>
        public static bool Playable(PhraseScene sc)
        {
            if (sc == null || sc.Lines.Count == 0)
                return false;
            for (int i = 0; i < sc.Lines.Count; i++)
                if (!sc.Lines[i].SubtitleOnly
                    && Clip(sc.Lines[i], false) == null
                    && (runtimeCanSpeak == null || !runtimeCanSpeak(sc.Lines[i])))
                    return false;
            return true;
        }

        /// <summary>
        /// These accessors tolerate null: a null entry gives false, a null role, an empty beep or a
        /// null subtitle.
        /// </summary>
        public static bool SubtitleOnly(PhraseEntry e)
        {
            return e != null && e.SubtitleOnly;
        }

        public static string SpeakerRole(PhraseEntry e)
        {
            return e == null ? null : e.Role;
        }

        public static string BeepMood(PhraseEntry e)
        {
            return e == null ? string.Empty : e.Beep;
        }

        public static System.Collections.Generic.List<PhraseEntry>
            LinesFor(PhraseScene sc, string body)
        {
            // A null scene gives an empty list, so the loop never reaches sc.Lines.
            var all = sc == null
                ? new System.Collections.Generic.List<PhraseEntry>()
                : sc.LinesFor(body);
            var result = new System.Collections.Generic.List<PhraseEntry>();
            for (int i = 0; i < all.Count; i++)
            {
                PhraseEntry line = all[i];
                // A body-specific line that cannot be voiced, with no clip and runtimeCanSpeak
                // refusing or unset, is swapped for the first entry in sc.Lines with the same Seq.
                // That replacement is not checked again, and when none matches the original line
                // is kept.
                if (line.HasBody && !line.SubtitleOnly
                    && Clip(line, false) == null
                    && (runtimeCanSpeak == null || !runtimeCanSpeak(line)))
                {
                    for (int j = 0; j < sc.Lines.Count; j++)
                        if (sc.Lines[j].Seq == line.Seq)
                        {
                            line = sc.Lines[j];
                            break;
                        }
                }
                result.Add(line);
            }
            return result;
        }

        public static string Subtitle(PhraseEntry e)
        {
            return e == null ? null : e.SubtitleText;
        }
    }

    /// <summary>
    /// One parsed phrase row. Filter fields default to "any" and text fields to empty strings,
    /// while the rest stay null until set.
    /// </summary>
    public sealed class PhraseEntry
    {
        public string ClipKey;
        public string Phase = "any";
        public string Cause = "any";
        public string Trait = "any";
        public string Persona = "any";
        public string Topic = "any";
        public string Core = "any";
        public string Beep = string.Empty;
        public string Body = string.Empty;
        public string English = string.Empty;

        public DialogueLine Dialogue;
        public string DialogueRole;
        public bool PreparedSpeech;
        public bool IsReply;
        public string RuntimeWhen;

        public string Event;
        public string Severity;
        public string Band;
        public string Role;
        public string Scene;
        public int Seq;
        public string Gender;
        public string Spanish;
        public System.Collections.Generic.List<string> SpanishRt;
        public string RuntimeSpanish;
        public string VeldalixText;
        public string Folder;

        /// <summary>
        /// Returns null instead of throwing when there are no versions or k is out of range.
        /// </summary>
        public string SpanishRtVersion(int k)
        {
            return SpanishRt != null && k >= 0 && k < SpanishRt.Count ? SpanishRt[k] : null;
        }

        public bool HasBody { get { return !string.IsNullOrEmpty(Body); } }

        /// <summary>
        /// Computed from Role on each read, so changing Role changes it.
        /// </summary>
        public bool SubtitleOnly
        {
            get { return PhraseTable.IsSubtitleOnlyRole(Role); }
        }

        public string SubtitleText
        {
            // Falls back to VeldalixText when there is no English text.
            get { return !string.IsNullOrEmpty(English) ? English : VeldalixText; }
        }

        /// <summary>
        /// Example: Folder "crew", ClipKey "hello01" and gender "f" give
        /// "Veldalix/Sounds/crew/hello01_f"; SetRuntimeClip and Clip both use this key.
        /// </summary>
        public string ClipUrl(string gender)
        {
            return "Veldalix/Sounds/" + Folder + "/" + ClipKey + "_" + gender;
        }
    }
}
