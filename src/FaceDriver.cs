/*
 * Drives the face and head of every loaded kerbal in flight from the voice channels: an expression
 * float on the kerbal's Animator and a yaw and nod on its head bone. Update runs TickExpression,
 * which works out who speaks or listens, each face's mood target and weight, and leaves a snapshot
 * plus the exprPass flag. ApplyExpression then writes the Animator parameter from a player-loop
 * hook or from the coroutine. LateUpdate runs TickHead, which reads that value back, takes the
 * pose the Animator left on the bone and writes the turned pose. A camera pre-cull callback writes
 * the same pose again for portrait cameras, all sharing the faces dictionary keyed by kerbal name.
 */
using System;
using UnityEngine;

namespace Veldalix
{
    // Gives any loaded Kerbal a face.
    public class FaceDriver : MonoBehaviour
    {
        /// <summary>
        /// Source of settings, tuning, crew voice channels, the roster, stress, mouth and
        /// portraits; TickExpression treats a null host as "off", and the other ticks only reach
        /// host once that check has passed.
        /// </summary>
        public VeldalixAddon host;

        // Missing kerbals are retried at this interval, and never checked again within it.
        const float RetryResolve = 2f;

        // Rosters are re-read on a timer rather than every frame.
        const float PrefetchEvery = 2f;

        // The mood follows the voice over this time, and takes longer to settle back.
        const float MoodRise = 0.25f, MoodFall = 0.5f;

        // Below this the head is left alone, so an idle kerbal never turns at all.
        const float YawEps = 0.05f;

        // The rotatable head bone (EVA and IVA).
        const string HeadBone = "bn_headPivot_b01";

        /// <summary>
        /// Refreshed at most every half second by TickHead, and overwritten directly by TestFace
        /// and when the feature turns off.
        /// </summary>
        public string Status { get { return status; } } string status = "face: idle";

        // Seconds of a listener nod after a speaker stops.
        const float ListenNodTime = 0.5f;

        /// <summary>
        /// One Face per kerbal name; an entry whose root transform has been destroyed is dropped by
        /// DropDead or on its next GetFace lookup.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, Face> faces =
            new System.Collections.Generic.Dictionary<string, Face>();
        /// <summary>
        /// Name to the unscaled time before which Resolve is not tried again; a failure at 10 s
        /// leaves the name unresolved until 12 s. CrewChanged, TestFace and Invalidate clear it.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, float> missingUntil =
            new System.Collections.Generic.Dictionary<string, float>();

        // Portrait cameras, for re-applying the rotation just before a portrait renders.
        readonly System.Collections.Generic.Dictionary<int, Face> portraitCams =
            new System.Collections.Generic.Dictionary<int, Face>();
        // Portrait textures, for cameras that render into a kerbal's avatar texture.
        readonly System.Collections.Generic.Dictionary<int, Face> portraitTextures =
            new System.Collections.Generic.Dictionary<int, Face>();

        /// <summary>
        /// Scratch list so DropDead can remove keys after enumerating faces instead of during it.
        /// </summary>
        readonly System.Collections.Generic.List<string> dropKeys =
            new System.Collections.Generic.List<string>();
        /// <summary>
        /// Parallel to speakerMoods: the mood at index i belongs to the speaker at index i.
        /// </summary>
        readonly System.Collections.Generic.List<Face> speakers =
            new System.Collections.Generic.List<Face>();
        readonly System.Collections.Generic.List<float> speakerMoods =
            new System.Collections.Generic.List<float>();
        /// <summary>
        /// Scratch buffer of busy channels, grown in CollectSpeakers to crew count plus one for the
        /// callout channel; speakingCount is how many slots are filled this frame.
        /// </summary>
        VoiceChannel[] speakingCh = new VoiceChannel[8];
        int speakingCount;

        /// <summary>
        /// testUntil starts at -1 so "now &lt; testUntil" is false until TestFace sets a window.
        /// </summary>
        float testStart, testUntil = -1f;
        /// <summary>
        /// Deadlines in unscaled time; at zero the first comparison fires at once.
        /// </summary>
        float prefetchAt, statusAt, portraitCheckAt;
        /// <summary>
        /// crewDirty starts true so the first enabled tick runs Rebuild rather than the prefetch
        /// timer.
        /// </summary>
        bool crewDirty = true, portraitMapDirty, preCullLogged;
        /// <summary>
        /// wasEnabled records whether the last TickExpression found the feature on; active gates
        /// OnCameraPreCull and is set only after a complete TickHead.
        /// </summary>
        bool wasEnabled, active;

        /// <summary>
        /// The tuning captured by TickExpression, so TickHead and the pre-cull callback use the
        /// same values as the frame's expression pass.
        /// </summary>
        Tuning activeTuning;

        Camera.CameraCallback preCullCb;

        bool exprOn, headOn;

        /// <summary>
        /// Snapshot handed from TickExpression to ApplyExpression, which may run from a static hook
        /// outside this component's update; exprPass is cleared at the start of every
        /// TickExpression and set again only at its end.
        /// </summary>
        bool exprPass, exprTest;
        float exprTestMood, exprWeight;
        float exprSign = 1f;

        // The expression is written from a player-loop hook before the Animator
        // update, or from a coroutine when no hook could be installed.
        Coroutine exprLoop;
        bool hookAnim, hookFixed, lostLogged;
        /// <summary>
        /// HookApply is static, so the hooks reach the instance through this field; the last
        /// instance to install hooks is the one that gets called.
        /// </summary>
        static FaceDriver current;
        /// <summary>
        /// Counts of held and lost overrides since the last status build, which resets them.
        /// </summary>
        int overrideOk, overrideLost;

