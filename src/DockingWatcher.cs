using System;
using System.Collections.Generic;
using UnityEngine;
using UnityRandom = UnityEngine.Random;

namespace Veldalix
{
    // The "docking happening" detector: a glance + a confirmation + a hold.
    //
    // A fly-by must not trigger: the own contact being both close and slow is necessary but not
    // enough. We additionally require that the contact got "far" first (dockRearmDist), and that the
    // distance is actually decreasing (Chatterer-style closing rate):
    //   closing rate = - d(distance)/dt  >  dockClosingRate
    // A ship passing by has small relative speed AND near-zero closing rate -> no trigger.
    // A ship approaching has high closing rate -> trigger after dockApproachHold.
    //
    // Called once per fixed update with the active target and its distance.
    public class DockingWatcher
    {
        public bool armed;             // we have been far enough away -> may trigger once
        public bool fired;             // current approach already triggered
        public bool seenFar;           // we really went far away (not just a bump above threshold)
        public bool hasTarget;
        public float distance = -1f;
        public float guardDistance = -1f;
        public float relSpeed;
        public float rangeRate;        // m/s, positive opening, negative closing, smoothed
        public float guardTime;
        public bool guardBroken;
        private bool guardActive;
        private float holdTimer;
        private object lastTarget;
        private float prevDist = -1f;

        // Time constant of the range-rate estimate. Finite differences over one physics tick are
        // noise-dominated, so the raw rate is low-passed with alpha = 1 - exp(-dt/tau).
        public const float RangeRateTau = 0.5f;

        // Random source of the close-exchange timer.
        public System.Random rng = new System.Random(7);

        // The latest close-range square reached in this approach; -1 when none. Cleared whenever the
        // close phase resets, so the next approach starts fresh.
        public float calloutDue = -1f;

        /// <summary>
        /// Indexed in step with CalloutDistances, one flag per square. Static fields are
        /// initialised before any instance exists, so declaring them further down is harmless.
        /// </summary>
        private readonly bool[] calloutDone = new bool[CalloutDistances.Length];

        // Approach radius calls above the close range (far -> close -> target): each radius square is
        // called once per approach and re-arms when the contact clearly gets far again.
        // farCalloutDue carries the latest reached square.
        private readonly bool[] farDone = new bool[FarCalloutDistances.Length];
        public float farCalloutDue = -1f;

        // Set by SkipApproach: the current approach was dropped silently and holds no chat back.
        public bool callSkipped;

        // Close-approach semantics: once the contact reads closer than dockCloseDist and keeps
        // closing, the close phase runs: range callouts 30/15/5 and a timed exchange drawn between
        // dockCloseMin and dockCloseMax seconds. These flags are the intent of one closing period;
        // the audibility decisions live elsewhere.
        public bool closePhase;
        public bool closePhaseJustStarted;
        public bool closeExchangeDue;
        public float closeTimer;

        // After the trigger the approach is active until the contact goes far again; for the first
        // dockChatHold seconds of it the chat is held back (HoldsChat).
        public bool approachActive;
        public float approachTime;

        /// <summary>
        /// Only the next trigger clears callSkipped. Until then approachActive stays false, so a
        /// skipped approach never holds chat back.
        /// </summary>
        public void SkipApproach()
        {
            callSkipped = true;
            approachActive = false;
            approachTime = 0f;
        }

        /// <summary>
        /// Example: with dockChatHold 5, the chat is held while approachTime &lt; 5, which is the
        /// first five seconds after the trigger.
        /// </summary>
        public bool HoldsChat(Tuning tu)
        {
            return approachActive && approachTime < tu.dockChatHold;
        }

        void ResetFar()
        {
            farCalloutDue = -1f;
            for (int i = 0; i < farDone.Length; i++) farDone[i] = false;
        }
        // Closure rate in m/s, positive = closing.
        public float ClosingSpeed { get { return -rangeRate; } }

