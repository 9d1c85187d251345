/*
 * Synthesises short mono beeps at SampleRate from a voice spec and a mood name, then levels them
 * to a target loudness. Beep takes the note list from the voice's own mood or from a built-in
 * figure, and may reshape it by rhythm. It renders each note with SynthNote, puts silent gaps
 * between notes, and fades both ends. Render passes the result through Normalize, which scales the
 * samples and runs Limit until GatedRmsDb lands near TargetRmsDb. The Uniform delegate is the only
 * source of randomness, so the same jitter source gives the same samples.
 */
using System;
using System.Collections.Generic;

namespace Veldalix
{
public static class ProbeSynth
{
	public const int SampleRate = 44100;
	public const int VariantsPerMood = 3;
	/// <summary>
	/// 441 samples is 10 ms at SampleRate; GatedRmsDb measures energy in frames of this length.
	/// </summary>
	const int Frame = 441;
	/// <summary>
	/// Absolute floor, in dB of mean-square energy; frames below it never count towards loudness.
	/// </summary>
	const double SilenceDb = -50.0;
	public const double TargetRmsDb = -22.0;
	/// <summary>
	/// Ceiling in dBFS for Limit, about 0.86 as a linear amplitude.
	/// </summary>
	public const double PeakLimitDb = -1.3;

	/// <summary>
	/// Beep multiplies note durations and gaps by values drawn from such ranges.
	/// </summary>
	public delegate double Uniform(double a, double b);

	/// <summary>
	/// One harmonic: number h, amplitude a, and whether it uses cosine instead of sine.
	/// </summary>
	struct Partial
	{
		public int h;
		public double a;
		public bool cosine;

		public Partial(int h, double a, bool cosine)
		{
			this.h = h;
			this.a = a;
			this.cosine = cosine;
		}
	}

	/// <summary>Float samples, normalised, for AudioClip.SetData.</summary>
	public static float[] Render(ProbeVoiceSpec v, string mood, int variant, Uniform uniform)
	{
		// Samples are levelled in double precision and only narrowed to float at the end.
		double[] x = Normalize(Beep(v, mood, variant, uniform), TargetRmsDb);
		var f = new float[x.Length];
		for (int i = 0; i < x.Length; i++) f[i] = (float)x[i];
		return f;
	}

	/// <summary>The beep for one mood: notes in semitones from the voice's base, with durations, gaps, slides and variants.
	/// Moods defined by the voice take precedence over the built-in ones. <paramref name="uniform"/> is the jitter source:
	/// null uses the midpoint of each range; the bank passes a PRNG keyed on voice and mood.</summary>
	public static double[] Beep(ProbeVoiceSpec v, string mood, int variant, Uniform uniform)
	{
		if (v == null) throw new ArgumentNullException("v");
		// Every range becomes 1.0 this way, so durations and gaps are used exactly as given.
		if (uniform == null) uniform = delegate(double a, double b) { return (a + b) * 0.5; };
		MoodOpt opt;
		List<ProbeNote> notes;
		ProbeMoodSpec built;
		// A voice-defined mood wins. A null or unlisted mood falls through to MoodNotes, which
		// throws for any name it does not know.
		if (v.Moods != null && mood != null && v.Moods.TryGetValue(mood, out built))
		{
			notes = built.NotesFor(variant);
			// Voice-defined moods leave vibratoLast at zero.
			opt = new MoodOpt(); opt.buzz = built.Buzz; opt.vibrato = built.Vibrato; opt.noRhythm = !built.UseRhythm;
		}
		else notes = MoodNotes(mood, variant, out opt);
		// Spread scales every semitone offset: with Spread 0.5, a slide from 0 to 7 becomes a
		// slide from 0 to 3.5.
		if (v.Spread != 1.0) for (int i = 0; i < notes.Count; i++) { var q = notes[i]; notes[i] = new ProbeNote(q.st0 * v.Spread, q.st1 * v.Spread, q.dur, q.gap, q.amp); }
		if (!opt.noRhythm) notes = ApplyRhythm(notes, v.Rhythm);
		// Zero or negative Speed counts as 1; Speed 2 halves every duration and gap.
		double speed = v.Speed > 0 ? v.Speed : 1.0;
		double buzz = Math.Max(opt.buzz, v.Buzz);
		var o = new List<double>();
		double? prev = null;
		for (int i = 0; i < notes.Count; i++)
		{
			var n = notes[i];
			// A 0.065 s note at speed 1 with midpoint jitter stays 0.065 s, which is 2866 samples.
			double dur = n.dur / speed * uniform(0.92, 1.08);
			double vib = opt.vibrato;
			// Extra vibrato only on the final note, as the proud figure sets it.
			if (i == notes.Count - 1) vib = Math.Max(vib, opt.vibratoLast);
			vib = vib + v.Vibrato;
			o.AddRange(SynthNote(v, n.st0, n.st1, dur, n.amp, prev, vib, buzz));
			// SynthNote uses the previous note's end pitch to start a glide into the next note.
			prev = n.st1;
			// No gap follows the last note, so the output ends on the note's release.
			if (i < notes.Count - 1 && n.gap > 0) o.AddRange(Silence(n.gap / speed * uniform(0.9, 1.1)));
		}
		double[] r = o.ToArray();
		// About 3 ms of fade-in and 4 ms of fade-out at 44.1 kHz.
		FadeEdges(r, 132, 176);
		return r;
	}

