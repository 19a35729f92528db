/*
 * Builds enemy encounters from a faction's native units under a price budget, and tracks when each
 * source may be used again. Choose asks IsAvailable and then Plan for every source and keeps the
 * strongest plan. AddClassSupports can extend a plan with units that share its classes. Record
 * writes the stage and custom flag that IsAvailable later reads, so both must be given the same
 * two dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    public static class FactionEncounterRules
    {
        /// <summary>
        /// Adds one unit per pass, up to 20 units in total, picking the candidate that shares the
        /// most classes with units already present. A class whose count would land exactly on a
        /// threshold adds 100 to the score. Example: with counts {A: 2} and thresholds {A: [3]}, a
        /// class-A candidate scores 2 + 100 = 102. A candidate scoring zero is never picked, and
        /// each pick must keep Value within target.
        /// </summary>
        public static void AddClassSupports(
            FactionEncounterPlan plan,
            string[] candidateIds,
            IDictionary<string, string[]> classes,
            IDictionary<string, int[]> thresholds,
            IDictionary<string, int> costs,
            int target,
            Func<string[], bool> allowed = null)
        {
            if (plan == null || plan.UnitIds.Length == 0) return;
            var units = plan.UnitIds.ToList();
            // Every added unit gets the first unit's star level, and Stars is rebuilt from that
            // level at the end.
            int stars = plan.Stars[0];
            var composed = new HashSet<string>(units, StringComparer.Ordinal);
            while (units.Count < 20)
            {
                var counts = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var id in composed)
                    if (classes.TryGetValue(id, out var own))
                        foreach (var cls in own) counts[cls] = counts.TryGetValue(cls, out var count) ? count + 1 : 1;
                string best = null;
                int bestScore = 0;
                foreach (var candidate in candidateIds ?? Array.Empty<string>())
                {
                    // Skips units already present, units with no cost or class list, and units
                    // whose price would push Value past target.
                    if (composed.Contains(candidate) || !costs.ContainsKey(candidate)
                        || plan.Value + CampaignRules.EnemyPrice(costs[candidate], stars) > target
                        || !classes.TryGetValue(candidate, out var own)) continue;
                    int score = 0;
                    foreach (var cls in own)
                    {
                        if (!counts.TryGetValue(cls, out var count) || count == 0) continue;
                        score += count;
                        if (thresholds.TryGetValue(cls, out var classThresholds)
                            && classThresholds.Any(n => n == count + 1)) score += 100;
                    }
                    // A tie on a nonzero score goes to the cheaper unit and then to the ordinally
                    // smaller id, so candidate order does not change the pick. The allowed
                    // predicate sees the current units plus this candidate and can veto it.
                    if ((score > bestScore
                        || score == bestScore
                        && score > 0
                        && (best == null
                            || costs[candidate] < costs[best]
                            || costs[candidate] == costs[best]
                            && string.CompareOrdinal(candidate, best) < 0))
                        && (allowed == null || allowed(units.Concat(new[] { candidate }).ToArray())))
                    { best = candidate; bestScore = score; }
                }
                if (best == null) break;
                units.Add(best);
                composed.Add(best);
                plan.Value += CampaignRules.EnemyPrice(costs[best], stars);
            }
            plan.UnitIds = units.ToArray();
            plan.Stars = Enumerable.Repeat(stars, units.Count).ToArray();
        }

        public static bool AllowsNative(int stage, int[] stars)
        {
            if (stars == null || stars.Length == 0) return false;
            return stage < 5 || stars.All(s => s == 4) || stars.All(s => s == 5);
        }

        /// <summary>
        /// From stage 5 on, this is true whenever AllowsNative is false. At any stage it is also
        /// true when more than half the units are 3-star. Example: [3, 3, 1] gives 2 * 2 = 4 &gt;
        /// 3, so it is true.
        /// </summary>
        public static bool ShouldReplace(int stage, int[] stars)
        {
            if (stars == null || stars.Length == 0) return false;
            return !(stage < 5 || AllowsNative(stage, stars))
                || stars.Count(s => s == 3) * 2 > stars.Length;
        }

        /// <summary>
        /// A source with no record is available, and one recorded at this same stage is not.
        /// Otherwise it needs a gap of at least two stages. The exception is a custom use at stage
        /// 5 right after a non-custom use at an earlier stage. Example: a last use at stage 3
        /// blocks stage 4.
        /// </summary>
        public static bool IsAvailable(
            string sourceId,
            int stage,
            bool custom,
            IDictionary<string, int> lastStages,
            IDictionary<string, bool> lastCustom)
        {
            if (string.IsNullOrEmpty(sourceId)) return false;
            if (lastStages == null || !lastStages.TryGetValue(sourceId, out var last)) return true;
            if (last == stage) return false;
            if (custom && stage == 5 && last < 5 && lastCustom != null
                && lastCustom.TryGetValue(sourceId, out var lastWasCustom) && !lastWasCustom) return true;
            return (long)stage - last >= 2;
        }

        public static void Record(
            string sourceId,
            int stage,
            bool custom,
            IDictionary<string, int> lastStages,
            IDictionary<string, bool> lastCustom)
        {
            if (string.IsNullOrEmpty(sourceId)) return;
            if (lastStages != null) lastStages[sourceId] = stage;
            if (lastCustom != null) lastCustom[sourceId] = custom;
        }

        /// <summary>
        /// Orders the distinct, priced members cheapest first. It then takes the largest threshold
        /// whose cheapest prefix fits within target, scanning thresholds upward and stopping at the
        /// first one that goes over. Default thresholds are odd counts from 3: six members give (6
        /// - 1) / 2 = 2 values, 3 and 5.
        /// </summary>
        public static FactionEncounterPlan Plan(
            string[] sourceUnitIds,
            string[] nativeFactionIds,
            IDictionary<string, int> costs,
            int target,
            int[] thresholds = null,
            int preferredStars = 3)
        {
            if (costs == null || target <= 0) return null;
            var members = (nativeFactionIds ?? Array.Empty<string>())
                .Where(id => !string.IsNullOrEmpty(id) && costs.ContainsKey(id))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(id => Math.Max(1, costs[id]))
                .ThenBy(id => id, StringComparer.Ordinal)
                .ToArray();
            if (members.Length == 0) return null;
            int stars = Math.Max(1, Math.Min(5, preferredStars));
            int[] thresholdCandidates = thresholds ?? Enumerable.Range(0, Math.Max(0, (members.Length - 1) / 2))
                .Select(i => 3 + i * 2).ToArray();
            thresholdCandidates = thresholdCandidates
                .Where(n => n > 0 && n <= members.Length)
                .Distinct()
                .OrderBy(n => n)
                .ToArray();
            if (thresholdCandidates.Length == 0) return null;

            int chosenCount = 0;
            decimal chosenValue = 0m;
            foreach (int count in thresholdCandidates)
            {
                decimal value = members.Take(count).Sum(id => CampaignRules.EnemyPrice(costs[id], stars));
                if (value > target) break;
                chosenCount = count;
                chosenValue = value;
            }
            if (chosenCount == 0) return null;

            var units = members.Take(chosenCount).ToList();
            var membership = new HashSet<string>(units, StringComparer.Ordinal);
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var id in sourceUnitIds ?? Array.Empty<string>())
                if (id != null && membership.Contains(id)) counts[id] = counts.TryGetValue(id, out var count) ? count + 1 : 1;
            // Extra copies go to the cheapest members first while the budget allows, up to one
            // less than the member's count in the source list. OrderBy buffers units when
            // enumeration starts, so copies added here are not visited again.
            foreach (var id in units.OrderBy(id => costs[id]).ThenBy(id => id, StringComparer.Ordinal))
            {
                int copies = counts.TryGetValue(id, out var count) ? count : 0;
                decimal unitValue = CampaignRules.EnemyPrice(costs[id], stars);
                for (int copy = 1; copy < copies && chosenValue + unitValue <= target; copy++)
                {
                    units.Add(id);
                    chosenValue += unitValue;
                }
            }
            return new FactionEncounterPlan
            {
                UnitIds = units.ToArray(),
                Stars = Enumerable.Repeat(stars, units.Count).ToArray(),
                Value = chosenValue,
                UniqueMembers = chosenCount,
                Threshold = chosenCount
            };
        }

        /// <summary>
        /// The three arrays are parallel. A later plan replaces the current one only with a higher
        /// threshold, or an equal threshold and a strictly higher value, so the earliest source
        /// wins a full tie. Nothing is recorded here.
        /// </summary>
        public static FactionEncounterPlan Choose(
            string[] sourceIds,
            string[][] sourceUnitIds,
            string[][] nativeFactionIds,
            IDictionary<string, int> costs,
            int target,
            int stage,
            IDictionary<string, int> lastStages,
            IDictionary<string, bool> lastCustom,
            int[] thresholds = null)
        {
            if (sourceIds == null || sourceUnitIds == null || nativeFactionIds == null
                || sourceIds.Length != sourceUnitIds.Length || sourceIds.Length != nativeFactionIds.Length)
                return null;
            FactionEncounterPlan chosen = null;
            for (int i = 0; i < sourceIds.Length; i++)
            {
                if (!IsAvailable(sourceIds[i], stage, true, lastStages, lastCustom)) continue;
                var plan = Plan(sourceUnitIds[i], nativeFactionIds[i], costs, target, thresholds);
                if (plan == null || chosen != null
                    && (plan.Threshold < chosen.Threshold
                        || plan.Threshold == chosen.Threshold && plan.Value <= chosen.Value)) continue;
                chosen = plan;
                chosen.LevelIndex = i;
            }
            return chosen;
        }
    }
}
