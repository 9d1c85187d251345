using System;

namespace Veldalix
{
    /// <summary>
    /// Placeholder names are matched exactly and case-sensitively by ordinal comparison.
    /// </summary>
    public static class Slots
    {
        // ---------- Placeholder registry ----------

        /// Every numeric placeholder the game can supply.
        public static readonly string[] Numbers =
        {
            "alt_km", "climb_ms", "pe_km", "ap_km", "speed", "fuel", "day",
            "sci", "funds", "inc_deg", "period_min", "t_ap_min", "t_pe_min", "ec",
            "mono", "parts", "crew", "node_dv", "node_min", "funds_total", "sci_total",
            "rep", "contracts", "dist_m", "close_ms", "height_m", "vspeed_ms",
            "at_home", "flight_no", "missions", "stars", "visits", "landings", "in_warp",
            "node_h", "soi_h", "sci_left", "sci_first", "con_sci", "con_rep", "sunrises",
            "eva_mins", "ship_m", "jet", "on_eva", "pair_m", "link", "apart", "a_eva", "b_eva",
            "has_solar", "has_rcs", "has_legs", "is_tourist",
            "temp_c", "press_kpa", "grav_g", "sci_flight", "exp_runs", "exp_count", "data_sent",
            "resource_pct", "splashed", "eva_thrusting", "eva_grounded", "sci_new", "sci_sit"
        };

        /// Every text placeholder the game can supply.
        public static readonly string[] Names =
        {
            "here", "vessel", "body", "exp", "target", "next", "biome", "flag", "my_ship",
            "their_ship", "device", "contract", "exp_list", "probe", "resource", "home"
        };

        /// Who a subject names: another vessel's crew, yourself, or the kerbal you are flying.
        public static readonly string[] Persons =
        {
            "other", "self", "kerbal"
        };

        /// Placeholders read from the flight scene.
        public static readonly string[] Flight =
        {
            "day", "here", "vessel", "alt_km", "probe"
        };

        public static bool IsNumber(string name)
        {
            // Linear scan. A null name matches nothing and returns false.
            return Array.IndexOf(Numbers, name) >= 0;
        }

        public static bool IsName(string name)
        {
            return Array.IndexOf(Names, name) >= 0;
        }

        public static bool IsPerson(string name)
        {
            return Array.IndexOf(Persons, name) >= 0;
        }

        public static bool IsFlight(string name)
        {
            // Flight names are also listed in Numbers or Names: "day" and "alt_km" are numbers;
            // "here", "vessel" and "probe" are names.
            return Array.IndexOf(Flight, name) >= 0;
        }

        /// A numeric placeholder that is not a flight variable.
        public static bool IsRuntimeNumber(string name)
        {
            // Example: "speed" is a runtime number; "alt_km" is not, because it is a flight
            // variable.
            return IsNumber(name) && !IsFlight(name);
        }

        // The mod slot: "x_" followed by lowercase ASCII letters, digits and underscores.
        public static bool IsModSlot(string name)
        {
            // Requires at least one character after "x_", so "x_" alone is rejected. Upper case is
            // rejected, "x_a1" is accepted.
            if (name == null || name.Length < 3 || !name.StartsWith("x_", StringComparison.Ordinal))
                return false;
            for (int i = 2; i < name.Length; i++)
            {
                char ch = name[i];
                if (!((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_'))
                    return false;
            }
            return true;
        }

        public static bool IsReserved(string name)
        {
            // IsFlight is not checked, since every flight name is already a number or a name.
            return IsNumber(name) || IsName(name) || IsPerson(name) || IsModSlot(name);
        }

        /// Numeric placeholders shown with decimals: those carrying a unit suffix, plus a
        /// few science and resource values.
        public static bool HasDecimals(string key)
        {
            // Matches by suffix, so any new key ending in "_km", "_ms" and so on gets decimals
            // automatically. "eva_mins" does not match "_min". A null key throws.
            return key.EndsWith("_km", StringComparison.Ordinal) || key.EndsWith("_min", StringComparison.Ordinal)
                || key.EndsWith("_h", StringComparison.Ordinal) || key.EndsWith("_deg", StringComparison.Ordinal)
                || key.EndsWith("_ms", StringComparison.Ordinal) || key.EndsWith("_kpa", StringComparison.Ordinal)
                || key.EndsWith("_g", StringComparison.Ordinal) || key == "sci" || key == "sci_left"
                || key == "con_sci" || key == "sci_flight" || key == "resource_pct";
        }
    }
}
