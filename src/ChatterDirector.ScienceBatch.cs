/*
 * Gathers science experiments finished close together into one batch and, once the batch settles,
 * turns it into a single radio talk, a crew chat or a one-experiment talk. ScienceBatchTakes fills
 * the shared sciBatch, NoteTransmitted marks subjects as sent, and ScienceTick polls the results
 * dialog and quiet timers before closing the batch. Closing first drops experiments whose data is
 * gone, then routes by probe mode, batch size and link state. The sciPhase field (Rendering,
 * Waiting, Playing, None) holds off new batches until the current talk is built and played, and
 * TrySciReady queues a prepared talk once the queue has room.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Veldalix
{
    public partial class ChatterDirector
    {
        /// <summary>
        /// True only while CloseBatch runs for a batch whose surviving data all stayed aboard:
        /// DropDiscarded sets dataSent to 0 just in that case, and NaN never equals 0.
        /// </summary>
        private bool SciKept
        {
            get { return sciSentNow == 0d; }
        }

        /// <summary>
        /// True while a batch is collecting or a science talk is in any phase.
        /// </summary>
        private bool ScienceHoldNow
        {
            get { return sciBatch != null || sciPhase != SciPhase.None; }
        }

        /// <summary>
        /// Returns false to refuse the experiment when runtime science or the radio is off, the
        /// crew is somber, or a crew vessel lacks a reporter voice (or the Mission Control voice
        /// while linked). Otherwise it appends to the open batch, or starts one. A repeated
        /// subjectId is added again, since subjects is a list.
        /// </summary>
        public bool ScienceBatchTakes(string subjectId, float dataAmount, string bodyName)
        {
            if (!RuntimeOn || !host.settings.runtimeScience || radioSilent || !host.settings.radioEnabled || Somber) {
                return false;
            }
            bool linked = !McUnreachable && host.signal.connected;
            KerbalVoice reporter = ScienceKerbal();
            if (!host.probeMode) {
                if (reporter == null || RuntimeVoice.Missing(KindFor(reporter)) != null
                    || linked && RuntimeVoice.Missing("mc") != null) {
                    return false;
                }
            }
            // The first experiment fixes the batch start time, which BatchMax in ScienceTick
            // measures from.
            if (sciBatch == null) {
                sciBatch = new SciBatch{first = clock, body = bodyName};
            }
            sciBatch.subjects.Add(subjectId);
            sciBatch.amounts.Add(dataAmount);
            sciBatch.last = clock;
            // The last non-null body name wins, so a batch spanning two bodies reports the later
            // one.
            if (bodyName != null) {
                sciBatch.body = bodyName;
            }
            Log.Info("Runtime voice: experiment " + subjectId + " in the science batch (" + sciBatch.subjects.Count + ")");
            return true;
        }

        /// <summary>
        /// Called every tick. It ages out stuck phases first, then decides whether the open batch
        /// is ready to close.
        /// </summary>
        private void ScienceTick()
        {
            if (sciPhase == SciPhase.Waiting) {
                TrySciReady();
            }
            if (sciPhase == SciPhase.Playing) {
                // Playing ends after PlayMaxHold seconds, or earlier once the queue is empty and
                // the radio is silent.
                if (clock - sciPhaseClock > PlayMaxHold || count == 0 && !RadioAudible) {
                    sciPhase = SciPhase.None;
                }
            }
            // Rendering ends after 60 seconds if no runtime chat is pending. This covers a chat
            // whose queued callback never came.
            if (sciPhase == SciPhase.Rendering && clock - sciPhaseClock > 60f && !runtimeChatPending) {
                sciPhase = SciPhase.None;
            }
            SciBatch batch = sciBatch;
            if (batch == null) {
                return;
            }
            bool dialogOpen = ResultsDialogOpen;
            // While the results dialog is open, the close time stays unset. The first tick after
            // it closes records that time, so reopening restarts the quiet wait.
            if (dialogOpen) {
                batch.dialogSeen = true;
                batch.dialogClosed = -1f;
            } else if (batch.dialogSeen && batch.dialogClosed < 0f) {
                batch.dialogClosed = clock;
            }
            // Only one science talk runs at a time, so the batch keeps collecting until the
            // previous one is done.
            if (sciPhase != SciPhase.None || runtimeChatPending) {
                return;
            }
            // With the dialog open, the batch waits up to DialogMaxWait seconds after its last
            // experiment. After that it closes even though the dialog is still up.
            if (dialogOpen && clock - batch.last < DialogMaxWait) {
                return;
            }
            // After a dialog has been seen, only quiet time since it closed counts. Without a
            // dialog, the batch closes after BatchQuiet seconds with no new experiment, or
            // BatchMax seconds after it started, whichever comes first.
            bool settled = batch.dialogSeen
                ? clock - batch.dialogClosed >= DialogClosedQuiet
                : clock - batch.last >= BatchQuiet || clock - batch.first >= BatchMax;
            if (!settled && !dialogOpen) {
                return;
            }
            // The batch is detached before it is checked, so experiments arriving during closing
            // open a fresh batch.
            sciBatch = null;
            if (!DropDiscarded(batch)) {
                return;
            }
            // sciSentNow holds this batch's sent state only for the duration of CloseBatch. The
            // finally block resets it to NaN even if the talk throws.
            sciSentNow = batch.dataSent;
            try {
                CloseBatch(batch);
            } catch (Exception e) {
                Log.Exception("Runtime voice science batch", e);
            } finally {
                sciSentNow = double.NaN;
            }
        }

        /// <summary>
        /// Sent subjects are recorded only while a batch is open. The probe handler is called
        /// either way.
        /// </summary>
        public void NoteTransmitted(string subjectId)
        {
            if (sciBatch != null && subjectId != null) {
                sciBatch.sent.Add(subjectId);
            }
            ProbeScienceReceived(subjectId);
        }

        /// <summary>
        /// Any exception while reaching the dialog instance counts as no dialog.
        /// </summary>
        private static bool ResultsDialogOpen
        {
            get {
                try {
                    return KSP.UI.Screens.Flight.Dialogs.ExperimentsResultDialog.Instance != null;
                } catch (Exception) {
                    return false;
                }
            }
        }

        // Experiments whose data is neither aboard nor on its way home were reset: nothing to talk about.
        private bool DropDiscarded(SciBatch b)
        {
            var aboard = new HashSet<string>();
            bool transmitting = false;
            bool canTransmit = false;
            try {
                Vessel vessel = ActiveVessel;
                if (vessel == null) {
                    return true;
                }
                // Collects the subject ids of all data held in any container on the vessel.
                foreach (IScienceDataContainer container in vessel.FindPartModulesImplementing<IScienceDataContainer>()) {
                    ScienceData[] data = container.GetData();
                    if (data != null) {
                        foreach (ScienceData d in data) {
                            if (d != null) {
                                aboard.Add(d.subjectID);
                            }
                        }
                    }
                }
                foreach (IScienceDataTransmitter transmitter in vessel.FindPartModulesImplementing<IScienceDataTransmitter>()) {
                    if (transmitter == null) {
                        continue;
                    }
                    // Any transmitter counts toward canTransmit, and any busy one counts toward
                    // transmitting.
                    canTransmit = true;
                    if (transmitter.IsBusy()) {
                        transmitting = true;
                    }
                }
            } catch (Exception e) {
                Log.Debug("Science batch data check: " + e.Message);
                return true;
            }
            int kept = 0;
            int sent = 0;
            // Walks backward so RemoveAt leaves the unvisited indices valid. Both parallel lists
            // are trimmed together.
            for (int i = b.subjects.Count - 1; i >= 0; i--) {
                string id = b.subjects[i];
                if (aboard.Contains(id)) {
                    kept++;
                } else if (canTransmit && (b.sent.Contains(id) || transmitting)) {
                    sent++;
                } else {
                    Log.Info("Runtime voice: experiment " + id + " was reset, no talk about it");
                    b.subjects.RemoveAt(i);
                    b.amounts.RemoveAt(i);
                }
            }
            // 0 means all kept, 1 means all sent, NaN means mixed. For example, 2 kept and 1 sent
            // gives NaN.
            b.dataSent = kept > 0 && sent == 0 ? 0d : sent > 0 && kept == 0 ? 1d : double.NaN;
            if (b.subjects.Count > 0) {
                Log.Info("Runtime voice: science batch of " + b.subjects.Count + ", " + kept + " kept aboard, " + sent + " sent");
            }
            // False when every experiment was reset, and then the batch gets no talk.
            return b.subjects.Count > 0;
        }

        /// <summary>
        /// Routes a non-empty batch. Probe mode and single-experiment batches talk about the first
        /// subject only. Larger batches try a batch talk on the link, or a crew chat without one,
        /// and fall back to a talk about the first subject.
        /// </summary>
        private void CloseBatch(SciBatch b)
        {
            // In probe mode only the first subject is passed on, together with the batch.
            if (host.probeMode) {
                if (!ProbeScience(b.subjects[0], b.amounts[0], b.body, b)) {
                    Log.Info("Probe science " + b.subjects[0] + ": no talk");
                }
                return;
            }
            if (b.subjects.Count == 1) {
                if (!RuntimeScienceTakeover(b.subjects[0], b.amounts[0], b.body)) {
                    Log.Info("Runtime voice: experiment " + b.subjects[0] + " got no talk");
                }
                return;
            }
            if (!RuntimeOn || radioSilent || !host.settings.radioEnabled) {
                return;
            }
            KerbalVoice reporter = ScienceKerbal();
            if (reporter == null) {
                return;
            }
            string topic = RuntimeLines.ScienceTopic(PhraseClips.runtimeTemplates, b.subjects[0]);
            // Without a link, the batch becomes crew chatter instead of a report to Mission
            // Control.
            if (McUnreachable || !host.signal.connected) {
                if (BatchChat(topic, b, reporter)) {
                    return;
                }
            } else if (ScienceTalk(topic, b.subjects[0], b.amounts[0], b.body, reporter, b)) {
                return;
            }
            Log.Info("Runtime voice: no batch talk fits " + b.subjects.Count + " experiments, a talk about the first");
            RuntimeScienceTakeover(b.subjects[0], b.amounts[0], b.body);
        }

        // Without a link the kerbals talk about the batch among themselves.
        private bool BatchChat(string topic, SciBatch b, KerbalVoice k)
        {
            var nums = new Dictionary<string, double>();
            var names = new Dictionary<string, string[]>();
            names["exp"] = ExpNames(b.subjects[0]);
            BatchValues(b, nums, names);
            nums["data_sent"] = 0d;
            KerbalVoice partner = PartnerOf(k);
            // The phase goes to Rendering before EventChat so ScienceTick holds new batches while
            // the chat is built. ScienceChatQueued moves it to Playing once the chat is queued.
            ScienceChatStarting();
            bool queued = EventChat(topic, k, partner, names, ScienceChatQueued, nums, false)
                || partner != null && EventChat(topic, k, null, names, ScienceChatQueued, nums, false);
            if (!queued) {
                ScienceChatFailed();
            }
            Log.Info("Runtime voice: science batch of " + b.subjects.Count + " without a link, " + (queued ? "chat queued" : "no batch chat fits"));
            return queued;
        }

        private void ScienceChatStarting()
        {
            sciPhase = SciPhase.Rendering;
            sciPhaseClock = clock;
        }

        private void ScienceChatQueued()
        {
            sciPhase = SciPhase.Playing;
            sciPhaseClock = clock;
        }

        /// <summary>
        /// Only Rendering is reset, so a failure reported after the chat was queued does not end
        /// Playing.
        /// </summary>
        private void ScienceChatFailed()
        {
            if (sciPhase == SciPhase.Rendering) {
                sciPhase = SciPhase.None;
            }
        }

        /// <summary>
        /// Queues a prepared talk from sciReady when nothing blocks it. A blocked talk is dropped
        /// and its clips destroyed. A talk that only lacks queue room waits up to ReadyMaxWait
        /// seconds.
        /// </summary>
        private void TrySciReady()
        {
            SciReady ready = sciReady;
            if (ready == null) {
                if (sciPhase == SciPhase.Waiting) {
                    sciPhase = SciPhase.None;
                }
                return;
            }
            // The first blocking reason in this order is the one logged.
            string why = null;
            if (!CanChat(ready.k)) {
                why = "the kerbal cannot talk";
            } else if (Somber) {
                why = "the crew mourns";
            } else if (!host.settings.radioEnabled || radioSilent) {
                why = "the radio is off";
            } else if (McUnreachable) {
                why = "no link";
            }
            int slots = 0;
            for (int i = 0; i < ready.entries.Count; i++) {
                slots += ready.crewLine[i] ? 4 : 7;
            }
            if (why == null && count + slots > Capacity) {
                // The wait is timed from sciPhaseClock, the moment the phase was last set.
                if (clock - sciPhaseClock < ReadyMaxWait) {
                    return;
                }
                why = "no room in the queue for " + ReadyMaxWait.ToString("0") + " s";
            }
            // sciReady is cleared on both the drop and the queue path, so a prepared talk is used
            // at most once.
            sciReady = null;
            if (why != null) {
                foreach (AudioClip clip in ready.clips) {
                    if (clip != null) {
                        UnityEngine.Object.Destroy(clip);
                    }
                }
                sciPhase = SciPhase.None;
                Log.Info("Runtime voice: science talk " + ready.id + " dropped (" + why + ")");
                return;
            }
            // Every entry gets its generated clip before it is queued. The first line waits for
            // the hiss delay, and later lines use the stress-based crew or Mission Control
            // response delay.
            for (int i = 0; i < ready.entries.Count; i++) {
                PhraseClips.SetRuntimeClip(ready.entries[i], ready.clips[i]);
                float delay = i == 0
                    ? U(DelayHissVolume, 0.8f)
                    : ready.crewLine[i] ? LocalResponseDelay(host.stress.stress) : ResponseDelay(host.stress.stress);
                if (ready.crewLine[i]) {
                    EnqueueCrew(ready.entries[i].Folder, delay, 0f, ready.k, ready.entries[i], null);
                } else {
                    EnqueueMc(ready.entries[i].Folder, delay, ready.entries[i], ready.k);
                }
            }
            runtimeOnly++;
            sciPhase = SciPhase.Playing;
            sciPhaseClock = clock;
            Log.Info("Runtime voice: science talk " + ready.id + " queued");
            // Points are awarded only after the talk is queued. A failure there is logged and does
            // not undo the queued talk.
            if (ready.points) {
                try {
                    RuntimeScience(ready.subjectId, ready.amount, ready.body, true);
                } catch (Exception e) {
                    Log.Exception("Runtime voice science points", e);
                }
            }
        }

        /// <summary>
        /// Fills the template values for a batch. Stale keys are removed first, so only values
        /// computed here remain in reused dictionaries.
        /// </summary>
        private void BatchValues(SciBatch b, Dictionary<string, double> nums, Dictionary<string, string[]> names)
        {
            double points = 0d;
            bool anyPoints = false;
            bool allFirst = true;
            bool allNew = true;
            int situation = -1;
            var spoken = new List<string>();
            var shown = new List<string>();
            for (int i = 0; i < b.subjects.Count; i++) {
                double value, left;
                bool first, fresh;
                // The sci_first and sci_new flags stay 1 only if every subject reports points and
                // the flag. One subject without points clears both.
                if (SciencePointsAtRun(b.subjects[i], b.amounts[i], out value, out left, out first, out fresh)) {
                    anyPoints = true;
                    points += value;
                    if (!first) {
                        allFirst = false;
                    }
                    if (!fresh) {
                        allNew = false;
                    }
                } else {
                    allFirst = allNew = false;
                }
                int sit = RuntimeLines.ScienceSituation(b.subjects[i]);
                // The first subject sets the situation, and any mismatch turns it to 0. For
                // example, 3 and 3 give 3, while 3 and 5 give 0, so sci_sit is left out.
                situation = situation < 0 ? sit : situation == sit ? sit : 0;
                string[] labels = ExperimentLabels(b.subjects[i]);
                // Experiments are de-duplicated by their shown label, and the spoken label follows
                // the first one seen.
                if (!shown.Contains(labels[1])) {
                    spoken.Add(labels[0]);
                    shown.Add(labels[1]);
                }
            }
            nums.Remove("sci");
            nums.Remove("sci_left");
            nums.Remove("sci_first");
            nums.Remove("sci_new");
            nums.Remove("sci_sit");
            nums.Remove("exp_runs");
            if (anyPoints) {
                // Totals below 0.05 are left out, so a template does not voice a near-zero amount.
                if (points >= 0.05) {
                    nums["sci"] = points;
                }
                nums["sci_first"] = allFirst ? 1 : 0;
                nums["sci_new"] = allNew ? 1 : 0;
            }
            if (situation > 0) {
                nums["sci_sit"] = situation;
            }
            nums["exp_count"] = b.subjects.Count;
            // The list is capped at BatchListMax words. Only the spoken half goes through
            // ReverseText.
            string[] list = RuntimeLines.ListWords(spoken, shown, BatchListMax);
            names["exp_list"] = new string[]{VeldalixText.ReverseText(list[0]), list[1]};
        }

        /// <summary>
        /// Plays a single science talk from the Debug tab and returns a status line. Checks run in
        /// order and the first failure is returned.
        /// </summary>
        public string DebugScienceTalk(string topic)
        {
            string problem = DebugCheck();
            if (problem != null) {
                return problem;
            }
            if (host.probeMode || host.roster.voices.Count == 0) {
                return "a science talk needs crew aboard";
            }
            if (McUnreachable) {
                return "no link to Mission Control (the kerbals talk among themselves then)";
            }
            if (!host.settings.radioEnabled || radioSilent) {
                return "the radio is off or silent";
            }
            if (runtimeChatPending) {
                return "a runtime chat is still being made, try again";
            }
            if (sciPhase != SciPhase.None || sciBatch != null) {
                return "a science talk is still going, try again";
            }
            var topics = new List<string>(PhraseTable.ScienceTopics);
            topics.Remove("any");
            // An empty or unknown topic is replaced by a random one from the science topics,
            // excluding "any".
            if (string.IsNullOrEmpty(topic) || !topics.Contains(topic)) {
                topic = topics[rng.Next(topics.Count)];
            }
            float amount;
            string subjectId = DebugSubject(topic, out amount);
            KerbalVoice reporter = ScienceKerbal();
            if (reporter == null) {
                return "nobody aboard can report (only tourists?)";
            }
            Vessel vessel = ActiveVessel;
            string body = Names.OfBody(vessel.mainBody);
            Log.Info("Runtime voice: science talk from the Debug tab, " + topic + " (" + subjectId + ")");
            // A null batch makes this a single-experiment talk.
            if (!ScienceTalk(topic, subjectId, amount, body, reporter, null)) {
                return "no science talk fits " + topic + " here";
            }
            return "science talk " + lastTalkId + (lastTalkSpecial ? " (fits only now)" : string.Empty) + ", " + reporter.displayName + ", " + topic;
        }

        /// <summary>
        /// Builds a throwaway batch of up to 3 distinct random topics and routes it like
        /// CloseBatch. The batch is never stored in sciBatch, and there is no fallback to a
        /// single-experiment talk.
        /// </summary>
        public string DebugScienceBatch()
        {
            string problem = DebugCheck();
            if (problem != null) {
                return problem;
            }
            if (host.probeMode || host.roster.voices.Count == 0) {
                return "a science talk needs crew aboard";
            }
            if (!host.settings.radioEnabled || radioSilent) {
                return "the radio is off or silent";
            }
            if (runtimeChatPending || sciPhase != SciPhase.None || sciBatch != null) {
                return "a science talk is still going, try again";
            }
            var topics = new List<string>(PhraseTable.ScienceTopics);
            topics.Remove("any");
            KerbalVoice reporter = ScienceKerbal();
            if (reporter == null) {
                return "nobody aboard can report (only tourists?)";
            }
            Vessel vessel = ActiveVessel;
            var batch = new SciBatch{first = clock, last = clock, body = Names.OfBody(vessel.mainBody)};
            var picked = new List<string>();
            for (int i = 0; i < 3 && topics.Count > 0; i++) {
                string topic = topics[rng.Next(topics.Count)];
                topics.Remove(topic);
                float amount;
                batch.subjects.Add(DebugSubject(topic, out amount));
                batch.amounts.Add(amount);
                picked.Add(topic);
            }
            string first = RuntimeLines.ScienceTopic(PhraseClips.runtimeTemplates, batch.subjects[0]);
            Log.Info("Runtime voice: science batch from the Debug tab, " + string.Join(", ", picked.ToArray()));
            // Unlike DebugScienceTalk, a missing link is no error here because it leads to the
            // chat path.
            if (McUnreachable || !host.signal.connected) {
                if (!BatchChat(first, batch, reporter)) {
                    return "no batch chat without a link fits here";
                }
                return "batch chat without a link, " + reporter.displayName + ", " + string.Join(", ", picked.ToArray());
            }
            if (!ScienceTalk(first, batch.subjects[0], batch.amounts[0], batch.body, reporter, batch)) {
                return "no batch talk fits here";
            }
            return "batch talk " + lastTalkId + (lastTalkSpecial ? " (fits only now)" : string.Empty) + ", " + reporter.displayName + ", " + string.Join(", ", picked.ToArray());
        }

        // A real subject for the topic where the vessel is, else a made-up id.
        private string DebugSubject(string topic, out float amount)
        {
            amount = 0f;
            debugSubject = null;
            Vessel vessel = ActiveVessel;
            try {
                foreach (string id in ResearchAndDevelopment.GetExperimentIDs()) {
                    if (EventWatchers.ExperimentId(id) != topic) {
                        continue;
                    }
                    ScienceExperiment experiment = ResearchAndDevelopment.GetExperiment(id);
                    if (experiment == null || vessel == null || vessel.mainBody == null) {
                        continue;
                    }
                    ExperimentSituations situation = ScienceUtil.GetExperimentSituation(vessel);
                    // The biome stays empty when the experiment ignores biomes in the current
                    // situation.
                    string biome = experiment.BiomeIsRelevantWhile(situation)
                        ? ScienceUtil.GetExperimentBiome(vessel.mainBody, vessel.latitude, vessel.longitude)
                        : string.Empty;
                    ScienceSubject subject = ResearchAndDevelopment.GetExperimentSubject(experiment, situation, vessel.mainBody, biome, ScienceUtil.GetBiomedisplayName(vessel.mainBody, biome));
                    if (subject == null) {
                        continue;
                    }
                    amount = experiment.baseValue * experiment.dataScale;
                    debugSubject = subject;
                    return subject.id;
                }
            } catch (Exception e) {
                Log.Debug("Debug science subject: " + e.Message);
            }
            return topic + "@Debug";
        }

        // A talk never heard, else one from the quarter heard longest ago.
        private List<RuntimeTemplate> FreshestTalk(List<List<RuntimeTemplate>> list)
        {
            if (list == null || list.Count == 0) {
                return null;
            }
            List<List<RuntimeTemplate>> choice = list.FindAll(t => Mem.LastSeq(t[0].Id) < 0L);
            if (choice.Count == 0) {
                var oldest = new List<List<RuntimeTemplate>>(list);
                oldest.Sort((a, b) => Mem.LastSeq(a[0].Id).CompareTo(Mem.LastSeq(b[0].Id)));
                // Sorted oldest first, the slice is a quarter rounded up, with a minimum of 1. For
                // example, 10 talks give the 3 oldest.
                int take = Math.Max(1, (oldest.Count + 4 - 1) / 4);
                choice = oldest.GetRange(0, take);
            }
            return choice[rng.Next(choice.Count)];
        }

        /// <summary>
        /// Returns -1 when there are no versions. Versions index 1 is what SubtitleSlots checks for
        /// names.
        /// </summary>
        private int PickTalkVersion(RuntimeTemplate t, List<int> vs)
        {
            if (vs == null || vs.Count == 0) {
                return -1;
            }
            // After a recent name, versions that name nobody are preferred, unless every version
            // names someone.
            if (NamesRecent) {
                List<int> nameless = vs.FindAll(i => !SubtitleSlots.NamesSomeone(t.Versions[i][1]));
                if (nameless.Count > 0) {
                    vs = nameless;
                }
            }
            List<string> keys = vs.ConvertAll(i => i.ToString(CultureInfo.InvariantCulture));
            // Keys use the invariant culture so they round-trip through int.Parse. When no value
            // is taken, the first allowed version is used.
            string taken = Mem.TakeValue("version:" + t.Id, keys, rng);
            int version = taken != null ? int.Parse(taken, CultureInfo.InvariantCulture) : vs[0];
            // A chosen version that names someone is recorded for the next NamesRecent check.
            if (SubtitleSlots.NamesSomeone(t.Versions[version][1])) {
                NameSaid();
            }
            return version;
        }

        /// <summary>
        /// RadioFirst matches items whose speaker is not a chat item, and ChatFirst matches the
        /// opposite.
        /// </summary>
        private static readonly Predicate<Utterance> RadioFirst = x => !IsChatItem(x.who);
        private static readonly Predicate<Utterance> ChatFirst = x => IsChatItem(x.who);

        private static readonly string[] EvaStartScenes = {"eva_check_03", "ev_eva_08"};
        private static readonly string[] NearShipScenes = {"ev_eva_03", "ev_eva_04"};
        private static readonly string[] EvaScience = {"evareport", "surfacesample", "roc"};

        private sealed class ActionReply
        {
            public PhraseEntry entry;
            public AudioClip clip;
            public bool lineQueued;
            public bool lineGone;
            public Func<bool> fresh;
            public string what;
        }

        private sealed class PendingEvent
        {
            public EventRequest r;
            public float since;
            public string why;
        }

        private sealed class ModData
        {
            public string kerbal;
            public Dictionary<string, double> nums = new Dictionary<string, double>();
            public Dictionary<string, string[]> names = new Dictionary<string, string[]>();
        }

        public sealed class RuntimeLine
        {
            public PhraseEntry entry;
            public string kind;
            public bool required;
            public AudioClip clip;
            public bool failed;
            public float waitFrom = -1f;
        }

        private sealed class Reply
        {
            public KerbalVoice speaker;
            public PhraseEntry entry;
            public string spanish;
            public AudioClip clip;
            public bool done;
        }

        /// <summary>
        /// The subjects and amounts lists are parallel by index and must be changed together. The
        /// sent set holds ids reported by NoteTransmitted.
        /// </summary>
        public class SciBatch
        {
            public string body;
            public float first;
            public float last;
            public bool dialogSeen;
            public readonly List<string> subjects = new List<string>();
            public readonly List<float> amounts = new List<float>();
            public readonly HashSet<string> sent = new HashSet<string>();
            /// <summary>
            /// -1 means the results dialog has not closed since it was last seen open.
            /// </summary>
            public float dialogClosed = -1f;
            /// <summary>
            /// Set by DropDiscarded to 0 for all kept, 1 for all sent, and NaN otherwise.
            /// </summary>
            public double dataSent = double.NaN;
        }

        /// <summary>
        /// A prepared talk waiting for queue room. The entries, clips and crewLine fields are
        /// parallel by index, and crewLine picks the crew queue over the Mission Control queue. If
        /// points is set, the experiment's points are awarded once the talk is queued.
        /// </summary>
        private class SciReady
        {
            public string id;
            public string subjectId;
            public string body;
            public KerbalVoice k;
            public List<PhraseEntry> entries;
            public AudioClip[] clips;
            public List<bool> crewLine;
            public bool points;
            public float amount;
        }
    }
}
