namespace Veldalix {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using UnityEngine;

    public class KerbalVoice
    {
        public string name;
        public float courage, stupidity;
        public bool isBadass;
        public bool outDueToG;
        public float basePitch, tremRate, timbre;
        public System.Random rng;
        public uint rngSeed;
        public float exponent, tenseAt, panicAt;
        public float sk;
        public Band band;
        public bool isFemale;
        public const float Hysteresis = 0.04f;
        public string displayName;
        public bool isPilot, away, onEva;
        public Guid vesselId;
        /// Multiplier set by the roster to pull apart voices of similar pitch.
        public float pitchSpread = 1f;
        public Persona persona = Persona.None;
        /// The voice's pitch after the roster has spread the crew apart.
        public float Pitch { get { return basePitch * pitchSpread; } }

        /// Gives a voice a persona and works out from it what the pack hears.
        public void ApplyPersona(Persona p, bool effects)
        {
            persona = p ?? Persona.None;
            personaEffects = effects;
            bool vet = effects && persona.veteran;
            // Both values are recomputed from the traits rather than from the current fields, so
            // calling this repeatedly never compounds the veteran adjustment.
            exponent = Persona.VeteranExponent(Exponent(courage, stupidity, isBadass), vet);
            panicAt = Persona.VeteranPanicAt(PanicAt(courage, stupidity, isBadass), vet);
        }

        /// True when this voice is badass with persona effects switched on.
        public bool BadassEffective { get { return personaEffects && persona != null && persona.badass; } }

        /// How often the intercom fires for this voice.  Neutral when effects are off.
        public float IntercomWeight(bool effects) { return effects ? persona.IntercomWeight : 1f; }

        /// This voice's cooldown key.
        public string CooldownKey { get { return "sk:" + (name ?? "?"); } }
        public bool personaEffects;

        public static KerbalVoice Create(string name, float courage, float stupidity, bool isBadass,
                                         bool female, float pitchFemale = 1.06f, float pitchMale = 0.96f)
        {
            KerbalVoice k = Create(name, courage, stupidity, isBadass);
            k.isFemale = female;
            // Applied after Create, so basePitch can leave its 0.90..1.12 range; the defaults 1.06
            // and 0.96 give 0.864..1.187.
            k.basePitch *= female ? pitchFemale : pitchMale;
            return k;
        }

        public static KerbalVoice Create(string name, float courage, float stupidity, bool isBadass)
        {
            KerbalVoice k = new KerbalVoice();
            k.name = name ?? "?";
            k.displayName = k.name; // overwritten with Names.Localize(name) by the roster
            k.courage = DcMath.Clamp01(courage);
            k.stupidity = DcMath.Clamp01(stupidity);
            k.isBadass = isBadass;
            // Seeding every derived value from the name gives the same kerbal the same voice in
            // every session.
            double u1 = StableHash.Unit(k.name, 0), u2 = StableHash.Unit(k.name, 1), u3 = StableHash.Unit(k.name, 2);
            k.rngSeed = StableHash.Hash(k.name, 3);
            k.basePitch = DcMath.Lerp(0.90f, 1.12f, (float)u1);
            k.tremRate = 5.5f + DcMath.Lerp(-0.8f, 0.8f, (float)u2);
            k.timbre = DcMath.Lerp(0.85f, 1.15f, (float)u3);
            // The cast can wrap to a negative int; System.Random accepts a negative seed.
            k.rng = new System.Random((int)k.rngSeed);
            k.exponent = Exponent(k.courage, k.stupidity, isBadass);
            k.tenseAt = TenseAt(k.courage, k.stupidity);
            k.panicAt = PanicAt(k.courage, k.stupidity, isBadass);
            return k;
        }

        public static readonly string[] BandNames = { "calm", "tense", "panic" };

