/*
 * Reads the tab-separated voice sheet into built-in action lines, the Mission Control reply pool
 * and probe beep presets. Parse treats the first non-blank, non-comment row as a header that
 * locates columns by name, then checks each later row and logs a numbered error instead of adding
 * a bad one; rows whose speaker is "probe" go to ParseBeep. Once loaded, Presets and BeepPresets
 * hand out per-group copies, ReplyFor chooses Mission Control's answer to a line or beep, and
 * DefaultConfig turns the bank into a saved config.
 */
using System;
using System.Collections.Generic;

namespace Veldalix
{
	/// <summary>Action group voice lines. Built-ins are tab-separated sheet rows
	/// with a header; custom presets share the "custom" group.</summary>
	public sealed class ActionVoiceLibrary
	{
		public const string CustomGroup = "custom";
		/// <summary>
		/// Rows in this group fill Replies, the Mission Control pool, instead of Lines.
		/// </summary>
		public const string ReplyGroup  = "reply";
		public const string SpeakerProbe = "probe";

		public readonly List<ActionVoiceLine> Lines = new List<ActionVoiceLine>();
		public readonly List<ActionVoiceLine> Replies = new List<ActionVoiceLine>();
		public readonly List<ProbeBeepLine> Beeps = new List<ProbeBeepLine>();

		/// <summary>
		/// Required header names; col holds their positions in this order, so at(0) reads group and
		/// at(6) english.
		/// </summary>
		static readonly string[] Columns = { "group", "state", "speaker", "mode", "default", "spanish", "english" };

		// Strict: an unknown group, state, speaker or mode, or a missing English or
		// Spanish, is an error for that row, not a quiet skip.
		public static ActionVoiceLibrary Parse(IList<string> rows, List<string> errors)
		{
			var L = new ActionVoiceLibrary();
			// Without a caller's list, errors go to a local one that is not returned.
			if (errors == null) errors = new List<string>();
			if (rows == null) { errors.Add("no input"); return L; }
			int[] col = null;
			int replyColumn = -1;
			int replyEnglish = -1;
			int beepColumn = -1;
			for (int row = 0; row < rows.Count; row++)
			{
				string line = (rows[row] ?? string.Empty).TrimEnd('\r');
				// Skipped rows still count, so error line numbers match the sheet.
				if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
				string[] f = line.Split('\t');
				for (int i = 0; i < f.Length; i++) f[i] = f[i].Trim();
				// The first row left is the header; a missing required column ends the parse with
				// an empty library.
				if (col == null)
				{
					col = new int[Columns.Length];
					for (int c = 0; c < Columns.Length; c++)
					{
						col[c] = Array.IndexOf(f, Columns[c]);
						if (col[c] < 0) { errors.Add("line " + (row + 1) + ": the header has no column " + Columns[c]); return L; }
					}
					// These columns are optional; -1 means absent, and absent cells read as empty.
					replyColumn = Array.IndexOf(f, "reply_spanish");
					replyEnglish = Array.IndexOf(f, "reply_english");
					beepColumn = Array.IndexOf(f, "beep");
					continue;
				}
				Func<int, string> at = k => col[k] < f.Length ? f[col[k]] : string.Empty;
				if (at(2) == SpeakerProbe)
				{
					// A beep row takes its mood from the beep column, its subtitle from english
					// and on or off from default.
					string beepError = ParseBeep(L, at(0), at(1), beepColumn >= 0 && beepColumn < f.Length ? f[beepColumn] : string.Empty,
						at(6), at(4),
						replyColumn >= 0 && replyColumn < f.Length ? f[replyColumn] : string.Empty,
						replyEnglish >= 0 && replyEnglish < f.Length ? f[replyEnglish] : string.Empty);
					if (beepError != null) errors.Add("line " + (row + 1) + ": " + beepError);
					continue;
				}
				// Only "intercom" in mode picks the intercom and only "on" in default enables the
				// row; other values mean radio and off.
				var line2 = new ActionVoiceLine
				{
					Group = at(0),
					State = at(1).Length == 0 ? ActionVoiceLine.StateAny : at(1),
					Speaker = at(2).Length == 0 ? ActionVoiceLine.SpeakerAuto : at(2),
					Intercom = at(3) == "intercom",
					Enabled = at(4) == "on",
					Spanish = at(5),
					Text = at(6),
					BuiltIn = true,
					ReplySpanish = replyColumn >= 0 && replyColumn < f.Length ? f[replyColumn] : string.Empty,
					Reply = replyEnglish >= 0 && replyEnglish < f.Length ? f[replyEnglish] : string.Empty
				};
				bool reply = line2.Group == ReplyGroup;
				string error = null;
				// "custom" or a stock key passes; custom01 to custom10 are rejected, their rows go
				// under "custom".
				int builtinGroup = ActionVoiceGroups.IndexOf(line2.Group);
				// A reply row must be Mission Control and off by default, and the else chain stops
				// there, so its state and texts are checked in the second block.
				if (reply) { if (!line2.IsMc || line2.Enabled) error = "a reply is said by mc and has default off"; }
				else if (line2.Group != CustomGroup && (builtinGroup < 0 || ActionVoiceGroups.All[builtinGroup].Custom)) error = "unknown group '" + line2.Group + "'";
				else if (line2.State != ActionVoiceLine.StateAny && line2.State != ActionVoiceLine.StateOn && line2.State != ActionVoiceLine.StateOff) error = "state '" + line2.State + "' is not any, on or off";
				else if (line2.State != ActionVoiceLine.StateAny && (builtinGroup < 0 || !ActionVoiceGroups.All[builtinGroup].OnOff)) error = "group '" + line2.Group + "' has no on and off";
				else if (line2.Speaker != ActionVoiceLine.SpeakerAuto && line2.Speaker != ActionVoiceLine.SpeakerMc) error = "speaker '" + line2.Speaker + "' is not auto or mc";
				else if (line2.IsMc && line2.Intercom) error = "Mission Control cannot use the intercom";
				else if (line2.Text.Length == 0 || line2.Spanish.Length == 0) error = "spanish and english are both needed";
				else if (line2.Text.Length > ActionVoiceLine.MaxText || line2.Spanish.Length > ActionVoiceLine.MaxText) error = "a text is longer than " + ActionVoiceLine.MaxText;
				else if (line2.Group == CustomGroup && line2.Enabled) error = "a custom preset cannot be on by default";
				// A reply pair must come in both languages and only on a radio line with speaker
				// auto, outside the reply group.
				if (error == null)
				{
					if (line2.State != ActionVoiceLine.StateAny && reply) error = "a reply has no on and off";
					else if (line2.Text.Length == 0 || line2.Spanish.Length == 0) error = "spanish and english are both needed";
					else if (line2.Reply.Length == 0 != (line2.ReplySpanish.Length == 0)) error = "reply_spanish and reply_english are both needed";
					else if (line2.Reply.Length > 0 && (reply || line2.IsMc || line2.Intercom)) error = "only a kerbal line on the radio gets a reply";
					else if (line2.Reply.Length > ActionVoiceLine.MaxText || line2.ReplySpanish.Length > ActionVoiceLine.MaxText) error = "a text is longer than " + ActionVoiceLine.MaxText;
				}
				if (error != null) { errors.Add("line " + (row + 1) + ": " + error); continue; }
				// Normalise runs after the length checks and can shorten texts by folding
				// whitespace.
				line2.Normalise();
				(reply ? L.Replies : L.Lines).Add(line2);
			}
			if (col == null) errors.Add("no header");
			return L;
		}

