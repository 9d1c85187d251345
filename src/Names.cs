namespace Veldalix {
    using System;
    using KSP.Localization;

    /// <summary>How KSP names the things on a vessel - and the name a line uses for the world.</summary>
    public static class Names
    {
        /// A body's name as used in a sentence, formatted for the active language.
        public static string OfBody(CelestialBody b)
        {
            if (b == null) return null;
            try
            {
                // Used to tell the body title helper whether the active language is English.
                bool en = Localizer.CurrentLanguage == "en-us";
                CelestialBody home = FlightGlobals.GetHomeBody();
                // The home body's English title is checked so a home other than Kerbin is treated
                // differently.
                bool kerbinHome = home != null
                    && RuntimeLines.BodyTitle(home.bodyName, BodyDisplay(home), en, false) == "Kerbin";
                return RuntimeLines.BodyTitle(b.bodyName, BodyDisplay(b), en, kerbinHome);
            }
            catch (Exception) { return b.bodyName; }
        }

        public static string OfHome() { try { return OfBody(FlightGlobals.GetHomeBody()); } catch (Exception) { return null; } }
        static string BodyDisplay(CelestialBody b) { return string.IsNullOrEmpty(b.bodyDisplayName) ? null : Localize(b.bodyDisplayName); }

        /// The vessel's localized name; "none" for no vessel, "?" when the name cannot be read.
        public static string Of(Vessel v)
        {
            if (v == null) return "none";
            try { return Localize(v.vesselName); } catch (Exception) { return "?"; }
        }

        /// KSP tags starting with '#' are formatted through the Localizer; anything else passes through.
        public static string Localize(string s)
        {
            // Empty or null input gives "?", never an empty string.
            if (string.IsNullOrEmpty(s)) return "?";
            if (s[0] != '#') return s;
            try
            {
                string formatted = Localizer.Format(s);
                // An empty result from the Localizer falls back to the raw tag.
                return string.IsNullOrEmpty(formatted) ? s : formatted;
            }
            catch (Exception) { return s; }
        }
    }
}
