/*
 * Tracks a landing as a small state machine, Idle, Descent, Touchdown and Done, which Update
 * advances on its own clock. A touchdown is accepted only during Descent and at least debounce
 * seconds after the previous accepted one. The Touchdown phase settles into Done once that time
 * has passed.
 */
using System;

namespace Veldalix
{
    public class DescentSequence
    {
        public DescentSequence(float debounce = 6f)
        {
            // A negative debounce is clamped to zero, so the Touchdown phase moves to Done in the
            // same Update.
            this.debounce = Math.Max(0f, debounce);
            Phase = DescentPhase.Idle;
        }

        public bool BlipsActive { get { return Phase == DescentPhase.Descent; } }

        public bool Touchdown(float now)
        {
            if (Phase != DescentPhase.Descent) return false;
            if (now - lastTouchdown < debounce) return false;
            lastTouchdown = now;
            Phase = DescentPhase.Touchdown;
            return true;
        }

        public DescentPhase Update(float dt, bool descending, float h, float vs,
            bool landed)
        {
            if (dt > 0f) clock += dt;
            LastHeight = h; LastVs = vs; JustAccepted = false;
            // Landing during Descent always ends it; a rejected touchdown still enters Touchdown
            // but keeps the older lastTouchdown. Example with debounce 6: a touchdown accepted at
            // 100 becomes Done at the first Update with a clock of 106 or later.
            if (landed && Phase == DescentPhase.Descent)
            {
                if (Touchdown(clock)) JustAccepted = true;
                else Phase = DescentPhase.Touchdown;
            }
            switch (Phase)
            {
            case DescentPhase.Idle:
                if (descending) Phase = DescentPhase.Descent;
                break;
            case DescentPhase.Descent:
                if (!descending && !landed) Phase = DescentPhase.Idle;
                break;
            case DescentPhase.Touchdown:
                if (clock - lastTouchdown >= debounce) Phase = DescentPhase.Done;
                else if (descending && !landed) Phase = DescentPhase.Descent;
                break;
            case DescentPhase.Done:
                if (descending && !landed) Phase = DescentPhase.Descent;
                break;
            }
            return Phase;
        }
        public DescentPhase Phase { get; private set; }
        public float LastHeight { get; private set; }
        public float LastVs { get; private set; }
        /// <summary>Touchdown accepted by the latest <see cref="Update"/> and nothing before it.</summary>
        public bool JustAccepted { get; private set; }

        readonly float debounce;
        float clock;
        /// <summary>
        /// Negative infinity makes the first touchdown pass the debounce check.
        /// </summary>
        float lastTouchdown = float.NegativeInfinity;
    }
}
