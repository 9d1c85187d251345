using System;
using System.Collections.Generic;

namespace Veldalix
{
    /// <summary>
    /// One line of a unified dialogue table. The first accepted row with a line key sets the
    /// line's fields; that row and every later row with the same key are its alternatives.
    /// </summary>
    public sealed class DialogueLine
    {
        /// <summary>
        /// Field values by their renamed keys ("role", "severity", "trait", "persona" ...), as
        /// DialogueTable.Parse stores them.
        /// </summary>
        public readonly Dictionary<string, string> Fields = new Dictionary<string, string>();
        public readonly List<DialogueAlternative> Alternatives = new List<DialogueAlternative>();
        /// <summary>
        /// The condition tokens shared by the when of every alternative; DialogueTable.Parse fills
        /// it once all rows are read.
        /// </summary>
        public readonly HashSet<string> Common = new HashSet<string>();

        /// <summary>
        /// A field's value; a missing field gives an empty string, never null.
        /// </summary>
        public string Get(string key)
        {
            string value;
            return key != null && Fields.TryGetValue(key, out value) && value != null ? value : string.Empty;
        }

        /// <summary>
        /// The line key. It is the clip key of a flight line and the id of a runtime template.
        /// </summary>
        public string Id { get { return Get("line"); } }
        /// <summary>
        /// True for a "flight." trigger: the line is a scene row of the phrase table.
        /// </summary>
        public bool Flight { get { return Get("trigger").StartsWith("flight.", StringComparison.Ordinal); } }
        /// <summary>
        /// True for the "probe" trigger: the line belongs to a probe runtime scene.
        /// </summary>
        public bool Probe { get { return Get("trigger") == "probe"; } }
        /// <summary>
        /// The event of a flight line, for example "liftoff" for "flight.liftoff". Any other line
        /// gives its trigger unchanged.
        /// </summary>
        public string Event { get { return Flight ? Get("trigger").Substring(7) : Get("trigger"); } }
        /// <summary>
        /// The role in the phrase table's terms (crew, mc, probe): the partner is crew there.
        /// </summary>
        public string LegacyRole { get { return Get("role") == "partner" ? "crew" : Get("role"); } }

        /// <summary>
        /// The indexes of the alternatives that can play now, in table order: every token of
        /// their when holds (DialogueTable.Holds) and every slot of both texts has a value. Of
        /// these only the ones with the highest prefer are kept, so a preferred wording wins
        /// whenever it fits and the others stay as the fallback.
        /// </summary>
        public List<int> Matching(Dictionary<string, double> nums, Dictionary<string, string[]> names)
        {
            var result = new List<int>();
            int best = int.MinValue;
            for (int i = 0; i < Alternatives.Count; i++)
            {
                DialogueAlternative alternative = Alternatives[i];
                bool holds = true;
                foreach (string token in DialogueTable.Tokens(alternative.When))
                    if (!DialogueTable.Holds(token, nums)) { holds = false; break; }
                string spanish, english;
                if (!holds || !RuntimeLines.FillText(alternative.Spanish, alternative.English, nums, names, out spanish, out english)) continue;
                if (alternative.Prefer > best) { best = alternative.Prefer; result.Clear(); }
                if (alternative.Prefer == best) result.Add(i);
            }
            return result;
        }

        /// <summary>
        /// A runtime template of the given kind for this line: its id, role, scene and seq, one
        /// version per alternative in table order, and the common conditions as its facts. The
        /// template keeps the line, so its versions are chosen through Matching.
        /// </summary>
        public RuntimeTemplate Template(string kind)
        {
            var t = new RuntimeTemplate(Id, kind, null, null);
            t.Dialogue = this;
            t.Role = Get("role");
            t.Scene = Get("scene");
            int.TryParse(Get("seq"), out t.Sequence);
            // The constructor leaves one empty version; the alternatives replace it.
            t.Versions.Clear();
            foreach (var alternative in Alternatives) t.Versions.Add(new[] { alternative.Spanish, alternative.English });
            foreach (string token in Common) DialogueTable.AddFacts(t, token);
            return t;
        }
    }

    /// <summary>
    /// One row of a dialogue line: its own id, its texts, and when it may be said.
    /// </summary>
    public sealed class DialogueAlternative
    {
        public string Id, Spanish, English;
        /// <summary>
        /// Space-separated condition tokens, all of which must hold; empty or "any" always holds.
        /// </summary>
        public string When;
        /// <summary>
        /// Among the alternatives that can play, only those with the highest value are offered.
        /// </summary>
        public int Prefer;
    }
}
