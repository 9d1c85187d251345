using System;
using System.Collections.Generic;
using System.Globalization;

namespace Veldalix
{
    /// A probe voice: the tone the probe head sings its moods in. Pure data, bounds are
    /// checked when values are read.
    public sealed class ProbeVoiceSpec
    {
        public string Name = "generic";
        public string DisplayName = "Probe";
        // The lineset this voice speaks from.
        public string Lines = "generic";
        // 200 .. 3000 Hz.
        public double BaseHz = 940;
        // "sine" "triangle" "square" "saw" "pulse" "fm".
        public string Wave = "pulse";
        // "even" "swing" "stutter" "lazy".
        public string Rhythm = "even";
        // 0 .. 1.
        public double Glide = 0.15;
        // 0.5 .. 2.
        public double Speed = 1;
        // 0 .. 1.
        public double Vibrato = 0;
        // 0 .. 1.
        public double Buzz = 0;
        // 0.25 .. 2.
        public double Spread = 1;

        // Mood name mapped to the mood definition that replaces the core mood of that name.
        public Dictionary<string, ProbeMoodSpec> Moods = new Dictionary<string, ProbeMoodSpec>();

        // Bounds the read values are checked against.
        public const double MinHz = 200.0, MaxHz = 3000.0;
        public const double MinSpeed = 0.5, MaxSpeed = 2.0;
        public const double MaxVibrato = 1.0, MaxBuzz = 1.0;
        public const double MinSpread = 0.25, MaxSpread = 2.0;

        // The accepted wave names, in order.
        public static readonly string[] Waves = { "sine", "triangle", "square", "saw", "pulse", "fm" };
        // The accepted rhythm names, in order.
        public static readonly string[] Rhythms = { "even", "swing", "stutter", "lazy" };

        public ProbeVoiceSpec() { }
        public ProbeVoiceSpec(string name, double baseHz, string wave, string rhythm, double glide)
        {
            Name = name; BaseHz = baseHz; Wave = wave; Rhythm = rhythm; Glide = glide;
        }

        /// A voice record from one block of parsed values: name / displayName / lines /
        /// baseHz / wave / rhythm / glide / speed / vibrato / buzz / spread. A bad field keeps
        /// its default and is reported in errors; the rest of the block still applies.
        /// null means the block has no name at all.
        public static ProbeVoiceSpec FromValues(IDictionary<string, string> values, List<string> errors)
        {
            ProbeVoiceSpec v = new ProbeVoiceSpec();
            string raw;
            // A missing, null-map or blank name rejects the whole block, since the name is the key
            // every later error and the Moods map rely on.
            if (values == null || !values.TryGetValue("name", out raw) ||
                string.IsNullOrEmpty(raw = raw.Trim()))
            {
                if (errors != null) errors.Add("probe voice without a name");
                return null;
            }
            // Names are lower-cased, so "OKTO" and "okto" both match the stock core.
            v.Name = raw.ToLowerInvariant();
            // Stock core names take their display name and their lineset from ProbeCores;
            // other names show as "Probe". An explicit displayName/lines below still wins.
            bool core = Array.IndexOf(ProbeCores.Keys, v.Name) >= 0;
            // Lines is set before "lines" is read, so a valid explicit lines value overrides the
            // core default and a bad one keeps the core default, not generic.
            if (core) { v.Lines = ProbeCores.DefaultLines(v.Name); }
            // A displayName of only whitespace counts as absent.
            v.DisplayName = values.TryGetValue("displayName", out raw) && !string.IsNullOrEmpty(raw.Trim())
                ? raw.Trim() : (core ? ProbeCores.DisplayName(v.Name) : "Probe");
            // lines: which lineset this voice speaks from.
            if (values.TryGetValue("lines", out raw))
            {
                string lk = raw.Trim().ToLowerInvariant();
                if (ProbeCores.IsLinesKey(lk)) { v.Lines = lk; }
                else if (errors != null) errors.Add(v.Name + ": lines '" + raw + "' is not a stock core or a registered lineset, using generic");
            }
            if (values.TryGetValue("baseHz", out raw))
            {
                double d;
                if (double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) &&
                    d >= MinHz && d <= MaxHz) v.BaseHz = d;
                else if (errors != null) errors.Add(v.Name + ": baseHz '" + raw + "' must be " + MinHz + " to " + MaxHz);
            }
            if (values.TryGetValue("wave", out raw))
            {
                string k = raw.Trim().ToLowerInvariant();
                if (Array.IndexOf(Waves, k) >= 0) v.Wave = k;
                else if (errors != null) errors.Add(v.Name + ": wave '" + raw + "' must be one of " + string.Join(" ", Waves));
            }
            if (values.TryGetValue("rhythm", out raw))
            {
                string k = raw.Trim().ToLowerInvariant();
                if (Array.IndexOf(Rhythms, k) >= 0) v.Rhythm = k;
                else if (errors != null) errors.Add(v.Name + ": rhythm '" + raw + "' must be one of " + string.Join(" ", Rhythms));
            }
            if (values.TryGetValue("glide", out raw))
            {
                double d;
                if (double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d >= 0 && d <= 1)
                    v.Glide = d;
                else if (errors != null) errors.Add(v.Name + ": glide '" + raw + "' must be 0 to 1");
            }
            Num(values, "speed", MinSpeed, MaxSpeed, ref v.Speed, v.Name, errors);
            Num(values, "vibrato", 0, MaxVibrato, ref v.Vibrato, v.Name, errors);
            Num(values, "buzz", 0, MaxBuzz, ref v.Buzz, v.Name, errors);
            Num(values, "spread", MinSpread, MaxSpread, ref v.Spread, v.Name, errors);
            return v;
        }