        /// <summary>
        /// Clears the done flags as well as the due call, so the next closing entry calls every
        /// square of 30/15/5 again.
        /// </summary>
        void ResetClose()
        {
            closePhase = false;
            closePhaseJustStarted = false;
            closeExchangeDue = false;
            calloutDue = -1f;
            closeTimer = 0f;
            for (int i = 0; i < calloutDone.Length; i++) calloutDone[i] = false;
        }

        // The call squares the close phase emits: 30/15/5 m.
        public static readonly float[] CalloutDistances = new float[] { 30f, 15f, 5f };

        public static readonly float[] FarCalloutDistances = new float[] { 500f, 250f, 100f };

        public bool InGuard(Tuning tu)
        {
            return guardActive;
        }

        /// <summary>
        /// Clears the arming history too. After Reset nothing can trigger until the contact has
        /// been beyond dockApproachDist again.
        /// </summary>
        public void Reset()
        {
            armed = false;
            fired = false;
            seenFar = false;
            hasTarget = false;
            distance = -1f;
            guardDistance = -1f;
            relSpeed = 0f;
            rangeRate = 0f;
            guardTime = 0f;
            guardBroken = false;
            guardActive = false;
            holdTimer = 0f;
            prevDist = -1f;
            lastTarget = null;
            approachActive = false;
            approachTime = 0f;
            ResetFar();
            ResetClose();
        }

