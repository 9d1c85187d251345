/*
 * Queues a two-voice intercom exchange. FireIntercom picks a speaker pair and first tries a
 * runtime chat for ordinary calls. Otherwise it picks a table scene through PickChatScene, fills
 * the scene's name slots and hands the lines to QueueChatTurns. QueueChatTurns checks queue room,
 * records the chat pair and its state, and enqueues alternating clicks and lines.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veldalix
{
    public sealed partial class ChatterDirector
    {
        /// <summary>
        /// Returns true only when turns were queued. blackoutFirst prefers blackout-phase scenes. A
        /// forced scene skips the runtime chat and the station extra line.
        /// </summary>
        private bool FireIntercom(bool blackoutFirst = false, PhraseScene forced = null)
        {
            KerbalVoice a, b;
            if (!PickChatPair(forced, out a, out b)) return false;
            float s = host.stress.stress;
            if (forced == null && !blackoutFirst && TryRuntimeChat(a, b, false)) return true;
            PhraseScene sc = forced;
            if (sc == null && PhraseClips.Loaded)
            {
                sc = PickChatScene(a, b, blackoutFirst);
                // If a pair with a tourist finds no scene, a new pair of two different
                // non-tourists is tried; the pair is swapped only if it gets a scene.
                if (sc == null && (a.persona.IsTourist || b.persona.IsTourist))
                {
                    KerbalVoice ca = KerbalVoice.PickWithTrait(host.roster.voices, null, null, rng, (KerbalVoice k) => !k.persona.IsTourist);
                    KerbalVoice cb = ca != null ? KerbalVoice.PickWithTrait(host.roster.voices, null, null, rng, (KerbalVoice k) => !k.persona.IsTourist && k != ca) : null;
                    PhraseScene alt = cb != null ? PickChatScene(ca, cb, blackoutFirst) : null;
                    if (alt != null) { sc = alt; a = ca; b = cb; }
                }
            }
            // A tourist pair without a scene gets no sceneless exchange, but a forced call still
            // goes ahead.
            if (sc == null && forced == null && (a.persona.IsTourist || b.persona.IsTourist))
                return false;
            string nameA = SubtitleSlots.FirstName(a.displayName);
            string nameB = SubtitleSlots.FirstName(b.displayName);
            List<PhraseEntry> scLines = sc != null ? PlayLines(sc, (int i) =>
                new Dictionary<string, string> { { "self", i % 2 == 0 ? nameA : nameB }, { "other", i % 2 == 0 ? nameB : nameA } }) : null;
            if (scLines != null && scLines.Count == 0) { sc = null; scLines = null; }
            // A sceneless chat runs 2 to 4 turns, since rng.Next(3) gives 0 to 2.
            int turns = scLines != null ? scLines.Count : 2 + rng.Next(3);
            PhraseEntry extra = null;
            if (host.stationMode && forced == null)
            {
                if (sc != null)
                {
                    // The extra line goes to whoever would speak next under strict alternation:
                    // after 3 scene lines (A, B, A) it goes to B.
                    KerbalVoice extraSp = scLines.Count % 2 == 1 ? b : a;
                    PhraseScene ext = PickIntercomScene("calm", (PhraseScene x) =>
                        x.Lines.Count == 1 && x.CrewLines == 1 && FitsSpeaker(x, extraSp));
                    extra = FirstLine(ext);
                    // A scene chat gains a turn only when a fitting one-line calm scene exists; a
                    // sceneless chat always gains one.
                    if (extra != null) turns += 1;
                }
                else turns += 1;
            }
            if (!QueueChatTurns(a, b, scLines, turns, extra, forced != null)) return false;
            Log.Debug("Intercom chat queued: " + a.displayName + " and " + b.displayName + ", " + turns + " turns"
                      + (sc != null ? ", scene " + sc.Id : string.Empty) + ", s " + s.ToString("0.00"));
            return true;
        }

        /// Picks the intercom scene for a pair: blackout lines first when asked, then the
        /// stress band of speaker A (panic counts as the second band), then calm lines.
        /// The pair's tourist status must fit the scene.
        private PhraseScene PickChatScene(KerbalVoice a, KerbalVoice b, bool blackoutFirst)
        {
            bool aT = a.persona.IsTourist, bT = b.persona.IsTourist;
            Predicate<PhraseScene> pair = (PhraseScene x) => x.IsIntercom && Persona.PairFits(x.Trait, aT, bT);
            PhraseScene sc = null;
            if (blackoutFirst)
                sc = PickIntercomSceneFor(null, a, (PhraseScene x) => pair(x) && x.Phase == "blackout");
            if (sc == null)
                sc = PickIntercomSceneFor(KerbalVoice.BandNames[a.band == Band.Panic ? 1 : (int)a.band], a, pair);
            if (sc == null)
                sc = PickIntercomSceneFor("calm", a, pair);
            return sc;
        }

        private bool QueueChatTurns(KerbalVoice a, KerbalVoice b, List<PhraseEntry> lines, int turns, PhraseEntry extraLine, bool forced)
        {
            // Each turn enqueues a click and a line, plus one closing click, so 3 turns need 7
            // free slots. Returning here leaves the chat state untouched.
            if (count + 2 * turns + 1 > Capacity) return false;
            chatA = a; chatB = b;
            chatForced = forced;
            chatStarted = false;
            lastChatClock = clock;
            chatLimit = IntercomAbortLimit;
            float pitchNudge = DcMath.PairPitchNudge(a.Pitch, b.Pitch, Tu.intercomMinPitchGap, 0.92f, Math.Max(0.92f, Tu.crewPitchMax));
            for (int t = 0; t < turns; t++)
            {
                // A line's DialogueRole overrides alternation; without one, odd turns belong to
                // partner B.
                bool partner = lines != null && t < lines.Count && !string.IsNullOrEmpty(lines[t].DialogueRole)
                    ? lines[t].DialogueRole == "partner" : t % 2 == 1;
                // The first click waits up to DelayHissVolume; later clicks use the tuned gap
                // between turns.
                Enqueue(UttKind.IntercomClick, null, t == 0 ? U(0f, DelayHissVolume) : U(Tu.intercomGapMin, Tu.intercomGapMax), 0f, null);
                Utterance utt = Enqueue(UttKind.IntercomLine, null, 0.04f, 0f, partner ? b : a);
                // A null utterance means the enqueue failed, so that turn carries no line data.
                if (utt == null) continue;
                if (partner) utt.pitchMul = pitchNudge;
                // Turns past the scene lines take the extra line, which may be null. Sceneless
                // chats leave entry unset.
                if (lines != null) utt.entry = t < lines.Count ? lines[t] : extraLine;
                // The plan gets the speaker and the listener, swapped when the partner speaks.
                if (utt.entry != null) utt.rt = PlanIntercom(utt.entry, partner ? b : a, partner ? a : b);
            }
            Enqueue(UttKind.IntercomClick, null, 0.1f, 0f, null);
            return true;
        }
    }
}
