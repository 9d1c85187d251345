using System;
using System.Collections.Generic;

namespace Veldalix
{
    /// <summary>Time-weighted spread of a stream over the last window seconds. Each sample counts
    /// for how long it was current rather than by count, so a fast framerate does not outweigh a
    /// calm stretch with more reads; the oldest sample is aged out only once the retained span still
    /// covers the window, keeping about window seconds of data</summary>
    public class RollingStat
    {
        private struct Sample { public float X; public float Dt; }

        private readonly float window;
        private readonly List<Sample> samples = new List<Sample>();
        private float total;

        public RollingStat(float window) { this.window = Math.Max(0f, window); }

        public void Add(float x, float dt)
        {
            // Zero-length or NaN samples carry no weight and are dropped.
            if (dt <= 0f || float.IsNaN(x)) return;
            samples.Add(new Sample { X = x, Dt = dt });
            total += dt;
            // Removes the oldest only while what remains still covers the window, and always keeps
            // the newest sample.
            while (samples.Count > 1 && total - samples[0].Dt >= window)
            {
                total -= samples[0].Dt;
                samples.RemoveAt(0);
            }
        }

        /// <summary>Time-weighted population standard deviation over the retained window, zero while
        /// empty</summary>
        public float StdDev
        {
            get
            {
                if (samples.Count == 0 || total <= 0f) return 0f;
                double mean = 0;
                // Weighted mean: each value counts for the seconds it was current.
                foreach (Sample s in samples) mean += s.X * s.Dt;
                mean /= total;
                double acc = 0;
                foreach (Sample s in samples)
                {
                    double d = s.X - mean;
                    acc += s.Dt * d * d;
                }
                acc /= total;
                // Guards against tiny negative variance from rounding before the root.
                return (float)Math.Sqrt(Math.Max(0.0, acc));
            }
        }
    }
}
