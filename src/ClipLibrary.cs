using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Veldalix
{
    /// <summary>
    /// One folder's clips, drawn through a ShuffleBag of indices into clips.
    /// </summary>
    public class ClipBag
    {
        public readonly string folder;
        public readonly List<AudioClip> clips = new List<AudioClip>();
        private ShuffleBag bag;

        public ClipBag(string folder)
        {
            this.folder = folder;
        }

        public int Count
        {
            get { return clips.Count; }
        }

        /// <summary>
        /// The shuffle is sized to the clip count at this moment, so clips added later force a
        /// reseal on the next draw.
        /// </summary>
        public void Seal()
        {
            bag = new ShuffleBag(clips.Count);
        }

        public AudioClip Next(System.Random rng)
        {
            if (clips.Count == 0)
            {
                return null;
            }
            // A count change since the last seal means the shuffle no longer covers every index,
            // so it is rebuilt.
            if (bag == null || bag.Count != clips.Count)
            {
                Seal();
            }
            int i = bag.Next(rng);
            // Any index outside the list yields null instead of throwing.
            return i >= 0 && i < clips.Count ? clips[i] : null;
        }
    }

    public static class ClipLibrary
    {
        public const string Prefix = "Veldalix/Sounds/";
        // below this many clips a kind of sound is worth a warning at load time.
        // a sound with zero clips is skipped
        public const int ProbeBeepMinimum = 3;

        /// <summary>
        /// Order matters: entry i pairs with BaseMinimums[i], so inserting a folder shifts every
        /// later floor.
        /// </summary>
        private static readonly string[] BaseFolders = new string[]
        {
            "crew/calm", "crew/tense", "crew/panic", "crew/relief", "crew/callout",
            "control/calm", "control/tense",
            "beeps/ping", "beeps/descent", "beeps/stage", "beeps/landing",
            "beeps/splashdown", "beeps/quindar_in", "beeps/quindar_out",
            "sfx/burst", "sfx/loop", "sfx/squelch",
            "beeps/click_desk", "beeps/headset_open", "beeps/headset_close",
            "sfx/breath_loop",
            "beeps/master_alarm",
            "beeps/roger",
            "sfx/airlock_dock", "sfx/airlock_undock",
            "sfx/soi_change", "sfx/hatch_open", "sfx/hatch_close", "sfx/flag_plant",
            "sfx/jetpack_on", "sfx/jetpack_off", "sfx/jetpack_loop",
            "sfx/thud_heavy", "sfx/thud_light", "sfx/footstep",
            "sfx/cabin_loop", "sfx/cabin_power_down",
        };

        // folders past the end of this list get a minimum of 1, or
        // ProbeBeepMinimum for probe beeps
        private static readonly int[] BaseMinimums = new int[]
        {
            24, 24, 24, 8, 8,
            24, 12,
            3, 2, 2, 1,
            1, 1, 1,
            6, 2, 2,
            1, 1, 1, 1,
            1, 1, 1, 1,
            1, 1, 1, 1,
            1, 1,
        };

        // every leaf folder with a floor of clips wanted. the bare folder names
        // MUST match what AudioDirector.Next looks up: crew/{mood},
        // control/{mood}, beeps/{kind}, sfx/{kind}. add a folder here and it
        // also needs a branch there, or it is loaded and never played
        private static string[] BuildFolders()
        {
            // Base folders go first, so their indices still line up with BaseMinimums in
            // BuildMinimums.
            List<string> list = new List<string>(BaseFolders);
            list.Add("sfx/control_room_loop");
            list.Add("sfx/cabin_rattle");
            list.Add("sfx/cabin_separation");
            // A probe folder already listed keeps its first position and is not added twice.
            foreach (string f in ProbeCores.Folders())
            {
                if (!list.Contains(f))
                {
                    list.Add(f);
                }
            }
            list.Add("beeps/probe_data");
            return list.ToArray();
        }

        // a folder above the load threshold is fine, below it is usable, at
        // zero it is skipped entirely. the floors below are "enough to be
        // interesting", not "proof of coverage"
        private static int[] BuildMinimums()
        {
            // Reads Folders, so Folders must be declared and initialized above Minimums, since
            // static fields initialize in text order.
            int[] m = new int[Folders.Length];
            for (int i = 0; i < Folders.Length; i++)
            {
                if (i < BaseMinimums.Length)
                {
                    m[i] = BaseMinimums[i];
                }
                else if (Folders[i].StartsWith("beeps/probe_", StringComparison.Ordinal))
                {
                    m[i] = ProbeBeepMinimum;
                }
                else
                {
                    m[i] = 1;
                }
            }
            return m;
        }

        /// <summary>
        /// Must stay above Minimums, because BuildMinimums reads it during static initialization.
        /// </summary>
        public static readonly string[] Folders = BuildFolders();

        public static readonly int[] Minimums = BuildMinimums();

        private static readonly Dictionary<string, ClipBag> bags = new Dictionary<string, ClipBag>();
        private static bool built;
        public static int totalClips;

        // the intercom click, synthesized rather than asset-backed: a 25 ms
        // burst. null until Build() runs; if synthesis failed it stays null
        // and chats simply play without it
        public static AudioClip Click;

        public static int MinimumOf(int i)
        {
            // An index outside the table gets a floor of 1 rather than throwing.
            return i >= 0 && i < Minimums.Length ? Minimums[i] : 1;
        }

        // whether Build() has already run
        public static bool Built
        {
            get { return built; }
        }

        // synthesized independent of the database
        private static void BuildClick()
        {
            try
            {
                // The sample rate passed here must match the rate passed to AudioClip.Create
                // below, or the click plays at the wrong pitch and length.
                float[] data = ClickSynth.Generate(44100, 12345, 0.025f);
                Click = AudioClip.Create("Veldalix/intercom_click", data.Length, 1, 44100, false);
                Click.SetData(data, 0);
            }
            catch (Exception ex)
            {
                Click = null;
                Log.Warn("Could not synthesize the intercom click (" + ex.Message + "), chats play without clicks");
            }
        }

        // Runs the scan once; later calls only retry the click synthesis.
        public static void Build()
        {
            // This runs before the built check, so a failed click is retried on every call even
            // though the scan never repeats.
            if (Click == null)
            {
                BuildClick();
            }
            if (built)
            {
                return;
            }
            // Set before the scan so that a scan that throws is not run again.
            built = true;
            bags.Clear();
            totalClips = 0;
            foreach (string f in Folders)
            {
                // Every known folder gets a bag, even an empty one, so bags[f] lookups below and
                // in the log never miss.
                bags[f] = new ClipBag(f);
            }
            GameDatabase db = GameDatabase.Instance;
            if (db == null)
            {
                Log.Warn("GameDatabase.Instance is null, no clips loaded. Chatter stays silent.");
                // Bags are sealed even when nothing loads, so later draws see a consistent empty
                // state.
                SealAll();
                return;
            }
            HashSet<string> unknown = new HashSet<string>();
            try
            {
                List<AudioClip> all = db.databaseAudio;
                if (all != null)
                {
                    for (int i = 0; i < all.Count; i++)
                    {
                        AudioClip c = all[i];
                        if (c == null)
                        {
                            continue;
                        }
                        string name = c.name;
                        if (name == null || !name.StartsWith(Prefix, StringComparison.Ordinal))
                        {
                            continue;
                        }
                        // For example, "Veldalix/Sounds/crew/calm/a01" gives rel "crew/calm/a01"
                        // and folder "crew/calm".
                        string rel = name.Substring(Prefix.Length);
                        int cut = rel.LastIndexOf('/');
                        // A clip sitting directly under Sounds, or with a leading slash, has no
                        // folder part, so it is noted as unknown.
                        if (cut <= 0)
                        {
                            unknown.Add(rel);
                            continue;
                        }
                        string folder = rel.Substring(0, cut);
                        // countdown lines are never ordinary chatter. they are
                        // loaded by their own player on demand, so leave them out
                        // of every random bag rather than warning on each launch
                        if (folder == "countdown")
                        {
                            continue;
                        }
                        ClipBag bag;
                        if (!bags.TryGetValue(folder, out bag))
                        {
                            // anything else is not loaded, but noted once, since
                            // silence here is how a mistyped folder hides
                            unknown.Add(folder);
                            continue;
                        }
                        Add(bag, c, name);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Clip scan failed: " + ex.Message);
            }
            // Each unknown folder is logged once, no matter how many clips it held.
            foreach (string u in unknown)
            {
                Log.Info("Ignoring clips in unknown folder: " + u);
            }
            // fallback probe: folders the scan left empty are looked up by url
            foreach (string f in Folders)
            {
                ClipBag bag = bags[f];
                if (bag.Count > 0)
                {
                    continue;
                }
                // For example, folder "crew/calm" probes "Veldalix/Sounds/crew/calm/crew_calm_000",
                // then "_001", and so on. It stops at the first gap and never passes "_499".
                string flat = f.Replace('/', '_');
                int probed = 0;
                try
                {
                    for (int i = 0; i < 500; i++)
                    {
                        string name = Prefix + f + "/" + flat + "_" + i.ToString("000");
                        if (!db.ExistsAudioClip(name))
                        {
                            break;
                        }
                        AudioClip c = db.GetAudioClip(name);
                        if (c == null)
                        {
                            break;
                        }
                        // A clip already found by the scan, or too short, is not counted.
                        if (Add(bag, c, name))
                        {
                            probed++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Clip probe failed for " + f + ": " + ex.Message);
                }
                if (probed > 0)
                {
                    Log.Info("Found " + probed + " clip(s) for " + f + " by url probe (clip names differ from urls)");
                }
            }
            // Sealed after both the scan and the probe, so each shuffle covers every clip.
            SealAll();
            Log.Info("Clip library: " + totalClips + " clip(s) total");
            for (int i = 0; i < Folders.Length; i++)
            {
                int n = bags[Folders[i]].Count;
                if (n == 0)
                {
                    Log.Warn("  " + Folders[i] + ": 0 clips (min " + MinimumOf(i) + "), sounds of this kind are skipped");
                }
                else if (n < MinimumOf(i))
                {
                    Log.Warn("  " + Folders[i] + ": " + n + " clip(s), below target minimum " + MinimumOf(i));
                }
                else
                {
                    Log.Info("  " + Folders[i] + ": " + n + " clip(s)");
                }
            }
            if (totalClips == 0)
            {
                Log.Warn("No clips found under GameData/Veldalix/Sounds/. The plugin runs but stays silent.");
            }
        }

        private static bool Add(ClipBag bag, AudioClip c, string url)
        {
            float len = 0f;
            try
            {
                len = c.length;
            }
            catch (Exception)
            {
                len = 0f;
            }
            // Clips of 0.01 s or less, or whose length could not be read, are dropped so they
            // never take a draw.
            if (len <= 0.01f)
            {
                Log.Warn("Skipping clip with length " + len + " s: " + url);
                return false;
            }
            // The same clip can arrive by both scan and probe; it is counted once.
            if (bag.clips.Contains(c))
            {
                return false;
            }
            bag.clips.Add(c);
            totalClips++;
            return true;
        }

        private static void SealAll()
        {
            foreach (KeyValuePair<string, ClipBag> kv in bags)
            {
                kv.Value.Seal();
            }
        }

        public static int CountOf(string folder)
        {
            ClipBag bag;
            return bags.TryGetValue(folder, out bag) ? bag.Count : 0;
        }

        // the fallback chain. a kind with no clips of its own redirects to
        // something close rather than going silent, and a missing crew panic is
        // the likely case on a thin install. null means there is nothing closer
        public static string FallbackOf(string folder)
        {
            // Each hop goes to a calmer or more generic kind. The chain has no cycles, and Next
            // and Has cap it at 5 hops anyway.
            switch (folder)
            {
                case "crew/panic":
                    return "crew/tense";
                case "crew/tense":
                    return "crew/calm";
                case "crew/relief":
                    return "crew/calm";
                case "control/tense":
                    return "control/calm";
                default:
                    // a probe folder left empty falls back to the generic probe
                    // folder with the same suffix. never for the generic one itself
                    if (folder != null && folder.StartsWith("beeps/probe_", StringComparison.Ordinal))
                    {
                        // For example, "beeps/probe_abc_ping" maps to "beeps/probe_generic_ping".
                        // "beeps/probe_ping" has its last '_' at the end of the prefix, so it gets
                        // null.
                        int cut = folder.LastIndexOf('_');
                        string g = "beeps/probe_generic" + folder.Substring(cut);
                        // Checking g != folder keeps the generic folder from falling back to
                        // itself.
                        if (cut > "beeps/probe_".Length && g != folder)
                        {
                            return g;
                        }
                    }
                    return null;
            }
        }

        // the next clip for a kind, walking the fallback chain until something
        // is there. null only if the whole chain is empty
        public static AudioClip Next(string folder, System.Random rng)
        {
            string f = folder;
            int hops = 0;
            // The hop cap bounds the walk even if a cycle were added to FallbackOf.
            while (f != null && hops++ < 5)
            {
                ClipBag bag;
                if (bags.TryGetValue(f, out bag) && bag.Count > 0)
                {
                    return bag.Next(rng);
                }
                f = FallbackOf(f);
            }
            // Warned once per requested kind, so a silent kind does not flood the log every time
            // it is asked for.
            Log.WarnOnce("empty:" + folder, "No clip available for " + folder + " (also after fallbacks), item skipped");
            return null;
        }

        // the next clip for a kind, biased by gender. clips whose names end in
        // the opposite suffix (_m or _f) are skipped, clips with no suffix
        // always pass. after 8 draws without a match the first clip drawn is
        // returned rather than null
        public static AudioClip NextFor(string folder, bool female, System.Random rng)
        {
            AudioClip first = null;
            string keep = female ? "_f" : "_m";
            string skip = female ? "_m" : "_f";
            for (int i = 0; i < 8; i++)
            {
                AudioClip c = Next(folder, rng);
                if (c == null)
                {
                    return null;
                }
                if (first == null)
                {
                    first = c;
                }
                string n = c.name ?? string.Empty;
                // A name with neither suffix passes for both genders.
                if (n.EndsWith(keep, StringComparison.Ordinal) || !n.EndsWith(skip, StringComparison.Ordinal))
                {
                    return c;
                }
            }
            return first;
        }

        public static bool Has(string folder)
        {
            string f = folder;
            int hops = 0;
            // Follows the same chain and cap as Next, so Has is true exactly when Next can return
            // a clip.
            while (f != null && hops++ < 5)
            {
                if (CountOf(f) > 0)
                {
                    return true;
                }
                f = FallbackOf(f);
            }
            return false;
        }

        public static string Summary()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Folders.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(Folders[i]).Append('=').Append(CountOf(Folders[i]));
            }
            return sb.ToString();
        }
    }
}
