/*
 * Gathers synthesized audio clips for multi-line chats and science talks, with one callback per
 * line and all of a render's callbacks sharing a single state object. Each callback stores its
 * clip by index and decrements a shared counter, and only the callback that takes the counter to
 * zero acts. For chats, that last callback checks the director's state and either queues the chat
 * or destroys the clips. For science talks, it either drops the talk or stores a SciReady on the
 * director and calls TrySciReady. The file also declares the director's step, phase and result
 * enums and a science snapshot struct.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veldalix
{
    public partial class ChatterDirector
    {
        private sealed partial class ChatLineCallback
        {
            /// <summary>
            /// Runs once per synthesized line of a chat; the shared state counts down so only
            /// the last callback decides whether the chat plays.
            /// </summary>
            internal void OnClip(RuntimeVoice.Result r)
            {
                // A single null clip marks the whole chat as failed, but the null is still stored
                // in its slot so that the cleanup loop can skip it.
                if (r.clip == null)
                    this.shared.failed = true;
                this.shared.clips[this.idx] = r.clip;
                --this.shared.left;
                // The callbacks may arrive in any order. With a counter of 3, the first two
                // callbacks return here, and the third callback runs the rest of the method.
                if (this.shared.left > 0)
                    return;
                this.shared.director.runtimeChatPending = false;
                // This check runs only when every clip is in, so it reflects the director's state
                // at that moment. Both speakers must pass CanChat and the director must not be
                // Somber. A radio chat also needs radioEnabled on and radioSilent off, while an
                // intercom chat needs only intercomEnabled.
                bool b = !this.shared.failed && this.shared.director.CanChat(this.shared.a) && (this.shared.director.CanChat(this.shared.b) && !this.shared.director.Somber) && (this.shared.radio ? this.shared.director.host.settings.radioEnabled && !this.shared.director.radioSilent : this.shared.director.host.settings.intercomEnabled);
                if (b)
                {
                    // Clips are attached by matching index, so clips[i] belongs to entries[i].
                    // This happens before queuing so the queued turns carry the runtime audio.
                    for (int index = 0; index < this.shared.entries.Count; ++index)
                        PhraseClips.SetRuntimeClip(this.shared.entries[index], this.shared.clips[index]);
                    // The queue call can still return false, and that sends the chat into the drop
                    // branch below.
                    b = !this.shared.radio ? this.shared.director.QueueChatTurns(this.shared.a, this.shared.b, this.shared.entries, this.shared.entries.Count, null, false) : this.shared.director.QueueRadioChat(this.shared.a, this.shared.b, this.shared.entries);
                }
                if (!b)
                {
                    // runtimeFailed counts only synthesis failures, not chats that were turned
                    // away by the check above.
                    if (this.shared.failed)
                        ++this.shared.director.runtimeFailed;
                    // Nothing will play a dropped chat's clips, so each non-null clip is destroyed
                    // here.
                    foreach (AudioClip clip in this.shared.clips)
                    {
                        if (clip != null)
                            UnityEngine.Object.Destroy(clip);
                    }
                    Log.Info("Runtime voice: chat " + this.shared.chat[0].Id + " dropped (" + (this.shared.failed ? "Piper failed" : "the chat cannot start now") + ")");
                }
                else
                {
                    ++this.shared.director.runtimeOnly;
                    // A solo chat omits the second speaker's name. The time reported is the one
                    // from the last clip to arrive.
                    Log.Info("Runtime voice: chat " + this.shared.chat[0].Id + " (" + this.shared.a.displayName + (this.shared.solo ? string.Empty : ", " + this.shared.b.displayName) + ", " + (this.shared.radio ? "radio" : "intercom") + ") ready in " + r.queueToReadyMs.ToString("0") + " ms");
                }
                // The after callback runs whether the chat was queued or dropped. Its exceptions
                // are logged and not rethrown from the clip callback.
                if (this.shared.after == null)
                    return;
                try
                {
                    this.shared.after();
                }
                catch (System.Exception ex)
                {
                    Log.Exception("Runtime voice event chat", ex);
                }
            }
        }

        /// <summary>
        /// Holds the state shared by every line callback of one science talk: the per-line clips,
        /// the count still outstanding, and the data copied into SciReady once the last clip
        /// arrives.
        /// </summary>
        private sealed class TalkRender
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
            internal ChatterDirector director;

            internal bool IsOwn(List<RuntimeTemplate> t)
            {
                // A null topic is looked up as the empty string. Only the first template of the
                // list is inspected, so the list must not be empty.
                return t[0].On.Contains(this.topic ?? string.Empty);
            }

            internal bool IsOwnNewFind(List<RuntimeTemplate> t)
            {
                // Like the topic test, but the first template must also pass RuntimeLines.Requires
                // for "sci_new" at 1.0.
                return RuntimeLines.Requires(t[0], "sci_new", 1.0) && t[0].On.Contains(this.topic ?? string.Empty);
            }

            internal bool IsOwnTopic(List<RuntimeTemplate> t)
            {
                return t[0].On.Contains(this.topic ?? string.Empty);
            }

            internal bool IsGeneral(List<RuntimeTemplate> t)
            {
                // Exact complement of IsOwnTopic: the result is true when the first template's On
                // lacks the topic.
                return !t[0].On.Contains(this.topic ?? string.Empty);
            }
        }

        /// <summary>
        /// One instance per synthesized line, where idx is that line's slot in the shared clips
        /// array.
        /// </summary>
        private sealed class TalkLineCallback
        {
            internal int idx;
            internal ChatterDirector.TalkRender shared;

            internal void OnClip(RuntimeVoice.Result r)
            {
                if (r.clip == null)
                    this.shared.failed = true;
                this.shared.clips[this.idx] = r.clip;
                --this.shared.left;
                if (this.shared.left > 0)
                    return;
                this.shared.director.runtimeChatPending = false;
                // One missing clip drops the whole talk. The phase returns to None so that nothing
                // waits on a SciReady that will never come.
                if (this.shared.failed)
                {
                    ++this.shared.director.runtimeFailed;
                    foreach (AudioClip clip in this.shared.clips)
                    {
                        if (clip != null)
                            UnityEngine.Object.Destroy(clip);
                    }
                    this.shared.director.sciPhase = ChatterDirector.SciPhase.None;
                    Log.Info("Runtime voice: science talk " + this.shared.talk[0].Id + " dropped (Piper failed)");
                }
                else
                {
                    Log.Info("Runtime voice: science talk " + this.shared.talk[0].Id + " (" + this.shared.k.displayName + ", " + this.shared.topic + (this.shared.batch != null ? ", " + this.shared.batch.subjects.Count + " experiments" : string.Empty) + ") ready in " + r.queueToReadyMs.ToString("0") + " ms");
                    // Points are only possible for a single talk that is not kept and has no
                    // science line said. NextDouble lies in [0,1), so TalkPointsChance acts
                    // directly as the probability.
                    bool points = this.shared.batch == null && !this.shared.kept && (!this.shared.saidSci && this.shared.director.rng.NextDouble() < TalkPointsChance);
                    this.shared.director.sciReady = new ChatterDirector.SciReady()
                    {
                        id = this.shared.talk[0].Id,
                        k = this.shared.k,
                        entries = this.shared.entries,
                        clips = this.shared.clips,
                        crewLine = this.shared.crewLine,
                        points = points,
                        subjectId = this.shared.subjectId,
                        amount = this.shared.dataAmount,
                        body = this.shared.bodyName
                    };
                    // Stamping the phase clock with the current clock marks when waiting began,
                    // before TrySciReady tries to start playback.
                    this.shared.director.sciPhase = ChatterDirector.SciPhase.Waiting;
                    this.shared.director.sciPhaseClock = this.shared.director.clock;
                    this.shared.director.TrySciReady();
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

        /// <summary>
        /// The callback above moves the phase to Waiting on success, or back to None on failure.
        /// </summary>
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
