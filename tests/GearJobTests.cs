/*
 * Exercises the equipment bench through the test host: combining two components, equipping items
 * on a placed unit, keeping items across rounds and returning them on sale, and paging and
 * blocking the bench. Encounter builds a 1-1 run with an empty shop, the given roster and the
 * given gear ids on the bench, then waits sixty frames for the HUD. A drag names a bench item by
 * its shown name and targets either another bench item or a ground point. The host's reply, the
 * screen text and the saved run file are then checked.
 */
using System.IO;
using System.Linq;
using Landfall.TABS;
using TabsTeamfightTactics;
using TabsTeamfightTactics.Next;
using Xunit;

public class GearJobTests
{
    /// <summary>
    /// A new run at 1-1 with its augment choice set aside, the given cards ("name:stars") as the
    /// roster and the given gear on the bench.
    /// </summary>
    static Host.Player Encounter(string[] cards, params string[] gear)
    {
        // The shop is emptied and the roster replaced before the gear ids are appended to the
        // bench.
        var player = TestSetup.NewRun(true);
        var run = player.Plugin.Controller.Run;
        run.Shop.Clear();
        run.Roster.Clear();
        foreach (var card in cards)
            run.Roster.Add(new CardStack { UnitId = Unit(card.Split(':')[0]).Id, Stars = int.Parse(card.Split(':')[1]) });
        foreach (var id in gear) run.Gear.Add(new GearInstance { DefId = id });
        player.Frames(60);
        return player;
    }

    static NativeUnit Unit(string name) => GameDatabase.Units.First(u => u.Name == name);

    static Unit OnBoard(string name, Team team) =>
        UnityEngine.Object.FindObjectsOfType<Unit>().First(u => u.Team == team && u.GetComponent<UnitState>()?.Definition?.Name == name);

    static string Saved() => File.ReadAllText(RunStore.FilePath);

    [Fact]
    public void Combine_AComponentDroppedOnAnother_BecomesTheRecipeItem_AndAnOddPairIsRefused()
    {
        var player = Encounter(new[] { "吹箭手:1" }, "sword", "belt", "bow");
        var run = player.Plugin.Controller.Run;

        // Sword dropped on belt yields zeke in the first slot, bow keeps its entry, and the bench
        // shows the new item's +400 health; the saved file holds the new id at once.
        Assert.Equal("dragged", player.Do("drag 剑 腰带"));
        Assert.Equal(new[] { "zeke", "bow" }, run.Gear.Select(g => g.DefId));
        Assert.Contains("[骑士盾牌 生命 +400", player.Screen());
        Assert.Contains("\"zeke\"", Saved());

        // An item is no component: no recipe, both stay.
        player.Do("drag 骑士盾牌 弓");
        Assert.Contains("Notification: 这两件装备不能合成。", player.Screen());
        Assert.Equal(new[] { "zeke", "bow" }, run.Gear.Select(g => g.DefId));
    }

    [Fact]
    public void Equip_AnItemDroppedOnAPlacedUnit_AppliesItsStatsAbilityAndEmblem_AndProtectsTheCard()
    {
        // One completed item, two emblems and two components, so the three-item cap is reached
        // before the bow.
        var player = Encounter(new[] { "吹箭手:1" }, "zeke", "emblem_dynasty", "emblem_tribal", "sword", "bow");
        var controller = player.Plugin.Controller;
        player.Click("吹箭手 ★");
        Assert.Equal("placed", player.Do("place -5 0"));
        var unit = OnBoard("吹箭手", Team.Blue);
        var state = unit.GetComponent<UnitState>();

        player.Do("drag 骑士盾牌 -5 0");
        // Base 90 health plus the item's 400 gives 490.
        Assert.Equal(90 + 400, unit.data.maxHealth);
        // Equipping adds an ability object directly under the unit, an equipment canvas listing
        // the item and a sound, marks the card protected and removes the item from the bench line.
        Assert.Contains(unit.transform.Cast<UnityEngine.Transform>(), t => t.name == "Tactics class ability MOVE_MISC_BLOCKSLOW");
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<UnityEngine.Canvas>(), c => c.name == "Tactics equipment" && c.transform.Cast<UnityEngine.Transform>().Any(t => t.name == "骑士盾牌"));
        Assert.Equal("BallAndChain", ServiceLocator.GetService<TFBGames.SoundPlayer>().History.Last().Path.Effect);
        Assert.Contains(state.InstanceKey, controller.Bridge.ProtectedCards);
        Assert.DoesNotContain("骑士盾牌", player.Screen().Split('\n').First(l => l.Contains("Equipment bench")));

        // The emblem gives its trait; one the unit has is refused.
        player.Do("drag 王朝转职 -5 0");
        // The dynasty emblem puts the unit at 1 of 3 for that trait.
        Assert.Contains("王朝 | 1/3", player.Screen());
        player.Do("drag 部落转职 -5 0");
        Assert.Contains("Notification: 该单位已拥有这个羁绊。", player.Screen());
        player.Do("drag 剑 -5 0");
        player.Do("drag 弓 -5 0");
        // The shield, the dynasty emblem and the sword make three, so the bow is refused and the
        // unit's list keeps that order.
        Assert.Contains("Notification: 该单位最多携带 3 件装备。", player.Screen());
        Assert.Contains("[骑士盾牌, 王朝转职, 剑]", player.Screen());