		// A probe beep row: the firing mood from the beep column and the subtitle
		// it prints in the english column.
		static string ParseBeep(ActionVoiceLibrary lib, string group, string state, string mood, string english, string dflt,
			string replySpanish, string reply)
		{
			int builtin = ActionVoiceGroups.IndexOf(group);
			bool custom = group == CustomGroup;
			if (!custom && (builtin < 0 || ActionVoiceGroups.All[builtin].Custom)) return "unknown group '" + group + "'";
			if (state.Length == 0) state = ActionVoiceLine.StateAny;
			if (state != ActionVoiceLine.StateAny && state != ActionVoiceLine.StateOn && state != ActionVoiceLine.StateOff) return "state '" + state + "' is not any, on or off";
			// custom is tested first because "custom" has no entry in ActionVoiceGroups.All to
			// index.
			if (state != ActionVoiceLine.StateAny && (custom || !ActionVoiceGroups.All[builtin].OnOff)) return "group '" + group + "' has no on and off";
			if (Array.IndexOf(ProbeCores.Moods, mood) < 0) return "beep '" + mood + "' is not a probe mood";
			// The subtitle is exactly [beeps words], the vocabulary straight.
			const string pre = "[beeps ";
			// Example: "[beeps gear down]" gives "gear down"; "[beeps ]" gives empty words, which
			// pass and print the mood's adverb.
			if (!english.StartsWith(pre) || !english.EndsWith("]")) return "a probe beep subtitle looks like [beeps gear down]";
			string words = english.Substring(pre.Length, english.Length - pre.Length - 1);
			// Words must already be in CleanWords form, so "Gear down" or "gear  down" fail.
			if (ProbeBeepLine.CleanWords(words) != words) return "a probe beep subtitle has 1 to " + ProbeBeepLine.MaxWords + " lowercase words";
			// Unlike line rows, a beep row rejects any default but on or off.
			if (dflt != ActionVoiceLine.StateOn && dflt != ActionVoiceLine.StateOff) return "default '" + dflt + "' is not on or off";
			if (custom && dflt == ActionVoiceLine.StateOn) return "a custom preset cannot be on by default";
			if (reply.Length == 0 != (replySpanish.Length == 0)) return "reply_spanish and reply_english are both needed";
			if (reply.Length > ActionVoiceLine.MaxText || replySpanish.Length > ActionVoiceLine.MaxText) return "a text is longer than " + ActionVoiceLine.MaxText;
			if (lib.Beeps.Exists(b => b.Group == group && b.State == state && b.Mood == mood && b.Words == words)) return "the same probe beep twice for " + group + " " + state;
			// Every bank beep asks for a reply; with no reply text the pool answers.
			var beep = new ProbeBeepLine
			{
				Group = group, State = state, Mood = mood, Words = words,
				Enabled = dflt == ActionVoiceLine.StateOn, ReplyOn = true,
				Reply = reply, ReplySpanish = replySpanish
			};
			beep.Normalise();
			lib.Beeps.Add(beep);
			return null;
		}

