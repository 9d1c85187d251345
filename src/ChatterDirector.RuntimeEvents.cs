/*
 * Turns in-flight events into spoken lines: EVA starts, planted flags, crew science, EVA
 * deployments, warp, docking and undocking. Each public entry point checks the runtime and
 * settings gates, then takes one of two paths. One is a crew chat through EventChat and
 * StartRuntimeChat, which picks a template, fills both speakers' slots and requests one voiced
 * clip per line. The other is a Mission Control line through QueueKind. The link test
 * (!McUnreachable and a connected signal) decides whether Mission Control follows a chat, often as
 * the after callback. reportKerbal and runtimeTopic are set only around a QueueKind call and
 * cleared in finally. Undock lines need NoteUndock first, then TickUndock once the clock passes
 * the stored time.
 */
using System;
using System.Collections.Generic;
using KSP.Localization;
using UnityEngine;

namespace Veldalix {
    public partial class ChatterDirector {

        // ── EVA events ───────────────────────────────────────────────────
        // Getting out, planting the flag, coming back in.  evaStartUT tells
        // how long this crew has been on EVA now.

        double EvaSeconds()
        {
            // Gives the seconds since the first crew member of the active EVA vessel that has a
            // recorded start time. Positive infinity means no such time is known, and EvaSceneOk
            // then rejects every EVA-start scene.
            var v = ActiveVessel;
            if (v == null || !v.isEVA) return double.PositiveInfinity;
            try {
                // Exceptions from the crew lookup are swallowed and end in infinity. Example: a
                // start at UT 1000 and now UT 1012.5 give 12.5, while a start later than now
                // clamps to 0.
                foreach (var k in v.GetVesselCrew()) {
                    double t;
                    if (k != null && evaStartUT.TryGetValue(k.name, out t))
                        return Math.Max(0, Planetarium.GetUniversalTime() - t);
                }
            } catch (Exception) { }
            return double.PositiveInfinity;
        }

        /// <summary>
        /// Scans the loaded vessels and skips the vessel itself, EVA kerbals, flags, debris, space
        /// objects and deployed science. It returns the closest of the rest that lies within
        /// ShipRange, along with its distance, or null and infinity when none qualifies.
        /// </summary>
        static Vessel ShipNear(Vessel v, out double dist)
        {
            dist = double.PositiveInfinity;
            Vessel best = null;
            if (v == null) return null;
            try {
                var vs = FlightGlobals.VesselsLoaded;
                for (int i = 0; i < vs.Count; i++) {
                    var s = vs[i];
                    if (s == null || ReferenceEquals(s, v) || s.isEVA) continue;
                    if (s.vesselType == VesselType.Flag || s.vesselType == VesselType.Debris
                        || s.vesselType == VesselType.SpaceObject || s.vesselType == VesselType.DeployedScienceController
                        || s.vesselType == VesselType.DeployedSciencePart) continue;
                    double d = Vector3d.Distance(s.GetWorldPos3D(), v.GetWorldPos3D());
                    // The strict comparison keeps the first vessel found on an exact tie. A ship
                    // beyond ShipRange is never returned, even when it is the only one.
                    if (d < dist && d <= ShipRange) {
                        dist = d;
                        best = s;
                    }
                }
            } catch (Exception) {
                // Partial results are dropped on any exception, so a caller never gets a ship
                // paired with a distance that does not belong to it.
                best = null;
                dist = double.PositiveInfinity;
            }
            return best;
        }

        /// <summary>
        /// A scene passes unless it is an EVA-start scene and EvaStartWindow has been exceeded, or
        /// it is a near-ship scene and no ship is within NearShipRange. A scene in neither list
        /// always passes, and a null scene never does.
        /// </summary>
        bool EvaSceneOk(PhraseScene sc)
        {
            if (sc == null) return false;
            if (Array.IndexOf(EvaStartScenes, sc.Id) >= 0
                && EvaSeconds() > EvaStartWindow) return false;
            if (Array.IndexOf(NearShipScenes, sc.Id) >= 0) {
                double d;
                // Both tests are needed because ShipNear only caps at ShipRange, and NearShipRange
                // may be tighter.
                if (ShipNear(ActiveVessel, out d) == null || d > NearShipRange)
                    return false;
            }
            return true;
        }

        bool QueueEvaLine()
        {
            // Every gate must hold before an "eva" report is queued with ReplyChance. The gates
            // are: runtime voice on, runtime reports on, no report already pending, no radio
            // silence or MC blackout, a connected signal, and radio enabled.
            if (!RuntimeOn || !host.settings.runtimeReports || reportPending
                || radioSilent || mcBlackout || !host.signal.connected
                || !host.settings.radioEnabled) return false;
            return QueueReport("eva", ReplyChance);
        }

        // A planted flag. Out of reach of Mission Control, or sometimes with
        // someone else around, the crew chat about it; otherwise Mission
        // Control answers with the flag's name and who placed it.

