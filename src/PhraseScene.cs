using System.Collections.Generic;

namespace Veldalix
{
    /// <summary>One authored moment, assembled from picked phrase rows. Every variant is
    /// authored, so nothing here is generated: assembly only chooses the lines for a body.</summary>
    public sealed class PhraseScene
    {
        public readonly string Id, Event, Band, Severity;
        public readonly string Phase, Cause, Trait, Persona, Topic, Core;

        public PhraseScene(string id, string ev, string band, string severity)
            : this(id, ev, band, severity, "any", "any") { }

        public PhraseScene(string id, string ev, string band, string severity,
                           string phase, string cause)
            : this(id, ev, band, severity, phase, cause, "any", "any", "any") { }

        public PhraseScene(string id, string ev, string band, string severity,
                           string phase, string cause, string trait, string persona, string topic)
            : this(id, ev, band, severity, phase, cause, trait, persona, topic, "any") { }

        public PhraseScene(string id, string ev, string band, string severity,
                           string phase, string cause,
                           string trait, string persona, string topic, string core)
        {
            Core = string.IsNullOrEmpty(core) ? "any" : core;
            Id = id;
            Event = ev;
            Band = band;
            Severity = severity;
            Phase = string.IsNullOrEmpty(phase) ? "any" : FlightPhase.Normalize(phase);
            Cause = string.IsNullOrEmpty(cause) ? "any" : cause;
            Trait = string.IsNullOrEmpty(trait) ? "any" : trait;
            Persona = string.IsNullOrEmpty(persona) ? "any" : persona;
            Topic = string.IsNullOrEmpty(topic) ? "any" : topic;
        }

        /// <summary>The lines at the generic body, filled by Seal. A moment with body-specific
        /// lines builds its lines for a body through LinesFor(body).</summary>
        public readonly List<PhraseEntry> Lines = new List<PhraseEntry>();
        /// <summary>Every line, including the rows pinned to a body.</summary>
        public readonly List<PhraseEntry> AllLines = new List<PhraseEntry>();
        /// <summary>Distinct body names the moment is authored with, in sorted line
        /// order. Built by Seal.</summary>
        public readonly List<string> Bodies = new List<string>();
        public int CrewLines { get; private set; }
        public int McLines { get; private set; }
        public int ProbeRoleLines { get; private set; }
        public int SubtitleOnlyLines { get; private set; }
        public bool IsProbe { get; private set; }
        public bool FemaleOk { get; private set; }
        public bool MaleOk { get; private set; }

        /// <summary>True when the scene plays on the crew intercom rather than the radio. A
        /// scene with mission or probe lines never does; otherwise the first line's channel
        /// decides, else two or more crew lines make it intercom.</summary>
        public bool IsIntercom
        {
            get
            {
                if (McLines > 0 || ProbeRoleLines > 0) return false;
                if (Lines.Count > 0 && Lines[0].Dialogue != null)
                {
                    string channel = Lines[0].Dialogue.Get("channel");
                    if (channel == "intercom") return true;
                    if (channel == "radio") return false;
                }
                return CrewLines >= 2;
            }
        }

        public bool StartsWithMc
        {
            get { return Lines.Count > 0 && Lines[0].Role == "mc"; }
        }

        public bool HasBody { get { return Bodies.Count > 0; } }

        public bool GenderOk(bool female) { return female ? FemaleOk : MaleOk; }

