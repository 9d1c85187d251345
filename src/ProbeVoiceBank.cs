using System;
using System.Collections.Generic;

using UnityEngine;

namespace Veldalix
{
/// <summary>Renders and caches probe voices as AudioClips: per voice and mood, three clips, with jitter from a PRNG
/// keyed on voice and mood. Clips of the last 8 voice signatures stay cached; older ones are destroyed.</summary>
public static class ProbeVoiceBank
{
	const int MaxVoices = 8;
	/// <summary>"signature#mood" -> clips.</summary>
	static readonly Dictionary<string, AudioClip[]> clips = new Dictionary<string, AudioClip[]>();
	static readonly List<string> signatures = new List<string>();   // recency order, oldest first

	/// <summary>A random clip of this voice's mood beep (the first if no rng); null if the voice has no beep for that mood.</summary>
	public static AudioClip Next(ProbeVoiceSpec v, string mood, System.Random rng)
	{
		if (v == null || string.IsNullOrEmpty(mood)) return null;
		AudioClip[] set = Get(v, mood);
		if (set == null || set.Length == 0) return null;
		return set[rng != null ? rng.Next(set.Length) : 0];
	}

	static AudioClip[] Get(ProbeVoiceSpec v, string mood)
	{
		string sig = v.Signature();
		string key = sig + "#" + mood;
		AudioClip[] set;
		// A cached set whose clips Unity has destroyed, for example on a scene change, is rebuilt.
		if (clips.TryGetValue(key, out set) && Alive(set)) return set;
		try
		{
			float t0 = Time.realtimeSinceStartup;
			// The seed comes from a stable hash of signature and mood, so the same voice and mood
			// always get the same jitter.
			var jr = new System.Random((int)StableHash.Fnv1a(key));
			ProbeSynth.Uniform jitter = delegate (double a, double b) { return a + (b - a) * jr.NextDouble(); };
			set = new AudioClip[ProbeSynth.VariantsPerMood];
			for (int i = 0; i < set.Length; i++)
			{
				float[] samples = ProbeSynth.Render(v, mood, i, jitter);
				AudioClip c = AudioClip.Create("probe_" + v.Name + "_" + mood + "_" + i, samples.Length, 1, ProbeSynth.SampleRate, false);
				c.SetData(samples, 0);
				set[i] = c;
			}
			clips[key] = set;
			// Only a newly built set refreshes the voice's recency; a cache hit does not move it
			// in the order.
			Touch(sig);
			Log.Debug("Probe voice " + v.Name + " " + mood + ": " + set.Length + " clips made in " + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("0") + " ms");
			return set;
		}
		catch (Exception ex)
		{
			Log.Exception("ProbeVoiceBank " + v.Name + " " + mood, ex);
			return null;
		}
	}

	// A cached set is only reused while every clip in it is still alive; otherwise all variants are rebuilt.
	static bool Alive(AudioClip[] set)
	{
		if (set == null) return false;
		// The cast makes Unity's overloaded null test apply, which is also true for destroyed
		// objects.
		for (int i = 0; i < set.Length; i++) if (set[i] == (UnityEngine.Object)null) return false;
		return true;
	}

	static void Touch(string sig)
	{
		signatures.Remove(sig);
		signatures.Add(sig);
		while (signatures.Count > MaxVoices)   // evict the least recently used signatures
		{
			string old = signatures[0];
			signatures.RemoveAt(0);
			List<string> drop = new List<string>();
			// Matching uses the '#' suffix so that one signature which is a prefix of another does
			// not evict the other's clips.
			foreach (KeyValuePair<string, AudioClip[]> p in clips) if (p.Key.StartsWith(old + "#", StringComparison.Ordinal)) drop.Add(p.Key);
			foreach (string k in drop)
			{
				foreach (AudioClip c in clips[k]) if (c != null) UnityEngine.Object.Destroy(c);
				clips.Remove(k);
			}
		}
	}
}
}
