namespace Veldalix
{
    // Paces the beeps of a data transmission: one at once, then one per gap,
    // up to max per burst.
    public class DataBeeps
    {
        bool busy;
        float since;
        int count;

        public void Reset()
        {
            busy = false;
            since = 0f;
            count = 0;
        }

        /// <summary>
        /// True when a beep is due this call.
        /// `first` is true only on the opening beep of a burst.
        /// </summary>
        public bool Update(float dt, bool sending, float gap, int max, out bool first)
        {
            first = false;
            if (float.IsNaN(dt) || dt < 0f) dt = 0f;
            // Stopping the send ends the burst; the next send starts fresh with an immediate beep.
            if (!sending)
            {
                busy = false;
                return false;
            }
            if (!busy)
            {
                busy = true;
                since = 0f;
                count = 1;
                first = true;
                return true;
            }
            // dt is added before the max check, so time keeps building after the burst is spent,
            // but no beep fires once count reaches max.
            since += dt;
            // A max of 1 or less allows only the opening beep.
            if (count >= max || since < gap) return false;
            // since restarts at zero instead of carrying the overshoot, so large dt steps do not
            // produce catch-up beeps.
            since = 0f;
            count++;
            return true;
        }
    }
}
