/*
 * Connects to the DeepFreeze mod through reflection and turns its freeze, thaw, comatose and death
 * events into spoken crew lines. Init looks up the mod's static event fields and subscribes
 * handlers, and Dispose unsubscribes them and clears all state. The handlers only record names
 * into per-kind batches and start maps, stamped with a clock that Tick advances. Tick rereads the
 * mod's frozen-kerbal list once a second and hands each released batch to Offer, which builds the
 * name slots and gives the director one line per batch. Starting the opposite change cancels
 * pending lines, so freeze and thaw lines do not contradict each other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Veldalix
{
    // DeepFreeze (the mod that keeps a crewman frozen between missions instead of
    // KIA) announces freezing, thawing and comatose changes with mod events.
    public sealed class DeepFreezeBridge : IDisposable
    {
        /// <summary>
        /// Base ids of the lines; Offer passes them through NameBatch.IdFor with the batch size,
        /// and Changed cancels each base id together with its _two and _group forms.
        /// </summary>
        public const string Frozen = "deepfreeze.frozen";
        public const string Thawed = "deepfreeze.thawed";
        public const string Comatose = "deepfreeze.comatose";
        VeldalixAddon host;

        /// <summary>
        /// Names that the mod's list places on the active vessel, compared exactly and
        /// case-sensitively; ReadList rebuilds it every second, and OnDied uses it to tell whether
        /// a death happened aboard.
        /// </summary>
        readonly HashSet<string> frozenAboard = new HashSet<string>(StringComparer.Ordinal);

        // one line for a whole group: the mod freezes a room of crew one by one
        readonly NameBatch frozenBatch = new NameBatch();
        readonly NameBatch thawedBatch = new NameBatch();
        readonly NameBatch comatoseBatch = new NameBatch();
        /// <summary>
        /// Seconds accumulated by Tick; every timestamp in the batches and start maps is read from
        /// this clock.
        /// </summary>
        double clock;
        /// <summary>
        /// Only the part from the latest event of each kind is kept, and Offer uses its vessel for
        /// the whole batch.
        /// </summary>
        Part frozenPart, thawedPart, comatosePart;
        /// <summary>
        /// A start older than this many seconds, with no end or abort, is dropped by Running, so a
        /// lost end event cannot hold a batch back forever.
        /// </summary>
        const double StuckAfter = 30;

        public bool Busy
        {
            get
            {
                // True while something could still produce a line: a started change not yet ended,
                // a batch holding names, or the director waiting on an event whose id begins with
                // the shared prefix.
                return freezing.Count > 0 || thawing.Count > 0
                    || frozenBatch.Count > 0 || thawedBatch.Count > 0 || comatoseBatch.Count > 0
                    || (host != null && host.director != null && host.director.ModWaiting("deepfreeze."));
            }
        }

        /// <summary>
        /// Each of these is null when the mod does not expose that field, and every Add and Remove
        /// below checks for that first.
        /// </summary>
        EventData<Part, ProtoCrewMember> onFrozen, onThaw, onComatose, onAwake;
        EventData<ProtoCrewMember>        onDied;
        EventData<Part, string>           onFreezing, onThawing, onFreezeAbort, onThawAbort;

        // DeepFreeze's instance, its list and two fields of each entry: needed to
        // tell who is frozen aboard the active vessel and who is comatose
        FieldInfo instanceField, infoVessel, infoType;
        PropertyInfo frozenProp;

        /// <summary>
        /// Seconds until the next ReadList; Tick resets it to one.
        /// </summary>
        float listLeft;
        /// <summary>
        /// Set by the first failed read, after which ReadList never tries again on this instance.
        /// </summary>
        bool listFailed;

        // kerbals whose freeze or thaw has started, by the clock at the start;
        // an abort removes them
        readonly Dictionary<string, double> freezing = new Dictionary<string, double>();
        readonly Dictionary<string, double> thawing = new Dictionary<string, double>();
        // with the start events known a batch waits three seconds, without them nine
        bool startsKnown;
        const double StartWindow = 3, StartWindowLate = 9;

        public DeepFreezeBridge() { }

        /// <summary>
        /// True when at least one of the two end events, frozen or thawed, was found.
        /// </summary>
        public bool Active { get { return onFrozen != null || onThaw != null; } }

        public int FrozenAboard { get { return frozenAboard.Count; } }

        public void Init(VeldalixAddon owner)
        {
            host = owner;
            try
            {
                // Without the assembly nothing is subscribed, and every event field stays null.
                if (!PhraseClips.AssemblyLoaded("DeepFreeze")) return;
                Type events = FindEvents();
                if (events == null)
                {
                    Log.Warn("DeepFreeze is installed but DF.DFGameEvents is missing: no freeze or thaw lines (a new DeepFreeze version?)");
                    return;
                }
                // Each event is looked up on its own, so a missing one leaves only that field null
                // and does not stop the rest.
                onFrozen    = Field<EventData<Part, ProtoCrewMember>>(events, "onKerbalFrozen");
                onThaw      = Field<EventData<Part, ProtoCrewMember>>(events, "onKerbalThaw");
                onComatose  = Field<EventData<Part, ProtoCrewMember>>(events, "onKerbalSetComatose");
                onAwake     = Field<EventData<Part, ProtoCrewMember>>(events, "onKerbalUnSetComatose");
                onFreezing   = Field<EventData<Part, string>>(events, "onKerbalFreezing");
                onThawing    = Field<EventData<Part, string>>(events, "onKerbalThawing");
                onFreezeAbort = Field<EventData<Part, string>>(events, "onKerbalFreezeAbort");
                onThawAbort   = Field<EventData<Part, string>>(events, "onKerbalThawAbort");
                onDied      = Field<EventData<ProtoCrewMember>>(events, "onFrozenKerbalDied");
                if (onFrozen   != null) onFrozen.Add(OnFrozen);
                if (onThaw     != null) onThaw.Add(OnThaw);
                if (onComatose != null) onComatose.Add(OnComatose);
                if (onDied     != null) onDied.Add(OnDied);
                if (onAwake    != null) onAwake.Add(OnAwake);
                if (onFreezing    != null) onFreezing.Add(OnFreezing);
                if (onThawing     != null) onThawing.Add(OnThawing);
                if (onFreezeAbort != null) onFreezeAbort.Add(OnFreezeAbort);
                if (onThawAbort   != null) onThawAbort.Add(OnThawAbort);
                // Batches can wait on running changes only when both start events exist; otherwise
                // Tick uses the longer window and never consults the start maps.
                startsKnown = onFreezing != null && onThawing != null;
                // This runs after the subscriptions, so an exception here, caught below, still
                // leaves the handlers attached.
                FindList(events.Assembly);
                if (onFrozen == null || onThaw == null || onComatose == null || onDied == null)
                    Log.Warn("DeepFreeze: not every event was found, those get no lines (a new DeepFreeze version?)");
                Log.Info("DeepFreeze found: freeze " + (onFrozen != null) + ", thaw " + (onThaw != null)
                    + ", comatose " + (onComatose != null) + ", died frozen " + (onDied != null)
                    + ", frozen list " + (frozenProp != null) + ", starts " + startsKnown);
            }
            catch (Exception e) { Log.Exception("DeepFreezeBridge.Init", e); }
        }

        public void Dispose()
        {
            try
            {
                // Removal uses the same method groups as Init; delegates for the same method and
                // target compare equal, so each subscription is dropped.
                if (onFrozen   != null) onFrozen.Remove(OnFrozen);
                if (onThaw     != null) onThaw.Remove(OnThaw);
                if (onComatose != null) onComatose.Remove(OnComatose);
                if (onDied     != null) onDied.Remove(OnDied);
                if (onAwake    != null) onAwake.Remove(OnAwake);
                if (onFreezing    != null) onFreezing.Remove(OnFreezing);
                if (onThawing     != null) onThawing.Remove(OnThawing);
                if (onFreezeAbort != null) onFreezeAbort.Remove(OnFreezeAbort);
                if (onThawAbort   != null) onThawAbort.Remove(OnThawAbort);
            }
            catch (Exception e) { Log.Exception("DeepFreezeBridge.Dispose", e); }
            // The fields are nulled outside the try, so they are cleared even when a Remove
            // throws.
            onFrozen = onThaw = onComatose = onAwake = null;
            onFreezing = onThawing = onFreezeAbort = onThawAbort = null;
            freezing.Clear(); thawing.Clear();
            frozenBatch.Clear(); thawedBatch.Clear(); comatoseBatch.Clear();
            frozenAboard.Clear();
            // The shared comatose set is filled by this bridge, so it is emptied with the rest of
            // the state.
            CrewRoster.comatose.Clear();
            onDied = null;
        }

        /// <summary>
        /// Finds the mod's event class by assembly name; GetType with throwOnError false yields
        /// null instead of throwing, so the search just moves on.
        /// </summary>
        static Type FindEvents()
        {
            foreach (AssemblyLoader.LoadedAssembly la in AssemblyLoader.loadedAssemblies)
            {
                if (la == null || la.assembly == null) continue;
                if (la.assembly.GetName().Name != "DeepFreeze") continue;
                Type t = la.assembly.GetType("DF.DFGameEvents", false);
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// Reads a public static field, inherited ones included; a missing field and a value of
        /// another type both come back null through the as cast.
        /// </summary>
        static T Field<T>(Type t, string name) where T : class
        {
            FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            return f != null ? f.GetValue(null) as T : null;
        }

        // the same static object DeepFreeze itself uses: its records of every kerbal
        // it currently holds, and which vessel each belongs to
        void FindList(Assembly a)
        {
            Type df = a.GetType("DF.DeepFreeze", false);
            Type info = a.GetType("DF.KerbalInfo", false);
            if (df != null) instanceField = df.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
            if (df != null) frozenProp = df.GetProperty("FrozenKerbals", BindingFlags.Public | BindingFlags.Instance);
            if (info != null) { infoVessel = info.GetField("vesselID"); infoType = info.GetField("type"); }
            // All four members are needed together; clearing frozenProp alone is enough to disable
            // ReadList, because ReadList checks only that field.
            if (instanceField == null || frozenProp == null || infoVessel == null || infoType == null)
            {
                frozenProp = null;
                Log.Warn("DeepFreeze: the list of frozen kerbals was not found, a death in the freezer of a ship loaded frozen is not reported and comatose kerbals keep talking (a new DeepFreeze version?)");
            }
        }

        // what belongs to the active vessel, and who is comatose at all
        void ReadList()
        {
            // Once listFailed is set, every later read is skipped, so a list in an unexpected
            // format is logged once rather than every second.
            if (frozenProp == null || listFailed) return;
            try
            {
                object o = instanceField.GetValue(null);
                if (o == null) return;
                IDictionary map = frozenProp.GetValue(o, null) as IDictionary;
                if (map == null) return;
                Vessel cur = FlightGlobals.ActiveVessel;
                // With no active vessel the id is Guid.Empty and the vessel test below never
                // matches, so frozenAboard ends up empty.
                Guid curId = cur != null ? cur.id : Guid.Empty;
                // Both sets are rebuilt from scratch on each read, so names that have left the
                // list drop out; a name that OnComatose added stays only if the list also marks
                // it.
                frozenAboard.Clear();
                CrewRoster.comatose.Clear();
                foreach (DictionaryEntry e in map)
                {
                    string name = e.Key as string;
                    if (name == null || e.Value == null) continue;
                    object kt = infoType.GetValue(e.Value);
                    // An entry typed Tourist goes into the comatose set; because of the else, such
                    // an entry is never counted aboard, even when it is on the active vessel.
                    if (kt is ProtoCrewMember.KerbalType && (ProtoCrewMember.KerbalType)kt == ProtoCrewMember.KerbalType.Tourist)
                        CrewRoster.comatose.Add(name);
                    else if (curId != Guid.Empty && infoVessel.GetValue(e.Value) is Guid
                        && (Guid)infoVessel.GetValue(e.Value) == curId)
                        frozenAboard.Add(name);
                }
            }
            catch (Exception e)
            {
                listFailed = true;
                Log.Warn("DeepFreeze: reading the list of frozen kerbals failed, stopped: " + e.Message);
            }
        }

        /// <summary>
        /// Only the comatose set changes; waking up queues no line.
        /// </summary>
        void OnAwake(Part p, ProtoCrewMember k) { if (k != null) CrewRoster.comatose.Remove(k.name); }

        // a start marks the kerbal as underway until its freeze or thaw ends
        void OnFreezing(Part p, string name) { if (name != null) { freezing[name] = clock; Changed(name, true); } }
        void OnThawing(Part p, string name)  { if (name != null) { thawing[name] = clock; Changed(name, false); } }

        // a kerbal starting the opposite change leaves the other batch, and a
        // queued line for the other change is cancelled, so the two lines do
        // not contradict
        void Changed(string name, bool freezingNow)
        {
            // Example: B thaws, so thawedBatch holds B; if B starts freezing before that batch is
            // released, B leaves thawedBatch and any thaw line already queued is cancelled.
            NameBatch other = freezingNow ? thawedBatch : frozenBatch;
            other.Remove(name);
            // a kerbal being frozen gets no comatose line either
            if (freezingNow) comatoseBatch.Remove(name);
            if (host == null || host.director == null) return;
            string stale = freezingNow ? Thawed : Frozen;
            // The base id and its _two and _group forms are all tried, since Offer may have queued
            // any of them.
            foreach (string id in new[] { stale, stale + "_two", stale + "_group" })
                if (host.director.CancelModEvent(id))
                    Log.Info("DeepFreeze " + id + " dropped: " + Names.Localize(name)
                        + (freezingNow ? " freezes again" : " thaws"));
        }
        /// <summary>
        /// An abort only clears the start; nothing that Changed removed or cancelled is restored.
        /// </summary>
        void OnFreezeAbort(Part p, string name) { if (name != null) freezing.Remove(name); }
        void OnThawAbort(Part p, string name) { if (name != null) thawing.Remove(name); }

        void OnFrozen(Part p, ProtoCrewMember k)
        {
            if (k == null) return;
            // The end clears the start entry, so Running stops holding the batch for this name.
            freezing.Remove(k.name);
            // Changed runs again at the end, so a thaw line queued between the start and the end
            // of this freeze is still dropped.
            Changed(k.name, true);
            frozenBatch.Add(clock, k.name);
            frozenPart = p;
        }

        void OnThaw(Part p, ProtoCrewMember k)
        {
            if (k == null) return;
            thawing.Remove(k.name);
            Changed(k.name, false);
            thawedBatch.Add(clock, k.name);
            thawedPart = p;
        }

        /// <summary>
        /// Returns whether any start is still pending, first dropping entries older than
        /// StuckAfter; for example, a start at clock 10 is dropped at clock 41, since 31 &gt; 30.
        /// Stale keys are collected first because removing from a Dictionary while enumerating it
        /// throws.
        /// </summary>
        bool Running(Dictionary<string, double> d)
        {
            if (d.Count == 0) return false;
            List<string> gone = new List<string>();
            foreach (KeyValuePair<string, double> kv in d)
                if (clock - kv.Value > StuckAfter) gone.Add(kv.Key);
            foreach (string g in gone) d.Remove(g);
            return d.Count > 0;
        }

        // a kerbal set comatose is no longer thawing, joins the comatose set
        // and gets its own line
        void OnComatose(Part p, ProtoCrewMember k)
        {
            if (k == null) return;
            // Taking the kerbal out of thawing stops the comatose batch, which waits on thaw
            // starts, from being held until StuckAfter.
            thawing.Remove(k.name);
            CrewRoster.comatose.Add(k.name);
            comatoseBatch.Add(clock, k.name);
            comatosePart = p;
        }

        public void Tick(float dt)
        {
            clock += dt;
            listLeft -= dt;
            // The mod's list is read at most once a second, and the first Tick reads it at once
            // because listLeft starts at zero.
            if (listLeft <= 0) { listLeft = 1; ReadList(); }
            // The nine-second window makes up for having no start events to wait on.
            double window = startsKnown ? StartWindow : StartWindowLate;
            // while a started freeze or thaw is still running, its batch keeps waiting
            bool freezeGoing = startsKnown && Running(freezing);
            bool thawGoing = startsKnown && Running(thawing);
            List<string> out_;
            if ((out_ = frozenBatch.Take(clock, freezeGoing, window)) != null) Offer(Frozen, frozenPart, out_, false);
            // a thawed kerbal that is comatose gets no thaw line
            if ((out_ = thawedBatch.Take(clock, thawGoing, window)) != null)
            {
                // Names that became comatose are removed only after the batch is taken, so a batch
                // made up entirely of comatose kerbals yields no line.
                out_.RemoveAll(n => CrewRoster.comatose.Contains(n));
                if (out_.Count > 0) Offer(Thawed, thawedPart, out_, true);
            }
            // The comatose batch waits on the thawing map, the same one OnComatose removes its
            // kerbal from.
            if ((out_ = comatoseBatch.Take(clock, thawGoing, window)) != null) Offer(Comatose, comatosePart, out_, false);
        }

        void OnDied(ProtoCrewMember k)
        {
            try
            {
                if (k == null || host == null || host.events == null) return;
                // The second argument tells whether the kerbal was aboard the active vessel at the
                // last list read, which can be up to a second old.
                host.events.OnFrozenKerbalDied(k.name, frozenAboard.Contains(k.name));
            }
            catch (Exception e) { Log.Exception("DeepFreezeBridge.OnDied", e); }
        }

        // one line for the whole batch: the first two names fill the slots and
        // the count picks the line
        void Offer(string id, Part p, List<string> group, bool thawedSpeaks)
        {
            try
            {
                if (host == null || host.director == null || group.Count == 0) return;
                List<string> names = new List<string>();
                // Names whose localized first name is empty are dropped, so names can be shorter
                // than group; x_count still uses the full group size.
                foreach (string g in group)
                {
                    string n = RuntimeLines.CleanName(SubtitleSlots.FirstName(Names.Localize(g)));
                    if (!string.IsNullOrEmpty(n)) names.Add(n);
                }
                if (names.Count == 0) return;
                string opts = NameBatch.IdFor(id, group.Count);
                Dictionary<string, string> slots = new Dictionary<string, string> { { "x_frozen", names[0] } };
                if (names.Count > 1) slots["x_frozen2"] = names[1];
                Dictionary<string, double> context = new Dictionary<string, double> { { "x_count", group.Count } };
                // thaw announcements are spoken BY whoever woke up: find someone
                // in the batch that is actually in the crew list so their voice
                // can be used; prefer putting that name first in the slots
                ProtoCrewMember speaker = null;
                // Only thaw lines need a speaker: the first batch member found both in host.roster
                // and in the game roster becomes it, and the search stops there.
                if (thawedSpeaks)
                {
                    for (int i = 0; i < group.Count && speaker == null; i++)
                    {
                        if (host.roster.Find(group[i]) == null) continue;
                        try
                        {
                            // The roster indexer may throw for an unknown name; that is swallowed
                            // and leaves speaker null, so the loop tries the next member.
                            speaker = HighLogic.CurrentGame.CrewRoster[group[i]];
                        }
                        catch (Exception) { }
                        // if the speaker isn't the first name, swap so x_frozen is the one speaking
                        int j = speaker != null ? names.IndexOf(RuntimeLines.CleanName(SubtitleSlots.FirstName(Names.Localize(group[i])))) : -1;
                        if (j > 0)
                        {
                            string tmp = names[0];
                            names[0] = names[j];
                            names[j] = tmp;
                            slots["x_frozen"] = names[0];
                            if (names.Count > 1) slots["x_frozen2"] = names[1];
                        }
                    }
                    if (speaker == null)
                    {
                        // none of the thawed kerbals is in the crew list: no one to speak the line
                        Log.Info("DeepFreeze " + opts + ": " + string.Join(", ", names.ToArray()) + " not in the crew list, no line");
                        return;
                    }
                }
                // A null part sends a null vessel; a non-null result is logged as the reason the
                // line was not played.
                string done = host.director.OfferModEvent(opts, p != null ? p.vessel : null, speaker, context, slots);
                Log.Info("DeepFreeze " + opts + ": " + string.Join(", ", names.ToArray()) + (done == null ? "" : " (not played: " + done + ")"));
            }
            catch (Exception e) { Log.Exception("DeepFreezeBridge.Offer", e); }
        }
    }
}