        void OnEnable()
        {
            // The delegate is cached so the same instance can later be unsubscribed; a fresh
            // method-group conversion would not match it.
            if (preCullCb == null) preCullCb = OnCameraPreCull;
            // Not += alone: a subscription made twice would compose the head rotation twice.
            Camera.onPreCull -= preCullCb;
            Camera.onPreCull += preCullCb;
            // Hooks are installed before the coroutine starts, so its first pass already sees
            // whether hookAnim took.
            InstallHooks();
            exprLoop = StartCoroutine(ExpressionLoop());
        }

        /// <summary>
        /// Clearing active and exprPass makes any pre-cull callback or hook that still fires in
        /// this state return without touching a bone or Animator.
        /// </summary>
        void OnDisable()
        {
            if (preCullCb != null) Camera.onPreCull -= preCullCb;
            active = false;
            exprPass = false;
            RemoveHooks();
            if (exprLoop != null) { StopCoroutine(exprLoop); exprLoop = null; }
        }

        /// <summary>
        /// If Insert throws, the flags stay false and the coroutine takes over the expression pass;
        /// the log line records which path is in use.
        /// </summary>
        void InstallHooks()
        {
            current = this;
            try
            {
                // The marker types are the keys later passed to LoopHook.Remove; each hook calls
                // HookApply, the fixed one from the FixedUpdate phase with the snapshot the
                // previous Update left.
                hookAnim = LoopHook.Insert(typeof(ExprBeforeAnimation),
                    typeof(UnityEngine.PlayerLoop.PreLateUpdate.DirectorUpdateAnimationBegin),
                    HookApply);
                hookFixed = LoopHook.Insert(typeof(ExprBeforeFixedAnimation),
                    typeof(UnityEngine.PlayerLoop.FixedUpdate.DirectorFixedUpdate),
                    HookApply);
            }
            catch (Exception e) { Log.Exception("FaceDriver.InstallHooks", e); }
            Log.Info("Face: expression pass "
                + (hookAnim ? "before the Animator" : "in a coroutine (no animation hook)")
                + (hookFixed ? ", also before Fixed-mode Animators" : ", no hook for Fixed-mode Animators"));
        }
        /// <summary>
        /// current is cleared only when it still points here, so disabling one instance does not
        /// unhook a newer one.
        /// </summary>
        void RemoveHooks()
        {
            if (ReferenceEquals(current, this)) current = null;
            try
            {
                if (hookAnim) LoopHook.Remove(typeof(ExprBeforeAnimation));
                if (hookFixed) LoopHook.Remove(typeof(ExprBeforeFixedAnimation));
            }
            catch (Exception e) { Log.Exception("FaceDriver.RemoveHooks", e); }
            // Flags are reset even when Remove threw, so a later InstallHooks starts from a known
            // state.
            hookAnim = hookFixed = false;
        }

        static void HookApply()
        {
            // A failure clears exprPass, so no further hook or coroutine pass writes until the
            // next TickExpression rebuilds the snapshot.
            var d = current; if (d == null) return;
            try { d.ApplyExpression(); }
            catch (Exception e) { d.exprPass = false; Log.Exception("FaceDriver.HookApply", e); }
        }

        /// <summary>
        /// Yields first, so each pass runs after that frame's Update has produced the snapshot.
        /// </summary>
        System.Collections.IEnumerator ExpressionLoop()
        {
            while (true)
            {
                yield return null;
                // With the animation hook installed the coroutine keeps looping but does nothing.
                if (hookAnim) continue;
                // Without the animation hook the coroutine applies the expression.
                try { ApplyExpression(); }
                catch (Exception e) { exprPass = false; Log.Exception("FaceDriver.ExpressionLoop", e); }
            }
        }

        void OnDestroy()
        {
            if (preCullCb != null) Camera.onPreCull -= preCullCb;
            RemoveHooks(); active = false;
            // RestoreAll puts heads back to their animated pose; its failure is swallowed so the
            // dictionaries are still cleared.
            try { RestoreAll(); } catch (Exception) {}
            faces.Clear(); portraitCams.Clear(); portraitTextures.Clear();
        }

        void Update()
        {
            try { TickExpression(); }
            catch (Exception e) { Log.Exception("FaceDriver.Update", e); }
        }

