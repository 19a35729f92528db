/*
 * Lowers the shop weights of slots that hold two two-star copies and hands the removed weight to
 * other slots. Weights subtracts each slot's Penalty, then moves every removed amount onto
 * unpenalized slots, narrowed to preferred ones when any exist and then to the least owned.
 */
using System;
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    public static class ShopCompletionRules
    {
        public static double Penalty(int twoStars, int singles)
        {
            if (twoStars != 2) return 0;
            // Only twoStars of exactly 2 is penalized; singles 0, 1 and 2 give 0.9, 0.95 and 0.99,
            // three or more give 0, and negative singles count as 0.
            switch (3 - Math.Max(0, singles)) { case 3: return 0.9; case 2: return 0.95; case 1: return 0.99; default: return 0; }
        }

        public static double[] Weights(double[] original, int[] twoStars, int[] singles, long[] owned, Func<int,int,bool> preferred)
        {
            int count = original.Length;
            var redistributed = (double[])original.Clone();
            var penalized = new bool[count];
            var pool = new double[count];
            for (int i = 0; i < count; i++)
            {
                double penalty = Penalty(twoStars[i], singles[i]);
                penalized[i] = penalty > 0;
                redistributed[i] = Math.Max(0, original[i] - penalty);
                // The pool holds what was actually removed, so a slot weighted 0.5 with penalty
                // 0.9 drops to 0 and pools 0.5.
                pool[i] = original[i] - redistributed[i];
            }
            if (pool.Sum() <= 0) return redistributed;
            var eligible = Enumerable.Range(0, count).Where(i => !penalized[i]).ToArray();
            if (eligible.Length == 0) return redistributed;
            for (int source = 0; source < count; source++)
            {
                if (pool[source] <= 0) continue;
                int[] candidates = eligible;
                int[] preferredEligible = candidates.Where(i => preferred(source, i)).ToArray();
                if (preferredEligible.Length > 0) candidates = preferredEligible;
                long least = candidates.Min(i => owned[i]);
                int[] targets = candidates.Where(i => owned[i] == least).ToArray();
                double totalWeight = targets.Sum(i => original[i]);
                // Split in proportion to original weights, or evenly when all are zero; pool 0.9
                // over two targets weighted 0.5 adds 0.45 to each.
                foreach (int target in targets)
                    redistributed[target] += pool[source] * (totalWeight > 0 ? original[target] / totalWeight : 1.0 / targets.Length);
            }
            return redistributed;
        }
    }
}
