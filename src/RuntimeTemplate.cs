/*
 * Holds one dialogue template: its kind, routing fields and condition checks, plus paired Spanish
 * and English variants built from pipe-separated text. The boolean properties answer common
 * questions by scanning Kind, Who, On and the keys of Checks.
 */
using System.Collections.Generic;

namespace Veldalix
{
    public sealed class RuntimeTemplate
    {
        public string Id, Kind; public DialogueLine Dialogue; public string Role, Scene; public int Sequence;
        public string ProbeBand, ProbePhase; public List<ProbeRuntimeLine> ProbeLines;
        public string TraitA, TraitB; public string Priority, Who, RegId;
        public readonly List<string[]> Versions = new List<string[]>();
        public readonly List<string> Situations = new List<string>();
        public readonly List<KeyValuePair<string, KeyValuePair<string, double>>> Checks = new List<KeyValuePair<string, KeyValuePair<string, double>>>();
        public readonly List<string> To = new List<string>();
        public string Where = string.Empty;
        public readonly List<string> On = new List<string>();
        public double Cooldown = -1;
        public RuntimeTemplate(string id, string kind, string spanish, string english)
        {
            Id = id; Kind = kind;
            // Null text becomes empty; both sides split on '|' and pair by position, padding the
            // shorter, so "a|b" and "x" give {"a","x"} and {"b",""}.
            string[] es = (spanish ?? string.Empty).Split('|'), en = (english ?? string.Empty).Split('|');
            for (int i = 0; i < System.Math.Max(es.Length, en.Length); i++)
                Versions.Add(new string[] { i < es.Length ? es[i].Trim() : string.Empty, i < en.Length ? en[i].Trim() : string.Empty });
        }
        public bool NamesKerbal {
            // Only the Spanish variants are searched for a "{kerbal" placeholder.
            get { foreach (var v in Versions) if (v != null && v.Length > 0 && v[0] != null && v[0].Contains("{kerbal")) return true; return false; }
        }
        public bool IsEvent { get { return Kind == "chat" && On.Count > 0; } }
        public bool McFirst { get { return Kind == "science_talk" && Who == "mc"; } }
        public bool AboutApart { get { foreach (var c in Checks) if (c.Key == "apart") return true; return false; } }
        public bool AboutEva { get { foreach (var c in Checks) if (c.Key == "on_eva") return true; return false; } }
        /// <summary>
        /// A warp-kind template counts even without an in_warp check.
        /// </summary>
        public bool AboutWarp { get { if (Kind == "warp") return true; foreach (var c in Checks) if (c.Key == "in_warp") return true;
                return false; } }
        /// <summary>
        /// The constructor always adds at least one version, since splitting an empty string yields
        /// one empty part.
        /// </summary>
        public string Spanish { get { return Versions.Count > 0 ? Versions[0][0] : string.Empty; } }
        public string English { get { return Versions.Count > 0 ? Versions[0][1] : string.Empty; } }
    }
}
