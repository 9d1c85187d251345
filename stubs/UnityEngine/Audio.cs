// Stand-in for Unity's audio: AudioClip (sample data), AudioSource (play state from Time), the built-in
// filters (which pass sound through unchanged here) and a small mixer that pulls each playing source
// through the OnAudioFilterRead of the behaviours on its GameObject, as the engine's audio thread does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded }
    public enum AudioClipLoadType { DecompressOnLoad }
    public enum AudioReverbPreset { Off = 0, User = 27 }

    public class AudioClip : Object
    {
        internal float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }
        public AudioDataLoadState loadState { get { return AudioDataLoadState.Loaded; } }
        public AudioClipLoadType loadType { get { return AudioClipLoadType.DecompressOnLoad; } }
        public bool LoadAudioData() { return true; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }
        public bool GetData(float[] buffer, int offsetSamples)
        {
            if (data.Length == 0) return false;
            for (int i = 0; i < buffer.Length; i++) buffer[i] = data[(offsetSamples * channels + i) % data.Length];
            return true;
        }
        public bool SetData(float[] buffer, int offsetSamples)
        {
            for (int i = 0; i < buffer.Length && offsetSamples * channels + i < data.Length; i++) data[offsetSamples * channels + i] = buffer[i];
            return true;
        }

        /// <summary>Reads a RIFF PCM (8/16/24/32-bit integer or 32-bit float) WAV file; null when it is not one.</summary>
        public static AudioClip FromWav(string name, byte[] b)
        {
            if (b.Length < 12 || b[0] != 'R' || b[8] != 'W') return null;
            int pos = 12, ch = 0, rate = 0, bits = 0, fmt = 0;
            while (pos + 8 <= b.Length)
            {
                int size = BitConverter.ToInt32(b, pos + 4);
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                if (id == "fmt ")
                {
                    fmt = BitConverter.ToInt16(b, pos + 8); ch = BitConverter.ToInt16(b, pos + 10);
                    rate = BitConverter.ToInt32(b, pos + 12); bits = BitConverter.ToInt16(b, pos + 22);
                }
                else if (id == "data" && ch > 0)
                {
                    int bytes = bits / 8, n = Math.Min(size, b.Length - pos - 8) / bytes;
                    var clip = Create(name, n / ch, ch, rate, false);
                    for (int i = 0; i < n; i++)
                    {
                        int o = pos + 8 + i * bytes;
                        clip.data[i] = fmt == 3 ? BitConverter.ToSingle(b, o)
                            : bits == 8 ? (b[o] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(b, o) / 32768f
                            : bits == 24 ? ((b[o] << 8 | b[o + 1] << 16 | b[o + 2] << 24) >> 8) / 8388608f
                            : BitConverter.ToInt32(b, o) / 2147483648f;
                    }
                    return clip;
                }
                pos += 8 + size + (size & 1);
            }
            return null;
        }
    }

    public class AudioBehaviour : Behaviour { }

    public class AudioSource : AudioBehaviour
    {
        public AudioClip clip { get; set; }
        float volumeValue = 1f;
        /// <summary>0 to 1, as the engine clamps it.</summary>
        public float volume { get { return volumeValue; } set { volumeValue = Math.Max(0f, Math.Min(1f, value)); } }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        /// <summary>
        /// The mixer keeps this but never reads it, so sources play flat, with no distance
        /// attenuation, panning or Doppler. In Unity, a spatialBlend above 0 makes the source 3D.
        /// </summary>
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        /// <summary>
        /// The mixer here never reads this and runs the OnAudioFilterRead behaviours of a source in
        /// any case, whereas in Unity this skips the filters on the source.
        /// </summary>
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool ignoreListenerPause { get; set; }

        internal bool playing, pausedState;
        internal double position;
        internal readonly List<KeyValuePair<AudioClip, double>> oneShots = new List<KeyValuePair<AudioClip, double>>();
        internal readonly List<float> oneShotVolumes = new List<float>();
        internal float[] lastBlock = new float[0];
        internal float mixedVolume = -1f;

        public bool isPlaying { get { return !destroyed && !pausedState && (playing || oneShots.Count > 0); } }
        public float time
        {
            get { return clip == null ? 0f : (float)(position / Math.Max(1, clip.frequency)); }
            set { position = clip == null ? 0 : value * clip.frequency; }
        }

        public void Play() { if (clip == null) return; playing = true; pausedState = false; position = 0; AudioMixer.Started(this, clip); }
        public void PlayOneShot(AudioClip c, float volumeScale)
        {
            if (c == null) return;
            oneShots.Add(new KeyValuePair<AudioClip, double>(c, 0));
            oneShotVolumes.Add(volumeScale);
            AudioMixer.Started(this, c);
        }
        public void Stop() { playing = false; pausedState = false; position = 0; oneShots.Clear(); oneShotVolumes.Clear(); }
        public void Pause() { pausedState = true; }
        public void UnPause() { pausedState = false; }

        /// <summary>The last block this source played, after its filters, as the engine returns it.</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            int ch = AudioMixer.Channels;
            for (int i = 0; i < samples.Length; i++)
            {
                int j = lastBlock.Length - (samples.Length - i) * ch + channel;
                samples[i] = j >= 0 && j < lastBlock.Length ? lastBlock[j] : 0f;
            }
        }
    }

    public class AudioListener : AudioBehaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public static class AudioSettings
    {
        /// <summary>
        /// Always 48000 here, whereas Unity reports the rate of the output device.
        /// </summary>
        public static int outputSampleRate { get { return AudioMixer.SampleRate; } }
    }

    // Unity's built-in filters: their settings are kept, the sound passes through unchanged.
    public class AudioLowPassFilter : AudioBehaviour { public float cutoffFrequency { get; set; } = 5000f; public float lowpassResonanceQ { get; set; } = 1f; }
    public class AudioHighPassFilter : AudioBehaviour { public float cutoffFrequency { get; set; } = 5000f; public float highpassResonanceQ { get; set; } = 1f; }
    public class AudioDistortionFilter : AudioBehaviour { public float distortionLevel { get; set; } = 0.5f; }
    public class AudioEchoFilter : AudioBehaviour
    {
        public float delay { get; set; } = 500f;
        public float decayRatio { get; set; } = 0.5f;
        public float wetMix { get; set; } = 1f;
        public float dryMix { get; set; } = 1f;
    }
    public class AudioReverbFilter : AudioBehaviour
    {
        public AudioReverbPreset reverbPreset { get; set; }
        public float dryLevel { get; set; }
        public float room { get; set; }
        public float roomHF { get; set; }
        public float decayTime { get; set; } = 1f;
        public float reflectionsLevel { get; set; }
        public float reverbLevel { get; set; }
    }

    /// <summary>The audio device: each frame it mixes every playing source into an interleaved stereo block.</summary>
    public static class AudioMixer
    {
        public const int SampleRate = 48000;
        public const int Channels = 2;
        /// <summary>Each clip a source starts (source, clip); the host prints them.</summary>
        public static Action<AudioSource, AudioClip> OnStart;
        /// <summary>When set, every mixed block is appended here.</summary>
        public static List<float> recording;

        // Each behaviour type's OnAudioFilterRead, or null.
        static readonly Dictionary<Type, MethodInfo> filters = new Dictionary<Type, MethodInfo>();

        internal static void Started(AudioSource s, AudioClip c) { if (OnStart != null) OnStart(s, c); }

        static AudioMixer() { EngineLoop.AfterFrame += Mix; }

        /// <summary>
        /// Runs on the calling thread after each frame's behaviours, not on a separate audio thread
        /// as in Unity, so OnAudioFilterRead here runs between frames rather than alongside them.
        /// </summary>
        static void Mix()
        {
            int frames = (int)Math.Round(Time.unscaledDeltaTime * SampleRate);
            var mix = new float[frames * Channels];
            foreach (AudioSource s in Object.FindObjectsOfType<AudioSource>())
            {
                var block = new float[frames * Channels];
                // A paused listener holds every source that does not ignore the pause.
                bool held = AudioListener.pause && !s.ignoreListenerPause;
                if (s.isPlaying && !held && s.gameObject.activeInHierarchy && s.enabled)
                {
                    if (s.playing && s.clip != null && !Read(s.clip, ref s.position, s.pitch, s.loop, block, 1f)) s.playing = false;
                    for (int i = 0; i < s.oneShots.Count; i++)
                    {
                        double p = s.oneShots[i].Value;
                        bool more = Read(s.oneShots[i].Key, ref p, s.pitch, false, block, s.oneShotVolumes[i]);
                        if (more) s.oneShots[i] = new KeyValuePair<AudioClip, double>(s.oneShots[i].Key, p);
                        else { s.oneShots.RemoveAt(i); s.oneShotVolumes.RemoveAt(i); i--; }
                    }
                    // Only the source's own GameObject is filtered. A behaviour with
                    // OnAudioFilterRead next to an AudioListener is never called here, whereas
                    // Unity runs it on the listener's mixed output.
                    foreach (Component c in s.gameObject.components.ToArray())
                    {
                        if (!(c is MonoBehaviour m) || !m.enabled || m.destroyed) continue;
                        MethodInfo f;
                        if (!filters.TryGetValue(m.GetType(), out f))
                            filters[m.GetType()] = f = m.GetType().GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (f == null) continue;
                        try { f.Invoke(m, new object[] { block, Channels }); }
                        catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
                    }
                    float v = s.mute ? 0f : s.volume * (s.ignoreListenerVolume ? 1f : AudioListener.volume);
                    // A volume change is ramped across the block, as the engine does, so it does not click.
                    float v0 = s.mixedVolume < 0f ? v : s.mixedVolume;
                    for (int i = 0; i < block.Length; i++) { block[i] *= v0 + (v - v0) * (i / Channels + 1) / frames; mix[i] += block[i]; }
                    s.mixedVolume = v;
                }
                else s.mixedVolume = -1f;
                s.lastBlock = block;
            }
            if (recording != null) recording.AddRange(mix);
        }

        // Adds the clip's samples from pos on (in clip samples), resampled to the output rate (linear
        // interpolation); false at its end.
        static bool Read(AudioClip clip, ref double pos, float pitch, bool loop, float[] block, float gain)
        {
            if (clip.samples == 0) return false;
            float[] buf = clip.data;
            double step = (double)clip.frequency / SampleRate * pitch;
            for (int f = 0; f < block.Length / Channels; f++)
            {
                if (pos >= clip.samples) { if (!loop) return false; pos -= clip.samples; }
                int i = (int)pos, j = i + 1 < clip.samples ? i + 1 : loop ? 0 : i;
                float w = (float)(pos - i);
                for (int c = 0; c < Channels; c++)
                {
                    int k = Math.Min(c, clip.channels - 1);
                    float a = buf[i * clip.channels + k], b = buf[j * clip.channels + k];
                    block[f * Channels + c] += (a + (b - a) * w) * gain;
                }
                pos += step;
            }
            return loop || pos < clip.samples;
        }

        /// <summary>Writes samples (interleaved stereo at SampleRate) as a 16-bit PCM WAV file.</summary>
        public static void WriteWav(string path, List<float> samples)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Count * 2); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)Channels); w.Write(SampleRate); w.Write(SampleRate * Channels * 2);
                w.Write((short)(Channels * 2)); w.Write((short)16); w.Write("data".ToCharArray()); w.Write(samples.Count * 2);
                foreach (float s in samples) w.Write((short)Math.Max(-32768, Math.Min(32767, Math.Round(s * 32767))));
            }
        }
    }
}