        // Empty ground, then an enemy.
        player.Do("drag 弓 -10 -10");
        Assert.Contains("Notification: 把装备拖到己方场上单位，或拖到另一件散件上。", player.Screen());
        var enemy = UnityEngine.Object.FindObjectsOfType<Unit>().First(u => u.Team == Team.Red).transform.position;
        // The enemy's world position is turned into a screen point so the drag lands on it.
        player.Drag("弓", UnityEngine.Camera.main.WorldToScreenPoint(enemy));
        player.Frames(30);
        Assert.Contains("Notification: 只能给己方场上单位装备。", player.Screen());

        // Two more copies do not merge with the protected card.
        controller.GrantCard(Unit("吹箭手").Id, 1);
        controller.GrantCard(Unit("吹箭手").Id, 1);
        Assert.Equal(new[] { 1, 1, 1 }, controller.Run.Roster.Select(c => c.Stars));
    }

    [Fact]
    public void Unequip_ItemsStayOnTheirUnitIntoTheNextRound_AndComeBackWhenTheUnitIsSold()
    {
        var player = Encounter(new[] { "吹箭手:3" }, "sword");
        var run = player.Plugin.Controller.Run;
        player.Click("吹箭手 ★");
        player.Do("place -5 0");
        player.Do("drag 剑 -5 0");
        player.Do("click Start battle");
        // Waits up to 2000 frames, in steps of 50, for settlement.
        for (var i = 0; i < 40 && !run.Settled; i++) player.Frames(50);
        Assert.True(run.LastWon);
        player.Do("click Continue");
        player.Frames(60);
        var screen = player.Screen();
        Assert.Contains("回合 1-2", screen);
        // The sword carries into 1-2 with the unit on its spot; health is still 415, since the
        // sword adds damage and no health.
        Assert.Contains("Blue 吹箭手 ★★★ at (-5, 0) health 415/415 [剑]", screen);

        // The equipped card is sold from its own entry; its sword goes back to the bench.
        var card = run.Roster.Single(c => c.Stars == 3).Token;
        // Selling goes through the sell panel, a trait filter, then the card's own entry, marked
        // three-star and equipped.
        player.Do("click 出售");
        player.Do("click 部落");
        Assert.Contains("3星 · 已装备", player.Screen());
        var gold = run.Gold;
        player.Do("click 已装备");
        player.Do("click 返回");
        screen = player.Screen();
        Assert.Contains("[剑 伤害 +5%]", screen);
        Assert.DoesNotContain("Blue 吹箭手", screen);
        Assert.DoesNotContain(run.Roster, c => c.Token == card);
        // The sale pays the price for a cost-1 card at three stars.
        Assert.Equal(gold + Rules.SalePrice(1, 3), run.Gold);
    }

    [Fact]
    public void BenchPages_PageTheItems_AndDraggingIsRefusedInAChoiceWhileSellingAndInBattle()
    {
        var player = Encounter(new[] { "吹箭手:1" }, "sword", "belt", "bow", "glove", "scythe", "staff");
        var run = player.Plugin.Controller.Run;
        string Bench() => player.Screen().Split('\n').First(l => l.Contains("Equipment bench"));
        // Six items show four to a page; parentheses mark an entry that cannot be clicked, such as
        // the back arrow on the first page.
        Assert.Contains("[剑 伤害 +5%] | [腰带 生命 +200] | [弓 攻击速度 +10%] | [拳套 移动速度 +10%] | (‹) | [›]", Bench());
        player.Do("click ›");
        // The second page holds the remaining two items and disables the forward arrow.
        Assert.Contains("[镰刀 吸血 2%] | [木棍 每 2 秒回复自身最大生命 1%] | [‹] | (›)", Bench());
        player.Do("click ‹");
        Assert.Contains("[剑 伤害 +5%]", Bench());

        // A choice: the slots cannot be used and a drag does nothing.
        run.ChoiceKind = "pick";
        run.PendingChoices.Add(Unit("棍棒手").Id);
        player.Frames(30);
        Assert.Contains("(剑 伤害 +5%)", Bench());
        player.Do("drag 剑 腰带");
        // The drag onto the belt combines nothing while the choice is open, so six items remain.
        Assert.Equal(6, run.Gear.Count);
        run.ChoiceKind = null;
        run.PendingChoices.Clear();
        player.Frames(30);

        player.Do("click 出售");
        // With the sell panel open, and again once the battle has started, the host finds no sword
        // to drag, and the bench keeps its six items.
        Assert.Equal("nothing to drag: 剑", player.Do("drag 剑 -5 0"));
        player.Do("click 返回");
        player.Click("吹箭手 ★");
        player.Do("place -5 0");
        player.Do("click Start battle");
        Assert.Equal("nothing to drag: 剑", player.Do("drag 剑 -5 0"));
        Assert.Equal(6, run.Gear.Count);
    }
}