        public void RuntimeFlag(string placedBy, string flagName)
        {
            // Unlike the report lines, this does not check reportPending, mcBlackout or the signal
            // here. The link test further down chooses between a crew chat and Mission Control.
            if (!RuntimeOn || !host.settings.runtimeReports || radioSilent
                || !host.settings.radioEnabled) return;
            var v = ActiveVessel;
            if (v == null) return;
            // A vessel with no known situation is treated as landed.
            string situation = SituationOf(v) ?? "landed";
            var nums = new Dictionary<string, double>();
            var names = new Dictionary<string, string[]>();
            // The situation values collected here feed the Mission Control line, and the names
            // dictionary also gets the kerbal slot later.
            CollectValues(v, situation, nums, names, true);
            var moment = new Dictionary<string, string[]>();
            // An empty flag name, or one starting with "#", gets no spoken slot. Otherwise the
            // "flag" slot holds the respelled speakable form first and the cleaned name second,
            // shared by names for Mission Control and by moment for the chat.
            string sp = string.IsNullOrEmpty(flagName) || flagName.StartsWith("#", StringComparison.Ordinal)
                ? null : RuntimeLines.VesselSpeakable(flagName);
            if (sp != null) names["flag"] = moment["flag"]
                = new[] { RuntimeSpeech.Respell(sp), RuntimeLines.CleanName(flagName) };
            // When placedBy is null or not in the roster, the own kerbal is used instead.
            var crew = placedBy != null ? host.roster.Find(placedBy) : null;
            if (crew == null) crew = host.roster.Own;
            bool link = !McUnreachable && host.signal.connected;
            var onWatch = crew != null ? PartnerOf(crew) : null;
            // The chat path runs when there is no link at all, or when a partner exists and the
            // FlagChatChance roll succeeds. With a link but no partner, it goes straight to
            // Mission Control.
            if (crew != null && (!link || onWatch != null && rng.NextDouble() < FlagChatChance))
            {
                if (EventChat("flag", crew, onWatch, moment, null))
                {
                    Log.Info("Runtime voice: flag chat queued"
                        + (onWatch == null ? " (alone)" : string.Empty));
                    return;
                }
                // Without a link, a failed chat ends here because nobody else can answer. With a
                // link, it falls through to Mission Control's line.
                if (!link) { Log.Info("Runtime voice: no flag chat fits, and Mission Control is out of reach"); return; }
            }
            if (!link) return;
            string[] names2 = crew != null ? FirstNames(crew) : null;
            // reportKerbal names the placer only for this QueueKind call and is reset in finally,
            // so an exception cannot leave it attached to later reports.
            if (names2 != null) { names["kerbal"] = names2; reportKerbal = crew; }
            try {
                bool ok = QueueKind("flag", situation, nums, names,
                    0.6f, false, FlagReplyChance);
                Log.Info("Runtime voice: flag line " + (ok ? "queued" : "none fits"));
            } finally {
                reportKerbal = null;
            }
        }

        // A scientist first, else any crew who is no tourist, a rested one
        // where there is one.
        KerbalVoice ScienceKerbal()
        {
            var a = ActiveVessel;
            // On EVA the own kerbal is returned directly, without the CanChat check the other
            // pools use.
            if (a != null && a.isEVA) return host.roster.Own;
            var sci = host.roster.voices.FindAll(k => CanChat(k)
                && k.persona != null && k.persona.trait == "scientist");
            if (sci.Count > 0) return sci[rng.Next(sci.Count)];
            var pool = host.roster.voices.FindAll(k => CanChat(k)
                && (k.persona == null || !k.persona.IsTourist));
            if (pool.Count == 0) return null;
            // Prefers kerbals whose cooldown has passed. Example: of three eligible crew, if two
            // are cooling down the third is picked; if all three are, any of the three may be.
            var rest = pool.FindAll(k => cool.Ready(k.CooldownKey, clock,
                Tu.speakerCooldown));
            if (rest.Count > 0) pool = rest;
            return pool[rng.Next(pool.Count)];
        }

        // The experiment's own name, its speakable form first, the display
        // title behind it for the subtitle.
        static string[] ExpNames(string subjectId)
        {
            var labels = ExperimentLabels(subjectId);
            // The speakable word goes through VeldalixText.ReverseText and the title is left as
            // returned, so the slot's order is spoken form first, subtitle second.
            return new[] { VeldalixText.ReverseText(labels[0]), labels[1] };
        }

        // The experiment's word and its title, looked up from its id.
        static string[] ExperimentLabels(string subjectId)
        {
            // The subject id is reduced to an experiment id before the R&D lookup.
            string id = RuntimeLines.ExperimentId(subjectId);
            string title = null;
            try {
                // A missing experiment or an exception leaves title null, and ExperimentWords is
                // still called with that null.
                var exp = ResearchAndDevelopment.GetExperiment(id);
                if (exp != null) title = Localizer.Format(exp.experimentTitle);
            } catch (Exception) { }
            return RuntimeLines.ExperimentWords(PhraseClips.runtimeTemplates, id, title);
        }