        public static float Exponent(float courage, float stupidity, bool badass)
        {
            // With courage and stupidity both 0.5 the exponent is 1; courage 1 and stupidity 0
            // give 1 - 0.5 - 0.3 = 0.2, clamped up to 0.4. A badass then drops to 0.3.
            float e = DcMath.Clamp(1f + 1f * (0.5f - courage) + 0.6f * (stupidity - 0.5f), 0.4f, 1.8f);
            if (badass) e *= 0.75f;
            return e;
        }
        public static float TenseAt(float courage, float stupidity)
        {
            // Always within 0.18..0.45, and at most 0.45 while panicAt is at least 0.50, so tense
            // normally sits below panic.
            return DcMath.Clamp(0.30f + 0.15f * (courage - 0.5f) - 0.10f * (stupidity - 0.5f), 0.18f, 0.45f);
        }
        public static float PanicAt(float courage, float stupidity, bool badass)
        {
            // Centre 0.68 at average traits; the result always stays within 0.50..0.90 before any
            // offset is added.
            return DcMath.Clamp(0.68f + 0.20f * (courage - 0.5f) - 0.15f * (stupidity - 0.5f)
                + (badass ? 0.08f : 0f), 0.50f, 0.90f);
        }
        public static float PersonalStress(float stress, float e)
        {
            // Maps vessel stress to personal stress as 1 - (1 - s)^e, so both ends stay fixed: 0
            // gives 0 and 1 gives 1. At s = 0.5, e = 0.5 gives about 0.29 and e = 2 gives 0.75, so
            // a lower exponent feels less of the same stress.
            return DcMath.Clamp01(1f - (float)Math.Pow(1.0 - DcMath.Clamp01(stress), (double)e));
        }
        public static Band NextBand(Band current, float sk, float tenseAt, float panicAt, Band maxBand)
        {
            Band b = NextBand(current, sk, tenseAt, panicAt);
            // The cap is applied after hysteresis, so a capped voice reports maxBand even though
            // its thresholds would put it higher.
            return (int)b > (int)maxBand ? maxBand : b;
        }

        /// The band a launch is capped at.  The cap holds the pack back from panic until
        /// <paramref name="capAlt"/> metres, unless a real failure has already been called.
        public static Band LaunchMaxBand(bool capOn, double heightM, double capAlt, bool realFailure)
        {
            return (capOn && !realFailure && heightM < capAlt) ? Band.Tense : Band.Panic;
        }

        public static Band NextBand(Band current, float sk, float tenseAt, float panicAt)
        {
            // Leaving a band takes sk to fall 0.04 below the threshold that entered it, so a
            // reading hovering at a threshold does not flip bands every update.
            const float h = Hysteresis;
            switch (current)
            {
                case Band.Calm:
                    if (sk >= panicAt) return Band.Panic;
                    if (sk >= tenseAt) return Band.Tense;
                    return Band.Calm;
                case Band.Tense:
                    if (sk >= panicAt) return Band.Panic;
                    if (sk < tenseAt - h) return Band.Calm;
                    return Band.Tense;
                default:
                    // Once in panic the voice stays there down to panicAt - 0.04; a drop below
                    // tenseAt - 0.04 skips tense and lands straight in calm.
                    if (sk >= panicAt - h) return Band.Panic;
                    if (sk < tenseAt - h) return Band.Calm;
                    return Band.Tense;
            }
        }

        public void UpdateStress(float vesselStress)
        {
            UpdateStress(vesselStress, Band.Panic);
        }

        public void UpdateStress(float vesselStress, Band maxBand)
        {
            UpdateStress(vesselStress, maxBand, 0f);
        }

        /// <param name="panicOffset">Added to this voice's panic threshold (capped at 1.05); only
        /// positive values count.  Positive values make the crew panic later.</param>
        public void UpdateStress(float vesselStress, Band maxBand, float panicOffset)
        {
            sk = PersonalStress(vesselStress, exponent);
            // The cap of 1.05 sits above the largest possible sk of 1, so a large offset can stop
            // a voice from ever reaching panic on stress alone.
            panicNow = System.Math.Min(1.05f,
                panicAt + System.Math.Max(0f, panicOffset));
            band = NextBand(band, sk, tenseAt, panicNow, maxBand);
        }