        void TickExpression()
        {
            // Cleared before any early return or exception, so ApplyExpression stays idle unless
            // this tick completes.
            exprPass = false;
            var st = host != null ? host.settings : null;
            // The feature counts as on only in flight, once host has started, with at least one of
            // the two settings enabled.
            bool on = st != null && host.Started && HighLogic.LoadedSceneIsFlight
                && (st.faceExpressions || st.headTurn);
            if (!on)
            {
                exprOn = headOn = false;
                // Invalidate runs only on the on-to-off transition, not on every frame spent off.
                if (wasEnabled) { Invalidate(); status = "face: off"; }
                wasEnabled = false;
                return;
            }
            wasEnabled = true;
            exprOn = st.faceExpressions;
            headOn = st.headTurn;
            Tuning tu = st.tuning;
            activeTuning = tu;

            float now = Time.unscaledTime;
            // Window focus and heavy loads produce a huge gap: a full dt would run
            // the smoothing straight to the target and read as a snap.
            float dt = Math.Min(Math.Max(0f, Time.unscaledDeltaTime), 0.1f);
            bool testing = now < testUntil;

            // A dirty crew rebuilds the face set; otherwise every PrefetchEvery seconds the active
            // crew is resolved and faces still lacking an expression parameter are checked again.
            if (crewDirty) Rebuild(now);
            else if (now >= prefetchAt) { prefetchAt = now + PrefetchEvery; ResolveActiveCrew(now); RecheckExpressions(); }
            DropDead();

            CollectSpeakers(now);

            // Per-frame roles are reset before being recomputed, so a kerbal who stopped speaking
            // loses the role this frame.
            foreach (var f in faces.Values) { f.speaking = false; f.listening = false; f.lookAt = null; f.lookScale = 0f; f.exprWritten = false; }

            // Speakers first, so a listener in the same part can be looked at.
            for (int i = 0; i < speakers.Count; i++)
            {
                var f = speakers[i];
                f.speaking = true;
                f.moodTarget = speakerMoods[i];
            }

            // A listener is any non-speaking face on the same vessel object as a speaker; with
            // several speakers their moods are combined pairwise through FaceMath.Stronger.
            foreach (var f in faces.Values)
            {
                if (f.speaking) continue;
                bool any = false;
                float mood = 0f;
                for (int i = 0; i < speakers.Count; i++)
                {
                    var sp = speakers[i];
                    // Speakers without a vessel never produce listeners.
                    if (sp.vessel == null || !ReferenceEquals(sp.vessel, f.vessel)) continue;
                    mood = any ? FaceMath.Stronger(mood, speakerMoods[i]) : speakerMoods[i];
                    any = true;

                    // Only a speaker in the same part is looked at.
                    if (f.lookAt == null && SamePart(f, sp)) { f.lookAt = sp; f.lookScale = 1f; }
                }
                if (any)
                {
                    f.listening = true;
                    f.moodTarget = FaceMath.ListenerMood(mood, f.faceStress, f.tenseAt, f.panicAt);
                }
            }

            // Speakers were skipped by the listener loop, so each speaker's lookAt is still null
            // here and is set to the closest other face in its part by squared distance between
            // look sources.
            for (int i = 0; i < speakers.Count; i++)
            {
                var f = speakers[i];
                Face best = null;
                float bestD = float.MaxValue;
                foreach (var o in faces.Values)
                {
                    if (ReferenceEquals(o, f) || !SamePart(o, f)
                        || o.lookSource == null || f.lookSource == null) continue;
                    float dd = (o.lookSource.position - f.lookSource.position).sqrMagnitude;
                    if (dd < bestD) { bestD = dd; best = o; }
                }
                // Half reach, towards the nearest kerbal in the same part.
                if (best != null) { f.lookAt = best; f.lookScale = 0.5f; }
            }

            // Computed every frame, but used only while a test window is open.
            float testMood = FaceMath.TestMood(now - testStart);
            foreach (var f in faces.Values)
            {
                bool active = f.speaking || f.listening;

                // Per-kerbal voice settings are read every frame.
                var kv = host.roster != null ? host.roster.Find(f.name) : null;
                f.stress = kv != null ? kv.sk : 0f;
                // calmStress is the lower of the kerbal's own stress and host's global stress, 0
                // when host has none.
                f.calmStress = Math.Min(f.stress, host.stress != null ? host.stress.stress : 0f);
                // faceStress trails stress at rate 1.5, so the fear shown on the face lags changes
                // in stress.
                f.faceStress = FaceMath.Follow(f.faceStress, f.stress, dt, 1.5f);
                f.badass = kv != null && kv.BadassEffective;
                f.tenseAt = kv != null ? kv.tenseAt : 0.3f;
                f.panicAt = kv != null ? kv.panicAt : 0.7f;

                // moodW rises over MoodRise while the kerbal speaks, listens or a test runs, and
                // decays over MoodFall otherwise.
                f.moodW = FaceMath.Ramp(f.moodW, active || testing, dt, MoodRise, MoodFall);
                if (testing) f.moodTarget = testMood;
            }

            // Any non-negative sign setting counts as +1.
            exprSign = tu.faceExpressionSign < 0f ? -1f : 1f;
            exprTest = testing;
            exprTestMood = testMood;
            exprWeight = FaceMath.Clamp01(tu.faceWeight);
            // With only head turning enabled exprPass stays false and no expression is written.
            exprPass = exprOn;
        }

        // Runs from the hooks before the Animator update, or from the coroutine.
        void ApplyExpression()
        {
            // Faces lacking the float parameter, an Animator or an expression system are skipped
            // one by one.
            if (!exprPass) return;

            foreach (var f in faces.Values)
            {
                if (!f.hasExpr || f.anim == null || f.kes == null) continue;

                // The Animator's own expression, flipped when exprSign is -1, so FaceMath always
                // works in one direction.
                float own = exprSign < 0f ? -f.kes.expression : f.kes.expression;
                float mood;
                float w;
                if (exprTest)
                {
                    mood = exprTestMood;
                    w = 1f;
                }
                else
                {
                    // The smoothed weight decides how far the mood target overrides the kerbal's
                    // own expression.
                    float a = FaceMath.Smooth01(f.moodW);

                    mood = FaceMath.FaceMood(f.moodTarget, a, own, f.faceStress,
                        f.tenseAt, f.panicAt);
                    // At zero weight, when the mood equals the own value and that value is not
                    // below the fear limit for calmStress, nothing is written and the Animator
                    // keeps its own value.
                    if (a <= 0f && Math.Abs(mood - own) < 0.0001f
                        && own >= FaceMath.LimitFear(-1f, f.calmStress)) continue;

                    w = FaceMath.StressWeight(exprWeight, f.faceStress,
                        f.tenseAt, f.panicAt);
                }
                if (w <= 0f) continue;

                // Outside a test the blended value is clamped by LimitFear in the sign-corrected
                // space and converted back; with exprSign -1 that is -LimitFear(-lastExpr,
                // calmStress).
                f.lastExpr = FaceMath.Blend(f.kes.expression, mood, w, exprSign);
                if (!exprTest)
                    f.lastExpr = exprSign * FaceMath.LimitFear(exprSign * f.lastExpr, f.calmStress);
                f.anim.SetFloat(f.exprHash, f.lastExpr);
                // Marks the value for CheckExpression, which runs in LateUpdate.
                f.exprWritten = true;
            }
        }

