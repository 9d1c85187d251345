/*
 * Unity audio filter that multiplies each sample by gain and soft-clips magnitudes above 0.8 with
 * tanh, so output stays under 1.0. Gains of 1.001 or less leave the audio untouched.
 */
using System;
using UnityEngine;

namespace Veldalix {
    public class GainDsp : MonoBehaviour {
        public volatile float gain = 1.0f;

        private void OnAudioFilterRead(float[] data, int channels) {
            float g = gain;
            if (data == null || g <= 1.001f) {
                return;
            }

            for (int i = 0; i < data.Length; i++) {
                float x = data[i] * g;

                float ax = x < 0 ? -x : x;
                if (ax > 0.8f) {
                    float sh = 0.8f + 0.2f * (float)Math.Tanh((ax - 0.8f) / 0.2f);
                    x = x < 0 ? -sh : sh;
                }

                data[i] = x;
            }
        }
    }
}
