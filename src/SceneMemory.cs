/*
 * Remembers when each scene id or pooled value was last picked, as a rising sequence stamp, so
 * pickers can prefer what was never heard or was heard longest ago. Take and TakeValue choose an
 * item and then Stamp it, while Freshest and LastSeq read the same map. Every key passes through
 * MemoryKey on both read and write, so lookups match stamps. Serialize writes the map as text
 * lines that Parse reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Veldalix
{
	public sealed class SceneMemory
	{
		/// <summary>
		/// Last stamp handed out. A higher stamp means picked more recently, and Trim never lowers
		/// it.
		/// </summary>
		private long seq;
		public const int MaxEntries = 20000;
		public const string SlotPrefix = "slot:";
		public const string VersionPool = "version:";
		public const string OriginalVersion = "0";
		public const int OldestShareDivisor = 4;

		public SceneMemory() { }

		private readonly Dictionary<string, long> last = new Dictionary<string, long>();

		/// <summary>
		/// A single value is taken without choice. Otherwise a never-stamped value is drawn at
		/// random, or the first one when rng is null. Failing that, the value with the lowest stamp
		/// is taken, and ties keep the earliest in the list.
		/// </summary>
		public string TakeValue(string pool, IList<string> values, Random rng)
		{
			if (values == null || values.Count == 0) return null;
			string picked;
			if (values.Count == 1) picked = values[0];
			else
			{
				var fresh = new List<string>();
				for (int i = 0; i < values.Count; i++)
					if (LastSeq(SlotPrefix + pool + ":" + values[i]) < 0) fresh.Add(values[i]);
				// In a version: pool, the original version is dropped from the never-heard values
				// while another one remains.
				if (fresh.Count > 1 && pool != null && pool.StartsWith(VersionPool, StringComparison.Ordinal)) fresh.Remove(OriginalVersion);
				if (fresh.Count > 0) picked = fresh[rng != null ? rng.Next(fresh.Count) : 0];
				else
				{
					picked = values[0];
					for (int i = 1; i < values.Count; i++)
						if (LastSeq(SlotPrefix + pool + ":" + values[i]) < LastSeq(SlotPrefix + pool + ":" + picked)) picked = values[i];
				}
			}
			Stamp(SlotPrefix + pool + ":" + picked);
			return picked;
		}

		public int Count { get { return last.Count; } }
		public long Sequence { get { return seq; } }

		/// <summary>
		/// Keys outside slot: go through RuntimeLines.CanonicalId. For slot:version: and
		/// slot:probe: keys, only the id up to the next colon is canonicalized, so slot:version:X:2
		/// becomes slot:version: plus CanonicalId(X) plus :2.
		/// </summary>
		private static string MemoryKey(string key)
		{
			if (key == null) return key;
			if (!key.StartsWith(SlotPrefix, StringComparison.Ordinal)) return RuntimeLines.CanonicalId(key);
			foreach (string prefix in new[] { "slot:version:", "slot:probe:" })
			{
				if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
				string rest = key.Substring(prefix.Length); int colon = rest.IndexOf(':');
				return prefix + RuntimeLines.CanonicalId(colon < 0 ? rest : rest.Substring(0, colon)) + (colon < 0 ? string.Empty : rest.Substring(colon));
			}
			return key;
		}

		/// <summary>
		/// -1 means never stamped, and also covers a null id.
		/// </summary>
		public long LastSeq(string id) { long n; return id != null && last.TryGetValue(MemoryKey(id), out n) ? n : -1; }

		public void Stamp(string id)
		{
			if (string.IsNullOrEmpty(id)) return;
			last[MemoryKey(id)] = ++seq;
			// Trimming to 18000 leaves room for 2000 more stamps before the next sort.
			if (last.Count > MaxEntries) Trim(18000);
		}

		public void Clear()
		{
			last.Clear();
			seq = 0;
		}

		public List<PhraseScene> Freshest(IList<PhraseScene> list)
		{
			var result = new List<PhraseScene>();
			if (list == null || list.Count == 0) return result;
			for (int i = 0; i < list.Count; i++)
				if (LastSeq(list[i].Id) < 0) result.Add(list[i]);
			if (result.Count > 0) return result;

			// Example: 10 remembered scenes give (10 + 3) / 4 = 3, so every scene at or below the
			// third-lowest stamp qualifies.
			int oldest = Math.Max(1, (list.Count + OldestShareDivisor - 1) / OldestShareDivisor);
			var sorted = new List<PhraseScene>(list);
			sorted.Sort((a, b) => LastSeq(a.Id).CompareTo(LastSeq(b.Id)));
			long threshold = LastSeq(sorted[oldest - 1].Id);
			for (int i = 0; i < list.Count; i++)
				if (LastSeq(list[i].Id) <= threshold) result.Add(list[i]);
			return result;
		}

		public PhraseScene Take(IList<PhraseScene> list, Random rng, string avoidId)
		{
			if (list == null || list.Count == 0) return null;
			PhraseScene picked;
			if (list.Count == 1) picked = list[0];
			else
			{
				IList<PhraseScene> pool = list;
				// If avoiding that id would leave nothing, the whole list stays eligible.
				if (avoidId != null)
				{
					var kept = new List<PhraseScene>(list.Count);
					for (int i = 0; i < list.Count; i++)
						if (list[i].Id != avoidId) kept.Add(list[i]);
					if (kept.Count > 0) pool = kept;
				}
				// Pick among every never-heard scene, or else among the oldest
				// quarter (rounded up) of the remembered ones.
				var eligible = Freshest(pool);
				picked = eligible[rng != null ? rng.Next(eligible.Count) : 0];
			}
			Stamp(picked.Id);
			return picked;
		}

		public List<string> Serialize()
		{
			var pairs = new List<KeyValuePair<string, long>>(last);
			pairs.Sort((a, b) => a.Value.CompareTo(b.Value));
			var lines = new List<string>(pairs.Count + 1);
			lines.Add("# Veldalix line memory: scene id and when it was last picked. Delete this file to start fresh.");
			foreach (KeyValuePair<string, long> pair in pairs)
				lines.Add(pair.Key + " " + pair.Value.ToString(CultureInfo.InvariantCulture));
			return lines;
		}

		public static SceneMemory Parse(IEnumerable<string> lines)
		{
			var memory = new SceneMemory();
			if (lines == null) return memory;
			foreach (string raw in lines)
			{
				if (raw == null) continue;
				string line = raw.Trim();
				if (line.Length == 0 || line[0] == '#') continue;
				// The last space splits id from stamp, so ids may contain spaces. Lines with no
				// space, a bad or negative stamp, or an empty id are skipped.
				int split = line.LastIndexOf(' ');
				long n;
				if (split <= 0 || !long.TryParse(line.Substring(split + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 0) continue;
				string id = line.Substring(0, split).Trim();
				if (id.Length == 0) continue;
				id = MemoryKey(id);
				long old;
				// Order-independent: if the same id is stamped twice, the later
				// (higher) stamp is the one that should survive the merge.
				if (!memory.last.TryGetValue(id, out old) || n > old) memory.last[id] = n;
				// New stamps then continue above every loaded one.
				if (n > memory.seq) memory.seq = n;
			}
			if (memory.last.Count > MaxEntries) memory.Trim(MaxEntries);
			return memory;
		}

		/// <summary>
		/// Keeps the keep entries with the highest stamps and leaves seq unchanged.
		/// </summary>
		private void Trim(int keep)
		{
			var pairs = new List<KeyValuePair<string, long>>(last);
			pairs.Sort((a, b) => b.Value.CompareTo(a.Value));
			last.Clear();
			for (int i = 0; i < pairs.Count && i < keep; i++) last[pairs[i].Key] = pairs[i].Value;
		}
	}
}
