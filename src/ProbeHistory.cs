/*
 * A ScenarioModule added to every game that keeps a set of fact keys and saves each one as a
 * "fact" value. Current points to the instance most recently awakened or loaded, and is cleared
 * when that instance is destroyed. At most 20000 facts are held.
 */
using System.Collections.Generic;

namespace Veldalix
{
    /// <summary>Facts already told in this savegame, saved as one value per fact and capped
    /// in number.</summary>
    [KSPScenario(ScenarioCreationOptions.AddToAllGames,
        GameScenes.FLIGHT, GameScenes.SPACECENTER, GameScenes.TRACKSTATION)]
    public sealed class ProbeHistory : ScenarioModule
    {
        const int MaxFacts = 20000;
        const string Fact = "fact";

        readonly HashSet<string> facts = new HashSet<string>();

        /// <summary>The loaded save's history.</summary>
        public static ProbeHistory Current;

        public bool Has(string key) { return facts.Contains(key); }
        /// <summary>
        /// Returns false when the key is already known or the set is full. A full set refuses new
        /// keys rather than evicting old ones.
        /// </summary>
        public bool Remember(string key) { return facts.Count < MaxFacts && facts.Add(key); }
        public override void OnAwake() { base.OnAwake(); Current = this; }
        public void OnDestroy() { if (Current == this) Current = null; }
        public override void OnLoad(ConfigNode node)
        {
            Current = this;
            // Loading replaces the set. Duplicate values collapse, and values past the cap are
            // dropped.
            facts.Clear();
            foreach (string fact in node.GetValues(Fact))
                if (facts.Count < MaxFacts) facts.Add(fact);
        }

        public override void OnSave(ConfigNode node)
        {
            foreach (string fact in facts)
                node.AddValue(Fact, fact);
        }

        public void Forget(string key)
        {
            facts.Remove(key);
        }
    }
}
