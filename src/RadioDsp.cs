/*
 * Processes an interleaved float buffer of up to eight channels in place as a radio voice. Helmet
 * gets a three-tap echo and resonant peak, other voices mix in an interpolated ambience loop, then
 * eight cascaded biquads shape the band, and a linked compressor, soft saturation, a final
 * low-pass, gain and a soft clamp follow. Each Process call compares voice, rate and channel count
 * with the last one: a change clears all state, while weakness or cutoff changes only rebuild
 * coefficients through Configure. Filter, delay and envelope state carry across calls, so one
 * instance serves one continuous stream.
 */
using System;

namespace Veldalix
{
    // One managed stream: helmet resonator, voice processing, ambience, compressor, gain,
    // static-weighted final clamp.
    public sealed class RadioDsp
    {
        /// <summary>
        /// Applied in index order to every sample: a peak, three high-passes, three low-passes and
        /// a second peak.
        /// </summary>
        private readonly Filter[] band = new Filter[8];
        private readonly Filter helmet = new Filter();
        private readonly Filter output = new Filter();

        private const int DelayFrames = 4096;
        /// <summary>
        /// Ring of past input frames for the Helmet echo, laid out as frame * 8 + channel so each
        /// channel keeps its own history; delayAt is the current frame's slot.
        /// </summary>
        private readonly float[] delay = new float[DelayFrames * 8];
        private int delayAt;
        private int tap1, tap2, tap3;

        /// <summary>
        /// lastRate starts at 0, below the 8000 Hz floor Process enforces, so the first Process
        /// call always counts as a fresh start.
        /// </summary>
        private RadioVoice lastVoice;
        private float lastRate, lastWeak = -1f, lastCutoff = -1f;
        private int lastChannels;
        private double envelope;
        private double ambienceAt;
        private int frame;
        private double heldGain = 1;

        // Envelope, threshold, ratio, makeup, drive, attack, release (times already scaled).
        private double attack, release, threshold, ratio, makeup, drive;
        private float weak;

        public RadioDsp()
        {
            for (var i = 0; i < band.Length; i++) band[i] = new Filter();
        }

        /// <summary>
        /// Most negative gain reduction in dB over the last Process call; never above 0, since it
        /// starts at 0 and only takes minimums.
        /// </summary>
        public float ReductionDb { get; private set; }

        /// <summary>
        /// Leaves the configuration, weak and the ambience read position untouched; only state that
        /// shapes future samples is cleared.
        /// </summary>
        public void Reset()
        {
            for (var i = 0; i < band.Length; i++) band[i].Reset();
            helmet.Reset();
            output.Reset();
            Array.Clear(delay, 0, delay.Length);
            envelope = 0;
            heldGain = 1;
            frame = delayAt = 0;
            ReductionDb = 0;
        }

        private static float Unit(float x)
        {
            return float.IsNaN(x) ? 0f : Math.Max(0f, Math.Min(1f, x));
        }

        /// <summary>
        /// Rebuilds coefficients without clearing filter state, so the stream continues with the
        /// new shape. For Control, weakness narrows the band: at weak 0.5 the high-passes sit at
        /// 350 Hz and the low-passes at 2750 Hz; other voices use 320 Hz and the caller's cutoff
        /// capped at 3000 Hz.
        /// </summary>
        private void Configure(RadioVoice voice, float rate, float lowPass)
        {
            var control = voice == RadioVoice.Control;
            var high = control ? 300 + 100 * weak : 320;
            var low = control ? 3000 - 500 * weak : Math.Min(3000, lowPass);
            band[0].Peak(control ? 250 : 1800, control ? 2 : 3, control ? 1 : 1.2, rate);
            band[1].Pass(high, rate, true);
            band[2].Pass(high, rate, true);
            band[3].Pass(high, rate, true);
            band[4].Pass(low, rate, false);
            band[5].Pass(low, rate, false);
            band[6].Pass(control ? 3200 - 500 * weak : Math.Min(3200, lowPass + 200), rate, false);
            band[7].Peak(control ? 2200 - 400 * weak : 500, control ? 2 + weak : -3, control ? 1 + 0.2 * weak : 1, rate);
            helmet.Peak(750, 5, 3, rate);
            output.Pass(control ? 3400 - 500 * weak : Math.Min(3400, lowPass + 400), rate, false);
            threshold = control ? -26f - 4f * weak : -28;
            ratio = control ? 6f + 4f * weak : 8;
            makeup = MixMath.DbToLin(control ? 10f + 4 * weak : 12);
            drive = MixMath.DbToLin(control ? 3f + 3 * weak : 1);
            // One-pole coefficients from time constants in seconds: at 48000 Hz the non-Control
            // attack of 0.002 s spans 96 samples, giving 1 - exp(-1/96), about 0.0104.
            attack = 1 - Math.Exp(-1 / ((control ? 0.003 - 0.001 * weak : 0.002) * rate));
            release = 1 - Math.Exp(-1 / ((control ? 0.15 - 0.04 * weak : 0.09) * rate));
            // Echo taps at 2.5, 5.5 and 9 ms, at least one frame: 120, 264 and 432 frames at 48000
            // Hz.
            tap1 = Math.Min(4095, Math.Max(1, (int)(rate * 2.5 / 1000)));
            tap2 = Math.Min(4095, Math.Max(1, (int)(rate * 5.5 / 1000)));
            tap3 = Math.Min(4095, Math.Max(1, (int)(rate * 9 / 1000)));
            lastVoice = voice;
            lastRate = rate;
            lastWeak = weak;
            lastCutoff = lowPass;
        }