        // Reads back what the Animator holds for each expression written this frame.
        void CheckExpression()
        {
            foreach (var f in faces.Values)
            {
                if (!f.exprWritten || f.anim == null) continue;
                bool held = FaceMath.OverrideHeld(f.anim.GetFloat(f.exprHash), f.lastExpr);
                f.exprLost = !held;
                if (held) overrideOk++; else overrideLost++;
                if (!held && !lostLogged)
                {
                    lostLogged = true;
                    Log.Info("Face: expression override lost on " + f.name
                        + " (wrote " + f.lastExpr.ToString("0.00")
                        + ", read " + f.anim.GetFloat(f.exprHash).ToString("0.00")
                        + ", Animator " + f.anim.updateMode + "/" + f.anim.cullingMode
                        + ", hooks " + (hookAnim ? "anim" : "-") + (hookFixed ? "+fixed" : string.Empty) + ")");
                }
            }
        }

        void CollectSpeakers(float now)
        {
            // Both lists are refilled each frame, keeping them the same length.
            speakers.Clear(); speakerMoods.Clear();
            speakingCount = 0;
            var crew = host.crew;
            // One slot per crew channel plus one for the callout channel.
            int need = (crew != null ? crew.Length : 0) + 1;
            if (speakingCh.Length < need) speakingCh = new VoiceChannel[need];
            if (crew != null)
                for (int i = 0; i < crew.Length; i++) AddSpeaker(crew[i]);
            AddSpeaker(host.calloutCh);

            for (int i = 0; i < speakingCount; i++)
            {
                var ch = speakingCh[i];
                // AddSpeaker has already rejected channels without a speaker.
                var f = GetFace(ch.speaker.name, now);
                // GetFace returns null while a name is throttled; when two channels map to one
                // kerbal the first channel's mood is kept.
                if (f == null || speakers.Contains(f)) continue;
                speakers.Add(f);
                speakerMoods.Add(MoodOf(ch));
            }
        }

        void AddSpeaker(VoiceChannel c)
        {
            // Only busy, unpaused channels with a source and a speaker count as speaking.
            if (c == null || c.src == null || !c.Busy || c.paused || c.speaker == null) return;
            speakingCh[speakingCount++] = c;
        }

        // A named phrase gives band, event and phase; otherwise the speaker's band is used.
        static float MoodOf(VoiceChannel c)
        {
            var voice = c.speaker;
            string band = null, ev = null, phase = null;
            PhraseEntry entry = null;
            if (!string.IsNullOrEmpty(c.phraseKey) && PhraseClips.table != null)
                entry = PhraseClips.table.Get(c.phraseKey);
            if (entry != null) { band = entry.Band; ev = entry.Event; phase = entry.Phase; }
            // An empty band or the literal "none" falls back to the speaker's own band.
            if (string.IsNullOrEmpty(band) || band == "none")
                band = FaceMath.BandName((int)voice.band);
            return FaceMath.Mood(band, ev, phase, c.intercom, voice.BadassEffective);
        }

        /// <summary>
        /// EVA kerbals never share a part, and a null part never matches.
        /// </summary>
        static bool SamePart(Face a, Face b)
            => !a.eva && !b.eva && a.part != null && ReferenceEquals(a.part, b.part);

        // Runs after the Animators have written the bones this frame.
        void LateUpdate()
        {
            // A failure clears active so the pre-cull callback stops rewriting heads until a later
            // tick completes.
            try { TickHead(); }
            catch (Exception e) { active = false; Log.Exception("FaceDriver.LateUpdate", e); }
        }

        void TickHead()
        {
            if (!wasEnabled) { active = false; return; }
            // Read-back of the expression comes first, now that the Animators have run.
            CheckExpression();
            var tu = activeTuning;
            // Tuning is null until the first enabled TickExpression.
            if (tu == null) { active = false; return; }
            float now = Time.unscaledTime;
            float dt = Math.Min(Math.Max(0f, Time.unscaledDeltaTime), 0.1f);
            bool testing = now < testUntil;
            float test = FaceMath.TestYaw(now - testStart, tu.headTurnMaxDeg);

            foreach (var f in faces.Values)
            {
                if (f.head == null || f.root == null) continue;

                // Captures the pose the Animator left this frame before anything is composed on
                // top of it.
                Observe(f, true);

                if (!headOn) { f.yawTarget = 0f; }
                else if (testing) { f.yawTarget = test; }
                else if (f.lookAt != null && f.lookAt.lookSource != null)
                    f.yawTarget = AngleTo(f, f.lookAt.lookSource.position, tu);
                else
                    f.yawTarget = 0f;

                f.yaw = FaceMath.Follow(f.yaw, f.yawTarget, dt, tu.headTurnSpeed);
                // Snapping below YawEps lets yaw reach exactly zero, which is what ends the writes
                // below.
                if (f.yawTarget == 0f && Math.Abs(f.yaw) < YawEps) f.yaw = 0f;

                float nod = headOn && !testing ? NodTarget(f, dt, tu) : 0f;
                // The nod follows its target at a fixed rate of 14.
                f.nod = FaceMath.Follow(f.nod, nod, dt, 14f);
                if (nod == 0f && Math.Abs(f.nod) < YawEps) f.nod = 0f;

                // needFinal forces one more write after yaw and nod both reach zero; Compose then
                // returns the plain animated pose and Write clears needFinal.
                if (f.yaw != 0f || f.nod != 0f || f.needFinal)
                {
                    Write(f, Compose(f, f.yaw, f.nod, tu));
                    // Keep the portrait in step with the pose.
                    if (f.kerbal != null && tu.portraitRefresh > 0.5f && host.portraits != null)
                        host.portraits.Request(f.kerbal);
                }
            }

            // The portrait map is re-checked once a second.
            if (now >= portraitCheckAt)
            {
                // A face is marked dirty when its kerbal now reports a different camera or avatar
                // texture from the ones cached.
                portraitCheckAt = now + 1f;
                foreach (var f in faces.Values)
                    if (f.kerbal != null && (!ReferenceEquals(f.portraitCam, f.kerbal.kerbalCam)
                        || !ReferenceEquals(f.avatarTex, f.kerbal.avatarTexture)))
                        portraitMapDirty = true;
            }
            if (portraitMapDirty) RebuildPortraitMap();
            // Only now may OnCameraPreCull rewrite heads.
            active = true;

            if (now >= statusAt)
            {
                // Status text is rebuilt twice a second.
                statusAt = now + 0.5f;
                status = BuildStatus(tu, testing);
            }
        }

