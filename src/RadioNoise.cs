/*
 * Converts volume settings into noise gains: Gain scales a clamped volume so DefaultVolume maps to
 * 1, and FromLegacy merges an old volume and amount pair into one 0..1 volume.
 */
using System;
using UnityEngine;

namespace Veldalix
{
    public static class RadioNoise
    {
        public const float DefaultVolume = 0.5f;

        public const float CrewBed = 0.42426407f;

        public const float ControlBed = 0.21213204f;

        public static float Gain(float volume)
        {
            return MixMath.ClampVolume(volume) / DefaultVolume;
        }

        public static float FromLegacy(float volume, float amount)
        {
            volume = DcMath.Clamp01(DcMath.Finite(volume));
            amount = DcMath.Clamp01(DcMath.Finite(amount));
            // Example: volume 0.8 and amount 0.125 give 0.8 * √0.25 = 0.4.
            return DcMath.Clamp01(volume * (float)Math.Sqrt(amount / DefaultVolume));
        }

        public static float ControlLevel(float baseline, float signalStatic, float weakVolume)
        {
            return DcMath.Clamp01(baseline + ControlBed + signalStatic * weakVolume);
        }
    }
}
