/*
 * Picks an enemy army for a campaign fight whose value comes close to a target, and limits how
 * many units of one faction or class it may hold as the run goes on. Select gathers candidates
 * from three sources: native level rosters, armies built around each recommended carry and
 * faction, and one all-five-cost plan. Every candidate passes the star planner, PromoteLate, the
 * population and faction checks, and then Consider, which keeps the best one through ref
 * parameters. RecordWin writes faction counts into RunData after a win, and AvailableThresholds
 * reads them back in later fights, so higher caps open up over the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Newtonsoft.Json;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using Landfall.TABS.AI;
namespace TabsTeamfightTactics.Next
{
    internal static class CampaignEncounterBuilder
    {
        /// <summary>
        /// Merges the native thresholds for a faction with the tier this run has earned, read as 0
        /// when the faction has no entry. After stage 10, every faction except legacy and monarch
        /// is treated as earned up to at least 6 and also gets 7 added, with the list then
        /// deduplicated and sorted.
        /// </summary>
        private static int[] AvailableThresholds(RunData run, string key)
        {
            int generated = 0;
            if (run.FactionEncounterTiers != null)
                run.FactionEncounterTiers.TryGetValue(key, out generated);
            var native = TraitRules.Thresholds(key);
            if (run.Stage > 10 && key != "legacy" && key != "monarch")
                generated = Math.Max(generated, 6);
            var thresholds = EncounterProgressionRules.AllowedThresholds(native, generated);
            if (run.Stage > 10 && key != "legacy" && key != "monarch")
                thresholds = thresholds.Concat(new[] { 7 }).Distinct().OrderBy(n => n).ToArray();
            return thresholds;
        }
        internal static bool Allowed(RunData run, NativeUnit[] units, int[] stars)
        {
            // The stars array is used here only to check that its length matches the units array.
            if (run == null || units == null || stars == null || units.Length != stars.Length || units.Any(u => u == null)) return false;
            // Units are deduplicated by Id before factions are counted, so a faction's count is
            // the number of distinct unit types carrying it, not the number of copies. Empty keys
            // and mod factions are never counted.
            foreach (var faction in units.GroupBy(u => u.Id).Select(g => g.First()).SelectMany(u => u.FactionKeys).Where(k => !string.IsNullOrEmpty(k) && !GameDatabase.IsModFaction(k)).GroupBy(k => k))
            {
                var thresholds = AvailableThresholds(run, faction.Key);
                // The army is rejected when a faction's count is above the last threshold in the
                // list. An empty list sets no cap.
                if (thresholds.Length != 0 && faction.Count() > thresholds[thresholds.Length - 1]) return false;
            }
            return true;
        }
        /// <summary>
        /// Ratchets each faction's stored tier up to the distinct-unit count it had in the
        /// encounter just won, and never lowers it. Example: stored 3 and a win with 5 distinct
        /// units of that faction gives 5, while a later win with 2 leaves it at 5.
        /// </summary>
        internal static void RecordWin(RunData run)
        {
            run.FactionEncounterTiers = run.FactionEncounterTiers ?? new Dictionary<string, int>();
            foreach (var faction in (run.EncounterUnitIds ?? new List<string>()).Select(GameDatabase.Find).Where(u => u != null).GroupBy(u => u.Id).Select(g => g.First()).SelectMany(u => u.FactionKeys).Where(k => !string.IsNullOrEmpty(k) && !GameDatabase.IsModFaction(k)).GroupBy(k => k))
            {
                int current; run.FactionEncounterTiers.TryGetValue(faction.Key, out current);
                run.FactionEncounterTiers[faction.Key] = Math.Max(current, faction.Count());
            }
        }
        internal static bool NormalPopulationAllowed(RunData run, NativeUnit[] units, int[] stars, int coreIndex = -1)
        {
            var range = CoreCarryRules.PopulationMinMax(run.Stage);
            // Rejects a roster outside the stage's population range, any unit at 3 stars or more
            // in a roster under 5 units, and more than 3 copies of any single unit Id.
            if (units.Length < range.Min || units.Length > range.Max || units.Length < 5 && stars.Any(star => star >= 3) || units.GroupBy(u => u.Id).Any(g => g.Count() > 3)) return false;
            var classes = units.GroupBy(u => u.Id).Select(g => g.First()).SelectMany(u => u.ClassKeys).GroupBy(k => k);
            // After stage 15, at least one class must reach its first threshold, counted over
            // distinct unit types.
            if (run.Stage > 15 && !classes.Any(g => ClassRules.Thresholds(g.Key).Length != 0 && g.Count() >= ClassRules.Thresholds(g.Key)[0])) return false;
            // Uses coreIndex when it is in range. Otherwise it takes the recommended carry with
            // the most stars, breaking ties by native cost, or -1 when there is none.
            int ideal = coreIndex >= 0 && coreIndex < units.Length ? coreIndex : Enumerable.Range(0, units.Length).Where(i => CoreCarryRules.Recommended(units[i].Blueprint.Entity.Name)).OrderByDescending(i => stars[i]).ThenByDescending(i => units[i].NativeCost).DefaultIfEmpty(-1).First();
            if (run.Stage > 10)
            {
                // A legacy carry skips the cap below. When there is no carry at all, primary stays
                // empty and the cap can never trigger.
                if (ideal < 0 || !units[ideal].HasFaction("legacy"))
                {
                    var primary = ideal < 0 ? Array.Empty<string>() : units[ideal].FactionKeys.Where(k => k != "secret" && k != "monarch").ToArray();
                    if (primary.Length == 0 && ideal >= 0) primary = units[ideal].FactionKeys;
                    // Fails when 7 or more distinct unit Ids share a primary faction. From stage
                    // 30 on, this is allowed only if at least 7 of those distinct Ids are at 5
                    // stars.
                    if (units.SelectMany((u, i) => u.FactionKeys.Where(k => primary.Contains(k)).Select(k => new { Key = k, Id = u.Id, Star = stars[i] })).GroupBy(v => v.Key).Any(g => g.Select(v => v.Id).Distinct().Count() >= 7 && (run.Stage < 30 || g.Where(v => v.Star == 5).Select(v => v.Id).Distinct().Count() < 7))) return false;
                }
            }
            return true;
        }
        internal static EncounterSelection Select(RunData run, int target)
        {
            var totalWatch = Stopwatch.StartNew();
            var lookup = GameDatabase.Units.Where(u => !u.Modded).ToDictionary(u => u.Id);
            var definitions = GameDatabase.Levels.ToDictionary(l => l, l => Definitions(l));
            var eligible = lookup.Values.Where(u => u.ShopEligible).ToArray();
            var classMembers = eligible.Select(u => new CoreArmyMember { Id = u.Id, Cost = u.Cost, Role = NativeCombatRole.Role(u), Factions = u.FactionKeys, Classes = u.ClassKeys, Cheer = u.Blueprint.Entity.Name == "UNIT_SECRET_CHEERLEADER", StayFlag = u.Blueprint.Entity.Name == "UNIT_LEGACY_LEG_BANNER_BEARER_STAY", Stationary = CoreCarryRules.UsesStationarySupport(u.Blueprint.Entity.Name) }).ToArray();
            var classThresholds = ClassRules.Keys.ToDictionary(k => k, k => ClassRules.Thresholds(k));
            // This is the global three-star value that PromoteLate compares against before it adds
            // fourth and fifth stars.
            var maximumThreeEnemyValue = CampaignRules.MaximumThreeEnemyValue(definitions.Values.Select(units => units.Select(u => u.Cost).ToArray()).ToArray());
            EncounterSelection best = null; decimal distance = decimal.MaxValue;
            int planned = 0;
            foreach (var level in GameDatabase.Levels)
            {
                var units = definitions[level]; if (units.Length == 0 || !units.Any(u => CoreCarryRules.Recommended(u.Blueprint.Entity.Name)) || !FactionEncounterRules.IsAvailable(GameDatabase.Id(level.Entity.GUID), run.Stage, false, run.EncounterLastStages, run.EncounterLastCustom)) continue;
                // On native levels the carry is the recommended unit with the highest native cost.
                // Any level reaching this line has at least one, so First cannot throw.
                var carry = Enumerable.Range(0, units.Length).Where(i => CoreCarryRules.Recommended(units[i].Blueprint.Entity.Name)).OrderByDescending(i => units[i].NativeCost).First();
                // Skips levels where a legacy carry shares the roster with another legacy unit
                // type.
                if (units[carry].HasFaction("legacy") && units.Any(u => u.Id != units[carry].Id && u.HasFaction("legacy"))) continue;
                var plan = CoreCarryRules.AllocateStars(units.Select(u => u.Cost).ToArray(), carry, target, true);
                if (plan == null) continue;
                PromoteLate(units.Select(u => u.Cost).ToArray(), carry, plan, target, maximumThreeEnemyValue);
                if (!NormalPopulationAllowed(run, units, plan.Stars, carry) || !Allowed(run, units, plan.Stars) || !FactionEncounterRules.AllowsNative(run.Stage, plan.Stars) || FactionEncounterRules.ShouldReplace(run.Stage, plan.Stars)) continue;
                Consider(new EncounterSelection { Template = level, Units = units, Stars = plan.Stars, CoreIndex = carry, Variant = "native", Value = plan.Value }, target, run.RecentEncounterMaps, ref best, ref distance);
            }
            foreach (var carry in eligible.Where(u => CoreCarryRules.Recommended(u.Blueprint.Entity.Name)))
            {
                // Secret and monarch are not used as building factions unless the carry has no
                // other faction.
                var factions = carry.FactionKeys.Where(k => k != "secret" && k != "monarch").ToArray(); if (factions.Length == 0) factions = carry.FactionKeys;
                foreach (var faction in factions)
                {
                    var levels = GameDatabase.Levels.Where(l => definitions[l].Any(u => u.HasFaction(faction)) && FactionEncounterRules.IsAvailable(GameDatabase.Id(l.Entity.GUID), run.Stage, true, run.EncounterLastStages, run.EncounterLastCustom)).ToArray(); if (levels.Length == 0) continue;
                    // Casting to uint before the modulo keeps the index non-negative even for a
                    // negative Serial. For example, a Serial of 7 with 3 levels picks index 1.
                    var template = levels[(int)((uint)run.Serial % (uint)levels.Length)];
                    // After stage 10, non-legacy factions only try thresholds at or above the
                    // smaller of 7 and the number of eligible units in that faction.
                    foreach (var threshold in AvailableThresholds(run, faction).Where(n => run.Stage <= 10 || faction == "legacy" || n >= Math.Min(7, eligible.Count(u => u.HasFaction(faction)))))
                    {
                        // The validity callback checks each trial Id set with every unit at 1
                        // star, since Allowed uses stars only for their count.
                        var army = CoreArmyRules.Build(classMembers, carry.Id, faction, threshold, run.Stage, target, classThresholds, ids => Allowed(run, ids.Select(id => lookup[id]).ToArray(), Enumerable.Repeat(1, ids.Length).ToArray()));
                        // Counts every build attempt, including ones that return null, for the
                        // timing log.
                        planned++;
                        if (army == null) continue;
                        var units = army.Ids.Select(id => lookup[id]).ToArray(); var plan = new CoreCarryPlan { Stars = army.Stars, Value = army.Value };
                        // Index 0 is passed as the carry here, so the carry's position in the
                        // built army is taken to be the first Id.
                        PromoteLate(units.Select(u => u.Cost).ToArray(), 0, plan, target, maximumThreeEnemyValue);
                        if (!NormalPopulationAllowed(run, units, plan.Stars, 0)) continue;
                        // Generated armies are checked for recent use by their composition key
                        // instead of by a level Id.
                        if (!FactionEncounterRules.IsAvailable(CompositionKey(army.Ids, plan.Stars), run.Stage, true, run.EncounterLastStages, run.EncounterLastCustom)) continue;
                        Consider(new EncounterSelection { Template = template, Units = units, Stars = plan.Stars, Variant = "custom:" + faction, Value = plan.Value, Generated = true }, target, run.RecentEncounterMaps, ref best, ref distance);
                    }
                }
            }
            var ninefive = NineFiveRules.Plan(eligible.Where(u => u.Cost == 5).Select(u => u.Id).ToArray(), target, ids => Allowed(run, ids.Select(id => lookup[id]).ToArray(), ids.Select(_ => 1).ToArray()));
            if (ninefive != null)
            {
                // Chooses the highest-cost recommended unit as carry, but a legacy unit qualifies
                // only when no other unit type in the plan is legacy. The value is -1 if none
                // fits, and no candidate is made then.
                var units = ninefive.UnitIds.Select(id => lookup[id]).ToArray(); var carry = Enumerable.Range(0, units.Length).Where(i => CoreCarryRules.Recommended(units[i].Blueprint.Entity.Name) && (!units[i].HasFaction("legacy") || units.All(u => u.Id == units[i].Id || !u.HasFaction("legacy")))).OrderByDescending(i => units[i].NativeCost).DefaultIfEmpty(-1).First();
                var plan = carry < 0 ? null : CoreCarryRules.AllocateStars(units.Select(u => u.Cost).ToArray(), carry, target, true);
                // Uses the first available level other than the War level as the map template.
                var level = GameDatabase.Levels.FirstOrDefault(l => l != GameDatabase.War() && FactionEncounterRules.IsAvailable(GameDatabase.Id(l.Entity.GUID), run.Stage, true, run.EncounterLastStages, run.EncounterLastCustom));
                if (level != null && plan != null && NormalPopulationAllowed(run, units, plan.Stars, carry) && FactionEncounterRules.IsAvailable(CompositionKey(ninefive.UnitIds, plan.Stars), run.Stage, true, run.EncounterLastStages, run.EncounterLastCustom))
                    Consider(new EncounterSelection { Template = level, Units = units, Stars = plan.Stars, CoreIndex = carry, Variant = "custom:ninefive", Value = plan.Value, Generated = true }, target, run.RecentEncounterMaps, ref best, ref distance);
            }
            MainPlugin.Log.LogInfo("Core encounter planning ms=" + totalWatch.ElapsedMilliseconds + " plans=" + planned + " population=" + (best == null ? 0 : best.Units.Length) + " carry=" + (best == null ? "none" : best.Units[best.CoreIndex].Blueprint.Entity.Name));
            // Returns null when no source produced a candidate that passed its checks.
            return best;
        }
        private static void PromoteLate(int[] costs, int carry, CoreCarryPlan plan, int target, decimal globalThreeValue)
        {
            // Adds stars beyond 3 only when every unit already has 3 and the target is above the
            // global three-star value.
            if (plan.Stars.Any(s => s < 3) || target <= globalThreeValue) return;
            // The carry is upgraded first, then the other units in roster order.
            var order = new[] { carry }.Concat(Enumerable.Range(0, costs.Length).Where(i => i != carry)).ToArray();
            for (int star = 4; star <= 5; star++)
            {
                // The fifth-star pass needs a target above three times the global value and every
                // unit already at 4 stars.
                if (star == 5 && (target <= globalThreeValue * 3 || plan.Stars.Any(s => s < 4))) break;
                foreach (var index in order) if (plan.Stars[index] < star)
                { var added = CampaignRules.EnemyPrice(costs[index], star) - CampaignRules.EnemyPrice(costs[index], star - 1); if (plan.Value + added > target) return; plan.Stars[index] = star; plan.Value += added; }
            }
        }
        /// <summary>
        /// Sorting id@star pairs ordinally makes the key independent of unit order. For example,
        /// ids b and a with stars 2 and 1 give "army:a@1;b@2".
        /// </summary>
        internal static string CompositionKey(string[] ids, int[] stars) { return "army:" + string.Join(";", ids.Select((id, i) => id + "@" + stars[i]).OrderBy(v => v, StringComparer.Ordinal)); }
        internal static NativeUnit[] Definitions(TABSCampaignLevelAsset level)
        { return level.BlueUnits.Where(slot => slot != null && slot.m_unitBlueprint != null).Select(slot => GameDatabase.Find(GameDatabase.Id(slot.m_unitBlueprint.Entity.GUID))).Where(u => u != null && !u.Modded).ToArray(); }
        private static void Consider(EncounterSelection candidate, int target, IList<string> recentMaps, ref EncounterSelection best, ref decimal distance)
        {
            var candidateDistance = Math.Abs(candidate.Value - target); var candidateFits = candidate.Value <= target;
            // Generated candidates are never counted as recent, so recency only weighs against
            // native level maps.
            var candidateRecent = !candidate.Generated && recentMaps != null && recentMaps.Contains(GameDatabase.Id(candidate.Template.MapAsset.Entity.GUID));
            var bestRecent = best != null && !best.Generated && recentMaps != null && recentMaps.Contains(GameDatabase.Id(best.Template.MapAsset.Entity.GUID));
            // Ranks candidates in order: the first candidate always wins, an under-target
            // candidate beats an over-target best, and at equal fit a map not used recently beats
            // a recent one, then a strictly smaller distance wins. Ties keep the earlier
            // candidate. For example, with a target of 50, a candidate at 40 replaces a best at 55
            // even though it is farther away.
            if (best == null || candidateFits && best.Value > target || candidateFits == (best.Value <= target) && (!candidateRecent && bestRecent || candidateRecent == bestRecent && candidateDistance < distance)) { best = candidate; distance = candidateDistance; }
        }
    }
}
