using System;
using System.Collections.Generic;

namespace Veldalix
{
    /// <summary>A crew member's fixed disposition: courage, stupidity, reputation flags and a
    /// trait. Rules match through the Matches gates: a row naming a flag or trait applies only to
    /// that crew, and one naming neither applies to everyone</summary>
    public sealed class Persona
    {
        public const float BraveAt = 0.65f;
        public const float NervousAt = 0.35f;
        public const float DimAt = 0.6f;

        public const float VeteranPanicBonus = 0.04f;

        public const float VeteranExponentFactor = 0.9f;

        public const float IntercomStupidityWeight = 0.4f;

        /// <summary>A rule row's or a trait's wildcard</summary>
        public const string Any = "any";

        public const double JobShare = 0.8;

        public const string Tourist = "tourist";

        public const string ToTourist = "to_tourist";

        public const string TouristPair = "tourist_pair";

        private static Dictionary<string, int> ks;

        public static readonly string[] TraitKeys = { "pilot", "engineer", "scientist", "tourist" };
        public static readonly string[] PersonaKeys = { "badass", "brave", "nervous", "dim", "veteran" };

        public static readonly Persona None = new Persona(0.5f, 0.5f, false, false, null);

        public readonly float courage;
        public readonly float stupidity;
        public readonly bool badass, brave, nervous, dim, veteran;
        /// <summary>Canonical trait, or Any when no catalogued trait was given</summary>
        public readonly string trait;

        /// <summary>
        /// Courage and stupidity are clamped to [0,1] before the derived flags, so the flags always
        /// agree with the stored values.
        /// </summary>
        public Persona(float courage, float stupidity, bool isBadass, bool veteran, string kspTrait)
        {
            this.courage = DcMath.Clamp01(courage);
            this.stupidity = DcMath.Clamp01(stupidity);
            badass = isBadass;
            // brave and nervous cannot both hold, since 0.65 and 0.35 do not overlap.
            brave = this.courage >= BraveAt;
            nervous = this.courage <= NervousAt;
            dim = this.stupidity >= DimAt;
            this.veteran = veteran;
            trait = TraitKey(kspTrait);
        }

        /// <summary>The station an event is spoken from, or null when none is paired</summary>
        public static string JobFor(string ev)
        {
            switch (ev)
            {
                case "burn_soon": case "plan_node": case "staging":
                case "throttle_cut": case "throttle_full":
                case "dock_approach": case "dock_close": case "dock_hard": case "docked":
                case "touchdown": case "splashdown":
                case "chute_full": case "chute_semi": case "chute_drogue":
                case "soi_enter":
                    return "pilot";
                case "power_low": case "power_ok": case "part_lost":
                    return "engineer";
                case "science":
                    return "scientist";
            }
            return null;
        }

        /// <summary>The station a line speaks from, by the prefix of its canonical id</summary>
        public static string JobForLine(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Ids are canonicalised before prefix matching; pilot prefixes are tested before
            // engineer, and scientist last.
            id = RuntimeLines.CanonicalId(id);
            string[] pilot = { "fuel", "node", "mono", "dock", "land", "flight", "sub", "orbit", "escape" };
            string[] engineer = { "ec", "parts" };
            foreach (string p in pilot) if (id.StartsWith(p, StringComparison.Ordinal)) return "pilot";
            foreach (string e in engineer) if (id.StartsWith(e, StringComparison.Ordinal)) return "engineer";
            // The scientist test comes after the others so pilot and engineer prefixes win on any
            // overlap.
            if (id.StartsWith("sci", StringComparison.Ordinal)) return "scientist";
            return null;
        }

        /// <summary>Canonical trait for a raw trait string, or Any for anything uncatalogued</summary>
        public static string TraitKey(string kspTrait)
        {
            if (string.IsNullOrEmpty(kspTrait)) return Any;
            string t = kspTrait.Trim();
            // Match ignores case and surrounding spaces but returns the catalogued spelling, so
            // later comparisons can be exact.
            for (int i = 0; i < TraitKeys.Length; i++)
                if (string.Equals(t, TraitKeys[i], StringComparison.OrdinalIgnoreCase))
                    return TraitKeys[i];
            return Any;
        }

        /// <summary>
        /// Null, blank and any in any case all count as the wildcard.
        /// </summary>
        private static bool IsAny(string key) { return key == null || key.Trim().Length == 0 || string.Equals(key.Trim(), Any, StringComparison.OrdinalIgnoreCase); }

        /// <summary>Whether a rule's flag cell admits this crew. An empty or wildcard cell admits
        /// everyone</summary>
        public bool Matches(string rowPersona)
        {
            if (IsAny(rowPersona)) return true;
            return Has(rowPersona.Trim());
        }

