namespace Veldalix
{
    // The stage-fire proof clock.
    //
    // A drop in the vessel's stage number opens a pending separation. It is proven by:
    //  1. engine set - a member of the scanned population vanishes, or the ignited
    //     engine count rises (Fired);
    //  2. timeout - nothing else moved within ProofWindow seconds (Reordered).
    // An Activated event close to the drop cancels it, and a topology change holds
    // polling off while the vessel settles.
    public sealed class StagePoll
    {
        /// <summary>
        /// Also used as the settle time after a topology change.
        /// </summary>
        public const float ProofWindow = 1.5f;   // s an unproven drop waits, and the settle time

        float pendingAt;
        /// <summary>
        /// int.MinValue means no stage is known yet.
        /// </summary>
        int lastStage = int.MinValue;
        int parts = -1, engines = -1;
        float lastEvent = -999f;
        float settleUntil = -999f;

        public bool Pending { get; private set; }
        public int From { get; private set; }
        public int To { get; private set; }

        public void Reset(int stage)
        {
            lastStage = stage;
            // -1 marks the baseline as unscanned, which disables the Fired proof until the next
            // Scan.
            parts = engines = -1;
            Pending = false;
        }

        public void TopologyChanged(float now)
        {
            Reset(int.MinValue);
            // The stage is forgotten, and polling only re-seeds the baseline for ProofWindow
            // seconds.
            settleUntil = now + ProofWindow;
        }

        public bool Settling(float now)
        {
            return now <= settleUntil;
        }

        public bool NeedsProof(int stage)
        {
            // True while a drop is pending, or when a known stage number has just fallen.
            return Pending || (lastStage != int.MinValue && stage < lastStage);
        }

        // The baseline the engine-set proof compares against; frozen while a drop is pending.
        public void Scan(int partCount, int ignited)
        {
            if (Pending)
                return;
            parts = partCount;
            engines = ignited;
        }

        // A staging event was seen directly: nothing left to prove.
        public void Activated(float now)
        {
            lastEvent = now;
            Pending = false;
        }

        // parts == -1 means "never scanned": only the timeout can prove a drop then.
        // Returns the proof that fired.
        public StagePollResult Poll(float now, int stage, int partCount, int ignited)
        {
            // An unknown stage never opens or proves anything.
            if (stage == int.MinValue)
                return StagePollResult.None;   // plain loading - no previous value to trust

            // While settling, keep re-seeding the baseline instead of judging it.
            if (Settling(now))
            {
                Reset(stage);
                Scan(partCount, ignited);
                return StagePollResult.None;
            }

            // A drop opens only if no Activated event came within the last second.
            if (lastStage != int.MinValue && stage < lastStage && !Settling(now) && now - lastEvent > 1f && !Pending)
            {
                From = lastStage;
                To = stage;
                pendingAt = now;
                Pending = true;
            }
            lastStage = stage;

            if (!Pending)
                return StagePollResult.None;
            // An Activated event up to 1 s before the drop, or at any time after it, cancels the
            // drop.
            if (lastEvent >= pendingAt - 1f)
            {
                Pending = false;   // already proven, directly or while this clock ran
                return StagePollResult.None;
            }

            StagePollResult proof = StagePollResult.None;
            // Fired needs a scanned baseline: fewer parts, or more ignited engines, than at the
            // last scan.
            if (parts >= 0 && (partCount < parts || ignited > engines))
                proof = StagePollResult.Fired;
            else if (now - pendingAt > ProofWindow)
                proof = StagePollResult.Reordered;

            if (proof != StagePollResult.None)
            {
                Pending = false;
                // Re-seat the comparison on whatever this frame reads.
                Scan(partCount, ignited);
            }
            return proof;
        }
    }
}
