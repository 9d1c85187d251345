/*
 * Prepares spoken lines and the audio made from them. RuntimeDelivery maps a speaker, band,
 * severity and event to a kind string such as "m.tense", then turns that string into voice, pitch,
 * tempo and noise settings. RuntimeSpeech works on the text: marker characters wrap names and raw
 * spans, Spoken respells names for a Spanish voice, and AddName and SwapBody put names into lines.
 * For audio, FromPiperWav chains ReadWav, Shift and Shape, where Shape brings a clip to a fixed
 * level using GatedRmsDb and Limit and then cuts silent edges with EdgeTrim.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Veldalix
{
    /// Text preparation and audio shaping for spoken lines, kept free of
    /// UnityEngine: name and raw-span markers, respelling of names for
    /// Spanish voices, WAV decoding, resampling to 44100 Hz and level
    /// normalisation under a peak limiter.
    ///
    /// A voice delivery for one line kind: the speaker's voice, its pitch
    /// shift, tempo and noise settings.
    public sealed class RuntimeDelivery
    {
        /// <summary>
        /// Kind is a speaker code from All, or speaker.band for a delivery built by For. PitchSt is
        /// in semitones.
        /// </summary>
        public string Kind;
        public string Voice;
        public double PitchSt;

        /// <summary>
        /// Base voice and pitch for each speaker code. For copies them from the entry whose Kind
        /// matches the speaker part of a kind string.
        /// </summary>
        public static readonly RuntimeDelivery[] All =
        {
            new RuntimeDelivery { Kind = "m",  Voice = "es_ES-davefx-medium",  PitchSt = 5 },
            new RuntimeDelivery { Kind = "f",  Voice = "es_MX-claude-high",    PitchSt = 4 },
            new RuntimeDelivery { Kind = "mc", Voice = "es_MX-ald-medium",     PitchSt = 3 },
        };

        // Tempo and pitch offset in semitones per band, applied over the
        // speaker's base voice.
        static readonly Dictionary<string, double[]> Bands = new Dictionary<string, double[]>
        {
            { "calm",     new[] { 1.00, 0.0 } },
            { "tense",    new[] { 1.10, 0.0 } },
            { "panic",    new[] { 1.10, 0.0 } },
            { "mc_panic", new[] { 0.95, 0.30 } },
            { "callout",  new[] { 1.08, 0.50 } },
        };

        /// The mc speaker talks a little faster and with its own noise
        /// settings in every band but mc_panic.
        public const double McLivelyTempo = 1.04;
        public const double McLivelyNoise = 0.80;
        public const double McLivelyNoiseW = 0.90;
        /// <summary>
        /// Lists each value KindFor can return for the three speakers in All, and each of them
        /// resolves to a delivery through For.
        /// </summary>
        public static readonly string[] Kinds =
        {
            "mc", "mc.tense", "mc.mc_panic", "mc.callout",
            "m", "m.tense", "m.callout", "f", "f.tense", "f.callout",
        };

        /// <summary>
        /// Noise settings that For gives a non-mc speaker in the panic band. KindFor maps panic to
        /// tense for those speakers, so these apply only when a kind such as "m.panic" is passed to
        /// For directly.
        /// </summary>
        public const double PanicNoise = 0.90;
        public const double PanicNoiseW = 1.10;

        public double Tempo = 1;
        public double NoiseScale = 0.667;
        public double NoiseW = 0.8;

        /// <summary>
        /// Shifting by 2^(PitchSt/12) shortens a clip by that same factor. A clip lengthened by
        /// LengthScale and then shifted with the same PitchSt therefore ends at 1/Tempo of its
        /// unscaled length. Example: "mc.callout" has PitchSt 3.5 and Tempo 1.08 × 1.04 = 1.1232,
        /// so LengthScale is 1.2241 / 1.1232 ≈ 1.09.
        /// </summary>
        public double LengthScale { get { return Math.Pow(2, PitchSt / 12) / Tempo; } }

        /// <summary>
        /// Severity callout wins over band. Panic becomes mc_panic for mc and tense for any other
        /// speaker, and calm gives the bare speaker code. Example: speaker "f" with band "panic"
        /// and severity "alarm" gives "f.tense", while speaker "mc" with the same values gives
        /// "mc.mc_panic".
        /// </summary>
        public static string KindFor(string speaker, string band, string severity, string ev)
        {
            // A countdown has no delivery posture.
            if (ev == "countdown")
            {
                return null;
            }
            bool mc = speaker == "mc";
            string posture = severity == "callout"
                ? "callout"
                : band == "panic" && mc ? "mc_panic" : band == "tense" || band == "panic" ? "tense" : "calm";
            return posture == "calm" ? speaker : speaker + "." + posture;
        }

        public static string BaseKind(string kind)
        {
            if (kind == null)
            {
                return null;
            }
            int dot = kind.IndexOf('.');
            return dot < 0 ? kind : kind.Substring(0, dot);
        }

        /// <summary>
        /// A bare speaker code means calm. A null kind, an unknown speaker or an unknown band gives
        /// null. Pitch is the speaker's base plus the band offset, so "f.callout" gives PitchSt 4.5
        /// and Tempo 1.08.
        /// </summary>
        public static RuntimeDelivery For(string kind)
        {
            string speaker = BaseKind(kind);
            RuntimeDelivery draft = null;
            foreach (var candidate in All)
            {
                if (candidate.Kind == speaker)
                {
                    draft = candidate;
                }
            }
            if (draft == null)
            {
                return null;
            }
            string band = speaker == kind ? "calm" : kind.Substring(speaker.Length + 1);
            double[] offsets;
            if (!Bands.TryGetValue(band, out offsets))
            {
                return null;
            }
            bool mc = speaker == "mc";
            var delivery = new RuntimeDelivery { Kind = kind, Voice = draft.Voice, PitchSt = draft.PitchSt + offsets[1], Tempo = offsets[0] };
            // mc gets the lively tempo factor and noise settings in every band except mc_panic,
            // which keeps the Bands tempo and the default noise.
            if (mc && band != "mc_panic")
            {
                delivery.Tempo *= McLivelyTempo;
                delivery.NoiseScale = McLivelyNoise;
                delivery.NoiseW = McLivelyNoiseW;
            }
            else if (!mc && band == "panic")
            {
                delivery.NoiseScale = PanicNoise;
                delivery.NoiseW = PanicNoiseW;
            }
            return delivery;
        }
    }

    public static class RuntimeSpeech
    {
        /// Marks a personal name that is respelled before it is spoken.
        public const char NameOpen = '‹';
        public const char NameClose = '›';

        /// Marks a raw span that is spoken verbatim, with no respelling.
        public const char RawOpen = '⟪';
        public const char RawClose = '⟫';

        /// Sample rate of shaped clips.
        public const int OutRate = 44100;
        /// <summary>
        /// One analysis frame is 10 ms at OutRate. FrameDb, GatedRmsDb and the Shape trim measure
        /// in whole frames, so a trailing partial frame is not measured.
        /// </summary>
        const int Frame = 441;
        /// <summary>
        /// Frames at or below SilenceDb count as silent in EdgeTrim and are gated out of
        /// GatedRmsDb. RmsTargetDb is the level Shape aims for, and PeakBuildDb is the limiter
        /// ceiling, about 0.8035 of full scale.
        /// </summary>
        const double SilenceDb = -50;
        const double RmsTargetDb = -20;
        const double PeakBuildDb = -1.9;
        const double FadeS = 0.008; // onset/offset fade
        /// <summary>
        /// At OutRate these give a fade of about 353 samples and a pad of about 662 samples on each
        /// side.
        /// </summary>
        const double PadS = 0.015;

        /// Wraps a name in name markers.
        public static string MarkName(string name)
        {
            return NameOpen + (name ?? string.Empty) + NameClose;
        }

        /// Wraps a span in raw markers, so it is spoken as written.
        public static string MarkRaw(string name)
        {
            return RawOpen + (name ?? string.Empty) + RawClose;
        }

        /// The template with marker characters removed, everything else
        /// carried over unchanged.
        public static string Unmarked(string template)
        {
            if (string.IsNullOrEmpty(template))
            {
                return template ?? string.Empty;
            }
            var posted = new StringBuilder(template.Length);
            foreach (char ch in template)
            {
                if (ch == NameOpen || ch == NameClose || ch == RawOpen || ch == RawClose)
                {
                    continue;
                }
                posted.Append(ch);
            }
            return posted.ToString();
        }

        /// The text a voice is given to say: name spans are respelled, raw
        /// spans are kept as written, and the text around them passes
        /// through VeldalixText.ReverseText.
        public static string Spoken(string template)
        {
            if (string.IsNullOrEmpty(template))
            {
                return string.Empty;
            }
            var spoken = new StringBuilder(template.Length + 8);
            int start = 0;
            // Walks the template from marker to marker. Plain text before each marker goes through
            // ReverseText, a name span goes through Respell and a raw span is copied as written.
            // Example: "Hola ‹Joseph›, ⟪OK⟫." gives ReverseText("Hola ") + Respell("Joseph") +
            // ReverseText(", ") + "OK" + ReverseText(".").
            while (start < template.Length)
            {
                int name = template.IndexOf(NameOpen, start);
                int raw = template.IndexOf(RawOpen, start);
                int mark = name < 0 ? raw : raw < 0 ? name : Math.Min(name, raw);
                if (mark < 0)
                {
                    spoken.Append(VeldalixText.ReverseText(template.Substring(start)));
                    break;
                }
                if (mark > start)
                {
                    spoken.Append(VeldalixText.ReverseText(template.Substring(start, mark - start)));
                }
                bool verbatim = template[mark] == RawOpen;
                int close = template.IndexOf(verbatim ? RawClose : NameClose, mark + 1);
                // A marker with no matching close runs to the end of the template. A close marker
                // of the other kind inside the span does not end it.
                if (close < 0)
                {
                    close = template.Length;
                }
                string body = template.Substring(mark + 1, close - mark - 1);
                spoken.Append(verbatim ? body : Respell(body));
                start = close + 1;
            }
            return spoken.ToString();
        }

        /// One candidate's Spanish and English bodies with "el planeta" and
        /// "the planet" replaced by a name: exactly one occurrence each, with
        /// no letter on either side. Verb agreement, gender and English
        /// "a/an" are not repaired.
        public static bool SwapBody(string spanish, string english,
            string spanishName, string englishName,
            out string spanishOut, out string englishOut)
        {
            // Both replacements must succeed. If either one fails, both outputs are null and the
            // result is false.
            spanishOut = ReplaceOnce(spanish, "el planeta", spanishName);
            englishOut = ReplaceOnce(english, "the planet", englishName);
            if (spanishOut == null || englishOut == null)
            {
                spanishOut = null;
                englishOut = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null for empty text, for zero matches or more than one case-insensitive match,
        /// or when a letter touches either end of the match. Example: "Rumbo a el planeta." becomes
        /// "Rumbo a Nova." for the name Nova, while "el planetario" fails because r follows the
        /// match.
        /// </summary>
        static string ReplaceOnce(string text, string what, string with)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            int at = text.IndexOf(what, StringComparison.OrdinalIgnoreCase);
            if (at < 0 || text.IndexOf(what, at + what.Length, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return null;
            }
            if (at > 0 && char.IsLetter(text[at - 1]))
            {
                return null;
            }
            int after = at + what.Length;
            if (after < text.Length && char.IsLetter(text[after]))
            {
                return null;
            }
            return text.Substring(0, at) + with + text.Substring(after);
        }

        // Latin vowels, the accented Spanish ones included.
        static bool IsVowel(char c)
        {
            return "aeiouáéíóú".IndexOf(c) >= 0;
        }

        /// Respells a name so a Spanish voice says it: Han characters by their
        /// syllables, Latin and Cyrillic words letter by letter, everything
        /// else as it stands.
        public static string Respell(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            var spelled = new StringBuilder(name.Length + 4);
            int position = 0;
            // Surrogate pairs are combined first. A code point that ChinesePronunciation.Spell
            // knows becomes its syllables, with a space between them and a neighbouring letter or
            // digit. A non-letter is copied as it stands. A run of letters that IsHan does not
            // claim is respelled as one word, while a letter IsHan claims but Spell does not know
            // is copied on its own.
            while (position < name.Length)
            {
                int code = char.IsHighSurrogate(name[position]) && position + 1 < name.Length && char.IsLowSurrogate(name[position + 1])
                    ? char.ConvertToUtf32(name[position], name[position + 1])
                    : name[position];
                string syllables = ChinesePronunciation.Spell(code);
                if (syllables != null)
                {
                    if (spelled.Length > 0 && char.IsLetterOrDigit(spelled[spelled.Length - 1]))
                    {
                        spelled.Append(' ');
                    }
                    spelled.Append(syllables);
                    position += code > 0xFFFF ? 2 : 1;
                    if (position < name.Length && (char.IsLetterOrDigit(name[position]) || char.IsHighSurrogate(name[position])))
                    {
                        spelled.Append(' ');
                    }
                    continue;
                }
                if (!char.IsLetter(name[position]))
                {
                    spelled.Append(name[position]);
                    position++;
                    continue;
                }
                int end = position;
                while (end < name.Length && char.IsLetter(name[end]) && !ChinesePronunciation.IsHan(name[end]))
                {
                    end++;
                }
                if (end == position)
                {
                    spelled.Append(name[position]);
                    position++;
                    continue;
                }
                spelled.Append(RespellWord(name.Substring(position, end - position)));
                position = end;
            }
            return spelled.ToString();
        }

        /// <summary>
        /// Lowercases the word and spells it one letter at a time, then capitalises the first
        /// output letter. The pairs ee, oo, ph, th, sh and ck become i, u, f, z, ch and k. Of two
        /// equal Latin letters in a row only the second is written, so "Anna" gives "Ana". Example:
        /// "Joseph" gives y, o, s, e, then ph→f, which makes "Yosef".
        /// </summary>
        static string RespellWord(string word)
        {
            string lower = word.ToLowerInvariant();
            var spelled = new StringBuilder(lower.Length + 2);
            for (int i = 0; i < lower.Length; i++)
            {
                char letter = lower[i];
                char next = i + 1 < lower.Length ? lower[i + 1] : '\0';
                char last = spelled.Length > 0 ? spelled[spelled.Length - 1] : '\0';
                // Cyrillic letters go through RussianSpelling. vowelStart is true at the start of
                // the word or after a vowel, a soft or hard sign, or й. A л right after a written
                // l is dropped, so лл gives one l, but other doubled Cyrillic letters are both
                // written. Example: "Елена" gives "Yelena".
                string cyrillic = RussianSpelling(letter, next, i == 0 || "аеёиоуыэюяьъй".IndexOf(lower[i - 1]) >= 0);
                if (cyrillic != null)
                {
                    if (letter != 'л' || last != 'l')
                    {
                        spelled.Append(cyrillic);
                    }
                }
                else if (letter == 'e' && next == 'e')
                {
                    spelled.Append('i');
                    i++;
                }
                else if (letter == 'o' && next == 'o')
                {
                    spelled.Append('u');
                    i++;
                }
                else if (letter == 'p' && next == 'h')
                {
                    spelled.Append('f');
                    i++;
                }
                else if (letter == 't' && next == 'h')
                {
                    spelled.Append('z');
                    i++;
                }
                else if (letter == 's' && next == 'h')
                {
                    spelled.Append("ch");
                    i++;
                }
                else if (letter == 'c' && next == 'k')
                {
                    spelled.Append('k');
                    i++;
                }
                else if (letter != next || (letter == 'e' || letter == 'o'))
                {
                    switch (letter)
                    {
                        case 'j': spelled.Append('y'); break;
                        case 'w': spelled.Append('u'); break;
                        case 'y': spelled.Append(i == 0 && IsVowel(next) ? 'y' : 'i'); break;
                        case 'h':
                            // h is written as j only at the start of the word or between two
                            // vowels. Anywhere else it is dropped.
                            if (i == 0 || (IsVowel(last) && IsVowel(next)))
                            {
                                spelled.Append('j');
                            }
                            break;
                        case 'g':
                            // Before e, i or y, g becomes gu, so a Spanish reading keeps the hard
                            // g.
                            spelled.Append(next == 'e' || next == 'i' || next == 'y' ? "gu" : "g");
                            break;
                        default: spelled.Append(letter); break;
                    }
                }
            }
            // A word whose letters all spell to nothing, such as one made only of soft and hard
            // signs, is returned unchanged.
            if (spelled.Length == 0)
            {
                return word;
            }
            spelled[0] = char.ToUpperInvariant(spelled[0]);
            return spelled.ToString();
        }

        // Latin spelling of one Cyrillic letter, null for any other letter.
        // е at the start of a word or after a vowel is spelled "ye".
        static string RussianSpelling(char c, char next, bool vowelStart)
        {
            switch (c)
            {
                case 'а': return "a";
                case 'б': return "b";
                case 'в': return "v";
                case 'г': return "еиэ".IndexOf(next) >= 0 ? "gu" : "g";
                case 'д': return "d";
                case 'е': return vowelStart ? "ye" : "e";
                case 'ё': return "yo";
                case 'ж': return "ch";
                case 'з': return "s";
                case 'и':
                case 'й':
                case 'ы': return "i";
                case 'к': return "k";
                case 'л': return "l";
                case 'м': return "m";
                case 'н': return "n";
                case 'о': return "o";
                case 'п': return "p";
                case 'р': return "r";
                case 'с': return "s";
                case 'т': return "t";
                case 'у': return "u";
                case 'ф': return "f";
                case 'х': return "j";
                case 'ц': return "ts";
                case 'ч': return "ch";
                case 'ш':
                case 'щ': return "ch";
                case 'ъ':
                case 'ь': return string.Empty;
                case 'э': return "e";
                case 'ю': return "yu";
                case 'я': return "ya";
                default: return null;
            }
        }

        /// <summary>
        /// Sign-off words after which AddName refuses to add a name. The last word of the line is
        /// compared against them in lower case.
        /// </summary>
        static readonly string[] EndWords = { "over", "out", "cambio", "corto", "fuera" };

        /// Inserts the name before the line's closing punctuation. Refuses
        /// (null) a line that holds quotes, braces or alternatives, already
        /// contains the name, does not end in a letter or digit, or ends in a
        /// sign-off word.
        public static string AddName(string text, string name)
        {
            // Example: "Copy that." with the name "‹Ana›" gives "Copy that, ‹Ana›.". The name is
            // checked against the line without its markers, trailing whitespace is dropped, and
            // "Roger, over." gives null because over is a sign-off word.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(name))
            {
                return null;
            }
            var line = text.TrimEnd();
            if (line.IndexOfAny(new[] { '"', '{', '}', '|', '“', '”', '«', '»' }) >= 0)
            {
                return null;
            }
            string bare = name.Trim('‹', '›', '⟪', '⟫');
            if (bare.Length > 0 && line.IndexOf(bare, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return null;
            }
            int close = line.Length;
            // Steps back over the whole run of closing punctuation, so in "Go!?" the name goes
            // before "!?".
            while (close > 0 && ".!?…".IndexOf(line[close - 1]) >= 0)
            {
                close--;
            }
            if (close == 0 || !char.IsLetterOrDigit(line[close - 1]))
            {
                return null;
            }
            int wordStart = close;
            while (wordStart > 0 && char.IsLetter(line[wordStart - 1]))
            {
                wordStart--;
            }
            string lastWord = line.Substring(wordStart, close - wordStart).ToLowerInvariant();
            if (Array.IndexOf(EndWords, lastWord) >= 0)
            {
                return null;
            }
            return line.Substring(0, close) + ", " + name + line.Substring(close);
        }

        /// A JSON string literal with quotes, backslashes and control
        /// characters escaped.
        public static string Json(string s)
        {
            var escaped = new StringBuilder(s.Length + 2);
            escaped.Append('"');
            foreach (char c in s)
            {
                if (c == '"')
                {
                    escaped.Append("\\\"");
                }
                else if (c == '\\')
                {
                    escaped.Append("\\\\");
                }
                else if (c < 0x20)
                {
                    escaped.Append("\\u").Append(((int)c).ToString("x4"));
                }
                else
                {
                    escaped.Append(c);
                }
            }
            return escaped.Append('"').ToString();
        }

        /// Decodes a RIFF WAV into mono float samples taken from its first
        /// channel. Returns null on anything that is not 16-bit PCM.
        public static float[] ReadWav(byte[] b, out int rate)
        {
            // Walks the RIFF chunks from offset 12. A fmt chunk sets the channel count, rate and
            // bit depth, and the first data chunk is decoded with whatever format has been read by
            // then, so a data chunk that comes before fmt is read as mono 16-bit with rate 0.
            // Stepping pads each chunk size to an even length, and a data size past the end of the
            // buffer is cut to the bytes present.
            rate = 0;
            if (b == null || b.Length < 44 || System.Text.Encoding.ASCII.GetString(b, 0, 4) != "RIFF")
            {
                return null;
            }
            int offset = 12;
            int channels = 1;
            int bits = 16;
            while (offset + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, offset, 4);
                int size = BitConverter.ToInt32(b, offset + 4);
                int body = offset + 8;
                if (id == "fmt " && body + 16 <= b.Length)
                {
                    channels = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToInt16(b, body + 14);
                }
                else if (id == "data")
                {
                    if (bits != 16 || channels < 1)
                    {
                        return null;
                    }
                    int end = Math.Min(b.Length, body + Math.Max(0, size));
                    // Only the first channel of each frame is read. For example, 8000 bytes of
                    // stereo data give 2000 samples taken every 4 bytes, each divided by 32768
                    // into the range [-1, 1).
                    int frames = (end - body) / (2 * channels);
                    var x = new float[frames];
                    for (int i = 0; i < frames; i++)
                    {
                        x[i] = BitConverter.ToInt16(b, body + i * 2 * channels) / 32768f;
                    }
                    return x;
                }
                offset = body + Math.Max(0, size) + (size & 1);
            }
            return null;
        }

        /// Catmull-Rom resampling to OutRate. ratio > 1 raises the pitch and
        /// shortens the line, < 1 lowers and lengthens it.
        public static float[] Shift(float[] x, int rate, double ratio)
        {
            // step is how far the read position moves through the input for each output sample,
            // and invalid input gives an empty array. Example: 22050 Hz input with a 5-semitone
            // ratio of about 1.3348 gives step ≈ 0.6674. The 22050 input samples then become about
            // 33036 output samples, roughly 0.75 s at 44100 Hz.
            if (x == null || x.Length == 0 || rate <= 0 || ratio <= 0)
            {
                return new float[0];
            }
            double step = rate * ratio / OutRate;
            int count = (int)Math.Floor((x.Length - 1) / step);
            var y = new float[Math.Max(0, count)];
            for (int n = 0; n < y.Length; n++)
            {
                double position = n * step;
                int index = (int)position;
                double f = position - index;
                // Neighbour indexes are clamped to the ends of the array, so the cubic never reads
                // outside x.
                double p0 = x[Math.Max(0, index - 1)];
                double p1 = x[index];
                double p2 = x[Math.Min(x.Length - 1, index + 1)];
                double p3 = x[Math.Min(x.Length - 1, index + 2)];
                // The Catmull-Rom cubic passes through p1 at f = 0 and p2 at f = 1, with slopes
                // taken from the outer neighbours.
                double c1 = 0.5 * (p2 - p0);
                double c2 = p0 - 2.5 * p1 + 2 * p2 - 0.5 * p3;
                double c3 = 0.5 * (p3 - p0) + 1.5 * (p1 - p2);
                y[n] = (float)(((c3 * f + c2) * f + c1) * f + p1);
            }
            return y;
        }

        static double Db(double v)
        {
            // The clamp at 1e-12 makes silence read as -240 dB instead of negative infinity.
            return 20 * Math.Log10(Math.Max(v, 1e-12));
        }

        static double[] FrameDb(float[] x)
        {
            int frames = x.Length / Frame;
            var db = new double[frames];
            for (int f = 0; f < frames; f++)
            {
                double sum = 0;
                for (int n = 0; n < Frame; n++)
                {
                    double s = x[f * Frame + n];
                    sum += s * s;
                }
                db[f] = Db(Math.Sqrt(sum / Frame));
            }
            return db;
        }

        /// Gated level of a mono signal in dB: the mean energy of the frames
        /// above the silence floor and within 30 dB of the loudest frame.
        public static double GatedRmsDb(float[] x)
        {
            int frames = x.Length / Frame;
            if (frames == 0)
            {
                return -240;
            }
            var energy = new double[frames];
            double peak = 0;
            for (int f = 0; f < frames; f++)
            {
                double sum = 0;
                for (int n = 0; n < Frame; n++)
                {
                    double s = x[f * Frame + n];
                    sum += s * s;
                }
                energy[f] = sum / Frame;
                peak = Math.Max(peak, energy[f]);
            }
            // peak × 0.001 is the loudest energy less 30 dB, and the higher of that and -50 dB is
            // the gate. Example: frames at -20, -25 and -60 dB keep the first two. Fewer than 441
            // samples, or no frame at or above the gate, give -240.
            double floor = Math.Max(Math.Pow(10, SilenceDb / 10), peak * 0.001);
            double total = 0;
            int kept = 0;
            for (int f = 0; f < frames; f++)
            {
                if (energy[f] >= floor)
                {
                    total += energy[f];
                    kept++;
                }
            }
            return kept > 0 ? 10 * Math.Log10(total / kept) : -240;
        }

        /// Block limiter: a gain per 64-sample block, spread to its
        /// neighbours, ramped by at most 0.02 per block, interpolated inside
        /// each block and finally clipped at the ceiling.
        public static float[] Limit(float[] x, double ceilingDb)
        {
            // ceiling is the linear amplitude. A block's gain is 1, or ceiling divided by the
            // block's peak when the peak exceeds it.
            double ceiling = Math.Pow(10, ceilingDb / 20);
            int blocks = (x.Length + 64 - 1) / 64;
            var gain = new double[blocks];
            for (int b = 0; b < blocks; b++)
            {
                double blockPeak = 0;
                for (int i = b * 64; i < Math.Min(x.Length, (b + 1) * 64); i++)
                {
                    blockPeak = Math.Max(blockPeak, Math.Abs(x[i]));
                }
                gain[b] = blockPeak <= ceiling ? 1 : ceiling / blockPeak;
            }
            var smooth = new double[blocks];
            for (int b = 0; b < blocks; b++)
            {
                // Each block takes the smallest gain among itself and its two neighbours. A
                // forward pass and a backward pass then cap the change between adjacent blocks at
                // 0.02. Example: one block with peak 1.0 under a 0.8035 ceiling sets itself and
                // both neighbours to 0.8035, the blocks two away to at most 0.8235, and so on.
                smooth[b] = Math.Min(gain[Math.Max(0, b - 1)], Math.Min(gain[b], gain[Math.Min(blocks - 1, b + 1)]));
            }
            for (int b = 1; b < blocks; b++)
            {
                smooth[b] = Math.Min(smooth[b], smooth[b - 1] + 0.02);
            }
            for (int b = blocks - 2; b >= 0; b--)
            {
                smooth[b] = Math.Min(smooth[b], smooth[b + 1] + 0.02);
            }
            var y = new float[x.Length];
            for (int b = 0; b < blocks; b++)
            {
                double g = smooth[b];
                // Inside a block the gain moves linearly from the block's smoothed value toward
                // the lower of the next block's value and this block's raw gain. The final clamp
                // catches any sample still over the ceiling.
                double next = Math.Min(b + 1 < blocks ? smooth[b + 1] : smooth[b], gain[b]);
                for (int i = 0; i < 64; i++)
                {
                    int index = b * 64 + i;
                    if (index >= x.Length)
                    {
                        break;
                    }
                    double value = x[index] * (g + (next - g) * i / 64.0);
                    y[index] = (float)Math.Max(-ceiling, Math.Min(ceiling, value));
                }
            }
            return y;
        }

        /// Trims the clip to its loud span, pads and fades the edges, brings
        /// it to the RMS target under the peak limiter and trims edge silence.
        /// Returns null when the clip holds no signal above the gate.
        public static float[] Shape(float[] x)
        {
            if (x == null)
            {
                return null;
            }
            var db = FrameDb(x);
            if (db.Length == 0)
            {
                return null;
            }
            double max = double.MinValue;
            foreach (double v in db)
            {
                max = Math.Max(max, v);
            }
            // The kept span runs from the first frame to the last frame above the higher of -45 dB
            // and 30 dB below the loudest frame, so quieter frames inside the span stay in. A clip
            // whose loudest frame is at or below -45 dB, or that is shorter than one frame, gives
            // null.
            double floor = Math.Max(-45, max - 30);
            int first = -1;
            int last = -1;
            for (int f = 0; f < db.Length; f++)
            {
                if (db[f] > floor)
                {
                    if (first < 0)
                    {
                        first = f;
                    }
                    last = f;
                }
            }
            if (first < 0)
            {
                return null;
            }
            var body = new float[(last - first + 1) * Frame];
            Array.Copy(x, first * Frame, body, 0, body.Length);

            int fade = (int)Math.Round(FadeS * OutRate);
            int pad = (int)Math.Round(PadS * OutRate);
            var padded = new float[body.Length + 2 * pad];
            Array.Copy(body, 0, padded, pad, body.Length);
            // The weight w rises from 0, so the first and last samples of the span become silent.
            for (int n = 0; n < Math.Min(fade, body.Length); n++)
            {
                float w = n / (float)fade;
                padded[pad + n] *= w;
                padded[pad + body.Length - 1 - n] *= w;
            }

            // The starting gain is the distance to the target. Up to 12 passes each scale the
            // padded clip, limit it at the peak ceiling and measure again, stopping once the level
            // is within 0.2 dB. Limiting lowers the measured level, so the error added each pass
            // raises the gain until the limited clip reaches the target or the passes run out.
            // Example: a clip measuring -32 dB starts with +12 dB of gain.
            double gain = RmsTargetDb - GatedRmsDb(padded);
            float[] y = padded;
            for (int warm = 0; warm < 12; warm++)
            {
                float linear = (float)Math.Pow(10, gain / 20);
                var scaled = new float[padded.Length];
                for (int n = 0; n < padded.Length; n++)
                {
                    scaled[n] = padded[n] * linear;
                }
                y = Limit(scaled, PeakBuildDb);
                double error = RmsTargetDb - GatedRmsDb(y);
                if (Math.Abs(error) < 0.2)
                {
                    break;
                }
                gain += error;
            }
            return EdgeTrim(y, 3);
        }

        /// <summary>
        /// Drops leading and trailing frames at or below -50 dB but keeps up to keep of them on
        /// each side, which from Shape is three frames, 30 ms. A clip of 2 × keep frames or fewer,
        /// or one that is silent throughout, is returned unchanged. Example: 10 silent leading
        /// frames lose 7 of them, 3087 samples.
        /// </summary>
        static float[] EdgeTrim(float[] y, int keep)
        {
            var db = FrameDb(y);
            int frames = db.Length;
            if (frames <= 2 * keep)
            {
                return y;
            }
            int lead = 0;
            int tail = 0;
            while (lead < frames && db[lead] <= SilenceDb)
            {
                lead++;
            }
            while (tail < frames && db[frames - 1 - tail] <= SilenceDb)
            {
                tail++;
            }
            if (lead >= frames)
            {
                return y;
            }
            int start = Math.Max(0, lead - keep) * Frame;
            int end = y.Length - Math.Max(0, tail - keep) * Frame;
            var trimmed = new float[end - start];
            Array.Copy(y, start, trimmed, 0, trimmed.Length);
            return trimmed;
        }

        /// One synthesized WAV through the full chain: decoded, resampled
        /// with the pitch shift, then shaped.
        public static float[] FromPiperWav(byte[] wav, double pitchSemitones)
        {
            // The semitones become a resampling ratio of 2^(st/12), so 12 semitones doubles the
            // pitch and halves the length. An unreadable WAV, a rate of zero or less, or a clip
            // that Shape finds silent gives null.
            int rate;
            float[] x = ReadWav(wav, out rate);
            if (x == null || rate <= 0)
            {
                return null;
            }
            return Shape(Shift(x, rate, Math.Pow(2, pitchSemitones / 12)));
        }

    }
}
