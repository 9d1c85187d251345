/*
 * Holds three fixed radio profiles of band limits, distortion and clip names, and picks one from a
 * forced setting or from where the player is.
 */
namespace Veldalix
{
    public class RadioProfile
    {
        public RadioContext Context;

        public string Name;

        public float HighPassHz;
        public float LowPassHz;
        public float Distortion;    // 0..1

        public string OpenClip;
        public string CloseClip;
        public string BedClip;
        /// <summary>
        /// Gain for BedClip; only the Eva profile sets either.
        /// </summary>
        public float BedGain;
    }

    public static class RadioProfiles
    {
        /// <summary>
        /// Shared instances: every caller of Get receives the same object, so changing a field
        /// changes it for all.
        /// </summary>
        private static readonly RadioProfile Ship = new RadioProfile
        {
            Context = RadioContext.Ship,
            Name = "Ship",
            HighPassHz = 300, LowPassHz = 3600, Distortion = 0.2f,
            OpenClip = "beeps/headset_open",
            CloseClip = "beeps/headset_close"
        };

        private static readonly RadioProfile Station = new RadioProfile
        {
            Context = RadioContext.Station,
            Name = "Station",
            HighPassHz = 350, LowPassHz = 2800, Distortion = 0.3f,
            OpenClip = "beeps/click_desk",
            CloseClip = "beeps/click_desk"
        };

        private static readonly RadioProfile Eva = new RadioProfile
        {
            Context = RadioContext.Eva,
            Name = "Eva",
            HighPassHz = 400, LowPassHz = 2600, Distortion = 0.25f,
            OpenClip = "beeps/headset_open",
            CloseClip = "beeps/headset_close",
            BedClip = "sfx/breath_loop",
            BedGain = 0.6f
        };

        public static RadioProfile Get(RadioContext context)
        {
            // Any context other than Station and Eva, including Ship, returns the Ship profile.
            switch (context)
            {
                case RadioContext.Station: return Station;
                case RadioContext.Eva: return Eva;
                default: return Ship;
            }
        }

        // "station", "eva" and "ship" force a profile; anything else looks at where the player is.
        public static RadioProfile Select(bool station, bool eva, string forced)
        {
            // Null counts as automatic; trimming and lowercasing let " EVA " force Eva.
            var f = forced == null ? "auto" : forced.Trim().ToLowerInvariant();
            if (f == "station") return Get(RadioContext.Station);
            if (f == "eva") return Get(RadioContext.Eva);
            if (f == "ship") return Get(RadioContext.Ship);

            // When both flags are true, Station wins over Eva.
            if (station) return Get(RadioContext.Station);
            if (eva) return Get(RadioContext.Eva);
            return Get(RadioContext.Ship);
        }
    }
}
