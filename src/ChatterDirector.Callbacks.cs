using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veldalix
{
    public partial class ChatterDirector
    {
        private sealed partial class cp
        {
            /// <summary>
            /// Runs once per synthesized line of a chat; the shared state in sn counts down so only
            /// the last callback decides whether the chat plays.
            /// </summary>
            internal void so(RuntimeVoice.Result r)
            {
                // A null clip marks the whole chat as failed, but the slot is still filled and
                // counted so the countdown always reaches zero.
                if ((UnityEngine.Object) r.clip == (UnityEngine.Object) null)
                    this.sn.failed = true;
                this.sn.clips[this.idx] = r.clip;
                --this.sn.left;
                if (this.sn.left > 0)
                    return;
                // Cleared before any early exit below so a dropped chat never blocks the next one.
                this.sn.sj.runtimeChatPending = false;
                // Conditions are rechecked here because they may have changed while synthesis ran;
                // radio and intercom each have their own setting.
                bool b = !this.sn.failed && this.sn.sj.CanChat(this.sn.a) && (this.sn.sj.CanChat(this.sn.b) && !this.sn.sj.Somber) && (this.sn.radio ? this.sn.sj.host.settings.radioEnabled && !this.sn.sj.radioSilent : this.sn.sj.host.settings.intercomEnabled);
                if (b)
                {
                    // Clips are attached only after the checks pass, so a dropped chat leaves no
                    // entry pointing at audio that is about to be destroyed.
                    for (int index = 0; index < this.sn.entries.Count; ++index)
                        PhraseClips.SetRuntimeClip(this.sn.entries[index], this.sn.clips[index]);
                    // A false return from either queue call counts as a drop and frees the clips
                    // too.
                    b = !this.sn.radio ? this.sn.sj.QueueChatTurns(this.sn.a, this.sn.b, this.sn.entries, this.sn.entries.Count, null, false) : this.sn.sj.QueueRadioChat(this.sn.a, this.sn.b, this.sn.entries);
                }
                if (!b)
                {
                    if (this.sn.failed)
                        ++this.sn.sj.runtimeFailed;
                    // Every non-null clip is destroyed, including the ones that synthesized fine,
                    // since nothing else holds them once the chat is dropped.
                    foreach (AudioClip clip in this.sn.clips)
                    {
                        if ((UnityEngine.Object) clip != (UnityEngine.Object) null)
                            UnityEngine.Object.Destroy((UnityEngine.Object) clip);
                    }
                    Log.Info("Runtime voice: chat " + this.sn.chat[0].Id + " dropped (" + (this.sn.failed ? "Piper failed" : "the chat cannot start now") + ")");
                }
                else
                {
                    ++this.sn.sj.runtimeOnly;
                    Log.Info("Runtime voice: chat " + this.sn.chat[0].Id + " (" + this.sn.a.displayName + (this.sn.solo ? string.Empty : ", " + this.sn.b.displayName) + ", " + (this.sn.radio ? "radio" : "intercom") + ") ready in " + r.queueToReadyMs.ToString("0") + " ms");
                }
                // The follow-up runs whether the chat played or was dropped; its exceptions are
                // logged so they cannot escape the voice callback.
                if (this.sn.after == null)
                    return;
                try
                {
                    this.sn.after();
                }
                catch (System.Exception ex)
                {
                    Log.Exception("Runtime voice event chat", ex);
                }
            }
        }

        /// <summary>
        /// Shared state for one science talk whose lines synthesize in parallel; left counts the
        /// lines still outstanding.
        /// </summary>
        private sealed class cu
        {
            internal string topic;
            internal bool failed;
            internal AudioClip[] clips;
            internal int left;
            internal List<RuntimeTemplate> talk;
            internal KerbalVoice k;
            internal ChatterDirector.SciBatch batch;
            internal bool kept;
            internal bool saidSci;
            internal List<PhraseEntry> entries;
            internal List<bool> crewLine;
            internal string subjectId;
            internal float dataAmount;
            internal string bodyName;
            internal ChatterDirector ti;

            internal bool tj(List<RuntimeTemplate> t)
            {
                // A null topic is treated as the empty string, so the lookup never receives null.
                return t[0].On.Contains(this.topic ?? string.Empty);
            }

            internal bool tk(List<RuntimeTemplate> t)
            {
                return RuntimeLines.Requires(t[0], "sci_new", 1.0) && t[0].On.Contains(this.topic ?? string.Empty);
            }

            internal bool tl(List<RuntimeTemplate> t)
            {
                return t[0].On.Contains(this.topic ?? string.Empty);
            }

            internal bool tm(List<RuntimeTemplate> t)
            {
                return !t[0].On.Contains(this.topic ?? string.Empty);
            }
        }

        /// <summary>
        /// Per-line callback for a science talk; idx is this line's slot in the shared clips array.
        /// </summary>
        private sealed class cv
        {
            internal int idx;
            internal ChatterDirector.cu tn;

            internal void tp(RuntimeVoice.Result r)
            {
                if ((UnityEngine.Object) r.clip == (UnityEngine.Object) null)
                    this.tn.failed = true;
                this.tn.clips[this.idx] = r.clip;
                --this.tn.left;
                if (this.tn.left > 0)
                    return;
                this.tn.ti.runtimeChatPending = false;
                // One failed line drops the whole talk and resets the phase so new science talk
                // can start.
                if (this.tn.failed)
                {
                    ++this.tn.ti.runtimeFailed;
                    foreach (AudioClip clip in this.tn.clips)
                    {
                        if ((UnityEngine.Object) clip != (UnityEngine.Object) null)
                            UnityEngine.Object.Destroy((UnityEngine.Object) clip);
                    }
                    this.tn.ti.sciPhase = ChatterDirector.SciPhase.None;
                    Log.Info("Runtime voice: science talk " + this.tn.talk[0].Id + " dropped (Piper failed)");
                }
                else
                {
                    Log.Info("Runtime voice: science talk " + this.tn.talk[0].Id + " (" + this.tn.k.displayName + ", " + this.tn.topic + (this.tn.batch != null ? ", " + (object) this.tn.batch.subjects.Count + " experiments" : string.Empty) + ") ready in " + r.queueToReadyMs.ToString("0") + " ms");
                    // Points are offered only for a single unkept subject not yet spoken about,
                    // and even then on about 35% of draws.
                    bool points = this.tn.batch == null && !this.tn.kept && (!this.tn.saidSci && this.tn.ti.rng.NextDouble() < 0.35);
                    this.tn.ti.sciReady = new ChatterDirector.SciReady()
                    {
                        id = this.tn.talk[0].Id,
                        k = this.tn.k,
                        entries = this.tn.entries,
                        clips = this.tn.clips,
                        crewLine = this.tn.crewLine,
                        points = points,
                        subjectId = this.tn.subjectId,
                        amount = this.tn.dataAmount,
                        body = this.tn.bodyName
                    };
                    this.tn.ti.sciPhase = ChatterDirector.SciPhase.Waiting;
                    // Records when waiting began; TrySciReady may play it at once or leave it held
                    // until it can play.
                    this.tn.ti.sciPhaseClock = this.tn.ti.clock;
                    this.tn.ti.TrySciReady();
                }
            }
        }

        private enum ChatWay
        {
            Intercom,
            Eva,
            Apart,
        }

        private enum EvGo
        {
            Played,
            Wait,
            Drop,
        }

        private enum FinalStep
        {
            None,
            Preparing,
            QuindarIn,
            Line,
            QuindarOut,
        }

        private enum SciPhase
        {
            None,
            Rendering,
            Waiting,
            Playing,
        }

        private struct SciSnap
        {
            public double pts;
            public double left;
            public bool first;
            public bool fresh;
        }

        private enum StartResult
        {
            Started,
            Instant,
            Skip,
            Wait,
        }
    }
}
