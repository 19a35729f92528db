/*
 * Holds the view data a HUD draws, and builds enemy armies around a chosen carry unit within a
 * price budget. Below stage 30, Build filters the pool and greedily adds primary-faction units,
 * then support units up to a size cap. It then has CoreCarryRules.AllocateStars spread stars over
 * the budget. From stage 30, BuildLate prices primary units at five stars and upgrades the rest
 * itself. Best picks each next unit by Score with fixed tie-breaks, and each pick passes the
 * candidate id list through the optional allowed callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// One display slot, reused for offers, gear, owned units, traits, augments and sale lists in
    /// HudModel; every field is public and mutable, and only stars, colors, lists, ActivationCount
    /// and the two true flags have defaults.
    /// </summary>
    public class SlotView
    {
        public string Id;
        public string Name;
        public string Subtitle;
        public string Description;
        public string Category;
        public int Count;
        public int Stars = 1;
        public int Price;
        public Color Color = Color.white;
        public Sprite Icon;
        public Sprite FactionIcon;
        public string FactionName;
        public Color FactionColor = Color.gray;
        public List<FactionBadgeView> FactionBadges = new List<FactionBadgeView>();
        public List<TraitMemberView> Members = new List<TraitMemberView>();
        public int ActivationCount = 3;
        public bool TraitConditionMet = true;
        public bool UnitCard;
        public bool ItemCard;
        public bool Purchased;
        public bool Radiant;
        public bool Maxed;
        public bool Enabled = true;
        public bool GearComponent;
        public Sprite RecipeA;
        public Sprite RecipeB;
        public Sprite ResultIcon;
        public string GearDefId;
    }

    /// <summary>
    /// HUD state: mode flags, preformatted text lines, health and XP-cost figures, and one SlotView
    /// list per panel; the lists start empty rather than null.
    /// </summary>
    public class HudModel
    {
        public bool Visible;
        public bool InBattle;
        public bool Fighting;
        public bool Vault;
        public bool Menu;
        public bool HasRun;
        public bool Selling;
        public bool FreeSetup;
        public bool Completed;
        public string Header;
        public string Economy;
        public string Odds;
        public string Status;
        public string ContinueLabel;
        public string LevelInfo;
        public string PopulationInfo;
        public string GoldText;
        public string RoundText;
        public int Health;
        public int MaxHealth = 100;
        public int FreeRolls;
        public int XpCost = 4;
        public bool XpUsesHealth;
        public bool CanBuyXp;
        public Sprite CoinIcon;
        public bool Locked;
        public float VaultSeconds;
        public string ChoiceTitle;
        public List<SlotView> Offers = new List<SlotView>();
        public List<SlotView> Gear = new List<SlotView>();
        public List<SlotView> Owned = new List<SlotView>();
        public List<SlotView> Traits = new List<SlotView>();
        public List<SlotView> Augments = new List<SlotView>();
        public List<SlotView> SaleFactions = new List<SlotView>();
        public List<SlotView> SaleCards = new List<SlotView>();
        public List<ChoiceView> Choices = new List<ChoiceView>();
    }

    public sealed class CoreArmyMember
    {
        public string Id;
        public string[] Factions = Array.Empty<string>();
        public string[] Classes = Array.Empty<string>();
        public int Cost;
        public int Role;
        public bool Cheer;
        public bool StayFlag;
        public bool Stationary;
        /// <summary>
        /// Checks Factions only, not Classes, with case-sensitive string equality; the empty
        /// default array makes it false rather than throwing.
        /// </summary>
        public bool Has(string faction)
        {
            return Array.IndexOf(Factions, faction) >= 0;
        }
    }

    /// <summary>
    /// Ids and Stars are parallel by index in roster order with the carry first; Value is the total
    /// price charged.
    /// </summary>
    public sealed class CoreArmyPlan
    {
        public string[] Ids;
        public int[] Stars;
        public decimal Value;
    }

    public static class CoreArmyRules
    {
        /// <summary>
        /// Returns null when the carry id is not in the pool, primaryCount is outside 1..range.Max,
        /// or no star requirement gives a valid roster. If the carry is legacy, every other legacy
        /// unit is dropped, and units with Cost 0 or less are never picked.
        /// </summary>
        public static CoreArmyPlan Build(CoreArmyMember[] pool, string carryId, string primary, int primaryCount, int stage, int budget,
            IDictionary<string, int[]> classThresholds, Func<string[], bool> allowed)
        {
            var carry = pool.FirstOrDefault(u => u.Id == carryId);
            var range = CoreCarryRules.PopulationMinMax(stage);
            if (carry == null || primaryCount < 1 || primaryCount > range.Max) return null;
            var members = pool.Where(u => u.Cost > 0 && (u.Id == carryId || !carry.Has("legacy") || !u.Has("legacy"))).ToArray();
            if (stage >= 30) return BuildLate(members, carry, primary, primaryCount, stage, budget, classThresholds, allowed);
            // Size cap is primaryCount + 2 clamped into the stage's range; with range 3..8,
            // primaryCount 4 gives 6 and primaryCount 7 gives 8. Stationary and colossus carries
            // raise it, still capped at range.Max.
            int cap = Math.Min(range.Max, Math.Max(range.Min, primaryCount + 2));
            if (carry.Stationary) cap = Math.Min(range.Max, Math.Max(cap, primaryCount + (carry.Has("legacy") ? 2 : 3)));
            if (carry.Classes.Contains("colossus")) cap = Math.Min(range.Max, Math.Max(cap, primaryCount + 3 + (carry.Stationary ? carry.Has("legacy") ? 2 : 3 : 0)));
            // Tries the strongest carry requirement first (3 stars when cap is at least 5, else 2)
            // and lowers it until a roster works; limit reserves the extra price of lifting the
            // carry from 1 star to that level, so fillers cannot spend it.
            for (int minCarryStars = cap >= 5 ? 3 : 2; minCarryStars >= 1; minCarryStars--)
            {
                decimal limit = budget - (CampaignRules.EnemyPrice(carry.Cost, minCarryStars) - CampaignRules.EnemyPrice(carry.Cost, 1));
                var roster = new List<CoreArmyMember> { carry };
                decimal spent = CampaignRules.EnemyPrice(carry.Cost, 1);
                if (spent > limit) continue;
                // The carry counts toward primaryCount when it has the primary faction; if Best
                // finds nothing affordable, this requirement level fails and the next lower one is
                // tried.
                while (roster.Count(u => u.Has(primary)) < primaryCount)
                {
                    var unit = Best(members.Where(u => u.Has(primary)), roster, carry, limit - spent, classThresholds, allowed);
                    if (unit == null) break;
                    roster.Add(unit);
                    spent += CampaignRules.EnemyPrice(unit.Cost, 1);
                }
                if (roster.Count(u => u.Has(primary)) >= primaryCount)
                {
                    if (carry.Stationary)
                    {
                        var cheer = members.FirstOrDefault(u => u.Cheer);
                        // duplicate is true here, so the same cheer unit can be added twice, each
                        // copy charged at its 1-star price.
                        for (int i = 0; i < 2 && roster.Count < cap; i++) TryAdd(cheer, roster, ref spent, limit, allowed, true);
                        if (!carry.Has("legacy") && roster.Count < cap) TryAdd(members.FirstOrDefault(u => u.StayFlag), roster, ref spent, limit, allowed, false);
                    }
                    // After stage 15 the roster keeps growing past cap, up to range.Max, until one
                    // of the carry's classes reaches its first threshold.
                    while (roster.Count < range.Max && (roster.Count < cap || (stage > 15 && !CoreClassActive(roster, carry, classThresholds))))
                    {
                        var unit = Best(members.Where(u => !u.Has(primary) || roster.Count(r => r.Has(primary)) < primaryCount), roster, carry, limit - spent, classThresholds, allowed);
                        if (unit == null) break;
                        roster.Add(unit);
                        spent += CampaignRules.EnemyPrice(unit.Cost, 1);
                    }
                    if (roster.Count >= range.Min && roster.Count <= range.Max && (stage <= 15 || CoreClassActive(roster, carry, classThresholds)))
                    {
                        // AllocateStars gets the roster costs with the carry at index 0 and the
                        // whole budget, so the reserve only shaped the roster; the plan is kept
                        // only if the carry gets at least minCarryStars.
                        var plan = CoreCarryRules.AllocateStars(roster.Select(u => u.Cost).ToArray(), 0, budget, true);
                        if (plan != null && plan.Stars[0] >= minCarryStars)
                            return new CoreArmyPlan { Ids = roster.Select(u => u.Id).ToArray(), Stars = plan.Stars, Value = plan.Value };
                    }
                }
            }
            return null;
        }

        private static bool CoreClassActive(List<CoreArmyMember> roster, CoreArmyMember carry, IDictionary<string, int[]> thresholds)
        {
            // Units are deduplicated by Id first, so repeated cheer copies count their classes
            // once; e.g. thresholds [2,4] need two distinct units sharing that carry class.
            var counts = roster.GroupBy(u => u.Id).Select(g => g.First()).SelectMany(u => u.Classes).GroupBy(k => k)
                .ToDictionary(g => g.Key, g => g.Count());
            return carry.Classes.Any(key => counts.TryGetValue(key, out var count) && thresholds.TryGetValue(key, out var limits) && limits.Length != 0 && count >= limits[0]);
        }

        /// <summary>
        /// Returns null if the carry at 5 stars already exceeds budget, a primary slot cannot be
        /// filled, or the final roster misses the size range or an active carry class.
        /// </summary>
        private static CoreArmyPlan BuildLate(CoreArmyMember[] pool, CoreArmyMember carry, string primary, int primaryCount, int stage,
            int budget, IDictionary<string, int[]> thresholds, Func<string[], bool> allowed)
        {
            var range = CoreCarryRules.PopulationMinMax(stage);
            decimal value = CampaignRules.EnemyPrice(carry.Cost, 5);
            if (value > budget) return null;
            var roster = new List<CoreArmyMember> { carry };
            while (roster.Count(u => u.Has(primary)) < primaryCount)
            {
                // cheapFirst makes Best take the lowest-cost eligible unit before score; the
                // remaining budget divided by 81 bounds each candidate's 1-star price.
                var unit = Best(pool.Where(u => u.Has(primary)), roster, carry, (budget - value) / 81, thresholds, allowed, true);
                if (unit == null) return null;
                roster.Add(unit);
                value += CampaignRules.EnemyPrice(unit.Cost, 5);
            }
            int cap = Math.Min(range.Max, Math.Max(range.Min, primaryCount + 2));
            if (carry.Stationary)
            {
                cap = Math.Min(range.Max, Math.Max(cap, primaryCount + 3));
                var cheer = pool.FirstOrDefault(u => u.Cheer);
                for (int i = 0; i < 2 && roster.Count < cap; i++) TryAdd(cheer, roster, ref value, budget, allowed, true);
                if (roster.Count < cap) TryAdd(pool.FirstOrDefault(u => u.StayFlag), roster, ref value, budget, allowed, false);
            }
            if (carry.Classes.Contains("colossus")) cap = Math.Min(range.Max, Math.Max(cap, primaryCount + 3));
            // Unlike Build, the class rule holds at every late stage, so the roster can grow past
            // cap up to range.Max.
            while (roster.Count < range.Max && (roster.Count < cap || !CoreClassActive(roster, carry, thresholds)))
            {
                var unit = Best(pool.Where(u => !u.Has(primary)), roster, carry, budget - value, thresholds, allowed);
                if (unit == null) break;
                roster.Add(unit);
                value += CampaignRules.EnemyPrice(unit.Cost, 1);
            }
            if (roster.Count < range.Min || roster.Count > range.Max || !CoreClassActive(roster, carry, thresholds)) return null;
            var stars = roster.Select(u => u.Has(primary) ? 5 : 1).ToArray();
            // Upgrades go level by level in roster order: every unit is tried for 2 stars before
            // any reaches 3, so budget spreads out; e.g. stars [5,1,1] become [5,2,2] first if
            // both steps fit. Each step charges only the price difference.
            for (int goal = 2; goal <= 5; goal++)
            {
                for (int i = 0; i < stars.Length; i++)
                {
                    if (stars[i] != goal - 1) continue;
                    decimal extra = CampaignRules.EnemyPrice(roster[i].Cost, goal) - CampaignRules.EnemyPrice(roster[i].Cost, goal - 1);
                    if (value + extra <= budget) { stars[i] = goal; value += extra; }
                }
            }
            return new CoreArmyPlan { Ids = roster.Select(u => u.Id).ToArray(), Stars = stars, Value = value };
        }

        /// <summary>
        /// Both callers ignore the result; a rejected unit simply leaves roster and value
        /// unchanged.
        /// </summary>
        private static bool TryAdd(CoreArmyMember unit, List<CoreArmyMember> roster, ref decimal value, decimal limit, Func<string[], bool> allowed, bool duplicate)
        {
            if (unit == null || (!duplicate && roster.Any(u => u.Id == unit.Id)) || value + CampaignRules.EnemyPrice(unit.Cost, 1) > limit) return false;
            var ids = roster.Select(u => u.Id).Concat(new[] { unit.Id }).ToArray();
            if (allowed != null && !allowed(ids)) return false;
            roster.Add(unit); value += CampaignRules.EnemyPrice(unit.Cost, 1); return true;
        }

        /// <summary>
        /// Ordering is cost first when cheapFirst, then descending Score, cost, and ordinal Id, so
        /// ties resolve the same way each run; allowed is called lazily in that order until one
        /// passes, giving null if none does.
        /// </summary>
        private static CoreArmyMember Best(IEnumerable<CoreArmyMember> pool, List<CoreArmyMember> roster, CoreArmyMember carry, decimal left,
            IDictionary<string, int[]> thresholds, Func<string[], bool> allowed, bool cheapFirst = false)
        {
            var used = new HashSet<string>(roster.Select(u => u.Id));
            var counts = roster.GroupBy(u => u.Id).Select(g => g.First()).SelectMany(u => u.Classes).GroupBy(k => k)
                .ToDictionary(g => g.Key, g => g.Count());
            int fronts = roster.Count(u => u.Role == 0), backs = roster.Count(u => u.Role == 1);
            int farmers = roster.Where(u => u.Has("farmer")).Select(u => u.Id).Distinct().Count();
            return pool.Where(u => !used.Contains(u.Id) && CampaignRules.EnemyPrice(u.Cost, 1) <= left)
                .Select(u => new { Unit = u, Score = Score(u, roster, carry, counts, thresholds, fronts, backs, farmers) })
                .OrderBy(x => cheapFirst ? x.Unit.Cost : 0)
                .ThenByDescending(x => x.Score)
                .ThenBy(x => x.Unit.Cost)
                .ThenBy(x => x.Unit.Id, StringComparer.Ordinal)
                .Select(x => x.Unit)
                .FirstOrDefault(u => allowed == null || allowed(roster.Select(r => r.Id).Concat(new[] { u.Id }).ToArray()));
        }

        /// <summary>
        /// A shared carry class earns 80, plus 300 when this unit makes its count equal one of the
        /// threshold values; other classes already present earn 20. E.g. colossus carry, thresholds
        /// [2,4], one colossus present, no farmers, colossus farmer candidate: 80 + 300 + 650 =
        /// 1030 before role bonuses.
        /// </summary>
        private static int Score(CoreArmyMember unit, List<CoreArmyMember> roster, CoreArmyMember carry, IDictionary<string, int> counts,
            IDictionary<string, int[]> thresholds, int fronts, int backs, int farmers)
        {
            int result = 0;
            foreach (var key in unit.Classes)
            {
                counts.TryGetValue(key, out int count);
                if (carry.Classes.Contains(key))
                {
                    result += 80;
                    if (thresholds.TryGetValue(key, out var limits) && limits.Contains(count + 1)) result += 300;
                }
                else if (count > 0) result += 20;
            }
            // Each carry role favors units of the other role until two are present, with a higher
            // weight for a Role 1 carry.
            if (carry.Role == 1 && fronts < 2 && unit.Role == 0) result += 600;
            if (carry.Role == 0 && backs < 2 && unit.Role == 1) result += 300;
            if (carry.Classes.Contains("colossus") && farmers < 3 && unit.Has("farmer")) result += 650;
            // Only the first renaissance unit earns this, and only for a Role 0 carry.
            if (carry.Role == 0 && unit.Has("renaissance") && !roster.Any(u => u.Has("renaissance"))) result += 400;
            return result;
        }
    }

    /// <summary>
    /// Build and BuildLate reject rosters outside Min..Max inclusive.
    /// </summary>
    public sealed class CorePopulationRange { public int Min, Max; }

    /// <summary>
    /// Build reads Stars[0] as the carry's stars and copies Stars and Value into the CoreArmyPlan.
    /// </summary>
    public sealed class CoreCarryPlan { public int[] Stars; public decimal Value; }
}