        // Advance the watcher one tick. Returns true exactly once when the dock call should fire.
        // targetValid: line-of-sight / pointing already checked by the caller.
        // target identity change (new run, new target) resets the arming/rate state.
        public bool Update(bool targetValid, object target, float dist, float portDist, float speed, float dt, Tuning tu)
        {
            hasTarget = targetValid && target != null;
            // Losing the target clears the measurements but keeps armed, fired, seenFar and
            // lastTarget. If the same target comes back mid-approach, it neither re-arms nor fires
            // a second time.
            if (!hasTarget)
            {
                holdTimer = 0f;
                distance = -1f;
                guardDistance = -1f;
                relSpeed = 0f;
                rangeRate = 0f;
                prevDist = -1f;
                guardActive = false;
                approachActive = false;
                approachTime = 0f;
                ResetFar();
                ResetClose();
                return false;
            }

            // Identity is by reference. A different object standing for the same ship counts as a
            // new target and restarts the arming.
            if (!object.ReferenceEquals(target, lastTarget))
            {
                lastTarget = target;
                ResetFar();
                approachActive = false;
                approachTime = 0f;
                // new approach: start clean, but relative speed is its own estimate - don't drop it
                armed = false;
                fired = false;
                seenFar = false;
                holdTimer = 0f;
                prevDist = -1f;
                rangeRate = 0f;
                guardTime = 0f;
                guardBroken = false;
                ResetClose();
            }

            // Closing rate estimate: negative d(distance)/dt means the distance is shrinking.
            // A first sample (prevDist < 0) is held at zero rate and skips the smoothing update,
            // so the smooth state builds from the second sample on.
            float distBefore = prevDist;
            // The dt floor keeps the division below from blowing up on a near-zero tick.
            if (prevDist >= 0f && dt > 1e-4f)
            {
                if (Math.Abs(dist - prevDist) > 10f)
                {
                    // distance jumped more than 10 m between two updates: not physics motion of real
                    // ships. Smoothing over it would blend a measurement error into rangeRate.
                    rangeRate = 0f;
                    holdTimer = 0f;    // committed trigger path must not carry across the jump
                }
                else
                {
                    // Positive raw means the gap grows. The sign is flipped only in ClosingSpeed.
                    float raw = (dist - prevDist) / dt;
                    // noise bound: |rangeRate| <= |speed| + 0.05 m/s
                    float bound = Math.Abs(speed) + 0.05f;
                    // Example: at speed 2 m/s the bound is 2.05, so a raw -3 m/s enters the
                    // smoothing as -2.05.
                    raw = DcMath.Clamp(DcMath.Finite(raw), -bound, bound);
                    // Example: at a 0.02 s tick alpha is about 0.039, so a step in the raw rate is
                    // about 63 % absorbed after 25 ticks (0.5 s).
                    rangeRate += (raw - rangeRate) * DcMath.ExpAlpha(dt, RangeRateTau);
                }
            }
            // Updated after a jump as well, so the next difference is taken from the new distance
            // rather than across the jump.
            prevDist = dist;
            distance = dist;
            // Without a port distance (PortDistance gives -1), the guard measures the ship
            // distance instead.
            guardDistance = portDist >= 0f ? portDist : dist;
            relSpeed = speed;

            // Guard condition: near port distance and slow. BreakGuard stops it until the contact goes far again.
            bool guardNow = guardDistance < tu.dockGuardDist && speed < tu.dockApproachSpeed;
            // guardTime is zeroed only beyond dockApproachDist or on a new target. It adds up over
            // the whole approach, so the guard runs at most dockGuardMax seconds per approach,
            // even in several stretches.
            if (guardNow && !guardBroken && guardTime < tu.dockGuardMax)
            {
                guardTime += dt;
                guardActive = true;
            }
            else
                guardActive = false;

            // Arming: must have been clearly far away (hysteresis dockRearmDist > dockApproachDist).
            if (dist > tu.dockRearmDist)
            {
                // Beyond dockRearmDist even a fired approach re-arms. This is the only way back to
                // a second trigger for the same target.
                seenFar = true;
                armed = true;
                fired = false;
                guardTime = 0f;
                guardBroken = false;   // we are a new approach: guard may run again
            }
            else if (dist > tu.dockApproachDist)
            {
                // Between the two distances, only an approach that has not fired arms. Bobbing
                // around dockApproachDist after a trigger therefore cannot fire again.
                seenFar = true;
                if (!fired) armed = true;
                guardTime = 0f;
                guardBroken = false;
            }
            // Outside the approach distance there is no close phase.
            if (dist > tu.dockApproachDist)
                ResetClose();
            // The callouts run before the arming check below. They work whether or not the trigger
            // is armed, but the close phase still needs seenFar.
            UpdateClose(distBefore, dist, dt, tu);
            UpdateFar(distBefore, dist, tu);

            // The trigger answers to the approach: while it runs, comm holds the keepalive chatter
            // back. Over at dockRearmDist (going far again) or skipped.
            approachActive = fired && !callSkipped && dist < tu.dockRearmDist;
            if (approachActive)
                approachTime += dt;
            else
                approachTime = 0f;

            // Both flags are needed. A target first seen already inside dockApproachDist never
            // triggers.
            if (!armed || !seenFar)
            {
                holdTimer = 0f;
                return false;
            }

            // Example: with dockClosingRate 0.1, rangeRate must be below -0.1 m/s. A fly-by near
            // its closest point stays above that.
            bool committedApproach = rangeRate < -tu.dockClosingRate;
            if (dist < tu.dockApproachDist && speed < tu.dockApproachSpeed && committedApproach)
            {
                // All three conditions must hold without a break for dockApproachHold seconds. Any
                // tick that misses one starts the hold again from zero.
                holdTimer += dt;
                if (holdTimer >= tu.dockApproachHold)
                {
                    // Disarming makes the true return happen once. Re-arming needs a trip beyond
                    // dockRearmDist.
                    armed = false;
                    fired = true;
                    callSkipped = false;
                    holdTimer = 0f;
                    return true;
                }
            }
            else
            {
                holdTimer = 0f;
            }
            return false;
        }