        // Science taken over by the crew. With a link, a science talk first;
        // without one, or for EVA science now and then, a chat about it, with
        // Mission Control's points after it while the link holds.

        public bool RuntimeScienceTakeover(string subjectId, float dataAmount,
                                           string bodyName)
        {
            // Returns true only when a talk or chat was queued. In probe mode it returns whatever
            // ProbeScience gives instead.
            if (!RuntimeOn || !host.settings.runtimeScience || radioSilent
                || !host.settings.radioEnabled) return false;
            if (host.probeMode)
                return ProbeScience(subjectId, dataAmount, bodyName, null);
            string topic = RuntimeLines.ScienceTopic(PhraseClips.runtimeTemplates,
                subjectId);
            bool link = !McUnreachable && host.signal.connected;
            // EVA science topics are those listed in EvaScience, and only they can trade a Mission
            // Control talk for a crew chat.
            bool evaWord = Array.IndexOf(EvaScience, topic) >= 0;
            var k = ScienceKerbal();
            if (k == null) return false;
            // With a link, a non-EVA topic always tries ScienceTalk first. An EVA topic tries it
            // only when the roll is at or above EvaChatShare, and otherwise goes straight to the
            // chat.
            if (link && (!evaWord || rng.NextDouble() >= EvaChatShare)) {
                bool any = ScienceTalk(topic, subjectId, dataAmount, bodyName, k, null);
                Log.Info("Runtime voice: science " + topic
                    + (any ? " talk queued" : ": no science talk fits"));
                // For a non-EVA topic, the talk result is final. An EVA topic whose talk found
                // nothing falls through to the chat.
                if (any || !evaWord) return any;
            }
            // While a science phase is Rendering or Waiting, no science chat is started.
            if (sciPhase == SciPhase.Rendering || sciPhase == SciPhase.Waiting)
                return false;
            var partner = PartnerOf(k);
            // With a link, the partner is dropped when the roll falls below EventSoloChance, which
            // turns the chat into a monologue.
            if (link && rng.NextDouble() < EventSoloChance) partner = null;
            var extra = new Dictionary<string, string[]> { { "exp", ExpNames(subjectId) } };
            var nums = new Dictionary<string, double>();
            // data_sent is 0 without a link. With a link it is set only when sciSentNow is a
            // number, so NaN leaves the slot out and templates needing it won't fit.
            if (!link) nums["data_sent"] = 0;
            else if (!double.IsNaN(sciSentNow)) nums["data_sent"] = sciSentNow;
            // points is computed now, so the callback acts on the link and SciKept state at queue
            // time, not at the time it runs.
            bool points = link && !SciKept;
            Action after = () => {
                ScienceChatQueued();
                if (points) RuntimeScience(subjectId, dataAmount, bodyName, true);
            };
            ScienceChatStarting();
            // Tries a two-voice chat first, then a monologue by the same speaker if the pair found
            // no template. ScienceChatStarting is called before it, and ScienceChatFailed follows
            // only when both attempts fail.
            bool ok = EventChat(topic, k, partner, extra, after, nums)
                || (partner != null && EventChat(topic, k, null, extra, after, nums));
            if (!ok) ScienceChatFailed();
            Log.Info("Runtime voice: science " + topic
                + (ok ? " chat queued" + (link ? ", Mission Control after it"
                    : ", no link") : ": no chat fits"));
            return ok;
        }

        // A part deployed on EVA, its speakable name and title riding along
        // as "device". Deploy lines keep a gap of their own between them.

