using System;

namespace Veldalix
{
    // Pure decision table: an override wins, then a readable CommNet link, then RemoteTech,
    // then the distance falloff, or nothing at all.
    //
    // Two rules baked in here:
    //  1. signalStrength == 0 is a LEGITIMATE dead link, never "missing".
    //  2. Never count "sources". CommNet AND RemoteTech can both report the same link, and
    //     adding them would fabricate a redundant signal. Pick one, take the best of it,
    //     clamped to [0,1].
    public static class SignalMath
    {
        // 1 inside fullKm, 0 beyond zeroKm, linear in between.
        public static double FromDistance(double km, double fullKm, double zeroKm)
        {
            // A NaN distance scores as no signal. Without this line every comparison below would
            // be false and NaN would reach the caller.
            if (double.IsNaN(km)) return 0;
            if (km <= fullKm) return 1;
            // A zero or inverted band (zeroKm <= fullKm) acts as a hard cutoff at fullKm. It also
            // keeps the division below from dividing by zero or flipping sign.
            if (km >= zeroKm || zeroKm <= fullKm) return 0;
            // Example: fullKm 100, zeroKm 300 and km 200 give (300 - 200) / 200 = 0.5.
            return (zeroKm - km) / (zeroKm - fullKm);
        }

        // Body occlusion: does segment VESSEL->target pass within bodyRadius of the body's
        // centre. Vectors are body-relative (x,y,z).
        public static bool Occluded(double[] vesselRel, double[] targetRel, double bodyRadius)
        {
            // Malformed vectors count as a clear line of sight.
            if (vesselRel == null || targetRel == null || vesselRel.Length < 3 || targetRel.Length < 3)
                return false;

            double dx = targetRel[0] - vesselRel[0], dy = targetRel[1] - vesselRel[1], dz = targetRel[2] - vesselRel[2];
            double len2 = dx * dx + dy * dy + dz * dz;
            double t = 0;
            // A zero-length segment leaves t at 0, so only the vessel's own position is tested.
            if (len2 > 0)
            {
                // t is the fraction along the segment of the point closest to the body centre, the
                // origin. It is clamped to [0,1] so endpoints lying beyond the body are not judged
                // by the infinite line.
                t = -(vesselRel[0] * dx + vesselRel[1] * dy + vesselRel[2] * dz) / len2;
                if (t < 0) t = 0;
                else if (t > 1) t = 1;
            }
            double cx = vesselRel[0] + t * dx, cy = vesselRel[1] + t * dy, cz = vesselRel[2] + t * dz;
            // The test is strict, so a closest point exactly at bodyRadius does not occlude.
            return Math.Sqrt(cx * cx + cy * cy + cz * cz) < bodyRadius;
        }

        /// <summary>
        /// Distance is offered only while CommNet is enabled. With CommNet off and no RemoteTech
        /// the result is None.
        /// </summary>
        public static SignalSource Choose(bool overrideActive, bool commNetOn, bool commNetOk, bool rtOk, bool distanceOk)
        {
            if (overrideActive) return SignalSource.Override;
            if (commNetOn && commNetOk) return SignalSource.CommNet;
            if (rtOk) return SignalSource.RemoteTech;
            if (commNetOn && distanceOk) return SignalSource.Distance;
            return SignalSource.None;
        }

        // Relay: the better of the own link and the relaying ship's link, the latter
        // weakened linearly with the distance between the two, clamped to [0,1].
        public static double RelaySignal(double own, double ship, double km, double fullKm, double zeroKm)
        {
            if (double.IsNaN(own) || own < 0) own = 0;
            if (double.IsNaN(ship) || ship < 0) ship = 0;
            // Example: ship 0.8 at the middle of a 1..3 km band gives 0.8 * 0.5 = 0.4. An own link
            // of 0.3 then yields 0.4.
            double range = Math.Min(1, ship) * FromDistance(km, fullKm, zeroKm);
            return Math.Min(1, Math.Max(own, range));
        }

        public static bool RelayConnected(bool own, bool ship, double km, double fullKm, double zeroKm)
        {
            // && binds tighter than ||. The own link alone is enough, and the ship's link counts
            // only while the distance score is above 0.
            return own || ship && FromDistance(km, fullKm, zeroKm) > 0;
        }

        public static double StaticLevel(double signal, double maxStatic)
        {
            if (double.IsNaN(signal)) signal = 0;
            if (signal < 0) signal = 0;
            if (signal > 1) signal = 1;
            // Example: signal 0.25 and maxStatic 0.6 give 0.45. Out-of-range and NaN signals are
            // pinned first, so the result stays within [0, maxStatic].
            return maxStatic * (1 - signal);
        }
    }
}
