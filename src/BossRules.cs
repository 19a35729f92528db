/*
 * Plans a boss lineup from native unit costs and a budget. Each usable unit is priced at each
 * allowed star level, and only the affordable options are kept. The chosen option then fills up to
 * five identical slots. Options whose lineup reaches at least four fifths of the budget are
 * favoured, narrowed to preferred indices when any of them qualify, and among those the fewest
 * units wins. Otherwise the highest-value lineup is taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    public sealed class BossSlot
    {
        public int Index;
        public int Stars;
        public decimal Value;
    }

    public static class BossRules
    {
        public const int MaximumUnits = 5;

        public static int Budget(int stage)
        {
            return Rules.CampaignBudgetTarget(stage, FinaleRules.LastRound);
        }

        public static decimal Value(int nativeCost, int stars)
        {
            return CampaignRules.EnemyPrice(nativeCost, stars);
        }

        public static BossSlot[] Plan(int[] costs, int budget)
        {
            return Plan(costs, budget, null);
        }

        public static BossSlot[] Plan(int[] costs, int budget, bool[] preferred)
        {
            if (costs == null || budget <= 0)
                return Array.Empty<BossSlot>();
            var candidates = new List<BossSlot>();
            // The star levels tried grow with the budget: up to 5 above 60000, up to 4 above
            // 15000, and 3 otherwise.
            int levels = budget > 60000 ? 5 : budget > 15000 ? 4 : 3;
            // Costs of zero or below, or of 999999 and above, are skipped as unusable.
            for (int index = 0; index < costs.Length; ++index)
                if (costs[index] > 0 && costs[index] < 999999)
                    for (int stars = 1; stars <= levels; ++stars)
                    {
                        decimal value = Value(costs[index], stars);
                        if (value <= budget)
                            candidates.Add(new BossSlot { Index = index, Stars = stars, Value = value });
                    }
            // When nothing is affordable, the plan falls back to one 1-star slot of the cheapest
            // usable unit, or is empty if there is none.
            if (candidates.Count == 0)
            {
                int index = Enumerable.Range(0, costs.Length).Where(
                    i => costs[i] > 0 && costs[i] < 999999).OrderBy(i => costs[i]).DefaultIfEmpty(-1).First();
                return index < 0 ? Array.Empty<BossSlot>() : new[] { new BossSlot { Index = index, Stars = 1, Value = Value(costs[index], 1) } };
            }
            // Gives how many copies of an option fit the budget, capped at five; for example,
            // budget 1000 and value 300 give 3.
            Func<BossSlot, int> count = candidate => (int)Math.Min(MaximumUnits, budget / candidate.Value);
            // Keeps options whose lineup reaches 80% of the budget: with budget 1000, value 300
            // gives 900 and passes, while value 150 gives 5 copies worth 750 and fails.
            var full = candidates.Where(candidate => count(candidate) * candidate.Value * MaximumUnits >= (long)budget * 4).ToList();
            var chosen = full.Where(candidate =>
                preferred == null || candidate.Index < preferred.Length && preferred[candidate.Index]).ToList();
            var pool = chosen.Count > 0 ? chosen : full;
            // Ties break by higher total value, then higher native cost, then lower index.
            var selected = pool.Count > 0
                ? pool.OrderBy(count).ThenByDescending(candidate => count(candidate) * candidate.Value)
                    .ThenByDescending(candidate => costs[candidate.Index]).ThenBy(candidate => candidate.Index).First()
                : candidates.OrderByDescending(candidate => count(candidate) * candidate.Value).ThenBy(count)
                    .ThenByDescending(candidate => costs[candidate.Index]).ThenBy(candidate => candidate.Index).First();
            return Enumerable.Range(0, count(selected)).Select(_ => new BossSlot
            { Index = selected.Index, Stars = selected.Stars, Value = selected.Value }).ToArray();
        }
    }
}