        public void RuntimeDeploy(string[] device, string topic = "deploy")
        {
            // An explicit null topic falls back to "deploy" like the default.
            if (topic == null) topic = "deploy";
            if (!RuntimeOn || !host.settings.runtimeScience || radioSilent
                || !host.settings.radioEnabled || device == null) return;
            var v = ActiveVessel;
            if (v == null || !v.isEVA) return;
            // Deploys closer together than ReadyMaxWait are dropped. Example: with ReadyMaxWait 5,
            // deploys at clock 0, 3 and 6 are voiced at 0 and 6, because the one at 3 never
            // updated the stored time.
            if (clock - lastDeployClock < ReadyMaxWait) return;
            // The stored time updates before the crew and chat checks, so a deploy that later
            // finds no crew or no fitting chat still starts the gap.
            lastDeployClock = clock;
            var crew = host.roster.Own;
            if (crew == null) return;
            bool link = !McUnreachable && host.signal.connected;
            // With a link, a partner joins only half the time.
            var partner = PartnerOf(crew);
            if (link && rng.NextDouble() < EventSoloChance) partner = null;
            // device must hold two entries: element 0 is the speakable name, passed through
            // ReverseText, and element 1 is the title also used in the log.
            var extra = new Dictionary<string, string[]> {
                { "device", new[] { VeldalixText.ReverseText(device[0]), device[1] } }
            };
            Action after = () => {
                // The link is rechecked when the callback runs, since the chat may end after
                // contact is lost.
                if (McUnreachable || !host.signal.connected) return;
                var v2 = ActiveVessel;
                if (v2 == null) return;
                string situation = SituationOf(v2) ?? "landed";
                var nums = new Dictionary<string, double>();
                // names starts as a copy of extra, so Mission Control's science line can use the
                // device slot. runtimeTopic tells QueueKind the deploy topic only for this call.
                var names = new Dictionary<string, string[]>(extra);
                CollectValues(v2, situation, nums, names, false);
                runtimeTopic = topic;
                try {
                    QueueKind("science", situation, nums, names,
                        ResponseDelay(host.stress.stress) + 0.4f, false, ReplyChance);
                } finally {
                    runtimeTopic = null;
                }
            };
            bool ok = EventChat(topic, crew, partner, extra, link ? after : null)
                || (partner != null && EventChat(topic, crew, null, extra, link ? after : null));
            Log.Info("Runtime voice: deployed " + device[1]
                + (topic != "deploy" ? " (" + topic + ")" : string.Empty)
                + (ok ? ", chat queued" : ", no chat fits"));
            // If no chat fits but the link holds, Mission Control's line still runs directly. With
            // no link and no chat, nothing is said.
            if (!ok && link) after();
        }

        // Lines about the warp are marked while warp chatter is on; once it
        // is off, such a line is dropped.
        void MarkWarpOnly(string clipKey)
        {
            if (clipKey == null) return;
            // Bounded; clearing only forgets old marks.
            if (warpOnlyKeys.Count > 200) warpOnlyKeys.Clear();
            warpOnlyKeys.Add(clipKey);
        }

        bool WarpOver(PhraseEntry e)
        {
            // Only drops an entry that was marked while warp chatter was on, and only once warp
            // chatter has turned off.
            return e != null && !host.warpChatter && e.ClipKey != null && warpOnlyKeys.Contains(e.ClipKey);
        }

        // A report line about the warp.

        bool QueueWarpLine()
        {
            if (!RuntimeOn || !host.settings.runtimeReports || reportPending
                || radioSilent || mcBlackout || !host.signal.connected
                || !host.settings.radioEnabled) return false;
            // A probe has its own warp topic.
            if (host.probeMode) return TryRuntimeProbeTopic("warp");
            var v = ActiveVessel;
            if (v == null) return false;
            var nums = new Dictionary<string, double>();
            var names = new Dictionary<string, string[]>();
            string situation = SituationOf(v) ?? "other";
            CollectValues(v, situation, nums, names, true);
            // The delay argument here is a random U(0, DelayHissVolume) rather than the
            // ResponseDelay-based value the other reports use.
            return QueueKind("warp", situation, nums, names,
                U(0f, DelayHissVolume), true, ReplyChance);
        }

        // Mission Control's line on docking, with the target's distance and
        // closing speed.

        public void RuntimeDock()
        {
            // Checks fewer gates than the other calls: radio silence and the link are not tested
            // here. Any exception is logged at debug level and swallowed.
            if (!RuntimeOn || !host.settings.runtimeReports) return;
            var v = ActiveVessel;
            if (v == null) return;
            try {
                var nums = new Dictionary<string, double>();
                var names = new Dictionary<string, string[]>();
                // Without a target with a transform, no dock line is queued.
                if (!DockValues(v, nums, names)) return;
                QueueKind("dock", SituationOf(v),
                    nums, names, ResponseDelay(host.stress.stress) + 0.5f, false,
                    ReplyChance);
            } catch (Exception e) {
                Log.Debug("Runtime voice dock: " + e.Message);
            }
        }

        // Distance and closing speed to the target, with the target's and
        // the own vessel's names where they can be spoken.

        bool DockValues(Vessel v, Dictionary<string, double> nums,
                        Dictionary<string, string[]> names)
        {
            var target = v.targetObject;
            if (target == null || target.GetTransform() == null) return false;
            // delta runs from the own vessel to the target, and closing speed projects the
            // relative velocity (own minus target) onto that direction, so a positive value means
            // approaching. Example: a target 100 m ahead with the own ship 2 m/s faster toward it
            // gives close_ms 2. Under 0.1 m the direction is meaningless and 0 is used.
            var delta = (Vector3d)target.GetTransform().position
                - (Vector3d)v.transform.position;
            double d = delta.magnitude;
            var rel = v.obt_velocity - target.GetObtVelocity();
            nums["dist_m"] = d;
            nums["close_ms"] = d > 0.1 ? Vector3d.Dot(rel, delta / d) : 0;
            var tv = target.GetVessel();
            // Target names that are missing or start with "#" get no slot. Otherwise the slot
            // holds the respelled speakable form and the cleaned name.
            string n = tv != null ? Names.Of(tv) : null;
            string tgt = n != null && !n.StartsWith("#", StringComparison.Ordinal)
                ? RuntimeLines.VesselSpeakable(n) : null;
            if (tgt != null) names["target"] = new[] {
                RuntimeSpeech.Respell(tgt), RuntimeLines.CleanName(n) };
            // The own vessel's name, where it can be spoken.
            var mine = VesselNames();
            if (mine != null) names["vessel"] = mine;
            return true;
        }

