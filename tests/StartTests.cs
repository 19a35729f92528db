/*
 * Plays the game from launch to a new run: it checks the plugin's Harmony patches on the game
 * assembly, the menu entry it adds, the entry's submenu, and a first round with a five-offer shop.
 */
using System.Linq;
using HarmonyLib;
using TabsTeamfightTactics.Next;
using Xunit;

public class StartTests
{
    [Fact]
    public void MainPlugin_PatchesTheGame_InjectsItsMenu_AndStartsARunInTheFirstEncounter()
    {
        var player = TestSetup.Play();
        // Every class marked for Harmony found its target.
        var patched = Harmony.GetPatchInfo(typeof(Landfall.TABS.UnitBlueprint).GetMethods().First(m => m.Name == "Spawn" && m.GetParameters().Length == 9));
        Assert.Contains(MainPlugin.PluginId, patched.Owners);
        // Counts the game-assembly methods patched by this plugin. Adding or removing a patch
        // target changes the expected 48.
        Assert.Equal(48, Harmony.GetAllPatchedMethods().Count(m => m.DeclaringType.Assembly == typeof(Landfall.TABS.Unit).Assembly && Harmony.GetPatchInfo(m).Owners.Contains(MainPlugin.PluginId)));
        Assert.Contains("[自走棋模式]", player.Screen());

        Assert.True(player.Click("自走棋模式"));
        var menu = player.Screen();
        foreach (var item in new[] { "[新游戏]", "继续", "[图鉴]", "[自由模式]", "[返回]" }) Assert.Contains(item, menu);

        Assert.True(player.Click("新游戏"));
        player.Frames(60);
        var screen = player.Screen();
        Assert.Contains("回合 1-1", screen);
        Assert.Contains("1级", screen);
        Assert.Contains("Run/Shop: 0 |", screen);
        var run = player.Plugin.Controller.Run;
        Assert.Equal(5, run.Shop.Count);
        Assert.All(run.Shop, offer => Assert.Contains(GameDatabase.Find(offer.UnitId).Name, screen));
        Assert.True(player.Plugin.Controller.Bridge.Ready);
    }
}