        // Close-approach phase: entering below dockCloseDist while closing opens the phase and seeds
        // the exchange timer; the range callouts fire on the closing crossings of CalloutDistances,
        // and the exchange is due each time the timer runs out while closing. The phase ends past
        // dockCloseExit.
        // distBefore < 0 means there was no measurement yet (first sample after Reset): arming does
        // not need a direction, the crossing calls need one.
        private void UpdateClose(float distBefore, float dist, float dt, Tuning tu)
        {
            // Closing sign only, no speed floor: rangeRate is the smoothed estimate of the same
            // closing-rate measure (finite differences of distance, section closing rate above).
            bool closing = rangeRate < -tu.dockClosingRate;
            if (!closePhase)
            {
                if (seenFar && dist < tu.dockCloseDist && closing)
                {
                    closePhase = true;
                    closePhaseJustStarted = true;
                    // Only the first wait is shortened to 0.6 of a draw. Example: a range of 20–40
                    // s gives a first exchange after 12–24 s, then full draws afterwards.
                    closeTimer = DcMath.Uniform(rng, tu.dockCloseMin, tu.dockCloseMax) * 0.6f;
                }
                else
                {
                    return;
                }
            }
            else if (dist > tu.dockCloseExit)
            {
                ResetClose();
                return;
            }

            for (int i = 0; i < CalloutDistances.Length; i++)
            {
                float sq = CalloutDistances[i];
                // Squares above dockCloseDist are never called. The 0.01 slack lets a square equal
                // to dockCloseDist still count despite float rounding.
                if (calloutDone[i] || sq > tu.dockCloseDist + 0.01f) continue;
                // While closePhaseJustStarted is set, a phase that opens already below a square
                // calls it without a crossing. Example: opening at 12 m marks 30 and 15 done, and
                // calloutDue ends at 15, because later squares overwrite earlier ones.
                if (dist <= sq && (distBefore > sq || distBefore < 0f || closePhaseJustStarted) && closing)
                {
                    // Overshoots (ranges with a closing tick in between) call the square reached.
                    for (int k = 0; k <= i; k++) calloutDone[k] = true;
                    calloutDue = sq;
                }
            }

            closeTimer -= dt;
            // Den Anruf nicht zu frueh nach einem faelligen Bereichsruf abfeuern: der Timer wird auf
            // mindestens 4 s gehalten, solange ein Bereichsruf ansteht.
            if (calloutDue > 0f && closeTimer < 4f) closeTimer = 4f;
            // While not closing, the timer keeps running down below zero. The exchange then comes
            // due on the first closing tick.
            if (closeTimer <= 0f && closing)
            {
                closeExchangeDue = true;
                closeTimer = DcMath.Uniform(rng, tu.dockCloseMin, tu.dockCloseMax);
            }
        }

        // Far approach: callouts on the closing crossings of FarCalloutDistances.
        // A square re-arms once the contact clearly gets far again (back past 15 % above the square).
        private void UpdateFar(float distBefore, float dist, Tuning tu)
        {
            // Same closing test as UpdateClose, so far and close callouts agree on direction.
            bool closing = rangeRate < -tu.dockClosingRate;
            for (int i = 0; i < FarCalloutDistances.Length; i++)
            {
                float sq = FarCalloutDistances[i];
                // Hysteresis: the 100 m square re-arms only beyond 115 m. Jitter around 100 m
                // cannot repeat the call.
                if (dist > sq * 1.15f) { farDone[i] = false; continue; }
                if (farDone[i]) continue;
                // This needs a real crossing from a previous sample. A contact first seen inside a
                // square gets no call for that square.
                if (dist <= sq && distBefore > sq && closing)
                {
                    farDone[i] = true;
                    farCalloutDue = sq;
                }
            }
        }

        public void BreakGuard()
        {
            guardBroken = true;
            guardActive = false;
        }

        /// <summary>
        /// lastTarget is cleared, so the next Update treats whatever target comes as new and starts
        /// its approach clean.
        /// </summary>
        public void OnDocked()
        {
            armed = false;
            fired = false;
            seenFar = false;
            holdTimer = 0f;
            lastTarget = null;
            prevDist = -1f;
            rangeRate = 0f;
            approachActive = false;
            approachTime = 0f;
            ResetFar();
            ResetClose();
        }
    }