        // The undock line follows a little after the undock itself.

        public void NoteUndock()
        {
            // Probes always, crew only with runtime reports on.
            if (!host.probeMode && (!RuntimeOn || !host.settings.runtimeReports))
                return;
            // Only schedules the line, which TickUndock plays once the clock reaches undockDue. A
            // second undock before then pushes the time back.
            undockDue = clock + UndockLineDelay;
        }

        void TickUndock()
        {
            // A negative undockDue means nothing is scheduled. It is reset before the audio and
            // radio gates, so a line blocked by them is dropped rather than retried.
            if (undockDue < 0f || clock < undockDue) return;
            undockDue = -1f;
            if (!host.CanStartAudio || radioSilent || !host.settings.radioEnabled) return;
            if (host.probeMode) {
                // PlayProbeCallout gives null when the beeps were queued, and otherwise a reason
                // string. Mission Control's line follows only in the null case.
                string u = PlayProbeCallout("undocked", null, "undock");
                Log.Info("Probe undock " + (u == null ? "beeps queued"
                    : "not played: " + u));
                if (u == null) QueueMc("undock", false, -1f);
                return;
            }
            bool ok = CrewThenMc("undock", "undock", false);
            Log.Info("Runtime voice: undock " + (ok ? "lines queued" : "no line fits"));
        }

        // Docking callouts: the crew's line, then Mission Control's. A probe
        // plays its own callout, far or near, before Mission Control's line.

        public bool RuntimeDockClose()
        {
            if (!RuntimeOn || !host.settings.runtimeReports || radioSilent
                || !host.settings.radioEnabled) return false;
            // The dock values are required, so without a target no closing callout is made.
            return CrewThenMc("dockclose", "dock_close",
                true);
        }

        public bool RuntimeDockCallout(float threshold)
        {
            if (host.probeMode) {
                // The probe branch skips the runtime and settings gates and always returns true.
                // threshold compared with FuelLowPercent picks the far or near callout.
                string ev = threshold >= FuelLowPercent ? "dock_callout_far"
                    : "dock_callout_near";
                string u = PlayProbeCallout(ev, null, "docking "
                    + threshold.ToString("0") + " m");
                if (u != null) Log.Info("Probe docking callout at "
                    + threshold.ToString("0") + " m not played: " + u);
                else QueueMc("dock_callout", true, threshold);
                return true;
            }
            if (!RuntimeOn || !host.settings.runtimeReports || radioSilent
                || !host.settings.radioEnabled || !host.CanStartAudio) return false;
            // The threshold becomes distOverride, so dist_m reads the callout's own distance
            // instead of the measured one.
            bool ok = CrewThenMc("dockcallout", "dock_callout",
                true, threshold);
            Log.Info("Runtime voice: docking callout at "
                + threshold.ToString("0") + " m " + (ok ? "queued" : "no line fits"));
            return ok;
        }

        // The crew's own line first, Mission Control's right after it. If no
        // crew line fits, the control room still gets its line.

        bool CrewThenMc(string ev, string mcKind, bool withDock, float distOverride = -1f)
        {
            var v = ActiveVessel;
            if (v == null) return false;
            // A rested kerbal is preferred, with the own kerbal as fallback.
            var crew = PickRested() ?? host.roster.Own;
            if (crew == null) return false;
            bool link = !McUnreachable && host.signal.connected;
            var nums = new Dictionary<string, double>();
            var names = new Dictionary<string, string[]>();
            try {
                // For docking lines, a missing target aborts before anything is said, and an
                // exception in the dock values is logged at debug level and aborts too.
                if (withDock && !DockValues(v, nums, names)) return false;
                // Only a positive override replaces the measured distance, so the default of -1
                // keeps it.
                if (distOverride > 0f) nums["dist_m"] = distOverride;
            } catch (Exception e) {
                Log.Debug("Runtime voice " + ev + ": " + e.Message);
                return false;
            }
            Action after = () => QueueMc(mcKind, withDock, distOverride);
            // The crew side is always a monologue, since no partner is passed. Mission Control's
            // line is attached as the after callback only while the link holds.
            bool ok = EventChat(ev, crew, null, names, link ? after : null, nums);
            // When no crew line fits but the link holds, Mission Control's line is queued directly
            // and true is returned, whether or not QueueMc finds a line.
            if (!ok && link) { after.Invoke(); return true; }
            return ok;
        }