        public bool Has(string flag)
        {
            // Unknown flags, in any case, match nothing, so a misspelt row cell excludes everyone.
            if (flag == null) return false;
            if (string.Equals(flag, "badass", StringComparison.OrdinalIgnoreCase)) return badass;
            if (string.Equals(flag, "brave", StringComparison.OrdinalIgnoreCase)) return brave;
            if (string.Equals(flag, "nervous", StringComparison.OrdinalIgnoreCase)) return nervous;
            if (string.Equals(flag, "dim", StringComparison.OrdinalIgnoreCase)) return dim;
            if (string.Equals(flag, "veteran", StringComparison.OrdinalIgnoreCase)) return veteran;
            return false;
        }

        /// <summary>Whether a rule's trait cell admits this crew. An empty or wildcard row is
        /// universal; tourist_pair admits tourists, to_tourist admits everyone else, and a crew
        /// member with no catalogued trait matches no named row</summary>
        public bool TraitMatches(string rowTrait)
        {
            if (IsAny(rowTrait)) return true;
            string row = rowTrait.Trim();
            // Pair cells are checked before the plain trait, since neither is a trait a crew
            // member can have.
            if (string.Equals(row, TouristPair, StringComparison.OrdinalIgnoreCase)) return IsTourist;
            if (string.Equals(row, ToTourist, StringComparison.OrdinalIgnoreCase)) return !IsTourist;
            // A crew member whose trait is Any matches no named row, even one reading any, which
            // IsAny already took.
            return trait != Any && string.Equals(row, trait, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsTourist { get { return trait == Tourist; } }

        /// <summary>Both pair cells: to_tourist and tourist_pair</summary>
        public static bool IsPairTrait(string sceneTrait)
        {
            // Exact, case-sensitive comparison, unlike the trait matching above.
            return sceneTrait == ToTourist || sceneTrait == TouristPair;
        }

        /// <summary>Whether a pick of two speakers fits the scene's trait cell: two tourists fit
        /// only the paired scene, a tourist first speaker only a tourist scene, a tourist second
        /// speaker only a to_tourist scene, and two non-tourists any scene that is neither a
        /// tourist nor a pair scene</summary>
        public static bool PairFits(string sceneTrait, bool aTourist, bool bTourist)
        {
            // Order matters: the both-tourists case must come first, or a tourist first speaker
            // would be tested alone.
            if (aTourist && bTourist) return sceneTrait == TouristPair;
            if (aTourist) return sceneTrait == Tourist;
            if (bTourist) return sceneTrait == ToTourist;
            return sceneTrait != Tourist && !IsPairTrait(sceneTrait);
        }

        /// <summary>Whether a radio pick fits the scene's trait cell: never a pair scene; a
        /// non-tourist or a tourist scene always; otherwise only a scream for an event with no
        /// station</summary>
        public static bool RadioFits(string sceneTrait, string ev, string band, bool tourist,
                                     bool scream = false)
        {
            if (IsPairTrait(sceneTrait)) return false;
            // A tourist fits a non-tourist scene only by screaming about an event with no station.
            return !tourist || sceneTrait == Tourist || (scream && JobFor(ev) == null);
        }

        /// <summary>Whether a chat side fits: a side whose keys include tourist fits only a want
        /// that includes tourist too; any other side always fits</summary>
        public static bool ChatSideFits(string want, string have)
        {
            // Keys are split on single spaces and matched exactly, as ChatKeys builds them.
            bool soul = have != null && Array.IndexOf(have.Split(' '), Tourist) >= 0;
            return !soul || (want != null && Array.IndexOf(want.Split(' '), Tourist) >= 0);
        }

        /// <summary>Whether any reputation flag is set</summary>
        public bool AnyFlag { get { return badass || brave || nervous || dim || veteran; } }

        /// <summary>A veteran's panic threshold is raised by VeteranPanicBonus</summary>
        public static float VeteranPanicAt(float panicAt, bool veteran)
        {
            // A veteran's panic threshold is raised by 0.04, so 0.5 becomes 0.54.
            return veteran ? panicAt + VeteranPanicBonus : panicAt;
        }

        /// <summary>A veteran's speaking exponent is scaled by VeteranExponentFactor</summary>
        public static float VeteranExponent(float exponent, bool veteran)
        {
            // A veteran's speaking exponent is scaled down; 2 becomes 1.8.
            return veteran ? exponent * VeteranExponentFactor : exponent;
        }

        /// <summary>Pick weight for a first-roll bid, raised by stupidity</summary>
        public float IntercomWeight { get { return 1f + IntercomStupidityWeight * stupidity; } }

        /// <summary>Flags as text, for diagnostics</summary>
        public string FlagText()
        {
            string s = "";
            // Flags appear in PersonaKeys order, so the text is stable for the same persona.
            foreach (string f in PersonaKeys) if (Has(f)) s += (s.Length > 0 ? " " : "") + f;
            return s.Length > 0 ? s : "none";
        }

        public override string ToString()
        {
            return trait + " / " + FlagText();
        }

        /// <summary>The trait followed by every set flag, space separated</summary>
        public string ChatKeys
        {
            get
            {
                // Always starts with the trait, any when uncatalogued, so the string is never
                // empty.
                string s = trait;
                foreach (string f in PersonaKeys) if (Has(f)) s += " " + f;
                return s;
            }
        }
    }
}
