/*
 * Plays voice clips on Unity audio sources. Each VoiceChannel builds its own GameObject with an
 * AudioSource, built-in filters and two custom sample processors. Its Update must run every frame:
 * it ramps the channel gain, picks between Unity's filters and VoiceDsp's radio path, and pushes
 * parameters to TremoloDsp and VoiceDsp. Those two processors run in OnAudioFilterRead on the
 * audio thread and read shared public, mostly volatile, fields. ThrottleWatch turns an airborne
 * throttle stream into rate-limited "full" and "cut" events. UiClickBlocker puts an invisible,
 * raycast-catching overlay panel over a screen rectangle.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Veldalix
{
    /// <summary>
    /// Reports an event only after the throttle has been on the other side of midLevel and then
    /// holds past its threshold long enough. Each event kind has its own minGap cooldown, measured
    /// on an internal clock.
    /// </summary>
    public class ThrottleWatch
    {
        readonly float fullAt, cutAt, holdFull, holdCut, minGap, midLevel;
        float clock, fullTimer, cutTimer;
        bool lowSeen, highSeen;
        /// <summary>
        /// Starting at negative infinity makes clock minus lastPlay infinite, so the first event of
        /// each kind always passes the gap check.
        /// </summary>
        float lastFull = float.NegativeInfinity, lastCut = float.NegativeInfinity;

        public ThrottleWatch(float fullAt = 0.98f, float cutAt = 0.05f, float holdFull = 0.5f,
                             float holdCut = 0.3f, float minGap = 20f, float midLevel = 0.5f)
        {
            this.fullAt = fullAt; this.cutAt = cutAt; this.holdFull = holdFull;
            this.holdCut = holdCut; this.minGap = minGap; this.midLevel = midLevel;
        }

        public string Update(float dt, float throttle, bool airborne)
        {
            // The clock runs on the ground too, so cooldowns keep expiring between flights.
            if (dt > 0f) clock += dt;
            // Landing clears the timers and arming flags but keeps the cooldown timestamps.
            if (!airborne) { Reset(); return null; }
            // A throttle exactly at midLevel arms both directions.
            if (throttle <= midLevel) lowSeen = true;
            if (throttle >= midLevel) highSeen = true;
            // Example with the defaults: the throttle sits at 0.2 (arms full), then at 1.0 for
            // frames of 0.1 s. After five frames fullTimer reaches 0.5, and "full" is returned.
            fullTimer = (throttle >= fullAt && lowSeen) ? fullTimer + dt : 0f;
            cutTimer = (throttle < cutAt && highSeen) ? cutTimer + dt : 0f;
            // The arming flag is cleared even when Emit suppresses the event, so a cooled-down
            // repeat needs a new crossing of midLevel.
            if (fullTimer >= holdFull) { lowSeen = false; fullTimer = 0f; return Emit(ref lastFull, "full"); }
            if (cutTimer >= holdCut)   { highSeen = false; cutTimer = 0f; return Emit(ref lastCut, "cut"); }
            return null;
        }
        /// <summary>
        /// Returns null within minGap seconds of the last event of the same kind, and moves the
        /// timestamp only when the event is let through.
        /// </summary>
        string Emit(ref float lastPlay, string kind) { if (clock - lastPlay < minGap) return null; lastPlay = clock; return kind; }
        /// <summary>
        /// Leaves clock, lastFull and lastCut alone, so cooldowns survive a reset.
        /// </summary>
        public void Reset() { fullTimer = cutTimer = 0f; lowSeen = highSeen = false; }
    }

    /// <summary>
    /// Sinusoidal amplitude modulation applied per sample on the audio thread. The main thread
    /// writes depth, rate and sampleRate through volatile fields.
    /// </summary>
    public class TremoloDsp : MonoBehaviour
    {
        public volatile float depth;
        public volatile float rate = 5.5f;
        public volatile float sampleRate = 48000f;
        double phase;

        void OnAudioFilterRead(float[] data, int channels)
        {
            // Depth is read once per buffer so the whole buffer uses one value.
            float d = depth;
            // At negligible depth the buffer passes untouched and the phase does not advance.
            if (d <= 0.0005f || data == null || channels <= 0) return;
            if (d > 1f) d = 1f;
            float sr = sampleRate;
            // Rates below 8000 are treated as unset and replaced by 48000.
            if (sr < 8000f) sr = 48000f;
            // w is the phase step per frame: at 5.5 Hz and 48000 Hz it is about 0.00072 radians.
            double w = 2 * Math.PI * rate / sr, ph = phase;
            int frames = data.Length / channels, k = 0;
            for (int f = 0; f < frames; f++) {
                // The multiplier runs from 1 (sine at -1) down to 1 - d (sine at +1); with d = 0.6
                // it swings between 0.4 and 1.
                float m = 1f - d * 0.5f * (1f + (float)Math.Sin(ph));
                // k walks the interleaved buffer, so every channel of a frame gets the same
                // multiplier.
                for (int c = 0; c < channels; c++) data[k++] *= m;
                ph += w;
            }
            // Wrapping once per buffer keeps the phase small, which preserves double precision
            // over long playback.
            if (ph > 2 * Math.PI) ph %= 2 * Math.PI;
            phase = ph;
        }
    }

    /// <summary>
    /// Created lazily on first Cover. Its fully transparent Image is a raycast target on an overlay
    /// canvas, so graphic raycasts under the covered rectangle hit it instead of lower-ordered
    /// canvases.
    /// </summary>
    internal sealed class UiClickBlocker
    {
        /// <summary>
        /// A high sorting order places this canvas above screen-space overlays with lower orders.
        /// </summary>
        const int SortingOrder = 32000;
        readonly string name;
        GameObject root;
        RectTransform panel;
        public UiClickBlocker(string name) { this.name = name; }

        /// <summary>
        /// Cover rebuilds the objects after Destroy, because root is then null.
        /// </summary>
        public void Cover(Rect rect)
        {
            if (root == null) Create();
            // IMGUI screen y grows downward; Canvas screen-space y grows upward.
            panel.anchoredPosition = new Vector2(rect.x, Screen.height - rect.yMax);
            // Example: an IMGUI rect at y = 100, height 50, on a 1080-pixel screen gets anchored y
            // = 1080 - 150 = 930.
            panel.sizeDelta = new Vector2(rect.width, rect.height);
            if (!root.activeSelf) root.SetActive(true);
        }

        /// <summary>
        /// Only deactivates, keeping the objects for the next Cover.
        /// </summary>
        public void Hide() { if (root != null && root.activeSelf) root.SetActive(false); }

        /// <summary>
        /// Clearing the fields lets a later Cover build a fresh canvas.
        /// </summary>
        public void Destroy()
        {
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null; panel = null;
        }

        void Create()
        {
            root = new GameObject(name);
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortingOrder;
            root.AddComponent<GraphicRaycaster>();
            var child = new GameObject(name + "_panel", typeof(RectTransform));
            child.transform.SetParent(root.transform, false);
            panel = (RectTransform)child.transform;
            // Pivot and anchors at the bottom-left make anchoredPosition the panel's bottom-left
            // corner relative to the canvas.
            panel.pivot = panel.anchorMin = panel.anchorMax = Vector2.zero;
            var image = child.AddComponent<Image>();
            // Alpha zero makes the panel invisible while raycastTarget still lets it catch clicks.
            image.color = new Color(0, 0, 0, 0);
            image.raycastTarget = true;
        }
    }

    /// <summary>
    /// One playback slot. Play starts a clip and resets per-clip settings, callers then adjust
    /// fields and filters, and Update applies everything each frame until the clip ends or fades
    /// out.
    /// </summary>
    public class VoiceChannel
    {
        public readonly string label;
        public readonly ChannelKind kind;
        GameObject go;
        public AudioSource src;
        AudioHighPassFilter hp;
        AudioLowPassFilter lp;
        AudioDistortionFilter dist;
        AudioEchoFilter echo;
        AudioReverbFilter reverb;
        TremoloDsp trem;
        GainDsp gainDsp;
        public bool keySound, probeBeep;
        VoiceDsp dsp;
        public string phraseKey;
        public float dropout;
        RadioVoice radioVoice = RadioVoice.Off;
        public float radioWeakness;
        public bool followRadioSignal;

        /// <summary>
        /// boost feeds VoiceDsp.outGain when the DSP is enabled and otherwise multiplies the volume
        /// directly.
        /// </summary>
        public float userGain = 1f, boost = 1f;
        public bool compressor = true;
        public float pickupGain = 1f;

        // microphone pickup; read once and shared by all channels
        static float[] cabinPickup, controlPickup;
        /// <summary>
        /// Filled once by LoadPickup and shared by all channels; stays null if reading fails.
        /// </summary>
        static int cabinPickupRate, controlPickupRate;
        static bool pickupLoaded;

        public float volumeScale = 1f;
        /// <summary>
        /// Negative means no truncation point is set.
        /// </summary>
        public float stopAt = -1f;
        public string clipName = string.Empty;
        bool hasEcho;
        float radioHp;
        public bool intercom;
        public bool radioFx;
        public float gain;
        /// <summary>
        /// Together these form a linear ramp of gain toward gainTarget at gainRate per second.
        /// </summary>
        float gainTarget, gainRate;
        /// <summary>
        /// When set, the channel stops as soon as the ramp brings gain to zero.
        /// </summary>
        bool stopWhenSilent;
        bool hasClip;
        public bool paused;
        /// <summary>
        /// Ensures the short fade at stopAt is started only once.
        /// </summary>
        bool truncating;
        public KerbalVoice speaker;
        public float duration;
        public float baseDistortion;
        float tremPhase;
        public bool recordedPanic;
        public float extraDistortion;
        public float tremDepth, tremRate = 5.5f;
        /// <summary>
        /// Chooses per-sample processing on the audio thread or a per-frame fallback on the main
        /// thread.
        /// </summary>
        bool dspWanted = true;

        /// <summary>
        /// Filters are added in this sequence, which is the order Unity runs them on the source's
        /// output. The source starts silent, and Update sets the real volume.
        /// </summary>
        public VoiceChannel(Transform parent, string label, ChannelKind kind, int priority, float hpHz, float lpHz, float distortion, bool cabinEcho)
        {
            this.label = label; this.kind = kind;
            go = new GameObject("Veldalix_" + label);
            go.transform.parent = parent;
            go.transform.localPosition = Vector3.zero;

            src = go.AddComponent<AudioSource>();
            // Fully 2D playback with no Doppler or spread, so the listener's position plays no
            // part.
            src.spatialBlend = 0f;
            src.dopplerLevel = 0f;
            src.spread = 0f;
            src.playOnAwake = false;
            src.loop = false;
            src.bypassEffects = false;
            // Listener effects and reverb zones are bypassed, so scene effects do not colour the
            // voice.
            src.bypassListenerEffects = true;
            src.bypassReverbZones = true;
            // Ignoring the listener volume leaves the level entirely to Update's volume
            // computation.
            src.ignoreListenerVolume = true;
            src.ignoreListenerPause = false;
            src.priority = priority;
            src.volume = 0f;
            src.mute = false;

            hp = go.AddComponent<AudioHighPassFilter>();
            hp.cutoffFrequency = hpHz;
            // radioHp remembers the band's high-pass so SetPreset can restore it after the
            // intercom preset.
            radioHp = hpHz;
            hp.highpassResonanceQ = 1f;
            lp = go.AddComponent<AudioLowPassFilter>();
            lp.cutoffFrequency = lpHz;
            lp.lowpassResonanceQ = 1f;

            dist = go.AddComponent<AudioDistortionFilter>();
            baseDistortion = distortion;
            dist.distortionLevel = distortion;
            // The distortion filter stays disabled unless the level is meaningful.
            dist.enabled = distortion > 0.001f;

            echo = go.AddComponent<AudioEchoFilter>();
            echo.delay = 18f;
            echo.decayRatio = 0.30f;
            echo.wetMix = 0.15f;
            echo.dryMix = 1f;
            echo.enabled = cabinEcho;
            hasEcho = cabinEcho;

            // Only crew channels get reverb, and it is switched on only by the intercom preset.
            if (kind == ChannelKind.Crew)
            {
                reverb = go.AddComponent<AudioReverbFilter>();
                reverb.reverbPreset = AudioReverbPreset.User;
                reverb.dryLevel = 0f;
                reverb.roomHF = -700f;
                reverb.enabled = false;
            }

            trem = go.AddComponent<TremoloDsp>();
            // If the output rate cannot be read, 48000 is used.
            try { trem.sampleRate = AudioSettings.outputSampleRate; } catch (Exception) { trem.sampleRate = 48000f; }
            trem.depth = 0f;

            // Only these kinds get VoiceDsp, and only they cause the shared pickup loops to load.
            if (kind == ChannelKind.Crew || kind == ChannelKind.Control || kind == ChannelKind.Beep)
            {
                dsp = go.AddComponent<VoiceDsp>();
                try { dsp.sampleRate = AudioSettings.outputSampleRate; } catch (Exception) { dsp.sampleRate = 48000f; }
                LoadPickup();
            }

            // Added last, after the other filters; Update sets its gain to the part of the volume
            // not placed on the source.
            gainDsp = go.AddComponent<GainDsp>();
        }

        static void LoadPickup()
        {
            // The flag is set before reading, so a failed read is not retried and the arrays stay
            // null.
            if (pickupLoaded) return;
            pickupLoaded = true;
            cabinPickup = ReadPickup("sfx/cabin_loop", out cabinPickupRate);
            controlPickup = ReadPickup("sfx/control_room_loop", out controlPickupRate);
        }

        static float[] ReadPickup(string folder, out int rate)
        {
            rate = 0;
            try
            {
                // Picks from the folder with a fixed-seed generator.
                AudioClip clip = ClipLibrary.Next(folder, new System.Random(1));
                if (clip == null) return null;
                clip.LoadAudioData();
                // GetData fills the buffer with interleaved samples, clip.samples frames times
                // channels.
                float[] interleaved = new float[clip.samples * clip.channels];
                if (!clip.GetData(interleaved, 0))
                {
                    Log.WarnOnce("mic-pickup:" + folder, "Could not read microphone pickup: " + folder);
                    return null;
                }
                rate = clip.frequency;
                // Rate is set only after a successful read, and mono data is returned as is.
                if (clip.channels == 1) return interleaved;

                // Downmix by averaging: a stereo frame (0.4, 0.2) becomes 0.3.
                float[] mono = new float[clip.samples];
                for (int i = 0; i < mono.Length; i++)
                {
                    float sum = 0f;
                    for (int c = 0; c < clip.channels; c++) sum += interleaved[i * clip.channels + c];
                    mono[i] = sum / clip.channels;
                }
                return mono;
            }
            catch (Exception e) { Log.Exception("Microphone pickup " + folder, e); return null; }
        }

        /// <summary>
        /// Play resets these three fields, so this must be called after Play; Update passes them to
        /// VoiceDsp.
        /// </summary>
        public void SetRadioVoice(RadioVoice voice, float weakness = 0f, bool followSignal = false)
        {
            radioVoice = voice;
            radioWeakness = weakness;
            followRadioSignal = followSignal;
        }

        /// <summary>
        /// Updates radioHp too, so a later non-intercom SetPreset restores this cutoff.
        /// </summary>
        public void SetBand(float hpHz, float lpHz)
        {
            if (hp != null) hp.cutoffFrequency = hpHz;
            if (lp != null) lp.cutoffFrequency = lpHz;
            radioHp = hpHz;
        }

        /// <summary>Clamps the low-pass down (never above).</summary>
        public void CapLowPass(float lpHz) { if (lp != null && lp.cutoffFrequency > lpHz) lp.cutoffFrequency = lpHz; }

        /// <summary>
        /// The deepest compressor reduction, in dB, from VoiceDsp's last buffer; 0 without a DSP.
        /// </summary>
        public float ReductionDb { get { return dsp != null ? dsp.lastReductionDb : 0f; } }

        public bool FadingOut { get { return hasClip && stopWhenSilent; } }

        /// <summary>Starts a fade-out unless one is already running.</summary>
        public void FadeOutOnce(float seconds) { if (Busy && !stopWhenSilent) FadeOut(seconds); }

        /// <summary>
        /// A paused clip still counts as busy.
        /// </summary>
        public bool Busy { get { return hasClip && src != null && (src.isPlaying || paused); } }

        /// <summary>
        /// Resets every per-clip setting (radio voice, boost, dropout, tremolo, speaker), so
        /// callers set these after Play.
        /// </summary>
        public void Play(AudioClip clip, float volScale, float pitch, bool loop, float fadeIn = 0f)
        {
            if (src == null || clip == null) return;
            // Load failures are ignored, and playback is still attempted.
            try { if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData(); } catch (Exception) { }
            src.Stop();
            src.clip = clip;
            src.loop = loop;
            // Pitch is clamped to 0.25 through 3.
            src.pitch = DcMath.Clamp(pitch, 0.25f, 3.0f);
            volumeScale = volScale;
            stopAt = -1f; truncating = false;
            stopWhenSilent = false;
            extraDistortion = 0f;
            // A 0.5 s fade-in gives gainRate 2 per second, so gain rises from 0 to 1 in 0.5 s.
            if (fadeIn > 0.001f) { gain = 0f; gainTarget = 1f; gainRate = 1f / fadeIn; }
            else { gain = 1f; gainTarget = 1f; gainRate = 1f; }
            clipName = clip.name ?? string.Empty;
            boost = 1f;
            radioVoice = RadioVoice.Off; radioWeakness = 0f; followRadioSignal = false;
            probeBeep = false; keySound = false; phraseKey = null; dropout = 0f;
            // Duration is in real time: a 2 s clip at pitch 1.25 lasts 1.6 s.
            duration = clip.length / Math.Max(0.05f, Math.Abs(src.pitch));
            paused = false;
            hasClip = true;
            speaker = null;
            tremDepth = 0f; recordedPanic = false;
            if (trem != null) { trem.depth = 0f; }
            // The new generation makes the audio thread reset RadioDsp and dropout state on its
            // next radio buffer.
            if (dsp != null) { dsp.radioVoice = RadioVoice.Off; dsp.radioGeneration++; dsp.active = true; }
            src.volume = 0f;
            src.Play();
        }

        /// <summary>
        /// Layers a clip on the same source at a scale clamped to 0..1, only while a clip is active
        /// and not paused.
        /// </summary>
        public void OneShot(AudioClip clip, float scale)
        {
            if (src == null || clip == null || !hasClip || paused) return;
            src.PlayOneShot(clip, DcMath.Clamp01(scale));
        }

        /// <summary>
        /// Calls can only move the cut point earlier; a non-positive time becomes 0.05 s.
        /// </summary>
        public void TruncateAt(float clipTime)
        {
            if (!hasClip || src == null || src.clip == null) return;
            if (clipTime <= 0f) clipTime = 0.05f;
            if (stopAt < 0f || clipTime < stopAt) stopAt = clipTime;
            float pitch = Math.Max(0.05f, Math.Abs(src.pitch));
            // Example: stopAt 1.2 s at pitch 2 gives at most 0.63 s, the extra 0.03 s covering
            // Update's fade-out at the cut.
            duration = Math.Min(duration, stopAt / pitch + 0.03f);
        }

        public void FadeOut(float seconds)
        {
            if (!hasClip) return;
            gainTarget = 0f;
            // The rate scales with the current gain, so the fade lasts the given time from any
            // level: gain 0.6 over 0.3 s gives 2 per second. Near-zero durations use 1000 per
            // second, which reaches silence in one frame.
            gainRate = seconds > 0.001f ? Math.Max(gain, 0.001f) / seconds : 1000f;
            stopWhenSilent = true;
        }

        public void FadeTo(float target, float seconds)
        {
            gainTarget = DcMath.Clamp01(target);
            // The rate comes from the distance to cover: 0.2 to 0.8 over 2 s gives 0.3 per second.
            // It cancels any pending stop-on-silence.
            gainRate = seconds > 0.001f ? Math.Max(Math.Abs(gainTarget - gain), 0.001f) / seconds : 1000f;
            stopWhenSilent = false;
        }

        /// <summary>
        /// Clears per-clip state but leaves boost, dropout and keySound as they are; Play resets
        /// those.
        /// </summary>
        public void Stop()
        {
            // VoiceDsp is deactivated first, so the audio thread skips processing while the source
            // is cleared.
            if (dsp != null) dsp.active = false;
            if (src != null) { src.volume = 0f; src.Stop(); src.clip = null; src.loop = false; }
            hasClip = false;
            paused = false; gain = 0f; gainTarget = 0f; stopWhenSilent = false;
            truncating = false;
            stopAt = -1f; speaker = null; clipName = string.Empty;
            phraseKey = null;
            tremDepth = 0f; recordedPanic = false;
            extraDistortion = 0f;
            radioVoice = RadioVoice.Off;
            if (trem != null) { trem.depth = 0f; }
        }

        public void Pause()
        {
            if (src == null || !hasClip || paused) return;
            // Pauses only a source that is actually playing, and suspends DSP processing with it.
            if (src.isPlaying) { src.Pause(); paused = true; if (dsp != null) dsp.active = false; }
        }
        public void UnPause()
        {
            if (src == null || !paused) return;
            // The DSP is reactivated before the source resumes, so the first resumed buffer is
            // processed.
            paused = false; if (dsp != null) dsp.active = true;
            src.UnPause();
        }

        public void SetDsp(bool useDsp)
        {
            dspWanted = useDsp;
            // Only TremoloDsp is switched here; VoiceDsp's enabled state follows dspWanted in the
            // next Update.
            if (trem != null && trem.enabled != useDsp) trem.enabled = useDsp;
        }

        /// <summary>
        /// Intercom without radio sound applies the intercom band, disables echo, turns on crew
        /// reverb and zeroes distortion. Otherwise the high-pass returns to the crew or band value,
        /// and the low-pass is left as it was.
        /// </summary>
        public void SetPreset(bool useIntercom, Tuning tu, bool radioSound = false)
        {
            // radioFx is true only for an intercom with radio sound; Update uses it to allow echo
            // on intercom.
            intercom = useIntercom; radioFx = useIntercom && radioSound;
            if (useIntercom && !radioSound)
            {
                hp.cutoffFrequency = tu.intercomHp;
                lp.cutoffFrequency = tu.intercomLp;
                if (echo != null) echo.enabled = false;
                if (reverb != null)
                {
                    reverb.room        = -tu.intercomRoomAtten;
                    reverb.reverbLevel = -tu.intercomReverbAtten;
                    reverb.reflectionsLevel = -tu.intercomReflAtten;
                    reverb.decayTime   = tu.intercomDecay;
                    reverb.enabled = true;
                }
                baseDistortion = 0f;
            }
            else
            {
                // Crew channels use the tuning's crew high-pass, and the others restore the cutoff
                // last set by the constructor or SetBand.
                hp.cutoffFrequency = (kind == ChannelKind.Crew) ? tu.crewHp : radioHp;
                if (echo != null) echo.enabled = hasEcho;
                if (reverb != null) reverb.enabled = false;
            }
        }

        public void SetIntercomFilters(float timbre, float gStrain, Tuning tu)
        {
            // The cutoff scales with timbre and with a strain factor interpolated from 1 toward
            // 0.5.
            float cut = tu.intercomLp * timbre * DcMath.Lerp(1f, 0.5f, gStrain);
            lp.cutoffFrequency = Math.Max(cut, tu.crewLpMin);
            baseDistortion = 0f;
            // Example: gStrain 0.5 and a wobble mix of 1 give a tremolo depth of 0.2.
            tremDepth = DcMath.Clamp01(0.4f * gStrain * tu.crewWobbleMix);
        }

        /// <summary>
        /// Sets low-pass, grit and tremolo depth from the tuning; Update applies the grit and depth
        /// on the next frame.
        /// </summary>
        public void SetCrewFilters(float sk, float timbre, float gStrain, Tuning tu)
        {
            lp.cutoffFrequency = DcMath.CrewLowPass(tu.crewLpCalm, tu.crewLpStress,
                                                    sk, timbre, gStrain, tu.crewLpMin);
            baseDistortion = DcMath.CrewDistortion(sk, gStrain, recordedPanic) * tu.crewGritMix;
            tremDepth = DcMath.Clamp01((0.4f * gStrain + 0.1f * DcMath.Smooth(sk, 0.8, 1.0)) * tu.crewWobbleMix);
        }

        /// <summary>
        /// Steps run in order: silence when empty, freeze when paused, stop at the natural end, arm
        /// truncation, ramp gain, stop after a fade-out, then route filters and set the volume.
        /// </summary>
        public void Update(float dt, float categoryVolume, float globalMul)
        {
            if (src == null) return;
            // With no clip the source is kept at zero volume.
            if (!hasClip) { if (src.volume != 0f) src.volume = 0f; return; }
            // A paused channel keeps its gain, fade and volume unchanged.
            if (paused) return;
            // A clip that has finished playing on its own is cleaned up here.
            if (!src.isPlaying) { Stop(); return; }
            // src.time is in clip seconds, the same units as TruncateAt's stopAt.
            if (stopAt > 0f && !truncating && src.time >= stopAt) { truncating = true; FadeOut(0.03f); }
            if (gain != gainTarget)
            {
                // Steps are clamped at the target, so the ramp never overshoots.
                float step = gainRate * dt;
                if (gain < gainTarget) gain = Math.Min(gainTarget, gain + step);
                else gain = Math.Max(gainTarget, gain - step);
            }
            // A finished fade-out releases the channel the same frame.
            if (stopWhenSilent && gain <= 0f) { Stop(); return; }
            // The radio path in VoiceDsp replaces Unity's high-pass, low-pass, echo and
            // distortion. The low-pass cutoff is still passed to it as radioLowPass.
            bool fx = dsp != null && dspWanted && radioVoice != RadioVoice.Off;
            if (hp != null) hp.enabled = !fx;
            if (lp != null) lp.enabled = !fx;
            // Echo plays only on channels created with it, and on intercom only when radioFx is
            // set.
            if (echo != null) echo.enabled = !fx && hasEcho && (!intercom || radioFx);

            float dist = fx ? 0f : DcMath.Clamp01(baseDistortion + extraDistortion);
            if (this.dist != null)
            {
                bool need = dist > 0.001f;
                if (this.dist.enabled != need) this.dist.enabled = need;
                if (need) this.dist.distortionLevel = dist;
            }

            // With the DSP, TremoloDsp modulates per sample. Without it, the same formula scales
            // the volume once per frame.
            float tremGain = 1f;
            float depth = DcMath.Clamp01(tremDepth);
            if (dspWanted)
            {
                if (trem != null) { trem.depth = depth; trem.rate = tremRate; }
            }
            else if (depth > 0.0005f)
            {
                // 6.2831855 is 2π, so the phase advances tremRate cycles per second.
                tremPhase += 6.2831855f * tremRate * dt;
                if (tremPhase > 6.2831855f) tremPhase -= 6.2831855f;
                tremGain = 1f - depth * 0.5f * (1f + (float)Math.Sin(tremPhase));
            }

            float g = 1f;
            if (dsp != null)
            {
                // When the DSP is off, boost is folded into the volume instead of the DSP's output
                // gain.
                bool useDsp = dspWanted;
                if (dsp.enabled != useDsp) dsp.enabled = useDsp;
                dsp.outGain = boost;
                dsp.dropout = dropout;
                // Beep channels skip both the compressor and the EQ.
                dsp.compressorOn = kind != ChannelKind.Beep && compressor;
                dsp.eqOn = kind != ChannelKind.Beep;
                dsp.radioLowPass = lp != null ? lp.cutoffFrequency : 3000f;
                dsp.radioWeakness = radioWeakness;
                dsp.radioGrit = extraDistortion + (kind == ChannelKind.Crew ? baseDistortion : 0f);
                dsp.pickupGain = pickupGain;
                // The control radio voice uses the control-room pickup, and every other voice uses
                // the cabin pickup.
                dsp.ambience = radioVoice == RadioVoice.Control ? controlPickup : cabinPickup;
                dsp.ambienceRate = radioVoice == RadioVoice.Control ? controlPickupRate : cabinPickupRate;
                dsp.radioVoice = radioVoice;
                if (!useDsp) g = boost;
            }

            // Example: category 0.8, scale 1, gain 0.5, and the other factors at 1 give 0.4.
            float volume = categoryVolume * volumeScale * gain * globalMul * tremGain * g;
            float srcVol, extra;
            // The result is split between the source's volume and GainDsp's extra gain, with
            // userGain passed to the split.
            MixMath.SplitChannelGain(volume, userGain, out srcVol, out extra);
            gainDsp.gain = extra;
            src.volume = srcVol;
        }

        /// <summary>
        /// A failing Stop is swallowed so the GameObject is still destroyed; the null src makes
        /// later Updates return at once.
        /// </summary>
        public void Destroy()
        {
            try { Stop(); } catch (Exception) { }
            if (go != null) UnityEngine.Object.Destroy(go);
            go = null; src = null;
        }
    }

    /// <summary>
    /// Works on the audio thread. In a radio voice it hands the buffer to RadioDsp and then applies
    /// dropouts. Otherwise it applies dropouts, a peaking EQ, then a compressor and soft clip.
    /// </summary>
    public class VoiceDsp : MonoBehaviour
    {
        public float dropout;
        public volatile bool active;
        public volatile RadioVoice radioVoice = RadioVoice.Off;
        public volatile float radioWeakness;
        public float radioGrit;
        public float[] ambience;
        public int ambienceRate;
        public volatile int radioGeneration;
        /// <summary>
        /// Starting at -1 makes the first radio buffer reset the processor state.
        /// </summary>
        int seenRadioGeneration = -1;
        readonly RadioDsp radio = new RadioDsp();

        // dropouts
        int gapLeft, gapLen, holdCount;
        float heldSample;
        /// <summary>
        /// A nonzero seed is required, because an xorshift state of zero stays zero.
        /// </summary>
        uint rngState = 2463534242u;
        float gapGain = 1f;

        // equalizer; coefficients are cached against their own output rate
        double b0, b1, b2, a1, a2;
        double[] x1 = new double[8], x2 = new double[8], y1 = new double[8], y2 = new double[8];
        /// <summary>
        /// The negative value forces coefficients to be computed on the first non-radio buffer.
        /// </summary>
        float coefSr = -1f;

        // compressor
        float env;
        int frame;
        float gHeld = 1f;

        public volatile bool compressorOn = true;
        public volatile bool eqOn = true;
        public float thresholdDb = -18f;
        public float ratio = 3f;
        public float makeupDb = 4f;
        public float attack = 0.005f;
        public float release = 0.12f;
        public float sampleRate = 48000f;

        public float outGain = 1f;
        public float radioLowPass = 3000f;
        public float pickupGain = 1f;
        public float lastReductionDb;

        void Coefficients()
        {
            // Fixed peaking-filter arguments combined with the current sample rate.
            var f = MixMath.PeakingBiquad(2500d, 3d, 0.9, sampleRate);
            b0 = f[0]; b1 = f[1]; b2 = f[2]; a1 = f[3]; a2 = f[4];
            coefSr = sampleRate;
            // History is cleared because old samples filtered with other coefficients would add a
            // transient.
            Array.Clear(x1, 0, 8); Array.Clear(x2, 0, 8);
            Array.Clear(y1, 0, 8); Array.Clear(y2, 0, 8);
        }


        /// <summary>
        /// Linear up to 0.8, then tanh-compressed toward 1: an input of 1.0 becomes 0.8 +
        /// 0.2·tanh(1) ≈ 0.952.
        /// </summary>
        static float SoftClip(float v)
        {
            float a = v < 0f ? -v : v;
            if (a <= 0.8f) return v;
            float o = 0.8f + 0.2f * (float)Math.Tanh((a - 0.8f) / 0.2f);
            return v < 0f ? -o : o;
        }

        /// <summary>Local xorshift; never UnityEngine.Random on the audio thread.</summary>
        float Rand()
        {
            uint x = rngState;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            rngState = x;
            // The low 24 bits divided by 2^24 give a value in [0, 1).
            return (x & 0xFFFFFF) / (float)0x1000000;
        }

        /// <summary>
        /// Random gaps ramp the level down to 0.04 and back. Above a dropout of 0.30 it also adds
        /// sample-and-hold and bit-depth reduction that grow with the amount.
        /// </summary>
        void Dropouts(float[] data, int channels, float dr)
        {
            // About 2·dr gap onsets per second: dr 0.5 gives one per second on average.
            float arm = dr * 2f / sampleRate;            // gap onsets per frame
            // The gap gain moves over about 3 ms: at 48000 Hz that is 144 frames, a step of about
            // 0.0069.
            float step = 1f / Math.Max(1f, 0.003f * sampleRate);
            bool crinkle = dr > 0.30f;
            // Example: dr 0.5 gives 2^8 = 256 levels per unit and a hold of 2 frames.
            float steps = crinkle ? (float)Math.Pow(2, 12 - 8 * dr) : 0f;
            int hold = crinkle ? 1 + (int)(3f * dr) : 1;
            for (int i = 0; i < data.Length; i += channels)
            {
                if (gapLeft <= 0 && Rand() < arm)
                {
                    // Gaps last 30 to 120 ms: at 48000 Hz that is 1440 to 5760 frames.
                    gapLen = (int)((0.03f + 0.09f * Rand()) * sampleRate);
                    gapLeft = gapLen;
                }
                // The level inside a gap is attenuated, not muted, and approaches it through the
                // ramp.
                float target = gapLeft > 0 ? 0.04f : 1f;
                if (gapLeft > 0) gapLeft--;

                float dg = target - gapGain;
                gapGain += Math.Max(-step, Math.Min(step, dg));

                for (int c = 0; c < channels; c++)
                {
                    float v = data[i + c];
                    if (crinkle)
                    {
                        // The hold counter advances once per frame, on channel 0.
                        if (c == 0)
                        {
                            if (holdCount <= 0) { heldSample = v; holdCount = hold; }
                            holdCount--;
                        }
                        // The held sample replaces the input only for mono buffers; multichannel
                        // samples keep their own value before quantizing.
                        v = channels == 1 ? heldSample : v;

                        // Rounding to 1/steps increments reduces the resolution.
                        v = (float)Math.Round(v * steps) / steps;   // bit crush
                    }
                    data[i + c] = v * gapGain;
                }
            }
        }

        /// <summary>
        /// Runs on the audio thread each buffer. Main-thread fields are read into locals where a
        /// consistent value is needed for the buffer.
        /// </summary>
        void OnAudioFilterRead(float[] data, int channels)
        {
            // At most 8 channels are accepted, matching the EQ history arrays, and the buffer must
            // hold whole frames.
            if (!active || data == null || channels <= 0 || channels > 8 || data.Length % channels != 0) return;
            var voice = radioVoice;
            if (voice != RadioVoice.Off)
            {
                // A changed generation, bumped by Play, resets radio and dropout state once per
                // new clip.
                int generation = radioGeneration;
                if (generation != seenRadioGeneration)
                { radio.Reset(); holdCount = gapLeft = 0; gapGain = 1f; seenRadioGeneration = generation; }
                radio.Process(data, channels, sampleRate, voice, radioWeakness, radioLowPass,
                              compressorOn, outGain, ambience, ambienceRate, radioGrit,
                              pickupGain);
                lastReductionDb = radio.ReductionDb;
                // In the radio path dropouts follow the radio processing; in the plain path they
                // precede the EQ.
                if (dropout > 0.001f) Dropouts(data, channels, dropout);
                return;
            }

            // Coefficients are recomputed whenever sampleRate changes.
            if (coefSr != sampleRate) Coefficients();

            bool doEq = eqOn;
            bool doComp = compressorOn;
            float gain = outGain;
            float dr = dropout;
            if (dr > 0.001f) Dropouts(data, channels, dr);
            // With EQ and compression off and unity gain, only the dropouts apply.
            if (!doEq && !doComp && Math.Abs(gain - 1f) < 0.001f) return;

            // One-pole smoothing factors: a 5 ms attack at 48000 Hz gives 1 - e^(-1/240) ≈ 0.0041.
            float atk = 1f - (float)Math.Exp(-1.0 / (Math.Max(0.0001f, attack) * sampleRate));
            float rel = 1f - (float)Math.Exp(-1.0 / (Math.Max(0.001f, release) * sampleRate));
            float makeupLin = MixMath.DbToLin(makeupDb);

            float minDb = 0f;

            for (int i = 0; i < data.Length; i += channels)
            {
                // The peak across channels after the EQ drives one envelope, so all channels share
                // one gain.
                float frameMax = 0f;
                for (int c = 0; c < channels; c++)
                {
                    double x = data[i + c];
                    if (doEq)
                    {
                        double y = b0 * x + b1 * x1[c] + b2 * x2[c] - a1 * y1[c] - a2 * y2[c];
                        x2[c] = x1[c]; x1[c] = x;
                        y2[c] = y1[c]; y1[c] = y;
                        x = y;
                        data[i + c] = (float)x;
                    }
                    float ax = (float)Math.Abs(x);
                    if (ax > frameMax) frameMax = ax;
                }

                if (!doComp)
                {
                    if (Math.Abs(gain - 1f) >= 0.001f)
                        for (int c = 0; c < channels; c++)
                            data[i + c] = SoftClip(data[i + c] * gain);
                    continue;
                }

                // The envelope rises at the attack rate and falls at the release rate.
                env += (frameMax > env ? atk : rel) * (frameMax - env);

                // compand every 16th frame
                if ((frame++ & 15) == 0)
                {
                    // The gain is recomputed every 16 frames and held in between; the frame
                    // counter carries across buffers.
                    float cg = MixMath.CompressorGainDb(MixMath.LinToDb(env), thresholdDb, ratio);
                    // minDb records the deepest reduction in this buffer; it stays 0 when the
                    // compressor is off.
                    if (cg < minDb) minDb = cg;
                    gHeld = MixMath.DbToLin(cg) * makeupLin;
                }

                // The held gain already includes makeup, and outGain is applied on top before the
                // soft clip.
                float applied = gHeld * gain;
                for (int c = 0; c < channels; c++)
                    data[i + c] = SoftClip(data[i + c] * applied);
            }

            lastReductionDb = minDb;

            for (int ch = 0; ch < channels && ch < 8; ch++)
            {
                // Tiny filter states are flushed to zero so they do not decay into denormal
                // values, which are slow to compute.
                if (Math.Abs(y1[ch]) < 1e-20) y1[ch] = 0;
                if (Math.Abs(y2[ch]) < 1e-20) y2[ch] = 0;
            }
        }
    }
}
