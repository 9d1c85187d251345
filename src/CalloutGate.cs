using System;
using UnityEngine;

namespace Veldalix
{
    // Cooldown gates and parachute tracking for the callouts.
    /// <summary>
    /// Drogue versus main naming, shared so every caller classifies the same chute
    /// the same way.
    /// </summary>
    public static class ChuteNames
    {
        /// <summary>
        /// True when the part name or title contains "drogue", ignoring case.
        /// </summary>
        public static bool IsDrogue(string name, string title)
        {
            return (name != null && name.IndexOf("drogue", StringComparison.OrdinalIgnoreCase) >= 0)
                || (title != null && title.IndexOf("drogue", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    public class CalloutGate
    {
        public float lastCallout = -999f;
        public float lastChuteSemi = -999f;
        public float lastChuteFull = -999f;

        /// <summary>
        /// Records the time only on success, so a refused attempt does not extend the cooldown.
        /// </summary>
        public bool TryShared(float now, float cooldown)
        {
            if (now - lastCallout < cooldown) return false;
            lastCallout = now;
            return true;
        }

        /// <summary>
        /// Read only shared callout gap, no side effects.
        /// </summary>
        public bool SharedReady(float now, float cooldown)
        {
            return now - lastCallout >= cooldown;
        }

        /// <summary>
        /// Decides the chute callout: semi deployment first, then full deployment unless
        /// it follows a semi callout too closely. Each group has its own cooldown, and
        /// the shared callout gap must also allow it.
        /// </summary>
        public ChuteCallout OnChutes(float now, int semiTransitions, int fullTransitions,
            float groupCooldown, float fullMinGap, float sharedCooldown)
        {
            // Semi is checked first; in a frame with both kinds, full is left for a later frame.
            if (semiTransitions > 0 && now - lastChuteSemi >= groupCooldown)
            {
                // The group time is stamped before the shared gate, so a shared refusal still
                // takes this group's cooldown.
                lastChuteSemi = now;
                return TryShared(now, sharedCooldown) ? ChuteCallout.Semi : ChuteCallout.None;
            }
            else if (fullTransitions > 0 && now - lastChuteFull >= groupCooldown)
            {
                lastChuteFull = now;
                // A full deployment within fullMinGap of a semi one stays silent, but its cooldown
                // is still used.
                if (now - lastChuteSemi <= fullMinGap)
                {
                    return ChuteCallout.None;
                }
                return TryShared(now, sharedCooldown) ? ChuteCallout.Full : ChuteCallout.None;
            }
            return ChuteCallout.None;
        }
    }

    /// <summary>
    /// Tracks the parachute modules of one vessel. The list is rebuilt when marked
    /// dirty or when the tracked vessel changes; a rebuild only takes a baseline and
    /// counts no transitions.
    /// </summary>
    public class ChuteTracker
    {
        private Vessel vessel;
        private readonly System.Collections.Generic.List<ModuleParachute> chutes =
            new System.Collections.Generic.List<ModuleParachute>();
        private readonly System.Collections.Generic.List<ModuleParachute.deploymentStates>
            states = new System.Collections.Generic.List<ModuleParachute.deploymentStates>();
        public bool dirty = true;

        public int Count { get { return chutes.Count; } }

        private void Rebuild(Vessel v)
        {
            chutes.Clear();
            states.Clear();
            vessel = v;
            dirty = false;
            if (v == null || v.parts == null)
            {
                return;
            }
            for (int i = 0; i < v.parts.Count; i++)
            {
                Part p = v.parts[i];
                if (p == null || p.Modules == null)
                {
                    continue;
                }
                for (int m = 0; m < p.Modules.Count; m++)
                {
                    ModuleParachute chute = p.Modules[m] as ModuleParachute;
                    if (chute == null)
                    {
                        continue;
                    }
                    chutes.Add(chute);
                    states.Add(chute.deploymentState);
                }
            }
        }

        /// <summary>
        /// Counts state transitions into semi or full deployment over a stable baseline,
        /// classifying drogue chutes into the separate drogue count so callers can keep
        /// them out of the semi/full parachute callout while still seeing them.
        /// </summary>
        public void Poll(Vessel v, out int semi, out int full, out int drogue)
        {
            semi = 0;
            full = 0;
            drogue = 0;
            // A rebuild frame returns zero counts, so chutes already deployed at baseline never
            // count as new.
            if (dirty || !ReferenceEquals(v, vessel))
            {
                Rebuild(v);
                return;
            }
            for (int i = 0; i < chutes.Count; i++)
            {
                ModuleParachute chute = chutes[i];
                // Destroyed modules are skipped instead of ending the poll; the list keeps them
                // until the next rebuild.
                if (chute == null)
                {
                    continue;
                }
                ModuleParachute.deploymentStates now = chute.deploymentState;
                ModuleParachute.deploymentStates was = states[i];
                if (now == was)
                {
                    continue;
                }
                // The stored state is updated for every change, including ones that count nowhere,
                // such as a cut or repack.
                states[i] = now;
                string name = chute.part != null && chute.part.partInfo != null
                    ? chute.part.partInfo.name : null;
                string title = chute.part != null && chute.part.partInfo != null
                    ? chute.part.partInfo.title : null;
                bool isDrogue = ChuteNames.IsDrogue(name, title);
                if (now == ModuleParachute.deploymentStates.SEMIDEPLOYED)
                {
                    if (isDrogue)
                    {
                        drogue++;
                    }
                    else
                    {
                        semi++;
                    }
                }
                else if (now == ModuleParachute.deploymentStates.DEPLOYED && !isDrogue)
                {
                    full++;
                }
            }
        }
    }
}
