using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Veldalix
{
    /// <summary>
    /// Runs after default-order scripts, so LateUpdate sees the pose the Animator wrote this frame
    /// before the jaw is overwritten.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public class MouthDriver : MonoBehaviour
    {
        /// <summary>
        /// Supplies settings, the voice channels, the callout channel and the portrait refresher;
        /// Tick treats a null host as off.
        /// </summary>
        public VeldalixAddon host;

        /// <summary>
        /// Sample count read from GetOutputData for an unreadable clip; the buffer is allocated
        /// once and reused every frame.
        /// </summary>
        private const int BufLen = 256;
        /// <summary>
        /// Seconds of fully silent output, with no signal yet seen on the clip, before the mouth
        /// switches to the flap pattern.
        /// </summary>
        private const float SilentFlapAfter = 0.2f;
        /// <summary>
        /// Seconds a name that failed to resolve is skipped before Resolve walks the scene for it
        /// again.
        /// </summary>
        private const float RetryResolve = 2f;
        /// <summary>
        /// An opening below this is snapped to exactly zero once the target is zero, so the follow
        /// does not creep toward closed forever.
        /// </summary>
        private const float CloseEps = 0.002f;
        /// <summary>
        /// Seconds for the talk weight to ramp between the animator's pose and the driven pose.
        /// </summary>
        private const float TalkFade = 0.15f;
        /// <summary>
        /// Degrees the closed reference may sit away from the reference pose, so one odd observed
        /// pose cannot drag it far.
        /// </summary>
        private const float MaxRefDrift = 25f;

        /// <summary>
        /// Portrait openness floor for the open phase of a voiced frame, passed to
        /// MouthMath.PortraitOpen.
        /// </summary>
        private const float PortraitOpenFloor = 0.75f;
        /// <summary>
        /// Portrait openness used for the closed phase of a voiced frame.
        /// </summary>
        private const float PortraitClosed = 0.15f;
        /// <summary>
        /// A raw target above this counts as voiced for the portrait alternation; VoicedOpen does
        /// the same for the smoothed opening.
        /// </summary>
        private const float VoicedTarget = 0.02f;
        private const float VoicedOpen = 0.08f;

        // a rig that resolves outside the cached scene walk (vessel joined by a warp, a new EVA) is
        // picked up on this cadence instead of once per scene entry
        private const float PrefetchEvery = 5f;

        // the idle pose is the closed reference once this many updates let a Mecanim controller settle
        // AND this much time passed, so a frame-counting controller cannot beat a rig on a heavy scene
        private const int WarmFrames = 10;
        /// <summary>
        /// Both WarmFrames and WarmTime must pass; on a slow scene ten frames can take longer than
        /// 0.3 s, and on a fast one the reverse.
        /// </summary>
        private const float WarmTime = 0.3f;

        // decay time constant of the closed reference back at the pose the animator keeps writing, so a
        // pitch or turn held for seconds cannot be baked into the mouth as if it were a snapshot pose
        private const float RefRelaxTau = 20f;

        /// <summary>
        /// Resolved rigs keyed by kerbal name; an entry whose jaw or root was destroyed is dropped
        /// on the next lookup or tick.
        /// </summary>
        private readonly Dictionary<string, Rig> rigs = new Dictionary<string, Rig>();
        /// <summary>
        /// Rigs from before a crew change, kept until the next tick so a kerbal whose avatar kept
        /// the same jaw can take its old rig back.
        /// </summary>
        private readonly Dictionary<string, Rig> stale = new Dictionary<string, Rig>();
        /// <summary>
        /// Per name, the unscaled time before which another resolve is not tried; cleared on a test
        /// and on a crew change.
        /// </summary>
        private readonly Dictionary<string, float> missingUntil = new Dictionary<string, float>();

        // portrait cameras cannot walk remote vessels, so they are mapped from the rigs that did: an
        // IVA crew camera built later resolves to its rig by instance id
        private readonly Dictionary<int, Rig> portraitCams = new Dictionary<int, Rig>();
        /// <summary>
        /// Fallback for cameras not in portraitCams: a camera rendering into a rig's avatar texture
        /// finds the rig by that texture's id.
        /// </summary>
        private readonly Dictionary<int, Rig> portraitTextures = new Dictionary<int, Rig>();
        /// <summary>
        /// Rigs driven by a voice this frame; the idle pass skips them so no rig is driven twice.
        /// </summary>
        private readonly List<Rig> work = new List<Rig>();
        private readonly List<string> dropKeys = new List<string>();
        private readonly float[] buf = new float[BufLen];
        /// <summary>
        /// Grown in CollectSpeakers to crew channels plus one for the callout, never shrunk.
        /// </summary>
        private VoiceChannel[] speakingCh = new VoiceChannel[8];
        private int speakingCount;

        // per-clip sample envelopes for every loaded clip; a clip whose samples cannot be read is cached
        // as not readable and the mouth falls back to the output data for it, the old way, per frame
        private readonly Dictionary<int, float[]> tracks = new Dictionary<int, float[]>();
        /// <summary>
        /// Insertion order of cached tracks; once more than TrackKeep are held, the oldest is
        /// evicted, failures included.
        /// </summary>
        private readonly Queue<int> trackOrder = new Queue<int>();
        private const int TrackKeep = 64;
        private int tracksBuilt;
        private int tracksFailed;

        private bool staleSweep;
        private float testUntil = -1f;
        private bool wasEnabled;
        private bool active;
        private Tuning activeTuning;
        private float statusAt;
        private float debugAt;
        private float rateAt;
        private float prefetchAt;
        /// <summary>
        /// Axis and sign the closed references were last computed under; -1 forces a reset on the
        /// first tick.
        /// </summary>
        private int refAxis = -1;
        private float refSign;
        private bool portraitMapDirty;
        private bool preCullLogged;
        /// <summary>
        /// Static so the face bone dump is written once per session, not once per driver.
        /// </summary>
        private static bool faceBonesLogged;
        /// <summary>
        /// One delegate instance kept so the same reference can be removed from Camera.onPreCull.
        /// </summary>
        private UnityEngine.Camera.CameraCallback preCullCb;

        private string status = "mouth: idle";
        private string portraitStatus = "portraits: none";

        public string Status { get { return status; } }
        public string PortraitStatus { get { return portraitStatus; } }

        // proves the jaw resolution without audio: for a few seconds the active vessel's crew rigs are
        // resolved and flap, and the number of rigs found is logged and shown in the status line
        public void TestMouth(float seconds)
        {
            try
            {
                float now = Time.unscaledTime;
                // A test lasts at least 0.1 s even for a zero or negative request.
                testUntil = now + Math.Max(0.1f, seconds);
                // Cleared so names in the resolve back-off are tried again now rather than after
                // RetryResolve.
                missingUntil.Clear();
                int found = 0;
                int crew = 0;
                Vessel v = FlightGlobals.ActiveVessel;
                if (v != null)
                {
                    foreach (ProtoCrewMember pcm in v.GetVesselCrew())
                    {
                        if (pcm == null) continue;
                        crew++;
                        if (GetRig(pcm.name, now) != null) found++;
                    }
                }
                status = "mouth test: " + found + " of " + crew + " crew rig(s) found, " + seconds.ToString("0.0") + " s";
                Log.Info(status);
            }
            catch (Exception ex) { Log.Exception("MouthDriver.TestMouth", ex); }
        }

        // rigs and portrait state go with their avatars when the addon tears down, e.g. on the KSC switch
        public void Invalidate()
        {
            // Jaws still holding our write go back to the animator pose before the rigs are
            // forgotten.
            RestoreAll();
            rigs.Clear();
            portraitCams.Clear();
            portraitTextures.Clear();
            missingUntil.Clear();
            active = false;
        }

        // own-crew assignment changed: the rigs are resolved again, but the jaw bones of the old avatars are
        // left alone since those may be kerbals that were just sent to a seat or an EVA and still have live bones
        public void CrewChanged()
        {
            // Later entries overwrite earlier stale ones of the same name; the stale rigs are
            // restored or reclaimed on the next tick.
            foreach (KeyValuePair<string, Rig> e in rigs) stale[e.Key] = e.Value;
            rigs.Clear();
            portraitCams.Clear();
            portraitTextures.Clear();
            missingUntil.Clear();
            portraitMapDirty = true;
            // Zero makes the next tick resolve the active crew at once.
            prefetchAt = 0f;
            staleSweep = true;
        }

        void OnEnable()
        {
            // the subscription is renewed on every enable, removed first so it is never added twice
            if (preCullCb == null) preCullCb = OnCameraPreCull;
            Camera.onPreCull -= preCullCb;
            Camera.onPreCull += preCullCb;
        }

        void OnDisable()
        {
            if (preCullCb != null) Camera.onPreCull -= preCullCb;
            active = false;
        }

        void OnDestroy()
        {
            if (preCullCb != null) Camera.onPreCull -= preCullCb;
            active = false;
            // Teardown goes on even when restoring a jaw throws.
            try { RestoreAll(); } catch (Exception) { }
            rigs.Clear();
            stale.Clear();
            portraitCams.Clear();
            portraitTextures.Clear();
        }

        void LateUpdate()
        {
            try { Tick(); }
            catch (Exception ex)
            {
                // Keeps the pre-cull from writing jaws with state a failed tick may have left half
                // updated.
                active = false;
                Log.Exception("MouthDriver.LateUpdate", ex);
            }
        }

        private void Tick()
        {
            Settings s = host != null ? host.settings : null;
            // Any missing piece turns the whole driver off; a tick only runs in the flight scene.
            bool on = s != null && host.Started && s.mouthAnimation && HighLogic.LoadedSceneIsFlight;
            if (!on)
            {
                active = false;
                // The off transition restores and clears the rigs once, not on every off frame.
                if (wasEnabled)
                {
                    Invalidate();
                    status = "mouth: off";
                    portraitStatus = "portraits: off";
                }
                wasEnabled = false;
                return;
            }
            wasEnabled = true;
            Tuning tu = s.tuning;
            float now = Time.unscaledTime;
            // Clamped to 0 to 0.1 s so a hitch or pause does not jump envelopes, fades or the flap
            // phase; e.g. a 0.5 s frame advances them by 0.1 s.
            float dt = Math.Min(Math.Max(0f, Time.unscaledDeltaTime), 0.1f);
            bool test = now < testUntil;

            CheckReferenceAxis(tu);
            CollectSpeakers();
            work.Clear();

            // Two channels speaking for the same kerbal drive the rig once, from the first channel
            // found.
            for (int i = 0; i < speakingCount; i++)
            {
                VoiceChannel ch = speakingCh[i];
                Rig rg = GetRig(ch.speaker.name, now);
                if (rg == null || work.Contains(rg)) continue;
                work.Add(rg);
                Observe(rg, tu, true);
                Warm(rg, dt);
                // Warm runs before Target and Drive, so the closed reference exists before the
                // first driven write.
                rg.rawTarget = Target(rg, ch, dt, tu);
                Drive(rg, true, dt, tu);
            }

            // the active vessel's crew is resolved on this low cadence, so a rig built later
            // lipsyncs without waiting for a scene re-entry
            if (test || now >= prefetchAt)
            {
                prefetchAt = now + PrefetchEvery;
                ResolveActiveCrew(now);
            }
            if (staleSweep)
            {
                staleSweep = false;
                // Only stale rigs not reclaimed by GetRig during this tick are restored here.
                RestoreRigs(stale.Values);
                stale.Clear();
            }

            dropKeys.Clear();
            foreach (KeyValuePair<string, Rig> e in rigs)
            {
                Rig r = e.Value;
                // A destroyed jaw or root compares equal to null under Unity, so such rigs are
                // collected and removed after the loop.
                if (r.jaw == null || r.root == null)
                {
                    dropKeys.Add(e.Key);
                    continue;
                }
                if (work.Contains(r)) continue;
                // Voice state is reset so a rig that starts speaking again begins from silence.
                r.env = 0f;
                r.silentFor = 0f;
                r.signalSeen = false;
                r.lastClip = null;
                Observe(r, tu, true);
                Warm(r, dt);
                if (test)
                {
                    r.flapT += dt;
                    r.flapping = true;
                    r.rawTarget = MouthMath.Flap(r.flapT, r.seed);
                    Drive(r, true, dt, tu);
                    continue;
                }
                r.flapping = false;
                r.rawTarget = 0f;
                // The reference relaxes only when fully faded out, while the animator alone owns
                // the jaw.
                if (r.talkW <= 0f) Relax(r, dt);
                // Drive with talking false still fades the weight down and makes the final write
                // back to the animator pose.
                Drive(r, false, dt, tu);
            }
            for (int i = 0; i < dropKeys.Count; i++)
            {
                if (s.mouthDebug) Log.Info("Mouth: rig of " + dropKeys[i] + " is gone, dropped from the cache");
                rigs.Remove(dropKeys[i]);
                portraitMapDirty = true;
            }

            if (now >= rateAt)
            {
                rateAt = now + 1f;
                foreach (Rig r in rigs.Values)
                {
                    // Counts gathered over the last second become the rates shown in the portrait
                    // status.
                    r.portraitSeenRate = r.portraitSeen;
                    r.portraitAppliedRate = r.portraitApplied;
                    r.portraitSeen = 0;
                    r.portraitApplied = 0;
                    // A kerbal can rebuild its portrait camera or texture, which makes the id maps
                    // stale.
                    if (r.kerbal != null && (r.portraitCam != r.kerbal.kerbalCam || r.avatarTex != r.kerbal.avatarTexture))
                    {
                        portraitMapDirty = true;
                    }
                }
            }
            // the portrait map is rebuilt whenever a rig or a kerbal's portrait camera or texture changed
            if (portraitMapDirty) RebuildPortraitMap();

            // Stored for the pre-cull, which runs outside Tick and has no settings of its own.
            activeTuning = tu;
            active = true;
            if (now >= statusAt)
            {
                statusAt = now + 0.5f;
                status = BuildStatus(tu, test);
                portraitStatus = BuildPortraitStatus();
            }
            if (s.mouthDebug && now >= debugAt && (speakingCount > 0 || test))
            {
                debugAt = now + 1f;
                Log.Info("Mouth debug: " + status + " / " + portraitStatus);
            }
        }

        // per-clip loudness envelope, built once per clip from its PCM samples; null when
        // the clip is not readable (still loading, compressed in memory, streamed), so the caller can
        // fall back to the old real-time output data for that clip
        private float[] TrackOf(AudioClip clip)
        {
            if (clip == null) return null;
            int id = clip.GetInstanceID();
            float[] t;
            // A cached null means the clip is known unreadable and is not tried again while it
            // stays in the cache.
            if (tracks.TryGetValue(id, out t)) return t;
            t = null;
            try
            {
                // Only fully decoded clips under 60 s at 48 kHz are read, e.g. 2,880,000 frames;
                // longer ones would cost a large array.
                if (clip.loadType == AudioClipLoadType.DecompressOnLoad && clip.loadState == AudioDataLoadState.Loaded
                    && clip.samples > 0 && clip.channels > 0 && clip.samples < 60 * 48000)
                {
                    float[] data = new float[clip.samples * clip.channels];
                    if (clip.GetData(data, 0))
                    {
                        t = MouthMath.Envelope(data, clip.channels, clip.frequency, 0.01f);
                    }
                }
            }
            catch (Exception) { t = null; }
            if (t != null) tracksBuilt++; else tracksFailed++;
            // Logged only for the first failure of the session, not once per clip.
            if (tracksFailed == 1 && t == null) Log.Info("Mouth: no samples for clip " + clip.name + " (" + clip.loadType + "), the mouth follows the output for such clips");
            // The instance id keys the cache, so a clip loaded again under a new id is analysed
            // again.
            tracks[id] = t;
            trackOrder.Enqueue(id);
            while (trackOrder.Count > TrackKeep) tracks.Remove(trackOrder.Dequeue());
            return t;
        }

        // the mouth openness of a kerbal's jaw right now, 0 to 1, for the sibling mood animation driver
        public float Speech(string name)
        {
            Rig r;
            // Zero unless the rig is driven by a voice this frame; an unknown or null name also
            // gives zero.
            return name != null && rigs.TryGetValue(name, out r) && r.speaking ? r.open : 0f;
        }

        // voices on the crew channels and the callout channel, nothing allocated per frame
        private void CollectSpeakers()
        {
            speakingCount = 0;
            VoiceChannel[] ch = host.crew;
            int need = (ch != null ? ch.Length : 0) + 1;
            // The array only grows, and each channel adds at most one entry, so AddSpeaker cannot
            // overrun it.
            if (speakingCh.Length < need) speakingCh = new VoiceChannel[need];
            if (ch != null) for (int i = 0; i < ch.Length; i++) AddSpeaker(ch[i]);
            AddSpeaker(host.calloutCh);
        }

        private void AddSpeaker(VoiceChannel c)
        {
            // Paused, idle or speakerless channels are skipped, so their kerbals fall into the
            // idle pass.
            if (c == null || c.src == null || !c.Busy || c.paused || c.speaker == null) return;
            speakingCh[speakingCount++] = c;
        }

        private float Target(Rig r, VoiceChannel c, float dt, Tuning tu)
        {
            AudioSource src = c.src;
            // Reference comparison sees a new clip on the same source, which resets the envelope,
            // flap phase and portrait phase.
            if (!ReferenceEquals(r.lastClip, src.clip))
            {
                r.lastClip = src.clip;
                r.track = TrackOf(src.clip);
                r.env = 0f;
                r.silentFor = 0f;
                r.signalSeen = false;
                r.flapT = 0f;
                r.portraitPhase = false;
            }

            // a readable clip drives the mouth from its own samples, read ahead by the configured lead so the
            // jaw arrives together with the sound; the lead is scaled by the pitch
            if (r.track != null)
            {
                // The look-ahead in clip seconds scales with pitch: a lead of 0.05 s at pitch 2
                // reads 0.1 s ahead.
                float look = src.time + tu.mouthLead * Math.Abs(src.pitch);
                r.signalSeen = true;
                r.silentFor = 0f;
                r.flapping = false;
                r.env = MouthMath.EnvelopeAt(r.track, 0.01f, look);
                return MouthMath.EnvelopeOpen(r.env);
            }

            // an unreadable clip: real-time output, per frame
            float vol = src.volume;
            float rms = 0f;
            bool dark;
            // A muted or near-silent source counts as dark without reading output.
            if (vol < 0.001f || src.mute)
            {
                dark = true;
            }
            else
            {
                src.GetOutputData(buf, 0);
                dark = MouthMath.Peak(buf, BufLen) < 1e-6f;
                // RMS is divided by volume so a quiet source opens the mouth like a loud one; the
                // 0.05 floor bounds the gain at 20.
                rms = MouthMath.Rms(buf, BufLen) / Math.Max(0.05f, vol);
            }
            if (dark) r.silentFor += dt; else { r.silentFor = 0f; r.signalSeen = true; }
            // Flapping starts only if no sound was ever seen on this clip; a pause inside speech
            // follows the envelope toward closed.
            if (!r.signalSeen && r.silentFor > SilentFlapAfter)
            {
                r.flapping = true;
                r.flapT += dt;
                return MouthMath.Flap(r.flapT, r.seed);
            }
            r.flapping = false;
            r.env = MouthMath.Follow(r.env, rms, dt, tu.mouthAttack, tu.mouthRelease);
            return MouthMath.Open(r.env, tu.mouthGate, tu.mouthGain);
        }

        // the jaw ramps between the animator's own pose and the keyframed open pose over a few frames; an
        // interrupted fade resumes from where it is, a jaw that never reached the open pose needs no final write
        private void Drive(Rig r, bool talking, float dt, Tuning tu)
        {
            r.speaking = talking;
            float tgt = talking ? r.rawTarget : 0f;
            // Fixed time constants, so the jaw opens a little faster than it closes.
            r.open = MouthMath.Follow(r.open, tgt, dt, 0.025f, 0.06f);
            if (tgt <= 0f && r.open < CloseEps) r.open = 0f;
            r.talkW = MouthMath.RampWeight(r.talkW, talking, dt, TalkFade);
            // Fully faded with no write pending: the jaw is left wholly to the animator and
            // nothing is written.
            if (r.talkW <= 0f && !r.needFinal) return;
            Write(r, Compose(r, r.open, tu));
            // A portrait snapshot is requested for every written frame when the tuning enables
            // refresh.
            if (r.kerbal != null && tu.portraitRefresh > 0.5f && host.portraits != null) host.portraits.Request(r.kerbal);
        }

        // read the jaw as the animator left it this frame, before anything of ours is on it, and keep the reference current
        private void Observe(Rig r, Tuning tu, bool frame)
        {
            Quaternion pose = r.jaw.localRotation;
            // A pose that differs from our last write means something else set the jaw since, most
            // likely the animator.
            bool external = r.hasWritten && !Same(pose, r.lastWritten);
            // While our own write is still on the jaw it is not mistaken for the animator's pose.
            if (!r.hasWritten || external)
            {
                r.animPose = pose;
                // Only the per-frame observation updates this flag, not the pre-cull one.
                if (frame) r.animatorWrites = r.hasWritten;
                TrackClosed(r, pose, tu);
            }
            else if (frame) r.animatorWrites = false;
        }

        // the reference pose and the closed reference are taken only after a run of observations and some
        // time have passed, so a snapshot that has not settled is never captured
        private static void Warm(Rig r, float dt)
        {
            if (r.warm) return;
            r.warmFrames++;
            r.warmAge += dt;
            if (!MouthMath.RefWarm(r.warmFrames, r.warmAge, WarmFrames, WarmTime)) return;
            r.warm = true;
            // A rig already talking when it warms keeps its creation pose as reference, since the
            // animPose may include our own writes.
            if (r.talkW <= 0f) r.refPose = r.animPose;
            r.closedRef = r.refPose;
        }

        // the idle reference following the pose the Animator keeps writing, so a sustained pitch or turn
        // is not remembered as the closed jaw. A one-frame spike pulls the reference only a few degrees,
        // recovered over seconds, never a whole run
        private static void Relax(Rig r, float dt)
        {
            if (!r.warm) return;
            Quaternion toward = Quaternion.RotateTowards(r.refPose, r.animPose, MaxRefDrift);
            // Moves the closed reference a fraction of the way per frame set by dt against the 20
            // s constant.
            r.closedRef = Quaternion.Slerp(r.closedRef, toward, MouthMath.DecayAlpha(dt, RefRelaxTau));
        }

        // the closed reference moves to an observed pose that is less open, bounded by the drift cap
        // around the reference pose
        private void TrackClosed(Rig r, Quaternion pose, Tuning tu)
        {
            // Before warm-up the reference pose is an unsettled snapshot, so the closed reference
            // is not tracked.
            if (!r.warm) return;
            Quaternion toward = Quaternion.RotateTowards(r.refPose, pose, MaxRefDrift);
            // The closed reference only moves toward a less open pose, never toward a more open
            // one.
            if (OpenAngle(r, toward, tu) < OpenAngle(r, r.closedRef, tu)) r.closedRef = toward;
        }

        // signed angle of a pose from the reference around the configured hinge axis: positive is the open
        // direction, the inverted field negates the axis signs in case the close direction differs
        private static float OpenAngle(Rig r, Quaternion q, Tuning tu)
        {
            Quaternion rel = Quaternion.Inverse(r.refPose) * q;
            float sign = tu.mouthInvert > 0.5f ? -1f : 1f;
            return sign * MouthMath.HingeAngleDeg(rel.x, rel.y, rel.z, rel.w, MouthMath.AxisIndex(tu.mouthAxis));
        }

        // exactly no change at zero weight and exactly the full pose at weight one, a true no-op while silent
        private static Quaternion Compose(Rig r, float open, Tuning tu)
        {
            float w = MouthMath.Smooth01(r.talkW);
            // At zero weight the animator's own pose is written back unchanged.
            if (w <= 0f) return r.animPose;
            float sign = tu.mouthInvert > 0.5f ? -1f : 1f;
            // The opening is a rotation around the hinge axis on top of the closed reference, e.g.
            // open 0.5 with 20 deg gives 10 deg.
            Quaternion talked = r.closedRef * Quaternion.AngleAxis(sign * (open * tu.mouthOpenDeg), AxisVector(tu.mouthAxis));
            return w >= 1f ? talked : Quaternion.Slerp(r.animPose, talked, w);
        }

        private static void Write(Rig r, Quaternion q)
        {
            Transform jaw = r.jaw;
            if (jaw == null) return;
            jaw.localRotation = q;
            // Read back after the write, so a later comparison in Same sees the rotation as Unity
            // stores it.
            r.lastWritten = jaw.localRotation;
            r.hasWritten = true;
            // While any weight remains, the next Drive must write even if the weight reaches zero,
            // to put the animator pose back.
            r.needFinal = r.talkW > 0f;
        }

        // a portrait frame pulls its crew rig's jaw before the crew camera draws it, found by the camera
        // or by the avatar texture it renders into
        private void OnCameraPreCull(Camera cam)
        {
            // A destroyed camera is not rejected here, only a reference that is null.
            if (!active || (portraitCams.Count == 0 && portraitTextures.Count == 0) || ReferenceEquals(cam, null)) return;
            try
            {
                Rig r;
                if (!portraitCams.TryGetValue(cam.GetInstanceID(), out r))
                {
                    RenderTexture target = cam.targetTexture;
                    if (ReferenceEquals(target, null) || !portraitTextures.TryGetValue(target.GetInstanceID(), out r)) return;
                }
                if (r.jaw == null) return;
                // our own snapshot render mutates the rig and reads its camera, which would loop here
                if (PortraitRefresh.Rendering) return;
                r.portraitSeen++;
                // The portrait is counted but not written while the rig is not talking.
                if (r.talkW <= 0f) return;
                Tuning tu = activeTuning;
                if (tu == null) return;
                // Observed without frame so the animator flag set by Tick is kept.
                Observe(r, tu, false);

                float open = r.open;
                // voiced frames alternate two jaw states in the portrait
                if (r.speaking && tu.mouthPortraitAlternate > 0.5f)
                {
                    bool voiced = r.rawTarget > VoicedTarget || r.open > VoicedOpen;
                    // the phase flips at most once per frame, so every camera of a frame shows the same phase
                    if (voiced && r.portraitFlipFrame != Time.frameCount)
                    {
                        r.portraitPhase = !r.portraitPhase;
                        r.portraitFlipFrame = Time.frameCount;
                    }
                    open = MouthMath.PortraitOpen(r.portraitPhase, voiced, r.open, PortraitOpenFloor, PortraitClosed);
                }
                Write(r, Compose(r, open, tu));
                r.portraitApplied++;
            }
            catch (Exception ex)
            {
                if (!preCullLogged)
                {
                    preCullLogged = true;
                    Log.Exception("MouthDriver.OnCameraPreCull", ex);
                }
            }
        }

        // a changed hinge axis or direction resets each rig's closed reference under the new mapping
        private void CheckReferenceAxis(Tuning tu)
        {
            int ax = MouthMath.AxisIndex(tu.mouthAxis);
            float sign = tu.mouthInvert > 0.5f ? -1f : 1f;
            // Unchanged axis and sign is the common case and returns without touching any rig.
            if (ax == refAxis && sign == refSign) return;
            refAxis = ax;
            refSign = sign;
            foreach (Rig r in rigs.Values)
            {
                // The closed reference starts over at the reference pose and is then tracked
                // against the current pose under the new mapping.
                r.closedRef = r.refPose;
                TrackClosed(r, r.animPose, tu);
            }
        }

        // the crew camera and avatar texture of each resolved rig are mapped by instance id for the pre-cull
        private void RebuildPortraitMap()
        {
            portraitMapDirty = false;
            portraitCams.Clear();
            portraitTextures.Clear();
            foreach (Rig r in rigs.Values)
            {
                // Camera and texture are taken fresh from the kerbal, which may have made them
                // after the rig was resolved.
                if (r.kerbal != null) { r.portraitCam = r.kerbal.kerbalCam; r.avatarTex = r.kerbal.avatarTexture; }
                if (r.avatarTex != null) portraitTextures[r.avatarTex.GetInstanceID()] = r;
                if (r.portraitCam == null) continue;
                r.portraitCamId = r.portraitCam.GetInstanceID();
                portraitCams[r.portraitCamId] = r;
            }
        }

        private static bool Same(Quaternion a, Quaternion b)
        {
            // Per-component compare within 1e-5; q and -q are the same rotation but compare as
            // different here.
            return Math.Abs(a.x - b.x) < 1e-5f && Math.Abs(a.y - b.y) < 1e-5f && Math.Abs(a.z - b.z) < 1e-5f && Math.Abs(a.w - b.w) < 1e-5f;
        }

        private static Vector3 AxisVector(float axis)
        {
            switch (MouthMath.AxisIndex(axis))
            {
                case 0: return Vector3.right;
                case 1: return Vector3.up;
                default: return Vector3.forward;
            }
        }

        private void RestoreAll()
        {
            RestoreRigs(rigs.Values);
            RestoreRigs(stale.Values);
            stale.Clear();
            staleSweep = false;
        }

        // a jaw that still holds our last write goes back to the animator's pose; best effort, never
        // raises on a destroyed transform
        private static void RestoreRigs(IEnumerable<Rig> list)
        {
            foreach (Rig r in list)
            {
                try
                {
                    // A jaw the animator has since rewritten is left as the animator set it.
                    if (r.jaw != null && r.hasWritten && Same(r.jaw.localRotation, r.lastWritten))
                    {
                        r.jaw.localRotation = r.animPose;
                    }
                }
                catch (Exception) { }
            }
        }

        private void ResolveActiveCrew(float now)
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null) return;
            List<ProtoCrewMember> crew = v.GetVesselCrew();
            for (int i = 0; i < crew.Count; i++)
            {
                if (crew[i] == null) continue;
                GetRig(crew[i].name, now);
            }
        }

        private Rig GetRig(string name, float now)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Rig r;
            if (rigs.TryGetValue(name, out r))
            {
                // A cached rig whose jaw or root was destroyed is dropped and resolved again.
                if (r.jaw != null && r.root != null) return r;
                rigs.Remove(name);
                portraitMapDirty = true;
            }
            float retryAt;
            // A name still in its back-off returns null without walking the scene.
            if (missingUntil.TryGetValue(name, out retryAt) && now < retryAt) return null;
            r = Resolve(name);
            if (r == null)
            {
                missingUntil[name] = now + RetryResolve;
                return null;
            }
            Rig old;
            if (stale.TryGetValue(name, out old))
            {
                stale.Remove(name);
                // Only the same jaw transform keeps the old rig and its warm state; a different
                // avatar gets the new rig, and the old jaw is restored.
                if (old.jaw != null && ReferenceEquals(old.jaw, r.jaw))
                {
                    // the same avatar came back, its idle reference and written pose are still valid
                    old.root = r.root;
                    old.eva = r.eva;
                    old.kerbal = r.kerbal;
                    old.portraitCam = r.portraitCam;
                    r = old;
                }
                else RestoreRigs(new[] { old });
            }
            missingUntil.Remove(name);
            rigs[name] = r;
            portraitMapDirty = true;
            return r;
        }

        // looks for the kerbal among the active vessel's IVA crew, then among the loaded EVA vessels;
        // a body that is not built yet resolves on a later visit
        private Rig Resolve(string name)
        {
            bool dbg = host != null && host.settings != null && host.settings.mouthDebug;
            try
            {
                Vessel av = FlightGlobals.ActiveVessel;
                // An active EVA vessel has no IVA crew to search, so only the loaded EVA vessels
                // are walked.
                if (av != null && !av.isEVA)
                {
                    List<ProtoCrewMember> crew = av.GetVesselCrew();
                    for (int i = 0; i < crew.Count; i++)
                    {
                        ProtoCrewMember pcm = crew[i];
                        if (pcm == null || pcm.name != name) continue;
                        Kerbal k = pcm.KerbalRef;
                        if (k == null)
                        {
                            if (dbg) Log.Info("Mouth: " + name + " has no KerbalRef (IVA not spawned)");
                            // A crew member without an IVA body does not fall back to the EVA
                            // search in this loop, though the EVA walk still runs after it.
                            break;
                        }
                        Rig r = MakeRig(name, k.transform, false, pcm.gender.ToString(), dbg);
                        if (r != null)
                        {
                            r.kerbal = k;
                            r.portraitCam = k.kerbalCam;
                            if (dbg) Log.Info("Mouth: " + name + " portrait camera " + (r.portraitCam != null ? r.portraitCam.name : "not created yet"));
                            return r;
                        }
                        break;
                    }
                }

                List<Vessel> loaded = FlightGlobals.VesselsLoaded;
                for (int vi = 0; vi < loaded.Count; vi++)
                {
                    Vessel v = loaded[vi];
                    if (v == null || !v.isEVA || v.rootPart == null) continue;
                    List<ProtoCrewMember> crew = v.GetVesselCrew();
                    // An EVA vessel is matched by its first crew member's name.
                    if (crew.Count == 0 || crew[0] == null || crew[0].name != name) continue;
                    KerbalEVA eva = v.rootPart.GetComponent<KerbalEVA>();
                    Transform root = eva != null ? eva.transform : v.rootPart.transform;
                    Rig r = MakeRig(name, root, true, crew[0].gender.ToString(), dbg);
                    if (r != null) return r;
                }
                if (dbg) Log.Info("Mouth: no rig found for " + name);
            }
            catch (Exception ex) { Log.Exception("MouthDriver.Resolve", ex); }
            return null;
        }

        private static Rig MakeRig(string name, Transform root, bool eva, string gender, bool dbg)
        {
            Transform jaw = FindJaw(root);
            if (jaw == null)
            {
                if (dbg) Log.Info("Mouth: " + (eva ? "EVA" : "IVA") + " " + name + " (" + gender + "): no lowerJaw bone under " + root.name + ", jaw-like names: " + JawLikeNames(root));
                return null;
            }
            // the bones under the jaw's parent are logged once per session
            if (!faceBonesLogged && jaw.parent != null)
            {
                faceBonesLogged = true;
                StringBuilder head = new StringBuilder();
                Transform[] sib = jaw.parent.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < sib.Length; i++) head.Append(head.Length == 0 ? string.Empty : ", ").Append(sib[i].name);
                Log.Info("Mouth: head bones of " + name + " under " + jaw.parent.name + ": " + head);
            }
            Rig r = new Rig();
            r.name = name;
            r.root = root;
            r.jaw = jaw;
            r.eva = eva;
            // Derived from the name, so each kerbal gets the same flap pattern every time and crew
            // members differ.
            r.seed = StableHash.Hash(name, 9);
            r.refPose = jaw.localRotation;
            r.animPose = r.refPose;
            r.closedRef = r.refPose;
            r.lastWritten = r.refPose;
            if (dbg)
            {
                Vector3 e = jaw.localEulerAngles;
                Animator animator = root.GetComponentInChildren<Animator>(true);
                Log.Info("Mouth: " + (eva ? "EVA" : "IVA") + " " + name + " (" + gender + "): jaw " + PathOf(jaw, root) + ", local rot " + e.x.ToString("0.0") + "/" + e.y.ToString("0.0") + "/" + e.z.ToString("0.0") + ", animator " + (animator != null ? (animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "no controller") + " culling " + animator.cullingMode : "none"));
            }
            return r;
        }

        private static Transform FindJaw(Transform root)
        {
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            Transform best = null;
            int bestDepth = int.MaxValue;
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                string name = t.name;
                // The exact bone name wins at once; otherwise the shallowest name containing
                // lowerjaw is chosen, skipping end and be_ bones.
                if (name == "bn_lowerJaw01") return t;
                string low = name.ToLowerInvariant();
                if (!low.Contains("lowerjaw")) continue;
                if (low.Contains("end") || low.StartsWith("be_")) continue;
                int depth = Depth(t, root);
                if (depth < bestDepth)
                {
                    best = t;
                    bestDepth = depth;
                }
            }
            return best;
        }

        private static string JawLikeNames(Transform root)
        {
            StringBuilder sb = new StringBuilder();
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                string n = all[i].name.ToLowerInvariant();
                if (!n.Contains("jaw") && !n.Contains("mouth") && !n.Contains("chin")) continue;
                sb.Append(sb.Length == 0 ? string.Empty : ", ").Append(all[i].name);
            }
            return sb.Length == 0 ? "none" : sb.ToString();
        }

        private static int Depth(Transform t, Transform root)
        {
            int d = 0;
            // Counts steps to root; a transform not under root counts up to the scene top.
            while (t != null && t != root) { t = t.parent; d++; }
            return d;
        }

        private static string PathOf(Transform t, Transform root)
        {
            string p = t.name;
            while (t != root && t.parent != null)
            {
                t = t.parent;
                p = t.name + "/" + p;
            }
            return p;
        }

        private string BuildStatus(Tuning tu, bool test)
        {
            StringBuilder sb = new StringBuilder();
            // The axis letter comes from indexing into XYZ, so AxisIndex is expected to return 0
            // to 2.
            sb.Append("mouth: ").Append(rigs.Count).Append(" rig(s), axis ").Append("XYZ"[MouthMath.AxisIndex(tu.mouthAxis)]).Append(tu.mouthInvert > 0.5f ? " inverted" : string.Empty).Append(", ").Append(tu.mouthOpenDeg.ToString("0")).Append(" deg");
            sb.Append(", tracks ").Append(tracksBuilt).Append(" built ").Append(tracksFailed).Append(" without samples");
            if (test) sb.Append(", TEST");
            foreach (Rig r in rigs.Values)
            {
                if (r.talkW <= 0f && !work.Contains(r)) continue;
                sb.Append(" | ").Append(r.name).Append(r.eva ? " EVA" : " IVA").Append(" open ").Append(r.open.ToString("0.00")).Append(" w ").Append(r.talkW.ToString("0.00")).Append(r.flapping ? " flap" : (r.track != null ? " track " : " env ") + r.env.ToString("0.000")).Append(" ref ").Append(OpenAngle(r, r.closedRef, tu).ToString("0")).Append("/").Append(OpenAngle(r, r.animPose, tu).ToString("0")).Append(" deg").Append(r.animatorWrites ? " anim" : string.Empty);
            }
            // Speakers whose rig could not be resolved show only as this count.
            if (speakingCount > work.Count) sb.Append(" | ").Append(speakingCount - work.Count).Append(" speaker(s) without rig");
            return sb.ToString();
        }

        private string BuildPortraitStatus()
        {
            if (rigs.Count == 0) return "portraits: no rigs";
            StringBuilder sb = new StringBuilder("portraits (jaw writes / renders per s):");
            int shown = 0;
            foreach (Rig r in rigs.Values)
            {
                // EVA rigs are not listed in the portrait status.
                if (r.eva) continue;
                shown++;
                sb.Append(' ').Append(r.name).Append(' ');
                if (r.portraitCam == null && r.avatarTex == null) sb.Append("no cam");
                else sb.Append(r.portraitAppliedRate).Append('/').Append(r.portraitSeenRate);
                sb.Append(',');
            }
            if (shown == 0) return "portraits: only EVA rigs";
            // Drops the trailing comma; at least one rig was appended at this point.
            sb.Length--;
            return sb.ToString();
        }

        private sealed class Rig
        {
            public string name;
            public Transform root;
            public Transform jaw;
            public bool eva;
            public uint seed;
            public Kerbal kerbal;
            public Camera portraitCam;
            public int portraitCamId;
            public RenderTexture avatarTex;

            // pose bookkeeping, all local rotations
            public Quaternion refPose;
            public int warmFrames;
            public float warmAge;
            public bool warm;
            public Quaternion animPose;
            public Quaternion closedRef;
            public Quaternion lastWritten;
            public bool hasWritten;
            public bool needFinal;
            public bool animatorWrites;

            // voice analysis state per rig
            public bool speaking;
            public float talkW;
            public float env;
            public float rawTarget;
            public float open;
            public float silentFor;
            public bool signalSeen;
            public AudioClip lastClip;
            public float[] track;
            public bool flapping;
            public float flapT;
            public bool portraitPhase;

            // counted by the portrait pre-cull, turned into per-second rates for the status line
            public int portraitSeen;
            public int portraitApplied;
            public int portraitSeenRate;
            public int portraitAppliedRate;
            public int portraitFlipFrame = -1;
        }
    }
}
