/*
 * Picks a star level for each unit of a formation so that the formation's priced value lands near
 * a target, and picks which formation to use. Price gives the cost of one unit at a star level,
 * and EnemyPrice scales it by 1.5 for the shop currency. ChooseCore takes the best all-three-star
 * total over every formation, runs PlanCore on each formation whose id is present and unused, and
 * keeps the best plan. PlanCore promotes units from the cheapest up and calls Promote for the
 * fourth and fifth star tiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsTeamfightTactics.Next {
    /// <summary>
    /// Result of planning: Stars holds one star level per entry of the planned cost array and Value
    /// their priced total. LevelIndex is the chosen formation's index, and it stays -1 when the
    /// plan comes straight from Plan or PlanShop.
    /// </summary>
    public sealed class CampaignPlan {
        public int[] Stars;
        public decimal Value;
        public int LevelIndex = -1;
    }

    public static class CampaignRules {
        /// <summary>
        /// True only for 1 through 999998; zero, negatives and 999999 or more are all rejected.
        /// </summary>
        public static bool FiniteBudget(int budget) {
            return budget > 0 && budget < 999999;
        }

        /// <summary>
        /// True from stage 4 on, and only in rounds 1, 3 and 5.
        /// </summary>
        public static bool Upgraded(int stage, int round) {
            return stage >= 4 && round >= 1 && round <= 6 && round % 2 == 1;
        }

        /// <summary>
        /// Stars are clamped to 1..5 and cost is raised to at least 1, so the price is cost times 3
        /// to the power of stars minus one: cost 2 at 3 stars gives 2 * 9 = 18, and 0 stars prices
        /// as 1 star.
        /// </summary>
        public static long Price(int cost, int stars) {
            int bounded = Math.Max(1, Math.Min(5, stars));
            long multiplier = 1;
            for (int i = 1; i < bounded; i++) multiplier *= 3;
            return Math.Max(1, (long)cost) * multiplier;
        }

        public static decimal EnemyPrice(int cost, int stars) {
            return Price(cost, stars) * 1.5m;
        }

        /// <summary>
        /// Highest formation total in shop currency with every unit at 3 stars; null or empty
        /// formations are skipped, and the result is 0 when none remain.
        /// </summary>
        public static decimal MaximumThreeEnemyValue(int[][] formations) {
            return (formations ?? Array.Empty<int[]>())
                .Where(formation => formation != null && formation.Length > 0)
                .Select(formation => formation.Sum(cost => EnemyPrice(cost, 3)))
                .DefaultIfEmpty(0m).Max();
        }

        /// <summary>
        /// Same in base price: formation {1, 2} totals 9 + 18 = 27.
        /// </summary>
        public static long MaximumThreeValue(int[][] formations) {
            return (formations ?? Array.Empty<int[]>())
                .Where(formation => formation != null && formation.Length > 0)
                .Select(formation => formation.Sum(cost => Price(cost, 3)))
                .DefaultIfEmpty(0L).Max();
        }

        public static CampaignPlan Plan(int[] costs, int target, bool upgraded, decimal maximumThreeValue) {
            return PlanCore(costs, target, upgraded, maximumThreeValue, false);
        }

        public static CampaignPlan PlanShop(int[] costs, int target, bool upgraded, decimal maximumThreeValue) {
            return PlanCore(costs, target, upgraded, maximumThreeValue, true);
        }

        private static CampaignPlan PlanCore(int[] costs, int target, bool upgraded, decimal maximumThreeValue, bool shopCurrency) {
            if (costs == null || costs.Length == 0) return null;
            int[] stars = Enumerable.Repeat(1, costs.Length).ToArray();
            // The currency is fixed once, so every later comparison uses the same price scale.
            Func<int, int, decimal> quote = (cost, star) =>
                shopCurrency ? EnemyPrice(cost, star) : Price(cost, star);
            decimal value = costs.Sum(cost => quote(cost, 1));

            // Promotion runs on upgraded rounds, or when nine times the target exceeds the best
            // three-star total; the cast to decimal keeps target * 9 from overflowing int.
            if (upgraded || (maximumThreeValue > 0 && (decimal)target * 9 > maximumThreeValue)) {
                // Indices are sorted by cost, with cost floored at 1 and ties broken by index, so
                // cheaper units are promoted first.
                int[] ordered = Enumerable.Range(0, costs.Length).OrderBy(i => Math.Max(1, costs[i])).ThenBy(i => i).ToArray();
                int first = ordered[0];
                // The cheapest unit always reaches 3 stars, even when that overshoots the target.
                value += quote(costs[first], 3) - quote(costs[first], 1);
                stars[first] = 3;
                foreach (int index in ordered.Skip(1)) {
                    decimal change = quote(costs[index], 3) - quote(costs[index], 1);
                    // Stops at the first unit that does not fit rather than skipping it: for costs
                    // {1, 2} and target 20, value starts at 3, unit 0 adds 2 to reach 5, and unit
                    // 1 would add 16 to reach 21 > 20, so stars end as {3, 1} with value 5.
                    if (value + change > target) break;
                    value += change;
                    stars[index] = 3;
                }
                // Tier 4 is tried only when every unit is at 3 stars and the target is above the
                // best three-star total, and, outside shop currency, also above 15000.
                if (target > maximumThreeValue && (shopCurrency || target > 15000) && stars.All(star => star == 3))
                    Promote(costs, ordered, stars, 4, target, quote, ref value);
                // Tier 5 needs every unit at 4 stars and a target above three times the best
                // three-star total in shop currency, or above 60000 otherwise.
                if ((shopCurrency ? target > maximumThreeValue * 3 : target > 60000) && stars.All(star => star == 4))
                    Promote(costs, ordered, stars, 5, target, quote, ref value);
            }
            return new CampaignPlan { Stars = stars, Value = value };
        }

        /// <summary>
        /// Raises units in cost order from tier - 1 to tier, adding each price difference to value
        /// by reference, and stops at the first unit that would push value past target; callers
        /// reach it only when all units are at tier - 1.
        /// </summary>
        private static void Promote(int[] costs, int[] ordered, int[] stars, int tier, int target, Func<int, int, decimal> quote, ref decimal value) {
            foreach (int index in ordered) {
                decimal change = quote(costs[index], tier) - quote(costs[index], tier - 1);
                if (value + change > target) break;
                value += change;
                stars[index] = tier;
            }
        }

        public static CampaignPlan Choose(string[] ids, int[][] formations, IEnumerable<string> usedIds, int target, bool upgraded) {
            return ChooseCore(ids, formations, usedIds, target, upgraded, false);
        }

        public static CampaignPlan ChooseShop(string[] ids, int[][] formations, IEnumerable<string> usedIds, int target, bool upgraded) {
            return ChooseCore(ids, formations, usedIds, target, upgraded, true);
        }

        private static CampaignPlan ChooseCore(string[] ids, int[][] formations, IEnumerable<string> usedIds, int target, bool upgraded, bool shopCurrency) {
            // Ids and formations are paired by index, so null arrays or mismatched lengths give
            // null.
            if (ids == null || formations == null || ids.Length != formations.Length) return null;
            // Used ids are matched by ordinal, case-sensitive comparison; a null usedIds means no
            // id is used.
            HashSet<string> unavailable = new HashSet<string>(usedIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            // The three-star ceiling is taken over all formations, used ones included, so every
            // candidate is planned against the same value.
            decimal maximumThreeValue = shopCurrency
                ? MaximumThreeEnemyValue(formations)
                : MaximumThreeValue(formations);
            CampaignPlan best = null;
            decimal bestDistance = decimal.MaxValue;
            for (int index = 0; index < ids.Length; index++) {
                if (string.IsNullOrEmpty(ids[index]) || unavailable.Contains(ids[index])) continue;
                CampaignPlan candidate = PlanCore(
                    formations[index], target, upgraded, maximumThreeValue, shopCurrency);
                if (candidate == null) continue;
                bool candidateSufficient = candidate.Value <= target;
                bool bestSufficient = best != null && best.Value <= target;
                decimal distance = Math.Abs(candidate.Value - target);
                // A plan at or under the target beats one over it; between two on the same side,
                // the one closer to the target wins, and the strict comparison keeps the earlier
                // index on ties.
                if (best == null || (candidateSufficient && !bestSufficient)
                    || (candidateSufficient == bestSufficient && distance < bestDistance)) {
                    best = candidate; best.LevelIndex = index; bestDistance = distance;
                }
            }
            // Null when no id is usable.
            return best;
        }
    }
}
