using System;

namespace Veldalix {
    /// <summary>
    /// Fuel resource math: the canonical resource indices, the engine groups, and
    /// the fill fractions.
    /// </summary>
    public static class FuelMath {
        public const int LF = 0;
        public const int OX = 1;
        public const int SOLID = 2;
        public const int MONO = 3;
        public const int XENON = 4;
        public const int Count = 5;

        /// <summary>Canonical resource names, indexed by the constants above.</summary>
        public static readonly string[] Names = new string[] {
            "LiquidFuel", "Oxidizer", "SolidFuel", "MonoPropellant", "XenonGas",
        };

        /// <summary>
        /// Resource groups that burn together: liquid fuel with oxidizer; every other
        /// resource on its own.
        /// </summary>
        private static readonly int[][] Groups = new int[][] {
            new int[] { LF, OX },
            new int[] { SOLID },
            new int[] { MONO },
            new int[] { XENON },
        };

        /// <summary>Amount over max clamped to 0..1; 1 when there is no max.</summary>
        public static double EvaFraction(double amount, double max) {
            // A max of 0, below 0 or NaN reads as full, so a kerbal without that resource never
            // reads as empty.
            if (!(max > 0.0)) return 1.0;
            double f = DcMath.Finite(amount / max);
            return f < 0.0 ? 0.0 : (f > 1.0 ? 1.0 : f);
        }

        /// <summary>
        /// The fill left, 0..1: each counted group reads at its lowest member's fill,
        /// and the result is the fullest group; 1 when no group counts. Amount and max
        /// run parallel to the indices.
        /// </summary>
        public static double Fraction(double[] amount, double[] max, bool[] usedByEngine, bool haveEngineInfo) {
            double worst = -1.0;
            for (int g = 0; g < Groups.Length; g++) {
                double lo = 2.0;
                bool any = false;
                for (int k = 0; k < Groups[g].Length; k++) {
                    int ix = Groups[g][k];
                    // Arrays shorter than the index list skip the missing resources instead of
                    // throwing.
                    if (ix >= amount.Length || ix >= max.Length) continue;
                    if (!(max[ix] > 0.0)) continue;
                    // Without engine data count liquid fuel, oxidizer and solid fuel;
                    // with it, only resources some engine uses.
                    bool used = haveEngineInfo ? ix < usedByEngine.Length && usedByEngine[ix] : ix == LF || ix == OX || ix == SOLID;
                    if (!used) continue;
                    // Solid fuel at rounding-dust level is skipped.
                    if (ix == SOLID && amount[ix] <= Math.Max(0.001, max[ix] * 1e-4)) continue;
                    double f = DcMath.Finite(amount[ix] / max[ix]);
                    if (f < 0.0) f = 0.0;
                    // A group's fill is its scarcest member. Liquid fuel at 0.8 with oxidizer at
                    // 0.3 reads as 0.3.
                    if (f < lo) lo = f;
                    any = true;
                }
                // The fullest group wins, so any stage that can still burn keeps the reading up.
                if (any && lo > worst) worst = lo;
            }
            // No counted group leaves worst at -1, which reads as full; fills above 1 are capped.
            if (worst < 0.0) return 1.0;
            return worst > 1.0 ? 1.0 : worst;
        }
    }
}
