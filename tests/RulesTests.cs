/*
 * Checks the pure rule functions of the mode by calling them with boundary values and worked
 * examples. The rules cover shop odds, experience, unit limits, gold, income, loss damage, round
 * advance, card merging, gear recipes, free-mode start settings and heart rolls. The RunStore
 * tests first point TABS_TFT_DATA at a new temporary folder, so each test starts without a save
 * file. They then write through RunStore.Save or as raw JSON and read back with RunStore.Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TabsTeamfightTactics.Next;
using Xunit;

public class RulesTests
{
    // ---- shop odds and experience ----

    [Fact]
    public void ShopWeights_SumToOne_AndHigherTiersOnlyAppearAtHigherLevels()
    {
        // Levels -2 to 60 cover input below the minimum, every table row and levels far past the
        // cap of 40; each row must sum to one to nine decimal places.
        for (int level = -2; level <= 60; level++)
        {
            double[] w = Rules.ShopWeights(level);
            Assert.Equal(1.0, w.Sum(), 9);
            // Every tier that is offered at all gets at least the 1% floor.
            Assert.All(w.Take(8), x => Assert.True(x == 0 || x >= .01 - 1e-12, "level " + level + ": " + x));
        }
        Assert.Equal(1.0, Rules.ShopWeights(1)[0], 12);
        Assert.All(Rules.ShopWeights(1).Skip(1), x => Assert.Equal(0, x));
        // Level 0 reads the same row as level 1.
        Assert.Equal(Rules.ShopWeights(1), Rules.ShopWeights(0));
        // Each level opens one more tier: level 2 reaches index 1, level 7 index 6 and level 8
        // index 7.
        Assert.True(Rules.ShopWeights(2)[1] > 0); Assert.Equal(0, Rules.ShopWeights(2)[2]);
        Assert.True(Rules.ShopWeights(7)[6] > 0); Assert.Equal(0, Rules.ShopWeights(7)[7]);
        Assert.True(Rules.ShopWeights(8)[7] > 0);
        // White (index 8) starts at level 11 with 0.1%; the level-10 row is reused above 10.
        Assert.Equal(0, Rules.ShopWeights(10)[8]);
        double[] eleven = Rules.ShopWeights(11);
        Assert.Equal(.001, eleven[8], 12);
        Assert.Equal(.04996, eleven[0], 4); // worked example: a 0.05 tier becomes about 0.04996
        // At level 40 index 8 is 0.001 plus 0.002 for each of the 29 levels above 11, which is
        // 0.059.
        Assert.Equal(.001 + .002 * 29, Rules.ShopWeights(40)[8], 12);
    }

    [Fact]
    public void HighEndShopping_RaisesShopLevelByOne_CappedAt40()
    {
        Assert.Equal(5, AugmentRules.ShopLevel(5, false));
        // High-end shopping adds one level only when the flag is true, and never goes above 40.
        Assert.Equal(6, AugmentRules.ShopLevel(5, true));
        Assert.Equal(40, AugmentRules.ShopLevel(40, true));
    }

    [Fact]
    public void XpNeeded_ReadsTableThenAddsTwentyPerLevel_AndIsZeroAtCap()
    {
        // Levels 0 and 1 both need 3, and level 10 needs 140. From there each level adds 20, so
        // level 39 needs 140 + 29 × 20 = 720. At 40 and above the need is 0.
        Assert.Equal(new[] { 3, 3, 6, 120, 140, 720, 0, 0 }, new[] { 0, 1, 2, 9, 10, 39, 40, 41 }.Select(Rules.XpNeeded));
    }

    [Fact]
    public void GrantXp_GainsSeveralLevels_KeepsRemainder_AndDropsLeftoverAtCap()
    {
        // GrantXp returns the new level, then the leftover xp.
        Assert.Equal(new[] { 3, 1 }, Rules.GrantXp(1, 0, 10)); // worked example: pays 3 then 6
        Assert.Equal(new[] { 1, 2 }, Rules.GrantXp(1, 0, 2));
        Assert.Equal(new[] { 4, 5 }, Rules.GrantXp(4, 5, -100)); // negative grants add nothing
        Assert.Equal(new[] { 2, 0 }, Rules.GrantXp(0, 0, 3)); // level clamps up to 1
        // The 700 + 500 = 1200 xp pays the 720 needed at level 39, and the 480 left over is not
        // kept.
        Assert.Equal(new[] { 40, 0 }, Rules.GrantXp(39, 700, 500)); // leftover dropped at 40
        Assert.Equal(new[] { 40, 0 }, Rules.GrantXp(1, int.MaxValue, int.MaxValue)); // no overflow
    }

    // ---- the unit limit ----

    [Fact]
    public void UnitLimit_IsLevelPlusOne_JumpsToTwelveAtTen_AndClamps()
    {
        // Level -5 clamps to 1 and gives 2, and level 9 gives 10. From level 10 each level adds
        // two slots, so level 40 gives 12 + 2 × 30 = 72. Level 99 clamps to 40.
        Assert.Equal(new[] { 2, 2, 10, 12, 14, 72, 72 }, new[] { -5, 1, 9, 10, 11, 40, 99 }.Select(Rules.UnitLimit));
    }

    [Fact]
    public void Population_ColossusTakeTwoSlotsFromThreeDistinct_AndTraitsRaiseCapacity()
    {
        Assert.Equal(1, ClassRules.ColossusSlots(2));
        Assert.Equal(2, ClassRules.ColossusSlots(3));
        // With a third argument of 3 the usage grows from 8 to 11; with 2 it stays at 8, matching
        // ColossusSlots(2) being 1.
        Assert.Equal(11, ClassRules.PopulationUsage(8, 3, 3));
        Assert.Equal(8, ClassRules.PopulationUsage(8, 3, 2));
        Assert.Equal(new[] { 0, 1, 1, 2, 2 }, new[] { 3, 4, 5, 6, 9 }.Select(ClassRules.ColossusCapacityBonus));
        // TraitRules.SecretCapacityBonus gives 0 at 4, then 3 from 5 up to 23, 6 at 24 and 9 at
        // 33.
        Assert.Equal(new[] { 0, 3, 3, 6, 9 }, new[] { 4, 5, 23, 24, 33 }.Select(TraitRules.SecretCapacityBonus));
    }

    // ---- gold after spending ----

    [Fact]
    public void GoldAfterSpend_NeverGoesNegative_AndInfiniteGoldKeepsGold()
    {
        Assert.Equal(6, Rules.GoldAfterSpend(10, 4, false));
        // Spending more than is held leaves 0 instead of a negative amount.
        Assert.Equal(0, Rules.GoldAfterSpend(3, 5, false));
        Assert.Equal(10, Rules.GoldAfterSpend(10, -5, false)); // a negative cost pays nothing
        // With the infinite-gold flag set, the gold comes back unchanged.
        Assert.Equal(10, Rules.GoldAfterSpend(10, 4, true));
    }

    [Fact]
    public void SalePrice_IsCostTimesThreePowStarsMinusOne_WithClamps()
    {
        // The price is cost × 3^(stars − 1): a 3-cost unit sells for 3, 9 and 27.
        Assert.Equal(new[] { 3, 9, 27 }, new[] { 1, 2, 3 }.Select(stars => Rules.SalePrice(3, stars)));
        // At the top of both ranges the price is 999 × 3^4 = 80919.
        Assert.Equal(80919, Rules.SalePrice(999, 5));
        Assert.Equal(999, Rules.SalePrice(5000, 1)); // cost clamps to 0..999
        Assert.Equal(0, Rules.SalePrice(-5, 2));
        Assert.Equal(4, Rules.SalePrice(4, 0)); // stars clamp to 1..5
        // Nine stars clamp to 5, so a 1-cost card sells for 81.
        Assert.Equal(81, Rules.SalePrice(1, 9));
    }

    // ---- income, streaks, damage, stage advance ----

    [Fact]
    public void WinStreak_GrowsOnWin_ResetsOnLoss_AndPaysAtMostFive()
    {
        Assert.Equal(3, EconomyRules.NextWinStreak(2, true));
        Assert.Equal(0, EconomyRules.NextWinStreak(5, false));
        // A negative streak restarts at 1 on a win, and int.MaxValue stays where it is instead of
        // wrapping.
        Assert.Equal(1, EconomyRules.NextWinStreak(-3, true));
        Assert.Equal(int.MaxValue, EconomyRules.NextWinStreak(int.MaxValue, true));
        // The streak pays its own length up to 5, and a negative streak pays 0.
        Assert.Equal(new[] { 0, 3, 5 }, new[] { -1, 3, 7 }.Select(EconomyRules.WinStreakGold));
    }

    [Fact]
    public void LossDamage_StageOneFree_TableThenTwoPerStageCappedAt30_CursedDoubles()
    {
        // Stages 0 and 1 cost nothing, stage 2 costs 1, stage 10 costs 16 and stage 12 costs 20.
        // After that each stage adds two until the cap of 30, which stage 17 reaches.
        Assert.Equal(new[] { 0, 0, 1, 16, 20, 30, 30 }, new[] { 0, 1, 2, 10, 12, 17, 500 }.Select(s => Rules.LossDamage(s, false)));
        // The cursed flag doubles the damage: 20 becomes 40 and the cap becomes 60, while stage 1
        // stays 0.
        Assert.Equal(new[] { 0, 40, 60 }, new[] { 1, 12, 500 }.Select(s => Rules.LossDamage(s, true)));
    }

    [Fact]
    public void Advance_StageOneHasThreeRounds_LaterStagesSeven()
    {
        // Advance returns the stage, then the round; round 3 is the last round of stage 1.
        Assert.Equal(new[] { 1, 3 }, Rules.Advance(1, 2));
        Assert.Equal(new[] { 2, 1 }, Rules.Advance(1, 3));
        Assert.Equal(new[] { 2, 7 }, Rules.Advance(2, 6));
        Assert.Equal(new[] { 3, 1 }, Rules.Advance(2, 7));
    }

    // ---- card merging ----

    static CardStack Card(string unit, int stars, string token, long exempt = 0)
    { return new CardStack { UnitId = unit, Stars = stars, Token = token, BudgetExemptCopies = exempt }; }

    [Fact]
    public void Add_ThirdMatchingOneStarMakesTwoStar_AndReturnsConsumedTokens()
    {
        // a1 and a2 each carry one exempt copy, and adding one more A makes three 1★ A cards.
        var roster = new List<CardStack> { Card("A", 1, "a1", 1), Card("B", 1, "b1"), Card("A", 1, "a2", 1), Card("A", 2, "a2star") };
        int upgrades = 0;
        // The callback runs once for each upgrade, and Add returns the tokens of the cards that
        // were removed.
        List<string> removed = Inventory.Add(roster, "A", 1, null, () => upgrades++);
        Assert.Equal(1, upgrades);
        // The two removed tokens are a2 and the new card's own token, since a1, a2star and b1 are
        // all that remain.
        Assert.Equal(2, removed.Count);
        Assert.Equal("a2", removed[0]); // the first card survives, later ones are reclaimed
        Assert.DoesNotContain("a1", removed);
        var merged = roster.Single(c => c.Token == "a1");
        Assert.Equal(2, merged.Stars);
        Assert.Equal(2, merged.BudgetExemptCopies); // exempt copies are pooled into the survivor
        // Two 2★ A now (a1 and a2star): no further merge; B untouched; reclaimed cards are gone.
        Assert.Equal(new[] { "a1", "a2star", "b1" }, roster.Select(c => c.Token).OrderBy(t => t));
        Assert.Empty(Inventory.Add(roster, " ", 1, null)); // a blank unit id adds nothing
        Assert.Equal(3, roster.Count);
    }

    [Fact]
    public void Merge_CascadesUpToFourStars_ButNoFurther()
    {
        // The new 1★ joins o1 and o2 and merges into a 2★ kept on o1. That gives three 2★ cards,
        // which merge into a 3★ kept on s1. The four removed tokens are o2 and the new card, then
        // s2 and o1.
        var roster = new List<CardStack> { Card("A", 2, "s1"), Card("A", 2, "s2"), Card("A", 1, "o1"), Card("A", 1, "o2") };
        int upgrades = 0;
        List<string> removed = Inventory.Add(roster, "A", 1, null, () => upgrades++);
        Assert.Equal(2, upgrades);
        Assert.Equal(4, removed.Count);
        var only = Assert.Single(roster);
        Assert.Equal(3, only.Stars);
        Assert.Equal("s1", only.Token);

        var threes = new List<CardStack> { Card("C", 3, "c1"), Card("C", 3, "c2"), Card("C", 3, "c3") };
        Inventory.Merge(threes, null);
        Assert.Equal(4, Assert.Single(threes).Stars);
        var fours = new List<CardStack> { Card("D", 4, "d1"), Card("D", 4, "d2"), Card("D", 4, "d3") };
        // Three 4★ cards do not merge, so 4★ is the top, and Merge returns no tokens.
        Assert.Empty(Inventory.Merge(fours, null));
        Assert.Equal(3, fours.Count);
    }

    [Fact]
    public void Merge_NeverConsumesProtectedTokens()
    {
        var roster = new List<CardStack> { Card("A", 1, "p"), Card("A", 1, "x"), Card("A", 1, "y") };
        var protectedTokens = new HashSet<string> { "p" };
        // Of three copies one is protected, so no merge happens.
        Assert.Empty(Inventory.Merge(roster, protectedTokens));
        Assert.Equal(3, roster.Count);
        // With a fourth copy added, x, y and the new card merge and p is left as a 1★.
        List<string> removed = Inventory.Add(roster, "A", 1, protectedTokens);
        Assert.Equal(2, removed.Count);
        Assert.DoesNotContain("p", removed);
        Assert.Equal(1, roster.Single(c => c.Token == "p").Stars);
        Assert.Equal(2, roster.Single(c => c.Token == "x").Stars);
    }

    [Fact]
    public void Normalize_SplitsStacksIntoSingleCardsWithUniqueTokens()
    {
        var shared = Card("S", 1, "shared");
        // Count 3 splits into three single cards, and its 7 exempt copies are spread over them as
        // 3, 3 and 1.
        var stack = new CardStack { UnitId = "A", Stars = 2, Count = 3, Token = "dup", BudgetExemptCopies = 7 };
        var roster = new List<CardStack>
        {
            stack, Card("B", 9, "dup"), null, new CardStack { UnitId = "C", Count = 0 },
            Card(" ", 1, "blank"), shared, shared, Card("D", 0, "")
        };
        Inventory.Normalize(roster);
        Assert.Equal(7, roster.Count); // 3 A, B, 2 S, D; null, empty and blank-id entries dropped
        Assert.All(roster, c => Assert.Equal(1, c.Count));
        Assert.Equal(roster.Count, roster.Select(c => c.Token).Distinct().Count());
        Assert.Same(stack, roster[0]);
        Assert.Equal("dup", stack.Token); // the first holder keeps a repeated token
        Assert.Equal(new long[] { 3, 3, 1 }, roster.Where(c => c.UnitId == "A").Select(c => c.BudgetExemptCopies));
        // Stars clamp into 1..5: 9 becomes 5 and 0 becomes 1.
        Assert.Equal(5, roster.Single(c => c.UnitId == "B").Stars);
        Assert.Equal(1, roster.Single(c => c.UnitId == "D").Stars);
        Assert.NotSame(roster[4], roster[5]); // a repeated reference is copied
        Assert.Throws<ArgumentNullException>(() => Inventory.Normalize(null));
    }

    // ---- gear ----

    [Fact]
    public void Combine_IsOrderIndependent_AndOnlyComponentsCombine()
    {
        Assert.Equal("zeke", GearCatalog.Combine("belt", "sword"));
        Assert.Equal("zeke", GearCatalog.Combine("sword", "belt"));
        Assert.Equal("deathblade", GearCatalog.Combine("sword", "sword"));
        // Combine returns null for a finished item, an unknown id and an emblem, because only
        // components combine.
        Assert.Null(GearCatalog.Combine("zeke", "belt"));
        Assert.Null(GearCatalog.Combine("belt", "missing"));
        Assert.Null(GearCatalog.Combine("emblem_" + EmblemRules.Keys[0], "belt"));
        // Every recipe splits back to components that combine to the same item, so no two
        // recipes collide, and every recipe has a radiant twin sharing it.
        var recipes = GearCatalog.All.Where(g => !g.Component && !g.Radiant && g.RecipeA != null).ToList();
        Assert.Equal(28, recipes.Count); // all 7×8/2 component pairs
        foreach (var gear in recipes)
        {
            string[] parts = GearCatalog.Split(gear.Id);
            Assert.Equal(gear.Id, GearCatalog.Combine(parts[0], parts[1]));
            Assert.Equal(gear.Id, GearCatalog.Combine(parts[1], parts[0]));
            var twin = GearCatalog.Find("radiant_" + gear.Id);
            Assert.NotNull(twin);
            Assert.Equal(new[] { gear.RecipeA, gear.RecipeB }, new[] { twin.RecipeA, twin.RecipeB });
            // A radiant twin doubles its recipe's flat health and lifesteal.
            Assert.Equal(gear.HealthFlat * 2, twin.HealthFlat);
            Assert.Equal(gear.Lifesteal * 2, twin.Lifesteal);
        }
    }

    [Fact]
    public void RadiantTwins_DoubleBonuses_ButKeepPenalties()
    {
        var zeke = GearCatalog.Find("radiant_zeke");
        Assert.Equal(800f, zeke.HealthFlat);
        Assert.Equal(.20f, zeke.DamagePercent, 5);
        var awp = GearCatalog.Find("radiant_awp");
        Assert.Equal(2f, awp.DamagePercent, 5);
        Assert.Equal(-.50f, awp.HastePercent, 5); // haste penalty not doubled
        Assert.Equal(4f, awp.RangePercent, 5);
        var gatling = GearCatalog.Find("radiant_gatling");
        Assert.Equal(-.50f, gatling.DamagePercent, 5); // damage penalty not doubled
        Assert.Equal(1.6f, gatling.HastePercent, 5);
        Assert.Equal(4, GearCatalog.Find("throwingaxe").ProcEvery);
        // The proc interval goes from 4 to 3 instead of doubling.
        Assert.Equal(3, GearCatalog.Find("radiant_throwingaxe").ProcEvery);
    }

    [Fact]
    public void Split_GivesComponents_OnlyForBaseRecipes()
    {
        Assert.Equal(new[] { "belt", "sword" }, GearCatalog.Split("zeke"));
        // Split returns null for a component, a radiant item, an emblem and an unknown id.
        Assert.Null(GearCatalog.Split("belt"));
        Assert.Null(GearCatalog.Split("radiant_zeke"));
        Assert.Null(GearCatalog.Split("emblem_" + EmblemRules.Keys[0]));
        Assert.Null(GearCatalog.Split("missing"));
    }

    // ---- free-mode start encounter ----

    [Fact]
    public void FreeModeStart_ClampsStageToFinale_AndRoundToThreeOnStageOneSevenLater()
    {
        int maxStage = FinaleRules.EstimatedLastStage;
        // EstimatedLastStage is at least 3 and is also the highest stage free mode can start on.
        Assert.True(maxStage >= 3);
        Assert.Equal(maxStage, FreeModeOptions.MaximumStartStage);

        var o = new FreeModeOptions { StartStage = 0, StartRound = 9 };
        o.ClampStartEncounter();
        // Stage 0 clamps up to 1, and round 9 clamps to 3 because stage 1 has three rounds.
        Assert.Equal((1, 3), (o.StartStage, o.StartRound));

        o = new FreeModeOptions { StartStage = maxStage + 10, StartRound = 0 };
        o.ClampStartEncounter();
        // A stage past the maximum clamps down to it, and round 0 clamps up to 1.
        Assert.Equal((maxStage, 1), (o.StartStage, o.StartRound));

        o = new FreeModeOptions { StartStage = 1, StartRound = 1 };
        o.AdjustStartRound(10);
        // Adjusting the round stops at the stage's round count, so adding 10 to round 1 gives 3.
        Assert.Equal(3, o.StartRound);
        o.AdjustStartStage(1);
        o.AdjustStartRound(int.MaxValue); // no overflow
        Assert.Equal((2, 7), (o.StartStage, o.StartRound));
        o.AdjustStartStage(-1); // back to stage 1 pulls round 7 down to 3
        Assert.Equal((1, 3), (o.StartStage, o.StartRound));
        o.AdjustStartRound(int.MinValue);
        Assert.Equal(1, o.StartRound);
        o.AdjustStartStage(int.MaxValue);
        Assert.Equal(maxStage, o.StartStage);
        o.AdjustStartStage(int.MinValue);
        Assert.Equal(1, o.StartStage);
    }

    [Fact]
    public void SelectedStars_ReadsMaskBits_AndEmptyMaskMeansOneStar()
    {
        Assert.Equal(new[] { 1 }, new FreeModeOptions().SelectedStars());
        // Bit n of StarMask selects star n + 1, so 0b10101 sets bits 0, 2 and 4 and gives stars 1,
        // 3 and 5.
        Assert.Equal(new[] { 1, 3, 5 }, new FreeModeOptions { StarMask = 0b10101 }.SelectedStars());
        Assert.Equal(new[] { 1 }, new FreeModeOptions { StarMask = 0 }.SelectedStars());
        // Bit 5 stands for no star in 1..5, so it is ignored and the empty result falls back to
        // 1★.
        Assert.Equal(new[] { 1 }, new FreeModeOptions { StarMask = 1 << 5 }.SelectedStars());
        // A mask of -1 sets every bit, and only the five star bits count.
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, new FreeModeOptions { StarMask = -1 }.SelectedStars());
    }

    // ---- heart augments ----

    [Fact]
    public void RollHearts_Gold_GivesTwoDifferentFactionHeartsFromGivenFactionsOnly()
    {
        // Only viking, pirate and secret ever come out, so assassin and not_a_faction are never
        // rolled as hearts.
        var factions = new HashSet<string> { "viking", "pirate", "secret", "assassin", "not_a_faction" };
        var seen = new HashSet<string>();
        for (int seed = 0; seed < 40; seed++)
        {
            var hearts = AugmentCatalog.RollHearts(new Random(seed), false, factions);
            Assert.Equal(2, hearts.Count);
            Assert.NotEqual(hearts[0], hearts[1]);
            Assert.All(hearts, h => Assert.Contains(h, new[] { "viking", "pirate", "secret" }));
            seen.UnionWith(hearts);
            // With the same seed and a null filter, the roll draws from all of HeartFactions.
            var open = AugmentCatalog.RollHearts(new Random(seed), false, null);
            Assert.Equal(2, open.Distinct().Count());
            Assert.All(open, h => Assert.Contains(h, AugmentCatalog.HeartFactions));
        }
        // Across 40 seeds each of the three allowed factions comes up.
        Assert.Equal(3, seen.Count);
        // An empty filter list, unlike null, leaves nothing to roll.
        Assert.Empty(AugmentCatalog.RollHearts(new Random(1), false, new List<string>()));
    }

    [Fact]
    public void RollHearts_Prismatic_GivesFiveFactionOrClassHearts_RepeatsAllowed()
    {
        var factions = new HashSet<string> { "viking" };
        var allowed = new HashSet<string>(ClassRules.Keys) { "viking" };
        bool repeated = false;
        var unfiltered = new HashSet<string>();
        for (int seed = 0; seed < 40; seed++)
        {
            var hearts = AugmentCatalog.RollHearts(new Random(seed), true, factions);
            Assert.Equal(5, hearts.Count);
            Assert.All(hearts, h => Assert.Contains(h, allowed));
            // Repeats are allowed, and at least one of the 40 seeds produces one.
            repeated |= hearts.Distinct().Count() < 5;
            // An empty faction list still yields five class hearts, while the gold roll yields
            // none.
            var classOnly = AugmentCatalog.RollHearts(new Random(seed), true, new List<string>());
            Assert.Equal(5, classOnly.Count);
            Assert.All(classOnly, h => Assert.Contains(h, ClassRules.Keys));
            unfiltered.UnionWith(AugmentCatalog.RollHearts(new Random(seed), true, null));
        }
        Assert.True(repeated);
        // With no filter both faction and class hearts come up.
        Assert.Contains(unfiltered, h => AugmentCatalog.HeartFactions.Contains(h) && h != "viking");
        Assert.Contains(unfiltered, h => ClassRules.IsClass(h));
        Assert.All(unfiltered, h => Assert.True(AugmentCatalog.HeartFactions.Contains(h) || ClassRules.IsClass(h)));
    }

    // ---- RunStore ----

    static string FreshDataFolder()
    {
        string folder = TestSetup.NewTempFolder();
        // DirectoryPath must sit under the folder named by TABS_TFT_DATA, so every call gives a
        // new save location.
        Environment.SetEnvironmentVariable("TABS_TFT_DATA", folder);
        // If the stand-in cached persistentDataPath, tests would share one save folder.
        Assert.StartsWith(folder, RunStore.DirectoryPath);
        return folder;
    }

    static RunData SampleRun(int gold)
    {
        var run = new RunData { Gold = gold, Level = 5, Stage = 3, Round = 6, WinStreak = 2 };
        run.Augments.Add("spoon");
        // The stack is saved as one entry with Count 2, so the test can see Load split it.
        run.Roster.Add(new CardStack { UnitId = "UNIT_VIKING_JARL", Stars = 2, Count = 2 });
        return run;
    }

    [Fact]
    public void RunStore_SaveThenLoad_RoundTrips_AndSplitsStacks()
    {
        FreshDataFolder();
        Assert.Null(RunStore.Load()); // nothing saved yet
        RunStore.Save(SampleRun(17));
        var run = RunStore.Load();
        Assert.NotNull(run);
        Assert.Equal((17, 5, 3, 6, 2), (run.Gold, run.Level, run.Stage, run.Round, run.WinStreak));
        Assert.Equal(new[] { "spoon" }, run.Augments);
        Assert.Equal(2, run.Roster.Count);
        // Load splits the stack into two cards of Count 1 that keep their 2 stars and get distinct
        // tokens.
        Assert.All(run.Roster, c => Assert.Equal((1, 2), (c.Count, c.Stars)));
        Assert.NotEqual(run.Roster[0].Token, run.Roster[1].Token);
        Assert.False(File.Exists(RunStore.FilePath + ".tmp"));
    }

    [Fact]
    public void RunStore_SecondSaveKeepsBackup_AndCorruptMainFallsBackToIt()
    {
        FreshDataFolder();
        RunStore.Save(SampleRun(1));
        // The first save has nothing to back up. After the second, the backup holds gold 1 and the
        // main file gold 2.
        Assert.False(File.Exists(RunStore.FilePath + ".bak"));
        RunStore.Save(SampleRun(2));
        Assert.True(File.Exists(RunStore.FilePath + ".bak"));
        Assert.Equal(2, RunStore.Load().Gold);
        // When the main file cannot be parsed, Load reads the backup instead.
        File.WriteAllText(RunStore.FilePath, "{ not json");
        Assert.Equal(1, RunStore.Load().Gold);
        // A main file that parses but fails validation also falls through to the backup.
        File.WriteAllText(RunStore.FilePath, JsonConvert.SerializeObject(new RunData { Version = 2 }));
        Assert.Equal(1, RunStore.Load().Gold);
    }

    [Fact]
    public void RunStore_Load_RejectsOtherVersionsAndOutOfRangeLevelStageOrRound()
    {
        FreshDataFolder();
        Directory.CreateDirectory(RunStore.DirectoryPath);
        RunData Through(RunData run)
        {
            File.WriteAllText(RunStore.FilePath, JsonConvert.SerializeObject(run));
            return RunStore.Load();
        }
        // Loading rejects version 2, level 41 and stage 0. It also rejects a round past the
        // stage's count (4 on stage 1, 8 later) and round 0.
        Assert.Null(Through(new RunData { Version = 2 }));
        Assert.Null(Through(new RunData { Level = 41 }));
        Assert.Null(Through(new RunData { Stage = 0 }));
        Assert.Null(Through(new RunData { Stage = 1, Round = 4 }));
        Assert.Null(Through(new RunData { Stage = 2, Round = 8 }));
        Assert.Null(Through(new RunData { Stage = 2, Round = 0 }));
        // The edge values load, which also shows that the other default RunData fields pass the
        // checks.
        Assert.NotNull(Through(new RunData { Stage = 1, Round = 3, Level = 40 }));
        Assert.NotNull(Through(new RunData { Stage = 2, Round = 7 }));
        Assert.Null(Through(null)); // "null" json
    }

    [Fact]
    public void RunStore_NeverWritesFreeModeRuns()
    {
        FreshDataFolder();
        var run = SampleRun(5);
        run.FreeMode = true;
        RunStore.Save(run);
        RunStore.Save(null);
        // Neither a free-mode run nor null creates the save file.
        Assert.False(File.Exists(RunStore.FilePath));
        RunStore.Save(SampleRun(5));
        run.Gold = 99;
        RunStore.Save(run); // a free-mode save must not overwrite the campaign checkpoint
        Assert.Equal(5, RunStore.Load().Gold);
        // The ignored save made no backup either, so the campaign file was left untouched.
        Assert.False(File.Exists(RunStore.FilePath + ".bak"));
    }

    [Fact]
    public void RunStore_Archive_CopiesRunJsonIntoArchiveFolder()
    {
        FreshDataFolder();
        string archive = Path.Combine(RunStore.DirectoryPath, "archive");
        // With no run file, Archive does not even create the archive folder.
        RunStore.Archive(); // nothing to archive
        Assert.False(Directory.Exists(archive));
        RunStore.Save(SampleRun(8));
        RunStore.Archive();
        string copy = Assert.Single(Directory.GetFiles(archive));
        // The copy is named "run-" followed by groups of 8, 6 and 3 digits and ".json".
        Assert.Matches(@"run-\d{8}-\d{6}-\d{3}\.json$", copy);
        Assert.Equal(File.ReadAllText(RunStore.FilePath), File.ReadAllText(copy));
        Assert.True(File.Exists(RunStore.FilePath)); // copied, not moved
    }
}