    // Is an approach worth a question? The rule is intent - a bay that is ready, a target that can take
    // traffic, arms that mean to dock - and deliberately not exactness: watchers, not enforcers, so a
    // slightly-off approach still gets its call. The criteria are a flag word per approach.
    public static class DockIntent
    {
        /// <summary>
        /// Bit values, so the flags OR into one word and Count tallies the set bits.
        /// </summary>
        public const int Compatible = 1;
        public const int Armed = 2;
        public const int Facing = 4;
        public const int All = Compatible | Armed | Facing;

        public static int Count(int flags)
        {
            int c = 0;
            if ((flags & Compatible) != 0) c++;
            if ((flags & Armed) != 0) c++;
            if ((flags & Facing) != 0) c++;
            return c;
        }

        // Axis facing test: the port axes point at each other (dot of the two axes below -cos(maxAngle)).
        public static bool AxesFace(float dot, float maxAngleDeg)
        {
            // Example: maxAngleDeg 10 needs dot ≤ -0.985, which means the forward axes are within
            // 10° of exactly opposed.
            double a = maxAngleDeg * Math.PI / 180.0;
            return dot <= -(float)Math.Cos(a);
        }

        // The chance one watcher takes this approach: base chance widened by agreement, base + (1-base)*n/2.
        public static float Chance(int flags, float baseChance)
        {
            // Example: base 0.2 gives 0.2 with no flags, 0.6 with one and 1.0 with two. Count is
            // capped at 2, so a third flag adds nothing.
            float b = DcMath.Clamp(DcMath.Finite(baseChance), 0f, 1f);
            return b + (1f - b) * Math.Min(Count(flags), 2) / 2f;
        }

        // The wording of an approach's state, for the intent log line.
        public static string Describe(int flags)
        {
            return ((flags & Compatible) != 0 ? "compatible port" : "no compatible port") + ", "
                + ((flags & Armed) != 0 ? "own port armed (control or port target)" : "own port not armed") + ", "
                + ((flags & Facing) != 0 ? "ports facing" : "ports not facing");
        }
    }

    // What the controller and the reference dock couple on: its ready ports.
    // Collected once per vessel pair from the docking modules, judged by their own state strings.
    public class DockingGeometry
    {
        private Vessel ownVessel;
        private Vessel otherVessel;
        private readonly List<ModuleDockingNode> own = new List<ModuleDockingNode>();
        private readonly List<ModuleDockingNode> other = new List<ModuleDockingNode>();
        /// <summary>
        /// PortDistance reads this flag. Intent never collects, so it judges the lists as of the
        /// last PortDistance call.
        /// </summary>
        public bool dirty = true;      // part set may have changed: collect again on next PortDistance

        public int ownCount { get { return own.Count; } }
        public int otherCount { get { return other.Count; } }

        static void Collect(Vessel v, List<ModuleDockingNode> list)
        {
            list.Clear();
            if (v == null || v.parts == null) return;
            for (int i = 0; i < v.parts.Count; i++)
            {
                Part p = v.parts[i];
                if (p == null || p.Modules == null) continue;
                for (int m = 0; m < p.Modules.Count; m++)
                {
                    ModuleDockingNode n = p.Modules[m] as ModuleDockingNode;
                    if (n != null) list.Add(n);
                }
            }
        }

