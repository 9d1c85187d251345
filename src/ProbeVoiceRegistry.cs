/*
 * Keeps probe voices by name, with the source each one came from and the order in which names
 * first appeared. The constructor loads the stock voices; Build then adds config voices and
 * settings voices. A later Add with the same name replaces the spec and source but keeps the
 * name's original position, which drives Cycle. Get trims and lowercases the query before looking
 * it up.
 */
using System.Collections.Generic;

namespace Veldalix
{
public sealed class ProbeVoiceRegistry
{
	readonly Dictionary<string, ProbeVoiceSpec> voices = new Dictionary<string, ProbeVoiceSpec>();
	readonly Dictionary<string, ProbeVoiceSource> sources = new Dictionary<string, ProbeVoiceSource>();
	/// <summary>
	/// Keeps the stock specs even after a name is overridden, so UsesStockClips can compare against
	/// them.
	/// </summary>
	readonly Dictionary<string, ProbeVoiceSpec> stock = new Dictionary<string, ProbeVoiceSpec>();   // ProbeVoiceSpec.Stock() by name
	readonly List<string> order = new List<string>();   // Cycle order: stock first (Stock() order), then config, then settings; later overrides in place

	public ProbeVoiceRegistry()
	{
		foreach (ProbeVoiceSpec v in ProbeVoiceSpec.Stock()) { stock[v.Name] = v; Add(v, ProbeVoiceSource.Stock); }
	}

	public static ProbeVoiceRegistry Build(IList<ProbeVoiceSpec> config, IList<ProbeVoiceSpec> settings)
	{
		var r = new ProbeVoiceRegistry();
		if (config != null) foreach (ProbeVoiceSpec v in config) r.Add(v, ProbeVoiceSource.Config);
		if (settings != null) foreach (ProbeVoiceSpec v in settings) r.Add(v, ProbeVoiceSource.Settings);
		return r;
	}

	public void Add(ProbeVoiceSpec v, ProbeVoiceSource source)
	{
		if (v == null || string.IsNullOrEmpty(v.Name)) return;
		// Position is recorded only on a name's first Add.
		if (!voices.ContainsKey(v.Name)) order.Add(v.Name);
		voices[v.Name] = v;
		sources[v.Name] = source;
	}

	public ProbeVoiceSpec Get(string name) { ProbeVoiceSpec v; return name != null && voices.TryGetValue(name.Trim().ToLowerInvariant(), out v) ? v : null; }
	/// <summary>
	/// Uses the name as given, without the trimming Get does; an unknown or null name reports
	/// Stock.
	/// </summary>
	public ProbeVoiceSource SourceOf(string name) { ProbeVoiceSource s; return name != null && sources.TryGetValue(name, out s) ? s : ProbeVoiceSource.Stock; }
	public IList<string> Names { get { return order.AsReadOnly(); } }

	/// <summary>Does the voice sound the same as the stock voice of its name?</summary>
	public bool UsesStockClips(ProbeVoiceSpec v) { ProbeVoiceSpec s; return v != null && stock.TryGetValue(v.Name, out s) && s.SameSound(v); }
	/// <summary>Is the name one of the stock voices?</summary>
	public bool IsStockName(string name) { return name != null && stock.ContainsKey(name); }

	public string Cycle(string name, int step)
	{
		if (order.Count == 0) return name;
		int i = order.IndexOf(name);
		// An unknown or null name restarts at the first voice.
		if (i < 0) return order[0];
		// Wraps in both directions: with 5 names, index 0 and step -1, ((-1) % 5 + 5) % 5 gives 4.
		return order[((i + step) % order.Count + order.Count) % order.Count];
	}

	/// <summary>
	/// Returns the prefix with the smallest number from 1 up that no voice uses: with v1 and v2
	/// taken, prefix "v" gives v3.
	/// </summary>
	public string FreeName(string prefix)
	{
		int n = 1;
		while (voices.ContainsKey(prefix + n)) n++;
		return prefix + n;
	}
}
}
