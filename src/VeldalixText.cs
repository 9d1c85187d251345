/*
 * Normalizes text to composed form, with a small Spanish composer as the fallback, and reverses
 * words so that combining marks stay on their base character. ReverseText leaves every character
 * that is not a letter, digit or mark in place. It reverses each run of letters, digits and marks
 * with ReverseWord, which splits the run into clusters of one base character plus its following
 * marks. SubtitleFor returns a phrase entry's subtitle text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Veldalix
{
    /// <summary>NFC normalize, Spanish compose and word reverse. The reverse walks composed
    /// characters through base + combining marks so an accent stays over its own letter.</summary>
    public static class VeldalixText
    {
        public static string Nfc(string s)
        {
            if (s == null) return null;
            // If String.Normalize throws, only the pairs ComposeSpanish knows are joined.
            try { return s.Normalize(NormalizationForm.FormC); }
            catch (Exception) { return ComposeSpanish(s); }
        }

        public static string ComposeSpanish(string s)
        {
            if (s == null) return null;
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (i + 1 < s.Length)
                {
                    char mark = s[i + 1];
                    char composed;
                    // A base followed by a known mark becomes one character and the mark is
                    // skipped. Any other mark is copied as it is.
                    if (ComposeWith(c, mark, out composed)) { sb.Append(composed); i++; continue; }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static bool ComposeWith(char c, char mark, out char result)
        {
            result = c;
            // The vowel's index picks the same position in the composed string. Example: 'e' plus
            // U+0301 is index 1, giving 'é'.
            if (mark == CombiningAcute) return PreComposed(AcuteVowels, "áéíóúÁÉÍÓÚ", c, out result);
            if (mark == CombiningDiaeresis) { if (c == 'u') { result = 'ü'; return true; } if (c == 'U') { result = 'Ü'; return true; } return false; }
            if (mark == CombiningTilde) { if (c == 'n') { result = 'ñ'; return true; } if (c == 'N') { result = 'Ñ'; return true; } return false; }
            // The grave case reuses the AcuteVowels base list and picks the grave vowel at the
            // same index.
            if (mark == CombiningGrave) return PreComposed(AcuteVowels, "àèìòùÀÈÌÒÙ", c, out result);
            return false;
        }

        private static bool PreComposed(string vowels, string pre, char c, out char result)
        {
            int j = vowels.IndexOf(c);
            result = c;
            if (j < 0) return false;
            result = pre[j];
            return true;
        }

        public static bool IsMark(char c)
        {
            UnicodeCategory cat = char.GetUnicodeCategory(c);
            return cat == UnicodeCategory.NonSpacingMark || cat == UnicodeCategory.SpacingCombiningMark
                || cat == UnicodeCategory.EnclosingMark;
        }

        public static string ReverseWord(string word)
        {
            if (word == null) return null;
            string s = Nfc(word);
            List<string> clusters = new List<string>();
            StringBuilder current = new StringBuilder();
            foreach (char c in s)
            {
                // Each non-mark character starts a new cluster, and marks join the cluster before
                // them. A leading mark starts the first cluster.
                if (!IsMark(c) && current.Length > 0) { clusters.Add(current.ToString()); current.Length = 0; }
                current.Append(c);
            }
            if (current.Length > 0) clusters.Add(current.ToString());
            StringBuilder rebuilt = new StringBuilder(s.Length);
            // Example: "año" in composed form is a, ñ, o, which gives "oña".
            for (int i = clusters.Count - 1; i >= 0; i--) rebuilt.Append(clusters[i]);
            return rebuilt.ToString();
        }

        private static bool IsLetterRunChar(char c)
        {
            return char.IsLetterOrDigit(c) || IsMark(c);
        }

        public static string ReverseText(string text)
        {
            if (text == null) return null;
            string s = Nfc(text);
            StringBuilder sb = new StringBuilder(s.Length);
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                // Characters outside a run are copied in place: "hola, mundo" becomes "aloh,
                // odnum".
                if (!IsLetterRunChar(c))
                {
                    sb.Append(c);
                    i++;
                    continue;
                }
                int start = i;
                while (i < s.Length && IsLetterRunChar(s[i])) i++;
                sb.Append(ReverseWord(s.Substring(start, i - start)));
            }
            return sb.ToString();
        }

        public static string SubtitleFor(PhraseTable table, string clipKey)
        {
            if (table == null) return null;
            PhraseEntry entry = table.Get(clipKey);
            // Returns null when the table or the entry is missing.
            return entry == null ? null : entry.SubtitleText;
        }

        const char CombiningAcute = '\u0301';
        const char CombiningDiaeresis = '\u0308';
        const char CombiningTilde = '\u0303';
        const char CombiningGrave = '\u0300';
        const string AcuteVowels = "aeiouAEIOU";
    }
}