        /// This voice's panic threshold after the offset; the base threshold before the first update.
        public float PanicNow { get { return panicNow > 0f ? panicNow : panicAt; } } float panicNow;

        /// <summary>
        /// The band's integer value indexes BandNames, so Band must keep the order calm, tense,
        /// panic.
        /// </summary>
        public string BandName { get { return BandNames[(int)band]; } }

        public static string FolderFor(Band b) { return "crew/" + BandNames[(int)b]; }

        public string Describe()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0} (courage {1:0.00}, stupidity {2:0.00}{3}, pitch {4:0.000}, trem {5:0.00} Hz, timbre {6:0.00}, " +
                "e {7:0.00}, tense {8:0.00}, panic {9:0.00}, persona {10})",
                displayName + (isPilot ? " [pilot]" : string.Empty), courage, stupidity,
                isBadass ? ", badass" : string.Empty, basePitch, tremRate, timbre,
                exponent, tenseAt, panicAt,
                persona + (personaEffects ? string.Empty : " (effects off)"));
        }

        /// Picks one kerbal for the next line, weighted by their current stress, and less likely to pick
        /// the same voice twice in a row if the crew is big enough.  Kerbals that are out are left out.
        /// Null if nobody in the list can be heard.
        public static KerbalVoice Pick(List<KerbalVoice> list, KerbalVoice previous, System.Random rng)
        {
            return Pick(list, previous, rng, null);
        }

        /// As <see cref="Pick"/>, but never returning <paramref name="exclude"/>.
        /// If that kerbal is the only one eligible, nothing is returned.
        public static KerbalVoice Pick(List<KerbalVoice> list, KerbalVoice previous, System.Random rng, KerbalVoice exclude)
        {
            // Candidates are counted first because Weight only damps a repeat voice when more than
            // one candidate is left.
            int candidates = 0;
            for (int i = 0; i < list.Count; i++)
                if (Eligible(list[i], exclude)) candidates++;
            if (candidates == 0) return null;
            double total = 0;
            for (int i = 0; i < list.Count; i++)
            {
                KerbalVoice k = list[i];
                if (!Eligible(k, exclude)) continue;
                total += Weight(k, previous, candidates);
            }
            // Each voice's share is its weight over the total; sk 0 gives 0.3 and sk 1 gives 1.3,
            // so even a calm voice keeps a chance.
            double roll = rng.NextDouble() * total;
            KerbalVoice fallback = null; // guards against float drift leaving roll stranded past the end
            for (int i = 0; i < list.Count; i++)
            {
                KerbalVoice k = list[i];
                if (!Eligible(k, exclude)) continue;
                fallback = k;
                roll -= Weight(k, previous, candidates);
                if (roll <= 0) return k;
            }
            return fallback;
        }

        static bool Eligible(KerbalVoice k, KerbalVoice exclude)
        {
            return k != null && !k.outDueToG && !object.ReferenceEquals(k, exclude);
        }

        /// Picks two distinct voices for a pair of intercom lines.  False if the group cannot supply two.
        public static bool PickPair(List<KerbalVoice> list, System.Random rng, out KerbalVoice a, out KerbalVoice b)
        {
            a = Pick(list, null, rng);
            // The second pick excludes the first, so a group with only one speakable voice yields
            // false.
            b = a != null ? Pick(list, null, rng, a) : null;
            return a != null && b != null;
        }

        public static bool AnyPanic(List<KerbalVoice> list)
        {
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                KerbalVoice k = list[i];
                if (k != null && k.band == Band.Panic) return true;
            }
            return false;
        }

        /// The voice that takes the call-out lines: the pilot if present and speakable, otherwise a
        /// stress-weighted non-tourist, otherwise anybody speakable, otherwise null.
        public static KerbalVoice PickCallout(List<KerbalVoice> list, System.Random rng)
        {
            for (int i = 0; i < list.Count; i++)
            {
                KerbalVoice k = list[i];
                if (k != null && k.isPilot && !k.outDueToG) return k;
            }
            // Only reached when no pilot is speakable. The gate reads k.persona, so this step
            // expects persona to be set.
            KerbalVoice steady = PickWithTrait(list, null, null, rng, delegate(KerbalVoice k) { return !k.persona.IsTourist; });
            return steady != null ? steady : Pick(list, null, rng);
        }

        /// The number of voices that can still be heard.
        public static int SpeakableCount(List<KerbalVoice> list)
        {
            int n = 0;
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && !list[i].outDueToG) n++;
            return n;
        }

        /// The band a call-down lands in: panic calls down to tense, tense (and calm) to calm.
        public static Band Calmer(Band b) { return b == Band.Panic ? Band.Tense : Band.Calm; }

        static double Weight(KerbalVoice k, KerbalVoice previous, int candidates)
        {
            double w = 0.3 + k.sk;
            // With a single candidate no damping is applied, so a lone voice never has its weight
            // reduced.
            if (candidates > 1 && object.ReferenceEquals(k, previous)) w *= 0.4; // less likely to repeat the last voice
            return w;
        }

        static bool TraitOk(KerbalVoice k, string trait, System.Predicate<KerbalVoice> ok)
        {
            return k != null && !k.outDueToG && k.persona.TraitMatches(trait)
                && (ok == null || ok(k));
        }

        /// As <see cref="Pick"/>, but only a voice with this trait qualifies.
        /// Null when nobody in the list qualifies.
        public static KerbalVoice PickWithTrait(List<KerbalVoice> list, string trait, KerbalVoice previous,
                                                System.Random rng, System.Predicate<KerbalVoice> ok)
        {
            if (list == null) return null;
            int candidates = 0;
            for (int i = 0; i < list.Count; i++) if (TraitOk(list[i], trait, ok)) candidates++;
            if (candidates == 0) return null;
            double total = 0;
            for (int i = 0; i < list.Count; i++)
            {
                KerbalVoice k = list[i];
                if (TraitOk(k, trait, ok)) total += Weight(k, previous, candidates);
            }
            double roll = rng.NextDouble() * total;
            KerbalVoice fallback = null;
            for (int i = 0; i < list.Count; i++)
            {
                KerbalVoice k = list[i];
                if (!TraitOk(k, trait, ok)) continue;
                fallback = k;
                roll -= Weight(k, previous, candidates);
                if (roll <= 0) return k;
            }
            return fallback;
        }

        /// True when any speakable voice in the list wears the trait and passes the gate.
        public static bool AnyWithTrait(List<KerbalVoice> list, string trait, System.Predicate<KerbalVoice> ok)
        {
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++) if (TraitOk(list[i], trait, ok)) return true;
            return false;
        }

        /// A crew intercom pick, biased by persona: each qualifying voice weighs its stress times its
        /// intercom weight. With <paramref name="effects"/> off every intercom weight is 1.
        public static KerbalVoice PickIntercomA(List<KerbalVoice> list, System.Random rng, bool effects,
                                                KerbalVoice exclude, System.Predicate<KerbalVoice> ok)
        {
            if (list == null) return null;
            double total = 0;
            for (int i = 0; i < list.Count; i++)
            {
                KerbalVoice k = list[i];
                if (!Eligible(k, exclude)) continue;
                if (ok != null && !ok(k)) continue;
                total += (0.3 + k.sk) * k.IntercomWeight(effects);
            }
            // Unlike Pick, a total of zero (for example all intercom weights 0) returns null.
            if (total <= 0) return null;
            double roll = rng.NextDouble() * total;
            KerbalVoice fallback = null;
            for (int i = 0; i < list.Count; i++)
            {
                KerbalVoice k = list[i];
                if (!Eligible(k, exclude)) continue;
                if (ok != null && !ok(k)) continue;
                fallback = k;
                roll -= (0.3 + k.sk) * k.IntercomWeight(effects);
                if (roll <= 0) return k;
            }
            return fallback;
        }
    }
}
