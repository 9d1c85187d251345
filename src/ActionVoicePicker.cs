using System;
using System.Collections.Generic;

namespace Veldalix
{
	/// <summary>Picks one usable line for an action group and state; a pick never
	/// repeats the one before it for the same group and state when another is
	/// there. No allocation per press.</summary>
	public sealed class ActionVoicePicker<T> where T : class, IActionLine
	{
		readonly T[] last;
		readonly List<T> scratch = new List<T>();

		/// <summary>
		/// Two slots per group: the on edge and the off edge.
		/// </summary>
		public ActionVoicePicker(int groups) { last = new T[groups * 2]; }

		public T Pick(IList<T> lines, int group, bool on, Predicate<T> valid, Random rng)
		{
			if (lines == null || group < 0 || group * 2 + 1 >= last.Length) return null;
			var def = ActionVoiceGroups.All[group];
			scratch.Clear();
			for (int i = 0; i < lines.Count; i++)
			{
				T l = lines[i];
				if (l.GroupKey != def.Key || !l.Usable || !l.Fits(def.OnOff, on)) continue;
				if (valid != null && !valid(l)) continue;
				scratch.Add(l);
			}
			int n = scratch.Count;
			if (n == 0) return null;
			// Groups with no on state use only the first slot.
			int slot = group * 2 + (def.OnOff && !on ? 1 : 0);
			int avoid = n >= 2 && last[slot] != null ? scratch.IndexOf(last[slot]) : -1;
			// Draws from n-1 and skips over the last pick: with n = 3 and avoid = 1, draws 0 and 1
			// give lines 0 and 2.
			int pick = rng.Next(avoid >= 0 ? n - 1 : n);
			if (avoid >= 0 && pick >= avoid) pick++;
			T line = scratch[pick];
			last[slot] = line;
			scratch.Clear();
			return line;
		}

		public void Forget() { Array.Clear(last, 0, last.Length); }
	}

	/// <summary>One latch per group, the last state seen; Update answers once per
	/// state change once primed.</summary>
	public sealed class ActionGroupEdges
	{
		readonly bool[] last;
		bool primed;

		public ActionGroupEdges(int groups) { last = new bool[groups]; }
		public void Reset() { primed = false; }
		public bool Update(int group, bool state)
		{
			// The first Update after Reset only records the state; an edge is reported only once
			// primed.
			bool edge = primed && last[group] != state;
			last[group] = state;
			return edge;
		}
		/// <summary>Arms the latch without latching anything.</summary>
		public void Prime() { primed = true; }
	}

	/// <summary>A small ring of the last lines handed to it.</summary>
	public static class Audit
	{
		public const int Capacity = 16;
		static readonly string[] buffer = new string[Capacity];
		static readonly object sync = new object();
		static int next, count;

		public static void Add(string line)
		{
			lock (sync)
			{
				buffer[next] = line ?? string.Empty;
				// Overwrites the oldest entry once sixteen are stored.
				next = (next + 1) % Capacity;
				if (count < Capacity) count++;
			}
		}
		public static string Last
		{
			get
			{
				lock (sync)
				{
					return count == 0 ? null : buffer[(next - 1 + Capacity) % Capacity];
				}
			}
		}

		/// <summary>Newest first, a copy.</summary>
		public static string[] Recent
		{
			get
			{
				lock (sync)
				{
					var r = new string[count];
					for (int i = 0; i < count; i++) r[i] = buffer[(next - 1 - i + Capacity) % Capacity];
					return r;
				}
			}
		}
	}
}
