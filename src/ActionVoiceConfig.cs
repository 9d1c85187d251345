/*
 * Holds the editable voice presets for the action groups and packs them into one saved string and
 * back. ActionVoiceLine and ProbeBeepLine each have a Normalise that folds unknown state, speaker
 * or mood values to defaults and cleans every text, and Decode runs it on each record it keeps.
 * Encode writes a version, then ';'-separated records of '|'-separated fields escaped by Esc, so
 * neither separator can occur inside a field. Decode splits the same way, undoes the escape with
 * Unesc, and drops records for unknown groups or past the caps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Veldalix
{
	/// <summary>One voiced line. A built-in comes out of the sheet with its
	/// Spanish; a custom line may have English only. Speaker is "mc", "kerbal"
	/// or "auto"; Intercom picks the intercom over the radio.</summary>
	public sealed class ActionVoiceLine : IActionLine
	{
		/// <summary>
		/// With "any" a line fits both states; "on" and "off" only narrow it in groups whose
		/// definition has on and off.
		/// </summary>
		public const string StateAny = "any", StateOn = "on", StateOff = "off";
		public const string SpeakerMc = "mc", SpeakerAuto = "auto", SpeakerKerbal = "kerbal";
		public const int MaxText = 140;

		public string Group = string.Empty;
		public string State = StateAny;
		public string Speaker = SpeakerAuto;
		public string Kerbal = string.Empty;
		public bool   Intercom;
		public string Text = string.Empty;
		public string Spanish = string.Empty;
		public bool   Enabled = true;
		/// <summary>
		/// Set on every row the sheet parser accepts; a built-in wants a reply unless it is Mission
		/// Control or on the intercom.
		/// </summary>
		public bool   BuiltIn;
		public bool   ReplyOn;
		/// <summary>The acknowledgement Mission Control says after this line.</summary>
		public string Reply = string.Empty;
		public string ReplySpanish = string.Empty;

		public bool IsMc { get { return Speaker == SpeakerMc; } }
		public string GroupKey { get { return Group; } }
		public bool Usable { get { return Enabled && !string.IsNullOrEmpty(Text) && Text.Trim().Length > 0; } }
		public bool WantsReply { get { return !IsMc && !Intercom && (BuiltIn || ReplyOn); } }

		public string Spoken { get { return string.IsNullOrEmpty(Spanish) ? Text : Spanish; } }
		public string SpokenWith(EnglishSpanish dictionary)
		{
			// A line with its own Spanish, or no dictionary, keeps Spoken; otherwise the cleaned
			// English is handed to the dictionary.
			if (!string.IsNullOrEmpty(Spanish) || dictionary == null) return Spoken;
			return dictionary.Translate(Clean(Text));
		}
		public bool Fits(bool onOff, bool on)
		{
			// Example: State "off" with onOff true and on true is compared to "on" and fails; with
			// onOff false it fits either way.
			if (!onOff || State == StateAny) return true;
			return State == (on ? StateOn : StateOff);
		}
		public ActionVoiceLine Clone()
		{
			return new ActionVoiceLine
			{
				Group = Group, State = State, Speaker = Speaker, Kerbal = Kerbal, Text = Text,
				Spanish = Spanish, Intercom = Intercom, Enabled = Enabled,
				BuiltIn = BuiltIn, ReplyOn = ReplyOn, Reply = Reply, ReplySpanish = ReplySpanish
			};
		}

		public void Normalise()
		{
			if (State != StateOn && State != StateOff) State = StateAny;
			if (Speaker != SpeakerMc && Speaker != SpeakerKerbal) Speaker = SpeakerAuto;
			// The speaker is settled first: a non-kerbal speaker loses its name, and a kerbal with
			// no name becomes auto, so Kerbal is only set beside a kerbal speaker.
			if (Speaker != SpeakerKerbal) Kerbal = string.Empty;
			else if (string.IsNullOrEmpty(Kerbal)) Speaker = SpeakerAuto;
			if (Speaker == SpeakerMc) Intercom = false;
			Text = Clean(Text);
			Spanish = Clean(Spanish);
			Reply = Clean(Reply);
			ReplySpanish = Clean(ReplySpanish);
		}

		// A control, the wire character, '{' / '}' or the bank quotes.
		static bool Forbidden(char c)
		{
			return char.IsControl(c) || c == '‹' || c == '›' || c == '⟪' || c == '⟫' || c == '{' || c == '}' || c == '|';
		}
		public static string Filter(string s)
		{
			if (string.IsNullOrEmpty(s)) return string.Empty;
			var sb = new StringBuilder(Math.Min(s.Length, MaxText));
			foreach (char c in s)
			{
				// The cap counts characters written, not read: 150 characters with 20 forbidden
				// ones yield 130.
				if (sb.Length >= MaxText) break;
				if (c == '\t' || c == '\n') sb.Append(' ');
				else if (!Forbidden(c)) sb.Append(c);
			}
			return sb.ToString();
		}

		public static string Clean(string s)
		{
			string f = Filter(s);
			var sb = new StringBuilder(f.Length);
			bool space = false;
			foreach (char c in f)
			{
				// The pending space is armed only after something is written and emitted only
				// before a visible character, which drops leading and trailing whitespace and
				// folds each run to one space.
				if (char.IsWhiteSpace(c)) space = sb.Length > 0;
				else
				{
					if (space) sb.Append(' ');
					space = false;
					sb.Append(c);
				}
			}
			return sb.ToString();
		}
	}

	/// <summary>One probe beep preset: the firing mood plus the 1-3 word subtitle
	/// it prints, '[beeps ' + Words + ']'. With ReplyOn, Mission Control answers
	/// with Reply, or with a line from the reply pool when Reply is empty.</summary>
	public sealed class ProbeBeepLine : IActionLine
	{
		public const int MaxWords = 3;
		public const int MaxText = 40;

		public string Group = string.Empty;
		public string State = ActionVoiceLine.StateAny;
		public string Mood = string.Empty;
		public string Words = string.Empty;
		public bool   Enabled = true;
		public bool   ReplyOn = true;
		public string Reply = string.Empty;
		public string ReplySpanish = string.Empty;

		public string GroupKey { get { return Group; } }
		/// <summary>
		/// A mood outside ProbeCores.Moods makes the preset unusable, and Normalise blanks it.
		/// </summary>
		public bool HasMood { get { return Array.IndexOf(ProbeCores.Moods, Mood) >= 0; } }
		public bool Usable { get { return Enabled && HasMood; } }
		/// <summary>
		/// Empty Words fall back to ProbeRules.MoodAdverb for the mood.
		/// </summary>
		public string Subtitle { get { return "[beeps " + (Words.Length > 0 ? Words : ProbeRules.MoodAdverb(Mood)) + "]"; } }
		public bool Fits(bool onOff, bool on)
		{
			if (!onOff || State == ActionVoiceLine.StateAny) return true;
			return State == (on ? ActionVoiceLine.StateOn : ActionVoiceLine.StateOff);
		}
		public ProbeBeepLine Clone()
		{
			return new ProbeBeepLine
			{
				Group = Group, State = State, Mood = Mood, Words = Words,
				Enabled = Enabled, ReplyOn = ReplyOn,
				Reply = Reply, ReplySpanish = ReplySpanish
			};
		}
		public void Normalise()
		{
			if (State != ActionVoiceLine.StateOn && State != ActionVoiceLine.StateOff) State = ActionVoiceLine.StateAny;
			if (!HasMood) Mood = string.Empty;
			Words = CleanWords(Words);
			Reply = ActionVoiceLine.Clean(Reply);
			ReplySpanish = Reply.Length == 0 ? string.Empty : ActionVoiceLine.Clean(ReplySpanish);
		}

		/// <summary>The subtitle vocabulary, straight: lowercase a-z words, up to
		/// MaxWords, joined by one space, never more than MaxText in all. Empty
		/// words keep the mood's own adverb.</summary>
		public static string CleanWords(string s)
		{
			if (string.IsNullOrEmpty(s)) return string.Empty;
			var sb = new StringBuilder(s.Length);
			// Example: "Gear-DOWN, now please!" becomes "gear down now please", since each run of
			// non-letters leaves one space, and the word cap then keeps "gear down now".
			foreach (char c0 in s.ToLowerInvariant())
			{
				char c = c0;
				if (c >= 'a' && c <= 'z') sb.Append(c);
				else if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
			}
			string[] parts = sb.ToString().Trim().Split(' ');
			if (parts.Length > MaxWords) Array.Resize(ref parts, MaxWords);
			string words = string.Join(" ", parts);
			// The character cap comes after the word cap and can cut the last word short.
			return words.Length > MaxText ? words.Substring(0, MaxText).Trim() : words;
		}

		/// <summary>Keystrokes: lowercase letters and spaces only, at most MaxText.</summary>
		public static string Filter(string s)
		{
			if (string.IsNullOrEmpty(s)) return string.Empty;
			var sb = new StringBuilder(s.Length);
			foreach (char c0 in s.ToLowerInvariant())
			{
				char c = c0;
				// Every space is kept, repeats and ends included; digits and punctuation are
				// dropped, not turned into spaces.
				if (c >= 'a' && c <= 'z' || c == ' ') sb.Append(c);
			}
			return sb.Length > MaxText ? sb.ToString(0, MaxText) : sb.ToString();
		}
	}

	/// <summary>Saved voice lines, versioned. Probe beeps are saved after the
	/// lines: 'probe|group|state|mood|words|reply|enabled|replyText|replySpanish',
	/// any field %XXXX when it needs to.</summary>
	public sealed class ActionVoiceConfig
	{
		public const int Version = 1, MaxLines = 96, MaxBeeps = 64;
		const string BeepTag = "probe";

		public readonly List<ActionVoiceLine> Lines = new List<ActionVoiceLine>();
		public readonly List<ProbeBeepLine> Beeps = new List<ProbeBeepLine>();
		/// <summary>
		/// Decode sets it on meeting any probe record, even one it then drops.
		/// </summary>
		public bool HasBeeps;

		public int BeepCount(string group)
		{
			int n = 0;
			for (int i = 0; i < Beeps.Count; i++) if (Beeps[i].Group == group) n++;
			return n;
		}
		public void RemoveBeeps(string group) { Beeps.RemoveAll(b => b.Group == group); }
		public int Count(string group)
		{
			int n = 0;
			for (int i = 0; i < Lines.Count; i++) if (Lines[i].Group == group) n++;
			return n;
		}
		public void RemoveGroup(string group) { Lines.RemoveAll(l => l.Group == group); }
		public ActionVoiceConfig Clone()
		{
			var c = new ActionVoiceConfig();
			foreach (var l in Lines) c.Lines.Add(l.Clone());
			foreach (var b in Beeps) c.Beeps.Add(b.Clone());
			c.HasBeeps = HasBeeps;
			return c;
		}

		public string Encode()
		{
			var sb = new StringBuilder(MaxBeeps + Lines.Count * MaxLines);
			// The version leads and records follow, split by ';'; with no lines or beeps the
			// result is "1;", which decodes to an empty config.
			sb.Append(Version).Append(';');
			for (int i = 0; i < Lines.Count && i < MaxLines; i++)
			{
				ActionVoiceLine l = Lines[i];
				if (i > 0) sb.Append(';');
				// A line is eleven '|' fields in this order; Decode needs nine and reads ReplyOn
				// and Reply only when all eleven are present.
				Esc(sb, l.Group).Append('|');
				Esc(sb, l.State).Append('|');
				Esc(sb, l.Speaker).Append('|');
				Esc(sb, l.Kerbal).Append('|');
				// Flags are one character; Decode tests only for "i" and "1", so anything else
				// reads as radio or false.
				sb.Append(l.Intercom ? 'i' : 'r').Append('|');
				sb.Append(l.Enabled ? '1' : '0').Append('|');
				sb.Append(l.BuiltIn ? '1' : '0').Append('|');
				Esc(sb, l.Text).Append('|');
				Esc(sb, l.Spanish).Append('|');
				sb.Append(l.ReplyOn ? '1' : '0').Append('|');
				Esc(sb, l.Reply);
			}
			// A ';' goes before a beep only when a record precedes it; any line in Lines means one
			// already has.
			bool first = Lines.Count == 0;
			for (int i = 0; i < Beeps.Count && i < MaxBeeps; i++)
			{
				ProbeBeepLine b = Beeps[i];
				if (!first) sb.Append(';');
				first = false;
				sb.Append(BeepTag).Append('|');
				Esc(sb, b.Group).Append('|');
				Esc(sb, b.State).Append('|');
				Esc(sb, b.Mood).Append('|');
				Esc(sb, b.Words).Append('|');
				sb.Append(b.ReplyOn ? '1' : '0').Append('|');
				sb.Append(b.Enabled ? '1' : '0').Append('|');
				Esc(sb, b.Reply).Append('|');
				Esc(sb, b.ReplySpanish);
			}
			return sb.ToString();
		}

		public static ActionVoiceConfig Decode(string data)
		{
			if (string.IsNullOrEmpty(data)) return null;
			data = data.Trim();
			int semi = data.IndexOf(';');
			int ver;
			// The version is the text before the first ';' and must be a positive integer; a
			// higher version still parses with this layout.
			if (semi <= 0 || !int.TryParse(data.Substring(0, semi), out ver) || ver < 1) return null;
			var cfg = new ActionVoiceConfig();
			string body = data.Substring(semi + 1);
			if (body.Length == 0) return cfg;
			foreach (string raw in body.Split(';'))
			{
				string[] f = raw.Split('|');
				// Six fields make a probe record; with nine it also carries enabled and the reply
				// pair, otherwise it stays enabled with no reply.
				if (f.Length >= 6 && f[0] == BeepTag)
				{
					cfg.HasBeeps = true;
					var q = new ProbeBeepLine
					{
						Group = Unesc(f[1]), State = Unesc(f[2]), Mood = Unesc(f[3]),
						Words = Unesc(f[4]), ReplyOn = f[5] == "1"
					};
					if (f.Length >= 9)
					{
						q.Enabled = f[6] == "1";
						q.Reply = Unesc(f[7]);
						q.ReplySpanish = Unesc(f[8]);
					}
					// Unknown group keys are skipped; "custom" is not a key, only custom01 to
					// custom10 are.
					if (ActionVoiceGroups.IndexOf(q.Group) < 0 || cfg.Beeps.Count >= MaxBeeps) continue;
					q.Normalise();
					// Normalise blanks an unknown mood, so such a beep is dropped here.
					if (q.HasMood) cfg.Beeps.Add(q);
				}
				else if (f.Length >= 9 && cfg.Lines.Count < MaxLines)
				{
					var l = new ActionVoiceLine
					{
						Group = Unesc(f[0]), State = Unesc(f[1]), Speaker = Unesc(f[2]), Kerbal = Unesc(f[3]),
						Intercom = f[4] == "i", Enabled = f[5] == "1", BuiltIn = f[6] == "1",
						Text = Unesc(f[7]), Spanish = Unesc(f[8])
					};
					// Records of nine or ten fields keep ReplyOn false and no reply.
					if (f.Length >= 11)
					{
						l.ReplyOn = f[9] == "1";
						l.Reply = Unesc(f[10]);
					}
					if (ActionVoiceGroups.IndexOf(l.Group) < 0) continue;
					l.Normalise();
					cfg.Lines.Add(l);
				}
			}
			return cfg;
		}

		/// <summary>
		/// Letters, digits, space and . , ! ? ' - _ pass as they are; any other UTF-16 unit becomes
		/// '%' and four uppercase hex digits, so '|' is written "%007C" and no field holds a
		/// separator or a bare '%'.
		/// </summary>
		static StringBuilder Esc(StringBuilder sb, string s)
		{
			if (s == null) return sb;
			foreach (char c in s)
			{
				bool safe = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ||
					c == ' ' || c == '.' || c == ',' || c == '!' || c == '?' || c == '\'' || c == '-' || c == '_';
				if (safe) sb.Append(c);
				else sb.Append('%').Append(((int)c).ToString("X4"));
			}
			return sb;
		}
		static string Unesc(string s)
		{
			if (string.IsNullOrEmpty(s) || s.IndexOf('%') < 0) return s ?? string.Empty;
			var sb = new StringBuilder(s.Length);
			for (int i = 0; i < s.Length; i++)
			{
				int n;
				// A '%' without four hex digits after it is kept as it is, so a trailing "%00"
				// stays literal.
				if (s[i] == '%' && i + 4 < s.Length &&
				    int.TryParse(s.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out n))
				{
					sb.Append((char)n);
					i += 4;
				}
				else sb.Append(s[i]);
			}
			return sb.ToString();
		}
	}
}
