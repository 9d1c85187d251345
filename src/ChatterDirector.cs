/*
 * Turns switches of the flown vessel's voiced action groups into speech. PollActionGroups runs
 * every frame, tracks each group's on/off state and, once the vessel has settled, hands a switch
 * to OnActionGroup. OnActionGroup passes the switch through settings, a per-group cooldown, a cap
 * on pending readbacks and a check that something is bound to the group. It then has a crew line
 * picked, or on a probe a beep that may get a Mission Control readback. The readback is
 * synthesized asynchronously, and the flags lineQueued and lineGone let it reach the queue whether
 * its clip arrives before or after the beep is queued.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veldalix
{
    // Decides WHO says WHAT, and WHEN, to the crew that is actually in the cabin. One director, one queue of lines waiting
    // for the air.
    public partial class ChatterDirector
    {
        #region Action group voicelines

        private const float ActionSettle = 2f;        // how long a vessel has been loaded before its groups are allowed to speak
        private const float ActionMaxRender = 6f;
        /// <summary>
        /// Base age in seconds. A pending readback older than 1.5 times this (18 s) stops blocking
        /// new ones, and a readback is only queued while its beep is younger than 3 times this (36
        /// s) and the same vessel is still active.
        /// </summary>
        private const float ActionMaxAge = 12f;
        private const int ActionMaxPending = 2;       // Mission Control readbacks still on their way at once

        // The game's group index of each voiced group, -1 where the game does not know it.
        private static int[] actionListIndex;
        /// <summary>
        /// Built on first use and then kept in a static field shared by every director. Slot i
        /// matches ActionVoiceGroups.All[i], so the loop index in PollActionGroups is also the
        /// group definition index. A definition whose index lookup throws gets -1 and is never
        /// polled.
        /// </summary>
        private static int[] ActionListIndex {
            get {
                if (actionListIndex != null) return actionListIndex;
                ActionGroupDef[] defs = ActionVoiceGroups.All;
                int[] idx = new int[defs.Length];
                for (int i = 0; i < defs.Length; i++) {
                    try { idx[i] = BaseAction.GetGroupIndex((KSPActionGroup)defs[i].Bit); }
                    catch (Exception) { idx[i] = -1; }
                }
                return actionListIndex = idx;
            }
        }

        /// <summary>
        /// Cached so that each Pick call reuses one delegate instead of creating a new one on every
        /// switch.
        /// </summary>
        private Predicate<ActionVoiceLine> actionValid;
        /// <summary>
        /// Vessel whose groups are being tracked. A different reference resets the edge state and
        /// restarts the settle countdown.
        /// </summary>
        private Vessel actionVessel;
        /// <summary>
        /// Seconds left before switches may speak. Edges are still updated while it runs, but they
        /// are not voiced.
        /// </summary>
        private float actionSettle;
        private int actionPending;
        private float actionAsked = -999f;
        /// <summary>
        /// Last voiceline string read from the vessel's parts. actionOwn holds its decoded config,
        /// so decoding only happens when the string changes.
        /// </summary>
        private string actionData;
        private ActionVoiceConfig actionOwn;
        public string lastActionLine = string.Empty; // diagnostics only

        /// <summary>
        /// One edge tracker per voiced group, in the same order as ActionVoiceGroups.All.
        /// </summary>
        private readonly ActionGroupEdges actionEdges = new ActionGroupEdges(ActionVoiceGroups.All.Length);
        /// <summary>
        /// Separate pickers for crew lines and probe beeps. Both are told to forget whenever the
        /// vessel's voiceline data changes.
        /// </summary>
        private readonly ActionVoicePicker<ActionVoiceLine> actionPicker = new ActionVoicePicker<ActionVoiceLine>(ActionVoiceGroups.All.Length);
        private readonly ActionVoicePicker<ProbeBeepLine> actionBeepPicker = new ActionVoicePicker<ProbeBeepLine>(ActionVoiceGroups.All.Length);

        // Called once a frame for the vessel the player is flying. Watches the voiced action groups and says a line when one
        // of them flips, once the vessel has been loaded long enough to have settled.
        public void PollActionGroups(Vessel v, float dt)
        {
            // Leaving ag null covers a missing vessel, an unloaded vessel, an EVA kerbal and a
            // read that throws. Each of these resets the tracking below.
            ActionGroupList ag = null;
            try { if (v != null && v.loaded && !v.isEVA) ag = v.ActionGroups; }
            catch (Exception) { /* a vessel in mid-load - the next frame will have it */ }
            // Clearing actionVessel means the next valid vessel never matches it, so tracking
            // always restarts with a fresh settle period.
            if (ag == null || ag.groups == null) { actionVessel = null; actionEdges.Reset(); return; }

            // Example: after switching vessels actionSettle is 2 s. At 50 frames per second (dt =
            // 0.02) a switch can speak after about 100 frames.
            if (!object.ReferenceEquals(v, actionVessel)) { actionVessel = v; actionEdges.Reset(); actionSettle = ActionSettle; }
            // The countdown only decrements while positive, so once it reaches zero or below it
            // stays there for this vessel.
            if (actionSettle > 0f) actionSettle -= dt;

            List<bool> groups = ag.groups;
            int[] list = ActionListIndex;
            for (int i = 0; i < list.Length; i++)
            {
                int g = list[i];
                // Skips groups the game could not index (-1) and indices beyond the vessel's group
                // list.
                if (g < 0 || g >= groups.Count) continue;
                bool on = groups[g];
                // Update is evaluated first, so it runs every frame even during settling. Only a
                // true result after settling reaches OnActionGroup.
                if (actionEdges.Update(i, on) && actionSettle <= 0f) OnActionGroup(v, i, on);
            }
            actionEdges.Prime();
        }

        // The voicelines the vessel itself carries, else the built-in ones when the player kept them, else nothing.
        private ActionVoiceConfig ActionConfigFor(Vessel v)
        {
            // Any exception from here propagates to OnActionGroup, which logs it and says nothing.
            string data = ModuleVeldalixVoicelines.Find(v.parts);
            // An ordinal string comparison decides whether the cached decode is still valid.
            if (!string.Equals(data, actionData, StringComparison.Ordinal)) {
                actionData = data;
                actionOwn = ActionVoiceConfig.Decode(data);
                actionPicker.Forget();
                actionBeepPicker.Forget();
                // Warns only when non-empty data fails to decode. The fallback to the built-in
                // config then happens in the lines below.
                if (data.Length > 0 && actionOwn == null) Log.Warn("Action group voicelines of " + Names.Of(v) + " could not be read, the built-in lines are used");
            }
            if (actionOwn != null) return actionOwn;
            // Built-in config only when the player kept the defaults, otherwise null, which
            // silences the switch.
            return host.settings.actionVoiceDefaults ? ActionVoiceDefaults.Config : null;
        }

        /// <summary>
        /// The gates run in a fixed order, cheapest and most important first. The cooldown is
        /// stamped only once a line or beep is actually going out.
        /// </summary>
        private void OnActionGroup(Vessel v, int group, bool on)
        {
            Settings st = host.settings;
            ActionGroupDef def = ActionVoiceGroups.All[group];
            if (!st.actionVoicelines || !host.CanStartAudio || host.frozenShip || host.evaMode) return;
            // Example: label "Gear" with OnOff set and on true gives "Gear on". A group without
            // OnOff uses the bare label.
            string what = def.Label + (def.OnOff ? (on ? " on" : " off") : string.Empty);
            // The cooldown is a promise TO THE GROUP - including the probe's own beep lines, so a group cannot be hammered either -
            // and is checked first: a button being mashed must not reseed the queue or dice anything.
            if (!cool.Ready(def.CooldownKey, clock, st.actionVoiceCooldown)) {
                Log.Debug("Action group " + what + ": no line, the group spoke less than " + st.actionVoiceCooldown.ToString("0.#") + " s ago");
                return;
            }
            // Stops a flick from flooding Mission Control: a couple of readbacks may still be on their way, a fast press of the
            // same craft's other groups does not start a third - and a readback that has gone unanswered for too long stops
            // holding the door.
            if (actionPending > 0 && clock - actionAsked > ActionMaxAge * 1.5f) actionPending = 0;
            if (actionPending >= ActionMaxPending) {
                Log.Debug("Action group " + what + ": no line, " + actionPending + " lines are already on their way");
                return;
            }
            // Nothing on the craft is bound to the group: there is nothing to report on.
            if (!ActionGroupBound(v, def)) { lastActionLine = what + ": nothing bound"; Log.Debug("Action group " + what + ": no line, nothing on the craft is bound to it"); return; }
            ActionVoiceConfig cfg;
            // A config read that throws is logged and the switch stays silent.
            try { cfg = ActionConfigFor(v); }
            catch (Exception e) { Log.Exception("ActionConfigFor", e); return; }
            // Null means the vessel has no readable lines and the player turned the defaults off.
            if (cfg == null) return;
            // A probe: the vessel's own beeps first, the built-in beeps when it has none and the player kept them. Without a beep
            // the ordinary lines are tried.
            if (host.probeMode) {
                ProbeBeepLine pb = ActionBeepFor(cfg, group, on);
                if (pb != null) {
                    // A blocked beep returns without stamping the cooldown and without falling
                    // back to crew lines, so the next press can try again.
                    string probeIg = ActionBeepBlocked();
                    if (probeIg != null) { lastActionLine = what + ": no beep, " + probeIg; Log.Debug("Action group " + what + ": no beep, " + probeIg); return; }
                    // Stamped before speaking, so a second press within the cooldown is refused
                    // even while the beep is still waiting.
                    cool.Stamp(def.CooldownKey, clock);
                    SpeakActionBeep(v, def, pb, what);
                    return;
                }
            }
            if (actionValid == null) actionValid = ActionLineValid;
            // Only lines that pass ActionLineValid, meaning a voice is available right now, can be
            // picked.
            ActionVoiceLine pick = actionPicker.Pick(cfg.Lines, group, on, actionValid, rng);
            // No stamp here, so a press that found no line does not start the cooldown.
            if (pick == null) { Log.Debug("Action group " + what + ": no line fits now"); return; }
            cool.Stamp(def.CooldownKey, clock);
            SpeakActionLine(v, def, pick, what);
        }

        // Whether anything on the craft is bound to the group - our own RCS and SAS groups stand for every part carrying one,
        // so they are always 'bound'. A failure to read the part actions keeps the line rather than swallowing it.
        private static bool ActionGroupBound(Vessel v, ActionGroupDef def)
        {
            if (def.Key == "rcs" || def.Key == "sas") return true;
            try {
                // A part action counts as bound when its group flags share this bit.
                KSPActionGroup bit = (KSPActionGroup)def.Bit;
                List<Part> parts = v.parts;
                for (int i = 0; i < parts.Count; i++) {
                    Part p = parts[i];
                    if (p == null) continue;
                    if (ActionsBound(p.Actions, bit)) return true;
                    // Checks the part's own actions first, then the actions of each of its
                    // modules, and returns on the first match.
                    for (int m = 0; m < p.Modules.Count; m++) if (ActionsBound(p.Modules[m].Actions, bit)) return true;
                }
                return false;
            } catch (Exception e) {
                Log.Exception("ActionGroupBound", e);
                return true;
            }
        }

        private static bool ActionsBound(BaseActionList actions, KSPActionGroup bit)
        {
            if (actions == null) return false;
            // Bitwise test, because an action can belong to several groups at once. It matches
            // each of them.
            foreach (BaseAction a in actions) if (a != null && (a.actionGroup & bit) != 0) return true;
            return false;
        }

        // The probe beep a group switch says on an uncrewed craft: the vessel's own beeps first, then the built-in ones when
        // the player kept them, then nothing.
        private ProbeBeepLine ActionBeepFor(ActionVoiceConfig cfg, int group, bool on)
        {
            // When the vessel's own config has no beeps, the whole config is swapped for the
            // built-in one, but only if the player kept the defaults.
            if (cfg == null || !cfg.HasBeeps) {
                if (!host.settings.actionVoiceDefaults) return null;
                cfg = ActionVoiceDefaults.Config;
            }
            // Beeps are picked with no validity filter, since a probe needs no crew voice.
            return actionBeepPicker.Pick(cfg.Beeps, group, on, null, rng);
        }

        // The reasons a beep has to wait: the radio, the link, the probe's sleep, the queue. null = clear.
        private string ActionBeepBlocked()
        {
            if (!host.settings.radioEnabled) return "the radio is off";
            if (!ProbeLink) return "no link";
            if (ProbeAsleep) return "the probe is asleep";
            // Needs six free slots. With Capacity 32, count 26 passes (32) and count 27 is blocked
            // (33 > 32).
            if (count + 6 > Capacity) return "the queue is full";
            return null;
        }

        // The beep itself. On an urgent group it pre-empts the chat like an alarm does; otherwise it waits a moment. The
        // readback of Mission Control may follow it.
        private void SpeakActionBeep(Vessel v, ActionGroupDef def, ProbeBeepLine beep, string what)
        {
            // Captured now so the freshness test of the readback measures from when the beep was
            // asked for.
            float asked = clock;
            // The readback is requested before the beep is queued, so synthesis can overlap the
            // beep. When Mission Control cannot answer, a null line yields a null reply.
            ActionReply reply = AskActionReply(def, McCanAnswer() ? ActionVoiceDefaults.Library.ReplyFor(beep, rng) : null, what);
            PhraseEntry entry = new PhraseEntry {
                ClipKey = "action_beep_" + def.Key, Event = "chatter", Severity = def.Urgent ? "warning" : "chatter", Band = def.Urgent ? "tense" : "calm",
                Role = "probe", Scene = "action_" + def.Key, Seq = 1, Gender = "both", Beep = beep.Mood,
                English = beep.Subtitle, Spanish = string.Empty
            };
            // An urgent group interrupts the chat first, so its beep does not wait behind it.
            if (def.Urgent) PreemptChatter(true);
            // Urgent beeps are queued with no delay; others wait U(CauseMin, 0.25) seconds.
            Utterance u = Enqueue(UttKind.ProbeBeep, null, def.Urgent ? 0f : U(CauseMin, 0.25f), 0f, null);
            // A full queue marks the reply gone, so a clip arriving later is destroyed by the
            // request's callback.
            if (u == null) { DropActionReply(reply); lastActionLine = what + ": no beep, the queue is full"; return; }
            u.entry = entry;
            if (reply != null) {
                // The readback stays wanted for 36 s after the beep and only while this vessel is
                // still the active one.
                reply.fresh = delegate { return clock - asked < ActionMaxAge * 3f && object.ReferenceEquals(ActiveVessel, v); };
                // Whichever comes second, this flag or the clip, queues the readback. If the clip
                // arrived first it is queued just below. If it arrives later, the callback sees
                // lineQueued and queues it.
                reply.lineQueued = true;
                if (reply.clip != null) QueueActionReply(reply);
            }
            lastActionLine = what + ": probe " + beep.Subtitle + (reply != null ? ", Mission Control answers" : string.Empty);
            Log.Info("Action group " + what + ": probe " + beep.Mood + " " + beep.Subtitle + (reply != null ? ", Mission Control answers" : string.Empty));
        }

        // Mission Control may answer a group switch only when the radio is on, the channel is not silent and the link is up.
        private bool McCanAnswer()
        {
            Settings st = host.settings;
            // The same test as the Mission Control branch of ActionLineValid.
            return st.radioEnabled && !radioSilent && !McUnreachable && host.signal.connected;
        }

        // The answer as an entry of its own, with a clip key that is never reused.
        private PhraseEntry ActionEntry(ActionGroupDef def, bool mc, string template, string english)
        {
            bool urgent = def.Urgent;
            PhraseEntry e = new PhraseEntry {
                ClipKey = "action_" + def.Key + "_" + (++runtimeAsked), Event = "chatter", Severity = urgent ? "warning" : "chatter",
                Band = urgent ? "tense" : "calm", Role = mc ? "mc" : "crew", Scene = "action_" + def.Key, Seq = 1,
                Gender = mc ? "m" : "both", Phase = "any", Cause = "any",
                Spanish = RuntimeSpeech.Unmarked(template), VeldalixText = RuntimeSpeech.Spoken(template), English = english
            };
            // The folder is derived after role, severity, band and event are set, because it
            // depends on all four.
            e.Folder = PhraseTable.FolderFor(e.Role, e.Severity, e.Band, e.Event);
            return e;
        }

        // Spoken only when a voice exists for Mission Control - a reply that would have to be read aloud in another voice
        // is no reply at all.
        private ActionReply AskActionReply(ActionGroupDef def, ActionVoiceLine reply, string what)
        {
            if (reply == null) return null;
            string spoken = ActionVoiceDefaults.SpokenFor(reply);
            // Whitespace-only spoken text gives no reply, and nothing is synthesized.
            if (spoken.Trim().Length == 0) return null;
            ActionReply rs = new ActionReply { entry = ActionEntry(def, true, spoken, reply.Text), what = what };
            string kind = RuntimeDelivery.KindFor("mc", rs.entry.Band, rs.entry.Severity, rs.entry.Event);
            // No reply and no request when no delivery kind exists for Mission Control or its
            // voice is missing.
            if (kind == null || RuntimeVoice.Missing(kind) != null) return null;
            // The callback may run after this method returns, and it only touches the reply
            // through its flags and clip field.
            Voice.Request(kind, spoken, delegate(RuntimeVoice.Result r) {
                if (r.clip == null) { Log.Debug("Action group " + what + ": no answer, " + (r.error ?? "Piper gave no clip")); return; }
                // The beep was never queued, so the fresh clip has no owner and is destroyed at
                // once.
                if (rs.lineGone) { UnityEngine.Object.Destroy(r.clip); return; }  // the line it answered is gone
                rs.clip = r.clip;
                // Queues only if the beep is already in the queue. Otherwise SpeakActionBeep picks
                // up rs.clip when it sets lineQueued.
                if (rs.lineQueued) QueueActionReply(rs);
            });
            return rs;
        }

        // A rejected reply's clip is destroyed, not leaked; the request's own callback notices.
        private static void DropActionReply(ActionReply rs)
        {
            if (rs == null) return;
            // Set before anything else, so a callback that completes later destroys its own clip
            // instead of storing it.
            rs.lineGone = true;
            if (rs.clip != null) UnityEngine.Object.Destroy(rs.clip);
            rs.clip = null;
        }

        // The readback, queued behind the line it answers - dropped when it is stale or the channel is closed.
        private void QueueActionReply(ActionReply rs)
        {
            AudioClip clip = rs.clip;
            // Takes the clip out of the reply, so a second call finds null and can neither queue
            // nor destroy it twice.
            rs.clip = null;
            if (clip == null) return;
            // Every check runs again at the moment the clip is ready. A readback needs four free
            // slots (count 28 or less), fewer than a beep does, so an answer already under way is
            // favoured.
            if (!host.CanStartAudio || !rs.fresh() || !McCanAnswer() || count + 4 > Capacity) {
                UnityEngine.Object.Destroy(clip);
                Log.Debug("Action group " + rs.what + ": the answer of Mission Control was dropped");
                return;
            }
            // Registers the synthesized clip under the entry's unique key, so playback finds it.
            PhraseClips.SetRuntimeClip(rs.entry, clip);
            runtimeOnly++;
            // The queue size from before the enqueue is handed to GuardQueued together with the
            // freshness test.
            int before = count;
            // Waits 0.5 to 1.1 s after what is already queued, so the answer follows the beep.
            EnqueueMc(rs.entry.Folder, U(0.5f, 1.1f), rs.entry, null);
            GuardQueued(before, rs.fresh);
            Log.Info("Action group " + rs.what + ": Mission Control answers \"" + rs.entry.English + "\"");
        }

        private bool ActionLineValid(ActionVoiceLine l)
        {
            Settings st = host.settings;
            if (l.IsMc) return st.radioEnabled && !radioSilent && !McUnreachable && host.signal.connected;
            if (host.probeMode) return false; // a probe has no crew to speak
            // The conditional binds looser than ||. Intercom lines need only the intercom setting,
            // while radio lines need the radio on and the channel not silent.
            if (l.Intercom ? !st.intercomEnabled : !st.radioEnabled || radioSilent) return false;
            List<KerbalVoice> cs = host.roster.voices;
            // True as soon as one roster voice is present and not out due to G-forces.
            for (int i = 0; i < cs.Count; i++) if (ActionCanSpeak(cs[i])) return true;
            return false;
        }

        private static bool ActionCanSpeak(KerbalVoice k) { return k != null && !k.away && !k.outDueToG; }

        #endregion

        /// <summary>
        /// Every queue slot is filled with a preallocated utterance, and the first chat and
        /// intercom targets are drawn at random from 0.6 to 1.4.
        /// </summary>
        public ChatterDirector(VeldalixAddon host, System.Random rng)
        {
            this.host = host;
            this.rng = rng;
            DominantCause = NoCause;
            for (int i = 0; i < Capacity; i++) queue[i] = new Utterance();
            target = U(0.6f, 1.4f);
            intercomTarget = U(0.6f, 1.4f);
        }

        #region The queue

        /// <summary>
        /// Fixed size of the utterance queue. The beep and readback gates compare count against it.
        /// </summary>
        public const int Capacity = 32;
        private int head;
        private int count;
        private readonly VeldalixAddon host;
        private readonly System.Random rng;

        private readonly Utterance[] queue = new Utterance[Capacity];
        /// <summary>
        /// A second array of the same size as the queue.
        /// </summary>
        private readonly Utterance[] scratch = new Utterance[Capacity];

        public float target = 1f;
        public float clock;
        private float lastEndClock = -1f;
        public float currentInterval = 110f;
        public float progress;
        public float holdoff;
        public float intercomProgress;
        public float intercomTarget = 1f;
        public float intercomInterval = 240f;
        public bool intercomEligible;
        public bool radioSilent;
        public bool mcBlackout;
        public bool staticChop;
        private VoiceChannel lastChannel;
        private UttKind lastKind;
        private float lastStartClock;
        private float lastDuration;
        public float quietTimer;
        private bool wasStation;
        private KerbalVoice chatA;
        private KerbalVoice chatB;
        private bool abortChat;
        private TokenBucket bucket;
        private string lastSceneId;
        /// <summary>
        /// A very negative start value, so every "time since last" gap test passes before the first
        /// line is spoken.
        /// </summary>
        private float lastRadioClock = -1e9f;
        private float lastChatClock = -1e9f;
        private float intercomWaitStart = -1f;
        private float chatLimit = 1f;
        private float bucketBurst = -1f;
        private float bucketRate = -1f;
        /// <summary>
        /// Per-key cooldowns. Action groups use their CooldownKey here, and probe beeps share the
        /// key of their group.
        /// </summary>
        private readonly Cooldowns cool = new Cooldowns();
        public readonly Escalation esc = new Escalation();
        public float blackoutIntercomLeft = -1f;
        public float stationMcLeft = 100f;
        public float holdUntil = -1f;
        public const string NoCause = "none";
        public const float CauseMin = 0.05f;
        private bool wasBlackoutPhase;
        private bool chatForced;
        private bool chatStarted;
        public int panicDowngrades;
        public int bucketDenied;
        public string forcePhase;
        private bool debugForce;
        private bool calloutPending;
        private string pcEv;
        private string pcFallback;
        private string pcWhat;
        private float pcMaxLen;
        private float pcSince;
        private Predicate<PhraseScene>[] pcPrefer;
        private Action<string> pcOnDrop;
        private List<string> vesselConds;
        private Guid vesselCondsId;
        private float vesselCondsAt = -100f;
        private Dictionary<string, string> slotCacheValues;
        private List<string> slotCacheConds;
        private string slotCacheDebugPhase;
        private string slotCacheBody;
        private string slotCacheBodyName;
        private float slotCacheClock = -1f;
        public bool debugSlotsOnly;
        private string debugSlotPhase;
        private float subtitleHoldUntil = -1f;
        private float delayHissUntil = -1f;
        public float somberUntil = -1f;
        private const float BlackoutNoticeDelayMin = 2.5f;
        private const float BlackoutNoticeDelayMax = 5f;
        private const float RadioStaticBurstChance = 0.35f;
        private const float DelayHissMin = 1.5f;
        private const float DelayHissStart = 0.35f;
        private const float DelayHissVolume = 0.3f;
        public string bodyOverride;
        private string bodyNameOverride;
        public const int PendingCapacity = 4;
        private int airEventPrio;
        private float nextEventTry;
        private ChatterDirector.FinalStep finalStep;
        private float finalRequested;
        private int finalGeneration;
        private PhraseEntry finalEntry;
        private string finalEvent;
        /// <summary>
        /// List of pending events, created with room for PendingCapacity entries.
        /// </summary>
        private readonly List<ChatterDirector.PendingEvent> pendingEvents = new List<ChatterDirector.PendingEvent>(PendingCapacity);
        public string lastEventResult = string.Empty;
        public float finalSubtitleUntil = -1f;
        private const float PadDelayMin = 6f;
        private const float PadDelayMax = 12f;
        private const float LiftoffDelayMin = 1.5f;
        private const float LiftoffDelayMax = 3f;
        private const float LiftoffMaxWait = 15f;
        private const float HeatNoticePlasma = 0.06f;
        private const float HeatNoticeTime = 0.75f;
        private const float HeatResetTime = 5f;
        private const float EntrySpeedShare = 0.6f;
        private const float OrbitDelayMin = 1.5f;
        private const float OrbitDelayMax = 3.5f;
        private const float OrbitMaxWait = 30f;
        private const float FuelLowPercent = 10f;
        private const float FuelResetPercent = 25f;
        private const float FuelCheckEvery = 1f;
        private const float FuelMaxWait = 8f;
        private const float HomeRestSpeed = 1f;
        private const float HomeRestTime = 4f;
        private const float HomeMaxWait = 120f;
        private Guid launchVessel = Guid.Empty;
        private readonly HashSet<Guid> padSaid = new HashSet<Guid>();
        private readonly HashSet<Guid> liftoffSaid = new HashSet<Guid>();
        private readonly HashSet<Guid> spaceSeen = new HashSet<Guid>();
        private readonly HashSet<Guid> homeSaid = new HashSet<Guid>();
        private readonly HashSet<string> orbitSaid = new HashSet<string>();
        private readonly HashSet<string> fuelSaid = new HashSet<string>();
        private float padAt = -1f;
        private float liftoffAt = -1f;
        private float orbitAt = -1f;
        private float fuelAt = -1f;
        private bool padDone;
        private bool liftoffDone;
        private bool heatDone;
        private float heatTimer;
        private float heatQuiet;
        private float fuelCheckAt;
        private float homeRest;
        private bool runtimeTextOnly;
        private const double ModChatShare = 0.6;
        private const double ModReplyChance = 0.8;
        private readonly ModEventQueue modQueue = new ModEventQueue();
        public readonly List<string> modLog = new List<string>();
        private readonly HashSet<string> modDropSaid = new HashSet<string>();
        private bool probeContextPending;
        private float probeContextAt = -1000f;
        private Guid contextVessel = Guid.Empty;
        private int probeContextGeneration;
        private ChatterDirector.SciBatch pendingProbeScience;
        private float pendingProbeScienceAt;
        private readonly Dictionary<string, float> probeTopics = new Dictionary<string, float>();
        private readonly HashSet<string> receivedSubjects = new HashSet<string>();
        private readonly Dictionary<string, Dictionary<string, double>> probeMeasurements = new Dictionary<string, Dictionary<string, double>>();
        private readonly Dictionary<string, double> receivedPoints = new Dictionary<string, double>();
        private float receivedAt;
        private float probeCalmSince = -1f;
        private float probeReliefTryAt = -1000f;
        private bool carrierRunning;
        private const float ProbeReliefCalm = 6f;
        private const float ProbeReliefRetry = 5f;
        private bool wasProbeMode;
        private const float CabinBeepHighPass = 180f;
        private const float CabinBeepLowPass = 9000f;
        private const float CabinBeepVolume = 0.6f;
        private VoiceChannel cabinBeepCh;
        private const double TouristStageChance = 0.4;
        private readonly HashSet<string> sessionFacts = new HashSet<string>();
        public float hailLeft = -1f;
        private readonly ProbeRepeatCooldown probeRepeat = new ProbeRepeatCooldown();
        private float lastProbeCalloutMc = -1e9f;
        private float lastSayAgain = -1e9f;
        private float lastPanic = -1e9f;
        private readonly Dictionary<string, float> causeSaid = new Dictionary<string, float>();
        private readonly Dictionary<string, float> stressSaid = new Dictionary<string, float>();
        private readonly Dictionary<string, float> calmSaid = new Dictionary<string, float>();
        public string lastLine = string.Empty;  // the diagnostics HUD names what just played
        private readonly FlightPhaseClassifier classifier = new FlightPhaseClassifier();
        /// <summary>
        /// runtimeAsked numbers the keys of runtime entries, and runtimeOnly counts readbacks
        /// queued with a runtime clip.
        /// </summary>
        private int runtimeAsked;
        private int runtimeUsed;
        private int runtimeLate;
        private int runtimeFailed;
        private int runtimeOnly;
        private KerbalVoice lastCrewVoice;
        private float lastCrewVoiceClock = -999f;
        private bool reportPending;
        private float nextReport = -1f;
        private readonly Queue<string> recentRuntime = new Queue<string>();
        private readonly HashSet<string> warmed = new HashSet<string>();
        private float lastNameClock = -999f;
        private const double RuntimeNameChance = 0.35;
        private const double RuntimeIntercomNameChance = 0.3;
        private const double RuntimeVesselShare = 0.25;
        private const float NameGap = 30f;
        private const float RuntimeMaxWait = 1f;
        private const float RuntimeMaxWaitRequired = 4f;
        private const float RuntimeAnswerWindow = 60f;
        private const float ReportFirstMin = 120f;
        private const float ReportFirstMax = 300f;
        private const float ReportMin = 240f;
        private const float ReportMax = 540f;
        private const float ReportMaxStress = 0.35f;
        private const double RuntimeScienceChance = 0.6;
        private const int TurnWait = 0;
        private const int TurnGo = 1;
        private const int TurnSkip = 2;
        private float rtNumbersAt = -100f;
        private Dictionary<string, double> rtNumbers;
        private Dictionary<string, string[]> rtNames;
        private Guid rtNumbersId = Guid.Empty;
        private const float RuntimeNumbersEvery = 2f;
        private const double EvaStartWindow = 90d;
        private const double NearShipRange = 100d;
        private const double ShipRange = 500d;
        private const double FlagChatChance = 0.4;
        private readonly Dictionary<string, double> evaStartUT = new Dictionary<string, double>();
        private float lastDeployClock = -999f;
        private string runtimeTopic;
        private const double EvaChatShare = 0.3;
        private const double EventSoloChance = 0.5;
        private const double FlagReplyChance = 0.9;
        private const double WarpLineChance = 0.75;
        private const double WarpChatChance = 0.85;
        private readonly HashSet<string> warpOnlyKeys = new HashSet<string>();
        private const float UndockLineDelay = 5.5f;
        private float undockDue = -1f;
        private const double RuntimeChatChance = 0.25;
        private bool runtimeChatPending;
        private bool landSaid;
        private const double ReplyChance = 0.45;
        private const double AddressedReplyChance = 0.85;
        private readonly Queue<string> recentReplies = new Queue<string>();
        private KerbalVoice reportKerbal;
        private Guid sunVessel;
        private int sunrises;
        private bool sunKnown;
        private bool wasLit;
        private float sunCheckAt;
        private float lastSunriseLine = -1000f;
        private const float SunriseGap = 600f;
        private const double SunriseChance = 0.5;
        private const double RecordedReplyChance = 0.2;
        private const float RecordedReplyMaxWait = 8f;
        private const double TalkOwnChance = 0.8;
        private const double TalkSpecialChance = 0.5;
        private const double TalkPointsChance = 0.35;
        private Guid sciFlightVessel;
        private double sciFlight;
        private const float BatchQuiet = 2f;
        private const float BatchMax = 12f;
        private const float DialogClosedQuiet = 1f;
        private const float ReadyMaxWait = 20f;
        private const float PlayMaxHold = 60f;
        private const float DialogMaxWait = 60f;
        private const int BatchListMax = 4;
        private ChatterDirector.SciBatch sciBatch;
        private ChatterDirector.SciReady sciReady;
        private ChatterDirector.SciPhase sciPhase;
        private float sciPhaseClock;
        public bool debugTalkSpecial;
        private string lastTalkId;
        private bool lastTalkSpecial;
        private ScienceSubject debugSubject;
        private readonly Dictionary<string, int> expRuns = new Dictionary<string, int>();
        private readonly Dictionary<string, ChatterDirector.SciSnap> sciSnaps = new Dictionary<string, ChatterDirector.SciSnap>();
        private double sciSentNow = double.NaN;

        #endregion
    }
}
