using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veldalix
{
    public partial class ChatterDirector
    {
        /// <summary>
        /// A science talk between the kerbal who did the science and Mission Control, about one
        /// experiment, or about a whole batch when batch is given. Returns true once every line
        /// has been asked of the voice runtime; each line's TalkLineCallback counts it in, and the last one
        /// hands the talk to TrySciReady.
        /// </summary>
        private bool ScienceTalk(string topic, string subjectId, float dataAmount, string bodyName, KerbalVoice k, SciBatch batch)
        {
            // One talk is made at a time: a runtime chat still rendering, or a talk that waits to
            // play, holds the next one back.
            if (!RuntimeOn || runtimeChatPending || !CanChat(k) || RuntimeVoice.Missing(KindFor(k)) != null
                || sciPhase == SciPhase.Rendering || sciPhase == SciPhase.Waiting)
                return false;
            Vessel v = ActiveVessel;
            string[] self = FirstNames(k);
            if (v == null || self == null)
                return false;
            string situation = SituationOf(v) ?? "other";
            var nums = new Dictionary<string, double>();
            var names = new Dictionary<string, string[]>();
            CollectValues(v, situation, nums, names, true);
            ScienceValues(subjectId, dataAmount, bodyName, nums, names);
            if (batch != null)
                BatchValues(batch, nums, names);
            CrewValues(k, v, nums);
            // Mission Control names the kerbal; the kerbal's own lines also have him as self.
            names["kerbal"] = self;
            var crewNames = new Dictionary<string, string[]>(names);
            crewNames["self"] = self;
            var st = new TalkRender
            {
                topic = topic, k = k, batch = batch, kept = SciKept, subjectId = subjectId,
                dataAmount = dataAmount, bodyName = bodyName, director = this,
                entries = new List<PhraseEntry>(), crewLine = new List<bool>()
            };
            string general = RuntimeLines.GeneralOf(PhraseClips.runtimeTemplates, topic);
            string job = k.persona.ChatKeys;
            // Talks on the topic or on its general one (on=science) that can be said in full now;
            // batch talks only for a batch and the others only for a single experiment.
            List<List<RuntimeTemplate>> fit = RuntimeLines.Talks(PhraseClips.runtimeTemplates).FindAll(t =>
                RuntimeLines.OnFits(t[0], topic, general) && RuntimeLines.ForBatch(t) == (batch != null)
                && RuntimeLines.TalkFits(t, situation, nums, crewNames, names, job));
            // The Debug tab may ask for the talks that fit only this moment.
            if (debugTalkSpecial)
                fit.RemoveAll(t => RuntimeLines.SpecialChecks(t[0]) == 0);
            if (fit.Count == 0)
                return false;
            // The experiment's own talks win over the general ones TalkOwnChance of the time, and a
            // subject never banked before takes an own talk written for a new find when one fits.
            if (fit.Exists(st.IsOwn) && (!fit.Exists(st.IsGeneral) || rng.NextDouble() < TalkOwnChance))
            {
                List<List<RuntimeTemplate>> fresh = fit.FindAll(st.IsOwnNewFind);
                fit = fresh.Count > 0 ? fresh : fit.FindAll(st.IsOwnTopic);
            }
            else
            {
                fit = fit.FindAll(st.IsGeneral);
            }
            // Talks with conditions of their own fit only now, so they are taken
            // TalkSpecialChance of the time when any fit.
            List<List<RuntimeTemplate>> special = fit.FindAll(t => RuntimeLines.SpecialChecks(t[0]) > 0);
            if (special.Count > 0 && (debugTalkSpecial || rng.NextDouble() < TalkSpecialChance))
                fit = special;
            List<RuntimeTemplate> talk = FreshestTalk(fit);
            st.talk = talk;
            var spoken = new List<string>();
            for (int i = 0; i < talk.Count; i++)
            {
                bool crew = RuntimeLines.TalkCrewLine(talk, i);
                Dictionary<string, string[]> lineNames = crew ? crewNames : names;
                int version = PickTalkVersion(talk[i], RuntimeLines.FillableVersions(talk[i], nums, lineNames));
                string s, expl;
                // A line that cannot be filled drops the whole talk, so it never plays with a gap.
                if (version < 0 || !RuntimeLines.Fill(talk[i], version, nums, lineNames, out s, out expl))
                    return false;
                // A talk that says the points itself leaves Mission Control nothing to add.
                if (talk[i].Versions[version][0].Contains("{sci}"))
                    st.saidSci = true;
                var entry = new PhraseEntry
                {
                    ClipKey = talk[i].Id + "_" + (++runtimeAsked),
                    DialogueRole = talk[i].Role,
                    Event = "chatter",
                    Severity = talk[i].Dialogue != null ? talk[i].Dialogue.Get("severity") : "chatter",
                    Band = talk[i].Dialogue != null ? talk[i].Dialogue.Get("band") : "calm",
                    Role = crew ? "crew" : "mc", Scene = talk[0].Id, Seq = i + 1, Gender = crew ? "both" : "m",
                    Phase = "any", Cause = "any",
                    Spanish = RuntimeSpeech.Unmarked(s),
                    VeldalixText = RuntimeSpeech.Spoken(s),
                    English = expl
                };
                entry.Folder = PhraseTable.FolderFor(entry.Role, entry.Severity, entry.Band, entry.Event);
                st.entries.Add(entry);
                st.crewLine.Add(crew);
                spoken.Add(s);
            }
            lastTalkId = talk[0].Id;
            lastTalkSpecial = RuntimeLines.SpecialChecks(talk[0]) > 0;
            // Stamped so FreshestTalk turns to other talks next time.
            Mem.Stamp(talk[0].Id);
            st.clips = new AudioClip[st.entries.Count];
            st.left = st.entries.Count;
            // Cleared by the last line's callback, whether the talk came out or failed.
            runtimeChatPending = true;
            ScienceChatStarting();
            for (int i = 0; i < st.entries.Count; i++)
            {
                PhraseEntry e = st.entries[i];
                Voice.Request(RuntimeDelivery.KindFor(st.crewLine[i] ? KindFor(k) : "mc", e.Band, e.Severity, e.Event),
                    spoken[i], new TalkLineCallback { idx = i, shared = st }.OnClip);
            }
            Log.Info("Runtime voice: science talk " + talk[0].Id + " asked, " + talk.Count + " lines");
            return true;
        }

        /// <summary>
        /// A chat about the warp once warp chatter is over: its moment has passed, as for the
        /// lines WarpOver drops.
        /// </summary>
        private bool IsOld(KeyValuePair<List<RuntimeTemplate>, bool> c)
        {
            return c.Key[0].AboutWarp && !host.warpChatter;
        }

        /// <summary>A chat about the warp while warp chatter runs.</summary>
        private bool IsWarpAccel(KeyValuePair<List<RuntimeTemplate>, bool> c)
        {
            return c.Key[0].AboutWarp && host.warpChatter;
        }

        /// <summary>
        /// A value's name and how far it may drift before a line that says it goes stale.
        /// </summary>
        private sealed class DriftLimit<K, V>
        {
            internal readonly K key;
            internal readonly V drift;

            internal DriftLimit(K key, V drift)
            {
                this.key = key;
                this.drift = drift;
            }
        }

        /// <summary>
        /// Per-line callback for a runtime chat; idx is this line's slot in the shared clips array.
        /// </summary>
        private sealed partial class ChatLineCallback
        {
            internal int idx;
            internal ChatterDirector.ChatRender shared;
        }

        /// <summary>
        /// Shared state for one runtime chat whose lines synthesize in parallel; left counts the
        /// lines still outstanding.
        /// </summary>
        private sealed class ChatRender
        {
            internal bool failed;
            internal AudioClip[] clips;
            internal int left;
            internal ChatterDirector director;
            internal KerbalVoice a;
            internal KerbalVoice b;
            internal bool radio;
            internal bool solo;
            internal List<PhraseEntry> entries;
            internal List<RuntimeTemplate> chat;
            internal Action after;
        }
    }
}
