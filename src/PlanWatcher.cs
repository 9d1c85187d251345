/*
 * Polls a vessel's maneuver nodes and turns them into two flags. The caller drives Update with
 * elapsed time, and the nodes are read at most every half second. burnDue rises when a node worth
 * more than 0.5 m/s is less than burnWarnSec away and has not been warned yet. planDue rises once
 * the node signature from PacingRules.PlanSignature has changed and then held still for two
 * seconds, at most once per planRateSec. This class clears burnDue itself when no burn is near,
 * but clears planDue only in Reset.
 */
using System.Collections.Generic;

namespace Veldalix
{
    /// <summary>Per-vessel maneuver-plan watcher: reads the patched-conic solver's nodes,
    /// summarizes a signature, and says a plan is due once it has settled.</summary>
    public class PlanWatcher
    {
        /// <summary>Advances the clock every call and reads the vessel's nodes every half
        /// second; raises burnDue ahead of a burn and planDue once a changed plan has held
        /// still for two seconds.</summary>
        public void Update(float dt, Vessel v, Tuning tu)
        {
            clock += dt;
            pollLeft -= dt;
            // pollLeft starts at zero, so the first call polls at once. After that nodes are read
            // every 0.5 s of summed dt, while clock still advances on every call.
            if (pollLeft > 0f) return;
            pollLeft = 0.5f;
            List<ManeuverNode> nodes = null;
            // Any exception while reaching the solver counts as having no nodes.
            try
            {
                if (v != null && v.patchedConicSolver != null) nodes = v.patchedConicSolver.maneuverNodes;
            }
            catch (System.Exception) { nodes = null; }
            int n = nodes == null ? 0 : nodes.Count;
            nodeCount = n;
            // A null node leaves 0 in both arrays at its index, so it still counts toward the
            // signature.
            double[] ut = new double[n];
            double[] dv = new double[n];
            double now = 0d;
            // If universal time cannot be read, now stays 0 and each node's UT is taken as its
            // time to burn.
            try { now = Planetarium.GetUniversalTime(); } catch (System.Exception) { }
            nextBurnIn = -1d;
            for (int i = 0; i < n; i++)
            {
                ManeuverNode nd = nodes[i];
                if (nd == null) continue;
                ut[i] = nd.UT;
                dv[i] = nd.DeltaV.magnitude;
                double dt2 = nd.UT - now;
                if (dt2 > 0d && (nextBurnIn < 0d || dt2 < nextBurnIn)) nextBurnIn = dt2;
                // The key is the node's UT rounded to whole seconds, so a node is warned once. A
                // node moved onto another rounded second gets a new key and can warn again.
                long key = (long)System.Math.Round(nd.UT);
                // Example with burnWarnSec 60: a node 45 s ahead with 12.3 m/s, not yet warned and
                // with no warning in the last 60 s of clock, fires. The same burnWarnSec also
                // serves as the cooldown between warnings.
                if (dt2 > 0d && dt2 < tu.burnWarnSec && dv[i] > 0.5 && !warned.Contains(key)
                    && clock - lastBurnWarn >= tu.burnWarnSec)
                {
                    warned.Add(key);
                    lastBurnWarn = clock;
                    burnDue = true;
                    Log.Info("Maneuver burn in " + dt2.ToString("0") + " s, " + dv[i].ToString("0.0") + " m/s");
                }
            }
            // burnDue drops once no future node lies inside the warning window, for example after
            // the burn time passes.
            if (burnDue && (nextBurnIn < 0d || nextBurnIn > tu.burnWarnSec)) burnDue = false;
            string sig = PacingRules.PlanSignature(n, ut, dv);
            // The first poll only records the signature, so a plan that already exists at start
            // never raises planDue.
            if (lastSig == null) { lastSig = sig; return; }
            if (sig != lastSig)
            {
                lastSig = sig;
                // Deleting every node changes the signature but leaves pending false, so clearing
                // a plan never raises planDue.
                pending = n > 0;
                stableSince = clock;
                return;
            }
            // Each signature change restarts stableSince. Because polls are 0.5 s apart, settling
            // takes two to two and a half seconds.
            if (!pending || clock - stableSince < 2f) return;
            pending = false;
            // pending is cleared before the rate check, so a plan that settles inside planRateSec
            // is dropped, not deferred.
            if (clock - lastPlanChatter < tu.planRateSec) return;
            lastPlanChatter = clock;
            planDue = true;
            Log.Info("Maneuver plan changed (" + n + " node(s)), pre-planning exchange due");
        }

        /// <summary>Drops the signature, the warned set and the due flags.</summary>
        public void Reset()
        {
            lastSig = null;
            pending = false;
            warned.Clear();
            planDue = burnDue = false;
            nodeCount = 0;
            nextBurnIn = -1d;
        }

        public bool planDue, burnDue;
        public int nodeCount;
        public double nextBurnIn = -1;

        float pollLeft;
        string lastSig;
        /// <summary>
        /// Starting at -1e9 lets the first burn warning and the first plan chatter pass their rate
        /// checks.
        /// </summary>
        float clock, lastPlanChatter = -1e9f, lastBurnWarn = -1e9f, stableSince;
        bool pending;
        readonly HashSet<long> warned = new HashSet<long>();
    }
}
