/*
 * Turns game events and per-frame flight samples into voice event requests passed to the play
 * delegate, and into direct calls on the host's director. Init resets the watchers and subscribes
 * the handlers to GameEvents once. Dispose unsubscribes them and drops play and host. The
 * subscribed handlers record raw facts such as lost parts, lost crew and waiting experiments,
 * stamped with the hub's own clock. Tick, called every frame, advances that clock, drives the
 * watchers and sends whatever they release, while science results wait in a small queue until the
 * results dialog shows whether the data was kept. Each subscribed handler catches and logs its own
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Contracts;
using KSP.UI.Screens.Flight.Dialogs;
using UnityEngine;

namespace Veldalix
{
    public class GameEventHub : IDisposable
    {
        /// <summary>
        /// Receives each request from Send and returns whether it was taken; while it is null,
        /// requests are still counted in sent but go nowhere.
        /// </summary>
        public Func<EventRequest, bool> play;
        /// <summary>
        /// Counts every request handed to Send, including ones dropped because play is null and
        /// ones whose play call threw.
        /// </summary>
        public int sent;
        /// <summary>
        /// Counts only requests that play returned true for, so it never exceeds sent.
        /// </summary>
        public int accepted;

        private VeldalixAddon host;
        private bool subscribed;
        /// <summary>
        /// Seconds summed from Tick's dt and set back to zero by Init; every watcher timestamp uses
        /// this clock, so it stands still whenever Tick is not called.
        /// </summary>
        private double now;

        public readonly SoiWatcher soi = new SoiWatcher();
        public readonly ScienceWatcher science = new ScienceWatcher();
        public readonly PartLossWatcher partLoss = new PartLossWatcher();
        public readonly PowerWatcher power = new PowerWatcher();
        public readonly SignalWatcher signalWatch = new SignalWatcher();
        public readonly CrewLossWatcher crewLoss = new CrewLossWatcher();

        /// <summary>
        /// The ev of the last request given to Send, whether or not it was taken.
        /// </summary>
        public string lastEvent = string.Empty;

        /// <summary>
        /// Hub time at which the results dialog was last seen open; negative infinity makes the
        /// closed-for test pass at once when the dialog has never been seen.
        /// </summary>
        private double dialogSeenAt = double.NegativeInfinity;
        /// <summary>
        /// A pending result waits at least this long after deployment before it can be decided
        /// normally.
        /// </summary>
        private const double DecideAfter = 1.0;
        /// <summary>
        /// The dialog must have been closed this long, so a result is not judged in the same moment
        /// the player dismisses it.
        /// </summary>
        private const double DialogClosedFor = 0.5;
        /// <summary>
        /// After this long a pending result is decided even while the dialog is still open.
        /// </summary>
        private const double DecideMax = 60d;

        public GameEventHub()
        {
        }

        public double Now { get { return now; } }

        /// <summary>
        /// Safe to call again: the state reset runs every time, but the subscriptions below are
        /// added only while subscribed is false.
        /// </summary>
        public void Init(VeldalixAddon owner)
        {
            host = owner;
            now = 0d;
            soi.Reset();
            science.Reset();
            partLoss.Reset();
            power.Reset();
            signalWatch.Reset();
            crewLoss.Reset();
            powerLowById.Clear();
            pendingScience.Clear();
            sentSubjects.Clear();
            dialogSeenAt = double.NegativeInfinity;
            lastVessel = null;
            // Guards against adding every handler a second time on a repeated Init.
            if (subscribed) return;
            try
            {
                // subscribed is set only after the last Add succeeds, so an exception here leaves
                // it false.
                GameEvents.onVesselSOIChanged.Add(new EventData<GameEvents.HostedFromToAction<Vessel, CelestialBody>>.OnEvent(OnSoiChanged));
                GameEvents.OnExperimentDeployed.Add(new EventData<ScienceData>.OnEvent(OnExperimentDeployed));
                GameEvents.OnTriggeredDataTransmission.Add(new EventData<ScienceData, Vessel, bool>.OnEvent(OnDataTransmission));
                GameEvents.onGroundSciencePartDeployed.Add(new EventData<ModuleGroundSciencePart>.OnEvent(OnGroundPartDeployed));
                GameEvents.onPartDie.Add(new EventData<Part>.OnEvent(OnPartDie));
                GameEvents.onKerbalStatusChange.Add(new EventData<ProtoCrewMember, ProtoCrewMember.RosterStatus, ProtoCrewMember.RosterStatus>.OnEvent(OnKerbalStatusChange));
                GameEvents.onCrewKilled.Add(new EventData<EventReport>.OnEvent(OnCrewKilled));
                GameEvents.Contract.onCompleted.Add(new EventData<Contract>.OnEvent(OnContractCompleted));
                GameEvents.Contract.onFailed.Add(new EventData<Contract>.OnEvent(OnContractFailed));
                subscribed = true;
            }
            catch (Exception e)
            {
                Log.Exception("GameEventHub.Init", e);
            }
        }

        /// <summary>
        /// Removal with freshly built delegates works because delegates to the same instance method
        /// on the same target compare equal.
        /// </summary>
        public void Dispose()
        {
            if (!subscribed) return;
            // Cleared before removal so a second Dispose returns early even if a Remove throws.
            subscribed = false;
            try
            {
                GameEvents.onVesselSOIChanged.Remove(new EventData<GameEvents.HostedFromToAction<Vessel, CelestialBody>>.OnEvent(OnSoiChanged));
                GameEvents.OnExperimentDeployed.Remove(new EventData<ScienceData>.OnEvent(OnExperimentDeployed));
                GameEvents.OnTriggeredDataTransmission.Remove(new EventData<ScienceData, Vessel, bool>.OnEvent(OnDataTransmission));
                GameEvents.onGroundSciencePartDeployed.Remove(new EventData<ModuleGroundSciencePart>.OnEvent(OnGroundPartDeployed));
                GameEvents.onPartDie.Remove(new EventData<Part>.OnEvent(OnPartDie));
                GameEvents.onKerbalStatusChange.Remove(new EventData<ProtoCrewMember, ProtoCrewMember.RosterStatus, ProtoCrewMember.RosterStatus>.OnEvent(OnKerbalStatusChange));
                GameEvents.onCrewKilled.Remove(new EventData<EventReport>.OnEvent(OnCrewKilled));
                GameEvents.Contract.onCompleted.Remove(new EventData<Contract>.OnEvent(OnContractCompleted));
                GameEvents.Contract.onFailed.Remove(new EventData<Contract>.OnEvent(OnContractFailed));
            }
            catch (Exception e)
            {
                Log.Exception("GameEventHub.Dispose", e);
            }
            // With host null, Tick returns at once; with play null, Send drops every request.
            play = null;
            host = null;
        }

        /// <summary>
        /// The order of steps matters: the vessel-change swap runs before the power and signal
        /// watchers update, and lastPanic and lastPlasma are refreshed here for OnSoiChanged to
        /// read between frames.
        /// </summary>
        public void Tick(float dt, FlightSample s)
        {
            if (host == null || host.settings == null) return;
            // A paused frame (dt 0) or a NaN dt leaves the clock unchanged.
            if (dt > 0f && !float.IsNaN(dt)) now += dt;
            Settings settings = host.settings;
            Tuning t = settings.tuning;
            try
            {
                Vessel v = FlightGlobals.ActiveVessel;
                // Compared by reference, so switching to no vessel at all also counts as a change.
                if (!object.ReferenceEquals(v, lastVessel)) OnActiveVesselChanged(v);
                lastVessel = v;
                var voices = host.roster.voices;
                // Every roster voice is marked known on each frame, so a name added later is
                // picked up on the next Tick.
                for (int k = 0; k < voices.Count; k++) crewLoss.Know(voices[k].name);
                lastPanic = host.roster.AnyPanic;
                lastPlasma = s.valid && s.inPlasmaStock;

                // Runs before science.Tick, so a result decided in this frame reaches
                // science.OnExperiment before the queued release is checked.
                TickPendingScience(v);

                EventRequest req;
                // A request released from the queue goes first to the director's takeover with the
                // fired subject and amount; it is sent only if that takeover is not tried or
                // declines.
                if (science.Tick(now, t.scienceCooldown, out req))
                {
                    Log.Info("Event science (from the queue): topic " + req.topic);
                    string b = v != null ? Names.OfBody(v.mainBody) : null;
                    bool taken = Enabled && settings.eventScience && host.director != null
                        && science.firedSubject != null
                        && host.director.RuntimeScienceTakeover(science.firedSubject, science.firedAmount, b);
                    if (!taken && Enabled && settings.eventScience) Send(req);
                }

                // Parts are recorded only while Enabled (see OnPartDie); here the send is gated by
                // its own setting alone.
                if (partLoss.Tick(now, t.partLostWindow, t.partLostCooldown, lastPanic, out req))
                {
                    Log.Info("Event part_lost: " + partLoss.lastCount + " parts");
                    if (settings.eventPartLoss) Send(req);
                }

                // StillLost lets the watcher recheck each name once the delay has passed, so a
                // kerbal who came back in the meantime is not announced.
                if (crewLoss.Tick(now, t.crewLostDelay, t.eventMaxAge, StillLost, out req))
                {
                    Log.Info("Event crew_lost: " + string.Join(", ", crewLoss.lastNames.ToArray()));
                    if (settings.eventCrewLoss) Send(req);
                }

                // Checked only for a valid sample; for example, ecFrac 0.12 with ecMax 400 logs
                // "EC 12% of 400".
                if (s.valid && power.Update(s.ecFrac, s.ecMax, s.eva, t.powerLowFrac, t.powerOkFrac, t.powerMinMax, out req))
                {
                    Log.Info("Event " + req.ev + ": EC " + (s.ecFrac * 100d).ToString("0") + "% of " + s.ecMax.ToString("0"));
                    if (settings.eventPower) Send(req);
                }

                // Needs an active vessel, and receives both the link state and the plasma flag
                // cached above.
                if (v != null && signalWatch.Update(now, host.signal.connected, lastPlasma, t.signalHold, t.signalCooldown, out req))
                {
                    Log.Info("Event " + req.ev);
                    if (settings.eventSignal) Send(req);
                }
            }
            catch (Exception e)
            {
                Log.Exception("GameEventHub.Tick", e);
            }
        }

        // A switch is not a loss: each vessel keeps its own low-power state,
        // so coming back to it does not fire again.
        private readonly Dictionary<Guid, bool> powerLowById = new Dictionary<Guid, bool>();

        /// <summary>
        /// Snapshot of an experiment taken at deployment; since is hub time, so the age of the
        /// entry is now minus since.
        /// </summary>
        private struct PendingScience
        {
            public string subject;
            public string body;
            public string bodyKey;
            public float amount;
            public double since;
        }

        /// <summary>
        /// Holds at most 8 entries; a deployment made while it is full is not queued, though its
        /// log line still appears.
        /// </summary>
        private readonly List<PendingScience> pendingScience = new List<PendingScience>();
        /// <summary>
        /// Active vessel as of the last Tick; OnPartDie also uses it, so parts of a vessel just
        /// switched away from still count.
        /// </summary>
        private Vessel lastVessel;
        /// <summary>
        /// Subjects transmitted from the active vessel, capped at 64; a new deployment of the same
        /// subject removes its entry so that an older transmission does not count as keeping it.
        /// </summary>
        private readonly HashSet<string> sentSubjects = new HashSet<string>();
        private bool lastPanic;
        private bool lastPlasma;

        /// <summary>
        /// Example: vessel A goes low, and switching to an unseen vessel B sets low to false;
        /// switching back restores A's true, so A's warning does not fire again.
        /// </summary>
        private void OnActiveVesselChanged(Vessel v)
        {
            try
            {
                if (lastVessel != null) powerLowById[lastVessel.id] = power.low;
                bool low;
                power.low = v != null && powerLowById.TryGetValue(v.id, out low) && low;
            }
            catch (Exception)
            {
                // If the swap fails, the power state is cleared entirely rather than left for the
                // wrong vessel.
                power.Reset();
            }
            // The signal state is always started fresh for the new vessel.
            signalWatch.Reset();
        }

        private void Send(EventRequest r)
        {
            sent++;
            lastEvent = r.ev;
            // The delegate is read once into a local, so the null check and the call use the same
            // value.
            var p = play;
            if (p == null)
            {
                Log.Debug("Event " + r.ev + " dropped: no director wired");
                return;
            }
            bool taken = false;
            // A play that throws is logged and counted as refused.
            try { taken = p(r); }
            catch (Exception e) { Log.Exception("GameEventHub.play", e); }
            if (taken) accepted++;
            Log.Debug("Event " + r + (taken ? " taken" : " refused"));
        }

        private bool Enabled
        {
            get { return host != null && host.settings != null && host.settings.enabled; }
        }

        /// <summary>
        /// A null vessel is never treated as active.
        /// </summary>
        private static bool IsActive(Vessel v)
        {
            return v != null && object.ReferenceEquals(v, FlightGlobals.ActiveVessel);
        }

        /// <summary>
        /// The sound effect and subtitle still play when eventSoi is off; only the voice request
        /// depends on it and on no panic or plasma at the last Tick.
        /// </summary>
        private void OnSoiChanged(GameEvents.HostedFromToAction<Vessel, CelestialBody> d)
        {
            try
            {
                if (!Enabled || !IsActive(d.host) || d.to == null) return;
                host.PlaySoiSfx();
                if (host.subtitles != null)
                    host.subtitles.Note("SOI change: " + (d.from != null ? Names.OfBody(d.from) + " to " : string.Empty) + Names.OfBody(d.to), false);
                if (!host.settings.eventSoi) return;
                if (lastPanic || lastPlasma)
                {
                    Log.Debug("SOI change to " + d.to.bodyName + " skipped (panic or plasma)");
                    return;
                }
                Tuning t = host.settings.tuning;
                CelestialBody home = FlightGlobals.GetHomeBody();
                // Flags an entry into the home body's sphere of influence.
                bool hole = home != null && object.ReferenceEquals(d.to, home);
                EventRequest req;
                if (soi.OnSoiChange(now, d.to.bodyName, FlightPhase.BodyKey(d.to.bodyName), hole, t.soiCooldown, EventWatchers.MaxAgeFor("soi_enter", t.eventMaxAge, t.eventMaxAge), out req))
                {
                    // The request's body name is overwritten with the display name after the
                    // watcher has built the request.
                    req.bodyName = Names.OfBody(d.to);
                    Log.Info("Event soi_enter: " + (d.from != null ? d.from.bodyName : "?") + " -> " + d.to.bodyName);
                    Send(req);
                }
            }
            catch (Exception e)
            {
                Log.Exception("GameEventHub.OnSoiChanged", e);
            }
        }

        /// <summary>
        /// The director sees each experiment first and may take the whole batch; otherwise the
        /// result waits in pendingScience for the dialog outcome.
        /// </summary>
        private void OnExperimentDeployed(ScienceData data)
        {
            try
            {
                if (!Enabled || !host.settings.eventScience || data == null) return;
                Vessel v = FlightGlobals.ActiveVessel;
                if (v == null) return;
                // Falls back to the key "generic" when the vessel has no main body.
                string bk = v.mainBody != null ? FlightPhase.BodyKey(v.mainBody.bodyName) : "generic";
                if (host.director != null) host.director.NoteExperiment(data.subjectID, data.dataAmount);
                var body = Names.OfBody(v.mainBody);
                if (host.director != null && host.director.ScienceBatchTakes(data.subjectID, data.dataAmount, body)) return;
                sentSubjects.Remove(data.subjectID);
                if (pendingScience.Count < 8)
                    pendingScience.Add(new PendingScience
                    {
                        subject = data.subjectID,
                        body = body,
                        bodyKey = bk,
                        amount = data.dataAmount,
                        since = now
                    });
                Log.Info("Science " + data.subjectID + " waits for the results dialog");
            }
            catch (Exception e)
            {
                Log.Exception("GameEventHub.OnExperimentDeployed", e);
            }
        }

        // Decide each pending result once the results dialog has been closed for a
        // while, or when it has waited too long.
        private void TickPendingScience(Vessel v)
        {
            if (pendingScience.Count == 0) return;
            bool open = ResultsDialogOpen;
            if (open) dialogSeenAt = now;
            for (int i = 0; i < pendingScience.Count; i++)
            {
                PendingScience p = pendingScience[i];
                // Example: deployed at 10 with the dialog open until 12.2; at 12.7 the age is 2.7
                // and the dialog has been closed 0.5, so it is decided. If the dialog stays open,
                // it is forced at 70.
                bool decide = !open && now - p.since >= DecideAfter
                    && now - dialogSeenAt >= DialogClosedFor;
                if (!decide && now - p.since < DecideMax) continue;
                // The index steps back so the element shifted into slot i is not skipped.
                pendingScience.RemoveAt(i--);
                // Data discarded in the dialog gets no line at all.
                if (!DataKept(v, p.subject)) { Log.Info("Science " + p.subject + " was reset, no line about it"); continue; }
                ExperimentLine(p);
            }
        }

        private static bool ResultsDialogOpen
        {
            get
            {
                // An exception while probing the dialog counts as closed.
                try { return ExperimentsResultDialog.Instance != null; }
                catch (Exception) { return false; }
            }
        }

        // Still on board, already transmitted, or a transmitter is busy.
        private bool DataKept(Vessel v, string subject)
        {
            // A transmitted subject counts as kept even though it is no longer on board.
            if (sentSubjects.Contains(subject)) return true;
            try
            {
                // With no vessel to inspect, the data is assumed kept so the line still plays.
                if (v == null) return true;
                foreach (var m in v.FindPartModulesImplementing<IScienceDataContainer>())
                {
                    var data = m.GetData();
                    if (data == null) continue;
                    foreach (var e in data)
                        if (e != null && e.subjectID == subject) return true;
                }
                foreach (var m in v.FindPartModulesImplementing<IScienceDataTransmitter>())
                    if (m != null && m.IsBusy()) return true;
                return false;
            }
            catch (Exception e)
            {
                Log.Debug("Science data check: " + e.Message);
                // On error the data is assumed kept, so the line still plays.
                return true;
            }
        }

        /// <summary>
        /// The watcher may refuse the line because of a cooldown or queue it; when it returns a
        /// request, the director's takeover is tried first, and otherwise the request is sent and
        /// the director is then told with false.
        /// </summary>
        private void ExperimentLine(PendingScience p)
        {
            if (!Enabled || !host.settings.eventScience) return;
            Tuning t = host.settings.tuning;
            EventRequest req;
            if (science.OnExperiment(now, p.subject, p.bodyKey, t.scienceCooldown, t.scienceTopicCooldown, EventWatchers.MaxAgeFor("science", t.eventMaxAge, t.eventMaxAge), out req, p.amount, p.body))
            {
                Log.Info("Event science: " + p.subject + " -> topic " + req.topic);
                if (host.director != null && host.director.RuntimeScienceTakeover(p.subject, p.amount, p.body)) return;
                Send(req);
                if (host.director != null) host.director.RuntimeScience(p.subject, p.amount, p.body, false);
            }
            else
                Log.Debug("Science " + p.subject + (science.QueuedCount > 0 ? " queued or skipped (" + science.QueuedCount + " waiting)" : " skipped (cooldown)"));
        }

        /// <summary>
        /// Only the active vessel counts: a finished transmission marks the subject as sent, and an
        /// aborted one is reported to the director.
        /// </summary>
        private void OnDataTransmission(ScienceData data, Vessel v, bool aborted)
        {
            try
            {
                if (data != null && !aborted && v != null && object.ReferenceEquals(v, FlightGlobals.ActiveVessel))
                {
                    if (sentSubjects.Count < 64) sentSubjects.Add(data.subjectID);
                    if (host.director != null) host.director.NoteTransmitted(data.subjectID);
                }
                if (data != null && aborted && host.director != null && v != null && object.ReferenceEquals(v, FlightGlobals.ActiveVessel))
                    host.director.ProbeTransmissionAborted(data.subjectID);
            }
            catch (Exception e)
            {
                Log.Exception("GameEventHub.OnDataTransmission", e);
            }
        }

        private void OnGroundPartDeployed(ModuleGroundSciencePart m)
        {
            try
            {
                if (!Enabled || !host.settings.eventScience || m == null || m.part == null || host.director == null) return;
                Vessel v = FlightGlobals.ActiveVessel;
                if (v == null || !v.isEVA || m.part.vessel == null) return;
                // only parts deployed near the kerbal on EVA
                if (Vector3d.Distance(m.part.vessel.GetWorldPos3D(), v.GetWorldPos3D()) > 50d) return;
                // The checks run in order, so a control station is "station" even if it produces
                // power; a part that fits none of the types but produces power is "power", and
                // anything else is "part".
                string kind = m is ModuleGroundExpControl ? "station" : m is ModuleGroundCommsPart ? "comms" : m is ModuleGroundExperiment ? "experiment" : m.PowerUnitsProduced > 0 ? "power" : "part";
                string model = m.part.partInfo != null ? m.part.partInfo.name : m.part.name;
                Log.Info("Event deploy: " + model + " (" + kind + ")");
                host.director.RuntimeDeploy(
                    RuntimeLines.DeviceWords(PhraseClips.runtimeTemplates, model, kind),
                    RuntimeLines.DeviceTopic(PhraseClips.runtimeTemplates, model));
            }
            catch (Exception e)
            {
                Log.Exception("GameEventHub.OnGroundPartDeployed", e);
            }
        }

        /// <summary>
        /// Completion passes the funds, science and reputation rewards and the contract's type
        /// name, only while in flight.
        /// </summary>
        private void OnContractCompleted(Contract c)
        {
            try
            {
                if (!Enabled || c == null || !HighLogic.LoadedSceneIsFlight || host.director == null) return;
                host.director.RuntimeContract(true, c.FundsCompletion, c.ScienceCompletion, c.ReputationCompletion, c.GetType().Name);
            }
            catch (Exception e)
            {
                Log.Exception("GameEventHub.OnContractCompleted", e);
            }
        }

        private void OnContractFailed(Contract c)
        {
            try
            {
                if (!Enabled || c == null || !HighLogic.LoadedSceneIsFlight || host.director == null) return;
                // Failure penalties are made positive with Math.Abs, and science is passed as
                // zero.
                host.director.RuntimeContract(false, Math.Abs(c.FundsFailure), 0d, Math.Abs(c.ReputationFailure), c.GetType().Name);
            }
            catch (Exception e)
            {
                Log.Exception("GameEventHub.OnContractFailed", e);
            }
        }

        /// <summary>
        /// Each destroyed part adds one; parts of an EVA kerbal are ignored, and partLoss groups
        /// losses within its window in Tick.
        /// </summary>
        private void OnPartDie(Part p)
        {
            try
            {
                if (!Enabled || p == null) return;
                Vessel v = p.vessel;
                if (v == null) return;
                if (!IsActive(v) && !object.ReferenceEquals(v, lastVessel)) return;
                if (v.isEVA) return;
                partLoss.OnPartLost(now, 1);
            }
            catch (Exception e)
            {
                Log.Exception("GameEventHub.OnPartDie", e);
            }
        }

        private void OnKerbalStatusChange(ProtoCrewMember pcm, ProtoCrewMember.RosterStatus from, ProtoCrewMember.RosterStatus to)
        {
            try
            {
                if (pcm == null || from == to) return;
                // Only moves into Dead or Missing count; any other status change is ignored.
                if (to != ProtoCrewMember.RosterStatus.Dead && to != ProtoCrewMember.RosterStatus.Missing) return;
                // Unowned kerbals are treated as frozen or stored, not lost.
                if (pcm.type == ProtoCrewMember.KerbalType.Unowned)
                {
                    Log.Info("Crew frozen or stored, not lost: " + Names.Localize(pcm.name));
                    return;
                }
                // Logs only when OnLost returns true.
                if (crewLoss.OnLost(now, pcm.name)) Log.Info("Crew lost: " + Names.Localize(pcm.name) + " (" + to + ")");
            }
            catch (Exception e)
            {
                Log.Exception("GameEventHub.OnKerbalStatusChange", e);
            }
        }

        // still gone after the delay
        private static bool StillLost(string name)
        {
            try
            {
                // With no current game the lookup is skipped, and the null result counts as lost.
                var p = HighLogic.CurrentGame != null ? HighLogic.CurrentGame.CrewRoster[name] : null;
                if (p == null) return true;
                if (p.type == ProtoCrewMember.KerbalType.Unowned) return false;
                return p.rosterStatus == ProtoCrewMember.RosterStatus.Dead || p.rosterStatus == ProtoCrewMember.RosterStatus.Missing;
            }
            catch (Exception)
            {
                // A failed lookup also counts as still lost.
                return true;
            }
        }

        /// <summary>
        /// Not a GameEvents handler and has no try block; when aboard, the name is first marked
        /// known, as Tick does for roster voices.
        /// </summary>
        public void OnFrozenKerbalDied(string name, bool aboard)
        {
            if (aboard) crewLoss.Know(name);
            if (crewLoss.OnLost(now, name)) Log.Info("Crew lost: " + Names.Localize(name) + " (died frozen)");
        }

        private void OnCrewKilled(EventReport rep)
        {
            try
            {
                if (rep == null) return;
                // The report's sender is used as the crew name.
                if (crewLoss.OnLost(now, rep.sender)) Log.Info("Crew killed: " + Names.Localize(rep.sender));
            }
            catch (Exception e)
            {
                Log.Exception("GameEventHub.OnCrewKilled", e);
            }
        }
    }
}