	sealed class MoodOpt { public double buzz, vibrato, vibratoLast; public bool noRhythm; }

	static List<ProbeNote> MoodNotes(string mood, int i, out MoodOpt opt)
	{
		opt = new MoodOpt();
		// Variant 0 keeps the base pitch, variant 1 moves it up two semitones and variant 2 down
		// two; Mod maps negative variants into this range too.
		double t = new double[] { 0, 2, -2 }[Mod(i, 3)];  // per-variant pitch transposition
		var notes = new List<ProbeNote>();
		switch (mood)
		{
			case "happy":    // rising figure
			{
				int[][] fig = { new[] { 0, 4, 7 }, new[] { 0, 4, 7, 12 }, new[] { 0, 5, 9 } };
				// Each note slides up three semitones; variant 1 plays 0, 4, 7 and 12.
				foreach (int s in fig[Mod(i, 3)]) notes.Add(new ProbeNote(t + s, t + s + 3, 0.065, 0.04, 1.0));
				return notes;
			}
			case "offended": // falling complaint, low and buzzy
			{
				double base0 = -12 + t;
				// Variant 1 adds a lead-in falling from two semitones above base0.
				if (i == 1) notes.Add(new ProbeNote(base0 + 2, base0, 0.10, 0.03, 0.9));
				notes.Add(new ProbeNote(base0, base0 - 2, 0.16, 0.035, 1.0));
				notes.Add(new ProbeNote(base0 - 2, base0 - 6, 0.30, 0.00, 1.0));
				opt.buzz = 0.55;
				return notes;
			}
			case "curious":  // a flat step and a slide up a fifth: a question
			{
				if (i == 2) notes.Add(new ProbeNote(t - 3, t - 3, 0.06, 0.04, 0.8));
				notes.Add(new ProbeNote(t, t, 0.08, 0.05, 0.9));
				notes.Add(new ProbeNote(t, t + 7, 0.26, 0.00, 1.0));
				return notes;
			}
			case "scared":   // 8-11 fast blips alternating in pitch, a touch higher; rhythm off
			{
				int[] nOf = { 9, 11, 8 };
				double[] hard = { 3, 2, 4 };
				// Variant 0 gives 9 blips, with every odd-numbered one 3 semitones above 5 + t.
				int n = nOf[Mod(i, 3)];
				for (int k = 0; k < n; k++)
				{
					double st = 5 + t + (k % 2 != 0 ? hard[Mod(i, 3)] : 0.0);
					notes.Add(new ProbeNote(st, st, 0.034, 0.010, 1.0));
				}
				opt.noRhythm = true;
				return notes;
			}
			case "sleepy":   // two quiet tones and a long fall, like drifting off
			{
				double bss = -5 + t;
				// Variant 1 drops the first tone.
				if (i != 1) notes.Add(new ProbeNote(bss, bss - 1, 0.20, 0.07, 1.0));
				notes.Add(new ProbeNote(bss - 3, bss - 4, 0.22, 0.08, 0.75));
				notes.Add(new ProbeNote(bss - 7, bss - 10, 0.36, 0.00, 0.55));
				opt.vibrato = 0.15;
				return notes;
			}
			case "proud":    // anthemic leap up
			{
				int[] jump = { 12, 12, 7 };
				int[] third = { 5, 4, 4 };
				notes.Add(new ProbeNote(t, t, 0.075, 0.035, 0.9));
				notes.Add(new ProbeNote(t + third[Mod(i, 3)], t + third[Mod(i, 3)], 0.075, 0.035, 0.95));
				notes.Add(new ProbeNote(t + jump[Mod(i, 3)], t + jump[Mod(i, 3)], 0.30, 0.00, 1.0));
				opt.vibratoLast = 0.25;
				return notes;
			}
			case "bored":    // a flat dull repeat that trails off
			{
				double bo = -3 + t;
				int[] nbored = { 3, 2, 4 };
				int n = nbored[Mod(i, 3)];
				// n - 1 flat repeats, then a last note falling one semitone; variant 2 gives four
				// notes in all.
				for (int k = 0; k < n - 1; k++) notes.Add(new ProbeNote(bo, bo, 0.15, 0.09, 0.8));
				notes.Add(new ProbeNote(bo, bo - 1, 0.26, 0.00, 0.7));
				return notes;
			}
		}
		// Reached for a null mood and for any name not listed above.
		throw new ArgumentException("unknown probe mood: " + mood);
	}

