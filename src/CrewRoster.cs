namespace Veldalix {
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    public class CrewRoster
    {
        public readonly List<KerbalVoice> voices = new List<KerbalVoice>();
        /// <summary>
        /// Kept index-aligned with voices; UpdateStress reads members[i] for voices[i], so both
        /// lists must always be added to and cleared together.
        /// </summary>
        readonly List<ProtoCrewMember> members = new List<ProtoCrewMember>(); // parallel to voices
        /// Comatose kerbals, by name: they stay out for the rest of the flight. Shared by every roster.
        public static readonly HashSet<string> comatose = new HashSet<string>(StringComparer.Ordinal);
        /// Crew on other vessels within earshot that are heard by radio only.
        public readonly List<KerbalVoice> radio = new List<KerbalVoice>();
        /// <summary>
        /// Index-aligned with radio in the same way.
        /// </summary>
        readonly List<ProtoCrewMember> radioMembers = new List<ProtoCrewMember>();
        public bool dirty = true;
        public KerbalVoice lastSpeaker;

        /// True for a voice in the pack or on the radio.
        public bool InGroup(KerbalVoice k) { return k != null && (voices.Contains(k) || radio.Contains(k)); }

        /// The voice with this name, wherever it speaks from. Null for an unknown name.
        public KerbalVoice Find(string name)
        {
            if (name == null) return null;
            return voices.Find(x => x != null && x.name == name) ?? radio.Find(x => x != null && x.name == name);
        }
        /// How many voices speak, in the pack and on the radio.
        public int GroupCount { get { return voices.Count + radio.Count; } }

        /// Maximum speech band for the pack.
        public Band maxBand = Band.Panic;
        public float genderPitchFemale = 1.06f, genderPitchMale = 0.96f;
        /// The persona effects switch, pushed in by the controller.
        public bool personalityEffects = true;

        public void SetPersonalityEffects(bool on)
        {
            if (on == personalityEffects) return;
            personalityEffects = on;
            // Only pack voices are reapplied here; radio voices pick up the switch on the next
            // Rebuild.
            for (int i = 0; i < voices.Count; i++) voices[i].ApplyPersona(voices[i].persona, on);
        }
        /// Added to every voice's panic threshold; only positive values count, making the crew panic later.
        public float panicOffset = 0f;

        public int Count { get { return voices.Count; } }
        public bool AnyPanic { get { return KerbalVoice.AnyPanic(voices); } }

        public void Clear()
        {
            voices.Clear(); members.Clear(); radio.Clear(); radioMembers.Clear();
            // A voice that spoke last on the old vessel must not be weighted against on the new one.
            lastSpeaker = null; dirty = true;
        }

        public bool Rebuild(Vessel v) { return Rebuild(v, null, null); }

        /// The first voice aboard the own vessel (not away); null if there is none.
        public KerbalVoice Own
        {
            get
            {
                for (int i = 0; i < voices.Count; i++) if (!voices[i].away) return voices[i];
                return null;
            }
        }

        public bool Rebuild(Vessel v, IList<Vessel> nearby, IList<Vessel> radioOnly)
        {
            dirty = false;
            // The membership before the rebuild: lets a known kerbal keep its voice.
            List<KerbalVoice> old = new List<KerbalVoice>(voices);
            old.AddRange(radio);
            voices.Clear(); members.Clear(); radio.Clear(); radioMembers.Clear();
            // With no vessel, any previous membership counts as a change.
            if (v == null) return old.Count > 0;

            bool changed = false;
            // The own vessel first, so its crew wins over a namesake nearby.
            if (!AddCrew(v, false, voices, members, old, ref changed)) return old.Count > 0;

            if (nearby != null)
                foreach (Vessel w in nearby) AddCrew(w, true, voices, members, old, ref changed);
            if (radioOnly != null)
                foreach (Vessel w in radioOnly) AddCrew(w, true, radio, radioMembers, old, ref changed);

            SpreadVoices();
            // Contains(null) is false, so a null lastSpeaker stays null; a speaker who moved to
            // the radio is cleared too.
            if (!voices.Contains(lastSpeaker)) lastSpeaker = null;

            // A voice appearing or vanishing is still a roster change.
            if (voices.Count + radio.Count != old.Count) changed = true;

            if (changed)
            {
                if (voices.Count == 0) Log.Info("Roster: no crew on " + Names.Of(v));
                else
                {
                    Log.Info("Roster for " + Names.Of(v) + ": " + voices.Count + " kerbal(s)");
                    for (int i = 0; i < voices.Count; i++)
                        Log.Info("  voice " + voices[i].Describe()
                                 + (voices[i].away ? ", nearby on EVA" : ", aboard")
                                 + " pitch " + voices[i].Pitch.ToString("0.000"));
                    for (int i = 0; i < radio.Count; i++)
                        Log.Info("  voice " + radio[i].Describe()
                                 + (radio[i].onEva ? ", on EVA" : ", in another vessel")
                                 + " nearby, radio only, pitch " + radio[i].Pitch.ToString("0.000"));
                }
            }
            return changed;
        }

        /// One vessel's crew into a voice list. False when the vessel's crew cannot be read.
        bool AddCrew(Vessel v, bool away, List<KerbalVoice> list, List<ProtoCrewMember> mem,
                     List<KerbalVoice> old, ref bool changed)
        {
            if (v == null) return false;
            List<ProtoCrewMember> crew = null;
            bool onEva = false;
            Guid vid = Guid.Empty;
            try { crew = v.GetVesselCrew(); onEva = v.isEVA; vid = v.id; }
            catch (Exception e) { Log.Exception("CrewRoster.Rebuild", e); }
            if (crew == null) return false;
            for (int i = 0; i < crew.Count; i++)
            {
                ProtoCrewMember m = crew[i];
                if (m == null) continue;
                string nm = m.name;
                // One voice per name across the pack and the radio.
                if (voices.Exists(x => x.name == nm) || radio.Exists(x => x.name == nm)) continue;
                KerbalVoice k = null;
                for (int j = 0; j < old.Count; j++) if (old[j].name == nm) { k = old[j]; break; }
                if (k == null)   // first time we have seen this kerbal: make their voice
                {
                    bool female = m.gender == ProtoCrewMember.Gender.Female;
                    k = KerbalVoice.Create(nm, m.courage, m.stupidity, m.isBadass,
                                           female, genderPitchFemale, genderPitchMale);
                    k.displayName = Names.Localize(nm);
                    changed = true;
                }
                // The trait string is compared exactly; any other spelling counts as not a pilot.
                try { k.isPilot = m.trait == "Pilot"; } catch (Exception) { k.isPilot = false; }
                Persona p;
                try { p = new Persona(m.courage, m.stupidity, m.isBadass, m.veteran, m.trait); }
                catch (Exception e)
                {
                    Log.Exception("CrewRoster.Persona", e);
                    // The fallback uses the voice's clamped traits and is never a veteran.
                    p = new Persona(k.courage, k.stupidity, k.isBadass, false, null);
                }
                // Reapplied every pass so a change of the effects switch takes hold at once.
                k.ApplyPersona(p, personalityEffects);
                k.away = away;
                k.onEva = onEva;
                k.vesselId = vid;
                list.Add(k);
                mem.Add(m);
            }
            return true;
        }

        /// Spreads apart overlapping pitches, separately for each gender.
        void SpreadVoices()
        {
            bool[] genders = { false, true };
            for (int g = 0; g < genders.Length; g++)
            {
                bool female = genders[g];
                // Men and women are spread separately, so a male and a female voice may share a
                // pitch.
                List<KerbalVoice> same = voices.FindAll(k => k.isFemale == female);
                same.AddRange(radio.FindAll(k => k.isFemale == female));
                float[] pitches = new float[same.Count];
                for (int i = 0; i < same.Count; i++) pitches[i] = same[i].basePitch;
                // Pack and radio are spread together so every audible voice of one gender keeps at
                // least the 0.09 gap.
                float[] spread = DcMath.SpreadPitches(pitches, CrewPitchGap, 0.92f, 1.12f);
                for (int i = 0; i < same.Count; i++) same[i].pitchSpread = spread[i];
            }
        }

        /// The minimum pitch gap SpreadVoices keeps between voices of the same gender.
        public const float CrewPitchGap = 0.09f;

        /// Updates each voice's stress and whether it is out.
        public void UpdateStress(float stress)
        {
            for (int i = 0; i < voices.Count; i++)
            {
                voices[i].UpdateStress(stress, maxBand, panicOffset);
                // A failed read clears outDueToG, so the voice is heard instead of dropped.
                try { voices[i].outDueToG = IsOut(members[i]); }
                catch (Exception) { voices[i].outDueToG = false; }
            }
            for (int i = 0; i < radio.Count; i++)
            {
                radio[i].UpdateStress(stress, maxBand, panicOffset);
                try { radio[i].outDueToG = IsOut(radioMembers[i]); }
                catch (Exception) { radio[i].outDueToG = false; }
            }
        }

        /// <summary>
        /// Comatose is by name in a static set, so it survives rebuilds and applies in every
        /// roster.
        /// </summary>
        static bool IsOut(ProtoCrewMember pcm) { return pcm != null && (pcm.outDueToG || comatose.Contains(pcm.name)); }

        /// Voices in the pack that are not out.
        public int SpeakableCount() { return KerbalVoice.SpeakableCount(voices); }

        /// True when at least one voice in the pack is not out.
        public bool AnyoneCanSpeak()
        {
            for (int i = 0; i < voices.Count; i++) if (!voices[i].outDueToG) return true;
            return false;
        }

        /// Weighted toward the most stressed - everyone's in it together, but the scared ones say more.
        public KerbalVoice PickSpeaker(System.Random rng)
        {
            KerbalVoice pick = KerbalVoice.Pick(voices, lastSpeaker, rng);
            // A null pick leaves lastSpeaker as it was, so the repeat damping still applies next
            // time.
            if (pick != null) lastSpeaker = pick;
            return pick;
        }

        /// A stress-weighted pick among the voices wearing the trait. Null when nobody qualifies.
        public KerbalVoice PickWithTrait(string trait, System.Random rng, System.Predicate<KerbalVoice> ok)
        {
            KerbalVoice pick = KerbalVoice.PickWithTrait(voices, trait, lastSpeaker, rng, ok);
            if (pick != null) lastSpeaker = pick;
            return pick;
        }

        /// Does any speakable voice in the crew wear the trait.
        public bool AnyWithTrait(string trait, System.Predicate<KerbalVoice> ok = null)
        {
            return KerbalVoice.AnyWithTrait(voices, trait, ok);
        }

        /// The intercom weight of one voice: 0 for none, 1 with persona effects off.
        public float IntercomWeight(KerbalVoice v) { return v == null ? 0f : v.IntercomWeight(personalityEffects); }

        /// The intercom's first kerbal - a stress pick with the persona bias folded in. ok is the caller's gate.
        public KerbalVoice PickIntercomA(System.Random rng, KerbalVoice exclude, System.Predicate<KerbalVoice> ok)
        {
            return KerbalVoice.PickIntercomA(voices, rng, personalityEffects, exclude, ok);
        }
        /// The most stressed voice's sk.
        public float MaxSk()
        {
            float m = 0f;
            // Starts at 0, so an empty pack reports 0.
            for (int i = 0; i < voices.Count; i++) if (voices[i].sk > m) m = voices[i].sk;
            return m;
        }
    }
}
