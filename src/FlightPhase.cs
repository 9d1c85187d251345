namespace Veldalix {
    /// <summary>
    /// The flight phase vocabulary: phase spellings, classification rules and
    /// body-key policy.
    /// </summary>
    public static class FlightPhase {
        /// <summary>The bucket that applies in every phase.</summary>
        public const string Any = "any";

        /// <summary>Sitting on the pad.</summary>
        public const string Prelaunch = "prelaunch";

        /// <summary>The first seconds after liftoff, still under thrust.</summary>
        public const string Launch = "launch";

        /// <summary>Climbing under thrust.</summary>
        public const string Ascent = "ascent";

        /// <summary>Stable orbit.</summary>
        public const string Orbit = "orbit";

        /// <summary>Coasting outside the climb and descent cases.</summary>
        public const string Coast = "coast";

        /// <summary>The fast descent through atmosphere.</summary>
        public const string Reentry = "reentry";

        /// <summary>Slower descent after reentry.</summary>
        public const string Descent = "descent";

        /// <summary>Resting on the ground or in the water.</summary>
        public const string Landed = "landed";

        /// <summary>Blackout bucket.</summary>
        public const string Blackout = "blackout";

        /// <summary>Authored "serious" sugar: launch, ascent, reentry or descent.</summary>
        public const string Serious = "serious";

        /// <summary>Canonical idle phase.</summary>
        public const string Idle = "idle";

        /// <summary>Legacy executor spelling for idle.</summary>
        public const string Calm = "idle";

        /// <summary>Legacy executor spelling for idle.</summary>
        public const string Goofy = "idle";

        /// <summary>
        /// Key returned for any body not in StockBodies, and for a null or empty name.
        /// </summary>
        public const string GenericBody = "generic";

        /// <summary>
        /// The concrete phases only; the Any, Serious and idle groupings are not listed.
        /// </summary>
        public static readonly string[] All = new string[] {
            Prelaunch, Launch, Ascent, Orbit, Coast, Reentry, Descent, Landed, Blackout,
        };

        /// <summary>The legacy idle spellings collapse to the one canonical idle phase.</summary>
        public static string Normalize(string phase) {
            // Calm and Goofy share the value "idle", so all three spellings compare equal after
            // this.
            return phase == "calm" || phase == "goofy" ? Idle : phase;
        }

        /// <summary>Legacy name kept for old call sites.</summary>
        public static bool IsGoofy(string phase) { return IsCalm(phase); }

        /// <summary>True for the serious phases: launch, ascent, reentry, descent.</summary>
        public static bool IsSerious(string phase) {
            return phase == Launch || phase == Ascent || phase == Reentry || phase == Descent;
        }

        /// <summary>True for the idle phases.</summary>
        public static bool IsCalm(string phase) {
            return IsIdle(phase);
        }

        /// <summary>True for prelaunch, orbit, coast and landed.</summary>
        public static bool IsIdle(string phase) {
            return phase == Prelaunch || phase == Orbit || phase == Coast || phase == Landed;
        }

        /// <summary>True when an authored row's phase may play in the current phase.</summary>
        public static bool Matches(string rowPhase, string current) {
            rowPhase = Normalize(rowPhase);
            current = Normalize(current);
            // An empty or "any" row plays everywhere, even when the current phase is unset.
            if (string.IsNullOrEmpty(rowPhase) || rowPhase == Any) return true;
            if (string.IsNullOrEmpty(current)) return false;
            if (rowPhase == Serious) return IsSerious(current);
            // The idle group means prelaunch, orbit, coast or landed. The literal "idle" phase
            // itself never matches it, because IsIdle does not list it.
            if (rowPhase == Idle) return IsIdle(current);
            return rowPhase == current;
        }

        /// <summary>Stock KSP body names this schema translates exactly.</summary>
        public static readonly string[] StockBodies = new string[] {
            "kerbol", "moho", "eve", "gilly", "kerbin", "mun", "minmus",
            "duna", "ike", "dres", "jool", "laythe", "vall", "tylo",
            "bop", "pol", "eeloo"
        };

        /// <summary>Normalizes a game body name to this schema's textual key.</summary>
        public static string BodyKey(string bodyName) {
            if (string.IsNullOrEmpty(bodyName)) return GenericBody;
            string key = bodyName.Trim().ToLowerInvariant();
            // "sun" is treated as an alias of kerbol.
            if (key == "sun") key = "kerbol";
            for (int i = 0; i < StockBodies.Length; i++) {
                if (StockBodies[i] == key) return key;
            }
            return GenericBody;
        }
    }
}
