/*
 * Defines the boss finale, whose four special encounters fall on round 7 of the first boss stage
 * and the three stages after it. Army returns a fixed roster for each of them. The first boss
 * stage is process-wide static state: it starts at 2 and stays there until ConfigureEstimate
 * replaces it with EstimateStage's result. Every overload without a finaleStage argument reads it,
 * and so does FreeModeOptions.
 */
using System;
using System.Collections.Generic;

namespace TabsTeamfightTactics.Next
{
    public sealed class FinaleUnit
    {
        public string Blueprint;
        public int Stars = 1;
    }

    public static class FinaleRules
    {
        public const int LastRound = 7;
        public static int EstimatedLastStage => FinalStage(EstimatedFirstBossStage);
        public static int LastStage => EstimatedLastStage;
        public static int EstimatedFirstBossStage { get; private set; } = 2;

        public static int FinalStage(int firstBossStage)
        {
            // A non-positive input gives 0, which the methods below treat as no finale. The sum is
            // computed in long and capped at int.MaxValue.
            return firstBossStage <= 0 ? 0 : (int)Math.Min(int.MaxValue, (long)firstBossStage + 3);
        }

        public static FinaleUnit[] SixTankArmy()
        {
            var result = new List<FinaleUnit>();
            Add(result, "UNIT_LEGACY_LEG_TANK", 6, 5);
            return result.ToArray();
        }

        public static long ThresholdShopValue(Func<string, int> shopCost)
        {
            // The multiplication happens before the integer division, so an odd product rounds
            // down, and a shop cost below 1 counts as 1. Example: cost 2 gives 486 * 2 * 3 / 2 =
            // 1458.
            return 486L * Math.Max(1, shopCost("UNIT_LEGACY_LEG_TANK")) * 3 / 2;
        }

        /// <summary>
        /// Binary-searches [2, int.MaxValue - 3] for the lowest stage whose round-7 budget target
        /// reaches threshold, treating that target as non-decreasing in stage. If no earlier round
        /// of that stage reaches it, the next stage is returned instead. The result is never below
        /// 5.
        /// </summary>
        public static int EstimateStage(long threshold, long ownedValue = 0)
        {
            if (threshold > int.MaxValue) return int.MaxValue - 3;
            const int first = 2, last = int.MaxValue - 3;
            int low = first, high = last;
            while (low < high)
            {
                int middle = low + ((high - low) / 2);
                if (Rules.NormalCampaignBudgetTarget(middle, LastRound, ownedValue) >= threshold)
                    high = middle;
                else
                    low = middle + 1;
            }
            int round = 1;
            while (round < LastRound && Rules.NormalCampaignBudgetTarget(low, round, ownedValue) < threshold) round++;
            return Math.Max(5, round < LastRound ? low : Math.Min(last, low + 1));
        }

        public static void ConfigureEstimate(long threshold)
        {
            EstimatedFirstBossStage = EstimateStage(threshold);
        }

        /// <summary>
        /// A positive selectedStage is returned unchanged. Otherwise only a won six-tank fight at
        /// stage 2 or later selects a stage: the same stage, or the next one after the last round,
        /// clamped to [5, int.MaxValue - 3]. Example: stage 3, round 7 gives 4, which is raised to
        /// 5.
        /// </summary>
        public static int SelectStageAfterWin(int stage, int round, bool won, bool isSixTank, int selectedStage)
        {
            if (selectedStage > 0) return selectedStage;
            if (!won || !isSixTank || stage < 2) return 0;
            return (int)Math.Max(5L, Math.Min(int.MaxValue - 3L, stage + (round >= LastRound ? 1L : 0L)));
        }

        public static int SelectStage(int stage, int round, int normalBudget, long threshold, int selectedStage)
        {
            return SelectStageAfterWin(stage, round, normalBudget >= threshold, true, selectedStage);
        }

        public static int MaximumRound(int stage)
        {
            return MaximumRound(stage, EstimatedFirstBossStage);
        }

        public static int MaximumRound(int stage, int finaleStage)
        {
            // Stage 1 has three rounds and later stages have seven. Stages below 1 or past
            // FinalStage have none. Example: finaleStage 5 makes 8 the final stage, so stage 9
            // gives 0.
            return stage < 1 || finaleStage > 0 && stage > FinalStage(finaleStage) ? 0
                : stage == 1 ? 3 : LastRound;
        }

        public static bool IsValidEncounter(int stage, int round)
        {
            return IsValidEncounter(stage, round, EstimatedFirstBossStage);
        }

        public static bool IsValidEncounter(int stage, int round, int finaleStage)
        {
            return round >= 1 && round <= MaximumRound(stage, finaleStage);
        }

        public static int Index(int stage, int round)
        {
            return Index(stage, round, EstimatedFirstBossStage);
        }

        public static int Index(int stage, int round, int finaleStage)
        {
            // Maps round 7 of stages finaleStage through finaleStage + 3 to 0 through 3, and
            // everything else to -1. The addition is done in long to avoid overflow.
            return finaleStage > 0 && round == LastRound && stage >= finaleStage && stage <= finaleStage + 3L
                ? stage - finaleStage : -1;
        }

        public static bool IsSpecial(int stage, int round)
        {
            return IsSpecial(stage, round, EstimatedFirstBossStage);
        }

        public static bool IsSpecial(int stage, int round, int finaleStage)
        {
            return Index(stage, round, finaleStage) >= 0;
        }

        public static bool ShouldComplete(int stage, int round, bool won)
        {
            return ShouldComplete(stage, round, won, EstimatedFirstBossStage);
        }

        public static bool ShouldComplete(int stage, int round, bool won, int finaleStage)
        {
            // Only a win in the last special encounter, index 3, completes the finale.
            return won && Index(stage, round, finaleStage) == 3;
        }

        public static FinaleUnit[] Army(int stage, int round)
        {
            return Army(stage, round, EstimatedFirstBossStage);
        }

        public static FinaleUnit[] Army(int stage, int round, int finaleStage)
        {
            var result = new List<FinaleUnit>();
            switch (Index(stage, round, finaleStage))
            {
                case 0:
                    Add(result, "UNIT_LEGACY_LEG_SUPERBOXER", 5, 5);
                    Add(result, "UNIT_FANTASYEVIL_FANTASYASSASSIN", 10, 5);
                    Add(result, "UNIT_LEGACY_LEG_TANK", 3, 5);
                    Add(result, "UNIT_SECRET_CHEERLEADER", 6, 5);
                    Add(result, "UNIT_FANTASYEVIL_DARKKING", 2, 5);
                    Add(result, "UNIT_FANTASYGOOD_TIMENINJA", 3, 5);
                    break;
                case 1:
                    Add(result, "UNIT_LEGACY_LEG_SUPERPEASANT", 1);
                    break;
                case 2:
                    Add(result, "UNIT_LEGACY_LEG_DARKP", 1);
                    break;
                case 3:
                    Add(result, "UNIT_LEGACY_LEG_SUPERPEASANT", 1);
                    Add(result, "UNIT_LEGACY_LEG_DARKP", 1);
                    break;
            }
            return result.ToArray();
        }

        private static void Add(List<FinaleUnit> result, string blueprint, int count, int stars = 1)
        {
            for (int i = 0; i < count; i++) result.Add(new FinaleUnit { Blueprint = blueprint, Stars = stars });
        }
    }
}