        void QueueMc(string mcKind, bool withDock, float distOverride)
        {
            // The gates are rechecked here because this also runs later as a chat's after
            // callback, when the link may be gone.
            if (!RuntimeOn || !host.settings.runtimeReports || McUnreachable
                || !host.signal.connected) return;
            var v = ActiveVessel;
            if (v == null) return;
            string situation = SituationOf(v) ?? "other";
            var nums = new Dictionary<string, double>();
            var names = new Dictionary<string, string[]>();
            // Situation values come first, and dock values and the override are written
            // afterwards, so the dock distance and callout distance take precedence.
            CollectValues(v, situation, nums, names, false);
            try {
                if (withDock && !DockValues(v, nums, names)) return;
                if (distOverride > 0f) nums["dist_m"] = distOverride;
            } catch (Exception) {
                return;
            }
            QueueKind(mcKind, situation, nums, names,
                ResponseDelay(host.stress.stress) + 0.4f, false, ReplyChance);
        }

        // Mission Control's docking line for a probe.
        public void ProbeDockMc(string mcKind, bool withDock)
        {
            QueueMc(mcKind, withDock, -1f);
        }

        static string[] FirstNames(KerbalVoice k)
        {
            // An empty first name counts as no name at all, so the line is
            // not filled with a blank.
            string clean = k != null
                ? RuntimeLines.CleanName(SubtitleSlots.FirstName(k.displayName)) : null;
            // Example: a clean name "Val" gives the respelled "Val" as the spoken form and "Val"
            // as the subtitle. An empty result gives null, which makes StartRuntimeChat refuse the
            // chat.
            return string.IsNullOrEmpty(clean) ? null
                : new[] { RuntimeSpeech.Respell(clean), clean };
        }

        // Both on EVA, on the intercom of the same vessel, or apart.
        static ChatWay WayOf(KerbalVoice a, KerbalVoice b)
        {
            // Intercom needs the same vesselId with a not on EVA. b's EVA flag is not checked
            // there, so b on EVA with a aboard still counts as intercom. A on EVA with b aboard is
            // Apart.
            if (a.onEva && b.onEva) return ChatWay.Eva;
            if (a.vesselId == b.vesselId && !a.onEva) return ChatWay.Intercom;
            return ChatWay.Apart;
        }
        bool TryRuntimeChat(KerbalVoice a, KerbalVoice b, bool radio = false)
        {
            // A radio call always passes the roll. Otherwise WarpChatChance applies during warp
            // chatter and RuntimeChatChance at other times, and debugForce skips the roll
            // entirely.
            double chance = radio ? 1.0 : host.warpChatter ? WarpChatChance : RuntimeChatChance;
            if (!RuntimeOn || runtimeChatPending || a == null || b == null
                || (!debugForce && rng.NextDouble() >= chance)) return false;
            // No event, extra slots or callback, so only non-event templates can be picked.
            return StartRuntimeChat(a, b, null, null, null);
        }

        // A chat about something that just happened, carrying the moment's
        // own named slots and numbers alongside the ordinary situation
        // values. after runs once the chat is queued.
        bool EventChat(string ev, KerbalVoice a, KerbalVoice b,
                       Dictionary<string, string[]> extra, Action after,
                       Dictionary<string, double> extraNums = null,
                       bool textOnly = false)
        {
            // A chat shown as subtitles only does not need the runtime voice.
            if (!textOnly && !RuntimeOn) return false;
            // While a chat is pending, every event chat is refused.
            if (runtimeChatPending || a == null || !CanChat(a)) return false;
            // Two voices that play as one mouth is nobody talking.
            if (b != null && (ReferenceEquals(a, b) || !CanChat(b))) b = null;
            return StartRuntimeChat(a, b, ev, extra, after, extraNums, textOnly);
        }

