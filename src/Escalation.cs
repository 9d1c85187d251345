using System;

namespace Veldalix
{
    /// <summary>How a scene's pressure compounds: the level bumps by one up to a cap and decays
    /// exponentially toward zero</summary>
    public class Escalation
    {
        public float Level { get; private set; }

        /// <summary>
        /// Each bump adds one level; the cap also pulls a higher level straight down to it.
        /// </summary>
        public void Bump(float cap) { Level = Math.Min(cap, Level + 1f); }

        public void Decay(float dt, float tau)
        {
            if (dt <= 0f) return;
            // A non-positive time constant clears pressure at once.
            if (tau <= 0f) { Level = 0f; return; }
            Level *= (float)Math.Exp(-dt / tau);
        }

        /// <summary>
        /// Extra offset for the current level, limited to cap; level 2.5 with step 0.1 gives 0.25.
        /// </summary>
        public float Offset(float step, float cap)
        {
            float off = Level * step;
            return Math.Min(cap, off);
        }
    }
}
