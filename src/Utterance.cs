/*
 * Describes one spoken line in a queue: who speaks, which folder it comes from, its start delay
 * and overlap point, plus an optional phrase entry, runtime line, pitch multiplier and validity
 * check.
 */
using System;

namespace Veldalix
{
    public class Utterance
    {
        public UttKind who;
        public KerbalVoice speaker;
        public string folder;
        public float startDelay;
        public float overlapAt;
        public PhraseEntry entry;
        public Func<bool> contextValid;
        public ChatterDirector.RuntimeLine rt;
        public float pitchMul = 1f;

        /// <summary>
        /// Clears entry, rt and contextValid and resets pitchMul to 1, so a reused instance carries
        /// nothing over. Any of these fields that are needed must be assigned after calling Set.
        /// </summary>
        public void Set(UttKind k, string f, float delay, float overlap, KerbalVoice sp)
        {
            this.who = k;
            this.folder = f;
            this.startDelay = delay;
            this.overlapAt = overlap;
            this.speaker = sp;
            this.pitchMul = 1f;
            this.entry = null;
            this.rt = null;
            this.contextValid = null;
        }
    }
}