        // Someone else who can chat, picked at random among crew and radio
        // voices.
        KerbalVoice PartnerOf(KerbalVoice a)
        {
            // The roster lists are copied, so RemoveAll leaves them untouched. Both crew and radio
            // voices are candidates.
            var pool = new List<KerbalVoice>(host.roster.voices);
            pool.AddRange(host.roster.radio);
            pool.RemoveAll(k => ReferenceEquals(k, a) || !CanChat(k));
            return pool.Count > 0 ? pool[rng.Next(pool.Count)] : null;
        }
        bool StartRuntimeChat(KerbalVoice a, KerbalVoice b, string ev,
                              Dictionary<string, string[]> extra, Action after,
                              Dictionary<string, double> extraNums = null,
                              bool textOnly = false)
        {
            // Two speakers make a chat, one speaker makes a monologue.
            bool solo = b == null;
            // b mirrors a so the voice and name steps below work unchanged, and the "other" slot
            // then carries the speaker's own name.
            if (solo) b = a;
            // Both voices must be installed, unless the chat is shown as
            // subtitles only.
            if (!textOnly)
            {
                if (RuntimeVoice.Missing(KindFor(a)) != null
                    || RuntimeVoice.Missing(KindFor(b)) != null) return false;
            }
            var v = ActiveVessel;
            if (v == null) return false;
            // A monologue is Eva when the speaker is on EVA and Apart otherwise. Any solo or
            // non-intercom chat goes over the radio unless the template names a channel.
            var way = solo ? (a.onEva ? ChatWay.Eva : ChatWay.Apart) : WayOf(a, b);
            bool radio = solo || way != ChatWay.Intercom;
            string situation = SituationOf(v) ?? "other";
            var nums = new Dictionary<string, double>();
            var names = new Dictionary<string, string[]>();
            CollectValues(v, situation, nums, names, true);
            if (extra != null) foreach (var kv in extra) names[kv.Key] = kv.Value;
            if (extraNums != null) foreach (var kv in extraNums) nums[kv.Key] = kv.Value;
            string[] selfFirst = FirstNames(a), otherFirst = FirstNames(b);
            if (selfFirst == null || otherFirst == null) return false;
            // nh is a's view (self = a, other = b), and rh is the mirror for b. lo and ro hold
            // each side's numbers in the same way.
            var nh = new Dictionary<string, string[]>(names);
            nh.Add("self", selfFirst);
            nh.Add("other", otherFirst);
            var rh = new Dictionary<string, string[]>(names);
            rh.Add("self", otherFirst);
            rh.Add("other", selfFirst);
            string selfKeys = a.persona.ChatKeys, otherKeys = b.persona.ChatKeys;
            // Each side gets its own crew and pair values.
            var lo = new Dictionary<string, double>(nums);
            var ro = new Dictionary<string, double>(nums);
            CrewValues(a, v, lo);
            CrewValues(b, v, ro);
            PairValues(a, b, lo, nh);
            PairValues(b, a, ro, rh);
            // Crew who are not on the same intercom are apart.
            if (!solo && way != ChatWay.Intercom) { lo["apart"] = 1; ro["apart"] = 1; }
            var candidates = new List<KeyValuePair<List<RuntimeTemplate>, bool>>();
            string g = RuntimeLines.GeneralOf(PhraseClips.runtimeTemplates, ev);
            // Recent chat ids are skipped. For an event, a template must fit ev or its general
            // topic g, and a one-line template is used only for a monologue; ordinary chats
            // exclude event templates.
            foreach (var line in RuntimeLines.Chats(PhraseClips.runtimeTemplates)) {
                if (recentRuntime.Contains(line[0].Id)) continue;
                if (ev != null
                    ? (!RuntimeLines.OnFits(line[0], ev, g) || solo != (line.Count == 1))
                    : line[0].IsEvent) continue;
                // For an event, batch templates are used exactly when exp_count is present, and
                // the others exactly when it is absent.
                if (ev != null && RuntimeLines.ForBatch(line)
                    != lo.ContainsKey("exp_count")) continue;
                // a is tried as the opener first. Ordinary chats also try b as opener, and the
                // flag true records that the roles must be swapped.
                if (RuntimeLines.ChatFits(line, situation, lo, nh, rh, selfKeys, otherKeys))
                    candidates.Add(new KeyValuePair<List<RuntimeTemplate>, bool>(line, false));
                else if (ev == null && RuntimeLines.ChatFits(line, situation, ro, rh, nh, otherKeys, selfKeys))
                    candidates.Add(new KeyValuePair<List<RuntimeTemplate>, bool>(line, true));
            }
            // Ordinary chats drop old candidates, and during warp chatter on the intercom they
            // keep only warp lines when there are any.
            if (ev == null) {
                candidates.RemoveAll(IsOld);
                if (host.warpChatter && way == ChatWay.Intercom) {
                    var about = candidates.FindAll(c => c.Key[0].AboutWarp);
                    if (about.Count > 0) candidates = about;
                }
            } else {
                // Lines about the warp get a strong nudge over the others.
                var about = candidates.FindAll(IsWarpAccel);
                if (about.Count > 0 && rng.NextDouble() < 0.7) candidates = about;
            }
            if (candidates.Count == 0) return false;
            var pick = candidates[rng.Next(candidates.Count)];
            var chat = pick.Key;
            // Speakers, name views and number sets swap together, so the filled text matches the
            // side that passed ChatFits.
            if (pick.Value) { var t = a; a = b; b = t;
                var th = nh; nh = rh; rh = th; }
            var nums2 = pick.Value ? ro : lo;
            RuntimeLines.ActorConditions(nums2, a.persona.ChatKeys, b.persona.ChatKeys);
            // A template that names its own channel is a radio one or a local
            // one, anything else falls back on where the two of them are.
            if (chat[0].Dialogue != null && chat[0].Dialogue.Get("channel") != "auto")
                radio = chat[0].Dialogue.Get("channel") == "radio";
            // Remembers the last six chat ids, which the filter above skips.
            recentRuntime.Enqueue(chat[0].Id);
            while (recentRuntime.Count > 6) recentRuntime.Dequeue();
            var entries = new List<PhraseEntry>();
            var spoken = new List<string>();
            for (int i = 0; i < chat.Count; i++) {
                string s, expl;
                // A line with role "partner", or with no role at an odd index, takes the partner's
                // names. Example: a three-line chat without roles goes opener, partner, opener.
                var lines = chat[i].Role == "partner"
                    || (string.IsNullOrEmpty(chat[i].Role) && i % 2 != 0) ? rh : nh;
                var avail = RuntimeLines.FillableVersions(chat[i], nums2, lines);
                int v2 = PickRuntimeVersion(chat[i], avail, NamesRecent);
                // One unfillable line abandons the whole chat before anything is queued or marked
                // pending.
                if (v2 < 0 || !RuntimeLines.Fill(chat[i], v2, nums2, lines, out s, out expl))
                    return false;
                var entry = new PhraseEntry {
                    ClipKey = chat[i].Id + "_" + (++runtimeAsked),
                    DialogueRole = chat[i].Role,
                    Event = "chatter",
                    Severity = chat[i].Dialogue != null
                        ? chat[i].Dialogue.Get("severity") : "chatter",
                    Band = chat[i].Dialogue != null
                        ? chat[i].Dialogue.Get("band")
                        : "calm",
                    Role = "crew", Scene = chat[0].Id,
                    Seq = i + 1, Gender = "both",
                    Phase = "any", Cause = "any",
                    Spanish = RuntimeSpeech.Unmarked(s),
                    VeldalixText = RuntimeSpeech.Spoken(s),
                    English = expl
                };
                entry.Folder = PhraseTable.FolderFor(entry.Role, entry.Severity,
                    entry.Band, entry.Event);
                // Marks each line of a warp chat only while warp chatter is on when the chat is
                // built.
                if (chat[0].AboutWarp && host.warpChatter) MarkWarpOnly(entry.ClipKey);
                entries.Add(entry);
                spoken.Add(s);
            }
            // Subtitles only: the chat is shown, never spoken.
            if (textOnly) {
                // In subtitles-only mode, after still runs even when the subtitle queue had no
                // room.
                bool shown = QueueSubtitleChat(a, b, entries, radio);
                Log.Info("Runtime voice off: chat " + chat[0].Id
                    + (shown ? " shown as subtitles" : " dropped, the queue is full"));
                if (after != null) after.Invoke();
                return shown;
            }
            // The pending flag is set before the clip requests. The shared render counts down from
            // the line count and holds one clip slot per line, filled by index from each callback.
            runtimeChatPending = true;
            var render = new ChatRender { director = this, a = a, b = b, radio = radio, solo = solo, entries = entries,
                chat = chat, after = after, left = entries.Count, clips = new AudioClip[entries.Count] };
            for (int i = 0; i < entries.Count; i++) {
                // Each line is voiced by its own speaker.
                var who = chat[i].Role == "partner"
                    || (string.IsNullOrEmpty(chat[i].Role) && i % 2 != 0) ? b : a;
                // The speaker is chosen by the same role and index rule as the names, so each
                // voice says its own filled text.
                Voice.Request(RuntimeDelivery.KindFor(KindFor(who),
                        entries[i].Band, entries[i].Severity, entries[i].Event), spoken[i],
                    new ChatLineCallback { idx = i, shared = render }.OnClip);
            }
            return true;
        }

