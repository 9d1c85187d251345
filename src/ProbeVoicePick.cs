using System;
using System.Collections.Generic;

namespace Veldalix
{
/// <summary>One probe core on a vessel: its part name, the voice its module names, priority, shown name and lineset.</summary>
public struct ProbeCorePart
{
	public string partName;
	public string moduleVoice;   // voice named by its ModuleVeldalix, or null
	public int priority;
	public string displayName;   // shown name, or null
	public string moduleLines;   // lineset named by ModuleVeldalix.lines, or null

	public ProbeCorePart(string partName, string moduleVoice, int priority) : this(partName, moduleVoice, priority, null)
	{
	}

	public ProbeCorePart(string partName, string moduleVoice, int priority, string displayName) : this(partName, moduleVoice, priority, displayName, null)
	{
	}

	public ProbeCorePart(string partName, string moduleVoice, int priority, string displayName, string moduleLines)
	{
		this.partName = partName;
		this.moduleVoice = moduleVoice;
		this.priority = priority;
		this.displayName = displayName;
		this.moduleLines = moduleLines;
	}
}

public static class ProbeVoicePick
{
	public enum Why { None, Player, Module, StockPart, Generic }

	/// <summary>The core's shown name, trimmed, or null when the index is out of range or the name is missing or blank.</summary>
	public static string ModuleName(IList<ProbeCorePart> cores, int coreIndex)
	{
		if (cores == null || coreIndex < 0 || coreIndex >= cores.Count) return null;
		string s = cores[coreIndex].displayName;
		return string.IsNullOrEmpty(s) || s.Trim().Length == 0 ? null : s.Trim();
	}

	/// <summary>The lineset for a pick: unless the player picked the voice, the core's module lines when they name a known
	/// lineset (case-insensitive); otherwise the voice's own lines.</summary>
	public static string LinesFor(IList<ProbeCorePart> cores, int coreIndex, Why why, ProbeVoiceSpec voice)
	{
		if (voice == null) return null;
		// The player's choice of voice also brings that voice's own lines; module lines are used
		// only for module, stock or generic picks.
		if (why != Why.Player && cores != null && coreIndex >= 0 && coreIndex < cores.Count)
		{
			string l = cores[coreIndex].moduleLines;
			if (!string.IsNullOrEmpty(l))
			{
				l = l.Trim().ToLowerInvariant();
				if (ProbeCores.IsLinesKey(l)) return l;
			}
		}
		return voice.Lines;
	}

	/// <summary>Picks the vessel's voice: the player's assignment by part name, else the highest-priority core whose module
	/// voice resolves, else the voice of a known stock core, else the generic voice. Returns null with why = None only when
	/// there are no cores or no registry.</summary>
	public static ProbeVoiceSpec Resolve(IList<ProbeCorePart> cores, IDictionary<string, string> playerParts, ProbeVoiceRegistry reg, out int coreIndex, out Why why)
	{
		coreIndex = -1; why = Why.None;
		if (cores == null || cores.Count == 0 || reg == null) return null;
		ProbeVoiceSpec v;
		if (playerParts != null)
		{
			for (int i = 0; i < cores.Count; i++)
			{
				string voiceName;
				// Player assignments are keyed by the normalised part name; an assignment naming a
				// missing voice falls through to the later rules.
				if (playerParts.TryGetValue(ProbeCores.Normalise(cores[i].partName), out voiceName) && (v = reg.Get(voiceName)) != null)
				{
					coreIndex = i; why = Why.Player; return v;
				}
			}
		}
		int best = -1; ProbeVoiceSpec bestV = null;
		for (int i = 0; i < cores.Count; i++)
		{
			if (string.IsNullOrEmpty(cores[i].moduleVoice)) continue;
			ProbeVoiceSpec mv = reg.Get(cores[i].moduleVoice);
			if (mv == null) continue;
			// Ties in priority keep the earliest core, since only a strictly higher priority
			// replaces it.
			if (best < 0 || cores[i].priority > cores[best].priority) { best = i; bestV = mv; }
		}
		// A module naming the default voice for its own stock part is reported as StockPart, not
		// Module.
		if (bestV != null) { coreIndex = best; why = (ProbeCores.IsKnown(cores[best].partName) && ProbeCores.KeyFor(cores[best].partName) == cores[best].moduleVoice) ? Why.StockPart : Why.Module; return bestV; }
		for (int i = 0; i < cores.Count; i++)
			if (ProbeCores.IsKnown(cores[i].partName) && (v = reg.Get(ProbeCores.KeyFor(cores[i].partName))) != null)
			{
				coreIndex = i; why = Why.StockPart; return v;
			}
		coreIndex = 0; why = Why.Generic;
		// Falls back to a default-built spec when the registry has no "generic", so with any cores
		// present this never returns null.
		return reg.Get("generic") ?? new ProbeVoiceSpec();
	}
}
}
