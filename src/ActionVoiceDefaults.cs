using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Veldalix
{
    /// <summary>
    /// The command voiceline table: action_groups.tsv in Phrases, read once per session.
    /// </summary>
    public static class ActionVoiceDefaults
    {
        /// <summary>Path of the table, relative to the game root.</summary>
        public const string FileRel = "GameData/Veldalix/Phrases/action_groups.tsv";

        private static ActionVoiceLibrary library;
        private static ActionVoiceConfig config;

        /// <summary>The built-in library, loaded on first use. A missing or unreadable file leaves an empty library.</summary>
        public static ActionVoiceLibrary Library
        {
            get
            {
                // Once set, even to an empty library after a failure, the file is never read again
                // in the session.
                if (library != null) { return library; }
                List<string> errors = new List<string>();
                try
                {
                    string path = Path.Combine(KSPUtil.ApplicationRootPath, FileRel);
                    if (File.Exists(path)) { library = ActionVoiceLibrary.Parse(File.ReadAllLines(path, Encoding.UTF8), errors); }
                    else { errors.Add("no file at " + path); }
                }
                catch (Exception e) { errors.Add("read failed: " + e.Message); }
                // A parse that returns null, a missing file and a read error all end in an empty
                // library, so callers never see null.
                if (library == null) { library = new ActionVoiceLibrary(); }
                // Only the first ten errors are logged, so a badly broken file cannot flood the
                // log.
                for (int n = 0; n < errors.Count && n < 10; n++) { Log.Warn("Action group voicelines table: " + errors[n]); }
                Log.Info("Action group voicelines: " + library.Lines.Count + " built-in lines");
                return library;
            }
        }

        /// <summary>English to Spanish translations: Phrases/english_spanish.tsv beside the voicelines file. Loaded once; a missing or unreadable file leaves an empty dictionary.</summary>
        public const string DictionaryRel = "GameData/Veldalix/Phrases/english_spanish.tsv";

        private static EnglishSpanish dictionary;

        public static EnglishSpanish Dictionary
        {
            get
            {
                if (dictionary != null) { return dictionary; }
                List<string> errors = new List<string>();
                try
                {
                    string path = Path.Combine(KSPUtil.ApplicationRootPath, DictionaryRel);
                    // The file is read as UTF-8 so that accented Spanish text survives on every
                    // platform.
                    if (File.Exists(path)) { dictionary = EnglishSpanish.Parse(File.ReadAllLines(path, Encoding.UTF8), errors); }
                    else { errors.Add("no file at " + path); }
                }
                catch (Exception e) { errors.Add("read failed: " + e.Message); }
                // Same fallback as the library: after any failure the dictionary is empty, never
                // null.
                if (dictionary == null) { dictionary = new EnglishSpanish(); }
                for (int n = 0; n < errors.Count && n < 10; n++) { Log.Warn("English to Spanish dictionary: " + errors[n]); }
                Log.Info("Action group voicelines: " + dictionary.Count + " English to Spanish entries for typed lines");
                return dictionary;
            }
        }

        /// <summary>The line's Spanish speech, through the dictionary.</summary>
        public static string SpokenFor(ActionVoiceLine line)
        {
            // The first call reads the dictionary file from disk, which is a one-time cost.
            return line.SpokenWith(Dictionary);
        }

        /// <summary>
        /// The library's default configuration, created on first use.
        /// </summary>
        public static ActionVoiceConfig Config { get { return config ?? (config = Library.DefaultConfig()); } }
    }
}
