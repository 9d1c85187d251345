/*
 * Samples are stamped with an internal clock that only Add advances; Add drops expired samples
 * from the front, and Max scans whatever remains.
 */
using System;
using System.Collections.Generic;

namespace Veldalix
{
    /// <summary>Largest value seen over the last window seconds, zero while empty. The newest
    /// sample is always kept</summary>
    public class RecentMax
    {
        private readonly float window;
        private float clock;
        private readonly List<float> xs = new List<float>();
        private readonly List<float> ts = new List<float>();

        public RecentMax(float window) { this.window = Math.Max(0f, window); }

        public void Add(float x, float dt)
        {
            // The clock advances before the NaN check, so a skipped NaN sample still moves time
            // forward.
            if (dt > 0f) clock += dt;
            if (float.IsNaN(x)) return;
            xs.Add(x);
            ts.Add(clock);
            // With window 1 and stamps 0, 0.6 and 1.2, adding at 1.2 drops the sample stamped 0
            // (age 1.2) and keeps the one stamped 0.6 (age 0.6).
            while (ts.Count > 1 && clock - ts[0] > window)
            {
                ts.RemoveAt(0);
                xs.RemoveAt(0);
            }
        }

        public float Max
        {
            get
            {
                // Starting from zero means Max never reports below zero, even if every sample is
                // negative.
                float max = 0f;
                for (int i = 0; i < xs.Count; i++)
                    if (xs[i] > max) max = xs[i];
                return max;
            }
        }

        public void Clear()
        {
            xs.Clear();
            ts.Clear();
        }
    }
}