		public List<ProbeBeepLine> BeepPresets(ActionGroupDef def)
		{
			var copy = new List<ProbeBeepLine>();
			// Custom action groups read the shared "custom" rows, and each copy is retagged with
			// def.Key so the picker's GroupKey test finds it.
			string key = def.Custom ? CustomGroup : def.Key;
			foreach (var l in Beeps)
			{
				if (l.Group != key) continue;
				var c = l.Clone();
				c.Group = def.Key;
				copy.Add(c);
			}
			return copy;
		}

		/// <summary>A copy of every built-in probe beep outside the custom group.</summary>
		public List<ProbeBeepLine> DefaultBeeps()
		{
			var copy = new List<ProbeBeepLine>();
			foreach (var beep in Beeps)
				if (beep.Group != CustomGroup) copy.Add(beep.Clone());
			return copy;
		}
		/// <summary>An explicit reply on the beep wins, otherwise a line from the
		/// reply pool. Null for no reply.</summary>
		public ActionVoiceLine ReplyFor(ProbeBeepLine beep, System.Random rng)
		{
			if (beep == null || !beep.ReplyOn) return null;
			// With no Reply text, a non-built-in line with ReplyOn is passed on: it wants a reply,
			// has no text of its own, and so draws from the pool.
			if (beep.Reply.Length == 0) return ReplyFor(new ActionVoiceLine { Group = beep.Group, ReplyOn = true }, rng);
			// The reply counts as built-in only when the beep carries a Spanish reply.
			return new ActionVoiceLine { Group = beep.Group, Speaker = ActionVoiceLine.SpeakerMc, Text = beep.Reply, Spanish = beep.ReplySpanish, BuiltIn = beep.ReplySpanish.Length > 0 };
		}

		public List<ActionVoiceLine> Presets(ActionGroupDef def)
		{
			var copy = new List<ActionVoiceLine>();
			string key = def.Custom ? CustomGroup : def.Key;
			foreach (var l in Lines)
			{
				if (l.Group != key) continue;
				var c = l.Clone();
				c.Group = def.Key;
				copy.Add(c);
			}
			return copy;
		}

		/// <summary>A built-in finds its reply by its text. A custom line uses its
		/// own Reply; without one, or without a match, the Mission Control pool
		/// answers.</summary>
		public ActionVoiceLine ReplyFor(ActionVoiceLine line, System.Random rng)
		{
			// WantsReply rules out Mission Control, the intercom, and custom lines without
			// ReplyOn.
			if (line == null || !line.WantsReply) return null;
			var result = new ActionVoiceLine { Group = line.Group, Speaker = ActionVoiceLine.SpeakerMc };
			if (line.BuiltIn)
			{
				int def = ActionVoiceGroups.IndexOf(line.Group);
				// A built-in on custom01 to custom10 came from a "custom" row, so the search uses
				// that group.
				string key = def >= 0 && ActionVoiceGroups.All[def].Custom ? CustomGroup : line.Group;
				foreach (var r in Lines)
				{
					// The first row with the same group, identical text and a non-empty reply
					// wins; with none, the pool answers.
					if (r.Group != key || r.Text != line.Text || r.Reply.Length == 0) continue;
					result.Text = r.Reply;
					result.Spanish = r.ReplySpanish;
					result.BuiltIn = true;
					return result;
				}
			}
			else if (line.Reply.Length > 0)
			{
				// A custom reply is English only and not built-in.
				result.Text = line.Reply;
				return result;
			}
			// An empty pool gives no reply; without an rng the first entry is used.
			if (Replies.Count == 0) return null;
			var pick = Replies[rng != null ? rng.Next(Replies.Count) : 0];
			result.Text = pick.Text;
			result.Spanish = pick.Spanish;
			result.BuiltIn = true;
			return result;
		}

		/// <summary>The bank's own defaults as a saved config: every built-in line
		/// in row order and every built-in probe beep.</summary>
		public ActionVoiceConfig DefaultConfig()
		{
			var c = new ActionVoiceConfig();
			// Custom rows stay out; Decode would drop their "custom" key.
			foreach (var l in Lines) if (l.Group != CustomGroup) c.Lines.Add(l.Clone());
			c.Beeps.AddRange(DefaultBeeps());
			c.HasBeeps = true;
			return c;
		}
	}
}
