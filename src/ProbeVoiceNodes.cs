using System;
using System.Collections.Generic;

namespace Veldalix
{
/// <summary>ConfigNode binding for probe voices: the voice's values plus one MOOD child node per mood.</summary>
public static class ProbeVoiceNodes
{
	public const string MoodNodeName = "MOOD";

	/// <summary>Parse the definition off one ConfigNode; appends problems to <paramref name="errors"/>. Moods are MOOD child nodes whose repeated 'notes' values are passed on as a list.</summary>
	public static ProbeVoiceSpec FromNode(ConfigNode n, List<string> errors)
	{
		if (n == null) return null;
		ProbeVoiceSpec spec = ProbeVoiceSpec.FromValues(Values(n), errors);
		if (spec == null) return null;
		// The voice name goes to each mood so its errors can say which voice they came from.
		foreach (ConfigNode moodNode in n.GetNodes(MoodNodeName)) spec.SetMood(ProbeMoodSpec.FromValues(Values(moodNode), moodNode.GetValues("notes"), spec.Name, errors));
		return spec;
	}

	public static ConfigNode ToNode(ProbeVoiceSpec v, string nodeName)
	{
		var n = new ConfigNode(nodeName);
		foreach (KeyValuePair<string, string> kv in v.ToValues()) n.AddValue(kv.Key, kv.Value);
		if (v.Moods != null) foreach (ProbeMoodSpec m in v.Moods.Values)
		{
			ConfigNode mn = n.AddNode(MoodNodeName);
			foreach (KeyValuePair<string, string> kv in m.ToValues()) mn.AddValue(kv.Key, kv.Value);
			// Notes are written as repeated 'notes' values to match how FromNode reads them back.
			foreach (string note in m.Notes) mn.AddValue("notes", note);
		}
		return n;
	}

	static Dictionary<string, string> Values(ConfigNode n)
	{
		var d = new Dictionary<string, string>();
		for (int i = 0; i < n.values.Count; i++) { string name = n.values[i].name; if (name != "notes") d[name] = n.values[i].value; }   // 'notes' repeats and is read separately
		return d;
	}
}

/// <summary>Loads the VELDALIX_PROBE_LINES nodes from GameData; each one registers a set of probe lines.</summary>
public static class ProbeLinesetNodes
{
	public const string NodeName = "VELDALIX_PROBE_LINES";
	static bool loaded;

	/// <summary>Runs once, as soon as the GameDatabase exists.</summary>
	public static void Load()
	{
		// Sets itself loaded only once the GameDatabase exists, so an earlier call leaves the
		// loading for later.
		if (loaded) return;
		try
		{
			if (GameDatabase.Instance == null) return;
			loaded = true;
			foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes(NodeName))
			{
				var values = new Dictionary<string, string>();
				// With duplicate keys the later value wins.
				for (int i = 0; i < n.values.Count; i++) values[n.values[i].name] = n.values[i].value;
				var errors = new List<string>();
				ProbeCores.RegisterLineset(values, errors);
				foreach (string er in errors) Log.Warn("VELDALIX_PROBE_LINES: " + er);
			}
			string[] keys = ProbeCores.LinesKeys();
			// The built-in keys come first in LinesKeys, so only the ones added from GameData are
			// logged.
			if (keys.Length > ProbeCores.Keys.Length)
				Log.Info("Probe linesets from GameData: " + string.Join(", ", keys, ProbeCores.Keys.Length, keys.Length - ProbeCores.Keys.Length));
		}
		catch (Exception ex) { Log.Exception(NodeName, ex); }
	}
}

/// <summary>Part module that gives a probe core its voice: 'priority' ranks cores in a vessel, 'voice' names a voice,
/// 'displayName' is the core's shown name and 'lines' picks its lineset.</summary>
public class ModuleVeldalix : PartModule
{
	[KSPField] public int priority;
	[KSPField] public string voice = string.Empty;        // voice name
	[KSPField] public string displayName = string.Empty;   // shown name of the core
	[KSPField] public string lines = string.Empty;         // lineset key; empty or unknown uses the voice's own lines

	public override string GetInfo() { return string.Empty; }
	public override string GetModuleDisplayName() { return "Veldalix probe voice"; }
}
}