	/// <summary>
	/// The result is in 0..m-1 for positive m, unlike %: Mod(-1, 3) is 2.
	/// </summary>
	static int Mod(int a, int m) { int x = a % m; return x < 0 ? x + m : x; }

	static List<ProbeNote> ApplyRhythm(List<ProbeNote> notes, string rhythm)
	{
		// Sized for stutter, which doubles the note count.
		var o = new List<ProbeNote>(notes.Count * 2);
		switch (rhythm)
		{
			case "swing":   // long/short pairs: first of each pair 1.25x, second 0.75x
				for (int i = 0; i < notes.Count; i++)
				{
					var n = notes[i];
					o.Add(new ProbeNote(n.st0, n.st1, n.dur * (i % 2 == 0 ? 1.25 : 0.75), n.gap, n.amp));
				}
				break;
			case "stutter": // each note splits at the midpoint of its slide; dur 0.45/0.5, gap kept on the second half
				foreach (var n in notes)
				{
					double mid = n.st0 + (n.st1 - n.st0) * 0.5;
					// The first half gets a fixed 14 ms gap. The second half keeps the note's own
					// gap at 0.9 of its amplitude, so a split note lasts 0.95 of the original.
					o.Add(new ProbeNote(n.st0, mid, n.dur * 0.45, 0.014, n.amp));
					o.Add(new ProbeNote(mid, n.st1, n.dur * 0.5, n.gap, n.amp * 0.9));
				}
				break;
			case "lazy":    // dur x1.2, gap x1.35
				foreach (var n in notes) o.Add(new ProbeNote(n.st0, n.st1, n.dur * 1.2, n.gap * 1.35, n.amp));
				break;
			default:        // "regular" and anything else
				// The input list is returned as it is; a null rhythm also ends up here.
				return notes;
		}
		return o;
	}

	// Partials are capped so the highest one stays below about 9 kHz.
	static List<Partial> WavePartials(string wave, double f)
	{
		// f = 1000 Hz gives top = 9, so harmonics up to 9 fit below 9 kHz; at 9000 Hz or above
		// only the fundamental remains.
		int top = Math.Max(1, (int)(9000.0 / Math.Max(f, 1.0)));
		var p = new List<Partial>();
		switch (wave)
		{
			case "sine":
			case "fm":
				p.Add(new Partial(1, 1.0, false));  // fm itself is synthesised in SynthNote
				break;
			case "triangle":
				// Odd harmonics at 1/h², signs alternating through (h / 2) % 2: h = 1 is positive,
				// h = 3 negative, h = 5 positive.
				for (int h = 1; h <= Math.Min(top, 9); h += 2) p.Add(new Partial(h, (8.0 / (Math.PI * Math.PI)) * ((h / 2) % 2 == 0 ? 1 : -1) / (h * h), false));
				break;
			case "square":
				// Odd harmonics at 4/(πh), at most five of them (1 to 9).
				for (int h = 1; h <= Math.Min(top, 9); h += 2) p.Add(new Partial(h, (4.0 / Math.PI) / h, false));
				break;
			case "saw":
				// Every harmonic at 2/(πh), up to the 10th.
				for (int h = 1; h <= Math.Min(top, 10); h++) p.Add(new Partial(h, (2.0 / Math.PI) / h, false));
				break;
			case "pulse":
				// Cosine series weighted by sin(hπ/4), so harmonics 4 and 8 get zero amplitude.
				for (int h = 1; h <= Math.Min(top, 10); h++) p.Add(new Partial(h, (2.0 / (Math.PI * h)) * Math.Sin(h * Math.PI * 0.25), true));
				break;
			default: throw new ArgumentException("unknown probe wave: " + wave);
		}
		return p;
	}