        /// <summary>The lines to use at a body: per sequence, the line without a body, else
        /// the line for that body, else the generic line (not at kerbin), else that sequence
        /// has no line here. Built once per body, so LinesFor hands back the same list every
        /// call.</summary>
        public System.Collections.Generic.List<PhraseEntry> LinesFor(string body)
        {
            // A null or empty body is looked up as "generic", so Lines and LinesFor(null) share
            // one cached list.
            if (string.IsNullOrEmpty(body)) body = "generic";
            List<PhraseEntry> built;
            if (forBody.TryGetValue(body, out built)) return built;
            built = new List<PhraseEntry>();
            int i = 0;
            while (i < AllLines.Count)
            {
                // Relies on Seal having sorted AllLines by Seq, so each sequence is one contiguous
                // run; unsorted rows would split a sequence into several picks.
                int seq = AllLines[i].Seq;
                PhraseEntry mouthless = null, exact = null, generic = null;
                for (; i < AllLines.Count && AllLines[i].Seq == seq; i++)
                {
                    PhraseEntry row = AllLines[i];
                    // Only the first bodiless row of a sequence is kept, while for body rows the
                    // last exact or generic match wins.
                    if (!row.HasBody) { if (mouthless == null) mouthless = row; }
                    else if (row.Body == body) exact = row;
                    else if (row.Body == "generic") generic = row;
                }
                // At kerbin a sequence with no bodiless row and no kerbin row is dropped rather
                // than filled from the generic body.
                if (body == "kerbin") generic = null; // no generic stand-in at kerbin
                // Bodiless beats exact beats generic; a sequence with none of these adds nothing,
                // so the list can be shorter than the sequence count.
                PhraseEntry chosen = mouthless ?? exact ?? generic;
                if (chosen != null) built.Add(chosen);
            }
            // Cached per body and never rebuilt until Seal clears the cache; callers share this
            // list and must not modify it.
            forBody[body] = built;
            return built;
        }

        /// <summary>True when every sequence has a line at this body. A moment with no
        /// body-specific lines always plays.</summary>
        public bool PlaysAt(string body)
        {
            if (!HasBody) return true;
            // Counted lazily on the first call; -1 means not yet counted. Seal does not reset it,
            // so rows added after the first call are not counted.
            if (seqCount < 0)
            {
                HashSet<int> ids = new HashSet<int>();
                foreach (PhraseEntry row in AllLines) ids.Add(row.Seq);
                seqCount = ids.Count;
            }
            // Example: three sequences with the middle one lacking both a row for this body and a
            // generic row gives two lines, so the scene does not play here.
            return LinesFor(body).Count == seqCount;
        }

        private readonly Dictionary<string, List<PhraseEntry>> forBody =
            new Dictionary<string, List<PhraseEntry>>();
        private int seqCount = -1;

        /// <summary>True when any line has a dialogue row or a subtitle with slots that need
        /// filling. Worked out once.</summary>
        public bool HasSlots
        {
            get
            {
                // Tri-state cache: -1 unknown, 0 no slots, 1 slots. It is never reset, so it
                // reflects AllLines at the first read.
                if (hasSlots < 0)
                {
                    hasSlots = 0;
                    foreach (PhraseEntry row in AllLines)
                    {
                        if (row.Dialogue == null && !SubtitleSlots.NeedsFill(row.English)) continue;
                        hasSlots = 1;
                        break;
                    }
                }
                return hasSlots == 1;
            }
        }
        private int hasSlots = -1;

        internal void Seal()
        {
            // Ordering by Seq then ordinal Body is what LinesFor's run grouping and the sorted
            // Bodies list depend on.
            AllLines.Sort(delegate(PhraseEntry a, PhraseEntry b)
            {
                return a.Seq != b.Seq ? a.Seq.CompareTo(b.Seq) : string.CompareOrdinal(a.Body, b.Body);
            });
            Bodies.Clear();
            foreach (PhraseEntry row in AllLines)
                if (row.HasBody && !Bodies.Contains(row.Body)) Bodies.Add(row.Body);
            // The body cache must be cleared before rebuilding Lines, or a stale generic list from
            // before the sort would be reused.
            forBody.Clear();
            Lines.Clear();
            Lines.AddRange(LinesFor("generic"));
            CrewLines = 0; McLines = 0; ProbeRoleLines = 0; SubtitleOnlyLines = 0;
            FemaleOk = true; MaleOk = true;
            foreach (PhraseEntry row in Lines)
            {
                if (row.SubtitleOnly) SubtitleOnlyLines++;
                // Lines that are neither mc nor crew count as probe lines; mc and probe lines
                // never affect the gender flags.
                if (row.Role == "mc") { McLines++; continue; }
                if (row.Role != "crew") { ProbeRoleLines++; continue; }
                CrewLines++;
                // A gender stays allowed only if every crew line at the generic body has a variant
                // for it; with no crew lines both remain true.
                if (!PhraseTable.HasGender(row, "f")) FemaleOk = false;
                if (!PhraseTable.HasGender(row, "m")) MaleOk = false;
            }
            // A scene is a probe scene when it names a core, has probe lines or belongs to a
            // probe event.
            IsProbe = Core != "any" || ProbeRoleLines > 0 || PhraseTable.IsProbeEvent(Event);
        }
    }
}
