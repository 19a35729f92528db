using System.Linq;
using Landfall.TABS;
using TabsTeamfightTactics.Next;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// The game's placement screen as the mode patches it, and selling owned units from the HUD's
/// panel or by right-clicking the game's unit cards.
/// </summary>
public class PlacementJobTests
{
    static NativeUnit Named(string name) => GameDatabase.Units.First(u => u.Name == name);

    /// <summary>A new run whose roster is replaced by cards of the named unit at these stars, shown on the placement screen.</summary>
    static Host.Player RunWith(string name, params int[] stars)
    {
        var player = TestSetup.NewRun(true);
        var controller = player.Plugin.Controller;
        controller.Run.Roster.Clear();
        controller.Run.Roster.AddRange(stars.Select(star => new CardStack { UnitId = Named(name).Id, Stars = star }));
        controller.Bridge.RefreshAllowed();
        controller.UpdateHud();
        player.Frames(30);
        return player;
    }

    [Fact]
    public void OwnedTiers_ArePlacedFreeAtTheirStar_CountDown_ComeBackWhenPickedUp_AndTheLimitFollowsTheLevel()
    {
        var player = RunWith("武僧", 1, 3);
        var monk = Named("武僧");
        player.Plugin.Controller.Run.Gold = 4;
        var row = player.Screen();
        Assert.Contains("UnitSelect/ExpandedFactionMover: [武僧 ★ ×1] | [武僧 ★★★ ×1] | [王朝]\n", row);

        Assert.True(player.Click("武僧 ★★★ ×1"));
        Assert.True(player.Place(-5, 0));
        player.Frames(10);
        var placed = player.Screen();
        foreach (var item in new[] { "Blue 武僧 ★★★ at (-5, 0)", "[武僧 ★★★ ×0]", "Money: 4", "Units: 1 / 2" }) Assert.Contains(item, placed);
        Assert.Equal(monk.Blueprint.sizeMultiplier + .1f, Object.FindObjectsOfType<Unit>().Single(u => u.Team == Team.Blue).transform.localScale.x, 3);
        // None of that tier is left, so nothing more is placed.
        Assert.False(player.Place(-8, 4));
        // Picking the unit up gives the copy back.
        Assert.True(player.Place(-5, 0));
        player.Frames(10);
        Assert.Contains("[武僧 ★★★ ×1]", player.Screen());

        Assert.True(player.Click("购买经验值"));
        player.Frames(30);
        Assert.Contains("Units: 0 / 3", player.Screen());

        // Outside the mode the game's own campaign keeps its placement screen.
        TestSetup.LeaveByEscapeMenu(player);
        Assert.True(player.Click("返回"));
        Assert.True(player.Click("Campaign"));
        player.Frames(60);
        var native = player.Screen();
        Assert.Contains("[All factions] | [Edit]", native);
        Assert.Contains("Money: 800", native);
        Assert.DoesNotContain("★", native);
    }

    [Fact]
    public void SellPanel_SellsACardOffTheBoardForItsStarPrice_ThenShowsNothingToSell_AndIsShutWhileAChoiceIsOpen()
    {
        var player = RunWith("武僧", 2);
        var controller = player.Plugin.Controller;
        controller.Run.ChoiceKind = "pick"; controller.Run.PendingChoices.Add(Named("农民").Id);
        controller.UpdateHud();
        Assert.False(player.Click("出售"));
        controller.Run.ChoiceKind = null; controller.Run.PendingChoices.Clear();
        controller.UpdateHud();

        Assert.True(player.Place(-5, 0));
        Assert.True(player.Click("出售"));
        var panel = player.Screen();
        Assert.Contains("Sell units: [返回]", panel);
        Assert.Contains("Sell units/Sale faction viewport: [王朝]", panel);
        Assert.True(player.Click("2星 ×1"));
        player.Frames(10);
        var sold = player.Screen();
        foreach (var item in new[] { "Sell units/Sale cards viewport: 暂无可出售单位", "Money: 3" }) Assert.Contains(item, sold);
        Assert.DoesNotContain("Blue", sold);
        Assert.Empty(controller.Run.Roster);
        Assert.Equal(3, RunStore.Load().Gold);

        Assert.True(player.Click("返回"));
        player.Frames(10);
        Assert.DoesNotContain("Sell units", player.Screen());
    }

    [Fact]
    public void RightClickOnAUnitCard_SellsTheFirstUnwornCopy_AndNeverTheWornOne()
    {
        var player = RunWith("武僧", 1, 1);
        var run = player.Plugin.Controller.Run;
        // A stack with no copies left, listed first, is never the one sold.
        run.Roster.Insert(0, new CardStack { UnitId = Named("武僧").Id, Count = 0 });
        run.Gear.Clear();
        player.Plugin.Controller.GrantGear(GearCatalog.All.First(g => g.Name == "腰带").Id);
        player.Plugin.Controller.UpdateHud();
        player.Frames(10);
        Assert.True(player.Place(-5, 0));
        Assert.Equal("dragged", player.Do("drag 腰带 -5 0"));
        Assert.Contains("Blue 武僧 ★ at (-5, 0) health", player.Screen());
        Assert.Contains("[腰带]", player.Screen());

        Assert.True(player.Click("武僧 ★ ×1", right: true));
        player.Frames(10);
        var once = player.Screen();
        foreach (var item in new[] { "[武僧 ★ ×0]", "Money: 1", "Blue 武僧 ★ at (-5, 0)" }) Assert.Contains(item, once);
        Assert.Equal(new[] { 0, 1 }, run.Roster.Select(c => c.Count));

        // Only the worn copy is left: a right-click sells nothing.
        Assert.True(player.Click("武僧 ★ ×0", right: true));
        player.Frames(10);
        Assert.Contains("Money: 1", player.Screen());
        Assert.Equal(new[] { 0, 1 }, run.Roster.Select(c => c.Count));
    }
}
