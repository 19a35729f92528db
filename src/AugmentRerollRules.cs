/*
 * Counts augment rerolls per offer slot, with each slot allowing at most two.
 */
using System;
using System.Collections.Generic;

namespace TabsTeamfightTactics.Next
{
    public static class AugmentRerollRules
    {
        public static int Remaining(int used)
        {
            // Used is clamped into 0..2 first, so 3 used gives 0 left and -1 gives 2 left.
            return 2 - Math.Max(0, Math.Min(2, used));
        }

        public static List<int> Restore(IList<int> counts, IList<bool> legacy, int slots)
        {
            var result = new List<int>();
            for (int i = 0; i < slots; i++)
                result.Add(counts != null && i < counts.Count ? Math.Max(0, Math.Min(2, counts[i])) :
                    legacy != null && i < legacy.Count && legacy[i] ? 1 : 0);
            return result;
        }
    }
}
