/*
 * Collects kerbals through Request during a frame, then renders their portraits from a coroutine
 * that wakes at each end of frame. It calls Kerbal's kerbalSeatCamUpdate or kerbalAvatarUpdate
 * through reflection. Reflect looks these members up once, into static fields shared by every
 * instance. The static Rendering flag is true only while one of those calls runs. Any exception
 * sets failed, after which this instance ignores requests and renders nothing. Status reports that
 * state, or the renders counted over the last second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Veldalix
{
    /// <summary>Re-renders the portrait of each requested kerbal at the end of the frame by
    /// calling the stock portrait update through reflection.</summary>
    public class PortraitRefresh : UnityEngine.MonoBehaviour
    {
        /// <summary>True for the duration of an update Veldalix asked for.</summary>
        public static bool Rendering;

        static void Reflect()
        {
            // reflected is set before the lookups, so a failed lookup is not retried. Only the two
            // methods are required; the two fields are optional checks.
            if (reflected) return;
            reflected = true;
            Type t = typeof(Kerbal);
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            seatUpdate = t.GetMethod("kerbalSeatCamUpdate", flags, null,
                new Type[] { typeof(UnityEngine.Camera) }, null);
            avatarUpdate = t.GetMethod("kerbalAvatarUpdate", flags, null, Type.EmptyTypes, null);
            runningField = t.GetField("running", flags);
            visibleField = t.GetField("visibleInPortrait", flags);
            reflectOk = seatUpdate != null && avatarUpdate != null;
            Log.Info("Portrait refresh: " + (reflectOk ? "stock portrait update found" : "stock portrait update NOT found, refresh off")
                + (runningField == null ? ", no running field" : string.Empty)
                + (visibleField == null ? ", no visibleInPortrait field" : string.Empty));
        }

        /// <summary>A kerbal that wants its face re-rendered this frame.</summary>
        public void Request(Kerbal k)
        {
            // After a failure, requests are ignored. The HashSet drops duplicates, so each kerbal
            // renders at most once per frame.
            if (failed || object.ReferenceEquals(k, null)) return;
            want.Add(k);
        }

        /// <summary>One status line: off after an error, stock methods missing, or the
        /// renders per second.</summary>
        public string Status
        {
            get
            {
                if (failed) return "portrait refresh: off after an error (see KSP.log)";
                // Before Start has run Reflect, this branch cannot apply, and Status shows the
                // rate line.
                if (reflected && !reflectOk) return "portrait refresh: stock methods not found";
                return "portrait refresh: " + rendersRate + " renders/s";
            }
        }

        void Start() { Reflect(); StartCoroutine(Loop()); }

        IEnumerator Loop()
        {
            // One WaitForEndOfFrame object is reused for every iteration.
            WaitForEndOfFrame eof = new WaitForEndOfFrame();
            while (true)
            {
                yield return eof;
                // An exception outside the per-kerbal try also sets failed and clears Rendering.
                // The loop keeps running, but RenderAll then renders nothing.
                try { RenderAll(); }
                catch (Exception e)
                {
                    failed = true;
                    Rendering = false;
                    Log.Exception("PortraitRefresh", e);
                }
            }
        }

        void RenderAll()
        {
            float now = UnityEngine.Time.unscaledTime;
            // Once per second of unscaled time, rendersRate takes the count from the second just
            // ended.
            if (now >= rateAt)
            {
                rateAt = now + 1f;
                rendersRate = renders;
                renders = 0;
            }
            if (want.Count == 0) return;
            // Requests are moved out and cleared before the failed check, so they never pile up
            // while refresh is off.
            work.Clear();
            work.AddRange(want);
            want.Clear();
            if (failed || !reflectOk) return;
            for (int i = 0; i < work.Count; i++)
            {
                Kerbal k = work[i];
                if (k == null || !k.isActiveAndEnabled) continue;
                // When the stock fields exist, kerbals that are not running or not visible in a
                // portrait are skipped. The values are cast to bool.
                if (runningField != null && !(bool)runningField.GetValue(k)) continue;
                if (visibleField != null && !(bool)visibleField.GetValue(k)) continue;
                ProtoCrewMember crew = k.protoCrewMember;
                // The seat's portrait camera is preferred. Without one, the avatar update runs if
                // kerbalCam exists; otherwise nothing is rendered or counted.
                UnityEngine.Camera seat = crew != null && crew.seat != null
                    ? crew.seat.portraitCamera : null;
                // Rendering marks the stock update call as one Veldalix asked for; finally resets
                // it even on continue or error.
                Rendering = true;
                try
                {
                    if (seat != null) seatUpdate.Invoke(k, new object[] { seat });
                    else if (k.kerbalCam != null) avatarUpdate.Invoke(k, null);
                    else continue;
                    renders++;
                }
                catch (TargetInvocationException tie)
                {
                    // Invoke wraps the called method's exception, so the inner one is logged.
                    // Returning leaves work filled, and the next frame clears it.
                    failed = true;
                    Log.Exception("PortraitRefresh (" + k.crewMemberName + ")",
                        tie.InnerException ?? tie);
                    return;
                }
                finally
                {
                    Rendering = false;
                }
            }
            work.Clear();
        }

        static MethodInfo seatUpdate, avatarUpdate;
        static FieldInfo runningField, visibleField;
        static bool reflected, reflectOk;

        bool failed;
        int renders, rendersRate;
        float rateAt;
        readonly HashSet<Kerbal> want = new HashSet<Kerbal>();
        readonly List<Kerbal> work = new List<Kerbal>();
    }
}