        /// <summary>
        /// Adding DelayFrames before the modulo keeps the read index non-negative; the dry sample
        /// is stored only after the three taps are read, and every channel of a frame shares the
        /// slot because delayAt advances once per frame in Process.
        /// </summary>
        private double Helmet(double x, int ch)
        {
            var a = (delayAt - tap1 + DelayFrames) % DelayFrames * 8 + ch;
            var b = (delayAt - tap2 + DelayFrames) % DelayFrames * 8 + ch;
            var c = (delayAt - tap3 + DelayFrames) % DelayFrames * 8 + ch;
            var y = 0.56 * x + 0.7 * (0.35 * delay[a] + 0.22 * delay[b] + 0.12 * delay[c]);
            delay[delayAt * 8 + ch] = (float)x;
            return helmet.Step(y, ch);
        }

        // The last defence: transparent below 0.8, bounded above.
        private static float Limit(double x)
        {
            var y = Math.Abs(x);
            // Example: 1.0 becomes 0.8 + 0.2 * tanh(1), about 0.952; large inputs approach 1.
            if (y <= 0.8) return (float)x;
            var v = 0.8 + 0.2 * Math.Tanh((y - 0.8) / 0.2);
            return (float)(x < 0 ? -v : v);
        }

        public void Process(float[] data, int channels, float rate, RadioVoice voice,
                            float signalWeakness, float lowPass, bool compress, float gain,
                            float[] ambience, int ambienceRate, float grit = 0,
                            float pickupGain = 1)
        {
            // Returns with the buffer untouched when the layout is invalid or the voice is Off.
            if (data == null || channels < 1 || channels > 8 || data.Length % channels != 0
                || voice == RadioVoice.Off) return;
            if (float.IsNaN(rate) || float.IsInfinity(rate) || rate < 8000) rate = 48000;
            if (float.IsNaN(lowPass) || float.IsInfinity(lowPass) || lowPass < 100) lowPass = 3000;
            if (float.IsNaN(gain) || float.IsInfinity(gain)) gain = 1;
            gain = Math.Max(0, Math.Min(16, gain));

            var target = voice == RadioVoice.Control ? Unit(signalWeakness) : 0;
            // A change of voice, rate or channel count restarts the stream: state is cleared and
            // weakness jumps to its target instead of gliding.
            var first = voice != lastVoice || rate != lastRate || channels != lastChannels;
            if (first)
            {
                Reset();
                weak = target;
            }
            else
            {
                // Otherwise weakness glides with a 0.15 s time constant scaled by buffer length:
                // 1024 stereo frames at 48000 Hz move it 1 - exp(-2048/14400), about 13% of the
                // remaining distance.
                weak += (target - weak) * (float)(1 - Math.Exp(-data.Length / (double)(channels * rate * 0.15)));
            }
            // Small drifts below these thresholds reuse the existing coefficients.
            if (first || Math.Abs(weak - lastWeak) > 0.001f || Math.Abs(lowPass - lastCutoff) > 1)
                Configure(voice, rate, lowPass);
            lastChannels = channels;

            // A loop needs at least two samples and a positive rate; step resamples it, so a 24000
            // Hz loop at 48000 Hz advances half a sample per frame.
            var ambient = ambience != null && ambience.Length > 1 && ambienceRate > 0
                          && voice != RadioVoice.Helmet;
            var step = ambient ? ambienceRate / (double)rate : 0;
            var drv = drive * MixMath.DbToLin((voice == RadioVoice.Control ? 6f : 3f) * Unit(grit));
            var static_ = MixMath.DbToLin(voice == RadioVoice.Control ? 3.3f + 4.74f * weak : 4f);
            float worst = 0;

            for (var i = 0; i < data.Length; i += channels)
            {
                double room = 0;
                if (ambient)
                {
                    // The position wraps before use and interpolates linearly, the last sample
                    // pairing with the first; one value feeds every channel of the frame.
                    ambienceAt %= ambience.Length;
                    var a = (int)ambienceAt;
                    var b = (a + 1) % ambience.Length;
                    room = (ambience[a] + (ambience[b] - ambience[a]) * (ambienceAt - a));
                    room *= voice == RadioVoice.Headset ? 0.0316228 : 0.2511886;
                    room *= Unit(pickupGain);
                    ambienceAt += step;
                }
                double dry = 0;
                // dry ends as the loudest filtered channel, so one compressor gain applies to all
                // channels.
                for (var ch = 0; ch < channels; ch++)
                {
                    double y = data[i + ch];
                    if (double.IsNaN(y) || double.IsInfinity(y)) y = 0;
                    if (voice == RadioVoice.Helmet) y = Helmet(y, ch);
                    y += room;
                    for (var b = 0; b < band.Length; b++) y = band[b].Step(y, ch);
                    data[i + ch] = (float)y;
                    dry = Math.Max(dry, Math.Abs(y));
                }
                var squared = dry * dry;
                envelope += (squared > envelope ? attack : release) * (squared - envelope);
                // frame persists across calls, so gain updates land on every sixteenth frame of
                // the stream and hold in between; makeup applies only with compression on.
                if ((frame++ & 15) == 0)
                {
                    var reduction = compress
                        ? MixMath.CompressorGainDb(MixMath.LinToDb((float)Math.Sqrt(envelope)),
                                                   (float)threshold, (float)ratio)
                        : 0;
                    worst = Math.Min(worst, (float)reduction);
                    heldGain = compress ? MixMath.DbToLin((float)reduction) * makeup : 1;
                }
                for (var ch = 0; ch < channels; ch++)
                {
                    var y = data[i + ch] * (compress ? heldGain : 1);
                    // Dividing by drv afterwards keeps small signals near unity while loud ones
                    // bend; for Control, weakness blends tanh toward an arctangent scaled by 2/π
                    // so both tend to ±1.
                    y = voice == RadioVoice.Control
                        ? (1 - weak) * Math.Tanh(y * drv) + weak * (2 / Math.PI) * Math.Atan(y * drv)
                        : Math.Tanh(y * drv);
                    y = output.Step(y / drv, ch);
                    data[i + ch] = Limit(y * gain * static_);
                }
                delayAt = (delayAt + 1) % DelayFrames;
            }
            ReductionDb = worst;
        }

