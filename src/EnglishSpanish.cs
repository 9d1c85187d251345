using System;
using System.Collections.Generic;
using System.Text;

namespace Veldalix
{
    // An English->Spanish word-for-word dictionary.
    //
    // The pairs come from tab-separated rows: two columns (english<TAB>spanish) under a header row.
    // Translate() maps the text word by word: the longest dictionary phrase first, then single words,
    // with -ing/-ed/plural forms built around a known base; whatever is out of the dictionary (names,
    // code) goes through unchanged.
    public sealed class EnglishSpanish
    {
        /// <summary>
        /// Ordinal is enough because every key is lowercased in Parse and every lookup is
        /// lowercased in Translate.
        /// </summary>
        private readonly Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Word count of the longest key. It bounds the phrase search in Translate.
        /// </summary>
        private int maxWords = 1;

        // How many pairs this instance has loaded.
        public int Count { get { return map.Count; } }

        // The rows are read as lines, the first non-empty, non-comment one being the header.
        // Parse problems are collected in errors (line number and cause) instead of thrown.
        public static EnglishSpanish Parse(IList<string> rows, List<string> errors)
        {
            EnglishSpanish t = new EnglishSpanish();
            // Without a caller's list, the messages go to a local one and are lost. Parsing still
            // goes on.
            if (errors == null) errors = new List<string>();
            if (rows == null) { errors.Add("no input"); return t; }
            int en = -1, es = -1;
            for (int i = 0; i < rows.Count; i++)
            {
                // Strips the \r of CRLF rows so the last column matches cleanly.
                string line = (rows[i] ?? string.Empty).TrimEnd('\r');
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                string[] c = line.Split('\t');
                for (int k = 0; k < c.Length; k++) c[k] = c[k].Trim();
                if (en < 0)
                {
                    // Header cells must match exactly in lowercase. Column order is free and extra
                    // columns are ignored.
                    en = Array.IndexOf(c, "english");
                    es = Array.IndexOf(c, "spanish");
                    if (en < 0 || es < 0)
                    { errors.Add("line " + (i + 1) + ": the header needs the columns english and spanish"); return t; }
                    continue;
                }
                if (c.Length <= Math.Max(en, es) || c[en].Length == 0 || c[es].Length == 0)
                { errors.Add("line " + (i + 1) + ": english and spanish are both needed"); continue; }
                // Translate() only matches space-joined words, so tabs and repeated spaces in the
                // key would be dead pairs: keys collapse to single-space lowercase form, and two
                // pairs that only differ in their spaces are the same key.
                string key = string.Join(" ", c[en].ToLowerInvariant().Split(
                    new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                // The first row of a key wins. Later duplicates are reported and skipped.
                if (t.map.ContainsKey(key))
                { errors.Add("line " + (i + 1) + ": '" + key + "' is listed twice"); continue; }
                t.map[key] = c[es];
                int w = key.Split(' ').Length;
                if (w > t.maxWords) t.maxWords = w;
            }
            if (en < 0) errors.Add("no header");
            return t;
        }

        // Sentence-ending punctuation, the ellipsis included.
        private static bool IsTerminator(char c)
        {
            return c == '.' || c == '!' || c == '?' || c == '…';
        }

        // Only spaces (not tabs, newlines or any other white space).
        static bool OnlySpaces(string s)
        {
            if (s.Length == 0) return false;
            foreach (char c in s) if (c != ' ') return false;
            return true;
        }

        // A separator that ends a sentence: it holds a terminator or a Spanish opening mark.
        static bool EndsSentence(string sep)
        {
            for (int i = 0; i < sep.Length; i++)
                if ((IsTerminator(sep[i]) && !DecimalPoint(sep, i)) || sep[i] == '¡' || sep[i] == '¿') return true;
            return false;
        }

        // A dot between two digits, as in "1.5", is a decimal point and ends no sentence.
        static bool DecimalPoint(string s, int i)
        {
            return s[i] == '.' && i > 0 && i + 1 < s.Length && char.IsDigit(s[i - 1]) && char.IsDigit(s[i + 1]);
        }

        static string UpperFirst(string s)
        {
            return string.IsNullOrEmpty(s) || char.IsUpper(s[0]) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        // English text in, word-for-word Spanish out.
        public string Translate(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // A curly apostrophe becomes a straight one, so a word like "don’t" scans as one word
            // and matches its key.
            text = text.Replace('’', '\'');

            // Words and separators alternate: separators[i] leads into words[i].
            var words = new List<string>();
            var separators = new List<string>();
            var sep = new StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                // An apostrophe belongs to a word only between two letters. Digits and all other
                // characters go into the separators.
                bool isWord = char.IsLetter(c)
                    || (c == '\'' && i > 0 && char.IsLetter(text[i - 1]) && i + 1 < text.Length && char.IsLetter(text[i + 1]));
                if (!isWord) { sep.Append(c); i++; continue; }
                separators.Add(sep.ToString());
                sep.Length = 0;
                int start = i;
                while (i < text.Length && (char.IsLetter(text[i])
                    || (text[i] == '\'' && i + 1 < text.Length && char.IsLetter(text[i + 1])))) i++;
                words.Add(text.Substring(start, i - start));
            }
            // There is always one more separator than words. The last one is the trailing text.
            separators.Add(sep.ToString());

            var result = new StringBuilder(text.Length + 16);
            int index = 0;
            while (index < words.Count)
            {
                result.Append(separators[index]);
                string word = words[index];
                bool startOfSentence = index == 0 || EndsSentence(separators[index]);
                bool named = char.IsUpper(word[0]);

                // Longest dictionary phrase first; phrases only join across single-space separators.
                string spanish = null;
                int used = 1;
                // Example: "docking  port" with two spaces between the words is never joined into
                // a phrase.
                for (int take = Math.Min(maxWords, words.Count - index); take >= 2 && spanish == null; take--)
                {
                    bool joinable = true;
                    for (int k = 1; k < take && joinable; k++) joinable = OnlySpaces(separators[index + k]);
                    if (!joinable) continue;
                    // sep serves as scratch space here, since the separator scan is finished. It
                    // is cleared again after the search.
                    sep.Length = 0;
                    for (int k = 0; k < take; k++)
                    {
                        if (k > 0) sep.Append(' ');
                        sep.Append(words[index + k].ToLowerInvariant());
                    }
                    string phrase;
                    if (map.TryGetValue(sep.ToString(), out phrase)) { spanish = phrase; used = take; }
                }
                sep.Length = 0;
                if (spanish == null) spanish = Word(word.ToLowerInvariant());

                // A capitalised word at a sentence start keeps its capital in the translation. Words
                // out of the dictionary stay as they are; a capitalised one inside a sentence is marked
                // as a name, unless it is written all in capitals.
                if (spanish != null)
                    result.Append(named && startOfSentence ? UpperFirst(spanish) : spanish);
                else
                {
                    // A single capital letter does not count as all-caps.
                    bool shouted = word.Length > 1 && word.ToUpperInvariant() == word;
                    result.Append(named && !startOfSentence && !shouted ? RuntimeSpeech.MarkName(word) : word);
                }
                index += used;
            }
            result.Append(separators[separators.Count - 1]);
            return OpeningMarks(result.ToString());
        }

        // One word (already lowercased) on its own: the full form, the apostrophe-s possessive of a
        // known word, or the -ing/-ed/plural forms around a known base.
        string Word(string w)
        {
            string result;
            if (map.TryGetValue(w, out result)) return result;
            // The possessive ending is dropped; the translation is that of the base word.
            if (w.EndsWith("'s") && map.TryGetValue(w.Substring(0, w.Length - 2), out result)) return result;
            // The length floor needs at least two letters before -ing.
            if (w.Length > 4 && w.EndsWith("ing"))
            {
                result = Stem(w.Substring(0, w.Length - 3));
                if (result != null) return Verb(result, "ando", "iendo");
            }
            if (w.Length > 3 && w.EndsWith("ed"))
            {
                result = Stem(w.Substring(0, w.Length - 2)) ?? Lookup(w.Substring(0, w.Length - 1));
                if (result != null) return Verb(result, "ado", "ido");
            }
            // Order matters. Checking -ies first maps "batteries" to "battery" instead of looking
            // up "batteri".
            if (w.Length > 3 && w.EndsWith("ies") && map.TryGetValue(w.Substring(0, w.Length - 3) + "y", out result)) return Plural(result);
            if (w.Length > 3 && w.EndsWith("es") && map.TryGetValue(w.Substring(0, w.Length - 2), out result)) return Plural(result);
            if (w.Length > 2 && w.EndsWith("s") && map.TryGetValue(w.Substring(0, w.Length - 1), out result)) return Plural(result);
            return null;
        }

        // A plain dictionary hit, or null.
        string Lookup(string w)
        {
            string result;
            return map.TryGetValue(w, out result) ? result : null;
        }

        // The base behind an -ing/-ed ending: the plain stem, the stem with a silent e restored
        // (navigating -> navigate), and the doubled-consonant form (shipped -> ship).
        string Stem(string s)
        {
            if (s.Length < 2) return null;
            string result = Lookup(s) ?? Lookup(s + "e");
            if (result == null && s.Length > 2 && s[s.Length - 1] == s[s.Length - 2])
                result = Lookup(s.Substring(0, s.Length - 1));
            return result;
        }

        // A Spanish infinitive (-ar, -er, -ir) takes the given ending in place of its own;
        // anything else (phrases, other words) stays as it is.
        static string Verb(string t, string ar, string er)
        {
            // Example: "navegar" becomes "navegando" or "navegado", and "ver" becomes "viendo". A
            // phrase is returned unchanged.
            if (t.IndexOf(' ') >= 0 || t.Length < 3) return t;
            string end = t.Substring(t.Length - 2);
            string stem = t.Substring(0, t.Length - 2);
            if (end == "ar") return stem + ar;
            if (end == "er" || end == "ir") return stem + er;
            return t;
        }

        // The regular plural: -s stays, -z becomes -ces, vowels take -s, other endings take -es.
        static string Plural(string t)
        {
            if (t.IndexOf(' ') >= 0 || t.Length == 0) return t;
            char last = t[t.Length - 1];
            if (last == 's') return t;
            if (last == 'z') return t.Substring(0, t.Length - 1) + "ces";
            // Example: "nave" gives "naves", "luz" gives "luces" and "motor" gives "motores". Í
            // and ú are not in the vowel list, so those endings take -es.
            return "aeiouáéó".IndexOf(last) >= 0 ? t + "s" : t + "es";
        }

        // Spanish questions and exclamations get their opening mark in front of the clause they end:
        // "What happened?" becomes "¿... ?". The first ? or ! of a run of terminators decides the
        // mark; a clause that already opens with ¡ or ¿ is not doubled.
        static string OpeningMarks(string s)
        {
            var result = new StringBuilder(s.Length + 4);
            int copied = 0, start = 0;
            while (start < s.Length)
            {
                if (!IsTerminator(s[start]) || DecimalPoint(s, start)) { start++; continue; }
                int end = start;
                char opening = '\0';
                while (end < s.Length && IsTerminator(s[end]))
                {
                    // In a run like "?!", the first mark decides and the clause gets ¿.
                    if (opening == '\0' && s[end] == '?') opening = '¿';
                    else if (opening == '\0' && s[end] == '!') opening = '¡';
                    end++;
                }
                // The mark goes before the first non-space character of the clause. Example:
                // "Hola. Qué pasó?" becomes "Hola. ¿Qué pasó?".
                int wordStart = copied;
                while (wordStart < start && char.IsWhiteSpace(s[wordStart])) wordStart++;
                result.Append(s, copied, wordStart - copied);
                // an own mark already there (already Spanish text) is not doubled
                if (opening != '\0' && wordStart < start && s[wordStart] != '¡' && s[wordStart] != '¿')
                    result.Append(opening);
                result.Append(s, wordStart, end - wordStart);
                copied = start = end;
            }
            result.Append(s, copied, s.Length - copied);
            return result.ToString();
        }
    }
}