        // Nods on speech accents, plus a short listener nod after looking at a speaker.
        float NodTarget(Face f, float dt, Tuning tu)
        {
            // Only a listener looking at a speaker (lookScale 1) counts; a speaker's half-reach
            // look at a neighbour does not.
            bool looking = f.lookAt != null && f.lookScale >= 1f;
            // Looking away while not speaking and with mood above -0.3 starts a listener nod;
            // listenNodT of -1 means none is running.
            if (f.wasLooking && !looking && !f.speaking && f.moodTarget > -0.3f)
                f.listenNodT = 0f;
            f.wasLooking = looking;

            float accent = 0f;
            if (f.speaking && host.mouth != null)
                accent = host.mouth.Speech(f.name);
            // nodFast and nodSlow carry the accent filter's state between frames.
            accent = FaceMath.Accent(ref f.nodFast, ref f.nodSlow, accent, dt);

            float bell = 0f;
            if (f.listenNodT >= 0f)
            {
                f.listenNodT += dt;
                bell = FaceMath.ListenerNod(f.listenNodT, ListenNodTime);
                // After ListenNodTime the timer returns to -1; at dt 0.02 that is about 25 frames.
                if (f.listenNodT > ListenNodTime) f.listenNodT = -1f;
            }

            // The larger of the speech accent and 80% of the listener nod, scaled to degrees.
            float deg = tu.headNodDeg * Math.Max(accent, 0.8f * bell);
            return tu.headNodInvert > 0.5f ? -deg : deg;
        }

        /// <summary>
        /// Signed angle about the turn axis from the head's forward to the target, limited by
        /// FaceMath.TurnTarget using the maximum angle and the face's lookScale.
        /// </summary>
        static float AngleTo(Face f, Vector3 target, Tuning tu)
        {
            var axis = AxisWorld(f, tu);
            var fwd = ForwardWorld(f, tu);
            var dir = target - f.head.position;
            float deg = FaceMath.SignedAngleAround(axis.x, axis.y, axis.z,
                fwd.x, fwd.y, fwd.z, dir.x, dir.y, dir.z);
            return FaceMath.TurnTarget(deg, tu.headTurnMaxDeg, f.lookScale);
        }

        static Vector3 AxisWorld(Face f, Tuning tu)
        {
            // Axis index 0 uses root.right, 1 uses root.up, anything else root.forward.
            switch (FaceMath.AxisIndex(tu.headTurnAxis))
            {
                case 0: return f.root.right;
                case 1: return f.root.up;
                default: return f.root.forward;
            }
        }

        static Vector3 ForwardWorld(Face f, Tuning tu)
        {
            // With the Z axis, forward would lie on the axis itself, so root.up serves as forward
            // instead.
            var fwd = FaceMath.AxisIndex(tu.headTurnAxis) == 2 ? f.root.up : f.root.forward;
            return tu.headTurnInvert > 0.5f ? -fwd : fwd;
        }

        // The animated pose, turned about the head axis and nodded about the axis across it.
        static Quaternion Compose(Face f, float yaw, float nod, Tuning tu)
        {
            // At rest the animated pose is returned unchanged.
            if (yaw == 0f && nod == 0f) return f.animPose;
            var parent = f.head.parent;
            var axis = AxisWorld(f, tu);
            var localAxis = parent != null ? parent.InverseTransformDirection(axis) : axis;
            var rot = Quaternion.AngleAxis(yaw, localAxis);
            if (nod != 0f)
            {
                var side = Vector3.Cross(axis, ForwardWorld(f, tu));
                // A near-zero cross product means axis and forward are parallel, and the nod is
                // skipped rather than using an undefined axis.
                if (side.sqrMagnitude > 1e-6f)
                {
                    var localSide = parent != null
                        ? parent.InverseTransformDirection(side.normalized) : side.normalized;
                    rot = Quaternion.AngleAxis(nod, localSide) * rot;
                }
            }
            return rot * f.animPose;
        }

        // The localRotation the Animator last left is taken as the pose to be
        // turned. It is read every frame rather than cached.
        static void Observe(Face f, bool frame)
        {
            var q = f.head.localRotation;
            if (!f.hasWritten || !Same(q, f.lastWritten))
            {
                f.animPose = q;
                // animatorWrites becomes true only when the bone changed after an earlier write,
                // i.e. something else rewrote it.
                if (frame) f.animatorWrites = f.hasWritten;
            }
            else if (frame)
            {
                f.animatorWrites = false;
            }
        }

        static void Write(Face f, Quaternion q)
        {
            var head = f.head;
            if (head == null) return;
            head.localRotation = q;
            // Stored as read back from the bone, so later Same checks compare against what the
            // bone actually holds.
            f.lastWritten = head.localRotation;
            f.hasWritten = true;
            // A write with any turn left on requests one further write once both reach zero.
            f.needFinal = f.yaw != 0f || f.nod != 0f;
        }

        // Portraits are found by camera or by the camera's target texture.
        void OnCameraPreCull(Camera cam)
        {
            // Nothing is done until TickHead has completed or while no portrait is mapped.
            if (!active || (portraitCams.Count == 0 && portraitTextures.Count == 0)
                || ReferenceEquals(cam, null)) return;
            try
            {
                // Looked up first by camera, then by the texture the camera renders into.
                if (!portraitCams.TryGetValue(cam.GetInstanceID(), out var f))
                {
                    var tex = cam.targetTexture;
                    if (ReferenceEquals(tex, null)
                        || !portraitTextures.TryGetValue(tex.GetInstanceID(), out f)) return;
                }
                if (f.head == null || f.root == null) return;
                // Skipped while a portrait refresh is rendering.
                if (PortraitRefresh.Rendering) return;

                f.portraitSeen++;
                // At rest the bone already holds the animated pose, so only the counter changes.
                if (f.yaw == 0f && f.nod == 0f) return;

                var tu = activeTuning;
                if (tu == null) return;

                // Re-observing first picks up any pose written since LateUpdate, so the composed
                // rotation sits on the current base.
                Observe(f, false);
                Write(f, Compose(f, f.yaw, f.nod, tu));
                f.portraitApplied++;
            }
            catch (Exception e)
            {
                // Only the first exception is logged, since this runs for every camera every
                // frame.
                if (!preCullLogged)
                {
                    preCullLogged = true;
                    Log.Exception("FaceDriver.OnCameraPreCull", e);
                }
            }
        }

