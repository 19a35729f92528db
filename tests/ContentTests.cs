/*
 * Loads the game database and checks its factions, class keys, war level and level layouts, and
 * that it can draw one shop unit for each cost.
 */
using System;
using System.Linq;
using TabsTeamfightTactics.Next;
using Xunit;

public class ContentTests
{
    [Fact]
    public void GameDatabase_LoadsTheStandInContent_DrawsByCost_AndFindsTheWarLevel()
    {
        TestSetup.Play();
        GameDatabase.Load();
        Assert.True(GameDatabase.Ready);
        // Every native faction key, and monarch from its members.
        foreach (var key in AugmentCatalog.HeartFactions) Assert.True(GameDatabase.Factions.ContainsKey(key), key);
        Assert.Contains(GameDatabase.Units, u => u.ClassKeys.Length > 0);
        Assert.NotNull(GameDatabase.War());
        Assert.All(GameDatabase.Levels, level => Assert.True(level.BlueUnits.All(slot => slot.m_position.x > 0)));
        // A fixed seed gives the same draws on every run; each cost from 1 to 5 yields a
        // shop-eligible unit of that cost, while cost 7 yields null.
        var random = new Random(7);
        for (var cost = 1; cost <= 5; cost++)
        {
            var unit = GameDatabase.Draw(random, cost);
            Assert.Equal(cost, unit.Cost);
            Assert.True(unit.ShopEligible);
        }
        Assert.Null(GameDatabase.Draw(random, 7));
    }
}
