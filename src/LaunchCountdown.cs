using System;
using UnityEngine;

namespace Veldalix
{
    /// <summary>
    /// Pacing of the spoken countdown: a lead-in, then one step per interval,
    /// ten numbers and then liftoff.
    ///
    /// The lead-in is a beat, not an event: the click is already the signal,
    /// and pausing before the first number would just make someone press the
    /// button twice because they heard nothing.
    /// </summary>
    public class LaunchCountdown
    {
        /// numeric steps, ten down to one
        public const int Numbers = 10;
        /// the final step, and the point of auto stage
        public const int Liftoff = 11;
        /// the abort clip key
        public const string AbortKey = "countdown_abort";

        public readonly float leadIn;
        public readonly float step;

        private float left;

        /// <summary>
        /// With the defaults, "one" or "ten" falls at 0.6 s and liftoff at 10.6 s.
        /// </summary>
        public LaunchCountdown(float leadIn = 0.6f, float step = 1f)
        {
            // A negative lead-in becomes 0, so the first step comes on the first Update.
            this.leadIn = Math.Max(0f, leadIn);
            // Steps are at least 0.2 s apart, so the eleven steps always take 2 s or more.
            this.step = Math.Max(0.2f, step);
        }

        public bool Running { get; private set; }
        public int Said { get; private set; }

        public void Start()
        {
            Running = true;
            Said = 0;
            left = leadIn;
        }

        public void Abort()
        {
            Running = false;
        }

        /// returns the step to speak this frame, 0 when there is none. the
        /// count stops by itself once it reaches liftoff
        public int Update(float dt)
        {
            if (!Running)
            {
                return 0;
            }
            if (dt > 0f)
            {
                // Zero or negative dt leaves the timer alone.
                left -= dt;
            }
            if (left > 0f)
            {
                return 0;
            }
            Said++;
            // Adding the step instead of resetting carries any overshoot forward, so the cadence
            // does not drift with frame time. A long frame still speaks only one step per call.
            left += step;
            if (Said >= Liftoff)
            {
                // Clamped, so Said never reads past Liftoff.
                Said = Liftoff;
                Running = false;
            }
            return Said;
        }

        /// the clip key for a step, honouring the count direction. a key that
        /// does not resolve is the player's problem, this is only the key
        public static string ClipKey(int stepNo, bool down)
        {
            // up counts "one" first, down counts "ten" first. liftoff is not a
            // number so it reads the same either way
            if (down && stepNo >= 1 && stepNo <= Numbers)
            {
                // For example, counting down, step 1 maps to 10 and step 10 maps to 1.
                stepNo = Liftoff - stepNo;
            }
            return ClipKey(stepNo);
        }

        public static string ClipKey(int stepNo)
        {
            if (stepNo == Liftoff)
            {
                return "countdown_liftoff";
            }
            if (stepNo < 1 || stepNo > Numbers)
            {
                // Gives null for 0, negatives and anything past Liftoff.
                return null;
            }
            // two digits, so a sorted list of the pack is also a count order
            return "countdown_" + stepNo.ToString("00");
        }

        /// the recording for a countdown key, in the male voice
        public static string AudioUrl(string key)
        {
            return "Veldalix/Sounds/countdown/" + key + "_m";
        }
    }
}
