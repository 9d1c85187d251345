// Stand-in for the game's CommNet: nodes with antenna power, a network that links nodes in range and
// finds a path home, and the vessel's connection. Links are direct (no multi-hop search); strength
// falls off with distance over the range sqrt(power_a * power_b).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CommNet
{
    public class Occluder { public Vector3d position; public double radius; }

    public struct CommNodeAntenna { public double power; }

    public class CommNode
    {
        public Transform transform;
        public CommNetwork Net;
        public Vector3d precisePosition;
        public double distanceOffset;
        public CommNodeAntenna antennaTransmit, antennaRelay;
        public bool isHome;
        public Occluder occluder;
        public Func<CommNode, double> OnLinkCreateSignalModifier;
        public CommNode() { }
        public CommNode(Transform t) { transform = t; }
        public double GetSignalStrengthMultiplier(CommNode other) { return OnLinkCreateSignalModifier != null ? OnLinkCreateSignalModifier(other) : 1.0; }
    }

    public class CommLink { public CommNode a, b; public double signalStrength; }
    public class CommPath : List<CommLink> { public double signalStrength; }

    public class CommNetwork
    {
        readonly List<CommNode> nodes = new List<CommNode>();
        public List<CommLink> Links = new List<CommLink>();
        public int Count { get { return nodes.Count; } }
        public CommNode this[int i] { get { return nodes[i]; } }
        public void Add(CommNode n) { nodes.Add(n); n.Net = this; }

        protected virtual bool TryConnect(CommNode a, CommNode b, double distance, bool aCanRelay, bool bCanRelay, bool bothRelay)
        {
            double pa = a.antennaTransmit.power + (aCanRelay ? a.antennaRelay.power : 0), pb = b.antennaTransmit.power + (bCanRelay ? b.antennaRelay.power : 0);
            double range = Math.Sqrt(pa * pb);
            if (range <= 0 || distance >= range) return false;
            double x = 1 - distance / range, s = (3 - 2 * x) * x * x;
            s *= b.GetSignalStrengthMultiplier(a);
            Links.Add(new CommLink { a = a, b = b, signalStrength = s });
            return s > 0;
        }

        bool TestOcclusion(Vector3d aPos, Occluder a, Vector3d bPos, Occluder b, double distance)
        {
            foreach (Occluder o in new[] { a, b })
            {
                if (o == null) continue;
                Vector3d d = bPos - aPos, f = o.position - aPos;
                double t = Math.Max(0, Math.Min(1, Vector3d.Dot(f, d) / Math.Max(1e-9, Vector3d.Dot(d, d))));
                if ((aPos + d * t - o.position).magnitude < o.radius) return false;
            }
            return true;
        }

        /// <summary>A path home: the best direct link from node to a home node in range.</summary>
        public bool FindHome(CommNode start, CommPath path)
        {
            path.Clear(); path.signalStrength = 0;
            if (start.isHome) { path.signalStrength = 1; return true; }
            foreach (CommNode h in nodes)
            {
                if (!h.isHome || h == start) continue;
                double dist = (start.precisePosition - h.precisePosition).magnitude + start.distanceOffset + h.distanceOffset;
                int before = Links.Count;
                if (!TestOcclusion(start.precisePosition, start.occluder, h.precisePosition, h.occluder, dist) || !TryConnect(start, h, dist, true, true, true)) continue;
                CommLink l = Links[Links.Count - 1];
                Links.RemoveRange(before, Links.Count - before);
                if (l.signalStrength > path.signalStrength) { path.Clear(); path.Add(l); path.signalStrength = l.signalStrength; }
            }
            return path.Count > 0;
        }
    }

    public class CommNetVessel
    {
        public CommNode Comm;
        public bool InPlasma;
        public bool IsConnected { get { var p = new CommPath(); return Comm != null && Comm.Net != null && Comm.Net.FindHome(Comm, p); } }
        public double SignalStrength { get { var p = new CommPath(); return Comm != null && Comm.Net != null && Comm.Net.FindHome(Comm, p) ? p.signalStrength : 0; } }
    }
}
