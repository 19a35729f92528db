/*
 * Drives a run through the test player as a user would: each test sets fields on the controller's
 * Run directly, advances frames so the screen redraws, then clicks buttons by their labels. It
 * checks three things after each action: the screen text, the in-memory run, and RunStore.Load,
 * which shows what was saved. Win is the shared step that moves a run into its next round by
 * fielding strong units and going past the result screen. Copies totals base copies across stacks,
 * so a purchase or pick can be compared before and after even when copies merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using TabsTeamfightTactics.Next;
using Xunit;

/// <summary>
/// The shop strip and the choices through MainPlugin, as a player uses them: buy, refresh, buy
/// experience, lock, augments and free picks with rerolls, and the vault.
/// </summary>
public class ShopJobTests
{
    /// <summary>Fields four-star kings, wins the fight and goes on from the result screen.</summary>
    static void Win(Host.Player player, int kings = 1)
    {
        var run = player.Plugin.Controller.Run;
        var king = GameDatabase.Units.First(u => u.Blueprint.Entity.Name == "UNIT_MEDIEVAL_KING");
        // The roster is replaced by four-star kings so the fight is won. They are placed four
        // units apart at the same x, one per requested king.
        run.Roster = Enumerable.Range(0, kings).Select(i => new CardStack { UnitId = king.Id, Stars = 4 }).ToList();
        player.Frames(60);
        player.Click(GameDatabase.FactionName(king.Faction));
        for (var i = 0; i < kings; i++) { player.Click(king.Name); Assert.True(player.Place(-10, 4 * i)); }
        Assert.True(player.Click("Start battle"));
        // Polls up to 50 times, 60 frames each, for the victory text. If it never shows, the
        // Continue click below fails the test.
        for (var i = 0; i < 50 && !player.Screen().Contains("Victory"); i++) player.Frames(60);
        Assert.True(player.Click("Continue"));
        player.Frames(60);
    }

    /// <summary>
    /// The offer takes the unit's own cost, so the test decides exactly what the shop holds and
    /// what it charges.
    /// </summary>
    static Offer OfferOf(NativeUnit unit) { return new Offer { UnitId = unit.Id, Cost = unit.Cost }; }

    /// <summary>
    /// Sums Inventory.BaseCopies over every stack of the unit. Three one-star copies merging into
    /// one two-star stack leave the total unchanged, while a new pick raises it by one.
    /// </summary>
    static long Copies(RunData run, string unitId) { return run.Roster.Where(card => card.UnitId == unitId).Sum(card => Inventory.BaseCopies(card.Stars)); }

    [Fact]
    public void Buy_SpendsTheCost_MarksTheOffer_MergesThreeCopies_AndTooLittleGoldBuysNothing()
    {
        var player = TestSetup.NewRun(true);
        var run = player.Plugin.Controller.Run;
        var owned = GameDatabase.Find(run.Roster[0].UnitId);
        var dear = GameDatabase.Units.First(u => u.ShopEligible && u.Cost == 3);
        // One copy owned plus two offered makes three copies, which merge into a single two-star
        // stack. With 3 gold, the two buys leave 1 gold, below the cost-3 offer.
        run.Roster = new List<CardStack> { new CardStack { UnitId = owned.Id } };
        run.Shop = new List<Offer> { OfferOf(owned), OfferOf(owned), OfferOf(dear) };
        run.Gold = 3;
        player.Frames(60);

        Assert.True(player.Click(owned.Name));
        Assert.True(player.Click(owned.Name));
        Assert.True(player.Click(GameDatabase.FactionName(owned.Faction)));
        var screen = player.Screen();
        // The number after Run/Shop is the gold left: 3 minus two buys is 1. Both bought offers
        // show the bought mark.
        Assert.Contains("Run/Shop: 1 |", screen);
        Assert.Equal(2, Regex.Matches(screen, "已购买").Count);
        Assert.Contains("[" + owned.Name + " ★★ ×1]", screen);
        // The merge is saved, not only shown: the stored roster has one stack at two stars.
        Assert.Equal(2, RunStore.Load().Roster.Single().Stars);

        // The last offer costs more than the gold left: it cannot be pressed and nothing is bought.
        Assert.Contains("(★ " + dear.Name, screen);
        Assert.False(player.Click(dear.Name));
        Assert.Equal(1, run.Gold);
        Assert.False(run.Shop[2].Bought);
        Assert.DoesNotContain(run.Roster, card => card.UnitId == dear.Id);
    }

    [Fact]
    public void Refresh_UsesAFreeRollThenTwoGold_DrawsFreshOffersByTheLevelsOdds_AndNeedsTheGold()
    {
        var player = TestSetup.NewRun(true);
        var run = player.Plugin.Controller.Run;
        run.Level = 3;
        run.Gold = 2;
        run.FreeRolls = 1;
        player.Frames(30);
        // ShopWeights gives one weight per cost tier. The screen prints each as a percentage,
        // separated by two spaces.
        var odds = Rules.ShopWeights(3);
        Assert.Contains(string.Join("  ", odds.Select(p => (p * 100).ToString("0.#") + "%")), player.Screen());
        // The weight at index i belongs to the cost tiers[i]. A zero weight at level 3 means no
        // offer of that cost may appear.
        var tiers = new[] { 1, 2, 3, 4, 5, 6, 10, 20, 999 };
        var shown = run.Shop.Select(offer => offer.UnitId).ToList();

        // The first refresh uses the free roll and leaves gold at 2. The second costs the two
        // gold.
        Assert.True(player.Click("刷新 (1)"));
        Assert.Equal(0, run.FreeRolls);
        Assert.Equal(2, run.Gold);
        Assert.True(player.Click("刷新"));
        Assert.Equal(0, run.Gold);
        Assert.Equal(5, run.Shop.Count);
        // Units offered in the last rolls are left out, and every offer comes from a tier the odds allow.
        Assert.DoesNotContain(run.Shop, offer => shown.Contains(offer.UnitId));
        Assert.All(run.Shop, offer => Assert.True(odds[Array.IndexOf(tiers, offer.Cost)] > 0));
        Assert.All(run.Shop, offer => Assert.Contains(GameDatabase.Find(offer.UnitId).Name, player.Screen()));

        // Without the gold the shop stays as it is.
        var offers = run.Shop.ToList();
        // The click still lands, but with 0 gold the offers and the saved gold stay as they were.
        Assert.True(player.Click("刷新"));
        Assert.Equal(offers, run.Shop);
        Assert.Equal(0, RunStore.Load().Gold);
    }

    [Fact]
    public void BuyExperience_SpendsFourGold_LevelsUpWithALargerTeamAndBetterOdds_AndNeedsTheGold()
    {
        var player = TestSetup.NewRun(true);
        var run = player.Plugin.Controller.Run;
        // Five gold covers one four-gold experience purchase and leaves 1, too little for a
        // second.
        run.Gold = 5;
        player.Frames(30);
        Assert.Contains("Units: 0 / 2", player.Screen());

        Assert.True(player.Click("购买经验值"));
        var screen = player.Screen();
        // After the purchase the run is level 2 with 1 of 6 experience. The team cap rises from 2
        // to 3, and the odds become 80% and 20%.
        Assert.Contains("Run/Shop: 1 | 血量：100 | 2级 | 1/6 | (购买经验值 4)", screen);
        Assert.Contains("80%  20%", screen);
        Assert.Contains("Units: 0 / 3", screen);
        Assert.Equal(2, RunStore.Load().Level);

        // At 1 gold the button cannot be pressed, so gold and experience keep their values.
        Assert.False(player.Click("购买经验值"));
        Assert.Equal(1, run.Gold);
        Assert.Equal(1, run.Experience);
    }

    [Fact]
    public void Lock_Toggles_AndALockedShopKeepsItsOffersIntoTheNextRound_WhereTheStageOneLootIsGranted()
    {
        var player = TestSetup.NewRun(true);
        var run = player.Plugin.Controller.Run;
        Assert.True(player.Click("锁定商店"));
        Assert.Contains("[已锁定]", player.Screen());
        Assert.True(RunStore.Load().Locked);
        var offers = run.Shop.Select(offer => offer.UnitId).ToList();
        // A seed whose stage-1 loot holds a card: it reaches the roster while the placement screen
        // is hidden behind the result.
        var seed = Enumerable.Range(0, 1000).First(s => OpeningLootRules.Roll(new Random(s), 1).Any(drop => drop.Kind == "card"));
        AccessTools.Field(typeof(GameController), "random").SetValue(player.Plugin.Controller, new Random(seed));

        Win(player);
        Assert.Contains("回合 1-2", player.Screen());
        // The locked shop keeps the same unit ids across the round change.
        Assert.Equal(offers, run.Shop.Select(offer => offer.UnitId));
        Assert.NotEmpty(run.Gear);
        // A non-king on the roster can only be the looted card, since Win filled the roster with
        // kings.
        Assert.Contains(run.Roster, card => GameDatabase.Find(card.UnitId).Blueprint.Entity.Name != "UNIT_MEDIEVAL_KING");

        // While locked, the lock button shows the locked label. Clicking it unlocks, and the
        // unlock is saved.
        Assert.True(player.Click("已锁定"));
        Assert.Contains("[锁定商店]", player.Screen());
        Assert.False(RunStore.Load().Locked);
    }

    [Fact]
    public void Choices_BlockTheBattle_RerollPerSlot_ApplyTheAugment_AndTheFreePickGivesACardWithAComponent()
    {
        var player = TestSetup.NewRun();
        var run = player.Plugin.Controller.Run;
        Assert.Contains("Choices/Text: 选择海克斯强化", player.Screen());
        // Every augment offered at the start shares a single tier.
        Assert.Single(run.PendingChoices.Select(id => AugmentCatalog.Find(id).Tier).Distinct());
        run.PendingChoices = new List<string> { "windfall_silver", "spoon", "tiny_titans" };
        // Offered as OfferAugments offers: remembered, so rerolls do not bring them back.
        OfferHistoryRules.Remember(run.AugmentOfferHistory, run.PendingChoices);
        run.ChoiceTier = "silver";
        player.Frames(30);

        // Starting a battle is refused while a choice is pending, and a message is shown instead.
        Assert.True(player.Click("Start battle"));
        Assert.Contains("请先完成当前选择。", player.Screen());
        Assert.False(player.Plugin.Controller.InBattle);

        // Each slot has two rerolls; the first slot's button counts them down.
        Assert.True(player.Click("2"));
        Assert.True(player.Click("1"));
        Assert.Contains("| (0) |", player.Screen());
        Assert.Equal(new[] { 2, 0, 0 }, run.ChoiceRerollCounts);
        // The rerolled slot avoids the remembered offers and stays in the silver tier.
        Assert.DoesNotContain(run.PendingChoices[0], new[] { "windfall_silver", "spoon", "tiny_titans" });
        Assert.Equal("silver", AugmentCatalog.Find(run.PendingChoices[0]).Tier);

        Assert.True(player.Click("银汤匙"));
        var screen = player.Screen();
        Assert.DoesNotContain("Choices", screen);
        // Choosing the spoon closes the choices. The screen then shows level 3 with 1 of 10
        // experience and one augment, and the augment list is saved.
        Assert.Contains("3级 | 1/10", screen);
        Assert.Contains("强化符文 · 1", screen);
        Assert.Equal(new[] { "spoon" }, RunStore.Load().Augments);

        run.Stage = 2;
        run.Round = 4;
        // After a relaunch at round 2-4, the run opens a five-card free pick. Each card is paired
        // with a gear component in PickComponents.
        TestSetup.Relaunch(player);
        Assert.Contains("Choices/Text: 免费卡牌 · 五选一", player.Screen());
        Assert.Equal(5, run.PendingChoices.Count);
        var pick = GameDatabase.Find(run.PendingChoices[0]);
        var component = run.PickComponents[pick.Id];
        Assert.True(GearCatalog.Find(component).Component);
        var copies = Copies(run, pick.Id);

        Assert.True(player.Click(pick.Name));
        Assert.DoesNotContain("Choices", player.Screen());
        Assert.Equal(copies + 1, Copies(run, pick.Id));
        Assert.Contains(run.Gear, gear => gear.DefId == component);
        // The run's serial is saved in PickRounds once the pick is taken.
        Assert.Contains(run.Serial, RunStore.Load().PickRounds);
    }

    [Fact]
    public void Vault_AfterAWonNeutralRound_Rerolls_ClaimsAll_AndClaimsItselfWhenTheTimeRunsOut()
    {
        var player = TestSetup.NewRun(true);
        var run = player.Plugin.Controller.Run;
        // From round 5-7, a win with two kings leads to round 6-1, where the vault opens.
        run.Stage = 5;
        run.Round = 7;
        TestSetup.Relaunch(player);
        Win(player, 2);
        var screen = player.Screen();
        Assert.Contains("回合 6-1", screen);
        Assert.Contains("宝库 ·", screen);
        Assert.Contains("[全部领取]", screen);
        // Locking and selling are gone while the vault is open.
        Assert.DoesNotContain("锁定商店", screen);
        Assert.DoesNotContain("出售", screen);
        Assert.NotEmpty(run.Vault);

        // One gold pays for one vault reroll, which replaces the reward objects. At 0 gold a
        // second reroll leaves the list equal.
        run.Gold = 1;
        player.Frames(30);
        var rewards = run.Vault.ToList();
        Assert.True(player.Click("刷新 1"));
        Assert.Equal(0, run.Gold);
        Assert.NotSame(rewards[0], run.Vault[0]);
        rewards = run.Vault.ToList();
        Assert.True(player.Click("刷新 1"));
        Assert.Equal(rewards, run.Vault);

        var card = GameDatabase.Units.First(u => u.ShopEligible && u.Cost == 2);
        // One reward of each kind, so a single claim-all shows that gear, gold, a starred card and
        // a bonus are each applied.
        run.Vault = new List<Reward>
        {
            new Reward { Kind = "gear", Id = "sword", Label = "剑" },
            new Reward { Kind = "gold", Amount = 7, Label = "金币" },
            new Reward { Kind = "card", Id = card.Id, Stars = 2, Label = card.Name + " 2星" },
            new Reward { Kind = "bonus", Id = "tribal:health", Label = "部落 · 生命＋20%" }
        };
        player.Frames(30);
        Assert.True(player.Click("全部领取"));
        Assert.Contains(run.Gear, gear => gear.DefId == "sword");
        Assert.Equal(7, run.Gold);
        Assert.Contains(run.Roster, stack => stack.UnitId == card.Id && stack.Stars == 2);
        Assert.Equal(1, run.Bonuses["tribal:health"]);
        // Once the vault is claimed, the lock button returns and the pending flag is saved as
        // cleared.
        Assert.Contains("[锁定商店]", player.Screen());
        Assert.False(RunStore.Load().PendingVault);

        // Its time run out, the vault claims itself; an augment reward opens the augment choice.
        run.PendingVault = true;
        run.Vault = new List<Reward> { new Reward { Kind = "augment", Label = "海克斯三选一" } };
        // A deadline one second in the past makes the next frames claim the vault without a click.
        run.VaultDeadlineUtc = DateTime.UtcNow.AddSeconds(-1).Ticks;
        player.Frames(30);
        Assert.False(run.PendingVault);
        Assert.Contains("Choices/Text: 选择海克斯强化", player.Screen());
    }
}
