using System.Collections.Generic;

namespace Veldalix
{
	/// <summary>One action group: the saved preset key, the stock action bit,
	/// and whether it has an on state.</summary>
	public sealed class ActionGroupDef
	{
		public string Key;
		public string Label;
		public string CooldownKey;
		public int    Bit;
		public bool   OnOff;
		public bool   Urgent;
		public bool   Custom;
	}

	/// <summary>The action groups, once, in one order: the six stock groups,
	/// then the ten custom ones.</summary>
	public static class ActionVoiceGroups
	{
		/// <summary>
		/// Built once at type load; the index into this array is the group number the picker and
		/// edge latches use, so the order must not change.
		/// </summary>
		public static readonly ActionGroupDef[] All = Build();

		private static ActionGroupDef[] Build()
		{
			var d = new List<ActionGroupDef>();
			d.Add(Def("abort", "Abort", 64, false, true, false));
			d.Add(Def("gear", "Gear", 2, true, false, false));
			d.Add(Def("lights", "Lights", 4, true, false, false));
			d.Add(Def("brakes", "Brakes", 32, true, false, false));
			d.Add(Def("rcs", "RCS", 8, true, false, false));
			d.Add(Def("sas", "SAS", 16, true, false, false));
			// Custom bits start at 128 and double: custom01 is 128, custom10 is 128 << 9 = 65536.
			for (int i = 1; i <= 10; i++)
				d.Add(Def("custom" + i.ToString("00"), "Custom " + i, 128 << (i - 1), false, false, true));
			return d.ToArray();
		}

		private static ActionGroupDef Def(string key, string label, int bit, bool onOff, bool urgent, bool custom)
		{
			return new ActionGroupDef { Key = key, Label = label, Bit = bit, OnOff = onOff, Urgent = urgent, Custom = custom, CooldownKey = "action:" + key };
		}

		/// <summary>
		/// Linear search over sixteen entries; -1 when the key is unknown.
		/// </summary>
		public static int IndexOf(string key)
		{
			for (int i = 0; i < All.Length; i++) if (All[i].Key == key) return i;
			return -1;
		}
	}

}
