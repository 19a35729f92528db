/*
 * Pure numeric campaign rules: loss damage, stage and round progression, price tiers, experience
 * and unit limits, shop weights, treasury rolls, and budget curves for choosing and sizing enemy
 * encounters. Most methods clamp their inputs, so out-of-range levels, stages and rounds map to
 * the nearest valid value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    public static class Rules
    {
        public static int LossDamage(int stage, bool cursed)
        {
            int[] early = { 0, 1, 3, 5, 7, 8, 10, 12, 14, 16 };
            // Stage 1 and below deal 0, stages 2 to 10 read the table by stage minus one (stage 5
            // gives 7), and later stages add 2 per stage from 16, capping at 30 from stage 17.
            // Cursed doubles it.
            int damage = stage <= 1 ? 0 : stage <= 10 ? early[stage - 1] : (int)Math.Min(30L, 16L + 2L * (stage - 10L));
            return cursed ? damage * 2 : damage;
        }

        // Level 11 starts at 0.1%. Additional levels add
        // 0.2 percentage points until the 92% cap.
        public static double WhiteChance(int level) { return level < 11 ? 0 : Math.Min(.92, .001 + .002 * (level - 11)); }
        /// <summary>
        /// Stage 1 has three rounds and other stages run to FinaleRules.LastRound, after which the
        /// next stage starts at round 1.
        /// </summary>
        public static int[] Advance(int stage, int round)
        { return round < (stage == 1 ? 3 : FinaleRules.LastRound) ? new[] { stage, round + 1 } : new[] { stage + 1, 1 }; }
        /// <summary>
        /// Neutral rounds are all of stage 1 plus the last round of each stage.
        /// </summary>
        public static bool IsNeutral(int stage, int round) { return stage == 1 || round == FinaleRules.LastRound; }
        public static bool NeedAugment(int stage, int round) { return stage >= 1 && stage <= 4 && round == 1; }
        public static bool NeedFreePick(int stage, int round) { return stage >= 2 && round == 4; }

        /// <summary>
        /// Maps native cost to a price tier by threshold, for example 4000 gives 5; 25000 and above
        /// gives 999.
        /// </summary>
        public static int Price(int nativeCost)
        {
            if (nativeCost >= 25000) return 999;
            if (nativeCost >= 12000) return 20;
            if (nativeCost >= 7000) return 10;
            if (nativeCost >= 5000) return 6;
            if (nativeCost >= 3000) return 5;
            if (nativeCost >= 1500) return 4;
            if (nativeCost >= 500) return 3;
            return nativeCost < 200 ? 1 : 2;
        }
        /// <summary>
        /// Level 1 needs 3, levels 2 to 9 read the table (level 5 needs 36), and from level 10 it
        /// is 120 plus 20 per level past 9 (level 12 needs 180). Level 40 and above needs nothing.
        /// </summary>
        public static int XpNeeded(int level)
        {
            int[] costs = { 3, 6, 10, 20, 36, 56, 80, 100, 120 };
            if (level >= 40) return 0;
            if (level > 1) return level <= costs.Length ? costs[level - 1] : 120 + (level - 9) * 20;
            return 3;
        }
        /// <summary>
        /// Adds non-negative xp and amount in a long and pays whole level costs. Example: level 1,
        /// xp 2, amount 8 gives 10, pays 3 (level 2, 7 left), then 6 (level 3, 1 left), returning
        /// [3, 1]. Reaching 40 discards leftover xp.
        /// </summary>
        public static int[] GrantXp(int level, int xp, int amount)
        {
            level = Math.Max(1, Math.Min(40, level));
            long total = Math.Max(0, (long)xp) + Math.Max(0, (long)amount);
            while (level < 40 && total >= XpNeeded(level)) { total -= XpNeeded(level); level++; }
            return new[] { level, level == 40 ? 0 : (int)total };
        }
        public static int UnitLimit(int level)
        {
            level = Math.Max(1, Math.Min(40, level));
            // Below level 10 the limit is level + 1; from 10 it is 12 plus 2 per level, so level 9
            // allows 10, level 10 allows 12 and level 40 allows 72.
            return level < 10 ? level + 1 : 12 + 2 * (level - 10);
        }
        public static int GoldAfterSpend(int gold, int cost, bool infinite)
        { return infinite ? gold : Math.Max(0, gold - Math.Max(0, cost)); }
        public static int RefreshExperience(bool wiseSpending, bool vault)
        { return wiseSpending && !vault ? 2 : 0; }
        public static int SalePrice(int cost, int stars)
        { return Math.Max(0, Math.Min(999, cost)) * ((int)Math.Pow(3, Math.Max(1, Math.Min(5, stars)) - 1)); }
        /// <summary>
        /// Base 10, plus seven rounds at each band's step for the stages passed in that band, plus
        /// round times the current step and a tenth of a non-negative roster value. Example: stage
        /// 6, round 2, roster 0 gives 10 + 63 + 49 + 14 = 136.
        /// </summary>
        public static int NormalCampaignBudgetTarget(int stage, int round, long rosterValue)
        {
            stage = Math.Max(2, stage);
            round = Math.Max(1, Math.Min(FinaleRules.LastRound, round));
            long target = 10;
            int[] from = { 2, 5, 8, 12, 20 };
            int[] to = { 5, 8, 12, 20, int.MaxValue };
            int[] step = { 3, 7, 12, 25, 50 };
            for (int i = 0; i < from.Length; i++)
                target += Math.Max(0L, Math.Min((long)stage, to[i]) - from[i]) * 7L * step[i];
            target += round * (long)NormalCampaignBudgetStep(stage);
            return (int)Math.Min(int.MaxValue, target + Math.Max(0L, rosterValue) / 10);
        }
        public static int NormalCampaignBudgetStep(int stage)
        {
            if (stage < 5) return 3;
            if (stage < 8) return 7;
            if (stage < 12) return 12;
            return stage < 20 ? 25 : 50;
        }

        /// <summary>
        /// Per-round budget increment by stage, from 250 at stage 2 and below up to 13500 after
        /// stage 68.
        /// </summary>
        public static int CampaignBudgetStep(int stage)
        {
            if (stage <= 2) return 250;
            if (stage == 3) return 750;
            if (stage == 4) return 1000;
            if (stage <= 15) return 1000;
            if (stage <= 20) return 2000;
            if (stage <= 30) return 4000;
            if (stage <= 40) return 6000;
            if (stage <= 50) return 8000;
            if (stage <= 60) return 10000;
            if (stage <= 68) return 13000;
            return 13500;
        }

        /// <summary>
        /// Sums seven rounds at each earlier stage's step, with stages from 69 on at 13500 each,
        /// then adds round times the current step. Example: stage 3, round 2 gives 7*250 + 2*750 =
        /// 3250. The result is capped at int.MaxValue.
        /// </summary>
        public static int CampaignBudgetTarget(int stage, int round)
        {
            stage = Math.Max(2, stage);
            round = Math.Max(1, Math.Min(FinaleRules.LastRound, round));
            long total = 0;
            for (int prior = 2; prior < Math.Min(stage, 69); prior++)
                total += 7L * CampaignBudgetStep(prior);
            if (stage > 69) total += (stage - 69L) * 7L * 13500L;
            total += round * (long)CampaignBudgetStep(stage);
            return (int)Math.Min(int.MaxValue, total);
        }

        /// <summary>
        /// Returns the first budget at or above the target, or the last index when all are below
        /// it, so the input must be sorted ascending.
        /// </summary>
        public static int CampaignBudgetIndex(int[] sortedBudgets, int target)
        {
            if (sortedBudgets == null || sortedBudgets.Length == 0) return -1;
            for (int i = 0; i < sortedBudgets.Length; i++)
                if (sortedBudgets[i] >= target) return i;
            return sortedBudgets.Length - 1;
        }

        public static string RollTreasury(double roll0to1)
        {
            string[] names = { "gold99", "fiveGear", "fiveBonus", "twoStar56",
                "threeStar56", "highCost", "twoStarHigh", "white", "augment", "completed",
                "radiant", "emblem" };
            double[] chance = { .001, .01, .07, .08, .001, .02, .0008, .00001, .0005, .15, .05, .05 };
            double cumulative = 0;
            // Negative rolls clamp to 0, which lands on gold99.
            double roll = Math.Max(0, roll0to1);
            // Walks cumulative chances: below .001 gives gold99, below .011 gives fiveGear, and so
            // on. The chances sum to about .4333, so higher rolls give normal.
            for (int i = 0; i < chance.Length; i++)
            {
                cumulative += chance[i];
                if (roll < cumulative) return names[i];
            }
            return "normal";
        }

        public static string NoviceReward(double roll0to1)
        { return roll0to1 < .3 ? "gear" : roll0to1 < .9 ? "cards" : "cost3"; }
        /// <summary>
        /// Picks a row by level clamped to 1..10, so levels past 10 reuse the last row. It returns
        /// eight tier weights plus the white chance in the ninth slot.
        /// </summary>
        public static double[] ShopWeights(int level)
        {
            double[][] table =
            {
                new[] { 1, 0, 0, 0, 0, 0, 0, 0.0 },
                new[] { .8, .2, 0, 0, 0, 0, 0, 0.0 },
                new[] { .65, .30, .05, 0, 0, 0, 0, 0.0 },
                new[] { .50, .30, .18, .02, 0, 0, 0, 0.0 },
                new[] { .35, .35, .25, .04, .01, 0, 0, 0.0 },
                new[] { .25, .30, .30, .10, .04, .01, 0, 0.0 },
                new[] { .19, .24, .30, .17, .07, .02, .01, 0.0 },
                new[] { .14, .19, .25, .22, .12, .05, .02, .01 },
                new[] { .09, .14, .22, .25, .17, .08, .04, .01 },
                new[] { .05, .09, .16, .24, .22, .14, .07, .03 }
            };
            double[] weights = new double[9];
            double[] row = table[Math.Max(0, Math.Min(9, level - 1))];
            double white = WhiteChance(level);
            // Equal 1% floors preserve the existing white fraction while
            // making every displayed shop-order probability positive.
            double floor = .01;
            int active = 0;
            double activeWeight = 0;
            double baseRemaining;
            for (int i = 0; i < 8; i++)
            {
                if (row[i] <= 0) continue;
                active++;
                activeWeight += row[i] - floor;
            }
            // What remains after the white chance and the 1% floors is shared in proportion to
            // each tier's weight above its floor. At level 2, with white 0, .98 splits .79 to .19
            // and returns .8 and .2 unchanged.
            baseRemaining = Math.Max(0, 1 - white - active * floor);
            for (int i = 0; i < 8; i++)
                weights[i] = row[i] > 0
                    ? floor + baseRemaining * (row[i] - floor) / activeWeight
                    : 0;
            weights[8] = white;
            return weights;
        }

        public static double EnemyThreeStarFraction(int stage)
        { return Math.Max(0, Math.Min(1, (stage - 5.0) / 8.0)); }

        // Prefer the nearest target, but choose among equal distances by the
        // deterministic curve order.
        public static int CampaignEncounterIndex(
            string[] ids, int[] budgets, IEnumerable<string> usedIds, int target)
        {
            // Returns -1 for mismatched or null arrays, and also when every id is empty or used.
            if (ids == null || budgets == null || ids.Length != budgets.Length) return -1;
            HashSet<string> used = new HashSet<string>(usedIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            int best = -1;
            long bestDistance = long.MaxValue;
            for (int i = 0; i < ids.Length; i++)
            {
                if (string.IsNullOrEmpty(ids[i]) || used.Contains(ids[i])) continue;
                long distance = Math.Abs((long)budgets[i] - target);
                // Strict less-than keeps the earliest index among equal distances.
                if (distance < bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }
            return best;
        }

        // The strongest unit band ascends across seven rounds. Later stages
        // raise the ceiling from one three-star unit to near-complete three-star.
        public static int EnemyThreeStarCount(int stage, int round, int count)
        {
            if (stage < 5 || count <= 0) return 0;
            // Progress counts rounds since stage 5, round 1, capped at 56. Example: count 9 at
            // stage 6, round 3 gives progress 9 and 1 + 8*9/56 = 2.
            long progress = Math.Max(0L, (stage - 5L) * 7 + Math.Max(1, Math.Min(FinaleRules.LastRound, round)) - 1);
            return 1 + (int)((count - 1L) * Math.Min(56L, progress) / 56L);
        }

        /// <summary>
        /// Always keeps the cheapest unit, then tries the rest from most to least expensive,
        /// keeping each only if the army's value stays within the target. Pieces are capped at
        /// stage + 2, up to 30, and indices are returned in ascending order.
        /// </summary>
        public static int[] CampaignArmyIndices(int[] costs, int target, int stage, int round)
        {
            if (costs == null || costs.Length == 0) return new int[0];
            int[] ascending = Enumerable.Range(0, costs.Length)
                .OrderBy(i => Math.Max(1, costs[i])).ThenBy(i => i).ToArray();
            List<int> indices = new List<int> { ascending[0] };
            int maximumPieces = (int)Math.Min(30L, Math.Max(1L, stage + 2L));
            foreach (int candidate in ascending.Skip(1).Reverse())
            {
                if (indices.Count >= maximumPieces) break;
                indices.Add(candidate);
                int[] chosen = indices.Select(i => Math.Max(1, costs[i])).OrderBy(v => v).ToArray();
                int scaledUnits = EnemyThreeStarCount(stage, round, chosen.Length);
                double value = 0;
                // Costs are sorted ascending, so the cheapest EnemyThreeStarCount units count at
                // 3.5 times their cost; costs below 1 count as 1.
                for (int j = 0; j < chosen.Length; j++) value += chosen[j] * (j < scaledUnits ? 3.5 : 1);
                if (value > Math.Max(1, target)) indices.RemoveAt(indices.Count - 1);
            }
            return indices.OrderBy(i => i).ToArray();
        }
    }
}
