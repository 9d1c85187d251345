using System;
using System.Collections.Generic;

namespace Veldalix
{
    /// <summary>Pacing: when a line may start, and how many may at once</summary>
    public class TokenBucket
    {
        private readonly float capacity;
        private readonly float perMinute;
        private float tokens;
        private float last;
        private bool started;

        /// <summary>
        /// Negative settings are floored at zero; the bucket starts full, so a burst of capacity
        /// lines may start at once.
        /// </summary>
        public TokenBucket(float capacity, float perMinute)
        {
            this.capacity = Math.Max(0f, capacity);
            this.perMinute = Math.Max(0f, perMinute);
            tokens = this.capacity;
        }

        public bool TryTake(float now)
        {
            // The first call only sets the clock and grants no refill, so the starting capacity is
            // the whole first burst.
            if (!started) { started = true; last = now; }
            float elapsed = now - last;
            // A clock that runs backwards neither refills nor moves last, so refill resumes only
            // once time passes the old stamp.
            if (elapsed > 0f)
            {
                // Refill is in tokens per minute; 3 per minute over 10 s adds 0.5.
                tokens = Math.Min(capacity, tokens + elapsed * perMinute / 60f);
                last = now;
            }
            if (tokens >= 1f) { tokens -= 1f; return true; }
            return false;
        }
    }

    /// <summary>Last-use stamps: a key is ready again once cd seconds have passed since its
    /// stamp, and a key never stamped is always ready</summary>
    public class Cooldowns
    {
        private readonly Dictionary<string, float> stamps = new Dictionary<string, float>();

        public bool Ready(string key, float now, float cd)
        {
            float at;
            // The gap is inclusive: exactly cd seconds after the stamp is ready.
            return !stamps.TryGetValue(key, out at) || (now - at) >= cd;
        }

        public void Stamp(string key, float now) { stamps[key] = now; }

        public void Clear() { stamps.Clear(); }
    }
}