        private sealed class Filter
        {
            private double b0 = 1, b1, b2, a1, a2;
            private readonly double[] z1 = new double[8];
            private readonly double[] z2 = new double[8];

            public void Pass(double hz, double rate, bool high)
            {
                // Butterworth high- or low-pass biquad with Q of 1/√2; the frequency is capped at
                // 0.45 of the rate to stay below Nyquist.
                var w = 2 * Math.PI * Math.Min(hz, rate * 0.45) / rate;
                var cos = Math.Cos(w);
                var alpha = Math.Sin(w) / Math.Sqrt(2);
                var a0 = 1 + alpha;
                b0 = (high ? 1 + cos : 1 - cos) * 0.5 / a0;
                b1 = (high ? -(1 + cos) : 1 - cos) / a0;
                b2 = b0;
                a1 = -2 * cos / a0;
                a2 = (1 - alpha) / a0;
            }

            public void Peak(double hz, double db, double q, double rate)
            {
                // amp is the square root of the linear gain, so db sets the boost at hz directly
                // and q sets the width.
                var amp = Math.Pow(10, db / 40);
                var w = 2 * Math.PI * Math.Min(hz, rate * 0.45) / rate;
                var cos = Math.Cos(w);
                var alpha = Math.Sin(w) / (2 * q);
                var a0 = 1 + alpha / amp;
                b0 = (1 + alpha * amp) / a0;
                b1 = -2 * cos / a0;
                b2 = (1 - alpha * amp) / a0;
                a1 = -2 * cos / a0;
                a2 = (1 - alpha / amp) / a0;
            }

            // Transposed direct form II. Denormals are flushed so silence does not slow.
            public double Step(double x, int ch)
            {
                var y = b0 * x + z1[ch];
                z1[ch] = b1 * x - a1 * y + z2[ch];
                z2[ch] = b2 * x - a2 * y;
                if (Math.Abs(z1[ch]) < 1e-20) z1[ch] = 0;
                if (Math.Abs(z2[ch]) < 1e-20) z2[ch] = 0;
                return y;
            }

            public void Reset()
            {
                Array.Clear(z1, 0, 8);
                Array.Clear(z2, 0, 8);
            }
        }
    }
}
