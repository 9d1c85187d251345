/*
 * A three-state hysteresis over the EC fraction. Update moves Awake to Drowsy or Asleep as EC
 * falls. Drowsy and Asleep return only to Awake, and only once EC rises above drowsyFrac plus
 * margin. The three-argument overload uses ProbeCores.WakeMargin and no forced sleep.
 */
namespace Veldalix
{
    /// <summary>Band-only Kerbalism probe EC state, used for awake, drowsy and sleep lines and blips.</summary>
    public enum ProbeSleepState
    {
        Awake = 0,

        /// <summary>EC below drowsyLevel, at or above probeShutdown.</summary>
        Drowsy = 1,

        /// <summary>EC below probeShutdown, which is what stops the real core.</summary>
        Asleep = 2
    }

    public class ProbeSleep
    {
        public ProbeSleepState State = ProbeSleepState.Awake;
        public bool Asleep { get { return State == ProbeSleepState.Asleep; } }
        public bool Drowsy { get { return State == ProbeSleepState.Drowsy; } }
        public void Reset() { State = ProbeSleepState.Awake; }

        public ProbeSleepState Update(double ecFrac, float drowsyFrac, float sleepFrac, float margin, bool forceAsleep)
        {
            // NaN counts as full, so an unknown reading never makes a probe sleep.
            if (double.IsNaN(ecFrac)) ecFrac = 1d;
            // The sleep threshold is capped at the drowsy threshold.
            if (sleepFrac > drowsyFrac) sleepFrac = drowsyFrac;
            if (margin < 0f) margin = 0f;
            // Example with drowsy 0.2 and margin 0.05: a drowsy probe at 0.22 stays drowsy and
            // wakes above 0.25. An asleep probe at 0.22 also stays asleep.
            double wake = drowsyFrac + margin;
            // Forced sleep sets the state before any threshold is checked.
            if (forceAsleep) { State = ProbeSleepState.Asleep; return State; }
            switch (State) {
                case ProbeSleepState.Awake:
                    // Awake can drop straight to Asleep without passing through Drowsy.
                    if (ecFrac < sleepFrac) State = ProbeSleepState.Asleep;
                    else if (ecFrac < drowsyFrac) State = ProbeSleepState.Drowsy;
                    break;
                case ProbeSleepState.Drowsy:
                    if (ecFrac < sleepFrac) State = ProbeSleepState.Asleep;
                    else if (ecFrac > wake) State = ProbeSleepState.Awake;
                    break;
                default:
                    // Asleep never returns to Drowsy; it stays asleep until EC passes the wake
                    // level.
                    if (ecFrac > wake) State = ProbeSleepState.Awake;
                    break;
            }
            return State;
        }

        public ProbeSleepState Update(double ecFrac, float drowsyFrac, float sleepFrac) { return Update(ecFrac, drowsyFrac, sleepFrac, ProbeCores.WakeMargin, false); }
    }
}