        // Shared bounds-checked double parse for the optional numeric knobs.
        internal static void Num(IDictionary<string, string> values, string key, double min, double max,
                                 ref double field, string owner, List<string> errors)
        {
            string raw;
            // A key that is absent leaves the field at its default with no error; only a present
            // but bad value is reported.
            if (values == null || !values.TryGetValue(key, out raw)) return;
            double d;
            // The bounds are inclusive; a NaN value fails both comparisons and is reported.
            if (double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) &&
                d >= min && d <= max) field = d;
            else if (errors != null) errors.Add(owner + ": " + key + " '" + raw + "' must be " +
                min.ToString(CultureInfo.InvariantCulture) + " to " + max.ToString(CultureInfo.InvariantCulture));
        }

        /// Install a parsed mood over this voice, replacing any mood with the same name.
        public void SetMood(ProbeMoodSpec m)
        {
            if (m != null) Moods[m.Name] = m;
        }

        /// Canonical text of every sound-shaping field and of the moods, in name order, used
        /// to tell whether two voices sound the same.
        public string Signature()
        {
            // Name, DisplayName and Lines are left out, so voices that differ only in label or
            // lineset count as the same sound.
            string s = R(BaseHz) + "|" + Wave + "|" + Rhythm + "|" + R(Glide) + "|" + R(Speed) +
                "|" + R(Vibrato) + "|" + R(Buzz) + "|" + R(Spread);
            if (Moods != null && Moods.Count > 0)
            {
                List<string> keys = new List<string>(Moods.Keys);
                // Ordinal sort makes the signature independent of dictionary order, so the same
                // moods always give the same text.
                keys.Sort(StringComparer.Ordinal);
                // Each entry is keyed by its own mood name through SetMood, so sorting keys also
                // orders the moods.
                foreach (string k in keys) s += "|" + Moods[k].Canonical();
            }
            return s;
        }

        // Round-trip float text.
        internal static string R(double d) { return d.ToString("R", CultureInfo.InvariantCulture); }

        public bool SameSound(ProbeVoiceSpec o) { return o != null && Signature() == o.Signature(); }

        public ProbeVoiceSpec Clone(string newName)
        {
            // A null newName keeps the source name.
            ProbeVoiceSpec c = new ProbeVoiceSpec(newName ?? Name, BaseHz, Wave, Rhythm, Glide);
            c.DisplayName = DisplayName; c.Lines = Lines;
            c.Speed = Speed; c.Vibrato = Vibrato; c.Buzz = Buzz; c.Spread = Spread;
            // The mood objects are shared, not copied; changing one through the clone also changes
            // it in the source voice.
            if (Moods != null) foreach (KeyValuePair<string, ProbeMoodSpec> kv in Moods) c.Moods[kv.Key] = kv.Value;
            return c;
        }

        /// The voice as key/value pairs, the same keys FromValues reads. Floats print
        /// round-trippable.
        public List<KeyValuePair<string, string>> ToValues()
        {
            List<KeyValuePair<string, string>> v = new List<KeyValuePair<string, string>>();
            v.Add(new KeyValuePair<string, string>("name", Name));
            v.Add(new KeyValuePair<string, string>("displayName", DisplayName));
            v.Add(new KeyValuePair<string, string>("lines", Lines));
            v.Add(new KeyValuePair<string, string>("baseHz", BaseHz.ToString("R", CultureInfo.InvariantCulture)));
            v.Add(new KeyValuePair<string, string>("wave", Wave));
            v.Add(new KeyValuePair<string, string>("rhythm", Rhythm));
            v.Add(new KeyValuePair<string, string>("glide", Glide.ToString("R", CultureInfo.InvariantCulture)));
            v.Add(new KeyValuePair<string, string>("speed", R(Speed)));
            v.Add(new KeyValuePair<string, string>("vibrato", R(Vibrato)));
            v.Add(new KeyValuePair<string, string>("buzz", R(Buzz)));
            v.Add(new KeyValuePair<string, string>("spread", R(Spread)));
            return v;
        }

        /// The stock voices the probe ships, one per core name, ending with `generic`.
        public static ProbeVoiceSpec[] Stock()
        {
            ProbeVoiceSpec[] v = new ProbeVoiceSpec[]
            {
                Named(new ProbeVoiceSpec("stayputnik", 1320, "sine", "even", 0)),
                Named(new ProbeVoiceSpec("okto", 880, "triangle", "swing", 0.35)),
                Named(new ProbeVoiceSpec("hecs", 700, "square", "stutter", 0.1)),
                Named(new ProbeVoiceSpec("rovemate", 520, "saw", "lazy", 0.6)),
                Named(new ProbeVoiceSpec("snob", 1050, "fm", "even", 0.2)),
                Named(new ProbeVoiceSpec("qbe", 1650, "triangle", "stutter", 0.05)),
                Named(new ProbeVoiceSpec("mk2drone", 1180, "saw", "swing", 0.25)),
                Named(new ProbeVoiceSpec("mpo", 820, "sine", "swing", 0.45)),
                Named(new ProbeVoiceSpec("mtm", 440, "square", "lazy", 0.3)),
                Named(new ProbeVoiceSpec("generic", 940, "pulse", "even", 0.15)),
            };
            return v;
        }

        /// <summary>
        /// Display name and lineset come from ProbeCores so stock voices match what FromValues
        /// gives a core name.
        /// </summary>
        private static ProbeVoiceSpec Named(ProbeVoiceSpec v) { v.DisplayName = ProbeCores.DisplayName(v.Name); v.Lines = ProbeCores.DefaultLines(v.Name); return v; }
    }

    /// One tone: a glide (st0 to st1, semitones above the voice's pitch), how long it
    /// rings (dur, seconds), the silence after it (gap, seconds), and its level (amp, 0..1).
    public struct ProbeNote
    {
        public double st0, st1, dur, gap, amp;
        public ProbeNote(double a, double b, double d, double g, double amp)
        { st0 = a; st1 = b; dur = d; gap = g; this.amp = amp; }
    }

    /// One mood of one voice, read from a block of values:
    ///   name      one of ProbeCores.Moods
    ///   length    each note's ring time, seconds        0.01..1
    ///   gap       silence after each note, seconds      0..1
    ///   vibrato   0..1
    ///   buzz      0..1
    ///   rhythm    true/yes or false/no
    /// plus up to three note lines. Tokens on a line are separated by spaces, tabs or commas:
    /// "start>end:length@level" (":length" and "@level" optional, a single number is a flat
    /// note) or "rest:SEC", which adds to the gap of the note before it.
    public sealed class ProbeMoodSpec
    {
        public string Name;
        public double Vibrato;
        public double Buzz;
        /// Parse limits.
        public const int MaxNotes = 32;
        public const int MaxVariants = 3;
        public const double MaxSemitones = 36;
        public const double MinLength = 0.01, MaxLength = 1;
        public const double MaxGap = 1;

        public double Length = 0.1;
        public double Gap = 0.04;
        public bool UseRhythm = true;
        public readonly List<string> Notes = new List<string>();
        public readonly List<List<ProbeNote>> Variants = new List<List<ProbeNote>>();

        public ProbeMoodSpec() { }

        /// A mood record from one parsed block: `values` holds the knobs, `notes` the note
        /// lines, each line one variant. Bad tokens are skipped on their own, a line with
        /// nothing but bad tokens is passed over. null when the name isn't a probe mood or no
        /// line parsed; the problems are reported in errors.
        public static ProbeMoodSpec FromValues(IDictionary<string, string> values, IList<string> notes,
                                               string owner, List<string> errors)
        {
            string raw;
            string who = (owner ?? "voice") + " MOOD";
            // An unknown or missing name stops the whole block, so no knob errors are reported for
            // it.
            if (values == null || !values.TryGetValue("name", out raw) ||
                Array.IndexOf(ProbeCores.Moods, raw.Trim().ToLowerInvariant()) < 0)
            {
                if (errors != null) errors.Add(who + ": name must be one of " + string.Join(" ", ProbeCores.Moods));
                return null;
            }
            ProbeMoodSpec m = new ProbeMoodSpec();
            m.Name = raw.Trim().ToLowerInvariant();
            who = (owner ?? "voice") + " " + m.Name;
            // Length and Gap must be read before the note lines, because ParseNote copies the
            // current values into each note.
            ProbeVoiceSpec.Num(values, "length", MinLength, MaxLength, ref m.Length, who, errors);
            ProbeVoiceSpec.Num(values, "gap", 0, MaxGap, ref m.Gap, who, errors);
            ProbeVoiceSpec.Num(values, "vibrato", 0, ProbeVoiceSpec.MaxVibrato, ref m.Vibrato, who, errors);
            ProbeVoiceSpec.Num(values, "buzz", 0, ProbeVoiceSpec.MaxBuzz, ref m.Buzz, who, errors);
            if (values.TryGetValue("rhythm", out raw))
            {
                string k = raw.Trim().ToLowerInvariant();
                if (k == "true" || k == "yes") m.UseRhythm = true;
                else if (k == "false" || k == "no") m.UseRhythm = false;
                else if (errors != null) errors.Add(who + ": rhythm '" + raw + "' must be true or false");
            }
            if (notes != null)
                foreach (string line in notes)
                {
                    // The check runs before each line, so lines past the third are dropped with
                    // one report even if they would not parse. Lines that parse to nothing do not
                    // use a slot.
                    if (m.Variants.Count >= ProbeMoodSpec.MaxVariants)
                    {
                        if (errors != null) errors.Add(who + ": more than " + ProbeMoodSpec.MaxVariants + " notes lines, the rest is left out");
                        break;
                    }
                    // bad tokens are skipped, the line keeps what did parse; a line with
                    // nothing but bad tokens is simply passed over
                    List<ProbeNote> parsed = m.ParseLine(line, who, errors);
                    if (parsed.Count == 0) continue;
                    m.Variants.Add(parsed);
                    // Notes only keeps lines that added a variant, so Notes and Variants stay in
                    // step and Canonical matches what is played.
                    m.Notes.Add(line.Trim());
                }
            // null tells the caller to keep the stock pattern for this mood instead of installing
            // an empty one.
            if (m.Variants.Count == 0)
            {
                if (errors != null) errors.Add(who + ": no notes, the stock pattern stays");
                return null;
            }
            return m;
        }

        // one line's note list: the parsed notes, bad tokens skipped (empty when nothing on
        // the line parsed)
        private List<ProbeNote> ParseLine(string line, string who, List<string> errors)
        {
            List<ProbeNote> parsed = new List<ProbeNote>();
            if (line == null) return parsed;
            string[] toks = line.Split(new char[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string tk in toks)
            {
                string t = tk.Trim();
                if (t.StartsWith("rest:", StringComparison.OrdinalIgnoreCase))
                {
                    double rest;
                    // A rest only extends the note before it, so a rest at the start of a line has
                    // nothing to attach to and is reported. It may push that note's gap past
                    // MaxGap, since the rest is checked alone, not the sum.
                    if (parsed.Count > 0 && Parse(t.Substring(5), out rest) && rest >= 0 && rest <= ProbeMoodSpec.MaxGap)
                    {
                        // ProbeNote is a struct, so the list item is copied out, changed and
                        // written back; changing the indexer result in place would not compile.
                        ProbeNote pn = parsed[parsed.Count - 1]; pn.gap += rest; parsed[parsed.Count - 1] = pn;
                    }
                    else if (errors != null) errors.Add(who + ": bad rest '" + t + "' (it needs a note before it and 0 to " + ProbeMoodSpec.MaxGap + " s)");
                    continue;
                }
                ProbeNote nn;
                if (!ParseNote(t, out nn)) { if (errors != null) errors.Add(who + ": bad note '" + t + "', use start>end:length@level"); continue; }
                // The cap is checked after a token parses, so bad tokens never count toward
                // MaxNotes and only the 33rd good note stops the line.
                if (parsed.Count >= ProbeMoodSpec.MaxNotes)
                {
                    if (errors != null) errors.Add(who + ": more than " + ProbeMoodSpec.MaxNotes + " notes, the rest is left out");
                    break;
                }
                parsed.Add(nn);
            }
            return parsed;
        }

        private bool ParseNote(string tok, out ProbeNote n)
        {
            n = new ProbeNote();
            double amp = 1, len = Length;
            int at = tok.IndexOf('@');
            if (at >= 0)
            {
                if (!Parse(tok.Substring(at + 1), out amp) || amp < 0 || amp > 1) return false;
                tok = tok.Substring(0, at);
            }
            int col = tok.IndexOf(':');
            if (col >= 0)
            {
                // Without ":length" the note takes the mood's Length; every note always starts
                // with the mood's Gap, read as the parse runs.
                if (!Parse(tok.Substring(col + 1), out len) || len < ProbeMoodSpec.MinLength || len > ProbeMoodSpec.MaxLength) return false;
                tok = tok.Substring(0, col);
            }
            double a, b;
            int to = tok.IndexOf('>');
            if (to >= 0)
            {
                if (!Parse(tok.Substring(0, to), out a) || !Parse(tok.Substring(to + 1), out b)) return false;
            }
            else
            {
                if (!Parse(tok, out a)) return false;
                b = a;
            }
            // Both ends of a glide must lie within ±36 semitones; the +2/-2 shift in NotesFor may
            // still take a note past this.
            if (Math.Abs(a) > ProbeMoodSpec.MaxSemitones || Math.Abs(b) > ProbeMoodSpec.MaxSemitones) return false;
            n = new ProbeNote(a, b, len, Gap, amp);
            return true;
        }

        private static bool Parse(string s, out double d)
        {
            // "NaN" and "Infinity" parse as doubles, so they are rejected here; the range checks
            // alone would let NaN through, as every comparison with it is false.
            return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) &&
                   !double.IsNaN(d) && !double.IsInfinity(d);
        }

        /// The notes this mood plays for a variant number, the last note without a gap. With
        /// several note lines the variant picks a line; with one line it is shifted by 0, +2
        /// or -2 semitones.
        public List<ProbeNote> NotesFor(int variant)
        {
            List<ProbeNote> k = new List<ProbeNote>();
            if (Variants.Count == 0) return k;
            // Double modulo keeps a negative variant in 0..2: -1 gives ((-1 % 3) + 3) % 3 = 2, so
            // any int, including negatives, picks a valid slot.
            int v = ((variant % ProbeMoodSpec.MaxVariants) + ProbeMoodSpec.MaxVariants) % ProbeMoodSpec.MaxVariants;
            double re = 0;
            List<ProbeNote> src;
            if (Variants.Count == 1)
            {
                src = Variants[0];
                // A single line plays at its own pitch for variant 0, two semitones up for 1 and
                // two down for 2; every note's start and end move together.
                re = new double[] { 0, 2, -2 }[v];
            }
            else
                src = Variants[v % Variants.Count];
            for (int i = 0; i < src.Count; i++)
            {
                ProbeNote n = src[i];
                // The last note's gap is forced to 0 so the mood ends on the note instead of
                // trailing silence; the stored variant is left untouched.
                k.Add(new ProbeNote(n.st0 + re, n.st1 + re, n.dur, (i == src.Count - 1) ? 0 : n.gap, n.amp));
            }
            return k;
        }

        /// The mood's knobs as key/value pairs (the note lines are not included).
        public List<KeyValuePair<string, string>> ToValues()
        {
            List<KeyValuePair<string, string>> v = new List<KeyValuePair<string, string>>();
            v.Add(new KeyValuePair<string, string>("name", Name));
            v.Add(new KeyValuePair<string, string>("length", ProbeVoiceSpec.R(Length)));
            v.Add(new KeyValuePair<string, string>("gap", ProbeVoiceSpec.R(Gap)));
            v.Add(new KeyValuePair<string, string>("vibrato", ProbeVoiceSpec.R(Vibrato)));
            v.Add(new KeyValuePair<string, string>("buzz", ProbeVoiceSpec.R(Buzz)));
            v.Add(new KeyValuePair<string, string>("rhythm", UseRhythm ? "true" : "false"));
            return v;
        }

        // every sound field and note line, canonically, for comparing moods
        public string Canonical()
        {
            return Name + "{" + ProbeVoiceSpec.R(Length) + "," + ProbeVoiceSpec.R(Gap) + "," +
                ProbeVoiceSpec.R(Vibrato) + "," + ProbeVoiceSpec.R(Buzz) + "," +
                (UseRhythm ? "r" : "n") + ":" + string.Join(";", Notes.ToArray()) + "}";
        }
    }
}