        /// <summary>
        /// Cached camera and texture are refreshed from the kerbal before mapping; faces without a
        /// head are left out, and a texture is mapped even when there is no camera.
        /// </summary>
        void RebuildPortraitMap()
        {
            portraitMapDirty = false;
            portraitCams.Clear();
            portraitTextures.Clear();
            foreach (var f in faces.Values)
            {
                if (f.kerbal != null)
                {
                    f.portraitCam = f.kerbal.kerbalCam;
                    f.avatarTex = f.kerbal.avatarTexture;
                }
                if (f.head == null) continue;
                if (f.avatarTex != null)
                    portraitTextures[f.avatarTex.GetInstanceID()] = f;
                if (f.portraitCam == null) continue;
                f.portraitCamId = f.portraitCam.GetInstanceID();
                // A later face with the same instance id replaces the earlier entry.
                portraitCams[f.portraitCamId] = f;
            }
        }

        /// <summary>
        /// Component-wise match within 1e-5; q and -q, the same rotation, count as different.
        /// </summary>
        static bool Same(Quaternion a, Quaternion b)
            => Math.Abs(a.x - b.x) < 1e-5f && Math.Abs(a.y - b.y) < 1e-5f
            && Math.Abs(a.z - b.z) < 1e-5f && Math.Abs(a.w - b.w) < 1e-5f;

        void RestoreAll() { foreach (var f in faces.Values) Restore(f); }
        static void Restore(Face f)
        {
            try
            {
                // Only undone while the bone still holds what this component
                // wrote: another mod may have displaced the head since.
                if (f.head != null && f.hasWritten && Same(f.head.localRotation, f.lastWritten))
                    f.head.localRotation = f.animPose;
                // Turn and nod state is reset whether or not the bone was put back.
                f.yaw = 0f; f.nod = 0f; f.listenNodT = -1f; f.needFinal = false;
            }
            catch (Exception) { }
        }

        // Vessel changed: drop the old crew's rigs before resolving the new and
        // keep any face whose head bone survived.
        void Rebuild(float now)
        {
            crewDirty = false;
            prefetchAt = now + PrefetchEvery;

            // A copy, since faces is cleared and refilled before the old entries are compared.
            var old = new System.Collections.Generic.Dictionary<string, Face>(faces);
            faces.Clear(); portraitCams.Clear(); portraitTextures.Clear();
            portraitMapDirty = true;

            ResolveActiveCrew(now);

            // An old face is reused when the new resolve found the same head bone and expression
            // system, so yaw, nod, pose and mood carry over; only the scene references are taken
            // from the fresh face.
            foreach (var kv in old)
            {
                Face nf;
                if (faces.TryGetValue(kv.Key, out nf) && Reusable(kv.Value, nf))
                {
                    // The rig survives the rebuild and keeps its state.
                    var nv = kv.Value;
                    nv.vessel = nf.vessel; nv.part = nf.part; nv.kerbal = nf.kerbal;
                    nv.portraitCam = nf.portraitCam; nv.lookSource = nf.lookSource;
                    nv.root = nf.root; nv.eva = nf.eva;
                    faces[kv.Key] = nv;
                }
                else Restore(kv.Value);
            }
        }

        /// <summary>
        /// A face without a head is never reused.
        /// </summary>
        static bool Reusable(Face o, Face n)
            => o.head != null && ReferenceEquals(o.head, n.head)
            && ReferenceEquals(o.kes, n.kes);

        void DropDead()
        {
            dropKeys.Clear();
            foreach (var kv in faces)
                if (kv.Value.root == null) dropKeys.Add(kv.Key);
            for (int i = 0; i < dropKeys.Count; i++) { faces.Remove(dropKeys[i]); portraitMapDirty = true; }
        }

        // Resolves a face for each crew member of the active vessel.
        void ResolveActiveCrew(float now)
        {
            // Without an active vessel nothing is resolved.
            var av = FlightGlobals.ActiveVessel;
            if (av == null) return;
            var c = av.GetVesselCrew();
            for (int i = 0; i < c.Count; i++)
                if (c[i] != null) GetFace(c[i].name, now);
        }

        Face GetFace(string name, float now)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Face f;
            if (faces.TryGetValue(name, out f))
            {
                if (f.root != null) return f;
                faces.Remove(name); portraitMapDirty = true; // EVA destroyed
            }
            float until;
            // A recent failure returns null without another search until its retry time.
            if (missingUntil.TryGetValue(name, out until) && now < until) return null;
            f = Resolve(name);
            if (f == null) { missingUntil[name] = now + RetryResolve; return null; }
            missingUntil.Remove(name);
            faces[name] = f; portraitMapDirty = true;
            return f;
        }