        // All the lines of a chat queued together, or none when the queue
        // lacks the room for them.
        bool QueueRadioChat(KerbalVoice a, KerbalVoice b, List<PhraseEntry> entries)
        {

            // All or nothing: four queue slots are reserved per line. Example: a three-line chat
            // needs count + 12 to stay within Capacity. The first line waits 0.2–0.6 and each
            // later line waits LocalResponseDelay.
            if (count + 4 * entries.Count > Capacity) return false;
            for (int i = 0; i < entries.Count; i++) {
                EnqueueCrew(entries[i].Folder, i == 0 ? U(0.2f, 0.6f)
                    : LocalResponseDelay(host.stress.stress), 0f,
                    entries[i].DialogueRole == "partner"
                    || (string.IsNullOrEmpty(entries[i].DialogueRole) && i % 2 != 0) ? b : a,
                    entries[i], null);
            }
            return true;
        }

        static Vessel VesselOf(KerbalVoice k)
        {
            if (k == null) return null;
            try {
                var vs = FlightGlobals.VesselsLoaded;
                for (int i = 0; i < vs.Count; i++) {
                    var v = vs[i];
                    // Matches by vesselId among loaded vessels only, so an unloaded vessel, a null
                    // kerbal or an exception gives null.
                    if (v == null || v.id != k.vesselId) continue;
                    return v;
                }
            } catch (Exception) { }
            return null;
        }
    }
}
