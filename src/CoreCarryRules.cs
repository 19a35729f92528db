/*
 * Resolves unit names and aliases to one canonical name per group, then answers rule queries on
 * that name: whether a unit is a recommended core carry and whether it counts as stationary
 * support. It also gives the allowed population range for a stage and spends a budget on star
 * levels, raising the carry slot first and then the other slots tier by tier, pricing each step as
 * the difference between two CampaignRules.EnemyPrice tiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    public static partial class CoreCarryRules
    {
        static readonly Dictionary<string, string> identities = BuildIdentities();

        static Dictionary<string, string> BuildIdentities()
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            // Each entry holds pipe-separated aliases whose first item is the canonical name;
            // every alias, the first included, maps to that name.
            var groups = new[]
            {
                "Mammoth|UNIT_TRIBAL_MAMMOTH", "Chieftain|UNIT_TRIBAL_CHIEFTAIN", "King|The King|UNIT_MEDIEVAL_KING|UNIT_MEDIEVAL_THEKING", "Tree Giant|UNIT_SECRET_TREEGIANT", "Cavalry|Cavalry Knight|UNIT_SECRET_CAVALRYONHORSE", "Scarecrow|UNIT_FARMER_SCARECROW", "Minotaur|UNIT_ANCIENT_MINOTAUR", "Zeus|UNIT_ANCIENT_ZEUS", "Artemis|UNIT_SECRET_ARTEMIS", "Ballista|UNIT_ANCIENT_BALLISTA", "Jarl|UNIT_VIKING_JARL", "Ullr|UNIT_SECRET_ULLR", "Ice Giant|UNIT_SECRET_ICEGIANT", "Huacha|Hwacha|UNIT_ASIA_HWACHA|UNIT_ASIA_HUACHA",
                "Shogun|UNIT_SECRET_SHOGUN", "Monkey King|UNIT_ASIA_MONKEY_KING", "Sensei|UNIT_SECRET_SENSEI", "Samurai Giant|UNIT_SECRET_SAMURAI_GIANT", "Da Vinci Tank|UNIT_RENAISSANCE_DAVINCITANK", "Blackbeard|UNIT_SECRET_BLACKBEARD", "Pirate Queen|UNIT_PIRATE_PIRATEQUEEN", "Reaper|UNIT_HALLOWEEN_REAPER", "Witch|UNIT_SECRET_WITCH_BROOM", "Necromancer|UNIT_SECRET_NECROMANCER", "Swordcaster|UNIT_HALLOWEEN_SWORDCASTER", "Banshee|UNIT_SECRET_BANSHEE", "Tank|UNIT_LEGACY_LEG_TANK", "Thor|UNIT_LEGACY_THOR", "Wizard|UNIT_LEGACY_LEG_WIZARD", "Super Boxer|UNIT_LEGACY_LEG_SUPERBOXER", "Chronomancer|UNIT_FANTASYGOOD_TIMENINJA", "Divine Arbiter|UNIT_FANTASYGOOD_SMITE_PRIEST", "Void Monarch|UNIT_FANTASYEVIL_DARKKING|UNIT_FANTASYEVIL_DARKKINGBOSSHUMAN", "Shadow Walker|UNIT_FANTASYEVIL_FANTASYASSASSIN", "Tempest Lich|UNIT_FANTASYEVIL_STORMPRIEST"
            };
            foreach (var group in groups)
            {
                var parts = group.Split('|');
                // The indexer assignment means an alias repeated in a later group silently takes
                // that group's canonical name instead of throwing.
                foreach (var alias in parts) map[Key(alias)] = parts[0];
            }
            return map;
        }

        public static bool Recommended(string entityName)
        {
            return identities.ContainsKey(Key(entityName));
        }

        public static bool UsesStationarySupport(string entityName)
        {
            string name;
            if (!identities.TryGetValue(Key(entityName), out name)) return false;
            // Compares canonical names, so any alias of a listed group qualifies, such as
            // UNIT_ASIA_HWACHA resolving to Huacha.
            return name == "Divine Arbiter" || name == "Tempest Lich" || name == "Ballista" || name == "Huacha" || name == "Tank";
        }

        public static CorePopulationRange PopulationMinMax(int stage)
        {
            // Stages below 1 count as 1, so stage 1 gives 1 to 4 and stage 10 gives 10 to 13,
            // while stage 12 gives 7 to 24; the long multiply caps Max at int.MaxValue.
            var clampedStage = Math.Max(1, stage);
            if (clampedStage > 10) return new CorePopulationRange { Min = 7, Max = (int)Math.Min(int.MaxValue, clampedStage * 2L) };
            return new CorePopulationRange { Min = clampedStage, Max = clampedStage + 3 };
        }

        public static CoreCarryPlan AllocateStars(int[] costs, int carryIndex, decimal budget, bool allowThree)
        {
            if (costs == null || costs.Length == 0 || carryIndex < 0 || carryIndex >= costs.Length || costs.Any(c => c <= 0)) return null;
            var plan = new CoreCarryPlan { Stars = Enumerable.Repeat(1, costs.Length).ToArray(), Value = costs.Sum(c => CampaignRules.EnemyPrice(c, 1)) };
            // Every slot starts at one star, and if even that total exceeds the budget there is no
            // plan.
            if (plan.Value > budget) return null;
            // Three stars are reachable only when allowed and at least five slots exist; otherwise
            // the cap is two.
            int maxTier = allowThree && costs.Length >= 5 ? 3 : 2;
            // Raise the carry first.
            for (int tier = 2; tier <= maxTier; tier++)
            {
                // When the carry cannot afford the next tier, the plan is returned at once, so no
                // budget goes to the other slots.
                if (!Promote(costs, carryIndex, tier, budget, plan)) return plan;
            }
            // Then spend what is left on the other slots, tier by tier.
            for (int tier = 2; tier <= maxTier; tier++)
            {
                for (int index = 0; index < costs.Length; index++)
                {
                    // Within each tier, slots are tried in index order, so lower indexes claim the
                    // budget first; a slot that misses tier 2 stays at one star and cannot take
                    // tier 3.
                    if (index != carryIndex) Promote(costs, index, tier, budget, plan);
                }
            }
            return plan;
        }

        static bool Promote(int[] costs, int index, int tier, decimal budget, CoreCarryPlan plan)
        {
            // A slot must sit exactly one tier below the target; the plan changes only when the
            // price difference between the two tiers still fits the budget.
            if (plan.Stars[index] != tier - 1) return false;
            var delta = CampaignRules.EnemyPrice(costs[index], tier) - CampaignRules.EnemyPrice(costs[index], tier - 1);
            if (plan.Value + delta > budget) return false;
            plan.Stars[index] = tier;
            plan.Value += delta;
            return true;
        }
    }
}