	static double[] SynthNote(ProbeVoiceSpec v, double st0, double st1, double dur, double amp, double? fromSt, double vibrato, double buzz)
	{
		// A note always has at least one sample, even for zero duration.
		int n = Math.Max(1, (int)(dur * SampleRate));
		double baseHz = v.BaseHz;
		string wave = v.Wave;
		// The partial count comes from the higher end of the slide, so the top of a rising slide
		// also stays under the cap.
		var parts = WavePartials(wave, baseHz * Math.Pow(2.0, Math.Max(st0, st1) / 12.0));
		// The note starts offset by the fraction v.Glide of the jump from the previous end pitch.
		// With the previous note ending at 7, this one starting at 0 and Glide 0.5, it starts 3.5
		// semitones above 0.
		double glide = fromSt.HasValue ? (fromSt.Value - st0) * v.Glide : 0.0;
		// The glide offset decays with a time constant of 30% of the note, but never less than 10
		// ms.
		double gTau = Math.Max(0.01, 0.3 * dur);
		// The attack is 220 samples (5 ms). The release is 793 samples (18 ms), but at most half
		// the note.
		int atk = Math.Max(1, (int)(0.005 * SampleRate)), rel = Math.Max(1, Math.Min(n / 2, (int)(0.018 * SampleRate)));
		var x = new double[n];
		// Phase is accumulated sample by sample, so slides, glides and vibrato change frequency
		// without jumps in the waveform.
		double phase = 0;
		bool fm = wave == "fm";
		// Dividing by tanh(2.5) maps a full-scale input back to ±1 after the soft clip.
		double th = Math.Tanh(2.5);
		for (int k = 0; k < n; k++)
		{
			double t = (double)k / SampleRate;
			double st = st0 + (st1 - st0) * (k / (double)n) + glide * Math.Exp(-t / gTau);
			// Vibrato depth is in semitones, at a fixed 6 Hz rate.
			if (vibrato != 0.0) st += vibrato * Math.Sin(2 * Math.PI * 6.0 * t);
			phase += 2.0 * Math.PI * baseHz * Math.Pow(2.0, st / 12.0) / SampleRate;
			double mod;
			if (fm)
			{
				// The modulation index decays from 2.2 towards 0.4 with a 0.12 s time constant;
				// the modulator runs at twice the carrier phase.
				double d = 1.8 * Math.Exp(-t / 0.12) + 0.4;
				mod = Math.Sin(phase + d * Math.Sin(2 * phase));
			}
			else
			{
				mod = 0.0;
				for (int i = 0; i < parts.Count; i++)
				{
					Partial pt = parts[i];
					mod += pt.a * (pt.cosine ? Math.Cos(pt.h * phase) : Math.Sin(pt.h * phase));
				}
			}
			// Buzz soft-clips the wave, then wobbles its gain at 38 Hz: with buzz 0.55 the gain
			// dips to 0.45 at each trough.
			if (buzz != 0.0) mod = Math.Tanh(2.5 * mod) / th * (1.0 - buzz * (0.5 + 0.5 * Math.Sin(2 * Math.PI * 38.0 * t)));
			// Raised-cosine attack; the release below multiplies into it, so on very short notes
			// the two overlap.
			double env = (k < atk) ? 0.5 - 0.5 * Math.Cos(Math.PI * k / atk) : 1.0;
			if (k >= n - rel) env *= 0.5 - 0.5 * Math.Cos(Math.PI * (n - 1 - k) / rel);
			x[k] = mod * env * amp;
		}
		return x;
	}

	/// <summary>
	/// The length is rounded here, while SynthNote truncates.
	/// </summary>
	static double[] Silence(double dur) { return new double[(int)Math.Round(dur * SampleRate)]; }

	public static void FadeEdges(double[] x, int nIn, int nOut)
	{
		nIn = Math.Min(nIn, x.Length); nOut = Math.Min(nOut, x.Length);
		// Both fades work in place and start from zero gain, so the first and last samples become
		// 0; on arrays shorter than a fade the two fades overlap.
		for (int i = 0; i < nIn; i++) x[i] *= 0.5 - 0.5 * Math.Cos(Math.PI * i / nIn);
		int n = x.Length;
		for (int i = 0; i < nOut; i++) x[n - 1 - i] *= 0.5 - 0.5 * Math.Cos(Math.PI * i / nOut);
	}

	/// <summary>
	/// Anything at or below 1e-12, including zero, maps to -240 dB instead of reaching Log10.
	/// </summary>
	static double Db(double x) { return x > 1e-12 ? 20.0 * Math.Log10(x) : -240.0; }