        Face Resolve(string name)
        {
            var mouthDbg = host != null && host.settings != null && host.settings.mouthDebug;
            try
            {
                var act = FlightGlobals.ActiveVessel;
                // The active vessel's crew is searched for an IVA kerbal first, unless that vessel
                // is itself an EVA kerbal.
                if (act != null && !act.isEVA)
                {
                    var crew = act.GetVesselCrew();
                    for (int i = 0; i < crew.Count; i++)
                    {
                        var pcm = crew[i];
                        if (pcm == null || pcm.name != name) continue;
                        var kk = pcm.KerbalRef;
                        // A crew member without a Kerbal object or a usable face breaks out to the
                        // EVA search below.
                        if (kk == null) break;
                        var iva = MakeFace(name, kk.transform, false, mouthDbg);
                        if (iva == null) break;
                        iva.kerbal = kk;
                        iva.vessel = act;
                        iva.part = kk.InPart;
                        iva.portraitCam = kk.kerbalCam;
                        if (kk.headTransform != null) iva.lookSource = kk.headTransform;
                        return iva;
                    }
                }

                var vessels = FlightGlobals.VesselsLoaded;
                for (int v = 0; v < vessels.Count; v++)
                {
                    var vs = vessels[v];
                    // EVA vessels are matched by their first crew member's name.
                    if (vs == null || !vs.isEVA || vs.rootPart == null) continue;
                    var crew = vs.GetVesselCrew();
                    if (crew.Count == 0 || crew[0] == null || crew[0].name != name) continue;
                    var eva = vs.rootPart.GetComponent<KerbalEVA>();
                    // The KerbalEVA component's transform is preferred as root, otherwise the root
                    // part's.
                    var root = eva != null ? eva.transform : vs.rootPart.transform;
                    var f = MakeFace(name, root, true, mouthDbg);
                    if (f == null) continue;
                    // EVA faces have no part or portrait camera; their look source is the head
                    // bone from MakeFace.
                    f.vessel = vs;
                    return f;
                }

                if (mouthDbg) Log.Info("Face: no face found for " + name);
            }
            catch (Exception e) { Log.Exception("FaceDriver.Resolve", e); }
            return null;
        }

        static Face MakeFace(string name, Transform root, bool eva, bool dbg)
        {
            // The expression system is searched on the root first, then in children including
            // inactive ones.
            var kes = root.GetComponent<kerbalExpressionSystem>();
            if (kes == null) kes = root.GetComponentInChildren<kerbalExpressionSystem>(true);
            var head = FindHead(root);

            // A face is created when either an expression system or a head bone is found, so a
            // kerbal can have only one of the two.
            if (kes == null && head == null)
            {
                if (dbg) Log.Info("Face: " + (eva ? "EVA " : "IVA ") + name
                    + ": no kerbalExpressionSystem and no " + HeadBone);
                return null;
            }

            var f = new Face { name = name, root = root, eva = eva, kes = kes, head = head, lookSource = head };
            // The bone's current rotation is both the initial pose and the last written value, so
            // the first Observe keeps it.
            if (head != null) { f.animPose = head.localRotation; f.lastWritten = f.animPose; }
            if (kes != null)
            {
                f.exprHash = Animator.StringToHash(ExprParam(kes));
                CheckExpr(f);
            }

            if (dbg) Log.Info("Face: " + (eva ? "EVA " : "IVA ") + name
                + ": expression " + (f.hasExpr ? "yes" : "no")
                + (f.anim != null ? " (Animator " + f.anim.updateMode + "/" + f.anim.cullingMode + ")" : "")
                + ", head " + (head != null ? head.name : "not found"));
            return f;
        }

        /// <summary>
        /// Falls back to the parameter name "Expression" when the system names none.
        /// </summary>
        static string ExprParam(kerbalExpressionSystem kes)
            => string.IsNullOrEmpty(kes.expressionParameterName) ? "Expression" : kes.expressionParameterName;

        // Re-checked later because an Animator's parameters are not always
        // readable on the first frame after it enables.
        static void CheckExpr(Face f)
        {
            if (f.kes == null) return;
            // The Animator is cached once found, even when it does not yet expose the parameter.
            if (f.anim == null)
                f.anim = f.kes.animator != null ? f.kes.animator : f.root.GetComponentInChildren<Animator>(true);
            f.hasExpr = HasFloat(f.anim, ExprParam(f.kes));
        }

        void RecheckExpressions()
        {
            var mouthDbg = host != null && host.settings != null && host.settings.mouthDebug;
            foreach (var f in faces.Values)
            {
                // Only faces still lacking the parameter are checked again.
                if (f.hasExpr || f.kes == null || f.root == null) continue;
                CheckExpr(f);
                if (f.hasExpr && mouthDbg)
                    Log.Info("Face: " + f.name + ": expression found on a later check");
            }
        }

        static bool HasFloat(Animator an, string param)
        {
            // An Animator without a controller or not yet initialized reports no parameter.
            if (an == null || an.runtimeAnimatorController == null || !an.isInitialized) return false;
            var p = an.parameters;
            for (int i = 0; i < p.Length; i++)
                if (p[i].name == param && p[i].type == AnimatorControllerParameterType.Float)
                    return true;
            return false;
        }

