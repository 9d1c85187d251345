/*
 * Turns probe flight state into strings and numbers used to choose probe lines. Topic picks a
 * situation from EC and flags, and Mood maps that topic to a mood. StressCause passes through
 * known cause names. StressValues builds "x_" readings from a FlightSample, and StressReadingFresh
 * compares two such dictionaries for one cause. Personality maps a core key. Every method is
 * static, and the class keeps no state.
 */
using System;
using System.Collections.Generic;

namespace Veldalix
{
    /// <summary>Probe context: the topic, mood, cause and personality that pick a probe mood
    /// folder and match a phrase's rules. Pure arithmetic over a FlightSample.</summary>
    public static class ProbeContext
    {
        /// <summary>The situation topic. Priority recovery > power > spin > node > biome > orbit.</summary>
        public static string Topic(double ec, bool recovering, bool node, bool spinning, bool landed, bool hasBiome)
        {
            // Recovery needs more than 25 EC. Example: recovering with ec 20 is not recovery, and
            // not power because 20 is at least 15, so it falls through to spin and the checks
            // after it.
            if (recovering && ec > 25d) return "recovery";
            // Below TopicShortEc, power wins even over a spinning probe.
            if (ec < TopicShortEc) return "power";
            if (spinning) return "spin";
            if (node) return "node";
            if (landed && hasBiome) return "biome";
            return "orbit";
        }

        /// <summary>The mood for a situation topic. A repeat chatter is "bored".</summary>
        public static string Mood(string topic)
        {
            switch (topic)
            {
                case "power": return "sleepy";
                case "spin": return "scared";
                case "node": case "biome": return "curious";
                // Topic never returns "repeat", so this case only applies when that string is
                // passed in.
                case "repeat": return "bored";
                default: return "proud";
            }
        }

        /// <summary>The stress cause a peak crossing gave, or "any" for anything else.</summary>
        public static string StressCause(string cause)
        {
            switch (cause)
            {
                case "q": case "spin": case "heat": case "gforce":
                case "fuel": case "ground": case "plasma":
                // plasma, impulse and engine_out pass through here, but StressReadingFresh has no
                // reading for them and always treats them as fresh.
                case "impulse": case "engine_out": return cause;
                default: return "any";
            }
        }

        public static Dictionary<string, double> StressValues(
            FlightSample sample, float stress, bool panic)
        {
            Dictionary<string, double> values = new Dictionary<string, double>();
            // x_panic and x_stress are always set, even when the sample is not valid.
            values["x_panic"] = panic ? 1d : 0d;
            values["x_stress"] = DcMath.Clamp01(stress) * 100f;
            if (!sample.valid)
                return values;

            Add(values, "x_q_kpa", sample.qKPa);
            // Treating omega as radians per second, this converts to rpm: 2π rad/s gives 60 rpm.
            Add(values, "x_spin_rpm", sample.omega * 60d / (2d * Math.PI));
            Add(values, "x_heat_pct", sample.heatRatio * 100d);
            Add(values, "x_load_g", sample.g);
            Add(values, "x_height_m", sample.h);
            // Vertical speed is negated so that descent is positive; a climbing vessel reads 0.
            Add(values, "x_descent_ms", Math.Max(0d, -sample.vs));
            Add(values, "x_fuel_pct", sample.fuelFrac * 100d);
            return values;
        }

        static void Add(Dictionary<string, double> values, string key, double value)
        {
            // A NaN or infinite value leaves its key out entirely. A negative value is stored as
            // 0.
            if (Double.IsNaN(value) || Double.IsInfinity(value))
                return;
            values[key] = Math.Max(0d, value);
        }

        public static bool StressReadingFresh(
            IDictionary<string, double> before, IDictionary<string, double> after, string cause)
        {
            string key;
            switch (cause)
            {
                case "q": key = "x_q_kpa"; break;
                case "spin": key = "x_spin_rpm"; break;
                case "heat": key = "x_heat_pct"; break;
                case "gforce": key = "x_load_g"; break;
                case "fuel": key = "x_fuel_pct"; break;
                case "ground": key = "x_height_m"; break;
                default: return true;
            }
            double old, now;
            // A reading is fresh when there was no earlier value. Otherwise the later value must
            // exist and lie within the larger of 1 and 35% of the old value. Example: old 40 kPa
            // gives a limit of 14, so 50 is fresh and 60 is not.
            return !before.TryGetValue(key, out old)
                || (after.TryGetValue(key, out now)
                    && Math.Abs(old - now) <= Math.Max(1d, Math.Abs(old) * 0.35d));
        }

        /// <summary>The personality rows can match, by probe core.</summary>
        public static string Personality(string core)
        {
            switch (core)
            {
                case ProbeCores.Okto: return "precision";
                case ProbeCores.Stayputnik: case ProbeCores.Qbe: return "brave";
                case ProbeCores.RoveMate: return "rover";
                case ProbeCores.Mk2Drone: return "confident";
                default: return "neutral";
            }
        }

        /// <summary>
        /// Uses the same units as the ec argument to Topic.
        /// </summary>
        const double TopicShortEc = 15;
    }
}
