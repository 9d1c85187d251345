using System;
using System.Reflection;
using CommNet;

namespace Veldalix
{
    // The suit radio route: does an uncrewed ship with a crewed-command part and electric charge
    // reach home by radio? The method is CommNet's own: occlusion checked first through the network's
    // TestOcclusion, then one simulated radio link between copies of the two nodes on a throwaway
    // CommNetwork, so the game's network is never handed the temporary nodes. A relay target's
    // path strength to home is applied on top; the best strength over all targets is returned.
    public static class EvaRadioLink
    {
        /// <summary>
        /// A non-public member found by reflection. When it is not found, the route reports no
        /// reach at all.
        /// </summary>
        static readonly MethodInfo testOcclusion = typeof(CommNetwork).GetMethod(
            "TestOcclusion", BindingFlags.Instance | BindingFlags.NonPublic);

        // A throwaway network for one radio link between two copied nodes.
        sealed class RadioPair : CommNetwork
        {
            public bool ConnectRadio(CommNode from, CommNode to, double distance)
            {
                // The relay flags are per side. Relay-to-relay is passed only when both ends have
                // relay power.
                bool dr = from.antennaRelay.power > 0.0;
                bool hr = to.antennaRelay.power > 0.0;
                return TryConnect(from, to, distance, dr, hr, dr && hr);
            }
        }

        public static bool TryRead(Vessel ship, out double strength)
        {
            strength = 0;
            // Only uncrewed ships take this route.
            if (ship == null || ship.GetCrewCount() > 0) return false; // crewed ships are not this route
            if (ship.Connection == null || ship.Connection.InPlasma) return false;

            bool commCrew = false; // a command part that needs crew
            foreach (Part p in ship.parts)
            {
                ModuleCommand c = p != null ? p.FindModuleImplementing<ModuleCommand>() : null;
                if (c != null && c.minimumCrew > 0) { commCrew = true; break; }
            }
            if (!commCrew) return false;

            PartResourceDefinition def = PartResourceLibrary.Instance.GetDefinition("ElectricCharge");
            if (def == null) return false;
            double amount, cap;
            ship.GetConnectedResourceTotals(def.id, out amount, out cap, true);
            if (amount <= 0 || double.IsNaN(amount)) return false;

            CommNode origin = ship.Connection.Comm; // the suit radio sits at the ship's own node
            if (origin == null || origin.Net == null) return false;
            if (origin.antennaTransmit.power + origin.antennaRelay.power <= 0) return false; // no antenna power

            CommNetwork net = origin.Net;
            if (testOcclusion == null) return false;
            for (int i = 0; i < net.Count; i++)
            {
                CommNode target = net[i];
                if (target == null || ReferenceEquals(target, origin))
                    continue;
                if (!target.isHome && target.antennaRelay.power <= 0) continue; // home or a relay only

                double factor = 1.0;
                if (!target.isHome)
                {
                    CommPath path = new CommPath();
                    if (!net.FindHome(target, path)) continue; // no path to home, no radio reach
                    factor = path.signalStrength;
                }
                if (factor <= 0) continue;

                // Antenna distance offsets are added to the plain distance, and the sum is floored
                // at zero.
                double dist = System.Math.Max(0, (origin.precisePosition - target.precisePosition).magnitude
                    + origin.distanceOffset + target.distanceOffset);
                if (!(bool)testOcclusion.Invoke(net, new object[] {
                    origin.precisePosition, origin.occluder, target.precisePosition,
                    target.occluder, dist }))
                    continue;

                RadioPair pair = new RadioPair();
                CommNode a = Copy(origin);
                CommNode b = Copy(target);
                // The copy asks the real target about the real origin, so the link gets the live
                // signal multiplier.
                b.OnLinkCreateSignalModifier = delegate(CommNode other) { return target.GetSignalStrengthMultiplier(origin); };
                pair.Add(a);
                pair.Add(b);
                if (!pair.ConnectRadio(a, b, System.Math.Max(1e-7, dist)) || pair.Links.Count == 0) continue;

                // Example: a 0.8 link to a relay whose path home is 0.5 gives 0.4. A home node
                // uses factor 1.
                double s = pair.Links[0].signalStrength * factor;
                strength = System.Math.Max(strength, s);
            }
            // True only when some target gave a positive strength. Strength keeps the best of all
            // targets.
            return strength > 0 && !double.IsNaN(strength);
        }

        // A throwaway twin of a real node: same state ConnectRadio reads (position,
        // distance offset, antennas, home flag), no override fields carried over.
        static CommNode Copy(CommNode source)
        {
            return new CommNode(source.transform)
            {
                precisePosition = source.precisePosition,
                distanceOffset = source.distanceOffset,
                antennaTransmit = source.antennaTransmit,
                antennaRelay = source.antennaRelay,
                isHome = source.isHome
            };
        }
    }
}