	public static double GatedRmsDb(double[] x)
	{
		var frames = new List<double>();
		// Only whole frames are measured; a trailing partial frame is ignored.
		for (int s = 0; s + Frame <= x.Length; s += Frame)
		{
			double e = 0.0;
			for (int j = s; j < s + Frame; j++) e += x[j] * x[j];
			frames.Add(e / Frame);
		}
		// A signal shorter than one frame gets a plain RMS over all its samples.
		if (frames.Count == 0)
		{
			if (x.Length == 0) return -240.0;
			double e = 0.0;
			for (int j = 0; j < x.Length; j++) e += x[j] * x[j];
			return Db(Math.Sqrt(e / x.Length));
		}
		double peakE = double.MinValue;
		foreach (double y in frames) { if (y > peakE) peakE = y; }
		// A frame counts if it reaches the larger of -50 dB and 30 dB below the loudest frame:
		// with the loudest at -10 dB, the gate is at -40 dB.
		double thresh = Math.Max(Math.Pow(10.0, SilenceDb / 10.0), peakE * Math.Pow(10.0, -30.0 / 10.0));
		double sum = 0.0;
		int cnt = 0;
		foreach (double y in frames) { if (y >= thresh) { sum += y; ++cnt; } }
		// Frames hold mean-square energy, hence 10·log10 instead of 20.
		return cnt > 0 ? 10.0 * Math.Log10(sum / cnt) : -240.0;
	}

	/// <summary>
	/// Computes a gain for each 64-sample block, smooths it, ramps it linearly within each block,
	/// and hard-clips whatever still exceeds the ceiling.
	/// </summary>
	public static double[] Limit(double[] x, double ceilingDb)
	{
		const int piece = 64;
		double c = Math.Pow(10.0, ceilingDb / 20.0);
		int n = (x.Length + piece - 1) / piece;
		var gi = new double[n];
		for (int i = 0; i < n; i++)
		{
			double m = 0.0;
			int j1 = Math.Min(x.Length, (i + 1) * piece);
			for (int j = i * piece; j < j1; j++) m = Math.Max(m, Math.Abs(x[j]));
			// This gain brings the block's peak exactly to the ceiling c.
			gi[i] = m <= c ? 1.0 : c / m;
		}
		var g = new double[n];
		// Taking the minimum over neighbouring blocks makes the gain start dropping one block
		// before a loud block.
		for (int i = 0; i < n; i++) g[i] = Math.Min(Math.Min(gi[Math.Max(0, i - 1)], gi[i]), gi[Math.Min(n - 1, i + 1)]);
		// These two passes let the gain rise by at most 0.02 per block in either direction, so
		// recovery after a loud block is gradual.
		for (int i = 1; i < n; i++) g[i] = Math.Min(g[i], g[i - 1] + 0.02);
		for (int i = n - 2; i >= 0; i--) g[i] = Math.Min(g[i], g[i + 1] + 0.02);
		var y = (double[])x.Clone();
		for (int i = 0; i < n; i++)
		{
			double a = g[i];
			double b = (i + 1 < n) ? g[i + 1] : g[i];
			// The ramp's end is capped by the block's own requirement, so the gain does not climb
			// above it inside a loud block.
			b = Math.Min(b, gi[i]);
			int i0 = i * piece;
			for (int j = 0; j < piece; j++)
			{
				int k = i0 + j;
				if (k >= y.Length) break;
				y[k] *= a + (b - a) * (j / (double)piece);
			}
		}
		// Final hard clip catches any sample that the smoothed gain left above c.
		for (int i = 0; i < y.Length; i++) y[i] = Math.Max(-c, Math.Min(c, y[i]));
		return y;
	}

	public static double[] Normalize(double[] x, double targetDb)
	{
		// With a signal at -30 dB and a target of -22 dB, the first pass applies +8 dB.
		double gainDb = targetDb - GatedRmsDb(x);
		double[] y = x;
		// Limiting lowers loudness, so each pass adds the remaining error to the gain and rescales
		// the original x. After 8 passes the last result is returned, even if it is more than 0.25
		// dB off.
		for (int pass = 0; pass < 8; pass++)
		{
			double g = Math.Pow(10.0, gainDb / 20.0);
			var z = new double[x.Length];
			for (int i = 0; i < x.Length; i++) z[i] = x[i] * g;
			y = Limit(z, PeakLimitDb);
			double err = targetDb - GatedRmsDb(y);
			if (Math.Abs(err) < 0.25) break;
			gainDb += err;
		}
		return y;
	}


}
}