        /// <summary>
        /// The depth is the number of parent steps up to root, so a grandchild of root has depth 2;
        /// ties keep the first bone found.
        /// </summary>
        static Transform FindHead(Transform root)
        {
            // Exact name first.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == HeadBone) return t;

            // Otherwise, among the "headpivot_b" bones, the one nearest the
            // root; be_ bones are skipped.
            Transform best = null;
            int bestDepth = int.MaxValue;
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                // Names are compared in lower case, so any capitalisation of the pattern matches.
                var n = t.name.ToLowerInvariant();
                if (!n.Contains("headpivot_b") || n.StartsWith("be_")) continue;
                int d = 0;
                for (var a = t; a != null && a != root; a = a.parent) d++;
                if (d < bestDepth) { best = t; bestDepth = d; }
            }
            return best;
        }

        string BuildStatus(Tuning tu, bool test)
        {
            var sb = new System.Text.StringBuilder();
            // The axis letter is picked from "XYZ" by the same index AxisIndex gives to AxisWorld.
            sb.Append("face: ").Append(faces.Count).Append(" kerbal(s), expr ")
              .Append(exprOn ? "on" : "off").Append(", head ").Append(headOn ? "on" : "off")
              .Append(" axis ").Append("XYZ"[FaceMath.AxisIndex(tu.headTurnAxis)])
              .Append(tu.headTurnInvert > 0.5f ? " inverted" : string.Empty)
              .Append(" max ").Append(tu.headTurnMaxDeg.ToString("0")).Append(" deg");
            if (test) sb.Append(", TEST");
            if (overrideOk + overrideLost > 0)
                sb.Append(overrideLost == 0 ? ", override ok"
                    : ", override lost " + overrideLost + "/" + (overrideOk + overrideLost));
            // Counters restart, so the override figures cover only the time since the previous
            // status.
            overrideOk = overrideLost = 0;

            foreach (var f in faces.Values)
            {
                bool fearing = f.faceStress > f.tenseAt;
                // Idle kerbals with no fear and no turn are left out, unless a test runs.
                if (!f.speaking && !f.listening && f.moodW <= 0f && f.yaw == 0f && !fearing && !test) continue;
                sb.Append(" | ").Append(f.name).Append(f.eva ? " EVA" : " IVA")
                  .Append(f.speaking ? " speaks" : f.listening ? " listens" : string.Empty)
                  .Append(" mood ").Append(f.moodTarget.ToString("0.00"))
                  .Append(" w ").Append(f.moodW.ToString("0.00"));
                if (fearing)
                    sb.Append(" sk ").Append(f.faceStress.ToString("0.00"))
                      .Append(" cap ").Append(FaceMath.StressCap(f.faceStress, f.tenseAt, f.panicAt).ToString("0.00"));
                if (f.exprWritten && f.kes != null)
                {
                    sb.Append(" expr ").Append(f.kes.expression.ToString("0.00"))
                      .Append("->").Append(f.lastExpr.ToString("0.00"));
                    if (f.exprLost) sb.Append(" LOST");
                }
                else if (!f.hasExpr) sb.Append(" no expr");
                if (f.head != null)
                {
                    sb.Append(" yaw ").Append(f.yaw.ToString("0"))
                      .Append("/").Append(f.yawTarget.ToString("0"));
                    if (f.lookAt != null) sb.Append(" at ").Append(f.lookAt.name);
                    if (f.animatorWrites) sb.Append(" anim");
                    if (f.portraitCam != null) sb.Append(" portrait ")
                        .Append(f.portraitApplied).Append('/').Append(f.portraitSeen);
                }
                else sb.Append(" no head");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Empty marker types that only identify the two player-loop entries.
        /// </summary>
        sealed class ExprBeforeAnimation { }
        sealed class ExprBeforeFixedAnimation { }

        public void TestFace(float seconds)
        {
            try
            {
                var now = Time.unscaledTime;
                testStart = now;
                // The window lasts at least 0.1 s.
                testUntil = now + Math.Max(0.1f, seconds);
                // Failed names are tried again at once instead of waiting out their retry time.
                missingUntil.Clear();
                ResolveActiveCrew(now);

                int withExpr = 0, withHead = 0;
                foreach (var f in faces.Values)
                {
                    if (f.hasExpr) withExpr++;
                    if (f.head != null) withHead++;
                }
                status = "face test: " + faces.Count + " kerbal(s), " + withExpr
                    + " with expression, " + withHead + " with head bone, "
                    + seconds.ToString("0.0") + " s";
                Log.Info(status);
            }
            catch (Exception e) { Log.Exception("FaceDriver.TestFace", e); }
        }

        // Marks the crew for a rebuild on the next update.
        public void CrewChanged() { crewDirty = true; prefetchAt = 0f; missingUntil.Clear(); }

        // Restores every head and forgets all faces.
        public void Invalidate()
        {
            // Heads are put back before the faces holding their poses are forgotten.
            RestoreAll();
            faces.Clear(); portraitCams.Clear(); portraitTextures.Clear();
            missingUntil.Clear();
            speakers.Clear(); speakerMoods.Clear();
            active = false;
        }

        /// <summary>
        /// All per-kerbal state: scene references, expression and head state, and the smoothing and
        /// counters carried between frames.
        /// </summary>
        sealed class Face
        {
            public string name;
            public Transform root;
            public Kerbal kerbal;        // IVA only
            public bool eva;
            public Vessel vessel;
            public Part part;            // IVA: the kerbal's part

            public kerbalExpressionSystem kes;   // null when only the head can turn
            public Animator anim;
            /// <summary>
            /// Hash of the expression parameter name, used for SetFloat and GetFloat.
            /// </summary>
            public int exprHash;
            public bool hasExpr;
            public Transform head;
            public Transform lookSource;

            public Camera portraitCam;   // IVA: the kerbal's own avatar camera
            public int portraitCamId;
            public RenderTexture avatarTex;

            public bool speaking, listening;
            public float moodTarget;
            public float stress, faceStress, calmStress, tenseAt, panicAt;
            public bool badass;
            public float moodW;
            public float lastExpr;
            public bool exprWritten, exprLost;
            /// <summary>
            /// listenNodT is -1 while no listener nod runs; nodFast and nodSlow are the accent
            /// filter's state.
            /// </summary>
            public float listenNodT = -1f, nodFast, nodSlow;
            public bool wasLooking;

            public Face lookAt;
            /// <summary>
            /// 1 for a listener looking at a speaker, 0.5 for a speaker looking at its nearest
            /// neighbour, 0 for none.
            /// </summary>
            public float lookScale;

            public float yaw, yawTarget, nod;

            /// <summary>
            /// animPose is the Animator's pose the turn is composed onto; lastWritten is what the
            /// bone held right after the last write.
            /// </summary>
            public Quaternion animPose, lastWritten;
            public bool hasWritten, needFinal, animatorWrites;
            /// <summary>
            /// Counts of pre-cull visits and of rewrites made there, shown in the status.
            /// </summary>
            public int portraitSeen, portraitApplied;
        }
    }
}