        // Prefix test on the docking module's state string, case-insensitive.
        static bool StateIs(ModuleDockingNode n, string prefix)
        {
            string s = null;
            // A state read that throws counts as a non-match instead of breaking the search.
            try { s = n.state; }
            catch (Exception) { }
            return s != null && s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        public int Intent(ITargetable t, float maxAngleDeg)
        {
            ModuleDockingNode specific = t as ModuleDockingNode;
            // A targeted port without a node transform falls back to judging every port of the
            // target.
            if (specific != null && specific.nodeTransform == null) specific = null;
            Part focus = null;
            try { if (ownVessel != null) focus = ownVessel.GetReferenceTransformPart(); }
            catch (Exception) { }

            // Stays 0 (no flags) when no usable pair of ports exists.
            int best = 0;
            float bestDist = float.MaxValue;
            bool any = false;
            for (int a = 0; a < own.Count; a++)
            {
                ModuleDockingNode op = own[a];
                if (op == null || op.nodeTransform == null) continue;
                // a targeted port makes every own port count; otherwise only the control-from part's port
                bool onFocus = specific != null || (focus != null && ReferenceEquals(op.part, focus));
                // Acquire counts as armed, so a port already pulling in is not judged unready.
                bool armed = onFocus && (StateIs(op, "Ready") || StateIs(op, "Acquire"));
                int tcount = specific != null ? 1 : other.Count;
                for (int b = 0; b < tcount; b++)
                {
                    ModuleDockingNode tp = specific != null ? specific : other[b];
                    if (tp == null || tp.nodeTransform == null) continue;
                    int flags = 0;
                    // armed: own port ready or acquiring; compatible: same node type and the target port ready
                    if (armed) flags |= DockIntent.Armed;
                    if (string.Equals(op.nodeType, tp.nodeType, StringComparison.OrdinalIgnoreCase)
                        && StateIs(tp, "Ready")) flags |= DockIntent.Compatible;
                    float dot = Vector3.Dot(op.nodeTransform.forward, tp.nodeTransform.forward);
                    if (DockIntent.AxesFace(dot, maxAngleDeg)) flags |= DockIntent.Facing;
                    float pd = (op.nodeTransform.position - tp.nodeTransform.position).magnitude;
                    // More flags win. On a tie the closer pair wins, so the reported state belongs
                    // to the best-matched and nearest ports.
                    if (!any || DockIntent.Count(flags) > DockIntent.Count(best)
                        || (DockIntent.Count(flags) == DockIntent.Count(best) && pd < bestDist))
                    { any = true; best = flags; bestDist = pd; }
                }
            }
            return best;
        }

        // Distance from any own port to the targeted port, or to the nearest port of the target vessel
        // when no port is targeted; -1 when there is none. The ports are collected per vessel pair and
        // cached until the pair changes or dirty is set.
        public float PortDistance(Vessel v, Vessel tv, ITargetable t)
        {
            // The port lists are rebuilt only when the ship pair changes or dirty is set. A part
            // change needs dirty set to be seen.
            if (dirty || !ReferenceEquals(v, ownVessel) || !ReferenceEquals(tv, otherVessel))
            {
                Collect(v, own);
                Collect(tv, other);
                ownVessel = v; otherVessel = tv; dirty = false;
            }
            ModuleDockingNode specific = t as ModuleDockingNode;
            if (specific != null && specific.nodeTransform == null) specific = null;
            float best = float.MaxValue;
            for (int a = 0; a < own.Count; a++)
            {
                ModuleDockingNode op = own[a];
                if (op == null || op.nodeTransform == null) continue;
                Vector3 from = op.nodeTransform.position;
                if (specific != null)
                {
                    float d = (from - specific.nodeTransform.position).magnitude;
                    if (d < best) best = d;
                }
                else
                {
                    for (int b = 0; b < other.Count; b++)
                    {
                        ModuleDockingNode tp = other[b];
                        if (tp == null || tp.nodeTransform == null) continue;
                        float d = (from - tp.nodeTransform.position).magnitude;
                        if (d < best) best = d;
                    }
                }
            }
            // -1 when neither ship has a port with a node transform, which makes DockingWatcher
            // fall back to the ship distance.
            return best < float.MaxValue ? best : -1f;
        }
    }
}
