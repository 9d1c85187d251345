/*
 * Hands out indices 0..count-1 in shuffled rounds, drawing without replacement from a list that is
 * refilled when empty. A small ring of the latest picks excludes those indices even across a
 * refill, so a round's last pick cannot open the next one. Next does all the work, sharing
 * remaining and the ring between calls, and the caller-supplied Random makes the sequence follow
 * its seed.
 */
using System;
using System.Collections.Generic;

namespace Veldalix
{
    /// <summary>
    /// Draws indices without replacement until the bag is empty, then refills it. An index among
    /// the last three draws (fewer for small bags) is never drawn again right away.
    /// </summary>
    public class ShuffleBag
    {
        private readonly int count;
        private readonly List<int> remaining = new List<int>();
        private readonly int[] recent;
        private int recentLen;
        private int recentHead;

        public ShuffleBag(int count)
        {
            this.count = count < 0 ? 0 : count;
            // The ring holds at most count-1 entries, so at least one index stays drawable: count
            // 2 gives 1 and count 10 gives 3.
            int recentCap = Math.Min(3, this.count - 1);
            this.recent = new int[recentCap < 0 ? 0 : recentCap];
        }

        public int Count => this.count;

        private bool IsRecent(int idx)
        {
            for (int i = 0; i < this.recentLen; i++)
            {
                if (this.recent[i] == idx)
                {
                    return true;
                }
            }

            return false;
        }

        public int Next(Random rng)
        {
            // An empty bag returns -1, and a single-index bag returns 0 without touching state.
            if (this.count <= 0)
            {
                return -1;
            }

            if (this.count == 1)
            {
                return 0;
            }

            if (this.remaining.Count == 0)
            {
                for (int i = 0; i < this.count; i++)
                {
                    this.remaining.Add(i);
                }
            }

            int eligible = 0;
            for (int i = 0; i < this.remaining.Count; i++)
            {
                if (!IsRecent(this.remaining[i]))
                {
                    eligible++;
                }
            }

            // Every index left in this round is recent, so the leftovers are dropped and a fresh
            // round starts from all non-recent indices.
            if (eligible == 0)
            {
                this.remaining.Clear();
                for (int i = 0; i < this.count; i++)
                {
                    if (!IsRecent(i))
                    {
                        this.remaining.Add(i);
                    }
                }

                eligible = this.remaining.Count;
                if (eligible == 0)
                {
                    return 0;
                }
            }

            // pick selects the pick-th non-recent entry in list order; for example, pick 1 with
            // entries 2, 5 and 7, where 5 is recent, gives 7.
            int pick = rng.Next(eligible);
            int chosenI = -1;
            for (int i = 0; i < this.remaining.Count; i++)
            {
                if (IsRecent(this.remaining[i]))
                {
                    continue;
                }

                if (pick == 0)
                {
                    chosenI = i;
                    break;
                }

                pick--;
            }

            int chosen = this.remaining[chosenI];
            this.remaining.RemoveAt(chosenI);
            if (this.recent.Length > 0)
            {
                // Once the ring is full, this overwrites its oldest entry, so only the last
                // recent.Length picks are excluded.
                this.recent[this.recentHead] = chosen;
                this.recentHead = (this.recentHead + 1) % this.recent.Length;
                if (this.recentLen < this.recent.Length)
                {
                    this.recentLen++;
                }
            }

            return chosen;
        }
    }
}
